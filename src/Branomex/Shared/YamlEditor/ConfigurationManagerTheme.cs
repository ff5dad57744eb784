/*
 * Builds the editor's palette from whichever known configuration manager is loaded.
 * ConfigurationManagerThemeProfile.Detect picks the first installed profile by checking the
 * BepInEx chainloader's plugin table. Resolve then either applies that profile's fixed look or
 * reads its color, size and opacity entries from the plugin's own ConfigFile. Each entry goes
 * through TryValue and a typed Try helper, so a missing key or a value of another type leaves the
 * default in place. The PlayerPrefs switch is checked first on every Resolve call, and detection
 * runs again each time.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    // Reads the colors of an installed ConfigurationManager look so the YAML
    // editor window can match it. Look mods are read from their saved config;
    // built-in looks resolve to fixed color sets.
    //
    // Every failure here resolves to null or the default palette. The editor
    // must never fail to open because of this.
    internal static class ConfigurationManagerTheme
    {
        private const string MatchPref = "Branomex.YamlEditor.MatchConfigManagerTheme";

        // Decides whether the editor reads the installed ConfigurationManager
        // look; stored in PlayerPrefs, default on.
        public static bool MatchEnabled
        {
            // Any nonzero stored value counts as on, and a missing key reads as 1.
            get { return PlayerPrefs.GetInt(MatchPref, 1) != 0; }
            set { PlayerPrefs.SetInt(MatchPref, value ? 1 : 0); }
        }

        // The first installed known look that carries a theme, else null.
        public static ConfigurationManagerThemeProfile DetectedThemed()
        {
            // Detection stops at the first installed profile; if that one carries no theme, the
            // result is null even when a later known profile would.
            ConfigurationManagerThemeProfile profile = Detect();
            return profile != null && profile.HasTheme ? profile : null;
        }

        // Palette for the editor window: the default colors, overridden by
        // the detected look when matching is on.
        public static YamlEditorPalette Resolve()
        {
            // Starts from the field defaults; every branch below overwrites only what the look
            // supplies.
            var palette = new YamlEditorPalette();
            if (!MatchEnabled)
            {
                return palette;
            }

            try
            {
                ConfigurationManagerThemeProfile profile = DetectedThemed();
                // A profile whose plugin has no loaded instance gives a null config here.
                ConfigFile themeConfig = profile == null ? null : ConfigOf(profile.Guid);
                if (profile != null)
                {
                    // Any detected look, built-in ones included, switches the syntax colors to the
                    // Neon set.
                    palette.SyntaxColors = YamlSyntaxColors.Neon;
                }

                if (profile != null && profile.BuiltInLook)
                {
                    palette.Source = profile.DisplayName;
                    palette.DefaultOpacity = profile.DefaultOpacity;
                    // The ConfigDrawersLook keeps fixed colors, but its saved window opacity and
                    // font step still override the palette when those entries read back as a float
                    // and as an int or enum.
                    if (profile.Look == ConfigurationManagerThemeProfile.ConfigDrawersLook)
                    {
                        ApplyConfigDrawersLook(palette);
                        float opacity;
                        if (themeConfig != null
                            && TryFloat(themeConfig, profile.WindowOpacity, out opacity))
                        {
                            // Example: a saved opacity of 0.6 becomes 60 percent.
                            palette.DefaultOpacity =
                                ConfigurationManagerThemeProfile.OpacityToPercent(opacity);
                        }
                        int scale;
                        if (themeConfig != null
                            && TryInt(themeConfig, profile.FontScale, out scale))
                        {
                            palette.ChromeFontSize =
                                ConfigurationManagerThemeProfile.FontScaleToSize(scale);
                        }
                    }
                    else
                    {
                        ApplyBepInExLook(palette);
                    }
                    return palette;
                }

                // A themed profile whose config cannot be reached keeps the default colors, with
                // only the Neon syntax colors set above.
                if (profile == null || themeConfig == null)
                {
                    return palette;
                }

                palette.Source = profile.DisplayName;
                palette.DefaultOpacity = profile.DefaultOpacity;
                Color window;
                // The window is drawn fully opaque, whatever alpha the look stores.
                if (TryColor(themeConfig, profile.WindowBackground, out window))
                {
                    palette.WindowBackground = Opaque(window);
                }

                Color buttonBackground;
                // The entry background doubles as a multiplier for the header, hover and panel
                // colors; without it, white is used, which leaves them unchanged. Example: header
                // (0.5, 0.5, 0.5, 1) times entry (0.8, 0.6, 0.4, 1) gives (0.4, 0.3, 0.2, 1).
                Color entryTint = TryColor(themeConfig, profile.ButtonBackground,
                    out buttonBackground)
                    ? buttonBackground : Color.white;

                Color headerBackground;
                if (TryColor(themeConfig, profile.HeaderBackground, out headerBackground))
                {
                    palette.HeaderBackground = Multiply(headerBackground, entryTint);
                }
                Color hover;
                if (TryColor(themeConfig, profile.HeaderHover, out hover))
                {
                    palette.SectionHover = Multiply(hover, entryTint);
                }
                // Panels take the entry tint, else the header color.
                palette.PanelBackground = TryColor(themeConfig, profile.ButtonBackground,
                    out buttonBackground)
                    ? Multiply(buttonBackground, entryTint)
                    : palette.HeaderBackground;
                // With an entry color, the panel is that color multiplied by itself, so entry
                // (0.5, 0.5, 0.5, 1) gives a (0.25, 0.25, 0.25, 1) panel. CodeOnPanel is set on
                // this path only, never for built-in looks.
                palette.CodeOnPanel = true;

                // Ordinary buttons take the entry tint as-is, hovering on the
                // header hover tint when the look has one.
                Color buttonTint;
                if (TryColor(themeConfig, profile.ButtonBackground, out buttonTint))
                {
                    palette.ButtonTint = buttonTint;
                    palette.ButtonNormal = buttonTint;
                    // Pressed is 20% darker. The header hover color is used as stored, not
                    // multiplied; without it, hover is 25% lighter with each channel clamped to 1,
                    // so (0.4, 0.6, 0.9) hovers at (0.5, 0.75, 1).
                    palette.ButtonActive = Shade(buttonTint, 0.8f);
                    Color buttonHover;
                    palette.ButtonHover = TryColor(themeConfig, profile.HeaderHover, out buttonHover)
                        ? buttonHover : Shade(buttonTint, 1.25f);
                }

                // Primary buttons take the look's accent color.
                Color accent;
                if (TryColor(themeConfig, profile.Accent, out accent))
                {
                    palette.PrimaryNormal = accent;
                    palette.PrimaryHover = Shade(accent, 1.2f);
                    palette.PrimaryActive = Shade(accent, 0.8f);
                    // SkinButtons is turned on here only when an accent is found, and the accent
                    // also becomes the primary tint.
                    palette.SkinButtons = true;
                    palette.PrimaryTint = accent;
                }

                Color text;
                if (TryColor(themeConfig, profile.Text, out text))
                {
                    palette.Text = Opaque(text);
                    palette.ButtonText = palette.Text;
                    palette.ToolText = palette.Text;
                    // Muted text uses the same RGB with alpha 0.75, taken from the raw value
                    // rather than the opaque copy.
                    palette.MutedText = new Color(text.r, text.g, text.b, 0.75f);
                }
                Color codeText;
                if (TryColor(themeConfig, profile.CodeText, out codeText))
                {
                    palette.CodeText = Opaque(codeText);
                }

                int size;
                if (TryInt(themeConfig, profile.FontSize, out size))
                {
                    // Example: a stored size of 30 becomes 24, and 8 becomes 10.
                    palette.ChromeFontSize = ConfigurationManagerThemeProfile.ClampChromeFontSize(size);
                }
                int codeSize;
                // Profiles without a separate code size use the general font size for the code
                // area too.
                if (TryInt(themeConfig, profile.CodeFontSize ?? profile.FontSize, out codeSize))
                {
                    palette.CodeFontSize = YamlEditorLayout.ClampFontSize(codeSize);
                }
            }
            catch (Exception error)
            {
                // Any failure discards the partly filled palette, Neon syntax colors included, and
                // returns fresh defaults.
                Debug.LogWarning("YAML editor could not read the ConfigurationManager theme; " +
                    "using the default look. " + error.Message);
                return new YamlEditorPalette();
            }

            return palette;
        }

        // Flat gray look of the stock BepInEx configuration manager.
        private static void ApplyBepInExLook(YamlEditorPalette palette)
        {
            palette.WindowBackground = YamlEditorPalette.Rgb(60, 60, 60);
            palette.HeaderBackground = YamlEditorPalette.Rgb(90, 90, 90);
            palette.PanelBackground = YamlEditorPalette.Rgb(74, 74, 74);
            palette.SectionHover = YamlEditorPalette.Rgb(112, 112, 112);
            palette.Text = YamlEditorPalette.Rgb(230, 230, 230);
            palette.ButtonText = palette.Text;
            palette.ToolText = palette.Text;
            palette.MutedText = YamlEditorPalette.Rgb(192, 192, 192);
            palette.ChromeFontSize = 14;
            // Button colors keep their defaults; only the white button tint and a separate primary
            // tint are set, with SkinButtons on.
            palette.SkinButtons = true;
            palette.ButtonTint = Color.white;
            palette.PrimaryTint = new Color(1f, 0.95f, 0.67f, 1f);
        }

        // ConfigDrawers' fixed dark navy look with cyan and green accents
        // and drawn borders.
        private static void ApplyConfigDrawersLook(YamlEditorPalette palette)
        {
            var sectionBackground = new Color(0.024f, 0.035f, 0.055f, 1f);
            var panelBackground = new Color(0.039f, 0.055f, 0.082f, 1f);
            var headerText = new Color(0.392f, 0.941f, 0.988f, 1f);
            var controlText = new Color(0.647f, 0.953f, 0.988f, 1f);
            var keyText = new Color(0f, 0.961f, 0.608f, 1f);
            var valueText = new Color(0.784f, 0.867f, 0.933f, 1f);
            var mutedText = new Color(0.482f, 0.604f, 0.725f, 1f);
            // Button border: the header text color at low alpha.
            var edge = new Color(0.392f, 0.941f, 0.988f, 0.22f);
            var panelEdge = new Color(0.125f, 0.23f, 0.34f, 0.85f);

            palette.WindowBackground = sectionBackground;
            palette.HeaderBackground = panelBackground;
            palette.PanelBackground = panelBackground;
            palette.SectionHover = new Color(0.08f, 0.15f, 0.22f, 1f);
            palette.Text = valueText;
            // HeaderText is assigned only in this look; every other path leaves it null.
            palette.HeaderText = headerText;
            palette.ToolText = controlText;
            palette.ButtonText = controlText;
            palette.MutedText = mutedText;
            palette.ButtonNormal = sectionBackground;
            palette.ButtonHover = new Color(0.08f, 0.15f, 0.22f, 1f);
            palette.ButtonActive = new Color(0.02f, 0.25f, 0.25f, 1f);
            palette.PrimaryNormal = new Color(0.02f, 0.25f, 0.25f, 1f);
            palette.PrimaryHover = new Color(0.03f, 0.33f, 0.31f, 1f);
            palette.PrimaryActive = new Color(0.01f, 0.18f, 0.18f, 1f);
            palette.PrimaryText = keyText;
            palette.ChromeFontSize = 13;
            // Borders is set only here, together with the border colors below.
            palette.Borders = true;
            palette.ButtonBorder = edge;
            palette.ButtonHoverBorder = controlText;
            palette.ButtonActiveBorder = keyText;
            palette.PrimaryBorder = keyText;
            palette.HeaderBorder = headerText;
            palette.PanelBorder = panelEdge;
        }

        private static ConfigurationManagerThemeProfile Detect()
        {
            try
            {
                // Any exception while reading the chainloader's plugin table means no look is
                // detected.
                return ConfigurationManagerThemeProfile.Detect(
                    guid => Chainloader.PluginInfos.ContainsKey(guid));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The loaded plugin's own ConfigFile, or null when it is not loaded.
        private static ConfigFile ConfigOf(string guid)
        {
            PluginInfo info;
            // A plugin that is listed but has no instance also yields null.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null)
            {
                return null;
            }
            return info.Instance.Config;
        }

        private static bool TryColor(ConfigFile config, ThemeEntryKey key, out Color color)
        {
            color = default(Color);
            object boxed;
            // A null key means the profile does not store this entry, and only a value boxed as
            // Unity's Color is accepted.
            if (key == null || !TryValue(config, key, out boxed) || !(boxed is Color))
            {
                return false;
            }
            color = (Color)boxed;
            return true;
        }

        private static bool TryInt(ConfigFile config, ThemeEntryKey key, out int number)
        {
            number = 0;
            object boxed;
            if (key == null || !TryValue(config, key, out boxed))
            {
                return false;
            }
            // Accepts a plain int, or any enum converted to its underlying number, so a font step
            // kept as an enum still reads.
            if (boxed is int)
            {
                number = (int)boxed;
                return true;
            }
            Enum enumValue = boxed as Enum;
            if (enumValue != null)
            {
                number = Convert.ToInt32(enumValue);
                return true;
            }
            return false;
        }

        private static bool TryFloat(ConfigFile config, ThemeEntryKey key, out float number)
        {
            number = 0f;
            object boxed;
            // Only an exact float matches; a value boxed as double or int is rejected.
            if (key == null || !TryValue(config, key, out boxed) || !(boxed is float))
            {
                return false;
            }
            number = (float)boxed;
            return true;
        }

        private static bool TryValue(ConfigFile config, ThemeEntryKey key, out object value)
        {
            value = null;
            var definition = new ConfigDefinition(key.Section, key.Key);
            // Checks for the entry first, so a missing key returns false instead of reaching the
            // ConfigFile indexer.
            if (!config.ContainsKey(definition))
            {
                return false;
            }
            value = config[definition].BoxedValue;
            return true;
        }

        private static Color Opaque(Color color)
        {
            return new Color(color.r, color.g, color.b, 1f);
        }

        /// <summary>
        /// Multiplies each channel, alpha included; a white tint returns the texture unchanged.
        /// </summary>
        private static Color Multiply(Color texture, Color tint)
        {
            return new Color(texture.r * tint.r, texture.g * tint.g,
                texture.b * tint.b, texture.a * tint.a);
        }

        /// <summary>
        /// Scales RGB by factor, clamps each channel to 0..1 and keeps alpha; (0.5, 0.5, 0.5) by
        /// 1.2 gives (0.6, 0.6, 0.6).
        /// </summary>
        private static Color Shade(Color color, float factor)
        {
            return new Color(Mathf.Clamp01(color.r * factor), Mathf.Clamp01(color.g * factor),
                Mathf.Clamp01(color.b * factor), color.a);
        }
    }
}
