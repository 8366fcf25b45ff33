/*
 * Code-behind whose constructor only builds the grid declared in XAML.
 */
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class PickerItemCell : Grid
    {
        public PickerItemCell()
        {
            InitializeComponent();
        }
    }
}
