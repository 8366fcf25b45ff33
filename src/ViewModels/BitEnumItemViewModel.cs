/*
 * Presents a bit-enumerated menu item as a button that shows its value in hex and, on click, opens
 * a list of its enumeration entries through the device explorer services. Click stores the item's
 * value once per external id in the shared dictionary, and each EnumItemViewModel is built from
 * that stored value rather than the current one. PostEdit runs the menu's pre-edit check, writes
 * the value, then calls Refresh so the bound text and color update.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DaltaNor.HartEngine;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class BitEnumItemViewModel : BaseMenuItemViewModel
    {
        /// <summary>
        /// Static, so it is shared by every instance and keyed by external id; Click only adds an
        /// entry when none exists, so an entry keeps the value seen on the first click for that id.
        /// </summary>
        public static Dictionary<uint, uint> EnumSavedValues = new Dictionary<uint, uint>();

        public BitEnumItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
            : base(mi, deviceExplorerServices)
        {
            ClickCommand = new Command(Click);
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => ButtonText);
            RaisePropertyChanged(() => ButtonTextColor);
        }

        public override void PostEdit(uint value)
        {
            var retval = _deviceExplorerServices.CurrentMenu.PreEdit(_mi.ExternalId);
            // A nonzero result from CheckPreEdit stops here, so the value is not written and
            // Refresh is skipped.
            if (CheckPreEdit(retval, true) != 0x0) return;
            retval = _deviceExplorerServices.CurrentMenu.PostEdit(_mi.ExternalId, value);
            CheckPostEdit(retval, true);
            Refresh();
        }

        public string ButtonText => GetButtonText();

        public Color ButtonTextColor
        {
            get
            {
                // An invalid item takes precedence over a changed one.
                if (!_mi.IsValid) return ColorResources.NotValidText;
                if (_mi.HasChanged) return ColorResources.BitItemHasChanged;
                return _mi.IsReadOnly ? ColorResources.BitItemNotChanged : ColorResources.BitItemNotChanged;
            }
        }

        public ICommand ClickCommand { get; private set; }
        public GridLength LabelWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.2, GridUnitType.Star)
                : new GridLength(0.3, GridUnitType.Star);

        public GridLength DataWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.6, GridUnitType.Star)
                : new GridLength(0.5, GridUnitType.Star);

        private void Click()
        {
            var ebvms = new ObservableCollection<EnumItemViewModel>();
            // Example: the first click with Val 5 stores 5; if Val later becomes 7, later clicks
            // still pass 5 as the saved value.
            if (!EnumSavedValues.ContainsKey(_mi.ExternalId)) EnumSavedValues[_mi.ExternalId] = _mi.Val;
            var savedVal = EnumSavedValues[_mi.ExternalId];
            for (var i = 0; i < _mi.NumEnums; i++)
                ebvms.Add(new EnumItemViewModel(_mi, _mi.EnumItem(i), savedVal));
            _deviceExplorerServices.DisplayBitEnum(ebvms, _mi.Val, LabelText, _mi.ExternalId);
        }

        private string GetButtonText()
        {
            // Pads to at least four lowercase hex digits, e.g. 26 gives "0x001a" and 0x12345 gives
            // "0x12345".
            return $"0x{_mi.Val:x4}";
        }
    }
}
