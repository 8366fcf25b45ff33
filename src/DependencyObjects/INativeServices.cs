/*
 * Gathers what the shared code needs from the platform: device control, network state, the
 * vendor's download server, and the cloud's user, group and configuration calls. Each cloud call
 * takes the caller's email and password first, so every request carries its own sign-in.
 */
using System.IO;

namespace DaltaNor.DependencyObjects
{
    /// <summary>
    /// Platform services: the device, the vendor's download server and the cloud.
    /// The cloud calls answer the server's JSON text, "0" when the network fails.
    /// </summary>
    public interface INativeServices
    {
        void Shutdown();
        void DisableIdleTimer(bool disable);
        void LaunchPDFViewer(string path);
        bool GetIsConnected();
        string GetDeviceSN();
        bool FillNetwork();

        string GetDDLibraryVersion();
        byte GetDDLibraryRemaining(string licenseId, string password);
        bool DownloadDDLibraryApp();
        /// <summary>
        /// length is passed by reference, so the implementation can hand a second value back to the
        /// caller along with the stream.
        /// </summary>
        Stream OpenWebStream(string url, ref string length);
        string GetAppVersion();

        string AddUser(string email, string password, string licenseId);
        string UpdateUser(string oldEmail, string oldPassword, string email, string password, string licenseId);
        /// <summary>
        /// Despite the Async suffix on several names here, each returns its string or bool
        /// directly, not a Task, so a call does not return until the answer is in.
        /// </summary>
        string GetUserAsync(string email, string password, string userId);
        string CheckCloudLicenseAsync(string email, string password, string licenseId, string licensePassword);

        string GroupInfo(string email, string password, string groupId);
        string GroupAdminInfo(string email, string password);
        string GetGroupMembersAsync(string email, string password);
        string GetPendingJoinRequests(string email, string password);
        string InviteMembership(string email, string password, string inviteEmail);
        /// <summary>
        /// The create and accept choices here and below travel as text, while GroupLoginState takes
        /// a real bool.
        /// </summary>
        string RequestGroupMembership(string email, string password, string adminEmail, string groupName, string create);
        string AcceptMembership(string email, string password, string groupId, string accept);
        string LeaveGroup(string email, string password);
        string GroupLoginState(string email, string password, string userId, bool enabled);
        string AcceptUser(string email, string password, string userId, string accept);
        string DeleteUser(string email, string password, string userId);

        string AddConfigurationAsync(string email, string password, string tag, string model, string longTag, string fileName, string notes, string date);
        /// <summary>
        /// The file transfers answer only a bool, not JSON text, so a failure carries no error
        /// message.
        /// </summary>
        bool SendConfigurationFileAsync(string email, string password, string localPath, string remoteName, string configId);
        string GetConfigurationListAsync(string email, string password, string userId = "");
        string DeleteConfigurationAsync(string email, string password, string configId);
        bool GetConfigurationFileAsync(string email, string password, string localPath, string configId, string extension);
    }
}
