using Acr.IO;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.TextResources;
using DaltaNor.Views;
using System.IO;
using System.Windows.Input;
using Version.Plugin;
using Xamarin.Forms;
using Plugin.Messaging;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Displays version information
    /// </summary>
    public class AboutViewModel : BaseMenuPageViewModel
    {
        #region Constructor(s)

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutViewModel()
        {
            // Both commands are created once per view model and are always executable.
            EmailCommand = new Command(EMail);
            UpdatesCommand = new Command(CheckForUpdates);
        }

        #endregion Constructor(s)

        #region Properties

        /// <summary>
        /// Program Version
        /// </summary>
        public string Version { get { return string.Format(TextResource.AboutPage_ProgramRevisionID, CrossVersion.Current.Version); } }

        /// <summary>
        /// Data Dictionary Version
        /// </summary>
        public string DDVersion { get { return string.Format(TextResource.AboutPage_DDRevisionID, GetDDLibraryRev()); } }

        /// <summary>
        /// Returns the programs name
        /// </summary>
        public string AboutName { get { return string.Format(TextResource.AboutPage_Name, StringResources.Name); } }

        /// <summary>
        /// Height of the main window
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                // A star height of 0.88 gives the body 88% of the space when the remaining rows
                // share 0.12 star.
                return new GridLength(0.88, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Display for the 'Phone Us' button
        /// </summary>
        public string PhoneNumber { get { return TextResource.AboutPage_PhoneID; } }

        /// <summary>
        /// HyperLink for the company's web site
        /// </summary>
        public string WebPage { get { return TextResource.AboutPage_WebID; } }

        /// <summary>
        /// Name of the application
        /// </summary>
        public string AppName { get { return StringResources.Name; } }

        /// <summary>
        /// Column span
        /// </summary>
        public string ColSpan { get { return "1"; } }

        /// <summary>
        /// Enables the button to check for other versions
        /// </summary>
        public bool UpdateVisible { get { return true; } }

        /// <summary>
        /// Copyright information
        /// </summary>
        public string Copyright { get { return TextResource.AboutPage_CopyrightID; } }

        /// <summary>
        /// Disclaimer information
        /// </summary>
        public string Disclaimer { get { return TextResource.AboutPage_DisclaimerID; } }

        /// <summary>
        /// Command Sent for Email Button
        /// </summary>
        public ICommand EmailCommand { get; private set; }

        /// <summary>
        /// Command Sent for Updates Button
        /// </summary>
        public ICommand UpdatesCommand { get; private set; }

        /// <summary>
        /// Confirmation that the page is active
        /// </summary>
        /// 
        #endregion Properties

        public override void Active()
        {
            // Back is handled only while this page is active. The subscription is removed in
            // Return, so pressing Back once leaves the page, and in Inactive.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => {
                Return();
            });
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Return()
        {
            // Unsubscribe before navigating so this view model no longer reacts to Back once the
            // device list is shown.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
        }

        /// <summary>
        /// Open Email Client
        /// </summary>
        private static void EMail()
        {
            // Without an e-mail client, an alert is shown instead of attempting to send.
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                // Send simple e-mail to single receiver without attachments, bcc, cc etc.
                CrossMessaging.Current.EmailMessenger.SendEmail(TextResource.AboutPage_EmailAddressID, string.Format(TextResource.AboutPage_Email_SupportID, "DaltaNor.Droid"), null);
            }
            else
            {
                // The dialog strings are fixed English text, not taken from TextResource.
                UserDialogs.Instance.Alert("Email client not available", "Email Error", null);
            }
        }

        private static void CheckForUpdates()
        {
            // Update checking is a separate menu page, and this page only switches the detail view
            // to it.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ProgramUpdate);
        }

        /// <summary>
        /// Default to retrieve Device Description Library Revision
        /// </summary>
        /// <returns>Revision string</returns>
        private static string GetDDLibraryRev()
        {
            string Rev = string.Empty;
            string DDPath = string.Empty;

            IFileServices fileServices = DependencyService.Get<IFileServices>();
            DDPath = fileServices.ExternalStoragePath + StringResources.DDLibraryDirectory;

            // The device service is pointed at the same library directory whose revision is
            // displayed, and this runs every time DDVersion is read.
            App.Hart.Service.SetStoragePath(DDPath);
            string DDInfoFile = DDPath + "/DD Library Rev.dvm";

            // When the revision file is missing, a localized error text is shown in place of the
            // revision instead of throwing.
            if (!FileSystem.Current.AppData.FileExists(DDInfoFile))
            {
                Rev = TextResource.AboutPage_DDErrorID;
            }
            else
            {
                StreamReader reader = new StreamReader(FileSystem.Current.AppData.GetFile(DDInfoFile).OpenRead());
                Rev = reader.ReadLine();
                // The revision is on the second line of the file, so the first line is read and
                // discarded. If the file has fewer lines, ReadLine returns null and the formatted
                // revision is empty.
                Rev = reader.ReadLine();
                reader.Dispose();
            }
            return Rev;
        }
    }
}
