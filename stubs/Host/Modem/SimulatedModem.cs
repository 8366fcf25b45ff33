// Stand-in for the HART modems the phone reaches by Bluetooth or USB: a simulated modem that takes
// the bytes the app writes, puts the HART request on the simulated loop and hands back the reply
// framed as that kind of modem frames it. A mobiLink modem speaks its own packet protocol around
// the HART frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Host
{
    public enum ModemKind
    {
        /// <summary>
        /// Bluetooth Classic serial link: the reply's delimiter comes first, no preambles
        /// </summary>
        Classic,

        /// <summary>
        /// Bluetooth Low Energy: each write and reply starts with a length byte (the count of the
        /// bytes after it), then preambles, then the frame
        /// </summary>
        Ble,

        /// <summary>
        /// mobiLink packets (sequence, command, length, payload, CRC) over Bluetooth, found by
        /// both a Classic and a BLE scan
        /// </summary>
        MobiLink,

        /// <summary>
        /// USB serial link: preambles, then the frame
        /// </summary>
        Usb
    }

    public class SimulatedModem
    {
        /// <summary>
        /// How long a reply takes to come back, as the radio and the loop deliver it
        /// </summary>
        public const int ReplyDelay = 50;

        /// <summary>
        /// How long a mobiLink modem takes on the loop before its poll returns the HART reply
        /// </summary>
        public const int MobiLinkTransaction = 100;

        public static readonly SimulatedModem Classic = new SimulatedModem("HART BT Modem 3107", "02:48:41:52:54:01", ModemKind.Classic);
        public static readonly SimulatedModem Ble = new SimulatedModem("HART BLE Modem 5120", "02:48:41:52:54:02", ModemKind.Ble)
        {
            SerialNumber = "SN: 5120-0042",
            BatteryLevel = 87
        };
        public static readonly SimulatedModem MobiLink = new SimulatedModem("mobiLink2041", "02:48:41:52:54:03", ModemKind.MobiLink);
        public static readonly SimulatedModem Usb = new SimulatedModem("USB HART Modem", string.Empty, ModemKind.Usb);

        /// <summary>
        /// The Bluetooth modems in range
        /// </summary>
        public static readonly SimulatedModem[] Bluetooth = { Classic, Ble, MobiLink };

        private readonly object _lock = new object();
        private byte[] _mobiLinkReply;
        private bool _mobiLinkPending;
        private DateTime _mobiLinkReady;

        public SimulatedModem(string name, string address, ModemKind kind)
        {
            Name = name;
            Address = address;
            Kind = kind;
        }

        public string Name { get; }
        public string Address { get; }
        public ModemKind Kind { get; }

        /// <summary>
        /// What a BLE modem answers to "GetSN" and "GetBatteryLevel" (percent); null when it has
        /// none
        /// </summary>
        public string SerialNumber { get; set; }
        public int? BatteryLevel { get; set; }

        /// <summary>
        /// Whether a Classic scan (ble false) or a BLE scan (ble true) finds this modem
        /// </summary>
        public bool Reachable(bool ble)
        {
            switch (Kind)
            {
                case ModemKind.Classic:
                    return !ble;
                case ModemKind.Ble:
                    return ble;
                case ModemKind.MobiLink:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Takes the bytes written to the modem and returns the chunks it sends back (none when
        /// nothing answers)
        /// </summary>
        public List<byte[]> Receive(byte[] bytes)
        {
            var chunks = new List<byte[]>();
            if (Kind == ModemKind.MobiLink)
            {
                byte[] packet = MobiLinkReceive(bytes);
                if (packet != null)
                    chunks.Add(packet);
                return chunks;
            }

            // A BLE modem's length byte is its own; the HART request follows it.
            HartRequest request = HartFrame.Parse(bytes, Kind == ModemKind.Ble ? 1 : 0);
            if (request == null)
                return chunks;
            byte[] frame = HartLoop.Transact(request);
            if (frame == null)
                return chunks;

            var reply = new List<byte>();
            if (Kind != ModemKind.Classic)
                reply.AddRange(Enumerable.Repeat((byte)0xFF, Preambles(request)));
            reply.AddRange(frame);
            if (Kind == ModemKind.Ble)
                reply.Insert(0, (byte)reply.Count);
            chunks.Add(reply.ToArray());
            return chunks;
        }

        private static int Preambles(HartRequest request)
        {
            FieldDevice device = HartLoop.Devices.FirstOrDefault(d => request.IsLong ? d.Answers(request.Address) : d.PollAddress == (request.Address[0] & 0x3F));
            return device != null ? device.ResponsePreambles : 5;
        }

        /// <summary>
        /// mobiLink packets: [0] sequence, [1] command, [2..3] total length (low byte first),
        /// payload, CRC low, CRC high. Commands 0x01, 0x10 and 0x0D (start-up) are echoed. Command
        /// 0x06 carries a HART request ([6] its length with the checksum the modem adds, [8]
        /// preambles, [9..] the frame without checksum): it is acknowledged at once and put on the
        /// loop. Command 0x07 polls: a 6-byte packet while the reply is not ready, then
        /// [4] 0, [5] 0 (1 when no device answered), [6] frame length, [7] 0, [8..] the reply frame
        /// without its checksum.
        /// </summary>
        private byte[] MobiLinkReceive(byte[] bytes)
        {
            if (bytes.Length < 6 || (bytes[2] | (bytes[3] << 8)) != bytes.Length)
                return null;
            ushort crc = Crc(bytes, bytes.Length - 2);
            if (bytes[bytes.Length - 2] != (byte)crc || bytes[bytes.Length - 1] != (byte)(crc >> 8))
                return null;

            byte seq = bytes[0];
            byte command = bytes[1];
            lock (_lock)
            {
                switch (command)
                {
                    case 0x01:
                    case 0x10:
                    case 0x0D:
                        return MobiLinkPacket(seq, command, new byte[0]);

                    case 0x06:
                        if (bytes.Length < 9 + bytes[6] - 1 + 2)
                            return null;
                        var request = new List<byte>();
                        for (int i = 0; i < bytes[6] - 1; i++)
                            request.Add(bytes[9 + i]);
                        request.Add(HartFrame.Checksum(request, 0, request.Count));
                        HartRequest hart = HartFrame.Parse(request.ToArray(), 0);
                        _mobiLinkReply = hart == null ? null : HartLoop.Transact(hart);
                        _mobiLinkPending = true;
                        _mobiLinkReady = DateTime.UtcNow.AddMilliseconds(MobiLinkTransaction);
                        return MobiLinkPacket(seq, command, new byte[0]);

                    case 0x07:
                        if (!_mobiLinkPending || DateTime.UtcNow < _mobiLinkReady)
                            return MobiLinkPacket(seq, command, new byte[0]);
                        _mobiLinkPending = false;
                        if (_mobiLinkReply == null)
                            return MobiLinkPacket(seq, command, new byte[] { 0, 1, 0, 0 });
                        var payload = new List<byte> { 0, 0, (byte)_mobiLinkReply.Length, 0 };
                        payload.AddRange(_mobiLinkReply.Take(_mobiLinkReply.Length - 1));
                        return MobiLinkPacket(seq, command, payload.ToArray());

                    default:
                        return null;
                }
            }
        }

        private static byte[] MobiLinkPacket(byte seq, byte command, byte[] payload)
        {
            int length = 4 + payload.Length + 2;
            var packet = new List<byte> { seq, command, (byte)length, (byte)(length >> 8) };
            packet.AddRange(payload);
            ushort crc = Crc(packet.ToArray(), packet.Count);
            packet.Add((byte)crc);
            packet.Add((byte)(crc >> 8));
            return packet.ToArray();
        }

        /// <summary>
        /// The mobiLink CRC: CRC-16 with the reflected polynomial 0x8408, start 0, complemented
        /// </summary>
        public static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                byte b = bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    bool lsb = ((b ^ crc) & 1) == 1;
                    b >>= 1;
                    crc >>= 1;
                    if (lsb)
                        crc ^= 0x8408;
                }
            }
            return (ushort)~crc;
        }
    }
}
