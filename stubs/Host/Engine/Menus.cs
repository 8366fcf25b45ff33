// Plain stand-in for the device-description engine: its few fixed menus, the device variables they
// show (each read from the device and written back with its HART command) and the menu, item and
// enum objects the app reads.
using System.Collections.Generic;
using System.Linq;
using DaltaNor.HartEngine;

namespace Host
{
    public class EnumItem : IEnumItem
    {
        public EnumItem(uint value, string description)
        {
            Value = value;
            Description = description;
        }

        public uint Value { get; }
        public string Description { get; }
    }

    /// <summary>
    /// A device variable: the value last read from the device and the edit waiting to be written
    /// </summary>
    public class Variable
    {
        public Variable(uint id, string label, FieldType type, int maxWidth, byte writeCommand, params EnumItem[] enums)
        {
            Id = id;
            Label = label;
            Type = type;
            MaxWidth = maxWidth;
            WriteCommand = writeCommand;
            Enums = enums.ToList();
        }

        public uint Id { get; }
        public string Label { get; }
        public FieldType Type { get; }
        public int MaxWidth { get; }

        /// <summary>
        /// The HART command that writes it; 0 for a read-only variable
        /// </summary>
        public byte WriteCommand { get; }
        public List<EnumItem> Enums { get; set; }

        public bool IsValid { get; private set; }
        public string Text { get; private set; } = string.Empty;
        public uint Val { get; private set; }
        public string PendingText { get; set; }
        public uint? PendingVal { get; set; }

        public bool IsReadOnly => WriteCommand == 0;
        public bool HasChanged => PendingText != null || PendingVal.HasValue;

        /// <summary>
        /// The pending value, else the device's
        /// </summary>
        public string CurrentText => PendingText ?? Text;
        public uint CurrentVal => PendingVal ?? Val;
        public string Value => PendingVal.HasValue ? Describe(PendingVal.Value) : CurrentText;

        public void Set(string text)
        {
            Text = text;
            IsValid = true;
        }

        public void Set(uint val)
        {
            Val = val;
            Text = Describe(val);
            IsValid = true;
        }

        public void Drop()
        {
            PendingText = null;
            PendingVal = null;
        }

        private string Describe(uint val)
        {
            switch (Type)
            {
                case FieldType.Enumerated:
                    return Enums.FirstOrDefault(e => e.Value == val)?.Description ?? val.ToString();
                case FieldType.Bit:
                    return val == 1 ? "On" : "Off";
                case FieldType.BitEnumerated:
                    return "0x" + val.ToString("x2");
                default:
                    return val.ToString();
            }
        }
    }

    /// <summary>
    /// A row of a menu: a sub-menu, a method or a variable
    /// </summary>
    public class MenuItem : IMenuItem
    {
        private readonly uint _id;
        private readonly string _label;
        private readonly bool _readOnly;
        private readonly EnumItem[] _choices;

        /// <summary>
        /// A sub-menu or method; choices are a menu dialog's buttons
        /// </summary>
        public MenuItem(uint id, string label, ItemType type, params EnumItem[] choices)
        {
            _id = id;
            _label = label;
            ItemType = type;
            _choices = choices;
        }

        public MenuItem(Variable variable, bool readOnly = false)
        {
            Variable = variable;
            _id = variable.Id;
            _label = variable.Label;
            _readOnly = readOnly;
            ItemType = ItemType.Variable;
        }

        public Variable Variable { get; }

        public uint Id => _id;
        public uint ExternalId => _id;
        public uint WaoId => 0;
        public string Label => _label;
        public ItemType ItemType { get; }
        public DrawingStyles Style => ItemType == ItemType.Method ? DrawingStyles.Method : DrawingStyles.Menu;
        public FieldType FormatType => Variable?.Type ?? FieldType.String;
        public int FormatMaxWidth => Variable?.MaxWidth ?? 0;
        public bool IsValid => Variable?.IsValid ?? true;
        public bool HasChanged => Variable?.HasChanged ?? false;
        public bool IsReadOnly => Variable != null && (_readOnly || Variable.IsReadOnly);

        public uint Val
        {
            get { return Variable?.CurrentVal ?? 0; }
            set
            {
                if (Variable != null)
                    Variable.PendingVal = value;
            }
        }

        public string Value
        {
            get { return Variable?.Value ?? string.Empty; }
            set
            {
                if (Variable != null)
                    Variable.PendingText = value;
            }
        }

        public int NumEnums => Variable?.Enums.Count ?? _choices.Length;

        public IEnumItem EnumItem(int index)
        {
            return Variable != null ? Variable.Enums[index] : _choices[index];
        }
    }

    /// <summary>
    /// A menu as the app shows it; edits, commit and methods go to the session
    /// </summary>
    public class ScreenMenu : IScreenMenu
    {
        private readonly MenuControl _session;
        private readonly List<MenuItem> _items;

        public ScreenMenu(MenuControl session, uint id, string label, List<MenuItem> items)
        {
            _session = session;
            Id = id;
            Label = label;
            _items = items;
        }

        public uint Id { get; }
        public string Label { get; }
        public int ItemCount => _items.Count;

        public IMenuItem GetItemByIndex(int index)
        {
            return _items[index];
        }

        public void CommitChanges()
        {
            _session.CommitChanges();
        }

        public void CancelChanges()
        {
            _session.CancelChanges();
        }

        public int ExecuteMethod(uint id)
        {
            return _session.Methods.Run(id);
        }

        public int PreEdit(uint externalId)
        {
            return 0;
        }

        public int PostEdit(uint externalId, uint value)
        {
            return _session.PostEdit(externalId, value);
        }

        public int PostEdit(uint externalId, string text, int length)
        {
            return _session.PostEdit(externalId, text);
        }
    }

    /// <summary>
    /// The device's variables and the menus that show them
    /// </summary>
    public class Menus
    {
        public const uint Root = 1000;
        public const uint HotKey = 1001;
        public const uint DeviceSetup = 1100;
        public const uint AlarmDialog = 1200;
        public const uint DeviceStatusMenu = 3724541961;
        public const uint SetMessage = 3001;
        public const uint AlarmSwitch = 3002;

        private static readonly EnumItem[] PressureUnits =
        {
            new EnumItem(12, "kPa"), new EnumItem(7, "bar"), new EnumItem(8, "mbar"),
            new EnumItem(6, "psi"), new EnumItem(11, "Pa"), new EnumItem(1, "inH2O")
        };

        private static readonly EnumItem[] TemperatureUnits =
        {
            new EnumItem(32, "degC"), new EnumItem(33, "degF"), new EnumItem(35, "K")
        };

        // commands 13 / 18
        public readonly Variable Tag = new Variable(2001, "Tag", FieldType.String, 8, 18);
        public readonly Variable Descriptor = new Variable(2002, "Descriptor", FieldType.String, 16, 18);
        public readonly Variable Date = new Variable(2003, "Date", FieldType.Date, 10, 18);
        // commands 12 / 17, 20 / 22
        public readonly Variable Message = new Variable(2004, "Message", FieldType.String, 32, 17);
        public readonly Variable LongTag = new Variable(2005, "Long tag", FieldType.String, 32, 22);
        // commands 1, 2, 3 (read only) and 44 (units)
        public readonly Variable PV = new Variable(2006, "PV", FieldType.Float, 0, 0);
        public readonly Variable PVUnits = new Variable(2007, "PV units", FieldType.Enumerated, 0, 44, PressureUnits);
        public readonly Variable LoopCurrent = new Variable(2008, "Loop current (mA)", FieldType.Float, 0, 0);
        public readonly Variable PercentRange = new Variable(2009, "Percent of range", FieldType.Float, 0, 0);
        public readonly Variable SV = new Variable(2010, "SV", FieldType.Float, 0, 0);
        // commands 15 / 35, 15 / 34
        public readonly Variable URV = new Variable(2011, "Upper range value", FieldType.Float, 0, 35);
        public readonly Variable LRV = new Variable(2012, "Lower range value", FieldType.Float, 0, 35);
        public readonly Variable Damping = new Variable(2013, "Damping (s)", FieldType.Float, 0, 34);
        // commands 128 / 129
        public readonly Variable Alarm = new Variable(2014, "High alarm", FieldType.Bit, 0, 129);
        public readonly Variable Diagnostics = new Variable(2015, "Diagnostics", FieldType.BitEnumerated, 0, 129,
            new EnumItem(0x01, "Sensor check"), new EnumItem(0x02, "Loop check"), new EnumItem(0x04, "Range check"),
            new EnumItem(0x08, "Supply check"), new EnumItem(0x10, "Event log"), new EnumItem(0x20, "Display test"));
        // the status byte of every reply, command 0
        public readonly Variable Status = new Variable(2016, "Field device status", FieldType.BitEnumerated, 0, 0,
            new EnumItem(0x80, "Device malfunction"), new EnumItem(0x40, "Configuration changed"),
            new EnumItem(0x20, "Cold start"), new EnumItem(0x10, "More status available"),
            new EnumItem(0x08, "Loop current fixed"), new EnumItem(0x04, "Loop current saturated"),
            new EnumItem(0x02, "Non-primary variable out of limits"), new EnumItem(0x01, "Primary variable out of limits"));
        public readonly Variable ChangeCounter = new Variable(2017, "Configuration change counter", FieldType.UnsignedInt, 0, 0);

        public IEnumerable<Variable> All => new[]
        {
            Tag, Descriptor, Date, Message, LongTag, PV, PVUnits, LoopCurrent, PercentRange, SV,
            URV, LRV, Damping, Alarm, Diagnostics, Status, ChangeCounter
        };

        public Variable Find(uint id)
        {
            return All.FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// The unit choices of the unit's kind: a pressure or a temperature transmitter
        /// </summary>
        public void SetUnitChoices(uint units)
        {
            if (TemperatureUnits.Any(e => e.Value == units))
                PVUnits.Enums = TemperatureUnits.ToList();
            else if (PressureUnits.Any(e => e.Value == units))
                PVUnits.Enums = PressureUnits.ToList();
            else
                PVUnits.Enums = new List<EnumItem> { new EnumItem(units, "Unit " + units) };
        }

        /// <summary>
        /// A fresh menu, or null for an id it doesn't know
        /// </summary>
        public ScreenMenu Build(MenuControl session, uint id)
        {
            switch (id)
            {
                case Root:
                    return new ScreenMenu(session, id, "Online", new List<MenuItem>
                    {
                        new MenuItem(DeviceSetup, "Device setup", ItemType.Menu),
                        new MenuItem(Tag),
                        new MenuItem(Message),
                        new MenuItem(PV),
                        new MenuItem(PVUnits),
                        new MenuItem(LoopCurrent),
                        new MenuItem(Date),
                        new MenuItem(Alarm),
                        new MenuItem(Diagnostics),
                        new MenuItem(SetMessage, "Set message", ItemType.Method),
                        new MenuItem(AlarmSwitch, "Alarm switch", ItemType.Method)
                    });
                case DeviceSetup:
                    return new ScreenMenu(session, id, "Device setup", new List<MenuItem>
                    {
                        new MenuItem(Descriptor),
                        new MenuItem(LongTag),
                        new MenuItem(URV),
                        new MenuItem(LRV),
                        new MenuItem(Damping)
                    });
                case HotKey:
                    return new ScreenMenu(session, id, "Hot Key", new List<MenuItem>
                    {
                        new MenuItem(PV, true),
                        new MenuItem(PVUnits, true),
                        new MenuItem(LoopCurrent, true),
                        new MenuItem(PercentRange, true),
                        new MenuItem(SV, true)
                    });
                case DeviceStatusMenu:
                    return new ScreenMenu(session, id, "Device Status", new List<MenuItem>
                    {
                        new MenuItem(Status),
                        new MenuItem(ChangeCounter)
                    });
                case AlarmDialog:
                    return new ScreenMenu(session, id, "Alarm switch", new List<MenuItem>
                    {
                        new MenuItem(Alarm, true),
                        new MenuItem(PV, true)
                    });
                default:
                    return null;
            }
        }
    }
}
