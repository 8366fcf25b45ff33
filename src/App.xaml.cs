/*
 * Chooses the app's first page and sets up the modem links. The App constructor records the UI
 * thread, sets the language, creates the three transport wrappers and the Hart object, and runs a
 * licensing check when the platform requires one. A failed licensing or EULA step opens the
 * Licensing or Eula page and returns early. Otherwise the page depends on whether the DD library
 * file is present. Each transport wrapper subscribes to its platform service's MessagingCenter
 * messages, keeps the last state string, and passes received bytes to the shared static App.Hart.
 */
using System;
using Xamarin.Forms;
using Version.Plugin;
using DaltaNor.DependencyObjects;
using DaltaNor.Licensing;
using DaltaNor.Localize;
using DaltaNor.Style;
using Acr.DeviceInfo;
using Acr.IO;
using Acr.UserDialogs;
using DaltaNor.Bluetooth;
using DaltaNor.Ethernet;
using DaltaNor.USB;
using static Acr.DeviceInfo.DeviceInfo;

namespace DaltaNor
{
    /// <summary>
    /// This is the main Xamarin.Forms Application
    /// </summary>
    public partial class App : Application
	{
        /// <summary>
        /// The bluetooth interface object
        /// </summary>
        public static BluetoothNetwork Bluetooth;
        /// <summary>
        /// Like Bluetooth, these static transport wrappers are created once in the App constructor
        /// and pass their incoming bytes to Hart.
        /// </summary>
        public static EtherNetwork Ethernet;
        public static USBNetwork USBPort;
        /// <summary>
        /// The hart interface object
        /// </summary>
        public static Hart Hart;
        /// <summary>
        /// The handle for the License Manager
        /// </summary>
        public static ILicenseManager LicenseManager;
        /// <summary>
        /// Will hold the main UI thread ID number - used by File.ValidateDevice()
        /// </summary>
        public static int MainThreadId;
        /// <summary>
        /// Hook back to the main application object
        /// </summary>
        public static App Instance;
        /// <summary>
        /// Keeps track of what modem connection you have - aka: Bluetooth or TCP/IP (Wifi)
        /// </summary>
        public static bool ConnectionState;
        /// <summary>
        /// True if permissions have been validated
        /// </summary>
        public static bool bPermissions;
      
        /// <summary>
        /// Constructor for the Application object - this is where we branch into which Application Main screen is shown
        /// </summary>
        public App ()
		{
			// Loads the XAML part of the application before any statics are set or MainPage is
			// chosen.
			InitializeComponent();
            MainThreadId = System.Environment.CurrentManagedThreadId;

            DependencyService.Get<ILocalize>().SetLocale(); // set the language to use

            Bluetooth = new BluetoothNetwork();
            Ethernet = new EtherNetwork();
            USBPort = new USBNetwork();
            Hart = new Hart();
            // Instance is set only after every static transport and Hart object exists.
            Instance = this;

            #region Licensing...
            // If the platform device requires licensing, check here
            LicenseManager = DependencyService.Get<ILicenseManager>();
            
            // strBasePath is used again after the licensing region to build the DD library path.
            string strBasePath,strGetPath;
            var _fileServices = DependencyService.Get<IFileServices>();
            strBasePath = _fileServices.ExternalStoragePath + StringResources.DDLibraryDirectory;
            // This directory is created even when the platform needs no licensing.
            strGetPath = strBasePath + "/0000f9/0083";
            var _dir = FileSystem.Current.GetDirectory(strGetPath);
            if (!_dir.Exists)
            {
                _dir.Create();
            }
            // When no license manager is registered or licensing is not required, control skips to
            // the library check and LicenseManager is set to null.
            if (LicenseManager != null && LicenseManager.RequiresLicensing())
            {
                // Lowercasing makes the model test case-insensitive: "SM-T395" becomes "sm-t395",
                // which contains "sm-t39".
                string strModel = Hardware.Model.ToLower();
                bool bLic;
                if (strModel.Contains("sm-t39") || strModel.Contains("smart-ex"))
                {
                    // For Samsung 959's, license file, by defn. has to be in internal storage
                    var strInternalLFPath1 = _fileServices.InternalStoragePath + "/files/LicenseFile.lfx";
                    // Only the file's existence is checked; Initialize receives the internal
                    // storage folder, not the file path.
                    var fileInLic = FileSystem.Current.GetFile(strInternalLFPath1);
                    if(fileInLic.Exists)
                        bLic = LicenseManager.Initialize(_fileServices.InternalStoragePath, strGetPath);
                    else
                    {
                        // lf not detected in internal storage, check for backup...
                        var strFilePath = strBasePath + "/000000/0063";
                        // The backup folder is created before Initialize reads from it.
                        var _dir1 = FileSystem.Current.GetDirectory(strFilePath);
                        if (!_dir1.Exists)
                        {
                            _dir1.Create();
                        }
                        bLic = LicenseManager.Initialize(strFilePath, strGetPath);
                    }
                }
                else
                    bLic = LicenseManager.Initialize(_fileServices.InternalStoragePath, strGetPath);

                // A failed Initialize opens the Licensing page and returns, so the DD library
                // check never runs.
                if (!bLic)
                {
                    MainPage = new Views.HomePage(Views.HomePage.MenuPages.Licensing);
                    return;
                }
                else
                {
                    // A successful Initialize is not enough; a failed Refresh also sends the user
                    // to the Licensing page.
                    bool bRet = LicenseManager.Refresh();
                    if (!bRet)
                    {
                        MainPage = new Views.HomePage(Views.HomePage.MenuPages.Licensing);
                        return;
                    }
                    
                    // Once licensing reaches this point, the Licensed setting is set to true.
                    bool bLicensed = Acr.Settings.Settings.Current.Get<bool>("Licensed", false);
                    if (!bLicensed)
                        Acr.Settings.Settings.Current.Set("Licensed", true); // Done licensing...

                    // The value starts empty, so a missing EULA setting is treated like any value
                    // other than "Yes" and opens the Eula page.
                    string strEULA = string.Empty;
                    if(Acr.Settings.Settings.Current.Contains("EULA"))
                        strEULA= Acr.Settings.Settings.Current.Get<string>("EULA");
                    if (strEULA != "Yes")
                    {
                        MainPage = new Views.HomePage(Views.HomePage.MenuPages.Eula);
                        return;
                    }

                    // Let's see if this device is licensed for continued use...
                    string strTemp = string.Empty;
                    // strTemp is passed by ref, but this method does not use what it receives.
                    string strLicenseStat = LicenseManager.RefreshStatus(ref strTemp);
                    // The comparison is exact and case-sensitive; any other status returns the
                    // user to the Licensing page.
                    if (!strLicenseStat.Equals("FullNonExpiring"))
                    {
                        MainPage = new Views.HomePage(Views.HomePage.MenuPages.Licensing);
                        return;
                    }
                }
            }
            // LicenseManager is cleared only on this path, when licensing was skipped or every
            // check passed; each early return above leaves it set.
            LicenseManager = null;
            #endregion

            // If DD library is not downloaded, pop download page
            bool bFileExists;
            string strLibGetPath = strBasePath + "/DD Library Rev.dvm";
            // The check runs against the AppData folder using a path built from external storage.
            bFileExists = FileSystem.Current.AppData.FileExists(strLibGetPath);
            
            // A missing library file opens the download page; otherwise the home page opens with
            // no sub-page.
            if (!bFileExists)
            {
                    MainPage = new Views.HomePage(Views.HomePage.MenuPages.DDLibrary);
            }
            else
                MainPage = new Views.HomePage(Views.HomePage.MenuPages.None);
        }

		protected override void OnStart ()
		{
			// Handle when your app starts
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			// Handle when your app resumes
		}
	}

	/// <summary>
	/// Wraps the platform Ethernet service and keeps its connection state up to date from
	/// MessagingCenter messages.
	/// </summary>
	public class EtherNetwork
	{
        readonly IEthernetService _service;

        public EtherNetwork()
        {
        
            _service = DependencyService.Get<IEthernetService>();

            // These handlers run only for messages sent with IEthernetService as the sender type
            // and matching argument types.
            MessagingCenter.Subscribe<IEthernetService, string>(this, "ETStateChange", (sender, state) =>ETStateChange(state));
            MessagingCenter.Subscribe<IEthernetService, bool>(this, "ETBurst", (sender, flag) => ETBurst(flag));
            MessagingCenter.Subscribe<IEthernetService, byte[]>(this, "ETBytesReceived", (sender, bytes) => ETBytesReceived(bytes));
        }

        public IEthernetService Service => _service;

        public string CurrentState { get; private set; } = string.Empty;

        /// <summary>
        /// The state starts empty, so this stays false until a "Connected" state message arrives;
        /// the match is exact.
        /// </summary>
        public bool ValidConnection => CurrentState.Equals("Connected");

        private void ETStateChange(string state)
        {
            CurrentState = state;
        }

        private void ETBurst(bool flag)
        {

        }

        /// <summary>
        /// Incoming bytes go straight to the shared Hart object and are not stored here.
        /// </summary>
        private static void ETBytesReceived(byte[] bytes)
        {
            App.Hart.ReceiveBytesFromModem(bytes);
        }
    }

	/// <summary>
	/// Follows the same pattern as EtherNetwork for the USB service, and also exposes the service's
	/// TAG.
	/// </summary>
	public class USBNetwork
	{
		readonly IUSBService _service;

		public USBNetwork()
		{
			_service = DependencyService.Get<IUSBService>();

            // The message names carry a USB prefix, so these handlers do not receive Ethernet or
            // Bluetooth messages.
            MessagingCenter.Subscribe<IUSBService, string>(this, "USBStateChange", (sender, state) => USBStateChange(state));
            MessagingCenter.Subscribe<IUSBService, bool>(this, "USBBurst", (sender, flag) => USBBurst(flag));
            MessagingCenter.Subscribe<IUSBService, byte[]>(this, "USBBytesReceived", (sender, bytes) => USBBytesReceived(bytes));
        }

		public IUSBService Service => _service;

        public string CurrentState { get; private set; } = string.Empty;

		/// <summary>
		/// Only the exact state string "Connected" counts as a connection; the empty starting value
		/// does not.
		/// </summary>
		public bool ValidConnection => CurrentState.Equals("Connected");

		/// <summary>
		/// Passes the service's TAG straight through, so it reads from the object DependencyService
		/// returned.
		/// </summary>
		public string TAG => Service.TAG;

		private void USBStateChange(string state)
		{
			CurrentState = state;
		}

		private void USBBurst(bool flag)
		{

		}

		private static void USBBytesReceived(byte[] bytes)
		{
			// USB data goes to the same Hart receive method as the other transports.
			App.Hart.ReceiveBytesFromModem(bytes);
		}
	}

	/// <summary>
	/// Wraps the Bluetooth service, selects classic or BLE mode from a setting, and also stores the
	/// modem serial number and battery text.
	/// </summary>
	public class BluetoothNetwork
    {
        readonly IBluetoothService _service;

        public BluetoothNetwork()
        {
        
            _service = DependencyService.Get<IBluetoothService>();
            // BLE sets IsBle. Any other value, including the default Bluetooth when the setting is
            // unset, clears it.
            byte iType = Acr.Settings.Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);

            if (iType == (byte)ModemTypes.BLE)
                _service.IsBle = true;
            else
                _service.IsBle = false;

            // Besides state and bytes, this wrapper also listens for serial number and battery
            // messages.
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "BTStateChange", (sender, state) =>BTStateChange(state));
            MessagingCenter.Subscribe<IBluetoothService, byte[]>(this, "BTBytesReceived", (sender, bytes) => BTBytesReceived(bytes));
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "SNReceived", (sender, strSN) => SNDataReceived(strSN));
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "BatteryReceived", (sender, strBattery) => BatteryDataReceived(strBattery));
        }

        public IBluetoothService Service => _service;

        public string CurrentState { get; private set; } = string.Empty;

        /// <summary>
        /// As with the other transports, only an exact "Connected" state makes this true.
        /// </summary>
        public bool ValidConnection => CurrentState.Equals("Connected");

        /// <summary>
        /// Holds the last serial number string received and stays empty until the first SNReceived
        /// message.
        /// </summary>
        public string SNModem { get; private set; } = string.Empty;

        /// <summary>
        /// Holds the battery text exactly as received, with no parsing.
        /// </summary>
        public string BatteryModem { get; private set; } = string.Empty;

        private void BTStateChange(string state)
        {
            CurrentState = state;
        }

        private static void BTBytesReceived(byte[] bytes)
        {
            // Bluetooth bytes reach the same Hart receive method as the Ethernet and USB data.
            App.Hart.ReceiveBytesFromModem(bytes);
        }

        private void SNDataReceived(string strSN)
        {
            SNModem = strSN;
        }

        private void BatteryDataReceived(string strBattery)
        {
            BatteryModem = strBattery;
        }
    }
}
