/*
 * J2-J11: carts travelling with the local player on the stand-in game. Each test builds the world
 * as a host would (player, cart, two linked portals, a dungeon door), starts the plug-in, walks
 * into a portal, uses a door or presses the hotkey, and ticks frames until the player arrives.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TeleportCreatures;
using UnityEngine;
using Xunit;

namespace TeleportCarts.Tests
{
    /// <summary>
    /// Start reassigns every field below after Host.Reset, so each test, and each repeated Start
    /// inside a test, works on objects it built itself. The helpers read these fields, so they can
    /// only run after Start.
    /// </summary>
    public class CartTests
    {
        /// <summary>
        /// Default cfg for Start. The tests that look for outcome lines with Logged start with it,
        /// or with a cfg that begins with it.
        /// </summary>
        private const string Diagnostics = "[Diagnostics]\nEnable Cart Teleport Diagnostics = true\n";
        /// <summary>
        /// Where NewCart puts the cart, 2 m behind the player. A cart still near this point after a
        /// trip was left behind.
        /// </summary>
        private static readonly Vector3 Source = new Vector3(0, 0, -2);
        /// <summary>
        /// One metre past portal B at (100, 0, 100) along +Z. J2 expects the cart here raised 0.4
        /// m, J5 expects the player here, and J11 makes the new player here.
        /// </summary>
        private static readonly Vector3 Exit = new Vector3(100, 0, 101);
        private Player _player;
        private Vagon _cart;
        private TeleportWorld _portal, _exit;
        private Teleport _door;
        private ZNetScene _scene;
        private TeleportCartsPlugin _plugin;

        // The whole world: a player at the origin facing +Z, a cart 2 m behind, portal A 2 m ahead
        // linked to portal B far away, and a door whose target point lies inside a dungeon.
        private void Start(string cfg = Diagnostics, string serverYaml = null, params string[] plugins)
        {
            Host.Reset();
            // Each guid is entered in Chainloader.PluginInfos as an installed plug-in at version
            // 1.0.0. J3 passes the Basements guid this way.
            foreach (var guid in plugins)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            // Both files are written before Host.StartPlugin at the end of Start, so they are on
            // disk when the plug-in starts. Without serverYaml no server file is written.
            File.WriteAllText(Host.File("branomex.TeleportCarts.cfg"), cfg);
            if (serverYaml != null) File.WriteAllText(Host.File("branomex.TeleportCarts.server.yml"), serverYaml);
            var world = new GameObject("world");
            world.AddComponent<ZNet>();
            _scene = world.AddComponent<ZNetScene>();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<MessageHud>();
            world.AddComponent<EnvMan>();
            // Use is bound to E, which UseDoor presses. Sit is bound to C, which J6 checks against
            // the Shift+C hotkey.
            ZInput.Initialize();
            ZInput.instance.AddButton("Use", KeyCode.E);
            ZInput.instance.AddButton("Sit", KeyCode.C);
            _player = NewPlayer(Vector3.zero);
            _cart = NewCart(Source);
            _portal = NewPortal("PortalA", new Vector3(0, 0, 2));
            _exit = NewPortal("PortalB", new Vector3(100, 0, 100));
            // Portal A targets B and B targets A.
            _portal.m_target = _exit;
            _exit.m_target = _portal;
            var inside = new GameObject("inside");
            // The door's target point is 300 m out along +Z. J3 knows that a cart followed through
            // the door when its z is above 299.
            inside.transform.position = new Vector3(0, 0, 300);
            _door = new GameObject("door").AddComponent<Teleport>();
            _door.m_targetPoint = inside.transform;
            _plugin = Host.StartPlugin();
        }

        private static Player NewPlayer(Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
            var player = go.AddComponent<Player>();
            player.m_playerName = "Tester";
            player.SetLocalPlayer();
            return player;
        }

        private static Vagon NewCart(Vector3 at)
        {
            var go = new GameObject("Cart");
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            // With size y 1.2 and center y 0.6, the box spans 0 to 1.2 m above the cart's
            // position. J5's clearance log reports this as cartHeight=1.2.
            box.size = new Vector3(1.4f, 1.2f, 2f);
            box.center = new Vector3(0, 0.6f, 0);
            go.AddComponent<Container>();
            return go.AddComponent<Vagon>();
        }

        private static TeleportWorld NewPortal(string name, Vector3 at)
        {
            var portal = new GameObject(name).AddComponent<TeleportWorld>();
            portal.transform.position = at;
            var trigger = new GameObject("trigger");
            // worldPositionStays false keeps the trigger's local position at zero, so the trigger
            // sits on the portal. WalkIntoPortal finds it with GetComponentInChildren.
            trigger.transform.SetParent(portal.transform, false);
            trigger.AddComponent<BoxCollider>().isTrigger = true;
            trigger.AddComponent<TeleportWorldTrigger>();
            return portal;
        }

        /// <summary>
        /// Every switch defaults to true. C# writes the bools as True or False, and the doubled
        /// braces come out single. So ServerYaml(portals: false) gives the line "  Teleport:
        /// {Portals: {Enabled: False}, Dungeons: {Enabled: True}, Basements: {Enabled: True}}".
        /// </summary>
        private static string ServerYaml(bool portals = true, bool dungeons = true, bool basements = true, bool mounts = true, bool allies = true)
            => "SchemaVersion: 1\nCarts:\n  Enabled: true\n"
                + $"  PulledByCreatures: {{Mounts: {mounts}, Allies: {allies}}}\n"
                + $"  Teleport: {{Portals: {{Enabled: {portals}}}, Dungeons: {{Enabled: {dungeons}}}, Basements: {{Enabled: {basements}}}}}\n"
                + "Placement: {ForwardOffset: 0.8, ReattachRadius: 15}\n";

        /// <summary>
        /// Calls the trigger's OnTriggerEnter directly with the player's collider instead of moving
        /// the player, so the portal reacts within this call. With no argument, portal A's trigger
        /// is used.
        /// </summary>
        private void WalkIntoPortal(TeleportWorld portal = null)
            => (portal ?? _portal).GetComponentInChildren<TeleportWorldTrigger>().OnTriggerEnter(_player.GetComponent<Collider>());

        /// <summary>
        /// Hovers the door, holds E (the Use button) for exactly one tick, then releases it.
        /// </summary>
        private void UseDoor()
        {
            _player.m_hovering = _door.gameObject;
            Input.PressKey(KeyCode.E);
            EngineLoop.Tick();
            Input.ReleaseAll();
        }

        // The stand-in's teleport takes 2 s (100 frames) before the player is moved.
        private static void Arrive() => EngineLoop.Run(120);

        private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault().text;

        /// <summary>
        /// A substring match over every log line, so a fragment such as
        /// "outcome=reattached-to-mount" is enough.
        /// </summary>
        private static bool Logged(string text) => Host.Log.Any(l => l.Contains(text));

        // A tamed creature pulling its own cart; with TeleportCreatures running, it may travel.
        private static (Character puller, Vagon cart) Puller(Vector3 at)
        {
            // The cart is placed 2 m behind the creature on -Z and attached to it. J8 expects it
            // back at that offset, 0.4 m up, after the trip.
            var go = new GameObject("Lox");
            go.transform.position = at;
            var puller = go.AddComponent<Character>();
            puller.m_tamed = true;
            var cart = NewCart(at + new Vector3(0, 0, -2));
            cart.AttachTo(go);
            return (puller, cart);
        }

        private static TeleportCreaturesPlugin StartTeleportCreatures()
        {
            var creatures = new GameObject("TeleportCreatures").AddComponent<TeleportCreaturesPlugin>();
            // Registering the component's Info under the TeleportCreatures guid makes it count as
            // installed. Tests then add pullers to its m_inTransport set.
            Chainloader.PluginInfos["branomex.TeleportCreatures"] = creatures.Info;
            return creatures;
        }

        /// <summary>
        /// Uses straight-line distance with a default tolerance of 5 cm.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.05f)
            => Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void J2_AttachedCartGoesThroughPortalWaitsForTheAreaAndIsHitchedAgain()
        {
            Start();
            _cart.AttachTo(_player.gameObject);
            // The target area is not ready, so the cart cannot follow yet; the "deferred" outcome
            // line records this.
            _scene.m_areaReady = false;
            WalkIntoPortal();
            Assert.True(_player.IsTeleporting());
            // The cart is unhitched as soon as the trip starts.
            Assert.False(_cart.IsAttached());
            Arrive();
            // After 120 frames the player has arrived, but the cart still stands at Source because
            // the area is not ready.
            AssertNear(Source, _cart.transform.position);
            // Once the area is ready, five frames are enough to move the cart, end the teleport
            // and hitch the cart again.
            _scene.m_areaReady = true;
            EngineLoop.Run(5);
            Assert.False(_player.IsTeleporting());
            // The cart lands at Exit raised 0.4 m, which is (100, 0.4, 101). The next check needs
            // the player beyond z 102, ahead of it.
            AssertNear(Exit + Vector3.up * 0.4f, _cart.transform.position);
            Assert.True(_player.transform.position.z > Exit.z + 1f, "player pushed forward");
            Assert.True(_cart.IsAttached(_player));
            Assert.True(Logged("outcome=deferred transition=Portal"));
            Assert.True(Logged("outcome=reattached transition=Portal"));
        }

        [Fact]
        public void J3_DungeonEntranceIsDungeonOrBasementAndTheBasementsSwitchDecides()
        {
            // Without the Basements mod a basement environment is an ordinary dungeon.
            Start();
            // Set after Start, which adds a new EnvMan. With no Basements guid registered, this
            // environment is logged as a Dungeon transition.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Basement" };
            _cart.AttachTo(_player.gameObject);
            UseDoor();
            Arrive();
            Assert.True(Logged("outcome=deferred transition=Dungeon"));
            Assert.True(_cart.IsAttached(_player));
            // The cart follows through the door to its target point (0, 0, 300), raised 0.4 m.
            AssertNear(new Vector3(0, 0.4f, 300), _cart.transform.position);

            // Each pass restarts the world with the Basements guid registered and the Basements
            // switch on or off. With the switch on, the cart is deferred as a Basement transition
            // and ends past z 299. With it off, the cart is skipped by policy and stays behind.
            foreach (var basements in new[] { true, false })
            {
                Start(Diagnostics, ServerYaml(basements: basements), "com.rolopogo.Basement");
                EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Basement" };
                _cart.AttachTo(_player.gameObject);
                UseDoor();
                Arrive();
                Assert.Equal(basements, Logged("outcome=deferred transition=Basement"));
                Assert.Equal(!basements, Logged("outcome=skipped-policy transition=Basement"));
                Assert.Equal(basements, _cart.transform.position.z > 299f);
            }
        }

        [Fact]
        public void J4_CargoThatMayNotTravelStopsThePortalUnlessItAllowsAllItems()
        {
            Start();
            _cart.AttachTo(_player.gameObject);
            // Cargo marked not teleportable makes the portal refuse the player, and the last
            // message is the game's own $msg_noteleport token.
            _cart.m_container.m_inventory.AddItem("CopperOre", teleportable: false);
            WalkIntoPortal();
            Assert.False(_player.IsTeleporting());
            Assert.Equal("$msg_noteleport", LastMessage);

            // With m_allowAllItems the same portal lets the player and the loaded cart through,
            // and the cart is hitched again beyond z 100.
            _portal.m_allowAllItems = true;
            WalkIntoPortal();
            Assert.True(_player.IsTeleporting());
            Arrive();
            Assert.True(_cart.IsAttached(_player));
            Assert.True(_cart.transform.position.z > 100f);
        }

        [Fact]
        public void J5_LowCeilingAtTheTargetLeavesTheCartBehind()
        {
            Start();
            var ceiling = new GameObject("ceiling");
            // The slab's underside is 1.1 − 0.1 = 1.0 m high over x 97–103 and z 99–105, around
            // the exit. The log reports availableHeight=1 against the box height of 1.2.
            ceiling.transform.position = new Vector3(100, 1.1f, 102);
            ceiling.AddComponent<BoxCollider>().size = new Vector3(6, 0.2f, 6);
            _cart.AttachTo(_player.gameObject);
            WalkIntoPortal();
            Assert.True(_player.IsTeleporting());
            // Clearance is checked when the player enters, so the warning and the message exist
            // before Arrive.
            Assert.True(Logged("[Warning:TeleportCarts] cart-transition outcome=blocked-clearance transition=Portal"));
            Assert.True(Logged("availableHeight=1 cartHeight=1.2"));
            Assert.Equal("The ceiling is too low for the cart. You travel without it.", LastMessage);
            // The player still goes and lands at Exit, while the cart keeps its place at Source.
            Arrive();
            AssertNear(Exit, _player.transform.position);
            AssertNear(Source, _cart.transform.position);
        }

        [Fact]
        public void J6_HotkeySendsTheNearestFreeCartRefusesAndUsesTheTargetPortalPicker()
        {
            Start();
            // The hotkey acts on the hovered portal. Nothing is hitched here, so the hotkey picks
            // the nearest free cart, which is _cart at 2 m.
            _player.m_hovering = _portal.gameObject;

            // Refusals, each with its localized message; the player stays.
            _cart.m_container.m_inventory.AddItem("CopperOre", teleportable: false);
            Host.PressHotkey();
            Assert.Equal("The cart carries items that cannot go through a portal.", LastMessage);
            _cart.m_container.m_inventory.RemoveAll();
            // The global key noportals gives its own refusal.
            ZoneSystem.instance.m_globalKeys.Add("noportals");
            Host.PressHotkey();
            Assert.Equal("Teleporting is not possible right now.", LastMessage);
            ZoneSystem.instance.m_globalKeys.Clear();
            // A second cart at (0, 0, 3.8) leads to the no-room refusal. At 3.8 m it is farther
            // than _cart at 2 m, so _cart is still the nearest.
            var blocker = NewCart(new Vector3(0, 0, 3.8f));
            Host.PressHotkey();
            Assert.Equal("There is no room to place the cart on the other side.", LastMessage);
            Object.Destroy(blocker.gameObject);
            Assert.False(_player.IsTeleporting());
            // A portal that refuses the player's own ore leaves the cart out of the next trip.
            _player.m_inventory.AddItem("CopperOre", teleportable: false);
            Host.PressHotkey();
            Assert.Equal("$msg_noteleport", LastMessage);
            _player.m_inventory.RemoveAll();
            UseDoor();
            Arrive();
            AssertNear(Source, _cart.transform.position);
            // The door trip moved the player toward (0, 0, 300). It is put back at the origin and
            // hovers portal A again for the key checks.
            _player.transform.position = Vector3.zero;
            _player.m_hovering = _portal.gameObject;

            // C alone is the game's Sit; with Shift it is the hotkey, and Sit reads as unpressed.
            Input.PressKey(KeyCode.C);
            EngineLoop.Tick();
            // C alone still reads as the game's Sit.
            Assert.True(ZInput.GetButtonDown("Sit"));
            Input.ReleaseAll();
            // A release and an empty tick come first, so the next press counts as a new key-down.
            EngineLoop.Tick();
            Input.PressKey(KeyCode.LeftShift);
            Input.PressKey(KeyCode.C);
            EngineLoop.Tick();
            // Shift+C starts the trip, and in that frame Sit sees neither a press nor a held
            // button.
            Assert.True(_player.IsTeleporting());
            Assert.False(ZInput.GetButtonDown("Sit"));
            Assert.False(ZInput.GetButton("Sit"));
            Input.ReleaseAll();
            Arrive();
            // A hotkey cart travels free, not hitched, and must land ahead of the player on +Z and
            // within 5 m.
            Assert.False(_cart.IsAttached());
            var ahead = _cart.transform.position - _player.transform.position;
            Assert.True(ahead.z > 1f && ahead.magnitude < 5f, $"cart ahead of the player: {ahead}");

            // With TargetPortal, the hotkey opens its picker; the pick brings the cart.
            Chainloader.PluginInfos["org.bepinex.plugins.targetportal"] = new PluginInfo { Metadata = new BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.0.0") };
            // PortalC at (-100, 0, -100) gets no m_target and is reached only through the picker.
            var third = NewPortal("PortalC", new Vector3(-100, 0, -100));
            // After the last trip the player stands at portal B, so B is hovered.
            _player.m_hovering = _exit.gameObject;
            Host.PressHotkey();
            // With the TargetPortal guid registered, the hotkey opens the picker instead of
            // teleporting. PickTarget then sends the player and the cart, and the cart ends within
            // 5 m of PortalC.
            Assert.True(TargetPortal.Map.Teleporting);
            Assert.False(_player.IsTeleporting());
            TargetPortal.Map.PickTarget(third);
            Arrive();
            Assert.True(Vector3.Distance(_cart.transform.position, third.transform.position) < 5f, $"cart at {_cart.transform.position}");

            // A keypad Enter hotkey hides the game's button on that key, as Shift+C hides Sit.
            Start(Diagnostics + "[Controls]\nTeleport Nearest Cart Hotkey = KeypadEnter\n");
            // Chat is bound to the hotkey's key after Start, because Start initializes ZInput
            // again. The press must start the trip and leave Chat unpressed.
            ZInput.instance.AddButton("Chat", KeyCode.KeypadEnter);
            _player.m_hovering = _portal.gameObject;
            Input.PressKey(KeyCode.KeypadEnter);
            EngineLoop.Tick();
            Assert.True(_player.IsTeleporting());
            Assert.False(ZInput.GetButtonDown("Chat"));
            Input.ReleaseAll();
        }

        [Fact]
        public void J7_HoverTextShowsTheHintOnlyWithACartAndTheModOn()
        {
            Start();
            _player.m_hovering = _portal.gameObject;
            // The exact hint when a free cart is 2 m away: the portal's own text, then the
            // hotkey's name in yellow bold.
            Assert.Equal("Portal\n[<color=yellow><b>Left Shift + C</b></color>] Teleport with nearest cart", _portal.GetHoverText());
            _player.m_hovering = _door.gameObject;
            Assert.EndsWith("Teleport with nearest cart", _door.GetHoverText());
            _cart.AttachTo(_player.gameObject);
            // After hitching, 15 frames run before the door text is read again, and it now names
            // the attached cart.
            EngineLoop.Run(15);
            Assert.EndsWith("Teleport with attached cart", _door.GetHoverText());
            _cart.Detach();
            // With the cart unhitched and 50 m away, no hint is offered and the door text is the
            // plain "Enter".
            _cart.transform.position = new Vector3(0, 0, -50);
            EngineLoop.Run(15);
            Assert.Equal("Enter", _door.GetHoverText());

            _cart.transform.position = Source;
            // The running plug-in is destroyed and a frame ticks before a new one starts with
            // Enable Mod = false. With the mod off the hint is gone, even though the cart is back
            // at Source.
            Object.Destroy(_plugin.gameObject);
            EngineLoop.Tick();
            File.WriteAllText(Host.File("branomex.TeleportCarts.cfg"), "[General]\nEnable Mod = false\n");
            Host.StartPlugin();
            _player.m_hovering = _portal.gameObject;
            Assert.Equal("Portal", _portal.GetHoverText());
        }

        [Fact]
        public void J8_CartPulledByTheRiddenMountIsHitchedToItAgain()
        {
            Start();
            var (mount, cart) = Puller(Vector3.zero);
            var saddle = new GameObject("saddle");
            saddle.transform.SetParent(mount.transform, false);
            // Controlling the saddle, a child of the mount, makes the player a rider. The mount
            // pulls the cart, not the player.
            _player.StartDoodadControl(saddle.AddComponent<Sadle>());
            // A joint limit set before the trip must still be 0.3 after the cart is hitched to the
            // mount again.
            cart.m_attachJoin.linearLimit = new SoftJointLimit { limit = 0.3f };
            WalkIntoPortal();
            Assert.False(cart.IsAttached());
            Arrive();
            // TeleportCreatures' part: the mount arrives with the player.
            mount.transform.SetPositionAndRotation(_player.transform.position, _player.transform.rotation);
            EngineLoop.Run(5);
            Assert.True(cart.IsAttached(mount));
            Assert.Equal(0.3f, cart.m_attachJoin.linearLimit.limit);
            AssertNear(mount.transform.position + new Vector3(0, 0.4f, -2), cart.transform.position);
            Assert.True(Logged("outcome=reattached-to-mount"));
        }

        [Fact]
        public void J9_AllyCartsTravelWithTheirAlliesUnlessTheirCargoMayNot()
        {
            Start();
            var creatures = StartTeleportCreatures();
            // Two tamed pullers stand 3 m on either side of the player. The one at x = -3 carries
            // ore that may not teleport.
            var (ally, cart) = Puller(new Vector3(3, 0, 0));
            var (loaded, stays) = Puller(new Vector3(-3, 0, 0));
            stays.m_container.m_inventory.AddItem("CopperOre", teleportable: false);
            creatures.m_inTransport.Add(ally.GetZDOID());
            creatures.m_inTransport.Add(loaded.GetZDOID());
            WalkIntoPortal();
            Arrive();
            // When the player arrives, the ally's cart is unhitched.
            Assert.False(cart.IsAttached());
            // TeleportCreatures' part: the ally arrives beside the player and its transport ends.
            ally.transform.position = _player.transform.position + new Vector3(3, 0, 0);
            creatures.m_inTransport.Clear();
            EngineLoop.Run(5);
            Assert.True(cart.IsAttached(ally));
            // The ally keeps the identity rotation, so its forward is +Z. The cart is expected 2 m
            // behind it on -Z, at height 0.4.
            var behind = ally.transform.position - ally.transform.forward * 2;
            AssertNear(new Vector3(behind.x, 0.4f, behind.z), cart.transform.position);
            // The loaded ally's cart stays hitched where it was, at (-3, 0, -2), and its refusal
            // is logged.
            Assert.True(stays.IsAttached(loaded));
            AssertNear(new Vector3(-3, 0, -2), stays.transform.position);
            Assert.True(Logged("outcome=ally-cart-cargo-not-teleportable"));
        }

        [Fact]
        public void J10_StaleHitchFlagWithoutAJointIsCleared()
        {
            Start();
            // Setting the hitch flag on the cart's network record while no joint exists creates
            // the stale state that one tick must clear.
            var record = _cart.m_nview.GetZDO();
            record.Set(ZDOVars.s_attachJointHash, true);
            EngineLoop.Tick();
            Assert.False(record.GetBool(ZDOVars.s_attachJointHash));
            Assert.True(Logged("Cleared a saved hitch without a joint: cartId=" + record.m_uid));

            // A hitched cart, and a cart another peer owns, keep their flag.
            _cart.AttachTo(_player.gameObject);
            var other = NewCart(new Vector3(5, 0, 0));
            other.m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
            // Owner 2 is another peer. That cart's flag stays set although it has no joint.
            other.m_nview.GetZDO().SetOwner(2L);
            EngineLoop.Tick();
            // After hitching, this cart's flag reads true again after the tick.
            Assert.True(record.GetBool(ZDOVars.s_attachJointHash));
            Assert.True(other.m_nview.GetZDO().GetBool(ZDOVars.s_attachJointHash));
        }

        [Fact]
        public void J11_DeathCancelsThePendingTransport()
        {
            Start();
            _cart.AttachTo(_player.gameObject);
            // The area stays unready, so the cart's trip is still pending when the player dies.
            _scene.m_areaReady = false;
            WalkIntoPortal();
            Arrive();
            _player.OnDeath();
            // The game respawns the player as a new object; the old journey must not finish.
            Object.Destroy(_player.gameObject);
            // The new player appears at Exit. With the area ready and ten frames run, the cart
            // must still be at Source and unhitched.
            _player = NewPlayer(Exit);
            _scene.m_areaReady = true;
            EngineLoop.Run(10);
            AssertNear(Source, _cart.transform.position);
            Assert.False(_cart.IsAttached());
        }

        [Fact]
        public void CargoGateCoversTheMountCartAndOnlyWhilePortalsAreOn()
        {
            Start();
            // The player rides a mount whose cart carries ore that may not teleport, and the
            // portal refuses the player.
            var (mount, cart) = Puller(Vector3.zero);
            var saddle = new GameObject("saddle");
            saddle.transform.SetParent(mount.transform, false);
            _player.StartDoodadControl(saddle.AddComponent<Sadle>());
            cart.m_container.m_inventory.AddItem("CopperOre", teleportable: false);
            WalkIntoPortal();
            Assert.False(_player.IsTeleporting());

            // With portal transport off the cart is not the plug-in's business: the player goes.
            Start(Diagnostics, ServerYaml(portals: false));
            // With portals off in the server policy, the player's own hitched cart carrying the
            // same ore does not stop the trip.
            _cart.AttachTo(_player.gameObject);
            _cart.m_container.m_inventory.AddItem("CopperOre", teleportable: false);
            WalkIntoPortal();
            Assert.True(_player.IsTeleporting());
        }

        [Fact]
        public void HotkeyWaitsForOpenUiAndTakesAnAttachedCartAlong()
        {
            Start();
            // A focused chat blocks the hotkey, and the press starts no trip.
            var chat = new GameObject("chat").AddComponent<Chat>();
            chat.m_focused = true;
            _cart.AttachTo(_player.gameObject);
            _player.m_hovering = _door.gameObject;
            Host.PressHotkey();
            Assert.False(_player.IsTeleporting());

            chat.m_focused = false;
            // With chat unfocused the same press starts the door trip, and the cart is brought
            // along and hitched again.
            Host.PressHotkey();
            Assert.True(_player.IsTeleporting());
            Arrive();
            Assert.True(_cart.IsAttached(_player));
            Assert.True(Logged("outcome=reattached transition=Dungeon"));
        }

        [Fact]
        public void SwitchedOffThePlayerTravelsAlone()
        {
            // Each case is a cfg, an optional server YAML and the kind of trip that setting turns
            // off. The first case disables the whole mod.
            var cases = new[]
            {
                ("[General]\nEnable Mod = false\n", null, "portal"),
                (Diagnostics, ServerYaml(portals: false), "portal"),
                (Diagnostics, ServerYaml(dungeons: false), "door"),
                (Diagnostics, ServerYaml(mounts: false), "mount"),
                (Diagnostics, ServerYaml(allies: false), "ally"),
            };
            foreach (var (cfg, yaml, journey) in cases)
            {
                Start(cfg, yaml);
                // Portal and door trips use the player and its cart, cast to Character so both
                // tuple shapes match. Mount and ally trips use a new tamed puller at the origin
                // with its own cart.
                var (puller, cart) = journey is "mount" or "ally" ? Puller(Vector3.zero) : ((Character)_player, _cart);
                if (journey == "mount")
                {
                    var saddle = new GameObject("saddle");
                    saddle.transform.SetParent(puller.transform, false);
                    _player.StartDoodadControl(saddle.AddComponent<Sadle>());
                }
                if (journey == "ally") StartTeleportCreatures().m_inTransport.Add(puller.GetZDOID());
                if (journey is "portal" or "door") cart.AttachTo(_player.gameObject);
                if (journey == "door") UseDoor();
                else WalkIntoPortal();
                Arrive();
                // After arrival the puller is placed 1 m to the player's right.
                puller.transform.position = _player.transform.position + Vector3.right;
                EngineLoop.Run(5);
                // The player arrives in every case, since the door target z of 300 and the exit z
                // of 101 both pass z > 99. The cart stays at Source, still hitched.
                Assert.True(_player.transform.position.z > 99f, journey);
                AssertNear(Source, cart.transform.position);
                Assert.True(cart.IsAttached(), journey);
            }
        }
    }
}
