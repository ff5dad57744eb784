/*
 * Stand-in for the game's dungeon entrance or exit (Teleport): a door whose m_targetPoint (set by
 * the host) is where it leads. Interact (the "Use" button, or a direct call) teleports the user
 * there with TeleportTo(target position, target rotation, false); holding the button does nothing.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Teleport : MonoBehaviour, Interactable
{
    /// <summary>Where the door leads; null for a door that leads nowhere.</summary>
    public Transform m_targetPoint;

    public string m_hoverText = "Enter";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        return human.TeleportTo(m_targetPoint.position, m_targetPoint.rotation, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
}
