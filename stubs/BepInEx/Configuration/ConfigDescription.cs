/*
 * Stand-in for the mod loader's ConfigDescription: the text written as `## ...` above a setting,
 * its acceptable values (which clamp the value and are written as a comment line) and free tags
 * (for example the configuration manager's attributes object).
 */
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? string.Empty;
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }

    public object[] Tags { get; }

    public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
}
