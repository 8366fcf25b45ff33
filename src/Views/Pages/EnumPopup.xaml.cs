/*
 * Popup that lists enum items from the view model it is given. Selecting an item flips its On flag
 * unless it shows the read-only text colour. The selection is then cleared so the same item can be
 * chosen again.
 */
#region

using DaltaNor.ViewModels;
using Rg.Plugins.Popup.Pages;

#endregion

namespace DaltaNor.Views.Pages
{
    public partial class EnumPopup : PopupPage
    {
        public EnumPopup(EnumPopupViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }

        void ListView_OnItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            var selected = e.SelectedItem as EnumItemViewModel;

            if (selected == null)
                return;

            if (selected.LabelColor != DaltaNor.Style.ColorResources.ReadonlyText)
                selected.On = !selected.On;

            listView.SelectedItem = null;
        }
    }
}
