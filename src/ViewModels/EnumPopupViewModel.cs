/*
 * Holds the bit popup's title, rows and callbacks; Items, OkAction and CancelAction must be set
 * before either command runs, as the commands call them directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Popup for the bits of a bit-enumerated value. OkAction receives (ID, the bits that are on).
    /// </summary>
    public class EnumPopupViewModel : ViewModelBase
    {
        public EnumPopupViewModel()
        {
            // Example: rows 0x01 and 0x04 on and 0x02 off give OkAction(ID, 0x05); with no row on
            // the value is 0.
            OkCommand = new Command(() => OkAction(ID, Items.Where(i => i.On).Aggregate(0u, (v, i) => v | i.Value)));
            CancelCommand = new Command(() => CancelAction());
        }

        public uint ID { get; set; }
        public uint OriginalValue { get; set; }
        public string Title { get; set; }
        public ImageSource Image => null;
        public ObservableCollection<EnumItemViewModel> Items { get; set; }
        public Action<uint, uint> OkAction { get; set; }
        public Action CancelAction { get; set; }
        public ICommand OkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
    }
}
