/*
 * A bindable entry for the USB HART modem connection that reads its name and connection state from
 * App.USBPort. Connected starts from the port's state at construction, and changing it updates the
 * icon binding as well.
 */
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.HartEngine;
using GalaSoft.MvvmLight;
using Plugin.Messaging;
using DependencyService = Xamarin.Forms.DependencyService;
using Version.Plugin;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// This class holds the information contained ina unique HART device
    /// </summary>
    public class USBDevice : ViewModelBase
    {
        private bool _connected;
        private bool _online;

        public USBDevice()
        {

            // Captures the state only once; later port changes do not reach this property unless a
            // caller sets Connected.
            _connected = App.USBPort.ValidConnection;
        }

        public string Name => App.USBPort.TAG;
        public string Address => string.Empty;

        public bool Connected
        {
            get
            {
                return _connected;
            }
            set
            {
                _connected = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(() => Connected);
                // ConnectedIcon is derived from Connected, so it needs its own notice to refresh.
                RaisePropertyChanged(() => ConnectedIcon);
            }
        }

        /// <summary>
        /// A null source when disconnected, so the icon image shows nothing.
        /// </summary>
        public Xamarin.Forms.ImageSource ConnectedIcon => Connected ? Xamarin.Forms.ImageSource.FromFile(Style.ImageResources.ConnectedDevice) : null;
    }
}
