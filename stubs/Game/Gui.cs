/*
 * Stand-in for the game's screens that take the keyboard: Chat (HasFocus), Menu (the pause menu,
 * static IsVisible), InventoryGui and TextInput (IsVisible, HasFocus; the plug-in reads these two by
 * name through reflection). Each is a MonoBehaviour with its instance set in Awake; the host opens
 * one by setting its m_visible / m_focused field. The game's console is not stood in for: a global
 * type named Console would hide System.Console in this assembly and in the plug-in, and the
 * plug-in treats a missing console type as closed.
 */
using UnityEngine;

public class Chat : MonoBehaviour
{
    private static Chat s_instance;

    public static Chat instance => s_instance != null ? s_instance : null;

    public bool m_focused;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;

    public static Menu instance => s_instance != null ? s_instance : null;

    public bool m_visible;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui s_instance;

    public static InventoryGui instance => s_instance != null ? s_instance : null;

    public bool m_visible;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;

    public static TextInput instance => s_instance != null ? s_instance : null;

    public bool m_visible;

    public bool m_focused;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsVisible() => m_visible;

    public bool HasFocus() => m_focused;
}
