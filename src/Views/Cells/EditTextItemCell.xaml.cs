using System;
using System.Threading.Tasks;
using DaltaNor.Style;
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class EditTextItemCell : Grid
    {
        string _originalValue = null;

        public EditTextItemCell()
        {
            InitializeComponent();
        }
        
        void OnFocused(object sender, FocusEventArgs e)
        {
            if (_originalValue != null)
                return;

            var vm = BindingContext as EditTextItemViewModel;
            var entry = sender as Entry;

            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in EditTextItemCell");

            if (vm.VmDeviceExploerServices.CurrentMenu != null)
            {
                // When the service runs the WaoId menu, no snapshot is stored, so the matching
                // unfocus does nothing.
                if(vm.WaoId != 0 && vm.VmDeviceExploerServices.ExecuteWaoMenu(vm.WaoId))
                    return;

                // Pre-edit is started on a worker thread without waiting, and the check below is
                // given a fixed status of 0.
                EditTextPreEdit(vm);

                const Int32 interfaceStatus = 0;
                _originalValue = (vm.CheckPreEdit(interfaceStatus, true) == 0 ? entry.Text : String.Empty);

                // Any Focused raised by this call returns at once because the snapshot is now set.
                entry.Focus();
            }
            else
            {
                _originalValue = (entry.Text ?? String.Empty);
            }
        }

        void OnUnfocused(object sender, FocusEventArgs e)
        {
            if (_originalValue == null)
                return;

            var vm = BindingContext as EditTextItemViewModel;
            var entry = sender as Entry;

            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in EditTextItemCell");

            if (vm.VmDeviceExploerServices.CurrentMenu == null)
            {
                vm.Value = entry.Text;

                _originalValue = null;
            }
            else
            {
                if (_originalValue == entry.Text)
                    return;

                const Int32 interfaceStatus = 0;
                // Post-edit also runs unawaited, and the check uses the fixed status 0 rather than
                // the device's result.
                EditTextPostEdit(vm, entry);

                if (vm.CheckPostEdit(interfaceStatus, true) != 0)
                    entry.Text = _originalValue;

                _originalValue = null;
            }
        }

        void EditTextPreEdit(EditTextItemViewModel vm)        
        {
            Task.Run(() => vm.VmDeviceExploerServices.CurrentMenu.PreEdit(vm.ExternalId));
        }

        void EditTextPostEdit(EditTextItemViewModel vm, Entry entry)
        {
            Task.Run(() => vm.VmDeviceExploerServices.CurrentMenu.PostEdit(vm.ExternalId, entry.Text, entry.Text.Length));
        }
    }
}
