/*
 * Backs a text-entry menu item. It formats the item's value for display by field type, picks a
 * keyboard and a maximum input width, and flags password fields. GetKeyboard also sets
 * DisableKeyboard from the item's WaoId, so reading Keyboard changes DisableKeyboard as a side
 * effect. The constructor starts DisableKeyboard at false.
 */
using System;
using DaltaNor.HartEngine;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class EditTextItemViewModel : BaseMenuItemViewModel
    {
        public EditTextItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
            : base(mi, deviceExplorerServices)
        {
            DisableKeyboard = false;
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => EditText);
        }

        public string EditText
        {
            get { return GetValue(); }
        }

        public int MaxWidth
        {
            get
            {
                // A FormatMaxWidth of 0 is replaced by 1024; any other value passes through
                // unchanged, e.g. 16 stays 16.
                return _mi.FormatMaxWidth == 0 ? 1024 : _mi.FormatMaxWidth;
            }
        }

        public bool IsPassword => _mi.FormatType == FieldType.Password;

        public Keyboard Keyboard => GetKeyboard();

        public IDeviceExplorerServices VmDeviceExplorerServices => _deviceExplorerServices;

        public GridLength LabelWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.2, GridUnitType.Star)
                : new GridLength(0.3, GridUnitType.Star);

        public GridLength DataWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.6, GridUnitType.Star)
                : new GridLength(0.5, GridUnitType.Star);

        public bool DisableKeyboard { get; set; }

        /// <summary>
        /// Strings are trimmed and passwords are kept exactly. Numeric and hex values have every
        /// space removed, e.g. "1 234.5" becomes "1234.5". A null or empty value, or an unlisted
        /// field type, gives an empty string.
        /// </summary>
        private string GetValue()
        {
            switch (_mi.FormatType)
            {
                case FieldType.String:
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value.Trim();
                case FieldType.Password:
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value;
                case FieldType.UnsignedInt:
                case FieldType.SignedInt:
                case FieldType.Float:
                case FieldType.Double:
                case FieldType.Hex:
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value.Replace(" ", "");
                default:
                    return string.Empty;
            }
        }

        private Keyboard GetKeyboard()
        {
            // Recomputed on every read of Keyboard: any nonzero WaoId disables the keyboard, and
            // zero enables it.
            if (_mi.WaoId != 0) DisableKeyboard = true;
            else DisableKeyboard = false;
            switch (_mi.FormatType)
            {
                case FieldType.String:
                case FieldType.Password:
                    return Keyboard.Default;
                case FieldType.UnsignedInt:
                case FieldType.SignedInt:
                case FieldType.Float:
                case FieldType.Double:
                    return Keyboard.Numeric;
                // Hex uses the default keyboard because hex digits include letters that a numeric
                // keyboard lacks.
                case FieldType.Hex:
                    return Keyboard.Default;
                default:
                    // Unlisted field types throw here, whereas GetValue returns empty text for
                    // them.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
