/*
 * Shows help for a menu item using static label and description fields that are set before
 * activation, then returns to the page stored in ReturnTo. Active re-raises both texts and
 * subscribes to the app's BackPressed message. Return unsubscribes before navigating, so the
 * handler is removed whether the user leaves through the command or the back key.
 */
using System.Windows.Input;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{

    public class ItemHelpViewModel : BaseMenuPageViewModel
    {
        public static string label;
        public static string description;
        public static HomePage.MenuPages ReturnTo { get; set; }
        public ItemHelpViewModel()
        {
            ReturnCommand = new Command(Return);
        }

        public string Label => label;
        public string Description => description;
        public override GridLength MainBodyHeight
            => new GridLength(0.78, GridUnitType.Star);

        public ICommand ReturnCommand { get; private set; }

        public override void Active()
        {
            RaisePropertyChanged(() => Label);
            RaisePropertyChanged(() => Description);
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => { Return(); });
        }

        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(ReturnTo);
        }
    }
}
