namespace DaltaNor.HartEngine
{
    /// <summary>
    /// Asks the modem for the device at the polled address: the reply frame, or one byte (the
    /// poll address) when nothing answered
    /// </summary>
    public delegate byte[] DiscoveryCallback();

    /// <summary>
    /// Sends a frame and waits for the reply; result 0 no issues, 1 no response, 2 partial packet
    /// </summary>
    public delegate byte[] SendReceiveCallback(byte[] bytes, int timeout, ref uint result);

    /// <summary>
    /// The device-description engine the platform hands in. It sends "HARTSendBytes",
    /// "HARTStatusMessage" ("code|text", code a StatusTypes), "HARTDebugMessage",
    /// "HARTUpdateValue", "HARTUpdateStruct", "HARTUpdateMenu" and "HARTMethodData".
    /// </summary>
    public interface IHartEngine
    {
        void RegisterDiscoveryCallback(DiscoveryCallback callback);
        void RegisterSendReceiveCallback(SendReceiveCallback callback);
        /// <summary>
        /// Data that arrived with no request waiting for it
        /// </summary>
        void ReceiveBytes(byte[] bytes);
        /// <summary>
        /// A library folder, or by its first character: "*" language, "$" DD file to add,
        /// "@" configuration file to write, "#" calibration variable
        /// </summary>
        void SetStoragePath(string path);
        /// <summary>
        /// 0 opens a device session, 1 the library alone
        /// </summary>
        IMenuControl Initialize(int mode);
        void KillDeviceObject();
    }
}
