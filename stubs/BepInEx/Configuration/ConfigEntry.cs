/*
 * Stand-in for the mod loader's ConfigEntryBase and ConfigEntry<T>: one bound setting of a
 * ConfigFile. Setting Value clamps it to the acceptable values; a value that differs from the
 * current one is stored, raises SettingChanged and, when the file's SaveOnConfigSet is on, saves
 * the file. GetSerializedValue/SetSerializedValue go through TomlTypeConverter (text that does
 * not convert throws and leaves the value unchanged).
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? ConfigDescription.Empty;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    public event EventHandler SettingChanged;

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

    /// <summary>The acceptable values' clamp, or the value itself when there are none.</summary>
    protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender)
    {
        SettingChanged?.Invoke(sender, EventArgs.Empty);
        ConfigFile.OnSettingChanged();
    }

    /// <summary>The `## description`, `# Setting type`, `# Default value` and acceptable-values
    /// lines written above `Key = value`.</summary>
    internal IEnumerable<string> CommentLines()
    {
        if (!string.IsNullOrEmpty(Description.Description))
            foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                yield return "## " + line;
        yield return "# Setting type: " + SettingType.Name;
        yield return "# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType);
        if (Description.AcceptableValues != null)
            yield return Description.AcceptableValues.ToDescriptionString();
        else if (SettingType.IsEnum)
            yield return "# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        _value = (T)ClampValue(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
            _value = clamped;
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
