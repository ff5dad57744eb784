/*
 * J1: the plug-in starts as the host starts it: cfg entries bound, both YAML files written from
 * their templates, patches applied, and the loaded line logged.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace TeleportCarts.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBindsConfigWritesYamlPatchesAndLogsLoaded()
        {
            Host.Reset();
            Host.StartPlugin();

            string cfg = File.ReadAllText(Host.File("branomex.TeleportCarts.cfg"));
            Assert.Contains("Enable Mod = true", cfg);
            Assert.Contains("Teleport Nearest Cart Hotkey = C + LeftShift", cfg);
            Assert.True(File.Exists(Host.File("branomex.TeleportCarts.server.yml")));
            Assert.True(File.Exists(Host.File("branomex.TeleportCarts.yml")));
            var owners = Harmony.GetPatchInfo(typeof(Player).GetMethod(nameof(Player.TeleportTo))).Owners;
            Assert.Contains("branomex.TeleportCarts", owners);
            Assert.Contains(Host.Log, l => l.Contains("TeleportCarts loaded. enabled=True, yamlSource=True."));
        }
    }
}
