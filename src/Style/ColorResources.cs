/*
 * Each colour is an expression-bodied property, so every read builds a fresh Color from its hex
 * text or named colour. The view models choose between pairs by item state, such as changed versus
 * unchanged.
 */
using Xamarin.Forms;

namespace DaltaNor.Style
{
    /// <summary>
    /// The colours the view models hand to their pages
    /// </summary>
    public static class ColorResources
    {
        public static Color ButtonEnabledText => Color.FromHex("#0D47A1");
        public static Color ButtonDisabledText => Color.Gray;
        public static Color ButtonComCanEnabledText => Color.FromHex("#C62828");
        public static Color ButtonText => Color.Black;
        public static Color ButtonBackground => Color.FromHex("#ECEFF1");
        /// <summary>
        /// Marks a bit or enumerated value that differs from the item's saved state; the bit and
        /// picker rows otherwise use BitItemNotChanged.
        /// </summary>
        public static Color BitItemHasChanged => Color.FromHex("#C62828");
        public static Color BitItemNotChanged => Color.Black;
        public static Color NotValidText => Color.Gray;
        public static Color ReadonlyText => Color.FromHex("#616161");
        public static Color MethodText => Color.FromHex("#1B5E20");
        public static Color MethodBackground => Color.FromHex("#E8F5E9");
        public static Color EditDisplayText => Color.FromHex("#0D47A1");
        public static Color EditDisplayBackground => Color.FromHex("#E3F2FD");
        public static Color MenuText => Color.Black;
        public static Color MenuDisabledText => Color.Gray;
        public static Color StatusBackground => Color.FromHex("#FFF9C4");
        public static Color EnabledCellBackground => Color.White;
    }
}
