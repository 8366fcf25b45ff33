/*
 * Describes a known Bluetooth modem: a fixed name and address, plus settable link, pairing, serial
 * and battery state with change notification.
 */
using System.ComponentModel;

namespace DaltaNor.Bluetooth
{
    /// <summary>
    /// A modem the Bluetooth link knows
    /// </summary>
    public interface IBTDevice : INotifyPropertyChanged
    {
        string Name { get; }
        string Address { get; }
        bool Connected { get; set; }
        bool Online { get; set; }
        bool Paired { get; set; }
        string SerialNumber { get; set; }
        string BatteryLevel { get; set; }
    }
}
