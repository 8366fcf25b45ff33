/*
 * Drives a group-management page: on each activation it reads stored credentials and the
 * membership flags held by UserViewModel.Instance, picks one of four states, and relabels two
 * buttons to match. The two button commands dispatch on that state to create, join, view, leave or
 * accept a group. Each of those calls a native service through DependencyService on a background
 * task, detects success by the literal text of an empty errors array in the JSON reply, and
 * otherwise cuts the first error out of the raw text and shows it. The bound properties are plain
 * auto-properties, so each change is followed by an explicit RaisePropertyChanged.
 */
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// View model for the group page, reached by other view models through the static Instance.
    /// </summary>
    public class GroupViewModel : BaseMenuPageViewModel
    {
        #region Parameters

        /// <summary>
        /// Holds the most recently constructed instance; the constructor overwrites it on each
        /// construction.
        /// </summary>
        public static GroupViewModel Instance;

        /// <summary>
        /// Page state from 0 to 3, used both as the index into _Function1 and _Function2 and as the
        /// case value in Function1 and Function2, so those arrays and switches must stay the same
        /// length and order.
        /// </summary>
        private int _iFunction = 0;
        private readonly string[] _Function1 =
        {
            "Create New",  "View Members", "Accept", "Back"
        };

        /// <summary>
        /// States 2 and 3 have empty labels here, and Function2 does nothing in those states.
        /// </summary>
        private readonly string[] _Function2 =
        {
            "Join Existing", "Leave Group", "", ""
        };
        #endregion Parameters


        #region Setters and Getters
        // Email of User
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// Filled from the UserPassword setting in Active and trimmed there, then sent with Email
        /// on every native call.
        /// </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Auto-property without change notification; callers that set it raise GroupName
        /// themselves, and CreateGroup rejects "None" because UserViewModel uses that value to mean
        /// no group.
        /// </summary>
        public string GroupName { get; set; } = string.Empty;

        public string GroupFunction1 { get; set; } = string.Empty;

        public string GroupFunction2 { get; set; } = string.Empty;

        /// <summary>
        /// Read from the LicenseID setting in Active when that key exists.
        /// </summary>
        public string LicenseID { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;

        public bool RequestActive { get; set; } = false;

        /// <summary>
        /// Passed as the group identifier to the native GroupInfo and AcceptMembership calls.
        /// </summary>
        public string RequestGroupID { get; set; } = string.Empty;


        #endregion Setters and Getters

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public GroupViewModel()
        {
            // Publishes this object so other view models can reach it through Instance.
            Instance = this;
            GroupCommand1 = new Command(Function1);
            GroupCommand2 = new Command(Function2);
            BackCommand = new Command(Return);
        }

        #endregion Constructors


        #region Globals


        /// <summary>
        /// Gives the main body 0.8 star of the page height.
        /// </summary>
        public override GridLength MainBodyHeight => new GridLength(0.8, GridUnitType.Star);

        /// <summary>
        /// Columns 1 to 6 are star weights, so each gets its share of the sum: on a tablet they add
        /// to 1.00, on a phone to 0.98, so the phone's Width4 gets 0.649 / 0.98, about 66% of the
        /// row.
        /// </summary>
        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.30, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);
        /// <summary>
        /// On phones this and Width5 are 0.0005 star, which leaves the separator columns almost no
        /// width.
        /// </summary>
        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);
        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);


        #endregion Globals

        #region COMMANDS

        public System.Windows.Input.ICommand BackCommand { get; private set; }
        public System.Windows.Input.ICommand GroupCommand1 { get; private set; }
        public System.Windows.Input.ICommand GroupCommand2 { get; private set; }
        #endregion COMMANDS

        #region OVERRIDES

        /// <summary>
        /// Runs when the page becomes active: it reloads credentials, then derives _iFunction and
        /// Status from the shared flags and refreshes the bindings.
        /// </summary>
        public override void Active()
        {
            // Return removes this subscription, and so do ViewMembers and Inactive. Every path
            // that leaves the page must unsubscribe, or a back press on another page still calls
            // Return here.
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Return());

            // Each setting is read only if present, so a missing key keeps the value the property
            // already held.
            if (Settings.Current.Contains("LicenseID"))
            {
                LicenseID = Settings.Current.Get<string>("LicenseID");
            }

            if (Settings.Current.Contains("UserEmail"))
            {
                Email = Settings.Current.Get<string>("UserEmail");
            }

            if (Settings.Current.Contains("UserPassword"))
            {
                Password = Settings.Current.Get<string>("UserPassword");
            }

            // Whitespace is stripped because Email is later compared with == against the address
            // in the server's member list.
            Email = Email.Trim();
            Password = Password.Trim();
            
            // A pending membership request takes precedence over waiting on an admin; only when
            // neither flag is set does the group name choose state 0 or state 1.
            if (UserViewModel.Instance._membershipRequested)
            {
                _iFunction = 2;
                Status = "Join requested";
            }
            else
            {
                if (UserViewModel.Instance._adminWait)
                {
                    _iFunction = 3;
                    Status = "Waiting on Admin";
                }
                else
                {
                    Status = string.Empty;
                    if (UserViewModel.Instance.GroupName == "None")
                    {
                        _iFunction = 0;
                    }
                    else
                    {
                        _iFunction = 1;
                    }
                }
            }

            // For example, state 2 gives the buttons "Accept" and an empty label, and state 3
            // gives "Back" and an empty label.
            GroupFunction1 = _Function1[_iFunction];
            GroupFunction2 = _Function2[_iFunction];

            RaisePropertyChanged(() => GroupName);
            RaisePropertyChanged(() => GroupFunction1);
            RaisePropertyChanged(() => GroupFunction2);
            RaisePropertyChanged(() => Status);
        }

        /// <summary>
        /// Drops the back-button subscription made in Active.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }


        #endregion OVERRIDES

        #region METHODS


        //exit the page
        private void Return()
        {
            // Unsubscribes before switching pages so a later back press is not routed here.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.UserManagement);
        }

        // Group command 1
        private void Function1()
        {
            // The action depends on the state set in Active or by a successful create or accept,
            // not on the label text.
            switch (_iFunction)
            {
                case 0:
                    CreateGroup();
                    break;

                case 1:
                    ViewMembers();
                    break;
                case 2: // accept join
                    AcceptJoin();
                    break;
                case 3:  //back
                    Return();
                    break;

            }
        }

        //Group command 2
        private void Function2()
        {
            // States 2 and 3 are no-ops, matching their empty labels.
            switch (_iFunction)
            {
                case 0:
                    JoinExisting();
                    break;

                case 1:
                    LeaveGroup();
                    break;
                case 2:
                    break;
                case 3:
                    break;
            }

        }

        // get the group name from the server
        private async void GetGroupName()
        {
            // Resolves the platform implementation at call time; the request itself runs on a pool
            // thread so the UI is not blocked during the network call.
            INativeServices native = DependencyService.Get<INativeServices>();

            string json = await Task.Run(() => native.GroupInfo(Email, Password, RequestGroupID));
            // in the event of an error, display it and return
            if (!json.Contains("errors\":[]"))
            {
                // find the error message
                int index = json.IndexOf("errors\":[");
                // Extracts the first error text, e.g. for {"errors":["Bad"], index is 2, index2 is
                // 16, and Substring(12, 3) yields Bad; the +10 and -11 skip the bracket and the
                // quotes around the message.
                int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                // If the marker or the closing "]," is missing, index2 is -1 and the whole raw
                // response is shown instead.
                string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);

                UserDialogs.Instance.Alert(error, "Group Management");
                error = null;
            }
            else
            {

                // Deserialized only on success, when the reply carries an empty errors list.
                GroupInfo theresults = JsonConvert.DeserializeObject<GroupInfo>(json);
                // set the user's group name
                GroupName = theresults.DataData.GroupName;
                theresults = null;
            }


        }

        /// <summary>
        /// Prompts for a new name; the result is handled asynchronously in GroupMsgConfirm.
        /// </summary>
        private void CreateGroup()
        {
            PromptConfig pConfig = new PromptConfig
            {
                Title = "Group Management",
                OkText = TextResource.OkID,
                CancelText = "Cancel",
                Message = "Enter Group Name to create",
                OnAction = exit => GroupMsgConfirm(exit)

            };
            UserDialogs.Instance.Prompt(pConfig);

        }

        /// <summary>
        /// Handles the create prompt: Cancel does nothing, and an empty name or "None" is refused
        /// before any request is sent.
        /// </summary>
        private async void GroupMsgConfirm(PromptResult exit)
        {
            if (exit.Ok)
            {
                INativeServices native = DependencyService.Get<INativeServices>();
                string GrpName = exit.Text;
                if (GrpName == "" || GrpName == "None")
                {
                    UserDialogs.Instance.Alert("Enter valid Group Name", "Group Managment");
                }
                else
                {
                    // request creation of the group
                    string json = await Task.Run(() => native.RequestGroupMembership(Email, Password, Email, GrpName, "yes"));
                    if (!json.Contains("errors\":[]"))
                    {
                        // find the error message
                        int index = json.IndexOf("errors\":[");
                        int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                        // Same extraction as in GetGroupName: either the error text inside the
                        // brackets or the whole reply.
                        string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);
                        UserDialogs.Instance.Alert(error, "Group Managment");
                        // Marks failure so the success block below is skipped.
                        json = "0";
                        error = null;

                    }

                    if (json != "0")
                    {
                        UserDialogs.Instance.Alert("Group " + GrpName + " created", "Group Managment");
                        GroupName = GrpName;
                        // Moves straight to state 1 so the buttons become View Members and Leave
                        // Group without waiting for the next Active.
                        _iFunction = 1;
                        GroupFunction1 = _Function1[_iFunction];
                        GroupFunction2 = _Function2[_iFunction];
                        RaisePropertyChanged(() => GroupName);
                        RaisePropertyChanged(() => GroupFunction1);
                        RaisePropertyChanged(() => GroupFunction2);
                        RaisePropertyChanged(() => Status);
                        // Clears both flags and copies the name into UserViewModel so that the
                        // next Active also lands in state 1 instead of reverting.
                        UserViewModel.Instance._membershipRequested = false;
                        UserViewModel.Instance._adminWait = false;
                        UserViewModel.Instance.GroupName = GroupName;

                    }
                }
            }

        }

        //View members
        private void ViewMembers()
        {
            // Leaving for the member list, so the back-button subscription is dropped as in
            // Return.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.UserList);
            // The member list learns the group name here rather than loading it itself, and is
            // notified explicitly because the value is set from outside.
            UserListViewModel.Instance.GroupName = GroupName;
            UserListViewModel.Instance.RaisePropertyChanged(() => UserListViewModel.Instance.GroupName);

        }

        /// <summary>
        /// Prompts for an existing name; the result is handled asynchronously in JoinMsgConfirm.
        /// </summary>
        private void JoinExisting()
        {
            PromptConfig pConfig = new PromptConfig
            {
                Title = "Group Management",
                OkText = TextResource.OkID,
                CancelText = "Cancel",
                Message = "Enter Group Name to Join",
                OnAction = exit => JoinMsgConfirm(exit)
            };
            UserDialogs.Instance.Prompt(pConfig);
}

        /// <summary>
        /// Handles the join prompt with the same name checks as GroupMsgConfirm.
        /// </summary>
        private async void JoinMsgConfirm(PromptResult exit)
        {
            if (exit.Ok)
            {
                INativeServices native = DependencyService.Get<INativeServices>();
                string GrpName = exit.Text;
                if (GrpName == "" || GrpName == "None")
                {
                    UserDialogs.Instance.Alert("Enter valid Group Name", "Group Managment");
                }
                else
                {
                    // request membership of the group
                    string json = await Task.Run(() => native.RequestGroupMembership(Email, Password, "", GrpName, "no"));
                    if (!json.Contains("errors\":[]"))
                    {
                        // Check for GroupChange
                        if (json.Contains("ack=yes"))
                        {
                            UserDialogs.Instance.Alert("Group '" + GrpName + "' not found.  Check your spelling or tap 'Create New' to create new group", "Group Managment");

                        }
                        else
                        {

                            // find the error message
                            int index = json.IndexOf("errors\":[");
                            int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                            string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);
                            UserDialogs.Instance.Alert(error, "Group Managment");
                            json = "0";
                            error = null;
                        }

                    }
                    else
                    {
                        // On success only GroupName is set and the page is left; the shared
                        // UserViewModel flags are not changed here.
                        UserDialogs.Instance.Alert(GrpName + " join requested", "Group Managment");
                        GroupName = GrpName;
                        Return();
                    }

                   
            }
            }
        }

        /// <summary>
        /// Accepts the request for RequestGroupID; on success it clears the membership-requested
        /// flag and moves to state 1.
        /// </summary>
        private async void AcceptJoin()
        {
            INativeServices native = DependencyService.Get<INativeServices>();

            string json = await Task.Run(() => native.AcceptMembership(Email, Password, RequestGroupID, "yes"));
            // in the event of an error, display it and return
            if (!json.Contains("errors\":[]"))
            {
                // find the error message
                int index = json.IndexOf("errors\":[");
                int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);
                UserDialogs.Instance.Alert(error, "Group Managment");
                json = "0";
                error = null;
            }
            else
            {

                UserDialogs.Instance.Alert(GroupName + " join accepted", "Group Managment");
                UserViewModel.Instance._membershipRequested = false;
                Status = "";
                _iFunction = 1;
                GroupFunction1 = _Function1[_iFunction];
                GroupFunction2 = _Function2[_iFunction];
                RaisePropertyChanged(() => GroupName);
                RaisePropertyChanged(() => GroupFunction1);
                RaisePropertyChanged(() => GroupFunction2);
                RaisePropertyChanged(() => Status);

            }
        }

        private async void LeaveGroup()
        {
            // Refuses to call the service when no group name is known.
            if (GroupName != "")
            {
                INativeServices native = DependencyService.Get<INativeServices>();
                string json = await Task.Run(() => native.LeaveGroup(Email, Password));
                // in the event of an error, display it and return
                if (!json.Contains("errors\":[]"))
                {
                    // find the error message
                    int index = json.IndexOf("errors\":[");
                    int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                    string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);
                    UserDialogs.Instance.Alert(error, "Group Managment");
                    json = "0";
                    error = null;
                }
                else
                {
                    // no error means success
                    UserDialogs.Instance.Alert("No longer a member of " + GroupName, "Group Managment");
                    Return();
                }
            }
            else
            {
                UserDialogs.Instance.Alert("Enter valid Group Name", "Group Managment");
            }

        }


        /// <summary>
        /// Finds the user's own entry in the member list reply and derives a group label from its
        /// group id.
        /// </summary>
        private async void CheckGroupForUser()
        {
            INativeServices native = DependencyService.Get<INativeServices>();
            string json = await Task.Run(() => native.GetGroupMembersAsync(Email, Password));
            // The loop counters are declared before the error check so both loops can reuse them.
            int i = 0;
            int j = 0;
            // in the event of an error, display it and return
            if (!json.Contains("errors\":[]"))
            {
                // find the error message
                int index = json.IndexOf("errors\":[");
                int index2 = index < 0 ? -1 : json.IndexOf("],", index + 9);
                string error = index2 < index + 11 ? json : json.Substring(index + 10, index2 - index - 11);
                UserDialogs.Instance.Alert(error, "Group Managment");
                json = "0";
                error = null;
            }

            // Deserialization runs only when the error branch did not set the "0" marker.
            if (json != "0")
            { 
                GroupData theresults = JsonConvert.DeserializeObject<GroupData>(json);

                // go through response looking for my email
                for (i = 0; i < theresults.DataData.Count; i++)
                {
                    // Matching is an exact, case-sensitive comparison with the trimmed Email.
                    if (theresults.DataData[i].Email == Email)
                    {
                        // this is me, get my group ID
                        if (theresults.DataData[i].GroupId != 0)
                        {
                            // A group id of 42, for instance, becomes the label "Group 42"; an id
                            // of 0 leads to the pending-request loop.
                            GroupName = "Group " + theresults.DataData[i].GroupId;
                        }
                        else
                        {
                            // not a part of any groups, check pending
                            for (j = 0; j < theresults.DataData[i].GroupRequest.Count; j++)
                            {
                            }
                        }


                    }
                }
                theresults = null;
            }


            // GroupName is changed above but not raised here; only Status and the two labels are
            // refreshed.
            RaisePropertyChanged(() => Status);
            RaisePropertyChanged(() => GroupFunction1);
            RaisePropertyChanged(() => GroupFunction2);

        }

        #endregion METHODS



        #region Inner Classes 
        /// <summary>
        /// Shape of the member list reply, with one DataClass per user under data.
        /// </summary>
        public class GroupData
        {
            [JsonProperty("data")]
            public List<DataClass> DataData { get; set; }

            [JsonProperty("request")]
            public List<object> Request { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<string> Messages { get; set; }
        }

        /// <summary>
        /// One user entry in the member list; GroupId 0 is treated by CheckGroupForUser as
        /// belonging to no group.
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
            public List<string> SharedFrom { get; set; }

            [JsonProperty("shared_to")]
            public List<string> SharedTo { get; set; }

            [JsonProperty("group_request")]
            public List<object> GroupRequest { get; set; }
        }

        /// <summary>
        /// Shape of the group info reply: a single data object, unlike the list in GroupData.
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

        /// <summary>
        /// Group details; only GroupName is read, in GetGroupName.
        /// </summary>
        public class DataClass2
        {
            [JsonProperty("group_name")]
            public string GroupName { get; set; }

            [JsonProperty("admin_id")]
            public List<long> AdminId { get; set; }

            [JsonProperty("group_users")]
            public List<object> GroupUsers { get; set; }
        }

        /// <summary>
        /// The request object echoed in the group info reply, carrying the group id.
        /// </summary>
        public class Request
        {
            [JsonProperty("group_id")]
            public long GroupId { get; set; }
        }

        #endregion Inner Classes 
    }
}
