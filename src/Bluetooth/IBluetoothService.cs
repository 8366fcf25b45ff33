using System.Collections.ObjectModel;

namespace DaltaNor.Bluetooth
{
    /// <summary>
    /// The platform's Bluetooth (Classic or BLE) link to the modem. It sends "BTStateChange",
    /// "BTBytesReceived", "SNReceived", "BatteryReceived", "BTDeviceFound" and "BTDiscoveryComplete".
    /// </summary>
    public interface IBluetoothService
    {
        ObservableCollection<IBTDevice> Devices { get; }
        bool IsBle { get; set; }
        bool IsBleSupported { get; }
        bool IsTegam { set; }
        byte HartMaster { get; set; }
        bool bHold { set; }
        void DoDiscovery();
        IBTDevice CreateNativeDevice(string name, string address, string id);
        bool Connect(IBTDevice device);
        void Disconnect();
        void Write(byte[] bytes);
    }
}
