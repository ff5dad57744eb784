/*
 * Stand-in for the mod loader's ConfigDefinition: the section and key that name a setting in a
 * config file. Two definitions with the same section and key are equal.
 */
using System;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }

    public string Key { get; }

    public bool Equals(ConfigDefinition other) =>
        other is not null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => HashCode.Combine(Section, Key);

    public override string ToString() => Section + "." + Key;
}
