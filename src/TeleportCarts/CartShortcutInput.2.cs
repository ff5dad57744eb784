/*
 * Hides game button queries that belong to the cart teleport hotkey. On the press frame it
 * captures a target, the closest unattached cart plus a hovered portal or dungeon entrance, and
 * arms it. TrySuppress runs per button query, feeds ShortcutConsumptionState and can arm from the
 * input side. ProcessPlayerUpdate, per player update, can also arm from raw key state and then
 * calls ExecuteArmed, which fires only for an arm made in that same frame. Frame stamps in shared
 * static fields keep one press from arming or executing twice, and _targetPortalCart carries a
 * hand-off to the TargetPortal map picker until it closes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Branomex.Shared.ConfigurationUi;
using Branomex.Shared.Input;
using UnityEngine;

namespace TeleportCarts
{
    internal static class CartShortcutInput
    {
        /// <summary>
        /// None is the kind of default(ShortcutContext), so the default value stands for "no
        /// target".
        /// </summary>
        private enum ShortcutTargetKind { None, Portal, Dungeon }
        /// <summary>
        /// Outcome of calling TargetPortal's portal-enter prefix; Unavailable also covers a prefix
        /// that returned false without opening the picker.
        /// </summary>
        private enum TargetPortalPrefixResult { Unavailable, PickerOpened, AllowVanilla }

        private readonly struct ShortcutContext
        {
            public ShortcutContext(ShortcutTargetKind kind, Player player,
                Vagon cart, TeleportWorld portal, Teleport dungeon)
            {
                Kind = kind;
                Player = player;
                Cart = cart;
                Portal = portal;
                Dungeon = dungeon;
            }

            public ShortcutTargetKind Kind { get; }
            public Player Player { get; }
            public Vagon Cart { get; }
            public TeleportWorld Portal { get; }
            public Teleport Dungeon { get; }
            /// <summary>
            /// A context is usable only with a target kind, a player and a cart; the portal and
            /// dungeon references are checked separately by ExecuteArmed.
            /// </summary>
            public bool Eligible
            { get { return Kind != ShortcutTargetKind.None && Player != null && Cart != null; } }
        }

        /// <summary>
        /// Shared by every button query across frames; decides which queries are swallowed while a
        /// shortcut press is being consumed, and is reset whenever the hotkey has no main key.
        /// </summary>
        private static readonly ShortcutConsumptionState Consumption =
            new ShortcutConsumptionState();
        /// <summary>
        /// Consulted on both arming paths; ProcessPlayerUpdate resets it whenever the main key is
        /// unbound or not held.
        /// </summary>
        private static readonly ShortcutPressGate PressGate = new ShortcutPressGate();
        /// <summary>
        /// Frame in which a context was armed, or -1; ExecuteArmed ignores an arm whose frame is
        /// not the current one.
        /// </summary>
        private static int _armedFrame = -1;
        /// <summary>
        /// Frame in which ExecuteArmed last ran; blocks a second arm or execution in that frame,
        /// e.g. when both TrySuppress and ProcessPlayerUpdate see the same key-down.
        /// </summary>
        private static int _executedFrame = -1;
        private static ShortcutContext _armedContext;
        /// <summary>
        /// Cart handed to TargetPortal's map picker; ProcessPlayerUpdate clears its hotkey target
        /// once the picker's Teleporting flag drops.
        /// </summary>
        private static Vagon _targetPortalCart;
        /// <summary>
        /// Lazily resolved TargetPortal.Map.Teleporting field; while it is not found it stays null
        /// and the lookup is retried on each call.
        /// </summary>
        private static FieldInfo _targetPortalTeleportingField;

        /// <summary>
        /// Returns true when this button query should be hidden from the game because it belongs to
        /// the hotkey press. Queries that are neither a key-down interaction nor part of an ongoing
        /// consumption, and need no inspection this frame, return false before any binding lookup.
        /// </summary>
        public static bool TrySuppress(string buttonName, ButtonQueryKind kind)
        {
            KeyboardShortcut shortcut = TeleportCartsPlugin.TeleportCartHotkey;
            // With no main key bound the shortcut cannot fire, so consumption and press state are
            // dropped.
            if (shortcut.MainKey == KeyCode.None)
            { Consumption.Reset(); PressGate.Reset(); return false; }

            int frame = Time.frameCount;
            bool pressed = Input.GetKeyDown(shortcut.MainKey);
            bool held = Input.GetKey(shortcut.MainKey);
            bool released = Input.GetKeyUp(shortcut.MainKey);
            // Only a Down query in the key's press frame can start a shortcut; Held and Up queries
            // matter only while consumption is running.
            bool interaction = kind == ButtonQueryKind.Down && pressed;
            bool inspectFrame = Consumption.RequiresInspectionForFrame(frame);
            bool consuming = Consumption.IsConsuming;
            if (!interaction && !consuming && !inspectFrame)
                return false;

            // CanStartShortcut is evaluated only for a fresh interaction outside consumption, so
            // its player and policy checks are skipped on other queries.
            if (!ShortcutInputWorkGate.ShouldInspectBindings(
                    interaction && !consuming && CanStartShortcut(),
                    interaction, consuming, inspectFrame))
                return false;

            // The key is idle this frame but consumption is still active: an all-false query lets
            // Consumption update, and if it then needs no inspection this frame the query is left
            // alone without resolving bindings.
            if (!pressed && !held && !released && consuming)
            {
                Consumption.ShouldSuppress(new ShortcutButtonQuery(buttonName,
                    shortcut.MainKey.ToString(), kind, frame,
                    false, false, false, false, false));
                if (!Consumption.RequiresInspectionForFrame(frame))
                    return false;
            }

            // Compares the button's bound and currently active control paths with the hotkey's
            // main key to tell whether this query is the hotkey itself.
            IReadOnlyList<string> effectiveControls =
                ZInputShortcutBindings.GetEffectiveControlPaths(GetButtonDef,
                    buttonName);
            IReadOnlyList<string> activeControls =
                ZInputShortcutBindings.GetActiveControlPaths(GetButtonDef, buttonName);
            // Down queries also require the shortcut's modifiers, passed as a lazy sequence of
            // held states; Held and Up queries pass an empty sequence together with the final true
            // flag.
            bool bindingMatches = ShortcutBindingMatcher.MatchesKeyboardShortcut(
                effectiveControls, activeControls, shortcut.MainKey.ToString(),
                pressed || held || released,
                kind == ButtonQueryKind.Down ? ModifiersHeld(shortcut)
                    : NoModifiersRequired(), kind != ButtonQueryKind.Down);
            // A context is resolved only for Down queries the work gate accepts; every other query
            // gets the default, ineligible context, so only a Down query can arm here.
            ShortcutContext context = kind == ButtonQueryKind.Down &&
                ShortcutInputWorkGate.ShouldCaptureContext(bindingMatches, pressed,
                    Consumption.IsConsuming) ? GetContext(frame) : default(ShortcutContext);
            bool suppress = Consumption.ShouldSuppress(new ShortcutButtonQuery(
                buttonName, shortcut.MainKey.ToString(), kind, frame,
                context.Eligible, bindingMatches,
                pressed, held, released));

            // Arming needs a suppressed Down query, the press gate's go-ahead, an eligible target
            // and no arm or execution already in this frame; the press gate is asked only when the
            // first two hold.
            if (suppress && kind == ButtonQueryKind.Down &&
                PressGate.ShouldStart(pressed, held) &&
                context.Eligible && _armedFrame != frame && _executedFrame != frame)
                Arm(frame, context);
            return suppress;
        }

        public static void ProcessPlayerUpdate(Player player)
        {
            // Once TargetPortal's picker is no longer teleporting, the cart's hotkey target is
            // cleared so it does not outlast the picker.
            if (_targetPortalCart != null && !IsTargetPortalMapTeleporting())
            { CartTransport.ClearTargetPortalHotkey(_targetPortalCart); _targetPortalCart = null; }
            int frame = Time.frameCount;
            KeyboardShortcut shortcut = TeleportCartsPlugin.TeleportCartHotkey;
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
                PressGate.Reset();

            // Fallback arming from raw key state for a press no button query armed; the frame
            // checks prevent a second arm when TrySuppress already armed or this frame already
            // executed.
            if (_armedFrame != frame && _executedFrame != frame && IsRawShortcutDown(shortcut) &&
                PressGate.ShouldStart(Input.GetKeyDown(shortcut.MainKey),
                    Input.GetKey(shortcut.MainKey)))
            {
                ShortcutContext context = GetContext(frame);
                if (context.Eligible) Arm(frame, context);
            }

            ExecuteArmed(player);
        }

        /// <summary>
        /// Runs the armed context only in its arming frame and only for the player it was captured
        /// for. Armed state is cleared and the frame stamped before executing, so e.g. after arming
        /// and executing in frame 100, a second call in frame 100 returns at the _executedFrame
        /// check.
        /// </summary>
        private static void ExecuteArmed(Player player)
        {
            int frame = Time.frameCount;
            if (_armedFrame != frame || _armedContext.Player != player ||
                _executedFrame == frame)
                return;

            ShortcutContext context = _armedContext;
            _armedFrame = -1;
            _armedContext = default(ShortcutContext);
            _executedFrame = frame;
            if (!context.Eligible || context.Cart == null) return;

            // Portal acts only with a portal reference and Dungeon only with a dungeon reference;
            // any other combination does nothing.
            if (context.Kind == ShortcutTargetKind.Portal &&
                context.Portal != null)
                ExecutePortal(player, context.Cart, context.Portal);
            else if (context.Kind == ShortcutTargetKind.Dungeon &&
                context.Dungeon != null)
                ExecuteDungeon(player, context.Cart, context.Dungeon);
        }

        /// <summary>
        /// IsCurrentShortcutTarget is checked again right before each point where cart state is
        /// committed, so a target that stopped matching after an earlier check leaves nothing set.
        /// </summary>
        private static void ExecutePortal(Player player, Vagon cart, TeleportWorld portal)
        {
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal,
                    null, CartTransitionKind.Portal))
                return;
            // Cargo is judged against this portal's own allow-all-items setting.
            bool allowAllItems = portal.m_allowAllItems;
            if (!CartTransport.CartIsTeleportable(cart, allowAllItems))
            {
                ShowCenterMessage("$tcart_items_prevent");
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                    player, CartTransitionKind.Portal, "hotkey-blocked-cargo",
                    cart, attached: false));
                return;
            }
            if (CartTransport.IsWorldTeleportBlocked())
            {
                ShowCenterMessage("$tcart_blocked_world");
                return;
            }
            // An already open TargetPortal picker takes the cart: origin and cart are recorded and
            // _targetPortalCart is kept so ProcessPlayerUpdate can clear the target when the
            // picker closes.
            if (IsTargetPortalMapTeleporting())
            {
                if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal,
                        null, CartTransitionKind.Portal))
                    return;
                CartTransport.SetTeleportOrigin(cart.transform.position);
                CartTransport.SetExplicitTargetCart(cart);
                _targetPortalCart = cart;
                return;
            }
            // AllowVanilla and Unavailable both fall through to the vanilla teleport below.
            TargetPortalPrefixResult prefixResult =
                InvokeTargetPortalPrefix(player, portal);
            if (prefixResult == TargetPortalPrefixResult.PickerOpened)
            {
                if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal,
                        null, CartTransitionKind.Portal))
                    return;
                CartTransport.SetTeleportOrigin(cart.transform.position);
                CartTransport.SetExplicitTargetCart(cart);
                _targetPortalCart = cart;
                return;
            }
            // Placement is checked at the entrance portal's own position and rotation.
            Vector3 destination = portal.transform.position;
            string placementReason;
            if (!CartTransport.IsPlacementSafe(cart, destination,
                    portal.transform.rotation, out placementReason))
            {
                // The reason string goes only to the warning log; the diagnostic entry carries the
                // same event without it.
                TeleportCartsPlugin.Log.LogWarning(CartTransportDiagnostics.Event(
                    player, CartTransitionKind.Portal,
                    "hotkey-blocked-placement", cart, attached: false) +
                    " reason=" + placementReason);
                ShowCenterMessage("$tcart_blocked_placement");
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                    player, CartTransitionKind.Portal,
                    "hotkey-blocked-placement", cart, attached: false));
                return;
            }
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal,
                    null, CartTransitionKind.Portal))
                return;

            CartTransport.SetTeleportOrigin(cart.transform.position);
            CartTransport.SetExplicitTargetCart(cart);
            portal.Teleport(player);
            // If Teleport did not start a teleport, the cart's hotkey target is cleared at once
            // rather than left set.
            if (!player.IsTeleporting()) CartTransport.ClearTargetPortalHotkey(cart);
        }

        /// <summary>
        /// The hover transition kind is used for the target check, while both diagnostics are
        /// logged as Dungeon.
        /// </summary>
        private static void ExecuteDungeon(Player player, Vagon cart, Teleport dungeon)
        {
            CartTransitionKind transition =
                CartTransport.GetDungeonHoverTransitionKind();
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, null,
                    dungeon, transition))
                return;
            // Transition state, origin and target cart are set before Interact; when Interact
            // returns false the transition and target cart are cleared, while the origin is left
            // as set.
            CartTransport.EnterDungeonTransition();
            CartTransport.SetTeleportOrigin(cart.transform.position);
            CartTransport.SetExplicitTargetCart(cart);

            bool started = dungeon.Interact(player, false, false);
            if (!started)
            {
                CartTransport.ClearDungeonTransition();
                CartTransport.ClearExplicitTargetCart();
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                    player, CartTransitionKind.Dungeon,
                    "hotkey-interaction-rejected", cart, attached: false));
                return;
            }
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                player, CartTransitionKind.Dungeon,
                "hotkey-interaction-started", cart, attached: false));
        }

        private static ShortcutContext GetContext(int frame)
        {
            return CaptureContext();
        }

        /// <summary>
        /// Each failed check yields default(ShortcutContext), which is ineligible. A player with an
        /// attached cart gets no context, so the shortcut only acts on the closest unattached cart.
        /// </summary>
        private static ShortcutContext CaptureContext()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() ||
                !TeleportCartsPlugin.IsEnabled ||
                !TeleportCartsPlugin.IsHotkeyConfigured) return default(ShortcutContext);

            bool hoverAvailable = CartTransport.TryGetHotkeyTransition(
                player, out CartTransitionKind hoverTransition);
            bool transitionEnabled = hoverAvailable &&
                TeleportCartsPlugin.Policy.IsTransitionEnabled(
                    hoverTransition, TeleportCartsPlugin.BasementsInstalled);
            // ShouldDiscoverTransport receives the enabled and hover flags with its other inputs
            // fixed to true; an open UI also cancels capture.
            if (!ShortcutInputWorkGate.ShouldDiscoverTransport(true, true, true,
                    transitionEnabled, hoverAvailable, true) ||
                IsUiBlocking()) return default(ShortcutContext);

            if (CartTransport.TryGetAttached(player, TeleportCartsPlugin.Policy,
                    out Vagon _)) return default(ShortcutContext);
            if (!CartTransport.TryGetClosestUnattached(player,
                    TeleportCartsPlugin.Policy, out Vagon cart))
                return default(ShortcutContext);

            // A hovered portal wins over a dungeon entrance; a portal needs a found target and a
            // dungeon entrance needs a target point.
            GameObject hovering = player.m_hovering;
            if (hovering == null) return default(ShortcutContext);
            TeleportWorld portal = hovering.GetComponentInParent<TeleportWorld>();
            if (portal != null && portal.TargetFound())
                return new ShortcutContext(ShortcutTargetKind.Portal, player,
                    cart, portal, null);
            Teleport dungeon = hovering.GetComponentInParent<Teleport>();
            if (dungeon != null && dungeon.m_targetPoint != null)
                return new ShortcutContext(ShortcutTargetKind.Dungeon, player,
                    cart, null, dungeon);
            return default(ShortcutContext);
        }

        /// <summary>
        /// Lighter pre-check than CaptureContext: the same player, plugin, transition and UI
        /// checks, but no cart search or hover resolution. Hover availability is passed as true
        /// because an unavailable transition has already returned false.
        /// </summary>
        private static bool CanStartShortcut()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() ||
                !TeleportCartsPlugin.IsEnabled ||
                !TeleportCartsPlugin.IsHotkeyConfigured) return false;
            if (!CartTransport.TryGetHotkeyTransition(player, out CartTransitionKind transition))
                return false;
            bool transportEnabled = TeleportCartsPlugin.Policy.IsTransitionEnabled(
                transition, TeleportCartsPlugin.BasementsInstalled);
            return ShortcutInputWorkGate.ShouldDiscoverTransport(
                true, true, true, transportEnabled, true, true) && !IsUiBlocking();
        }

        /// <summary>
        /// Returns null while ZInput has no instance; the binding helpers take this as their
        /// lookup.
        /// </summary>
        private static object GetButtonDef(string buttonName)
        { return ZInput.instance == null ? null : ZInput.instance.GetButtonDef(buttonName); }

        /// <summary>
        /// True only when TargetPortal.Map.Teleporting exists and holds true; it is read as a
        /// static field.
        /// </summary>
        private static bool IsTargetPortalMapTeleporting()
        {
            if (_targetPortalTeleportingField == null)
                _targetPortalTeleportingField = FindTargetPortalTeleportingField();
            object value = _targetPortalTeleportingField?.GetValue(null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Runs TargetPortal's OpenMapOnPortalEnter prefix as if the player had entered the
        /// portal's trigger. Type and method are looked up on every call, after the plugin GUID
        /// check, so nothing is searched when TargetPortal is not loaded.
        /// </summary>
        private static TargetPortalPrefixResult InvokeTargetPortalPrefix(
            Player player, TeleportWorld portal)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(
                    "org.bepinex.plugins.targetportal"))
                return TargetPortalPrefixResult.Unavailable;
            Type mapType = FindTargetPortalMapType();
            MethodInfo prefix = FindTargetPortalPrefix(mapType);
            if (mapType == null || prefix == null ||
                !TryGetTargetPortalTriggerContext(player, portal, out TeleportWorldTrigger trigger,
                    out Collider playerCollider))
                return TargetPortalPrefixResult.Unavailable;
            try
            {
                object value = prefix.Invoke(null, new object[] { trigger, playerCollider });
                // A true return means the prefix lets the vanilla trigger run; otherwise the
                // Teleporting flag tells whether the picker opened.
                if (value is bool && (bool)value)
                    return TargetPortalPrefixResult.AllowVanilla;
                return IsTargetPortalMapTeleporting()
                    ? TargetPortalPrefixResult.PickerOpened
                    : TargetPortalPrefixResult.Unavailable;
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps exceptions thrown inside the prefix; the inner one is logged,
                // and the Teleporting flag still decides whether the picker opened before the
                // failure.
                TeleportCartsPlugin.Log.LogWarning(string.Format(
                    "Could not open TargetPortal's picker from the cart hotkey: {0}",
                    exception.InnerException ?? exception));
                return IsTargetPortalMapTeleporting()
                    ? TargetPortalPrefixResult.PickerOpened
                    : TargetPortalPrefixResult.Unavailable;
            }
        }

        private static Type FindTargetPortalMapType()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Returns the first loaded assembly's TargetPortal.Map; the false argument makes
                // GetType return null instead of throwing.
                Type type = assembly.GetType("TargetPortal.Map", false);
                if (type != null) return type;
            }
            return null;
        }

        private static MethodInfo FindTargetPortalPrefix(Type mapType)
        {
            if (mapType == null) return null;
            BindingFlags flags = BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic;
            foreach (Type candidate in mapType.GetNestedTypes(
                    BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only a static Prefix(TeleportWorldTrigger, Collider) returning bool is accepted,
                // so a different signature gives null rather than an invoke with mismatched
                // arguments.
                if (candidate.Name != "OpenMapOnPortalEnter") continue;
                MethodInfo method = candidate.GetMethod("Prefix", flags);
                ParameterInfo[] parameters = method?.GetParameters();
                if (method?.ReturnType == typeof(bool) && parameters != null &&
                    parameters.Length == 2 &&
                    parameters[0].ParameterType == typeof(TeleportWorldTrigger) &&
                    parameters[1].ParameterType == typeof(Collider))
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Finds the two arguments the portal-enter prefix expects; only the local player
        /// qualifies, and the portal must be active.
        /// </summary>
        private static bool TryGetTargetPortalTriggerContext(Player player,
            TeleportWorld portal, out TeleportWorldTrigger trigger, out Collider playerCollider)
        {
            trigger = null;
            playerCollider = null;
            if (player == null || player != Player.m_localPlayer || portal == null ||
                !portal.gameObject.activeInHierarchy)
                return false;

            // The search includes inactive children, so enabled and active state are checked
            // explicitly; the collider must sit on the object that carries this Player component,
            // because GetComponent does not look at parents.
            foreach (Collider collider in player.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy ||
                    collider.GetComponent<Player>() != player)
                    continue;
                playerCollider = collider;
                break;
            }
            if (playerCollider == null) return false;

            // The trigger needs an enabled trigger collider, a parent, and this portal as its
            // nearest TeleportWorld ancestor, which excludes triggers of another portal nested
            // below it.
            foreach (TeleportWorldTrigger worldTrigger in
                     portal.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                Collider triggerCollider = worldTrigger == null ? null :
                    worldTrigger.GetComponent<Collider>();
                if (worldTrigger == null || triggerCollider == null || !triggerCollider.enabled ||
                    !triggerCollider.isTrigger || !worldTrigger.gameObject.activeInHierarchy ||
                    worldTrigger.transform.parent == null ||
                    worldTrigger.GetComponentInParent<TeleportWorld>() != portal)
                    continue;
                trigger = worldTrigger;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same assembly scan as FindTargetPortalMapType, accepting only a public static bool
        /// field.
        /// </summary>
        private static FieldInfo FindTargetPortalTeleportingField()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                FieldInfo field = assembly.GetType("TargetPortal.Map", false)?
                    .GetField("Teleporting", BindingFlags.Static | BindingFlags.Public);
                if (field?.FieldType == typeof(bool)) return field;
            }
            return null;
        }

        /// <summary>
        /// Lazy: each modifier's held state is read when the matcher enumerates the sequence, not
        /// when this is called.
        /// </summary>
        private static IEnumerable<bool> ModifiersHeld(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
                yield return Input.GetKey(modifier);
        }

        private static IEnumerable<bool> NoModifiersRequired() { yield break; }

        /// <summary>
        /// True when the main key went down this frame and every modifier is held; with no
        /// modifiers the main key alone suffices, and extra held keys are not checked.
        /// </summary>
        private static bool IsRawShortcutDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None ||
                !Input.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Overwrites any previous arm.
        /// </summary>
        private static void Arm(int frame, ShortcutContext context)
        { _armedFrame = frame; _armedContext = context; }

        /// <summary>
        /// Direct checks run first, then reflective probes; a type absent from the searched
        /// assemblies counts as not blocking.
        /// </summary>
        internal static bool IsUiBlocking()
        {
            if (WrapperUiInput.IsBlocking ||
                (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible())
                return true;
            return SingletonBool("InventoryGui", "instance", "IsVisible") ||
                SingletonBool("Console", "instance", "IsVisible") ||
                SingletonBool("TextInput", "instance", "IsVisible") ||
                SingletonBool("TextInput", "instance", "HasFocus") ||
                SingletonBool("Branomex.Shared.YamlEditor.YamlEditorRegistry",
                    null, "IsOpen");
        }

        /// <summary>
        /// Reads a bool by name: the type is looked up in the game assembly, then in the assembly
        /// defining ShortcutConsumptionState. With an instance name the instance comes from a
        /// static property or field of that name, and a null instance gives false; a null name
        /// means a static member. A parameterless bool method is tried first, then a bool property,
        /// then a bool field; anything else gives false.
        /// </summary>
        private static bool SingletonBool(string typeName, string instanceName,
            string memberName)
        {
            Type type = typeof(Player).Assembly.GetType(typeName) ??
                typeof(ShortcutConsumptionState).Assembly.GetType(typeName);
            if (type == null) return false;
            object instance = null;
            if (instanceName != null)
            {
                instance = type.GetProperty(instanceName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic)
                    ?.GetValue(null);
                if (instance == null)
                    instance = type.GetField(instanceName,
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                        BindingFlags.NonPublic)
                        ?.GetValue(null);
                if (instance == null) return false;
            }
            MethodInfo method = type.GetMethod(memberName,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method?.ReturnType == typeof(bool))
                return (bool)method.Invoke(instance, null);
            PropertyInfo property = type.GetProperty(memberName,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (property?.PropertyType == typeof(bool))
                return (bool)property.GetValue(instance, null);
            FieldInfo field = type.GetField(memberName,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic);
            return field?.FieldType == typeof(bool) && (bool)field.GetValue(instance);
        }

        /// <summary>
        /// Skips silently while the HUD or localization is not yet available.
        /// </summary>
        private static void ShowCenterMessage(string key)
        {
            if (MessageHud.instance != null && Localization.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Localization.instance.Localize(key), 0, null, false, true);
        }
    }
}
