/*
 * Same behaviour as HomeMenuPage but with its own XAML: no navigation bar, and on appearing a
 * HomeMenuViewModel binding context is updated before base handling runs. Any other context type
 * is skipped.
 */
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DaltaNor.ViewModels;

namespace DaltaNor.Views
{
	public partial class HomeMenuPage_Selmetra : ContentPage
	{
	    public HomeMenuPage_Selmetra()
	    {
	        InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
	    }

	    protected override void OnAppearing()
	    {
            (BindingContext as HomeMenuViewModel)?.Update();
            base.OnAppearing();
        }
	}
}
