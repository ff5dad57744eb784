/*
 * Stand-in for the mod loader's ConfigFile: the settings of one `.cfg` file. The file is plain
 * text: `[Section]` headers, `Key = value` lines, and `#` comment lines that are ignored when read.
 * The constructor reads an existing file; Bind creates an entry that takes the value stored in
 * the file (if it converts; otherwise the default stays and a warning is logged) and saves when
 * SaveOnConfigSet is on. Save writes every section (ordered by name) with, for each entry in bind
 * order, a blank line, the `## description` lines, `# Setting type`, `# Default value`, any
 * acceptable-values line and `Key = value`; stored keys that were never bound are written after
 * them as bare `Key = value` lines. Reload re-reads the file: a line that is neither a header, a
 * comment nor `Key = value`, or a value that does not convert for its bound entry, throws
 * FormatException before anything changes; otherwise every bound entry found in the file takes
 * its stored value (raising the entry's SettingChanged where it differs), without saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
    private readonly object _ioLock = new object();
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>The definitions of the bound entries, in bind order.</summary>
    public ICollection<ConfigDefinition> Keys
    {
        get { lock (_ioLock) return _entries.Select(e => e.Definition).ToList(); }
    }

    public ConfigEntryBase this[ConfigDefinition key]
    {
        get { lock (_ioLock) return Find(key) ?? throw new KeyNotFoundException($"No setting {key} is bound."); }
    }

    public bool ContainsKey(ConfigDefinition key)
    {
        lock (_ioLock) return Find(key) != null;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    /// <summary>Returns the entry already bound under this definition, or binds a new one.</summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T).Name} is not supported by the config system.");
        ConfigEntry<T> entry;
        lock (_ioLock)
        {
            ConfigEntryBase existing = Find(configDefinition);
            if (existing != null)
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{configDefinition} is already bound as {existing.SettingType.Name}.");
            entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue(configDefinition, out string stored))
            {
                _orphans.Remove(configDefinition);
                try { entry.SetSerializedValue(stored); }
                catch (Exception error)
                {
                    Log.LogWarning($"Config value of setting \"{configDefinition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {stored}");
                }
            }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public void Save()
    {
        lock (_ioLock)
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            }
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    foreach (string comment in entry.CommentLines()) text.Append(comment).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public void Reload()
    {
        lock (_ioLock)
        {
            var stored = new Dictionary<ConfigDefinition, string>();
            string section = string.Empty;
            string[] lines = File.ReadAllLines(ConfigFilePath);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                    throw new FormatException($"{Path.GetFileName(ConfigFilePath)} line {i + 1} is neither a [Section] header, a comment nor Key = value: {lines[i]}");
                stored[new ConfigDefinition(section, split[0].Trim())] = split[1].Trim();
            }

            var values = new List<(ConfigEntryBase Entry, object Value)>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!stored.TryGetValue(entry.Definition, out string text)) continue;
                try { values.Add((entry, TomlTypeConverter.ConvertToValue(text, entry.SettingType))); }
                catch (Exception error)
                {
                    throw new FormatException($"{Path.GetFileName(ConfigFilePath)}: the value of {entry.Definition} is not a valid {entry.SettingType.Name}: {text} ({error.Message})", error);
                }
                stored.Remove(entry.Definition);
            }

            _orphans.Clear();
            foreach (KeyValuePair<ConfigDefinition, string> orphan in stored) _orphans[orphan.Key] = orphan.Value;
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach ((ConfigEntryBase entry, object value) in values) entry.BoxedValue = value;
            }
            finally { SaveOnConfigSet = saveOnSet; }
        }
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet) Save();
    }

    private ConfigEntryBase Find(ConfigDefinition key) => _entries.FirstOrDefault(e => e.Definition.Equals(key));
}
