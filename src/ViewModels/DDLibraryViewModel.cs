/*
 * Drives the page that shows the installed library's revision and location, lets the user move the
 * library between default external storage and an SD card, and downloads and unpacks updates.
 * Active runs when the page is shown. It reads the installed revision through GetDDLibraryRev,
 * which also sets _ddLibraryFound and the function-button state, then checks the license and the
 * online version and picks the BtnFunction that LibraryInstall later acts on. An install goes
 * PreInstallTask, then a confirm dialog, then ExitConfirm, then InstallTask, which streams a zip
 * from the web and extracts it on a background task. unZip extracts a zip already saved to storage
 * and runs from a download-finished message that InstallTask subscribes to. libraryPath is shared
 * state: the constructor, LibChange and DDFunction set it, and every revision check and
 * storage-path call reads it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.CompilerServices;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Xamarin.Forms;
using Acr.UserDialogs;

using Acr.Settings;
using Acr.IO;

using DaltaNor.Views;
using DaltaNor.TextResources;
using DaltaNor.Licensing;
using DaltaNor.Style;
using DaltaNor.DependencyObjects;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Page view model built on BaseMenuPageViewModel. Its Active and Inactive overrides add and
    /// remove the back-button subscription and rebuild the page state on each showing.
    /// </summary>
    public class DDLibraryViewModel : BaseMenuPageViewModel
    {
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // Private Properties
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        private bool _ddFunctionVisible = false;
        /// <summary>
        /// Set only in Active: true when fileServices reports a non-empty SD card path, which shows
        /// the library-move button.
        /// </summary>
        private bool _sdCardVisible = false;
        private string _ddFunctionText = string.Empty;
        /// <summary>
        /// Starts true, so the library buttons stay enabled until GetDDLibraryRev first finds the
        /// revision file missing.
        /// </summary>
        private bool _ddLibraryFound = true;
        /// <summary>
        /// True while libraryPath points at the SD card folder. It disables the add-file button and
        /// picks which move text SDCardText shows.
        /// </summary>
        private bool _onSDCard = false;

        /// <summary>
        /// Base folder of the active library. Every check for the "DD Library Rev.dvm" file uses
        /// it, and App.Hart.Service receives it as the storage path.
        /// </summary>
        string libraryPath;

        /// <summary>
        /// Action for the single install button: Active chooses it from the license and version
        /// checks, and LibraryInstall carries it out.
        /// </summary>
        public enum CmdFunctions
        {
            None,
            Install,    
            Purchase,   
            Contact,
            Retry
        }

        /// <summary>
        /// Reset to None at each Active pass. With None, LibraryInstall does nothing, so the button
        /// has no effect until a later branch picks an action.
        /// </summary>
        CmdFunctions BtnFunction = CmdFunctions.None;

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // Public Properties
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // Fraction of the Detail Page to be big
        public override GridLength MainBodyHeight
        {
            get
            {
                // A Star value is a weight shared with the other star rows of the page grid, not
                // an absolute size.
                return new GridLength(0.73, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification, so every setter in this class follows
        /// the assignment with RaisePropertyChanged.
        /// </summary>
        public string DDLibraryLocation { get; set; } = string.Empty;
        public string SDCardText { get; set; } = string.Empty;

        /// <summary>
        /// Every read calls GetDDLibraryRev, which opens the revision file and refreshes
        /// _ddLibraryFound and the button properties. Raising a change for DDVersion is therefore
        /// how the other methods make a bound view re-read the library state.
        /// </summary>
        public string DDVersion
        {
            get
            {
                return string.Format(TextResource.AboutPage_DDRevisionID, GetDDLibraryRev());
            }
        }
        public bool DDFunctionVisible
        {
            get
            {
                return _ddFunctionVisible;
            }
        }
        public bool SDCardVisible
        {
            get 
            {
                return _sdCardVisible;
            }
        }

        public string DDFunctionText
        {
            get
            {
                return _ddFunctionText;
            }
        }

        public Color ButtonTextColor
        { 
            get
            {
                // Follows _ddLibraryFound: with no revision file, the show-library button is drawn
                // in the disabled colour.
                return _ddLibraryFound ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText ;
            }
        }

        public Color AddButtonTextColor
        {
            get
            {
                // Bool & gives the same result as && here. The add button is enabled only when the
                // library exists and is not on the SD card. For example, found and on the card
                // gives the disabled colour.
                return (_ddLibraryFound & !_onSDCard) ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
            }
        }

        public bool ButtonEnabled
        {
            get
            {
                // Bound state only. ShowLibrary also checks this itself, because the command is
                // created without a CanExecute test.
                return _ddLibraryFound;
            }
        }

        public bool AddButtonEnabled
        {
            get
            {
                // Same rule as AddButtonTextColor. AddFile checks it again before navigating.
                return _ddLibraryFound && !_onSDCard;
            }
        }


        /// <summary>
        /// These update-row properties have no notification of their own, so Active, InstallTask
        /// and unZip raise PropertyChanged after setting them.
        /// </summary>
        public string Status { get; set;  }
        public string DDUpdateVersion { get; set;  }
        public string InstallBtnText { get; set;  }
        public bool InstallVisible { get; set; } = false;
        public bool StatusVisible { get; set;  } = false; 
        /// <summary>
        /// True while InstallTask or unZip is working. Active uses it as a busy flag and returns
        /// early when it is set.
        /// </summary>
        public bool ProgressVisible { get; set;  } = false; 
     
        /// <summary>
        /// Fraction from 0 to 1 during extraction, computed as compressed bytes so far divided by
        /// the total size.
        /// </summary>
        public double ProgressValue { get; set;  } = 0.0;

        // Command objects here
        public System.Windows.Input.ICommand BackCommand { get; private set; }
        public System.Windows.Input.ICommand DDFileAddCommand { get; private set; }
        public System.Windows.Input.ICommand ShowLibraryCommand { get; private set; }

        public System.Windows.Input.ICommand DDFunctionCommand { get; private set; }
        public System.Windows.Input.ICommand LibChangeCommand { get; private set; }

        public System.Windows.Input.ICommand UpdatesCheckCommand { get; private set; }
        public System.Windows.Input.ICommand LibraryInstallCommand { get; private set; }


        ////////////////////////////////////////////////////////////////////////////////
        // Constructor
        ////////////////////////////////////////////////////////////////////////////////
        public DDLibraryViewModel() : base()
        {
            // Each command wraps a private method with no CanExecute, so the methods guard
            // themselves where a button may be disabled.
            BackCommand = new Xamarin.Forms.Command(Back);
            DDFileAddCommand = new Xamarin.Forms.Command(AddFile);
            ShowLibraryCommand = new Xamarin.Forms.Command(ShowLibrary);

            DDFunctionCommand = new Xamarin.Forms.Command(DDFunction);

            LibChangeCommand = new Xamarin.Forms.Command(LibChange);
            UpdatesCheckCommand = new Xamarin.Forms.Command(UpdatesCheck);

            LibraryInstallCommand = new Xamarin.Forms.Command(LibraryInstall);

            // ExternalStoragePath plus the library directory is the default location. LibChange
            // and DDFunction rebuild the same path when returning to it.
            IFileServices fileServices = DependencyService.Get<IFileServices>();
            string extPath = fileServices.ExternalStoragePath;
            // The initial library location is always internal storage.
            libraryPath = extPath + StringResources.DDLibraryDirectory;
            // Sets the service's storage path before any page logic runs, so the service and
            // libraryPath agree from the start.
            App.Hart.Service.SetStoragePath(libraryPath);
        }

        public override void Active()
        {
            // Inactive, Back, AddFile and ShowLibrary all remove this BackPressed subscription, so
            // the handler only fires while this page is shown.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());

            // An install running on a background task owns the status and progress fields.
            // Returning here keeps its progress display from being reset by the license and
            // version checks below.
            if (ProgressVisible)
            {
                // Don't do anything if progress bar is still visible.
                return;
            }

            // Shows the current libraryPath, which may be the SD card path if LibChange moved it
            // earlier.
            DDLibraryLocation = libraryPath;
            RaisePropertyChanged(() => DDLibraryLocation);

            IFileServices fileServices = DependencyService.Get<IFileServices>();
            
            DDLibraryLocation = libraryPath;
            RaisePropertyChanged(() => DDLibraryLocation);

            // An empty string means no card is present, and the move button is hidden. With a card
            // at, say, "/sd", libraryPath equal to "/sd" plus the library directory means the
            // library is on the card, so the button offers moving back to default. When no card is
            // found, _onSDCard keeps its earlier value.
            string sdCardPath = fileServices.sdCardPath();
            if (sdCardPath != "")
            {
                _sdCardVisible = true;
                if( sdCardPath + StringResources.DDLibraryDirectory == libraryPath)
                {
                    SDCardText = TextResource.DDLibraryPage_SetToDefaultID;
                    _onSDCard = true;
                }
                else
                {
                    SDCardText = TextResource.DDLibraryPage_SetToSDCardID;
                    _onSDCard = false;
                }
            }
            else
            {
                _sdCardVisible = false;
            }


            ILicenseManager hartLicense;
            bool allowDeviceDownloads = false;
            hartLicense = DependencyService.Get<ILicenseManager>() as ILicenseManager;
            string expDate = string.Empty;
            // RefreshStatus returns the license kind and writes the expiry text into expDate
            // through the ref parameter.
            string status = hartLicense.RefreshStatus(ref expDate);
            BtnFunction = CmdFunctions.None;

            // FullNonExpiring always allows downloads. TimeLimited allows them unless expDate
            // contains "0", in which case only text also containing "10" allows them again. For
            // example, "5" and "10" allow downloads and "30" does not. Unlicensed and any unknown
            // status deny them.
            switch (status)
            {
                case "FullNonExpiring":
                    allowDeviceDownloads = true;
                    break;

                case "TimeLimited":
                    allowDeviceDownloads = true;

                    if (expDate.Contains("0"))
                    {
                        allowDeviceDownloads = false;
                        if (expDate.Contains("10"))  // if its 10 or 20
                            allowDeviceDownloads = true;
                    }
                    break;

                case "Unlicensed":
                    allowDeviceDownloads = false;
                    break;

                default:
                    allowDeviceDownloads = false;
                    break;
            }

            // Without download rights the whole update row is hidden and BtnFunction stays None.
            if (!allowDeviceDownloads)
            {
                Status = string.Empty;
                DDUpdateVersion = string.Empty;
                InstallBtnText = string.Empty;
                InstallVisible = false;
                StatusVisible = false;
            }
            else
            {
                INativeServices nativeServices = DependencyService.Get<INativeServices>() as INativeServices;

                // When offline, an alert is shown and the version is left empty, which sends the
                // flow into the Retry branch below.
                if (nativeServices.GetIsConnected() == false)
                {
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_NoInternetID, TextResource.DDLibraryErrorID, null);
                    DDUpdateVersion = "";
                }
                else
                {
                    DDUpdateVersion = nativeServices.GetDDLibraryVersion();
                }

                // An empty version string, whether offline or a failed lookup, turns the button
                // into Retry. LibraryInstall then simply runs Active again.
                if (DDUpdateVersion == "")
                {
                    Status = TextResource.DDLibraryPage_UpdateUnknownID;
                    DDUpdateVersion = TextResource.DDLibraryPage_GetUpdateInfoID;
                    InstallBtnText = TextResource.DDLibraryPage_RetryID;
                    InstallVisible = true;
                    StatusVisible = true;

                    BtnFunction = CmdFunctions.Retry;
                }
                else
                {
                    // Compares the installed revision line with the server version. If the library
                    // is missing, GetDDLibraryRev returns the missing-library text and that text
                    // is compared instead. This call also refreshes _ddLibraryFound before the ack
                    // == 0 test below reads it.
                    if (GetDDLibraryRev() == DDUpdateVersion)
                    {
                        Status = TextResource.DDLibraryPage_LibraryUpToDateID;
                        InstallBtnText = string.Empty;
                        InstallVisible = false;
                        StatusVisible = true;
                    }
                    else
                    {
                        Status = TextResource.DDLibraryPage_LibraryUpdateAvailID;
                        InstallBtnText = TextResource.DDLibraryPage_InstallID;
                        InstallVisible = true;
                        StatusVisible = true;

                        // Check the license
                        string customerID = string.Empty;
                        string downloadPassword = string.Empty;

                        // Missing settings leave the empty strings, and surrounding whitespace is
                        // trimmed before the blank-ID test.
                        if (Settings.Current.Contains("LicenseID"))
                            customerID = Settings.Current.Get<string>("LicenseID");

                        if (Settings.Current.Contains("Password"))
                            downloadPassword = Settings.Current.Get<string>("Password");

                        customerID = customerID.Trim();
                        downloadPassword = downloadPassword.Trim();
                        // With no customer ID the button installs directly. InstallTask
                        // substitutes fixed demo credentials in that case.
                        if (customerID == "")
                            BtnFunction = CmdFunctions.Install;

                        else
                        {
                            // The byte reply picks the action: 255 selects Contact, 0 selects
                            // Install only when no library is installed and Purchase otherwise,
                            // and any other value selects Install.
                            byte ack = nativeServices.GetDDLibraryRemaining(customerID, downloadPassword);
                            if (ack == 255)
                            {
                                Status = TextResource.DDLibraryPage_ErrorContactID;
                                InstallBtnText =  TextResource.DDLibraryPage_ContactID;

                                BtnFunction = CmdFunctions.Contact;

                            }
                            else if (ack == 0)
                            {
                                // Check to see if this is the first time then update 
                                if (!_ddLibraryFound)
                                    BtnFunction = CmdFunctions.Install;
                                else
                                {
                                    Status = TextResource.DDLibraryPage_UpdateExpiredID;
                                    InstallBtnText = TextResource.DDLibraryPage_PurchaseID;

                                    BtnFunction = CmdFunctions.Purchase;

                                }
                            }
                            else
                                BtnFunction = CmdFunctions.Install;
                        }
                    }
                }
            }

            // Raised together at the end because the properties set above have no notification of
            // their own. Bound views see one consistent state after all the branches have run.
            RaisePropertyChanged(() => SDCardVisible);
            RaisePropertyChanged(() => SDCardText);

            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => AddButtonTextColor);
            RaisePropertyChanged(() => AddButtonEnabled);

            // Reached only when no install was running at entry, so clearing the progress bar here
            // never hides an active download.
            ProgressVisible = false;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);
            RaisePropertyChanged(() => InstallBtnText);
            RaisePropertyChanged(() => DDUpdateVersion);
            RaisePropertyChanged(() => Status);
            // Causes a bound view to read DDVersion, which reads the revision file once more.
            RaisePropertyChanged(() => DDVersion);
    }

        public override void Inactive()
        {
            // Matches the Subscribe in Active. Without it, a back press on another page would
            // still call Back here.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }


        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // Local Functions
        //
        // Get the DD Library Revision from the appropriate path
        //
        //    This returns the revision
        //
        //
        private string GetDDLibraryRev()
        {
            string revStr = string.Empty;

            string filePath = libraryPath + "/DD Library Rev.dvm";

            if(! FileSystem.Current.AppData.FileExists(filePath))
            {
                revStr = TextResource.DDLibraryMissingID;
                // Only this method sets _ddLibraryFound, so every enabled state and the
                // first-install checks depend on it being called.
                _ddLibraryFound = false;

                _ddFunctionVisible = false;
                RaisePropertyChanged(() => DDFunctionText);
                RaisePropertyChanged(() => DDFunctionVisible);
            }
            else 
            { 
                _ddLibraryFound = true;

                StreamReader streamReader = new StreamReader(FileSystem.Current.AppData.GetFile(filePath).OpenRead());

                // The first ReadLine drops the header and the second keeps the revision. A
                // one-line file leaves revStr null, since ReadLine returns null at the end of the
                // stream.
                revStr = streamReader.ReadLine();
                revStr = streamReader.ReadLine();
            
                streamReader.Dispose();

                // Exact, case-sensitive match. Any other revision text hides the function button
                // and clears its text.
                if (revStr == "Basic")
                {
                    _ddFunctionVisible = true;
                    _ddFunctionText = TextResource.DDLibraryPage_DownloadID;
                }
                else
                {
                    _ddFunctionVisible = false;
                    _ddFunctionText = string.Empty;
                }

                RaisePropertyChanged(() => DDFunctionVisible);
                RaisePropertyChanged(() => DDFunctionText);
            }


            // Raised on both paths because _ddLibraryFound may have changed either way.
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => AddButtonTextColor);
            RaisePropertyChanged(() => AddButtonEnabled);


            return revStr;

        }   // GetDDLibraryRev

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        // Parse the DD Library function, only one button is displayed at a time
        //    Either Display Files or Install Basic
        private void DDFunction()
        {
            // Picks the action by comparing the button text with resource strings, so the text set
            // in GetDDLibraryRev decides what the button does.
            if (_ddFunctionText == TextResource.DDLibraryPage_DownloadID)
            {
                // The download request runs on a background task, off the UI thread.
                Task.Run(() => DDwMsg());
            }
            else if (_ddFunctionText == TextResource.DDLibraryPage_DefaultID)
            {
                IFileServices fileServices = DependencyService.Get<IFileServices>();
                string extPath = fileServices.ExternalStoragePath;
                // Rebuilds the default path, stores it under "DDLibraryPath" and passes it to the
                // service, so all three agree.
                libraryPath = extPath + StringResources.DDLibraryDirectory;
                Settings.Current.Set("DDLibraryPath", libraryPath);
                App.Hart.Service.SetStoragePath(libraryPath);


                // Raising DDVersion makes a bound view re-read the revision file from the new
                // path.
                RaisePropertyChanged(() => DDVersion);
            }
        }


        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        //  Download the DD Library app
        private void DDwMsg()
        {
            INativeServices nativeServices = DependencyService.Get<INativeServices>();
            // Hands the download of the separate library app to the platform service.
            nativeServices.DownloadDDLibraryApp();
        }   

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        // Back out to the device explorer page
        private void Back()
        {
            // Unsubscribes before navigating so the BackPressed handler cannot run for the next
            // page.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
        }

        private void AddFile()
        {
            // Checked here because the command has no CanExecute. The add-file page opens only for
            // a found library that is not on the SD card.
            if (AddButtonEnabled)
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDFileSelect);
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        //
        private void ShowLibrary()
        {

            // Guarded the same way as AddFile: nothing happens when no library was found.
            if (ButtonEnabled)
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");

                // The shared MenuControl is built only when it is missing or reports itself
                // invalid. A false SetLibraryPath stops the method before initialising, so no
                // browser command is sent.
                if (DeviceExplorerViewModel.MenuControl == null)
                {
                    if (DeviceExplorerViewModel.SetLibraryPath() == false)
                        return;

                    DeviceExplorerViewModel.SetDefaultLanguage();


                    DeviceExplorerViewModel.MenuControl = App.Hart.Service.Initialize(1);
                }
                else if (DeviceExplorerViewModel.MenuControl.IsValid == false)
                {
                    if (DeviceExplorerViewModel.SetLibraryPath() == false)
                        return;

                    DeviceExplorerViewModel.SetDefaultLanguage();

                    DeviceExplorerViewModel.MenuControl = App.Hart.Service.Initialize(1);
                }

                // Reached with a MenuControl that either was already valid or was just
                // initialised.
                DeviceExplorerViewModel.MenuControl.Command(8);   // DD File Browser
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // 
        private void LibChange()
        {
            // Toggles libraryPath between the SD card folder and the default external folder. It
            // then checks for the revision file at the new location and tells the user whether a
            // library was found there.
            IFileServices fileServices = DependencyService.Get<IFileServices>();
            string sdCardPath = fileServices.sdCardPath();
            string extPath = fileServices.ExternalStoragePath;


            // Same test as in Active: equality with the SD card path means the library is on the
            // card now, so the toggle moves it to default.
            if( sdCardPath + StringResources.DDLibraryDirectory == libraryPath)
            {
                libraryPath = extPath + StringResources.DDLibraryDirectory;     

                _onSDCard = false;

                SDCardText = TextResource.DDLibraryPage_SetToSDCardID;
            }
            else
            {
                libraryPath = sdCardPath + StringResources.DDLibraryDirectory;

                _onSDCard = true;

                SDCardText = TextResource.DDLibraryPage_SetToDefaultID;
            }

            string filePath = libraryPath + "/DD Library Rev.dvm";
            // The move happens even when the new location holds no library. The alert only reports
            // it, with different text for the SD and default targets.
            if (!fileServices.FileExist(filePath))
            {
                if (sdCardPath + StringResources.DDLibraryDirectory == libraryPath)
                { 
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_MoveErrorSDID, TextResource.DDLibraryErrorID, null);
                }
                else
                {
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_MoveErrorDefaultID, TextResource.DDLibraryErrorID, null);
                }
            }
            else
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_MoveOKID, TextResource.DDLibraryID, null);

            // The service path is updated whether or not a library was found, so it always matches
            // libraryPath.
            App.Hart.Service.SetStoragePath(libraryPath);
            RaisePropertyChanged(() => SDCardVisible);
            RaisePropertyChanged(() => SDCardText);

            RaisePropertyChanged(() => DDVersion);
            DDLibraryLocation = libraryPath;
            RaisePropertyChanged(() => DDLibraryLocation);
            // Called for its side effects, refreshing _ddLibraryFound and the button states for
            // the new location. The returned revision is not used.
            GetDDLibraryRev();


        }   // LibChange

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // 
        private void UpdatesCheck()
        {
        }   // UpdatesCheck




        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        private void LibraryInstall()
        {
            // Acts on the BtnFunction chosen by the last Active pass. None matches no case and
            // does nothing.
            switch (BtnFunction)
            {
                // Download a new version
                case CmdFunctions.Install:
                    // PreInstallTask may show a confirm dialog and start the download, so it runs
                    // off the UI thread.
                    Task.Run(() => PreInstallTask());
                    break;

                // If license expired, no new downloads, shoe the web to purchase page
                case CmdFunctions.Purchase:
                    // The static WebViewViewModel fields are set before navigating so the web page
                    // opens with this title and returns to the library page.
                    WebViewViewModel.Title = TextResource.DDLibraryPage_LibraryPurchaseEmailID;
                    WebViewViewModel.Uri = "https://www.vendor.example/online_store/sw_up_1yr";
                    WebViewViewModel.ReturnTo = HomePage.MenuPages.DDLibrary;

                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.WebView);

                    break;

                case CmdFunctions.Contact:
                    string customerID = string.Empty;

                    if (Settings.Current.Contains("LicenseID"))
                        customerID = Settings.Current.Get<string>("LicenseID");
                    // The mail body is the saved license ID placed between two resource strings.
                    // It is empty if no ID was stored.
                    string msgModify = TextResource.DDLibraryPage_LicenseIDlID + customerID + TextResource.DDLibraryPage_LicenseIDNotFoundlID;
                    Plugin.Messaging.CrossMessaging.Current.EmailMessenger.SendEmail(TextResource.AboutPage_EmailAddressID, TextResource.DDLibraryPage_DDLibrarySupportID, msgModify);

                    break;

                case CmdFunctions.Retry:
                    // Reruns the whole license and online version check.
                    Active();
                    break;
            }


        }   // LibraryInstall()


        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // 
        private void PreInstallTask()
        {
            // With a library already present, shows its revision text and asks before overwriting.
            // With none present, it starts InstallTask at once.
            IFile ddRev = FileSystem.Current.GetFile(libraryPath + "/DD Library Rev.dvm");

            if (ddRev.Exists)
            {
                var streamRev = ddRev.OpenRead();
                byte[] convByte = new byte[ddRev.Length];
                // A single Read call is trusted to fill the buffer.
                streamRev.Read(convByte, 0, (int)ddRev.Length);
                streamRev.Dispose();
                string fileText = string.Empty;
                // Each byte becomes one char, so only single-byte text reads correctly in the
                // prompt.
                fileText = convByte.Aggregate(fileText, (current, b) => current + (char)b);
                // Removes the fixed first header line so the prompt shows only the revision lines.
                fileText = fileText.Replace("ZenroTra, Ltd - DD Library Revsion\r\n", "");


                ConfirmConfig cfield = new ConfirmConfig
                {
                    Title = TextResource.DDLibraryPage_LibraryOverwriteID,
                    CancelText = TextResource.NoID,
                    OkText = TextResource.YesID,
                    Message = fileText + TextResource.DDLibraryPage_LibraryOverwriteQuestID,
                    OnAction = ExitConfirm
                };

                // Installing continues only from ExitConfirm when the user confirms, so declining
                // leaves the library unchanged.
                UserDialogs.Instance.Confirm(cfield);
                return;

            }
            else
                Task.Run(() => InstallTask());
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        // 
        private void InstallTask()
        {
            // These handlers route later download messages to UpdateDownloadProgress and unZip.
            // unZip removes both subscriptions when it runs.
            MessagingCenter.Subscribe<FormsBackgrounding.Messages.DownloadProgressMessage>
                (this, "DownloadProgressMessage", (message) => UpdateDownloadProgress(message.Percentage));
            MessagingCenter.Subscribe<FormsBackgrounding.Messages.DownloadFinishedMessage, bool>
                (this, "DownloadFinishedMessage", (message, success) => unZip(success));

            IFileServices fileServices = DependencyService.Get<IFileServices>();
            // Entries are extracted under external storage plus DocumentDeviceDirectory. This
            // folder is built here and does not follow libraryPath.
            string doclibdir = fileServices.ExternalStoragePath;
            doclibdir += StringResources.DocumentDeviceDirectory; 


            Status = TextResource.DDLibraryPage_InstallingID;
            RaisePropertyChanged(() => Status);

            ProgressVisible = true;
            InstallVisible = false;
            StatusVisible = true;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);


            // Check the license
            string customerID = string.Empty;
            string downloadPassword = string.Empty;

            if (Settings.Current.Contains("LicenseID"))
                customerID = Settings.Current.Get<string>("LicenseID");

            if (Settings.Current.Contains("Password"))
                downloadPassword = Settings.Current.Get<string>("Password");

            customerID = customerID.Trim();
            downloadPassword = downloadPassword.Trim();


            INativeServices nativeServices = DependencyService.Get<INativeServices>() as INativeServices;

            // The idle timer is held off during the download and unpack, and every exit turns it
            // back on, the catch block before it rethrows.
            nativeServices.DisableIdleTimer(true);

            // A blank customer ID or a missing library both switch to fixed demo credentials, so a
            // first install is always a demo download.
            if ((customerID == "") || !_ddLibraryFound)
            {
                customerID = "9999";
                downloadPassword = "DEMO";
            }
            string length = string.Empty;
            string url = "https://www.vendor.example/dd_library/getdownload2.php?dd_license=" + customerID + "&dd_password=" + downloadPassword;

            // OpenWebStream returns the response stream and writes its reported length into the
            // ref string. The zip is read straight from the network stream without saving it
            // first.
            var stream1 = nativeServices.OpenWebStream(url, ref length);

            var zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(stream1);
            int totalsize = Convert.ToInt32(length);
            // A reported size under 1000 bytes is treated as an error reply rather than a zip. For
            // example, a length of "512" gives the contact-error status and the stream-error
            // alert.
            if (totalsize < 1000)
            {
                nativeServices.DisableIdleTimer(false);
                Status = TextResource.DDLibraryPage_ErrorContactID;

                RaisePropertyChanged(() => Status);

                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);

                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID, TextResource.DDLibraryErrorID, null);
            }
            else
            {
                long currentcompressed = 0;
                var zipEntry = zipInputStream.GetNextEntry();
                byte[] bData = new byte[4096];

                IDirectory dlibdir;

                try
                {
                    while (zipEntry != null)
                    {
                        // Progress counts compressed bytes before the current entry. For example,
                        // 250000 bytes done of 1000000 gives 0.25.
                        ProgressValue = (double)currentcompressed / totalsize;
                        RaisePropertyChanged(() => ProgressValue);

                        var entryFileName = zipEntry.Name;
                        // Entries with rooted or parent-stepping names are skipped and never
                        // written.
                        if (!IsRelativeEntryName(entryFileName))
                        {
                            zipEntry = zipInputStream.GetNextEntry();
                            continue;
                        }
                        var fullZipToPath = System.IO.Path.Combine(doclibdir, entryFileName);

                        if (zipEntry.IsDirectory)
                        {
                            // For a directory entry such as "Devices/", the combined path ends in
                            // a separator, and GetDirectoryName returns that folder itself, which
                            // is created if absent.
                            var directoryName = System.IO.Path.GetDirectoryName(fullZipToPath);
                            if (directoryName.Length > 0)
                            {
                                dlibdir = FileSystem.Current.GetDirectory(directoryName);

                                if (!dlibdir.Exists)
                                {
                                    dlibdir.Create();
                                }
                            }

                            zipEntry = zipInputStream.GetNextEntry();
                            continue;
                        }

                        IFile f = FileSystem.Current.GetFile(fullZipToPath);
                        // Added before the skip test, so files that are skipped still advance the
                        // progress bar.
                        currentcompressed += zipEntry.CompressedSize;

                        // Existing files are left in place unless the entry name contains ".dct"
                        // or ".dvm". For example, an existing "a.txt" is kept and an existing
                        // "a.dvm" is rewritten.
                        if (f.Exists && !zipEntry.Name.Contains(".dct") && !zipEntry.Name.Contains(".dvm"))
                        {
                            zipEntry = zipInputStream.GetNextEntry();
                            continue;
                        }

                        using (var file = f.Create())
                        {
                            // Copies from the zip stream until the current entry ends, through the
                            // shared 4096-byte buffer.
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipInputStream, file, bData);
                        }
                        zipEntry = zipInputStream.GetNextEntry();
                    }
                }
                catch (Exception ex)
                {
                    // Restores the timer and the status and progress display before rethrowing.
                    // Since the method runs under Task.Run, the exception ends up in that task.
                    zipInputStream.Dispose();
                    nativeServices.DisableIdleTimer(false);
                    Status = TextResource.DDLibraryPage_ErrorContactID;
                    RaisePropertyChanged(() => Status);
                    ProgressVisible = false;
                    RaisePropertyChanged(() => ProgressVisible);
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID + ex.ToString());
                    throw;
                }



                Status = TextResource.DDLibraryPage_InstallCompleteID;

                RaisePropertyChanged(() => Status);

                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                // wasFound holds whether the library existed before this install began, and it is
                // read before DDVersion refreshes the flag. Only a first install
                // (nothing there before) shows the completion alert and moves on to the setup
                // wizard.
                bool wasFound = _ddLibraryFound;
                RaisePropertyChanged(() => DDVersion);
                nativeServices.DisableIdleTimer(false);

                if (!wasFound)
                {
                    UserDialogs.Instance.Alert(TextResource.DDLibraryPage_InstallCompleteMsgID);
                    // Navigation is posted to the main thread because this method runs on a
                    // background task.
                    Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.SetupWizard));
                }
            }
            // Disposed here on both the size-error path and the success path. The catch block
            // disposes it itself before rethrowing.
            zipInputStream.Dispose();
            return;
        }

        /// <summary>
        /// OnAction callback of the overwrite confirm. Only a true answer starts the download,
        /// again on a background task.
        /// </summary>
        private void ExitConfirm(bool exit)
        {
            if (exit == true)
            {
                Task.Run(() => InstallTask());
            }
        }

        // Entry names must be relative and must not step out of the target folder
        private static bool IsRelativeEntryName(string entryName)
        {
            // Both separators are checked. For example, "" and "/etc/x" fail, "a/../b" fails, and
            // "docs/a.dct" passes.
            if (string.IsNullOrEmpty(entryName) || System.IO.Path.IsPathRooted(entryName))
                return false;

            foreach (var part in entryName.Split('/', '\\'))
            {
                if (part == "..")
                    return false;
            }
            return true;
        }

        private void UpdateDownloadProgress(double dvalue)
        {
            // Uses the message's Percentage value as is, with no scaling.
            ProgressValue = dvalue;

            RaisePropertyChanged(() => ProgressValue);
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //
        private void unZip(bool success)
        {
            ///////////
            // Cleanup
            MessagingCenter.Unsubscribe<FormsBackgrounding.Messages.DownloadFinishedMessage>(this, "DownloadFinishedMessage");
            // Both subscriptions are removed first, so one finished message runs this method only
            // once.
            MessagingCenter.Unsubscribe<FormsBackgrounding.Messages.DownloadProgressMessage>(this, "DownloadProgressMessage");

            IFileServices fileServices = DependencyService.Get<IFileServices>();
            INativeServices nativeServices = DependencyService.Get<INativeServices>();

            string doclibdir = fileServices.ExternalStoragePath;
            // Extracts into external storage plus a fixed subfolder, not into
            // DocumentDeviceDirectory as InstallTask does.
            doclibdir += "/ZenroTra/";

            Status = TextResource.DDLibraryPage_InstallingID;

            RaisePropertyChanged(() => Status);

            ProgressVisible = true;
            InstallVisible = false;
            StatusVisible = true;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            RaisePropertyChanged(() => StatusVisible);

            // A failed download only shows an alert. The method still goes on to look for the zip
            // file.
            if (!success)
            {
                nativeServices.DisableIdleTimer(false);
                UserDialogs.Instance.Alert("Error downloading DD Library.  Try again");
            }

            // Zip file
            IFile f2 = FileSystem.Current.Public.GetFile(fileServices.ExternalStoragePath + "/DDLibrary.zip");

            if (f2.Exists == false)
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_ZipMissingID);

                Status = TextResource.DDLibraryPage_DownloadErrorID;
                RaisePropertyChanged(() => Status);

                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                return;
            }

            var stream1 = f2.OpenRead();

            var zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(stream1);

            // The progress denominator is the zip file's length, so the ratio reaches at most 1.
            long totalsize = stream1.Length;
            long currentcompressed = 0;

            var zipEntry = zipInputStream.GetNextEntry();

            byte[] bData = new byte[4096];

            IDirectory docdir;

            try
            {
                while (zipEntry != null)
                {
                    ProgressValue = (double)currentcompressed / totalsize;
                    RaisePropertyChanged(() => ProgressValue);

                    var entryFileName = zipEntry.Name;
                    // Same entry-name filter as in InstallTask.
                    if (!IsRelativeEntryName(entryFileName))
                    {
                        zipEntry = zipInputStream.GetNextEntry();
                        continue;
                    }
                    var fullZipToPath = System.IO.Path.Combine(doclibdir, entryFileName);

                    if (zipEntry.IsDirectory)
                    {
                        var directoryName = System.IO.Path.GetDirectoryName(fullZipToPath);
                        if (directoryName.Length > 0)
                        {
                            docdir = FileSystem.Current.GetDirectory(directoryName);

                            if (!docdir.Exists)
                            {
                                docdir.Create();
                            }
                        }

                        zipEntry = zipInputStream.GetNextEntry();
                        continue;
                    }

                    IFile f = FileSystem.Current.GetFile(fullZipToPath);
                    currentcompressed += zipEntry.CompressedSize;

                    // Unlike InstallTask, no existing file is kept here: every file entry is
                    // rewritten.
                    using (var file = f.Create())
                    {

                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipInputStream, file, bData);
                    }
                    zipEntry = zipInputStream.GetNextEntry();
                }
            }
            catch (Exception ex)
            {
                // Resets the idle timer and the display, then rethrows without deleting the zip.
                nativeServices.DisableIdleTimer(false);
                Status = TextResource.DDLibraryPage_ErrorContactID;
                RaisePropertyChanged(() => Status);
                ProgressVisible = false;
                RaisePropertyChanged(() => ProgressVisible);
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_StreamErrorID + ex.ToString());
                throw;
            }
            // Close resources
            zipInputStream.Dispose();
            // The archive is deleted only after a full extraction, since the catch block rethrows
            // before this point.
            f2.DeleteIfExists();


            Status = TextResource.DDLibraryPage_InstallCompleteID;

            RaisePropertyChanged(() => Status);

            ProgressVisible = false;
            RaisePropertyChanged(() => ProgressVisible);
            RaisePropertyChanged(() => InstallVisible);
            // Same first-install test as in InstallTask, but this path moves on to the Bluetooth
            // devices page rather than the setup wizard.
            bool wasFound = _ddLibraryFound;
            RaisePropertyChanged(() => DDVersion);
            nativeServices.DisableIdleTimer(false);

            // Notify the user that the update completed
            if (!wasFound)
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_InstallCompleteMsgID);
                Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices));
            }

        }



    }
}
