// Stand-in for the phone's USB-OTG port: a simulated USB HART modem that is always plugged in.
// What the app writes goes on the simulated loop; the reply (preambles, then the frame) comes back
// on a background thread through "USBBytesReceived".
using System.Threading.Tasks;
using DaltaNor.USB;
using Xamarin.Forms;

namespace Host
{
    public class USBService : IUSBService
    {
        private bool _connected;

        public string TAG => SimulatedModem.Usb.Name;

        /// <summary>
        /// Opens the port and sends "USBStateChange" "Connected"
        /// </summary>
        public bool Connect()
        {
            _connected = true;
            MessagingCenter.Send<IUSBService, string>(this, "USBStateChange", "Connected");
            return true;
        }

        /// <summary>
        /// Closes the port and sends "USBStateChange" "Disconnected"; nothing when it is closed
        /// </summary>
        public void Disconnect()
        {
            if (!_connected)
                return;
            _connected = false;
            MessagingCenter.Send<IUSBService, string>(this, "USBStateChange", "Disconnected");
        }

        public void Write(byte[] bytes)
        {
            if (!_connected)
                return;
            foreach (byte[] chunk in SimulatedModem.Usb.Receive(bytes))
            {
                Task.Run(async () =>
                {
                    await Task.Delay(SimulatedModem.ReplyDelay);
                    MessagingCenter.Send<IUSBService, byte[]>(this, "USBBytesReceived", chunk);
                });
            }
        }
    }
}
