/*
 * Drives the cloud-facing view models through their commands the way a user's taps would, against
 * a cloud store the tests both seed through INativeServices and read back through CloudStore.Load
 * to check what each job left behind. Each test starts from a fresh App, then either seeds
 * accounts, groups and configurations as another phone would, or writes the credentials the User
 * page keeps into Settings, and only then builds the pages it exercises. Commands that reach the
 * cloud finish after Execute returns, so each such step is followed by WaitFor on a visible
 * result: an alert counted in the dialog log, a changed status or label, or the loading indicator
 * clearing. Prompt and confirm answers are queued on the dialog replacement before the command
 * that asks for them, because the command takes them in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.DependencyObjects;
using DaltaNor.HartEngine;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using Host;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    /// <summary>
    /// The cloud jobs: the User, Group, User list and Group admin pages and the cloud half of the
    /// Configurations page, against the cloud server's replacement. The home page's licence check
    /// keeps these pages closed, so each test builds its pages as the home page would behind it.
    /// The cloud subscription check always refuses: the tests show where that stops a job.
    /// </summary>
    public class CloudTests : AppTest
    {
        /// <summary>
        /// Four distinct accounts let the multi-user tests tell the admin, members, requesters and
        /// invitees apart; every account shares Password and LicenceId.
        /// </summary>
        private const string Ann = "ann@example.com";
        private const string Bob = "bob@example.com";
        private const string Cat = "cat@example.com";
        private const string Dan = "dan@example.com";
        private const string Password = "secret";
        private const string LicenceId = "12345";

        /// <summary>
        /// The cloud as other phones reach it (other users, or the same user elsewhere)
        /// </summary>
        private static INativeServices Cloud => DependencyService.Get<INativeServices>();

        /// <summary>
        /// The dialog replacement whose Shown log the tests read and whose PromptAnswers and
        /// ConfirmAnswers queues they fill.
        /// </summary>
        private static UserDialogs Dialogs => UserDialogs.Instance;

        /// <summary>
        /// Loads the stored cloud state afresh on each call, so it reflects writes made since the
        /// last read; Single fails the test if the email is absent or appears twice.
        /// </summary>
        private static CloudUser Account(string email) => CloudStore.Load().Users.Single(u => u.Email == email);

        /// <summary>
        /// Counts rather than just testing presence, so a caller can wait for the n-th showing of
        /// an alert that repeats, as WaitForList does.
        /// </summary>
        private static int Alerts(string message)
        {
            // Shown is locked for the count because dialogs raised by commands still running can
            // be appended to it at the same time.
            lock (Dialogs.Shown)
                return Dialogs.Shown.Count(d => d.Kind == "Alert" && d.Message == message);
        }

        private static bool Alerted(string message) => Alerts(message) > 0;

        /// <summary>
        /// The credentials the User page keeps after a login
        /// </summary>
        private static void SignedIn(string email)
        {
            // These are the two keys the User page reads when it becomes active, so a page opened
            // afterwards starts logged in without a login through the page.
            Settings.Current.Set("UserEmail", email);
            Settings.Current.Set("UserPassword", Password);
        }

        private static UserViewModel OpenUserPage()
        {
            // The page constructor creates and binds the view model; Active runs the page's
            // start-up work, which shows the loading indicator while it reaches the cloud, and
            // waiting for it to clear lets callers read settled fields.
            var user = (UserViewModel)new UserPage().BindingContext;
            user.Active();
            WaitFor(() => !Dialogs.IsLoading);
            return user;
        }

        private static GroupViewModel OpenGroupPage()
        {
            // Unlike OpenUserPage nothing is awaited here; callers either assert labels set at
            // once or wait on a label change.
            var group = (GroupViewModel)new GroupPage().BindingContext;
            group.Active();
            return group;
        }

        /// <summary>
        /// Finds the one button in the page's logical tree bound to the given command, so a test
        /// reads its Text and IsVisible as the screen would show them; Single fails if none or
        /// several are bound.
        /// </summary>
        private static Button ButtonOf(Page page, ICommand command) =>
            Descendants(page).OfType<Button>().Single(b => b.Command == command);

        /// <summary>
        /// Depth-first walk that yields the element itself and then, recursively, every logical
        /// child reached through IElementController.LogicalChildren.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        [Fact]
        public void UserManagementStaysClosedOnAnUnlicensedPhone()
        {
            new App();
            var settings = (SettingsViewModel)new SettingsPage().BindingContext;
            settings.Active();

            // On an unlicensed phone the Settings page's User command refuses with an alert and
            // switches the home page to its Licensing page instead of opening the User page.
            settings.UserCommand.Execute(null);

            Assert.True(Alerted("DaltaNor not licensed.  Cloud functions disabled"));
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
        }

        [Fact]
        public void AnAccountIsCreatedLoggedInAndLoggedOut()
        {
            new App();
            // The licence id the Licensing page keeps, even when the activation is refused
            var licensing = (LicensingViewModel)HomePage.Instance.CurrentPage.BindingContext;
            licensing.LicenseId = LicenceId;
            licensing.Password = "licence";
            licensing.TabletSN = "tech@example.com";
            licensing.Button1Command.Execute(null);
            var user = OpenUserPage();
            // A phone with no stored credentials offers Create and Login, and the User page picks
            // up the licence id kept by the Licensing page.
            Assert.Equal(("Create", "Login", LicenceId), (user.UserFunction, user.LogFunction, user.LicenseID));

            user.Email = Ann;
            user.Password = Password;
            // With the Create label showing, UserCommand creates the account and then logs it in,
            // so the wait covers both the status change and the loading indicator clearing.
            user.UserCommand.Execute(null);
            WaitFor(() => user.Status == "User Logged In" && !Dialogs.IsLoading);

            var account = Account(Ann);
            // The new cloud account carries the licence id that was entered on the Licensing page.
            Assert.Equal((Password, LicenceId), (account.Password, account.LicenseId));
            Assert.True(Alerted("Create User Successful"));
            Assert.Equal(Ann, Settings.Current.Get<string>("UserEmail"));
            Assert.Equal(("Update User", "Logout", "None", "None"), (user.UserFunction, user.LogFunction, user.GroupName, user.SubStatus));
            // The subscription is inactive: Manage Group stays disabled, Purchase enabled.
            Assert.False(user.ButtonEnabled);
            Assert.True(user.PurchButtonEnabled);

            // Logging out clears the Email field and the stored UserEmail and puts both buttons
            // back to their logged-out labels.
            user.LogCommand.Execute(null);

            Assert.Equal(("User Logged Out", "Login", "Create", ""), (user.Status, user.LogFunction, user.UserFunction, user.Email));
            Assert.Equal("", Settings.Current.Get<string>("UserEmail"));
        }

        [Fact]
        public void AWrongPasswordATakenEmailAndAnEmptyFieldAreRefused()
        {
            new App();
            // The account is added straight to the cloud, as another phone would, so the page
            // opens logged out while the email is already registered.
            Cloud.AddUser(Ann, Password, LicenceId);
            var user = OpenUserPage();

            user.Email = Ann;
            user.Password = "";
            // An empty password is refused before any cloud call, which is why this alert is
            // checked at once without a wait.
            user.UserCommand.Execute(null);
            Assert.True(Alerted("Please enter email or password data"));

            user.Password = "wrong";
            // A failed login keeps the typed email but stores no credentials; the Get passes an
            // empty default so an unset key also reads as empty.
            user.LogCommand.Execute(null);
            WaitFor(() => Alerted("Invalid email or password") && !Dialogs.IsLoading);
            Assert.Equal(("User Logged Out", "Login", Ann), (user.Status, user.LogFunction, user.Email));
            Assert.Equal("", Settings.Current.Get<string>("UserEmail", ""));

            // UserCommand still reads Create because the login failed; the cloud refuses the
            // registered email and leaves both the existing password and the single account
            // untouched.
            user.UserCommand.Execute(null);
            WaitFor(() => Alerted("Email address already registered"));
            Assert.Equal(Password, Account(Ann).Password);
            Assert.Single(CloudStore.Load().Users);
        }

        [Fact]
        public void TheEmailAndPasswordAreChanged()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            SignedIn(Ann);
            var user = OpenUserPage();
            Assert.Equal("User Logged In", user.Status);

            // Logged in, UserCommand performs Update User; the wait also covers the stored
            // password, so the later Active reads the new credentials.
            user.Email = Dan;
            user.Password = "new-secret";
            user.UserCommand.Execute(null);
            WaitFor(() => Alerted("Update User Successful") && Settings.Current.Get<string>("UserPassword") == "new-secret");

            var account = CloudStore.Load().Users.Single();
            Assert.Equal((Dan, "new-secret"), (account.Email, account.Password));
            // The user stays logged in, and the page opens again with the new credentials.
            user.Active();
            WaitFor(() => !Dialogs.IsLoading);
            Assert.Equal(("User Logged In", "Logout", Dan), (user.Status, user.LogFunction, user.Email));
            Assert.Equal(Dan, Settings.Current.Get<string>("UserEmail"));
        }

        [Fact]
        public void AUserLoggedInOnThisVisitIsUpdated()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            var user = OpenUserPage();
            user.Email = Ann;
            user.Password = Password;
            // Here the login happens on the page itself rather than through SignedIn, showing that
            // Update User works with the credentials of this visit.
            user.LogCommand.Execute(null);
            WaitFor(() => user.Status == "User Logged In" && !Dialogs.IsLoading);

            user.Password = "new-secret";
            user.UserCommand.Execute(null);

            WaitFor(() => Alerted("Update User Successful"));
            Assert.Equal("new-secret", Account(Ann).Password);
        }

        [Fact]
        public void TheCopyPickerStoresCopyLocal()
        {
            new App();
            var user = OpenUserPage();
            // With CopyLocal never set the picker shows Enabled.
            Assert.Equal("Enabled", user.SelectedCopy);

            user.CopyCommand.Execute(null);
            // CopyCommand opens a picker popup; setting its Item is the user's choice, after which
            // the popup is closed and the stack empties.
            WaitFor(() => PopupNavigation.Instance.PopupStack.Count == 1);
            ((PickerPopupViewModel)PopupNavigation.Instance.PopupStack[0].BindingContext).Item = "Disabled";

            // Disabled is stored as 0; the read passes 1 as its default so the wait cannot pass
            // before the setting is written.
            WaitFor(() => Settings.Current.Get<byte>("CopyLocal", 1) == 0);
            Assert.Equal("Disabled", user.SelectedCopy);
            Assert.Empty(PopupNavigation.Instance.PopupStack);
        }

        [Fact]
        public void PurchaseOpensTheStoreInTheWebView()
        {
            new App();
            var user = OpenUserPage();

            // Purchase switches the home page to its WebView page and loads the store address into
            // that page's view model.
            user.PurchaseCommand.Execute(null);

            Assert.Equal(HomePage.MenuPages.WebView, HomePage.Instance.SelectedPage);
            var web = (WebViewViewModel)HomePage.Instance.CurrentPage.BindingContext;
            Assert.Equal("https://store.example/online_store/cloud_1yr_cloud_subscription", web.Address.Url);
        }

        [Fact]
        public void AGroupIsCreatedAndLeftOnTheGroupPage()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            SignedIn(Ann);
            var user = OpenUserPage();
            // Manage needs an active subscription: it stays closed.
            user.ManageCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
            // Because Manage stays closed, the Group page is built directly, as the home page
            // would show it.
            var group = OpenGroupPage();
            // With no group and no pending request the two buttons offer Create New and Join
            // Existing.
            Assert.Equal(("Create New", "Join Existing"), (group.GroupFunction1, group.GroupFunction2));

            // The queued answer is taken by the name prompt that GroupCommand1 shows, so it must
            // be queued before Execute.
            Dialogs.PromptAnswers.Enqueue("Team");
            group.GroupCommand1.Execute(null);
            WaitFor(() => group.GroupFunction1 == "View Members");

            var team = CloudStore.Load().Groups.Single();
            // Creating the group makes the creator both its admin and a member in one step.
            Assert.Equal(("Team", Account(Ann).UserId, team.GroupId), (team.Name, team.AdminId, Account(Ann).GroupId));
            Assert.Equal(("Team", "Leave Group"), (group.GroupName, group.GroupFunction2));
            Assert.True(Alerted("Group Team created"));
            // Back on the User page, the group's name is fetched only with an active subscription.
            user.Active();
            WaitFor(() => !Dialogs.IsLoading);
            Assert.Equal("None", user.GroupName);

            // GroupCommand2 now reads Leave Group; when the admin, the only member, leaves, the
            // group disappears from the store and the account's GroupId goes back to 0.
            group.GroupCommand2.Execute(null);
            WaitFor(() => Alerted("No longer a member of Team"));
            Assert.Empty(CloudStore.Load().Groups);
            Assert.Equal(0, Account(Ann).GroupId);
        }

        [Fact]
        public void AskingToJoinAGroupLeavesTheUserWaitingOnItsAdmin()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            // Seeds a group named Team with Ann's account in it, so a group of that name exists
            // for Bob to ask to join.
            Cloud.RequestGroupMembership(Ann, Password, Ann, "Team", "yes");
            Cloud.AddUser(Bob, Password, LicenceId);
            SignedIn(Bob);
            var user = OpenUserPage();
            var group = OpenGroupPage();

            Dialogs.PromptAnswers.Enqueue("Team");
            // Join Existing only sends a request: the request is recorded on the group while the
            // account's GroupId stays 0 until an admin accepts.
            group.GroupCommand2.Execute(null);
            WaitFor(() => Alerted("Team join requested"));

            Assert.Equal(Account(Bob).UserId, CloudStore.Load().Groups.Single().JoinRequests.Single().UserId);
            Assert.Equal(0, Account(Bob).GroupId);
            // Back on the User page, and the Group page built again
            user.Active();
            WaitFor(() => !Dialogs.IsLoading);
            // While the request is pending the User page shows this text in place of a group name,
            // and a rebuilt Group page offers only Back and shows the waiting status.
            Assert.Equal("Group Join Requested", user.GroupName);
            group = OpenGroupPage();
            Assert.Equal(("Back", "", "Waiting on Admin"), (group.GroupFunction1, group.GroupFunction2, group.Status));
        }

        [Fact]
        public void TheGroupPageRefusesTheNameNoneAndAnUnknownGroup()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            SignedIn(Ann);
            OpenUserPage();
            var group = OpenGroupPage();

            // The name None is refused on the page before any cloud call, so no wait is needed; an
            // unknown name needs the cloud's answer and is awaited.
            Dialogs.PromptAnswers.Enqueue("None");
            group.GroupCommand1.Execute(null);
            Assert.True(Alerted("Enter valid Group Name"));

            Dialogs.PromptAnswers.Enqueue("Nowhere");
            group.GroupCommand2.Execute(null);
            WaitFor(() => Alerted("Group 'Nowhere' not found.  Check your spelling or tap 'Create New' to create new group"));

            Assert.Empty(CloudStore.Load().Groups);
            // Neither refusal creates a group or changes the page's buttons.
            Assert.Equal(("Create New", "Join Existing"), (group.GroupFunction1, group.GroupFunction2));
        }

        [Fact]
        public void AnInvitationIsAcceptedAndTheGroupLeft()
        {
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            Cloud.RequestGroupMembership(Ann, Password, Ann, "Team", "yes");
            Cloud.AddUser(Cat, Password, LicenceId);
            // Ann's invitation gives Cat a pending group, which the User page reports as
            // PendingGroupName once its start-up lookup finishes.
            Cloud.InviteMembership(Ann, Password, Cat);
            SignedIn(Cat);
            var user = OpenUserPage();
            WaitFor(() => user.PendingGroupName == "Team");
            var teamId = CloudStore.Load().Groups.Single().GroupId;

            var group = OpenGroupPage();
            // A pending invitation turns the first button into Accept and blanks the second.
            Assert.Equal(("Accept", "", "Join requested"), (group.GroupFunction1, group.GroupFunction2, group.Status));
            // What Manage hands the page; Manage itself is closed by the subscription check.
            group.GroupName = user.GroupName;
            // The group id is handed over as a string; accepting joins that group and clears the
            // invitation from the store.
            group.RequestGroupID = teamId.ToString();
            group.GroupCommand1.Execute(null);
            WaitFor(() => group.GroupFunction1 == "View Members");

            Assert.Equal(teamId, Account(Cat).GroupId);
            Assert.Empty(CloudStore.Load().Groups.Single().Invitations);
            Assert.True(Alerted("Team join accepted"));

            group.GroupCommand2.Execute(null);
            WaitFor(() => Alerted("No longer a member of Team"));
            Assert.Equal(0, Account(Cat).GroupId);
        }

        /// <summary>
        /// Ann creates Team on the Group page. Then, on their own phones, Cat joins it and keeps a
        /// configuration in the cloud, and Bob and Dan ask to join. Ann taps View Members: the
        /// member list opens, with the Group admin page built for the rows she taps.
        /// </summary>
        private (UserListViewModel, UserListPage, GroupAdminViewModel, GroupAdminPage) OpenTeamAsItsAdmin()
        {
            new App();
            // All four accounts exist from the start, but only Ann signs in on this phone.
            foreach (var email in new[] { Ann, Bob, Cat, Dan })
                Cloud.AddUser(email, Password, LicenceId);
            SignedIn(Ann);
            OpenUserPage();
            var group = OpenGroupPage();
            Dialogs.PromptAnswers.Enqueue("Team");
            group.GroupCommand1.Execute(null);
            WaitFor(() => group.GroupFunction1 == "View Members");
            var teamId = CloudStore.Load().Groups.Single().GroupId.ToString();
            // Invite then accept from Cat's side gives Team an ordinary member, and the
            // configuration uploaded under Cat's account is what the member list later counts in
            // Cat's Configs column.
            Cloud.InviteMembership(Ann, Password, Cat);
            Cloud.AcceptMembership(Cat, Password, teamId, "yes");
            Cloud.AddConfigurationAsync(Cat, Password, "PT-101", "3051", "Boiler feed", "PT-101_20240501_101500", "", "2024-05-01");
            // These two requests are what the member list shows with Pending set to Yes.
            Cloud.RequestGroupMembership(Bob, Password, "", "Team", "no");
            Cloud.RequestGroupMembership(Dan, Password, "", "Team", "no");

            // The list is made active before View Members is tapped, the order the screens would
            // take; the wait lets its cloud load finish before any row is read.
            var listPage = new UserListPage();
            var list = (UserListViewModel)listPage.BindingContext;
            list.Active();
            group.GroupCommand1.Execute(null);
            WaitFor(() => !Dialogs.IsLoading);
            var adminPage = new GroupAdminPage();
            return (list, listPage, (GroupAdminViewModel)adminPage.BindingContext, adminPage);
        }

        private static void OpenMember(UserListViewModel list, UserListPage listPage, GroupAdminViewModel admin, string email)
        {
            // The admin view model is made active before the row is tapped, because the tap is
            // what fills its UserEmail, UserID and GroupName, which the admin tests read right
            // after.
            admin.Active();
            Tap(listPage, list.Items.Single(r => r.Email == email));
        }

        [Fact]
        public void TheAdminListsTheMembersInvitesAndOpensOne()
        {
            var (list, listPage, admin, adminPage) = OpenTeamAsItsAdmin();

            Assert.Equal("Team", list.GroupName);
            Assert.True(list.AdminVisible);
            // Members come first, the admin and then Cat with its one cloud configuration,
            // followed by the two requesters; all show the state En, and only requests show
            // Pending Yes.
            Assert.Equal(new[] { (Ann, 0L, "En", "No"), (Cat, 1L, "En", "No"), (Bob, 0L, "En", "Yes"), (Dan, 0L, "En", "Yes") },
                list.Items.Select(r => (r.Email, r.Configs, r.State, r.Pending)));

            Cloud.AddUser("eve@example.com", Password, LicenceId);
            Dialogs.PromptAnswers.Enqueue("eve@example.com");
            // Inviting a registered email records that account's id in the group's Invitations.
            list.InviteCommand.Execute(null);
            WaitFor(() => Alerted("Invite email sent to eve@example.com"));
            Assert.Equal(new[] { Account("eve@example.com").UserId }, CloudStore.Load().Groups.Single().Invitations);

            OpenMember(list, listPage, admin, Cat);

            Assert.Equal((Cat, Account(Cat).UserId.ToString(), "Team"), (admin.UserEmail, admin.UserID, admin.GroupName));
            // For an enabled member the state button offers Disable, and Accept is hidden because
            // Cat is already in the group.
            Assert.Equal("Disable", ButtonOf(adminPage, admin.StateCommand).Text);
            Assert.False(ButtonOf(adminPage, admin.AcceptCommand).IsVisible);
        }

        [Fact]
        public void TheGroupAdminDisablesAndRemovesAMember()
        {
            var (list, listPage, admin, adminPage) = OpenTeamAsItsAdmin();
            OpenMember(list, listPage, admin, Cat);

            // StateCommand toggles: the account's Enabled goes false and the same button's text
            // becomes Enable.
            admin.StateCommand.Execute(null);
            WaitFor(() => Alerted("User cat@example.com Disabled"));
            Assert.False(Account(Cat).Enabled);
            Assert.Equal("Enable", ButtonOf(adminPage, admin.StateCommand).Text);

            // Delete takes the member out of the group, setting the account's GroupId back to 0.
            admin.DeleteCommand.Execute(null);
            WaitFor(() => Alerted("User cat@example.com removed from Team"));
            Assert.Equal(0, Account(Cat).GroupId);
        }

        [Fact]
        public void TheGroupAdminAcceptsOnePendingMemberAndRejectsAnother()
        {
            var (list, listPage, admin, adminPage) = OpenTeamAsItsAdmin();
            var teamId = CloudStore.Load().Groups.Single().GroupId;
            OpenMember(list, listPage, admin, Bob);
            // For a pending requester the Accept button is visible; accepting sets GroupId to the
            // team's id and hides the button again.
            Assert.True(ButtonOf(adminPage, admin.AcceptCommand).IsVisible);

            admin.AcceptCommand.Execute(null);
            WaitFor(() => Alerted("User bob@example.com accepted into Team"));
            Assert.Equal(teamId, Account(Bob).GroupId);
            Assert.False(ButtonOf(adminPage, admin.AcceptCommand).IsVisible);

            // Back on the member list, then Dan's request
            admin.BackCommand.Execute(null);
            list.Active();
            WaitFor(() => !Dialogs.IsLoading);
            // Bob is now listed as a member; the emails are sorted because the check is on who is
            // listed, not on row order.
            Assert.Equal(new[] { Ann, Bob, Cat, Dan }, list.Items.Select(r => r.Email).OrderBy(e => e));
            OpenMember(list, listPage, admin, Dan);
            Assert.True(ButtonOf(adminPage, admin.AcceptCommand).IsVisible);
            // For a pending request Delete acts as a rejection: the request is dropped from
            // JoinRequests and Dan never gets the group.
            admin.DeleteCommand.Execute(null);
            WaitFor(() => Alerted("User dan@example.com removed from Team"));

            var team = CloudStore.Load().Groups.Single();
            Assert.Empty(team.JoinRequests);
            Assert.Equal(0, Account(Dan).GroupId);
        }

        /// <summary>
        /// Ann logged in, with the cloud choice a licensed phone stored on the Settings page
        /// </summary>
        private static void CloudOn()
        {
            // Leaves Ann logged in with Cloud stored as 1, the setting the Configurations tests
            // below start from.
            new App();
            Cloud.AddUser(Ann, Password, LicenceId);
            SignedIn(Ann);
            Settings.Current.Set("Cloud", (byte)1);
        }

        /// <summary>
        /// Where the Configurations page keeps its files and its index on this phone, under the
        /// external storage path.
        /// </summary>
        private static string ConfigFolder => DependencyService.Get<IFileServices>().ExternalStoragePath + "/ZenroTra/";

        /// <summary>
        /// A configuration saved on this phone: its three files and its line in the index
        /// </summary>
        private static void SaveLocally(string name)
        {
            var path = ConfigFolder + name;
            // The three files share one base path and differ only in extension.
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(path + ".txt", "Device Configuration\nFile: " + path + "\nTag: PT-101\n");
            File.WriteAllText(path + ".pdf", "%PDF-1.4\n");
            File.WriteAllText(path + ".dc", "0000f9/0083/0101.fm8\n0x1234\nPT-101\nPV units,bar\n");
            var line = JsonConvert.SerializeObject(new { tag = "PT-101", model = "3051", date = "2024-05-01", longtag = "Boiler feed", filename = path, notes = "" });
            // The index is one JSON object per line, written with a UTF-8 byte order mark; writing
            // it replaces any index, so only this configuration is listed.
            File.WriteAllText(ConfigFolder + "ConfigurationData.txt", line + "\n", new UTF8Encoding(true));
        }

        /// <summary>
        /// A configuration Ann keeps in the cloud, uploaded from another phone
        /// </summary>
        private string KeptInCloud(string name)
        {
            // Registers the configuration under Ann's account first, then reads back the id the
            // store gave it; Single assumes no other configuration exists yet.
            Cloud.AddConfigurationAsync(Ann, Password, "PT-102", "644", "Steam header", name, "Weekly", "2024-05-02");
            var id = CloudStore.Load().Configs.Single().ConfigId.ToString();
            // The files to upload are written outside the config folder, so none of them shows on
            // this phone as a local copy.
            var other = Directory.CreateDirectory(Path.Combine(Storage, "other-phone")).FullName + "/" + name;
            foreach (var extension in new[] { "txt", "pdf", "dc" })
            {
                File.WriteAllText(other + "." + extension, "cloud " + extension);
                // Each file is sent under the configuration's id with the name it will have once
                // downloaded; a refused send fails the test here.
                Assert.True(Cloud.SendConfigurationFileAsync(Ann, Password, other + "." + extension, name + "." + extension, id));
            }
            return id;
        }

        private static ConfigListViewModel OpenConfigList(int refreshes = 1)
        {
            var list = (ConfigListViewModel)new ConfigListPage().BindingContext;
            list.Active();
            // Waiting for the first refresh's closing alert means the rows are in place before a
            // caller reads Items.
            WaitForList(refreshes);
            return list;
        }

        /// <summary>
        /// Waits for the list's n-th refresh, which ends by telling that the subscription is inactive
        /// </summary>
        private static void WaitForList(int refreshes) =>
            WaitFor(() => Alerts("Cloud enabled, but Cloud subscription inactive") == refreshes);

        [Fact]
        public void UploadingALocalConfigurationIsRefusedWhileTheSubscriptionIsInactive()
        {
            CloudOn();
            SaveLocally("PT-101_20240501_101500");
            var list = OpenConfigList();
            // With the subscription refused the list still loads, limited to this user's
            // configurations, and says so.
            Assert.True(Alerted("Subscription Error, only showing configs for this user"));
            var row = list.Items.Single();
            Assert.Equal(("PT-101", true, false), (row.Tag, row.Local, row.Cloud));

            // Button1 puts the list into the mode in which FileCommand acts on a row; for a
            // local-only row that is an upload, which the subscription check refuses, leaving the
            // cloud store empty.
            list.Button1Command.Execute(null);
            list.FileCommand.Execute(row);

            WaitFor(() => Alerted("Cloud Upload not allowed when Cloud subscription not active"));
            Assert.Empty(CloudStore.Load().Configs);
        }

        [Fact]
        public void ACloudConfigurationIsDownloaded()
        {
            CloudOn();
            var id = KeptInCloud("PT-102_20240502_090000");
            var list = OpenConfigList();
            var row = list.Items.Single();
            // A cloud-only row carries the store's id in CloudIndex, the id the download asks for.
            Assert.Equal(("PT-102", "2024-05-02", false, true, id), (row.Tag, row.Date, row.Local, row.Cloud, row.CloudIndex));

            list.Button1Command.Execute(null);
            list.FileCommand.Execute(row);
            // The download ends with a second refresh, so waiting for the second
            // inactive-subscription alert means the list has been rebuilt.
            WaitForList(2);

            Assert.True(Alerted("Download successful"));
            foreach (var extension in new[] { "txt", "pdf", "dc" })
                Assert.Equal("cloud " + extension, File.ReadAllText(ConfigFolder + "PT-102_20240502_090000." + extension));
            // The downloaded index line stores the bare name as filename, whereas a local save
            // stores the full path.
            Assert.Contains("\"filename\":\"PT-102_20240502_090000\"", File.ReadAllText(ConfigFolder + "ConfigurationData.txt"));
            row = list.Items.Single();
            Assert.Equal(("PT-102", true, true, id), (row.Tag, row.Local, row.Cloud, row.CloudIndex));
        }

        [Fact]
        public void DeletingACloudConfigurationIsRefusedWhileTheSubscriptionIsInactive()
        {
            CloudOn();
            KeptInCloud("PT-102_20240502_090000");
            var list = OpenConfigList();

            list.Button1Command.Execute(null);
            // The confirm answer is queued before DeleteCommand asks for it; the refused cloud
            // delete still refreshes the list, and the row keeps its cloud copy.
            Dialogs.ConfirmAnswers.Enqueue(true);
            list.DeleteCommand.Execute(list.Items.Single());
            WaitForList(2);

            Assert.True(Alerted("Cloud Delete not allowed when Cloud subscription not active"));
            Assert.Single(CloudStore.Load().Configs);
            Assert.True(list.Items.Single().Cloud);
        }

        /// <summary>
        /// Posts a status message as the engine would, formed as the numeric value of the
        /// StatusTypes member, a bar, and the text.
        /// </summary>
        private static void Engine(StatusTypes type, string text) =>
            MessagingCenter.Send(DependencyService.Get<IHartEngine>(), "HARTStatusMessage", (int)type + "|" + text);

        [Fact]
        public void ASavedConfigurationStaysLocalWhileTheSubscriptionIsInactive()
        {
            CloudOn();
            // The name the Document page gives the save
            Settings.Current.Set("FileLocation", "/ZenroTra/PT-101_20240501_101500");

            // The engine's messages for a save
            Engine(StatusTypes.NameDD, "0000f9/0083/0101.fm8");
            Engine(StatusTypes.ConfigStart, "");
            Engine(StatusTypes.ConfigHeader, "Tag: PT-101");
            Engine(StatusTypes.ConfigHeader, "LongTag/Msg: Boiler feed");
            Engine(StatusTypes.ConfigHeader, "Model: 3051");
            Engine(StatusTypes.ConfigHeader, "Device ID: 0x1234");
            Engine(StatusTypes.ConfigData, "L>Variable,V>Value,U>Units");
            Engine(StatusTypes.ConfigData, "L>PV,V>1.5,U>bar");
            Engine(StatusTypes.ConfigWriteData, "L>PV units,V>bar");
            // ConfigEnd closes the save; the completion alert is a text resource, so waiting on it
            // means the files and the index line have been written.
            Engine(StatusTypes.ConfigEnd, "xxxxx");
            WaitFor(() => Alerted(TextResource.Configuration_SaveCompID));

            // The save tries the cloud, finds the subscription inactive and falls back to a local
            // save only, so no configuration reaches the cloud store.
            Assert.True(Alerted("Subscription Error, only showing configs for this user"));
            Assert.True(Alerted("Cloud not available, local save only"));
            Assert.Empty(CloudStore.Load().Configs);
            var path = ConfigFolder + "PT-101_20240501_101500";
            Assert.All(new[] { ".txt", ".pdf", ".dc" }, extension => Assert.True(File.Exists(path + extension)));
            Assert.Contains("\"filename\":\"" + path + "\"", File.ReadAllText(ConfigFolder + "ConfigurationData.txt"));
        }
    }
}
