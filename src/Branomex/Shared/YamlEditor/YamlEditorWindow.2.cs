/*
 * Draws a full-screen Unity IMGUI window for editing one or more YAML documents held in the
 * registry's shared state, and blocks saving while any document fails validation. Each frame, Draw
 * opens the window and DrawWindowContents draws the Save and Discard buttons, then for every
 * document draws a collapsible text area, validates its buffer and gathers the error messages into
 * a scroll box. Each text area is two layers on one rect: a rich-text label showing
 * YamlSyntaxHighlighter output, and over it a TextArea whose text and backgrounds are transparent,
 * so it takes the input. Highlighted text is cached per document id and rebuilt only when the
 * buffer changes. Tab and Enter are intercepted to insert two spaces or to carry the current
 * line's indentation.
 */
using System;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlEditorWindow
    {
        /// <summary>
        /// Fully transparent color that hides the TextArea's own glyphs, so only the highlighted
        /// label under it is visible.
        /// </summary>
        private static readonly Color Transparent = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// Both styles are built on first request and then reused every frame.
        /// </summary>
        private static GUIStyle _editStyle;
        private static GUIStyle _highlightStyle;
        private static Font _editorFont;
        /// <summary>
        /// Records that the font lookup already ran, so a null _editorFont (no candidate found or
        /// lookup failed) is not looked up again each frame.
        /// </summary>
        private static bool _fontResolved;
        /// <summary>
        /// Used both when creating the OS font and as the style font size, so the label and the
        /// TextArea share the same metrics.
        /// </summary>
        private const int EditorFontSize = 13;

        public static void Draw()
        {
            // No editing session means nothing to draw.
            if (YamlEditorRegistry.State == null) return;
            // Leaves a 10-pixel margin on every side; for example, a 1920x1080 screen gives a
            // 1900x1060 window placed at (10,10).
            var window = new Rect(10f, 10f, Screen.width - 20f, Screen.height - 20f);
            GUILayout.Window(YamlEditorRegistry.WindowId, window, DrawWindowContents, YamlEditorRegistry.ModName + " YAML Editor");
        }

        private static void DrawWindowContents(int id)
        {
            var state = YamlEditorRegistry.State;
            var documents = YamlEditorRegistry.Documents;
            // Opaque black backdrop behind everything drawn in the window.
            GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);

            GUILayout.BeginHorizontal();
            // HasErrors still holds the previous frame's validation result here, because it is
            // reset and recomputed only after the buttons are drawn.
            GUI.enabled = !state.HasErrors;
            if (GUILayout.Button("Save", GUILayout.Width(120)) && !state.HasErrors)
            {
                // After saving, the open horizontal group is closed before returning so the
                // Begin/End layout calls stay balanced for this frame.
                YamlEditorRegistry.SaveAndClose();
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                return;
            }
            GUI.enabled = true;
            if (GUILayout.Button("Discard", GUILayout.Width(120)))
            {
                // Discard also ends the group and returns before any document is drawn or
                // validated.
                YamlEditorRegistry.Close();
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.EndHorizontal();

            // Starts false each frame and becomes true if any document reports at least one error.
            state.HasErrors = false;
            var errors = "";
            foreach (var document in documents)
            {
                DrawDocument(state, document);
                // A non-empty result means errors; each message is placed on its own line under a
                // heading naming the document.
                var documentErrors = document.Validate(state.Buffers[document.Id]);
                if (documentErrors.Count > 0)
                {
                    state.HasErrors = true;
                    errors += "There are errors in " + document.DisplayName + ":\n" + string.Join("\n", documentErrors) + "\n";
                }
            }

            GUILayout.BeginVertical(GUI.skin.box);
            // Fixed 100-pixel-high area, so a long error list scrolls instead of pushing the
            // editors down.
            state.ErrorsScroll = GUILayout.BeginScrollView(state.ErrorsScroll, GUILayout.Height(100));
            if (errors.Length > 0)
            {
                var errorStyle = new GUIStyle(GUI.skin.label);
                errorStyle.normal.textColor = new Color(0.8f, 0.2f, 0.2f);
                GUILayout.Label(errors, errorStyle);
            }
            else
            {
                GUILayout.Label("Configuration syntax is valid.");
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private static void DrawDocument(YamlEditorState state, YamlDocument document)
        {
            // Name shared by the focus check and the TextArea below; it includes the document id
            // so each document's area gets its own name.
            var controlName = "yaml textarea for " + document.Id;
            var canEdit = document.CanEdit();
            // Key handling runs only for key events while this document's area has focus, and it
            // runs before the TextArea is drawn so a consumed Tab or Enter event does not reach
            // the TextArea as well.
            var focused = GUI.GetNameOfFocusedControl() == controlName && (Event.current.type == EventType.KeyDown || Event.current.type == EventType.KeyUp);
            if (focused && Event.current.isKey) HandleYamlEditingKeys(state, document, controlName);

            GUILayout.BeginVertical(GUI.skin.box);

            // The title is a button styled as a centered label; clicking it toggles collapse, and
            // read-only documents show their reason in the title.
            if (GUILayout.Button((canEdit ? document.DisplayName : document.DisplayName + " (read-only: " + document.ReadOnlyReason() + ")"), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, stretchWidth = true, fontSize = 15 }, GUILayout.ExpandWidth(true)))
            {
                // Reads and flips the existing entry for this id, so state.Collapsed is expected
                // to hold an entry for every document.
                state.Collapsed[document.Id] = !state.Collapsed[document.Id];
            }
            if (!state.Collapsed[document.Id])
            {
                state.ScrollPositions[document.Id] = GUILayout.BeginScrollView(state.ScrollPositions[document.Id], GUILayout.ExpandHeight(true));

                var buffer = state.Buffers[document.Id];
                var highlighted = GetHighlighted(state, document.Id, buffer);
                var editStyle = GetEditStyle();

                // With word wrap off, measuring the raw buffer gives the width of the longest line
                // and the height of all lines, so the rect grows and the surrounding scroll view
                // can scroll.
                var size = editStyle.CalcSize(new GUIContent(buffer));
                var areaRect = GUILayoutUtility.GetRect(size.x, size.y, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // Order matters: background box first, then the colored label, then the invisible
                // TextArea on top, so the colored text shows through while the TextArea holds the
                // caret and selection.
                GUI.Box(areaRect, GUIContent.none, GUI.skin.textArea);
                GUI.Label(areaRect, highlighted, GetHighlightStyle());

                var previousEnabled = GUI.enabled;
                // Read-only documents get a disabled TextArea; the earlier enabled state is
                // restored right after.
                GUI.enabled = previousEnabled && canEdit;
                GUI.SetNextControlName(controlName);
                // CRLF is folded to LF so the stored buffer and the highlighting cache key use one
                // line ending.
                var newBuffer = GUI.TextArea(areaRect, buffer, editStyle).Replace("\r\n", "\n");
                GUI.enabled = previousEnabled;
                // Written back every frame; GetHighlighted compares the next frame's buffer
                // against this value.
                state.Buffers[document.Id] = newBuffer;

                GUILayout.EndScrollView();
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns the cached rich text when both cache entries exist and the cached source equals
        /// the buffer; otherwise it highlights again and stores the text and its source together.
        /// Typing one character changes the buffer, so that frame rebuilds once and later frames
        /// hit the cache.
        /// </summary>
        private static string GetHighlighted(YamlEditorState state, string documentId, string buffer)
        {
            string highlighted;
            if (!state.HighlightedText.TryGetValue(documentId, out highlighted) || !state.HighlightedSource.TryGetValue(documentId, out var source) || source != buffer)
            {
                highlighted = YamlSyntaxHighlighter.Highlight(buffer);
                state.HighlightedText[documentId] = highlighted;
                state.HighlightedSource[documentId] = buffer;
            }

            return highlighted;
        }

        /// <summary>
        /// Builds a text-area style without word wrap, with the monospace font when one was found,
        /// and with transparent text and no background in every state so it does not hide the label
        /// drawn beneath.
        /// </summary>
        private static GUIStyle GetEditStyle()
        {
            if (_editStyle != null) return _editStyle;

            _editStyle = new GUIStyle(GUI.skin.textArea) { wordWrap = false };
            var font = ResolveEditorFont();
            // Without a resolved font, the skin's default font and size stay in place.
            if (font != null)
            {
                _editStyle.font = font;
                _editStyle.fontSize = EditorFontSize;
            }

            _editStyle.normal.textColor = Transparent;
            _editStyle.hover.textColor = Transparent;
            _editStyle.active.textColor = Transparent;
            _editStyle.focused.textColor = Transparent;
            _editStyle.normal.background = null;
            _editStyle.hover.background = null;
            _editStyle.active.background = null;
            _editStyle.focused.background = null;
            return _editStyle;
        }

        /// <summary>
        /// Copies font, size and padding from the edit style so each colored glyph sits exactly
        /// where the TextArea places its invisible text and caret; richText lets the &lt;color&gt;
        /// tags render.
        /// </summary>
        private static GUIStyle GetHighlightStyle()
        {
            if (_highlightStyle != null) return _highlightStyle;

            var edit = GetEditStyle();
            _highlightStyle = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                font = edit.font,
                fontSize = edit.fontSize,
                padding = edit.padding,
                alignment = TextAnchor.UpperLeft
            };
            return _highlightStyle;
        }

        /// <summary>
        /// Checks the OS font list for the first of three monospace names in order, comparing
        /// without case, and caches the result, null included.
        /// </summary>
        private static Font ResolveEditorFont()
        {
            if (_fontResolved) return _editorFont;
            // Set before the lookup, so a failed or empty lookup is also never repeated.
            _fontResolved = true;

            try
            {
                var installed = Font.GetOSInstalledFontNames();
                string[] candidates = { "Consolas", "Courier New", "Courier" };
                foreach (var candidate in candidates)
                {
                    if (Array.Exists(installed, name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase)))
                    {
                        _editorFont = Font.CreateDynamicFontFromOSFont(candidate, EditorFontSize);
                        return _editorFont;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception leaves no font, and callers fall back to the skin font.
                _editorFont = null;
            }

            return _editorFont;
        }

        private static void HandleYamlEditingKeys(YamlEditorState state, YamlDocument document, string controlName)
        {
            if (!document.CanEdit()) return;

            // Both KeyDown and KeyUp of Tab are consumed, but two spaces are inserted only on
            // KeyUp, so one press adds them exactly once.
            if (Event.current.keyCode == KeyCode.Tab || Event.current.character == '\t')
            {
                if (Event.current.type == EventType.KeyUp)
                {
                    // The TextEditor state of the control with keyboard focus, which is the
                    // focused text area; Insert writes at its cursor.
                    var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    editor.Insert(' ');
                    editor.Insert(' ');
                    // The buffer is updated directly, so the TextArea drawn later this frame shows
                    // the inserted text.
                    state.Buffers[document.Id] = editor.text;
                }

                Event.current.Use();
                return;
            }

            // Enter follows the same KeyDown/KeyUp handling, inserting a newline plus the current
            // line's leading spaces.
            if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter || Event.current.character == '\n')
            {
                if (Event.current.type == EventType.KeyUp)
                {
                    var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    var text = editor.text;
                    var cursor = editor.cursorIndex;
                    var lineStart = cursor;
                    while (lineStart > 0 && text[lineStart - 1] != '\n') lineStart--;
                    var indentEnd = lineStart;
                    // Counts leading spaces; if the line holds only spaces up to its end or a
                    // newline, indentEnd falls back to lineStart and no indentation is copied. For
                    // "  key: v" with the cursor at the end, lineStart 0 and indentEnd 2 give a
                    // newline plus two spaces.
                    if (indentEnd < text.Length && text[indentEnd] == ' ')
                    {
                        while (true)
                        {
                            if (indentEnd >= text.Length || text[indentEnd] == '\n')
                            {
                                indentEnd = lineStart;
                                break;
                            }
                            if (text[indentEnd] != ' ') break;
                            indentEnd++;
                        }
                    }

                    // A cursor inside the indentation copies nothing: in "  key" with the cursor
                    // at column 1, indentEnd 2 exceeds cursor 1, so only a newline is inserted.
                    if (indentEnd > cursor) indentEnd = lineStart;

                    editor.Insert('\n');
                    for (var i = indentEnd - lineStart; i > 0; i--) editor.Insert(' ');

                    state.Buffers[document.Id] = editor.text;
                }

                // Consumes the Enter event so the TextArea does not insert a second newline.
                Event.current.Use();
            }
        }

    }

}
