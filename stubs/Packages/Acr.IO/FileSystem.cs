// Stand-in for the Acr.IO package: FileSystem.Current, over System.IO. AppData and Public are
// folders under the storage root (HART_STORAGE, default "./storage").

namespace Acr.IO
{
    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public IDirectory AppData => new SystemDirectory(Packages.StorageRoot.Folder("AppData"));

        public IDirectory Public => new SystemDirectory(Packages.StorageRoot.Folder("Public"));

        public IDirectory GetDirectory(string path)
        {
            return new SystemDirectory(path);
        }

        public IFile GetFile(string path)
        {
            return new SystemFile(path);
        }
    }
}
