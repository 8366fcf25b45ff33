/*
 * Builds the group member list screen and its data rows, and lets an admin open a member or invite
 * a new one. Active subscribes to the back-press message, loads credentials from settings and
 * starts Update. Update makes a series of awaited native service calls: group admin info decides
 * admin status and which members are enabled, the member list fills Items, and for admins each
 * pending join request is looked up and added as a row. Selecting a row as admin copies that
 * member's data into GroupAdminViewModel.Instance and switches the detail page. The nested classes
 * are the row models bound by the list and the JSON shapes Newtonsoft fills from the service
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Acr.Settings;
using Newtonsoft.Json;
using DaltaNor.Views;
using DaltaNor.Style;
using GalaSoft.MvvmLight;

namespace DaltaNor.ViewModels
{
    
    /// <summary>
    /// User list overview screen
    /// </summary>
    public class UserListViewModel : BaseMenuPageViewModel
    {
        #region " Properties "
        //********************************************
        /// <summary>
        /// get row height
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                // Phones get a 0.8 star row weight; any other idiom, tablet or desktop, gets 0.83.
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.8, GridUnitType.Star);
                return new GridLength(0.83, GridUnitType.Star);
            }
        }
        /// <summary>
        /// Stays the same collection for the life of the view model, so list bindings never need a
        /// new source; Update clears and refills it in place.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items = new ObservableCollection<DirFile>();
        private DirFile _selectedItem;
        /// <summary>
        /// Set only by Update, from whether the admin info call succeeded; it drives AdminVisible,
        /// Col, ColSpan and each new row's admin flag.
        /// </summary>
        private bool _isAdmin;

        //********************************************
        /// <summary>
        /// get list of items for listview file management
        /// </summary>
        public readonly ObservableCollection<DirFile2> ItemsConfig = new ObservableCollection<DirFile2>();

        //********************************************
        /// <summary>
        /// get/set group id of the listed users
        /// </summary>
        public string GroupID { get; set; } = string.Empty;
        /// <summary>
        /// The constructor assigns it, so it refers to the most recently created instance.
        /// </summary>
        public static UserListViewModel Instance;
        
        //********************************************
        /// <summary>
        /// constructor to initialize defaults
        /// </summary>
        public UserListViewModel()
        {
            // Publishes this object through the static Instance before any command or binding can
            // run.
            Instance = this;
            BackCommand = new Command(Back);
            InviteCommand = new Command(Invite);
            _selectedItem = null;
            RaisePropertyChanged(() => Items);
        }
        
        /// <summary>
        /// The six column weights sum to 1.0 on both idioms: tablet 0.05+0.4+0.15+0.1+0.1+0.2 and
        /// phone 0.05+0.55+0.1+0.1+0.05+0.15. A change to one width needs a matching change to
        /// another to keep the total.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.05, GridUnitType.Star);
                return new GridLength(0.05, GridUnitType.Star);
            }
        }

        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.4, GridUnitType.Star);
                return new GridLength(0.55, GridUnitType.Star);
            }
        }

        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.15, GridUnitType.Star);
                return new GridLength(0.1, GridUnitType.Star);
            }
        }

        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.1, GridUnitType.Star);
                return new GridLength(0.1, GridUnitType.Star);
            }
        }

        public GridLength Width5
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.1, GridUnitType.Star);
                return new GridLength(0.05, GridUnitType.Star);
            }
        }

        public GridLength Width6
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.2, GridUnitType.Star);
                return new GridLength(0.15, GridUnitType.Star);
            }
        }

        //********************************************
        /// <summary>
        /// get base font size
        /// </summary>
        public double fontSize
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return FontResources.Small;
                return FontResources.Small;
            }
        }

        //********************************************
        /// <summary>
        /// get base count title
        /// </summary>
        public string ConfigsTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return "Configs";
                return "Cfgs";
            }
        }
        public string TrendsTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return "Trends";
                return "Trds";
            }
        }
        public string StateTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return "State";
                return "St";
            }
        }
        public string PendingTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return "Pending";
                return "Pnd";
            }
        }

        //********************************************
        /// <summary>
        /// User list for listview
        /// </summary>
        public ObservableCollection<DirFile> Items
        {
            get { return _items; }
        }

        //********************************************
        /// <summary>
        /// user selected in listview
        /// </summary>
        public DirFile Item
        {
            // Update writes _selectedItem directly rather than through this setter, so clearing
            // the selection after a reload does not navigate.
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                // Navigation happens only for admins. Others get an alert, but the selection has
                // already been stored.
                if (AdminVisible)
                {
                    // The screen is being left, so the back-press handler is dropped first;
                    // otherwise a later back press would still run Back on this view model.
                    MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                    ItemsConfig.Clear();
                    // The page is switched before the target view model is filled. The raised
                    // changes below then make its bound labels re-read the copied group, email,
                    // state and pending values.
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.GroupAdmin);
                    GroupAdminViewModel.Instance.GroupName = GroupName;
                    GroupAdminViewModel.Instance.GroupID = GroupID;
                    GroupAdminViewModel.Instance.UserID = _selectedItem.UserID;
                    GroupAdminViewModel.Instance._state = _selectedItem._state;
                    GroupAdminViewModel.Instance._pending = _selectedItem._pending;
                    GroupAdminViewModel.Instance.UserEmail = _selectedItem.Email;
                    GroupAdminViewModel.Instance.RaisePropertyChanged(() => GroupAdminViewModel.Instance.GroupName);
                    GroupAdminViewModel.Instance.RaisePropertyChanged(() => GroupAdminViewModel.Instance.UserEmail);
                    GroupAdminViewModel.Instance.RaisePropertyChanged(() => GroupAdminViewModel.Instance.State);
                    GroupAdminViewModel.Instance.RaisePropertyChanged(() => GroupAdminViewModel.Instance.IsPendingVisible);
                }
                else
                    UserDialogs.Instance.Alert("Only an Admin can access this data", "User List");
            }
        }



        public bool BackVisible { get; private set; }
        public bool AdminVisible { get { return _isAdmin; } }

        /// <summary>
        /// Admins get column 1 with span 1. Non-admins get column 0 with span 2, so that element
        /// covers both columns.
        /// </summary>
        public string Col
        {
            get
            {
                if (_isAdmin)
                    return "1";
                return "0";
            }
        }

        public string ColSpan
        {
            get
            {
                if (_isAdmin)
                    return "1";
                return "2";
            }
        }
        //********************************************
        /// <summary>
        /// get/set group name
        /// </summary>
        public string GroupName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string LicenseID { get; set; } = string.Empty;
        public Dictionary<string, string> GroupUsers { get; set; }
        
        #endregion

        #region " Event Handlers "
        //********************************************
        /// <summary>
        /// get commands
        /// </summary>
        public ICommand BackCommand { get; private set; }
        public ICommand InviteCommand { get; private set; }

        /// <summary>
        /// Runs when the page becomes active. Each credential is overwritten only if its settings
        /// key exists, so a missing key keeps the previous value or the empty default.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Back());
            
            if (Settings.Current.Contains("LicenseID"))
                LicenseID = Settings.Current.Get<string>("LicenseID");
            if (Settings.Current.Contains("UserEmail"))
                Email = Settings.Current.Get<string>("UserEmail");
            if (Settings.Current.Contains("UserPassword"))
                Password = Settings.Current.Get<string>("UserPassword");

            // Stray spaces are removed before the values are sent with every service call in
            // Update and EmailMsgConfirm.
            Email = Email.Trim();
            Password = Password.Trim();
            
            Update();
        }

        /// <summary>
        /// Drops the back-press subscription so that back presses on other pages no longer reach
        /// this view model.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// query server for group members and pending join requests
        /// </summary>
        private async void Update()
        {
            // The old rows are removed before the loading dialog appears, so the list is empty
            // while the calls run.
            _items.Clear();
            UserDialogs.Instance.ShowLoading("Generating list...");
            
            try
            {
                // Resolves the platform implementation of the native services through the
                // Xamarin.Forms dependency service.
                var native = DependencyService.Get<DependencyObjects.INativeServices>();
            
                //Run in background thread
                var responseAdmin = await Task.Run(() => native.GroupAdminInfo(Email, Password));

                // A reply counts as a success only if it contains an empty errors list. The
                // fragment after `errors":[` is 9 characters long. For `{"errors":["bad"],...}`,
                // s1=1, s2=15 and s1+11=12, so the substring starts at 11 and is 15-11-1=3
                // characters long, giving "bad" without its quotes. If there is no errors key, s2
                // is -1, which is below s1+11, so the whole reply is shown.
                if (!responseAdmin.Contains("errors\":[]"))
                {
                    var s1 = responseAdmin.IndexOf("errors\":[");
                    var s2 = s1 < 0 ? -1 : responseAdmin.IndexOf("],", s1+9);
                    var s3 = s2 < s1 + 11 ? responseAdmin : responseAdmin.Substring(s1 + 10, (s2) - (s1 + 10)-1);
                    // An error that mentions admin is the expected result for a non-admin user, so
                    // no alert is shown for it.
                    if (!s3.Contains("admin"))
                        UserDialogs.Instance.Alert(s3, "User List");
                    // "0" marks a failed reply. It sends the code below down the non-admin branch.
                    responseAdmin = "0";
                }

                if (responseAdmin != "0")
                {
                    _isAdmin = true;
                    // GroupUsers maps a user ID string to a flag. A member counts as enabled only
                    // when the flag is exactly "yes".
                    var groupData = JsonConvert.DeserializeObject<GroupAdminData>(responseAdmin);
                    GroupUsers = groupData.DataData.GroupUsers;
                }
                else
                    _isAdmin = false;


                //Run in background thread
                var response = await Task.Run(() => native.GetGroupMembersAsync(Email, Password));
                // Same error extraction as the admin reply. Here every error is alerted, and "0"
                // skips building the member rows.
                if (!response.Contains("errors\":[]"))
                {
                    var s1 = response.IndexOf("errors\":[");
                    var s2 = s1 < 0 ? -1 : response.IndexOf("],", s1 + 9);
                    var s3 = s2 < s1 + 11 ? response : response.Substring(s1 + 10, (s2) - (s1 + 10) - 1);
                    UserDialogs.Instance.Alert(s3, "User List");
                    response = "0";
                }

                if (response != "0")
                {
                    var cloudList = JsonConvert.DeserializeObject<CloudUsers>(response);
                    var enabled = false;
                    var listed = false;
                    string value;
                    var i = 0;
                    // A member is enabled only when GroupUsers exists, holds the member's ID as a
                    // key, and maps it to "yes". Every other case gives false.
                    for(var x=0;x<cloudList.DataData.Count;++x)
                    {
                        if (GroupUsers != null)
                        {
                            listed = GroupUsers.TryGetValue(cloudList.DataData[x].UserId.ToString(), out value);
                            if (listed)
                            {
                                if (value == "yes")
                                    enabled = true;
                                else
                                    enabled = false;
                            }
                            else
                                enabled = false;
                        }
                        else
                            enabled = false;

                        // This is overwritten on each pass, so GroupID ends up holding the group
                        // ID of the last member listed. An empty member list leaves it unchanged.
                        GroupID = cloudList.DataData[x].GroupId.ToString();
                        // The row index is the loop position padded to two digits, so x=3 gives
                        // "03". Member rows are never pending and take the admin flag worked out
                        // above.
                        _items.Add(new DirFile(x.ToString("D2"), cloudList.DataData[x].UserId, cloudList.DataData[x].Email, cloudList.DataData[x].ConfigurationsInuse, 
                            cloudList.DataData[x].TrendsInuse, enabled, false, _isAdmin));
                        ++i;
                    }
                }
            
                // Pending join requests are fetched only for admins, after the members, so they
                // appear at the end of the list.
                if (_isAdmin)
                {
                    //Run in background thread
                    var pendingResponse = await Task.Run(() => native.GetPendingJoinRequests(Email, Password));
                    // On error the fragment is alerted and no pending rows are added. The member
                    // rows already added stay in the list.
                    if (!pendingResponse.Contains("errors\":[]"))
                    {
                        var s1 = pendingResponse.IndexOf("errors\":[");
                        var s2 = s1 < 0 ? -1 : pendingResponse.IndexOf("],", s1 + 9);
                        var s3 = s2 < s1 + 11 ? pendingResponse : pendingResponse.Substring(s1 + 10, (s2) - (s1 + 10) - 1);
                        UserDialogs.Instance.Alert(s3, "User List");
                    }
                    else
                    {
                        var ulPending = JsonConvert.DeserializeObject<PendingRequests>(pendingResponse);
                        // Each user lookup is awaited before m advances, so the lambda reads the m
                        // of the current pass, and pending rows are added in request order.
                        for (var m = 0; m < ulPending.DataData.Count; ++m)
                        {
                            //Run in background thread
                            var userResponse = await Task.Run(() => native.GetUserAsync(Email, Password, ulPending.DataData[m].UserId.ToString()));

                            // A failed lookup alerts its error and skips that one request. The
                            // loop goes on with the rest.
                            if (!userResponse.Contains("errors\":[]"))
                            {
                                var s1 = userResponse.IndexOf("errors\":[");
                                var s2 = s1 < 0 ? -1 : userResponse.IndexOf("],", s1 + 9);
                                var s3 = s2 < s1 + 11 ? userResponse : userResponse.Substring(s1 + 10, (s2) - (s1 + 10) - 1);
                                UserDialogs.Instance.Alert(s3, "User List");
                            }
                            else
                            {
                                var ulUser = JsonConvert.DeserializeObject<UserData>(userResponse);
                                // Numbering continues after the members: with five rows already
                                // present, the first pending row gets "05". Pending rows are
                                // marked enabled, pending and admin.
                                _items.Add(new DirFile(_items.Count.ToString("D2"), ulUser.DataData.UserId, ulUser.DataData.Email, ulUser.DataData.ConfigurationsInuse,
                                    ulUser.DataData.TrendsInuse, true, true, true));
                            }
                        }
                    }
                }

                // Clears the selection without the setter, so no navigation is triggered. The
                // following change notifications make the bindings re-read the admin-dependent
                // layout values.
                _selectedItem = null;
                RaisePropertyChanged(() => AdminVisible);
                this.RaisePropertyChanged(() => Items);
                this.RaisePropertyChanged(() => BackVisible);
                this.RaisePropertyChanged(() => Col);
                this.RaisePropertyChanged(() => ColSpan);
            }
            catch (Exception ex)
            {
                // Any exception from a call or from JSON parsing ends the update with its message
                // in an alert. Rows added before the failure stay in the list.
                UserDialogs.Instance.Alert(ex.Message, "User List");
            }
            // Placed after the try/catch so the loading dialog is hidden on both the success and
            // the exception path.
            UserDialogs.Instance.HideLoading();
        }
        //////////////////////////////////////////////////////////////////////////
        private void Back()
        {
            // Unsubscribes before navigating, so the handler cannot run again for this page after
            // leaving it.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Group);
        }
        //////////////////////////////////////////////////////////////////////////
        private void Invite()
        {
            // Opens a text prompt; EmailMsgConfirm receives the result when the user confirms or
            // cancels.
            PromptConfig pc = new PromptConfig()
            {
                Title = "User Management",
                OkText = TextResources.TextResource.OkID,
                CancelText = "Cancel",
                Message = "Enter email address of user to invite",
                OnAction = EmailMsgConfirm
            };
            UserDialogs.Instance.Prompt(pc);
        }
        //////////////////////////////////////////////////////////////////////////
        private async void EmailMsgConfirm(PromptResult exit)
        {
            // Cancel does nothing; only a confirmed prompt sends an invite.
            if (exit.Ok)
            {
                //send invite
                var InviteEmail = exit.Text;
                // The empty check runs on the untrimmed text; trimming happens afterwards.
                if (InviteEmail == "")
                {
                    UserDialogs.Instance.Alert("Enter valid email address", "User Management");
                    return;
                }
                InviteEmail = InviteEmail.Trim();

                var native = DependencyService.Get<DependencyObjects.INativeServices>();
                
                //Run in background thread
                var response = await Task.Run(() => native.InviteMembership(Email, Password, InviteEmail));

                // An empty errors list means the invite was sent. Otherwise the first error
                // fragment is extracted the same way as in Update.
                if (response.Contains("errors\":[]"))
                {
                    UserDialogs.Instance.Alert("Invite email sent to " + InviteEmail, "User Management");
                }
                else
                {
                    var s1 = response.IndexOf("errors\":[");
                    var s2 = s1 < 0 ? -1 : response.IndexOf("],", s1 + 9);
                    var s3 = s2 < s1 + 11 ? response : response.Substring(s1 + 10, (s2) - (s1 + 10) - 1);
                    UserDialogs.Instance.Alert(s3, "User Management");
                }
            }
        }
        #endregion

        #region " File Management "

        /// <summary>
        /// Loaded once and shared, through static access, by every DirFile2 row's DirectionImage
        /// and DownloadImage.
        /// </summary>
        private static ImageSource _downloadImage = ImageSource.FromFile(ImageResources.Download);


        /// <summary>
        /// Read-only row for one member or pending user. The constructor fixes all values, and the
        /// getters turn them into display text.
        /// </summary>
        public class DirFile
        {
            private readonly string _index;
            private readonly long _userID;
            private readonly string _email;
            private readonly long _configs;
            private readonly long _trends;
            /// <summary>
            /// Public so the Item setter can copy the raw flags to GroupAdminViewModel.Instance,
            /// not just the display strings.
            /// </summary>
            public readonly bool _state;
            public readonly bool _pending;
            public readonly bool _isAdmin;

            public DirFile(string index, long userID, string email, long configs, long trends, bool state, bool pending, bool isAdmin)
            {
                _index = index;
                _userID = userID;
                _email = email;
                _configs = configs;
                _trends = trends;
                _state = state;
                _pending = pending;
                _isAdmin = isAdmin;
            }

            public string Index { get { return _index; } }
            public string Email { get { return _email; } }
            public long Configs { get { return _configs; } }
            public long Trends { get { return _trends; } }
            /// <summary>
            /// Gives the full word on tablets and a short form on other idioms, e.g. "Enabled" or
            /// "En".
            /// </summary>
            public string State
            {
                get
                {
                    if (_state)
                    {
                        if (Device.Idiom == TargetIdiom.Tablet)
                            return "Enabled";
                        return "En";
                    }
                    else
                    {
                        if (Device.Idiom == TargetIdiom.Tablet)
                            return "Disabled";
                        return "Dis";
                    }
                }
                // The empty setter ignores any value written by a binding, so the text always
                // comes from _state.
                set {}
            }

            public string Pending
            {
                // Shown as "Yes" only for rows built from pending join requests in Update.
                get { return _pending ? "Yes" : "No"; }
            }

            /// <summary>
            /// Converted to text because the admin view model takes the user ID as a string.
            /// </summary>
            public string UserID { get { return _userID.ToString(); } }

            public bool IsAdmin { get { return _isAdmin; } }
            /// <summary>
            /// Per-row copies of the screen's column weights. They need to stay equal to the
            /// header's Width1–Width6 so rows line up with the header.
            /// </summary>
            public GridLength Width1
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.05, GridUnitType.Star);
                    return new GridLength(0.05, GridUnitType.Star);
                }
            }

            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.4, GridUnitType.Star);
                    return new GridLength(0.55, GridUnitType.Star);
                }
            }

            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.15, GridUnitType.Star);
                    return new GridLength(0.1,GridUnitType.Star);
                }
            }

            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.1, GridUnitType.Star);
                    return new GridLength(0.1, GridUnitType.Star);
                }
            }

            public GridLength Width5
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.1, GridUnitType.Star);
                    return new GridLength(0.05, GridUnitType.Star);
                }
            }

            public GridLength Width6
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.2, GridUnitType.Star);
                    return new GridLength(0.15, GridUnitType.Star);
                }
            }
        }


        /// <summary>
        /// Row model for a cloud file entry, kept in ItemsConfig. The Item setter clears that
        /// collection when an admin opens a member.
        /// </summary>
        public class DirFile2
        {
            private string _index;
            private string _tag;
            private string _date;
            private string _longtag;
            private string _device;
            private string _filename;
            private string _notes;
            private string _cloudIndex;
            private bool _manageMode;
            /// <summary>
            /// One cloud icon loaded once and shared by all rows.
            /// </summary>
            private static ImageSource _cloudImage = ImageSource.FromFile(ImageResources.Cloud);

            /// <summary>
            /// The date parameter comes after longtag and device, while the fields are assigned in
            /// a different order; callers must pass the arguments in the parameter order.
            /// </summary>
            public DirFile2(string index, string tag, string longtag, string device, string date, string filename, string notes, string cloudIndex)
            {
                _index = index;
                _tag = tag;
                _date = date;
                _longtag = longtag;
                _device = device;
                _filename = filename;
                _notes = notes;
                _cloudIndex = cloudIndex;
            }

            public string Tag { get { return _tag; } }
            public string Date { get { return _date; } }
            public string LongTag { get { return _longtag; } }
            public string DeviceModel { get { return _device; } }
            public string FileName { get { return _filename; } }
            public string Notes { get { return _notes; } }

            public string Index
            {
                get { return _index; }
                set { _index = value; }
            }

            public string CloudIndex
            {
                get { return _cloudIndex; }
                set { _cloudIndex = value; }
            }

            /// <summary>
            /// Both image setters ignore values written by bindings, so every row shows the shared
            /// static images.
            /// </summary>
            public ImageSource Image
            {
                get { return _cloudImage; }  
                set {}
            }

            public ImageSource DirectionImage
            {
                get { return _downloadImage; }
                set {}
            }

            /// <summary>
            /// The inverse of ManageMode: the location element hides while a row is in manage mode.
            /// </summary>
            public bool LocationVisible { get { return !_manageMode; } }

            public bool ManageMode
            {
                get { return _manageMode; }
                set { _manageMode = value; }
            }

            public ImageSource DownloadImage { get { return _downloadImage; } }

            /// <summary>
            /// The five file-row weights also sum to 1.0: tablet 0.05+0.25+0.30+0.25+0.15 and phone
            /// 0.06+0.2+0.35+0.24+0.15.
            /// </summary>
            public GridLength Width1
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.05, GridUnitType.Star);
                    return new GridLength(0.06, GridUnitType.Star);
                }
            }

            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.25, GridUnitType.Star);
                    return new GridLength(0.2, GridUnitType.Star);
                }
            }

            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.30, GridUnitType.Star);
                    return new GridLength(0.35, GridUnitType.Star);
                }
            }

            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.25, GridUnitType.Star);
                    return new GridLength(0.24, GridUnitType.Star);
                }
            }

            public GridLength Width5
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.15, GridUnitType.Star);
                    return new GridLength(0.15, GridUnitType.Star);
                }
            }
        }

        /// <summary>
        /// JSON shape for a cloud configuration entry. The lowercase and snake_case property names
        /// match the reply keys directly, with no attributes.
        /// </summary>
        public class CloudConfigs
        {
            public int id { get; set; }
            public string tag { get; set; }
            public string model { get; set; }
            public string date { get; set; }
            public string long_tag { get; set; }
            public string file_name { get; set; }
            public string notes { get; set; }
            public bool txt { get; set; }
            public bool pdf { get; set; }
            public bool dc { get; set; }
        }

        /// <summary>
        /// Envelope of the group member reply. Update reads only DataData, which has one Datum per
        /// member.
        /// </summary>
        public class CloudUsers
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
        /// One group member as the service sends it. Update uses the user ID, email, group ID and
        /// the two in-use counts.
        /// </summary>
        public class Datum
        {
            /// <summary>
            /// Turned into a string in Update to look the member up in GroupUsers.
            /// </summary>
            [JsonProperty("user_id")]
            public long UserId { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("license_id")]
            public long LicenseId { get; set; }

            /// <summary>
            /// Copied into GroupID for each member while the list is built.
            /// </summary>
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
            public List<object> GroupRequest { get; set; }

            /// <summary>
            /// Typed as JoinRequest entries, while the group_request list next to it stays untyped
            /// objects.
            /// </summary>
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

        /// <summary>
        /// Reply from the group admin info call. It is parsed only after the errors check has
        /// passed.
        /// </summary>
        public class GroupAdminData
        {
            [JsonProperty("data")]
            public DataClass DataData { get; set; }

            [JsonProperty("request")]
            public List<object> Request { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<string> Messages { get; set; }
        }

        public class DataClass
        {
            [JsonProperty("group_name")]
            public string GroupName { get; set; }

            [JsonProperty("admin_id")]
            public List<long> AdminId { get; set; }

            /// <summary>
            /// Keys are user ID strings and values are flags. Update treats only "yes" as enabled.
            /// </summary>
            [JsonProperty("group_users")]
            public Dictionary<string, string> GroupUsers { get; set; }
        }

        /// <summary>
        /// Reply listing pending join requests, one Datum2 per request.
        /// </summary>
        public class PendingRequests
        {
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
            [JsonProperty("request_id")]
            public long RequestId { get; set; }

            /// <summary>
            /// The only field Update reads. It is passed as a string to the per-user lookup.
            /// </summary>
            [JsonProperty("user_id")]
            public long UserId { get; set; }
        }

        /// <summary>
        /// Reply from the single-user lookup. Its request part is an object, not the list the other
        /// envelopes use.
        /// </summary>
        public class UserData
        {
            [JsonProperty("data")]
            public DataClassUser DataData { get; set; }

            [JsonProperty("request")]
            public Request Request { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<object> Messages { get; set; }
        }

        /// <summary>
        /// The same fields as Datum plus an is_admin string. Update reads the ID, email and in-use
        /// counts to build a pending row.
        /// </summary>
        public class DataClassUser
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

            [JsonProperty("group_request")]
            public List<object> GroupRequest { get; set; }

            [JsonProperty("join_request")]
            public List<object> JoinRequest { get; set; }

            [JsonProperty("is_admin")]
            public string IsAdmin { get; set; }
        }

        /// <summary>
        /// Shape of the request echo in UserData: just the group ID.
        /// </summary>
        public class Request
        {
            [JsonProperty("group_id")]
            public long GroupId { get; set; }
        }
        //////////////////////////////////////////////////////////////////////////


        #endregion
    }
}
