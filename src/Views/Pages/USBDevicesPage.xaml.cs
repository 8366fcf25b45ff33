/*
 * Lists USB devices with no navigation bar. Tapping a device the SelectCommand accepts first
 * disconnects the current USB port connection, then runs the command with that item.
 */
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Pages
{
    public partial class USBDevicesPage : ContentPage
    {
        public USBDevicesPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        void OnItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            var device = e.Item;
            var vm = BindingContext as USBDevicesViewModel;

            if(vm.SelectCommand.CanExecute(device))
            {
                // Disconnecting comes before Execute, so selection starts from a closed port.
                App.USBPort.Service.Disconnect();

                vm.SelectCommand.Execute(device);
            }
        }
    }
}
