// Stand-in for the Acr.IO package: IDirectory, a folder by its path, over System.IO.

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Acr.IO
{
    public interface IDirectory
    {
        string Name { get; }

        string FullName { get; }

        bool Exists { get; }

        // Null at the root.
        IDirectory Parent { get; }

        IEnumerable<IDirectory> Directories { get; }

        IEnumerable<IFile> Files { get; }

        void Create();

        // A name is taken in this folder, unless it is a full path already (Path.Combine).
        IFile GetFile(string name);

        bool FileExists(string name);
    }

    internal class SystemDirectory : IDirectory
    {
        public SystemDirectory(string path)
        {
            FullName = new DirectoryInfo(path).FullName;
        }

        public string Name => new DirectoryInfo(FullName).Name;

        public string FullName { get; }

        public bool Exists => Directory.Exists(FullName);

        public IDirectory Parent
        {
            get
            {
                var parent = new DirectoryInfo(FullName).Parent;
                return parent == null ? null : new SystemDirectory(parent.FullName);
            }
        }

        public IEnumerable<IDirectory> Directories =>
            Directory.GetDirectories(FullName).Select(d => (IDirectory)new SystemDirectory(d)).ToList();

        public IEnumerable<IFile> Files =>
            Directory.GetFiles(FullName).Select(f => (IFile)new SystemFile(f)).ToList();

        public void Create()
        {
            Directory.CreateDirectory(FullName);
        }

        public IFile GetFile(string name)
        {
            return new SystemFile(Path.Combine(FullName, name));
        }

        public bool FileExists(string name)
        {
            return GetFile(name).Exists;
        }
    }
}
