namespace DaltaNor
{
    /// <summary>
    /// The codes stored under the ModemType setting
    /// </summary>
    public enum ModemTypes : byte
    {
        Bluetooth = 0,
        BLE = 1,
        TCPIP = 2,
        USB = 3
    }
}
