/*
 * Classic Bluetooth device list page bound to a BluetoothClassicDevicesViewModel. Tapping an item
 * disconnects the shared Bluetooth service, then runs the view model's SelectCommand with that
 * item, but only when the command can execute for it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DaltaNor.ViewModels;
using System.Windows.Input;

namespace DaltaNor.Views.Pages
{
	public partial class BluetoothDevicesPage_Classic : ContentPage
	{
	    public BluetoothDevicesPage_Classic()
	    {
	        InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item;
            ICommand cmd = ((BluetoothClassicDevicesViewModel)BindingContext).SelectCommand;

            if (cmd.CanExecute(item))
            {
                // always want to disconnect first
                App.Bluetooth.Service.Disconnect();

                cmd.Execute(item);
            }
        }
	}
}
