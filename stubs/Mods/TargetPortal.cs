/*
 * Stand-in for the TargetPortal mod (GUID "org.bepinex.plugins.targetportal"), whose map lets the
 * player pick any portal as destination when entering a portal. Map.OpenMapOnPortalEnter.Prefix
 * (its portal-entry hook) opens the picker for the local player: Map.Teleporting becomes true and
 * the game's own portal teleport is skipped (returns false). The host then picks a destination
 * with Map.PickTarget(portal), which teleports that player in front of it and closes the picker,
 * or closes it with Map.Close(). Nothing patches the trigger here; the plug-in calls Prefix itself.
 */
using UnityEngine;

namespace TargetPortal;

public static class Map
{
    /// <summary>True while the picker is open.</summary>
    public static bool Teleporting;

    private static Player s_player;

    public static class OpenMapOnPortalEnter
    {
        public static bool Prefix(TeleportWorldTrigger __instance, Collider collider)
        {
            Player player = collider.GetComponent<Player>();
            if (player == null || player != Player.m_localPlayer) return true;
            s_player = player;
            Teleporting = true;
            return false;
        }
    }

    /// <summary>The host picks a destination portal: the player goes there and the picker closes.</summary>
    public static void PickTarget(TeleportWorld target)
    {
        if (Teleporting && s_player != null)
        {
            Transform exit = target.transform;
            s_player.TeleportTo(exit.position + exit.forward * target.m_exitDistance, exit.rotation, true);
        }
        Close();
    }

    public static void Close()
    {
        Teleporting = false;
        s_player = null;
    }
}
