/*
 * The YAML editor window's layout arithmetic, kept free of IMGUI calls: text size and opacity
 * limits, the automatic text size for a screen height, the full-screen, clamped and fitted window
 * rectangles, line counting, the line-number gutter and the pixel mask of the full-screen arrow
 * icons. LayoutRect carries a rectangle out of here; the window turns it into an engine Rect.
 */
using System;
using System.Text;

namespace Branomex.Shared.YamlEditor
{
    /// <summary>
    /// A screen rectangle in GUI coordinates: X and Y are the top-left corner, y growing downward.
    /// </summary>
    internal readonly struct LayoutRect
    {
        public LayoutRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
    }

    internal static class YamlEditorLayout
    {
        /// <summary>
        /// Text sizes outside this range are pulled back into it, whether they come from
        /// PlayerPrefs, the A-/A+ buttons, the shortcuts or a theme.
        /// </summary>
        public const int MinFontSize = 8;
        public const int MaxFontSize = 40;

        /// <summary>
        /// The opacity slider's range, in whole percents.
        /// </summary>
        public const int MinOpacity = 10;
        public const int MaxOpacity = 100;

        /// <summary>
        /// The automatic text size is ReferenceFontSize on a screen ReferenceScreenHeight pixels
        /// high and scales with the height: 1080 gives 14, 1440 gives 19, 2160 gives 28.
        /// </summary>
        private const int ReferenceFontSize = 14;
        private const float ReferenceScreenHeight = 1080f;

        /// <summary>
        /// A window is never made smaller than this, unless the screen itself is smaller.
        /// </summary>
        public const float MinWindowWidth = 480f;
        public const float MinWindowHeight = 320f;

        /// <summary>
        /// A fitted window takes at most this share of the screen width, and always this share of
        /// its height.
        /// </summary>
        private const float FittedWidthShare = 0.9f;
        private const float FittedHeightShare = 0.85f;

        public static int ClampFontSize(int size)
        {
            return Math.Min(MaxFontSize, Math.Max(MinFontSize, size));
        }

        public static int ClampOpacity(int percent)
        {
            return Math.Min(MaxOpacity, Math.Max(MinOpacity, percent));
        }

        /// <summary>
        /// Text size used while no explicit size is stored and the theme sets none.
        /// </summary>
        public static int BaseFontSize(int screenHeight)
        {
            return ClampFontSize((int)Math.Round(ReferenceFontSize * screenHeight / ReferenceScreenHeight));
        }

        /// <summary>
        /// The full-screen rectangle: the whole screen.
        /// </summary>
        public static LayoutRect Maximized(float screenWidth, float screenHeight)
        {
            return new LayoutRect(0f, 0f, screenWidth, screenHeight);
        }

        /// <summary>
        /// Keeps a window size between the minimum size and the screen size; on a screen smaller
        /// than the minimum, the screen size wins. With a 1920x1080 screen, 850x580 stays, 300x2000
        /// becomes 480x1080.
        /// </summary>
        public static (float Width, float Height) ClampWindowSize(
            float width, float height, float screenWidth, float screenHeight)
        {
            float clampedWidth = Math.Min(Math.Max(width, Math.Min(MinWindowWidth, screenWidth)), screenWidth);
            float clampedHeight = Math.Min(Math.Max(height, Math.Min(MinWindowHeight, screenHeight)), screenHeight);
            return (clampedWidth, clampedHeight);
        }

        /// <summary>
        /// A window as wide as its content needs, at most FittedWidthShare of the screen, and
        /// FittedHeightShare of the screen high, centred. With a 1920x1080 screen and 700 pixels
        /// of content: 700x918 at (610, 81).
        /// </summary>
        public static LayoutRect FittedWindow(float screenWidth, float screenHeight, float contentWidth)
        {
            (float width, float height) = ClampWindowSize(
                Math.Min(contentWidth, screenWidth * FittedWidthShare),
                screenHeight * FittedHeightShare,
                screenWidth,
                screenHeight);
            return new LayoutRect((screenWidth - width) / 2f, (screenHeight - height) / 2f, width, height);
        }

        /// <summary>
        /// Lines of a buffer whose line ends are '\n': an empty buffer is one line, and a final
        /// '\n' starts one more, as a text area shows it.
        /// </summary>
        public static int LineCount(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 1;
            }

            int lines = 1;
            foreach (char c in text)
            {
                if (c == '\n')
                {
                    lines++;
                }
            }

            return lines;
        }

        /// <summary>
        /// Digits in the highest line number: 9 lines need 1, 10 need 2, 120 need 3.
        /// </summary>
        public static int GutterDigits(int lines)
        {
            int digits = 1;
            for (int rest = Math.Max(1, lines); rest >= 10; rest /= 10)
            {
                digits++;
            }

            return digits;
        }

        /// <summary>
        /// The numbers 1 to lines, one per row: 3 gives "1\n2\n3".
        /// </summary>
        public static string GutterText(int lines)
        {
            var text = new StringBuilder();
            for (int line = 1; line <= Math.Max(1, lines); line++)
            {
                if (line > 1)
                {
                    text.Append('\n');
                }

                text.Append(line);
            }

            return text.ToString();
        }

        /// <summary>
        /// A size by size pixel mask read as mask[y * size + x], where row 0 is the bottom row. The
        /// diagonal runs from the bottom-left to the top-right corner; the arrow head sits in the
        /// top-right corner (upRight, the full-screen icon) or in the bottom-left corner (the
        /// windowed icon), drawn as the two edges of that corner over half the side.
        /// </summary>
        public static bool[] ArrowMask(int size, bool upRight)
        {
            bool[] mask = new bool[size * size];
            int head = (size + 1) / 2;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool diagonal = x == y;
                    bool arrowHead = upRight
                        ? (y == size - 1 && x >= size - head) || (x == size - 1 && y >= size - head)
                        : (y == 0 && x < head) || (x == 0 && y < head);
                    mask[y * size + x] = diagonal || arrowHead;
                }
            }

            return mask;
        }
    }
}
