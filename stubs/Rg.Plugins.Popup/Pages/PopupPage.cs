// Stand-in for the Rg.Plugins.Popup package: PopupPage, the page that is shown over the
// current page. There is no screen here, so it is a plain ContentPage.

using Rg.Plugins.Popup.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public MoveAnimation Animation { get; set; }
    }
}
