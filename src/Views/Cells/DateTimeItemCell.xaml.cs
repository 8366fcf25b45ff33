/*
 * Runs an edit cycle for a date entry. Focus records the entry's starting text in _originalValue,
 * asking the current menu's PreEdit first when a menu exists. Unfocus either writes the text
 * straight to Value when there is no menu, or sends changed text to PostEdit and puts the recorded
 * text back when CheckPostEdit returns nonzero. A non-null _originalValue marks an open edit, so
 * unfocus only acts after a focus has opened one.
 */
using System;
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class DateTimeItemCell : Grid
    {
        /// <summary>
        /// Text held when editing began; null means no edit is open. The cell's one entry holds
        /// the date.
        /// </summary>
        string _originalValue = null;

        public DateTimeItemCell()
        {
            InitializeComponent();
        }

        void OnFocused(object sender, FocusEventArgs e)
        {
            // A repeated focus while an edit is open keeps the text recorded first.
            if (_originalValue != null)
                return;

            var vm = BindingContext as DateTimeItemViewModel;
            var entry = sender as Entry;
            
            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in DateTimeItemViewModel");
            
            if (vm.VmDeviceExplorerServices.CurrentMenu != null)
            {
                var interfaceStatus = vm.VmDeviceExplorerServices.CurrentMenu.PreEdit(vm.ExternalId);

                // When CheckPreEdit returns nonzero, the empty string is recorded instead, so a
                // later refused PostEdit clears the entry.
                _originalValue = (vm.CheckPreEdit(interfaceStatus, true) == 0 ? (entry.Text ?? String.Empty) : String.Empty);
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

            var vm = BindingContext as DateTimeItemViewModel;
            var entry = sender as Entry;
            
            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in DateTimeItemViewModel");
            
            if (vm.VmDeviceExplorerServices.CurrentMenu == null)
            {
                // With no menu the text reaches Value without any device check.
                vm.Value = entry.Text;

                _originalValue = null;
            }
            else
            {
                // Unchanged text (null counts as empty) returns before PostEdit and leaves
                // _originalValue set.
                if (_originalValue == (entry.Text ?? String.Empty))
                    return;

                var interfaceStatus = vm.VmDeviceExplorerServices.CurrentMenu.PostEdit(vm.ExternalId, entry.Text, entry.Text.Length);

                if (vm.CheckPostEdit(interfaceStatus, true) != 0)
                    entry.Text = _originalValue;

                // Clearing closes the edit so the next focus records afresh.
                _originalValue = null;
            }
        }
    }
}
