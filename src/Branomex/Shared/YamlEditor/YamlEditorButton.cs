/*
 * Puts an "Open YAML Editor" button into the configuration manager's list. The entry is a bound
 * string that holds no value of its own; its ConfigurationManagerAttributes.CustomDrawer, which the
 * configuration manager calls while it draws the entry, shows the button, and a click opens the
 * editor through YamlEditorRegistry.
 */
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlEditorButton
    {
        public static ConfigEntry<string> Bind(ConfigFile config, string section, string key)
        {
            var attributes = new ConfigurationManagerAttributes { CustomDrawer = DrawButton };
            return config.Bind(section, key, string.Empty, new ConfigDescription(
                "Opens the in-game editor for this mod's YAML files.",
                null,
                attributes));
        }

        private static void DrawButton(ConfigEntryBase entry)
        {
            if (GUILayout.Button("Open YAML Editor", GUILayout.ExpandWidth(true)))
            {
                YamlEditorRegistry.Open();
            }
        }
    }
}
