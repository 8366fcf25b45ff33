// Stand-in for the 4-20 mA loop the modems clip onto: a simulated multidrop loop holding the two
// HART field devices. A request put on the loop is answered by the device it addresses.
using System.Collections.Generic;
using System.Linq;

namespace Host
{
    public static class HartLoop
    {
        /// <summary>
        /// The field devices on the loop: [0] pressure transmitter at poll address 0, [1]
        /// temperature transmitter at poll address 1. Tests and the engine stand-in read and set
        /// their variables here.
        /// </summary>
        public static readonly List<FieldDevice> Devices = new List<FieldDevice> { FieldDevice.Pressure(), FieldDevice.Temperature() };

        /// <summary>
        /// Puts the two devices back as they left the factory
        /// </summary>
        public static void Reset()
        {
            lock (Devices)
            {
                Devices.Clear();
                Devices.Add(FieldDevice.Pressure());
                Devices.Add(FieldDevice.Temperature());
            }
        }

        /// <summary>
        /// The reply frame (delimiter through checksum, no preambles) to a request, or null when no
        /// device answers. A short frame reaches the device at that poll address and carries only
        /// command 0 (HART 6 and later); a long frame reaches the device with that unique address,
        /// or, for command 11 sent to the broadcast address, the device with that tag. The reply
        /// carries the request's address, so its master bit is the request's.
        /// </summary>
        public static byte[] Transact(HartRequest request)
        {
            FieldDevice[] devices;
            lock (Devices)
                devices = Devices.ToArray();

            if (!request.IsLong)
            {
                FieldDevice device = devices.FirstOrDefault(d => d.PollAddress == (request.Address[0] & 0x3F));
                if (device == null || request.Command != 0)
                    return null;
                return HartFrame.Build(HartFrame.ShortReply, request.Address, 0, device.Execute(0, request.Data));
            }

            bool broadcast = (request.Address[0] & 0x3F) == 0 && request.Address.Skip(1).All(b => b == 0);
            if (broadcast)
            {
                if (request.Command != 11)
                    return null;
                foreach (FieldDevice device in devices)
                {
                    byte[] data = device.Execute(11, request.Data);
                    if (data != null)
                    {
                        byte[] address = device.LongAddress;
                        address[0] |= (byte)(request.Address[0] & 0x80);
                        return HartFrame.Build(HartFrame.LongReply, address, 11, data);
                    }
                }
                return null;
            }

            foreach (FieldDevice device in devices)
            {
                if (device.Answers(request.Address))
                {
                    byte[] data = device.Execute(request.Command, request.Data);
                    return data == null ? null : HartFrame.Build(HartFrame.LongReply, request.Address, request.Command, data);
                }
            }
            return null;
        }
    }
}
