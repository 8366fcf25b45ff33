// Stand-in for the phone's HART-IP link: a simulated connection to the gateway at the IPAddress and
// Port settings (no socket is opened). What the app writes goes to the simulated gateway; the
// instrument's own long-frame reply, taken out of the gateway's command 77 reply, comes back on a
// background thread through "ETBytesReceived".
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.Settings;
using DaltaNor.Ethernet;
using Xamarin.Forms;

namespace Host
{
    public class EthernetService : IEthernetService
    {
        private Gateway _gateway;

        /// <summary>
        /// Connects to the gateway at the saved address (the IP setup page's defaults when none is
        /// saved) and sends "ETStateChange" "Connected"; false when no gateway is there
        /// </summary>
        public bool Connect()
        {
            Disconnect();
            _gateway = Gateway.At(Settings.Current.Get<string>("IPAddress", ""), Settings.Current.Get<string>("Port", "5094"));
            if (_gateway == null)
                return false;
            MessagingCenter.Send<IEthernetService, string>(this, "ETStateChange", "Connected");
            return true;
        }

        /// <summary>
        /// Closes the connection and sends "ETStateChange" "Disconnected"; nothing when none is open
        /// </summary>
        public void Disconnect()
        {
            if (_gateway == null)
                return;
            _gateway = null;
            MessagingCenter.Send<IEthernetService, string>(this, "ETStateChange", "Disconnected");
        }

        public void Write(byte[] bytes)
        {
            Gateway gateway = _gateway;
            byte[] reply = SubDeviceReply(gateway?.Receive(bytes));
            if (reply == null)
                return;
            Task.Run(async () =>
            {
                await Task.Delay(SimulatedModem.ReplyDelay);
                MessagingCenter.Send<IEthernetService, byte[]>(this, "ETBytesReceived", reply);
            });
        }

        /// <summary>
        /// The instrument's frame out of the gateway's command 77 reply (response code, status,
        /// card, channel, then the frame without its checksum), its checksum added; null when the
        /// gateway refused or nothing answered on the channel
        /// </summary>
        private static byte[] SubDeviceReply(byte[] reply)
        {
            if (reply == null || reply[6] != 77 || reply[8] != 0 || reply[7] < 4)
                return null;
            List<byte> frame = reply.Skip(12).Take(reply[7] - 4).ToList();
            frame.Add(HartFrame.Checksum(frame, 0, frame.Count));
            return frame.ToArray();
        }
    }
}
