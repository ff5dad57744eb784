/*
 * Stand-in for the game's portal (TeleportWorld) and its entry trigger (TeleportWorldTrigger).
 * The host links two portals by setting each one's m_target to the other. Walking into the portal
 * is TeleportWorldTrigger.OnTriggerEnter(colliderIn) with the player's collider (the host calls it):
 * for the local player it calls TeleportWorld.Teleport(player), which checks
 * player.IsTeleportable(m_allowAllItems) (refusing with "$msg_noteleport") and then calls
 * player.TeleportTo(a point m_exitDistance in front of the target portal, its rotation, true).
 * Put the trigger (with a trigger Collider) on a child of the portal's GameObject.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    /// <summary>The linked portal; null while unlinked.</summary>
    public TeleportWorld m_target;

    /// <summary>Whether this portal lets every item through.</summary>
    public bool m_allowAllItems;

    /// <summary>How far in front of the target portal the player arrives.</summary>
    public float m_exitDistance = 1f;

    public string m_name = "Portal";

    public bool TargetFound() => m_target != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Transform target = m_target.transform;
        player.TeleportTo(target.position + target.forward * m_exitDistance, target.rotation, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);
}

public class TeleportWorldTrigger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        TeleportWorld portal = GetComponentInParent<TeleportWorld>();
        if (portal != null) portal.Teleport(player);
    }
}
