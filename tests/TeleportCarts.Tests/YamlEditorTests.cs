/*
 * J17 and J18: the YAML editor opened from the configuration manager's button, edited, saved and
 * discarded through the window's own buttons (clicked with GUI.Click while frames run); an admin
 * client saving the host's server YAML over the network. Then the rules they rest on: what a client
 * may edit while the host answers and a refused non-admin.
 * The test plays the other end of the network in the channel's wire format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Branomex.Shared.YamlEditor;
using ServerSync;
using UnityEngine;
using Xunit;

namespace TeleportCarts.Tests
{
    /// <summary>
    /// The tests drive the editor only through queued GUI clicks and frame runs, and play the far
    /// network end with a pair of connected ZRpc endpoints; each test starts from Host.Reset.
    /// </summary>
    public class YamlEditorTests
    {
        /// <summary>
        /// Requests go to Channel + ".Fetch" and Channel + ".Save", and answers come back on
        /// Channel + ".Reply": first line the request token, second the status (ok, invalid,
        /// denied), then the payload, as in "t1\nok\n" followed by the YAML.
        /// </summary>
        private const string Channel = "branomex.TeleportCarts.YamlEditor.server";

        [Fact]
        public void ButtonOpensEditorWhoseSaveAndDiscardWriteOrKeepThePlayerYaml()
        {
            Host.Reset();
            Player player = PortalWorld();
            var plugin = Host.StartPlugin();
            Action<ConfigEntryBase> drawer = Drawer(plugin, out ConfigEntryBase entry);
            // Drawing the entry without a queued click only shows the button, so the window stays
            // closed.
            drawer(entry);
            Assert.False(YamlEditorRegistry.IsOpen);

            Open(drawer, entry);
            YamlEditorState state = YamlEditorRegistry.State;
            Assert.Equal(Read(Host.ServerYamlFile), state.Buffers["server"]);
            Assert.Equal(Read(Host.PlayerYamlFile), state.Buffers["player"]);
            // On the host every registered document, server and player alike, is editable.
            Assert.True(YamlEditorRegistry.Documents.All(state.IsEditable));
            // While the window is open the hotkey does nothing; after the last Discard the same
            // press teleports.
            Host.PressHotkey();
            Assert.False(player.IsTeleporting());

            string before = Read(Host.PlayerYamlFile);
            // A null Teleport value fails validation, and the Save after it leaves both the window
            // and the file as they were.
            state.Buffers["player"] = "Carts:\n  Teleport: ~\n";
            // One frame lets validation see the changed buffer before Save is clicked.
            EngineLoop.Tick();
            Assert.True(state.HasErrors);
            Click("Save");
            Assert.True(YamlEditorRegistry.IsOpen);
            Assert.Equal(before, Read(Host.PlayerYamlFile));

            string edited = Host.PlayerYaml(dungeons: false);
            state.Buffers["player"] = edited;
            EngineLoop.Tick();
            Click("Save");
            Assert.False(YamlEditorRegistry.IsOpen);
            Assert.Equal(edited, Read(Host.PlayerYamlFile));
            // The reload of the saved file may come a few frames later, so the dungeon check is
            // polled for up to three ticks.
            Assert.True(Host.TickUntil(() => !TeleportCartsPlugin.Policy.IsTransitionEnabled(CartTransitionKind.Dungeon, false), 3));

            Open(drawer, entry);
            // View choices are written to PlayerPrefs as they are made, so Discard drops the
            // buffer edit but keeps them.
            Click("A+");
            Click("Full screen");
            GUI.Slide(55f);
            EngineLoop.Tick();
            // The font size after one A+ is kept here so the next session can be checked against
            // it plus one.
            int size = Pref("FontSize");
            Assert.Equal(1, Pref("Maximized"));
            Assert.Equal(55, Pref("Opacity"));
            YamlEditorRegistry.State.Buffers["player"] = Host.PlayerYaml();
            Click("Discard");
            Assert.False(YamlEditorRegistry.IsOpen);
            Assert.Equal(edited, Read(Host.PlayerYamlFile));

            // The next session starts from the kept choices: one more step, and back to windowed.
            Open(drawer, entry);
            Click("A+");
            Click("Windowed");
            Assert.Equal(size + 1, Pref("FontSize"));
            // Reading with a fallback of 1 makes sure the 0 was really written and is not just the
            // default of a missing key.
            Assert.Equal(0, Pref("Maximized", 1));
            Click("Discard");
            // EngineLoop.Exceptions gathers whatever the frames threw, so the session must have
            // run without one.
            Assert.Empty(EngineLoop.Exceptions);
            Host.PressHotkey();
            Assert.True(player.IsTeleporting());
        }

        [Fact]
        public void AdminClientSavesServerYamlOnTheHostWhichReloadsAndRepublishes()
        {
            Host.Reset();
            var replies = new List<string>();
            var heard = new List<string>();
            ZRpc client = HostWith("admin1", admin: true, replies, heard);
            Host.StartPlugin();
            // The sync hello, carrying the mod version twice, is sent before any editor request.
            Send(client, Host.SyncRpc, "hello\n" + TeleportCartsPlugin.ModVersion + "\n" + TeleportCartsPlugin.ModVersion);

            Send(client, Channel + ".Fetch", "t1");
            Assert.Equal("t1\nok\n" + Read(Host.ServerYamlFile), replies.Last());
            Send(client, Channel + ".Save", "t2\n" + Host.ServerYaml(25));
            // An accepted save answers with an empty payload after "ok".
            Assert.Equal("t2\nok\n", replies.Last());
            Assert.Equal(Host.ServerYaml(25), Read(Host.ServerYamlFile));
            Assert.Equal(25f, TeleportCartsPlugin.Policy.SearchRadius);
            // After the save the host pushes the new values over the sync RPC, and the test client
            // records them in heard.
            Assert.Contains("SearchRadius: 25", heard.Last());

            // A radius of 0 is refused with "invalid" and the path of the failing key, while the
            // file, the policy and the last published values all stay at 25.
            Send(client, Channel + ".Save", "t3\n" + Host.ServerYaml(0));
            Assert.StartsWith("t3\ninvalid\nCarts.SearchRadius", replies.Last());
            Assert.Equal(Host.ServerYaml(25), Read(Host.ServerYamlFile));
            Assert.Equal(25f, TeleportCartsPlugin.Policy.SearchRadius);
            Assert.Contains("SearchRadius: 25", heard.Last());
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void HostRefusesFetchAndSaveFromAPlayerWhoIsNoAdmin()
        {
            Host.Reset();
            var replies = new List<string>();
            ZRpc client = HostWith("player1", admin: false, replies, new List<string>());
            Host.StartPlugin();
            string kept = Read(Host.ServerYamlFile);

            Send(client, Channel + ".Fetch", "t1");
            Send(client, Channel + ".Save", "t2\n" + Host.ServerYaml(25));
            // Only the token and status lines of each reply are compared, so any reason text after
            // them is not checked.
            Assert.Equal(new[] { "t1\ndenied", "t2\ndenied" }, replies.Select(r => string.Join("\n", r.Split('\n').Take(2))));
            Assert.Equal(kept, Read(Host.ServerYamlFile));
            // The refused save leaves the radius at the 10 the reset host starts with.
            Assert.Equal(10f, TeleportCartsPlugin.Policy.SearchRadius);
        }

        /// <summary>On a client the server document waits for the host's answer: read-only while
        /// loading and after a refusal, editable once fetched; a refused save stays open with its
        /// error, an accepted one closes.</summary>
        [Fact]
        public void ClientEditsTheServerDocumentOnlyAfterTheHostSentIt()
        {
            Host.Reset();
            // Here the plug-in is a client; the peer named "server" is its link to the host, which
            // the test plays.
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isServer = false;
            var local = new ZRpc("server");
            var host = new ZRpc("client1");
            ZRpc.Connect(local, host);
            net.m_peers.Add(new ZNetPeer(local, 1L));
            var saved = new List<string>();
            // Both handlers read answer when they are called, so each later assignment sets the
            // host's next reply.
            string answer = "denied\nnot an admin";
            host.Register<string>(Channel + ".Fetch", (_, token) => host.Invoke(Channel + ".Reply", token + "\n" + answer));
            // Each save is recorded, and its reply carries the save's own token, the first line of
            // the wire.
            host.Register<string>(Channel + ".Save", (_, wire) => { saved.Add(wire); host.Invoke(Channel + ".Reply", wire.Split('\n')[0] + "\n" + answer); });
            var plugin = Host.StartPlugin();
            // A "values" sync message gives the client the host's YamlPolicy text, TOML-escaped,
            // with a radius of 42.
            Send(host, Host.SyncRpc, "values\n0.3.0\n0.3.0\n0\ncustom\tYamlPolicy\t" + TomlTypeConverter.ConvertToString(Host.ServerYaml(42), typeof(string)));
            Assert.Equal(42f, TeleportCartsPlugin.Policy.SearchRadius);
            Action<ConfigEntryBase> drawer = Drawer(plugin, out ConfigEntryBase entry);
            YamlDocument server = YamlEditorRegistry.Documents.Single(d => d.Id == "server");

            // The click is consumed by the drawer call, but no frames run yet, so the server
            // document is still waiting for its fetch.
            GUI.Click("Open YAML Editor");
            drawer(entry);
            YamlEditorState state = YamlEditorRegistry.State;
            Assert.False(state.IsEditable(server));
            Assert.Equal("loading from the server", state.ReadOnlyReason(server));
            // Two frames let the fetch reach the host and its refusal come back.
            EngineLoop.Run(2);
            Assert.False(state.IsEditable(server));
            Assert.Equal("only the server host can edit the server policy", state.ReadOnlyReason(server));
            Assert.True(state.IsEditable(YamlEditorRegistry.Documents.Single(d => d.Id == "player")));
            Click("Discard");

            // The answer is set before opening, so the fetch made on open returns the YAML and the
            // document becomes editable.
            answer = "ok\n" + Host.ServerYaml(42);
            Open(drawer, entry);
            state = YamlEditorRegistry.State;
            Assert.True(state.IsEditable(server));
            Assert.Equal(Host.ServerYaml(42), state.Buffers["server"]);
            state.Buffers["server"] = Host.ServerYaml(30);
            // The host refuses the next save with a reason, which the editor shows in SaveErrors
            // after the document's name.
            answer = "invalid\nthe disk is full";
            EngineLoop.Tick();
            Click("Save");
            // Exactly one save reached the host, and it carried the edited buffer.
            Assert.EndsWith("\n" + Host.ServerYaml(30), saved.Single());
            Assert.Equal("The server did not save " + server.DisplayName + ": the disk is full", state.SaveErrors.Single());
            Assert.True(YamlEditorRegistry.IsOpen);
            Assert.False(state.IsSaving);
            // After the refusal the window is not saving any more, so a second Save goes out and
            // "ok" closes it.
            answer = "ok\n";
            Click("Save");
            Assert.False(YamlEditorRegistry.IsOpen);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>A host world: linked portals, the local player hovering one, a free cart beside it.</summary>
        private static Player PortalWorld()
        {
            // ZNet and ZNetScene are added on one object before the player, cart and portals are
            // made.
            var world = new GameObject("world");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            ZInput.Initialize();
            var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") }.AddComponent<Player>();
            player.SetLocalPlayer();
            var cart = new GameObject("Cart") { layer = LayerMask.NameToLayer("vehicle") };
            // The cart stands 2 units behind the origin and portal A 2 units in front, while
            // portal B is far off at (100, 0, 100).
            cart.transform.position = new Vector3(0f, 0f, -2f);
            cart.AddComponent<BoxCollider>().size = new Vector3(1.4f, 1.2f, 2f);
            cart.AddComponent<Container>();
            cart.AddComponent<Vagon>();
            var a = new GameObject("PortalA").AddComponent<TeleportWorld>();
            var b = new GameObject("PortalB").AddComponent<TeleportWorld>();
            a.transform.position = new Vector3(0f, 0f, 2f);
            b.transform.position = new Vector3(100f, 0f, 100f);
            (a.m_target, b.m_target, player.m_hovering) = (b, a, a.gameObject);
            return player;
        }

        /// <summary>The plug-in is the host; the test plays a client peer named name.</summary>
        private static ZRpc HostWith(string name, bool admin, List<string> replies, List<string> heard)
        {
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            // local is the host's view of the peer and carries the client's name, which the admin
            // list is matched against; the returned endpoint is the one the test sends from.
            var local = new ZRpc(name);
            var client = new ZRpc("host");
            ZRpc.Connect(local, client);
            net.m_peers.Add(new ZNetPeer(local, 2L));
            if (admin) net.m_adminList.Add(name);
            // Editor replies and sync messages from the host are collected in separate lists for
            // the asserts.
            client.Register<string>(Channel + ".Reply", (_, wire) => replies.Add(wire));
            client.Register<string>(Host.SyncRpc, (_, wire) => heard.Add(wire));
            return client;
        }

        private static Action<ConfigEntryBase> Drawer(TeleportCartsPlugin plugin, out ConfigEntryBase entry)
        {
            // The drawer comes from the single ConfigurationManagerAttributes tag on the "Teleport
            // Rules" entry; Single throws if there is not exactly one.
            entry = plugin.Config[new ConfigDefinition("Advanced Configuration", "Teleport Rules")];
            return entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().CustomDrawer;
        }

        /// <summary>Clicks the configuration manager's button, then lets the window draw.</summary>
        private static void Open(Action<ConfigEntryBase> drawer, ConfigEntryBase entry)
        {
            GUI.Click("Open YAML Editor");
            drawer(entry);
            Assert.True(YamlEditorRegistry.IsOpen);
            // Two frames let the window draw and, on a client, send and answer its fetch.
            EngineLoop.Run(2);
        }

        /// <summary>Clicks a window button during the next frame; a frame more applies deferred choices.</summary>
        private static void Click(string label)
        {
            GUI.Click(label);
            EngineLoop.Run(2);
        }

        private static void Send(ZRpc from, string name, string wire)
        {
            from.Invoke(name, wire);
            // Two frames let the receiver handle the call and let any reply come back.
            EngineLoop.Run(2);
        }

        /// <summary>
        /// Host.File turns the name into the file's path in the test host.
        /// </summary>
        private static string Read(string name) => File.ReadAllText(Host.File(name));

        /// <summary>The window's view choice kept in PlayerPrefs under its key.</summary>
        private static int Pref(string name, int otherwise = 0) => PlayerPrefs.GetInt("Branomex.YamlEditor." + name, otherwise);
    }
}
