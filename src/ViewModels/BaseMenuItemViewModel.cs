/*
 * Wraps one engine menu item as a list row: CreateMenuItem picks the subclass by item kind, then
 * by format, and the properties read and write straight through to the item, so no copy of the
 * value is held here. Subclasses run an edit as PreEdit then PostEdit on the current menu and pass
 * each status to CheckPreEdit or CheckPostEdit, which alert on a non-zero status and return it
 * unchanged.
 */
using Acr.UserDialogs;
using DaltaNor.HartEngine;
using DaltaNor.TextResources;
using GalaSoft.MvvmLight;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// A row of a device menu, over the engine's menu item
    /// </summary>
    public abstract class BaseMenuItemViewModel : ViewModelBase
    {
        protected readonly IMenuItem _mi;
        protected readonly IDeviceExplorerServices _deviceExplorerServices;

        protected BaseMenuItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
        {
            _mi = mi;
            _deviceExplorerServices = deviceExplorerServices;
        }

        /// <summary>
        /// The row view model for a menu item: a button for a menu, edit display or method, else one
        /// by the variable's format
        /// </summary>
        public static BaseMenuItemViewModel CreateMenuItem(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
        {
            // The kind wins over the format: a Menu, EditDisplay or Method becomes a button
            // whatever its FormatType.
            switch (mi.ItemType)
            {
                case ItemType.Menu:
                case ItemType.EditDisplay:
                case ItemType.Method:
                    return new ButtonItemViewModel(mi, deviceExplorerServices);
            }
            // Reached only for other kinds; String, Password and any unlisted format fall to the
            // string row.
            switch (mi.FormatType)
            {
                case FieldType.Bit:
                    return new BitItemViewModel(mi, deviceExplorerServices);
                case FieldType.BitEnumerated:
                    return new BitEnumItemViewModel(mi, deviceExplorerServices);
                case FieldType.Enumerated:
                    return new PickerItemViewModel(mi, deviceExplorerServices);
                case FieldType.Date:
                    return new DateTimeItemViewModel(mi, deviceExplorerServices);
                case FieldType.UnsignedInt:
                case FieldType.SignedInt:
                case FieldType.Float:
                case FieldType.Double:
                case FieldType.Hex:
                    return new EditTextItemViewModel(mi, deviceExplorerServices);
                default:
                    return new StringItemViewModel(mi, deviceExplorerServices);
            }
        }

        public IMenuItem MenuItem => _mi;
        public uint InternalId => _mi.Id;
        public uint ExternalId => _mi.ExternalId;
        public uint WaoId => _mi.WaoId;
        /// <summary>
        /// A null label becomes empty for the bound text.
        /// </summary>
        public string LabelText => _mi.Label ?? string.Empty;
        public bool HasChanged => _mi.HasChanged;
        public bool IsReadOnly => _mi.IsReadOnly;
        public double Height => 40;

        /// <summary>
        /// Setting Val or Value writes the item directly, without going through CheckPreEdit or
        /// CheckPostEdit.
        /// </summary>
        public uint Val
        {
            get { return _mi.Val; }
            set { _mi.Val = value; }
        }

        public string Value
        {
            get { return _mi.Value; }
            set { _mi.Value = value; }
        }

        public virtual void Refresh()
        {
            RaisePropertyChanged(() => LabelText);
        }

        /// <summary>
        /// Writes a value picked in a popup
        /// </summary>
        public virtual void PostEdit(uint value)
        {
        }

        /// <summary>
        /// 0 when the engine accepts the edit; otherwise the status, shown when alert is set
        /// </summary>
        public int CheckPreEdit(int status, bool alert)
        {
            return CheckEdit(status, alert);
        }

        public int CheckPostEdit(int status, bool alert)
        {
            // A refused post-edit redraws first, so the row shows the item's state again.
            if (status != 0) Refresh();
            return CheckEdit(status, alert);
        }

        private int CheckEdit(int status, bool alert)
        {
            // Example: label Span, status 5 and alert set shows "Span: 5" under the warning title;
            // status 0 or alert off shows nothing.
            if (status != 0 && alert)
                UserDialogs.Instance.Alert(LabelText + ": " + status, TextResource.WarningID);
            return status;
        }
    }
}
