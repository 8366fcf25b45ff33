// Stand-in for the cloud server: a small working replacement that answers each cloud call from the
// store under the storage root, in the server's compact JSON envelope
// {"data":…,"request":…,"errors":[…],"messages":[…]}. Every call signs in with the stored password.
// The cloud subscription is a licence: it is never active here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Host
{
    public static class CloudServer
    {
        private static readonly object _lock = new object();

        private const string LoginError = "Invalid email or password";
        private const string NotAdminError = "User is not a group admin";
        private const string NoGroupError = "User is not a member of a group";
        private const string InGroupError = "User is already a member of a group";
        private const string AccessError = "Access denied";

        #region Users

        public static string AddUser(string email, string password, string licenseId)
        {
            lock (_lock)
            {
                var store = CloudStore.Load();
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return Error("Email and password required");
                if (FindEmail(store, email) != null)
                    return Error("Email address already registered");
                var user = new CloudUser { UserId = store.NextId++, Email = email, Password = password, LicenseId = licenseId };
                store.Users.Add(user);
                store.Save();
                return Answer(UserData(store, user), Empty);
            }
        }

        public static string UpdateUser(string oldEmail, string oldPassword, string email, string password, string licenseId)
        {
            return Call(oldEmail, oldPassword, (store, user) =>
            {
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return Error("Email and password required");
                var other = FindEmail(store, email);
                if (other != null && other != user)
                    return Error("Email address already registered");
                user.Email = email;
                user.Password = password;
                user.LicenseId = licenseId;
                return Answer(UserData(store, user), Empty);
            });
        }

        public static string GetUser(string email, string password, string userId)
        {
            return Call(email, password, (store, user) =>
            {
                if (string.IsNullOrEmpty(userId))
                    return Answer(UserData(store, user), Empty);
                var other = FindUser(store, userId);
                if (other == null)
                    return Error("User not found");
                var group = AdminGroup(store, user);
                if (other != user && !SameGroup(user, other)
                    && (group == null || !(group.Invitations.Contains(other.UserId) || group.JoinRequests.Any(r => r.UserId == other.UserId))))
                    return Error(AccessError);
                return Answer(UserData(store, other), new { user_id = other.UserId });
            });
        }

        /// <summary>
        /// The cloud subscription is a licence and no licence server is here: the answer always says
        /// the subscription is inactive, with the date the app reads as "never subscribed".
        /// </summary>
        public static string CheckCloudLicense(string email, string password, string licenseId, string licensePassword)
        {
            return Call(email, password, (store, user) => Answer(UserData(store, user), new { cloud_license = licenseId }));
        }

        #endregion

        #region Groups

        public static string GroupInfo(string email, string password, string groupId)
        {
            return Call(email, password, (store, user) =>
            {
                var group = FindGroup(store, groupId);
                if (group == null)
                    return Error("Group not found");
                if (user.GroupId != group.GroupId && !group.Invitations.Contains(user.UserId)
                    && !group.JoinRequests.Any(r => r.UserId == user.UserId))
                    return Error(AccessError);
                var data = new
                {
                    group_name = group.Name,
                    admin_id = new[] { group.AdminId },
                    group_users = Members(store, group).Select(u => u.UserId)
                };
                return Answer(data, new { group_id = group.GroupId });
            });
        }

        public static string GroupAdminInfo(string email, string password)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                var data = new
                {
                    group_name = group.Name,
                    admin_id = new[] { group.AdminId },
                    group_users = Members(store, group).ToDictionary(u => u.UserId.ToString(), u => u.Enabled ? "yes" : "no")
                };
                return Answer(data, Empty);
            });
        }

        public static string GetGroupMembers(string email, string password)
        {
            return Call(email, password, (store, user) =>
            {
                var group = FindGroup(store, user.GroupId.ToString());
                if (group == null)
                    return Error(NoGroupError);
                return Answer(Members(store, group).Select(u => MemberData(store, u)), Empty);
            });
        }

        public static string GetPendingJoinRequests(string email, string password)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                return Answer(group.JoinRequests.Select(r => new { request_id = r.RequestId, user_id = r.UserId }), Empty);
            });
        }

        public static string InviteMembership(string email, string password, string inviteEmail)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                var other = FindEmail(store, inviteEmail);
                if (other == null)
                    return Error("User not found");
                if (other.GroupId != 0)
                    return Error(InGroupError);
                if (!group.Invitations.Contains(other.UserId))
                    group.Invitations.Add(other.UserId);
                return Answer(new { group_id = group.GroupId, user_id = other.UserId }, Empty);
            });
        }

        /// <summary>
        /// create "yes" makes a new group with the caller as its admin; "no" asks to join the group of
        /// that name. The app tells "not found" by the text "ack=yes" (send again to create).
        /// </summary>
        public static string RequestGroupMembership(string email, string password, string adminEmail, string groupName, string create)
        {
            return Call(email, password, (store, user) =>
            {
                if (user.GroupId != 0)
                    return Error(InGroupError);
                if (string.IsNullOrEmpty(groupName))
                    return Error("Group name required");
                var group = store.Groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
                if (create == "yes")
                {
                    if (group != null)
                        return Error("Group name already exists");
                    ClearPending(store, user);
                    group = new CloudGroup { GroupId = store.NextId++, Name = groupName, AdminId = user.UserId };
                    store.Groups.Add(group);
                    user.GroupId = group.GroupId;
                    user.Enabled = true;
                    return Answer(new { group_id = group.GroupId, group_name = group.Name }, Empty);
                }
                if (group == null)
                    return Error("Group not found, send ack=yes to create it");
                var request = group.JoinRequests.FirstOrDefault(r => r.UserId == user.UserId);
                if (request == null)
                {
                    request = new CloudJoinRequest { RequestId = store.NextId++, UserId = user.UserId };
                    group.JoinRequests.Add(request);
                }
                return Answer(new { request_id = request.RequestId, group_id = group.GroupId }, Empty);
            });
        }

        public static string AcceptMembership(string email, string password, string groupId, string accept)
        {
            return Call(email, password, (store, user) =>
            {
                var group = FindGroup(store, groupId);
                if (group == null || !group.Invitations.Contains(user.UserId))
                    return Error("No invitation for this group");
                if (user.GroupId != 0)
                    return Error(InGroupError);
                group.Invitations.Remove(user.UserId);
                if (accept == "yes")
                {
                    ClearPending(store, user);
                    user.GroupId = group.GroupId;
                    user.Enabled = true;
                }
                return Answer(new { group_id = group.GroupId }, Empty);
            });
        }

        /// <summary>
        /// A member leaves; the admin leaves only when no one else is left, and the group goes with it.
        /// </summary>
        public static string LeaveGroup(string email, string password)
        {
            return Call(email, password, (store, user) =>
            {
                var group = FindGroup(store, user.GroupId.ToString());
                if (group == null)
                    return Error(NoGroupError);
                if (group.AdminId == user.UserId)
                {
                    if (Members(store, group).Count() > 1)
                        return Error("The group admin cannot leave a group with members");
                    store.Groups.Remove(group);
                }
                user.GroupId = 0;
                return Answer(new { group_id = group.GroupId }, Empty);
            });
        }

        public static string GroupLoginState(string email, string password, string userId, bool enabled)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                var other = FindUser(store, userId);
                if (other == null || other.GroupId != group.GroupId)
                    return Error("User is not a member of this group");
                other.Enabled = enabled;
                return Answer(new { user_id = other.UserId, enabled = other.Enabled }, Empty);
            });
        }

        public static string AcceptUser(string email, string password, string userId, string accept)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                var other = FindUser(store, userId);
                var request = other == null ? null : group.JoinRequests.FirstOrDefault(r => r.UserId == other.UserId);
                if (request == null)
                    return Error("No join request from this user");
                if (accept == "yes" && other.GroupId != 0)
                    return Error(InGroupError);
                group.JoinRequests.Remove(request);
                if (accept == "yes")
                {
                    ClearPending(store, other);
                    other.GroupId = group.GroupId;
                    other.Enabled = true;
                }
                return Answer(new { user_id = other.UserId, group_id = group.GroupId }, Empty);
            });
        }

        /// <summary>
        /// Removes a member from the admin's group (the account stays).
        /// </summary>
        public static string DeleteUser(string email, string password, string userId)
        {
            return Call(email, password, (store, user) =>
            {
                var group = AdminGroup(store, user);
                if (group == null)
                    return Error(NotAdminError);
                var other = FindUser(store, userId);
                if (other == null || other.GroupId != group.GroupId)
                    return Error("User is not a member of this group");
                if (other == user)
                    return Error("The group admin cannot be removed");
                other.GroupId = 0;
                return Answer(new { user_id = other.UserId }, Empty);
            });
        }

        #endregion

        #region Configurations

        public static string AddConfiguration(string email, string password, string tag, string model, string longTag, string fileName, string notes, string date)
        {
            return Call(email, password, (store, user) =>
            {
                DateTime when;
                if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                    when = DateTime.Now;
                var config = new CloudConfig
                {
                    ConfigId = store.NextId++,
                    UserId = user.UserId,
                    Tag = tag,
                    Model = model,
                    LongTag = longTag,
                    FileName = fileName,
                    Notes = notes,
                    Date = when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
                store.Configs.Add(config);
                var data = new
                {
                    config_id = config.ConfigId,
                    user_id = config.UserId,
                    tag = config.Tag,
                    model = config.Model,
                    date = config.Date,
                    long_tag = config.LongTag,
                    file_name = config.FileName,
                    notes = config.Notes
                };
                return Answer(data, new { model, file_name = fileName, tag });
            });
        }

        /// <summary>
        /// Stores the local file's bytes as the configuration's file of remoteName's extension.
        /// </summary>
        public static bool SendConfigurationFile(string email, string password, string localPath, string remoteName, string configId)
        {
            lock (_lock)
            {
                var store = CloudStore.Load();
                var user = SignIn(store, email, password);
                var config = FindConfig(store, configId);
                if (user == null || config == null || config.UserId != user.UserId || !File.Exists(localPath))
                    return false;
                var extension = Path.GetExtension(remoteName).TrimStart('.').ToLowerInvariant();
                if (extension == "")
                    return false;
                Directory.CreateDirectory(CloudStore.FilesFolder);
                File.Copy(localPath, CloudStore.FilePath(config.ConfigId, extension), true);
                return true;
            }
        }

        /// <summary>
        /// The caller's own configurations, or (userId) those of a member of the caller's group.
        /// </summary>
        public static string GetConfigurationList(string email, string password, string userId)
        {
            return Call(email, password, (store, user) =>
            {
                var owner = user;
                if (!string.IsNullOrEmpty(userId))
                {
                    owner = FindUser(store, userId);
                    if (owner == null)
                        return Error("User not found");
                    if (owner != user && !SameGroup(user, owner))
                        return Error(AccessError);
                }
                var data = store.Configs.Where(c => c.UserId == owner.UserId).Select(c => new
                {
                    config_id = c.ConfigId,
                    user_id = c.UserId,
                    tag = c.Tag,
                    model = c.Model,
                    date = c.Date,
                    long_tag = c.LongTag,
                    file_name = c.FileName,
                    notes = c.Notes,
                    file_types = new
                    {
                        txt = File.Exists(CloudStore.FilePath(c.ConfigId, "txt")),
                        pdf = File.Exists(CloudStore.FilePath(c.ConfigId, "pdf")),
                        dc = File.Exists(CloudStore.FilePath(c.ConfigId, "dc")),
                        jpg = File.Exists(CloudStore.FilePath(c.ConfigId, "jpg")),
                        png = File.Exists(CloudStore.FilePath(c.ConfigId, "png"))
                    },
                    trend_data = false
                }).ToList();
                object request = Empty;
                if (owner != user)
                    request = new { user_id = owner.UserId };
                if (data.Count == 0)
                    return Answer(data, request, "0 Configs Found");
                return Answer(data, request);
            });
        }

        public static string DeleteConfiguration(string email, string password, string configId)
        {
            return Call(email, password, (store, user) =>
            {
                var config = FindConfig(store, configId);
                if (config == null || config.UserId != user.UserId)
                    return Error("Configuration not found");
                store.Configs.Remove(config);
                if (Directory.Exists(CloudStore.FilesFolder))
                    foreach (var file in Directory.GetFiles(CloudStore.FilesFolder, config.ConfigId + ".*"))
                        File.Delete(file);
                return Answer(new { config_id = config.ConfigId }, Empty);
            });
        }

        /// <summary>
        /// Writes the stored file to localPath + "." + extension (the caller's own configuration or
        /// one of a member of its group).
        /// </summary>
        public static bool GetConfigurationFile(string email, string password, string localPath, string configId, string extension)
        {
            lock (_lock)
            {
                var store = CloudStore.Load();
                var user = SignIn(store, email, password);
                var config = FindConfig(store, configId);
                if (user == null || config == null)
                    return false;
                var owner = store.Users.FirstOrDefault(u => u.UserId == config.UserId);
                if (owner != user && !SameGroup(user, owner))
                    return false;
                var stored = CloudStore.FilePath(config.ConfigId, extension.ToLowerInvariant());
                if (!File.Exists(stored))
                    return false;
                var target = localPath + "." + extension;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                File.Copy(stored, target, true);
                return true;
            }
        }

        #endregion

        #region Store and answers

        private static readonly object[] Empty = new object[0];

        /// <summary>
        /// One call: load the store, sign in with the stored password, answer and keep the changes.
        /// </summary>
        private static string Call(string email, string password, Func<CloudStore, CloudUser, string> answer)
        {
            lock (_lock)
            {
                var store = CloudStore.Load();
                var user = SignIn(store, email, password);
                if (user == null)
                    return Error(LoginError);
                var result = answer(store, user);
                store.Save();
                return result;
            }
        }

        private static string Answer(object data, object request, params string[] messages)
        {
            return JsonConvert.SerializeObject(new { data, request, errors = Empty, messages }, Formatting.None);
        }

        private static string Error(string text)
        {
            return JsonConvert.SerializeObject(new { data = Empty, request = Empty, errors = new[] { text }, messages = Empty }, Formatting.None);
        }

        private static CloudUser SignIn(CloudStore store, string email, string password)
        {
            var user = FindEmail(store, email);
            if (user == null || user.Password != password)
                return null;
            return user;
        }

        private static CloudUser FindEmail(CloudStore store, string email)
        {
            return store.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private static CloudUser FindUser(CloudStore store, string userId)
        {
            long id;
            if (!long.TryParse(userId, out id))
                return null;
            return store.Users.FirstOrDefault(u => u.UserId == id);
        }

        private static CloudGroup FindGroup(CloudStore store, string groupId)
        {
            long id;
            if (!long.TryParse(groupId, out id) || id == 0)
                return null;
            return store.Groups.FirstOrDefault(g => g.GroupId == id);
        }

        private static CloudConfig FindConfig(CloudStore store, string configId)
        {
            long id;
            if (!long.TryParse(configId, out id))
                return null;
            return store.Configs.FirstOrDefault(c => c.ConfigId == id);
        }

        private static CloudGroup AdminGroup(CloudStore store, CloudUser user)
        {
            return store.Groups.FirstOrDefault(g => g.AdminId == user.UserId);
        }

        private static IEnumerable<CloudUser> Members(CloudStore store, CloudGroup group)
        {
            return store.Users.Where(u => u.GroupId == group.GroupId);
        }

        private static bool SameGroup(CloudUser user, CloudUser other)
        {
            return other != null && user.GroupId != 0 && user.GroupId == other.GroupId;
        }

        /// <summary>
        /// A user who joins a group drops its other join requests and invitations.
        /// </summary>
        private static void ClearPending(CloudStore store, CloudUser user)
        {
            foreach (var group in store.Groups)
            {
                group.Invitations.Remove(user.UserId);
                group.JoinRequests.RemoveAll(r => r.UserId == user.UserId);
            }
        }

        private static long LicenseNumber(CloudUser user)
        {
            long id;
            long.TryParse(user.LicenseId, out id);
            return id;
        }

        /// <summary>
        /// A user as GetUserAsync and CheckCloudLicenseAsync answer it: group_request holds the ids of
        /// the groups that invited the user, join_request those it asked to join (as strings).
        /// </summary>
        private static object UserData(CloudStore store, CloudUser user)
        {
            return new
            {
                user_id = user.UserId,
                email = user.Email,
                license_id = LicenseNumber(user),
                group_id = user.GroupId,
                configurations_available = 0,
                configurations_inuse = store.Configs.Count(c => c.UserId == user.UserId),
                trends_available = 0,
                trends_inuse = 0,
                shared_from = Empty,
                shared_to = Empty,
                cloud = "Inactive",
                cloud_expiration = "2020-01-01",
                group_request = store.Groups.Where(g => g.Invitations.Contains(user.UserId)).Select(g => g.GroupId.ToString()),
                join_request = store.Groups.Where(g => g.JoinRequests.Any(r => r.UserId == user.UserId)).Select(g => g.GroupId.ToString()),
                is_admin = AdminGroup(store, user) != null ? "yes" : "no",
                full_rights = false
            };
        }

        /// <summary>
        /// A group member as the member list answers it: the requests as {group_id, name}.
        /// </summary>
        private static object MemberData(CloudStore store, CloudUser user)
        {
            return new
            {
                user_id = user.UserId,
                email = user.Email,
                license_id = LicenseNumber(user),
                group_id = user.GroupId,
                configurations_available = 0,
                configurations_inuse = store.Configs.Count(c => c.UserId == user.UserId),
                trends_available = 0,
                trends_inuse = 0,
                shared_from = Empty,
                shared_to = Empty,
                group_request = store.Groups.Where(g => g.Invitations.Contains(user.UserId))
                    .Select(g => new { group_id = g.GroupId.ToString(), name = g.Name }),
                join_request = store.Groups.Where(g => g.JoinRequests.Any(r => r.UserId == user.UserId))
                    .Select(g => new { group_id = g.GroupId.ToString(), name = g.Name })
            };
        }

        #endregion
    }
}
