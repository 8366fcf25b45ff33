// Plain stand-in for the device-description engine: its two methods and the dialog steps
// (IMethodData) they send as "HARTMethodData". A method runs on the caller's worker thread and waits
// at each step for the app to answer through MethodEvent.
using System.Threading;
using DaltaNor.HartEngine;

namespace Host
{
    public class MethodStep : IMethodData
    {
        private readonly MethodRunner _runner;

        public MethodStep(MethodRunner runner, MethodDlgCodes op, uint uiId, string title)
        {
            _runner = runner;
            Op = op;
            UIId = uiId;
            Title = title;
        }

        public MethodDlgCodes Op { get; }
        public uint UIId { get; }
        public string Title { get; }
        public string MessageBoxSting { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string TextMessage { get; set; } = string.Empty;
        public string Help { get; set; } = string.Empty;
        public bool HasOK { get; set; }
        public IMenuItem MenuItem { get; set; }
        public bool IsMenuItemGood => Op == MethodDlgCodes.MethodDialog && MenuItem != null;

        public bool NextPressed { get; set; }
        public bool AbortPressed { get; set; }
        public bool ButtonOnePressed { get; set; }
        public bool ButtonTwoPressed { get; set; }
        public bool ButtonTrePressed { get; set; }

        public void MethodEvent(uint uiId)
        {
            _runner.Answer(uiId);
        }
    }

    public class MethodRunner
    {
        private const string PressOk = "Press OK button to continue method";

        private readonly MenuControl _session;
        private readonly SemaphoreSlim _answered = new SemaphoreSlim(0);
        private readonly object _lock = new object();
        private MethodStep _waiting;
        private uint _lastUIId;
        private bool _cancelled;

        public MethodRunner(MenuControl session)
        {
            _session = session;
        }

        /// <summary>
        /// Runs a method to its end: 0, or 1 for an unknown method
        /// </summary>
        public int Run(uint id)
        {
            switch (id)
            {
                case Menus.SetMessage:
                    SetMessage();
                    return 0;
                case Menus.AlarmSwitch:
                    AlarmSwitch();
                    return 0;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The app's answer to the step waiting with this id
        /// </summary>
        public void Answer(uint uiId)
        {
            lock (_lock)
            {
                if (_waiting == null || _waiting.UIId != uiId)
                    return;
                _waiting = null;
            }
            _answered.Release();
        }

        /// <summary>
        /// The session ended: a waiting step is aborted and nothing more is sent
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _cancelled = true;
                if (_waiting == null)
                    return;
                _waiting.AbortPressed = true;
                _waiting = null;
            }
            _answered.Release();
        }

        /// <summary>
        /// Asks for a new message (command 12 reads the old one) and writes it with command 17
        /// </summary>
        private void SetMessage()
        {
            const string title = "Set message";
            const string help = "The message is a text of up to 32 characters kept in the device.";

            MethodStep intro = Step(MethodDlgCodes.MethodDialog, title);
            intro.TextMessage = "This method writes a new message to the device.";
            intro.Status = PressOk;
            intro.HasOK = true;
            intro.Help = help;
            if (Ask(intro).AbortPressed)
            {
                End(title);
                return;
            }

            if (!_session.Read(12))
            {
                Message(title, "No response from the device.");
                End(title);
                return;
            }
            var entry = new Variable(Menus.SetMessage + 100, "New message", FieldType.String, 32, 17);
            entry.Set(_session.Menus.Message.Text);

            while (true)
            {
                MethodStep ask = Step(MethodDlgCodes.MethodDialog, title);
                ask.TextMessage = "Enter the new message and press OK.";
                ask.Status = PressOk;
                ask.HasOK = true;
                ask.Help = help;
                ask.MenuItem = new MenuItem(entry);
                if (Ask(ask).AbortPressed)
                {
                    End(title);
                    return;
                }
                if (entry.CurrentText.Length <= entry.MaxWidth)
                    break;
                Message(title, "The message is longer than 32 characters.");
            }

            Send(title, MethodDlgCodes.MethodUpdate, "Writing the message to the device...");
            byte[] reply = _session.Write(17, HartFrame.Pack(entry.CurrentText, 24));
            if (reply == null)
                Message(title, "No response from the device.");
            else if (reply[0] != 0)
                Message(title, "The device refused the message: response code " + reply[0]);
            _session.Read(12);
            _session.Engine.UpdateValue(_session.Menus.Message.Id);
            End(title);
        }

        /// <summary>
        /// A menu dialog with the alarm and the PV: Abort, "Alarm on" or "Alarm off" (command 129),
        /// then a step that says what was done
        /// </summary>
        private void AlarmSwitch()
        {
            const string title = "Alarm switch";
            Menus menus = _session.Menus;

            if (!_session.Read(128) || !_session.Read(1))
            {
                Message(title, "No response from the device.");
                End(title);
                return;
            }

            MethodStep dialog = Step(MethodDlgCodes.MenuDialog, title);
            dialog.TextMessage = "Switch the high alarm on or off.";
            dialog.MenuItem = new MenuItem(Menus.AlarmDialog, title, ItemType.Menu,
                new EnumItem(0, "Abort"), new EnumItem(1, "Alarm on"), new EnumItem(2, "Alarm off"));
            Ask(dialog);

            MethodStep done = Step(MethodDlgCodes.MethodDialog, title);
            done.HasOK = true;
            if (!dialog.AbortPressed && (dialog.ButtonOnePressed || dialog.ButtonTwoPressed))
            {
                byte on = dialog.ButtonOnePressed ? (byte)1 : (byte)0;
                byte[] reply = _session.Write(129, new[] { on, (byte)menus.Diagnostics.Val });
                _session.Read(128);
                _session.Engine.UpdateValue(menus.Alarm.Id);
                done.Status = PressOk;
                if (reply == null)
                    done.TextMessage = "No response from the device.";
                else if (reply[0] != 0)
                    done.TextMessage = "The device refused: response code " + reply[0];
                else
                    done.TextMessage = on == 1 ? "The high alarm is on." : "The high alarm is off.";
            }
            else
            {
                done.Status = "Method Aborting... Press OK to continue.";
                done.TextMessage = "The high alarm was not changed.";
            }
            Ask(done);
            End(title);
        }

        private MethodStep Step(MethodDlgCodes op, string title)
        {
            return new MethodStep(this, op, ++_lastUIId, title);
        }

        /// <summary>
        /// Sends the step and waits for its answer
        /// </summary>
        private MethodStep Ask(MethodStep step)
        {
            lock (_lock)
            {
                if (_cancelled)
                {
                    step.AbortPressed = true;
                    return step;
                }
                _waiting = step;
            }
            _session.Engine.MethodData(step);
            _answered.Wait();
            return step;
        }

        private void Message(string title, string text)
        {
            Send(title, MethodDlgCodes.MessageBox, text);
        }

        /// <summary>
        /// A step that needs no answer: a message box, or an update of the method's text
        /// </summary>
        private void Send(string title, MethodDlgCodes op, string text)
        {
            if (_cancelled)
                return;
            MethodStep step = Step(op, title);
            step.MessageBoxSting = text;
            step.TextMessage = text;
            _session.Engine.MethodData(step);
        }

        private void End(string title)
        {
            if (!_cancelled)
                _session.Engine.MethodData(Step(MethodDlgCodes.EndDialog, title));
        }
    }
}
