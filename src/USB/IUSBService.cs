namespace DaltaNor.USB
{
    /// <summary>
    /// The platform's USB link to the modem. It sends "USBStateChange" and "USBBytesReceived".
    /// </summary>
    public interface IUSBService
    {
        string TAG { get; }
        bool Connect();
        void Disconnect();
        void Write(byte[] bytes);
    }
}
