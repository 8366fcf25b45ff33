/*
 * Shows an enumerated variable as a button labelled with its current choice. Click hands the
 * choice list and current index to the services' picker; the picked index returns through
 * PostEdit, which runs PreEdit then PostEdit on the current menu and redraws.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DaltaNor.HartEngine;
using DaltaNor.Style;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Button showing an enumerated value; a click opens the picker of its choices.
    /// </summary>
    public class PickerItemViewModel : BaseMenuItemViewModel
    {
        public PickerItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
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

        /// <summary>
        /// The index is the picker's position; the engine is given that choice's value.
        /// </summary>
        public override void PostEdit(uint index)
        {
            var retval = _deviceExplorerServices.CurrentMenu.PreEdit(_mi.ExternalId);
            // A refused pre-edit ends the edit here, so PostEdit never reaches the engine.
            if (CheckPreEdit(retval, true) != 0x0) return;
            // The picker index becomes the choice's value; example: with choices valued 0, 5 and
            // 9, index 2 posts 9.
            retval = _deviceExplorerServices.CurrentMenu.PostEdit(_mi.ExternalId, _mi.EnumItem((int)index).Value);
            CheckPostEdit(retval, true);
            // Redraws on success too, since CheckPostEdit redraws only on a non-zero status.
            Refresh();
        }

        public string ButtonText
        {
            get
            {
                for (var i = 0; i < _mi.NumEnums; i++)
                    if (_mi.EnumItem(i).Value == _mi.Val) return _mi.EnumItem(i).Description;
                // A value matching no choice shows as its number, e.g. "7".
                return _mi.Val.ToString();
            }
        }

        public Color ButtonTextColor
        {
            get
            {
                if (!_mi.IsValid) return ColorResources.NotValidText;
                return _mi.HasChanged ? ColorResources.BitItemHasChanged : ColorResources.BitItemNotChanged;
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
            var items = new List<string>();
            uint index = 0;
            for (var i = 0; i < _mi.NumEnums; i++)
            {
                var e = _mi.EnumItem(i);
                // With no matching choice the picker opens on index 0; with duplicate values the
                // last match wins.
                if (e.Value == _mi.Val) index = (uint)i;
                items.Add(e.Description);
            }
            _deviceExplorerServices.DisplayPicker(items, index, LabelText, _mi.ExternalId);
        }
    }
}
