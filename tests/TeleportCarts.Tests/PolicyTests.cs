/*
 * J12-J15 and J19: the server policy YAML, the player YAML, the cfg file, ServerSync between a
 * server and a client, and the incompatible-mod warning; then the rule they rest on (policy
 * validation). Edits on disk reach the plug-in through its file watchers, whose events run on a
 * later frame, so a test writes a file and ticks until the result shows. The test plays the other
 * end of the network in ServerSync's wire format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Xunit;
using YamlDotNet.Serialization;

namespace TeleportCarts.Tests
{
    /// <summary>
    /// Every test but the last calls Start, which resets the host and config folder before adding
    /// the plug-in; the validation test at the end builds policy objects directly and needs no
    /// plug-in or engine.
    /// </summary>
    public class PolicyTests
    {
        /// <summary>
        /// BepInEx cfg file of the plug-in, read and written in the per-test folder that Host.Reset
        /// creates.
        /// </summary>
        private const string CfgFile = "branomex.TeleportCarts.cfg";

        [Fact]
        public void ServerYamlIsWatchedValidatedAndPublishedToPeers()
        {
            // At start the plug-in writes the server YAML from its template, whose radius of 10 is
            // what the first snapshot to a peer carries.
            Start();
            Assert.Contains("SearchRadius: 10", File.ReadAllText(Host.File(Host.ServerYamlFile)));
            var heard = new List<string>();
            // Join(true) makes the plug-in the server; the hello the test sends as client, with
            // version and minimum, makes it answer with one values message, caught in heard.
            ZRpc client = Join(true, heard);
            Send(client, "hello\n0.3.0\n0.3.0");
            Assert.Contains("SearchRadius: 10", heard.Single());

            // Edit returns once the watcher has reloaded the policy; the two frames after it let
            // the server push the new snapshot to the peer.
            Edit(Host.ServerYamlFile, Host.ServerYaml(radius: 25), () => Policy.SearchRadius == 25f);
            EngineLoop.Run(2);
            Assert.Contains("SearchRadius: 25", heard.Last());
            // The two rejected edits below must not add a message, so the count is taken here and
            // compared at the end.
            int sent = heard.Count;
            // Radius 0 fails validation while 100 passes in the last test; the log line names the
            // failing key after the retained-YAML text.
            Edit(Host.ServerYamlFile, Host.ServerYaml(radius: 0), () => Logged("retained the previous valid server YAML: Carts.SearchRadius"));
            // An unknown top-level key rejects the whole file, not just that key.
            Edit(Host.ServerYamlFile, Host.ServerYaml() + "Unknown: 1\n", () => Logged("retained the previous valid server YAML", "Unknown"));
            EngineLoop.Run(2);
            Assert.Equal(25f, Policy.SearchRadius);
            Assert.Equal(sent, heard.Count);
        }

        [Fact]
        public void ClientTakesServerPolicyAndLockedEntriesUntilDisconnect()
        {
            // The plug-in is kept so a test can write to its Config while the server's lock is on.
            var plugin = Start();
            var heard = new List<string>();
            ZRpc server = Join(false, heard);
            // As a client the plug-in speaks first, sending the same hello form that the server
            // test sent to it.
            Assert.Equal("hello\n0.3.0\n0.3.0", heard.Single());
            // The snapshot carries the lock, Enable Mod false and a policy with radius 42 and
            // portals off, so each assert below checks one of these.
            Send(server, Values(Host.ServerYaml(radius: 42, portals: false)));
            Assert.False(SourceOfTruth());
            Assert.Equal(42f, Policy.SearchRadius);
            Assert.False(Policy.IsTransitionEnabled(CartTransitionKind.Portal, false));
            Assert.False(TeleportCartsPlugin.IsEnabled);
            // A snapshot that fails validation is logged and dropped, and the radius of 42 from
            // the last good one stays.
            Send(server, Values(Host.ServerYaml(radius: 0)));
            Assert.True(Logged("Rejected TeleportCarts server snapshot: Carts.SearchRadius"));
            Assert.Equal(42f, Policy.SearchRadius);
            // While the lock is on, a local change is turned back to the server's value.
            plugin.Config[new ConfigDefinition("General", "Enable Mod")].BoxedValue = true;
            Assert.False(TeleportCartsPlugin.IsEnabled);

            // Destroying ZNet ends the session; after two frames the plug-in is the source of
            // truth again and Enable Mod returns to the local value true.
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            EngineLoop.Run(2);
            Assert.True(SourceOfTruth());
            Assert.True(TeleportCartsPlugin.IsEnabled);
        }

        [Fact]
        public void PlayerYamlNarrowsButNeverWidensTheServerPolicy()
        {
            Start();
            // The player YAML template written at start explains that it can only narrow the
            // server's choices.
            Assert.Contains("can only turn off what the server allows", File.ReadAllText(Host.File(Host.PlayerYamlFile)));
            Edit(Host.PlayerYamlFile, Host.PlayerYaml(portals: false), () => !Policy.IsTransitionEnabled(CartTransitionKind.Portal, false));
            Assert.True(Policy.IsTransitionEnabled(CartTransitionKind.Dungeon, false));
            // The bogus key rejects the file, so the portal switch from the last valid player file
            // stays off.
            Edit(Host.PlayerYamlFile, Host.PlayerYaml() + "Bogus: 1\n", () => Logged("retained the previous valid local player YAML", "Bogus"));
            Assert.False(Policy.IsTransitionEnabled(CartTransitionKind.Portal, false));
            // The server turns dungeons off while the player file still allows them; the effective
            // policy follows the narrower server choice.
            Edit(Host.ServerYamlFile, Host.ServerYaml(dungeons: false), () => !Policy.IsTransitionEnabled(CartTransitionKind.Dungeon, false));
            Assert.True(Policy.PlayerPreferences.Carts.Teleport.Dungeons.Enabled);
        }

        [Fact]
        public void CompleteCfgIsKeptLegacyHotkeyReadAndEditsReloaded()
        {
            // Every entry is present, and the hotkey is in the order LeftShift + C, unlike the C +
            // LeftShift that the plug-in writes.
            string cfg = "# written by hand\n[Advanced Configuration]\nTeleport Rules = \n[Controls]\nTeleport Nearest Cart Hotkey = LeftShift + C\n"
                + "[Diagnostics]\nEnable Cart Teleport Diagnostics = false\n[General]\nForce Server Config = On\nEnable Mod = true\n";
            var plugin = Start(() => File.WriteAllText(Host.File(CfgFile), cfg));
            // Nothing is missing, so the file is left as written, comment included.
            Assert.Equal(cfg, File.ReadAllText(Host.File(CfgFile)));
            // The bound value still reads back in the C + LeftShift order.
            Assert.Equal("C + LeftShift", plugin.Config[new ConfigDefinition("Controls", "Teleport Nearest Cart Hotkey")].GetSerializedValue());

            string edited = cfg.Replace("Enable Mod = true", "Enable Mod = false").Replace("Diagnostics = false", "Diagnostics = true");
            Edit(CfgFile, edited, () => !TeleportCartsPlugin.IsEnabled);
            Assert.True(TeleportCartsPlugin.DiagnosticsEnabled);
            Edit(Host.ServerYamlFile, Host.ServerYaml(radius: 20), () => Policy.SearchRadius == 20f);
            // With diagnostics on, accepting a server YAML logs an Info line with the new values.
            Assert.True(Logged("[Info:TeleportCarts] TeleportCarts: Accepted server YAML: enabled=True, searchRadius=20"));
            // An unparsable line makes the reload fail with an error, and Enable Mod keeps false
            // from the last good load.
            Edit(CfgFile, cfg + "not a setting\n", () => Logged("[Error:TeleportCarts] Could not reload branomex.TeleportCarts.cfg"));
            Assert.False(TeleportCartsPlugin.IsEnabled);

            // Diagnostics go off again; accepting another YAML must then add no diagnostic line,
            // so the count before and after must match.
            Edit(CfgFile, cfg, () => !TeleportCartsPlugin.DiagnosticsEnabled);
            int diagnostics = Host.Log.Count(l => l.Contains("] TeleportCarts: "));
            Edit(Host.ServerYamlFile, Host.ServerYaml(radius: 30), () => Policy.SearchRadius == 30f);
            Assert.Equal(diagnostics, Host.Log.Count(l => l.Contains("] TeleportCarts: ")));
        }

        [Fact]
        public void IncompleteCfgIsCompletedWithDescriptionsAndScopes()
        {
            // Only Enable Mod is present; start adds the other entries with descriptions and scope
            // tags and keeps the user's false.
            Start(() => File.WriteAllText(Host.File(CfgFile), "[General]\nEnable Mod = false\n"));
            string cfg = File.ReadAllText(Host.File(CfgFile));
            Assert.False(TeleportCartsPlugin.IsEnabled);
            Assert.Contains("## Master switch for TeleportCarts cart transport. [Server synchronized]\n", cfg);
            // The hotkey entry must follow a Local only tag with no section header in between.
            Assert.Matches(@"\[Local only\]\n[^\[]*Teleport Nearest Cart Hotkey = C \+ LeftShift\n", cfg);
            Assert.Contains("Force Server Config = On\n", cfg);
            Assert.Contains("Enable Cart Teleport Diagnostics = false\n", cfg);
            Assert.Contains("Enable Mod = false\n", cfg);
        }

        [Fact]
        public void IncompatibleModIsWarnedAtStart()
        {
            // A loader entry made before start under a GUID the plug-in treats as incompatible;
            // start logs a warning with name, version and GUID.
            Start(() => Chainloader.PluginInfos["zenox.teleporteverything"] = new PluginInfo { Metadata = new BepInPlugin("zenox.teleporteverything", "Teleport Everything", "2.1.0") });
            Assert.Contains(Host.Log, l => l.StartsWith("[Warning:TeleportCarts] Incompatible mod detected: Teleport Everything (2.1.0), GUID: zenox.teleporteverything."));
        }

        [Fact]
        public void PolicyValidationRejectsBadShapesAndRangesAndFillsCreatureDefaults()
        {
            Assert.Null(ServerError(Host.ServerYaml(radius: 100)));
            Assert.StartsWith("Placement.ForwardOffset", ServerError(Host.ServerYaml().Replace("ForwardOffset: 0.8", "ForwardOffset: 21")));
            Assert.StartsWith("Placement.ForwardOffset", ServerError(Host.ServerYaml().Replace("ReattachRadius: 15", "ReattachRadius: 0")));
            // Radius 0 would fail too, but the schema check comes first and its message is the one
            // returned.
            Assert.StartsWith("Only SchemaVersion 1", ServerError(Host.ServerYaml(radius: 0).Replace("SchemaVersion: 1", "SchemaVersion: 2")));
            // A null Dungeons section is reported as a missing shape, not as a range error.
            Assert.StartsWith("Carts, Carts.Teleport", ServerError(Host.ServerYaml().Replace("Dungeons: { Enabled: true }", "Dungeons: ~")));
            // A policy whose PulledByCreatures section is null still yields mount carts enabled,
            // as the defaults fill the gap.
            var partial = new DeserializerBuilder().Build().Deserialize<CartServerPolicy>("Carts:\n  PulledByCreatures: ~\n");
            Assert.True(EffectiveCartPolicy.Create(partial, PlayerCartPreferences.CreateDefault()).MountCartsEnabled);

            var last = PlayerCartPreferences.CreateDefault();
            // A rejected player file returns false and hands back the very same previous object
            // with the error.
            Assert.False(PlayerCartPreferenceSnapshot.TryReplace(last, "Carts:\n  Teleport: ~\n", out var kept, out string error));
            Assert.Same(last, kept);
            Assert.StartsWith("Carts and Carts.Teleport", error);
            Assert.True(PlayerCartPreferenceSnapshot.TryReplace(last, "Carts:\n  PulledByCreatures: { Allies: false }\n", out kept, out _));
            // With a default server policy, the Basement transition is off when the flag is false
            // and on when it is true.
            var policy = EffectiveCartPolicy.Create(new CartServerPolicy(), kept);
            Assert.False(policy.AllyCartsEnabled);
            Assert.False(policy.IsTransitionEnabled(CartTransitionKind.Basement, false));
            Assert.True(policy.IsTransitionEnabled(CartTransitionKind.Basement, true));
        }

        private static EffectiveCartPolicy Policy => TeleportCartsPlugin.Policy;

        /// <summary>
        /// The reset comes before beforeStart, so files and loader entries made by the callback
        /// land in the fresh folder and lists.
        /// </summary>
        private static TeleportCartsPlugin Start(Action beforeStart = null)
        {
            Host.Reset();
            beforeStart?.Invoke();
            return Host.StartPlugin();
        }

        /// <summary>Writes the file, then ticks (the watcher is asynchronous) until done holds.</summary>
        private static void Edit(string name, string text, Func<bool> done)
        {
            File.WriteAllText(Host.File(name), text);
            // Five seconds bound the wait; the failure message names the file whose edit had no
            // effect.
            Assert.True(Host.TickUntil(done, 5), "The edit of " + name + " had no effect.");
            // One write may raise several events; let the rest run now, not in the next test.
            Thread.Sleep(100);
            EngineLoop.Tick();
        }

        /// <summary>
        /// True only if some single log line holds every part.
        /// </summary>
        private static bool Logged(params string[] parts) => Host.Log.Any(l => parts.All(l.Contains));

        /// <summary>A session whose other end the test plays: the plug-in is the server of client
        /// "peer1" or a client of "server". The other end's messages land in heard.</summary>
        private static ZRpc Join(bool asServer, List<string> heard)
        {
            // m_isServer sets the plug-in's role; the local ZRpc is its side of the link under
            // peer id 2, and the remote one is the test's side.
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isServer = asServer;
            var local = new ZRpc(asServer ? "peer1" : "server");
            var remote = new ZRpc("other");
            ZRpc.Connect(local, remote);
            net.m_peers.Add(new ZNetPeer(local, 2L));
            // What the plug-in sends over the sync RPC reaches the remote side and is stored in
            // heard.
            remote.Register<string>(Host.SyncRpc, (_, message) => heard.Add(message));
            EngineLoop.Run(2);
            return remote;
        }

        private static void Send(ZRpc from, string message)
        {
            // Two frames let the queued call be delivered and handled before the test checks the
            // result.
            from.Invoke(Host.SyncRpc, message);
            EngineLoop.Run(2);
        }

        /// <summary>A server's values message: version 0.3.0 (also its minimum), a client that is no
        /// admin, the two synced entries (the lock on, the mod off) and the YAML policy.</summary>
        private static string Values(string yaml) => string.Join("\n",
            "values", "0.3.0", "0.3.0", "0", "entry\tGeneral\tForce Server Config\tOn",
            "entry\tGeneral\tEnable Mod\tfalse", "custom\tYamlPolicy\t" + TomlTypeConverter.ConvertToString(yaml, typeof(string)));

        /// <summary>
        /// The sync object is a private static field, so it is read by reflection.
        /// </summary>
        private static bool SourceOfTruth() =>
            ((ConfigSync)typeof(TeleportCartsPlugin).GetField("Sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsSourceOfTruth;

        private static string ServerError(string yaml)
        {
            // Validate throws InvalidDataException on a bad policy, whose message is returned;
            // null means valid, and YAML parse errors are not caught.
            try { CartServerPolicyValidator.Validate(new DeserializerBuilder().Build().Deserialize<CartServerPolicy>(yaml)); return null; }
            catch (InvalidDataException error) { return error.Message; }
        }
    }
}
