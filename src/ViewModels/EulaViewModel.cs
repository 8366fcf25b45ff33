/*
 * Shows an end-user licence agreement read from a text resource embedded in this assembly, and
 * records the user's choice under the "EULA" setting. Declining stores "No" and asks the
 * platform's native services to shut the app down. Accepting stores "Yes", refreshes the licence
 * status and moves the home page to either the setup wizard or the licensing page.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;
using System.Linq;
using DaltaNor.Views;
using DaltaNor.Licensing;
using Acr.Settings;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;

namespace DaltaNor.ViewModels
{
    public class EulaViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Set only when Accept runs, by resolving the licence manager from the dependency service.
        /// </summary>
        private static ILicenseManager _licenseManager;

        public EulaViewModel()
        {
            DeclineCommand = new Command(Decline);
            AcceptCommand = new Command(Accept);
        }

        public string EulaText
        {
            // Reads the whole resource again on every get; disposing the reader also closes the
            // resource stream.
            get
            {
                using (StreamReader sr = new StreamReader(GetEmbeddedResourceStream(TextResource.EulaFileID)))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public override GridLength MainBodyHeight    // all page body content
        {
            get { return new GridLength(0.88, GridUnitType.Star); }
        }

        public ICommand DeclineCommand { get; private set; }

        public ICommand AcceptCommand { get; private set; }

        private static void Decline()
        {
            // The choice is stored before shutdown, so it is already saved when the app stops.
            Settings.Current.Set("EULA", "No");
            INativeServices iNativeService = DependencyService.Get<INativeServices>();
            iNativeService.Shutdown();
        }

        private static void Accept()
        {
            Settings.Current.Set("EULA", "Yes");
            _licenseManager = DependencyService.Get<ILicenseManager>();
            string UTCStartDate = string.Empty;
            // RefreshStatus may fill UTCStartDate through ref, but the value is not used
            // afterwards. Only the exact status "FullNonExpiring" skips the licensing page.
            string sLicenseStatus = _licenseManager.RefreshStatus(ref UTCStartDate);
            if (sLicenseStatus == "FullNonExpiring")
            {
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.SetupWizard);
            }
            else
            {
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.Licensing);
            }
           
            
        }

        private static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            var assembly = typeof(EulaViewModel).GetTypeInfo().Assembly;
            var resources = assembly.GetManifestResourceNames();
            // Matches by file-name suffix, ignoring case, because manifest resource names carry a
            // namespace and folder prefix. Single throws if no resource or more than one resource
            // matches.
            var resname = resources.Where(x => x.EndsWith(resourceFileName, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            return assembly.GetManifestResourceStream(resname.Single());
        }
    }
}
