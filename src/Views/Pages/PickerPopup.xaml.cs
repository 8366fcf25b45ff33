/*
 * Builds the popup from XAML, then sets the given view model as its binding context.
 */
using DaltaNor.ViewModels;
using Rg.Plugins.Popup.Pages;

namespace DaltaNor.Views.Pages
{
    public partial class PickerPopup : PopupPage
    {
        public PickerPopup(PickerPopupViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }
    }
}
