/*
 * Drives the device explorer and method view models against the host's HART loop the way the
 * phone's pages would. Each test attaches through the base class's AttachDevice, then executes
 * commands, posts edits or opens popups and pages, and checks both the view model and the loop's
 * FieldDevice. Rows are found by label through Row, so a label that is missing or repeated fails
 * the test with Single's exception. Method tests share _methodEnded, which a MessagingCenter
 * subscription sets when the engine sends the end-dialog op. Work finished on other threads is
 * awaited with WaitFor rather than asserted at once.
 */
using System.Linq;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.HartEngine;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views.Cells;
using DaltaNor.Views.Pages;
using Host;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    public class ExplorerTests : AppTest
    {
        /// <summary>
        /// Finds the one menu row with this label and casts it to the row type the test expects; a
        /// wrong type throws InvalidCastException, so the cast also checks how the row was mapped.
        /// </summary>
        private static T Row<T>(DeviceExplorerViewModel explorer, string label) where T : BaseMenuItemViewModel =>
            (T)explorer.MenuItems.Single(r => r.LabelText == label);

        /// <summary>
        /// The first device on the loop, which AttachDevice attaches to unless a test picks
        /// another; it is read on each use, so asserts after a commit see the device's current
        /// values.
        /// </summary>
        private static FieldDevice Device => HartLoop.Devices[0];

        /// <summary>
        /// Only ever turned on, through |= in the subscription, so a later message with another op
        /// cannot clear it; each test instance starts with it false.
        /// </summary>
        private bool _methodEnded;

        /// <summary>
        /// Notes when the running method ends, so a test ends no earlier than its method
        /// </summary>
        private void WatchForTheMethodsEnd()
        {
            // The callback fires only for messages sent by an IHartEngine with IMethodData; any op
            // other than EndDialog leaves the flag as it was.
            MessagingCenter.Subscribe<IHartEngine, IMethodData>(this, "HARTMethodData", (s, d) => _methodEnded |= d.Op == MethodDlgCodes.EndDialog);
        }

        /// <summary>
        /// Starts the "Set message" method and opens its page, as HomePage would
        /// </summary>
        private MethodViewModel StartSetMessage(DeviceExplorerViewModel explorer)
        {
            // Cleared first so the wait below sees the data from this start, not from an earlier
            // method.
            MethodViewModel.methodData = null;
            WatchForTheMethodsEnd();
            // Clicking the row starts the method on the engine, which fills
            // MethodViewModel.methodData later, hence the wait.
            Row<ButtonItemViewModel>(explorer, "Set message").ClickCommand.Execute(null);
            WaitFor(() => MethodViewModel.methodData != null);
            // The explorer goes inactive before the method's view model is activated, the same
            // order as a page switch.
            explorer.Inactive();
            // The page is built only after methodData is set, as it would be on the phone.
            var method = (MethodViewModel)new MethodPage().BindingContext;
            method.Active();
            return method;
        }

        [Fact]
        public void AttachingShowsTheDeviceAndItsRootMenu()
        {
            var explorer = AttachDevice();

            // Header texts are the resource format strings filled with the device's values; the DD
            // text is the device's library folder followed by "/0101".
            Assert.Equal(string.Format(TextResource.TagID, Device.Tag), explorer.Tag);
            Assert.Equal(string.Format(TextResource.DDID, Device.LibraryFolder + "/0101"), explorer.DD);
            Assert.Contains("2571", explorer.DeviceName);
            Assert.Equal("Online", explorer.MenuText);
            Assert.Equal(Device.Message, Row<StringItemViewModel>(explorer, "Message").EditText);
            // The PV text is parsed with the invariant culture and compared to two decimal places,
            // so the test does not depend on the machine's number format.
            Assert.Equal(Device.PV, float.Parse(Row<EditTextItemViewModel>(explorer, "PV").EditText, System.Globalization.CultureInfo.InvariantCulture), 2);
            Assert.True(explorer.AttachedToDevice);
        }

        [Fact]
        public void AttachingThroughTheGatewayReadsThePickedDevice()
        {
            // HART-IP is turned on and given an address before attaching, so the device is picked
            // through the gateway page.
            Acr.Settings.Settings.Current.Set("HARTIPEnabled", true);
            Acr.Settings.Settings.Current.Set("IPAddress", "127.0.0.1");
            var device = HartLoop.Devices[1];

            var explorer = AttachDevice(pickDevice: () =>
            {
                // pickDevice replaces the usual choice of device: the first tap opens the single
                // gateway listed, the second picks the device whose long tag matches the loop's
                // second device.
                var page = new GatewayNetworkPage();
                var gateway = (GatewayNetworkViewModel)page.BindingContext;
                Tap(page, gateway.Items.Single());
                Tap(page, gateway.Items.Single(i => i.DeviceName == device.LongTag));
            });

            Assert.Equal(string.Format(TextResource.TagID, device.Tag), explorer.Tag);
        }

        [Fact]
        public void WithoutTheDevicesFolderTheCodesOwnErrorShows()
        {
            // deviceFolder: false attaches with the device's DD folder absent; the warning must
            // name that folder and the explorer must end up detached.
            var explorer = AttachDevice(deviceFolder: false);

            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Title == TextResource.WarningID));
            Assert.Contains(Device.LibraryFolder, UserDialogs.Instance.Shown.Last(d => d.Title == TextResource.WarningID).Message);
            WaitFor(() => !explorer.AttachedToDevice);
        }

        [Fact]
        public void WithoutALibraryTheExplorerSendsTheUserToTheLibraryPage()
        {
            // A classic modem is the default but no library is written, so activating the explorer
            // must show the DD library error and stay detached.
            Acr.Settings.Settings.Current.Set("ModemType", (byte)0);
            Acr.Settings.Settings.Current.Set("DefaultModem", SimulatedModem.Classic.Name + "|" + SimulatedModem.Classic.Address);
            new App();
            var explorer = (DeviceExplorerViewModel)new DeviceExplorerPage().BindingContext;

            explorer.Active();

            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Title == TextResource.DDLibraryErrorID));
            Assert.False(explorer.AttachedToDevice);
        }

        [Fact]
        public void BrowsingOpensSubMenusStatusAndHotKeyAndGoesBack()
        {
            var explorer = AttachDevice();

            // Opening a sub-menu replaces the rows, so Row now finds the sub-menu's Long tag row.
            Row<ButtonItemViewModel>(explorer, "Device setup").ClickCommand.Execute(null);
            Assert.Equal("Device setup", explorer.MenuText);
            Assert.Equal(Device.LongTag, Row<StringItemViewModel>(explorer, "Long tag").EditText);
            explorer.BackCommand.Execute(null);
            Assert.Equal("Online", explorer.MenuText);

            // Status and hot key each replace the current menu; their rows are checked by label
            // only.
            explorer.StatusCommand.Execute(null);
            Assert.Contains(explorer.MenuItems, r => r.LabelText == "Field device status");
            explorer.HotKeyCommand.Execute(null);
            Assert.Contains(explorer.MenuItems, r => r.LabelText == "Percent of range");
        }

        [Fact]
        public void BackPressedOnASubMenuGoesBackOneMenu()
        {
            var explorer = AttachDevice();
            Row<ButtonItemViewModel>(explorer, "Device setup").ClickCommand.Execute(null);

            // The back-press message is sent from App.Instance, as the platform back button would
            // send it, and pops one menu level like BackCommand.
            MessagingCenter.Send(App.Instance, "BackPressed");

            Assert.Equal("Online", explorer.MenuText);
        }

        [Fact]
        public void EditsAreCommittedToTheDeviceAndCancelDropsThem()
        {
            var explorer = AttachDevice();
            var menu = explorer.CurrentMenu;
            var tag = Row<StringItemViewModel>(explorer, "Tag");
            // PostEdit takes the row's id, the text and its length; CheckPostEdit gives 0 for an
            // edit that was taken, as these asserts expect.
            Assert.Equal(0, tag.CheckPostEdit(menu.PostEdit(tag.ExternalId, "FT-900", 6), true));
            var date = Row<DateTimeItemViewModel>(explorer, "Date");
            Assert.Equal(0, date.CheckPostEdit(menu.PostEdit(date.ExternalId, "14/12/2026", 10), true));
            Row<BitItemViewModel>(explorer, "High alarm").ClickCommand.Execute(null);
            Assert.Equal("On", Row<BitItemViewModel>(explorer, "High alarm").ButtonText);

            // The picker opens as a popup on the top of the popup stack; setting its Item picks
            // the unit, and the row text updates later.
            Row<PickerItemViewModel>(explorer, "PV units").ClickCommand.Execute(null);
            var picker = (PickerPopupViewModel)PopupNavigation.Instance.PopupStack.Last().BindingContext;
            picker.Item = "bar";
            WaitFor(() => Row<PickerItemViewModel>(explorer, "PV units").ButtonText == "bar");

            // Switching items 0 and 2 on and pressing OK shows 0x0005 on the row, 1 + 4, which is
            // the value 5 later written to the device.
            Row<BitEnumItemViewModel>(explorer, "Diagnostics").ClickCommand.Execute(null);
            var bits = (EnumPopupViewModel)PopupNavigation.Instance.PopupStack.Last().BindingContext;
            bits.Items[0].On = true;
            bits.Items[2].On = true;
            bits.OkCommand.Execute(null);
            WaitFor(() => Row<BitEnumItemViewModel>(explorer, "Diagnostics").ButtonText == "0x0005");
            // Edits stay pending until Commit; CommitCancelEnabled being true shows there is
            // something to send.
            Assert.True(explorer.CommitCancelEnabled);

            // The wait ends only when the pending list is empty and the bit-enum value has reached
            // the device.
            explorer.CommitCommand.Execute(null);
            WaitFor(() => !explorer.CommitCancelEnabled && Device.BitEnumVariable == 5);

            Assert.Equal("FT-900", Device.Tag.Trim());
            Assert.Equal(new System.DateTime(2026, 12, 14), Device.Date);
            Assert.Equal(1, Device.BitVariable);
            Assert.Equal(UnitCodes.Bar, Device.PVUnits);
            Assert.Equal("FT-900", Row<StringItemViewModel>(explorer, "Tag").EditText);
            Assert.Equal(string.Format(TextResource.TagID, "FT-900"), explorer.Tag);
            Assert.Equal("On", Row<BitItemViewModel>(explorer, "High alarm").ButtonText);

            menu = explorer.CurrentMenu;
            var message = Row<StringItemViewModel>(explorer, "Message");
            menu.PostEdit(message.ExternalId, "NOT KEPT", 8);
            WaitFor(() => explorer.CommitCancelEnabled);
            // Cancel drops the pending message edit, so the device keeps its old message and the
            // row shows it again.
            explorer.CancelCommand.Execute(null);
            WaitFor(() => !explorer.CommitCancelEnabled);
            Assert.NotEqual("NOT KEPT", Device.Message.Trim());
            Assert.Equal(Device.Message.Trim(), Row<StringItemViewModel>(explorer, "Message").EditText);
        }

        [Fact]
        public void AnEntryPastTheFieldsWidthOrAnInvalidNumberIsRefused()
        {
            var explorer = AttachDevice();
            var tag = Row<StringItemViewModel>(explorer, "Tag");

            // "TOO-LONG-TAG" is 12 characters, past the tag field's width, so it is refused; "12x"
            // is not a number, so the upper range value is refused too.
            Assert.NotEqual(0, tag.CheckPostEdit(explorer.CurrentMenu.PostEdit(tag.ExternalId, "TOO-LONG-TAG", 12), true));
            Row<ButtonItemViewModel>(explorer, "Device setup").ClickCommand.Execute(null);
            var urv = Row<EditTextItemViewModel>(explorer, "Upper range value");
            Assert.NotEqual(0, urv.CheckPostEdit(explorer.CurrentMenu.PostEdit(urv.ExternalId, "12x", 3), true));

            // Each refusal shows exactly one warning, two in all; nothing is pending and the tag
            // row still shows the device's tag.
            Assert.Equal(2, UserDialogs.Instance.Shown.Count(d => d.Title == TextResource.WarningID));
            Assert.False(explorer.CommitCancelEnabled);
            Assert.Equal(HartLoop.Devices[0].Tag.Trim(), tag.EditText);
        }

        /// <summary>
        /// Types into a row's entry as the phone does: focus, the text, then focus leaving
        /// </summary>
        private static Entry TypeInto(View cell, string text)
        {
            // The cell must be a Grid holding exactly one Entry; Single throws otherwise.
            var entry = ((Grid)cell).Children.OfType<Entry>().Single();
            // SetValueFromRenderer sets the properties as a platform renderer would, so the cell's
            // focus handlers run in the same order as on a phone.
            var platform = (IVisualElementController)entry;
            platform.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            platform.SetValueFromRenderer(Entry.TextProperty, text);
            platform.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            return entry;
        }

        [Fact]
        public void AnEntryTheDeviceRefusesShowsItsValueAgain()
        {
            var explorer = AttachDevice();
            Row<ButtonItemViewModel>(explorer, "Device setup").ClickCommand.Execute(null);
            var urv = Row<EditTextItemViewModel>(explorer, "Upper range value");
            var shown = urv.EditText;

            // The cell is built straight around the row's view model; the refused number must be
            // replaced in the entry by the value shown before.
            var entry = TypeInto(new EditTextItemCell { BindingContext = urv }, "12x");

            Assert.Equal(shown, entry.Text);
            Assert.Contains(UserDialogs.Instance.Shown, d => d.Title == TextResource.WarningID);
            Assert.False(explorer.CommitCancelEnabled);
        }

        [Fact]
        public void ADateTheEngineGivesNoValueIsStillSentWhenTyped()
        {
            var explorer = AttachDevice();
            var date = Row<DateTimeItemViewModel>(explorer, "Date");
            // An item with the Date row's id and date format but no value is mapped through
            // CreateMenuItem, so a date typed into a row with no value must still be posted.
            var empty = new MenuItemMappingTests.Item { ExternalId = date.ExternalId, FormatType = FieldType.Date, Value = null };

            TypeInto(new DateTimeItemCell { BindingContext = BaseMenuItemViewModel.CreateMenuItem(empty, explorer) }, "14/12/2026");

            WaitFor(() => explorer.CommitCancelEnabled);
            Assert.Equal("14/12/2026", Row<DateTimeItemViewModel>(explorer, "Date").EditText);
        }

        [Fact]
        public void AMethodShowsEachStepAndWritesItsValue()
        {
            var explorer = AttachDevice();
            var method = StartSetMessage(explorer);
            Assert.Equal("This method writes a new message to the device.", method.TextMessage);
            // The first step offers the Abort, OK and Help buttons.
            Assert.True(method.LayoutAbortOkHelp);

            // Help opens the help page, whose description must match the current method data's
            // help.
            method.HelpCommand.Execute(null);
            var help = (ItemHelpViewModel)new ItemHelpPage().BindingContext;
            Assert.Equal(MethodViewModel.methodData.Help, help.Description);

            method.OkCommand.Execute(null);
            // After OK the method asks for one value, shown as a single row; setting its Value and
            // pressing OK lets the method write it.
            WaitFor(() => method.MenuItems.Count == 1);
            method.MenuItems[0].Value = "CALIBRATED 2026";
            method.OkCommand.Execute(null);

            WaitFor(() => _methodEnded);
            Assert.Equal("CALIBRATED 2026", Device.Message.Trim());
            // The last text shown is the method's final step before it ends.
            Assert.Equal("Writing the message to the device...", method.TextMessage);
        }

        [Fact]
        public void AbortEndsAMethodWithoutWriting()
        {
            var explorer = AttachDevice();
            var before = Device.Message;
            var method = StartSetMessage(explorer);

            // Abort ends the method; the message must equal the old one exactly, untrimmed.
            method.AbortCommand.Execute(null);

            WaitFor(() => _methodEnded);
            Assert.Equal(before, Device.Message);
        }

        [Fact]
        public void AMenuDialogsButtonsAnswerTheMethod()
        {
            var explorer = AttachDevice();
            MethodViewModel.methodData = null;
            // Alarm switch starts a method that shows a menu dialog; the explorer's menuDlgDlgData
            // is set when the dialog arrives.
            Row<ButtonItemViewModel>(explorer, "Alarm switch").ClickCommand.Execute(null);
            WaitFor(() => explorer.menuDlgDlgData != null);
            explorer.Inactive();
            var dialog = (MenuDialogViewModel)new MenuDialogPage().BindingContext;
            dialog.Active();
            // Button 1 is Abort; buttons 2 and 3 are the dialog's two choices.
            Assert.Equal(new[] { "Abort", "Alarm on", "Alarm off" }, new[] { dialog.Button1Text, dialog.Button2Text, dialog.Button3Text });
            Assert.Contains(dialog.MenuItems, r => r.LabelText == "High alarm");

            // Button 2 answers "Alarm on", which sets the device's bit and leads the method to a
            // text step, so methodData becomes non-null.
            dialog.Command2.Execute(null);

            WaitFor(() => Device.BitVariable == 1 && MethodViewModel.methodData != null);
            dialog.Inactive();
            var method = (MethodViewModel)new MethodPage().BindingContext;
            method.Active();
            Assert.Equal("The high alarm is on.", method.TextMessage);
            // Subscribed here because this test did not start its method through StartSetMessage.
            WatchForTheMethodsEnd();
            method.OkCommand.Execute(null);
            WaitFor(() => _methodEnded);
        }

        [Fact]
        public void NewDeviceEndsTheSession()
        {
            var explorer = AttachDevice();
            // The engine session is kept so it can be checked after the explorer lets it go.
            var session = DeviceExplorerViewModel.MenuControl;

            HomeMenuViewModel.Instance.NewDeviceCommand.Execute(null);

            Assert.False(explorer.AttachedToDevice);
            Assert.Null(DeviceExplorerViewModel.MenuControl);
            Assert.Equal(string.Format(TextResource.TagID, ""), explorer.Tag);
            // The released session gives null when asked for a new menu.
            Assert.Null(session.NewMenu(1000));
        }
    }
}
