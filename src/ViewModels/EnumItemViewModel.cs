/*
 * Shows one bit of a bit-enumerated value as a checkbox row. The on state is read from the item
 * once and then kept here, so toggling changes nothing on the engine until the popup's OK gathers
 * the bits; LabelColor compares it with the saved value to flag a change.
 */
using DaltaNor.HartEngine;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// One bit of a bit-enumerated value in the enum popup
    /// </summary>
    public class EnumItemViewModel : ViewModelBase
    {
        private readonly IMenuItem _mi;
        private readonly IEnumItem _item;
        private readonly uint _savedVal;
        private bool _on;

        public EnumItemViewModel(IMenuItem mi, IEnumItem item, uint savedVal)
        {
            _mi = mi;
            _item = item;
            _savedVal = savedVal;
            // Example: Val 0x05 turns bit 0x04 on and bit 0x02 off; a multi-bit Value counts as on
            // if any of its bits is set.
            _on = (mi.Val & item.Value) != 0;
        }

        public uint Value => _item.Value;
        public string Label => _item.Description;
        public ImageSource Image => null;

        /// <summary>
        /// Read-only rows can't be toggled; a bit that differs from the saved value shows as changed.
        /// </summary>
        public Color LabelColor
        {
            get
            {
                if (_mi.IsReadOnly) return ColorResources.ReadonlyText;
                return _on != ((_savedVal & _item.Value) != 0) ? ColorResources.BitItemHasChanged : ColorResources.BitItemNotChanged;
            }
        }

        public bool On
        {
            get { return _on; }
            set
            {
                _on = value;
                RaisePropertyChanged(() => On);
                // Both colours derive from _on, so they are raised along with it.
                RaisePropertyChanged(() => LabelColor);
                RaisePropertyChanged(() => CheckboxColor);
            }
        }

        public Thickness MarkPadding => new Thickness(4);
        public ImageSource MarkImage => null;
        public Color CheckboxColor => _on ? ColorResources.ButtonEnabledText : Color.White;
    }
}
