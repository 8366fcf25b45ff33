namespace DaltaNor.HartEngine
{
    /// <summary>
    /// A session with the engine
    /// </summary>
    public interface IMenuControl
    {
        bool IsValid { get; }
        /// <summary>
        /// 1 end session, 6 save configuration, 8 list the library, 10 add a DD file,
        /// 12 write a configuration, 18 calibration variables, HartCmds, DeviceExplorerPage.MenuCommands
        /// </summary>
        void Command(uint command);
        /// <summary>
        /// 1000 the root menu, 1001 the hot-key menu; null when the menu can't be made
        /// </summary>
        IScreenMenu NewMenu(uint id);
        IScreenMenu NewWAO(uint id);
        IScreenMenu LastMenu();
        /// <summary>
        /// Polls the device and reads it
        /// </summary>
        void Start();
    }
}
