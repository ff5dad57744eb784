/*
 * Stand-in for the mod loader's Paths: only the folder that holds the plug-ins' config files.
 * The host sets ConfigPath before it creates a plug-in (it defaults to BepInEx/config under the
 * current directory).
 */
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}
