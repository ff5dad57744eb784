/*
 * Draws a single floating IMGUI window for editing the registry's YAML documents and runs it on
 * every GUI event. Each document is a collapsible section in which a transparent TextArea sits
 * over a rich-text highlighted label, with a line-number gutter that stays pinned to the left
 * edge. Around the sections are a toolbar for save, discard, text size and opacity, a scrolling
 * error panel, and title-bar controls for theme, full screen, dragging and resizing. Draw is the
 * entry point: it resets session state when the registry supplies a new state object, applies font
 * and theme changes only during Layout events, and rebuilds styles and textures through
 * EnsureStyles. It then refits the window when the set of expanded documents changes and hands
 * DrawWindowContents to GUILayout.Window. Size, opacity and full-screen choices persist in
 * PlayerPrefs, while textures, styles, gutter strings and highlighted markup are static or
 * per-state caches rebuilt lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    /// <summary>
    /// All state is static, so only one editor window exists at a time, tied to
    /// YamlEditorRegistry's current state object and window id.
    /// </summary>
    internal static class YamlEditorWindow
    {
        /// <summary>
        /// PlayerPrefs key for an explicit text size; when the key is absent, CurrentFontSize picks
        /// the size automatically, and ctrl+0 deletes the key.
        /// </summary>
        private const string FontSizePref = "Branomex.YamlEditor.FontSize";
        /// <summary>
        /// PlayerPrefs key for the opacity percentage; once it is set, it overrides the palette's
        /// DefaultOpacity.
        /// </summary>
        private const string OpacityPref = "Branomex.YamlEditor.Opacity";
        /// <summary>
        /// PlayerPrefs key storing 1 for full screen and 0 for windowed.
        /// </summary>
        private const string MaximizedPref = "Branomex.YamlEditor.Maximized";

        // Horizontal room added beyond the widest line and its gutter.
        private const float ChromeWidth = 60f;

        // Horizontal padding between the gutter text and the text area edge.
        private const float GutterPadding = 14f;

        /// <summary>
        /// Width given to the opacity group once the window is at least BalancedToolbarWidth wide,
        /// so the flexible spaces on both sides of the text-size controls come out close to equal.
        /// </summary>
        private const float ToolbarLeftWidth = 252f;
        private const float BalancedToolbarWidth = 900f;
        /// <summary>
        /// Fixed widths stop the opacity label and slider from shifting as the percentage text
        /// changes length.
        /// </summary>
        private const float OpacityLabelWidth = 100f;
        private const float OpacitySliderWidth = 90f;

        /// <summary>
        /// Tried in this order by ResolveEditorFont, and the first one that is installed and
        /// renders the test glyphs is used; the lookup only happens on Windows.
        /// </summary>
        private static readonly string[] MonospaceCandidates =
        {
            "Consolas", "Cascadia Mono", "DejaVu Sans Mono", "Liberation Mono", "Ubuntu Mono",
            "Noto Sans Mono", "Menlo", "Monaco", "Courier New", "Courier"
        };

        /// <summary>
        /// Used as the edit style's text colour so the TextArea's own glyphs are invisible over the
        /// highlighted label, and for unset pixels in the arrow icons.
        /// </summary>
        private static readonly Color Transparent = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// Line-number colour, also used for the resting text of the READ-ONLY tag.
        /// </summary>
        private static readonly Color GutterColor = new Color(133f / 255f, 133f / 255f, 133f / 255f, 1f);
        private static readonly Color ErrorText = new Color(244f / 255f, 135f / 255f, 113f / 255f, 1f);
        private static readonly Color ValidText = new Color(137f / 255f, 209f / 255f, 133f / 255f, 1f);
        /// <summary>
        /// Half-transparent, so the highlighted label drawn underneath stays readable through a
        /// selection.
        /// </summary>
        private static readonly Color SelectionColor = new Color(0.15f, 0.45f, 0.85f, 0.55f);

        // Theme palette, resolved from the Configuration Manager theme when enabled.
        private static YamlEditorPalette _palette = new YamlEditorPalette();
        /// <summary>
        /// Starts true so the first EnsureStyles builds every texture; ApplyPalette sets it again
        /// whenever the theme changes.
        /// </summary>
        private static bool _paletteChanged = true;
        /// <summary>
        /// Opacity percentage applied to the window, header and panel backgrounds only; the slider
        /// range keeps it between 10 and 100.
        /// </summary>
        private static int _opacity = 100;

        /// <summary>
        /// For each document id, holds the line count the gutter string was built for and the
        /// string itself, so the numbers are regenerated only when the count changes.
        /// </summary>
        private static readonly Dictionary<string, (int Lines, string Text)> GutterCache =
            new Dictionary<string, (int Lines, string Text)>();

        /// <summary>
        /// Side length, in pixels, of the square resize grip in the window's bottom-right corner.
        /// </summary>
        private const int GripSize = 16;

        /// <summary>
        /// Set per session from DetectedThemed; when false, the theme toggle button is neither
        /// drawn nor given any width.
        /// </summary>
        private static bool _themeAvailable;
        /// <summary>
        /// Raised when a new session starts and cleared after the next GUILayout.Window call has
        /// brought the window to the front and focused it.
        /// </summary>
        private static bool _bringToFront;
        /// <summary>
        /// Opaque code background, drawn behind the gutter only while the section is scrolled
        /// sideways.
        /// </summary>
        private static Texture2D _darkTexture;
        /// <summary>
        /// These three are translucent and are refilled in place by ApplyOpacity, so the styles
        /// that reference them do not have to be rebuilt.
        /// </summary>
        private static Texture2D _windowTexture;
        private static Texture2D _headerTexture;
        private static Texture2D _panelTexture;
        private static Texture2D _buttonNormalTexture;
        private static Texture2D _buttonHoverTexture;
        private static Texture2D _buttonActiveTexture;
        private static Texture2D _primaryNormalTexture;
        private static Texture2D _primaryHoverTexture;
        private static Texture2D _primaryActiveTexture;
        private static Texture2D _sectionHoverTexture;
        private static Texture2D _arrowUpRightTexture;
        private static Texture2D _arrowDownLeftTexture;
        /// <summary>
        /// Styles are rebuilt by EnsureStyles whenever the font size, palette or textures change;
        /// each matching *Hover style is a copy made by HoverOf and swapped in by HoverButton.
        /// </summary>
        private static GUIStyle _buttonStyle;
        private static GUIStyle _primaryButtonStyle;
        private static GUIStyle _toolButtonStyle;
        private static GUIStyle _iconButtonStyle;
        private static GUIStyle _titleButtonStyle;
        private static GUIStyle _titleButtonHoverStyle;
        /// <summary>
        /// Set by the theme button while events are handled, and applied by Draw on the next Layout
        /// event so the style swap does not happen partway through a frame.
        /// </summary>
        private static bool _pendingThemeToggle;
        private static GUIStyle _mutedLabelStyle;
        /// <summary>
        /// Unlike the other styles, this one is rebuilt only when the textures are, since it is
        /// reset to null just after they are recreated.
        /// </summary>
        private static GUIStyle _windowStyle;
        private static GUIStyle _gutterBoxStyle;
        private static GUIStyle _headerBoxStyle;
        private static GUIStyle _panelBoxStyle;
        private static GUIStyle _headerButtonStyle;
        private static GUIStyle _tagStyle;
        private static GUIStyle _buttonHoverStyle;
        private static GUIStyle _primaryHoverStyle;
        private static GUIStyle _toolHoverStyle;
        private static GUIStyle _iconHoverStyle;
        private static GUIStyle _headerButtonHoverStyle;
        private static GUIStyle _tagHoverStyle;
        private static GUIStyle _errorStyle;
        private static GUIStyle _validStyle;
        private static GUIStyle _gutterStyle;
        private static GUIStyle _editStyle;
        private static GUIStyle _highlightStyle;
        /// <summary>
        /// Resolved once per run; _fontResolved stays true even when no font was found, so the OS
        /// font lookup is never repeated.
        /// </summary>
        private static Font _editorFont;
        private static bool _fontResolved;
        /// <summary>
        /// The font size the current styles were built for; a difference from CurrentFontSize
        /// triggers a rebuild.
        /// </summary>
        private static int _builtFontSize;
        /// <summary>
        /// Width of one digit in the highlight style, used to size the gutter.
        /// </summary>
        private static float _charWidth;

        /// <summary>
        /// When _hasFontPref is false, _prefFontSize is ignored and the size comes from the theme
        /// or the screen height.
        /// </summary>
        private static bool _hasFontPref;
        private static int _prefFontSize;
        /// <summary>
        /// Compared by reference to tell when the registry has started a new editing session.
        /// </summary>
        private static YamlEditorState _lastState;
        /// <summary>
        /// Last value of Draw's expanded-document key; setting it to null forces the next pass to
        /// refit the window.
        /// </summary>
        private static string _lastExpandedKey;
        /// <summary>
        /// Windowed-mode rectangle, kept unchanged while full screen so leaving full screen
        /// restores the previous position and size.
        /// </summary>
        private static Rect _windowRect;
        /// <summary>
        /// The rectangle passed to GUILayout.Window this pass; DrawWindowContents reads its size
        /// because the window callback receives only an id.
        /// </summary>
        private static Rect _drawnRect;
        /// <summary>
        /// Size steps and resets requested by buttons or shortcuts pile up here until
        /// ApplyPendingFontChange runs on the next Layout event.
        /// </summary>
        private static int _pendingFontStep;
        private static bool _pendingFontReset;
        private static bool _maximized;
        /// <summary>
        /// Size requested by a grip drag in this pass; cleared before every GUILayout.Window call
        /// and applied to _windowRect after it.
        /// </summary>
        private static bool _hasPendingSize;
        private static Vector2 _pendingSize;
        /// <summary>
        /// Screen-space pointer position and window size captured when a grip drag begins; every
        /// drag event measures from these.
        /// </summary>
        private static Vector2 _resizeStartMouse;
        private static Vector2 _resizeStartSize;
        /// <summary>
        /// Bordered textures use this square size, with a one-pixel outline around a solid
        /// interior; textures without a border are 1 by 1.
        /// </summary>
        private const int BorderedTextureSize = 6;
        /// <summary>
        /// Also reused as the button padding, the icon font base and the smallest size the tag font
        /// may reach.
        /// </summary>
        private const int ArrowIconSize = 10;

        /// <summary>
        /// Read live from _palette, so after ApplyPalette every rebuilt style and texture uses the
        /// new colours.
        /// </summary>
        private static Color EditorBackground => _palette.WindowBackground;
        private static Color HeaderBackground => _palette.HeaderBackground;
        private static Color DefaultText => _palette.Text;
        private static Color ButtonNormal => _palette.ButtonNormal;
        private static Color ButtonHover => _palette.ButtonHover;
        private static Color ButtonActive => _palette.ButtonActive;
        private static Color ButtonText => _palette.ButtonText;
        private static Color PrimaryNormal => _palette.PrimaryNormal;
        private static Color PrimaryHover => _palette.PrimaryHover;
        private static Color PrimaryActive => _palette.PrimaryActive;
        private static Color ToolText => _palette.ToolText;
        private static Color SectionHover => _palette.SectionHover;
        private static Color MutedText => _palette.MutedText;
        /// <summary>
        /// At least 26 pixels high, growing with the chrome font: a ChromeFontSize of 14 gives
        /// max(26, 27) = 27.
        /// </summary>
        private static float ToolbarHeight => Mathf.Max(26f, _palette.ChromeFontSize + 13f);

        /// <summary>
        /// Called on every OnGUI event; does nothing while the registry has no state, meaning the
        /// editor is closed.
        /// </summary>
        public static void Draw()
        {
            YamlEditorState state = YamlEditorRegistry.State;
            if (state == null)
            {
                return;
            }

            // A new state object means a new session: preferences and theme are read again, caches
            // are dropped, and the window is raised.
            if (!ReferenceEquals(state, _lastState))
            {
                _lastState = state;
                // Clearing the key guarantees a Refit further down in this same pass.
                _lastExpandedKey = null;
                _hasFontPref = PlayerPrefs.HasKey(FontSizePref);
                // A stored size is passed through ClampFontSize before use; the 0 branch is never
                // read, because _hasFontPref is false then.
                _prefFontSize = _hasFontPref ? YamlEditorLayout.ClampFontSize(PlayerPrefs.GetInt(FontSizePref)) : 0;
                _maximized = PlayerPrefs.GetInt(MaximizedPref, 0) != 0;
                GutterCache.Clear();
                _themeAvailable = ConfigurationManagerTheme.DetectedThemed() != null;
                ApplyPalette(ConfigurationManagerTheme.Resolve());
                _bringToFront = true;
            }

            // Font and theme changes alter style sizes, so they are applied only at Layout; that
            // way the layout pass and the events that follow in the same frame measure controls
            // with the same styles.
            if (Event.current.type == EventType.Layout)
            {
                ApplyPendingFontChange();
                if (_pendingThemeToggle)
                {
                    _pendingThemeToggle = false;
                    // MatchEnabled is a shared switch, so the palette is resolved again right
                    // after it flips.
                    ConfigurationManagerTheme.MatchEnabled = !ConfigurationManagerTheme.MatchEnabled;
                    ApplyPalette(ConfigurationManagerTheme.Resolve());
                }
            }

            // Must run before Refit, which measures with the edit style and relies on _charWidth.
            EnsureStyles();

            // Ids of the uncollapsed documents, joined with '|', with ':loading' added while a
            // document loads. With a expanded and b still loading, the key is "a|b:loading";
            // collapsing a section or finishing a load changes the key and refits the window.
            string expandedKey = string.Join("|", YamlEditorRegistry.Documents
                .Where(d => !state.Collapsed[d.Id])
                .Select(d => d.Id + (state.IsLoading(d.Id) ? ":loading" : string.Empty)));
            if (expandedKey != _lastExpandedKey)
            {
                _lastExpandedKey = expandedKey;
                Refit(state);
            }

            // Only the windowed rectangle is clamped, because the screen may have shrunk since the
            // last pass.
            if (!_maximized)
            {
                ClampToScreen();
            }

            // The full-screen rectangle is recomputed from the screen size on each pass and never
            // stored.
            _drawnRect = _maximized ? ToRect(YamlEditorLayout.Maximized(Screen.width, Screen.height)) : _windowRect;
            // Cleared here so that only a grip drag inside this window call can request a new
            // size.
            _hasPendingSize = false;
            // The Width and Height options pin the layout to the rectangle's size; the returned
            // rectangle carries any title-bar drag.
            Rect rect = GUILayout.Window(
                YamlEditorRegistry.WindowId,
                _drawnRect,
                DrawWindowContents,
                YamlEditorRegistry.ModName + " YAML Editor",
                _windowStyle,
                GUILayout.Width(_drawnRect.width),
                GUILayout.Height(_drawnRect.height));

            // Done once, after the window has been registered in this pass.
            if (_bringToFront)
            {
                _bringToFront = false;
                GUI.BringWindowToFront(YamlEditorRegistry.WindowId);
                GUI.FocusWindow(YamlEditorRegistry.WindowId);
            }

            // In full screen the returned rectangle is thrown away, so dragging or resizing cannot
            // change the saved windowed rectangle.
            if (!_maximized)
            {
                // Keeps the position from a title-bar drag; the size is still the one just drawn.
                _windowRect = rect;

                // A grip drag replaces the size, which takes effect on the next pass.
                if (_hasPendingSize)
                {
                    _windowRect.width = _pendingSize.x;
                    _windowRect.height = _pendingSize.y;
                }
            }
        }

        /// <summary>
        /// Fixes the size first, then pins the position so the whole window stays on screen. With a
        /// 1920-wide screen, an 800-wide window and x at 1500, x becomes 1120; Mathf.Max(0) pins x
        /// to 0 when the window is wider than the screen.
        /// </summary>
        private static void ClampToScreen()
        {
            (_windowRect.width, _windowRect.height) =
                YamlEditorLayout.ClampWindowSize(_windowRect.width, _windowRect.height, Screen.width, Screen.height);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
        }

        private static Rect ToRect(LayoutRect rect)
        {
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        // Fits the window to the widest line across the uncollapsed documents, screen permitting.
        private static void Refit(YamlEditorState state)
        {
            // Measuring with the edit style matches the font and size the text area actually draws
            // with.
            GUIStyle edit = GetEditStyle();
            float widest = 0f;
            foreach (YamlDocument document in YamlEditorRegistry.Documents)
            {
                if (state.Collapsed[document.Id])
                {
                    continue;
                }

                string buffer = state.Buffers[document.Id];
                // The longest line is chosen by character count, which is also the widest measured
                // line when the font is monospace.
                string longest = string.Empty;
                // Buffers hold only '\n' line ends, because DrawDocument converts "\r\n" when it
                // stores text.
                foreach (string line in buffer.Split('\n'))
                {
                    if (line.Length > longest.Length)
                    {
                        longest = line;
                    }
                }

                // Each document needs room for its longest line plus a gutter sized to its own
                // line count; the widest document sets the window.
                float documentWidth =
                    edit.CalcSize(new GUIContent(longest)).x +
                    GutterWidth(YamlEditorLayout.LineCount(buffer));
                widest = Math.Max(widest, documentWidth);
            }

            // ChromeWidth adds space for margins and scrollbars; FittedWindow works out the final
            // rectangle within the screen.
            _windowRect = ToRect(YamlEditorLayout.FittedWindow(Screen.width, Screen.height, widest + ChromeWidth));
        }

        private static float GutterWidth(int lines)
        {
            // For example, with _charWidth at 8 and GutterDigits returning 3, the gutter is 3 * 8
            // + 14 = 38 pixels wide.
            return YamlEditorLayout.GutterDigits(lines) * _charWidth + GutterPadding;
        }

        /// <summary>
        /// The window callback, run once per event; everything is drawn in window-local
        /// coordinates.
        /// </summary>
        private static void DrawWindowContents(int id)
        {
            YamlEditorState state = YamlEditorRegistry.State;
            IReadOnlyList<YamlDocument> documents = YamlEditorRegistry.Documents;
            // Runs before any scroll view, so ctrl+wheel changes the text size instead of
            // scrolling.
            HandleFontShortcuts();
            float width = _drawnRect.width;
            float height = _drawnRect.height;

            GUILayout.BeginHorizontal();
            // HasErrors here still holds the result of the previous event's validation, since it
            // is recomputed further down this method.
            GUI.enabled = !state.HasErrors && !state.IsSaving;
            bool savable = GUI.enabled;

            // When Save is disabled, the plain style is also passed as the hover style, so the
            // button never lights up.
            if (HoverButton("Save", savable ? _primaryButtonStyle : _buttonStyle,
                    savable ? _primaryHoverStyle : _buttonStyle,
                    GUILayout.Width(120f), GUILayout.Height(ToolbarHeight)) &&
                !state.HasErrors && !state.IsSaving)
            {
                // SaveAndClose may close the editor; GUI.enabled is restored first so the disabled
                // flag does not carry over, and drawing stops if the editor closed.
                YamlEditorRegistry.SaveAndClose();
                GUI.enabled = true;
                if (!YamlEditorRegistry.IsOpen)
                {
                    GUILayout.EndHorizontal();
                    return;
                }
            }

            // Re-enables every control after Save, whether or not it was greyed.
            GUI.enabled = true;

            if (HoverButton("Discard", _buttonStyle, _buttonHoverStyle,
                    GUILayout.Width(120f), GUILayout.Height(ToolbarHeight)))
            {
                // Closing discards the edited buffers; returning skips drawing the documents of a
                // session that has ended.
                YamlEditorRegistry.Close();
                GUILayout.EndHorizontal();
                return;
            }

            GUILayout.FlexibleSpace();

            if (HoverButton("A-", _toolButtonStyle, _toolHoverStyle,
                    GUILayout.Width(40f), GUILayout.Height(ToolbarHeight)))
            {
                // Deferred: the size label and styles change at the next Layout event, not partway
                // through this one.
                _pendingFontStep--;
            }

            GUILayout.Label($"Text size {CurrentFontSize()}", _mutedLabelStyle,
                GUILayout.ExpandWidth(false), GUILayout.Height(ToolbarHeight));

            if (HoverButton("A+", _toolButtonStyle, _toolHoverStyle,
                    GUILayout.Width(40f), GUILayout.Height(ToolbarHeight)))
            {
                _pendingFontStep++;
            }

            GUILayout.FlexibleSpace();

            // When the window is wide, the opacity group gets a fixed width that balances the
            // toolbar; when narrow, it shrinks to its contents.
            GUILayout.BeginHorizontal(width >= BalancedToolbarWidth
                ? GUILayout.Width(ToolbarLeftWidth)
                : GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            DrawOpacitySlider();
            GUILayout.EndHorizontal();

            GUILayout.EndHorizontal();

            // Recomputed on every event from live validation; the Save button reads the result on
            // the next event.
            state.HasErrors = false;
            string messages = string.Empty;
            foreach (YamlDocument document in documents)
            {
                DrawDocument(state, document);

                // Documents that are still loading are not validated and give no errors.
                IReadOnlyList<string> errors = state.IsLoading(document.Id)
                    ? (IReadOnlyList<string>)Array.Empty<string>()
                    : document.Validate(state.Buffers[document.Id]);
                if (errors.Count > 0)
                {
                    state.HasErrors = true;
                    // All documents' errors collect into one message block shown in the
                    // fixed-height panel below.
                    messages +=
                        "There are errors in " + document.DisplayName + ":\n" +
                        string.Join("\n", errors) + "\n";
                }
            }

            if (state.IsSaving)
            {
                messages += "Saving to server...\n";
            }

            // Save failures reported through the state are listed after the validation errors.
            foreach (string error in state.SaveErrors)
            {
                messages += error + "\n";
            }

            float panelHeight = 100f;

            // A fixed 100-pixel panel that scrolls when there are more messages than fit.
            GUILayout.BeginVertical(_panelBoxStyle);
            state.ErrorsScroll = BeginThemedScrollView(state.ErrorsScroll, GUILayout.Height(panelHeight));
            if (messages.Length > 0)
            {
                GUILayout.Label(messages, _errorStyle);
            }
            else
            {
                GUILayout.Label("Configuration syntax is valid.", _validStyle);
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            // The chrome is drawn last, so it paints over the content.
            DrawWindowChrome(width, height);
        }

        // Title bar buttons and resize grip; a double click on the free title bar toggles full screen
        // and a drag there moves the window.
        private static void DrawWindowChrome(float width, float height)
        {
            // Captured before any button can toggle, so the label, arrow and grip in this event
            // all agree.
            bool maximized = _maximized;
            string maximizeLabel = maximized ? "Windowed" : "Full screen";
            // The icon style's 24-pixel right padding leaves space for the arrow drawn at the
            // button's right edge.
            float maximizeWidth = Mathf.Ceil(_iconButtonStyle.CalcSize(new GUIContent(maximizeLabel)).x);
            Rect maximizeRect = new Rect(width - maximizeWidth - 4f, 2f, maximizeWidth, 18f);

            string themeLabel = ConfigurationManagerTheme.MatchEnabled ? "Theme: Config Manager" : "Theme: Default";
            // Takes no width when no theme is available, so the free title bar reaches up to the
            // full-screen button.
            float themeWidth = _themeAvailable ? Mathf.Ceil(_titleButtonStyle.CalcSize(new GUIContent(themeLabel)).x) : 0f;
            Rect themeRect = new Rect(maximizeRect.x - themeWidth - 4f, 2f, themeWidth, 18f);

            // The free title bar is the strip 20 pixels high to the left of the title buttons,
            // never narrower than zero.
            Rect titleBar = new Rect(0, 0, Mathf.Max(0f, (_themeAvailable ? themeRect.x : maximizeRect.x) - 4f), 20f);
            Event current = Event.current;
            // Checked before the buttons, and only inside the free title bar, so a double click on
            // a button is not taken as a toggle.
            if (current.type == EventType.MouseDown && current.clickCount == 2 && titleBar.Contains(current.mousePosition))
            {
                ToggleMaximized();
                current.Use();
            }

            // Hover is read before the button is drawn so the arrow's tint matches the button's
            // hover look.
            bool maximizeHover = IsMouseOver(maximizeRect);
            if (HoverButton(maximizeRect, maximizeLabel, _iconButtonStyle, _iconHoverStyle))
            {
                ToggleMaximized();
            }

            if (_themeAvailable && HoverButton(themeRect, themeLabel, _titleButtonStyle, _titleButtonHoverStyle))
            {
                _pendingThemeToggle = true;
            }

            // Drawn only on Repaint, so its texture calls do not run during layout or input
            // events.
            if (current.type == EventType.Repaint)
            {
                // The arrow sits 8 pixels in from the button's right edge, centred vertically in
                // the button.
                Rect arrowRect = new Rect(maximizeRect.xMax - 8f - ArrowIconSize, maximizeRect.y + (maximizeRect.height - ArrowIconSize) / 2f, ArrowIconSize, ArrowIconSize);
                Color previousColor = GUI.color;
                // The arrow texture is white, so GUI.color tints it: white on hover, ToolText
                // otherwise.
                GUI.color = maximizeHover ? Color.white : ToolText;
                GUI.DrawTexture(arrowRect, maximized ? _arrowDownLeftTexture : _arrowUpRightTexture);
                GUI.color = previousColor;
            }

            // There is no resize in full screen, since that rectangle comes from the screen.
            if (!_maximized)
            {
                DrawResizeGrip(width, height);
            }

            // Placed last so the buttons, grip and double click take their mouse events first;
            // dragging only starts inside the free title bar.
            GUI.DragWindow(titleBar);
        }

        private static void ToggleMaximized()
        {
            // Only the flag changes; _windowRect is kept so going back to windowed restores the
            // previous rectangle.
            _maximized = !_maximized;
            PlayerPrefs.SetInt(MaximizedPref, _maximized ? 1 : 0);
        }

        private static void DrawResizeGrip(float width, float height)
        {
            // In window coordinates, the grip is the GripSize square at the bottom-right corner.
            Rect gripRect = new Rect(width - GripSize, height - GripSize, GripSize, GripSize);
            // A hint hashed from a fixed string keeps the control id stable across events, which
            // hotControl needs in order to track a drag.
            int controlId = GUIUtility.GetControlID("YamlEditorResizeGrip".GetHashCode(), FocusType.Passive, gripRect);
            Event current = Event.current;

            // GetTypeForControl keeps drag and release events coming to this control once it holds
            // hotControl, even if the pointer leaves the grip.
            switch (current.GetTypeForControl(controlId))
            {
                case EventType.Repaint:
                    GUI.Label(gripRect, "//", _tagStyle);
                    break;

                case EventType.MouseDown:
                    if (gripRect.Contains(current.mousePosition))
                    {
                        GUIUtility.hotControl = controlId;
                        // Working in screen coordinates keeps the drag delta independent of the
                        // window's own origin.
                        _resizeStartMouse = GUIUtility.GUIToScreenPoint(current.mousePosition);
                        _resizeStartSize = new Vector2(width, height);
                        current.Use();
                    }

                    break;

                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == controlId)
                    {
                        // For example, from an 800x600 start with the pointer moved by (+50, -20),
                        // the request is 850x580 before ClampWindowSize limits it to the screen.
                        Vector2 delta = GUIUtility.GUIToScreenPoint(current.mousePosition) - _resizeStartMouse;
                        (float pendingWidth, float pendingHeight) =
                            YamlEditorLayout.ClampWindowSize(
                                _resizeStartSize.x + delta.x, _resizeStartSize.y + delta.y, Screen.width, Screen.height);
                        // Stored rather than applied at once; Draw applies it after
                        // GUILayout.Window returns.
                        _pendingSize = new Vector2(pendingWidth, pendingHeight);
                        _hasPendingSize = true;
                        current.Use();
                    }

                    break;

                case EventType.MouseUp:
                    if (GUIUtility.hotControl == controlId)
                    {
                        // Releasing hotControl ends the drag; the last requested size stays in
                        // _windowRect.
                        GUIUtility.hotControl = 0;
                        current.Use();
                    }

                    break;
            }
        }

        // Ctrl+plus, ctrl+minus, ctrl+wheel adjust the text size; ctrl+zero clears back to automatic.
        private static void HandleFontShortcuts()
        {
            Event current = Event.current;
            // Needs ctrl; any combination that also holds alt is left alone.
            if (!current.control || current.alt)
            {
                return;
            }

            int step = 0;
            bool reset = false;
            if (current.type == EventType.KeyDown)
            {
                switch (current.keyCode)
                {
                    // Equals is included because plus shares a key with '=' on common layouts and
                    // is usually typed without shift.
                    case KeyCode.Plus:
                    case KeyCode.Equals:
                    case KeyCode.KeypadPlus:
                        step = 1;
                        break;
                    case KeyCode.Minus:
                    case KeyCode.KeypadMinus:
                        step = -1;
                        break;
                    case KeyCode.Alpha0:
                    case KeyCode.Keypad0:
                        reset = true;
                        break;
                    // Other ctrl keys return without being consumed, so the text area still gets
                    // copy, paste and undo.
                    default:
                        return;
                }
            }
            else if (current.type == EventType.ScrollWheel && current.delta.y != 0f)
            {
                // Wheel up, which gives a negative delta.y, makes the text larger; each wheel
                // event is one step, whatever the delta's size.
                step = current.delta.y < 0f ? 1 : -1;
            }
            else
            {
                return;
            }

            if (reset)
            {
                // A reset also drops any steps still pending; steps that arrive after it in the
                // same frame build on the automatic size.
                _pendingFontReset = true;
                _pendingFontStep = 0;
            }
            else
            {
                _pendingFontStep += step;
            }

            // Consuming the event stops the text area from typing the key and the scroll view from
            // scrolling.
            current.Use();
        }

        private static void ApplyPendingFontChange()
        {
            // The reset runs before the step, so the step is taken from the automatic size that
            // the reset brings back.
            if (_pendingFontReset)
            {
                PlayerPrefs.DeleteKey(FontSizePref);
                _hasFontPref = false;
            }

            if (_pendingFontStep != 0)
            {
                // Steps are taken from the effective size: with an automatic size of 14 and two A+
                // clicks, 16 is stored after ClampFontSize.
                _prefFontSize = YamlEditorLayout.ClampFontSize(CurrentFontSize() + _pendingFontStep);
                _hasFontPref = true;
                PlayerPrefs.SetInt(FontSizePref, _prefFontSize);
            }

            // Both requests are cleared together, so each is applied at most once.
            _pendingFontReset = false;
            _pendingFontStep = 0;
        }

        // An explicit PlayerPrefs size wins, then the theme's own size, else screen-height based.
        private static int CurrentFontSize()
        {
            // An explicit size saved by the user wins over everything else.
            if (_hasFontPref)
            {
                return _prefFontSize;
            }

            // A CodeFontSize of zero or less means the theme sets none, so the size follows the
            // screen height.
            return _palette.CodeFontSize > 0 ? _palette.CodeFontSize : YamlEditorLayout.BaseFontSize(Screen.height);
        }

        private static void ApplyPalette(YamlEditorPalette palette)
        {
            // Marks the textures as stale; EnsureStyles rebuilds them on its next call.
            _palette = palette;
            _paletteChanged = true;
            // Highlighted markup has the palette's syntax colours embedded in it, so both caches
            // are emptied to force it to be generated again.
            _lastState?.HighlightedText.Clear();
            _lastState?.HighlightedSource.Clear();

            // A saved opacity wins over the palette default; either value is clamped.
            _opacity = YamlEditorLayout.ClampOpacity(
                PlayerPrefs.HasKey(OpacityPref) ? PlayerPrefs.GetInt(OpacityPref) : palette.DefaultOpacity);
        }

        private static void DrawOpacitySlider()
        {
            GUILayout.Label($"Opacity {_opacity}%", _mutedLabelStyle,
                GUILayout.Width(OpacityLabelWidth), GUILayout.Height(ToolbarHeight));
            // The slot takes the full toolbar height so it lines up with the labels, while the
            // slider itself is 12 pixels high.
            Rect sliderSlot = GUILayoutUtility.GetRect(
                OpacitySliderWidth, ToolbarHeight, GUILayout.Width(OpacitySliderWidth));
            // The slider is centred in the slot and then moved 4 pixels down.
            Rect sliderRect = new Rect(sliderSlot.x, sliderSlot.y + (sliderSlot.height - 12f) / 2f + 4f, sliderSlot.width, 12f);

            // The slider's float value is rounded and clamped: 57.6 becomes 58.
            int next = YamlEditorLayout.ClampOpacity(
                Mathf.RoundToInt(GUI.HorizontalSlider(
                    sliderRect, _opacity, YamlEditorLayout.MinOpacity, YamlEditorLayout.MaxOpacity)));
            // Without this early return, every event would write PlayerPrefs and refill textures.
            if (next == _opacity)
            {
                return;
            }

            _opacity = next;
            PlayerPrefs.SetInt(OpacityPref, _opacity);
            // Refills the existing textures instead of rebuilding styles, so the change shows at
            // once.
            ApplyOpacity();
        }

        private static void ApplyOpacity()
        {
            // The null checks cover the slider being drawn before the first texture build; buttons
            // and the code background never take opacity.
            if (_windowTexture != null)
            {
                Fill(_windowTexture, WithOpacity(EditorBackground));
            }

            if (_headerTexture != null)
            {
                Fill(_headerTexture, WithOpacity(HeaderBackground), Outline(_palette.HeaderBorder));
            }

            if (_panelTexture != null)
            {
                Fill(_panelTexture, WithOpacity(_palette.PanelBackground), Outline(_palette.PanelBorder));
            }
        }

        private static Color WithOpacity(Color color)
        {
            // Scales the colour's own alpha: an alpha of 0.9 at 50 percent gives 0.45.
            return new Color(color.r, color.g, color.b, color.a * _opacity / 100f);
        }

        private static void DrawDocument(YamlEditorState state, YamlDocument document)
        {
            // The control name ties keyboard focus to one document's text area.
            string controlName = "yaml textarea for " + document.Id;
            bool editable = state.IsEditable(document);

            // Key handling runs before the text area so Tab and Enter are consumed first.
            bool focused = GUI.GetNameOfFocusedControl() == controlName &&
                           Event.current.type is EventType.KeyDown or EventType.KeyUp;
            if (focused && Event.current.isKey)
            {
                HandleYamlEditingKeys(state, document, controlName);
            }

            bool collapsed = state.Collapsed[document.Id];
            // The arrow glyph shows whether the section is open or collapsed.
            string title = (collapsed ? "► " : "▼ ") + document.DisplayName;

            GUILayout.BeginHorizontal(_headerBoxStyle);
            // The title fills the header only when the document is editable; otherwise the
            // READ-ONLY tag fills the rest and toggles the section too.
            bool toggle = HoverButton(
                title,
                _headerButtonStyle,
                _headerButtonHoverStyle,
                GUILayout.ExpandWidth(editable));

            if (!editable)
            {
                toggle |= HoverButton(
                    "READ-ONLY  " + state.ReadOnlyReason(document),
                    _tagStyle,
                    _tagHoverStyle,
                    GUILayout.ExpandWidth(true));
            }

            GUILayout.EndHorizontal();

            // Applied after the header is drawn; Draw sees the changed expanded key on its next
            // pass and refits.
            if (toggle)
            {
                state.Collapsed[document.Id] = !collapsed;
            }

            if (!state.Collapsed[document.Id])
            {
                string buffer = state.Buffers[document.Id];
                // Taken from the per-state cache, so highlighting reruns only when the buffer text
                // changes.
                string highlighted = GetHighlighted(state, document.Id, buffer);
                int lines = YamlEditorLayout.LineCount(buffer);
                float gutterWidth = GutterWidth(lines);
                // Themes that put code on a panel wrap the section in the panel box.
                bool codeOnPanel = _palette.CodeOnPanel;
                if (codeOnPanel)
                {
                    GUILayout.BeginVertical(_panelBoxStyle, GUILayout.ExpandHeight(true));
                }

                // Each document keeps its own scroll position in the state between passes.
                Vector2 scrollPosition = BeginThemedScrollView(
                    state.ScrollPositions[document.Id],
                    GUILayout.ExpandHeight(true));
                state.ScrollPositions[document.Id] = scrollPosition;

                GUIStyle edit = GetEditStyle();
                // The plain buffer is measured with the edit style; the reserved area is at least
                // that size plus the gutter, growing to fill the section.
                Vector2 editSize = edit.CalcSize(new GUIContent(buffer));
                Rect codeRect = GUILayoutUtility.GetRect(
                    editSize.x + gutterWidth,
                    editSize.y,
                    GUILayout.ExpandWidth(true),
                    GUILayout.ExpandHeight(true));
                // The label and the text area share this rectangle, font, size and padding, so the
                // invisible editable glyphs sit exactly on the coloured ones.
                Rect textRect = new Rect(codeRect.x + gutterWidth, codeRect.y, codeRect.width - gutterWidth, codeRect.height);

                // Drawn before the text area, so the caret and selection paint on top of it.
                GUI.Label(textRect, highlighted, GetHighlightStyle());

                // Setting x to the horizontal scroll keeps the gutter at the visible left edge,
                // while y follows the content so the numbers scroll with their lines.
                Rect gutterRect = new Rect(scrollPosition.x, codeRect.y, gutterWidth, codeRect.height);
                // A click inside the gutter is consumed so it does not reach the text area and
                // move the caret, which matters when the gutter covers text during horizontal
                // scroll.
                if (Event.current.type == EventType.MouseDown && gutterRect.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                }

                bool previousEnabled = GUI.enabled;
                // Read-only documents get a disabled text area that can still be scrolled.
                GUI.enabled = previousEnabled && editable;

                // The text area draws transparent text over the highlighted label; caret and selection show.
                GUISettings guiSettings = GUI.skin.settings;
                // These skin settings are shared with all other IMGUI code, so they are saved here
                // and restored right after the text area.
                Color previousCursor = guiSettings.cursorColor;
                Color previousSelection = guiSettings.selectionColor;
                guiSettings.cursorColor = Color.white;
                guiSettings.selectionColor = SelectionColor;

                GUI.SetNextControlName(controlName);
                // "\r\n" from pasted text becomes '\n', which line counting, splitting and the
                // cache comparison all expect.
                string result = GUI.TextArea(textRect, buffer, edit).Replace("\r\n", "\n");

                guiSettings.cursorColor = previousCursor;
                guiSettings.selectionColor = previousSelection;

                GUI.enabled = previousEnabled;
                // Written back on every event; the value only changes when the text area has
                // edited it.
                state.Buffers[document.Id] = result;

                if (Event.current.type == EventType.Repaint)
                {
                    // While scrolled sideways, the gutter lies over text, so an opaque box is
                    // painted behind the numbers first.
                    if (scrollPosition.x > 0f)
                    {
                        _gutterBoxStyle.Draw(gutterRect, GUIContent.none, false, false, false, false);
                    }

                    // Drawn on Repaint after the text area so the numbers sit on top of
                    // everything.
                    _gutterStyle.Draw(gutterRect, new GUIContent(GetGutterText(document.Id, lines)), false, false, false, false);
                }

                GUILayout.EndScrollView();
                if (codeOnPanel)
                {
                    GUILayout.EndVertical();
                }
            }
        }

        private static string GetGutterText(string documentId, int lines)
        {
            // Regenerated only when the document's line count changes; typing inside a line reuses
            // the cached string.
            if (!GutterCache.TryGetValue(documentId, out (int Lines, string Text) cached) || cached.Lines != lines)
            {
                cached = (lines, YamlEditorLayout.GutterText(lines));
                GutterCache[documentId] = cached;
            }

            return cached.Text;
        }

        private static string GetHighlighted(YamlEditorState state, string documentId, string buffer)
        {
            // The cache entry is valid only while the stored source exactly matches the buffer;
            // any edit reruns the highlighter.
            if (!state.HighlightedText.TryGetValue(documentId, out string highlighted) ||
                !state.HighlightedSource.TryGetValue(documentId, out string cachedBuffer) || cachedBuffer != buffer)
            {
                highlighted = YamlSyntaxHighlighter.Highlight(buffer, _palette.SyntaxColors);
                state.HighlightedText[documentId] = highlighted;
                state.HighlightedSource[documentId] = buffer;
            }

            return highlighted;
        }

        private static Texture2D SolidTexture(Color color, Color? border = null)
        {
            // HideAndDontSave keeps the texture alive across scene loads and out of saved assets;
            // DestroyTextures releases it.
            int size = border.HasValue ? BorderedTextureSize : 1;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // Point filtering keeps the one-pixel outline sharp; StyleBorder's one-pixel slice
            // border keeps it at the edges while the centre stretches.
            texture.filterMode = FilterMode.Point;
            Fill(texture, color, border);
            return texture;
        }

        // Fills a texture in place so theme changes reach every style that references it.
        private static void Fill(Texture2D texture, Color color, Color? border = null)
        {
            // Writes every pixel and uploads the result, so any style that holds this texture
            // shows the new colours without being rebuilt.
            int width = texture.width;
            int height = texture.height;
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Edge pixels form the outline: a 6x6 texture has 20 edge pixels and 16
                    // interior ones, and a 1x1 texture is always a plain fill.
                    bool outline = x == 0 || y == 0 || x == width - 1 || y == height - 1;
                    pixels[y * width + x] = border.HasValue && outline && width > 1 ? border.Value : color;
                }
            }

            texture.SetPixels(pixels);
            // Apply uploads the changed pixels to the GPU copy that drawing uses.
            texture.Apply();
        }

        private static Color? Outline(Color color)
        {
            // Returns null when the palette has no borders, which makes Fill paint a plain
            // texture.
            return _palette.Borders ? color : (Color?)null;
        }

        private static RectOffset StyleBorder()
        {
            // An empty offset when there are no borders, so the whole texture stretches as one
            // piece.
            return _palette.Borders ? new RectOffset(1, 1, 1, 1) : new RectOffset();
        }

        private static Texture2D ArrowTexture(bool upRight)
        {
            // The mask is read row by row, y * size + x; because SetPixel's row 0 is the bottom
            // row, the first mask row is drawn at the bottom of the icon.
            bool[] mask = YamlEditorLayout.ArrowMask(ArrowIconSize, upRight);
            Texture2D texture = new Texture2D(ArrowIconSize, ArrowIconSize, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < ArrowIconSize; y++)
            {
                for (int x = 0; x < ArrowIconSize; x++)
                {
                    texture.SetPixel(x, y, mask[y * ArrowIconSize + x] ? Color.white : Transparent);
                }
            }

            texture.Apply();
            return texture;
        }

        private static bool IsMouseOver(Rect rect)
        {
            // Reads the pointer from Input instead of the current event, so hover works during
            // Layout and Repaint alike; Input's y runs upward and is flipped before converting
            // into GUI space.
            Vector3 mouse = UnityEngine.Input.mousePosition;
            Vector2 point = GUIUtility.ScreenToGUIPoint(new Vector2(mouse.x, Screen.height - mouse.y));
            return rect.Contains(point);
        }

        // Draws a button on a fixed rect, swapping the hover style while the pointer is over it.
        private static bool HoverButton(Rect rect, string text, GUIStyle style, GUIStyle hoverStyle)
        {
            // Disabled buttons always keep their base style, so they never show a hover look.
            GUIStyle drawStyle = GUI.enabled && IsMouseOver(rect) ? hoverStyle : style;
            // The palette tint applies only when the theme uses skin buttons and this style
            // actually draws the skin's button textures.
            if (!_palette.SkinButtons || !UsesSkinButtonArt(drawStyle))
            {
                return GUI.Button(rect, text, drawStyle);
            }

            // A primary button is recognised by reference against either primary style.
            bool primary = ReferenceEquals(style, _primaryButtonStyle) || ReferenceEquals(style, _primaryHoverStyle);
            // The background tint is restored in finally, so it cannot leak into controls drawn
            // later, however Button exits.
            Color saved = GUI.backgroundColor;
            GUI.backgroundColor = primary ? _palette.PrimaryTint : _palette.ButtonTint;
            try
            {
                return GUI.Button(rect, text, drawStyle);
            }
            finally
            {
                GUI.backgroundColor = saved;
            }
        }

        // Skinned scroll views take the palette's button tint.
        private static Vector2 BeginThemedScrollView(Vector2 position, params GUILayoutOption[] options)
        {
            // In skinned themes, the scrollbars take the button tint; otherwise the scroll view
            // draws with the default tint.
            if (!_palette.SkinButtons)
            {
                return GUILayout.BeginScrollView(position, options);
            }

            Color saved = GUI.backgroundColor;
            GUI.backgroundColor = _palette.ButtonTint;
            try
            {
                return GUILayout.BeginScrollView(position, options);
            }
            finally
            {
                GUI.backgroundColor = saved;
            }
        }

        // True when the style draws the skin's own button art.
        private static bool UsesSkinButtonArt(GUIStyle style)
        {
            // A match by reference with any of the skin button's backgrounds shows that the style
            // reuses the skin's own art and not a texture built here.
            GUIStyle skin = GUI.skin.button;
            Texture2D background = style.normal.background;
            return background != null &&
                   (ReferenceEquals(background, skin.normal.background) ||
                    ReferenceEquals(background, skin.hover.background) ||
                    ReferenceEquals(background, skin.active.background));
        }

        private static bool HoverButton(string text, GUIStyle style, GUIStyle hoverStyle, params GUILayoutOption[] options)
        {
            // Reserves a layout rectangle for the text and style, then shares the fixed-rectangle
            // hover logic.
            return HoverButton(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, style, hoverStyle);
        }

        private static GUIStyle HoverOf(GUIStyle style)
        {
            // A copy whose resting state shows the hover background and text colour, so it looks
            // hovered no matter how IMGUI tracks hover.
            return new GUIStyle(style)
            {
                normal =
                {
                    background = style.hover.background,
                    textColor = style.hover.textColor
                }
            };
        }

        private static void DestroyTextures()
        {
            // The fields are not set to null here, because EnsureStyles assigns fresh textures
            // straight after calling this.
            foreach (Texture2D texture in new[]
            {
                _darkTexture, _windowTexture, _headerTexture, _panelTexture, _buttonNormalTexture,
                _buttonHoverTexture, _buttonActiveTexture, _primaryNormalTexture, _primaryHoverTexture,
                _primaryActiveTexture, _sectionHoverTexture, _arrowUpRightTexture, _arrowDownLeftTexture
            })
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        private static GUIStyle GetEditStyle()
        {
            // Ensures styles exist, since Refit may ask for the edit style before any drawing has
            // happened.
            EnsureStyles();
            return _editStyle;
        }

        private static GUIStyle GetHighlightStyle()
        {
            EnsureStyles();
            return _highlightStyle;
        }

        // Missing textures or a changed palette mean the textures are rebuilt as well as the styles.
        private static void EnsureStyles()
        {
            // The font size is read on every call, so a changed preference or screen height
            // rebuilds the styles.
            int fontSize = CurrentFontSize();
            bool texturesMissing = _darkTexture == null || _windowTexture == null || _headerTexture == null ||
                            _panelTexture == null || _buttonNormalTexture == null || _buttonHoverTexture == null ||
                            _buttonActiveTexture == null || _primaryNormalTexture == null ||
                            _primaryHoverTexture == null || _primaryActiveTexture == null ||
                            _sectionHoverTexture == null || _arrowUpRightTexture == null ||
                            _arrowDownLeftTexture == null;
            // Fast path: nothing is rebuilt while the textures exist, the palette is unchanged and
            // the font size matches.
            if (!texturesMissing && !_paletteChanged && _editStyle != null && _builtFontSize == fontSize)
            {
                return;
            }

            if (texturesMissing || _paletteChanged)
            {
                _paletteChanged = false;
                // The old textures are released before new ones replace them.
                DestroyTextures();

                // The gutter's backing box always uses an opaque copy of the code background, so
                // it hides the text beneath it at any opacity.
                Color codeBackground = _palette.CodeOnPanel ? _palette.PanelBackground : EditorBackground;
                _darkTexture = SolidTexture(new Color(codeBackground.r, codeBackground.g, codeBackground.b, 1f));
                _windowTexture = SolidTexture(WithOpacity(EditorBackground));
                _headerTexture = SolidTexture(WithOpacity(HeaderBackground), Outline(_palette.HeaderBorder));
                _panelTexture = SolidTexture(WithOpacity(_palette.PanelBackground), Outline(_palette.PanelBorder));
                _buttonNormalTexture = SolidTexture(ButtonNormal, Outline(_palette.ButtonBorder));
                _buttonHoverTexture = SolidTexture(ButtonHover, Outline(_palette.ButtonHoverBorder));
                _buttonActiveTexture = SolidTexture(ButtonActive, Outline(_palette.ButtonActiveBorder));
                _primaryNormalTexture = SolidTexture(PrimaryNormal, Outline(_palette.PrimaryBorder));
                _primaryHoverTexture = SolidTexture(PrimaryHover, Outline(_palette.ButtonHoverBorder));
                _primaryActiveTexture = SolidTexture(PrimaryActive, Outline(_palette.ButtonActiveBorder));
                _sectionHoverTexture = SolidTexture(SectionHover, Outline(_palette.ButtonHoverBorder));
                _arrowUpRightTexture = ArrowTexture(true);
                _arrowDownLeftTexture = ArrowTexture(false);
                // Forces the window style to be rebuilt below so it points at the new window
                // texture.
                _windowStyle = null;
            }

            _builtFontSize = fontSize;

            if (_windowStyle == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window) { border = new RectOffset() };
                _windowStyle.normal.background = _windowTexture;
                _windowStyle.onNormal.background = _windowTexture;
                _windowStyle.normal.textColor = DefaultText;
                _windowStyle.onNormal.textColor = DefaultText;
            }

            // Everything from here on is rebuilt whenever the font size or palette changes.
            _gutterBoxStyle = new GUIStyle();
            _gutterBoxStyle.normal.background = _darkTexture;

            _headerBoxStyle = new GUIStyle(GUI.skin.box) { border = StyleBorder() };
            _headerBoxStyle.normal.background = _headerTexture;

            _panelBoxStyle = new GUIStyle(GUI.skin.box) { border = StyleBorder() };
            _panelBoxStyle.normal.background = _panelTexture;

            _headerButtonStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = fontSize + 2,
                stretchWidth = false,
                border = StyleBorder()
            };
            // HeaderText is optional; without it, headers use the default text colour.
            _headerButtonStyle.normal.textColor = _palette.HeaderText ?? DefaultText;
            _headerButtonStyle.hover.textColor = Color.white;
            _headerButtonStyle.hover.background = _sectionHoverTexture;

            _tagStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = Math.Max(ArrowIconSize, fontSize - 2),
                border = StyleBorder()
            };
            _tagStyle.normal.textColor = GutterColor;
            _tagStyle.hover.textColor = DefaultText;
            _tagStyle.hover.background = _sectionHoverTexture;

            _buttonStyle = BuildButtonStyle(_buttonNormalTexture, _buttonHoverTexture, _buttonActiveTexture, ButtonText, Color.white, false);
            _primaryButtonStyle = BuildButtonStyle(_primaryNormalTexture, _primaryHoverTexture, _primaryActiveTexture, _palette.PrimaryText, Color.white, true);
            _toolButtonStyle = BuildButtonStyle(_buttonNormalTexture, _buttonHoverTexture, _buttonActiveTexture, ToolText, Color.white, false);
            // Tool buttons get tighter padding and margins than the main Save and Discard buttons.
            _toolButtonStyle.padding = new RectOffset(6, 6, 0, 0);
            _toolButtonStyle.margin = new RectOffset(2, 2, 4, 4);
            // The extra right padding leaves room for the arrow icon drawn inside the full-screen
            // button.
            _iconButtonStyle = new GUIStyle(_toolButtonStyle)
            {
                padding = new RectOffset(8, 24, 0, 0),
                margin = new RectOffset(),
                fontSize = ArrowIconSize + 3
            };
            // The theme button has no icon, so its padding is even on both sides.
            _titleButtonStyle = new GUIStyle(_iconButtonStyle) { padding = new RectOffset(8, 8, 0, 0) };

            _mutedLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = _palette.ChromeFontSize,
                alignment = TextAnchor.MiddleCenter,
                margin = new RectOffset(4, 4, 4, 4),
                padding = new RectOffset(6, 6, 0, 0)
            };
            _mutedLabelStyle.normal.textColor = MutedText;

            // Hover copies are made only after their base styles are complete, so they inherit the
            // final padding and fonts.
            _buttonHoverStyle = HoverOf(_buttonStyle);
            _primaryHoverStyle = HoverOf(_primaryButtonStyle);
            _toolHoverStyle = HoverOf(_toolButtonStyle);
            _iconHoverStyle = HoverOf(_iconButtonStyle);
            _titleButtonHoverStyle = HoverOf(_titleButtonStyle);
            _headerButtonHoverStyle = HoverOf(_headerButtonStyle);
            _tagHoverStyle = HoverOf(_tagStyle);

            _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = fontSize };
            _errorStyle.normal.textColor = ErrorText;
            _validStyle = new GUIStyle(GUI.skin.label) { fontSize = fontSize };
            _validStyle.normal.textColor = ValidText;

            // Wrapping is off so edit lines match the label's lines and the gutter rows one for
            // one.
            _editStyle = new GUIStyle(GUI.skin.textArea) { wordWrap = false };
            Font editorFont = ResolveEditorFont();
            if (editorFont != null)
            {
                _editStyle.font = editorFont;
            }

            _editStyle.fontSize = fontSize;
            // With no text colour and no background, the text area shows only its caret and
            // selection over the highlighted label.
            _editStyle.normal.textColor = Transparent;
            _editStyle.hover.textColor = Transparent;
            _editStyle.active.textColor = Transparent;
            _editStyle.focused.textColor = Transparent;
            _editStyle.normal.background = null;
            _editStyle.hover.background = null;
            _editStyle.active.background = null;
            _editStyle.focused.background = null;

            // Shares the edit style's font, size and padding, which keeps the coloured glyphs
            // aligned with the editable ones.
            _highlightStyle = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                font = _editStyle.font,
                fontSize = _editStyle.fontSize,
                padding = _editStyle.padding,
                alignment = TextAnchor.UpperLeft
            };
            _highlightStyle.normal.textColor = _palette.CodeText;

            // Same left, top and bottom padding and same font as the label, so number rows line up
            // with text rows; the right padding keeps the digits off the code.
            RectOffset gutterPadding = new RectOffset(_editStyle.padding.left, 6, _editStyle.padding.top, _editStyle.padding.bottom);
            _gutterStyle = new GUIStyle(_highlightStyle)
            {
                richText = false,
                alignment = TextAnchor.UpperRight,
                padding = gutterPadding
            };
            _gutterStyle.normal.textColor = GutterColor;

            // Averages over ten digits after removing padding: a width of 90 with padding of 10
            // gives 80 / 10 = 8 pixels per digit, and the Max keeps the result positive.
            _charWidth = Math.Max(1f, _highlightStyle.CalcSize(new GUIContent("0000000000")).x - _highlightStyle.padding.horizontal) / 10f;
        }

        private static GUIStyle BuildButtonStyle(
            Texture2D normal, Texture2D hover, Texture2D active, Color text, Color hoverText, bool bold)
        {
            // Skinned themes keep the skin's button art; resting states get the palette's
            // ButtonText and hover or pressed states get white.
            if (_palette.SkinButtons)
            {
                GUIStyle skinned = new GUIStyle(GUI.skin.button)
                {
                    padding = new RectOffset(ArrowIconSize, ArrowIconSize, 4, 4),
                    margin = new RectOffset(4, 4, 4, 4),
                    fontSize = _palette.ChromeFontSize,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    alignment = TextAnchor.MiddleCenter
                };
                foreach (GUIStyleState state in new[] { skinned.normal, skinned.focused, skinned.onNormal, skinned.onFocused })
                {
                    state.textColor = ButtonText;
                }

                foreach (GUIStyleState state in new[] { skinned.hover, skinned.active, skinned.onHover, skinned.onActive })
                {
                    state.textColor = Color.white;
                }

                return skinned;
            }

            // Unskinned buttons use this window's textures, with every state set, including the
            // 'on' states, so toggled buttons look the same as plain ones.
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                border = StyleBorder(),
                padding = new RectOffset(ArrowIconSize, ArrowIconSize, 4, 4),
                margin = new RectOffset(4, 4, 4, 4),
                fontSize = _palette.ChromeFontSize
            };
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            style.alignment = TextAnchor.MiddleCenter;
            SetState(style.normal, normal, text);
            SetState(style.hover, hover, hoverText);
            SetState(style.active, active, hoverText);
            SetState(style.focused, normal, text);
            SetState(style.onNormal, normal, text);
            SetState(style.onHover, hover, hoverText);
            SetState(style.onActive, active, hoverText);
            SetState(style.onFocused, normal, text);
            return style;
        }

        private static void SetState(GUIStyleState state, Texture2D background, Color text)
        {
            state.background = background;
            state.textColor = text;
        }

        // Prefers an installed monospace system font on Windows; null means the game font is used.
        private static Font ResolveEditorFont()
        {
            // Returns the cached result, which may be null, without querying the OS again.
            if (_fontResolved)
            {
                return _editorFont;
            }

            _fontResolved = true;
            _editorFont = null;
            // Off Windows, no OS font lookup is made and the game font is kept.
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
            {
                Debug.Log("YAML editor uses the game font on this platform.");
                return null;
            }

            try
            {
                // Candidates are checked against the installed names, ignoring case, before any
                // font is created.
                string[] installed = Font.GetOSInstalledFontNames();
                foreach (string candidate in MonospaceCandidates)
                {
                    if (!Array.Exists(installed, name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Created at the screen-based base size; each style's fontSize still sets the
                    // size used for drawing.
                    Font dynamic = Font.CreateDynamicFontFromOSFont(candidate, YamlEditorLayout.BaseFontSize(Screen.height));
                    if (CanDraw(dynamic))
                    {
                        _editorFont = dynamic;
                        Debug.Log("YAML editor uses the " + candidate + " font.");
                        return _editorFont;
                    }

                    // A candidate that fails the glyph check is destroyed right away, and the
                    // search moves to the next one.
                    UnityEngine.Object.Destroy(dynamic);
                }
            }
            catch (Exception)
            {
                // Any exception from the OS font calls falls back to the game font.
                _editorFont = null;
            }

            Debug.Log("YAML editor uses the game font; no usable monospace system font was found.");
            return _editorFont;
        }

        // Guards against an OS font whose name is listed yet whose glyphs do not render.
        private static bool CanDraw(Font font)
        {
            if (font == null)
            {
                return false;
            }

            int size = YamlEditorLayout.BaseFontSize(Screen.height);
            // The test glyphs are requested first so that GetCharacterInfo can find them in the
            // font texture.
            font.RequestCharactersInTexture("aZ09:#-", size);
            foreach (char needed in "aZ09:#-")
            {
                // Each letter, digit and punctuation sample must exist and have a positive
                // advance, or the font is rejected.
                if (!font.GetCharacterInfo(needed, out CharacterInfo info, size) || info.advance <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void HandleYamlEditingKeys(YamlEditorState state, YamlDocument document, string controlName)
        {
            // Read-only documents get no tab or indentation handling.
            if (!state.IsEditable(document))
            {
                return;
            }

            // Both KeyDown and KeyUp for Tab are consumed so focus does not move and the text area
            // inserts no tab character.
            if (Event.current.keyCode == KeyCode.Tab || Event.current.character == '\t')
            {
                // Inserting only on KeyUp means one press adds exactly one pair of spaces.
                if (Event.current.type == EventType.KeyUp)
                {
                    // The state object for the control holding keyboard focus is the focused text
                    // area's editor.
                    TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    editor.Insert(' ');
                    editor.Insert(' ');
                    // The buffer is updated directly, since the text area never saw this key.
                    state.Buffers[document.Id] = editor.text;
                }

                Event.current.Use();
                return;
            }

            if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter ||
                Event.current.character == '\n')
            {
                if (Event.current.type == EventType.KeyUp)
                {
                    TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    string buffer = editor.text;
                    // Walks back from the caret to just after the previous '\n', which is the
                    // start of the current line.
                    int start = editor.cursorIndex;
                    while (start > 0 && buffer[start - 1] != '\n')
                    {
                        start--;
                    }

                    // Counts the line's leading spaces; a line made only of spaces up to its end
                    // copies no indentation.
                    int indentEnd = start;
                    if (indentEnd < buffer.Length && buffer[indentEnd] == ' ')
                    {
                        while (true)
                        {
                            if (indentEnd >= buffer.Length || buffer[indentEnd] == '\n')
                            {
                                indentEnd = start;
                                break;
                            }

                            if (buffer[indentEnd] != ' ')
                            {
                                break;
                            }

                            indentEnd++;
                        }
                    }

                    // With the caret inside the indentation, none is copied: in "    a", a caret
                    // after the first space gives start+4, which is past the caret, so zero spaces
                    // follow.
                    if (indentEnd > editor.cursorIndex)
                    {
                        indentEnd = start;
                    }

                    editor.Insert('\n');

                    // Copies the indentation: after "  key: v", pressing Enter inserts '\n'
                    // followed by 2 spaces.
                    for (int i = indentEnd - start; i > 0; i--)
                    {
                        editor.Insert(' ');
                    }

                    state.Buffers[document.Id] = editor.text;
                }

                // Both the down and up events are consumed so the text area does not add a second
                // newline.
                Event.current.Use();
            }
        }
    }
}
