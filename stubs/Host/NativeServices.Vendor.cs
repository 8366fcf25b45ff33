// Stand-in for the vendor's download server: a folder under the storage root (<root>/vendor) holding
// the DD library zip (DDLibrary.zip) and its revision (DDLibraryVersion.txt), the app's current
// version (AppVersion.txt) and its package (App.apk). No address is called. Download credits are a
// licence call: they refuse.
using System.IO;

namespace Host
{
    public partial class NativeServices
    {
        public static string VendorFolder => Path.Combine(FileServices.Root, "vendor");

        public string GetDDLibraryVersion() => ReadVendorText("DDLibraryVersion.txt");

        public string GetAppVersion() => ReadVendorText("AppVersion.txt");

        public byte GetDDLibraryRemaining(string licenseId, string password) => 0;

        /// <summary>
        /// The library zip for the library download, the app's package for the program download
        /// </summary>
        public Stream OpenWebStream(string url, ref string length)
        {
            var file = Path.Combine(VendorFolder, url.Contains("getdownloadprogram") ? "App.apk" : "DDLibrary.zip");
            if (!File.Exists(file))
            {
                length = "0";
                return new MemoryStream();
            }
            length = new FileInfo(file).Length.ToString();
            return File.OpenRead(file);
        }

        private static string ReadVendorText(string name)
        {
            var file = Path.Combine(VendorFolder, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
    }
}
