/*
 * Stand-in for the mod loader's PluginInfo: what the chain loader knows of a loaded plug-in (its
 * BepInPlugin metadata and its live instance). The host builds these for Chainloader.PluginInfos.
 */
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }

    public BaseUnityPlugin Instance { get; set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}
