/*
 * Stand-in for the game's input layer (ZInput): named buttons bound to keys. The host calls
 * ZInput.Initialize() and binds buttons with ZInput.instance.AddButton("Use", KeyCode.E).
 * GetButton/GetButtonDown/GetButtonUp answer from UnityEngine.Input for the bound keys. Each button
 * definition exposes the shape of the engine's input-action bindings that the plug-in reads by
 * reflection: ButtonDef.ButtonAction.controls[i].path and ButtonAction.activeControl (the bound
 * control whose key is held, pressed or released this frame, else null), with control paths like
 * "<Keyboard>/c" or "<Keyboard>/leftShift". s_keyLocalizationMap maps a control name to a
 * localization token for key names shown to the player (empty until the host fills it).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZInput
{
    public static ZInput instance { get; private set; }

    /// <summary>Control name (e.g. "leftShift") to the token of its display name.</summary>
    public static readonly Dictionary<string, string> s_keyLocalizationMap = new Dictionary<string, string>();

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    /// <summary>Creates a fresh ZInput.instance with no buttons.</summary>
    public static void Initialize() => instance = new ZInput();

    /// <summary>Binds a button name to keys (replacing an earlier binding of that name).</summary>
    public ButtonDef AddButton(string name, params KeyCode[] keys)
    {
        var def = new ButtonDef(name, keys);
        m_buttons[name] = def;
        return def;
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => AnyKey(name, Input.GetKeyDown);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => AnyKey(name, Input.GetKey);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => AnyKey(name, Input.GetKeyUp);

    private static bool AnyKey(string name, System.Func<KeyCode, bool> state)
    {
        ButtonDef def = instance?.GetButtonDef(name);
        if (def == null) return false;
        foreach (InputControl control in def.ButtonAction.controls)
            if (state(control.key)) return true;
        return false;
    }

    /// <summary>The engine's control path of a key, e.g. "&lt;Keyboard&gt;/leftShift".</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad)
    {
        switch (keyCode)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
        }
        return "<Keyboard>/" + ControlName(keyCode);
    }

    /// <summary>A readable key name: "Left Shift", "C", "1".</summary>
    public static string KeyCodeToDisplayName(KeyCode keyCode)
    {
        string name = ControlName(keyCode);
        var text = new StringBuilder();
        foreach (char c in name)
        {
            if (char.IsUpper(c) && text.Length > 0) text.Append(' ');
            text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : c);
        }
        return text.ToString();
    }

    /// <summary>The engine's keyboard control name of a key: first letter lowercased, digits bare.</summary>
    private static string ControlName(KeyCode keyCode)
    {
        switch (keyCode)
        {
            case KeyCode.Return: return "enter";
            case KeyCode.KeypadEnter: return "numpadEnter";
            case KeyCode.LeftControl: return "leftCtrl";
            case KeyCode.RightControl: return "rightCtrl";
        }
        string name = keyCode.ToString();
        if (name.StartsWith("Alpha") && name.Length == 6) return name.Substring(5);
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>A named button and its binding.</summary>
    public class ButtonDef
    {
        public ButtonDef(string name, KeyCode[] keys)
        {
            Name = name;
            ButtonAction = new InputAction(keys);
        }

        public string Name { get; }

        public InputAction ButtonAction { get; }
    }

    /// <summary>Shape of the engine's input action: its bound controls and the active one.</summary>
    public class InputAction
    {
        public InputAction(KeyCode[] keys)
        {
            foreach (KeyCode key in keys) controls.Add(new InputControl(key));
        }

        public List<InputControl> controls { get; } = new List<InputControl>();

        public InputControl activeControl
        {
            get
            {
                foreach (InputControl control in controls)
                    if (Input.GetKey(control.key) || Input.GetKeyDown(control.key) || Input.GetKeyUp(control.key)) return control;
                return null;
            }
        }
    }

    /// <summary>Shape of the engine's input control: a key and its path.</summary>
    public class InputControl
    {
        public InputControl(KeyCode key)
        {
            this.key = key;
            path = KeyCodeToPath(key, false);
        }

        public KeyCode key { get; }

        public string path { get; }
    }
}
