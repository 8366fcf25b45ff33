/*
 * Edits and stores the app's connection and HART settings: modem type and default modem, polling
 * address, language, cloud, HART master, multidrop and connect at start-up. Active loads every
 * value from Settings.Current into byte index fields and raises change notices so the bindings
 * refresh. Each picker command opens a PickerPopup, and its OK callback writes the chosen item
 * back through the matching Selected* setter. Nothing is written to storage until Save, except
 * Reset and IPHit, which write some keys at once. Save persists the values, checks the modem type
 * and licence, then either asks for a restart or detaches the explorer and disconnects the old
 * links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using DaltaNor.Views;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.Views.Pages;
using DaltaNor.TextResources;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup;
using Acr.IO;
using Plugin.Messaging;


namespace DaltaNor.ViewModels
{
	public class SettingsViewModel : BaseMenuPageViewModel
	{

		#region Fields

		/// <summary>
		/// Index into _masters. It is stored as a string under "HARTMaster" and defaults to 1
		/// ("Secondary") when nothing is stored.
		/// </summary>
		byte _HARTMaster;
        readonly string[] _masters = {"Primary", "Secondary"};

        /// <summary>
        /// Values 0 to 15 are the polling address itself, and 16 stands for address 63. That makes
        /// the value equal to the position of the matching entry in Addresses, whose seventeenth
        /// item reads 63.
        /// </summary>
        byte _pollAddress;
		/// <summary>
		/// Index into _languages, stored under "DDLanguage". Index 0 is the system-language entry.
		/// </summary>
		byte _language;

		/// <summary>
		/// Display name of the stored default modem. It holds the localized "None" text when no
		/// modem is stored, and CanReset compares against that text.
		/// </summary>
		string _modem;
		string _mac;

		/// <summary>
		/// True only while the chosen modem type equals _hartipModem. It gates IPHit and picks
		/// IPSetupTextColor.
		/// </summary>
		bool _ipVisible;

		/// <summary>
		/// Index into _modemTypes. It is also compared with ModemTypes values cast to byte, so the
		/// order of _modemTypes has to agree with those enum values.
		/// </summary>
		byte _modemType;
		/// <summary>
		/// Set in Save by comparing the chosen type with the stored type. It decides whether
		/// DefaultModem is dropped and the links are disconnected.
		/// </summary>
		bool _modemChanged;
		/// <summary>
		/// Set when IPHit has already written ModemType. Save would otherwise see no difference
		/// from storage, so it reads this flag as a change and then clears it.
		/// </summary>
		bool _modemTypeStoredByIP;
		bool _modemVisible;

		/// <summary>
		/// Index into _clouds (0 disabled, 1 enabled). bCloud mirrors whether it is nonzero.
		/// </summary>
		byte _cloud;
		bool bCloud;
        readonly string[] _clouds = {"Disabled", "Enabled"};

		byte _multiDrop;
        readonly string[] _multidrops = {"No", "Yes"};
        byte _startUp;
        readonly string[] _startUps = { "No", "Yes" };

        /// <summary>
        /// When true, Save shows the restart prompt instead of the saved message and skips the
        /// detach and disconnect steps.
        /// </summary>
        public bool bResetRequired = false;
		#endregion

		#region Singletons

		/// <summary>
		/// The constructor points this at the most recently created instance.
		/// </summary>
		public static SettingsViewModel Instance;

		#endregion

		#region Constants

        /// <summary>
        /// Item 0 is never shown as written: SelectedLanguage returns the localized system-language
        /// text for index 0 instead.
        /// </summary>
        readonly string[] _languages = { "System Language", "English", "German", "French", "Italian", "Japanese", "Spanish", "Portuguese", "Russian", "Chinese", "Korean" };
        readonly string[] _modemTypes = { "Bluetooth", "Bluetooth LE", "TCP/IP", "USB" };
        /// <summary>
        /// Modem type that enables the IP setup entry and sets "HARTIPEnabled" in Save.
        /// </summary>
        readonly byte _hartipModem = (byte)ModemTypes.TCPIP;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the style default
		/// </summary>
		/// <value>The default background color.</value>
		public Color LabelBackgroundColor
		{
			get
			{
				return ColorResources.EnabledCellBackground;
			}
		}

		public bool ModemVisible
		{
			get
			{
				return _modemVisible;
			}
		}

		/// <summary>
		/// Gets the Modem.
		/// </summary>
		/// <value>The Modem.</value>
		public string Modem
		{
			get
			{
				return _modem;
			}
		}

		/// <summary>
		/// Gets the Mac ADDRess.
		/// </summary>
		/// <value>The Mac ADDRess.</value>
		public string Mac
		{
			get
			{
				return _mac;
			}
		}

		public Color IPSetupTextColor
		{
			get
			{
				// Gives the IP setup entry disabled-looking text unless TCP/IP is the chosen modem
				// type.
				return _ipVisible ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
			}
		}

		public Color UserTextColor
		{
			get
			{
				// Gives the user entry enabled-looking text only when the cloud choice is 1.
				return _cloud == 1 ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
			}
		}

        public string[] Addresses
        {
            get
            {
                // Seventeen entries: addresses 0 to 15, then 63 at index 16. Each entry has the
                // localized prefix, a space and the number, which is the form SelectedAddress
                // parses.
                return new string[] {TextResource.SettingsPage_PollingAddressID+ " 0", TextResource.SettingsPage_PollingAddressID + " 1", TextResource.SettingsPage_PollingAddressID + " 2", TextResource.SettingsPage_PollingAddressID + " 3", TextResource.SettingsPage_PollingAddressID + " 4",
                    TextResource.SettingsPage_PollingAddressID + " 5", TextResource.SettingsPage_PollingAddressID + " 6", TextResource.SettingsPage_PollingAddressID + " 7", TextResource.SettingsPage_PollingAddressID + " 8", TextResource.SettingsPage_PollingAddressID + " 9", TextResource.SettingsPage_PollingAddressID + " 10",
                    TextResource.SettingsPage_PollingAddressID + " 11", TextResource.SettingsPage_PollingAddressID + " 12", TextResource.SettingsPage_PollingAddressID + " 13", TextResource.SettingsPage_PollingAddressID + " 14", TextResource.SettingsPage_PollingAddressID + " 15", TextResource.SettingsPage_PollingAddressID+ " 63"};
            }
        }

        public string SelectedAddress
        {
			get
			{
                byte value;
                // Maps the internal 16 back to the shown address, so 16 displays as "63" while 5
                // displays as "5".
                if (_pollAddress != 16)
                    value = _pollAddress;
                else
                    value = 63;
                return string.Format(TextResource.SettingsPage_PollingAddressID + " {0}", value);
			}

			set
			{
                if (value == null)
                    return;

                // Strips the prefix and space and parses the rest. Convert.ToByte throws when the
                // remainder is not a number from 0 to 255. For example, "… 63" gives 63, which is
                // stored as 16.
                _pollAddress = Convert.ToByte(value.Replace(TextResource.SettingsPage_PollingAddressID + " ", ""));

                if (_pollAddress == 63)
                    _pollAddress = 16;

				RaisePropertyChanged(() => this.SelectedAddress);
			}
		}

		/// <summary>
		/// Gets the available languages
		/// </summary>
		/// <value>The languages.</value>
		public string[] Languages
		{
			get
			{
				return _languages;
			}
		}

		/// <summary>
		/// Gets and sets the LanguagePicker current item
		/// </summary>
		/// <value>The current item.</value>
		public string SelectedLanguage
		{
			get
			{
                // Index 0 returns localized text rather than the English array entry.
                if (_language == 0)
                    return TextResource.SettingsPage_SystemLanguageID;
                else
                    return _languages[_language];
			}

			set
			{
                if (value == null)
                    return;

				// IndexOf gives -1 for a name not in the list, and that casts to 255 in unchecked
				// code, so the next check turns an unknown name into 0, the system language.
				_language = (byte)_languages.ToList().IndexOf(value);

                if (_language == 255)
                    _language = 0;

				RaisePropertyChanged(() => this.SelectedLanguage);
			}
		}

		/// <summary>
		/// Gets and sets the Modem current item
		/// </summary>
		/// <value>The current item.</value>
		public string SelectedModemType
		{
			get
			{
				// No range check here: _modemType must already be below _modemTypes.Length, which
				// Active enforces on load.
				return _modemTypes[_modemType];
			}

			set
			{
                if (value == null)
                    return;

				// ModemPickerOk always passes an item taken from _modemTypes, so IndexOf finds it.
				_modemType = (byte)_modemTypes.ToList().IndexOf(value);

				RaisePropertyChanged(() => this.SelectedModemType);
			}
		}

		/// <summary>
		/// Gets and sets the Cloud current item
		/// </summary>
		/// <value>The current item.</value>
		public string SelectedCloud
		{
			get
			{
				return _clouds[_cloud];
			}

			set
			{
                if (value == null)
                    return;

				// CloudPickerOk passes an item of _clouds, so the result is 0 or 1.
				_cloud = (byte)_clouds.ToList().IndexOf(value);

				RaisePropertyChanged(() => this.SelectedCloud);
			}
		}

		/// <summary>
		/// Gets and sets the HART Master current item
		/// </summary>
		/// <value>The current item.</value>
		public string SelectedMaster
		{
			get
			{
				return _masters[_HARTMaster];
			}

			set
			{
                if (value == null)
                    return;

                // The stored index must stay below two, because the getter indexes _masters
                // directly.
                _HARTMaster = (byte)_masters.ToList().IndexOf(value);

                RaisePropertyChanged(() => this.SelectedMaster);
			}
		}

		public string SelectedMultiDrop
		{
			get
			{
				return _multidrops[_multiDrop];
			}

			set
			{
				if (value == null)
					return;

				// Values come from _multidrops in MultiDropOk, giving 0 ("No") or 1 ("Yes").
				_multiDrop = (byte)_multidrops.ToList().IndexOf(value);

				RaisePropertyChanged(() => this.SelectedMultiDrop);
			}
		}

        public string SelectedStartUp
        {
            get
            {
                return _startUps[_startUp];
            }

            set
            {
                if (value == null)
                    return;

                // Values come from _startUps in StartUpOk, giving 0 ("No") or 1 ("Yes").
                _startUp = (byte)_startUps.ToList().IndexOf(value);

                RaisePropertyChanged(() => this.SelectedStartUp);
            }
        }

        public override GridLength MainBodyHeight
		{
			get
			{
				// Star sizing: the body gets 0.8 of the proportional space on phones and 0.83 on
				// other idioms.
				return Device.Idiom == TargetIdiom.Phone ? new GridLength (0.8, GridUnitType.Star) : new GridLength (0.83, GridUnitType.Star);
			}
		}

		#endregion

		#region Commands


		/// <summary>
		/// Gets the SaveCommand.
		/// </summary>
		public ICommand SaveCommand { get; private set; }

		/// <summary>
		/// Gets the ResetCommand.
		/// </summary>
		/// <value>The ResetCommand.</value>
		public ICommand ResetCommand { get; private set; }

		/// <summary>
		/// Address  Command Bindings
		/// </summary>
		public ICommand AddressCommand { get; private set; }

		/// <summary>
		/// Gets the Language Command.
		/// </summary>
		/// <value>The  Command.</value>
		public ICommand LanguageCommand { get; private set; }

		/// <summary>
		/// Gets the IPSetupCommand.
		/// </summary>
		/// <value>The IPSetupCommand.</value>
		public ICommand IPSetupCommand { get; private set; }

		/// <summary>
		/// Gets the ModemTypeCommand.
		/// </summary>
		/// <value>The ModemTypeCommand.</value>
		public ICommand ModemTypeCommand { get; private set; }

		/// <summary>
		/// Gets the CloudCommand.
		/// </summary>
		/// <value>The CloudCommand.</value>
		public ICommand CloudCommand { get; private set; }


		/// <summary>
		/// Gets the UserCommand.
		/// </summary>
		/// <value>The UserCommand.</value>
		public ICommand UserCommand { get; private set; }

		/// <summary>
		/// Gets the MasterCommand.
		/// </summary>
		/// <value>The MasterCommand.</value>
		public ICommand MasterCommand { get; private set; }

		public ICommand MultiDropCommand { get; private set; }

        public ICommand StartUpCommand { get; private set; }


        #endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
		/// </summary>
		public SettingsViewModel()
		{
			// Each new instance replaces the shared Instance.
			Instance = this;

			// Bindings
			this.SaveCommand = new Command(Save);
			// CanReset decides whether the reset button is enabled. The command is re-queried
			// after Active and Reset change _modem.
			this.ResetCommand = new Command(Reset, CanReset);
			this.AddressCommand = new Command(AddressHit);
            this.LanguageCommand = new Command(LanguageHit);
            this.IPSetupCommand = new Command(IPHit);
			this.ModemTypeCommand = new Command(ModemTypeHit);
			this.CloudCommand = new Command(CloudHit);
			this.UserCommand = new Command(UserSetup);
			this.MasterCommand = new Command(MasterHit);
			this.MultiDropCommand = new Command(MultiDropHit);
            this.StartUpCommand = new Command(StartUpHit);

            // Nothing in this class sets _modemVisible after this, so ModemVisible stays true.
            _modemVisible = true;
		}

		/// <summary>
		/// Loads values from Application Settings
		/// </summary>
		public override void Active()
		{
            // Start from "no modem" and overwrite only when a usable DefaultModem entry is found.
            _modem = TextResource.SettingsPage_NoneID;
            _mac = string.Empty;

			// Read before DefaultModem because the BLE check below depends on the type.
			if (Settings.Current.Contains("ModemType"))
				_modemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
			else
				_modemType = (byte)ModemTypes.Bluetooth;

			if (Settings.Current.Contains("DefaultModem"))
			{
				// DefaultModem holds "name|mac". A stored value without '|' is treated as no
				// modem, which is how an empty string from Reset reads back.
				string value = Settings.Current.Get<string> ("DefaultModem", null);

                if (value.Contains("|"))
                {
                    String[] list = value.Split('|');
                    if (value == String.Empty)
                    {
                        _modem = TextResource.SettingsPage_NoneID;
                        _mac = string.Empty;
                    }
                    else
                    {
                        // The first part is the modem name and the second the MAC. For the value
                        // "Box|00:11", _modem becomes "Box" and _mac becomes "00:11" unless the
                        // BLE override applies.
                        _modem = list[0];
                        // For Bluetooth LE, a stored SNModem value takes the place of the MAC half of
                        // the pair.
                        if (Settings.Current.Contains ("SNModem") && _modemType == (byte)ModemTypes.BLE)
                        {
                            _mac = Settings.Current.Get<string>("SNModem", null);
                        }
                        else
                            _mac = list[1];
                    }
                }
				else
				{
                    _modem = TextResource.SettingsPage_NoneID;
					_mac = string.Empty;
				}
			}
			else
			{
                _modem = TextResource.SettingsPage_NoneID;
				_mac = string.Empty;
			}

			// HARTMaster, MultiDrop and StartUp are stored as strings and parsed back to bytes.
			// Save writes them with ToString to match.
			if (Settings.Current.Contains ("HARTMaster"))
				_HARTMaster = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1"));
			else
				_HARTMaster = 1;

			if (Settings.Current.Contains("MultiDrop"))
				_multiDrop = Convert.ToByte(Settings.Current.Get<string>("MultiDrop", "0"));
			else
				_multiDrop = 0;

			if (Settings.Current.Contains("StartUp"))
				_startUp = Convert.ToByte(Settings.Current.Get<string>("StartUp", "1"));
			else
				_startUp = 1;

			// PollAddress and DDLanguage are stored as bytes, with 0 as the default.
			_pollAddress = Settings.Current.Get ("PollAddress", (byte)0);
			_language    = Settings.Current.Get ("DDLanguage", (byte)0);

			if (Settings.Current.Contains("Cloud"))
				_cloud = Settings.Current.Get<byte>("Cloud", 0);
			else
				_cloud = 0;

			// Mirrors the stored cloud value into bCloud.
			if (_cloud == 0)
				bCloud = false;
			else
				bCloud = true;
			
			// A stored type outside the list falls back to Bluetooth, so SelectedModemType never
			// indexes past _modemTypes.
			if (_modemType >= _modemTypes.Length)
				_modemType = (byte)ModemTypes.Bluetooth;

			if (_modemType == _hartipModem)
				_ipVisible = true;
			else
				_ipVisible = false;

			// Every bound value may have changed, so all of them are refreshed.
			RaisePropertyChanged (() => this.Modem);
			RaisePropertyChanged (() => this.Mac);
			RaisePropertyChanged (() => this.SelectedAddress);
			RaisePropertyChanged (() => this.SelectedLanguage);
			RaisePropertyChanged (() => this.SelectedModemType);
			RaisePropertyChanged (() => this.SelectedCloud);
			RaisePropertyChanged (() => this.IPSetupTextColor);
			RaisePropertyChanged (() => this.UserTextColor);
			RaisePropertyChanged (() => this.SelectedMaster);
			RaisePropertyChanged (()=>this.SelectedMultiDrop);
            RaisePropertyChanged(() => this.SelectedStartUp);
            ((Command)this.ResetCommand).ChangeCanExecute();
            // The back button returns to Device Explorer while this page is active. Inactive and
            // each navigation away unsubscribe, so the handler does not fire later.
            MessagingCenter.Subscribe < App>(this, "BackPressed", (sender) => { Return (); } );
        }

        public override void Inactive()
        { 
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

		/// <summary>
		/// Back-button handler: unsubscribes before switching pages so the subscription does not
		/// outlive the page.
		/// </summary>
		void Return()
		{
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
		}

		/// <summary>
		/// Saves Settings to Application Settings
		/// </summary>
		void Save()
		{
			// A modem shown as "None" (after Reset, for example) removes DefaultModem from storage
			// instead of leaving an empty entry.
			if (_modem.Equals(TextResource.SettingsPage_NoneID) && Settings.Current.Contains ("DefaultModem"))
				Settings.Current.Remove ("DefaultModem");

			Settings.Current.Set ("HARTMaster", _HARTMaster.ToString());

			Settings.Current.Set ("PollAddress", _pollAddress);
			Settings.Current.Set ("DDLanguage", _language);

			Settings.Current.Set("MultiDrop", _multiDrop.ToString());

            Settings.Current.Set("StartUp", _startUp.ToString());

            byte cloud;
			// The cloud choice is written only when it differs from storage and "Licensed" is
			// true. Without a licence an alert is shown and the stored value stays as it was,
			// while _cloud keeps the unsaved choice.
			cloud = Settings.Current.Get<byte>("Cloud", 0);

			if (_cloud != cloud)
			{
				bool lic = Settings.Current.Get<bool>("Licensed", false);
				if (!lic)
					UserDialogs.Instance.Alert("DaltaNor not licensed.  Cloud functions disabled");
				else
				{
					Settings.Current.Set("Cloud", _cloud);
					if (_cloud == 0)
						bCloud = false;
					else
						bCloud = true;
				}
			}
			byte type;
			if (Settings.Current.Contains("ModemType"))
				type = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
			else
				type = (byte)ModemTypes.Bluetooth;

			// This compares the choice with the stored type before the new type is written below.
			// That order decides whether the connections are reset further down. A type that IP
			// setup stored already (IPHit) is a change too.
			if (_modemType != type || _modemTypeStoredByIP)
				_modemChanged = true;
			else
				_modemChanged = false;
			_modemTypeStoredByIP = false;

            // IsBle is set before IsBleSupported is read. When BLE is unsupported, the choice
            // reverts to the stored type and Save stops here. The keys above are already written,
            // but ModemType and the later steps are not.
            if ((_modemChanged == true) && (_modemType == (byte)ModemTypes.BLE))
			{
                App.Bluetooth.Service.IsBle = true;
                if (App.Bluetooth.Service.IsBleSupported == false)
                {
                    _modemType = type;
                    App.Bluetooth.Service.IsBle = false;
                    RaisePropertyChanged(() => this.SelectedModemType);
                    UserDialogs.Instance.Alert(TextResource.SettingsPage_BleNotSupportedID, TextResource.SettingsPage_SettingsErrorID);
                    return;
                }
			}
				
			// Written only after the BLE check has passed.
			Settings.Current.Set("ModemType", _modemType);

			// "HARTIPEnabled" follows the type, true only for TCP/IP. The value is read back below
			// when the links are reset.
			if (_modemType == _hartipModem)
			{
				Settings.Current.Set("HARTIPEnabled", true);
			}
			else
			{
				Settings.Current.Set("HARTIPEnabled", false);
				// Choosing USB clears the ismobiLink flag.
				if (_modemType == (byte)ModemTypes.USB)
					Settings.Current.Set("ismobiLink", false);
            }

            // The HART master choice goes to the Bluetooth service on every save, whether or not
            // the type changed.
            App.Bluetooth.Service.HartMaster = _HARTMaster;

			// A stored default modem is dropped whenever the modem type changes.
			if (_modemChanged)
            {
                if (Settings.Current.Contains ("DefaultModem"))
					Settings.Current.Remove ("DefaultModem");
			}

            // A single OK button (CancelText is empty). Answering it runs NewDeviceConfirm, which
            // reopens Device Explorer.
            var settingsInfo = new ConfirmConfig
            {
                Title = TextResource.Menu_SettingsID,
                OkText = TextResource.OkID,
                CancelText = string.Empty,
                Message = TextResource.SettingsPage_SettingsSavedID,
                OnAction = NewDeviceConfirm
            };
			
			 // The restart path shows only the exit prompt, whose OK shuts the app down through
			 // ExitConfirm. It skips the detach and disconnect steps below.
			 if (bResetRequired)
            {
                var Info = new ConfirmConfig
                {
                    Title = TextResource.Menu_SettingsID,
                    CancelText = string.Empty,
                    OkText = TextResource.OkID,
                    Message = "HART - IP parameters changed, DaltaNor must be restarted",
                    OnAction = ExitConfirm
                };

                UserDialogs.Instance.Confirm(Info);
            }
			 
			else
           
			{
				// Confirm is not awaited, so the detach and disconnect steps below run while the
				// dialog is showing.
				UserDialogs.Instance.Confirm(settingsInfo);

				// Update device explorer page
				if (DeviceExplorerViewModel.Instance != null)
				{
					// Only an explorer that exists and is attached is detached.
					if (DeviceExplorerViewModel.Instance.AttachedToDevice)
						DeviceExplorerViewModel.Instance.DetachFromDevice();
				}

				if (_modemChanged)
				{
					// All three links are closed whichever one was in use, so no connection from
					// the old type is left open.
					App.Ethernet.Service.Disconnect();
					App.Bluetooth.Service.Disconnect();
					App.USBPort.Service.Disconnect();

					// Reads back the flag written above to choose between the TCP/IP and other
					// transports in App.Hart.
					if (Settings.Current.Contains("HARTIPEnabled"))
						App.Hart.bTCPIP = Settings.Current.Get<bool>("HARTIPEnabled", false);
					else
						App.Hart.bTCPIP = false;

					// Uses the ModemType just stored to set the Bluetooth service's BLE mode.
					byte modemType = Settings.Current.Get<byte> ("ModemType", (byte)ModemTypes.Bluetooth);
					if (modemType == (byte)ModemTypes.BLE)
						App.Bluetooth.Service.IsBle = true;
					else
						App.Bluetooth.Service.IsBle = false;
				}
			}
		}

		/// <summary>
		/// New Device Button response
		/// </summary>
		static void NewDeviceConfirm(bool exit)
		{
			// When Device Explorer is the current page, its page is deleted and the selection
			// cleared before the call below shows Device Explorer again.
			if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DeviceExplorer)
			{
				HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
				HomePage.Instance.SelectedPage = HomePage.MenuPages.None;
			}

			HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
		}

		/// <summary>
		/// Shutdown Application
		/// </summary>
		void ExitConfirm(bool exit)
		{
			// The platform service is resolved through DependencyService at the moment of the
			// call.
			INativeServices nativeServices = DependencyService.Get<INativeServices>();
			nativeServices.Shutdown();
		}

		/// <summary>
		/// Reset Modem
		/// </summary>
		void Reset()
		{
			// Update display
            _modem = TextResource.SettingsPage_NoneID;
			_mac = string.Empty;

			// Set saved values
			// Storing an empty string, not removing the key, still counts as "no modem" on load
			// because it has no '|'.
			Settings.Current.Set ("DefaultModem", string.Empty);

			// Refresh
			RaisePropertyChanged (() => this.Modem);
			RaisePropertyChanged (() => this.Mac);
			// Bindings pick up the new CanReset result, which becomes false once the modem is "None".
			((Command)this.ResetCommand).ChangeCanExecute();
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="SettingsViewModel"/> can reset.
		/// </summary>
		/// <returns><c>true</c>, if the reset could be done, <c>false</c> otherwise.</returns>
		bool CanReset()
		{
            // Compares with the localized "None" text, so the reset button is disabled exactly
            // when no modem is shown.
            return _modem != TextResource.SettingsPage_NoneID;
		}

		/// <summary>
		/// Shows the PickerPopup for the polling address
		/// </summary>
		async void AddressHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
				OriginalValue = _pollAddress,
				Items = this.Addresses.ToList(),
				Index = _pollAddress,
				Title = TextResource.SettingsPage_PollingAddrID.Replace(":", ""),
				OkAction = AddressPickerOk,
				CancelAction = AddressPickerCancel
			};
			// The popup opens at _pollAddress. That matches Addresses because the internal 16 is
			// the position of the 63 entry. The callbacks ignore the ID.
			var pickerPopup = new PickerPopup(viewModel);
			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
		}

		/// <summary>
		/// The picker index is the internal value, not the address. Index 16 is formatted as "…
		/// 16", parsed to 16 and kept as 16, which SelectedAddress displays as 63.
		/// </summary>
		async void AddressPickerOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
			// Goes through the setter so the string parsing and the change notice apply.
			this.SelectedAddress = string.Format(TextResource.SettingsPage_PollingAddressID + " {0}", index);
		}

		async void AddressPickerCancel()
		{
			// Cancel only closes the popup and leaves _pollAddress unchanged.
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}

		/// <summary>
		/// Shows the PickerPopup for the language
		/// </summary>
		async void LanguageHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
				OriginalValue = _language,
				Items = this._languages.ToList(),
				Index = _language,
				Title = TextResource.SettingsPage_LanguageID.Replace(":", ""),
				OkAction = LanguagePickerOk,
				CancelAction = LanguagePickerCancel
			};
			// Items are the raw _languages entries, so index 0 shows the English system-language
			// text, not the localized one.
			var pickerPopup = new PickerPopup(viewModel);
			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
		}

		async void LanguagePickerOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
			// The index is turned into a name and back to an index by the setter, which also
			// raises the change notice.
			this.SelectedLanguage = this._languages[index];
		}

		async void LanguagePickerCancel()
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}

		/// <summary>
		/// Works only while TCP/IP is chosen. It can store the type at once, ahead of Save, because
		/// the IP setup page is opened from here.
		/// </summary>
		void IPHit()
		{
			if (_ipVisible)
			{
				byte type;
				type = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
				// Writes only on a difference from storage, and flags it so the next Save still
				// treats the type as changed.
				if (type != _modemType)
				{
					Settings.Current.Set("ModemType", _modemType);

					Settings.Current.Set("HARTIPEnabled", true);
					Settings.Current.Set("ismobiLink", false);
					_modemTypeStoredByIP = true;
				}

                // Leaving for IP setup drops the back-button handler, as Return does.
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage (HomePage.MenuPages.IPSetup);
			}
		}

		/// <summary>
		/// Opens user management. It requires a licence when cloud is off in storage, and a network
		/// connection when the current choice is enabled.
		/// </summary>
		void UserSetup()
		{
			byte cloud;
			cloud = Settings.Current.Get<byte>("Cloud", 0);

			// With cloud off in storage, a licence is required. When licensed, the current _cloud
			// choice is stored at once, without waiting for Save.
			if (cloud == 0)
			{
				bool lic = Settings.Current.Get<bool>("Licensed", false);
				if (!lic)
				{
					UserDialogs.Instance.Alert("DaltaNor not licensed.  Cloud functions disabled");
					return;
				}
				else
				{
					Settings.Current.Set("Cloud", _cloud);
					bCloud = true;
				}
			}
			// Navigation depends on the unsaved choice, so picking "Enabled" is enough even before
			// Save.
			if (_cloud == 1)
			{
				INativeServices nativeServices = DependencyService.Get<INativeServices>();
				// Without a network connection, only an alert is shown and the page stays.
				if (!nativeServices.GetIsConnected())
				{
					UserDialogs.Instance.Alert("Connect to network!");
				}
				else
				{
                    MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.UserManagement);
                }
			}
		}



		/// <summary>
		/// Shows the PickerPopup for the modem type
		/// </summary>
		async void ModemTypeHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
				OriginalValue = _modemType,
				Items = this._modemTypes.ToList(),
				Index = _modemType,
				Title = TextResource.SettingsPage_ModemSelectionID,
				OkAction = ModemPickerOk,
				CancelAction = ModemPickerCancel
			};
			var pickerPopup = new PickerPopup(viewModel);
			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
		}

		/// <summary>
		/// After the type is set, _ipVisible and the IP entry colour are updated. Storage is not
		/// touched until Save or IPHit.
		/// </summary>
		async void ModemPickerOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
			this.SelectedModemType = this._modemTypes[index];
			// The same rule Active uses: IP setup is available only for TCP/IP.
			if (_modemType == _hartipModem)
				_ipVisible = true;
			else
				_ipVisible = false;
			this.RaisePropertyChanged(() => this.IPSetupTextColor);
		}

		async void ModemPickerCancel()
		{
			// Cancel leaves _modemType and _ipVisible as they were.
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}

		async void CloudHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
				OriginalValue = _cloud,
				Items = this._clouds.ToList(),
				Index = _cloud,
				Title = "Cloud",
				OkAction = CloudPickerOk,
				CancelAction = CloudPickerCancel
			};
			var pickerPopup = new PickerPopup(viewModel);

			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
		}

		async void CloudPickerOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
			this.SelectedCloud = this._clouds[index];
			// SelectedCloud raises only its own notice, so the user entry colour is refreshed
			// here.
			RaisePropertyChanged(() => this.UserTextColor);
		}

		async void CloudPickerCancel()
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}
		/// <summary>
		/// Shows the PickerPopup for the HART master
		/// </summary>
		async void MasterHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
                OriginalValue = _HARTMaster,
                Items = this._masters.ToList(),
                Index = _HARTMaster,
				Title = "HART Master",
				OkAction = MasterPickerOk,
				CancelAction = MasterPickerCancel
			};
			var pickerPopup = new PickerPopup(viewModel);

			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);                                         
		}

		/// <summary>
		/// Index 0 is "Primary" and 1 is "Secondary". The choice reaches the Bluetooth service only
		/// in Save.
		/// </summary>
		async void MasterPickerOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
            this.SelectedMaster = this._masters[index];
		}

		async void MasterPickerCancel()
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}
		/// <summary>
		/// Shows the PickerPopup for multidrop
		/// </summary>
		async void MultiDropHit()
		{
			// Show Picker Popup
			var viewModel = new PickerPopupViewModel
			{
				ID = 0,
				OriginalValue = _multiDrop,
				Items = this._multidrops.ToList(),
				Index = _multiDrop,
				Title = "Use Multidrop?",
				OkAction = MultiDropOk,
				CancelAction = MultiDropCancel
			};
			var pickerPopup = new PickerPopup(viewModel);

			await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
		}

		/// <summary>
		/// Sets the choice in memory. Save stores it under "MultiDrop" as a string.
		/// </summary>
		async void MultiDropOk(uint id, uint index)
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
			this.SelectedMultiDrop = this._multidrops[index];
		}

		async void MultiDropCancel()
		{
			await Application.Current.MainPage.Navigation.PopPopupAsync();
		}

        /// <summary>
		/// Shows the PickerPopup for connecting at start-up
		/// </summary>
		async void StartUpHit()
        {
            // Show Picker Popup
            var viewModel = new PickerPopupViewModel
            {
                ID = 0,
                OriginalValue = _startUp,
                Items = this._startUps.ToList(),
                Index = _startUp,
                Title = "Connect at Start-up",
                OkAction = StartUpOk,
                CancelAction = StartUpCancel
            };
            var pickerPopup = new PickerPopup(viewModel);

            await Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
        }

        /// <summary>
        /// Sets the choice in memory. Save stores it under "StartUp" as a string, and Active
        /// defaults it to 1 ("Yes").
        /// </summary>
        async void StartUpOk(uint id, uint index)
        {
            await Application.Current.MainPage.Navigation.PopPopupAsync();
            this.SelectedStartUp = this._startUps[index];
        }

        async void StartUpCancel()
        {
            // Cancel closes the popup without changing _startUp.
            await Application.Current.MainPage.Navigation.PopPopupAsync();
        }

    }
}
