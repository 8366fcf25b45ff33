/*
 * Backs a page where a group administrator acts on one member: enabling or disabling their login,
 * removing them, or accepting or rejecting their request to join. Active loads the stored login
 * email and password. Every command sends these with UserID through INativeServices on a worker
 * thread. Each reply counts as success only if it holds an empty errors list; otherwise the first
 * error text is cut out and shown in an alert. The _state and _pending fields hold the member's
 * enabled and pending flags, exposed as the State label and IsPendingVisible, and the nested
 * classes map JSON group replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using GalaSoft.MvvmLight.Command;
using System.Linq.Expressions;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using System.Threading.Tasks;
using Acr.UserDialogs;

using DaltaNor.Controls;
using DaltaNor.Views;

using DaltaNor.DependencyObjects;



namespace DaltaNor.ViewModels
{
    public class GroupAdminViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Reassigned by each constructor run, so it points to the most recently created view
        /// model.
        /// </summary>
        public static GroupAdminViewModel Instance;



        #region *** Definitions ***

        /// <summary>
        /// Login credentials loaded from settings and trimmed by Active; they are sent with every
        /// native call.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// UserID identifies the member every command acts on; UserEmail and GroupName only appear
        /// in alert text.
        /// </summary>
        public string UserID { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string GroupID { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string LicenseID { get; set; } = string.Empty;

        /// <summary>
        /// True while the member is enabled: StateChange flips it before the request and flips it
        /// back on failure, and State turns it into the button label.
        /// </summary>
        public bool _state;
        /// <summary>
        /// True while the member's join request awaits an answer; it decides whether DeleteUser
        /// rejects the request or deletes the member, and a successful AcceptUser clears it.
        /// </summary>
        public bool _pending;

        public string Status { get; set; } = string.Empty;

        #endregion



        #region *** Constructor and Finalizer ***

        public GroupAdminViewModel()
        {
            Instance = this;

            StateCommand = new Command(StateChange);
            DeleteCommand = new Command(DeleteUser);
            AcceptCommand = new Command(AcceptUser);
            BackCommand = new Command(Return);
        }

        #endregion


        #region *** Properties ***


        public string State
        {
            get
            {
                // Names the action the button will perform: an enabled member shows Disable, a
                // disabled one Enable.
                return _state ? "Disable" : "Enable";
            }
        }



        public bool IsPendingVisible
        {
            get
            {
                return _pending;
            }
        }



        /// <summary>
        /// Fixed at 0.8 star on every device, unlike the column widths below.
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                return new GridLength(0.8, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Six mirrored star columns (Width1 equals Width6, Width3 equals Width5); tablet values
        /// add to 1.0 and phone values to 0.98, and because star sizes are relative, when the six
        /// share the space a phone gives Width4 about 0.649 / 0.98, roughly 66%, against 58% on a
        /// tablet.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
            }
        }

        public GridLength Width2
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.3, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);
            }
        }

        public GridLength Width3
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
            }
        }

        public GridLength Width4
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);
            }
        }

        public GridLength Width5
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
            }
        }

        public GridLength Width6
        {
            get
            {
                return (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
            }
        }



        #endregion



        #region *** ICommands ***

        /* Return button code */
        public ICommand BackCommand { get; private set; }

        /* Disable/Enable member button code */
        public ICommand StateCommand { get; private set; }

        /* Delete member button code */
        public ICommand DeleteCommand { get; private set; }

        /* Accept member button code */
        public ICommand AcceptCommand { get; private set; }

        #endregion



        #region *** Methods ***


        /* Activation routine */
        public override void Active()
        {
            // Each activation subscribes again; Return, and Inactive when the page is left by
            // another path, unsubscribe.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) =>
            {
                Return();
            });

            // A missing key leaves the previous value, which starts as an empty string.
            if (Acr.Settings.Settings.Current.Contains("LicenseID"))
                this.LicenseID = Acr.Settings.Settings.Current.Get<string>("LicenseID");

            if (Acr.Settings.Settings.Current.Contains("UserEmail"))
                this.Email = Acr.Settings.Settings.Current.Get<string>("UserEmail");

            if (Acr.Settings.Settings.Current.Contains("UserPassword"))
                this.Password = Acr.Settings.Settings.Current.Get<string>("UserPassword");

            // Stray spaces in the stored credentials are removed before they go to the native
            // calls.
            Email = Email.Trim();
            Password = Password.Trim();


            // _pending and _state are plain fields that raise no notifications, so these calls
            // push whatever they were set to before activation to the bindings.
            RaisePropertyChanged(() => IsPendingVisible);
            RaisePropertyChanged(() => State);
            RaisePropertyChanged(() => Status);
        }


        /* Deactivation routine */
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }


        /* Return to Group Admin Page */
        private void Return()
        {
            // Unsubscribing first keeps a later BackPressed from calling Return again once the
            // user list is shown.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.UserList);
        }



        /* Change User state */
        private async void StateChange()
        {
            string _mexresults = string.Empty;
            int _position = 0;
            int _lastposition = 0;
            string _error = string.Empty;

            // Flipped before the call so the request carries the state the member should move to.
            _state = !_state;
            INativeServices native = DependencyService.Get<INativeServices>();
            // Task.Run keeps the blocking native request off the calling thread.
            _mexresults = await Task.Run(() => native.GroupLoginState(Email, Password, UserID, _state));
 

            // An empty errors list is the only success signal; anything else, including a reply
            // with no errors key, is treated as failure.
            if (!_mexresults.Contains("errors\":[]"))
            {
                // Worked example: in a reply containing "errors":["Bad login"], the search text is
                // 9 characters long, so _position + 9 is just past '[' and _position + 10 skips
                // the opening quote. The length stops one short of ']' to drop the closing quote,
                // giving Bad login. A reply without that layout (a first error that is no quoted
                // string followed by "],", or no errors list) is shown whole.
                _position = _mexresults.IndexOf("errors\":[");
                // Searching from _position + 9 starts past the opening '[' so only a ], after it
                // ends the match; with no errors key _position is -1, both stay -1, and the check
                // below falls back to the whole reply.
                _lastposition = _position < 0 ? -1 : _mexresults.IndexOf("],", _position + 9);
                // The guard keeps the Substring length from going negative: for "errors":[""], the
                // ']' sits at _position + 11, giving length 0 and an empty message, while any
                // smaller _lastposition shows the full reply.
                _error = _lastposition < _position + 11 ? _mexresults : _mexresults.Substring(_position + 10, _lastposition - _position - 11);
                UserDialogs.Instance.Alert(_error, "Group Admin");
                // Undo the flip so State still matches the server.
                _state = !_state;
                _error = null;
            }
            else
            {
                if (_state)
                {
                    UserDialogs.Instance.Alert("User " + this.UserEmail + " Enabled", "Group Admin");
                }
                else
                {
                    UserDialogs.Instance.Alert("User " + this.UserEmail + " Disabled", "Group Admin");
                }
            }
            // Raised on both paths so the label reflects the kept or restored state.
            RaisePropertyChanged(() => State);
        }



        /* Delete user from Group */
        private async void DeleteUser()
        {
            string _mexresults = string.Empty;
            INativeServices native = DependencyService.Get<INativeServices>();

            /* Reject pending user request */
            if (IsPendingVisible)
            {
                // A pending member is declined through the accept call with "no" instead of being
                // deleted; the success alert is the same in both branches.
                _mexresults = await Task.Run(() => native.AcceptUser(Email, Password, UserID, "no"));

                if (!_mexresults.Contains("errors\":[]"))
                {
                    // Same error extraction as in StateChange.
                    int _position = _mexresults.IndexOf("errors\":[");
                    int _lastposition = _position < 0 ? -1 : _mexresults.IndexOf("],", _position + 9);
                    string _error = _lastposition < _position + 11 ? _mexresults : _mexresults.Substring(_position + 10, _lastposition - _position - 11);                
                    UserDialogs.Instance.Alert(_error, "Group Admin");
                    _mexresults = "0";
                    _error = null;
                }
                else
                {
                    UserDialogs.Instance.Alert("User " + this.UserEmail + " removed from " + GroupName, "Group Admin");
                    // Success leaves the page, since the member is no longer in the group; on
                    // failure the page stays.
                    Return();
                }
                _mexresults = null;
            }
            else
            {
                // Members already in the group are removed through the delete call.
                _mexresults = await Task.Run(() => native.DeleteUser(Email, Password, UserID));

                if (!_mexresults.Contains("errors\":[]"))
                {
                    int _position = _mexresults.IndexOf("errors\":[");
                    int _lastposition = _position < 0 ? -1 : _mexresults.IndexOf("],", _position + 9);
                    string _error = _lastposition < _position + 11 ? _mexresults : _mexresults.Substring(_position + 10, _lastposition - _position - 11);
                    UserDialogs.Instance.Alert(_error, "Group Admin");
                    _mexresults = "0";
                    _error = null;
                }
                else
                {
                    UserDialogs.Instance.Alert("User " + this.UserEmail + " removed from " + GroupName, "Group Admin");
                    Return();
                }
                _mexresults = null;
            }
        }



        /* Accept user into group */
        private async void AcceptUser()
        {
            string _mexresults = string.Empty;

            INativeServices native = DependencyService.Get<INativeServices>();
            // Same call as the rejection in DeleteUser, with "yes".
            _mexresults = await Task.Run(() => native.AcceptUser(Email, Password, UserID, "yes"));

            if (!_mexresults.Contains("errors\":[]"))
            {
                int _position = _mexresults.IndexOf("errors\":[");
                int _lastposition = _position < 0 ? -1 : _mexresults.IndexOf("],", _position + 9);
                string _error = _lastposition < _position + 11 ? _mexresults : _mexresults.Substring(_position + 10, _lastposition - _position - 11);
                UserDialogs.Instance.Alert(_error, "Group Admin");
                _mexresults = "0";
                _error = null;
            }
            else
            {
                UserDialogs.Instance.Alert("User " + this.UserEmail + " accepted into " + GroupName, "Group Admin");
                // Clearing the flag hides the pending controls and sends later deletes through
                // DeleteUser's delete branch instead of a rejection.
                _pending = false;
                RaisePropertyChanged(() => IsPendingVisible);
            }
        }


        #endregion



        #region *** Group Data ***


        /// <summary>
        /// Maps a reply whose data is an array of per-user records, alongside request, errors and
        /// messages lists; request and errors items stay untyped objects.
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
        /// One user record: ids as long, configuration and trend counts as available versus in-use
        /// pairs, and shared_from and shared_to as string lists.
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

        
        #endregion



        #region *** Group Info ***



        /// <summary>
        /// Maps a group-info reply where data is one object and request a single object carrying
        /// group_id, unlike the lists in GroupData.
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
        /// admin_id is a list, so more than one admin id can be carried; group_users elements stay
        /// untyped objects.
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

        public class GroupUsers
        {
            [JsonProperty("user_id")]
            public long UserId { get; set; }
        }

        public class Request
        {
            [JsonProperty("group_id")]
            public long GroupId { get; set; }
        }


        #endregion




    }
}
