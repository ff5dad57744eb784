/*
 * Compares the section/key pairs BepInEx holds for a ConfigFile against the file on disk. Save is
 * called only when the file is absent or lacks a pair, so a complete file is left untouched.
 */
using System.Linq;
using BepInEx.Configuration;

namespace Branomex.Shared.Configuration
{
    /// <summary>
    /// Saves a mod's config only when its on-disk file doesn't yet contain
    /// every current entry.
    /// </summary>
    internal static class ConfigFileSaveGuard
    {
        public static void SaveIfIncomplete(ConfigFile config)
        {
            if (CfgFileEntries.ContainsAll(
                config.ConfigFilePath,
                config.Keys.Select(k => (k.Section, k.Key))))
            {
                return;
            }

            config.Save();
        }
    }
}
