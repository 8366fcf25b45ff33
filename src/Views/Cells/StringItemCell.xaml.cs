/*
 * Runs the engine's edit steps for a text row from the entry's focus events: focus calls PreEdit
 * and remembers the text, and leaving focus posts changed text with PostEdit and restores the
 * remembered text if refused. A non-null _originalValue marks an open edit, so a second focus does
 * not start another; with no current menu the text goes straight to the view model.
 */
using System;
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class StringItemCell : Grid
    {
        /// <summary>
        /// Text held when editing began; null means no edit is open
        /// </summary>
        string _originalValue = null;

        public StringItemCell()
        {
            InitializeComponent();
        }

        void OnFocused(object sender, FocusEventArgs e)
        {
            if (_originalValue != null)
                return;

            var vm = BindingContext as StringItemViewModel;
            var entry = sender as Entry;

            // Thrown when the cell's context is not a StringItemViewModel or the sender is not an
            // Entry.
            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in StringItemCell");

            if (vm.VmDeviceExplorerServices.CurrentMenu != null)
            {
                var interfaceStatus = vm.VmDeviceExplorerServices.CurrentMenu.PreEdit(vm.ExternalId);

                _originalValue = (vm.CheckPreEdit(interfaceStatus, true) == 0 ? entry.Text : String.Empty);
            }
            else
            {
                // Null text is kept as empty so the edit still counts as open.
                _originalValue = (entry.Text ?? String.Empty);
            }
        }

        void OnUnfocused(object sender, FocusEventArgs e)
        {
            if (_originalValue == null)
                return;

            var vm = BindingContext as StringItemViewModel;
            var entry = sender as Entry;

            if (vm == null || entry == null)
                throw new Exception("Invalid Context or Entry in StringItemCell");

            if (vm.VmDeviceExplorerServices.CurrentMenu == null)
            {
                vm.Value = entry.Text;

                _originalValue = null;
            }
            else
            {
                // Unchanged text posts nothing to the engine.
                if (_originalValue == entry.Text)
                    return;

                var interfaceStatus = vm.VmDeviceExplorerServices.CurrentMenu.PostEdit(vm.ExternalId, entry.Text, entry.Text.Length);

                if (vm.CheckPostEdit(interfaceStatus, true) != 0)
                    entry.Text = _originalValue;

                _originalValue = null;
            }
        }
    }
}
