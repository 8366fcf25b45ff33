/*
 * Backs the page that lists Bluetooth modems and connects to one of them. The list is the shared
 * App.Bluetooth.Service.Devices collection, and each item's Connected flag marks the current
 * modem. After a successful connect, the "DefaultModem" setting is saved as "name|address".
 * Setting SelectedDevice to null re-derives every Connected flag from that setting. Active
 * subscribes to MessagingCenter messages for discovery, found devices, battery level, serial
 * number and the back button, and Inactive unsubscribes the discovery, device-found and back
 * messages. ConnectToDevice always runs Disconnect first and only sets the new device's flags once
 * the service reports a successful connect.
 */
using Acr.Settings;
using DaltaNor.Bluetooth;
using DaltaNor.Services;
using DaltaNor.Style;
using DaltaNor.TextResources;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Bluetooth View Model.
    /// </summary>
    public class BluetoothDevicesViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Instance to this class.
        /// </summary>
        static BluetoothDevicesViewModel _instance = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BluetoothDevicesViewModel()
        {
            // Each construction overwrites the static reference, so DisconnectDevice reaches the
            // most recently built instance rather than necessarily this one.
            _instance = this;
            ScanCommand = new Command(Scan);
            DisconnectCommand = new Command(DisconnectMsg);
            // SelectCommand receives the tapped list item and hands it straight to
            // ConnectToDevice, which bypasses the SelectedDevice setter and its already-connected
            // check.
            SelectCommand = new RelayCommand<IBTDevice>(ConnectToDevice);
        }
        /// <summary>
        /// Static accessor to the same shared collection that Devices returns, so callers without
        /// an instance see the same items.
        /// </summary>
        public static ObservableCollection<IBTDevice> DeviceList
        {
            get { return App.Bluetooth.Service.Devices; }
        }
        public ObservableCollection<IBTDevice> Devices
        {
            get { return App.Bluetooth.Service.Devices; }
        }
        public Color ScanTextColor
        {
            get
            {
                return ColorResources.ButtonEnabledText;
            }
        }
        /// <summary>
        /// Neither this colour nor DisconnectEnabled raises its own change notification, so
        /// UpdateButtons must run after Connected flags change or the button keeps its old state.
        /// </summary>
        public Color DisconnectTextColor
        {
            get
            {
                return Devices.Any(z => z.Connected) ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
            }
        }
        public bool ScanEnabled
        {
            get { return true; }
        }
        public bool DisconnectEnabled
        {
            get { return Devices.Any(z => z.Connected); }
        }
        public override GridLength MainBodyHeight
        {
            get
            {
                // The main body takes a 0.88 star share of the grid height.
                return new GridLength(0.88, GridUnitType.Star);
            }
        }
        /// <summary>
        /// Return selected open device.
        /// </summary>
        public IBTDevice SelectedDevice
        {
            get
            {
                // SingleOrDefault returns null when no device is connected and throws
                // InvalidOperationException if two or more are, so the code depends on at most one
                // Connected flag being set.
                return Devices.SingleOrDefault(z => z.Connected);
            }
            set
            {
                // The null path restores flags from the saved default. For "Modem|00:11" the
                // address "00:11" is taken, that device is marked Connected and every other device
                // is cleared. If the key is absent, the flags are left alone.
                if (value == null)
                {
                    string strBT = string.Empty;
                    if (Acr.Settings.Settings.Current.Contains("DefaultModem"))
                    {
                        string strBluetooth = Acr.Settings.Settings.Current.Get<string>("DefaultModem", null);
                        if (strBluetooth != "")
                        {
                            string[] parts = strBluetooth.Split('|');
                            // Relies on the "name|address" layout written by ConnectToDevice and
                            // takes the text after the first '|'. A stored empty string instead
                            // gives an empty address, which only matches a device whose address is
                            // also empty.
                            strBT = parts[1];
                        }
                        else
                            strBT = string.Empty;
                        foreach (IBTDevice d in Devices)
                        {
                            if (d.Address.Equals(strBT))
                                d.Connected = true;
                            else d.Connected = false;
                        }
                    }

                    RaisePropertyChanged(() => Devices);
                    RaisePropertyChanged(() => SelectedDevice);
                }
                else
                {

                    // If the requested device is already connected, the setter returns before
                    // UpdateButtons. Otherwise the old flag is cleared and the service is
                    // disconnected before switching.
                    IBTDevice selected = Devices.SingleOrDefault(z => z.Connected);
                    if (selected != null)
                    {
                        if (selected.Address.Equals(value.Address)) return;
                        selected.Connected = false;
                        App.Bluetooth.Service.Disconnect();
                    }
                    // Single looks up the list's own entry by address and throws if none or
                    // several entries match.
                    selected = Devices.Single(z => z.Address.Equals(value.Address));
                    RaisePropertyChanged(() => Devices);
                    ConnectToDevice(selected);
                }
                // Runs for both the null path and the switch path, because both can change which
                // device counts as connected.
                UpdateButtons();
            }
        }
        public ICommand ScanCommand { get; private set; }
        public ICommand DisconnectCommand { get; private set; }
        public ICommand SelectCommand { get; private set; }
        /// <summary>
        /// Called when this page is active.
        /// </summary>
        public override void Active()
        {
            // Subscriptions are keyed to this instance as subscriber, and each handler runs
            // whenever the service publishes the matching message.
            MessagingCenter.Subscribe<IBluetoothService>(this, "BTDiscoveryComplete", (sender) => DiscoveryComplete());
            MessagingCenter.Subscribe<IBluetoothService, IBTDevice>(this, "BTDeviceFound", (sender, device) => DeviceFound(device));
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Return());
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "BatteryReceived", (sender, strBattery) => BatteryLevelReceived(strBattery));
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "SNReceived", (sender, strSN) => SNReceived(strSN));
 
            // Re-derives the Connected flags from the saved default before the serial-number
            // request below, so the request targets the right device.
            SelectedDevice = null;
            // The reply to "GetSN" comes back as "SNReceived" and is handled by SNReceived.
            MessagingCenter.Send<IBluetoothService>(App.Bluetooth.Service, "GetSN");
            SNUpdates();
            RaisePropertyChanged(() => Devices);
            RaisePropertyChanged(() => SelectedDevice);

            UpdateButtons();

            string strDefaultModem = Acr.Settings.Settings.Current.Get<string>("DefaultModem", null);
            // A missing key yields null rather than "", so the hint only appears when the default
            // was explicitly cleared to empty, as DisconnectMsg does, and nothing is listed.
            if ((strDefaultModem == "") && (Devices.Count == 0))
            {
                UserDialogs.Instance.Alert("Tap Scan to find modems", "Bluetooth Error");

            }
        }

        /// <summary>
        /// Called when this page is no longer active.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<IBluetoothService>(this, "BTDiscoveryComplete");
            MessagingCenter.Unsubscribe<IBluetoothService, IBTDevice>(this, "BTDeviceFound");
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Copies App.Bluetooth.SNModem onto each connected device when it is non-empty and asks
        /// the service for a battery level. That reply arrives as "BatteryReceived" and is handled
        /// by BatteryLevelReceived.
        /// </summary>
        public void SNUpdates()
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (Devices[i].Connected)
                {
                    if (App.Bluetooth.SNModem != string.Empty)
                        Devices[i].SerialNumber =  App.Bluetooth.SNModem;
                    MessagingCenter.Send<IBluetoothService>(App.Bluetooth.Service, "GetBatteryLevel");
                }
            }
 
        }
        /// <summary>
        /// Ignores its argument and reads App.Bluetooth.BatteryModem instead. A value of "85" is
        /// shown as "85%".
        /// </summary>
        public void BatteryLevelReceived(string strBattery)
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (Devices[i].Connected)
                {
                    if (App.Bluetooth.BatteryModem != string.Empty)
                        Devices[i].BatteryLevel = App.Bluetooth.BatteryModem + "%";
                }
            }
            // Adds the first item again at the end and then removes its first occurrence, which
            // moves it to the back. For [A,B,C] this gives [A,B,C,A] and then [B,C,A], and the
            // resulting collection events make bound lists redraw.
            Devices.Add(Devices[0]);
            Devices.Remove(Devices[0]);

            RaisePropertyChanged(() => Devices);

        }
        /// <summary>
        /// Ignores its argument and takes the serial number from App.Bluetooth.SNModem, then uses
        /// the same move-to-end step to refresh the list.
        /// </summary>
        public void SNReceived(string strSN)
        {

            for (int i = 0; i < Devices.Count; i++)
            {
                if (Devices[i].Connected)
                {
                    if (App.Bluetooth.SNModem != string.Empty)
                        Devices[i].SerialNumber = App.Bluetooth.SNModem;
                }
            }
            Devices.Add(Devices[0]);
            Devices.Remove(Devices[0]);
            RaisePropertyChanged(() => Devices);
        }
        /// <summary>
        /// Disconnect wireless device from xplorer app.
        /// </summary>
        public void DisconnectDevice()
        {
            // When this object is the latest instance, Disconnect runs twice, once through the
            // static reference and once directly.
            _instance?.Disconnect();
            Disconnect();
        }

        /// <summary>
        /// Go back to the main page.
        /// </summary>
        private void Return()
        {
            // Unsubscribes only the back message, leaving the others in place until Inactive runs.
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
        /// Called after a new bluetooth device is found.
        /// </summary>
        /// <param name="device">Bluetooth device.</param>
        private void DeviceFound(IBTDevice device)
        {
            // Matches the reported device to the list entry by address and only marks it Online.
            // The list itself is filled by the service, not here.
            IBTDevice d = Devices.SingleOrDefault(z => z.Address.Equals(device.Address));
            d.Online = true;
           RaisePropertyChanged(() => Devices);

        }

        /// <summary>
        /// Called after the bluetooth device is found, a device is connected 
        /// or if the scan fails.
        /// </summary>
        private void DiscoveryComplete()
        {
            // Hides the loading overlay that Scan left open.
            UserDialogs.Instance.HideLoading();

            if (Devices.Count == 0)
                UserDialogs.Instance.Alert(TextResource.DeviceNotFoundTextID, TextResource.DeviceNotFoundID);
            SNUpdates();
                
            RaisePropertyChanged(() => Devices);

 
        }

        /// <summary>
        /// Scan for wireless devices and update list.
        /// </summary>
        private async void Scan()
        {
            UserDialogs.Instance.ShowLoading(string.Format(TextResource.BluetoothPage_SearchingForID, TextResource.BluetoothPage_DevicesID));
#pragma warning disable CS4014
            // Discovery runs on a worker thread, and the overlay shown above stays up until
            // DiscoveryComplete hides it.
            await Task.Run(() => App.Bluetooth.Service.DoDiscovery());
#pragma warning restore CS4014
            // Once discovery returns, requests serial and battery details for the connected
            // device.
            SNUpdates();
            RaisePropertyChanged(() => Devices);
        }

        /// <summary>
        /// Disconnect from any and all wireless devices.
        /// </summary>
        private void Disconnect()
        {
            // Detaches the explorer view model when it is attached. This method never tells the
            // Bluetooth service to disconnect; it only resets flags from the saved default.
            if ((DeviceExplorerViewModel.Instance != null) && DeviceExplorerViewModel.Instance.AttachedToDevice)
                DeviceExplorerViewModel.Instance.DetachFromDevice();
            SelectedDevice = null;
            RaisePropertyChanged(() => SelectedDevice);
        }

        private void DisconnectMsg()
        {
            // The order matters. Disconnect first re-derives flags from the still-saved default,
            // then both settings are cleared and the service link is closed. The second
            // SelectedDevice = null then reads the now-empty default and clears the flags.
            if (DisconnectEnabled)
            {
                Disconnect();
                string str = string.Empty;
                Acr.Settings.Settings.Current.Set<string>("DefaultModem", str);
                Acr.Settings.Settings.Current.Set<string>("SNModem", str);
                App.Bluetooth.Service.Disconnect();
                SelectedDevice = null;
                UserDialogs.Instance.Alert(TextResource.DisconnectFromModemID, TextResource.WirelessID);

            }
        }

        /// <summary>
        /// Method to connect to a bluetooth device.
        /// </summary>
        /// <param name="device">Device to connect to.</param>
        private async void ConnectToDevice(IBTDevice device)
        {
            // Disconnect resets the explorer and flags before the new connection, and the 500 ms
            // delay separates that teardown from the connect attempt.
            UserDialogs.Instance.ShowLoading(TextResource.BluetoothPage_ConnectingID);
            Disconnect();
            await Task.Delay(500);
            
            // A name containing "mL" or "mobiLink" sets the mobiLink mode in both the setting and
            // App.Hart. The saved serial is "SN: " plus the name from index 8 onward. The Viator
            // check below is independent, so both modes can be set for one name.
            if(device.Name != null && (device.Name.Contains("mL") || device.Name.Contains("mobiLink")))
            {
                Acr.Settings.Settings.Current.Set<bool>("ismobiLink", true);
                App.Hart.bmobiLink = true;
                Acr.Settings.Settings.Current.Set<string>("SNModem", "SN: " + device.Name.Substring(8));
            }
            else
            {
                Acr.Settings.Settings.Current.Set<bool>("ismobiLink", false);
                Acr.Settings.Settings.Current.Set<string>("SNModem", "");
                App.Hart.bmobiLink = false;
            }
            if (device.Name != null && device.Name.Contains("Viator"))
            {
                Acr.Settings.Settings.Current.Set<bool>("isViator", true);
                App.Hart.bViator = true;
            }
            else
            {
                Acr.Settings.Settings.Current.Set<bool>("isViator", false);
                App.Hart.bViator = false;

            }
                
            // Connect runs on a worker thread, and its boolean result decides between saving the
            // default and showing the failure alert.
            if (await Task.Run(() => App.Bluetooth.Service.Connect(device)))
            {
                // Saved as "name|address" and only rewritten when it differs from the stored
                // value. The SelectedDevice setter later reads the address back from it.
                string str = device.Name + "|" + device.Address;
                if (Acr.Settings.Settings.Current.Contains("DefaultModem"))
                {
                    string strBluetooth = Acr.Settings.Settings.Current.Get<string>("DefaultModem", null);
                    if (str != strBluetooth)
                        Acr.Settings.Settings.Current.Set<string>("DefaultModem", str);
                    strBluetooth = null;
                }
                else
                    Acr.Settings.Settings.Current.Set<string>("DefaultModem", str);
                HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
                // Drops the existing device explorer page and then shows it again for the newly
                // connected modem.
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
                // Connected is set only after a successful connect. The earlier Disconnect() marked
                // the old default modem again, so the flags first follow the new default.
                SelectedDevice = null;
                device.Connected = true;
                device.Online = true;
                device.Paired = true;
                RaisePropertyChanged(() => Devices);

                UserDialogs.Instance.HideLoading(); 
            }
            else
            {
                // On failure the flags stay as Disconnect re-derived them from the previous
                // default.
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(TextResource.ConnectionFailedTextID, TextResource.ConnectionFailedID);
            }

        }

        /// <summary>
        /// Represents the bluetooth device in the base IBTDevice class.
        /// </summary>
        public class BTDevice : ViewModelBase
        {
            /// <summary>
            /// The underlying device.
            /// </summary>
            private readonly IBTDevice _device;

            /// <summary>
            /// Boolean representing if the device is currently connected.
            /// </summary>
            private bool _connected;

            /// <summary>
            /// Boolean representing if the device is still online.
            /// </summary>
            private bool _online;

            /// <summary>
            /// Constructor for the bluetooth device.
            /// </summary>
            /// <param name="device">Device in IBT device format.</param>
            public BTDevice(IBTDevice device)
            {
                // Connected and Online live only in this wrapper's fields, while Paired reads and
                // writes the wrapped device directly.
                _device = device;
            }

            /// <summary>
            /// The underlying device.
            /// </summary>
            public IBTDevice Device
            {
                get { return _device; }
            }

            /// <summary>
            /// Friendly name of this device.
            /// </summary>
            public string Name
            {
                get { return _device.Name; }
            }

            /// <summary>
            /// Boolean representing if the device is currently connected.
            /// </summary>
            public bool Connected
            {
                get { return _connected; }
                set
                {
                    // Raises ConnectedIcon as well as Connected, because the icon getter depends
                    // on this flag and bindings would otherwise show a stale icon.
                    _connected = value;
                    RaisePropertyChanged(() => Connected);
                    RaisePropertyChanged(() => ConnectedIcon);
                }
            }

            /// <summary>
            /// Boolean representing if the device is still online.
            /// </summary>
            public bool Online
            {
                get { return _online; }
                set
                {
                    // Raises OnlineIcon as well as Online for the same reason.
                    _online = value;
                    RaisePropertyChanged(() => Online);
                    RaisePropertyChanged(() => OnlineIcon);
                }
            }
            /// <summary>
            /// Boolean representing if the device is paired.
            /// </summary>
            public bool Paired
            {
                get { return _device.Paired; }
                set
                {
                    // Writes through to the wrapped device, then notifies PairedIcon, which reads
                    // the wrapped device's value.
                    _device.Paired = value;
                    RaisePropertyChanged(() => Paired);
                    RaisePropertyChanged(() => PairedIcon);
                }
            }


            /// <summary>
            /// Select Icon for connected devices.
            /// </summary>
            public ImageSource ConnectedIcon
            {
                // Returns null when the device is not connected, so no icon is shown. PairedIcon,
                // by contrast, always returns either the paired or the unpaired image.
                get { return Connected ? ImageSource.FromFile(ImageResources.ConnectedDevice) : null; }
            }
            /// <summary>
            /// Select Icon for paired devices.
            /// </summary>
            public ImageSource PairedIcon
            {
                get { return ImageSource.FromFile(_device.Paired ? ImageResources.PairedDevice : ImageResources.UnpairedDevice); }
            }

            /// <summary>
            /// Select Icon for online devices.
            /// </summary>
            public ImageSource OnlineIcon
            {
                get { return Online ? ImageSource.FromFile(ImageResources.OnlineDevice) : null; }
            }
        }
    }
}
