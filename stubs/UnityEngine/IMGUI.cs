/*
 * Stand-in for the engine's immediate-mode GUI: GUI, GUILayout, GUIUtility, GUILayoutUtility,
 * Event, styles, skin, contents, textures and fonts. Nothing is drawn: controls return their
 * input or a neutral value (text areas return the text passed, windows return their rectangle
 * after calling the window function once), so OnGUI code runs. A button returns true only
 * when the host clicked its label with GUI.Click: the next button drawn with that label takes
 * the click; likewise GUI.Slide moves the next slider drawn. Text is measured as monospace:
 * each character half the font size wide (13 when unset), one line per row. Event.current is
 * set by EngineLoop during OnGUI (a Layout pass before each event: the events the host queued
 * with EngineLoop.QueueGUIEvent, then Repaint). A text area named with SetNextControlName takes
 * keyboard focus after GUI.FocusControl(name); while focused, its TextEditor state object
 * (GUIUtility.GetStateObject) holds its text.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum EventType
{
    MouseDown = 0,
    MouseUp = 1,
    MouseMove = 2,
    MouseDrag = 3,
    KeyDown = 4,
    KeyUp = 5,
    ScrollWheel = 6,
    Repaint = 7,
    Layout = 8,
    DragUpdated = 9,
    DragPerform = 10,
    Ignore = 11,
    Used = 12,
}

public class Event
{
    public static Event current { get; set; }

    public EventType type { get; set; }

    public Vector2 mousePosition { get; set; }

    public Vector2 delta { get; set; }

    public int clickCount { get; set; }

    public KeyCode keyCode { get; set; }

    public char character { get; set; }

    public bool control { get; set; }

    public bool alt { get; set; }

    public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

    public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

    public void Use() => type = EventType.Used;

    /// <summary>Mouse events go only to the control holding hotControl while one does.</summary>
    public EventType GetTypeForControl(int controlID) =>
        isMouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : type;
}

public enum FocusType
{
    Keyboard = 1,
    Passive = 2,
}

public enum FontStyle
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
    BoldAndItalic = 3,
}

public enum TextAnchor
{
    UpperLeft = 0,
    UpperCenter = 1,
    UpperRight = 2,
    MiddleLeft = 3,
    MiddleCenter = 4,
    MiddleRight = 5,
    LowerLeft = 6,
    LowerCenter = 7,
    LowerRight = 8,
}

public enum TextClipping
{
    Overflow = 0,
    Clip = 1,
}

public enum TextureFormat
{
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
    Trilinear = 2,
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1,
}

public class Texture : Object
{
    public int width { get; protected set; }

    public int height { get; protected set; }

    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    public TextureWrapMode wrapMode { get; set; }
}

/// <summary>Keeps its pixels in memory.</summary>
public class Texture2D : Texture
{
    private readonly Color[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

    public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

    public void Apply() { }
}

/// <summary>No OS fonts are known here. Glyphs are measured as monospace, half the size wide.</summary>
public class Font : Object
{
    public static string[] GetOSInstalledFontNames() => new string[0];

    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };

    public void RequestCharactersInTexture(string characters, int size) { }

    public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
    {
        info = new CharacterInfo { advance = Math.Max(1, size / 2) };
        return true;
    }
}

public struct CharacterInfo
{
    public int advance { get; set; }
}

public class RectOffset
{
    public RectOffset() { }

    public RectOffset(int left, int right, int top, int bottom)
    {
        this.left = left;
        this.right = right;
        this.top = top;
        this.bottom = bottom;
    }

    public int left { get; set; }

    public int right { get; set; }

    public int top { get; set; }

    public int bottom { get; set; }

    public int horizontal => left + right;

    public int vertical => top + bottom;
}

public class GUIContent
{
    public static GUIContent none => new GUIContent("");

    public GUIContent(string text) { this.text = text; }

    public string text { get; set; } = "";
}

public class GUIStyleState
{
    public Texture2D background { get; set; }

    public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
}

public class GUIStyle
{
    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        normal = Copy(other.normal);
        hover = Copy(other.hover);
        active = Copy(other.active);
        focused = Copy(other.focused);
        onNormal = Copy(other.onNormal);
        onHover = Copy(other.onHover);
        onActive = Copy(other.onActive);
        onFocused = Copy(other.onFocused);
        border = CopyOffset(other.border);
        margin = CopyOffset(other.margin);
        padding = CopyOffset(other.padding);
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        richText = other.richText;
        clipping = other.clipping;
        stretchWidth = other.stretchWidth;
    }

    private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

    private static RectOffset CopyOffset(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

    public GUIStyleState normal { get; set; } = new GUIStyleState();

    public GUIStyleState hover { get; set; } = new GUIStyleState();

    public GUIStyleState active { get; set; } = new GUIStyleState();

    public GUIStyleState focused { get; set; } = new GUIStyleState();

    public GUIStyleState onNormal { get; set; } = new GUIStyleState();

    public GUIStyleState onHover { get; set; } = new GUIStyleState();

    public GUIStyleState onActive { get; set; } = new GUIStyleState();

    public GUIStyleState onFocused { get; set; } = new GUIStyleState();

    public RectOffset border { get; set; } = new RectOffset();

    public RectOffset margin { get; set; } = new RectOffset();

    public RectOffset padding { get; set; } = new RectOffset();

    public Font font { get; set; }

    public int fontSize { get; set; }

    public FontStyle fontStyle { get; set; }

    public TextAnchor alignment { get; set; }

    public bool wordWrap { get; set; }

    public bool richText { get; set; }

    public TextClipping clipping { get; set; }

    public bool stretchWidth { get; set; } = true;

    private float LineHeight => fontSize > 0 ? fontSize : 13f;

    /// <summary>Monospace estimate: half the font size per character, one line height per row, plus padding.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
        string text = content?.text ?? "";
        string[] lines = text.Split('\n');
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        float w = longest * LineHeight * 0.5f + padding.horizontal;
        float h = lines.Length * LineHeight + padding.vertical;
        return new Vector2(w, h);
    }

    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
}

public class GUISettings
{
    public Color cursorColor { get; set; } = Color.white;

    public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 1f);
}

public class GUISkin : Object
{
    public GUISkin()
    {
        box = new GUIStyle();
        button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        label = new GUIStyle { wordWrap = true };
        textArea = new GUIStyle { wordWrap = true };
        window = new GUIStyle();
        // The skin's boxes, buttons, text areas and windows carry background art.
        foreach (GUIStyle s in new[] { box, button, textArea, window })
        {
            s.normal.background = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            s.hover.background = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            s.active.background = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            s.padding = new RectOffset(6, 6, 3, 3);
            s.margin = new RectOffset(4, 4, 4, 4);
        }
        foreach (GUIStyle s in new[] { box, button, label, textArea, window })
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
    }

    public GUIStyle box { get; set; }

    public GUIStyle button { get; set; }

    public GUIStyle label { get; set; }

    public GUIStyle textArea { get; set; }

    public GUIStyle window { get; set; }

    public GUISettings settings { get; } = new GUISettings();
}

public sealed class GUILayoutOption
{
    internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

    internal readonly Kind kind;
    internal readonly object value;

    internal GUILayoutOption(Kind kind, object value)
    {
        this.kind = kind;
        this.value = value;
    }
}

public static class GUI
{
    public delegate void WindowFunction(int id);

    private static string s_nextControlName;
    private static string s_focusRequest;
    private static readonly Dictionary<int, string> s_controlNames = new Dictionary<int, string>();
    private static readonly List<string> s_clicks = new List<string>();
    private static float? s_slide;

    public static GUISkin skin { get; set; } = new GUISkin();

    public static bool enabled { get; set; } = true;

    public static Color color { get; set; } = Color.white;

    public static Color backgroundColor { get; set; } = Color.white;

    internal static void Reset()
    {
        skin = new GUISkin();
        enabled = true;
        color = Color.white;
        backgroundColor = Color.white;
        s_nextControlName = null;
        s_focusRequest = null;
        s_controlNames.Clear();
        s_clicks.Clear();
        s_slide = null;
        GUIUtility.Reset();
    }

    public static void Label(Rect position, string text, GUIStyle style) { }

    public static void DrawTexture(Rect position, Texture image) { }

    /// <summary>Host: the next Button drawn with this label takes the click and returns true once
    /// (false when it is drawn while GUI.enabled is false, as a disabled button ignores a click).</summary>
    public static void Click(string label) => s_clicks.Add(label);

    internal static bool Clicked(string label) => s_clicks.Remove(label) && enabled;

    public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);

    /// <summary>Takes a keyboard control id; when it holds keyboard focus, its TextEditor state
    /// object carries the text. Returns the text passed (no typing happens here).</summary>
    public static string TextArea(Rect position, string text, GUIStyle style)
    {
        int id = GUIUtility.NextControlId();
        if (s_nextControlName != null)
        {
            s_controlNames[id] = s_nextControlName;
            if (s_nextControlName == s_focusRequest)
            {
                GUIUtility.keyboardControl = id;
                s_focusRequest = null;
            }
            s_nextControlName = null;
        }
        if (GUIUtility.keyboardControl == id)
        {
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            if (editor.text != text)
            {
                editor.text = text ?? "";
                editor.cursorIndex = Math.Min(editor.cursorIndex, editor.text.Length);
                editor.selectIndex = Math.Min(editor.selectIndex, editor.text.Length);
            }
        }
        return text;
    }

    /// <summary>Host: the next HorizontalSlider drawn returns this value once (kept in its range).</summary>
    public static void Slide(float value) => s_slide = value;

    public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
    {
        if (s_slide == null) return value;
        value = Math.Clamp(s_slide.Value, leftValue, rightValue);
        s_slide = null;
        return value;
    }

    public static void SetNextControlName(string name) => s_nextControlName = name;

    public static string GetNameOfFocusedControl() =>
        s_controlNames.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";

    /// <summary>The named control takes keyboard focus when it is next drawn.</summary>
    public static void FocusControl(string name) => s_focusRequest = name;

    public static void DragWindow(Rect position) { }

    public static void BringWindowToFront(int windowID) { }

    public static void FocusWindow(int windowID) { }
}

public static class GUILayout
{
    public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

    public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

    public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand);

    public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand);

    /// <summary>Calls the window function once with the id and returns the rectangle.</summary>
    public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
    {
        func(id);
        return screenRect;
    }

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }

    public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);

    public static void FlexibleSpace() { }

    public static void BeginHorizontal(params GUILayoutOption[] options) { }

    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }

    public static void EndHorizontal() { }

    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

    public static void EndVertical() { }

    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

    public static void EndScrollView() { }
}

public static class GUILayoutUtility
{
    /// <summary>A rectangle at the origin sized by the Width/Height options, else by the given size.</summary>
    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Sized(width, height, options);

    public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
    {
        Vector2 size = style.CalcSize(content);
        return Sized(size.x, size.y, options);
    }

    private static Rect Sized(float width, float height, GUILayoutOption[] options)
    {
        foreach (GUILayoutOption option in options)
        {
            if (option.kind == GUILayoutOption.Kind.Width) width = (float)option.value;
            else if (option.kind == GUILayoutOption.Kind.Height) height = (float)option.value;
        }
        return new Rect(0f, 0f, width, height);
    }
}

public static class GUIUtility
{
    private static readonly Dictionary<int, object> s_stateObjects = new Dictionary<int, object>();
    private static int s_lastControlId;
    private static Event s_controlIdEvent;

    public static int hotControl { get; set; }

    public static int keyboardControl { get; set; }

    internal static void Reset()
    {
        s_stateObjects.Clear();
        s_lastControlId = 0;
        s_controlIdEvent = null;
        hotControl = 0;
        keyboardControl = 0;
    }

    public static int GetControlID(int hint, FocusType focus, Rect position) => NextControlId();

    /// <summary>Ids count up from 1 within each event, so a control gets the same id every pass.</summary>
    internal static int NextControlId()
    {
        if (!ReferenceEquals(s_controlIdEvent, Event.current))
        {
            s_controlIdEvent = Event.current;
            s_lastControlId = 0;
        }
        return ++s_lastControlId;
    }

    public static object GetStateObject(Type t, int controlID)
    {
        if (!s_stateObjects.TryGetValue(controlID, out object state) || !t.IsInstanceOfType(state))
        {
            state = Activator.CreateInstance(t);
            s_stateObjects[controlID] = state;
        }
        return state;
    }

    /// <summary>No GUI matrix or window offset here: GUI and screen points are the same.</summary>
    public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;

    public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
}

/// <summary>The text-editing state of a text control.</summary>
public class TextEditor
{
    public string text { get; set; } = "";

    public int cursorIndex { get; set; }

    public int selectIndex { get; set; }

    /// <summary>Replaces the selection (if any) with the character and puts the caret after it.</summary>
    public void Insert(char c)
    {
        int start = Math.Clamp(Math.Min(cursorIndex, selectIndex), 0, text.Length);
        int end = Math.Clamp(Math.Max(cursorIndex, selectIndex), 0, text.Length);
        text = text.Substring(0, start) + c + text.Substring(end);
        cursorIndex = selectIndex = start + 1;
    }
}
