/*
 * Page view model that tries to reconnect a saved calibrator over Bluetooth as soon as it is
 * built, and exposes device text fields and a six-column layout to the view. Active subscribes to
 * the app's back-press message and refreshes bindings, and Inactive removes that subscription. A
 * back press or BackCommand runs Return, which drops the subscription, sends two requests to the
 * Bluetooth service, then copies a Bluetooth value into Model and SN and notifies the view.
 */
using Acr.UserDialogs;
using DaltaNor.Bluetooth;
using GalaSoft.MvvmLight;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class CalibratorViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Set in the constructor, so it points at the most recently created instance.
        /// </summary>
        public static CalibratorViewModel Instance;
        public string Model { get; set; } = string.Empty;
        public string SN { get; set; } = string.Empty;
        public string TCType { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string TempOut { get; set; } = string.Empty;

        #region Constructors
        public CalibratorViewModel()
        {
            Instance = this;
            BackCommand = new Command(Return);

            // Runs synchronously, so construction waits for the connection attempt.
            StartCalibrator();
        }
        #endregion
        public bool ButtonEnabled
        {
            get { return true; }
        }
        public Color ButtonTextColor
        {
            get { return ButtonEnabled ? Style.ColorResources.ButtonEnabledText : Style.ColorResources.ButtonDisabledText; }
        }
        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.8, GridUnitType.Star); }
        }

        /// <summary>
        /// Star weights per column: tablet .05+.3+.01+.58+.01+.05 and phone
        /// .03+.35+.0005+.589+.0005+.03 both total 1.0, so the columns share the full row width.
        /// </summary>
        public GridLength Width1
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.05, GridUnitType.Star) : new GridLength(.03, GridUnitType.Star); }
        }
        public GridLength Width2
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.3, GridUnitType.Star) : new GridLength(.35, GridUnitType.Star); }
        }
        public GridLength Width3
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.01, GridUnitType.Star) : new GridLength(.0005, GridUnitType.Star); }
        }
        public GridLength Width4
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.58, GridUnitType.Star) : new GridLength(.589, GridUnitType.Star); }
        }
        public GridLength Width5
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.01, GridUnitType.Star) : new GridLength(.0005, GridUnitType.Star); }
        }
        public GridLength Width6
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(.05, GridUnitType.Star) : new GridLength(.03, GridUnitType.Star); }
        }
        public ICommand BackCommand { get; private set; }
        #region Methods
        public override void Active()
        {
            // Return is called only while this subscription is live, that is, between Active and
            // Inactive or until Return itself unsubscribes.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => { Return(); });

            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => Units);
        }
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }
        void Update()
        {

        }
        void StartCalibrator()
        {
            // The stored value is expected as "name|mac". A value without '|' splits into one
            // part, and reading index 1 then throws IndexOutOfRangeException.
            var savedCalibrator = Acr.Settings.Settings.Current.Get<string>("Calibrator", null);
            if (!string.IsNullOrEmpty(savedCalibrator))
            {
                string[] calibratorParts = savedCalibrator.Split('|');
                string deviceName = calibratorParts[0];
                string macAddress = calibratorParts[1];

                // Set before the device is created and connected.
                App.Bluetooth.Service.IsTegam = true;
                // The MAC address is passed as both the second and third arguments.
                IBTDevice tempDevice = App.Bluetooth.Service.CreateNativeDevice(deviceName, macAddress, macAddress);
                if (tempDevice != null)
                {
                    // The device's Online, Connected and Paired flags are set only when Connect
                    // returns true.
                    if (App.Bluetooth.Service.Connect(tempDevice))
                    {
                        tempDevice.Online = true;
                        tempDevice.Connected = true;
                        tempDevice.Paired = true;
                    }
                }
            }
        }
        async void DeviceDelay()
        {
            await Task.Delay(4000);
        }
        void Return()
        {
            // Removes the subscription, so later back presses are ignored until Active runs again.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");

            MessagingCenter.Send(App.Bluetooth.Service, "GetTegamModel");
            MessagingCenter.Send(App.Bluetooth.Service, "GetTegamSN");

            // Read right after both sends return, so Model and SN take whatever SNModem holds at
            // that moment.
            Model = App.Bluetooth.SNModem;
            SN = App.Bluetooth.SNModem;

            RaisePropertyChanged(() => Model);
            RaisePropertyChanged(() => SN);
        }
        #endregion
    }
}
