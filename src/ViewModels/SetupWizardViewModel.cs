/*
 * Records which modem link the user picks during setup and routes to the next setup page. Four
 * radio-button properties share the `_modemType` field, so checking one unchecks the others. When
 * Continue runs, it first verifies BLE support if BLE was picked. It then saves the modem type and
 * related flags to settings. Finally it checks that the DD library file exists: if it is missing,
 * it sends the user to the DD library page; otherwise it opens the page for the chosen link.
 */
using System;
using DaltaNor.HartEngine;
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using System.Windows.Input;
using Acr.IO;
using Acr.UserDialogs;
using Acr.Settings;
using Xamarin.Forms.Xaml;

namespace DaltaNor.ViewModels
{
    public class SetupWizardViewModel : BaseMenuPageViewModel
    {
        #region Fields

        /// <summary>
        /// Points to the most recently constructed wizard, because the constructor overwrites it
        /// each time.
        /// </summary>
        public static SetupWizardViewModel Instance;

        /// <summary>
        /// Modem link code, a ModemTypes value. Stored as "ModemType" by
        /// Continue and used there to pick the next page.
        /// </summary>
        private byte _modemType;

        readonly string[] _copies = { "Disabled", "Enabled" };

        #endregion

        #region Message Properties

        public string Status { get; set; } = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Starts with Bluetooth selected, so the Bluetooth radio shows as checked before the user
        /// picks anything.
        /// </summary>
        public SetupWizardViewModel()
        {
            Instance = this;
            _modemType = (byte)ModemTypes.Bluetooth;

            ContinueCommand = new Command(Continue);
        }

        #endregion

        #region Properties


        /// <summary>
        /// All four radio properties read the one `_modemType` field, so at most one getter returns
        /// true. Setting one to true changes the field, which changes what the other three return;
        /// that is why each setter raises change notices for the other three.
        /// </summary>
        public bool BluetoothChecked
        {
            get { return _modemType == (byte)ModemTypes.Bluetooth; }
            set
            {
                // Setting false leaves `_modemType` as it is. Bindings still get notified, but no
                // property changes value.
                if (value) _modemType = (byte)ModemTypes.Bluetooth;

                // Update bindings, no broadcast
                RaisePropertyChanged(() => BluetoothLEChecked);
                RaisePropertyChanged(() => USBChecked);
                RaisePropertyChanged(() => TCPIPChecked);
            }
        }

        public bool BluetoothLEChecked
        {
            get { return _modemType == (byte)ModemTypes.BLE; }
            set
            {
                if (value) _modemType = (byte)ModemTypes.BLE;

                // Update bindings, no broadcast
                RaisePropertyChanged(() => BluetoothChecked);
                RaisePropertyChanged(() => USBChecked);
                RaisePropertyChanged(() => TCPIPChecked);
            }
        }

        public bool USBChecked
        {
            get { return _modemType == (byte)ModemTypes.USB; }
            set
            {
                if (value) _modemType = (byte)ModemTypes.USB;

                // Update bindings, no broadcast
                RaisePropertyChanged(() => BluetoothChecked);
                RaisePropertyChanged(() => BluetoothLEChecked);
                RaisePropertyChanged(() => TCPIPChecked);
            }
        }

        public bool TCPIPChecked
        {
            get { return _modemType == (byte)ModemTypes.TCPIP; }
            set
            {
                if (value) _modemType = (byte)ModemTypes.TCPIP;

                // Update bindings, no broadcast
                RaisePropertyChanged(() => BluetoothChecked);
                RaisePropertyChanged(() => BluetoothLEChecked);
                RaisePropertyChanged(() => USBChecked);
            }
        }

        public override GridLength MainBodyHeight => new GridLength(0.8, GridUnitType.Star);

        /// <summary>
        /// Star widths divide the row in proportion to their values. Tablet columns add up to 1.0
        /// (0.05+0.3+0.01+0.58+0.01+0.05), phone columns to 0.98, and each column gets its share of
        /// that total.
        /// </summary>
        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.3, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);
        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);
        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        #endregion

        #region Commands

        public ICommand ContinueCommand { get; private set; }

        #endregion

        public override void Active()
        {

        }

        /// <summary>
        /// Bound to ContinueCommand. It runs in order: BLE support check, then saving settings,
        /// then the DD library check, then navigation. Settings are saved before the DD check, so
        /// the choice is kept even if the user is sent to the DD library page.
        /// </summary>
        private void Continue()
        {
            // This runs before the BLE check, so the BackPressed subscription is removed even when
            // the method returns early below.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");

            if (_modemType == (byte)ModemTypes.BLE)
            {

                // The flag is raised before the support check and lowered again if the check
                // fails.
                App.Bluetooth.Service.IsBle = true;

                //check if this device supports ble
                if (App.Bluetooth.Service.IsBleSupported == false)
                {
                    UserDialogs.Instance.Alert("This device does not support Bluetooth Low Energy", "Setup Wizard");
                    App.Bluetooth.Service.IsBle = false;

                    // Returning here skips the save below, so an unsupported BLE choice never
                    // reaches the ModemType setting.
                    return;
                }
            }
            // Stored as the raw byte code. The switch further down uses the same value to choose
            // the page.
            Settings.Current.Set("ModemType", _modemType);

            //Check if radio has TCP/IP and reset state of HARTIPEnabled
            if (_modemType == (byte)ModemTypes.TCPIP)
            {
                Settings.Current.Set("HARTIPEnabled", true);
            }

            else{

                // Every link other than TCP/IP clears HARTIPEnabled, so a value left by an earlier
                // TCP/IP choice does not carry over. Only the USB choice also writes ismobiLink.
                Settings.Current.Set("HARTIPEnabled", false);

                //if USB mobiLink modem set the state so user does not need to set it manually
                if(_modemType == (byte)ModemTypes.USB)
                    Settings.Current.Set("ismobiLink", false);

            }

            String DDLibraryDirectory;
            IFileServices fileServices = DependencyService.Get<IFileServices>();
            DDLibraryDirectory = fileServices.ExternalStoragePath + StringResources.DDLibraryDirectory;

            // The file path is built from the external storage root, then the DD library
            // directory, then the fixed file name.
            string DDlibraryFilePath = DDLibraryDirectory + "/DD Library Rev.dvm";

            //verify DD file and path
            if (!FileSystem.Current.AppData.FileExists(DDlibraryFilePath))
            {
                UserDialogs.Instance.Alert(TextResources.TextResource.DDLibraryErrorTextID, TextResources.TextResource.DDLibraryErrorID);
                // In this branch none of the link-specific pages opens; the user goes to the DD
                // library page instead.
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
            }
            else //continue
            {
                // Bluetooth and BLE share the device list page. BLE differs only by the IsBle flag
                // set earlier.
                switch (_modemType)
                {
                    case (byte)ModemTypes.Bluetooth:
                    case (byte)ModemTypes.BLE:
                        HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices);
                        break;
                    case (byte)ModemTypes.TCPIP:
                        HomePage.Instance.SetDetailPage(HomePage.MenuPages.IPSetup);
                        break;
                    case (byte)ModemTypes.USB: //USB mobiLink
                        HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
                        break;
                    // Unreachable through the radio properties, which set only the four ModemTypes.
                    default: //Not Defined
                        break;

                }
            }
        }
    }
}
