/*
 * Shows a single-bit menu item as an On/Off toggle button. A click flips the value between 0 and
 * 1, with the write placed between the current menu's PreEdit and PostEdit calls. Refresh
 * re-raises the button's text color, background and text so the bindings follow the new value.
 */
using System.Windows.Input;
using DaltaNor.HartEngine;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class BitItemViewModel : BaseMenuItemViewModel
    {
        public BitItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
            : base(mi, deviceExplorerServices)
        {
            ClickCommand = new Command(Clicked);
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => ButtonBackground);
            RaisePropertyChanged(() => ButtonText);
        }

        public GridLength LabelWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.3, GridUnitType.Star)
                : new GridLength(0.4, GridUnitType.Star);

        public GridLength DataWidth =>
                Device.Idiom == TargetIdiom.Tablet
                    ? new GridLength(0.4, GridUnitType.Star)
                    : new GridLength(0.3, GridUnitType.Star);

        public Color ButtonTextColor
        {
            get
            {
                if (!_mi.IsValid) return ColorResources.NotValidText;
                if (_mi.HasChanged) return ColorResources.BitItemHasChanged;
                return _mi.IsReadOnly ? ColorResources.BitItemNotChanged : ColorResources.BitItemNotChanged;
            }
        }

        public Color ButtonBackground => ColorResources.ButtonBackground;

        /// <summary>
        /// Only a value of exactly 1 reads "On"; 0 and any other value read "Off".
        /// </summary>
        public string ButtonText => _mi.Val == 1 ? "On" : "Off";

        public ICommand ClickCommand { get; private set; }

        private void Clicked()
        {
            _deviceExplorerServices.CurrentMenu.PreEdit(ExternalId);
            // Any nonzero value becomes 0 and 0 becomes 1, so a value of 2 toggles to 0 and the
            // button shows "Off".
            _mi.Val = (uint) (_mi.Val == 0 ? 1 : 0);
            _deviceExplorerServices.CurrentMenu.PostEdit(ExternalId, _mi.Val);
        }
    }
}
