// Stand-in for the phone's Bluetooth radio (Classic and BLE): a simulated radio with three modems in
// range (a Classic modem, a BLE modem that reports its serial number and battery, and a mobiLink
// found by both scans). What the app writes goes to the connected modem; its reply comes back on
// a background thread through "BTBytesReceived", as the radio delivers bytes. With IsTegam set it
// also links the simulated calibrator, beside the modem, and hands its answers back through
// "SNReceived".
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.Settings;
using DaltaNor.Bluetooth;
using Xamarin.Forms;

namespace Host
{
    public class BluetoothService : IBluetoothService
    {
        private readonly object _lock = new object();

        /// <summary>
        /// Classic: the modems paired in the phone's settings. BLE: what the scans found.
        /// </summary>
        private readonly ObservableCollection<IBTDevice> _paired = new ObservableCollection<IBTDevice>();
        private readonly ObservableCollection<IBTDevice> _scanned = new ObservableCollection<IBTDevice>();

        private SimulatedModem _modem;
        private IBTDevice _device;
        private Calibrator _calibrator;

        public BluetoothService()
        {
            foreach (SimulatedModem modem in SimulatedModem.Bluetooth.Where(m => m.Reachable(false)))
                _paired.Add(new ModemDevice(modem.Name, modem.Address) { Paired = true });

            // The platform keeps the master setting the app saved.
            HartMaster = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1"));

            MessagingCenter.Subscribe<IBluetoothService>(this, "GetSN", sender => SendSerialNumber(), this);
            MessagingCenter.Subscribe<IBluetoothService>(this, "GetBatteryLevel", sender => SendBatteryLevel(), this);
            MessagingCenter.Subscribe<IBluetoothService>(this, "GetTegamModel", sender => AskCalibrator("GetTegamModel"), this);
            MessagingCenter.Subscribe<IBluetoothService>(this, "GetTegamSN", sender => AskCalibrator("GetTegamSN"), this);
        }

        public ObservableCollection<IBTDevice> Devices => IsBle ? _scanned : _paired;
        public bool IsBle { get; set; }
        // Set false to play a phone without BLE.
        public bool IsBleSupported { get; set; } = true;
        public bool IsTegam { get; set; }
        public byte HartMaster { get; set; }
        public bool bHold { get; set; }

        /// <summary>
        /// Lists the modems the scan finds (Classic or BLE, as IsBle says), each with
        /// "BTDeviceFound", then sends "BTDiscoveryComplete"
        /// </summary>
        public void DoDiscovery()
        {
            foreach (SimulatedModem modem in SimulatedModem.Bluetooth.Where(m => m.Reachable(IsBle)))
            {
                IBTDevice device = Devices.FirstOrDefault(d => d.Address == modem.Address);
                if (device == null)
                {
                    device = new ModemDevice(modem.Name, modem.Address);
                    Devices.Add(device);
                }
                device.Online = true;
                MessagingCenter.Send<IBluetoothService, IBTDevice>(this, "BTDeviceFound", device);
            }
            MessagingCenter.Send<IBluetoothService>(this, "BTDiscoveryComplete");
        }

        public IBTDevice CreateNativeDevice(string name, string address, string id)
        {
            return Devices.FirstOrDefault(d => d.Address == address) ?? new ModemDevice(name, address);
        }

        /// <summary>
        /// Connects when a modem with the device's address is in range of this kind of scan, and
        /// sends "BTStateChange" "Connected"
        /// </summary>
        public bool Connect(IBTDevice device)
        {
            if (IsTegam && device.Address == Calibrator.Tegam.Address)
            {
                _calibrator = Calibrator.Tegam;
                device.Connected = true;
                return true;
            }
            SimulatedModem modem = SimulatedModem.Bluetooth.FirstOrDefault(m => m.Address == device.Address && m.Reachable(IsBle));
            if (modem == null)
                return false;
            if (_device != null && _device != device)
                Disconnect();
            lock (_lock)
            {
                _modem = modem;
                _device = device;
            }
            device.Connected = true;
            if (!Devices.Contains(device))
                Devices.Add(device);
            MessagingCenter.Send<IBluetoothService, string>(this, "BTStateChange", "Connected");
            return true;
        }

        /// <summary>
        /// Drops the link and sends "BTStateChange" "Disconnected"; nothing when no link is up
        /// </summary>
        public void Disconnect()
        {
            IBTDevice device;
            lock (_lock)
            {
                device = _device;
                _modem = null;
                _device = null;
                _calibrator = null;
            }
            if (device == null)
                return;
            device.Connected = false;
            MessagingCenter.Send<IBluetoothService, string>(this, "BTStateChange", "Disconnected");
        }

        public void Write(byte[] bytes)
        {
            SimulatedModem modem = _modem;
            if (modem == null)
                return;
            foreach (byte[] chunk in modem.Receive(bytes))
                Later(() => MessagingCenter.Send<IBluetoothService, byte[]>(this, "BTBytesReceived", chunk));
        }

        private void SendSerialNumber()
        {
            SimulatedModem modem = _modem;
            if (modem?.SerialNumber != null)
                Later(() => MessagingCenter.Send<IBluetoothService, string>(this, "SNReceived", modem.SerialNumber));
        }

        private void SendBatteryLevel()
        {
            SimulatedModem modem = _modem;
            if (modem?.BatteryLevel != null)
                Later(() => MessagingCenter.Send<IBluetoothService, string>(this, "BatteryReceived", modem.BatteryLevel.ToString()));
        }

        /// <summary>
        /// The linked calibrator's answer, after the answers to what was asked before it
        /// </summary>
        private void AskCalibrator(string request)
        {
            string answer = _calibrator?.Answer(request);
            if (answer == null)
                return;
            Later(() => MessagingCenter.Send<IBluetoothService, string>(this, "SNReceived", answer));
        }

        private static readonly object DeliveryLock = new object();
        private static Task _deliveries = Task.CompletedTask;

        /// <summary>
        /// What the radio receives reaches the app after the reply delay, one message after the
        /// other, in the order sent
        /// </summary>
        private static void Later(Action action)
        {
            lock (DeliveryLock)
                _deliveries = _deliveries.ContinueWith(async _ =>
                {
                    await Task.Delay(SimulatedModem.ReplyDelay);
                    action();
                }).Unwrap();
        }
    }
}
