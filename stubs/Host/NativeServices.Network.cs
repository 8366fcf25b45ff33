// Stand-in for the phone's native services (network part): a simulated HART-IP network scan that
// reads the device list of the simulated gateway at the IPAddress and Port settings; no socket is
// opened.
using Acr.Settings;
using DaltaNor;

namespace Host
{
    public partial class NativeServices
    {
        /// <summary>
        /// Fills App.Hart with the gateway's network: edFoundDevices[0] is the gateway, [1..] its
        /// devices; _strGatewayNetwork pairs each device's long tag with its master, named by I/O
        /// card and channel. False when no gateway answers at the saved address.
        /// </summary>
        public bool FillNetwork()
        {
            Gateway gateway = Gateway.At(Settings.Current.Get<string>("IPAddress", ""), Settings.Current.Get<string>("Port", "5094"));
            if (gateway == null)
                return false;

            App.Hart._strGatewayNetwork.Clear();
            App.Hart.edFoundDevices[0] = new Hart.EachDevice
            {
                strLongTag = gateway.LongTag,
                strShortTag = gateway.Tag,
                HARTRev = gateway.HartRevision,
                wManID = (short)gateway.ManufacturerId,
                wDeviceType = (short)gateway.ExpandedDeviceType,
                DeviceID_1 = (byte)(gateway.DeviceId >> 16),
                DeviceID_2 = (byte)(gateway.DeviceId >> 8),
                DeviceID_3 = (byte)gateway.DeviceId,
                DeviceRev = gateway.DeviceRevision,
                DeviceProfile = gateway.DeviceProfile
            };

            string master = "Card " + gateway.Card + " Channel " + gateway.Channel;
            int i = 1;
            foreach (FieldDevice device in gateway.Devices)
            {
                App.Hart.edFoundDevices[i++] = new Hart.EachDevice
                {
                    Card = gateway.Card,
                    Channel = gateway.Channel,
                    strLongTag = device.LongTag,
                    strShortTag = device.Tag,
                    ParentIndex = 0,
                    HARTRev = device.HartRevision,
                    wManID = (short)device.ManufacturerId,
                    wDeviceType = (short)device.ExpandedDeviceType,
                    DeviceID_1 = (byte)(device.DeviceId >> 16),
                    DeviceID_2 = (byte)(device.DeviceId >> 8),
                    DeviceID_3 = (byte)device.DeviceId,
                    DeviceRev = device.DeviceRevision,
                    DeviceProfile = device.DeviceProfile
                };
                App.Hart._strGatewayNetwork.Add(new Hart.NetworkPair(master, device.LongTag));
            }
            return true;
        }
    }
}
