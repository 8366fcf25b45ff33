// Stand-in for the Acr.DeviceInfo package: DeviceInfo.Hardware. There is no tablet here; the
// values name the host and can be set to play a given tablet.

namespace Acr.DeviceInfo
{
    public static class DeviceInfo
    {
        public static HardwareInfo Hardware { get; } = new HardwareInfo();
    }

    public class HardwareInfo
    {
        public string Manufacturer { get; set; } = "Host";

        public string Model { get; set; } = "Host";
    }
}
