/*
 * Hosts the app's master/detail shell, with a HomeMenuPage as the side menu and a detail area that
 * shows one page per MenuPages value. The constructor picks the first detail page from stored
 * settings: the setup wizard, the device explorer or the Bluetooth list. In some cases it first
 * reconnects a remembered Bluetooth modem. Every page switch goes through SetPage, which applies
 * the license check, deactivates the old page's view model, builds or reuses a page cached by enum
 * value, activates the new one and closes the menu. MessagingCenter messages from App toggle the
 * menu ("OptionPressed") and close it ("BackPressed") while it is open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.Settings;
using DaltaNor.Bluetooth;
using DaltaNor.DependencyObjects;
using DaltaNor.Licensing;
using DaltaNor.TextResources;
using DaltaNor.Views.Pages;
using DaltaNor.ViewModels;
using Acr.IO;
using Acr.UserDialogs;
using DaltaNor.Style;

namespace DaltaNor.Views
{
	public partial class HomePage : MasterDetailPage
	{
        /// <summary>
        /// Each value is cast to int and used as the slot in _pages, so the order here fixes the
        /// cache index: None is 0 and CalCheckCalibratorDetailEdit is 42. None has no page, so
        /// SetPage throws for it unless None is already the selected page.
        /// </summary>
        public enum MenuPages
        {
            None,
            BluetoothDevices,
            DeviceExplorer,
            DDLibrary,
            Settings,
            Document,
            Licensing,
            About,
            Method,
            ItemHelp,
            DocViewer,
            Eula,
            WebView,
            EulaSamsung,
            DDFileSelect,
            DDFileShow,
            ConfigList,
            ConfigDetail,
            BrowseFileSelect,
            Locate,
            DDLicense,
            GatewayNetwork,
            IPSetup,
            Purchase,
            CalCheckList,
            CalCheckDefine,
            CalCheck,
            CalCheckDetail,
            CalCheckView,
            USBDevices,
            ProgramUpdate,
            UserManagement,
            UserList,
            Calibrator,
            Group,
            GroupAdmin,
            SetupWizard,
            MenuDialog,
            MultiDrop,
            Signature,
            CalCheckCalibrator,
            CalCheckCalibratorDetail,
            CalCheckCalibratorDetailEdit
        }

        /// <summary>
        /// Static handle to the most recently constructed HomePage, assigned in the constructor;
        /// building another HomePage replaces it.
        /// </summary>
        public static HomePage Instance;
        /// <summary>
        /// Page cache indexed by (int)MenuPages; a null slot means that page is built on its next
        /// visit. The length of 44 must stay larger than the highest enum value (42 now), or
        /// SetPage throws IndexOutOfRangeException for members added past the end.
        /// </summary>
        private readonly Page[] _pages = new Page[44];
        /// <summary>
        /// Path of the remembered-modem file, set only when the constructor reaches the file
        /// lookup; otherwise it stays empty.
        /// </summary>
        public string FileLocation { get; set; } = string.Empty;
        /// <summary>
        /// Reference point for the 60-second wait in ioTimeout.
        /// </summary>
        static DateTime StartingTime;

        /// <summary>
        /// Licensing, Purchase, Eula and DDLibrary go straight to that page. Any other argument,
        /// including the default None, runs the settings-based selection below.
        /// </summary>
        public HomePage(MenuPages page = MenuPages.None)
        {
            Instance = this;

            // With gestures off, the menu opens only through Option or by code setting
            // IsPresented.
            IsGestureEnabled = false;
            IsPresentedChanged += OnIsPresentedChanged;
            // App's OptionPressed message toggles the menu through Option.
            MessagingCenter.Subscribe<App>(this, "OptionPressed", s => Option());

            Master = new HomeMenuPage();

            if (page == MenuPages.Licensing)
            {
                SetDetailPage(MenuPages.Licensing);
            }
            else if (page == MenuPages.Purchase)
            {
                SetDetailPage(MenuPages.Purchase);
            }
            else if (page == MenuPages.Eula)
            {
                SetDetailPage(MenuPages.Eula);
            }
            else if (page == MenuPages.DDLibrary)
            {
                SetDetailPage(MenuPages.DDLibrary);
            }
            else
            {
                bool hartIpEnabled = false;
                byte ModemType = 99;

                // A stored HARTIPEnabled of true sends the user straight to the device explorer
                // below, whatever the modem type.
                if (Settings.Current.Contains("HARTIPEnabled")) { hartIpEnabled = Settings.Current.Get<bool>("HARTIPEnabled", false); }

                // Checking for Ignition setup wizard
                if (Settings.Current.Contains("ModemType")) { ModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth); } else { SetDetailPage(MenuPages.SetupWizard); return; }
                // Only the USB modem type counts as Ignition.
                bool IsIgnition = ModemType == (byte)ModemTypes.USB ? true : false;

                // If user disabled the bluetooth or connects through ethernet directly to the gateway
                if (hartIpEnabled || IsIgnition)
                {
                    // Both of these cases skip every Bluetooth lookup and open the explorer
                    // directly.
                    SetDetailPage(MenuPages.DeviceExplorer);
                }
                else
                {
                    // Check for the modem address stored in settings
                    string address = string.Empty;
                    // DefaultModem is written after a successful reconnect below, as name|address.
                    // Its presence alone sends later starts to the explorer without reading the
                    // file or connecting here.
                    if (Settings.Current.Contains("DefaultModem"))
                    {
                        SetDetailPage(MenuPages.DeviceExplorer);
                    }
                    else
                    {
                        // Verify if there is a default modem registry
                        IFileServices srv = DependencyService.Get<IFileServices>();
                        // With no IFileServices implementation registered, the modem file cannot
                        // be located, so the Bluetooth list is shown.
                        if (srv == null)
                        {
                            // For DotNet Framework
                            SetDetailPage(MenuPages.BluetoothDevices);
                            return;
                        }

                        string filePath = srv.ExternalStoragePath;
                        // For example, an ExternalStoragePath of "/storage" gives
                        // "/storage/ZenroTra/BTModem.txt".
                        FileLocation = filePath + "/ZenroTra/BTModem.txt";

                        // If default modem registry exists
                        if (FileSystem.Current.AppData.GetFile(FileLocation).Exists)
                        {
                            // Only the first line is read, and the reader is disposed right after.
                            StreamReader sr = new StreamReader(FileSystem.Current.AppData.GetFile(FileLocation).OpenRead());

                            string line = sr.ReadLine();
                            sr.Dispose();
                            // The line must hold at least two '|'-separated fields, because
                            // fields[1] is taken as the address; for "Modem|00:11" the address is
                            // "00:11". Both SingleOrDefault lookups below throw
                            // InvalidOperationException if two devices share that address and
                            // return null if none does.
                            string[] fields = line.Split('|');

                            // Check if the modem is in the registered list
                            address = fields[1];

                            // Get the device with that address
                            IBTDevice dev = App.Bluetooth.Service.Devices.SingleOrDefault(z => z.Address.Equals(address));

                            // Try connecting to the modem
                            if (dev != null && App.Bluetooth.Service.Connect(dev))
                            {
                                // Get the BTDevice that has that address as the entry of bt device ViewModel devices
                                IBTDevice baseDev = BluetoothDevicesViewModel.DeviceList.SingleOrDefault(z => z.Address.Equals(address));
                                // The connected device is looked up again in
                                // BluetoothDevicesViewModel.DeviceList so the list page shows it
                                // as online and connected. If it is not listed, the flags and the
                                // DefaultModem setting are skipped, but the explorer still opens.
                                if (baseDev != null)
                                {
                                    // Set that modem to online and connected
                                    baseDev.Online = true;
                                    baseDev.Connected = true;

                                    // Set the settings key
                                    string val = dev.Name + '|' + dev.Address;
                                    // Stored in the same name|address shape the file line is split
                                    // on, so later starts take the DefaultModem branch above.
                                    Settings.Current.Set<string>("DefaultModem", val);
                                }

                                SetDetailPage(MenuPages.DeviceExplorer);
                                // Returning here skips the fallback to the Bluetooth list. A
                                // missing file, an unknown address or a failed Connect all reach
                                // that fallback.
                                return;
                            }
                        }

                        // Since can't find default modem, then go to Bluetooth page
                        SetDetailPage(MenuPages.BluetoothDevices);
                    }
                }
            }
        }

        private void ExitConfirm(bool exit)
        {
            // ioTimeout runs on a thread-pool thread, so its wait loop does not hold up the
            // caller.
            Task.Run(() => ioTimeout());
        }

        /// <summary>
        /// Shows a loading dialog, spins while re-checking the clock without sleeping until the
        /// current time passes StartingTime plus 60 seconds, then hides the dialog. If StartingTime
        /// is 10:00:00, the dialog stays up until just after 10:01:00. A StartingTime more than 60
        /// seconds in the past ends the loop on its first check.
        /// </summary>
        private void ioTimeout()
        {
            UserDialogs.Instance.ShowLoading(string.Format(TextResource.WaitingForTimeoutID, StringResources.Wireless));
            bool waitScreenTime = true;
            while (waitScreenTime)
            {
                DateTime deadline = StartingTime.AddSeconds(60);
                if (DateTime.Now > deadline)
                {
                    waitScreenTime = false;
                }
            }

            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// The page currently in Detail, assigned by SetPage.
        /// </summary>
        public Page CurrentPage { get; set; }
        /// <summary>
        /// Starts at None, the enum default. SetPage compares against it to skip reselection, and
        /// Option reads it to lock the menu.
        /// </summary>
        public MenuPages SelectedPage { get; set; }

        /// <summary>
        /// Runs SetPage on the caller's thread, so it must be called from the UI thread.
        /// </summary>
        public void SetDetailPage(MenuPages menuPage)
        {
            SetPage(menuPage);
        }

        // When connecting this process must happen otherwise loading dialog might not appear when the gateway connect process happens after
        public async Task SetDetailPageTask(MenuPages menuPage)
        {
            // The one-millisecond delay returns control to the caller before the switch, and
            // BeginInvokeOnMainThread queues SetPage on the UI thread, so the caller carries on
            // before the page changes.
            await Task.Delay(1);
            Device.BeginInvokeOnMainThread(() => SetPage(menuPage));
        }

        /// <summary>
        /// Removes a page from the container. To be used when the pages `BindingContext` is changed or used for Android Multilang support
        /// </summary>
        /// <param name="menuPage"></param>
        public void DeleteDetailPage(MenuPages menuPage)
        {
            // The enum value is the cache slot, as in SetPage. Deleting the page that is currently
            // selected shows no change until another page has been shown, because SetPage returns
            // early when asked for the selected page.
            var index = (int)menuPage;
            _pages[index] = null;

            // This will get rebuilt on next view.
        }

        /// <summary>
        /// The BackPressed subscription exists only while the menu is open, so App's back message
        /// closes the menu only while it is showing.
        /// </summary>
        private void OnIsPresentedChanged(object sender, EventArgs eventArgs)
        {
            if (IsPresented)
            {
                MessagingCenter.Subscribe<App>(this, "BackPressed", s => Back());
            }
            else
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            }
        }

        private void Back()
        {
           IsPresented = false;
        }

        private void Option()
        {
            // While Method, ItemHelp or DocViewer is selected, the option message is ignored and
            // the menu stays as it is.
            if (SelectedPage == MenuPages.Method || SelectedPage == MenuPages.ItemHelp || SelectedPage == MenuPages.DocViewer)
                return;

            IsPresented = !IsPresented;
        }

        /// <summary>
        /// Asking for the already selected page only closes the menu. Apart from the license, EULA,
        /// web view and purchase pages, the switch is refused while the license manager reports
        /// "Unlicensed", which also just closes the menu. Otherwise the old view model gets
        /// Inactive, the target page is built or taken from _pages, its view model gets Active, and
        /// it becomes Detail.
        /// </summary>
        private void SetPage(MenuPages menuPage)
        {
            if (menuPage == SelectedPage)
            {
                IsPresented = false;
                return;
            }

            if (menuPage == MenuPages.Licensing || menuPage == MenuPages.WebView || menuPage == MenuPages.Eula || menuPage == MenuPages.EulaSamsung || menuPage == MenuPages.Purchase)
            {
                // We are not licensed so just switch views.
            }
            else
            {
                string LicenseKey = string.Empty;
                ILicenseManager licenseMgr = DependencyService.Get<ILicenseManager>();

                // check license status at this point, if its unlicensed then return else continue
                string status = licenseMgr.RefreshStatus(ref LicenseKey);
                if (status == "Unlicensed")
                {
                    IsPresented = false;
                    return;
                }
            }

            // Only binding contexts deriving from BaseMenuPageViewModel take part in the
            // Inactive/Active/Refresh calls; others are skipped.
            var mpb = CurrentPage?.BindingContext as BaseMenuPageViewModel;
            mpb?.Inactive();
            // Read before SelectedPage changes below, so it records whether the page being left is
            // Method. For example, going from Method to DeviceExplorer calls Refresh on the
            // explorer's view model after activation.
            var refreshMethod = SelectedPage == MenuPages.Method;
            var index = (int)menuPage;

            // We have to keep a BT Classic page and a BLE page. If forward to settings though, must allow user to go back.
            if (menuPage == MenuPages.BluetoothDevices)
            {
                // The Bluetooth page is rebuilt on every visit, replacing the cached one: the BLE
                // page on iOS, elsewhere the page for the stored modem type.
                switch (Device.OS)
                {
					case TargetPlatform.iOS:
						_pages[index] = new BluetoothDevicesPage_BLE();
                        break;
                    case TargetPlatform.Android:
                    default:
                        // Check which they selected before opening
                        int ModemType;
                        if (Settings.Current.Contains("ModemType"))
                        { ModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth); } else { ModemType = (byte)ModemTypes.Bluetooth; }

                        // The BLE type selects BLE. Any other value, or no stored setting, selects
                        // Classic.
                        if (ModemType == (byte)ModemTypes.BLE)
                        {
                            // IsBle on the shared Bluetooth service is set to match the page being
                            // built, so both follow the same stored ModemType.
                            App.Bluetooth.Service.IsBle = true;
                            _pages[index] = new BluetoothDevicesPage_BLE();
                        }
                        else
                        {
                            App.Bluetooth.Service.IsBle = false;
                            _pages[index] = new BluetoothDevicesPage_Classic();
                        }
                        break;
                }
            }

            // Pages are built once and reused, so a page keeps its instance and binding context
            // across visits until DeleteDetailPage clears the slot. BluetoothDevices never reaches
            // this branch because its slot was just filled.
            if (_pages[index] == null)
            {
                switch (menuPage)
                {
                    case MenuPages.DeviceExplorer:
                        _pages[index] = new DeviceExplorerPage();
                        break;
                    case MenuPages.DDLibrary:
                        _pages[index] = new DDLibraryPage();
                        break;
                    case MenuPages.Settings:
                        _pages[index] = new SettingsPage();
                        break;
                    case MenuPages.Document:
                        _pages[index] = new DocumentPage();
                        break;
                    case MenuPages.Licensing:
                        _pages[index] = new LicensingPage();
                        break;
                    case MenuPages.About:
                        _pages[index] = new AboutPage();
                        break;
                    case MenuPages.Method:
                        _pages[index] = new MethodPage();
                        break;
                    case MenuPages.ItemHelp:
                        _pages[index] = new ItemHelpPage();
                        break;
                    case MenuPages.DocViewer:
                        _pages[index] = new DocumentViewerPage();
                        break;
                    case MenuPages.Eula:
                        _pages[index] = new EulaPage();
                        break;
                    case MenuPages.WebView:
                        _pages[index] = new WebViewPage();
                        break;
                    case MenuPages.EulaSamsung:
                        _pages[index] = new EulaSamsungPage();
                        break;
                    case MenuPages.DDFileSelect:
                        _pages[index] = new DDFileSelectPage();
                        break;
                    case MenuPages.DDFileShow:
                        _pages[index] = new DDLibraryShowPage();
                        break;
                    case MenuPages.ConfigList:
                        _pages[index] = new ConfigListPage();
                        break;
                    case MenuPages.ConfigDetail:
                        _pages[index] = new ConfigDetailPage();
                        break;
                    case MenuPages.BrowseFileSelect:
                        _pages[index] = new BrowseFileSelectPage();
                        break;
                    case MenuPages.Locate:
                        _pages[index] = new LocatePage();
                        break;
                    case MenuPages.DDLicense:
                        _pages[index] = new DDLicensePage();
                        break;
                    case MenuPages.GatewayNetwork:
                        _pages[index] = new GatewayNetworkPage();
                        break;
                    case MenuPages.IPSetup:
                        _pages[index] = new IPSetupPage();
                        break;
                    case MenuPages.Purchase:
                        _pages[index] = new PurchasePage();
                        break;
                    case MenuPages.CalCheckList:
                        _pages[index] = new CalCheckListPage();
                        break;
                    case MenuPages.CalCheckDefine:
                        _pages[index] = new CalCheckDefinePage();
                        break;
                    case MenuPages.CalCheck:
                        _pages[index] = new CalCheckPage();
                        break;
                    case MenuPages.CalCheckDetail:
                        _pages[index] = new CalCheckDetailPage();
                        break;
                    case MenuPages.CalCheckView:
                        _pages[index] = new CalCheckViewPage();
                        break;
                    case MenuPages.USBDevices:
                        _pages[index] = new USBDevicesPage();
                        break;
                    case MenuPages.ProgramUpdate:
                        _pages[index] = new ProgramUpdatePage();
                        break;
                    case MenuPages.UserManagement:
                        _pages[index] = new UserPage();
                        break;
                    case MenuPages.UserList:
                        _pages[index] = new UserListPage();
                        break;
                    case MenuPages.Calibrator:
                        _pages[index] = new CalibratorPage();
                        break;
                    case MenuPages.Group:
                        _pages[index] = new GroupPage();
                        break;
                    case MenuPages.GroupAdmin:
                        _pages[index] = new GroupAdminPage();
                        break;
                    case MenuPages.SetupWizard:
                        _pages[index] = new SetupWizardPage();
                        break;
                    case MenuPages.MenuDialog:
                        _pages[index] = new MenuDialogPage();
                        break;
                    case MenuPages.MultiDrop:
                        _pages[index] = new MultiDropPage();
                        break;
                    case MenuPages.Signature:
                        _pages[index] = new SignaturePage();
                        break;
                    case MenuPages.CalCheckCalibrator:
                        _pages[index] = new CalCheckCalibratorPage();
                        break;
                    case MenuPages.CalCheckCalibratorDetail:
                        _pages[index] = new CalCheckCalibratorDetailPage();
                        break;
                    case MenuPages.CalCheckCalibratorDetailEdit:
                        _pages[index] = new CalCheckCalibratorEditDetailPage();
                        break;
                    default:
                        // Reached for None, which has no page. None can only be requested safely
                        // when it is already selected, because that case returns early above.
                        throw new ArgumentOutOfRangeException(nameof(menuPage), menuPage, null);
                }
            }

            // SelectedPage and CurrentPage change only after a page exists. If a page constructor
            // throws, the previous selection stays recorded, but its view model has already been
            // made inactive.
            SelectedPage = menuPage;
            CurrentPage = _pages[index];
            var mp = CurrentPage.BindingContext as BaseMenuPageViewModel;

            mp?.Active();

            Detail = CurrentPage;
            IsPresented = false;

            // Refresh runs after Active and after the page is in Detail, using the value captured
            // before the switch.
            if (refreshMethod)
                mp?.Refresh();
        }
    }
}
