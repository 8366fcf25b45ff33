using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.Bluetooth;
using DaltaNor.ViewModels;
using DaltaNor.Views.Pages;
using Host;
using DaltaNor.USB;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HART_Communicator_II.Tests
{
    /// <summary>
    /// Each test gets the host's platform and an empty storage root of its own.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly string Storage;

        protected AppTest()
        {
            Storage = Path.Combine(Path.GetTempPath(), "hart-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Storage);
            Environment.SetEnvironmentVariable("HART_STORAGE", Storage);
            Platform.Init();
            ForgetLastApp();
            DependencyService.Get<IBluetoothService>().Disconnect();
            DependencyService.Get<IUSBService>().Disconnect();
            HartLoop.Reset();
            Acr.UserDialogs.UserDialogs.Instance.Shown.Clear();
        }

        /// <summary>
        /// A phone runs one App; the tests start one each. The last one's links and Hart stop
        /// listening, as they would when its process ended.
        /// </summary>
        private static void ForgetLastApp()
        {
            if (App.Bluetooth != null)
                foreach (var message in new[] { "BTStateChange", "BTBytesReceived", "SNReceived", "BatteryReceived" })
                    MessagingCenter.Unsubscribe<IBluetoothService, string>(App.Bluetooth, message);
            if (App.Bluetooth != null)
                MessagingCenter.Unsubscribe<IBluetoothService, byte[]>(App.Bluetooth, "BTBytesReceived");
            if (App.USBPort != null)
            {
                MessagingCenter.Unsubscribe<IUSBService, string>(App.USBPort, "USBStateChange");
                MessagingCenter.Unsubscribe<IUSBService, byte[]>(App.USBPort, "USBBytesReceived");
            }
            if (App.Ethernet != null)
            {
                MessagingCenter.Unsubscribe<DaltaNor.Ethernet.IEthernetService, string>(App.Ethernet, "ETStateChange");
                MessagingCenter.Unsubscribe<DaltaNor.Ethernet.IEthernetService, byte[]>(App.Ethernet, "ETBytesReceived");
            }
            if (App.Hart != null)
                foreach (var message in new[] { "HARTStatusMessage", "HARTDebugMessage" })
                    MessagingCenter.Unsubscribe<DaltaNor.HartEngine.IHartEngine, string>(App.Hart, message);
            if (App.Hart != null)
                MessagingCenter.Unsubscribe<DaltaNor.HartEngine.IHartEngine, byte[]>(App.Hart, "HARTSendBytes");
            if (DeviceExplorerViewModel.Instance != null)
                MessagingCenter.Unsubscribe<IBluetoothService, string>(DeviceExplorerViewModel.Instance, "BTStateChange");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Taps a row of the page's list, as a user would
        /// </summary>
        protected static void Tap(Page page, object row)
        {
            var list = ((IElementController)page).LogicalChildren.SelectMany(Descendants).OfType<ListView>().First();
            list.SelectedItem = row;
        }

        private static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        /// <summary>
        /// Waits for what the app does on its own threads (replies come from the modem as a radio
        /// delivers them)
        /// </summary>
        protected static void WaitFor(Func<bool> done, int milliseconds = 15000, Func<string> state = null)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out " + state?.Invoke());
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The DD library with the simulated device's folder (or without it), a stored Classic
        /// modem, the app started and the explorer page built and attached, as the start would
        /// do it on a licensed phone
        /// </summary>
        protected DeviceExplorerViewModel AttachDevice(bool deviceFolder = true, Action pickDevice = null)
        {
            var library = Path.Combine(Storage, "external/ZenroTra/DDLibrary");
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "DD Library Rev.dvm"), "ZenroTra, Ltd - DD Library Revsion\r\n5.1\r\n");
            if (deviceFolder)
            {
                var folder = Directory.CreateDirectory(Path.Combine(library, HartLoop.Devices[0].LibraryFolder)).FullName;
                File.WriteAllText(Path.Combine(folder, "0101.fm8"), "");
            }
            Settings.Current.Set("ModemType", (byte)0);
            Settings.Current.Set("DefaultModem", SimulatedModem.Classic.Name + "|" + SimulatedModem.Classic.Address);
            new App();
            var explorer = (DeviceExplorerViewModel)new DeviceExplorerPage().BindingContext;
            pickDevice?.Invoke();
            explorer.Active();
            if (deviceFolder)
                WaitFor(() => explorer.StatusText == "Device Fully Read" && explorer.MenuItems.Count > 0, 15000,
                    () => explorer.StatusText + "|" + explorer.MenuItems.Count + "|" + explorer.AttachedToDevice + "|" + string.Join(";", UserDialogs.Instance.Shown.Select(d => d.Kind + ":" + d.Title + ":" + d.Message)));
            return explorer;
        }

        public void Dispose()
        {
            var explorer = DeviceExplorerViewModel.Instance;
            explorer?.DetachFromDevice();
            explorer?.Inactive();
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
