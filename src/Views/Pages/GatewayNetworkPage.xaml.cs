/*
 * Code-behind whose constructor only builds the page declared in XAML.
 */
using Xamarin.Forms;

namespace DaltaNor.Views.Pages
{
    public partial class GatewayNetworkPage : ContentPage
    {
        public GatewayNetworkPage()
        {
            InitializeComponent();
        }
    }
}
