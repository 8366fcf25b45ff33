// Stand-in for the Acr.IO package: the extension methods src calls.

namespace Acr.IO
{
    public static class Extensions
    {
        // src also calls this one by its class name.
        public static IFile GetFile(this IDirectory directory, string name)
        {
            return directory.GetFile(name);
        }

        // Makes the file, empty, and hands it back closed.
        public static IFile CreateFile(this IDirectory directory, string name)
        {
            var file = directory.GetFile(name);
            file.Create().Dispose();
            return file;
        }

        public static void DeleteIfExists(this IFile file)
        {
            if (file.Exists)
                file.Delete();
        }
    }
}
