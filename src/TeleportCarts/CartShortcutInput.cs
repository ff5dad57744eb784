/*
 * Turns a configurable key press into a cart transfer through the portal or dungeon entrance the
 * local player is looking at. Button queries pass through TrySuppress, which decides whether the
 * game should see the key and may arm a captured target context for the current frame. The
 * per-player update arms the context itself when no query did, logs diagnostics, and then runs the
 * armed context at most once per frame. The portal path can also hand the cart to an optional
 * portal-picker add-on through reflection and releases it once that picker closes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Branomex.Shared.Input;

namespace TeleportCarts
{
    internal static class CartShortcutInput
    {
        /// <summary>
        /// Snapshot of what one press aimed at: target kind, player, cart, and the portal or
        /// dungeon entrance. `default` has Kind None and null references, so Eligible is false; the
        /// code uses `default` to mean "no usable target".
        /// </summary>
        private readonly struct ShortcutContext
        {
            public ShortcutContext(ShortcutTargetKind kind, Player player, Vagon cart, TeleportWorld portal, Teleport dungeon, bool attached = false)
            {
                Kind = kind;
                Player = player;
                Cart = cart;
                Portal = portal;
                Dungeon = dungeon;
                Attached = attached;
            }

            public ShortcutTargetKind Kind { get; }
            public Player Player { get; }
            public Vagon Cart { get; }
            public TeleportWorld Portal { get; }
            public Teleport Dungeon { get; }
            public bool Attached { get; }
            /// <summary>
            /// Eligibility needs only a kind, a player and a cart. The Portal or Dungeon reference
            /// is checked again by the Execute methods.
            /// </summary>
            public bool Eligible => Kind != ShortcutTargetKind.None && Player != null && Cart != null;
        }

        private enum ShortcutTargetKind
        {
            None,
            Portal,
            Dungeon
        }

        /// <summary>
        /// Only PickerOpened changes the portal flow. AllowVanilla and Unavailable both fall
        /// through to the normal teleport.
        /// </summary>
        private enum TargetPortalPrefixResult
        {
            Unavailable,
            PickerOpened,
            AllowVanilla
        }

        /// <summary>
        /// These two objects carry the press and suppression state from one input query to the
        /// next. Both are reset whenever the hotkey has no main key.
        /// </summary>
        private static readonly ShortcutConsumptionState Consumption = new ShortcutConsumptionState();
        private static readonly ShortcutPressGate PressGate = new ShortcutPressGate();
        private static ShortcutContext _armedContext;
        /// <summary>
        /// -1 means "no frame". Time.frameCount is never negative, so these never equal the current
        /// frame until they are set.
        /// </summary>
        private static int _armedFrame = -1;
        private static int _executedFrame = -1;
        /// <summary>
        /// Cart handed to the picker add-on. ProcessPlayerUpdate keeps it until the picker's
        /// Teleporting flag drops and then clears the cart's hotkey mark.
        /// </summary>
        private static Vagon _targetPortalCart;
        private static FieldInfo _targetPortalTeleportingField;
        /// <summary>
        /// Stops the "hotkey unbound" diagnostic from repeating every frame. It is re-armed when a
        /// main key is bound again.
        /// </summary>
        private static bool _reportedUnbound;

        /// <summary>
        /// Decides, for one button query, whether the game should see it. Returns true to hide the
        /// query. It can also arm a context so that ProcessPlayerUpdate runs the transfer in the
        /// same frame.
        /// </summary>
        public static bool TrySuppress(string buttonName, ButtonQueryKind kind)
        {
            var shortcut = TeleportCartsPlugin.TeleportCartHotkey;
            if (shortcut.MainKey == KeyCode.None)
            {
                Consumption.Reset();
                PressGate.Reset();
                return false;
            }

            var frame = Time.frameCount;
            var pressed = Input.GetKeyDown(shortcut.MainKey);
            var held = Input.GetKey(shortcut.MainKey);
            var released = Input.GetKeyUp(shortcut.MainKey);
            var downPressed = kind == ButtonQueryKind.Down && pressed;
            var inspectFrame = Consumption.RequiresInspectionForFrame(frame);
            var consuming = Consumption.IsConsuming;
            // Fast exit. A query that is not a fresh Down press, during no ongoing consumption and
            // on a frame that needs no inspection, is never suppressed and costs no binding
            // lookup.
            if (!downPressed && !consuming && !inspectFrame) return false;
            if (!ShortcutInputWorkGate.ShouldInspectBindings(downPressed && !consuming && CanStartShortcut(), downPressed, consuming, inspectFrame))
                return false;

            // Consumption is still running but the key is fully inactive this frame. An all-false
            // query lets the consumption state settle. If it then needs no further inspection for
            // this frame, the query passes through.
            if (!pressed && !held && !released && consuming)
            {
                Consumption.ShouldSuppress(new ShortcutButtonQuery(buttonName, shortcut.MainKey.ToString(), kind, frame, false, false, false, false, false));
                if (!Consumption.RequiresInspectionForFrame(frame)) return false;
            }

            var effectivePaths = ZInputShortcutBindings.GetEffectiveControlPaths(GetButtonDef, buttonName);
            var activePaths = ZInputShortcutBindings.GetActiveControlPaths(GetButtonDef, buttonName);
            // Modifiers are required only for Down queries. Held or Up queries of the same binding
            // match on the main key alone, so the game sees no stray release of a press it never
            // saw. The final flag is true for exactly those non-Down queries.
            var matches = ShortcutBindingMatcher.MatchesKeyboardShortcut(effectivePaths, activePaths, shortcut.MainKey.ToString(),
                pressed || held || released,
                kind == ButtonQueryKind.Down ? ModifiersHeld(shortcut) : NoModifiersRequired(),
                kind != ButtonQueryKind.Down);
            // Context capture is the expensive step, so it happens only for Down queries that the
            // work gate approves. Otherwise `default`, which is never eligible, is passed on.
            var context = kind == ButtonQueryKind.Down && ShortcutInputWorkGate.ShouldCaptureContext(matches, pressed, Consumption.IsConsuming)
                ? GetContext(frame)
                : default;
            var suppress = Consumption.ShouldSuppress(new ShortcutButtonQuery(buttonName, shortcut.MainKey.ToString(), kind, frame,
                context.Eligible, matches, pressed, held, released));
            // Arming happens at most once per frame and never in a frame that already executed, so
            // several suppressed queries for one press cannot queue a second transfer.
            if (suppress
                && kind == ButtonQueryKind.Down
                && PressGate.ShouldStart(pressed, held)
                && context.Eligible
                && _armedFrame != frame
                && _executedFrame != frame)
                Arm(frame, context);
            return suppress;
        }

        /// <summary>
        /// Runs for a player every update. It releases a finished picker session, logs the hotkey
        /// outcome, and arms from raw key state when no button query did. It always ends in
        /// ExecuteArmed.
        /// </summary>
        public static void ProcessPlayerUpdate(Player player)
        {
            // The picker has closed, with or without a teleport, so the cart stops being marked
            // for it.
            if (_targetPortalCart != null && !IsTargetPortalMapTeleporting())
            {
                CartTransport.ClearTargetPortalHotkey(_targetPortalCart);
                _targetPortalCart = null;
            }

            var frame = Time.frameCount;
            var shortcut = TeleportCartsPlugin.TeleportCartHotkey;
            if (shortcut.MainKey == KeyCode.None)
            {
                if (!_reportedUnbound && TeleportCartsPlugin.DiagnosticsEnabled)
                {
                    TeleportCartsPlugin.LogDiagnostic("hotkey-binding main=None modifiers=none outcome=hotkey-unbound");
                    _reportedUnbound = true;
                }
            }
            else
            {
                _reportedUnbound = false;
            }

            // The press gate reopens only after the main key is released or unbound. Holding the
            // key therefore cannot start a second shortcut.
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey)) PressGate.Reset();
            var mainPressed = shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey);
            // The main key must go down in this frame, with every configured modifier held. Keys
            // that are not listed as modifiers are not checked.
            var pressed = mainPressed && IsRawShortcutDown(shortcut);
            var outcome = "not-armed";
            bool? usableHoverTarget = null;
            // Order matters. A context armed earlier in this frame by TrySuppress wins, then
            // "already executed". Only a fresh press with an open gate captures a new context
            // here. A fresh press with a closed gate is only recorded as press-gate-closed.
            if (_armedFrame == frame)
            {
                outcome = "eligible-armed";
                if (_armedContext.Player == player) usableHoverTarget = _armedContext.Eligible;
            }
            else if (_executedFrame == frame)
            {
                outcome = "already-executed";
            }
            else if (pressed && PressGate.ShouldStart(mainPressed, Input.GetKey(shortcut.MainKey)))
            {
                var detailedContext = CaptureContext(out outcome, out usableHoverTarget);
                if (detailedContext.Eligible)
                {
                    Arm(frame, detailedContext);
                    outcome = "eligible-armed";
                }
            }
            else if (pressed)
            {
                outcome = "press-gate-closed";
            }

            // Diagnostics are logged only on a main-key press that aims at a usable hover target.
            // The answer comes from the armed or captured context when known, otherwise from a
            // direct transition lookup.
            var diagnosticCanUseTransport = mainPressed && TeleportCartsPlugin.DiagnosticsEnabled
                && (usableHoverTarget ?? CartTransport.TryGetHotkeyTransition(player, out _));
            if (diagnosticCanUseTransport)
            {
                var modifiers = FormatModifierState(shortcut, out var requiredModifiersHeld);
                // Outcome overrides go from broadest to narrowest cause. Example: with the module
                // enabled and the hotkey configured, but Shift required and up, the outcome
                // becomes modifier-missing whatever capture reported.
                if (!TeleportCartsPlugin.IsEnabled) outcome = "module-disabled";
                else if (!TeleportCartsPlugin.IsHotkeyConfigured) outcome = "hotkey-unbound";
                else if (!requiredModifiersHeld) outcome = "modifier-missing";
                else if (!pressed) outcome = "shortcut-not-matched";
                TeleportCartsPlugin.LogDiagnostic($"hotkey-press main={shortcut.MainKey}:down modifiers={modifiers} outcome={outcome}");
            }

            ExecuteArmed(player);
        }

        /// <summary>
        /// Runs the armed context once, and only for the player that armed it in this frame.
        /// </summary>
        private static void ExecuteArmed(Player player)
        {
            var frame = Time.frameCount;
            if (_armedFrame != frame || _armedContext.Player != player || _executedFrame == frame) return;
            var context = _armedContext;
            // The armed state is cleared and the frame is marked executed before any work. A
            // rejected or failing transfer then cannot run again, or be re-armed, in this frame.
            _armedFrame = -1;
            _armedContext = default;
            _executedFrame = frame;
            if (!context.Eligible || context.Cart == null) return;
            // Attached carts take a separate path that does not record a teleport origin or
            // explicit target cart.
            if (context.Attached)
            {
                ExecuteAttached(player, context);
                return;
            }
            if (context.Kind == ShortcutTargetKind.Portal && context.Portal != null)
            {
                ExecutePortal(player, context.Cart, context.Portal);
                return;
            }
            if (context.Kind == ShortcutTargetKind.Dungeon && context.Dungeon != null)
            {
                ExecuteDungeon(player, context.Cart, context.Dungeon);
            }
        }

        /// <summary>
        /// Portal transfer for an unattached cart. The target is checked again before each step
        /// that commits state, because messages and the picker call between steps may change what
        /// the player is aiming at.
        /// </summary>
        private static void ExecutePortal(Player player, Vagon cart, TeleportWorld portal)
        {
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal, null, CartTransitionKind.Portal))
            {
                LogHotkeyOutcome(player, CartTransitionKind.Portal, "context-invalidated", cart);
                return;
            }
            // The hovered portal's own item rule decides which cargo may pass.
            var allowAllItems = portal.m_allowAllItems;
            if (!CartTransport.CartIsTeleportable(cart, allowAllItems))
            {
                ShowCenterMessage("$tcart_items_prevent");
                TeleportCartsPlugin.LogDiagnostic(
                    CartTransportDiagnostics.Event(player, CartTransitionKind.Portal, "hotkey-blocked-cargo", cart, attached: false));
                return;
            }
            if (CartTransport.IsWorldTeleportBlocked())
            {
                ShowCenterMessage("$tcart_blocked_world");
                LogHotkeyOutcome(player, CartTransitionKind.Portal, "world-blocked", cart);
                return;
            }
            // A picker session is already open. The cart is attached to it instead of teleporting
            // directly, and _targetPortalCart makes the next player update release it when the
            // session ends.
            if (IsTargetPortalMapTeleporting())
            {
                if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal, null, CartTransitionKind.Portal))
                {
                    LogHotkeyOutcome(player, CartTransitionKind.Portal, "context-invalidated", cart);
                    return;
                }
                CartTransport.SetTeleportOrigin(cart.transform.position);
                CartTransport.SetExplicitTargetCart(cart);
                _targetPortalCart = cart;
                LogHotkeyOutcome(player, CartTransitionKind.Portal, "targetportal-picker-active", cart);
                return;
            }
            // This tries to open the picker as if the player had walked into the portal. Only when
            // the picker actually opens is the cart tied to it. Otherwise the normal teleport
            // continues below.
            if (InvokeTargetPortalPrefix(player, portal) == TargetPortalPrefixResult.PickerOpened)
            {
                if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal, null, CartTransitionKind.Portal))
                {
                    LogHotkeyOutcome(player, CartTransitionKind.Portal, "context-invalidated", cart);
                    return;
                }
                CartTransport.SetTeleportOrigin(cart.transform.position);
                CartTransport.SetExplicitTargetCart(cart);
                _targetPortalCart = cart;
                LogHotkeyOutcome(player, CartTransitionKind.Portal, "targetportal-picker-opened", cart);
                return;
            }

            // Placement is tested at the hovered portal's position and rotation. The warning
            // carries the blocking reason, and the diagnostic event does not.
            var target = portal.transform.position;
            if (!CartTransport.IsPlacementSafe(cart, target, portal.transform.rotation, out var blockedReason))
            {
                TeleportCartsPlugin.Log.LogWarning(
                    CartTransportDiagnostics.Event(player, CartTransitionKind.Portal, "hotkey-blocked-placement", cart, attached: false)
                    + $" reason={blockedReason}");
                ShowCenterMessage("$tcart_blocked_placement");
                TeleportCartsPlugin.LogDiagnostic(
                    CartTransportDiagnostics.Event(player, CartTransitionKind.Portal, "hotkey-blocked-placement", cart, attached: false));
                return;
            }
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, portal, null, CartTransitionKind.Portal))
            {
                LogHotkeyOutcome(player, CartTransitionKind.Portal, "context-invalidated", cart);
                return;
            }
            // Origin and explicit cart are set immediately before the game teleport, after the
            // final target check, so that only a committed transfer leaves this state behind.
            CartTransport.SetTeleportOrigin(cart.transform.position);
            CartTransport.SetExplicitTargetCart(cart);
            LogHotkeyOutcome(player, CartTransitionKind.Portal, "portal-invoked", cart);
            portal.Teleport(player);
            // A portal that refuses the player never reaches TeleportTo, whose postfix would clear
            // this state.
            if (!player.IsTeleporting()) CartTransport.ClearTargetPortalHotkey(cart);
        }

        /// <summary>
        /// Transfer for a cart the player has attached or mounted. It checks the attachment again
        /// instead of the nearby-cart target, and it only logs whether the game accepted the
        /// interaction.
        /// </summary>
        private static void ExecuteAttached(Player player, ShortcutContext context)
        {
            // Dungeon transitions take their kind from CartTransport. This is the same lookup
            // ExecuteDungeon uses.
            var transition = context.Kind == ShortcutTargetKind.Portal
                ? CartTransitionKind.Portal
                : CartTransport.GetDungeonHoverTransitionKind();
            var cart = context.Cart;
            if (!IsCurrentAttachedShortcutTarget(player, context, transition))
            {
                LogHotkeyOutcome(player, transition, "attached-context-invalidated", cart);
                return;
            }
            if (context.Kind == ShortcutTargetKind.Portal && context.Portal != null)
            {
                if (IsTargetPortalMapTeleporting())
                {
                    LogHotkeyOutcome(player, transition, "attached-targetportal-picker-active", cart);
                    return;
                }
                if (InvokeTargetPortalPrefix(player, context.Portal) == TargetPortalPrefixResult.PickerOpened)
                {
                    LogHotkeyOutcome(player, transition, "attached-targetportal-picker-opened", cart);
                    return;
                }
                LogHotkeyOutcome(player, transition, "attached-portal-invoked", cart);
                context.Portal.Teleport(player);
            }
            else if (context.Kind == ShortcutTargetKind.Dungeon && context.Dungeon != null)
            {
                // The result is only logged. No dungeon-transition state is entered or cleared on
                // this path.
                var accepted = context.Dungeon.Interact(player, hold: false, alt: false);
                LogHotkeyOutcome(player, transition, accepted
                    ? "attached-interaction-started" : "attached-interaction-rejected", cart);
            }
        }

        /// <summary>
        /// True only if the player, settings, open menus, enabled transition and attached cart all
        /// still match the captured context. The cart must be the very same object, and the hovered
        /// object must still belong to the same portal or entrance.
        /// </summary>
        private static bool IsCurrentAttachedShortcutTarget(
            Player player, ShortcutContext context, CartTransitionKind transition)
        {
            if (player == null || player.IsDead() || !TeleportCartsPlugin.IsEnabled
                || !TeleportCartsPlugin.IsHotkeyConfigured || IsUiBlocking()
                || !TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled)
                || !CartTransport.TryGetAttachedOrMountCart(player, TeleportCartsPlugin.Policy, out var cart)
                || !ReferenceEquals(cart, context.Cart))
            {
                return false;
            }
            var hovering = player.m_hovering;
            if (context.Kind == ShortcutTargetKind.Portal)
                return context.Portal != null && context.Portal.TargetFound() && hovering != null
                    && ReferenceEquals(hovering.GetComponentInParent<TeleportWorld>(), context.Portal);
            return context.Dungeon != null && context.Dungeon.m_targetPoint != null && hovering != null
                && ReferenceEquals(hovering.GetComponentInParent<Teleport>(), context.Dungeon);
        }

        /// <summary>
        /// Dungeon transfer for an unattached cart. The transition state, origin and explicit cart
        /// are set before Interact so they are present while it runs. Transition state and explicit
        /// cart are cleared again if Interact returns false.
        /// </summary>
        private static void ExecuteDungeon(Player player, Vagon cart, Teleport dungeon)
        {
            var transition = CartTransport.GetDungeonHoverTransitionKind();
            if (!CartTransport.IsCurrentShortcutTarget(player, cart, null, dungeon, transition))
            {
                LogHotkeyOutcome(player, transition, "context-invalidated", cart);
                return;
            }
            CartTransport.EnterDungeonTransition();
            CartTransport.SetTeleportOrigin(cart.transform.position);
            CartTransport.SetExplicitTargetCart(cart);
            if (!dungeon.Interact(player, hold: false, alt: false))
            {
                CartTransport.ClearDungeonTransition();
                CartTransport.ClearExplicitTargetCart();
                TeleportCartsPlugin.LogDiagnostic(
                    CartTransportDiagnostics.Event(player, CartTransitionKind.Dungeon, "hotkey-interaction-rejected", cart, attached: false));
                return;
            }
            TeleportCartsPlugin.LogDiagnostic(
                CartTransportDiagnostics.Event(player, CartTransitionKind.Dungeon, "hotkey-interaction-started", cart, attached: false));
        }

        /// <summary>
        /// The frame argument is not used. Capture always reads the current local player.
        /// </summary>
        private static ShortcutContext GetContext(int frame)
        {
            return CaptureContext(out _, out _);
        }

        /// <summary>
        /// Builds the context in a fixed order of checks. `reason` is overwritten before each
        /// check, so an early `default` return carries the cause of the step that failed. Example:
        /// a usable, enabled hover target with the inventory open returns `default` with reason
        /// "ui-blocking".
        /// </summary>
        private static ShortcutContext CaptureContext(out string reason, out bool? usableHoverTarget)
        {
            reason = "player-missing-or-dead";
            usableHoverTarget = null;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return default;
            if (!TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured)
            {
                reason = TeleportCartsPlugin.IsEnabled ? "hotkey-unbound" : "module-disabled";
                return default;
            }

            var hasHoverTarget = CartTransport.TryGetHotkeyTransition(player, out var transition);
            usableHoverTarget = hasHoverTarget;
            reason = "hover-target-unusable";
            if (!hasHoverTarget) return default;
            var transitionEnabled = hasHoverTarget
                && TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled);
            reason = "transition-disabled";
            if (!transitionEnabled) return default;
            reason = "ui-blocking";
            if (!ShortcutInputWorkGate.ShouldDiscoverTransport(true, true, true, transitionEnabled, hasHoverTarget, true)
                || IsUiBlocking())
                return default;

            // An attached or mounted cart is preferred. The closest unattached cart is the
            // fallback, and the Attached flag records which of the two was used.
            var hasCart = CartTransport.TryGetAttachedOrMountCart(player, TeleportCartsPlugin.Policy, out var cart);
            reason = "no-nearby-unattached-cart";
            if (!hasCart && !CartTransport.TryGetClosestUnattached(player, TeleportCartsPlugin.Policy, out cart)) return default;
            var target = player.m_hovering;
            reason = "hover-target-lost";
            if (target == null) return default;
            var portal = target.GetComponentInParent<TeleportWorld>();
            // A portal is usable only once TargetFound reports true. It is checked before the
            // entrance, so an object under both kinds counts as a portal.
            if (portal != null && portal.TargetFound())
            {
                reason = hasCart ? "eligible-armed-attached" : "eligible-armed";
                return new ShortcutContext(ShortcutTargetKind.Portal, player, cart, portal, null, hasCart);
            }
            var dungeon = target.GetComponentInParent<Teleport>();
            if (dungeon != null && dungeon.m_targetPoint != null) reason = hasCart ? "eligible-armed-attached" : "eligible-armed";
            // A hovered object that is neither a linked portal nor an entrance with a target point
            // gives `default` with reason "hover-target-lost".
            return dungeon != null && dungeon.m_targetPoint != null
                ? new ShortcutContext(ShortcutTargetKind.Dungeon, player, cart, null, dungeon, hasCart)
                : default;
        }

        /// <summary>
        /// Cheaper pre-check than CaptureContext. It skips cart lookup and hover resolution, so
        /// TrySuppress can decide whether binding inspection is worth doing.
        /// </summary>
        private static bool CanStartShortcut()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured) return false;
            if (!CartTransport.TryGetHotkeyTransition(player, out var transition)) return false;
            var transitionEnabled = TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled);
            return ShortcutInputWorkGate.ShouldDiscoverTransport(true, true, true, transitionEnabled, true, true)
                && !IsUiBlocking();
        }

        /// <summary>
        /// Returns null before ZInput exists, so binding lookups see no definition.
        /// </summary>
        private static object GetButtonDef(string buttonName)
        {
            if (ZInput.instance == null) return null;
            return ZInput.instance.GetButtonDef(buttonName);
        }

        private static bool IsTargetPortalMapTeleporting()
        {
            // The lookup is cached only once it succeeds. While the picker add-on is absent, the
            // search repeats on each call.
            _targetPortalTeleportingField ??= FindTargetPortalTeleportingField();
            var value = _targetPortalTeleportingField?.GetValue(null);
            // A missing field or a non-bool value reads as "not teleporting".
            return value is bool active && active;
        }

        /// <summary>
        /// Calls the picker add-on's portal-entry prefix directly, with the portal's trigger and
        /// the player's collider. If the prefix returns true, the normal teleport is allowed.
        /// Otherwise the add-on's Teleporting flag afterwards shows whether the picker opened.
        /// </summary>
        private static TargetPortalPrefixResult InvokeTargetPortalPrefix(Player player, TeleportWorld portal)
        {
            // Presence is checked by plugin key before any reflection, so the assembly scan runs
            // only when that add-on is loaded.
            if (!Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.targetportal")) return TargetPortalPrefixResult.Unavailable;
            var mapType = FindTargetPortalMapType();
            var prefix = FindTargetPortalPrefix(mapType);
            if (mapType == null || prefix == null
                || !TryGetTargetPortalTriggerContext(player, portal, out var trigger, out var playerCollider))
            {
                return TargetPortalPrefixResult.Unavailable;
            }
            try
            {
                var result = prefix.Invoke(null, new object[] { trigger, playerCollider });
                if (result is bool openVanilla && openVanilla) return TargetPortalPrefixResult.AllowVanilla;
                return IsTargetPortalMapTeleporting() ? TargetPortalPrefixResult.PickerOpened : TargetPortalPrefixResult.Unavailable;
            }
            catch (TargetInvocationException exception)
            {
                TeleportCartsPlugin.Log.LogWarning($"Could not open TargetPortal's picker from the cart hotkey: {exception.InnerException ?? exception}");
                // An exception thrown inside the prefix does not end the shortcut. If the picker
                // opened anyway, the cart is still handed to it.
                return IsTargetPortalMapTeleporting() ? TargetPortalPrefixResult.PickerOpened : TargetPortalPrefixResult.Unavailable;
            }
        }

        private static Type FindTargetPortalMapType()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("TargetPortal.Map", throwOnError: false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// The nested prefix is accepted only with the exact signature bool(TeleportWorldTrigger,
        /// Collider). Any other shape gives null, and the caller treats that as Unavailable.
        /// </summary>
        private static MethodInfo FindTargetPortalPrefix(Type mapType)
        {
            if (mapType == null) return null;
            foreach (var nested in mapType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (nested.Name != "OpenMapOnPortalEnter") continue;
                var prefix = nested.GetMethod("Prefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var parameters = prefix?.GetParameters();
                if (prefix?.ReturnType == typeof(bool) && parameters is { Length: 2 }
                    && parameters[0].ParameterType == typeof(TeleportWorldTrigger)
                    && parameters[1].ParameterType == typeof(Collider))
                {
                    return prefix;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the objects a real portal entry would supply. Only the local player is accepted.
        /// </summary>
        private static bool TryGetTargetPortalTriggerContext(
            Player player, TeleportWorld portal, out TeleportWorldTrigger trigger, out Collider playerCollider)
        {
            trigger = null;
            playerCollider = null;
            if (player == null || player != Player.m_localPlayer || portal == null || !portal.gameObject.activeInHierarchy) return false;
            // The collider must sit on the player object itself, enabled and active, not on a
            // child that has no Player component.
            foreach (var collider in player.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy
                    && collider.GetComponent<Player>() == player)
                {
                    playerCollider = collider;
                    break;
                }
            }
            if (playerCollider == null) return false;
            // Picks the first active, enabled trigger collider whose nearest portal ancestor is
            // this portal. This excludes triggers of another portal nested under it, and root
            // objects that have no parent.
            foreach (var candidate in portal.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                var collider = candidate != null ? candidate.GetComponent<Collider>() : null;
                if (candidate == null || collider == null || !collider.enabled || !collider.isTrigger
                    || !candidate.gameObject.activeInHierarchy || candidate.transform.parent == null
                    || candidate.GetComponentInParent<TeleportWorld>() != portal)
                {
                    continue;
                }
                trigger = candidate;
                return true;
            }
            return false;
        }

        private static FieldInfo FindTargetPortalTeleportingField()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var mapType = assembly.GetType("TargetPortal.Map", throwOnError: false);
                var field = mapType?.GetField("Teleporting", BindingFlags.Public | BindingFlags.Static);
                if (field?.FieldType == typeof(bool)) return field;
            }
            return null;
        }

        /// <summary>
        /// Evaluated lazily, so each modifier is read only when the matcher enumerates it.
        /// </summary>
        private static IEnumerable<bool> ModifiersHeld(KeyboardShortcut shortcut)
        {
            foreach (var modifier in shortcut.Modifiers)
                yield return Input.GetKey(modifier);
        }

        private static IEnumerable<bool> NoModifiersRequired()
        {
            yield break;
        }

        /// <summary>
        /// Includes inactive or unbound main keys. A None main key or a key not pressed this frame
        /// returns false before any modifier is read.
        /// </summary>
        private static bool IsRawShortcutDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Example: with LeftShift held and LeftControl up, the result is
        /// "LeftShift:held,LeftControl:up" and allHeld is false. With no modifiers it is "none" and
        /// allHeld stays true.
        /// </summary>
        private static string FormatModifierState(KeyboardShortcut shortcut, out bool allHeld)
        {
            var parts = new List<string>();
            allHeld = true;
            foreach (var modifier in shortcut.Modifiers)
            {
                var held = Input.GetKey(modifier);
                parts.Add($"{modifier}:{(held ? "held" : "up")}");
                allHeld &= held;
            }
            return parts.Count == 0 ? "none" : string.Join(",", parts);
        }

        /// <summary>
        /// Outcomes get a "hotkey-" prefix; for example "context-invalidated" is logged as
        /// "hotkey-context-invalidated". Nothing is built when diagnostics are off.
        /// </summary>
        private static void LogHotkeyOutcome(Player player, CartTransitionKind transition, string outcome, Vagon cart)
        {
            if (TeleportCartsPlugin.DiagnosticsEnabled)
                TeleportCartsPlugin.LogDiagnostic(
                    CartTransportDiagnostics.Event(player, transition, $"hotkey-{outcome}", cart, attached: false));
        }

        private static void Arm(int frame, ShortcutContext context)
        {
            _armedFrame = frame;
            _armedContext = context;
        }

        /// <summary>
        /// Any open chat, menu, inventory, console, text input or editor blocks the shortcut. Types
        /// that cannot be found count as not blocking.
        /// </summary>
        internal static bool IsUiBlocking()
        {
            if (Branomex.Shared.ConfigurationUi.WrapperUiInput.IsBlocking
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible()
                || SingletonBool("InventoryGui", "instance", "IsVisible")
                || SingletonBool("Console", "instance", "IsVisible")
                || SingletonBool("TextInput", "instance", "IsVisible")
                || SingletonBool("TextInput", "instance", "HasFocus")
                || SingletonBool("Branomex.Shared.YamlEditor.YamlEditorRegistry", null, "IsOpen"))
                return true;
            return false;
        }

        /// <summary>
        /// Reads a bool by name through reflection. It looks first in the game assembly, then in
        /// the shared library's assembly. With an instanceName, the static instance is fetched
        /// first, and a null instance yields false. The member is then tried as a parameterless
        /// bool method, a bool property and a bool field, in that order. Anything missing or of
        /// another type yields false.
        /// </summary>
        private static bool SingletonBool(string typeName, string instanceName, string memberName)
        {
            var type = typeof(Player).Assembly.GetType(typeName)
                ?? typeof(ShortcutConsumptionState).Assembly.GetType(typeName);
            if (type == null) return false;
            object target = null;
            if (instanceName != null)
            {
                target = type.GetProperty(instanceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(null)
                    ?? type.GetField(instanceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(null);
                if (target == null) return false;
            }
            var method = type.GetMethod(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method?.ReturnType == typeof(bool)) return (bool)method.Invoke(target, null);
            var property = type.GetProperty(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property?.PropertyType == typeof(bool)) return (bool)property.GetValue(target);
            var field = type.GetField(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.FieldType == typeof(bool) && (bool)field.GetValue(target);
        }

        /// <summary>
        /// Skipped when the HUD or localization is not yet created. The key is localized before
        /// display.
        /// </summary>
        private static void ShowCenterMessage(string key)
        {
            if (MessageHud.instance != null && Localization.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(key));
        }
    }
}
