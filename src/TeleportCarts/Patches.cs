/*
 * Harmony patches hook the game's teleport, portal, dungeon entrance, cart update and input
 * methods so a cart travels with the local player. Portal and dungeon patches bracket the native
 * call with Enter/Exit transition markers, which TeleportTo then uses to classify the transition.
 * The TeleportTo prefix chooses a cart (explicit, attached or mount-pulled) and checks policy,
 * world blocking and ceiling clearance. It hands its decision to the postfix through Harmony's
 * __state, and the postfix either defers the cart or places it at once. The UpdateTeleport postfix
 * completes deferred transports once teleporting ends and the destination area is ready, and death
 * cancels them. Input patches report the cart hotkey's buttons as unpressed whenever
 * CartShortcutInput claims them.
 */
using HarmonyLib;
using Branomex.Shared.Input;
using UnityEngine;

namespace TeleportCarts;

/// <summary>
/// Postfix on Humanoid.IsTeleportable. For players it records the allowAllItems argument and the
/// current frame, whatever the result. It only ever narrows a true answer: when the mod and portal
/// transitions are enabled and the player has an attached or mount-pulled cart, the result becomes
/// whether that cart is teleportable under the same allowAllItems setting.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
internal static class HumanoidCartTeleportablePatch
{
    /// <summary>
    /// The frame stamp lets readers compare it with Time.frameCount to see whether the flag belongs
    /// to the current frame. It starts at -1, which no frame count equals.
    /// </summary>
    internal static bool LastAllowAllItems;
    internal static int LastAllowAllItemsFrame = -1;

    private static void Postfix(Humanoid __instance, bool allowAllItems, ref bool __result)
    {
        if (__instance is Player)
        {
            LastAllowAllItems = allowAllItems;
            LastAllowAllItemsFrame = Time.frameCount;
        }

        // Any early return leaves the native result untouched. The attached cart is tried before
        // the mount cart, and both lookups write the same out variable.
        if (!__result
            || !TeleportCartsPlugin.IsEnabled
            || __instance is not Player player
            || !TeleportCartsPlugin.Policy.IsTransitionEnabled(
                CartTransitionKind.Portal,
                TeleportCartsPlugin.BasementsInstalled)
            || (!CartTransport.TryGetAttached(player, TeleportCartsPlugin.Policy, out var attachedCart)
                && !CartTransport.TryGetMountCart(player, TeleportCartsPlugin.Policy, out attachedCart)))
            return;

        __result = CartTransport.CartIsTeleportable(attachedCart, allowAllItems);
    }
}

/// <summary>
/// Moves the chosen cart along with the local player's TeleportTo. A default TeleportCartState has
/// ShouldTransport false and a null Cart, so the postfix only clears transition bookkeeping.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class PlayerCartTeleportPatch
{
    /// <summary>
    /// Mount is non-null only for a mount-pulled cart. The postfix checks it before WasAttached, so
    /// the mount path wins whenever a capture exists.
    /// </summary>
    private readonly struct TeleportCartState
    {
        public TeleportCartState(
            bool shouldTransport,
            Vagon cart,
            CartTransitionKind transition,
            bool wasAttached,
            CartAttachedPose? attachedPose,
            MountCartCapture mount = null)
        {
            ShouldTransport = shouldTransport;
            Cart = cart;
            Transition = transition;
            WasAttached = wasAttached;
            AttachedPose = attachedPose;
            Mount = mount;
        }

        public bool ShouldTransport { get; }
        public Vagon Cart { get; }
        public CartTransitionKind Transition { get; }
        public bool WasAttached { get; }
        public CartAttachedPose? AttachedPose { get; }
        public MountCartCapture Mount { get; }
    }

    /// <summary>
    /// Returns false only when a world teleport is blocked. Every other refusal keeps the default
    /// state and returns true, so the player still teleports, just without the cart.
    /// </summary>
    private static bool Prefix(
        Player __instance,
        Vector3 pos,
        Quaternion rot,
        bool distantTeleport,
        out TeleportCartState __state)
    {
        // Set first so every early return gives the postfix a no-transport state.
        __state = default;
        if (__instance != Player.m_localPlayer)
            return true;
        // Runs before classification and policy checks, so it is called even when the transition
        // is later skipped. The postfix always ends it again.
        if (TeleportCartsPlugin.IsEnabled)
            CartTransport.PrepareDirectPortalCart(__instance, TeleportCartsPlugin.Policy);
        if (!TeleportCartsPlugin.IsEnabled)
            return true;

        var transition = CartTransport.ClassifyCurrentTransition(__instance);
        if (!TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled))
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                __instance,
                transition,
                "skipped-policy"));
            return true;
        }

        var mountTransport = false;
        // TryGetTransportCart reports both the cart and whether it was explicitly chosen. The
        // mount cart is tried only when it finds nothing, and success there makes this a mount
        // transport.
        if (!CartTransport.TryGetTransportCart(
                __instance,
                TeleportCartsPlugin.Policy,
                out var cart,
                out var explicitCart))
        {
            if (!CartTransport.TryGetMountCart(
                    __instance,
                    TeleportCartsPlugin.Policy,
                    out cart))
                return true;
            mountTransport = true;
        }
        else if (!explicitCart
            && CartTransport.TryGetMountCart(
                __instance,
                TeleportCartsPlugin.Policy,
                out var opportunisticMountCart)
            && opportunisticMountCart == cart)
        {
            // The cart was found without being chosen explicitly, but it is the same object as the
            // mount cart, so it takes the mount path as well.
            mountTransport = true;
        }

        // If the mount state can't be captured, the prefix drops the cart and lets the player
        // teleport alone.
        var mount = mountTransport ? CartTransport.CaptureMountCart(__instance, cart) : null;
        if (mountTransport && mount == null)
            return true;

        // The only case that cancels the player's own teleport: returning false skips the native
        // TeleportTo.
        if (transition == CartTransitionKind.World
            && CartTransport.IsWorldTeleportBlocked())
        {
            __instance.Message(MessageHud.MessageType.Center, "$tcart_blocked_world");
            return false;
        }

        // The last argument is true only for a cart that was neither explicit nor mount-pulled. On
        // failure the measured heights are logged, and the player teleports without the cart
        // because the state stays default.
        if (!CartTransport.HasVerticalClearance(
                cart,
                pos,
                rot,
                TeleportCartsPlugin.Policy,
                out var availableHeight,
                out var cartHeight,
                transition,
                !explicitCart && !mountTransport))
        {
            TeleportCartsPlugin.Log.LogWarning(
                $"{CartTransportDiagnostics.Event(__instance, transition, "blocked-clearance", cart)} "
                    + $"availableHeight={availableHeight:0.#} cartHeight={cartHeight:0.#}");
            // Either singleton may be missing, for example before the HUD exists; the message is
            // then skipped.
            if (MessageHud.instance != null && Localization.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    Localization.instance.Localize("$tcart_blocked_low_ceiling"));
            }
            return true;
        }

        // Only an explicitly chosen cart gets its attached pose captured. That pose is handed to
        // the deferred transport in the postfix.
        CartAttachedPose? attachedPoseForState = explicitCart
            ? CartTransport.CaptureAttachedPose(__instance, cart)
            : null;
        // WasAttached is filled from explicitCart, so for the postfix "attached" means explicitly
        // chosen.
        __state = new TeleportCartState(
            true,
            cart,
            transition,
            explicitCart,
            attachedPoseForState,
            mount);
        return true;
    }

    /// <summary>
    /// Runs for every local-player TeleportTo and ends direct-portal mode first. It then takes one
    /// of four paths: nothing to move, mount deferral, explicit-cart deferral, or a detached cart
    /// that is deferred or placed at once. Every path clears the explicit target and the dungeon
    /// transition.
    /// </summary>
    private static void Postfix(
        Player __instance,
        Vector3 pos,
        Quaternion rot,
        bool distantTeleport,
        TeleportCartState __state,
        bool __result)
    {
        if (__instance != Player.m_localPlayer)
            return;
        CartTransport.EndDirectPortalCart();
        var cart = __state.Cart;
        // __result false means the native teleport did not start, so nothing moves even when the
        // prefix picked a cart.
        if (!__state.ShouldTransport || !__result || cart == null)
        {
            CartTransport.ClearExplicitTargetCart();
            CartTransport.ClearDungeonTransition();
            return;
        }

        if (__state.Mount != null)
        {
            // Detached before the pending transport starts. The captured mount state travels with
            // the transport for use on arrival.
            cart.Detach();
            var started = CartTransport.BeginPendingTransport(
                cart,
                false,
                __state.Transition,
                pos,
                rot,
                null,
                TeleportCartsPlugin.Policy,
                __state.Mount);
            // started is false when BeginPendingTransport declines, and that case is logged under
            // the missing-zdo tag.
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                __instance,
                __state.Transition,
                started ? "deferred-mount-cart" : "deferred-missing-zdo",
                cart,
                attached: true));
            CartTransport.ClearExplicitTargetCart();
            CartTransport.ClearDungeonTransition();
            return;
        }

        var wasAttached = __state.WasAttached;
        if (wasAttached)
        {
            cart.Detach();
            var started = CartTransport.BeginPendingTransport(
                cart,
                wasAttached,
                __state.Transition,
                pos,
                rot,
                __state.AttachedPose,
                TeleportCartsPlugin.Policy);
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                __instance,
                __state.Transition,
                started ? "deferred" : "deferred-missing-zdo",
                cart,
                attached: true));
            CartTransport.ClearExplicitTargetCart();
            CartTransport.ClearDungeonTransition();
            return;
        }

        var cartTransition = __state.Transition;
        // The second argument is false because attached carts already returned above.
        var deferHotkeyCart = CartArrivalDecision.ShouldDeferDetachedHotkey(
            CartTransport.IsExplicitHotkeyCart(cart),
            false);
        // The non-short-circuit | evaluates both flags. Either one defers placement to the arrival
        // patch, which waits until the destination area is ready.
        if (distantTeleport | deferHotkeyCart)
        {
            var started = CartTransport.BeginPendingTransport(
                cart,
                false,
                cartTransition,
                pos,
                rot,
                null,
                TeleportCartsPlugin.Policy);
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                __instance,
                cartTransition,
                started ? "deferred" : "deferred-missing-zdo",
                cart,
                false));
            CartTransport.ClearExplicitTargetCart();
            CartTransport.ClearDungeonTransition();
            return;
        }

        // Otherwise the cart is placed now. A failed placement is logged with the position it
        // carries, and the flow continues.
        var placement = CartTransport.Transport(
            cart,
            pos,
            rot,
            TeleportCartsPlugin.Policy,
            cartTransition);
        var cartPosition = placement.Position;
        TeleportCartsPlugin.LogDiagnostic(
            CartTransportDiagnostics.Event(
                __instance,
                cartTransition,
                "target",
                cart,
                wasAttached,
                position: cartPosition)
            + " nativeTarget=" + CartTransportDiagnostics.Format(pos)
            + " finalPlayer=" + CartTransportDiagnostics.Format(__instance.transform.position) + " "
            + $"rotation={rot.eulerAngles} finalRotation={__instance.transform.rotation.eulerAngles} "
            + $"offset={TeleportCartsPlugin.Policy.ForwardOffset:0.##} distant={distantTeleport} placed={placement.Success}");
        TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
            __instance,
            cartTransition,
            placement.Success ? "placed" : "placement-failed",
            cart,
            false,
            position: cartPosition));
        CartTransport.ClearExplicitTargetCart();
        // The transported message depends on HasTeleported, not on placement.Success.
        if (CartTransport.HasTeleported(cart)
            && MessageHud.instance != null
            && Localization.instance != null)
        {
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$tcart_transported_message"));
        }
        TeleportCartsPlugin.LogDiagnostic($"{CartTransportDiagnostics.Event(
                __instance,
                cartTransition,
                "completed",
                cart,
                wasAttached,
                position: cartPosition)} "
                + $"target={CartTransportDiagnostics.Format(pos)} distant={distantTeleport}");
        CartTransport.ClearDungeonTransition();
    }
}

/// <summary>
/// Second TeleportTo patch, for ally carts. The prefix stages them for the current transition, or
/// cancels staged work while the mod is off. The postfix keeps the staged set only if TeleportTo
/// returned true.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class PlayerAllyCartTeleportPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
            return;
        if (!TeleportCartsPlugin.IsEnabled)
        {
            AllyCartTransport.Cancel();
            return;
        }
        AllyCartTransport.Stage(
            __instance,
            TeleportCartsPlugin.Policy,
            CartTransport.ClassifyCurrentTransition(__instance));
    }

    private static void Postfix(Player __instance, bool __result)
    {
        if (__instance == Player.m_localPlayer)
            AllyCartTransport.DiscardStagedUnless(__result);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class PlayerCartHotkeyPatch
{
    /// <summary>
    /// Processes the cart hotkey before Player.Update runs, for the local player only.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            CartShortcutInput.ProcessPlayerUpdate(__instance);
    }
}

/// <summary>
/// The prefix records whether the player was teleporting before UpdateTeleport. In the postfix, a
/// true __state while IsTeleporting is now false marks the frame the teleport ended.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
internal static class PlayerCartArrivalPatch
{
    private static void Prefix(Player __instance, out bool __state)
    {
        __state = __instance.IsTeleporting();
    }

    /// <summary>
    /// Very high priority and ordering before the patch with the named Harmony ID make this postfix
    /// run ahead of those UpdateTeleport postfixes.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyBefore("branomex.TeleportCreatures")]
    private static void Postfix(Player __instance, bool __state)
    {
        if (__instance != Player.m_localPlayer)
            return;

        // Ally carts get an arrival call only on the finishing frame, but a tick on every frame
        // without teleporting.
        if (!__instance.IsTeleporting())
        {
            if (__state)
                AllyCartTransport.OnArrivalFrame(__instance);
            AllyCartTransport.Tick(__instance, TeleportCartsPlugin.Policy);
        }

        if (!CartTransport.HasPendingTransport
            || !CartTransport.CanContinuePendingTransport(__instance))
            return;

        if (__instance.IsTeleporting())
            return;

        // The rider push happens once, on the finishing frame, before the area readiness check.
        if (__state)
            CartTransport.PushRiderForMountCart(__instance, TeleportCartsPlugin.Policy);

        // This postfix runs on each update and the pending transport stays set, so an area that
        // isn't ready is noted now and retried on a later frame.
        if (ZNetScene.instance == null
            || !ZNetScene.instance.IsAreaReady(__instance.transform.position))
        {
            CartTransport.ObserveDestinationAreaUnavailable(__instance);
            return;
        }

        CartTransport.CompleteAfterArrival(__instance, TeleportCartsPlugin.Policy);
    }
}

/// <summary>
/// Clearing the pending transport on death keeps later arrival frames from completing it.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class PlayerCartDeathPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            CartTransport.CancelPending();
    }
}

/// <summary>
/// Only an entrance with a target point marks a dungeon transition. The postfix always calls Exit,
/// so Exit also runs without a matching Enter.
/// </summary>
[HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
internal static class TeleportCartTransitionPatch
{
    private static void Prefix(Teleport __instance)
    {
        if (!TeleportCartsPlugin.IsEnabled || __instance.m_targetPoint == null)
            return;

        CartTransport.EnterDungeonTransition();
    }

    private static void Postfix()
    {
        CartTransport.ExitDungeonTransition();
    }
}

/// <summary>
/// Adds the cart hint to a dungeon entrance's hover text, using the kind from
/// GetDungeonHoverTransitionKind.
/// </summary>
[HarmonyPatch(typeof(Teleport), nameof(Teleport.GetHoverText))]
internal static class TeleportHoverPatch
{
    private static void Postfix(Teleport __instance, ref string __result)
    {
        __result = CartTransport.AppendHoverHint(
            __result,
            CartTransport.GetDungeonHoverTransitionKind(),
            __instance);
    }
}

/// <summary>
/// Same bracketing as the dungeon patch: Enter runs only while the mod is enabled, and Exit always
/// runs.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class TeleportWorldCartTransitionPatch
{
    private static void Prefix()
    {
        if (!TeleportCartsPlugin.IsEnabled)
            return;
        CartTransport.EnterPortalTransition();
    }

    private static void Postfix()
    {
        CartTransport.ExitPortalTransition();
    }
}

/// <summary>
/// Only colliders that carry a Player component are reported as portal entries.
/// </summary>
[HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
internal static class TeleportWorldTriggerCartTransitionPatch
{
    private static void Prefix(Collider colliderIn)
    {
        var player = colliderIn.GetComponent<Player>();
        if (player != null)
            CartTransport.ObservePortalEntry(player);
    }
}

/// <summary>
/// Portal hover text always uses the Portal transition kind.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
internal static class TeleportWorldHoverPatch
{
    private static void Postfix(TeleportWorld __instance, ref string __result)
    {
        __result = CartTransport.AppendHoverHint(
            __result,
            CartTransitionKind.Portal,
            __instance);
    }
}

/// <summary>
/// Before Vagon.Update, a cart with no attach joint but a saved hitch flag is detached when
/// CartHitchDecision treats the flag as stale. Only carts with a valid network view are checked.
/// Ownership and the saved flag decide, and hasJoint is always false here.
/// </summary>
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Update))]
internal static class VagonStaleHitchPatch
{
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Vagon __instance)
    {
        if (!TeleportCartsPlugin.IsEnabled || __instance.m_attachJoin != null)
            return;

        var view = __instance.m_nview;
        if (view == null || !view.IsValid())
            return;

        if (!CartHitchDecision.ShouldClearStaleFlag(
                view.IsOwner(),
                hasJoint: false,
                CartTransport.SavedHitchFlag(__instance)))
            return;

        __instance.Detach();
        TeleportCartsPlugin.LogDiagnostic(
            $"Cleared a saved hitch without a joint: cartId={view.GetZDO().m_uid}");
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
internal static class ZInputCartGetButtonDownPatch
{
    /// <summary>
    /// When TrySuppress claims the button for a down query, the result is forced to false and the
    /// original is skipped. Otherwise the game's input runs unchanged.
    /// </summary>
    private static bool Prefix(string name, ref bool __result)
    {
        if (!CartShortcutInput.TrySuppress(name, ButtonQueryKind.Down))
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
internal static class ZInputCartGetButtonPatch
{
    /// <summary>
    /// Same as the down patch, for held queries.
    /// </summary>
    private static bool Prefix(string name, ref bool __result)
    {
        if (!CartShortcutInput.TrySuppress(name, ButtonQueryKind.Held))
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
internal static class ZInputCartGetButtonUpPatch
{
    /// <summary>
    /// Same as the down patch, for release queries.
    /// </summary>
    private static bool Prefix(string name, ref bool __result)
    {
        if (!CartShortcutInput.TrySuppress(name, ButtonQueryKind.Up))
            return true;
        __result = false;
        return false;
    }
}
