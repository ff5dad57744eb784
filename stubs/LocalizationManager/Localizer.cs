/*
 * Stand-in for the LocalizationManager library (compiled into the plug-in): Localizer.Load reads
 * the plug-in's embedded `<assembly name>.translations.English.yml` (a flat YAML map of key to
 * text, keys without the '$') with YamlDotNet and adds every word to the game's Localization.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using YamlDotNet.Serialization;

namespace LocalizationManager;

internal static class Localizer
{
    public static void Load()
    {
        Assembly plugin = typeof(Localizer).Assembly;
        string resource = plugin.GetName().Name + ".translations.English.yml";
        using Stream stream = plugin.GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException($"The plug-in has no embedded resource {resource}.");
        using var reader = new StreamReader(stream);
        var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader)
            ?? new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> word in words) Localization.instance.AddWord(word.Key, word.Value);
    }
}
