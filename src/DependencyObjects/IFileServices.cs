namespace DaltaNor.DependencyObjects
{
    /// <summary>
    /// The platform's storage folders
    /// </summary>
    public interface IFileServices
    {
        /// <summary>
        /// The app's folder on external storage, with no trailing "/"
        /// </summary>
        string ExternalStoragePath { get; }
        string InternalStoragePath { get; }
        /// <summary>
        /// The SD card's folder, "" when there is no card
        /// </summary>
        string sdCardPath();
        bool FileExist(string path);
    }
}
