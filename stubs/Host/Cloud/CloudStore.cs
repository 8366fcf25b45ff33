// Stand-in for the cloud server: a small working replacement that keeps the cloud's users, groups and
// configuration files under the storage root (<root>/cloud: the tables in cloud.json, the uploaded
// files in files/<config id>.<extension>), so a restart keeps them.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Host
{
    public class CloudUser
    {
        public long UserId { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string LicenseId { get; set; }
        public bool Enabled { get; set; } = true;
        public long GroupId { get; set; }
    }

    public class CloudGroup
    {
        public long GroupId { get; set; }
        public string Name { get; set; }
        public long AdminId { get; set; }
        public List<CloudJoinRequest> JoinRequests { get; set; } = new List<CloudJoinRequest>();
        public List<long> Invitations { get; set; } = new List<long>();
    }

    public class CloudJoinRequest
    {
        public long RequestId { get; set; }
        public long UserId { get; set; }
    }

    public class CloudConfig
    {
        public long ConfigId { get; set; }
        public long UserId { get; set; }
        public string Tag { get; set; }
        public string Model { get; set; }
        public string LongTag { get; set; }
        public string FileName { get; set; }
        public string Notes { get; set; }
        public string Date { get; set; }
    }

    /// <summary>
    /// The cloud's tables. A group's members are the users whose GroupId is the group's, its admin
    /// is AdminId, and a user's pending state is a join request or an invitation in a group.
    /// </summary>
    public class CloudStore
    {
        public long NextId { get; set; } = 1;
        public List<CloudUser> Users { get; set; } = new List<CloudUser>();
        public List<CloudGroup> Groups { get; set; } = new List<CloudGroup>();
        public List<CloudConfig> Configs { get; set; } = new List<CloudConfig>();

        public static string Folder => Path.Combine(FileServices.Root, "cloud");
        public static string FilesFolder => Path.Combine(Folder, "files");
        private static string TablesFile => Path.Combine(Folder, "cloud.json");

        public static CloudStore Load()
        {
            if (!File.Exists(TablesFile))
                return new CloudStore();
            return JsonConvert.DeserializeObject<CloudStore>(File.ReadAllText(TablesFile));
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(TablesFile, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public static string FilePath(long configId, string extension)
        {
            return Path.Combine(FilesFolder, configId + "." + extension);
        }
    }
}
