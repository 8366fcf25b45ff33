// Stand-in for the Acr.Settings package: Settings.Current, kept in <storage root>/settings.json
// so that a restart keeps it. The file is read and written on every call, so a change of
// HART_STORAGE takes effect at once.

using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Acr.Settings
{
    public interface ISettings
    {
        T Get<T>(string key, T defaultValue = default(T));

        void Set<T>(string key, T value);

        bool Contains(string key);

        bool Remove(string key);
    }

    public static class Settings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    internal class FileSettings : ISettings
    {
        private static readonly object Gate = new object();

        private static string FilePath => Path.Combine(Packages.StorageRoot.Path, "settings.json");

        public T Get<T>(string key, T defaultValue = default(T))
        {
            lock (Gate)
            {
                var values = Load();
                return values.TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue;
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (Gate)
            {
                var values = Load();
                values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Save(values);
            }
        }

        public bool Contains(string key)
        {
            lock (Gate)
            {
                return Load().ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (Gate)
            {
                var values = Load();
                if (!values.Remove(key))
                    return false;
                Save(values);
                return true;
            }
        }

        private static JObject Load()
        {
            var path = FilePath;
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        private static void Save(JObject values)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, values.ToString(Formatting.Indented));
        }
    }
}
