/*
 * Starts the plug-in the way the mod loader does: a fresh engine, a temporary config folder, the
 * plug-in added to a GameObject, and frames run. Tests run one after another, since the plug-in's
 * state is static.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TeleportCarts;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeleportCarts.Tests
{
    internal static class Host
    {
        public const string ServerYamlFile = "branomex.TeleportCarts.server.yml";
        public const string PlayerYamlFile = "branomex.TeleportCarts.yml";
        public const string SyncRpc = "branomex.TeleportCarts ConfigSync";

        public static string ConfigDir { get; private set; }

        /// <summary>Clears the engine, queued calls, the loader's lists and the log, and makes a new config folder.</summary>
        public static void Reset()
        {
            EngineLoop.Reset();
            ZRpc.ClearQueue();
            Chainloader.PluginInfos.Clear();
            BepInEx.Logging.Logger.ClearLines();
            ConfigDir = Path.Combine(Path.GetTempPath(), "tcart-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
        }

        /// <summary>Adds the plug-in to a GameObject, as the loader does, and runs one frame.</summary>
        public static TeleportCartsPlugin StartPlugin()
        {
            var plugin = new GameObject("BepInEx_Manager").AddComponent<TeleportCartsPlugin>();
            EngineLoop.Tick();
            return plugin;
        }

        public static string[] Log => BepInEx.Logging.Logger.Lines.ToArray();

        public static string File(string name) => Path.Combine(ConfigDir, name);

        /// <summary>Presses the cart hotkey (Shift+C) for one frame, then releases it.</summary>
        public static void PressHotkey()
        {
            Input.PressKey(KeyCode.LeftShift);
            Input.PressKey(KeyCode.C);
            EngineLoop.Tick();
            Input.ReleaseAll();
            EngineLoop.Tick();
        }

        /// <summary>Ticks until done holds or the seconds pass, and returns done; the file watcher's
        /// events come from another thread and run on a later frame.</summary>
        public static bool TickUntil(Func<bool> done, double seconds)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until;)
            {
                Thread.Sleep(20);
                EngineLoop.Tick();
            }
            return done();
        }

        public static string ServerYaml(int radius = 10, bool portals = true, bool dungeons = true) =>
            $"SchemaVersion: 1\nCarts:\n  Enabled: true\n  SearchRadius: {radius}\n  Teleport:\n    Portals: {{ Enabled: {Yaml(portals)} }}\n"
            + $"    Dungeons: {{ Enabled: {Yaml(dungeons)} }}\n    Basements: {{ Enabled: true }}\nPlacement:\n  ForwardOffset: 0.8\n  ReattachRadius: 15\n";

        public static string PlayerYaml(bool portals = true, bool dungeons = true) =>
            $"SchemaVersion: 1\nCarts:\n  Enabled: true\n  Teleport:\n    Portals: {{ Enabled: {Yaml(portals)} }}\n"
            + $"    Dungeons: {{ Enabled: {Yaml(dungeons)} }}\n    Basements: {{ Enabled: true }}\n";

        private static string Yaml(bool value) => value ? "true" : "false";
    }
}
