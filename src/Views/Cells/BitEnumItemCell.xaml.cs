/*
 * Code-behind whose constructor only builds the grid declared in XAML.
 */
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class BitEnumItemCell : Grid
    {
        public BitEnumItemCell()
        {
            InitializeComponent();
        }
    }
}
