/*
 * Drives the licensing page: it reads the license state from a platform ILicenseManager, maps it
 * to one of four activation states, and from that state derives which buttons, texts and sections
 * the page shows. The constructor restores the license ID, password and e-mail from Acr.Settings,
 * and on matching hardware models it seeds them from the status text. Button1 activates online or
 * checks the license in, depending on state. Button2 starts the trial. After activation or a trial
 * start, the app goes to setup, the DD library page or a fresh home page, depending on connection
 * state and stored settings. The back button leaves the page only once the license is activated.
 */
using System;
using System.Windows.Input;
using Acr.DeviceInfo;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.Licensing;
using DaltaNor.TextResources;
using DaltaNor.Views;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
	public class LicensingViewModel : BaseMenuPageViewModel
	{
		#region Activation State and Mode Enumerations

		enum ActivationState
		{
			None,
			Trial,
			ExpiredTrial,
			Activated
		}
		enum ActivationMode
		{
			Online,
			Manual
		}

		#endregion

		#region Field Data

		/// <summary>
		/// Defaults to Online, the first enum member, so online activation is preselected until the
		/// user picks manual.
		/// </summary>
		ActivationMode _mode;
		string _status;
		ActivationState _state;
		/// <summary>
		/// Static and reassigned by every constructor, so all instances share the most recently
		/// resolved manager.
		/// </summary>
		private static DaltaNor.Licensing.ILicenseManager _licenseManager;
		#endregion

		#region Construction

		public LicensingViewModel ()
		{
			Button1Command = new Command (Button1);
			Button2Command = new Command(Button2);
			PrivacyCommand = new Command(ShowPrivacy);
			OrderCommand = new Command(DaltaNorOrder);
			EULACommand = new Command(ShowEULA);
			EULADeviceCommand = new Command(ShowDeviceEULA);
			UpdateEmailCommand = new Command (UpdateEmail);

			_licenseManager = DependencyService.Get<DaltaNor.Licensing.ILicenseManager>();
			string sn = String.Empty;
			// RefreshStatus returns a state name and fills sn with a status text, which is kept
			// for the Status property and parsed further below.
			string state = _licenseManager.RefreshStatus(ref sn);
			_status = sn;

			switch (state)
			{
				case "FullNonExpiring":
					_state = ActivationState.Activated;
					break;
				// For a time-limited license, a status text with no "0" stays Trial. One
				// containing "0" but not "10" becomes ExpiredTrial. One containing "10" is set
				// back to Trial.
				case "TimeLimited":
					_state = ActivationState.Trial;
					if(sn.Contains("0"))
					{
						_state = ActivationState.ExpiredTrial;
						if (sn.Contains("10")) _state = ActivationState.Trial;
					}
					break;
				case "Unlicensed":
					_state = ActivationState.ExpiredTrial;
					break;
				// Any state name not listed is treated like an unlicensed one, so the page offers
				// activation.
				default:
					_state = ActivationState.ExpiredTrial;
					break;
			}
			// Each stored value is read only when its key exists. LicenseId otherwise keeps its
			// empty default, which the model check below relies on.
			bool xyz = Acr.Settings.Settings.Current.Contains("LicenseID");
			if (xyz) LicenseId = Acr.Settings.Settings.Current.Get<string>("LicenseID");
			xyz = Acr.Settings.Settings.Current.Contains("Email");
			if (xyz) TabletSN = Acr.Settings.Settings.Current.Get<string>("Email");
			else TabletSN = string.Empty;
			xyz = Acr.Settings.Settings.Current.Contains("Password");
			if (xyz) Password = Acr.Settings.Settings.Current.Get<string>("Password");
			else Password = string.Empty;
			string model = DeviceInfo.Hardware.Model.ToLower();
			// The model name is lowercased first, so the substring match ignores case.
			if(model.Contains("sm-t39") || model.Contains("smart-ex") )
			{
				if(_state == ActivationState.Activated)_emailVisible = true;
				// Runs only for an activated license that has no stored license ID yet, so the
				// values are taken from the status text once and read from settings afterwards.
				if(LicenseId == string.Empty && _state == ActivationState.Activated)
				{
					// The text must contain a newline at or after index 10, and the newline must
					// lie at or past index 24. TabletSN is the text from index 24 up to that
					// newline, and LicenseId is everything from 13 characters after it.
					int breakPoint = sn.IndexOf("\n", 10);
					TabletSN = sn.Substring(24, breakPoint - 24);
					LicenseId = sn.Substring(breakPoint + 13);
					// A fixed password is stored together with the parsed values, so later
					// Register calls from UpdateEmail have one.
					Password = "BELROREL";
					Acr.Settings.Settings.Current.Set <string> ("LicenseID",LicenseId);
					Acr.Settings.Settings.Current.Set<string>("Password", Password);
					Acr.Settings.Settings.Current.Set<string>("Email", TabletSN);
				}
			}
			MenuTitle = DaltaNor.Style.StringResources.Licensing ?? "";
			RaisePropertyChanged (() => DaltaNorVisible);
			RaisePropertyChanged (() => EmailVisible);
		}
		#endregion

		#region Presentation Properties
		/// <summary>
		/// Return uses this as its condition to allow leaving the page.
		/// </summary>
		public bool MenuVisible { get { return _state == ActivationState.Activated; } }
		public string MenuTitle { get; set; } = string.Empty;
		public string Status { get { return string.Format (TextResource.LicensePage_StatusID, _status); } }
		public bool EmailVisible { get { return _emailVisible; } }
		public bool ShowOnlineActivation { get { return _mode == ActivationMode.Online; } }
		public bool ShowActivationOptions { get { return _state != ActivationState.Activated; } }
		public bool SelmetraVisible { get { return false; } }
		public bool IsReadOnly { get { return false; } }
		public bool DeviceEulaVisible { get { return false; } }
		public bool DaltaNorVisible { get { return _state != ActivationState.Activated; } }
		public string EditLabel { get { return TextResource.LicensePage_EmailID; } }
		public string DeviceSN { get; set;} = string.Empty;

		public GridLength ButtonHeight {
			get {
				if (Device.Idiom == TargetIdiom.Tablet) { //Tablet
					return new GridLength (0.4, GridUnitType.Star);
				} else { //Phone
					return new GridLength(0.4, GridUnitType.Star);
				}
			}
		}

		public GridLength BottomHeight {
			get {
				if (Device.Idiom == TargetIdiom.Tablet) { //Tablet
					return new GridLength(0.2, GridUnitType.Star);
				} else { //Phone
					return new GridLength(0.2, GridUnitType.Star);
				}
			}
		}
		public bool ShowManualActivation { get { return _mode == ActivationMode.Manual; } }
		/// <summary>
		/// Button2 accepts only these same two states and throws for any other.
		/// </summary>
		public bool TwoButtons { get { return _state == ActivationState.None || _state == ActivationState.Trial; } }
		public string LicenseId { get; set;} = string.Empty;
		public string Password {get; set;} = string.Empty;
		public string EMail {get; set;} = string.Empty;
		public string UserCode1 {get; set;} = string.Empty;
		public string UserCode2 {get; set;} = string.Empty;
		public string Key1 {get; set;} = string.Empty;
		public string Key2 {get; set;} = string.Empty;
		public string TabletSN {get; set;} = string.Empty;
		public string Company {get; set;} = string.Empty;
		public string OptInTxt {get; set;} = string.Empty;
		public string RegisteredTxt {get; set;} = string.Empty;
		private bool _emailVisible;

		public override GridLength MainBodyHeight {
			get {
				if (Device.Idiom == TargetIdiom.Tablet) { //Tablet
					return new GridLength(0.025, GridUnitType.Star);
				} else { //Phone
					return new GridLength(0.04, GridUnitType.Star);
				}
			}
		}

		/// <summary>
		/// When AttributeResources.ShowCheckinButton is false, an activated license hides this
		/// layout, leaving it only for ExpiredTrial. Otherwise it is true for ExpiredTrial and
		/// Activated.
		/// </summary>
		public bool OneButton {
			get {
				if (DaltaNor.Style.AttributeResources.ShowCheckinButton == false)
				{
					if (_state == ActivationState.Activated) return false;
				}	
				return _state == ActivationState.ExpiredTrial || _state == ActivationState.Activated; 
			} 
		}

		/// <summary>
		/// This and ManualChecked are two views of the one _mode field. Setting either one raises
		/// the other's change, so two bound radio buttons stay mutually exclusive.
		/// </summary>
		public bool OnlineChecked
		{
			get { return _mode == ActivationMode.Online; }
			set
			{
				_mode = value ? 
					ActivationMode.Online : ActivationMode.Manual;

				RaisePropertyChanged(() => ManualChecked);
				RaisePropertyChanged(() => ShowOnlineActivation);
				RaisePropertyChanged(() => ShowManualActivation);
			}
		} //Online Activation - Manual Activation Radio Button

		public bool ManualChecked 
		{
			get { return _mode == ActivationMode.Manual; }
			set
			{
				_mode = value ? 
					ActivationMode.Manual : ActivationMode.Online;

				RaisePropertyChanged (() => OnlineChecked);
				RaisePropertyChanged (() => ShowOnlineActivation);
				RaisePropertyChanged (() => ShowManualActivation);
			}
		} //Manual Activation - Online Activation Radio Button

		/// <summary>
		/// Every state except Activated offers activation; Activated offers check-in, matching what
		/// Button1 does.
		/// </summary>
		public string Button1Text
		{
			get 
			{
				switch (_state)
				{
					case ActivationState.None: return TextResource.LicensePage_ActivateLicenseID;
					case ActivationState.Trial: return TextResource.LicensePage_ActivateLicenseID;
					case ActivationState.ExpiredTrial: return TextResource.LicensePage_ActivateLicenseID;
					case ActivationState.Activated: return TextResource.LicenseCheckInID;
				}
				return string.Empty;
			} //Button Name Based On Application State
		}

		public string Button2Text 
		{
			get 
			{
				switch (_state)
				{
					case ActivationState.None: return TextResource.EvaluationID;
					case ActivationState.Trial: return TextResource.EvaluationID;
				}
				return string.Empty;
			} //Button Name Based on Application State
		}

		/// <summary>
		/// The manufacturer name is lowercased and tested against two substrings in order; any
		/// other device gets the generic registration text.
		/// </summary>
		public string LicenseText
		{
			get 
			{ 
				if(DeviceInfo.Hardware.Manufacturer.ToLower ().Contains ("samsung") )
				{
					return TextResource.LicensePage_Samsung_RegistrationTextID;
				} else if(DeviceInfo.Hardware.Manufacturer.ToLower ().Contains ("dell") )
				{
					return TextResource.LicensePage_Dell_RegistrationTextID;
				}else
				{
					return TextResource.LicensePage_RegistrationTextID;
				}
			} //Text Connected to Button Based on OEM

		}
		#endregion

		#region Commands
		public ICommand Button1Command { get; private set;}
		public ICommand Button2Command { get; private set;}
		public ICommand PrivacyCommand { get; private set; }
		public ICommand OrderCommand { get; private set; }
		public ICommand EULACommand { get; private set;}
		public ICommand EULADeviceCommand { get; private set;}
		public ICommand UpdateEmailCommand { get; private set; }
		#endregion

		#region Command Methods
		public override void Active()
		{
			MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Return());
		}
		private void Return()
		{
			// While the license is not activated, back presses are swallowed and the subscription
			// is kept, so the user cannot leave this page.
			if (MenuVisible)
			{
				MessagingCenter.Unsubscribe<App>(this, "BackPressed");
				HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
			}
		}

		/// <summary>
		/// None, Trial and ExpiredTrial all dispatch on the selected mode, and Activated checks the
		/// license in. The final throw is reached only for a value outside the enum.
		/// </summary>
		void Button1()
		{
			switch (_state)
			{
			case ActivationState.None:
				switch (_mode)
				{
				case ActivationMode.Online:
					OnlineActivation ();
					return;
				case ActivationMode.Manual:
					ManualActivation ();
					return;
				default :
					throw new ArgumentOutOfRangeException ();
				}
			case ActivationState.Trial:
			case ActivationState.ExpiredTrial:
				switch (_mode)
				{
				case ActivationMode.Online:
					OnlineActivation ();
					return;
				case ActivationMode.Manual:
					ManualActivation ();
					return;
				default :
					throw new ArgumentOutOfRangeException ();
				}
			case ActivationState.Activated:
				Deactivate ();
				return;
			}

			throw new ArgumentOutOfRangeException();
		} //DaltaNorLicense Button Touch Event

		/// <summary>
		/// Both allowed states start the trial; the throw covers states in which TwoButtons is
		/// false.
		/// </summary>
		void Button2()
		{
			switch (_state)
			{
			case ActivationState.None:
				BeginTrial ();
				break;
			case ActivationState.Trial:
				BeginTrial ();
				break;
			default :
				throw new ArgumentOutOfRangeException ();
			}
		} //Begin Trial Button Touch Event

		/// <summary>
		/// The result of Register is not checked. The e-mail is stored anyway and the status text
		/// is refreshed, so Status shows whatever the manager now reports.
		/// </summary>
		void UpdateEmail()
		{
			INativeServices platformImplementation = DependencyService.Get<INativeServices>();
			DeviceSN = platformImplementation.GetDeviceSN();
			Company = ("belrorel instruments");
			// Convert.ToInt32 throws a FormatException if LicenseId is empty or not a whole
			// number.
			bool flag = _licenseManager.Register(Convert.ToInt32(LicenseId), Password, DeviceSN, Company, TabletSN);
			Acr.Settings.Settings.Current.Set<string> ("Email", TabletSN);
			string sn = String.Empty;
			string state = _licenseManager.RefreshStatus(ref sn);
			_status = sn;
			RaisePropertyChanged (()=> Status);
		}

		/// <summary>
		/// With a device connected, it goes straight to the device explorer. Otherwise it requires
		/// a stored "ModemType", then the DD library file, before rebuilding the home page.
		/// </summary>
		void BeginTrial()
		{
			if (App.ConnectionState) HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
			else
			{
				if (Settings.Current.Contains ("ModemType") == false) 
				{
					HomePage.Instance.SetDetailPage(HomePage.MenuPages.SetupWizard);
					return;
				}
				string ddPath;
				var platformImplementation = DependencyService.Get<IFileServices>();
				ddPath = platformImplementation.ExternalStoragePath + DaltaNor.Style.StringResources.DDLibraryDirectory;
				string ddFile = ddPath + "/DD Library Rev.dvm"; 
				// A missing library file sends the user to the DD library page after an alert,
				// instead of opening the home page.
				if (Acr.IO.FileSystem.Current.AppData.FileExists (ddFile) == false)
				{
					UserDialogs.Instance.Alert (TextResource.DDLibraryErrorTextID, TextResource.DDLibraryErrorID);
					HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
				}else Application.Current.MainPage = new HomePage(HomePage.MenuPages.None);
			}
		} //End Trial Period

		void OnlineActivation()
		{
			// All three fields must be non-empty. LicenseId must also parse as an integer, or
			// Convert.ToInt32 below throws.
			if (LicenseId.Length == 0 || Password.Length == 0 || TabletSN.Length == 0) 
			{
				UserDialogs.Instance.Alert (TextResource.LicensePage_EnterValidDataID, TextResource.LicensePage_ActivationTitleID);
				return;
			}
			bool success = _licenseManager.Activate(Convert.ToInt32(LicenseId), Password, TabletSN);
			INativeServices platformImplementation = DependencyService.Get<INativeServices>();
			DeviceSN = platformImplementation.GetDeviceSN();
			Company = ("ZenroTra");
			// Registration is attempted only when activation succeeded, so success ends true only
			// if both calls return true.
			if(success)success = _licenseManager.Register(Convert.ToInt32(LicenseId), Password, DeviceSN, Company, TabletSN);
			// The entered values are stored whether or not activation succeeded, so the next
			// constructor run prefills them.
			Acr.Settings.Settings.Current.Set <string> ("LicenseID",LicenseId);
			Acr.Settings.Settings.Current.Set<string>("Password", Password);
			Acr.Settings.Settings.Current.Set<string>("Email", TabletSN);
			UserDialogs.Instance.HideLoading();
			if (success)
			{
				// When activation fails, or succeeds while connected, the main page is rebuilt on
				// the licensing page, so a new view model reads the updated state.
				if (App.ConnectionState) Application.Current.MainPage = new HomePage(HomePage.MenuPages.Licensing);
				else
				{
					// Without a connection, it follows the same setup, DD library and home-page
					// sequence as BeginTrial.
					if (Settings.Current.Contains ("ModemType") ==false)
					{
						HomePage.Instance.SetDetailPage(HomePage.MenuPages.SetupWizard);
						return;
					}
					string ddPath;
					var platformImplementation1 = DependencyService.Get<IFileServices>();
					ddPath = platformImplementation1.ExternalStoragePath + DaltaNor.Style.StringResources.DDLibraryDirectory;
					string ddFile = ddPath + "/DD Library Rev.dvm"; 
					if (Acr.IO.FileSystem.Current.AppData.FileExists (ddFile) == false)
					{
						UserDialogs.Instance.Alert (TextResource.DDLibraryErrorTextID, TextResource.DDLibraryErrorID);
						HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
					}else Application.Current.MainPage = new HomePage(HomePage.MenuPages.None);
				}
			}
			else Application.Current.MainPage = new HomePage(HomePage.MenuPages.Licensing);
		} //Activate License and Return to Licensing Page

		void ActivateDisplay()
		{
			UserDialogs.Instance.ShowLoading(TextResource.LicensePage_ActivatingLicenseID);
		}
		void ManualActivation()
		{
		}
		/// <summary>
		/// If Deactivate returns false nothing happens. On success the user gets an OK-only prompt,
		/// since CancelText is empty.
		/// </summary>
		void Deactivate()
		{
			bool result = _licenseManager.Deactivate();
			if (result) 
			{
				UserDialogs.Instance.Confirm (new ConfirmConfig {
					Title = TextResource.LicenseCheckInID,
					CancelText = String.Empty,
					OkText = TextResource.OkID,
					Message = TextResource.LicensePage_CheckInPromptID,
					OnAction = ExitConfirm
				});
			}
		} //License Check-In and End Trial

		/// <summary>
		/// The dialog result is ignored; closing the check-in prompt always shuts the app down
		/// through the native service.
		/// </summary>
		void ExitConfirm(bool exit)
		{
			INativeServices platformImplementation = DependencyService.Get<INativeServices>();
			platformImplementation.Shutdown ();
		}

		/// <summary>
		/// WebViewViewModel is configured through static members before navigation, and ReturnTo
		/// brings the user back to this page.
		/// </summary>
		private void ShowPrivacy()
		{
			WebViewViewModel.Title = TextResource.LicensePage_PrivacyPolicyID;
			WebViewViewModel.Uri = "http://privacy.example/site/privacy/";
			WebViewViewModel.ReturnTo = HomePage.MenuPages.Licensing;
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.WebView);
		} //Load Selmetra Privacy Policy

		private void DaltaNorOrder()
		{
			WebViewViewModel.Title = TextResource.LicensePage_OrderLicenseID;
			WebViewViewModel.Uri = "https://store.example/online_store/devcomdroid/";
			WebViewViewModel.ReturnTo = HomePage.MenuPages.Licensing;
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.WebView);
		} //Load ZenroTra Online Store - From ZenroTra License Agreement

		private void ShowEULA()
		{
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.Eula);
		} //Load ZenroTra License Agreement

		/// <summary>
		/// Switches the detail page to the device-specific license agreement; DeviceEulaVisible is
		/// always false, so this runs only if the command is bound elsewhere.
		/// </summary>
		private void ShowDeviceEULA()
		{
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.EulaSamsung);
		} //Load Samsung License Agreement
		#endregion
	}
}
