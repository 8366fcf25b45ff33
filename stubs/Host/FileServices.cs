// Stand-in for the phone's storage service: the external and internal storage folders and the SD card
// are folders under the storage root (environment variable HART_STORAGE, default ./storage).
using System;
using System.IO;
using DaltaNor.DependencyObjects;

namespace Host
{
    public class FileServices : IFileServices
    {
        public static string Root => Path.GetFullPath(Environment.GetEnvironmentVariable("HART_STORAGE") ?? "storage");

        public string ExternalStoragePath => Folder("external");
        public string InternalStoragePath => Folder("internal");
        public string sdCardPath() => Folder("sdcard");
        public bool FileExist(string path) => File.Exists(path);

        private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    }
}
