namespace DaltaNor.Style
{
    /// <summary>
    /// Fixed names and folders, relative to the external storage path
    /// </summary>
    public static class StringResources
    {
        public const string Name = "HART Communicator II";
        public const string Licensing = "Licensing";
        public const string Wireless = "Wireless";
        public const string DDLibraryDirectory = "/ZenroTra/DDLibrary";
        public const string DocumentDeviceDirectory = "/ZenroTra/";
    }
}
