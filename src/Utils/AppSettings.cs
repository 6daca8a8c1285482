/*
 * Keeps a process-wide key/value store of settings. The store is loaded from config.json under the
 * user's roaming AppData folder on first use, and the whole store is written back after every Set.
 * Values read from disk come back as JsonElement and Get converts them to the requested type.
 * Values set during the session are kept as the original objects and cast directly. File and parse
 * errors are swallowed, so a missing or corrupt file just gives an empty store.
 */
using System.IO;
using System.Text.Json;

namespace WPF_Valnolor.Utils
{
    public static class AppSettings
    {
        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WPF_Valnolor");

        private static readonly string FilePath = Path.Combine(FolderPath, "config.json");

        /// <summary>
        /// Never null once the static constructor has run, because Load always assigns a dictionary
        /// before returning.
        /// </summary>
        private static Dictionary<string, object> _settings;

        static AppSettings()
        {
            Load();
        }

        public static void Set<T>(string key, T value)
        {
            if (_settings.ContainsKey(key))
                _settings[key] = value;
            else
                _settings.Add(key, value);

            // The whole dictionary is rewritten on each call, so every Set costs one full file
            // write.
            Save();
        }


        public static T Get<T>(string key, T defaultValue = default)
        {
            if (_settings.TryGetValue(key, out object raw))
            {
                // The stored JSON must match T: a value saved as the string "false" and read back
                // after a reload with Get<bool> fails to deserialize and returns defaultValue.
                if (raw is JsonElement element)
                {
                    try
                    {
                        return JsonSerializer.Deserialize<T>(element);
                    }
                    catch
                    {
                        return defaultValue;
                    }
                }
                else
                {
                    return (T)raw;
                }
            }

            return defaultValue;
        }

        private static void Save()
        {
            try
            {
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_settings, options);
                File.WriteAllText(FilePath, json);
            }
            catch
            {
            }
        }

        private static void Load()
        {
            _settings = new Dictionary<string, object>();

            if (File.Exists(FilePath))
            {
                try
                {
                    string json = File.ReadAllText(FilePath);
                    // A file holding just null deserializes to null, so the fallback keeps the
                    // store non-null.
                    _settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                catch
                {
                    _settings = new Dictionary<string, object>();
                }
            }
        }
    }
}
