// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey): a JSON file whose
// path is EVRIVAN_REGISTRY, else registry.json in the user's .evrivan folder. Keys are full paths
// ("HKEY_CURRENT_USER\Software\..."), matched ignoring case; a number reads back as int.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER");

        internal static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("EVRIVAN_REGISTRY");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evrivan", "registry.json")
                    : path;
            }
        }

        internal static JsonObject Load()
        {
            return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject() : new JsonObject();
        }

        internal static JsonObject FindKey(JsonObject root, string keyName)
        {
            string name = keyName.TrimEnd('\\');
            return root.FirstOrDefault(k => string.Equals(k.Key.TrimEnd('\\'), name, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
        }

        /// <summary>
        /// Any key name is looked up here and an unmatched one gives null, whereas the registry
        /// throws ArgumentException for a name that does not begin with a valid root.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            JsonObject key = FindKey(Load(), keyName);
            if (key == null)
            {
                return null;
            }
            return RegistryKey.ToValue(key.FirstOrDefault(v => string.Equals(v.Key, valueName, StringComparison.OrdinalIgnoreCase)).Value) ?? defaultValue;
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            lock (typeof(Registry))
            {
                JsonObject root = Load();
                JsonObject key = FindKey(root, keyName);
                if (key == null)
                {
                    key = new JsonObject();
                    root[keyName.TrimEnd('\\')] = key;
                }
                // A null value is written here, whereas the registry throws ArgumentNullException;
                // a string array is stored as its ToString text here, not as a multi-string.
                key[valueName] = value is int number ? JsonValue.Create(number) : JsonValue.Create(value?.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    public class RegistryKey : IDisposable
    {
        private readonly string _name;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal RegistryKey(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Returns null when the file holds no key of that path, as the registry does.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            string path = _name + "\\" + name;
            JsonObject key = Registry.FindKey(Registry.Load(), path);
            if (key == null)
            {
                return null;
            }
            var subKey = new RegistryKey(path);
            foreach (var value in key)
            {
                subKey._values[value.Key] = ToValue(value.Value);
            }
            return subKey;
        }

        public object GetValue(string name)
        {
            return _values.TryGetValue(name, out object value) ? value : null;
        }

        internal static object ToValue(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return null;
            }
            return value.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>() : value.ToString();
        }

        /// <summary>
        /// Close and Dispose do nothing, so the key still answers afterwards, unlike a registry
        /// key, which throws ObjectDisposedException once closed.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
