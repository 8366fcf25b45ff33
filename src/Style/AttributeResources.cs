namespace DaltaNor.Style
{
    /// <summary>
    /// Layout and feature switches
    /// </summary>
    public static class AttributeResources
    {
        /// <summary>
        /// A label longer than this makes its row taller
        /// </summary>
        public const int RowCutoff = 20;
        public const bool ShowCheckinButton = false;
    }
}
