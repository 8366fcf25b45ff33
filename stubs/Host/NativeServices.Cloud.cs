// Stand-in for the cloud server (the native services' cloud part): a small working replacement that
// answers each cloud call from the store under the storage root (see Cloud/CloudServer.cs), in the
// JSON envelope the view models parse. The cloud subscription check always refuses.
namespace Host
{
    public partial class NativeServices
    {
        public string AddUser(string email, string password, string licenseId)
            => CloudServer.AddUser(email, password, licenseId);

        public string UpdateUser(string oldEmail, string oldPassword, string email, string password, string licenseId)
            => CloudServer.UpdateUser(oldEmail, oldPassword, email, password, licenseId);

        public string GetUserAsync(string email, string password, string userId)
            => CloudServer.GetUser(email, password, userId);

        public string CheckCloudLicenseAsync(string email, string password, string licenseId, string licensePassword)
            => CloudServer.CheckCloudLicense(email, password, licenseId, licensePassword);

        public string GroupInfo(string email, string password, string groupId)
            => CloudServer.GroupInfo(email, password, groupId);

        public string GroupAdminInfo(string email, string password)
            => CloudServer.GroupAdminInfo(email, password);

        public string GetGroupMembersAsync(string email, string password)
            => CloudServer.GetGroupMembers(email, password);

        public string GetPendingJoinRequests(string email, string password)
            => CloudServer.GetPendingJoinRequests(email, password);

        public string InviteMembership(string email, string password, string inviteEmail)
            => CloudServer.InviteMembership(email, password, inviteEmail);

        public string RequestGroupMembership(string email, string password, string adminEmail, string groupName, string create)
            => CloudServer.RequestGroupMembership(email, password, adminEmail, groupName, create);

        public string AcceptMembership(string email, string password, string groupId, string accept)
            => CloudServer.AcceptMembership(email, password, groupId, accept);

        public string LeaveGroup(string email, string password)
            => CloudServer.LeaveGroup(email, password);

        public string GroupLoginState(string email, string password, string userId, bool enabled)
            => CloudServer.GroupLoginState(email, password, userId, enabled);

        public string AcceptUser(string email, string password, string userId, string accept)
            => CloudServer.AcceptUser(email, password, userId, accept);

        public string DeleteUser(string email, string password, string userId)
            => CloudServer.DeleteUser(email, password, userId);

        public string AddConfigurationAsync(string email, string password, string tag, string model, string longTag, string fileName, string notes, string date)
            => CloudServer.AddConfiguration(email, password, tag, model, longTag, fileName, notes, date);

        public bool SendConfigurationFileAsync(string email, string password, string localPath, string remoteName, string configId)
            => CloudServer.SendConfigurationFile(email, password, localPath, remoteName, configId);

        public string GetConfigurationListAsync(string email, string password, string userId = "")
            => CloudServer.GetConfigurationList(email, password, userId);

        public string DeleteConfigurationAsync(string email, string password, string configId)
            => CloudServer.DeleteConfiguration(email, password, configId);

        public bool GetConfigurationFileAsync(string email, string password, string localPath, string configId, string extension)
            => CloudServer.GetConfigurationFile(email, password, localPath, configId, extension);
    }
}
