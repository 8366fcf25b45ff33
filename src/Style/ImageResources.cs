/*
 * Names the image files the app draws: two-entry arrays for menu icons, single names for list and
 * state icons, and three-frame arrays for activity indicators.
 */
namespace DaltaNor.Style
{
    /// <summary>
    /// The file names of the app's images (blank placeholders in Resources/Images); a menu image is
    /// { selected, not selected }
    /// </summary>
    public static class ImageResources
    {
        /// <summary>
        /// Index 0 is the selected picture and index 1 the plain one, so a caller picks with
        /// (selected ? 0 : 1).
        /// </summary>
        public static readonly string[] AboutImage = { "about_on.png", "about.png" };
        public static readonly string[] BTImage = { "bluetooth_on.png", "bluetooth.png" };
        public static readonly string[] USBImage = { "usb_on.png", "usb.png" };
        public static readonly string[] CalCheckImage = { "calcheck_on.png", "calcheck.png" };
        public static readonly string[] DDImage = { "ddlibrary_on.png", "ddlibrary.png" };
        public static readonly string[] DeviceExplorerImage = { "explorer_on.png", "explorer.png" };
        public static readonly string[] DocumentImage = { "document_on.png", "document.png" };
        public static readonly string[] DownloadImage = { "download_on.png", "download.png" };
        public static readonly string[] LicensingImage = { "licensing_on.png", "licensing.png" };
        public static readonly string[] SettingsImage = { "settings_on.png", "settings.png" };
        /// <summary>
        /// Single names are const and so are copied into callers when compiled; the arrays are
        /// static readonly because arrays cannot be const.
        /// </summary>
        public const string Adapter = "adapter.png";
        public const string Device = "device.png";
        public const string Gateway = "gateway.png";
        public const string Cloud = "cloud.png";
        public const string Local = "local.png";
        public const string LocalandCloud = "localandcloud.png";
        public const string Delete = "delete.png";
        public const string Upload = "upload.png";
        /// <summary>
        /// Same file name as DownloadImage[1], so both show the same picture file.
        /// </summary>
        public const string Download = "download.png";
        public const string File = "file.png";
        public const string Folder = "folder.png";
        public const string ConnectedDevice = "connected.png";
        public const string OnlineDevice = "online.png";
        public const string PairedDevice = "paired.png";
        public const string UnpairedDevice = "unpaired.png";
        /// <summary>
        /// Three frames each; only indexes 0 to 2 are valid, and any other throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] ActivityImage = { "activity0.png", "activity1.png", "activity2.png" };
        public static readonly string[] TCPIPActivityImage = { "tcpip0.png", "tcpip1.png", "tcpip2.png" };
        public static readonly string[] USBActivityImage = { "usb0.png", "usb1.png", "usb2.png" };
    }
}
