// Stand-in for the platform's Bluetooth device object: a simulated entry for one modem the radio
// knows (name and address), with the flags the app sets and shows.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DaltaNor.Bluetooth;

namespace Host
{
    public class ModemDevice : IBTDevice
    {
        private bool _connected;
        private bool _online;
        private bool _paired;
        private string _serialNumber;
        private string _batteryLevel;

        public ModemDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public string Address { get; }

        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; Changed(); }
        }

        public bool Online
        {
            get { return _online; }
            set { _online = value; Changed(); }
        }

        public bool Paired
        {
            get { return _paired; }
            set { _paired = value; Changed(); }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; Changed(); }
        }

        public string BatteryLevel
        {
            get { return _batteryLevel; }
            set { _batteryLevel = value; Changed(); }
        }

        private void Changed([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString()
        {
            return Name + " (" + Address + ")";
        }
    }
}
