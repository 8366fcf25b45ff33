/*
 * Backs a page that names a PDF report, gathers technician, notes, header and footer text, and
 * starts a configuration save on the connected device. The constructor restores the four text
 * fields from Acr.Settings. Active builds a new timestamped FileLocation and subscribes to the
 * app's "BackPressed" message. PDFCommand runs CreatePDF, which asks before overwriting an
 * existing file and then hands off to ExitConfirm. ExitConfirm stores the fields for next time
 * and, only while connected, navigates to the device explorer and starts its config save.
 */
using System;
using System.Windows.Input;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.Views;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
	public class DocumentViewModel : BaseMenuPageViewModel
	{
		/// <summary>
		/// Set by every constructor call, so it always points at the most recently created
		/// instance.
		/// </summary>
		public static DocumentViewModel Instance;
		#region Field Data

		#endregion

		#region Construction
		public string FileLocation {get; set;} = string.Empty; //Default File Location
		public string Tech {get; set;} = string.Empty; //Default Technician Name
		public string Notes {get; set;} = string.Empty; //Text from Notes Box
		public string Header {get; set;} = string.Empty; //Default Document Title
		public string Footer {get; set;} = string.Empty; //Default File Name
		public string Status {get; set;} = string.Empty;
		/// <summary>
		/// FileLocation is not restored here even though SavePDFInfo stores it, because Active
		/// always replaces it with a fresh timestamped name.
		/// </summary>
		public DocumentViewModel ()
		{
			Instance = this;
			if(Acr.Settings.Settings.Current.Contains("Tech")) Tech = Acr.Settings.Settings.Current.Get<string>("Tech");
			if(Acr.Settings.Settings.Current.Contains("Notes")) Notes = Acr.Settings.Settings.Current.Get<string>("Notes");
			if(Acr.Settings.Settings.Current.Contains("Header")) Header = Acr.Settings.Settings.Current.Get<string>("Header");
			if(Acr.Settings.Settings.Current.Contains("Footer")) Footer = Acr.Settings.Settings.Current.Get<string>("Footer");
			PDFCommand = new Command(CreatePDF);
		}

		#endregion

		#region Presentation Properties
		/// <summary>
		/// This is not refreshed when the connection changes; Active raises the change for it and
		/// ButtonTextColor each time the page is shown.
		/// </summary>
		public bool ButtonEnabled { get { return App.ConnectionState; } } //Connected to device
		public Color ButtonTextColor { get { return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; } }
		public override GridLength MainBodyHeight { get { return new GridLength(0.8, GridUnitType.Star); } }

		/// <summary>
		/// Width1 to Width6 are star weights for one grid row. They add up to 1.0 on desktop and
		/// 0.98 elsewhere, so on a phone Width4 gets 0.649 / 0.98, about 66% of the width.
		/// </summary>
		public GridLength Width1 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.05, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.03, GridUnitType.Star);
				}
			}
		}

		public GridLength Width2 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.3, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.27, GridUnitType.Star);
				}
			}
		}

		public GridLength Width3 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.01, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.0005, GridUnitType.Star);
				}
			}
		}

		public GridLength Width4 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.58, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.649, GridUnitType.Star);
				}
			}
		}

		public GridLength Width5 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.01, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.0005, GridUnitType.Star);
				}
			}
		}

		public GridLength Width6 {
			get {
				if (Device.Idiom == TargetIdiom.Desktop) { //Desktop
					return new GridLength(0.05, GridUnitType.Star);
				} else { //Phone and Tablet
					return new GridLength(0.03, GridUnitType.Star);
				}
			}
		}
		#endregion

		#region Commands
		public ICommand PDFCommand { get; private set; }
		#endregion

		#region Command Methods
		/// <summary>
		/// Called each time the page becomes the detail page, so every visit produces a new default
		/// file name.
		/// </summary>
		public override void Active()
		{
			DateTime now = DateTime.Now;
			// The format pads each part to a fixed width: month 3 becomes "03", and the time
			// 9:05:07 becomes "090507".
			string date = String.Format ("{0:0000}{1:00}{2:00}", now.Year, now.Month, now.Day);
			string time = String.Format ("{0:00}{1:00}{2:00}", now.Hour, now.Minute, now.Second);
			// The result is a path fragment without an extension; CreatePDF adds the storage root
			// in front and ".pdf" at the end.
			FileLocation = StringResources.DocumentDeviceDirectory + App.Hart.Tag + "_" + date + "_" + time ; 
			RaisePropertyChanged(() => FileLocation);
			// The subscription is removed again by Return or by a confirmed ExitConfirm while
			// connected.
			MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Return());
			RaisePropertyChanged(() => ButtonEnabled);
			RaisePropertyChanged(() => ButtonTextColor);
		}

		private void Return()
		{
			MessagingCenter.Unsubscribe<App>(this, "BackPressed");
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
		}

		void CreatePDF()
		{
			string path;
			var platformImplementation = DependencyService.Get<IFileServices>();
			path = platformImplementation.ExternalStoragePath;
			// The full path is the platform external storage path, then FileLocation, then ".pdf".
			string file = path + FileLocation + ".pdf"; 
			// If the file already exists, the dialog passes the user's Yes or No to ExitConfirm.
			// Otherwise it proceeds as if Yes had been chosen.
			if (Acr.IO.FileSystem.Current.AppData.FileExists (file))
			{
				UserDialogs.Instance.Confirm (new ConfirmConfig {
					Title = TextResources.TextResource.FileOverwriteID,
					CancelText = TextResources.TextResource.NoID,
					OkText = TextResources.TextResource.YesID,
					Message = TextResources.TextResource.FileExistID,
					OnAction = ExitConfirm
				});
			}
			else
			{
				ExitConfirm(true);
			}
		}	

		void SavePDFInfo()
		{
			// Save FileLocation, Tech, Notes, Title, and File Name for next PDF
			Acr.Settings.Settings.Current.Set <string> ("FileLocation",FileLocation);
			Acr.Settings.Settings.Current.Set<string>("Tech", Tech);
			Acr.Settings.Settings.Current.Set<string>("Notes", Notes);
			Acr.Settings.Settings.Current.Set<string>("Header", Header);
			Acr.Settings.Settings.Current.Set<string>("Footer", Footer);
		}
		/// <summary>
		/// A false value (No on the overwrite prompt) does nothing, so the page stays open with the
		/// name unchanged.
		/// </summary>
		void ExitConfirm(bool exit)
		{
			if (exit) 
			{
				// Settings are saved before the connection check, so they persist even when the
				// user is only shown the connect-to-device alert.
				SavePDFInfo ();
				if (App.ConnectionState) {
					// The flag on App.Hart is set before navigation and before ExecuteConfigSave
					// is started on the shared DeviceExplorerViewModel instance.
					App.Hart.bConfigSave = true;
					MessagingCenter.Unsubscribe<App>(this, "BackPressed");
					HomePage.Instance.SetDetailPage (HomePage.MenuPages.DeviceExplorer);
					DeviceExplorerViewModel.Instance.ExecuteConfigSave ();
				}else UserDialogs.Instance.Alert (TextResources.TextResource.ConnectToDeviceID);
			}
		}
		#endregion
	}
}
