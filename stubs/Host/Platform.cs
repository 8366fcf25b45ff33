// Stand-in for the phone's platform head: it initialises Xamarin.Forms with the host's platform
// services and registers the app's platform services, as MainActivity does on Android.
using DaltaNor.Bluetooth;
using DaltaNor.DependencyObjects;
using DaltaNor.Ethernet;
using DaltaNor.HartEngine;
using DaltaNor.Licensing;
using DaltaNor.Localize;
using DaltaNor.USB;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public static class Platform
    {
        private static bool _done;

        public static void Init()
        {
            if (_done) return;
            _done = true;
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, PlatformServices>();
            DependencyService.Register<IFileServices, FileServices>();
            DependencyService.Register<ILocalize, Localize>();
            DependencyService.Register<ILicenseManager, LicenseManager>();
            DependencyService.Register<INativeServices, NativeServices>();
            DependencyService.Register<IBluetoothService, BluetoothService>();
            DependencyService.Register<IUSBService, USBService>();
            DependencyService.Register<IEthernetService, EthernetService>();
            DependencyService.Register<IHartEngine, HartEngine>();
        }
    }
}
