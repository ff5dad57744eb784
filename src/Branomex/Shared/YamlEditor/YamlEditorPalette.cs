/*
 * Holds every color, size and flag the YAML editor window draws with. The field initializers give
 * the default dark look, and ConfigurationManagerTheme.Resolve creates one and overwrites only the
 * fields a detected look supplies, so every other field keeps its default.
 */
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    // Colors the YAML editor window draws with: a fixed default look, or one
    // copied from the installed ConfigurationManager look.
    internal sealed class YamlEditorPalette
    {
        public Color WindowBackground = Rgb(30, 30, 30);
        public Color HeaderBackground = Rgb(37, 37, 38);
        public Color PanelBackground = Rgb(37, 37, 38);
        public YamlSyntaxColors SyntaxColors = YamlSyntaxColors.Default;
        public Color SectionHover = Rgb(45, 45, 48);
        public Color ButtonNormal = Rgb(60, 60, 60);
        public Color ButtonHover = Rgb(94, 94, 94);
        public Color ButtonActive = Rgb(42, 42, 42);
        public Color PrimaryNormal = Rgb(14, 99, 156);
        public Color PrimaryHover = Rgb(26, 133, 208);
        public Color PrimaryActive = Rgb(11, 79, 124);
        public Color Text = Rgb(212, 212, 212);
        public Color ButtonText = Rgb(224, 224, 224);
        public Color ToolText = Rgb(204, 204, 204);
        public Color MutedText = Rgb(160, 160, 160);
        public Color CodeText = Rgb(212, 212, 212);
        public int ChromeFontSize = 13;
        public bool CodeOnPanel;
        public bool SkinButtons;
        public Color ButtonTint = Color.white;
        public Color PrimaryTint = Color.white;
        // The manager's window opacity, as whole percents.
        public int DefaultOpacity = 100;
        // Label color of the primary buttons.
        public Color PrimaryText = Color.white;
        /// <summary>
        /// Null unless a look assigns a header text color.
        /// </summary>
        public Color? HeaderText;
        public bool Borders;
        /// <summary>
        /// The border colors are assigned only together with Borders and otherwise stay at Unity's
        /// default Color.
        /// </summary>
        public Color ButtonBorder;
        public Color ButtonHoverBorder;
        public Color ButtonActiveBorder;
        public Color PrimaryBorder;
        public Color HeaderBorder;
        public Color PanelBorder;
        /// <summary>
        /// Zero unless the look supplies a code font size.
        /// </summary>
        public int CodeFontSize;
        /// <summary>
        /// Display name of the look the colors came from; null for the plain defaults.
        /// </summary>
        public string Source;

        /// <summary>
        /// Converts 0..255 channels to Unity's 0..1 floats with full alpha; Rgb(51, 102, 204) gives
        /// (0.2, 0.4, 0.8, 1).
        /// </summary>
        internal static Color Rgb(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }
    }
}
