using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DaltaNor.Bluetooth;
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
            Host.Platform.Init();
            DependencyService.Get<IBluetoothService>().Disconnect();
            DependencyService.Get<IUSBService>().Disconnect();
            Host.HartLoop.Reset();
            Acr.UserDialogs.UserDialogs.Instance.Shown.Clear();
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
        protected static void WaitFor(Func<bool> done, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
