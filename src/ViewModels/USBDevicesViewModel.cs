/*
 * Runs a page that lists USB devices and connects to or disconnects from the device on the USB
 * port. The device list is static and shared by every instance. The SelectedDevice getter returns
 * the one connected entry. Its setter either resyncs the Connected flags with the port's link
 * state (when given null) or drops the current device and starts a new connection. ConnectToDevice
 * first calls Disconnect, which assigns null to SelectedDevice, so the flags are resynced before
 * each attempt. On connect the stored DefaultModem key is set, and on disconnect it and SNModem
 * are cleared.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class USBDevicesViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Each constructor call overwrites this, so it holds the most recently built instance,
        /// which DisconnectDevice reaches.
        /// </summary>
        static USBDevicesViewModel _instance;         
        private static readonly ObservableCollection<USBDevice> _devices;
      
        static USBDevicesViewModel()
        {
            // Seeded with a single placeholder entry, and nothing in this class adds or removes
            // entries.
            _devices = new ObservableCollection<USBDevice> { new USBDevice() };

        }
        public USBDevicesViewModel()
        {
            _instance = this;
            ScanCommand = new Command(Scan);
            DisconnectCommand = new Command(DisconnectMsg);
            SelectCommand = new Command(ConnectToDevice);
        }

        public ObservableCollection<USBDevice> Devices { get { return _devices; } }

        /// <summary>
        /// Scanning is never enabled here, so the text colour is fixed to the disabled-button
        /// colour to match.
        /// </summary>
        public Color ScanTextColor
        {
            get { return Style.ColorResources.ButtonDisabledText; }
        }

        public Boolean ScanEnabled
        {
            get { return false; }
        }

        public override GridLength MainBodyHeight
        { get { return new GridLength(0.88, GridUnitType.Star); } }

        public USBDevice SelectedDevice
        {
            get
            {
                // Returns null when no entry is connected, and SingleOrDefault throws if more than
                // one entry is connected.
                return _devices.SingleOrDefault(z => z.Connected);
            }
            set
            {
                if (value == null)
                {


                    foreach (var d in Devices)
                    {
                        // A null assignment marks the device connected only while the USB link
                        // is up.
                        d.Connected = App.USBPort.ValidConnection;
                    }

                    // Both properties are raised because the getter is derived from the Connected
                    // flags just changed.
                    RaisePropertyChanged(() => Devices);
                    RaisePropertyChanged(() => SelectedDevice);
                }
                else
                {
                    var _selectedDevice = Devices.SingleOrDefault(z => z.Connected);

                    if (_selectedDevice != null)
                    {
                        // Choosing the already-connected device, matched by Address, returns at
                        // once without reconnecting or updating the buttons.
                        if (_selectedDevice.Address.Equals(value.Address))
                            return;

                        _selectedDevice.Connected = false;
                        // The port is closed before ConnectToDevice so that it reconnects from a
                        // clean state.
                        App.USBPort.Service.Disconnect();
                    }
                    RaisePropertyChanged(() => Devices);
                    // ConnectToDevice is async void, so the setter returns before the connection
                    // attempt finishes.
                    ConnectToDevice();
                }

                UpdateButtons();
            }
        }

        public ICommand ScanCommand { get; private set; }
        public ICommand DisconnectCommand { get; private set; }
        public ICommand SelectCommand { get; private set; }

        public override void Active()
        {
            // Back presses return to the device explorer only while the page is active; Inactive
            // and Return remove this handler.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Return());

            // Assigning null makes each entry's Connected flag follow the current USB link state.
            SelectedDevice = null;
            RaisePropertyChanged(() => Devices);
            RaisePropertyChanged(() => SelectedDevice);
            UpdateButtons();
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        public void DisconnectDevice()
        {
            // Disconnects the last-built instance and then this one; when they are the same
            // object, Disconnect runs twice.
            _instance?.Disconnect();
            Disconnect();
        }

        void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
           
        }

        void UpdateButtons()
        {
            RaisePropertyChanged(() => ScanEnabled);
            RaisePropertyChanged(() => ScanTextColor);
        }

        async void Scan()
        {
        }

        void Disconnect()
        {
            // The explorer is detached from the device before the selection is cleared.
            if (DeviceExplorerViewModel.Instance != null && DeviceExplorerViewModel.Instance.AttachedToDevice)
                DeviceExplorerViewModel.Instance.DetachFromDevice();

            SelectedDevice = null;
            RaisePropertyChanged(() => SelectedDevice);

        }

        void DisconnectMsg()
        {
            Disconnect();
            App.USBPort.Service.Disconnect();
            // Assigning null again after the port is closed makes the Connected flags read the
            // closed link.
            SelectedDevice = null;
            string st = string.Empty;
            // Both stored modem keys are overwritten with empty strings rather than removed.
            Acr.Settings.Settings.Current.Set<String>("DefaultModem", st);
            Acr.Settings.Settings.Current.Set<String>("SNModem", st);
            Acr.UserDialogs.UserDialogs.Instance.Alert(TextResources.TextResource.DisconnectFromModemID, TextResources.TextResource.WirelessID);
        }

        async void ConnectToDevice()
        {
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading(TextResources.TextResource.BluetoothPage_ConnectingID);
            Disconnect();

            // After a 500 ms pause, Connect runs on the thread pool so the UI thread is not
            // blocked while the loading dialog shows.
            await Task.Delay(500);
            if (await Task.Run(() => App.USBPort.Service.Connect()))
            {

                var tag = App.USBPort.TAG;
                // Whichever branch runs, DefaultModem ends up equal to the port's TAG; it is
                // written only when missing or different.
                if (Acr.Settings.Settings.Current.Contains("DefaultModem"))
                {
                    var idModem = Acr.Settings.Settings.Current.Get<String>("DefaultModem");
                    if (tag != idModem)
                        Acr.Settings.Settings.Current.Set<String>("DefaultModem", tag);
                }
                else
                    Acr.Settings.Settings.Current.Set<String>("DefaultModem", tag);
                // Marks the session as a USB link and not mobiLink, both in settings and in
                // App.Hart.
                Acr.Settings.Settings.Current.Set<Boolean>("ismobiLink", false);
                Acr.Settings.Settings.Current.Set<String>("SNModem", "");

                App.Hart.bmobiLink = false;

                // Deleting the page before setting it again makes the explorer page rebuild for
                // the new connection.
                Views.HomePage.Instance.DeleteDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
                Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);

                RaisePropertyChanged(() => Devices);
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            }
            else
            {
                // The loading dialog is hidden before the failure alert so the two do not overlap.
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                Acr.UserDialogs.UserDialogs.Instance.Alert(TextResources.TextResource.ConnectionFailedTextID, TextResources.TextResource.ConnectionFailedID);
            }
        }
      
    }
}
