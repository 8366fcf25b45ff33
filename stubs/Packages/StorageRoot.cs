// Part of the Acr.Settings and Acr.IO stand-ins: the folder they keep their files under. It is
// the environment variable HART_STORAGE (default "./storage"), read each time it is needed so
// that tests can point it at a temporary folder.

using System;
using System.IO;

namespace Packages
{
    internal static class StorageRoot
    {
        internal static string Path
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("HART_STORAGE");
                return System.IO.Path.GetFullPath(string.IsNullOrEmpty(root) ? "./storage" : root);
            }
        }

        // A folder under the root, created if it is missing, as a platform's own folders are.
        internal static string Folder(string name)
        {
            var path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
