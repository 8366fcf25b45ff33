/*
 * Creates the calibrator detail page from its XAML and hides its navigation bar. HomePage builds
 * it once for MenuPages.CalCheckCalibratorDetail and caches it.
 */
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DaltaNor.Views.Pages
{
	public partial class CalCheckCalibratorDetailPage : ContentPage
	{
	    public CalCheckCalibratorDetailPage()
	    {
	        InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
	    }

        private void OnFocused(object sender, FocusEventArgs e)
        {
        }
	}
}
