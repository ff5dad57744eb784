/*
 * Finds the Creatures plugin by its GUID and, on first use, binds that plugin's static transport
 * query to a cached delegate. IsAvailable and IsInTransport both go through Resolve. Once bound,
 * the delegate is reused for every later call. If the plugin is found but has no matching method,
 * or binding throws, a latch stops all further lookups. If the plugin is simply not loaded,
 * nothing is latched, so later calls look again.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace TeleportCarts;

/// <summary>
/// Optional bridge to the Creatures module's transport API, resolved by
/// reflection: there is no hard dependency, and without the module no
/// creature is ever reported in transport.
/// </summary>
internal static class CreaturesApiBridge
{
    private const string PluginGuid = "branomex.TeleportCreatures";
    private const string TypeName = "TeleportCreatures.TeleportCreaturesApi";
    private const string MethodName = "IsCreatureInTransport";

    /// <summary>
    /// Non-null only after a successful bind, and never reset afterwards.
    /// </summary>
    private static Func<ZDOID, bool> _query;
    private static bool _failed;

    public static bool IsAvailable
    {
        get { return Resolve(); }
    }

    public static bool IsInTransport(ZDOID creatureId)
    {
        if (!Resolve())
        {
            return false;
        }
        try
        {
            // Any exception from the other plugin is logged and read as not in transport.
            return _query(creatureId);
        }
        catch (Exception ex)
        {
            TeleportCartsPlugin.Log.LogWarning("TeleportCreatures API call failed: " + ex.Message);
            return false;
        }
    }

    private static bool Resolve()
    {
        if (_query != null)
        {
            return true;
        }

        BepInEx.PluginInfo info;
        if (_failed || !Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) || info.Instance == null)
        {
            return false;
        }

        try
        {
            // Requires a public static method that takes exactly one ZDOID; the return type is
            // checked separately below.
            MethodInfo method = info.Instance.GetType().Assembly.GetType(TypeName)?.GetMethod(
                MethodName,
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(ZDOID) },
                null);
            if (method == null || method.ReturnType != typeof(bool))
            {
                _failed = true;
                TeleportCartsPlugin.Log.LogWarning(
                    "TeleportCreatures is installed but its transport API was not found; "
                    + "carts pulled by allies stay put.");
                return false;
            }

            _query = (Func<ZDOID, bool>)Delegate.CreateDelegate(typeof(Func<ZDOID, bool>), method);
            return true;
        }
        catch (Exception ex)
        {
            _failed = true;
            TeleportCartsPlugin.Log.LogWarning("TeleportCreatures transport API could not be bound: " + ex.Message);
            return false;
        }
    }
}
