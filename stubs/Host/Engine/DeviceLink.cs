// Plain stand-in for the device-description engine: its link to the instrument. Requests are long
// frames (82, five-byte unique address, command, byte count, data, XOR checksum) handed to Hart's
// SendReceiveCallback; the device is found with Hart's DiscoveryCallback (command 0 at the poll
// address). Replies come back as Hart framed them, delimiter first.
using System;
using System.Collections.Generic;
using Acr.Settings;

namespace Host
{
    public class DeviceLink
    {
        private const int Timeout = 1000;

        private readonly HartEngine _engine;
        private readonly object _lock = new object();
        private byte[] _address;

        public DeviceLink(HartEngine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// The field device status byte of the last reply
        /// </summary>
        public byte DeviceStatus { get; private set; }

        /// <summary>
        /// Polls for the device. Returns the data of its command 0 reply (response code, device
        /// status, identity) and takes its unique address from it, or null when nothing answered.
        /// </summary>
        public byte[] Poll()
        {
            byte[] data;
            lock (_lock)
                data = Parse(_engine.Discover(), 0);
            if (data == null || data.Length < 14 || data[0] != 0)
                return null;

            // Hart's discovery sets the master bit when the HARTMaster setting is "0".
            byte master = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1")) == 0 ? (byte)0x80 : (byte)0;
            _address = new byte[] { (byte)((data[3] & 0x3F) | master), data[4], data[11], data[12], data[13] };
            DeviceStatus = data[1];
            return data;
        }

        /// <summary>
        /// Sends a command to the polled device. Returns the reply's data field (response code,
        /// device status, then the command's data), or null when no reply came.
        /// </summary>
        public byte[] Command(byte command, byte[] data)
        {
            if (_address == null)
                return null;
            var frame = new List<byte> { 0x82 };
            frame.AddRange(_address);
            frame.Add(command);
            frame.Add((byte)data.Length);
            frame.AddRange(data);
            byte sum = 0;
            foreach (byte b in frame)
                sum ^= b;
            frame.Add(sum);

            lock (_lock)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    uint result = 0;
                    byte[] reply = Parse(_engine.SendReceive(frame.ToArray(), Timeout, ref result), command);
                    if (reply != null && reply.Length >= 2)
                    {
                        DeviceStatus = reply[1];
                        return reply;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The data field of a reply to the command, after any preambles: null when the bytes are
        /// no such reply
        /// </summary>
        private static byte[] Parse(byte[] reply, byte command)
        {
            if (reply == null)
                return null;
            int i = 0;
            while (i < reply.Length && reply[i] == 0xFF)
                i++;
            if (i >= reply.Length || (reply[i] & 0x07) != 0x06)
                return null;
            int addressLength = (reply[i] & 0x80) != 0 ? 5 : 1;
            int header = i + 1 + addressLength + 2;
            if (reply.Length < header || reply[header - 2] != command)
                return null;
            int count = reply[header - 1];
            if (reply.Length < header + count)
                return null;
            var data = new byte[count];
            Array.Copy(reply, header, data, 0, count);
            return data;
        }
    }
}
