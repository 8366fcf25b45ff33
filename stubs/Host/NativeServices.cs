// Stand-in for the phone's native services (host program part): what the app asks of the phone
// itself (shut down, open a PDF, keep the screen on, the app store) is recorded, not done.
using System.Collections.Generic;
using DaltaNor.DependencyObjects;

namespace Host
{
    public partial class NativeServices : INativeServices
    {
        /// <summary>
        /// The requests made of the phone, e.g. "Shutdown" or "LaunchPDFViewer path"
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public void Shutdown() => Requests.Add("Shutdown");
        public void DisableIdleTimer(bool disable) => Requests.Add("DisableIdleTimer " + disable);
        public void LaunchPDFViewer(string path) => Requests.Add("LaunchPDFViewer " + path);
        public bool DownloadDDLibraryApp()
        {
            Requests.Add("DownloadDDLibraryApp");
            return true;
        }
        /// <summary>
        /// Whether the phone has a network connection (it has, unless a test takes it away)
        /// </summary>
        public bool Online = true;
        public bool GetIsConnected() => Online;
        public string GetDeviceSN() => "HOST" + System.Environment.MachineName.GetHashCode().ToString("X8");
    }
}
