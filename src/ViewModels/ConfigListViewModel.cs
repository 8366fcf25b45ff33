/*
 * Builds one list of configuration records from a cloud service, reached through INativeServices,
 * and from a local database file, then lets the user open, upload, download or delete them. Active
 * reads the Cloud setting and calls Update; Update logs in, checks the subscription, gathers the
 * user's own and group members' cloud configs, appends the local entries, and merges rows that
 * share a file name into one row marked as both. Button1 switches manage mode, while Button2,
 * FileCommand, DeleteCommand and the picker callbacks run single or bulk transfers and deletes,
 * and most of them finish by calling Update again. The _userStatus flag that Update sets decides
 * whether CloudDelete and ConfigUpload may run, and tempItem carries a row from DeleteConfig to
 * the picker callback. The local database holds one JSON object per line, with a leading comma on
 * every line after the first, and Update wraps it into an array before parsing.
 */
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.TextResources;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using Acr.Settings;
using Acr.UserDialogs;
using Acr.IO;
using System;
using System.Windows.Input;
using System.Text;

namespace DaltaNor.ViewModels
{
	/// <summary>
	/// Screen model for the configuration list. Each constructor call overwrites the static
	/// Instance, and DirFile.DirectionImage reads bCloud through it, so the row images follow the
	/// most recently built instance.
	/// </summary>
	public class ConfigListViewModel : BaseMenuPageViewModel
    {
		//necessary properties
		//static reference to the instance
		public static ConfigListViewModel Instance;

		private static ImageSource _localandcloudImage = ImageSource.FromFile(ImageResources.LocalandCloud);
		private static ImageSource _deleteImage = ImageSource.FromFile(ImageResources.Delete);
		private static ImageSource _uploadImage = ImageSource.FromFile(ImageResources.Upload);
		private static ImageSource _downloadImage = ImageSource.FromFile(ImageResources.Download);

		private ObservableCollection<DirFile> _items;
		private DirFile _selectedItem;
		private string databasePath;
		private string filePath;
		private bool _manageMode = false;   //show download/upload buttons if false, show delete button if true
		/// <summary>
		/// Set true in only one place, inside Update, when the license response's cloud field is
		/// "Active". CloudDelete and ConfigUpload refuse to run while it is false. Update does not
		/// reset it when Cloud is off, so it keeps its earlier value.
		/// </summary>
		private bool _userStatus = false;
		/// <summary>
		/// Refreshed on every Active. FileCommand, Button2, Update and DirFile.DirectionImage all
		/// read it.
		/// </summary>
		private bool bCloud = false;    //local settings cloud toggle
		

		/// <summary>
		/// The order is part of the contract: AllOptionPickerOk treats index 0 as upload, 1 as
		/// download and 2 as delete.
		/// </summary>
		private readonly string[] _selectAllOptions = { "Upload All", "Download All", "Delete All"};
		/// <summary>
		/// Given to the pickers as both the starting index and the original value.
		/// </summary>
		private byte _allOption;

		/// <summary>
		/// DeleteOptionPickerOk reads index 0 as cloud, 1 as local and 2 as both, so the entries
		/// must stay in this order.
		/// </summary>
		private readonly string[] _deleteOptions = { "Cloud Only", "Local Only", "Both" };
		/// <summary>
		/// Bulk deletes offer only one location at a time. DeleteAllOptionPickerOk treats 0 as
		/// cloud and 1 as local.
		/// </summary>
		private readonly string[] _deleteAllOptions = { "Cloud Only", "Local Only" };
		private byte _deleteOption;

		/// <summary>
		/// Working row shared between steps. DeleteConfig stores the row here before showing the
		/// picker so that DeleteOptionPickerOk can act on it, and the bulk loops overwrite it with
		/// a copy on each pass.
		/// </summary>
		public DirFile tempItem;

		public ConfigListViewModel() : base()
		{
			_items = new ObservableCollection<DirFile>();
			Instance = this;
			BackCommand = new Command(Back);
			Button1Command = new Command(Button1);
			Button2Command = new Command(Button2);
			_manageMode = false;
			UpdateList = true;
			bCloud = false;

			//store databasePath (used for iOS)
			//Build the path for both iOS and Android (both have /ZenroTra/ext)
			IFileServices fileServices = DependencyService.Get<IFileServices>();
			// The database folder is the external storage path plus a fixed subfolder.
			// ConfigurationData.txt and the temporary files beside it are all built from
			// databasePath.
			var path = fileServices.ExternalStoragePath;
			databasePath = path + "/ZenroTra/";
					
			//set selection null
			_selectedItem = null;
			// Items is still empty at this point. Active fills it later through Update.
			RaisePropertyChanged(() => Items);
		}

		//setup table column widths based on device type
		public GridLength Width1
		{
			// Star widths of the five header columns; they add up to 1.0 on both idioms. Tablet:
			// 0.05+0.25+0.3+0.25+0.15. Phone: 0.06+0.2+0.35+0.24+0.15. DirFile returns the same
			// values, so the row columns line up under the header.
			get
			{
				return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.06, GridUnitType.Star);
			}
		}
		public GridLength Width2
		{
			get
			{
				return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.25, GridUnitType.Star) : new GridLength(0.2, GridUnitType.Star);
			}
		}
		public GridLength Width3
		{
			get
			{
				return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.3, GridUnitType.Star) : new GridLength(0.35, GridUnitType.Star);
			}
		}
		public GridLength Width4
		{
			get
			{
				return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.25, GridUnitType.Star) : new GridLength(0.24, GridUnitType.Star);
			}
		}
		public GridLength Width5
		{
			get
			{
				return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.15, GridUnitType.Star) : new GridLength(0.15, GridUnitType.Star);
			}
		}

		public ObservableCollection<DirFile> Items
		{
			get { return _items; }
		}

		public DirFile Item
		{
			get
			{
				// Only non-null in normal mode, between a tap and the next Update, which clears
				// it.
				return _selectedItem;
			}
			set
			{
				// In manage mode, row taps are ignored here. Actions go through FileCommand and
				// DeleteCommand instead. A cleared selection opens nothing either.
				if (_manageMode || value == null)
				{
					_selectedItem = null;
				}
				else
				{
					
					// Drops the hardware back handler before leaving the page, so a back press on
					// the detail page no longer runs this page's Back.
					MessagingCenter.Unsubscribe<App>(this, "BackPressed");
					_selectedItem = value;
					HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigDetail);

					// Copies the tapped row into the detail view model singleton field by field.
					// After this, the detail page no longer depends on this list.
					ConfigDetailViewModel.Instance.Tag = _selectedItem.Tag;
					ConfigDetailViewModel.Instance.LongTag = _selectedItem.LongTag;
					ConfigDetailViewModel.Instance.DeviceType = _selectedItem.DeviceModel;
					ConfigDetailViewModel.Instance.Date = _selectedItem.Date;
					ConfigDetailViewModel.Instance.FileName = _selectedItem.FileName;
					ConfigDetailViewModel.Instance.Notes = _selectedItem.Notes;
					// The header reads as the localized label, the row index, then the tag with
					// the date in brackets. For example, Index "03", Tag "PT-1" and date "X" give
					// "<label> 03: PT-1 (X)".
					ConfigDetailViewModel.Instance.CurrentConfig = TextResource.ConfigListPage_ConfigID + " " + _selectedItem.Index + ": " + _selectedItem.Tag + " (" + _selectedItem.Date + ")";
					ConfigDetailViewModel.Instance.Cloud = _selectedItem.Cloud;
					// For local-only rows this is "0", because Update gives local entries a
					// CloudIndex of "0".
					ConfigDetailViewModel.Instance.ConfigID = _selectedItem.CloudIndex;

					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.Tag);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.LongTag);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.DeviceType);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.Date);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.FileName);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.Notes);
					ConfigDetailViewModel.Instance.RaisePropertyChanged(() => ConfigDetailViewModel.Instance.CurrentConfig);
					// Lets the next Active, when the user returns from the detail page, keep the
					// current list instead of rebuilding it. Active sets the flag back to true
					// straight away, so only one return skips the reload.
					UpdateList = false;
				}
			}

		}

		public bool BackVisible
		{
			get;
			private set;
		}

		public bool ButtonEnabled
		{
			get
			{
				return true;    //button behavior is dependent on manage mode setting
			}
		}

		public Color ButtonTextColor
		{
			get
			{
				// ButtonEnabled is fixed at true, so this always returns the enabled text color.
				return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
			}
		}

		public override GridLength MainBodyHeight
		{
			get
			{
				// The phone gets a slightly shorter body (0.80 star) than other idioms (0.83
				// star).
				return (Device.Idiom == TargetIdiom.Phone) ? new GridLength(0.80, GridUnitType.Star) : new GridLength(0.83, GridUnitType.Star);
			}
		}

		public bool ManageMode
		{
			get
			{
				return _manageMode;
			}
		}

		public bool UpdateList
		{
			get;
			set;
		}

		public string Button1Text
		{
			get
			{
				// In normal mode the label invites entering manage mode; in manage mode it offers
				// leaving it. Button1 flips the flag either way.
				return _manageMode ? "Select" : "Manage";
			}
		}

		public string Button2Text
		{
			get
			{
				// "All" goes with Button2's bulk branch and "Browse" with its page navigation.
				return _manageMode ? "All" : "Browse";
			}
		}
		public string HeaderTxt
		{
			get
			{
				// The header of the last column switches between the transfer/delete function and
				// the storage location, shortened on phones.
				if (Device.Idiom == TargetIdiom.Tablet)
					return _manageMode ? "Function" : "Location";
				else
					return _manageMode ? "Fcn" : "Loc";
			}
		}
		public ICommand BackCommand
		{
			get;
			private set;
		}
		public ICommand Button1Command
		{
			get;
			private set;
		}
		public ICommand Button2Command
		{
			get;
			private set;
		}

		public ICommand DeleteCommand
		{
			get
			{
				// The getter builds a new Command on each read. The bound row's DirFile arrives as
				// the parameter, and a tap outside manage mode does nothing.
				return new Command((object e) =>
				{
					var item = e as DirFile;
					if (_manageMode)
						ConfirmDelete(item, null);
				});
			}
			private set
			{
			}
		}

		/// <summary>
		/// Asks before deleting the configuration; after a yes the delete starts and deleted runs.
		/// </summary>
		public void ConfirmDelete(DirFile item, Action deleted)
		{
			ConfirmConfig text = new ConfirmConfig()
			{
				Title = "Configuration Delete",
				CancelText = TextResource.NoID,
				OkText = TextResource.YesID,
				Message = "Are you sure?",
				OnAction = (exit) => {
					// ExitConfirm starts DeleteConfig, which is async void and is not awaited.
					// Because of that, deleted can run before a cloud delete or the list refresh
					// has finished.
					ExitConfirm(exit, item);
					if (exit)
						deleted?.Invoke();
				}
			};
			UserDialogs.Instance.Confirm(text);
		}

		public ICommand FileCommand
		{
			get
			{
				// Runs only in manage mode with cloud enabled. A cloud-only row is downloaded and
				// a local-only row is uploaded, and either call shows its own alert and refreshes
				// on success. Rows stored in both places do nothing here.
				return new Command((object e) =>
				{
					var item = e as DirFile;
					if (_manageMode)
					{
						if (item.Cloud && !item.Local && bCloud)
						{
							ConfigDownload(item, false);
						}
						else if (item.Local && !item.Cloud && bCloud)
						{
							ConfigUpload(item, false);
						}
					}
				});
			}
			private set
			{
			}
		}

		public override void Active()
		{
			//preset cloud button status from local settings
			byte cloud;
			// A missing Cloud key counts as 0, which means cloud off.
			if (Settings.Current.Contains("Cloud"))
				cloud = Settings.Current.Get<byte>("Cloud", 0);
			else
				cloud = 0;
			bCloud = cloud != 0;

			//Update necessary?
			if (UpdateList)
				Update();

			// The skip set by the Item setter lasts for exactly one activation.
			UpdateList = true;

			//monitor back button device back button presses
			MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => {
				Back();
			});
		}

		public override void Inactive()
		{
			// Pairs with the subscription made in Active, so back presses reach this page only
			// while it is active.
			MessagingCenter.Unsubscribe<App>(this, "BackPressed");
		}

		/// <summary>
		/// Rebuilds Items in stages: cloud login and license check, the user's own cloud configs,
		/// group members' configs, then local entries, followed by merging duplicates and
		/// renumbering. It is async void, so callers continue before the list is ready.
		/// </summary>
		private async void Update()
		{

			var native = DependencyService.Get<INativeServices>();
			// Clearing first means the bound list stays empty until the rebuild finishes.
			_items.Clear();
			UserDialogs.Instance.ShowLoading("Generating list...");
			bool cloudEnabled = false;
			int index = 0;
			bool isConnected = native.GetIsConnected();

			//start by generating Cloud configs list if necessary
			if (bCloud && !isConnected)
			{
				// When cloud is on but the device is offline, only an alert is shown and the
				// method goes on with local entries.
				UserDialogs.Instance.Alert("Cloud not available, local files only", TextResource.ConfigListPage_ConfigErrorID);
			}
			else if (bCloud)
			{
				// A missing setting leaves an empty string. Trimming the values before the calls
				// means stray spaces in Settings do not break the login.
				string User = string.Empty;
				string Pw = string.Empty;
				if (Settings.Current.Contains("UserEmail"))
					User = Settings.Current.Get<string>("UserEmail");
				if (Settings.Current.Contains("UserPassword"))
					Pw = Settings.Current.Get<string>("UserPassword");
				string LicenseID = string.Empty;
				string LicensePW = string.Empty;
				if (Settings.Current.Contains("LicenseID"))
					LicenseID = Settings.Current.Get<string>("LicenseID");
				if (Settings.Current.Contains("Password"))
					LicensePW = Settings.Current.Get<string>("Password");
				User = User.Trim();
				Pw = Pw.Trim();
				string result = string.Empty;
				string userID = string.Empty;

				result = await Task.Run<string>(() => native.GetUserAsync(User, Pw, ""));
				// Success is judged by a text search for an empty errors array, not by parsing.
				// "0" is treated as a separate failure with a generic message.
				if (!result.Contains("errors\":[]"))
				{
					cloudEnabled = false;
					_userStatus = false;
					if (result != "0")
					{
						var startpoint = result.IndexOf("errors\":[");
						var endpoint = startpoint < 0 ? -1 : result.IndexOf("],", startpoint + 9);
						// The text between `errors":["` and the next `],` is cut out without its
						// quotes. For example, `{"errors":["Bad login"],...}` gives `Bad login`.
						// If either marker is missing, endpoint ends up before startpoint+11 and
						// the whole response is shown instead.
						var error = endpoint < startpoint + 11 ? result : result.Substring(startpoint + 10, endpoint - startpoint - 11);
						UserDialogs.Instance.Alert(error, TextResource.ConfigListPage_ConfigErrorID);
					}
					else
					{
						UserDialogs.Instance.Alert("User Cloud Login Failed", TextResource.ConfigListPage_ConfigErrorID);
					}
				}
				else
				{
					//deserialize
					UserData userData = JsonConvert.DeserializeObject<UserData>(result);

					// Cloud is enabled only when the returned email matches the trimmed user name
					// exactly, with case-sensitive string equality.
					if (userData.DataData.Email == User)
						cloudEnabled = true;

					if (cloudEnabled)
					{
						//check license status
						result = await Task.Run<string>(() => native.CheckCloudLicenseAsync(User, Pw, LicenseID, LicensePW));
						if (!result.Contains("errors\":[]"))
						{
							_userStatus = false;
							var startpoint = result.IndexOf("errors\":[");
							var endpoint = result.IndexOf("],", startpoint + 9);
							// Uses the same slicing as in the login branch: the first error text
							// without its surrounding quotes.
							var error = result.Substring(startpoint + 10, endpoint - startpoint - 11);
							UserDialogs.Instance.Alert(error, "User Management");
						}
						else
						{
							LicenseData LicenseData = JsonConvert.DeserializeObject<LicenseData>(result);
							// Any cloud value other than exactly "Active" leaves the subscription
							// inactive.
							if (LicenseData.DataData3.Cloud == "Active")
							{
								_userStatus = true;
							}
							else
							{
								_userStatus = false;
							}
						}
						if (!_userStatus)
						{
							string eR = "Subscription Error, only showing configs for this user";
							UserDialogs.Instance.Alert(eR, TextResource.ConfigListPage_ConfigErrorID);
						}
						
					}
				}

				//Cloud Configs (model users only access their own configs)
				result = await Task.Run<string>(() => native.GetConfigurationListAsync(User, Pw));
				// The list is requested even after a failed login, but it is parsed only when
				// cloudEnabled is true and the response does not contain the "0 Configs Found"
				// marker.
				if (result.Contains("\"0 Configs Found") || !cloudEnabled)
				{
					;
				}
				else
				{
					CloudConfigs cloudConfigs = JsonConvert.DeserializeObject<CloudConfigs>(result);

					int sIndex = 0;


					//since user can only access their own configs via HART-APP, we can just store the identified userID and check it for friends with configs
					userID = cloudConfigs.DataData[0].UserId.ToString();
					// Configs missing any of the txt, pdf or dc files are skipped and do not use
					// up an index number.
					for (int c = 0; c < cloudConfigs.DataData.Count; c++)
					{
						//only add file if it has all 3 files
						if (cloudConfigs.DataData[c].FileTypes.Txt && cloudConfigs.DataData[c].FileTypes.Pdf && cloudConfigs.DataData[c].FileTypes.Dc)
						{

							// The date keeps only the text before its first space.
							sIndex = cloudConfigs.DataData[c].Date.IndexOf(' ');
							var tempDate = cloudConfigs.DataData[c].Date.Substring(0, sIndex);

							// Own cloud rows: the cloud flag is true, the local flag false, and
							// CloudIndex is the server config id. The index is padded to two
							// digits, so 7 becomes "07".
							_items.Add(new DirFile(
								index.ToString("D2"),
								cloudConfigs.DataData[c].Tag,
								cloudConfigs.DataData[c].LongTag,
								cloudConfigs.DataData[c].Model,
								tempDate,
								cloudConfigs.DataData[c].FileName,
								cloudConfigs.DataData[c].Notes,
								true,
								cloudConfigs.DataData[c].Id.ToString(),
								false));
							index++;
						}
					}
				}
				// Group members' configs are fetched only when the subscription is active.
				if (_userStatus)
				{
					//friends configs
					result = await Task.Run<string>(() => native.GetGroupMembersAsync(User, Pw));
					if (!result.Contains("errors\":[]"))
					{
						// Any error response is folded into the "0" sentinel, and the group step
						// is then skipped.
						result = "0";
					}

					if (result != "0")
					{
						CloudUsers cloudFriends = JsonConvert.DeserializeObject<CloudUsers>(result);
						string friendConfigs = string.Empty;
						for (int t = 0; t < cloudFriends.DataData.Count; t++)
						{
							var friendID = cloudFriends.DataData[t].UserId.ToString();
							//Don't get friendc configs if same userID is shared twice (seen in testing)
							if (friendID != userID)
							{
								// Uses the signed-in user's credentials plus the member's id. A
								// member whose id equals the user's own is skipped.
								friendConfigs = await Task.Run<string>(() => native.GetConfigurationListAsync(User, Pw, friendID));

								if (!friendConfigs.Contains("errors\":[]"))
								{
									friendConfigs = "0";
								}
							}
							else
							{
								friendConfigs = "0";
							}
							if (friendConfigs != "0")
							{
								//get friend configs
								//deserialize
								CloudConfigs2 friendConfigL = JsonConvert.DeserializeObject<CloudConfigs2>(friendConfigs);
								int sIndex = 0;
								for (int y = 0; y < friendConfigL.DataData.Count; y++)
								{
									//only add file if it has all 3 files
									if (friendConfigL.DataData[y].FileTypes.Txt && friendConfigL.DataData[y].FileTypes.Pdf && friendConfigL.DataData[y].FileTypes.Dc)
									{
										sIndex = friendConfigL.DataData[y].Date.IndexOf(' ');
										var tempDate = friendConfigL.DataData[y].Date.Substring(0, sIndex);

										_items.Add(new DirFile(
											index.ToString("D2"),
											friendConfigL.DataData[y].Tag,
											friendConfigL.DataData[y].LongTag,
											friendConfigL.DataData[y].Model,
											tempDate,
											friendConfigL.DataData[y].FileName,
											friendConfigL.DataData[y].Notes,
											true,
											friendConfigL.DataData[y].Id.ToString(),
											false));
										index++;
									}
								}  //end friends configs
							}   //end friend config
						} //end users
					} //end results
				}//end userstatus
			}   //end model configs

			//local configs
			bool localFileExists = FileSystem.Current.AppData.FileExists(databasePath + "ConfigurationData.txt");

			// With no cloud rows and no database file, the loading dialog is hidden, an alert is
			// shown, and the method returns with Items empty.
			if (!localFileExists && index == 0)
			{
				UserDialogs.Instance.HideLoading();
				UserDialogs.Instance.Alert(TextResource.ConfigListPage_NoConfigsID, TextResource.ConfigListPage_ConfigErrorID);
				return;
			}
			else if (localFileExists)
			{
				// The whole database file is read into one string held in filePath.
				var fin = new StreamReader(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenRead());
				//check for old, single list version and replace
				bool bfRead = false;
				filePath = fin.ReadToEnd();
				if (filePath == "") //0 length file is OK
				{
					UserDialogs.Instance.HideLoading();
					UserDialogs.Instance.Alert(TextResource.ConfigListPage_NoConfigsID, TextResource.ConfigListPage_ConfigErrorID);
					return;
				}
				else if (filePath.Substring(0, 1) != "{")
				{
					// A first character other than '{' marks the older comma-separated format. The
					// reader is closed before UpdateDB rewrites the file, and the file is then
					// read again in the new format.
					fin.Dispose();
					UpdateDB();
					bfRead = true;
				}
				if (bfRead)
				{
					fin = new StreamReader(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenRead());
					filePath = fin.ReadToEnd();
				}
				// The stored lines look like `{A}` followed by `,{B}`. Wrapping them gives
				// `{"configDBData":[{A},{B}]}` and removing newlines makes one JSON text, so the
				// leading-comma rule kept by the writers is required for this to parse.
				filePath = filePath.Insert(0, "{\"configDBData\":[");
				filePath += "]}";
				filePath = filePath.Replace(Environment.NewLine, "");

				var configFile = JsonConvert.DeserializeObject<ConfigListLocal>(filePath);
				for (int i = 0; i < configFile.configDBData.Count; i++)
				{
					// Keeps only the part after the last '/', so "/x/y/cfg1" becomes "cfg1".
					int nameIndex = configFile.configDBData[i].filename.LastIndexOf('/');
					var nameOnly = configFile.configDBData[i].filename.Substring(nameIndex + 1);
					//fix possible BOM issue from old builds
					if (configFile.configDBData[i].tag.IndexOf('\uFEFF') == 0)
						configFile.configDBData[i].tag = configFile.configDBData[i].tag.Substring(1);

					// Local rows: the cloud flag is false, CloudIndex is "0" and the local flag is
					// true. Their numbering continues after the cloud rows.
					_items.Add(new DirFile(
						index.ToString("D2"),
						configFile.configDBData[i].tag,
						configFile.configDBData[i].longtag,
						configFile.configDBData[i].model,
						configFile.configDBData[i].date,
						nameOnly,
						configFile.configDBData[i].notes,
						false,
						"0",
						true
					));
					index++;
				}
				fin.Dispose();
				fin = null;
				configFile = null;
			}

			//sync local records (could be deleted in background from Acr.IO)
			//build temp list
			var tempItems = _items.OrderBy(o => o.FileName).ToList();
			//copy over values verifying existence of both local and cloud files
			for (int q = 0; q < tempItems.Count; q++)
				tempItems[q].ManageMode = _manageMode;

			// Merges the cloud and local copies of the same file. OrderBy is stable and cloud rows
			// were added first, so within an equal-name pair the cloud row sits at k-1 and the
			// local row at k.
			string fileName = string.Empty;
			string tempfileName = string.Empty;
			bool cloud = false;
			bool local = false;
			// Walks down from the end. When row k has exactly one of the two flags and the same
			// name as row k-1, row k becomes the combined row and row k-1 is dropped. A combined
			// row has both flags set, so on the next step it cannot merge again.
			for (int k = tempItems.Count - 1; k > 0; k--)
			{
				//strip base path from fileName for compare
				fileName = tempItems[k].FileName.Replace(databasePath, "");
				tempfileName = tempItems[k - 1].FileName.Replace(databasePath, "");
				cloud = tempItems[k].Cloud;
				local = tempItems[k].Local;

				//identify duplicates - remove and set both (cloud can be 0 and local 2 and still match)
				if (fileName == tempfileName && !(cloud == local))	//local&Cloud files exist 
				{
					tempItems[k].Cloud = true;
					tempItems[k].Local = true;
					tempItems[k].Image = _localandcloudImage;
					//fix firmware versions with no config ID bug (cloud
					if (tempItems[k].CloudIndex == "0")
						tempItems[k].CloudIndex = tempItems[k - 1].CloudIndex;
					tempItems.RemoveAt(k - 1);
					
				}
			}

			//sort
			var sortedItems = tempItems.OrderBy(o => o.Index).ToList();
			// Rows are put back in their order of addition and renumbered from "00", so merges
			// leave no gaps in the numbering.
			_items.Clear();
			index = 0;
			foreach (var item in sortedItems)
			{
				item.Index = index.ToString("D2");
				_items.Add(item);
				index++;
			}

			
			// The selection is cleared so that the next tap always goes through the Item setter.
			_selectedItem = null;
			RaisePropertyChanged(() => Items);
			RaisePropertyChanged(() => BackVisible);
			RaisePropertyChanged(() => ButtonEnabled);
			RaisePropertyChanged(() => ButtonTextColor);

			UserDialogs.Instance.HideLoading();
			//check results, GetUserAsync fails silently (or returns "0" if no result)
			//should not be logged in if settings were changed
			if (bCloud)
			{
				// The closing alert tells apart a failed login and an inactive subscription. It
				// appears only when cloud is on.
				if (!cloudEnabled)
					UserDialogs.Instance.Alert("Cloud enabled, but login failed.  Check User data in Settings", TextResource.ConfigListPage_ConfigErrorID);
				else
				{
					if (!_userStatus)
						UserDialogs.Instance.Alert("Cloud enabled, but Cloud subscription inactive", TextResource.ConfigListPage_ConfigErrorID);
				}
			}
		}

		void Back()
		{
			
			// Unsubscribes before switching pages, the same as the Item setter does.
			MessagingCenter.Unsubscribe<App>(this, "BackPressed");
			HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
		}
		

		async void Button2()
		{
			if (_manageMode)
			{
				// With cloud on, a picker offers upload, download or delete for everything. With
				// cloud off, the only bulk action is confirming the deletion of every local entry.
				if (bCloud)
				{
					var action = new PickerPopupViewModel()
					{
						ID = 0,
						OriginalValue = _allOption,
						Items = _selectAllOptions.ToList(),
						Index = _allOption,
						Title = "Select operation",
						OkAction = AllOptionPickerOk,
						CancelAction = AllOptionPickerCancel
					};
					var pickerPopup = new PickerPopup(action);

					await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
				}
				else
				{
					ConfirmConfig text;
					text = new ConfirmConfig()
					{
						Title = "Delete All Configurations",
						CancelText = TextResource.NoID,
						OkText = TextResource.YesID,
						Message = "Are you sure?",
						OnAction = (exit) => {
							ExitConfirmDelete(exit);
						}
					};
					UserDialogs.Instance.Confirm(text);
				}
			}
			else
			{
				//Browse, if no Browse flag, add
				MessagingCenter.Unsubscribe<App>(this, "BackPressed");
				// Outside manage mode this button only navigates to the browse page.
				HomePage.Instance.SetDetailPage(HomePage.MenuPages.BrowseFileSelect);
			}
		}

		void ExitConfirmDelete(bool exit)
		{
			// Answering No leaves everything unchanged.
			if (!exit)
				return;

			UserDialogs.Instance.ShowLoading("Deleting files...");
			var tempItems = _items.OrderBy(o => o.Index).ToList();
			for (int q = 0; q < tempItems.Count; q++)
			{
				// Every row, whatever its location, is passed as a local-only copy with messages
				// suppressed, so one summary alert and one Update follow the loop.
				tempItem = new DirFile("0", tempItems[q].Tag, tempItems[q].LongTag, tempItems[q].DeviceModel, tempItems[q].Date, tempItems[q].FileName, tempItems[q].Notes, false, "0", true);
				//delete local
				LocalDelete(tempItem, true);
			}
			UserDialogs.Instance.HideLoading();
			UserDialogs.Instance.Alert("Deletes successful", "Configuration Management");
			Update();
		}

		async void AllOptionPickerOk(uint id, uint index)
		{
			// The picker is closed before any work starts, so the loading dialog is not hidden
			// behind it.
			await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

			if (index == 0)
            {
				var native = DependencyService.Get<INativeServices>();
				if (!native.GetIsConnected())
				{
					UserDialogs.Instance.Alert("Cloud not available, Upload not possible", TextResource.ConfigListPage_ConfigErrorID);
					return;
				}
				//upload all
				UserDialogs.Instance.ShowLoading("Uploading files...");
				var tempItems = _items.OrderBy(o => o.Index).ToList();
				bool success = true;
				for (int i = 0; i < tempItems.Count; i++)
				{
					// Only local-only rows are uploaded. The first failure stops the loop, and the
					// rows after it are not tried.
					if (tempItems[i].Local == true && tempItems[i].Cloud == false)
					{
						// The copy is built with CloudIndex "0". ConfigUpload gets a fresh server
						// id from AddConfigurationAsync anyway.
						tempItem = new DirFile("0", tempItems[i].Tag, tempItems[i].LongTag, tempItems[i].DeviceModel, tempItems[i].Date, tempItems[i].FileName, tempItems[i].Notes, false, "0", true);
						success = await ConfigUpload(tempItem, true);
						if (!success)
							break;
					}
				}
				UserDialogs.Instance.HideLoading();

				if (success)
					UserDialogs.Instance.Alert("Uploads successful", "Configuration Management");
				else
					UserDialogs.Instance.Alert("Uploads failed", "Configuration Management");

				// The list is refreshed once, after the summary alert, because the per-item calls
				// ran with messages suppressed.
				Update();
			}
			else if (index == 1)
			{
				//download
				UserDialogs.Instance.ShowLoading("Downloading files...");
				var tempItems = _items.OrderBy(o => o.Index).ToList();
				bool success = true;
				for (int i = 0; i < tempItems.Count; i++)
				{
					if (tempItems[i].Local == false && tempItems[i].Cloud == true)
					{
						// Download copies keep the row's CloudIndex, because ConfigDownload
						// requests the files by that id.
						tempItem = new DirFile("0", tempItems[i].Tag, tempItems[i].LongTag, tempItems[i].DeviceModel, tempItems[i].Date, tempItems[i].FileName, tempItems[i].Notes, true, tempItems[i].CloudIndex, false);
						success = await ConfigDownload(tempItem, true);
						if (!success)
							break;
					}
				}
				UserDialogs.Instance.HideLoading();

				if (success)
					UserDialogs.Instance.Alert("Downloads successful", "Configuration Management");
				else
					UserDialogs.Instance.Alert("Downloads failed", "Configuration Management");

				Update();
			}
			else if (index == 2)
			{
				//delete, how?
				var action = new PickerPopupViewModel()
				{
					ID = 0,
					OriginalValue = _allOption,
					Items = _deleteAllOptions.ToList(),
					Index = _deleteOption,
					Title = "Multiple Locations, Select Delete option",
					OkAction = DeleteAllOptionPickerOk,
					CancelAction = DeleteOptionPickerCancel
				};
				var pickerPopup = new PickerPopup(action);

				// The second picker's OK goes to DeleteAllOptionPickerOk, which handles either all
				// cloud rows or all local rows.
				await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
			}	
		}

		async void AllOptionPickerCancel()
		{
			await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
		}

		void Button1()
		{
			// Flips manage mode and pushes the new value into every row.
			UserDialogs.Instance.ShowLoading("Updating display...");
			if (_manageMode)
				_manageMode = false;
			else
				_manageMode = true;

			for (int i = 0; i < _items.Count; i++)
			{
				_items[i].ManageMode = _manageMode;
			}

			//update list
			var tempItems = _items.OrderBy(o => o.Index).ToList();

			// DirFile raises no change notifications, so clearing and re-adding the rows is what
			// makes the list redraw them with the new ManageMode.
			_items.Clear();
			foreach (var item in tempItems)
				_items.Add(item);

			// The header and both button labels depend on manage mode, so they are raised here
			// along with the list.
			RaisePropertyChanged(() => ManageMode);
			RaisePropertyChanged(() => Button1Text);
			RaisePropertyChanged(() => Button2Text);
			RaisePropertyChanged(() => Items);
			RaisePropertyChanged(() => HeaderTxt);

			UserDialogs.Instance.HideLoading();
		}

		async void DeleteConfig(DirFile item)
		{
			
			// A row stored in both places needs a choice. It is parked in tempItem, and the
			// picker's OK callback does the delete and the refresh, which is why this branch
			// returns early.
			if (item.Cloud && item.Local)
			{
				tempItem = item;
				var action = new PickerPopupViewModel()
				{
					ID = 0,
					OriginalValue = _allOption,
					Items = _deleteOptions.ToList(),
					Index = _deleteOption,
					Title = "Multiple Locations, Select Delete option",
					OkAction = DeleteOptionPickerOk,
					CancelAction = DeleteOptionPickerCancel
				};
				var pickerPopup = new PickerPopup(action);

				await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(pickerPopup);
				return;
			}
			//Local
			else if (item.Local && !item.Cloud)
			{
				LocalDelete(item, false);
			}
			//Cloud
			if (item.Cloud && !item.Local)
			{
				// The cloud delete is awaited, so Update runs after the server call. A row with
				// neither flag goes straight to Update.
				await CloudDelete(item.CloudIndex, false);
			}
			
			Update();
		}
		//local delete only
		void LocalDelete(DirFile item, bool suppressMsg)
		{

			// A bare name is joined to the external storage document directory. For example,
			// "cfg1" becomes path + the device directory + "cfg1", while a name that already
			// contains the storage path is kept as it is.
			string tempFileName = item.FileName;
			//start by deleting all files in selected directory
			var tfile = FileSystem.Current.Public.GetFile(databasePath + "ConfigurationDataNew.txt");

			//if earlier builds left a file here, delete it
			if (tfile.Exists)
				tfile.Delete();

			//first get the file path without extension (if not included by list, check for full path first) from selected item
			IFileServices fileServices = DependencyService.Get<IFileServices>();
			var path = fileServices.ExternalStoragePath;
			filePath = path + StringResources.DocumentDeviceDirectory;
			if(!tempFileName.Contains(path))
				tempFileName = filePath + tempFileName;
				
			//Delete OSBL versions (if any)
			if (IsInsideFolder(tempFileName, path))
			{
				// The .txt, .dc and .pdf files are removed only when IsInsideFolder accepts the
				// path: it must start with the storage path and contain no ".." segment. Each file
				// is removed only if it exists.
				tfile = FileSystem.Current.Public.GetFile(tempFileName + ".txt");
				if (tfile.Exists)
					tfile.Delete();
				tfile = FileSystem.Current.Public.GetFile(tempFileName + ".dc");
				if (tfile.Exists)
					tfile.Delete();
				tfile = FileSystem.Current.Public.GetFile(tempFileName + ".pdf");
				if (tfile.Exists)
					tfile.Delete();
			}

			//start by locating line w/ desired File
			//copy into new file (and trim BOM from first row)
			var fin = new StreamReader(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenRead());
			// The rewritten database goes to ConfigurationDataNew.txt and is copied over the
			// original afterwards.
			var fout = new StreamWriter(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationDataNew.txt").OpenWrite(), System.Text.Encoding.UTF8);
			string temp;
			int lineNo = 0;
			bool leadingComma = false;
			// Every line is copied except those naming this file. For FileName "cfg1", both
			// `"filename":"cfg1"` and `"filename":"/a/b/cfg1"` are dropped, but
			// `"filename":"/a/cfg10"` is kept.
			while (!fin.EndOfStream)
			{
				temp = fin.ReadLine();
				// Only the line whose stored file name is this one goes, bare or after a path.
				if (!System.Text.RegularExpressions.Regex.IsMatch(temp, "\"filename\":\"([^\"]*/)?" + System.Text.RegularExpressions.Regex.Escape(item.FileName) + "\""))
				{
					//check for leading comma
					if (leadingComma)
					{
						//if exists remove it
						temp = temp.Substring(1);
						// The flag is cleared so that only one line loses its first character.
						leadingComma = false;
					}
					
					fout.WriteLine(temp);
				}
				else
				{
					// If the first line is removed, the next kept line begins with a comma that
					// has to go. For example, with lines `{A}`, `,{B}`, `,{C}`, deleting A leaves
					// `{B}`, `,{C}`.
					if (lineNo == 0)
						leadingComma = true;
				}
				lineNo++;
			}
			fin.Dispose();
			fin = null;
			fout.Dispose();
			fout = null;

			//copy updated file to original (can't rename inside app!!!!)
			// and clean up
			tfile = FileSystem.Current.Public.GetFile(databasePath + "ConfigurationData.txt");
			// The file is deleted and then rewritten by copying, because it is not renamed in
			// place.
			tfile.Delete();
			tfile = FileSystem.Current.Public.GetFile(databasePath + "ConfigurationDataNew.txt");
			// A file of 3 bytes or less cannot hold a JSON entry. In that case no database file is
			// recreated, and Update will report that no configs exist.
			if(tfile.Length > 3)	//only if more than 1 entry left
				tfile.CopyTo(databasePath + "ConfigurationData.txt");
			tfile.Delete();
			if(!suppressMsg)
				UserDialogs.Instance.Alert("Local Delete successful", "Configuration Management");
		}
		//Cloud delete and suppress updating display and providing alerts (user can select Delete/Delete All/Both)
		async Task<bool> CloudDelete(string cloudIndex, bool suppressMsg)
		{
			var native = DependencyService.Get<INativeServices>();
			string User = string.Empty;
			string Pw = string.Empty;
			string result = string.Empty;
			// Cloud deletes need an active subscription as set by Update. Connectivity is not
			// checked here.
			if (_userStatus == false)
			{
				UserDialogs.Instance.Alert("Cloud Delete not allowed when Cloud subscription not active", "Configuration Management");
				return false;
			}
			if (Settings.Current.Contains("UserEmail"))
				User = Settings.Current.Get<string>("UserEmail");
			if (Settings.Current.Contains("UserPassword"))
				Pw = Settings.Current.Get<string>("UserPassword");
			User = User.Trim();
			Pw = Pw.Trim();


			result = await Task.Run<string>(() => native.DeleteConfigurationAsync(User, Pw, cloudIndex));
			
			if (!result.Contains("errors\":[]"))
			{
				var startpoint = result.IndexOf("errors\":[");
				var endpoint = startpoint < 0 ? -1 : result.IndexOf("],", startpoint + 9);
				// Uses the same error slicing as Update, with the full response shown as a
				// fallback.
				var error = endpoint < startpoint + 11 ? result : result.Substring(startpoint + 10, endpoint - startpoint - 11);
				UserDialogs.Instance.Alert("Delete failed: " + error, TextResource.ConfigListPage_ConfigErrorID);
				return false;
			}
			if(!suppressMsg)
			{
				UserDialogs.Instance.Alert("Cloud Delete successful", "Configuration Management");
			}
			return true;
		}
		

		
		async void DeleteOptionPickerOk(uint id, uint index)
		{
			//pop
			await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

            //index 0 = Cloud, 1 = Loc, 2 = Both
            	
			if (index == 0)
			{
				//cloud (1 call)
				//remove cloud and update
				await CloudDelete(tempItem.CloudIndex, false);
			}
				

			
			if (index == 1)
			{
				//local (1 call)
				//local delete and update
				LocalDelete(tempItem, false);
			}

			if (index == 2)
			{
				// For "Both", the cloud delete runs first, and the local delete runs whatever the
				// cloud result was. Each shows its own alert.
				await CloudDelete(tempItem.CloudIndex, false);
				LocalDelete(tempItem, false);
			}
			
			// Every picker choice ends with one refresh, including a cloud delete that failed.
			Update();
		}

		async void DeleteOptionPickerCancel()
		{
			//pop
			await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
		}

		async void DeleteAllOptionPickerOk(uint id, uint index)
		{
			//pop
			await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

			//final selection is for all Cloud or all local (both will be handled already above)
			var native = DependencyService.Get<INativeServices>();
			bool isConnected = native.GetIsConnected();

			// When offline, Cloud Only returns before any delete; Local Only goes on below.
			if (!isConnected && index == 0)
			{
				UserDialogs.Instance.Alert("Cloud not available, Cloud files not deleted", TextResource.ConfigListPage_ConfigErrorID);
				// Nothing is deleted and no refresh happens in this case.
				return;
			}

			//each cloud config
			UserDialogs.Instance.ShowLoading("Deleting files...");
			var tempItems = _items.OrderBy(o => o.Index).ToList();
			bool success = true;
			// Cloud deletes stop at the first failure. Local deletes cannot clear the success
			// flag. The other location is left untouched either way.
			for (int k = 0; k < tempItems.Count; k++)
			{
				if (index == 0 && tempItems[k].Cloud && isConnected)
				{
					//remove
					bool loopResult = await CloudDelete(tempItems[k].CloudIndex, true);
					if (!loopResult)
					{
						success = false;
						break;
					}
				}
				else if (index == 1 && tempItems[k].Local)
				{
					//Remove local, handle separately and do NOT update display on each call
					tempItem = new DirFile("0", tempItems[k].Tag, tempItems[k].LongTag, tempItems[k].DeviceModel, tempItems[k].Date, tempItems[k].FileName, tempItems[k].Notes, false, "0", true);
					// A local-only copy is passed with messages suppressed, so LocalDelete removes
					// the files and the database line without its own alert.
					LocalDelete(tempItem, true);
				}
			}
			UserDialogs.Instance.HideLoading();

			if (success)
				UserDialogs.Instance.Alert("Deletes successful", "Configuration Management");
			else
				UserDialogs.Instance.Alert("Deletes failed", "Configuration Management");
			//remove all cloud and local (do not update display each time)
			Update();	//yep, only one update time is fine
		}

		async Task<bool> ConfigDownload(DirFile item, bool suppressMsg)
		{
			//get all 3 files
			var native = DependencyService.Get<INativeServices>();
			
			string File = item.FileName;
			string ConfigID = item.CloudIndex;
			string User = string.Empty;
			string Pw = string.Empty;

			if (Settings.Current.Contains("UserEmail"))
				User = Settings.Current.Get<string>("UserEmail");
			if (Settings.Current.Contains("UserPassword"))
				Pw = Settings.Current.Get<string>("UserPassword");
			User = User.Trim();
			Pw = Pw.Trim();

			//download all files from cloud to App internal storage
			
			IFileServices fileServices = DependencyService.Get<IFileServices>();
			var path = fileServices.ExternalStoragePath;
			string CloudDirect = path + StringResources.DocumentDeviceDirectory;

			var bResult = false;
			string fullFileName = string.Empty;
			// A bare file name is placed under the external storage document directory. A name
			// that already contains that directory is used as it is.
			if (File.Contains(CloudDirect))
				fullFileName = File;
			else
				fullFileName = CloudDirect + File;
			// Paths outside the document directory, or with a ".." segment, end the download with
			// false before any request is made.
			if (!IsInsideFolder(fullFileName, CloudDirect))
			{
				return false;
			}
			// The three types are fetched in the order pdf, txt, dc. The first one that fails
			// returns false before any database line is added.
			bResult = await Task.Run<bool>(() => native.GetConfigurationFileAsync(User, Pw, fullFileName, ConfigID, "pdf"));

			if (!bResult)
			{
				return false;
			}
			bResult = await Task.Run<bool>(() => native.GetConfigurationFileAsync(User, Pw, fullFileName, ConfigID, "txt"));

			if (!bResult)
			{
				return false;
			}
			
			bResult = await Task.Run<bool>(() => native.GetConfigurationFileAsync(User, Pw, fullFileName, ConfigID, "dc"));

			if (!bResult)
			{
				return false;
			}

			//download complete, add to Local Database file
			var directory = FileSystem.Current.GetDirectory(databasePath);

			// The database folder is created if it does not exist yet, so the first download can
			// start the database.
			if (!directory.Exists) directory.Create();

			IFile aFile = FileSystem.Current.GetFile(databasePath + "ConfigurationData.txt");
			StreamWriter fout;
			// An existing, non-empty file is appended to with a UTF-8 encoder that writes no byte
			// order mark, so no mark ends up in the middle of the file. A new or empty file gets
			// the standard UTF-8 encoder, which writes one.
			if (aFile.Exists && aFile.Length > 0)
			{
				System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(false);
				fout = new StreamWriter(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenWrite(), encoding);
			}
			else
				fout = new StreamWriter(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenWrite(), System.Text.Encoding.UTF8);

			// OpenWrite does not append by itself, so the seek to the end is what makes this an
			// append.
			fout.BaseStream.Seek(0, SeekOrigin.End);

			var newConfigFile = new ConfigDBData()
			{
				tag = item.Tag,
				model = item.DeviceModel,
				date = item.Date,
				longtag = item.LongTag,
				filename = item.FileName,
				notes = item.Notes
			};

			string temp = JsonConvert.SerializeObject(newConfigFile);

			// After the seek, Position equals the existing file length. A new file is at 0 and
			// gets no comma, while a file holding at least one entry is past 4 bytes and gets the
			// leading comma that Update's array wrapping needs.
			if (fout.BaseStream.Position > 4)
				temp = temp.Insert(0, ",");

			fout.WriteLine(temp);
			fout.Dispose();
			fout = null;

			// Bulk callers suppress this, so the per-item alert and Update appear only for single
			// downloads.
			if (!suppressMsg)
			{
				UserDialogs.Instance.Alert("Download successful", "Configuration Management");
				Update();
			}
			return true;
		}

		async Task<bool> ConfigUpload(DirFile item, bool suppressMsg)
		{
			var native = DependencyService.Get<INativeServices>();
			// Connectivity is checked before the subscription, so an offline device gets the
			// connectivity alert.
			if (!native.GetIsConnected())
			{
				UserDialogs.Instance.Alert("Cloud not available, Upload not possible", TextResource.ConfigListPage_ConfigErrorID);
				
				return false;
			}
			//Get UD (for cloud file name)
			string User = string.Empty;
			string Pw = string.Empty;
			if (Settings.Current.Contains("UserEmail"))
				User = Settings.Current.Get<string>("UserEmail");
			if (Settings.Current.Contains("UserPassword"))
				Pw = Settings.Current.Get<string>("UserPassword");
			User = User.Trim();
			Pw = Pw.Trim();

			if (_userStatus == false)
			{
				UserDialogs.Instance.Alert("Cloud Upload not allowed when Cloud subscription not active", "Configuration Management");
				return false;
			}

			// Only the last path part is kept. Both the source path and the cloud file names are
			// built from that name, whatever folder the row stored.
			var index = item.FileName.LastIndexOf('/');
			var nameOnly = item.FileName.Substring(index + 1);

			IFileServices fileServices = DependencyService.Get<IFileServices>();
			var path = fileServices.ExternalStoragePath;
			string CloudDirect = path + StringResources.DocumentDeviceDirectory;

			string SourceFile = CloudDirect + nameOnly;
			
			string ConfigID = string.Empty;
			//Optional Name, Notes
			string result = await Task.Run<string>(() => native.AddConfigurationAsync(User, Pw, item.Tag, item.DeviceModel, item.LongTag, item.FileName, item.Notes, item.Date));
			
			// The cloud record is created first, and its new config_id is then used to attach the
			// three files.
			if (!result.Contains("errors\":[]"))
			{
				var startpoint = result.IndexOf("errors\":[");
				var endpoint = startpoint < 0 ? -1 : result.IndexOf("],", startpoint + 9);
				var error = endpoint < startpoint + 11 ? result : result.Substring(startpoint + 10, endpoint - startpoint - 11);
				UserDialogs.Instance.Alert(error, TextResource.ConfigListPage_ConfigErrorID);
				return false;
			}
			var addNew = JsonConvert.DeserializeObject<AddNew>(result);
			// config_id is parsed as a number and turned back into text for the file uploads.
			ConfigID = addNew.DataData.ConfigId.ToString();

			//double check for ability to write new record
			if (ConfigID == "")
			{
				UserDialogs.Instance.Alert(TextResource.Configuration_RecordErrorID, TextResource.Configuration_ErrorTitleID);
				return false;
			}
			

			//filename could contain directory (iOS)
			bool bResult = await Task.Run<bool>(() => native.SendConfigurationFileAsync(User, Pw, SourceFile + ".txt", nameOnly + ".txt", ConfigID));
			// The files go up in the order txt, pdf, dc, and each failure has its own alert. The
			// record added above stays on the server when a file upload fails.
			if (!bResult)
			{
				UserDialogs.Instance.Alert(TextResource.Configuration_ErrorFileTxtID, TextResource.Configuration_ErrorTitleID);
				return false;
			}
			bResult = await Task.Run<bool>(() => native.SendConfigurationFileAsync(User, Pw, SourceFile + ".pdf", nameOnly + ".pdf", ConfigID));
			if (!bResult)
			{
				UserDialogs.Instance.Alert(TextResource.Configuration_ErrorFilePdfID, TextResource.Configuration_ErrorTitleID);
				return false;
			}
			bResult = await Task.Run<bool>(() => native.SendConfigurationFileAsync(User, Pw, SourceFile + ".dc", nameOnly + ".dc", ConfigID));
			if (!bResult)
			{
				UserDialogs.Instance.Alert(TextResource.Configuration_ErrorFileDcID, TextResource.Configuration_ErrorTitleID);
				return false;
			}

			// As with downloads, bulk callers suppress the alert and the refresh here.
			if (!suppressMsg)
			{
				UserDialogs.Instance.Alert("Upload successful", "Configuration Management");
				Update();
			}
			return true;
		}

		private static bool IsInsideFolder(string fullName, string folder)
		{
			// The prefix test is ordinal, so it is case-sensitive, and a null folder counts as an
			// empty prefix.
			if (fullName == null || !fullName.StartsWith(folder ?? string.Empty, StringComparison.Ordinal))
				return false;
			var parts = fullName.Substring((folder ?? string.Empty).Length).Split('/', '\\');
			// Checks the remainder for ".." segments. With folder "/s/docs/", "/s/docs/a/cfg"
			// gives "a" and "cfg" and is accepted, while "/s/docs/../x" contains ".." and is
			// rejected.
			return !parts.Any(p => p.Trim() == "..");
		}

		void ExitConfirm(bool exit, DirFile item)
		{
			// A No answer does nothing. A Yes starts DeleteConfig without waiting for it to
			// finish.
			if (!exit)
				return;

			//Send
			DeleteConfig(item);
		}

		void UpdateDB()
		{
			IFileServices fileServices = DependencyService.Get<IFileServices>();
			var path = fileServices.ExternalStoragePath;
			// databasePath is rebuilt here from the storage path, the same way as in the
			// constructor.
			databasePath = path + "/ZenroTra/";

			//fix old list
			var fin = new StreamReader(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationData.txt").OpenRead());
			var fout = new StreamWriter(FileSystem.Current.AppData.GetFile(databasePath + "ConfigurationDataNew.txt").OpenWrite(), System.Text.Encoding.UTF8);
			// AutoFlush makes BaseStream.Position move after each line. Without it the comma test
			// below would see buffered text as unwritten, and later lines would miss their leading
			// comma.
			fout.AutoFlush = true;
			string temp;
			while (!fin.EndOfStream)
			{
				temp = fin.ReadLine();
				//Tag,DeviceModel,Date,LongTag,FileName,Notes
				//split up into appropriiate location
				string tag = temp;
				int index = tag.IndexOf(',');
				tag = tag.Substring(0, index);
				string model = temp;
				int priorIndex = index;
				index = model.IndexOf(',', index + 1);
				// Each field runs from just after the previous comma to just before the next one.
				// Notes take everything after the last field, so commas inside notes survive.
				model = model.Substring(priorIndex + 1, index - priorIndex - 1);
				string date = temp;
				priorIndex = index;
				index = date.IndexOf(',', index + 1);
				date = date.Substring(priorIndex + 1, index - priorIndex - 1);
				string longtag = temp;
				priorIndex = index;
				index = longtag.IndexOf(',', index + 1);
				longtag = longtag.Substring(priorIndex + 1, index - priorIndex - 1);
				//fix for incorrectly parsed (3+2+2) months (comma when read)
				if (longtag.Length < 32)
				{
					int newIndex = temp.IndexOf(',', index + 1);
					if ((newIndex - index) < 32)
					{
						longtag = temp.Substring(priorIndex + 1, newIndex - priorIndex - 1);
						index = newIndex;
					}
				}
				string filename = temp;
				priorIndex = index;
				index = filename.IndexOf(',', index + 1);
				filename = filename.Substring(priorIndex + 1, index - priorIndex - 1);

				int lastIndex = filename.LastIndexOf('/');
				string nameOnly = filename.Substring(lastIndex + 1);

				string notes = temp;
				priorIndex = index;
				notes = notes.Substring(priorIndex + 1);

				var newConfigFile = new ConfigDBData()
				{
					tag = tag,
					model = model,
					date = date,
					longtag = longtag,
					filename = filename,
					notes = notes
				};

				string output = JsonConvert.SerializeObject(newConfigFile);

				// Uses the same leading-comma rule as ConfigDownload, so the converted file
				// matches the format Update wraps into an array.
				if (fout.BaseStream.Position > 4)
					output = output.Insert(0, ",");

				fout.WriteLine(output);
			}

			fin.Dispose();
			fin = null;
			fout.Dispose();
			fout = null;

			var tfile = FileSystem.Current.Public.GetFile(databasePath + "ConfigurationData.txt");
			// The old file is kept as ConfigurationDataOld.txt before the converted file is copied
			// into its place.
			tfile.CopyTo(databasePath + "ConfigurationDataOld.txt");
			tfile.Delete();
			tfile = FileSystem.Current.Public.GetFile(databasePath + "ConfigurationDataNew.txt");
			tfile.CopyTo(databasePath + "ConfigurationData.txt");
			tfile.Delete();
		}

		/// <summary>
		/// One list row. It holds plain fields with no change notifications, and its images are
		/// computed from the Cloud and Local flags each time they are read.
		/// </summary>
		public class DirFile
		{
			private static ImageSource _cloudImage = ImageSource.FromFile(ImageResources.Cloud);
			private static ImageSource _localImage = ImageSource.FromFile(ImageResources.Local);
			private static ImageSource _localandcloudImage = ImageSource.FromFile(ImageResources.LocalandCloud);

			/// <summary>
			/// Argument order is index, tag, longtag, device, date, filename, notes, cloud,
			/// cloudIndex, local. Every call in this file passes the values in that order.
			/// </summary>
			public DirFile(string index, string tag, string longtag, string device, string date, string filename, string notes, bool cloud, string cloudIndex, bool local)
			{
				_index = index;
				_tag = tag;
				_date = date;
				_longtag = longtag;
				_device = device;
				_filename = filename;
				_notes = notes;
				_cloud = cloud;
				_cloudIndex = cloudIndex;
				_local = local;
			}

			private string _index;
			public string Tag
			{
				get { return _tag; }
			}
			public string Date
			{
				get { return _date; }
			}
			public string LongTag
			{
				get { return _longtag; }
			}
			public string DeviceModel
			{
				get { return _device; }
			}
			public string FileName
			{
				get { return _filename; }
			}
			public string Notes
			{
				get { return _notes; }
			}
			private string _tag;
			private string _date;
			private string _longtag;
			private string _device;
			private string _filename;
			private string _notes;
			private bool _cloud;
			private string _cloudIndex;
			private bool _local;


			public string Index
			{
				get { return _index; }
				// Update rewrites Index when it renumbers rows.
				set { _index = value; }
			}
			
			
			public bool Cloud
			{
				get { return _cloud; }
				set { _cloud = value; }
			}
			public string CloudIndex
			{
				get { return _cloudIndex; }
				set { _cloudIndex = value; }
			}
			public bool Local
			{
				get { return _local; }
				set { _local = value; }
			}
			public ImageSource Image
			{
				get
				{
					// Cloud-only and local-only rows get their own icons. Any other flag
					// combination, including both flags false, shows the combined icon.
					if (_cloud && !_local)
					{
						return _cloudImage;
					}
					else if (_local && !_cloud)
                    {
						return _localImage;
                    }
                    else
                    {
						return _localandcloudImage;
					}
				}
				// The setter does nothing, so assigning Image has no effect; the getter always
				// recomputes from the flags.
				set
				{
				}
			}

			//manage mode properties
			public bool LocationVisible
			{
				get
				{
					// The location column is shown only outside manage mode, when the function
					// column is hidden.
					return !_manageMode;
				}
			}

			private bool _manageMode = false;
			public bool ManageMode
			{
				get { return _manageMode; }
				set { _manageMode = value; }
			}

			//set desired delete image
			public ImageSource DeleteImage
			{
				get
				{
					// Uses the enclosing class's private static image, which a nested class can
					// reach.
					return _deleteImage;
				}
			}
			public ImageSource DirectionImage
			{
				get
				{
					// A cloud-only row gets the download arrow. A local-only row gets the upload
					// arrow only while cloud is enabled on the current Instance. Other rows get no
					// arrow, which matches FileCommand doing nothing for them.
					if (_cloud && !_local)
					{
						return _downloadImage;
					}
					else if (_local && !_cloud)
					{
						return ConfigListViewModel.Instance.bCloud ? _uploadImage : null;
					}
					else
						return null;
				}
				set
				{
				}
			}
			public ImageSource DownloadImage
			{
				get
				{
					return _downloadImage;
				}
			}
			//return GridLengths
			public GridLength Width1
			{
				get
				{
					// Same column widths as the header properties of the enclosing class.
					return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.06, GridUnitType.Star);
				}
			}
			public GridLength Width2
			{
				get
				{
					return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.25, GridUnitType.Star) : new GridLength(0.2, GridUnitType.Star);
				}
			}
			public GridLength Width3
			{
				get
				{
					return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.3, GridUnitType.Star) : new GridLength(0.35, GridUnitType.Star);
				}
			}
			public GridLength Width4
			{
				get
				{
					return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.25, GridUnitType.Star) : new GridLength(0.24, GridUnitType.Star);
				}
			}
			public GridLength Width5
			{
				get
				{
					return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.15, GridUnitType.Star) : new GridLength(0.15, GridUnitType.Star);
				}
			}
		}

		//Cloud Data
		public class UserData
		{
			/// <summary>
			/// Response of GetUserAsync. Update reads only data.email from it.
			/// </summary>
			[JsonProperty("data")]
			public DataClass DataData { get; set; }

			[JsonProperty("request")]
			public List<object> Request { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<object> Messages { get; set; }
		}

		/// <summary>
		/// Also used for the "data" part of the license response, where Update reads Cloud.
		/// </summary>
		public class DataClass
		{
			[JsonProperty("user_id")]
			public long UserId { get; set; }

			[JsonProperty("email")]
			public string Email { get; set; }

			[JsonProperty("license_id")]
			public long LicenseId { get; set; }

			[JsonProperty("group_id")]
			public long GroupId { get; set; }

			[JsonProperty("configurations_available")]
			public long ConfigurationsAvailable { get; set; }

			[JsonProperty("configurations_inuse")]
			public long ConfigurationsInuse { get; set; }

			[JsonProperty("trends_available")]
			public long TrendsAvailable { get; set; }

			[JsonProperty("trends_inuse")]
			public long TrendsInuse { get; set; }

			[JsonProperty("shared_from")]
			public List<object> SharedFrom { get; set; }

			[JsonProperty("shared_to")]
			public List<object> SharedTo { get; set; }

			[JsonProperty("cloud")]
			public string Cloud { get; set; }

			[JsonProperty("cloud_expiration")]
			public string CloudExpiration { get; set; }

			[JsonProperty("group_request")]
			public List<object> GroupRequest { get; set; }

			[JsonProperty("join_request")]
			public List<string> JoinRequest { get; set; }

			[JsonProperty("is_admin")]
			public string IsAdmin { get; set; }

			[JsonProperty("full_rights")]
			public bool FullRights { get; set; }
		}


		/// <summary>
		/// The user's own config list, where "request" is an array.
		/// </summary>
		public class CloudConfigs
		{
			[JsonProperty("data")]
			public List<Datum> DataData { get; set; }

			[JsonProperty("request")]
			public List<object> Request { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<string> Messages { get; set; }
		}
		/// <summary>
		/// Group member config list. It differs from CloudConfigs only in "request", which here is
		/// an object holding user_id.
		/// </summary>
		public class CloudConfigs2
		{
			[JsonProperty("data")]
			public List<Datum> DataData { get; set; }

			[JsonProperty("request")]
			public RequestUser Request { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<string> Messages { get; set; }
		}

		/// <summary>
		/// One cloud config. config_id becomes the row's CloudIndex, and only the text before the
		/// first space of date is shown.
		/// </summary>
		public class Datum
		{
			[JsonProperty("config_id")]
			public long Id { get; set; }

			[JsonProperty("user_id")]
			public long UserId { get; set; }

			[JsonProperty("tag")]
			public string Tag { get; set; }

			[JsonProperty("model")]
			public string Model { get; set; }

			[JsonProperty("date")]
			public string Date { get; set; }

			[JsonProperty("long_tag")]
			public string LongTag { get; set; }

			[JsonProperty("file_name")]
			public string FileName { get; set; }

			[JsonProperty("notes")]
			public string Notes { get; set; }

			[JsonProperty("file_types")]
			public FileTypes FileTypes { get; set; }

			[JsonProperty("trend_data")]
			public bool TrendData { get; set; }
		}

		/// <summary>
		/// Update requires txt, pdf and dc to all be true; jpg and png are not checked.
		/// </summary>
		public class FileTypes
		{
			[JsonProperty("txt")]
			public bool Txt { get; set; }

			[JsonProperty("pdf")]
			public bool Pdf { get; set; }

			[JsonProperty("dc")]
			public bool Dc { get; set; }

			[JsonProperty("jpg")]
			public bool Jpg { get; set; }

			[JsonProperty("png")]
			public bool Png { get; set; }
		}

		public class RequestUser
		{
			[JsonProperty("user_id")]
			public long UserId { get; set; }
		}

		/// <summary>
		/// Response of AddConfigurationAsync. ConfigUpload reads data.config_id.
		/// </summary>
		public class AddNew
		{
			[JsonProperty("data")]
			public DataClass2 DataData { get; set; }

			[JsonProperty("request")]
			public Request Request { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<string> Messages { get; set; }
		}

		public class DataClass2
		{
			[JsonProperty("config_id")]
			public long ConfigId { get; set; }

			[JsonProperty("user_id")]
			public long UserId { get; set; }

			[JsonProperty("tag")]
			public string Tag { get; set; }

			[JsonProperty("model")]
			public string Model { get; set; }

			[JsonProperty("date")]
			public string Date { get; set; }

			[JsonProperty("long_tag")]
			public string LongTag { get; set; }

			[JsonProperty("file_name")]
			public string FileName { get; set; }

			[JsonProperty("notes")]
			public string Notes { get; set; }
		}

		public class Request
		{
			[JsonProperty("model")]
			public string Model { get; set; }

			[JsonProperty("file_name")]
			public string FileName { get; set; }

			[JsonProperty("tag")]
			public string Tag { get; set; }
		}

		//Cloud Friends
		public class CloudUsers
		{
			/// <summary>
			/// Group member list. Update reads only each member's user_id.
			/// </summary>
			[JsonProperty("data")]
			public List<Datum2> DataData { get; set; }

			[JsonProperty("request")]
			public List<object> Request { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<string> Messages { get; set; }
		}

		public class Datum2
		{
			[JsonProperty("user_id")]
			public long UserId { get; set; }

			[JsonProperty("email")]
			public string Email { get; set; }

			[JsonProperty("license_id")]
			public long LicenseId { get; set; }

			[JsonProperty("group_id")]
			public long GroupId { get; set; }

			[JsonProperty("configurations_available")]
			public long ConfigurationsAvailable { get; set; }

			[JsonProperty("configurations_inuse")]
			public long ConfigurationsInuse { get; set; }

			[JsonProperty("trends_available")]
			public long TrendsAvailable { get; set; }

			[JsonProperty("trends_inuse")]
			public long TrendsInuse { get; set; }

			[JsonProperty("shared_from")]
			public List<string> SharedFrom { get; set; }

			[JsonProperty("shared_to")]
			public List<string> SharedTo { get; set; }

			[JsonProperty("group_request")]
			public List<GroupRequest> GroupRequest { get; set; }

			[JsonProperty("join_request")]
			public List<JoinRequest> JoinRequest { get; set; }
		}

		public class GroupRequest
		{
			[JsonProperty("group_id")]
			public string GroupID { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }
		}

		public class JoinRequest
		{
			[JsonProperty("group_id")]
			public string GroupID { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }
		}

		public class LicenseData
		{
			/// <summary>
			/// The "data" part is read into DataClass, and Update reads its Cloud value.
			/// </summary>
			[JsonProperty("data")]
			public DataClass DataData3 { get; set; }

			[JsonProperty("request")]
			public Request Request2 { get; set; }

			[JsonProperty("errors")]
			public List<object> Errors { get; set; }

			[JsonProperty("messages")]
			public List<string> Messages { get; set; }
		}

		public class DataClass3
		{
			[JsonProperty("cloud")]
			public string Cloud { get; set; }

			[JsonProperty("cloud_expiration")]
			public DateTimeOffset CloudExpiration { get; set; }
		}

		public class Request2
		{
			[JsonProperty("cloud_license")]
			public long CloudLicense { get; set; }

			[JsonProperty("cloud_password")]
			public string CloudPassword { get; set; }
		}

		/// <summary>
		/// Lower-case names match the JSON keys written to the local database. LocalDelete's
		/// pattern depends on the "filename" key.
		/// </summary>
		public class ConfigDBData
		{
			public string tag { get; set; }
			public string model { get; set; }
			public string date { get; set; }
			public string longtag { get; set; }
			public string filename { get; set; }
			public string notes { get; set; }
		}

		public class ConfigListLocal
		{
			/// <summary>
			/// Holds the array that Update builds by wrapping the file's lines in a configDBData
			/// object.
			/// </summary>
			public List<ConfigDBData> configDBData { get; set; }
		}
	}
}
