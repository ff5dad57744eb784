/*
 * Starts the plug-in the way the mod loader does: a fresh engine, a temporary config folder, the
 * plug-in added to a GameObject, and frames run. Tests run one after another, since the plug-in's
 * state is static.
 */
using System;
using System.IO;
using System.Linq;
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
    }
}
