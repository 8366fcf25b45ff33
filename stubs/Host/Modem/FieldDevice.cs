// Stand-in for a HART field device on the loop: a simulated HART 7 transmitter that keeps its own
// variables and answers the universal and common-practice commands the app and the engine send
// (0, 1, 2, 3, 6, 11, 12, 13, 15, 16, 17, 18, 20, 22, 34, 35, 38, 44) and the device-specific
// commands 128 (read) and 129 (write) of its bit and bit-enum variables. Any other command is
// answered with response code 64 (command not implemented).
using System;
using System.Collections.Generic;

namespace Host
{
    public class FieldDevice
    {
        /// <summary>
        /// Made-up manufacturer identification code and expanded device type of the simulated
        /// transmitters (no real vendor's). The top byte of the expanded device type has its two
        /// high bits clear, so it is the first byte of the long address as it stands.
        /// </summary>
        public const ushort SimulatedManufacturer = 0x7E25;
        public const ushort SimulatedDeviceType = 0x2571;

        private readonly object _lock = new object();

        // Identity (command 0)
        public ushort ManufacturerId { get; set; } = SimulatedManufacturer;
        public ushort ExpandedDeviceType { get; set; } = SimulatedDeviceType;
        public int DeviceId { get; set; }
        public byte HartRevision { get; set; } = 7;
        public byte DeviceRevision { get; set; } = 1;
        public byte SoftwareRevision { get; set; } = 3;
        public byte HardwareRevision { get; set; } = 2;
        public byte Flags { get; set; }
        public byte Preambles { get; set; } = 5;
        public byte ResponsePreambles { get; set; } = 5;
        public byte DeviceProfile { get; set; } = 1;
        public ushort ConfigChangeCounter { get; set; }
        public bool ConfigChanged { get; set; }

        /// <summary>
        /// 0..63. Loop current mode 1 drives 4-20 mA from the PV; 0 holds the loop at 4 mA
        /// (multidrop).
        /// </summary>
        public byte PollAddress { get; set; }
        public byte LoopCurrentMode { get; set; } = 1;

        // Text (commands 12/17, 13/18, 20/22)
        public string Tag { get; set; } = string.Empty;
        public string Descriptor { get; set; } = string.Empty;
        public DateTime Date { get; set; } = new DateTime(2024, 1, 1);
        public string Message { get; set; } = string.Empty;
        public string LongTag { get; set; } = string.Empty;
        public int FinalAssemblyNumber { get; set; }

        // Dynamic variables (commands 1, 2, 3) with their unit codes
        public float PV { get; set; }
        public byte PVUnits { get; set; }
        public float SV { get; set; }
        public byte SVUnits { get; set; }
        public float TV { get; set; }
        public byte TVUnits { get; set; }
        public float QV { get; set; }
        public byte QVUnits { get; set; }

        // Range (commands 15, 34, 35)
        public float UpperRange { get; set; } = 100;
        public float LowerRange { get; set; }
        public byte RangeUnits { get; set; }
        public float Damping { get; set; }
        public byte AlarmSelection { get; set; }
        public byte TransferFunction { get; set; }
        public bool WriteProtected { get; set; }

        // Device-specific variables (commands 128, 129)
        public byte BitVariable { get; set; }
        public byte BitEnumVariable { get; set; }

        /// <summary>
        /// The PV in range units as a percent of the range
        /// </summary>
        public float PercentOfRange
        {
            get
            {
                float pv = UnitCodes.Convert(PV, PVUnits, RangeUnits);
                return (pv - LowerRange) / (UpperRange - LowerRange) * 100f;
            }
        }

        /// <summary>
        /// 4-20 mA from the percent of range, held within 3.8..20.5 mA; 4 mA when loop current mode
        /// is off.
        /// </summary>
        public float LoopCurrent
        {
            get
            {
                if (LoopCurrentMode == 0)
                    return 4f;
                return Math.Clamp(4f + 16f * PercentOfRange / 100f, 3.8f, 20.5f);
            }
        }

        /// <summary>
        /// The field device status byte sent with every reply
        /// </summary>
        public byte Status
        {
            get
            {
                byte status = 0;
                if (ConfigChanged)
                    status |= 0x40;
                if (LoopCurrentMode == 0)
                    status |= 0x08;
                else if (LoopCurrent == 3.8f || LoopCurrent == 20.5f)
                    status |= 0x04;
                return status;
            }
        }

        /// <summary>
        /// The five address bytes of the long frame, master and burst bits clear
        /// </summary>
        public byte[] LongAddress => new byte[]
        {
            (byte)((ExpandedDeviceType >> 8) & 0x3F), (byte)ExpandedDeviceType,
            (byte)(DeviceId >> 16), (byte)(DeviceId >> 8), (byte)DeviceId
        };

        /// <summary>
        /// The device's folder in the DD library: manufacturer id as 6 hex digits and device type
        /// as 4, e.g. "007e25/2571"
        /// </summary>
        public string LibraryFolder => ManufacturerId.ToString("x6") + "/" + ExpandedDeviceType.ToString("x4");

        public bool Answers(byte[] longAddress)
        {
            byte[] own = LongAddress;
            if ((longAddress[0] & 0x3F) != own[0])
                return false;
            for (int i = 1; i < 5; i++)
                if (longAddress[i] != own[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Runs one command and returns the reply's data field: response code, device status, then
        /// the command's data (none after an error). Null means the device stays silent (command 11
        /// with another tag).
        /// </summary>
        public byte[] Execute(byte command, byte[] data)
        {
            lock (_lock)
            {
                var reply = new List<byte>();
                byte rc = Run(command, data, reply);
                if (rc == 0xFF)
                    return null;
                var result = new List<byte> { rc, Status };
                if (rc == 0)
                    result.AddRange(reply);
                return result.ToArray();
            }
        }

        private byte Run(byte command, byte[] data, List<byte> reply)
        {
            switch (command)
            {
                case 0:
                    Identity(reply);
                    return 0;

                case 11:
                    if (data.Length < 6)
                        return 5;
                    if (HartFrame.Unpack(data, 0, 6) != HartFrame.Unpack(HartFrame.Pack(Tag, 6), 0, 6))
                        return 0xFF;
                    Identity(reply);
                    return 0;

                case 1:
                    reply.Add(PVUnits);
                    HartFrame.PutFloat(reply, PV);
                    return 0;

                case 2:
                    HartFrame.PutFloat(reply, LoopCurrent);
                    HartFrame.PutFloat(reply, PercentOfRange);
                    return 0;

                case 3:
                    HartFrame.PutFloat(reply, LoopCurrent);
                    reply.Add(PVUnits);
                    HartFrame.PutFloat(reply, PV);
                    reply.Add(SVUnits);
                    HartFrame.PutFloat(reply, SV);
                    reply.Add(TVUnits);
                    HartFrame.PutFloat(reply, TV);
                    reply.Add(QVUnits);
                    HartFrame.PutFloat(reply, QV);
                    return 0;

                case 6:
                    if (data.Length < 1)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    if (data[0] > 63)
                        return 2;
                    PollAddress = data[0];
                    // A HART 5 master sends no mode: address 0 drives the loop, others hold 4 mA.
                    LoopCurrentMode = data.Length > 1 ? data[1] : (byte)(data[0] == 0 ? 1 : 0);
                    Changed();
                    reply.Add(PollAddress);
                    reply.Add(LoopCurrentMode);
                    return 0;

                case 12:
                    reply.AddRange(HartFrame.Pack(Message, 24));
                    return 0;

                case 13:
                    TagDescriptorDate(reply);
                    return 0;

                case 15:
                    reply.Add(AlarmSelection);
                    reply.Add(TransferFunction);
                    reply.Add(RangeUnits);
                    HartFrame.PutFloat(reply, UpperRange);
                    HartFrame.PutFloat(reply, LowerRange);
                    HartFrame.PutFloat(reply, Damping);
                    reply.Add(WriteProtected ? (byte)1 : (byte)0);
                    reply.Add(250);
                    reply.Add(0);
                    return 0;

                case 16:
                    reply.Add((byte)(FinalAssemblyNumber >> 16));
                    reply.Add((byte)(FinalAssemblyNumber >> 8));
                    reply.Add((byte)FinalAssemblyNumber);
                    return 0;

                case 17:
                    if (data.Length < 24)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    Message = HartFrame.Unpack(data, 0, 24);
                    Changed();
                    reply.AddRange(HartFrame.Pack(Message, 24));
                    return 0;

                case 18:
                    if (data.Length < 21)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    if (data[19] < 1 || data[19] > 12 || data[18] < 1 || data[18] > DateTime.DaysInMonth(1900 + data[20], data[19]))
                        return 9;
                    Tag = HartFrame.Unpack(data, 0, 6);
                    Descriptor = HartFrame.Unpack(data, 6, 12);
                    Date = new DateTime(1900 + data[20], data[19], data[18]);
                    Changed();
                    TagDescriptorDate(reply);
                    return 0;

                case 20:
                    reply.AddRange(HartFrame.Latin1(LongTag, 32));
                    return 0;

                case 22:
                    if (data.Length < 32)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    LongTag = HartFrame.FromLatin1(data, 0, 32);
                    Changed();
                    reply.AddRange(HartFrame.Latin1(LongTag, 32));
                    return 0;

                case 34:
                    if (data.Length < 4)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    Damping = HartFrame.GetFloat(data, 0);
                    Changed();
                    HartFrame.PutFloat(reply, Damping);
                    return 0;

                case 35:
                    if (data.Length < 9)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    if (!UnitCodes.SameKind(data[0], PVUnits))
                        return 2;
                    RangeUnits = data[0];
                    UpperRange = HartFrame.GetFloat(data, 1);
                    LowerRange = HartFrame.GetFloat(data, 5);
                    Changed();
                    reply.Add(RangeUnits);
                    HartFrame.PutFloat(reply, UpperRange);
                    HartFrame.PutFloat(reply, LowerRange);
                    return 0;

                // In HART 7, command 38 carries the configuration change counter, and a real
                // device resets the flag only when that counter matches, otherwise answering
                // response code 9. This stub ignores any request data and always clears the flag.
                case 38:
                    ConfigChanged = false;
                    reply.Add((byte)(ConfigChangeCounter >> 8));
                    reply.Add((byte)ConfigChangeCounter);
                    return 0;

                case 44:
                    if (data.Length < 1)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    if (!UnitCodes.SameKind(data[0], PVUnits))
                        return 2;
                    // The PV and the range follow the new unit, as the transmitter converts them.
                    PV = UnitCodes.Convert(PV, PVUnits, data[0]);
                    UpperRange = UnitCodes.Convert(UpperRange, RangeUnits, data[0]);
                    LowerRange = UnitCodes.Convert(LowerRange, RangeUnits, data[0]);
                    PVUnits = data[0];
                    RangeUnits = data[0];
                    Changed();
                    reply.Add(PVUnits);
                    return 0;

                case 128:
                    reply.Add(BitVariable);
                    reply.Add(BitEnumVariable);
                    return 0;

                case 129:
                    if (data.Length < 2)
                        return 5;
                    if (WriteProtected)
                        return 7;
                    BitVariable = data[0];
                    BitEnumVariable = data[1];
                    Changed();
                    reply.Add(BitVariable);
                    reply.Add(BitEnumVariable);
                    return 0;

                // Universal commands this stub leaves out, such as 7, 8, 9 and 14, also fall here
                // and get response code 64. A real HART device must answer every universal
                // command.
                default:
                    return 64;
            }
        }

        private void Identity(List<byte> reply)
        {
            reply.Add(254);
            reply.Add((byte)(ExpandedDeviceType >> 8));
            reply.Add((byte)ExpandedDeviceType);
            reply.Add(Preambles);
            reply.Add(HartRevision);
            reply.Add(DeviceRevision);
            reply.Add(SoftwareRevision);
            reply.Add((byte)(HardwareRevision << 3));
            reply.Add(Flags);
            reply.Add((byte)(DeviceId >> 16));
            reply.Add((byte)(DeviceId >> 8));
            reply.Add((byte)DeviceId);
            reply.Add(ResponsePreambles);
            reply.Add(4);
            reply.Add((byte)(ConfigChangeCounter >> 8));
            reply.Add((byte)ConfigChangeCounter);
            reply.Add(0);
            reply.Add((byte)(ManufacturerId >> 8));
            reply.Add((byte)ManufacturerId);
            reply.Add((byte)(ManufacturerId >> 8));
            reply.Add((byte)ManufacturerId);
            reply.Add(DeviceProfile);
        }

        private void TagDescriptorDate(List<byte> reply)
        {
            reply.AddRange(HartFrame.Pack(Tag, 6));
            reply.AddRange(HartFrame.Pack(Descriptor, 12));
            reply.Add((byte)Date.Day);
            reply.Add((byte)Date.Month);
            reply.Add((byte)(Date.Year - 1900));
        }

        private void Changed()
        {
            ConfigChanged = true;
            ConfigChangeCounter++;
        }

        /// <summary>
        /// The two simulated transmitters: a pressure transmitter at poll address 0 (driving the
        /// loop current) and a temperature transmitter at poll address 1 (4 mA, multidrop)
        /// </summary>
        public static FieldDevice Pressure() => new FieldDevice
        {
            DeviceId = 0x3C0101,
            PollAddress = 0,
            LoopCurrentMode = 1,
            Tag = "PT-101",
            Descriptor = "INLET PRESSURE",
            Date = new DateTime(2024, 3, 15),
            Message = "CALIBRATED AT BENCH 2",
            LongTag = "PT-101 Inlet Pressure Line 1",
            FinalAssemblyNumber = 510101,
            PV = 42.7f, PVUnits = UnitCodes.KPa,
            SV = 23.4f, SVUnits = UnitCodes.DegC,
            TV = 24.1f, TVUnits = UnitCodes.DegC,
            QV = 23.8f, QVUnits = UnitCodes.Volts,
            UpperRange = 100f, LowerRange = 0f, RangeUnits = UnitCodes.KPa,
            Damping = 0.5f,
            BitVariable = 0,
            BitEnumVariable = 0x05
        };

        public static FieldDevice Temperature() => new FieldDevice
        {
            DeviceId = 0x3C0102,
            PollAddress = 1,
            LoopCurrentMode = 0,
            Tag = "TT-102",
            Descriptor = "OUTLET TEMP",
            Date = new DateTime(2023, 11, 2),
            Message = "SENSOR PT100 3 WIRE",
            LongTag = "TT-102 Outlet Temperature Line 1",
            FinalAssemblyNumber = 510102,
            PV = 68.4f, PVUnits = UnitCodes.DegC,
            SV = 25.2f, SVUnits = UnitCodes.DegC,
            TV = 126.5f, TVUnits = UnitCodes.Ohms,
            QV = 0f, QVUnits = UnitCodes.MilliVolts,
            UpperRange = 150f, LowerRange = 0f, RangeUnits = UnitCodes.DegC,
            Damping = 1f,
            BitVariable = 1,
            BitEnumVariable = 0x02
        };
    }

    /// <summary>
    /// The HART unit codes the simulated devices use, and the conversions of commands 35 and 44
    /// </summary>
    public static class UnitCodes
    {
        public const byte InH2O = 1;
        public const byte Psi = 6;
        public const byte Bar = 7;
        public const byte MBar = 8;
        public const byte Pa = 11;
        public const byte KPa = 12;
        public const byte DegC = 32;
        public const byte DegF = 33;
        public const byte Kelvin = 35;
        public const byte MilliVolts = 36;
        public const byte Ohms = 37;
        public const byte Volts = 58;

        // unit code -> (kind, factor, offset): base value = value * factor + offset
        private static readonly Dictionary<byte, (int kind, double factor, double offset)> _table =
            new Dictionary<byte, (int, double, double)>
            {
                { InH2O, (1, 0.248843, 0) },
                { Psi, (1, 6.894757, 0) },
                { Bar, (1, 100, 0) },
                { MBar, (1, 0.1, 0) },
                { Pa, (1, 0.001, 0) },
                { KPa, (1, 1, 0) },
                { DegC, (2, 1, 0) },
                { DegF, (2, 5.0 / 9.0, -32.0 * 5.0 / 9.0) },
                { Kelvin, (2, 1, -273.15) },
                { MilliVolts, (3, 0.001, 0) },
                { Volts, (3, 1, 0) },
                { Ohms, (4, 1, 0) }
            };

        public static bool SameKind(byte a, byte b)
        {
            return a == b || (_table.ContainsKey(a) && _table.ContainsKey(b) && _table[a].kind == _table[b].kind);
        }

        public static float Convert(float value, byte from, byte to)
        {
            if (from == to || !SameKind(from, to))
                return value;
            double baseValue = value * _table[from].factor + _table[from].offset;
            return (float)((baseValue - _table[to].offset) / _table[to].factor);
        }
    }
}
