// Stand-in for a HART-IP gateway on the network: a simulated gateway at one IP address and port
// whose I/O card 0, channel 0 is the simulated loop. It answers command 77 (send command to
// sub-device): it puts the wrapped request on the loop and wraps the sub-device's reply the same
// way. Any other command to the gateway itself is answered with response code 64.
using System.Collections.Generic;
using System.Linq;

namespace Host
{
    public class Gateway
    {
        /// <summary>
        /// The one gateway on the network, on this machine: the IPAddress setting points at it
        /// </summary>
        public static readonly Gateway Instance = new Gateway();

        public string IPAddress { get; set; } = "127.0.0.1";
        public string Port { get; set; } = "5094";

        // Identity, as FillNetwork lists it (entry 0 of the found devices). The low six bits of
        // the manufacturer id equal the top byte of the expanded device type, so the address
        // Hart builds from either names the gateway.
        public ushort ManufacturerId { get; set; } = FieldDevice.SimulatedManufacturer;
        public ushort ExpandedDeviceType { get; set; } = 0x25F0;
        public int DeviceId { get; set; } = 0x3C01F0;
        public byte HartRevision { get; set; } = 7;
        public byte DeviceRevision { get; set; } = 1;
        public byte DeviceProfile { get; set; } = 4;
        public string Tag { get; set; } = "GW-01";
        public string LongTag { get; set; } = "HART-IP Gateway GW-01";

        /// <summary>
        /// The I/O card and channel the loop is wired to
        /// </summary>
        public byte Card { get; set; }
        public byte Channel { get; set; }

        /// <summary>
        /// The devices on the gateway's channel
        /// </summary>
        public IList<FieldDevice> Devices => HartLoop.Devices;

        public static Gateway At(string ipAddress, string port)
        {
            return Instance.IPAddress == ipAddress?.Trim() && Instance.Port == port?.Trim() ? Instance : null;
        }

        /// <summary>
        /// The reply to a long frame addressed to the gateway (delimiter at [0], no preambles;
        /// bytes after the checksum are ignored), or null when it is not for the gateway.
        /// Command 77 data: card, channel, preambles, delimiter, address, command, byte count,
        /// data (no checksum). Reply data: response code, status, card, channel, then the
        /// sub-device's reply from its delimiter through its data (no checksum). Response code 2
        /// when nothing answers on that card and channel.
        /// </summary>
        public byte[] Receive(byte[] bytes)
        {
            HartRequest request = HartFrame.Parse(bytes, 0);
            if (request == null || !request.IsLong || !IsOwnAddress(request.Address))
                return null;

            var data = new List<byte>();
            if (request.Command != 77)
            {
                data.Add(64);
                data.Add(0);
                return HartFrame.Build(HartFrame.LongReply, request.Address, request.Command, data.ToArray());
            }

            byte[] sub = null;
            if (request.Data.Length < 4)
            {
                data.Add(5);
            }
            else
            {
                if (request.Data[0] == Card && request.Data[1] == Channel)
                {
                    // The gateway sends the frame on its channel with the checksum it adds.
                    List<byte> frame = request.Data.Skip(3).ToList();
                    frame.Add(HartFrame.Checksum(frame, 0, frame.Count));
                    HartRequest inner = HartFrame.Parse(frame.ToArray(), 0);
                    if (inner != null)
                        sub = HartLoop.Transact(inner);
                }
                data.Add(sub == null ? (byte)2 : (byte)0);
            }
            data.Add(0);
            if (sub != null)
            {
                data.Add(request.Data[0]);
                data.Add(request.Data[1]);
                data.AddRange(sub.Take(sub.Length - 1));
            }
            return HartFrame.Build(HartFrame.LongReply, request.Address, 77, data.ToArray());
        }

        private bool IsOwnAddress(byte[] address)
        {
            return (address[0] & 0x3F) == ((ExpandedDeviceType >> 8) & 0x3F)
                && address[1] == (byte)ExpandedDeviceType
                && address[2] == (byte)(DeviceId >> 16)
                && address[3] == (byte)(DeviceId >> 8)
                && address[4] == (byte)DeviceId;
        }
    }
}
