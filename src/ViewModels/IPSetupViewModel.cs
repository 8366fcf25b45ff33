/*
 * Edits the connection settings (IP address, port and HART address), stored as strings through
 * Acr.Settings. The constructor loads each value, falls back to a built-in default when the key is
 * missing, and keeps the loaded value as the old one. Save trims and stores the three values and
 * returns to the Settings page. It also sets SettingsViewModel.Instance.bResetRequired when any
 * value differs from the one loaded. The Width properties give the form's column proportions for
 * phones and for other idioms.
 */
using System;
using System.Windows.Input;
using Acr.Settings;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using DaltaNor.Style;
using DaltaNor.Views;
using System.Linq.Expressions;

//This view model is for the IP Setup page

namespace DaltaNor.ViewModels
{
    public class IPSetupViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance.
        /// </summary>
        public static IPSetupViewModel Instance;

        private bool _buttonEnabled;
        private string _IPAddressOld;
        private string _PortOld;
        private string _HARTAddressOld;

        public IPSetupViewModel()
        {
            Instance = this;

            _buttonEnabled = true;
            // Missing keys fall back to default values instead of leaving the field empty.
            if (Settings.Current.Contains("IPAddress"))
                IPAddress = Settings.Current.Get<string>("IPAddress");
            else
                IPAddress = "203.0.113.10";

            // The loaded values are kept so Save can tell whether anything changed.
            _IPAddressOld = IPAddress;

            if (Settings.Current.Contains("Port"))
                Port = Settings.Current.Get<string>("Port");
            else
                Port = "5094";

            _PortOld = Port;

            if (Settings.Current.Contains("HARTAddress"))
                HARTAddress = Settings.Current.Get<string>("HARTAddress");
            else
                HARTAddress = "0";

            _HARTAddressOld = HARTAddress;

            SaveCommand = new Command(Save);
            BackCommand = new Command(Return);

            // The properties are plain auto-properties with no change notification, so the view is
            // told once here, after loading.
            RaisePropertyChanged(() => IPAddress);
            RaisePropertyChanged(() => Port);
            RaisePropertyChanged(() => HARTAddress);
            RaisePropertyChanged(() => ButtonTextColor);
        }

        #region public properties

        public string IPAddress { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public string HARTAddress { get; set; } = string.Empty;

        /// <summary>
        /// Gives the enabled colour while _buttonEnabled is true, which the constructor sets.
        /// </summary>
        public Color ButtonTextColor
        {
            get { return _buttonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; }
        }

        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.8, GridUnitType.Star); }
        }

        /// <summary>
        /// The six widths are star values, so only their ratios matter. On a phone they add up to
        /// 1.0 (0.05+0.3+0.01+0.58+0.01+0.05). On other idioms they add up to 0.98, with a wider
        /// 0.649 field column and 0.0005 spacers.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.03, GridUnitType.Star);
            }
        }

        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.27, GridUnitType.Star);
            }
        }

        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.01, GridUnitType.Star);
                else
                    return new GridLength(0.0005, GridUnitType.Star);
            }
        }

        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.58, GridUnitType.Star);
                else
                    return new GridLength(0.649, GridUnitType.Star);
            }
        }

        public GridLength Width5
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.01, GridUnitType.Star);
                else
                    return new GridLength(0.0005, GridUnitType.Star);
            }
        }

        public GridLength Width6
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.03, GridUnitType.Star);
            }
        }
        #endregion

        #region commands

        public ICommand SaveCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        #endregion

        /// <summary>
        /// While the page is active, hardware back runs Return; Return and Save remove the
        /// subscription themselves before they navigate.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Return());
        }

        #region private methods

        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Settings);
        }
	      
        /// <summary>
        /// Values are trimmed before they are stored and compared, so a value that differs from the
        /// loaded one only by surrounding spaces does not count as changed.
        /// </summary>
        private void Save()
        {
            IPAddress = IPAddress.Trim();
            Port = Port.Trim();
            HARTAddress = HARTAddress.Trim();
				
            Settings.Current.Set("IPAddress", IPAddress);
            Settings.Current.Set("Port", Port);
            Settings.Current.Set("HARTAddress", HARTAddress);

            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Settings);

            // Any changed value sets the reset flag; this method only sets it to true and never
            // clears it.
            if (_IPAddressOld != IPAddress) SettingsViewModel.Instance.bResetRequired = true;
            if (_PortOld != Port) SettingsViewModel.Instance.bResetRequired = true;
            if (_HARTAddressOld != HARTAddress) SettingsViewModel.Instance.bResetRequired = true;
        }
        #endregion
    }
}
