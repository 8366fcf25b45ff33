/*
 * Shows a method page with no navigation bar. On every binding context change it adds itself to
 * the shared page lookup under its BaseMenuPageViewModel.
 */
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Pages
{
    public partial class MethodPage : ContentPage
    {
        public MethodPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            BaseMenuPageViewModel.PageLocatorDictionary.Add(BindingContext as BaseMenuPageViewModel, this);
        }
    }
}
