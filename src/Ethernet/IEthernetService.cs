namespace DaltaNor.Ethernet
{
    /// <summary>
    /// The platform's HART-IP link to the gateway named by the IPAddress and Port settings.
    /// It sends "ETStateChange" and "ETBytesReceived".
    /// </summary>
    public interface IEthernetService
    {
        bool Connect();
        void Disconnect();
        void Write(byte[] bytes);
    }
}
