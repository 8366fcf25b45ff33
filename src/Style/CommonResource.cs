namespace DaltaNor.Style
{
    /// <summary>
    /// Settings keys and the modem codes stored under ModemType
    /// </summary>
    public static class CommonResource
    {
        public const string ModemTypeID = "ModemType";
        public const byte MODEM_BLUETOOTH = (byte)ModemTypes.Bluetooth;
        public const byte MODEM_USB = (byte)ModemTypes.USB;
    }
}
