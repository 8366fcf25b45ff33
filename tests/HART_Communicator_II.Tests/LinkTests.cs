/*
 * Tests that drive the app's link pages and HART transport against simulated modems, a simulated
 * HART loop and dialogs the tests can read back. Each test builds a fresh App, then takes a page's
 * view model from its BindingContext and works its commands the way taps would. The results are
 * checked in the stored settings, the connection flags on App.Bluetooth and App.USBPort, and the
 * titles and messages of the dialogs shown. Settings a test writes before constructing App are
 * already stored when the App is built, and tests that change shared radio state or message
 * subscriptions put it back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.Bluetooth;
using DaltaNor.ViewModels;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using Host;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    /// <summary>
    /// WaitFor and Tap come from AppTest; conditions passed to WaitFor are checked there, so the
    /// asserts after a WaitFor only run once the awaited state has been reached.
    /// </summary>
    public class LinkTests : AppTest
    {
        /// <summary>
        /// One wizard is used for three choices in a row, so each Continue must overwrite what the
        /// previous choice stored.
        /// </summary>
        [Fact]
        public void TheSetupWizardStoresTheChosenLink()
        {
            new App();
            var wizard = (SetupWizardViewModel)new SetupWizardPage().BindingContext;

            // Choosing TCP/IP stores ModemType 2 and turns HARTIPEnabled on.
            wizard.TCPIPChecked = true;
            wizard.ContinueCommand.Execute(null);
            Assert.Equal((byte)2, Settings.Current.Get<byte>("ModemType"));
            Assert.True(Settings.Current.Get<bool>("HARTIPEnabled"));

            // Choosing USB stores ModemType 3 and clears both HARTIPEnabled and ismobiLink, even
            // though the previous step had set HARTIPEnabled.
            wizard.USBChecked = true;
            wizard.ContinueCommand.Execute(null);
            Assert.Equal((byte)3, Settings.Current.Get<byte>("ModemType"));
            Assert.False(Settings.Current.Get<bool>("HARTIPEnabled"));
            Assert.False(Settings.Current.Get<bool>("ismobiLink"));

            // Choosing Bluetooth LE stores ModemType 1 and also switches the Bluetooth service
            // into BLE mode.
            wizard.BluetoothLEChecked = true;
            wizard.ContinueCommand.Execute(null);
            Assert.Equal((byte)1, Settings.Current.Get<byte>("ModemType"));
            Assert.True(App.Bluetooth.Service.IsBle);
            // No library yet: the code sends the user to the DD library page, which the refused
            // licence keeps closed.
            Assert.Equal(DaltaNor.TextResources.TextResource.DDLibraryErrorID, UserDialogs.Instance.Shown.Last().Title);
            // The refused licence leaves the home page showing the Licensing menu page.
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
        }

        [Fact]
        public void TheClassicPageScansConnectsAndDisconnects()
        {
            new App();
            var page = (BluetoothClassicDevicesViewModel)new BluetoothDevicesPage_Classic().BindingContext;
            // Active is called before scanning, as the page would be on appearing.
            page.Active();

            page.ScanCommand.Execute(null);
            Assert.Contains(page.Devices, d => d.Name == SimulatedModem.Classic.Name && d.Online);

            var modem = page.Devices.Single(d => d.Name == SimulatedModem.Classic.Name);
            // Selecting a row starts the connection, which completes later, so the test waits on
            // the row's Connected flag.
            page.SelectCommand.Execute(modem);
            WaitFor(() => modem.Connected);
            // The default modem is stored as name, a bar, then address.
            Assert.Equal(SimulatedModem.Classic.Name + "|" + SimulatedModem.Classic.Address, Settings.Current.Get<string>("DefaultModem"));
            Assert.True(App.Bluetooth.ValidConnection);
            Assert.True(page.DisconnectEnabled);

            // A scan while linked still shows the modem connected and lets it be disconnected.
            page.ScanCommand.Execute(null);
            Assert.True(page.Devices.Single(d => d.Name == SimulatedModem.Classic.Name).Connected);
            Assert.True(page.DisconnectEnabled);

            page.DisconnectCommand.Execute(null);
            // Disconnecting stores an empty DefaultModem, not a missing one.
            Assert.Equal("", Settings.Current.Get<string>("DefaultModem"));
            Assert.False(page.DisconnectEnabled || App.Bluetooth.ValidConnection);
        }

        [Fact]
        public void TheClassicPageSwitchesToAnotherModem()
        {
            new App();
            var page = (BluetoothClassicDevicesViewModel)new BluetoothDevicesPage_Classic().BindingContext;
            page.Active();
            // Both simulated modems are already listed after Active, without a scan.
            var first = page.Devices.Single(d => d.Name == SimulatedModem.Classic.Name);
            var second = page.Devices.Single(d => d.Name == SimulatedModem.MobiLink.Name);
            page.SelectCommand.Execute(first);
            WaitFor(() => !UserDialogs.Instance.IsLoading);
            Assert.True(first.Connected);
            page.Active();

            // Selecting the second modem while the first is linked must drop the first and keep
            // the second as the selected row.
            page.SelectCommand.Execute(second);
            WaitFor(() => !UserDialogs.Instance.IsLoading);

            Assert.False(first.Connected);
            Assert.Same(second, page.SelectedDevice);
            // Disconnects so the link does not stay up after the test.
            page.DisconnectCommand.Execute(null);
        }

        [Fact]
        public void AModemThatReportsNoNameConnectsOnEitherPage()
        {
            new App();
            var classic = (BluetoothClassicDevicesViewModel)new BluetoothDevicesPage_Classic().BindingContext;
            classic.Active();
            // Two modems with a null name but the addresses of the Classic and BLE simulated
            // modems.
            var nameless = new ModemDevice(null, SimulatedModem.Classic.Address);
            var namelessBle = new ModemDevice(null, SimulatedModem.Ble.Address);
            try
            {
                // The Classic page takes a BTDevice row that wraps the ModemDevice, while the BLE
                // page below takes the ModemDevice itself.
                var row = new BluetoothClassicDevicesViewModel.BTDevice(nameless);
                classic.SelectCommand.Execute(row);
                WaitFor(() => !UserDialogs.Instance.IsLoading);
                Assert.True(row.Connected);
                // A modem with no name is not treated as a mobiLink.
                Assert.False(Settings.Current.Get<bool>("ismobiLink"));
                classic.DisconnectCommand.Execute(null);

                // The BLE page is used only once the service is in BLE mode; the finally block
                // turns this off again for later tests.
                App.Bluetooth.Service.IsBle = true;
                var ble = (BluetoothDevicesViewModel)new BluetoothDevicesPage_BLE().BindingContext;
                ble.Active();
                ble.SelectCommand.Execute(namelessBle);
                WaitFor(() => !UserDialogs.Instance.IsLoading);
                Assert.True(namelessBle.Connected);
                // With a null name the stored value keeps only the bar and the address, for
                // example "|" followed by the BLE address.
                Assert.Equal("|" + SimulatedModem.Ble.Address, Settings.Current.Get<string>("DefaultModem"));
                ble.DisconnectCommand.Execute(null);
            }
            finally
            {
                // The radio lists what it linked; these stand for modems it already lists.
                App.Bluetooth.Service.Devices.Remove(namelessBle);
                // IsBle is reset between the two removals.
                App.Bluetooth.Service.IsBle = false;
                App.Bluetooth.Service.Devices.Remove(nameless);
            }
        }

        [Fact]
        public void TheBlePageShowsTheModemsSerialNumberAndBattery()
        {
            // ModemType 1 is stored before App is built so that App starts with it already set.
            Settings.Current.Set("ModemType", (byte)1);
            new App();
            App.Bluetooth.Service.IsBle = true;
            var page = (BluetoothDevicesViewModel)new BluetoothDevicesPage_BLE().BindingContext;
            page.Active();
            page.ScanCommand.Execute(null);
            WaitFor(() => page.Devices.Any(d => d.Name == SimulatedModem.Ble.Name));

            var modem = page.Devices.Single(d => d.Name == SimulatedModem.Ble.Name);
            // The BLE page connects when SelectedDevice is set; it has no separate select command
            // here.
            page.SelectedDevice = modem;
            WaitFor(() => modem.Connected);
            page.Active();

            // Serial number and battery arrive in replies after the link is up; the battery level
            // shows as the number followed by a percent sign.
            WaitFor(() => modem.SerialNumber == SimulatedModem.Ble.SerialNumber && modem.BatteryLevel == SimulatedModem.Ble.BatteryLevel + "%");
            Assert.Equal(SimulatedModem.Ble.Name + "|" + SimulatedModem.Ble.Address, Settings.Current.Get<string>("DefaultModem"));
            // The page reorders the modem list after each reply: let the last one finish.
            System.Threading.Thread.Sleep(4 * SimulatedModem.ReplyDelay);

            page.DisconnectCommand.Execute(null);
            // Both the row and the service must report the link down.
            Assert.False(modem.Connected || App.Bluetooth.ValidConnection);
        }

        [Fact]
        public void TheBlePageSwitchesToAnotherModem()
        {
            Settings.Current.Set("ModemType", (byte)1);
            new App();
            var page = (BluetoothDevicesViewModel)new BluetoothDevicesPage_BLE().BindingContext;
            page.Active();
            page.ScanCommand.Execute(null);
            // The scan is done only once the last simulated modem is listed and the loading dialog
            // is gone.
            WaitFor(() => page.Devices.Any(d => d.Name == SimulatedModem.MobiLink.Name) && !UserDialogs.Instance.IsLoading);
            var first = page.Devices.Single(d => d.Name == SimulatedModem.Ble.Name);
            var second = page.Devices.Single(d => d.Name == SimulatedModem.MobiLink.Name);
            page.SelectedDevice = first;
            WaitFor(() => !UserDialogs.Instance.IsLoading);
            Assert.True(first.Connected);

            // Setting SelectedDevice to a second modem switches the link, disconnecting the first.
            page.SelectedDevice = second;
            WaitFor(() => !UserDialogs.Instance.IsLoading);

            Assert.False(first.Connected);
            Assert.Same(second, page.SelectedDevice);
        }

        [Fact]
        public void AMobiLinkModemCarriesHartFramesInItsOwnFraming()
        {
            new App();
            var page = (BluetoothClassicDevicesViewModel)new BluetoothDevicesPage_Classic().BindingContext;
            page.Active();
            var modem = page.Devices.Single(d => d.Name == SimulatedModem.MobiLink.Name);
            page.SelectCommand.Execute(modem);
            WaitFor(() => modem.Connected);
            // Linking the mobiLink modem sets ismobiLink, which the HART layer below reads.
            Assert.True(Settings.Current.Get<bool>("ismobiLink"));

            // mobiLinkInit must succeed before HART frames are sent through this modem.
            Assert.True(App.Hart.mobiLinkInit());
            // Polls address 0 in multidrop fashion; the reply still carries the mobiLink packet
            // around the HART frame.
            var reply = App.Hart.HartSendDiscoveryMulti(0);

            // The command-0 reply, taken out of the mobiLink packet: the device id ends it.
            var device = HartLoop.Devices[0];
            // The device id's low 24 bits, high byte first: a DeviceId of 0x123456 must give 0x12,
            // 0x34, 0x56 at reply indexes 15, 16 and 17.
            Assert.Equal(new[] { (byte)(device.DeviceId >> 16), (byte)(device.DeviceId >> 8), (byte)device.DeviceId },
                reply.Skip(15).Take(3));
        }

        [Fact]
        public void ABlePollThatTheFirstTryMissesIsAnsweredOnTheRetry()
        {
            Settings.Current.Set("ModemType", (byte)1);
            new App();
            // Discovery and connect are done on the service directly, with no page.
            App.Bluetooth.Service.DoDiscovery();
            Assert.True(App.Bluetooth.Service.Connect(App.Bluetooth.Service.Devices.Single(d => d.Name == SimulatedModem.Ble.Name)));
            // The engine is cast to HartEngine to reach its Discover method.
            var engine = (Host.HartEngine)App.Hart.Service;

            // The device answers at its poll address only after the first try has gone by: the
            // engine's discovery polls address 0, the multidrop poll address 1.
            var polls = new (FieldDevice device, System.Func<byte[]> poll)[]
            {
                (HartLoop.Devices[0], () => engine.Discover()),
                (HartLoop.Devices[1], () => App.Hart.HartSendDiscoveryMulti(1))
            };
            // The same try-then-retry check is run for the engine's discovery and for the
            // multidrop poll.
            foreach (var (device, poll) in polls)
            {
                // The real address is kept so it can be restored after the first try.
                byte address = device.PollAddress;
                // Moving the device to address 9 means no poll in this test reaches it, so the
                // first try goes unanswered.
                device.PollAddress = 9;
                // The poll runs on another task so the test can restore the address while the poll
                // is still going.
                var reply = Task.Run(poll);
                // One second is given for the first try to pass before the device answers again.
                Thread.Sleep(1000);
                device.PollAddress = address;
                // Result blocks until the poll ends; a reply longer than one byte counts as
                // answered.
                Assert.True(reply.Result.Length > 1);
            }
        }

        [Fact]
        public void AMobiLinkThatStopsAnsweringEndsTheDiscoveryAndTheMultidropPoll()
        {
            // ismobiLink and a poll range of just address 0 are stored before App is built.
            Settings.Current.Set("ismobiLink", true);
            Settings.Current.Set("PollStart", "0");
            Settings.Current.Set("PollStop", "0");
            // The link drops once the modem has taken the poll, before the app hears of it.
            MessagingCenter.Subscribe<IBluetoothService, byte[]>(this, "BTBytesReceived", (sender, bytes) => App.Bluetooth.Service.Disconnect());
            try
            {
                new App();
                var modem = App.Bluetooth.Service.Devices.Single(d => d.Name == SimulatedModem.MobiLink.Name);
                Assert.True(App.Bluetooth.Service.Connect(modem));
                var discovery = Task.Run(() => ((Host.HartEngine)App.Hart.Service).Discover());
                // Discovery must end within 15 seconds rather than keep waiting on a link that has
                // dropped.
                Assert.True(discovery.Wait(15000));
                // A single zero byte is what the discovery returns when the link goes down under
                // it.
                Assert.Equal(new byte[] { 0 }, discovery.Result);

                // The modem is linked again because the handler above disconnected it.
                Assert.True(App.Bluetooth.Service.Connect(modem));
                var multidrop = (MultiDropViewModel)new MultiDropPage().BindingContext;
                multidrop.Active();
                WaitFor(() => UserDialogs.Instance.Shown.ToList().Any(d => d.Message == "No devices found!"));
                // The multidrop poll also ends with the no-devices message and an empty list.
                Assert.Empty(multidrop.Items);
            }
            finally
            {
                // Unsubscribing keeps the disconnect handler from affecting any test that runs
                // after this one.
                MessagingCenter.Unsubscribe<IBluetoothService, byte[]>(this, "BTBytesReceived");
            }
        }

        [Fact]
        public void AReplyThatArrivesInTwoReadsIsPutTogether()
        {
            new App();
            // The request is built for the first loop device's long address with an empty body,
            // and the loop's own Transact gives the reply it should get.
            byte[] request = HartFrame.Build(0x82, HartLoop.Devices[0].LongAddress, 0, new byte[0]);
            byte[] reply = HartLoop.Transact(HartFrame.Parse(request, 0));
            // HartSendBytesOutWithReply takes result by reference, so it needs a variable.
            uint result = 0;

            // No modem is linked here: the reply comes in two reads, as a radio may hand it over.
            var answer = Task.Run(() => App.Hart.HartSendBytesOutWithReply(request, 1000, ref result));
            // 200 ms lets the send start before any bytes arrive.
            Thread.Sleep(200);
            // The first six bytes and the rest are sent as separate BTBytesReceived messages; the
            // answer must equal the whole reply.
            MessagingCenter.Send<IBluetoothService, byte[]>(App.Bluetooth.Service, "BTBytesReceived", reply.Take(6).ToArray());
            MessagingCenter.Send<IBluetoothService, byte[]>(App.Bluetooth.Service, "BTBytesReceived", reply.Skip(6).ToArray());

            Assert.Equal(reply, answer.Result);
        }

        [Fact]
        public void TheUsbPageConnectsAndDisconnectsTheUsbModem()
        {
            // ModemType 3 is stored before App is built; the USB page then lists exactly one
            // modem.
            Settings.Current.Set("ModemType", (byte)3);
            new App();
            var page = (USBDevicesViewModel)new USBDevicesPage().BindingContext;
            page.Active();
            var modem = page.Devices.Single();
            Assert.False(modem.Connected);

            page.SelectCommand.Execute(modem);
            // A USB link stores the USB service's TAG as the default modem.
            WaitFor(() => Settings.Current.Get<string>("DefaultModem") == App.USBPort.Service.TAG);
            Assert.True(App.USBPort.ValidConnection);

            // The code's disconnect forgets the stored modem and says so.
            page.DisconnectCommand.Execute(null);
            Assert.Equal("", Settings.Current.Get<string>("DefaultModem"));
            Assert.Equal(DaltaNor.TextResources.TextResource.DisconnectFromModemID, UserDialogs.Instance.Shown.Last().Message);
            Assert.False(modem.Connected || App.USBPort.ValidConnection);
        }

        [Fact]
        public void TheIpSetupPageStoresAddressPortAndHartAddress()
        {
            new App();
            var settings = (SettingsViewModel)new SettingsPage().BindingContext;
            var setup = (IPSetupViewModel)new IPSetupPage().BindingContext;
            // The address is given with spaces on both sides; only the trimmed value is stored.
            setup.IPAddress = " 127.0.0.1 ";
            setup.Port = "5094";
            setup.HARTAddress = "2";

            setup.SaveCommand.Execute(null);

            Assert.Equal("127.0.0.1", Settings.Current.Get<string>("IPAddress"));
            Assert.Equal("5094", Settings.Current.Get<string>("Port"));
            Assert.Equal("2", Settings.Current.Get<string>("HARTAddress"));
            // Saving the IP setup marks the settings page as needing a reset; the settings view
            // model had to exist before the save for this flag to be checked.
            Assert.True(settings.bResetRequired);
        }

        [Fact]
        public void TheGatewayPageListsTheNetworkAndHandsThePickedDeviceToHart()
        {
            // Address and port are stored before App is built so the gateway page opens against
            // the local simulated gateway.
            Settings.Current.Set("IPAddress", "127.0.0.1");
            Settings.Current.Set("Port", "5094");
            new App();
            // A DeviceExplorerPage is built first so that DeviceExplorerViewModel.Instance exists
            // when a device is picked.
            new DeviceExplorerPage();
            var page = new GatewayNetworkPage();
            var gateway = (GatewayNetworkViewModel)page.BindingContext;

            // Before any tap the list has exactly one entry; tapping it lists the network, which
            // must then include the second loop device by its long tag.
            Tap(page, Assert.Single(gateway.Items));
            var device = HartLoop.Devices[1];
            Assert.Contains(gateway.Items, i => i.DeviceName == device.LongTag);

            Tap(page, gateway.Items.Single(i => i.DeviceName == device.LongTag));

            // Only the low bytes are kept: a DeviceId ending in 0x34 gives nInstDeviceID_3 of
            // 0x34, and ExpandedDeviceType's low byte goes to nInstDeviceType.
            Assert.Equal((byte)(device.DeviceId & 0xFF), App.Hart.nInstDeviceID_3);
            Assert.Equal((byte)(device.ExpandedDeviceType & 0xFF), App.Hart.nInstDeviceType);
            Assert.True(DeviceExplorerViewModel.Instance.bDeviceSelected);
        }

        [Fact]
        public void AnUnreachableGatewayAddressIsReported()
        {
            Settings.Current.Set("IPAddress", "127.0.0.2");
            new App();

            var gateway = (GatewayNetworkViewModel)new GatewayNetworkPage().BindingContext;

            // Opening the page already tries the socket: the list stays empty and the button reads
            // Retry.
            Assert.Empty(gateway.Items);
            Assert.Equal("Retry", gateway.ButtonText);
            Assert.Equal("Error opening socket. Check the IP Address", UserDialogs.Instance.Shown.Last().Message);

            gateway.ScanCommand.Execute(null);
            // Scanning again repeats the same error, so the message has been shown twice.
            Assert.Equal(2, UserDialogs.Instance.Shown.Count(d => d.Message == "Error opening socket. Check the IP Address"));
        }

        [Fact]
        public void TheMultidropPagePollsTheAddressesAndStoresThePickedOne()
        {
            // Polling covers addresses 0 through 1, so both loop devices are expected.
            Settings.Current.Set("PollStart", "0");
            Settings.Current.Set("PollStop", "1");
            new App();
            ConnectClassicModem();
            new DeviceExplorerPage();
            var multidrop = (MultiDropViewModel)new MultiDropPage().BindingContext;

            multidrop.Active();
            // The wait allows 30000 and also needs loading to have ended, so the list is complete
            // before rows are read.
            WaitFor(() => multidrop.Items.Count == 2 && UserDialogs.Instance.Shown.All(d => d.Kind != "Loading" || !UserDialogs.Instance.IsLoading), 30000);

            var second = multidrop.Items[1];
            // The row's tag carries padding, hence the Trim.
            Assert.Equal(HartLoop.Devices[1].Tag, second.Tag.Trim());
            Assert.Equal("1", second.Addr);
            Assert.Equal(HartLoop.Devices[1].DeviceId.ToString(), second.DeviceID);

            // Picking a row stores its address as PollAddress.
            multidrop.Item = second;
            Assert.Equal((byte)1, Settings.Current.Get<byte>("PollAddress"));
        }

        [Fact]
        public void APollStartPastPollStopFindsNothingAndTextIsRefused()
        {
            new App();
            var multidrop = (MultiDropViewModel)new MultiDropPage().BindingContext;

            multidrop.PollStart = "5";
            // A start of 5 past a stop of 2 polls no address and ends with the no-devices message.
            multidrop.PollStop = "2";
            multidrop.PollCommand.Execute(null);
            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Message == "No devices found!"));
            Assert.Empty(multidrop.Items);

            // Text that is not a number is refused with a message.
            multidrop.PollStart = "five";
            multidrop.PollCommand.Execute(null);
            Assert.Equal("Poll addresses are numbers from 0 to 255", UserDialogs.Instance.Shown.Last().Message);
            // After the refusal PollStart still holds "5", stored by the earlier poll, so the
            // refused text was never stored.
            Assert.Equal("5", Settings.Current.Get<string>("PollStart"));
        }

        [Fact]
        public void ASecondPollTapWaitsForTheFirstPoll()
        {
            new App();
            ConnectClassicModem();
            var multidrop = (MultiDropViewModel)new MultiDropPage().BindingContext;
            var rows = new List<string>();
            // CollectionChanged may be raised off the test thread, so the list of added addresses
            // is locked both here and when read.
            multidrop.Items.CollectionChanged += (sender, e) => { lock (rows) rows.AddRange(e.NewItems?.Cast<MultiDropViewModel.DirFile>().Select(i => i.Addr) ?? new string[0]); };
            multidrop.PollStart = "0";
            multidrop.PollStop = "1";

            multidrop.PollCommand.Execute(null);
            // The second tap comes while the first poll is still running.
            multidrop.PollCommand.Execute(null);

            WaitFor(() => { lock (rows) return rows.Count == 4; }, 60000);
            // The addresses come in order 0, 1, 0, 1, so the second poll ran only after the first
            // ended, never interleaved.
            Assert.Equal(new[] { "0", "1", "0", "1" }, rows);
            // The list holds two rows at the end, so the second poll cleared the first one's rows
            // before adding its own.
            Assert.Equal(new[] { "0", "1" }, multidrop.Items.Select(i => i.Addr));
        }

        /// <summary>
        /// Links the Classic simulated modem through the service itself, for tests that need a link
        /// but not the devices page.
        /// </summary>
        private static void ConnectClassicModem()
        {
            var modem = App.Bluetooth.Service.Devices.Single(d => d.Name == SimulatedModem.Classic.Name);
            Assert.True(App.Bluetooth.Service.Connect(modem));
        }
    }
}
