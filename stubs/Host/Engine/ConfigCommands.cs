// Plain stand-in for the device-description engine: its configuration commands. Command 6 reads
// the device and sends its configuration as the ConfigStart, ConfigHeader, ConfigData,
// ConfigWriteData and ConfigEnd status texts; command 12 writes the values of the configuration
// file named with SetStoragePath("@…") back to the device and answers ConfigWriteMsg.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaltaNor.HartEngine;

namespace Host
{
    public partial class MenuControl
    {
        /// <summary>
        /// Command 6: reads the device again, then sends its configuration
        /// </summary>
        partial void SaveConfiguration()
        {
            byte[] identity = ReadConfiguration();
            if (identity == null)
                return;

            bool hart7 = identity[6] >= 7 && identity.Length >= 21;
            int type = hart7 ? (identity[3] << 8) | identity[4] : identity[4];
            Engine.Status(StatusTypes.ConfigStart, "Saving configuration");
            Engine.Status(StatusTypes.ConfigHeader, "Tag: " + Shown(Menus.Tag));
            Engine.Status(StatusTypes.ConfigHeader, "LongTag/Msg: " + Shown(hart7 ? Menus.LongTag : Menus.Message));
            Engine.Status(StatusTypes.ConfigHeader, $"Model: Device {type:x4} rev {identity[7]}");
            Engine.Status(StatusTypes.ConfigHeader, $"Device ID: {identity[11]:X2}{identity[12]:X2}{identity[13]:X2}");

            Engine.Status(StatusTypes.ConfigData, "L>Variable,V>Value,U>Units");
            foreach (Variable v in Menus.All)
                Engine.Status(StatusTypes.ConfigData, $"L>{v.Label},V>{Shown(v)},U>{Units(v)}");
            foreach (Variable v in Menus.All.Where(v => !v.IsReadOnly))
                Engine.Status(StatusTypes.ConfigWriteData, $"L>{v.Label},V>{Stored(v)}");
            Engine.Status(StatusTypes.ConfigEnd, "xxxxx");
        }

        /// <summary>
        /// Command 12: writes the file's values that differ from the device's, units first so the
        /// range is written in the units it was saved in
        /// </summary>
        partial void WriteConfiguration()
        {
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(Engine.ConfigFile).Skip(3))
            {
                int comma = line.IndexOf(',');
                if (comma > 0)
                    values[line.Substring(0, comma)] = line.Substring(comma + 1);
            }
            if (ReadConfiguration() == null)
                return;

            bool changed = false;
            bool errors = false;
            if (Pend(values, Menus.PVUnits))
            {
                changed = true;
                byte[] reply = Write(44, WriteData(44));
                Menus.PVUnits.Drop();
                if (reply == null)
                {
                    Engine.Status(StatusTypes.CommError, "No response to command 44");
                    return;
                }
                errors |= reply[0] != 0;
                if (!Read(15))
                {
                    Engine.Status(StatusTypes.CommError, "No response to command 15");
                    return;
                }
            }

            foreach (Variable v in Menus.All.Where(v => !v.IsReadOnly && v != Menus.PVUnits))
                changed |= Pend(values, v);
            foreach (byte command in WriteOrder)
            {
                if (!Menus.All.Any(v => v.HasChanged && v.WriteCommand == command))
                    continue;
                byte[] reply = Write(command, WriteData(command));
                if (reply == null)
                {
                    foreach (Variable v in Menus.All)
                        v.Drop();
                    Engine.Status(StatusTypes.CommError, "No response to command " + command);
                    return;
                }
                errors |= reply[0] != 0;
            }
            foreach (Variable v in Menus.All)
                v.Drop();

            if (changed && ReadConfiguration() == null)
                return;
            foreach (Variable v in Menus.All)
                Engine.UpdateValue(v.Id);
            Engine.Status(StatusTypes.ConfigWriteMsg,
                !changed ? "Device and File already match" : errors ? "Errors During Download" : "Download Successful");
        }

        /// <summary>
        /// Command 0's reply after reading every variable again, or null (with CommError) when the
        /// device didn't answer
        /// </summary>
        private byte[] ReadConfiguration()
        {
            byte[] identity = Link.Command(0, new byte[0]);
            if (identity == null || identity.Length < 14)
            {
                Engine.Status(StatusTypes.CommError, "No response to command 0");
                return null;
            }
            Take(0, identity);
            foreach (var (command, _) in Reads)
            {
                if (!Read(command))
                {
                    Engine.Status(StatusTypes.CommError, "No response to command " + command);
                    return null;
                }
            }
            return identity;
        }

        /// <summary>
        /// Holds the file's value of v as an edit when it differs from the device's
        /// </summary>
        private static bool Pend(Dictionary<string, string> values, Variable v)
        {
            if (!values.TryGetValue(v.Label, out string text) || text == Stored(v))
                return false;
            if (v.Type == FieldType.String || v.Type == FieldType.Float || v.Type == FieldType.Date)
                v.PendingText = text;
            else if (uint.TryParse(text, out uint val))
                v.PendingVal = val;
            else
                return false;
            return true;
        }

        /// <summary>
        /// The value as the report shows it
        /// </summary>
        private static string Shown(Variable v)
        {
            return v.Type == FieldType.String ? v.Text.TrimEnd() : v.Text;
        }

        /// <summary>
        /// The value as the configuration file keeps it: a choice by its number
        /// </summary>
        private static string Stored(Variable v)
        {
            switch (v.Type)
            {
                case FieldType.Enumerated:
                case FieldType.Bit:
                case FieldType.BitEnumerated:
                    return v.Val.ToString();
                default:
                    return Shown(v);
            }
        }

        private string Units(Variable v)
        {
            if (v == Menus.PV)
                return Menus.PVUnits.Text;
            if (v == Menus.URV || v == Menus.LRV)
                return Menus.PVUnits.Enums.FirstOrDefault(e => e.Value == _rangeUnits)?.Description ?? _rangeUnits.ToString();
            if (v == Menus.PercentRange)
                return "%";
            return string.Empty;
        }
    }
}
