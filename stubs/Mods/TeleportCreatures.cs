/*
 * Stand-in for the TeleportCreatures mod (GUID "branomex.TeleportCreatures"), which carries tamed
 * creatures and mounts through teleports with their player. Only its public API is stood in for:
 * TeleportCreaturesApi.IsCreatureInTransport answers from the creatures the host marks as
 * travelling in the live plug-in's m_inTransport (false when the plug-in is not running). The host
 * adds TeleportCreaturesPlugin to a GameObject and lists its Info in Chainloader.PluginInfos under
 * the GUID; moving the creatures is up to the host.
 */
using System.Collections.Generic;
using BepInEx;

namespace TeleportCreatures;

[BepInPlugin("branomex.TeleportCreatures", "TeleportCreatures", "1.0.0")]
public class TeleportCreaturesPlugin : BaseUnityPlugin
{
    internal static TeleportCreaturesPlugin s_instance;

    /// <summary>Creatures (by record id) that are travelling right now.</summary>
    public readonly HashSet<ZDOID> m_inTransport = new HashSet<ZDOID>();

    public void Awake() => s_instance = this;
}

public static class TeleportCreaturesApi
{
    public static bool IsCreatureInTransport(ZDOID creatureId)
    {
        TeleportCreaturesPlugin plugin = TeleportCreaturesPlugin.s_instance;
        return plugin != null && plugin.m_inTransport.Contains(creatureId);
    }
}
