/*
 * Runs an edit cycle for a text entry bound to an EditTextItemViewModel. Focus records the
 * starting text and unfocus commits it. When a current menu exists, focus first hands off to
 * ExecuteWaoMenu if WaoId is nonzero; otherwise it calls PreEdit. Unfocus then calls PostEdit for
 * changed text, and both device calls go through Task.Run and block on Result. When there is no
 * menu, the text is written to Value directly.
 */
using System;
using System.Threading.Tasks;
using DaltaNor.Style;
using DaltaNor.ViewModels;
using Xamarin.Forms;

namespace DaltaNor.Views.Cells
{
    public partial class EditTextItemCell : Grid
    {
        /// <summary>
        /// Non-null while an edit is open, and holds the text to put back if CheckPostEdit returns
        /// nonzero.
        /// </summary>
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

            if (vm.VmDeviceExplorerServices.CurrentMenu != null)
            {
                // When ExecuteWaoMenu returns true, no edit is opened, so _originalValue stays
                // null and the next unfocus does nothing.
                if(vm.WaoId != 0 && vm.VmDeviceExplorerServices.ExecuteWaoMenu(vm.WaoId))
                    return;

                // Pre-edit runs on a worker thread and is waited for, so the check below gets the
                // device's status and post-edit can only follow it.
                var interfaceStatus = EditTextPreEdit(vm);

                // A nonzero CheckPreEdit result records the empty string, so a refused PostEdit
                // later clears the entry instead of restoring its text.
                _originalValue = (vm.CheckPreEdit(interfaceStatus, true) == 0 ? entry.Text : String.Empty);

                entry.Focus();
            }
            else
            {
                // Null text is recorded as empty here so that the edit counts as open.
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

            if (vm.VmDeviceExplorerServices.CurrentMenu == null)
            {
                vm.Value = entry.Text;

                _originalValue = null;
            }
            else
            {
                // Text equal to the recorded value returns before PostEdit, and the edit stays
                // open.
                if (_originalValue == entry.Text)
                    return;

                // Post-edit is waited for too, and a status the device refuses with restores the
                // text held when editing began.
                var interfaceStatus = EditTextPostEdit(vm, entry.Text);

                if (vm.CheckPostEdit(interfaceStatus, true) != 0)
                    entry.Text = _originalValue;

                _originalValue = null;
            }
        }

        int EditTextPreEdit(EditTextItemViewModel vm)        
        {
            // Result holds the calling thread until PreEdit returns its status code.
            return Task.Run(() => vm.VmDeviceExplorerServices.CurrentMenu.PreEdit(vm.ExternalId)).Result;
        }

        int EditTextPostEdit(EditTextItemViewModel vm, string text)
        {
            // The device receives the text with its length taken from the same string.
            return Task.Run(() => vm.VmDeviceExplorerServices.CurrentMenu.PostEdit(vm.ExternalId, text, text.Length)).Result;
        }
    }
}
