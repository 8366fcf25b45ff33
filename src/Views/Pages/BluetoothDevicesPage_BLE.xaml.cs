/*
 * Lists Bluetooth devices with no navigation bar. Tapping a device the SelectCommand accepts first
 * disconnects the current Bluetooth connection, then runs the command with that item.
 */
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Pages
{
    public partial class BluetoothDevicesPage_BLE : ContentPage
    {
        public BluetoothDevicesPage_BLE()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        void OnItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            var device = e.Item;
            var vm = BindingContext as BluetoothDevicesViewModel;

            if(vm.SelectCommand.CanExecute(device))
            {
                // Disconnecting comes before Execute, so selection starts from a closed
                // connection.
                App.Bluetooth.Service.Disconnect();

                vm.SelectCommand.Execute(device);
            }
        }
    }
}
