/*
 * Stand-in for the engine's Input (a held-key set the host presses and releases; key-down and
 * key-up edges latch for the next frame), KeyCode, Time (advanced by EngineLoop.Tick), Debug
 * (writes to the console), Application, RuntimePlatform, Screen (size set by the host) and
 * PlayerPrefs (kept in memory).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

    /// <summary>Mouse position in screen pixels, origin bottom-left. Set by the host.</summary>
    public static Vector3 mousePosition { get; set; }

    /// <summary>
    /// Mouse0 to Mouse6 count as held only when the host presses them with PressKey, whereas Unity
    /// reports them from the physical mouse buttons.
    /// </summary>
    public static bool GetKey(KeyCode key) => s_held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

    public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

    /// <summary>Host: the key is held from now; GetKeyDown is true during the next frame.</summary>
    public static void PressKey(KeyCode key)
    {
        if (s_held.Add(key)) s_pendingDown.Add(key);
    }

    /// <summary>Host: the key is released now; GetKeyUp is true during the next frame.</summary>
    public static void ReleaseKey(KeyCode key)
    {
        if (s_held.Remove(key)) s_pendingUp.Add(key);
    }

    /// <summary>Host: releases every held key.</summary>
    public static void ReleaseAll()
    {
        foreach (KeyCode key in new List<KeyCode>(s_held)) ReleaseKey(key);
    }

    internal static void BeginFrame()
    {
        s_down.Clear();
        s_up.Clear();
        s_down.UnionWith(s_pendingDown);
        s_up.UnionWith(s_pendingUp);
        s_pendingDown.Clear();
        s_pendingUp.Clear();
    }

    internal static void Reset()
    {
        s_held.Clear();
        s_pendingDown.Clear();
        s_pendingUp.Clear();
        s_down.Clear();
        s_up.Clear();
        mousePosition = Vector3.zero;
    }
}

public static class Time
{
    /// <summary>Seconds since the start of the frame loop (the sum of the Tick deltas).</summary>
    public static float time { get; private set; }

    public static float deltaTime { get; private set; }

    public static int frameCount { get; private set; }

    internal static void BeginFrame(float dt)
    {
        deltaTime = dt;
        time += dt;
        frameCount++;
    }

    internal static void Reset()
    {
        time = 0f;
        deltaTime = 0f;
        frameCount = 0;
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);

    /// <summary>
    /// Unity does not add this prefix to a warning's message.
    /// </summary>
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

    public static void LogException(Exception exception) => Console.WriteLine(exception);
}

public enum RuntimePlatform
{
    OSXEditor = 0,
    OSXPlayer = 1,
    WindowsPlayer = 2,
    WindowsEditor = 7,
    LinuxPlayer = 13,
    LinuxEditor = 16,
}

public static class Application
{
    /// <summary>The player platform matching the operating system this runs on.</summary>
    public static RuntimePlatform platform =>
        OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
        : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
        : RuntimePlatform.LinuxPlayer;
}

public static class Screen
{
    /// <summary>Screen size in pixels; settable by the host (1920 x 1080 by default).</summary>
    public static int width { get; set; } = 1920;

    /// <summary>
    /// Unity's Screen.width and Screen.height are read-only and follow the real window; here they
    /// are plain values that change only when the host sets them or Reset restores them.
    /// </summary>
    public static int height { get; set; } = 1080;

    internal static void Reset()
    {
        width = 1920;
        height = 1080;
    }
}

/// <summary>
/// Only int values are kept, unlike Unity, which also stores floats and strings and saves them to
/// disk.
/// </summary>
public static class PlayerPrefs
{
    private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

    public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

    public static void SetInt(string key, int value) => s_values[key] = value;

    public static bool HasKey(string key) => s_values.ContainsKey(key);

    public static void DeleteKey(string key) => s_values.Remove(key);

    public static void DeleteAll() => s_values.Clear();
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Delete = 127,
    Tab = 9,
    Clear = 12,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Keypad0 = 256,
    Keypad1 = 257,
    Keypad2 = 258,
    Keypad3 = 259,
    Keypad4 = 260,
    Keypad5 = 261,
    Keypad6 = 262,
    Keypad7 = 263,
    Keypad8 = 264,
    Keypad9 = 265,
    KeypadPeriod = 266,
    KeypadDivide = 267,
    KeypadMultiply = 268,
    KeypadMinus = 269,
    KeypadPlus = 270,
    KeypadEnter = 271,
    KeypadEquals = 272,
    UpArrow = 273,
    DownArrow = 274,
    RightArrow = 275,
    LeftArrow = 276,
    Insert = 277,
    Home = 278,
    End = 279,
    PageUp = 280,
    PageDown = 281,
    F1 = 282,
    F2 = 283,
    F3 = 284,
    F4 = 285,
    F5 = 286,
    F6 = 287,
    F7 = 288,
    F8 = 289,
    F9 = 290,
    F10 = 291,
    F11 = 292,
    F12 = 293,
    F13 = 294,
    F14 = 295,
    F15 = 296,
    Alpha0 = 48,
    Alpha1 = 49,
    Alpha2 = 50,
    Alpha3 = 51,
    Alpha4 = 52,
    Alpha5 = 53,
    Alpha6 = 54,
    Alpha7 = 55,
    Alpha8 = 56,
    Alpha9 = 57,
    Exclaim = 33,
    DoubleQuote = 34,
    Hash = 35,
    Dollar = 36,
    Percent = 37,
    Ampersand = 38,
    Quote = 39,
    LeftParen = 40,
    RightParen = 41,
    Asterisk = 42,
    Plus = 43,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Colon = 58,
    Semicolon = 59,
    Less = 60,
    Equals = 61,
    Greater = 62,
    Question = 63,
    At = 64,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    Caret = 94,
    Underscore = 95,
    BackQuote = 96,
    A = 97,
    B = 98,
    C = 99,
    D = 100,
    E = 101,
    F = 102,
    G = 103,
    H = 104,
    I = 105,
    J = 106,
    K = 107,
    L = 108,
    M = 109,
    N = 110,
    O = 111,
    P = 112,
    Q = 113,
    R = 114,
    S = 115,
    T = 116,
    U = 117,
    V = 118,
    W = 119,
    X = 120,
    Y = 121,
    Z = 122,
    LeftCurlyBracket = 123,
    Pipe = 124,
    RightCurlyBracket = 125,
    Tilde = 126,
    Numlock = 300,
    CapsLock = 301,
    ScrollLock = 302,
    RightShift = 303,
    LeftShift = 304,
    RightControl = 305,
    LeftControl = 306,
    RightAlt = 307,
    LeftAlt = 308,
    RightCommand = 309,
    LeftCommand = 310,
    LeftWindows = 311,
    RightWindows = 312,
    AltGr = 313,
    Help = 315,
    Print = 316,
    SysReq = 317,
    Break = 318,
    Menu = 319,
    Mouse0 = 323,
    Mouse1 = 324,
    Mouse2 = 325,
    Mouse3 = 326,
    Mouse4 = 327,
    Mouse5 = 328,
    Mouse6 = 329,
}
