/*
 * J16: the configuration UI protocol. Each test plays an outside configuration UI (or the other
 * end of the game's network): it writes requests with ModuleConfigProtocolV1, hands them to the
 * started plug-in's HandleUiConfigRequestV1 (or to the peer's ZRpc) and reads the responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Branomex.Shared.ConfigurationUi;
using Packet = Branomex.Shared.ConfigurationUi.NativeConfigTransport.Packet;
using static Branomex.Shared.ConfigurationUi.ModuleConfigProtocolV1;
using UnityEngine;
using Xunit;

namespace TeleportCarts.Tests
{
    /// <summary>
    /// Send calls HandleUiConfigRequestV1 directly and parses the answer in the same call. The
    /// network tests go through connected ZRpc pairs instead, where nothing arrives until
    /// EngineLoop.Tick runs a frame.
    /// </summary>
    public class ConfigurationUiTests
    {
        /// <summary>
        /// The RPC name that carries requests. Answers come back on this name with ".Reply"
        /// appended, each wrapped in a Packet with a Token.
        /// </summary>
        private const string Channel = "branomex.TeleportCarts.UiConfigV1";

        [Fact]
        public void OutsideUiReadsAndAppliesTheServerPolicyOnTheHost()
        {
            Host.Reset();
            // On the server the local UI may edit the server scope, so CanEdit is true.
            StartNet(server: true);
            var plugin = Host.StartPlugin();

            var read = Send(plugin, "Read", "Server", "read-1");
            Assert.Equal("Ok", read.Status);
            var draft = View(read).Candidate;
            Assert.True(View(read).CanEdit);
            // ConfigurationFields.Set edits one dotted path in the YAML text. Cfg entries are
            // keyed "Section/Key".
            draft.Yaml = ConfigurationFields.Set(draft.Yaml, "Carts.SearchRadius", "25");
            draft.Cfg["General/Enable Mod"] = "false";
            // Apply is given the revision from the read, and a successful apply returns a new
            // revision.
            var applied = Send(plugin, "Apply", "Server", "apply-1", read.Revision, SerializePayload(draft));

            Assert.Equal("Ok", applied.Status);
            Assert.NotEqual(read.Revision, applied.Revision);
            string yaml = File.ReadAllText(Host.File("branomex.TeleportCarts.server.yml"));
            // The saved YAML keeps each field's help comment above it and the header line at the
            // top.
            Assert.Contains("  # Attached-cart detection radius around the teleporting player.\n  SearchRadius: 25", yaml);
            Assert.StartsWith("# Server policy. This file is synchronized to clients.", yaml);
            Assert.Contains("Enable Mod = false", File.ReadAllText(Host.File("branomex.TeleportCarts.cfg")));
            // The applied values are live in memory right after the call.
            Assert.Equal(25f, TeleportCartsPlugin.Policy.SearchRadius);
            Assert.False(TeleportCartsPlugin.IsEnabled);

            // The watchers see the commit's own writes; the UI's next read is the saved state.
            EngineLoop.Run(5);
            var reread = Send(plugin, "Read", "Server", "read-2");
            // The reload after the commit's own writes leaves the revision as Apply returned it,
            // and the read shows 25.
            Assert.Equal(applied.Revision, reread.Revision);
            Assert.Equal("25", Row(View(reread), "Carts.SearchRadius").ValueYaml.Trim());
        }

        [Fact]
        public void ReadDescribeAndDefaultsCarryFieldsCfgEntriesBoundsAndWarnings()
        {
            Host.Reset();
            // TeleportEverything is registered as installed at 2.1.0, which yields exactly one
            // compatibility warning naming it.
            Chainloader.PluginInfos["com.kpro.TeleportEverything"] = new PluginInfo { Metadata = new BepInPlugin("com.kpro.TeleportEverything", "TeleportEverything", "2.1.0") };
            // The server policy turns portal transport off. The Player read shows that row
            // disabled with the server's reason.
            File.WriteAllText(Host.File("branomex.TeleportCarts.server.yml"), "SchemaVersion: 1\nCarts:\n  Teleport:\n    Portals:\n      Enabled: false\n");
            StartNet(server: true);
            var plugin = Host.StartPlugin();

            var server = View(Send(plugin, "Describe", "Server", "d-1"));
            // Describe gives bounds and help text: SearchRadius up to 100, and ForwardOffset up to
            // 20 with the maximum named in its help.
            Assert.Equal(100d, Row(server, "Carts.SearchRadius").Maximum);
            Assert.Equal(20d, Row(server, "Placement.ForwardOffset").Maximum);
            Assert.EndsWith("maximum 20.", Row(server, "Placement.ForwardOffset").Help);
            // Cfg entries appear as rows with the "cfg:" prefix. Force Server Config offers On and
            // Off, sorted descending here so the order is fixed.
            Assert.Equal("Toggle", Row(server, "cfg:General/Enable Mod").Kind);
            Assert.Equal(new[] { "On", "Off" }, Row(server, "cfg:General/Force Server Config").AllowedValues.OrderByDescending(x => x));
            Assert.Contains(server.Warnings, w => w.StartsWith("Basements is not installed."));
            var warning = Assert.Single(server.CompatibilityWarnings);
            Assert.Equal(("TeleportEverything", "2.1.0"), (warning.ModName, warning.DetectedVersion));

            var player = View(Send(plugin, "Read", "Player", "r-1"));
            Assert.False(Row(player, "Carts.Teleport.Portals.Enabled").Enabled);
            Assert.StartsWith("Disabled by server: Portal cart transport is off.", Row(player, "Carts.Teleport.Portals.Enabled").DisabledReason);
            Assert.True(Row(player, "Carts.Teleport.Dungeons.Enabled").Enabled);
            Assert.Equal("KeyboardShortcut", Row(player, "cfg:Controls/Teleport Nearest Cart Hotkey").Kind);
            // The hotkey's value is in KeyboardShortcut's text form, main key first: "C +
            // LeftShift".
            Assert.Equal("C + LeftShift", Row(player, "cfg:Controls/Teleport Nearest Cart Hotkey").ValueYaml);

            var defaults = Send(plugin, "Defaults", "Server", "def-1");
            Assert.Equal("Ok", defaults.Status);
            var serverDefaults = DeserializePayload<ModuleConfigurationCandidate>(defaults.Payload);
            // Server defaults are the serialized YAML of a new CartServerPolicy, with Force Server
            // Config set to On.
            Assert.Equal(SerializePayload(new CartServerPolicy()), serverDefaults.Yaml);
            Assert.Equal("On", serverDefaults.Cfg["General/Force Server Config"]);
            var playerDefaults = DeserializePayload<ModuleConfigurationCandidate>(Send(plugin, "Defaults", "Player", "def-2").Payload);
            // Player defaults hold exactly two cfg entries, the hotkey and the diagnostics switch.
            Assert.Equal(new[] { "Controls/Teleport Nearest Cart Hotkey", "Diagnostics/Enable Cart Teleport Diagnostics" }, playerDefaults.Cfg.Keys.OrderBy(k => k));
        }

        [Fact]
        public void ValidateAndPreflightRejectBadDraftsAndStaleRevisions()
        {
            Host.Reset();
            StartNet(server: true);
            var plugin = Host.StartPlugin();
            var read = Send(plugin, "Read", "Server", "read-1");
            var good = View(read).Candidate;

            // Copies the good draft, including a new Cfg dictionary, so an edit never changes
            // good. Each call uses a new request id so no stored answer is reused. It returns
            // "Status: message", with the payload text when there is one.
            string Check(string operation, Action<ModuleConfigurationCandidate> edit, string revision = null)
            {
                var draft = new ModuleConfigurationCandidate { Yaml = good.Yaml, Cfg = new Dictionary<string, string>(good.Cfg) };
                edit(draft);
                var response = Send(plugin, operation, "Server", Guid.NewGuid().ToString("N"), revision ?? read.Revision, SerializePayload(draft));
                return response.Status + ": " + (response.Payload.Length > 0 ? DeserializePayload<string>(response.Payload) : "");
            }

            // 150 is outside the 0–100 range.
            Assert.Equal("Invalid: Carts.SearchRadius must be between 0 and 100.", Check("Validate", d => d.Yaml = ConfigurationFields.Set(d.Yaml, "Carts.SearchRadius", "150")));
            // An unknown top-level field is rejected.
            Assert.Equal("Invalid: Configuration payload is malformed or contains unknown fields.", Check("Validate", d => d.Yaml += "Extra: 1\n"));
            string scopeOnly = "Invalid: The complete configuration must include only this scope's supported settings.";
            // Dropping a server-scope cfg entry, or adding a player-scope one, breaks the rule
            // that a draft holds exactly this scope's settings.
            Assert.Equal(scopeOnly, Check("Preflight", d => d.Cfg.Remove("General/Enable Mod")));
            Assert.Equal(scopeOnly, Check("Validate", d => d.Cfg["Controls/Teleport Nearest Cart Hotkey"] = "C + LeftShift"));
            // Force Server Config accepts only On or Off.
            Assert.Equal("Invalid: Unsupported option.", Check("Validate", d => d.Cfg["General/Force Server Config"] = "5"));
            // 20 is the ForwardOffset maximum and passes, so the bound is inclusive.
            Assert.Equal("Ok: ", Check("Validate", d => d.Yaml = ConfigurationFields.Set(d.Yaml, "Placement.ForwardOffset", "20")));
            Assert.Equal("Ok: ", Check("Preflight", d => d.Cfg["General/Force Server Config"] = "Off"));
            // A revision that does not match the saved one gives Conflict.
            Assert.StartsWith("Conflict: Saved settings changed.", Check("Preflight", d => { }, "stale:1"));
        }

        [Fact]
        public void ApplyKeepsItsReceiptAndRefusesOutsideEditsAndRollsBackAFailedSave()
        {
            Host.Reset();
            var plugin = Host.StartPlugin();
            string playerYaml = Host.File("branomex.TeleportCarts.yml");
            var read = Send(plugin, "Read", "Player", "read-1");
            var draft = View(read).Candidate;
            draft.Yaml = ConfigurationFields.Set(draft.Yaml, "Carts.Teleport.Portals.Enabled", "false");
            draft.Cfg["Diagnostics/Enable Cart Teleport Diagnostics"] = "true";
            string payload = SerializePayload(draft);

            // The apply writes the YAML with its help comments and turns diagnostics on in memory.
            var applied = Send(plugin, "Apply", "Player", "apply-1", read.Revision, payload);
            Assert.Equal("Ok", applied.Status);
            Assert.Contains("    Portals:\n      # Bring carts through portals.\n      Enabled: false", File.ReadAllText(playerYaml));
            Assert.True(TeleportCartsPlugin.DiagnosticsEnabled);
            // The same request again is answered from its receipt, not applied against the new revision.
            var again = Send(plugin, "Apply", "Player", "apply-1", read.Revision, payload);
            Assert.Equal((applied.Status, applied.Revision), (again.Status, again.Revision));
            // Polling by the same id returns the stored answer.
            var polled = Send(plugin, "Poll", "Player", "apply-1");
            Assert.Equal((applied.Status, applied.Revision), (polled.Status, polled.Revision));
            // Reusing the id with a different payload is Invalid. Polling an id that was never
            // sent gives UnknownRequest.
            Assert.Equal("Invalid", Send(plugin, "Apply", "Player", "apply-1", read.Revision, payload.Replace("Enabled: false", "Enabled: true")).Status);
            Assert.Equal("UnknownRequest", Send(plugin, "Poll", "Player", "never-sent").Status);

            // The file is edited on disk after the draft was read: Conflict, and the edit stays.
            var read2 = Send(plugin, "Read", "Player", "read-2");
            // The file changes after read2, so read2's revision is stale.
            const string outside = "SchemaVersion: 1\nCarts:\n  Enabled: false\n";
            File.WriteAllText(playerYaml, outside);
            Assert.Equal("Conflict", Send(plugin, "Apply", "Player", "apply-2", read2.Revision, SerializePayload(View(read2).Candidate)).Status);
            Assert.Equal(outside, File.ReadAllText(playerYaml));
            // Afterwards the plug-in holds the outside edit, so Carts.Enabled is false.
            Assert.False(TeleportCartsPlugin.PlayerPreferences.Carts.Enabled);

            // The cfg file cannot be written (a folder took its name): files and memory roll back.
            var read3 = Send(plugin, "Read", "Player", "read-3");
            var draft3 = View(read3).Candidate;
            draft3.Yaml = ConfigurationFields.Set(draft3.Yaml, "Carts.Enabled", "true");
            draft3.Cfg["Diagnostics/Enable Cart Teleport Diagnostics"] = "false";
            string cfg = Host.File("branomex.TeleportCarts.cfg");
            // A directory with the cfg file's name makes the cfg write fail. It is removed right
            // after the call.
            File.Delete(cfg);
            Directory.CreateDirectory(cfg);
            var failed = Send(plugin, "Apply", "Player", "apply-3", read3.Revision, SerializePayload(draft3));
            Directory.Delete(cfg);
            // The result is Failed, and nothing from draft3 remains. The YAML is still the outside
            // text, Carts.Enabled is still false, diagnostics are still on from apply-1, and no
            // failed rollback is logged.
            Assert.Equal("Failed", failed.Status);
            Assert.Equal(outside, File.ReadAllText(playerYaml));
            Assert.False(TeleportCartsPlugin.Policy.PlayerPreferences.Carts.Enabled);
            Assert.True(TeleportCartsPlugin.DiagnosticsEnabled);
            Assert.DoesNotContain(Host.Log, l => l.Contains("rollback failed"));
        }

        [Fact]
        public void ServerAnswersAPeersRequestsAsAdminOnlyWhenZNetSaysSo()
        {
            Host.Reset();
            var net = StartNet(server: true);
            // toClient is the server's end of the link to peer "clientHost" (id 7), and atClient
            // plays the client's end.
            var toClient = new ZRpc("clientHost");
            var atClient = new ZRpc("server.host");
            ZRpc.Connect(toClient, atClient);
            net.m_peers.Add(new ZNetPeer(toClient, 7));
            var plugin = Host.StartPlugin();
            string serverYaml = Host.File("branomex.TeleportCarts.server.yml");
            string before = File.ReadAllText(serverYaml);

            var replies = new List<UiConfigResponse>();
            // Replies arrive on Channel + ".Reply" as a Packet whose Message is the response text.
            atClient.Register<string>(Channel + ".Reply", (_, wire) => replies.Add(ReadResponse(DeserializePayload<Packet>(wire).Message)));
            var synced = new List<string>();
            // The client end records what arrives on the ConfigSync RPC and first sends one
            // message on it. The last synced message is checked at the end.
            atClient.Register<string>("branomex.TeleportCarts ConfigSync", (_, message) => synced.Add(message));
            atClient.Invoke("branomex.TeleportCarts ConfigSync", "hello\n0.3.0\n0.3.0");
            // Sends a request with a new token, runs one frame, and returns the newest reply, or
            // null if none came.
            UiConfigResponse Remote(string operation, string scope, string id, string revision = "", string payload = "")
            {
                int count = replies.Count;
                atClient.Invoke(Channel, SerializePayload(new Packet { Token = Guid.NewGuid().ToString("N"), Message = Request(operation, scope, id, revision, payload) }));
                EngineLoop.Tick();
                return replies.Count > count ? replies[^1] : null;
            }

            var read = Remote("Read", "Server", "r-1");
            Assert.Equal("Ok", read.Status);
            // A peer that is not an admin may read the server scope but not edit it. Defaults,
            // Validate and Apply are Denied, and the file stays as it was.
            Assert.False(View(read).CanEdit);
            var draft = View(read).Candidate;
            draft.Yaml = ConfigurationFields.Set(draft.Yaml, "Carts.SearchRadius", "30");
            string payload = SerializePayload(draft);
            Assert.Equal("Denied", Remote("Defaults", "Server", "d-1").Status);
            Assert.Equal("Denied", Remote("Validate", "Server", "v-1", read.Revision, payload).Status);
            Assert.Equal("Denied", Remote("Apply", "Server", "a-1", read.Revision, payload).Status);
            Assert.Equal(before, File.ReadAllText(serverYaml));
            // A peer's Player-scope read gets no reply at all.
            Assert.Null(Remote("Read", "Player", "p-1"));

            // Once the peer's host name is on the admin list it may edit. Apply with the first
            // read's revision still succeeds because nothing changed in between.
            net.m_adminList.Add("clientHost");
            Assert.True(View(Remote("Read", "Server", "r-2")).CanEdit);
            Assert.Equal("Ok", Remote("Apply", "Server", "a-2", read.Revision, payload).Status);
            Assert.Contains("SearchRadius: 30", File.ReadAllText(serverYaml));
            Assert.Equal(30f, TeleportCartsPlugin.ServerPolicy.Carts.SearchRadius);
            // The new policy is republished to the peer through the synced value.
            Assert.Contains("custom\tYamlPolicy\t", synced[^1]);
            Assert.Contains("SearchRadius: 30", synced[^1]);
        }

        [Fact]
        public void ClientForwardsServerScopeAndAnswersPendingUntilTheReplyArrives()
        {
            Host.Reset();
            var net = StartNet(server: false);
            var plugin = Host.StartPlugin();
            // With no peer connected, the client denies the server scope but answers its own
            // Player scope.
            Assert.Equal("Denied", Send(plugin, "Read", "Server", "c-0").Status);
            Assert.Equal("Ok", Send(plugin, "Read", "Player", "c-p").Status);

            // toServer is the client's link to the server, and atServer records the packets the
            // client sends on Channel.
            var toServer = new ZRpc("server.host");
            var atServer = new ZRpc("clientHost");
            ZRpc.Connect(toServer, atServer);
            net.m_peers.Add(new ZNetPeer(toServer, 1));
            var received = new List<Packet>();
            atServer.Register<string>(Channel, (_, wire) => received.Add(DeserializePayload<Packet>(wire)));
            // Sends an Ok answer for c-1, under the given token, back to the client.
            void Reply(string token, string revision)
            {
                var response = new UiConfigResponse { RequestId = "c-1", Status = "Ok", Revision = revision, Payload = "Saved." };
                atServer.Invoke(Channel + ".Reply", SerializePayload(new Packet { Token = token, Message = WriteResponse(response) }));
            }

            string request = Request("Read", "Server", "c-1");
            // The first answer is Pending. The packet leaves only after a tick and carries the
            // request text unchanged.
            Assert.Equal("Pending", ReadResponse(plugin.HandleUiConfigRequestV1(request)).Status);
            EngineLoop.Tick();
            var packet = Assert.Single(received);
            Assert.Equal(request, packet.Message);
            Assert.Equal("Pending", Send(plugin, "Poll", "Server", "c-1").Status);

            Reply(new string('0', 32), "forged:1"); // not this request's token: ignored
            EngineLoop.Tick();
            Assert.Equal("Pending", Send(plugin, "Poll", "Server", "c-1").Status);
            // Even with the right token the answer stays Pending until a tick delivers the reply.
            // Then Poll returns the server's revision.
            Reply(packet.Token, "server:4");
            Assert.Equal("Pending", Send(plugin, "Poll", "Server", "c-1").Status);
            EngineLoop.Tick();
            var done = Send(plugin, "Poll", "Server", "c-1");
            Assert.Equal(("Ok", "server:4"), (done.Status, done.Revision));
            // The same request again is answered from the stored reply, not sent again.
            Assert.Equal("server:4", ReadResponse(plugin.HandleUiConfigRequestV1(request)).Revision);
            EngineLoop.Tick();
            Assert.Single(received);
        }

        private static ZNet StartNet(bool server)
        {
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isServer = server;
            return net;
        }

        private static string Request(string operation, string scope, string id, string revision = "", string payload = "") =>
            WriteRequest(new UiConfigRequest { Operation = operation, Scope = scope, RequestId = id, Revision = revision, Payload = payload });

        /// <summary>
        /// Synchronous: HandleUiConfigRequestV1 returns the response text in the same call.
        /// </summary>
        private static UiConfigResponse Send(TeleportCartsPlugin plugin, string operation, string scope, string id, string revision = "", string payload = "") =>
            ReadResponse(plugin.HandleUiConfigRequestV1(Request(operation, scope, id, revision, payload)));

        private static ModuleConfigurationView View(UiConfigResponse response) =>
            DeserializePayload<ModuleConfigurationView>(response.Payload);

        /// <summary>
        /// Assert.Single fails the test when no row, or more than one row, has this id.
        /// </summary>
        private static ConfigurationDescriptor Row(ModuleConfigurationView view, string id) =>
            Assert.Single(view.Descriptors, d => d.StableId == id);
    }
}
