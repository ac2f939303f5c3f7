// Stand-in for BepInEx configuration: a settings file of sections, described entries and "Key = Value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    /// <summary>
    /// In this stub the class is only enumerable, with Keys and ContainsKey, whereas BepInEx's
    /// ConfigFile implements the full IDictionary of definitions to entries.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private readonly object _gate = new object();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        // Values read from the file for which no entry is bound (yet); they are written back on save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            var definition = new ConfigDefinition(section, key);
            lock (_gate)
            {
                if (_entries.TryGetValue(definition, out var existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (OrphanedEntries.TryGetValue(definition, out var raw))
                {
                    SetFromFile(entry, raw);
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>
        /// Unlike BepInEx's Reload, this one raises no ConfigReloaded event after it has read the
        /// file.
        /// </summary>
        public void Reload()
        {
            lock (_gate)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string line in File.ReadAllLines(ConfigFilePath))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0 || trimmed[0] == '#')
                    {
                        continue;
                    }
                    if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                    {
                        section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }
                    int equals = trimmed.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, trimmed.Substring(0, equals).Trim());
                    string value = trimmed.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        SetFromFile(entry, value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    text.AppendLine("## Plugin GUID: " + _owner.GUID);
                    text.AppendLine();
                }
                var lines = _entries.Select(pair => (Definition: pair.Key, Entry: pair.Value, Raw: (string)null))
                    .Concat(OrphanedEntries.Select(pair => (Definition: pair.Key, Entry: (ConfigEntryBase)null, Raw: pair.Value)));
                foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]");
                    foreach (var line in section.OrderBy(item => item.Definition.Key, StringComparer.Ordinal))
                    {
                        text.AppendLine();
                        string value = line.Raw;
                        if (line.Entry != null)
                        {
                            AppendDescription(text, line.Entry);
                            value = TomlTypeConverter.ConvertToString(line.Entry.BoxedValue, line.Entry.SettingType);
                        }
                        text.AppendLine(line.Definition.Key + " = " + value);
                    }
                    text.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// This stub only saves when an entry changes, whereas BepInEx's ConfigFile also raises its
        /// SettingChanged event.
        /// </summary>
        internal void OnEntryChanged()
        {
            if (!_loading && SaveOnConfigSet)
            {
                Save();
            }
        }

        private static void AppendDescription(StringBuilder text, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
            {
                foreach (string line in entry.Description.Description.Replace("\r", string.Empty).Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
        }

        private void SetFromFile(ConfigEntryBase entry, string raw)
        {
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(raw, entry.SettingType);
            }
            catch (Exception ex)
            {
                Chainloader.Log.LogWarning("Config value of " + entry.Definition + " in " + Path.GetFileName(ConfigFilePath)
                    + " could not be read ('" + raw + "'), the default is used: " + ex.Message);
            }
            finally
            {
                _loading = wasLoading;
            }
        }
    }
}
