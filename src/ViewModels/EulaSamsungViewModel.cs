/*
 * Shows a license text read from an embedded resource. OK moves to the Licensing page and saves no
 * setting, unlike the DD license page.
 */
namespace DaltaNor.ViewModels
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Input;
    using Xamarin.Forms;
    using DaltaNor.Views;
    using DaltaNor.TextResources;

    public class EulaSamsungViewModel : BaseMenuPageViewModel
    {
        public EulaSamsungViewModel()
        {
            OkCommand = new Command(Accept);
        }

        public string EulaSamsungText
        {
            get
            {
                // The resource file name comes from TextResource, and the text is re-read on every
                // get.
                using (var reader = new StreamReader(GetEmbeddedResourceStream(TextResource.SamsungEulaFileID)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public override GridLength MainBodyHeight => new GridLength(0.88, GridUnitType.Star);

        public ICommand OkCommand { get; private set; }

        private static void Accept()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Licensing);
        }

        private static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            // Matches a resource whose name ends with the given file name, ignoring case. Single
            // throws when there is no match or more than one.
            var assembly = typeof(EulaSamsungViewModel).GetTypeInfo().Assembly;
            string[] names = assembly.GetManifestResourceNames();
            string[] matches = names.Where(x => x.EndsWith(resourceFileName, System.StringComparison.OrdinalIgnoreCase)).ToArray();
            return assembly.GetManifestResourceStream(matches.Single());
        }
    }
}
