/*
 * Backs a popup picker that reports either the chosen index or a cancel through callbacks supplied
 * by the caller. It subscribes to BackPressed at construction, so the back key cancels. Both a
 * selection and Cancel unsubscribe before posting their callback to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class PickerPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// The first assignment to Item counts as the picker's initial binding, not a user choice;
        /// only later assignments invoke OkAction.
        /// </summary>
        private bool _pickerInitDone;

        public List<string> Items { get; set; } = new List<string>();

        public PickerPopupViewModel()
        {
            CancelCommand = new Command(Cancel);
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => { Cancel(); });
        }

        public uint ID { get; set; }
        public uint OriginalValue { get; set; }
        public string Title { get; set; }
        public uint Index { get; set; }
        public ICommand CancelCommand { get; private set; }
        public Action<uint, uint> OkAction { get; set; }
        public Action CancelAction { get; set; }

        public GridLength HeaderHeight
            =>
                Device.Idiom != TargetIdiom.Phone
                    ? new GridLength(0.13, GridUnitType.Star)
                    : new GridLength(0.13, GridUnitType.Star);

        public GridLength BodyHeight
            =>
                Device.Idiom != TargetIdiom.Phone
                    ? new GridLength(0.69, GridUnitType.Star)
                    : new GridLength(0.69, GridUnitType.Star);

        public GridLength FooterHeight
            =>
                Device.Idiom != TargetIdiom.Phone
                    ? new GridLength(0.13, GridUnitType.Star)
                    : new GridLength(0.13, GridUnitType.Star);

        public string Item
        {
            // Index must fall within Items, or the list indexer throws.
            get { return Items[(int) Index]; }
            set
            {
                // IndexOf returns -1 for a value not in Items, and the uint cast turns that into
                // 4294967295.
                Index = (uint) Items.IndexOf(value);
                if (_pickerInitDone)
                {
                    MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                    // OkAction receives ID and the new index; it must be set before a selection is
                    // made, or the invocation throws.
                    Device.BeginInvokeOnMainThread(() => OkAction.Invoke(ID, Index));
                }
                else
                {
                    _pickerInitDone = true;
                }
            }
        }

        private void Cancel()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            Device.BeginInvokeOnMainThread(CancelAction);
        }
    }
}
