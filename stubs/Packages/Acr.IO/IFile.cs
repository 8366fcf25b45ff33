// Stand-in for the Acr.IO package: IFile, a file by its path, over System.IO.

using System.IO;

namespace Acr.IO
{
    public interface IFile
    {
        string Name { get; }

        string FullName { get; }

        bool Exists { get; }

        long Length { get; }

        IDirectory Directory { get; }

        Stream Create();

        Stream OpenRead();

        Stream OpenWrite();

        IFile CopyTo(string path);

        void Delete();
    }

    internal class SystemFile : IFile
    {
        public SystemFile(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string Name => Path.GetFileName(FullName);

        public string FullName { get; }

        public bool Exists => File.Exists(FullName);

        public long Length => new FileInfo(FullName).Length;

        public IDirectory Directory => new SystemDirectory(Path.GetDirectoryName(FullName));

        // Empties the file, or makes it.
        public Stream Create()
        {
            return File.Create(FullName);
        }

        public Stream OpenRead()
        {
            return File.OpenRead(FullName);
        }

        // Writes from the start without emptying the file first.
        public Stream OpenWrite()
        {
            return File.OpenWrite(FullName);
        }

        public IFile CopyTo(string path)
        {
            File.Copy(FullName, path);
            return new SystemFile(path);
        }

        public void Delete()
        {
            File.Delete(FullName);
        }
    }
}
