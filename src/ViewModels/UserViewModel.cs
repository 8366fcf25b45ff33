/*
 * Drives the user account and cloud subscription screen. When the page becomes active, stored
 * credentials are loaded from Settings and CheckForUser asks the native service for the user,
 * license and group records. Those replies are parsed into the nested JSON classes and turned into
 * flags such as _userExists, _userStatus and _displayDate, which the bindable properties read. The
 * commands create or update the user, toggle login, open the group or purchase pages, and pick the
 * copy option through a popup. Most properties are plain auto-properties, so each method raises
 * their change notifications itself after it has changed state.
 */
using DaltaNor.Style;
using DaltaNor.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using DaltaNor.DependencyObjects;
using System.Threading.Tasks;
using DaltaNor.Views.Pages;
using Rg.Plugins.Popup.Extensions;

using Acr.Settings;
using Acr.UserDialogs;

namespace DaltaNor.ViewModels
{
	public class UserViewModel : BaseMenuPageViewModel
    {
		/// <summary>
		/// Assigned in the constructor, so it always points to the most recently constructed view
		/// model.
		/// </summary>
		public static UserViewModel Instance;

        /// <summary>
        /// Written by CheckForUser but never read here: ButtonEnabled works out its value from
        /// _userExists and _userStatus.
        /// </summary>
        bool _buttonEnabled;
        bool _userExists;

        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string UserFunction { get; set; } = string.Empty;
        /// <summary>
        /// True only after CheckForUser gets a user record whose email matches Email; Log sets it
        /// back to false on logout.
        /// </summary>
        bool _userLoggedIn = false;
        public string LogFunction { get; set; } = string.Empty;

        public string LicenseID { get; set; } = string.Empty;
        public string LicensePW { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string PendingGroupName { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;
        public string SubEnd { get; set; } = string.Empty;

        /// <summary>
        /// Labels for the copy option, indexed by _copy, so 0 is "Disabled" and 1 is "Enabled".
        /// </summary>
        private readonly string[] _copies = new[] { "Disabled", "Enabled" };
        /// <summary>
        /// Index into _copies, saved under the "CopyLocal" setting; Active defaults it to 1 when
        /// nothing is stored.
        /// </summary>
        private byte _copy;

        /// <summary>
        /// Values the server last accepted, set in Active and after a successful login or update;
        /// User compares against them to decide whether an update call is needed and passes them as
        /// the current credentials.
        /// </summary>
        private string _origEmail;
        private string _origPassword;
        private string _origLicenseID;
        /// <summary>
        /// Set by CheckForUser from the user record's group_request list.
        /// </summary>
        public bool _membershipRequested;
        private string _groupIDRequest;
		/// <summary>
		/// True only when the user record has a pending join_request.
		/// </summary>
		public bool _adminWait;
        /// <summary>
        /// Subscription state from the cloud license check; it drives ButtonEnabled, SubStatus and
        /// PurchButtonEnabled.
        /// </summary>
        public bool _userStatus;
        /// <summary>
        /// Set by CheckForUser from SubEnd; it picks "Expired" over "None" in SubStatus when the
        /// subscription is not active.
        /// </summary>
        private bool _displayDate;


        public UserViewModel()
		{
            Instance = this;
            _buttonEnabled = false;
            _userExists = false;
            _userStatus = false;
            _displayDate = false;

            UserCommand = new Command(User);
            ManageCommand = new Command(Manage);
            LogCommand = new Command(Log);
            CopyCommand = new Command(CopyHit);
            BackCommand = new Command(Return);
            PurchaseCommand = new Command(Purchase);
		}

        //Bindables
        public bool ButtonEnabled
        {
            // Group management is allowed only for a logged-in user with an active subscription;
            // the empty setter discards values written by bindings.
            get { if ((_userExists && _userStatus)) return true; else return false; }
            set {}
        }

        public Color ButtonTextColor => ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
        public Color PurchButtonTextColor => PurchButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;

        

        /// <summary>
        /// Active subscriptions show "Active"; otherwise _displayDate tells an expired subscription
        /// that has an end date from a user with none.
        /// </summary>
        public string SubStatus
        {
            get
            {
                string Stat = string.Empty;
                if (_userStatus)
                    Stat = "Active";
                else
                {
                   if(_displayDate)
                        Stat = "Expired";
                    else
                        Stat= "None";
                }

                return Stat;
            }
            set { }

        }

        public string SubStatusLabel
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? "Subscription Status" : "Sub Status"; }
        }
        public string SubEndLabel
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? "Subscription End" : "Sub End"; }
        }


        /// <summary>
        /// The purchase button is enabled exactly when the subscription is not active.
        /// </summary>
        public bool PurchButtonEnabled
        {
            get { return !_userStatus; }
        }




        public override GridLength MainBodyHeight => new GridLength(.80, GridUnitType.Star);
        /// <summary>
        /// Star widths are relative; the tablet columns sum to 1.00 (.05+.30+.01+.58+.01+.05) and
        /// the phone columns to 0.98 (.03+.27+.0005+.649+.0005+.03), so both split the row in much
        /// the same proportions.
        /// </summary>
        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.05, GridUnitType.Star) : new GridLength(.03, GridUnitType.Star);
        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.30, GridUnitType.Star) : new GridLength(.27, GridUnitType.Star);
        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.01, GridUnitType.Star) : new GridLength(.0005, GridUnitType.Star);
        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.58, GridUnitType.Star) : new GridLength(.649, GridUnitType.Star);
        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.01, GridUnitType.Star) : new GridLength(.0005, GridUnitType.Star);
        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(.05, GridUnitType.Star) : new GridLength(.03, GridUnitType.Star);

       
        /// <summary>
        /// The getter maps _copy to its label; the setter maps a label back to its index in
        /// _copies.
        /// </summary>
        public string SelectedCopy
        {
            get { return _copies[_copy]; }
            set
            {
                if (value == null) return;
                _copy = (byte)(_copies.ToList().IndexOf(value));
                RaisePropertyChanged(() => SelectedCopy);
            }
        }


        //Commands
        public ICommand UserCommand { get; private set; }
        public ICommand LogCommand { get; private set; }
        public ICommand CopyCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        public ICommand ManageCommand { get; private set; }
        public ICommand PurchaseCommand { get; private set; }
        /// <summary>
        /// Runs each time the page is shown: it hooks the hardware back button, loads saved license
        /// and user credentials, trims them, records them as the accepted originals, and then
        /// starts the server login check.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Return());
            if (Settings.Current.Contains("LicenseID"))
                this.LicenseID = Settings.Current.Get<string>("LicenseID");
            if (Settings.Current.Contains("Password"))
                this.LicensePW = Settings.Current.Get<string>("Password");
            if (Settings.Current.Contains("UserEmail"))
                this.Email = Settings.Current.Get<string>("UserEmail");
            if (Settings.Current.Contains("UserPassword"))
                this.Password = Settings.Current.Get<string>("UserPassword");
            // A missing "CopyLocal" setting falls back to 1, the "Enabled" entry.
            if (Settings.Current.Contains("CopyLocal"))
                _copy = Settings.Current.Get<byte>("CopyLocal");
            else
                _copy = 1;

            this.Email = this.Email.Trim();
            this.Password = this.Password.Trim();
            _origEmail = this.Email;
            _origPassword = this.Password;
            _origLicenseID = this.LicenseID;

            // CheckForUser is async void and is not awaited, so Active returns before the server
            // replies; the bindables are refreshed when it finishes.
            CheckForUser();
            
        }
        /// <summary>
        /// Drops the back-button subscription so a hidden page no longer reacts to BackPressed.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }
        /// <summary>
        /// Unsubscribes before navigating, because navigation alone does not guarantee Inactive
        /// runs first.
        /// </summary>
        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Settings);
        }
        /// <summary>
        /// Hands a title, address and return page to WebViewViewModel through static fields, then
        /// switches to the web view page; ReturnTo makes the web view come back to user management.
        /// </summary>
        private void Purchase()
        {
            WebViewViewModel.Title = "Cloud Subscription Purchase" ;
            WebViewViewModel.Uri = "https://store.example/online_store/cloud_1yr_cloud_subscription";
            WebViewViewModel.ReturnTo = HomePage.MenuPages.UserManagement;
            WebViewViewModel.bPDF = false;
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.WebView);
        }
		/// <summary>
		/// Creates a new account when no user is logged in, or updates the logged-in user's email
		/// or password. Both empty fields are rejected first. On success the credentials are saved
		/// and, if nobody is logged in yet, Log is called, which runs CheckForUser with the new
		/// credentials.
		/// </summary>
		private async void User()
		{
            var native = DependencyService.Get<INativeServices>();
            
            if (Email == "" || Password == "")
            {
                UserDialogs.Instance.Alert("Please enter email or password data", "User Management");
                return;
            }

            var Success = false;
            string Operation;
			// A logged-in user takes the update path; otherwise a new user is created with the
			// typed email, password and LicenseID.
			if (_userExists)
			{
                // Only a changed email or password triggers UpdateUser; when both match the
                // originals the operation counts as successful with no server call, even if
                // LicenseID changed.
                var Update = false;
                if (_origEmail != Email)
                    Update = true;
                if (_origPassword != Password)
                    Update = true;
                
                string result;
                if (Update)
                {
                    // The native call runs on a worker thread so the UI stays responsive while
                    // waiting for the JSON reply.
                    result = await Task.Run(() =>
                        native.UpdateUser(_origEmail, _origPassword, Email, Password, LicenseID));
                    // Success is detected textually: the reply must contain an empty errors array,
                    // "errors":[].
                    if (!result.Contains("errors\":[]"))
                    {
                        Success = false;
                        // Extracts the first quoted error text. For a reply starting with
                        // errors":["Bad"], pos1 is 0 and pos2 is 14, so Substring(10, 3) yields
                        // Bad. If the marker is missing, pos1 and pos2 are -1 and the whole reply
                        // is shown.
                        var pos1 = result.IndexOf("errors\":[");
                        var pos2 = pos1 < 0 ? -1 : result.IndexOf("],", pos1 + 9);
                        string messages = pos2 < pos1 + 11 ? result : result.Substring(pos1 + 10, pos2 - pos1 - 11);

                        UserDialogs.Instance.Alert(messages, "User Management");
                    }
                    else
                    {
                        Success = true;
                        // The new values become the originals, so a later update authenticates
                        // with them.
                        _origEmail = Email;
                        _origPassword = Password;
                        _origLicenseID = LicenseID;
                        SaveUserInfo();
                    }
                }
                else
                    Success = true;

                //try to update the user data
				//no errors saves the Email, Password and LicenseID
				//otherwise prints an error, doesn't save any data
                Operation = "Update User";
			}
			else
			{
                // Creation always calls AddUser and uses the same error-array test and message
                // extraction as the update branch.
                string result = await Task.Run(() =>
                    native.AddUser(Email, Password, LicenseID));
                if (!result.Contains("errors\":[]"))
                {
                    Success = false;
                    int pos1 = 0;
                    var pos2 = 0;
                    pos1 = result.IndexOf("errors\":[");
                    pos2 = pos1 < 0 ? -1 : result.IndexOf("],", pos1 + 9);
                    string messages = pos2 < pos1 + 11 ? result : result.Substring(pos1 + 10, pos2 - pos1 - 11);

                    UserDialogs.Instance.Alert(messages, "User Management");
                }
                else
                    Success = true;
                Operation = "Create User";
			}

            if (Success)
            {
                UserDialogs.Instance.Alert(Operation + " Successful", "User Management");
                SaveUserInfo();
                // After creating a user, Log logs in with the new credentials; an already
                // logged-in user stays as is.
                if (!_userLoggedIn)
                    Log();
            }
        }
        /// <summary>
        /// Only when ButtonEnabled is true does it open the group page and hand the current group
        /// name and any pending group request ID to GroupViewModel, raising their change events so
        /// the group page shows them.
        /// </summary>
        private void Manage()
        {
            if (ButtonEnabled)
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.Group);
                GroupViewModel.Instance.GroupName = GroupName;
                GroupViewModel.Instance.RequestGroupID = _groupIDRequest;
                GroupViewModel.Instance.RaisePropertyChanged(() => GroupViewModel.Instance.GroupName);
                GroupViewModel.Instance.RaisePropertyChanged(() => GroupViewModel.Instance.RequestGroupID);
            }
        }


        /// <summary>
        /// Toggles login. Logout clears the credentials and group and saves the empty email and
        /// password, so the next Active finds no user. Login defers to CheckForUser.
        /// </summary>
        private void Log()
        {
            var native = DependencyService.Get<INativeServices>();
            if (_userLoggedIn)
			{
                _userLoggedIn = false;
				LogFunction = "Login";
				UserFunction = "Create";
                Email = string.Empty;
                Password = string.Empty;
                _userExists = false;
                GroupName = "";
                SaveUserInfo();

			}
			else
			{
                // CheckForUser is not awaited, so the lines below run with _userLoggedIn as it
                // stood before the server replies; CheckForUser sets the final state and raises
                // the bindables itself when it finishes.
                CheckForUser();
			}
            _userExists = _userLoggedIn;
            if (_userLoggedIn)
                Status = "User Logged In";
            else
                Status = "User Logged Out";
            //Bindables           
            RaisePropertyChanged(() => Status);
            RaisePropertyChanged(() => Email);
            RaisePropertyChanged(() => Password);
            RaisePropertyChanged(() => UserFunction);
            RaisePropertyChanged(() => LogFunction);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => GroupName);
		}

        /// <summary>
        /// Saves email, password and the copy choice; LicenseID and the license password are only
        /// read from Settings here, never written.
        /// </summary>
        private void SaveUserInfo()
        {
            Settings.Current.Set("UserEmail", Email);
            Settings.Current.Set("UserPassword", Password);
            Settings.Current.Set("CopyLocal", _copy);
        }

        /// <summary>
        /// Shape of the get-user reply; CheckForUser only tests the errors array textually and
        /// reads fields from data.
        /// </summary>
        public class UserData
        {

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
        /// User record fields; CheckForUser reads email, group_id, group_request and join_request,
        /// and LicenseData reuses this class to read cloud and cloud_expiration.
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

            /// <summary>
            /// Any entry makes CheckForUser show "Group Join Requested" and set _adminWait.
            /// </summary>
            [JsonProperty("join_request")]
            public List<string> JoinRequest { get; set; }

            [JsonProperty("is_admin")]
            public string IsAdmin { get; set; }

            [JsonProperty("full_rights")]
            public bool FullRights { get; set; }
        }


        /// <summary>
        /// Shape of the group-info reply; only data.group_name is used.
        /// </summary>
        public class GroupInfo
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
            [JsonProperty("group_name")]
            public string GroupName { get; set; }

            [JsonProperty("admin_id")]
            public List<long> AdminId { get; set; }

            [JsonProperty("group_users")]
            public List<long> GroupUsers { get; set; }
        }
        public class Request
        {
            [JsonProperty("group_id")]
            public long GroupId { get; set; }
        }


        /// <summary>
        /// Shape of the cloud license reply; its data is read as DataClass, so Cloud and
        /// CloudExpiration come back as strings.
        /// </summary>
        public class LicenseData
        {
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
        /// Logs in with the stored or typed credentials and fills in subscription and group state.
        /// A loading dialog covers the whole sequence, and any exception is shown as an alert;
        /// HideLoading sits after the try/catch so the dialog closes on both paths. The order
        /// matters: the user record must match before the license is checked, and the group lookup
        /// needs both the record's group ID and an active subscription.
        /// </summary>
        private async void CheckForUser()
        {
            var native = DependencyService.Get<INativeServices>();
            UserDialogs.Instance.ShowLoading("Logging in...");
            
            try
            {
                // Records that the server rejected the credentials, so the typed email and
                // password are kept below for the user to correct.
                var Change = false;
                // With no email there is nothing to check, and the user ends up logged out.
                if (Email != string.Empty)
                {
                    Email = Email.Trim();
                    Password = Password.Trim();
                    string result = await Task.Run(() =>
                        native.GetUserAsync(Email, Password, ""));
                    if (!result.Contains("errors\":[]"))
                    {
                        _userLoggedIn = false;
                        Change = true;
                        int pos1 = 0;
                        var pos2 = 0;
                        pos1 = result.IndexOf("errors\":[");
                        pos2 = pos1 < 0 ? -1 : result.IndexOf("],", pos1 + 9);
                        string messages = pos2 < pos1 + 11 ? result : result.Substring(pos1 + 10, pos2 - pos1 - 11);

                        UserDialogs.Instance.Alert(messages, "User Management");
                    }
                    else
                    {
                        var root = JsonConvert.DeserializeObject<UserViewModel.UserData>(result);
                        // A reply without errors still counts as a login only when the returned
                        // email equals the trimmed Email.
                        if (root.DataData.Email == Email)
                        {
                            _userLoggedIn = true;
                            _origEmail = Email;
                            _origPassword = Password;
                            _origLicenseID = LicenseID;
                            SaveUserInfo();
                        }
                        else
                        {
                            _userLoggedIn = false;
                            GroupName = "None";
                        }

                        if (_userLoggedIn)
                        {
                            // License check; an active cloud value sets _userStatus, and SubEnd
                            // takes the expiration string whatever the state.
                            string result2 = await Task.Run(() => native.CheckCloudLicenseAsync(Email, Password, LicenseID, LicensePW));
                            if (!result2.Contains("errors\":[]"))
                            {
                                _userStatus = false;
                                int pos11 = 0;
                                var pos22 = 0;
                                pos11 = result2.IndexOf("errors\":[");
                                pos22 = result2.IndexOf("],", pos11 + 9);
                                string messages2 = result2.Substring(pos11 + 10, pos22 - pos11 - 11);
                                UserDialogs.Instance.Alert(messages2, "User Management");
                            }
                            else
                            {
                                LicenseData licence = new UserViewModel.LicenseData();
                                licence = JsonConvert.DeserializeObject<UserViewModel.LicenseData>(result2);
                                if (licence.DataData3.Cloud == "Active")
                                    _userStatus = true;
                                else
                                    _userStatus = false;
                                SubEnd = licence.DataData3.CloudExpiration;
                                licence = null;

                            }
                            // SubEnd that is null or equals the literal date tested here counts as
                            // having no end date, so SubStatus shows "None" instead of "Expired"
                            // for an inactive subscription.
                            if(SubEnd == "2020-01-01" || SubEnd == null)
                                _displayDate = false;
                            else
                                _displayDate = true;


                            // A group ID of 0 means no group; group details are fetched only with
                            // an active subscription, otherwise the pending request path below
                            // runs.
                            if (root.DataData.GroupId != 0 && _userStatus)
                            {
                                _adminWait = false;
                                result = await Task.Run(() => native.GroupInfo(Email, Password, root.DataData.GroupId.ToString()));
                                if (!result.Contains("errors\":[]"))
                                {
                                    int pos1 = 0;
                                    var pos2 = 0;
                                    pos1 = result.IndexOf("errors\":[");
                                    pos2 = pos1 < 0 ? -1 : result.IndexOf("],", pos1 + 9);
                                    string messages = pos2 < pos1 + 11 ? result : result.Substring(pos1 + 10, pos2 - pos1 - 11);

                                    UserDialogs.Instance.Alert(messages, "User Management");
                                }
                                else
                                {
                                    var root2 = JsonConvert.DeserializeObject<GroupInfo>(result);
                                    GroupName = root2.DataData.GroupName;
                                    root2 = null;
                                }
                            }
                            else
                            {
                                GroupName = "None";

                                // The first pending group request becomes _groupIDRequest and
                                // GetGroupName fetches its name in the background; the entry is
                                // cast straight to string.
                                if (root.DataData.GroupRequest.Count > 0)
                                {
                                    GroupName = "Group Membership Requested";
                                    _groupIDRequest = (string) root.DataData.GroupRequest[0];
                                    _membershipRequested = true;
                                    _adminWait = false;
                                    GetGroupName();
                                }
                                else
                                {
                                    _membershipRequested = false;
                                    _groupIDRequest = String.Empty;
                                    _adminWait = false;
                                }

                                // Checked after the group request, so a pending join replaces the
                                // text set above.
                                if (root.DataData.JoinRequest.Count > 0)
                                {
                                    GroupName = "Group Join Requested";
                                    _adminWait = true;
                                }
                           
                            }
                        }
                    }
                }
                else
                    _userLoggedIn = false;
            

                // Login success is the single source for _userExists, which drives the button
                // labels below.
                _userExists = _userLoggedIn;
            



                // A logged-in user gets the update action; everyone else gets create.
                if (Email == string.Empty || !_userExists)
                    UserFunction = "Create";
                else
                {
                    _buttonEnabled = true;
                    UserFunction = "Update User";
                }
                if (_userExists)
                    LogFunction = "Logout";
                else
                    LogFunction = "Login";
                // Credentials are cleared when the user is logged out without a server error, such
                // as a mismatched email; after a rejection they stay for the user to correct.
                if (!_userExists && !Change)
                {
                    Email = string.Empty;
                    Password = string.Empty;
                }
                if (_userLoggedIn)
                    Status = "User Logged In";
                else
                    Status = "User Logged Out";

                //Raise Bindables
                RaisePropertyChanged(() => Status);
                RaisePropertyChanged(() => Email);
                RaisePropertyChanged(() => Password);
                RaisePropertyChanged(() => UserFunction);
                RaisePropertyChanged(() => LogFunction);
                RaisePropertyChanged(() => ButtonEnabled);
                RaisePropertyChanged(() => ButtonTextColor);
                RaisePropertyChanged(() => GroupName);
                RaisePropertyChanged(() => SubStatus);
                RaisePropertyChanged(() => SubEnd);
                RaisePropertyChanged(() => PurchButtonEnabled);
                RaisePropertyChanged(() => SelectedCopy);
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "User Management");
            }

            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Fetches the name of the requested group for the pending membership. The continuation
        /// runs off the UI thread, so the change notifications are posted to the main thread. It is
        /// started without waiting, so CheckForUser finishes before the name arrives.
        /// </summary>
        private async void GetGroupName()
        {
            var native = DependencyService.Get<INativeServices>();

            await Task.Run(() => native.GroupInfo(Email,Password, _groupIDRequest)).ContinueWith(t3 =>
            {
                // Reading Result here does not block, because ContinueWith runs only after the
                // task has completed.
                string result = t3.Result;
                if (!result.Contains("errors\":[]"))
                {
                    int pos1 = 0;
                    var pos2 = 0;
                    pos1 = result.IndexOf("errors\":[");
                    pos2 = pos1 < 0 ? -1 : result.IndexOf("],", pos1 + 9);
                    string messages = pos2 < pos1 + 11 ? result : result.Substring(pos1 + 10, pos2 - pos1 - 11);

                    UserDialogs.Instance.Alert(messages, "User Management");
                }
                else
                {
                    var root2 = JsonConvert.DeserializeObject<GroupInfo>(result);
                    GroupName = root2.DataData.GroupName;
                    // The name goes into both GroupName and PendingGroupName so the pending group
                    // is known after GroupName is overwritten.
                    PendingGroupName = root2.DataData.GroupName;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RaisePropertyChanged(() => GroupName);
                        RaisePropertyChanged(() => PendingGroupName);
                    });
                    root2 = null;
                }

            });
        }
        /// <summary>
        /// Opens a two-entry picker popup that starts at the current _copy; OK and Cancel are
        /// routed to the two handlers below, which close the popup.
        /// </summary>
        private async void CopyHit()
        {
            PickerPopupViewModel viewmodel = new PickerPopupViewModel()
            {
                ID = 0,
                OriginalValue = _copy,
                Items = _copies.ToList(),
                Index = _copy,
                Title = "Copy Files",
                OkAction = CopyPickerOk,
                CancelAction = CopyPickerCancel
            };

            var popupPage = new PickerPopup(viewmodel);
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(popupPage);

            
        }
        /// <summary>
        /// Closes the popup, maps the chosen index to its label and back to _copy through
        /// SelectedCopy, then saves it under "CopyLocal"; index must be 0 or 1 to index _copies.
        /// </summary>
        private async void CopyPickerOk(uint id, uint index)
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

            this.SelectedCopy = _copies[index];

            //Copy
            Settings.Current.Set("CopyLocal", _copy);

            //Bindables
            RaisePropertyChanged(() => SelectedCopy);

        }
        /// <summary>
        /// Closes the popup and leaves _copy and the saved setting unchanged.
        /// </summary>
        private async void CopyPickerCancel()
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

        }
    }
}
