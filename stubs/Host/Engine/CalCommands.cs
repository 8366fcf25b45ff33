// Plain stand-in for the device-description engine: the calibration check's commands. Command 18
// lists the variable a check can be made on and its range; SetStoragePath("#id") starts the
// record (CalStart, then the CalHeader lines); Read_PVAO streams the variable and the loop current
// (CalData) until Read_Dynamic stops it.
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaNor.HartEngine;

namespace Host
{
    public partial class MenuControl
    {
        /// <summary>
        /// The pause between two readings of the stream
        /// </summary>
        private const int StreamInterval = 100;

        private readonly object _calLock = new object();
        private Task _calStart = Task.CompletedTask;
        private Task _stream;
        private bool _streaming;

        /// <summary>
        /// Command 18: the PV with its units ("id,label,units"), then the range in range units
        /// ("URV>100 kPa,LRV>0 kPa"), both read from the device now
        /// </summary>
        partial void ReadCalibrationVariables()
        {
            if (!_device || _closed)
                return;
            foreach (byte command in new byte[] { 1, 15 })
            {
                if (!Read(command))
                {
                    Engine.Status(StatusTypes.CommError, "No response to command " + command);
                    return;
                }
            }
            Engine.Status(StatusTypes.CalVarStart, string.Empty);
            Engine.Status(StatusTypes.CalVarData, $"{Menus.PV.Id},{Menus.PV.Label},{Menus.PVUnits.Text}");
            string units = UnitName(_rangeUnits);
            Engine.Status(StatusTypes.CalVarRange, $"URV>{Menus.URV.Text} {units},LRV>{Menus.LRV.Text} {units}");
        }

        /// <summary>
        /// SetStoragePath("#id"): the record's first line and its header, from the device's
        /// identity (read now) and its tag, long tag (or message when it has none)
        /// </summary>
        partial void StartCalibrationRecord(string id)
        {
            if (!_device || _closed)
                return;
            Variable variable = uint.TryParse(id, out uint number) && number == Menus.PV.Id ? Menus.PV : null;
            lock (_calLock)
                _calStart = Task.Run(() => WriteRecordHeader(id, variable));
        }

        /// <summary>
        /// Read_PVAO: a reading of the PV and the loop current every StreamInterval, once the
        /// record has started
        /// </summary>
        partial void StreamPVAndLoopCurrent()
        {
            lock (_calLock)
            {
                if (_streaming || !_device || _closed)
                    return;
                _streaming = true;
                Task start = _calStart;
                _stream = Task.Run(() =>
                {
                    start.Wait();
                    Stream();
                });
            }
        }

        /// <summary>
        /// Read_Dynamic: ends the stream; no reading arrives after it returns
        /// </summary>
        partial void StopStream()
        {
            Task stream;
            lock (_calLock)
            {
                _streaming = false;
                stream = _stream;
            }
            stream?.Wait();
        }

        private void WriteRecordHeader(string id, Variable variable)
        {
            if (variable == null)
            {
                Engine.Status(StatusTypes.Status, "No calibration variable " + id);
                return;
            }
            byte[] identity = Link.Command(0, new byte[0]);
            if (identity == null || identity[0] != 0 || identity.Length < 14)
            {
                Engine.Status(StatusTypes.CommError, "No response to command 0");
                return;
            }
            bool hart7 = identity[6] >= 7 && identity.Length >= 21;
            int type = hart7 ? (identity[3] << 8) | identity[4] : identity[4];

            Engine.Status(StatusTypes.CalStart, variable.Label);
            // The tag is the device's 8-character field, padded as the device holds it
            Engine.Status(StatusTypes.CalHeader, "Tag: " + Menus.Tag.Text.PadRight(8));
            Engine.Status(StatusTypes.CalHeader, "LongTag/Msg: " + (Menus.LongTag.Text.Length > 0 ? Menus.LongTag.Text : Menus.Message.Text));
            Engine.Status(StatusTypes.CalHeader, $"Model: Device {type:x4} rev {identity[7]}");
            Engine.Status(StatusTypes.CalHeader, $"Device ID: {identity[11]:X2}{identity[12]:X2}{identity[13]:X2}");
        }

        private void Stream()
        {
            while (true)
            {
                lock (_calLock)
                {
                    if (!_streaming || _closed)
                        return;
                }
                byte[] reply = Link.Command(3, new byte[0]);
                if (reply == null)
                {
                    Engine.Status(StatusTypes.CommError, "No response to command 3");
                    lock (_calLock)
                        _streaming = false;
                    return;
                }
                if (reply[0] == 0 && reply.Length >= 11)
                {
                    float current = HartFrame.GetFloat(reply, 2);
                    float pv = HartFrame.GetFloat(reply, 7);
                    Engine.Status(StatusTypes.CalData, string.Format(CultureInfo.InvariantCulture,
                        "PV={0:0.000} {1},AO={2:0.000} mA", pv, UnitName(reply[6]), current));
                }
                Thread.Sleep(StreamInterval);
            }
        }

        private string UnitName(byte code)
        {
            return Menus.PVUnits.Enums.FirstOrDefault(e => e.Value == code)?.Description ?? "Unit " + code;
        }
    }
}
