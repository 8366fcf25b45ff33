/*
 * Shows the device explorer with no navigation bar. Each time its binding context changes, the
 * page registers itself in the shared page lookup, keyed by its view model.
 */
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Pages
{
    public partial class DeviceExplorerPage : ContentPage
    {
        /// <summary>
        /// Engine commands for the device session's error handling
        /// </summary>
        public enum MenuCommands : uint
        {
            /// <summary>
            /// Engine command numbers used by this page's error handling.
            /// </summary>
            ConfigErr = 30,
            DownloadError = 31,
            ErrorMsgsOff = 32
        }

        public DeviceExplorerPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A binding context that is not a BaseMenuPageViewModel is passed as the key null.
            BaseMenuPageViewModel.PageLocatorDictionary.Add(BindingContext as BaseMenuPageViewModel, this);
        }
    }
}
