/*
 * Drives the program update page: on activation it checks the license status and, when updates are
 * allowed and the device is online, compares the installed version with the server's to set the
 * page text and choose what the single action button does. The button handler dispatches on that
 * stored choice: it starts a background download of the program package, opens a purchase page,
 * composes a support email, or re-runs the check. Download progress, and the extraction of a
 * library zip triggered by a download-finished message, report through bound properties. Most of
 * these properties have plain setters, so every change is followed by an explicit property-changed
 * notification.
 */
using System.Linq.Expressions;
using System.Windows.Input;
using System;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;

using Acr.IO;
using Acr.DeviceInfo;
using Acr.Settings;
using Acr.UserDialogs;

using Plugin.Messaging;

using GalaSoft.MvvmLight;

using ICSharpCode.SharpZipLib.Zip;

using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.Style;
using DaltaNor.Views;
using DaltaNor.Licensing;

using FormsBackgrounding.Messages;
using Version.Plugin;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// View model for the update menu page; Active decides the state in BtnFunction and the
    /// visibility flags, and LibraryInstall later acts on that decision.
    /// </summary>
    public class ProgramUpdateViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Gives the main body 0.73 of the available height as a star-sized row.
        /// </summary>
        public override GridLength MainBodyHeight => new GridLength(0.73, GridUnitType.Star);

        /// <summary>
        /// Formats the installed version into the localized revision text; Active compares this
        /// exact string against a prefixed server version.
        /// </summary>
        public string AppVersion { get { return String.Format(TextResources.TextResource.AboutPage_ProgramRevisionID, CrossVersion.Current.Version); } }

        private bool _ddFunctionVisible = false;

        public bool DDFunctionVisible { get { return _ddFunctionVisible; } }

        private string _ddFunctionText = string.Empty;

        public string DDFunctionText { get { return _ddFunctionText; } }
        
        public string Status { get; set; }

        /// <summary>
        /// Set by Active and read by LibraryInstall; while it is None the action button does
        /// nothing.
        /// </summary>
        private CmdFunctions BtnFunction;

        public string AppUpdateVersion { get; set; }

        public string InstallBtnText { get; set; }

        public bool InstallVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool ProgressVisible { get; set; }

        /// <summary>
        /// Holds a fraction from 0 to 1, such as 0.5 when half of the expected bytes have arrived.
        /// </summary>
        public double ProgressValue { get; set; }

        /// <summary>
        /// True only when the installed version is newer than the one the server reports.
        /// </summary>
        public bool OldVisible { get; set; }

        /// <summary>
        /// Action buttons available to the page; Active picks one and LibraryInstall dispatches on
        /// it.
        /// </summary>
        public enum CmdFunctions { None, Install, Purchase, Contact, Retry }

        public ProgramUpdateViewModel()
        {
            BackCommand = new Command(Back);
            UpdatesCheckCommand = new Command(UpdatesCheck);
            LibraryInstallCommand = new Command(LibraryInstall);

            var prog = DependencyService.Get<IFileServices>();

        }

        public ICommand BackCommand { private set; get; }

        public ICommand DDFunctionCommand { private set; get; }

        public ICommand UpdatesCheckCommand { private set; get; }

        public ICommand LibraryInstallCommand { private set; get; }

        /// <summary>
        /// Recomputes the page whenever it becomes active: license gate, connectivity, version
        /// comparison, then the remaining update allowance for the stored license.
        /// </summary>
        public override void Active()
        {
            // The subscription is removed in Inactive and in Back, so a back press only navigates
            // while this page is active.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => { Back(); });

            // While a download or extraction shows progress, the page state is left alone so the
            // running work is not overwritten.
            if (ProgressVisible) return;

            var fsm = DependencyService.Get<IFileServices>();

            ILicenseManager ilm;
            bool updateEnable = false;

            ilm = DependencyService.Get<ILicenseManager>();

            string code = string.Empty;

            // Returns the license type as text and fills code through the ref parameter, which the
            // TimeLimited case inspects.
            string lic_type = ilm.RefreshStatus(ref code);

            // Reset first so an action chosen on an earlier activation never survives a failed or
            // disabled check.
            BtnFunction = CmdFunctions.None;

            switch (lic_type)
            {
                case "FullNonExpiring":
                    updateEnable = true;
                    break;

                case "TimeLimited":
                    updateEnable = true;

                    // Example: code "25" stays enabled, "20" is disabled because it contains "0"
                    // but not "10", and "105" is enabled again.
                    if (code.Contains("0"))
                    {
                        updateEnable = false;
                        if (code.Contains("10")) updateEnable = true;
                    }
                    break;

                case "Unlicensed":
                    updateEnable = false;
                    break;

                default:
                    updateEnable = false;
                    break;

            }
            // With updates disabled, the status and install controls are blanked and hidden.
            if (!updateEnable)
            {
                Status = String.Empty;
                AppUpdateVersion = String.Empty;
                InstallBtnText = String.Empty;
                InstallVisible = false;
                StatusVisible = false;
            }
            else
            {
                var inf = DependencyService.Get<INativeServices>();

                // When offline, an alert is shown and an empty server version is forced, which
                // routes into the Retry branch below.
                if (!inf.GetIsConnected()) 
                {
                    UserDialogs.Instance.Alert(TextResources.TextResource.DDLibraryPage_NoInternetID, TextResources.TextResource.UpdatePageErrorID, null);
                    AppUpdateVersion = "";
                }
                else
                {
                    AppUpdateVersion = inf.GetAppVersion();

                }

                // An empty version, whether from being offline or from the service, offers Retry
                // instead of Install.
                if (AppUpdateVersion == "")
                {
                    Status = TextResources.TextResource.UpdatePage_UpdateUnknownID;
                    AppUpdateVersion = TextResources.TextResource.DDLibraryPage_GetUpdateInfoID;
                    InstallBtnText = TextResources.TextResource.DDLibraryPage_RetryID;
                    InstallVisible = true;
                    StatusVisible = true;
                    BtnFunction = CmdFunctions.Retry;
                }
                else
                {
                    // Equality is a plain text match of the prefixed server version against the
                    // formatted AppVersion string.
                    if (AppVersion == "Program Revision: " + AppUpdateVersion)
                    {
                        Status = TextResources.TextResource.UpdatePage_UpToDateID;
                        InstallBtnText = String.Empty;
                        InstallVisible = false;
                        StatusVisible = true;
                    }
                    else
                    {
                        Status = TextResources.TextResource.UpdatePage_UpdateAvailID;
                        InstallBtnText = TextResources.TextResource.DDLibraryPage_InstallID;
                        InstallVisible = true;
                        StatusVisible = true;
                        // System.Version accepts only dotted numeric text such as "2.0.5"; any
                        // other text throws here.
                        System.Version ciVer = new System.Version(CrossVersion.Current.Version);
                        System.Version svVer = new System.Version(AppUpdateVersion);
                        int verDiff = ciVer.CompareTo(svVer);
                        // Example: installed 2.1.0 against server 2.0.5 gives a positive
                        // comparison, so OldVisible becomes true.
                        if (verDiff > 0)
                            OldVisible = true;
                        else
                            OldVisible = false;
                        // The suffix is added only after parsing, because the parse above needs
                        // the bare version text.
                        AppUpdateVersion += " Available";

                        string License = String.Empty;
                        string Password = String.Empty;

                        // Stored credentials default to empty strings when their keys are absent.
                        if (Settings.Current.Contains("LicenseID"))
                        {
                            License = Settings.Current.Get<string>("LicenseID", null);
                        }

                        if (Settings.Current.Contains("Password"))
                        {
                            Password = Settings.Current.Get<string>("Password", null);
                        }

                        // With no stored license the install is offered without checking the
                        // allowance; InstallTask then substitutes fallback credentials.
                        if (License == "")
                        {
                            BtnFunction = CmdFunctions.Install;
                        }
                        else
                        {
                            // The remaining count decides the action: 0xff leads to Contact, 0
                            // leads to Purchase, and any other value to Install.
                            byte remain = inf.GetDDLibraryRemaining(License, Password);
                            if (remain == 0xff)
                            {
                                Status = TextResources.TextResource.DDLibraryPage_ErrorContactID;
                                InstallBtnText = TextResources.TextResource.DDLibraryPage_ContactID;
                                BtnFunction = CmdFunctions.Contact;
                            }
                            else if (remain == 0)
                            {
                                Status = TextResources.TextResource.UpdatePage_UpdateExpiredID;
                                InstallBtnText = TextResources.TextResource.DDLibraryPage_PurchaseID;
                                BtnFunction = CmdFunctions.Purchase;
                            }
                            else BtnFunction = CmdFunctions.Install;
                        }

                    }

                }
            }
            // All bound values changed above are announced together, since their setters raise
            // nothing on their own.
            ProgressVisible = false;

            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);
            RaisePropertyChanged(() => InstallBtnText);
            RaisePropertyChanged(() => AppUpdateVersion);
            RaisePropertyChanged(() => Status);
            RaisePropertyChanged(() => OldVisible);
            RaisePropertyChanged(() => AppVersion);

        }

        /// <summary>
        /// Removes the back-press subscription that Active added each time the page was shown.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Navigates back to the About page and drops the back-press handler so it cannot fire
        /// again from another page.
        /// </summary>
        private void Back()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");

            HomePage.Instance.SetDetailPage(HomePage.MenuPages.About);
        }

        private void UpdatesCheck()
        {
            return;
        }
        
        /// <summary>
        /// Carries out the action that Active chose; when BtnFunction is None nothing happens.
        /// </summary>
        private void LibraryInstall()
        {
            switch(BtnFunction)
            {
                case CmdFunctions.Install:
                    // The install runs off the UI thread because it reads a network stream in a
                    // blocking loop.
                    Task.Run(() => PreInstallTask());
                    break;

                case CmdFunctions.Purchase:
                    // The shared static WebViewViewModel settings must be filled before switching
                    // pages so the web view loads them on display.
                    WebViewViewModel.Title = TextResource.UpdatePage_PurchaseEmailID;
                    WebViewViewModel.Uri = "https://www.vendor.example/online_store/sw_up_1yr";
                    WebViewViewModel.ReturnTo = HomePage.MenuPages.About;
                    WebViewViewModel.bPDF = false;
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.WebView);
                    break;

                case CmdFunctions.Contact:

                    string lic = string.Empty;
                    if (Settings.Current.Contains("LicenseID")) lic = Settings.Current.Get<string>("LicenseID", null);
                    // The email body places the stored license ID, or an empty string, between two
                    // localized text fragments.
                    string msg = TextResources.TextResource.DDLibraryPage_LicenseIDlID + lic + TextResources.TextResource.DDLibraryPage_LicenseIDNotFoundlID;
                    CrossMessaging.Current.EmailMessenger.SendEmail(TextResources.TextResource.AboutPage_EmailAddressID,
                                            TextResources.TextResource.UpdatePage_SupportID, msg);

                    break;

                case CmdFunctions.Retry:
                    // Retry re-runs the whole check, which may pick a different action.
                    Active();
                    break;
            }
        }

        /// <summary>
        /// Resolves the storage folder, then starts InstallTask on another background task.
        /// </summary>
        private void PreInstallTask()
        {
            var prog = DependencyService.Get<IFileServices>();

            string appStorePath = prog.ExternalStoragePath;
            appStorePath += StringResources.DocumentDeviceDirectory;

            Task.Run(() => InstallTask());

        }

        /// <summary>
        /// Downloads the program package into the device document folder and updates status and
        /// progress as it goes.
        /// </summary>
        private void InstallTask()
        {
            // These handlers stay registered until unZip removes them when the finished message
            // arrives.
            MessagingCenter.Subscribe<DownloadProgressMessage>(this, "DownloadProgressMessage", (message) => {
                UpdateDownloadProgress(message.Percentage);
            });

            MessagingCenter.Subscribe<DownloadFinishedMessage, bool>(this, "DownloadFinishedMessage", (sender, arg) => {
                unZip(arg);
            });

            var prog = DependencyService.Get<IFileServices>();

            string appStorePath = prog.ExternalStoragePath;
            appStorePath += StringResources.DocumentDeviceDirectory;
            Status = TextResource.DDLibraryPage_InstallingID;
            RaisePropertyChanged(() => Status);
            ProgressVisible = true;
            InstallVisible = false;
            StatusVisible = true;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);

            string License = string.Empty;
            string Password = string.Empty;

            if (Settings.Current.Contains("LicenseID"))
            {
                License = Settings.Current.Get<string>("LicenseID", null);
            }

            if (Settings.Current.Contains("Password"))
            {
                Password = Settings.Current.Get<string>("Password", null);
            }

            INativeServices inf = DependencyService.Get<INativeServices>();
            // The idle timer stays off for the download, and each outcome below turns it back on.
            inf.DisableIdleTimer(true);

            // When no license is stored, the fixed fallback credentials are sent in its place.
            if(License == "")
            {
                License = "9999";
                Password = "DEMO";
            }

            string length = string.Empty;
            string uri = "https://www.vendor.example/dd_library/getdownloadprogram.php?dd_license=" + License + "&dd_password=" + Password + "&PlatformCode=2"; 

            // The content length comes back through the ref parameter as text and is converted to
            // a number below.
            Stream webStream = inf.OpenWebStream(uri, ref length);
            // The destination file is created before the length check, so it exists even when the
            // download is refused.
            string filePath = appStorePath + "com.zenrotra.daltanor.apk";
            IFile file = FileSystem.Current.GetFile(filePath);
            Stream destStream = file.Create();

            int contentLength = Convert.ToInt32(length);
            // A reported length under 1000 bytes is treated as an error response and nothing is
            // read.
            if (contentLength < 1000)
            {
                inf.DisableIdleTimer(false);

                Status = TextResource.DDLibraryPage_ErrorContactID;
                RaisePropertyChanged(() => Status);
                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID, TextResource.UpdatePageErrorID);
            }
            else
            {

                long total_bytes = 0;
                // Read the file buffer
                byte[] buffer = new byte[4096];
                int bytesRead = 0;
                bool end = false;
                try
                {
                    while (!end)
                    {
                        // Update the Progress Bar
                        ProgressValue = (double)total_bytes / contentLength;
                        RaisePropertyChanged(() => ProgressValue);
                        bytesRead = webStream.Read(buffer, 0, 4096);
                        // A read of zero bytes marks the end of the stream, and the file is closed
                        // there.
                        if (bytesRead == 0)
                        {
                            end = true;
                            destStream.Dispose();
                        }
                        else
                        {
                            destStream.Write(buffer, 0, bytesRead);
                            total_bytes += bytesRead;
                        }
                    }
                }
                catch( Exception msg)
                {
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID + msg);
                    inf.DisableIdleTimer(false);
                    Status = TextResource.DDLibraryPage_DownloadErrorID;
                    RaisePropertyChanged(() => Status);
                    ProgressVisible = false;
                    RaisePropertyChanged(() => ProgressVisible);
                    destStream.Dispose();
                    webStream.Dispose();
                    throw;
                }
                // This completion text is a literal, unlike the other status messages.
                Status = ("Download Complete");
                RaisePropertyChanged(() => Status);
                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                inf.DisableIdleTimer(false);

                UserDialogs.Instance.Alert(TextResource.UpdatePage_DownloadCompleteID);


            }
        }

        /// <summary>
        /// Starts InstallTask on a background task only when the confirmation result is true.
        /// </summary>
        private void ExitConfirm(bool exit)
        {
            if (exit)
            {
                Task.Run(() => InstallTask());
            }
        }

        /// <summary>
        /// Accepts only relative entry names without ".." parts: "docs/a.pdf" passes, while
        /// "../a.pdf", "x/../../y" and rooted paths are refused.
        /// </summary>
        private static bool IsEntryNameWithinTarget(string name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name)) return false;
            foreach (string part in name.Split('/', '\\'))
            {
                if (part == "..") return false;
            }
            return true;
        }

        /// <summary>
        /// Handler for download progress messages; it stores the reported percentage and notifies
        /// the binding.
        /// </summary>
        private void UpdateDownloadProgress(double dvalue)
        {
            ProgressValue = dvalue;
            RaisePropertyChanged(() => ProgressValue);

        }

        /// <summary>
        /// Runs when the download-finished message arrives and extracts the library zip into the
        /// document folder.
        /// </summary>
        private void unZip(bool success)
        {

            // Both subscriptions are removed first, so a repeated finished message cannot start a
            // second extraction.
            MessagingCenter.Unsubscribe<DownloadFinishedMessage>(this, "DownloadFinishedMessage");

            MessagingCenter.Unsubscribe<DownloadProgressMessage>(this, "DownloadProgressMessage");

            var prog = DependencyService.Get<IFileServices>();
            var inf = DependencyService.Get<INativeServices>();

            string appStorePath = prog.ExternalStoragePath;
            appStorePath += StringResources.DocumentDeviceDirectory;
            Status = TextResource.DDLibraryPage_InstallingID;
            RaisePropertyChanged(() => Status);
            ProgressVisible = true;
            InstallVisible = false;
            StatusVisible = true;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);
            // A failed download restores the idle timer and stops, without touching the zip file.
            if (!success)
            {
                inf.DisableIdleTimer(false);
                UserDialogs.Instance.Alert("Error downloading DD Library.  Try again");
                return;
            }

            // The zip is read from the root of external storage, not from the document subfolder
            // it is extracted into.
            var zipFile = Acr.IO.Extensions.GetFile(FileSystem.Current.Public, prog.ExternalStoragePath + "/DDLibrary.zip");

            if (!zipFile.Exists)
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_ZipMissingID);
                Status = TextResource.DDLibraryPage_DownloadErrorID;
                RaisePropertyChanged(() => Status);
                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                return;
            }

            Stream strmZipFile = zipFile.OpenRead();

            var fs = FileSystem.Current;

            string targetDir = appStorePath;

            ZipInputStream s = new ZipInputStream(strmZipFile);

            // Progress compares the summed compressed sizes with the zip's length; 3000 of 12000
            // bytes shows 0.25.
            long lengthZip = strmZipFile.Length;
            long bytesCount = 0;

            ZipEntry theEntry;
            byte[] data = new byte[4096];

            try
            {
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Update the Progress Bar
                    ProgressValue = (double)bytesCount / lengthZip;
                    RaisePropertyChanged(() => ProgressValue);

                    string filename = theEntry.Name;
                    // Entries whose names could escape the target folder are skipped, not written.
                    if (!IsEntryNameWithinTarget(filename))
                    {
                        continue;
                    }
                    string dest = Path.Combine(targetDir, filename);

                    // Directory entries only create their folder if it is missing; files are then
                    // written into the folders that exist.
                    if (theEntry.IsDirectory)
                    {
                        string directoryName = Path.GetDirectoryName(dest);
                        if (directoryName.Length > 0)
                        {
                            IDirectory dir = fs.GetDirectory(directoryName);

                            if (!dir.Exists)
                            {
                                dir.Create();
                            }
                        }
                        continue;
                    }

                    IFile fileOut = fs.GetFile(dest);
                    // The compressed size is counted before copying, so progress includes the
                    // entry currently being written.
                    bytesCount += theEntry.CompressedSize;
                    using (Stream streamWriter = fileOut.Create())
                    {
                        // Copies the current entry's decompressed bytes from the zip stream into
                        // the new file, reusing one 4096-byte buffer.
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(s, streamWriter, data);
                    }
                }
            }
            catch (Exception msg)
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID + msg);
                throw;
            }

            s.Dispose();

            // The zip is deleted only after every entry has been processed.
            zipFile.DeleteIfExists();

            Status = TextResource.DDLibraryPage_InstallCompleteID;
            RaisePropertyChanged(() => Status);
            ProgressVisible = false;
            
            RaisePropertyChanged(() => ProgressVisible);
            inf.DisableIdleTimer(false);
        }
    }
}
