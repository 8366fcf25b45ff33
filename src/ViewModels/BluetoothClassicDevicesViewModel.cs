/*
 * Drives a page that lists classic Bluetooth devices and lets the user scan, connect to one device
 * and disconnect. One static list of BTDevice wrappers is shared by every instance. The service
 * adds to it through "BTDeviceFound" and "BTDiscoveryComplete" messages, which are only heard
 * between Active and Inactive. Which row counts as connected is not read from the service. It is
 * rebuilt from the "DefaultModem" setting, stored as name, pipe and address, whenever
 * SelectedDevice is set to null. Connecting runs the service call on a worker thread, and a static
 * flag drops further connect requests until the first one ends.
 */
using DaltaNor.Bluetooth;
using DaltaNor.TextResources;
using DaltaNor.Style;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.Settings;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace DaltaNor.ViewModels
{
    public class BluetoothClassicDevicesViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Holds the most recently constructed instance; DisconnectDevice calls through it.
        /// </summary>
        static private BluetoothClassicDevicesViewModel Instance;

        /// <summary>
        /// Each new instance replaces Instance and resets the connect guard, which is static and so
        /// shared with earlier instances.
        /// </summary>
        public BluetoothClassicDevicesViewModel()
        {
            Instance = this;
            ScanCommand = new Command(Scan);
            DisconnectCommand = new Command(DisconnectMsg);
            SelectCommand = new RelayCommand<BTDevice>(ConnectToDevice);
            bButtonActive = false;
        }

        /// <summary>
        /// Static, so rows and their Connected and Online flags persist across instances; the
        /// static constructor seeds it once from the service's known devices.
        /// </summary>
        private static readonly ObservableCollection<BTDevice> _devices;

        /// <summary>
        /// True while ConnectToDevice awaits the service, so further selections are ignored until
        /// that attempt ends.
        /// </summary>
        private static bool bButtonActive;



        static BluetoothClassicDevicesViewModel()
        {
            _devices = new ObservableCollection<BTDevice>();
            foreach (IBTDevice device in App.Bluetooth.Service.Devices) _devices.Add(new BTDevice(device));
        }

        public static ObservableCollection<BTDevice> DeviceList
        {
            get { return _devices; }
        }

        public ObservableCollection<BTDevice> Devices
        {
            get { return _devices; }
        }

        #region Commands
        public ICommand ScanCommand { get; private set; }
        public ICommand DisconnectCommand { get; private set; }
        public ICommand SelectCommand { get; private set; }

        /// <summary>
        /// Subscriptions are keyed on this instance and are removed in Inactive.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<IBluetoothService>(this, "BTDiscoveryComplete",
                (sender) => DiscoveryComplete());
            MessagingCenter.Subscribe<IBluetoothService, IBTDevice>(this, "BTDeviceFound",
                (sender, device) => DeviceFound(device));
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Return());
            // Setting null re-marks the connected row from the stored default modem and refreshes
            // the buttons.
            SelectedDevice = null;
            RaisePropertyChanged(() => Devices);
            RaisePropertyChanged(() => SelectedDevice);
            UpdateButtons();
            bButtonActive = false;
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<IBluetoothService>(this, "BTDiscoveryComplete");
            MessagingCenter.Unsubscribe<IBluetoothService, IBTDevice>(this, "BTDeviceFound");
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Runs the local detach on the latest instance and then on this one; neither call changes
        /// the stored default modem.
        /// </summary>
        public void DisconnectDevice()
        {
            Instance?.Disconnect();
            Disconnect();
        }

        /// <summary>
        /// Drops the back-press subscription before leaving, so this view model stops reacting to
        /// later back presses.
        /// </summary>
        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
        }

        private void UpdateButtons()
        {
            RaisePropertyChanged(() => ScanEnabled);
            RaisePropertyChanged(() => ScanTextColor);
            RaisePropertyChanged(() => DisconnectEnabled);
            RaisePropertyChanged(() => DisconnectTextColor);
        }

        /// <summary>
        /// Rows are matched by address, so a device reported again is marked online rather than
        /// added twice.
        /// </summary>
        private void DeviceFound(IBTDevice device)
        {
            // SingleOrDefault throws if two rows share an address.
            BTDevice dev = _devices.SingleOrDefault(z => z.Address.Equals(device.Address));
            if (device.Name == null)
            {
                RaisePropertyChanged(() => Devices);
            }

            if (dev == null)
            {
                dev = new BTDevice(device);
                _devices.Add(dev);
            }
            dev.Online = true;
            RaisePropertyChanged(() => Devices);
        }

        /// <summary>
        /// Closes the loading dialog Scan opened. Because Scan seeds the list before discovery, the
        /// alert shows only when even the service's known devices left it empty.
        /// </summary>
        private void DiscoveryComplete()
        {
            UserDialogs.Instance.HideLoading();
            if (_devices.Count == 0)
                UserDialogs.Instance.Alert(TextResource.DeviceNotFoundTextID, TextResource.DeviceNotFoundID);
            RaisePropertyChanged(() => Devices);
        }

        /// <summary>
        /// Results arrive later through DeviceFound and DiscoveryComplete, so this returns with the
        /// loading dialog still shown.
        /// </summary>
        private void Scan()
        {
            UserDialogs.Instance.ShowLoading(string.Format(TextResource.BluetoothPage_SearchingForID, TextResource.BluetoothPage_DevicesID));
            // The list is reset to the devices the service already knows before discovery starts,
            // and discovery then adds new ones or marks known ones online. The stored default modem
            // is marked connected again.
            _devices.Clear();
            foreach (IBTDevice device in App.Bluetooth.Service.Devices) _devices.Add(new BTDevice(device));
            // Comes after the reseed so the default modem's fresh wrapper gets Connected again.
            SelectedDevice = null;
            App.Bluetooth.Service.DoDiscovery();
            RaisePropertyChanged(() => Devices);
        }

        /// <summary>
        /// Leaves the setting untouched, so the null assignment keeps the default modem's row
        /// marked connected.
        /// </summary>
        private void Disconnect()
        {
            if ((DeviceExplorerViewModel.Instance != null) && (DeviceExplorerViewModel.Instance.AttachedToDevice))
                DeviceExplorerViewModel.Instance.DetachFromDevice();
            SelectedDevice = null;
            RaisePropertyChanged(() => SelectedDevice);
        }

        /// <summary>
        /// Does nothing unless some row is marked connected.
        /// </summary>
        private void DisconnectMsg()
        {
            if (DisconnectEnabled)
            {
                Disconnect();
                // Clearing the setting first matters: the later null assignment then reads an
                // empty address and clears Connected on every row whose address is not empty.
                Settings.Current.Set<string>("DefaultModem", string.Empty);
                App.Bluetooth.Service.Disconnect();
                SelectedDevice = null;
                RaisePropertyChanged(() => SelectedDevice);
                UserDialogs.Instance.Alert(TextResource.DisconnectFromModemID, TextResource.WirelessID);
            }
        }

        /// <summary>
        /// While the guard is set, calls are dropped, not queued.
        /// </summary>
        private async void ConnectToDevice(BTDevice device)
        {
            if (!bButtonActive)
            {
                bButtonActive = true;
                UserDialogs.Instance.ShowLoading(TextResource.BluetoothPage_ConnectingID);
                Disconnect();
                // Task.Run keeps the synchronous Connect call off the calling thread while the
                // loading dialog shows.
                if (await Task.Run(() => App.Bluetooth.Service.Connect(device.Device)))
                {
                    // For a device named "Unit7" at "00:11:22:33:44:55" this stores
                    // "Unit7|00:11:22:33:44:55". The SelectedDevice setter reads back the part
                    // after the first pipe. A null name gives "|00:11:22:33:44:55", which still
                    // yields the address.
                    Settings.Current.Set<string>("DefaultModem", device.Name + '|' + device.Address);
                    if (device.Name != null && device.Name.Contains("mobiLink"))
                    {
                        Settings.Current.Set<bool>("ismobiLink", true);
                        App.Hart.bmobiLink = true;
                        // Contains guarantees at least eight characters, so Substring(8) cannot
                        // throw; "mobiLink0421" stores "SN: 0421".
                        Settings.Current.Set<string>("SNModem", "SN: " + device.Name.Substring(8));

                    }
                    else
                    {
                        Settings.Current.Set<bool>("ismobiLink", false);
                        Settings.Current.Set<string>("SNModem", "");
                        App.Hart.bmobiLink = false;
                    }
                    HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
                    // The flags follow the new default modem, so the one before it is unmarked.
                    SelectedDevice = null;
                    // Also set directly on the passed row, since the null assignment above matched
                    // rows only by the setting's address.
                    device.Connected = true;
                    device.Online = true;
                    device.Paired = true;
                    RaisePropertyChanged(() => Devices);
                    UserDialogs.Instance.HideLoading();
                    bButtonActive = false;
                }
                else
                {
                    // After a failure the earlier detach still stands and no setting is written.
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.Alert(TextResource.ConnectionFailedTextID, TextResource.ConnectionFailedID);
                    bButtonActive = false;
                }
            }

        }

        public bool ScanEnabled
        {
            get { return true; }
        }

        public bool DisconnectEnabled
        {
            // Uses Any, so this stays valid even when several rows are marked; the SelectedDevice
            // getter is stricter.
            get { return _devices.Any(z => z.Connected); }
        }

        public override GridLength MainBodyHeight
        {
            // A star size, so the body takes 0.88 parts of the space it shares with star-sized
            // siblings.
            get { return new GridLength(0.88, GridUnitType.Star); }
        }

        #endregion

        #region Properties
        public Color ScanTextColor
        {
            get { return ColorResources.ButtonEnabledText; }
        }

        public Color DisconnectTextColor
        {
            get { return _devices.Any(z => z.Connected) ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; }
        }

        public BTDevice SelectedDevice
        {
            // SingleOrDefault throws if more than one row is marked connected.
            get { return _devices.SingleOrDefault(z => z.Connected); }
            set
            {
                // Null re-derives the flags from the setting; a device starts a connection to it.
                if (value == null)
                {
                    string modemAddress = string.Empty;
                    // If the key is absent, no flags change.
                    if (Settings.Current.Contains("DefaultModem"))
                    {
                        string ModemSelect = Settings.Current.Get<string>("DefaultModem", null);
                        if (ModemSelect != "")
                        {
                            string[] parts = ModemSelect.Split('|');
                            // For "Unit7|00:11" this gives "00:11".
                            modemAddress = parts[1];
                        }
                        else modemAddress = string.Empty;
                        foreach (BTDevice dev in _devices)
                        {
                            if (dev.Address.Equals(modemAddress)) dev.Connected = true; else dev.Connected = false;
                        }
                    }
                    RaisePropertyChanged(() => Devices);
                    RaisePropertyChanged(() => SelectedDevice);
                }
                else
                {
                    BTDevice dev = _devices.SingleOrDefault(z => z.Connected);
                    if (dev != null)
                    {
                        // Selecting the row that is already connected returns here, before
                        // UpdateButtons runs.
                        if (dev.Address.Equals(value.Address)) return;
                        dev.Connected = false;
                        // The old link is dropped before the new attempt. The setting still names
                        // the old modem until a connect succeeds.
                        App.Bluetooth.Service.Disconnect();
                    }
                    // Single throws if the address is not in the list, so only rows from this
                    // collection can be assigned.
                    dev = _devices.Single(z => z.Address.Equals(value.Address));
                    RaisePropertyChanged(() => Devices);
                    // ConnectToDevice is async void, so the setter refreshes the buttons before
                    // the connection finishes.
                    ConnectToDevice(dev);
                }
                UpdateButtons();
            }
        }

        /// <summary>
        /// Wraps one service device for binding. Connected and Online live only in the wrapper and
        /// are lost when Scan rebuilds the list. Paired writes through to the wrapped device.
        /// </summary>
        public class BTDevice : ViewModelBase
        {
            private readonly IBTDevice _device;
            private bool _connected;
            private bool _online;


            public BTDevice(IBTDevice device)
            {
                _device = device;
            }

            public IBTDevice Device
            {
                get { return _device; }
            }

            public string Name
            {
                get { return _device.Name; }
            }

            public string Address
            {
                get { return _device.Address; }
            }

            public bool Connected
            {
                get
                {
                    return _connected;
                }

                set
                {
                    _connected = value;
                    RaisePropertyChanged(() => Connected);
                    RaisePropertyChanged(() => ConnectedIcon);
                }
            }

            public bool Online
            {
                get { return _online; }
                set { _online = value; RaisePropertyChanged(() => Online); RaisePropertyChanged(() => OnlineIcon); }
            }

            public bool Paired
            {
                get { return _device.Paired; }
                set { _device.Paired = value; RaisePropertyChanged(() => Paired); RaisePropertyChanged(() => PairedIcon); }
            }

            /// <summary>
            /// Null hides the image while not connected. OnlineIcon works the same way, but
            /// PairedIcon always returns an image.
            /// </summary>
            public Xamarin.Forms.ImageSource ConnectedIcon
            {
                get { return Connected ? ImageSource.FromFile(ImageResources.ConnectedDevice) : null; }
            }

            public Xamarin.Forms.ImageSource PairedIcon
            {
                get { return ImageSource.FromFile(_device.Paired ? ImageResources.PairedDevice : ImageResources.UnpairedDevice); }
            }

            public Xamarin.Forms.ImageSource OnlineIcon
            {
                get { return Online ? ImageSource.FromFile(ImageResources.OnlineDevice) : null; }
            }

            /// <summary>
            /// For example "00:11:22:33:44:55 (Unit7)".
            /// </summary>
            public override string ToString()
            {
                return Address + " (" + Name + ")";
            }
        }

        #endregion
    }
}
