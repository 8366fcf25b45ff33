/*
 * Shows the DD license text and records the user's answer in the "EULA" setting. Accept saves
 * "Yes" and moves to the Licensing page. Decline saves "No" and asks the native services to shut
 * the app down.
 */
namespace DaltaNor.ViewModels
{
    using Acr.Settings;
    using DaltaNor.DependencyObjects;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Input;
    using Xamarin.Forms;
    using DaltaNor.Views;

    public class DDLicenseViewModel : BaseMenuPageViewModel
    {
       public DDLicenseViewModel()
        {
            DeclineCommand = new Command(Decline);
            AcceptCommand = new Command(Accept);
        }

        public string EulaText
        {
            get
            {
                // Re-reads the embedded resource on every get and disposes the reader afterwards.
                using (var reader = new StreamReader(GetEmbeddedResourceStream("DDLicense.txt")))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public override GridLength MainBodyHeight => new GridLength(0.88, GridUnitType.Star);

        public ICommand DeclineCommand { get; private set; }

        public ICommand AcceptCommand { get; private set; }

        private static void Decline()
        {
            Settings.Current.Set("EULA", "No");
            INativeServices nativeServices = DependencyService.Get<INativeServices>();
            nativeServices.Shutdown();
        }

        private static void Accept()
        {
            Settings.Current.Set("EULA", "Yes");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Licensing);
        }

        private static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            // Searches the assembly that defines EulaViewModel for a resource name ending in the
            // given file name, ignoring case. Single throws unless exactly one name matches.
            var assembly = typeof(EulaViewModel).GetTypeInfo().Assembly;
            string[] names = assembly.GetManifestResourceNames();
            string[] matches = names.Where(x => x.EndsWith(resourceFileName, System.StringComparison.OrdinalIgnoreCase)).ToArray();
            return assembly.GetManifestResourceStream(matches.Single());
        }
    }
}
