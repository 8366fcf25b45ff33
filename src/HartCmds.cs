namespace DaltaNor
{
    /// <summary>
    /// Engine commands that read the dynamic variables
    /// </summary>
    public static class HartCmds
    {
        /// <summary>
        /// Streams the PV and loop current (CalData) until Read_Dynamic
        /// </summary>
        public const uint Read_PVAO = 20;
        public const uint Read_Dynamic = 21;
    }
}
