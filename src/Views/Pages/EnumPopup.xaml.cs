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
            var selcted = e.SelectedItem as EnumItemViewModel;

            if (selcted == null)
                return;

            if (selcted.LabelColor != DaltaNor.Style.ColorResources.ReadonlyText)
                selcted.On = !selcted.On;

            // Clearing the selection lets the same row be tapped again to toggle it back, since
            // ItemSelected fires only when the selection changes.
            listView.SelectedItem = null;
        }
    }
}
