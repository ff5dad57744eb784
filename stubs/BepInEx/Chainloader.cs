/*
 * Stand-in for the mod loader's chain loader: only its table of loaded plug-ins by GUID. Nothing
 * is loaded here; the host fills (and clears) PluginInfos to say which plug-ins are present.
 */
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}
