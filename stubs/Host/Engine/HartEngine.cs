// Plain stand-in for the device-description engine (IHartEngine) the platform hands in: no package
// serves one. It reaches the instrument only through the two callbacks Hart registers, and drives
// the app only through the MessagingCenter messages and StatusTypes the app already handles.
using DaltaNor.HartEngine;
using Xamarin.Forms;

namespace Host
{
    public class HartEngine : IHartEngine
    {
        private DiscoveryCallback _discovery;
        private SendReceiveCallback _sendReceive;
        private MenuControl _session;

        /// <summary>
        /// The library folder (a plain path)
        /// </summary>
        public string LibraryPath { get; private set; }

        /// <summary>
        /// "*" language, "$" DD file to add, "@" configuration file to write, "#" calibration
        /// variable: kept for the issues that use them
        /// </summary>
        public string Language { get; private set; }
        public string UserDDFile { get; private set; }
        public string ConfigFile { get; private set; }
        public string CalVariable { get; private set; }

        public void RegisterDiscoveryCallback(DiscoveryCallback callback)
        {
            _discovery = callback;
        }

        public void RegisterSendReceiveCallback(SendReceiveCallback callback)
        {
            _sendReceive = callback;
        }

        /// <summary>
        /// Frames no request waited for (burst replies): nothing uses them yet
        /// </summary>
        public void ReceiveBytes(byte[] bytes)
        {
        }

        public void SetStoragePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            switch (path[0])
            {
                case '*':
                    Language = path.Substring(1);
                    break;
                case '$':
                    UserDDFile = path.Substring(1);
                    break;
                case '@':
                    ConfigFile = path.Substring(1);
                    break;
                case '#':
                    CalVariable = path.Substring(1);
                    _session?.CalibrationVariableChosen(CalVariable);
                    break;
                default:
                    LibraryPath = path;
                    break;
            }
        }

        /// <summary>
        /// 0 opens a device session, 1 the library alone. Either replaces the session before it.
        /// </summary>
        public IMenuControl Initialize(int mode)
        {
            KillDeviceObject();
            _session = new MenuControl(this, mode == 0);
            return _session;
        }

        public void KillDeviceObject()
        {
            _session?.Close();
            _session = null;
        }

        public byte[] Discover()
        {
            return _discovery?.Invoke();
        }

        public byte[] SendReceive(byte[] frame, int timeout, ref uint result)
        {
            if (_sendReceive == null)
            {
                result = 1;
                return null;
            }
            return _sendReceive(frame, timeout, ref result);
        }

        public void Status(StatusTypes type, string text)
        {
            MessagingCenter.Send<IHartEngine, string>(this, "HARTStatusMessage", $"{(int)type}|{text}");
        }

        public void UpdateValue(uint id)
        {
            MessagingCenter.Send<IHartEngine, uint>(this, "HARTUpdateValue", id);
        }

        public void MethodData(IMethodData data)
        {
            MessagingCenter.Send<IHartEngine, IMethodData>(this, "HARTMethodData", data);
        }
    }
}
