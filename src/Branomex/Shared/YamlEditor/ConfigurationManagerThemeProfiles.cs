/*
 * Describes each configuration manager the editor can match: its plugin GUID, a display name, and
 * either a fixed look name or the section and key of each config entry that holds a color, font
 * size or opacity. Detect searches the static Known list in order, and
 * ConfigurationManagerTheme.Resolve reads the entries named here; a null key means that look does
 * not store the value. Small static helpers convert stored opacity and font values into the ranges
 * the palette uses.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.YamlEditor
{
    // Which ConfigurationManager looks the profile reader knows and the
    // config entries each one keeps its colors in. An entry missing in a
    // given release falls back to the default palette rather than failing.
    // A config entry by section and key.
    internal sealed class ThemeEntryKey
    {
        /// <summary>
        /// Stores both strings as given; they build a BepInEx ConfigDefinition when the entry is
        /// read.
        /// </summary>
        public ThemeEntryKey(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    internal sealed class ConfigurationManagerThemeProfile
    {
        public const string BepInExLook = "BepInEx";
        public const string ConfigDrawersLook = "ConfigDrawers";

        /// <summary>
        /// Matched against loaded plugin GUIDs by Detect.
        /// </summary>
        public string Guid { get; private set; } = string.Empty;
        public string DisplayName { get; private set; } = string.Empty;

        // A nonnull Look switches the profile to the family's fixed colors:
        // BepInExLook for the stock manager, ConfigDrawersLook for ConfigDrawers.
        public string Look { get; private set; }
        /// <summary>
        /// Percent opacity used when no saved value overrides it; only the ConfigDrawersLook's
        /// saved window opacity replaces it.
        /// </summary>
        public int DefaultOpacity { get; private set; } = 100;
        public ThemeEntryKey WindowBackground { get; private set; }
        public ThemeEntryKey HeaderBackground { get; private set; }
        public ThemeEntryKey HeaderHover { get; private set; }
        public ThemeEntryKey ButtonBackground { get; private set; }
        public ThemeEntryKey Accent { get; private set; }
        public ThemeEntryKey Text { get; private set; }
        public ThemeEntryKey CodeText { get; private set; }
        public ThemeEntryKey FontSize { get; private set; }
        public ThemeEntryKey CodeFontSize { get; private set; }
        /// <summary>
        /// Order matters: Detect returns the first installed entry, so the plain manager, listed
        /// last, is chosen only when none of the profiles before it is loaded.
        /// </summary>
        public static IReadOnlyList<ConfigurationManagerThemeProfile> Known { get; } =
            new ConfigurationManagerThemeProfile[]
            {
                new ConfigurationManagerThemeProfile
                {
                    // This built-in look needs no color keys; only its opacity and font step
                    // entries are read.
                    Guid = "vapok.bepinex.configdrawers",
                    DisplayName = "BepInEx ConfigDrawers",
                    Look = ConfigDrawersLook,
                    WindowOpacity = new ThemeEntryKey("Interface", "Window Opacity"),
                    FontScale = new ThemeEntryKey("Interface", "Font Size")
                },
                new ConfigurationManagerThemeProfile
                {
                    Guid = "_shudnal.ConfigurationManager",
                    DisplayName = "shudnal Configuration Manager",
                    WindowBackground = new ThemeEntryKey("Colors", "Window background color"),
                    HeaderBackground = new ThemeEntryKey("Colors", "Header background color"),
                    HeaderHover = new ThemeEntryKey("Colors", "Header hover background color"),
                    ButtonBackground = new ThemeEntryKey("Colors", "Entry background color"),
                    Accent = new ThemeEntryKey("Colors", "Widget color"),
                    Text = new ThemeEntryKey("Colors - Font", "Main font"),
                    CodeText = new ThemeEntryKey("File editor - Text style", "Font color"),
                    FontSize = new ThemeEntryKey("General", "Font size"),
                    CodeFontSize = new ThemeEntryKey("File editor - Text style", "Font size"),
                    DefaultOpacity = 60
                },
                new ConfigurationManagerThemeProfile
                {
                    Guid = "aedenthorn.ConfigurationManager",
                    DisplayName = "Valheim Configuration Manager",
                    WindowBackground = new ThemeEntryKey("Colors", "WindowBackgroundColor"),
                    HeaderBackground = new ThemeEntryKey("Colors", "EntryBackgroundColor"),
                    HeaderHover = new ThemeEntryKey("Colors", "WidgetColor"),
                    ButtonBackground = new ThemeEntryKey("Colors", "EntryBackgroundColor"),
                    Accent = new ThemeEntryKey("Colors", "WidgetColor"),
                    Text = new ThemeEntryKey("Colors", "FontColor"),
                    FontSize = new ThemeEntryKey("General", "FontSize"),
                    DefaultOpacity = 60
                },
                // Plain BepInEx configuration manager without a look mod.
                new ConfigurationManagerThemeProfile
                {
                    Guid = "com.bepis.bepinex.configurationmanager",
                    DisplayName = "BepInEx Configuration Manager",
                    Look = BepInExLook
                }
            };

        /// <summary>
        /// Read only for the ConfigDrawersLook; the other profiles leave both null.
        /// </summary>
        public ThemeEntryKey WindowOpacity { get; private set; }
        public ThemeEntryKey FontScale { get; private set; }

        public bool BuiltInLook => Look != null;

        /// <summary>
        /// HeaderHover, CodeText and CodeFontSize do not count, so a profile with only those keys
        /// is treated as having no theme.
        /// </summary>
        public bool HasTheme => BuiltInLook || WindowBackground != null ||
            HeaderBackground != null || ButtonBackground != null ||
            Accent != null || Text != null || FontSize != null;

        // Window opacity is stored as 0..1; converts it to whole percents.
        public static int OpacityToPercent(float opacity)
        {
            // Example: 0.6 times 100 rounds to 60, which then passes through
            // YamlEditorLayout.ClampOpacity.
            return YamlEditorLayout.ClampOpacity((int)Math.Round(opacity * 100f));
        }

        // Keeps the chrome font size within 10 to 24.
        public static int ClampChromeFontSize(int size)
        {
            if (size < 10)
            {
                return 10;
            }
            return size > 24 ? 24 : size;
        }

        // Maps ConfigDrawers' font size steps to pixel sizes.
        public static int FontScaleToSize(int scale)
        {
            // Zero or below gives 12, step 1 gives 13, and every step above 1 gives 15.
            if (scale <= 0)
            {
                return 12;
            }
            return scale == 1 ? 13 : 15;
        }

        // First known profile whose plugin is installed, in list order.
        public static ConfigurationManagerThemeProfile Detect(Func<string, bool> isInstalled)
        {
            // The installed check comes from the caller; when no GUID passes it, the result is
            // null.
            foreach (ConfigurationManagerThemeProfile profile in Known)
            {
                if (isInstalled(profile.Guid))
                {
                    return profile;
                }
            }
            return null;
        }
    }
}
