// Stand-in for the Rg.Plugins.Popup package: the INavigation extensions that open and close a
// popup. Popups belong to the whole app, so the INavigation given is not used.

using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page)
        {
            PopupNavigation.Instance.Push(page);
            return Task.CompletedTask;
        }

        public static Task PopPopupAsync(this INavigation navigation)
        {
            PopupNavigation.Instance.Pop();
            return Task.CompletedTask;
        }
    }
}
