// Plain stand-in for the device-description engine: a session (IMenuControl). It polls and reads the
// device, hands out its menus, holds the edits made on them and writes each with its HART command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.Settings;
using DaltaNor.HartEngine;

namespace Host
{
    public partial class MenuControl : IMenuControl
    {
        /// <summary>
        /// What Start reads after polling, with the name its status line gives each
        /// </summary>
        private static readonly (byte command, string name)[] Reads =
        {
            (13, "tag"), (12, "message"), (20, "long tag"), (15, "range"), (1, "PV"),
            (2, "loop current"), (3, "dynamic variables"), (128, "device variables")
        };

        /// <summary>
        /// Range and damping before units, so values typed in the units shown keep their meaning
        /// </summary>
        private static readonly byte[] WriteOrder = { 18, 17, 22, 34, 35, 44, 129 };

        private readonly bool _device;
        private readonly List<uint> _path = new List<uint>();
        private bool _closed;
        private byte _rangeUnits;

        public MenuControl(HartEngine engine, bool device)
        {
            Engine = engine;
            _device = device;
            Link = new DeviceLink(engine);
            Menus = new Menus();
            Methods = new MethodRunner(this);
        }

        public HartEngine Engine { get; }
        public DeviceLink Link { get; }
        public Menus Menus { get; }
        public MethodRunner Methods { get; }

        /// <summary>
        /// A device session needs the library folder; the library alone is always valid
        /// </summary>
        public bool IsValid => !_device || (!string.IsNullOrEmpty(Engine.LibraryPath) && Directory.Exists(Engine.LibraryPath));

        public void Command(uint command)
        {
            switch (command)
            {
                case 1:
                    Close();
                    break;
                case 6:
                    SaveConfiguration();
                    break;
                case 8:
                    ListLibrary();
                    break;
                case 10:
                    AddDDFile();
                    break;
                case 12:
                    WriteConfiguration();
                    break;
                case 18:
                    ReadCalibrationVariables();
                    break;
                case DaltaNor.HartCmds.Read_PVAO:
                    StreamPVAndLoopCurrent();
                    break;
                case DaltaNor.HartCmds.Read_Dynamic:
                    StopStream();
                    break;
            }
        }

        // The commands of the configuration, library and calibration-check jobs, each in its own file
        partial void SaveConfiguration();
        partial void WriteConfiguration();
        partial void ListLibrary();
        partial void AddDDFile();
        partial void ReadCalibrationVariables();
        partial void StreamPVAndLoopCurrent();
        partial void StopStream();

        /// <summary>
        /// SetStoragePath("#id"): the calibration check's variable; it starts the record
        /// </summary>
        public void CalibrationVariableChosen(string id)
        {
            StartCalibrationRecord(id);
        }

        partial void StartCalibrationRecord(string id);

        /// <summary>
        /// A fresh menu; the path of menus opened goes back to id if it was opened before
        /// </summary>
        public IScreenMenu NewMenu(uint id)
        {
            if (!_device || _closed)
                return null;
            ScreenMenu menu = Menus.Build(this, id);
            if (menu == null)
                return null;
            int at = _path.IndexOf(id);
            if (at >= 0)
                _path.RemoveRange(at + 1, _path.Count - at - 1);
            else
                _path.Add(id);
            return menu;
        }

        public IScreenMenu NewWAO(uint id)
        {
            return null;
        }

        public IScreenMenu LastMenu()
        {
            if (!_device || _closed)
                return null;
            if (_path.Count > 1)
                _path.RemoveAt(_path.Count - 1);
            return Menus.Build(this, _path.Count > 0 ? _path[_path.Count - 1] : Menus.Root);
        }

        public void Start()
        {
            if (!_device || _closed)
                return;
            Task.Run(() => ReadDevice());
        }

        public void Close()
        {
            _closed = true;
            Methods.Cancel();
            foreach (Variable v in Menus.All)
                v.Drop();
        }

        /// <summary>
        /// Holds a text edit: 0, or nonzero when it can't be taken
        /// </summary>
        public int PostEdit(uint id, string text)
        {
            Variable v = Menus.Find(id);
            if (v == null)
                return 1;
            if (v.IsReadOnly)
                return 2;
            text = text ?? string.Empty;
            switch (v.Type)
            {
                case FieldType.String:
                    if (text.Length > v.MaxWidth)
                        return 3;
                    break;
                case FieldType.Float:
                    if (!TryFloat(text, out _))
                        return 4;
                    break;
                case FieldType.Date:
                    if (!TryDate(text, out DateTime date))
                        return 5;
                    text = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    break;
                default:
                    return 6;
            }
            v.PendingText = text;
            Engine.Status(StatusTypes.DeviceChange, v.Label);
            Engine.UpdateValue(v.Id);
            return 0;
        }

        /// <summary>
        /// Holds a bit, enum or bit-enum edit: 0, or nonzero when it can't be taken
        /// </summary>
        public int PostEdit(uint id, uint value)
        {
            Variable v = Menus.Find(id);
            if (v == null)
                return 1;
            if (v.IsReadOnly)
                return 2;
            switch (v.Type)
            {
                case FieldType.Bit:
                    if (value > 1)
                        return 7;
                    break;
                case FieldType.Enumerated:
                    if (!v.Enums.Any(e => e.Value == value))
                        return 7;
                    break;
                case FieldType.BitEnumerated:
                    uint mask = 0;
                    foreach (EnumItem e in v.Enums)
                        mask |= e.Value;
                    if ((value & ~mask) != 0)
                        return 7;
                    break;
                default:
                    return 6;
            }
            v.PendingVal = value;
            Engine.Status(StatusTypes.DeviceChange, v.Label);
            Engine.UpdateValue(v.Id);
            return 0;
        }

        /// <summary>
        /// Writes the edits on a worker thread, reads the device again and ends with DeviceSame
        /// </summary>
        public void CommitChanges()
        {
            Task.Run(() => Commit());
        }

        public void CancelChanges()
        {
            List<Variable> changed = Menus.All.Where(v => v.HasChanged).ToList();
            foreach (Variable v in changed)
                v.Drop();
            Engine.Status(StatusTypes.DeviceSame, string.Empty);
            foreach (Variable v in changed)
                Engine.UpdateValue(v.Id);
        }

        /// <summary>
        /// Reads a command's values into the variables: false when the device didn't answer
        /// </summary>
        public bool Read(byte command)
        {
            byte[] reply = Link.Command(command, new byte[0]);
            if (reply == null)
                return false;
            if (reply[0] == 0)
                Take(command, reply);
            Menus.Status.Set(Link.DeviceStatus);
            return true;
        }

        /// <summary>
        /// The reply's data field, or null when the device didn't answer
        /// </summary>
        public byte[] Write(byte command, byte[] data)
        {
            return Link.Command(command, data);
        }

        private void ReadDevice()
        {
            byte poll = Settings.Current.Get<byte>("PollAddress", 0);
            Engine.Status(StatusTypes.Status, "Looking for device...at address " + poll);
            byte[] identity = Link.Poll();
            if (_closed)
                return;
            if (identity == null)
            {
                Engine.Status(StatusTypes.Status, "ERROR: No device at address" + poll);
                Engine.Status(StatusTypes.CommErrorStartup, "No device found");
                return;
            }

            bool hart7 = identity[6] >= 7 && identity.Length >= 21;
            int manufacturer = hart7 ? (identity[19] << 8) | identity[20] : identity[3];
            int type = hart7 ? (identity[3] << 8) | identity[4] : identity[4];
            byte revision = identity[7];
            string folder = manufacturer.ToString("x6") + "/" + type.ToString("x4");
            string deviceFolder = Path.Combine(Engine.LibraryPath, manufacturer.ToString("x6"), type.ToString("x4"));
            if (!Directory.Exists(deviceFolder))
            {
                // The app shows its own "can't find the DD" alert, then drops the session; the DD
                // library page stays in the home menu.
                Engine.Status(StatusTypes.Status, string.Empty);
                Engine.Status(StatusTypes.Generic, $"manufacturer {folder.Substring(0, 6)}, device type {folder.Substring(7)}, revision {revision} ({folder})");
                Engine.Status(StatusTypes.KillMe, string.Empty);
                return;
            }

            Engine.Status(StatusTypes.Status, "Getting Device's Description" + folder);
            string dd = folder + "/" + (Directory.GetFiles(deviceFolder)
                .Where(f => f.EndsWith(".fm8") || f.EndsWith(".fm6") || f.EndsWith(".fms"))
                .Select(Path.GetFileNameWithoutExtension).OrderBy(f => f).FirstOrDefault() ?? revision.ToString("x2"));
            Engine.Status(StatusTypes.NameDD, dd);
            Engine.Status(StatusTypes.NameDevice, $"Device {type:x4} rev {revision}");
            Engine.Status(StatusTypes.DeviceId, $"{identity[11]:X2}{identity[12]:X2}{identity[13]:X2}");
            Take(0, identity);

            foreach (var (command, name) in Reads)
            {
                if (_closed)
                    return;
                Engine.Status(StatusTypes.Status, "Reading Critical Parameters" + name);
                if (!Read(command))
                {
                    if (!_closed)
                        Engine.Status(StatusTypes.CommError, "No response to command " + command);
                    return;
                }
                if (command == 13)
                    Engine.Status(StatusTypes.Name, Menus.Tag.Text);
            }

            if (_closed)
                return;
            Engine.Status(StatusTypes.Status, "Generating device" + "menus");
            foreach (Variable v in Menus.All)
                Engine.UpdateValue(v.Id);
            Engine.Status(StatusTypes.Status, string.Empty);
            Engine.Status(StatusTypes.DeviceReadDone, dd);
        }

        private void Commit()
        {
            List<Variable> changed = Menus.All.Where(v => v.HasChanged).ToList();
            foreach (byte command in WriteOrder)
            {
                if (_closed)
                    return;
                if (!changed.Any(v => v.WriteCommand == command))
                    continue;
                byte[] reply = Write(command, WriteData(command));
                if (reply == null)
                {
                    Engine.Status(StatusTypes.CommError, "No response to command " + command);
                    break;
                }
                if (reply[0] != 0)
                    Engine.Status(StatusTypes.Status, $"Command {command} refused: response code {reply[0]}");
            }
            foreach (Variable v in changed)
                v.Drop();

            if (Read(0))
            {
                foreach (var read in Reads)
                {
                    if (!Read(read.command))
                        break;
                    if (read.command == 13)
                        Engine.Status(StatusTypes.Name, Menus.Tag.Text);
                }
            }
            if (_closed)
                return;
            foreach (Variable v in Menus.All)
                Engine.UpdateValue(v.Id);
            Engine.Status(StatusTypes.DeviceSame, string.Empty);
        }

        /// <summary>
        /// A write command's data from the pending values, else the device's
        /// </summary>
        private byte[] WriteData(byte command)
        {
            var data = new List<byte>();
            switch (command)
            {
                case 18:
                    data.AddRange(HartFrame.Pack(Menus.Tag.CurrentText, 6));
                    data.AddRange(HartFrame.Pack(Menus.Descriptor.CurrentText, 12));
                    TryDate(Menus.Date.CurrentText, out DateTime date);
                    data.Add((byte)date.Day);
                    data.Add((byte)date.Month);
                    data.Add((byte)(date.Year - 1900));
                    break;
                case 17:
                    data.AddRange(HartFrame.Pack(Menus.Message.CurrentText, 24));
                    break;
                case 22:
                    data.AddRange(HartFrame.Latin1(Menus.LongTag.CurrentText, 32));
                    break;
                case 34:
                    HartFrame.PutFloat(data, Float(Menus.Damping.CurrentText));
                    break;
                case 35:
                    data.Add(_rangeUnits);
                    HartFrame.PutFloat(data, Float(Menus.URV.CurrentText));
                    HartFrame.PutFloat(data, Float(Menus.LRV.CurrentText));
                    break;
                case 44:
                    data.Add((byte)Menus.PVUnits.CurrentVal);
                    break;
                case 129:
                    data.Add((byte)Menus.Alarm.CurrentVal);
                    data.Add((byte)Menus.Diagnostics.CurrentVal);
                    break;
            }
            return data.ToArray();
        }

        /// <summary>
        /// Takes a reply's values (response code, device status, then the command's data)
        /// </summary>
        private void Take(byte command, byte[] r)
        {
            switch (command)
            {
                case 0:
                    if (r.Length >= 18)
                        Menus.ChangeCounter.Set((uint)((r[16] << 8) | r[17]));
                    break;
                case 13:
                    Menus.Tag.Set(HartFrame.Unpack(r, 2, 6));
                    Menus.Descriptor.Set(HartFrame.Unpack(r, 8, 12));
                    if (r[21] >= 1 && r[21] <= 12 && r[20] >= 1 && r[20] <= DateTime.DaysInMonth(1900 + r[22], r[21]))
                        Menus.Date.Set(new DateTime(1900 + r[22], r[21], r[20]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    break;
                case 12:
                    Menus.Message.Set(HartFrame.Unpack(r, 2, 24));
                    break;
                case 20:
                    Menus.LongTag.Set(HartFrame.FromLatin1(r, 2, 32));
                    break;
                case 15:
                    _rangeUnits = r[4];
                    Menus.URV.Set(Text(HartFrame.GetFloat(r, 5)));
                    Menus.LRV.Set(Text(HartFrame.GetFloat(r, 9)));
                    Menus.Damping.Set(Text(HartFrame.GetFloat(r, 13)));
                    break;
                case 1:
                    Menus.SetUnitChoices(r[2]);
                    Menus.PVUnits.Set(r[2]);
                    Menus.PV.Set(Text(HartFrame.GetFloat(r, 3)));
                    break;
                case 2:
                    Menus.LoopCurrent.Set(Text(HartFrame.GetFloat(r, 2)));
                    Menus.PercentRange.Set(Text(HartFrame.GetFloat(r, 6)));
                    break;
                case 3:
                    Menus.LoopCurrent.Set(Text(HartFrame.GetFloat(r, 2)));
                    Menus.PV.Set(Text(HartFrame.GetFloat(r, 7)));
                    Menus.SV.Set(Text(HartFrame.GetFloat(r, 12)));
                    break;
                case 128:
                    Menus.Alarm.Set(r[2]);
                    Menus.Diagnostics.Set(r[3]);
                    break;
            }
        }

        private static string Text(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static float Float(string text)
        {
            TryFloat(text, out float value);
            return value;
        }

        private static bool TryFloat(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, new[] { "dd/MM/yyyy", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                && date.Year >= 1900 && date.Year <= 2155;
        }
    }
}
