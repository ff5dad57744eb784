/*
 * Stand-in for the game's on-screen messages (MessageHud.instance, set in Awake): ShowMessage
 * prints the text to the console and keeps it in m_messages (oldest first) so tests can read what
 * the player was told.
 */
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private static MessageHud s_instance;

    public static MessageHud instance => s_instance != null ? s_instance : null;

    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType type, string text)>();

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add((type, text));
        Debug.Log($"[Message:{type}] {text}");
    }
}
