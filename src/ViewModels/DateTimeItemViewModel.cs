/*
 * Exposes a date/time menu item's value as text for binding, together with the device explorer
 * services and the column widths its view uses. Refresh re-raises EditText after the base refresh.
 */
using DaltaNor.HartEngine;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class DateTimeItemViewModel : BaseMenuItemViewModel
    {
        public DateTimeItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
            : base(mi, deviceExplorerServices)
        {
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => EditText);
        }

        public string EditText => _mi.Value;

        /// <summary>
        /// Makes the protected services object available to the bound view through a public
        /// property.
        /// </summary>
        public IDeviceExplorerServices VmDeviceExplorerServices => _deviceExplorerServices;

        public GridLength LabelWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.2, GridUnitType.Star)
                : new GridLength(0.3, GridUnitType.Star);

        public GridLength DataWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.6, GridUnitType.Star)
                : new GridLength(0.5, GridUnitType.Star);
    }
}
