/*
 * Moves a cart along with the local player through portals and dungeon or basement entrances, and
 * finishes the move once the player has arrived. Callers use the Enter, Exit and Observe methods
 * to record which transition is under way, and the attached, mount and hotkey lookups to choose a
 * cart. BeginPendingTransport copies everything about the cart into static pending fields, keyed
 * by the cart's record id. CompleteAfterArrival is then called repeatedly at the destination. It
 * either writes the record while the cart is still unloaded, or places and re-hitches the live
 * cart, and ClearPendingTransport ends the journey. All state is static and belongs to the one
 * local player.
 */
using System;
using UnityEngine;

namespace TeleportCarts;

internal static class CartTransport
{
    /// <summary>
    /// Cache key for hover-hint availability. Player, session, hover object and policy are compared
    /// by reference, so a new ZNet instance or a replaced policy object makes a new key and forces
    /// a fresh cart lookup rather than reusing an old result.
    /// </summary>
    private readonly struct CartHoverContextKey : IEquatable<CartHoverContextKey>
    {
        private readonly Player _player;
        private readonly object _session;
        private readonly object _hover;
        private readonly CartTransitionKind _transition;
        private readonly EffectiveCartPolicy _policy;
        public CartHoverContextKey(Player player, object session, object hover, CartTransitionKind transition, EffectiveCartPolicy policy)
        {
            _player = player; _session = session; _hover = hover; _transition = transition; _policy = policy;
        }
        public bool Equals(CartHoverContextKey other) => ReferenceEquals(_player, other._player) && ReferenceEquals(_session, other._session)
            && ReferenceEquals(_hover, other._hover) && _transition == other._transition && ReferenceEquals(_policy, other._policy);
    }
    /// <summary>
    /// A recorded portal entry makes the journey a direct portal cart only within 30 seconds of
    /// capture and 10 metres of the player. The 10 m value is also used throughout as the largest
    /// accepted gap between a found floor and the probed height.
    /// </summary>
    private const float DirectPortalSourceLifetimeSeconds = 30f;
    private const float DirectPortalSourceDistance = 10f;
    /// <summary>
    /// CompleteAfterArrival adds one attempt per call, so placement and re-attach of a non-mount
    /// cart stop after 30 calls.
    /// </summary>
    private const int MaximumPendingCartAttempts = 30;
    /// <summary>
    /// Limits how long a detached hotkey cart may wait for its destination area, and later how long
    /// its written record may wait to load.
    /// </summary>
    private const float MaximumDetachedHotkeyArrivalWaitSeconds = 30f;
    /// <summary>
    /// Floor probes start 1.5 m above the pose and run 4.5 m down, so they reach 3 m below it.
    /// </summary>
    private const float MountCartFloorProbeHeight = 1.5f;
    private const float MountCartFloorProbeDepth = 3f;

    private static bool _portalTransition;
    private static bool _dungeonTransition;
    /// <summary>
    /// The kind is fixed at dungeon entry and survives ExitDungeonTransition. It is cleared only by
    /// ClearDungeonTransition or CancelPending, so classification keeps reporting the entry kind
    /// after the active flag drops.
    /// </summary>
    private static CartTransitionKind? _dungeonTransitionKind;
    private static int _mountCartFloorMask;
    private static Vector3 _portalSourcePosition;
    private static float _portalSourceCapturedAt;
    private static bool _hasPortalSource;
    private static bool _directPortalTransition;
    /// <summary>
    /// Has a value exactly while a journey is pending. HasPendingTransport reads it, and every
    /// ending path nulls it through ClearPendingTransport.
    /// </summary>
    private static ZDOID? _pendingCartId;
    private static bool _pendingCartAttached;
    /// <summary>
    /// Reassigned by every BeginPendingTransport, and reset by neither clear method.
    /// </summary>
    private static bool _pendingCartHitchFlag = true;
    /// <summary>
    /// True for a non-mount journey whose cart was picked by hotkey and is not attached. Such a
    /// cart is placed on its own and never re-attached.
    /// </summary>
    private static bool _pendingDetachedHotkey;
    private static int _pendingCartAttempts;
    private static bool _pendingCartUnavailableLogged;
    private static bool _pendingDetachedLandingUnavailableLogged;
    private static bool _pendingRecordWriteUnconfirmedLogged;
    /// <summary>
    /// Set once the cart or its record has been moved to the destination. It decides which branch
    /// of CompleteAfterArrival runs on the next call.
    /// </summary>
    private static bool _pendingCartPlaced;
    /// <summary>
    /// Whether this client held the cart's view or record after claiming it at the source. This
    /// lets an unloaded record be written at the destination.
    /// </summary>
    private static bool _pendingCartSourceOwnershipCaptured;
    private static CartTransitionKind _pendingCartTransition;
    private static Quaternion _pendingCartRotation;
    private static Vector3 _pendingCartTarget;
    /// <summary>
    /// Cart offset and rotation in the player's frame, captured at the source for attached carts.
    /// </summary>
    private static Vector3 _pendingCartLocalPosition;
    private static Quaternion _pendingCartLocalRotation;
    /// <summary>
    /// How far the player is pushed forward on arrival: the policy forward offset, plus the cart's
    /// forward collider extent when the cart is attached.
    /// </summary>
    private static float _pendingAttachedPlayerPushDistance;
    /// <summary>
    /// Cart collider box in the cart's own frame. It is captured only for detached hotkey journeys,
    /// because only the unloaded landing search uses it.
    /// </summary>
    private static Bounds? _pendingDetachedLocalBounds;
    private static float _pendingStartedAt;
    private static MountCartCapture _pendingMount;
    /// <summary>
    /// A value of -1 means the mount wait clock has not started. The first mount completion call
    /// sets it to the current time.
    /// </summary>
    private static float _pendingMountWaitStartedAt = -1f;
    private static bool _pendingMountWaitLogged;
    private static int _pendingMountRehitchFailures;
    private static bool _pendingMountRiderPushed;
    /// <summary>
    /// Time and pose of the record write for a detached hotkey cart. They are used to judge whether
    /// the live cart later appears where it was written.
    /// </summary>
    private static float _pendingRecordMovedAt;
    private static Vector3 _pendingRecordLandingPosition;
    private static Quaternion _pendingRecordLandingRotation;
    private static Vagon _explicitTargetCart;
    /// <summary>
    /// Hover results are reused for 0.2 of the Time.time clock per key. This stops the nearby-cart
    /// scan in GetShortcutTarget from running on every frame the hint is drawn.
    /// </summary>
    private static readonly Branomex.Shared.Timing.TimedContextCache<CartHoverContextKey, CartShortcutTarget> HoverAvailability =
        new Branomex.Shared.Timing.TimedContextCache<CartHoverContextKey, CartShortcutTarget>(0.2);

    /// <summary>
    /// Only the local player's entry is recorded. PrepareDirectPortalCart later tests the stored
    /// position and time, and a new entry clears the direct flag until that test runs again.
    /// </summary>
    public static void ObservePortalEntry(Player player)
    {
        if (player == null || player != Player.m_localPlayer) return;
        _portalSourcePosition = player.transform.position;
        _portalSourceCapturedAt = Time.time;
        _hasPortalSource = true;
        _directPortalTransition = false;
    }
    public static void EnterPortalTransition() { _portalTransition = true; _directPortalTransition = false; }
    public static void ExitPortalTransition() { _portalTransition = false; _directPortalTransition = false; ClearPortalSource(); }
    /// <summary>
    /// The environment is read at the moment of entry. The stored kind is what classification
    /// returns afterwards, even once the player is somewhere else.
    /// </summary>
    public static void EnterDungeonTransition()
    {
        _dungeonTransition = true;
        _dungeonTransitionKind = IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
    }
    public static void ExitDungeonTransition() => _dungeonTransition = false;
    public static void ClearDungeonTransition() { _dungeonTransition = false; _dungeonTransitionKind = null; }

    public static void SetExplicitTargetCart(Vagon cart) => _explicitTargetCart = cart;
    public static void ClearExplicitTargetCart() => _explicitTargetCart = null;
    /// <summary>
    /// The teleport origin is dropped whether or not the given cart was the explicit target.
    /// </summary>
    public static void ClearTargetPortalHotkey(Vagon cart) { if (ReferenceEquals(_explicitTargetCart, cart)) _explicitTargetCart = null; _teleportOrigin = null; }

    /// <summary>
    /// Example: an entry captured 12 s ago and 4 m from the player sets the flag. The same entry
    /// after 31 s, or at 11 m, clears it. No entry clears it too.
    /// </summary>
    public static void PrepareDirectPortalCart(Player player, EffectiveCartPolicy policy)
    {
        _directPortalTransition = _hasPortalSource
            && Time.time - _portalSourceCapturedAt <= DirectPortalSourceLifetimeSeconds
            && Vector3.Distance(player.transform.position, _portalSourcePosition) <= DirectPortalSourceDistance;
    }
    public static void EndDirectPortalCart() { _directPortalTransition = false; ClearPortalSource(); }
    /// <summary>
    /// Full reset. Unlike ClearPendingTransport, it also drops the portal and dungeon flags, the
    /// portal source, the stored dungeon kind and the explicit hotkey cart, and it cancels
    /// AllyCartTransport.
    /// </summary>
    public static void CancelPending()
    {
        _portalTransition = false;
        _dungeonTransition = false;
        _directPortalTransition = false;
        ClearPortalSource();
        _pendingCartId = null;
        _pendingCartAttached = false;
        _pendingDetachedHotkey = false;
        _pendingCartAttempts = 0;
        _pendingCartUnavailableLogged = false;
        _pendingDetachedLandingUnavailableLogged = false;
        _pendingRecordWriteUnconfirmedLogged = false;
        _pendingCartPlaced = false;
        _pendingCartSourceOwnershipCaptured = false;
        _pendingCartTransition = CartTransitionKind.Portal;
        _dungeonTransitionKind = null;
        _pendingCartRotation = default;
        _pendingCartTarget = default;
        _pendingCartLocalPosition = default;
        _pendingCartLocalRotation = default;
        _pendingAttachedPlayerPushDistance = 0f;
        _pendingDetachedLocalBounds = null;
        _pendingStartedAt = 0f;
        _pendingMount = null;
        _pendingMountWaitStartedAt = -1f;
        _pendingMountWaitLogged = false;
        _pendingMountRehitchFailures = 0;
        _pendingMountRiderPushed = false;
        _pendingRecordMovedAt = 0f;
        _pendingRecordLandingPosition = default;
        _pendingRecordLandingRotation = default;
        _explicitTargetCart = null;
        AllyCartTransport.Cancel();
    }
    /// <summary>
    /// Checked in priority order: an active portal transition, then an active dungeon transition
    /// with its stored or current kind, then a leftover stored kind. Last comes a guess from where
    /// the player is now: a basement gives Basement, and being inside gives Dungeon.
    /// </summary>
    public static CartTransitionKind ClassifyCurrentTransition(Player player)
    {
        if (_portalTransition) return CartTransitionKind.Portal;
        if (_dungeonTransition) return _dungeonTransitionKind ?? (IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon);
        if (_dungeonTransitionKind.HasValue) return _dungeonTransitionKind.Value;
        return IsInBasement() ? CartTransitionKind.Basement : player.InInterior() ? CartTransitionKind.Dungeon : CartTransitionKind.Portal;
    }

    /// <summary>
    /// Scans every cart within the search radius and returns the first one attached to this player.
    /// Distances are compared squared, so a 5 m radius is tested against 25.
    /// </summary>
    public static bool TryGetAttached(Player player, EffectiveCartPolicy policy, out Vagon cart)
    {
        cart = null;
        if (player == null) return false;
        float radiusSq = policy.SearchRadius * policy.SearchRadius;
        Vector3 playerPos = player.transform.position;
        foreach (Vagon candidate in Vagon.m_instances)
        {
            if (candidate == null) continue;
            if ((candidate.transform.position - playerPos).sqrMagnitude > radiusSq) continue;
            if (candidate.IsAttached(player)) { cart = candidate; break; }
        }
        return cart != null;
    }

    /// <summary>
    /// The decision receives whether the cart is attached to anything and whether its container is
    /// open. A cart without a container counts as not in use.
    /// </summary>
    internal static bool IsFreeForHotkey(Vagon cart) => CartTransportDecision.IsFreeForHotkey(
        cart.IsAttached(), cart.m_container != null && cart.m_container.IsInUse());

    public static bool TryGetAttachedOrMountCart(Player player, EffectiveCartPolicy policy, out Vagon cart)
        => TryGetAttached(player, policy, out cart) || TryGetMountCart(player, policy, out cart);

    /// <summary>
    /// An attached or mount cart takes precedence. The closest-unattached scan runs only when
    /// neither is found.
    /// </summary>
    public static CartShortcutTarget GetShortcutTarget(Player player, EffectiveCartPolicy policy)
    {
        if (TryGetAttachedOrMountCart(player, policy, out _)) return CartShortcutDecision.Select(true, false);
        return CartShortcutDecision.Select(false, TryGetClosestUnattached(player, policy, out _));
    }

    /// <summary>
    /// Keeps the nearest free cart by squared distance. A candidate exactly as close as the current
    /// best is skipped, so among ties the earliest in m_instances wins. The free check runs last,
    /// after the cheaper distance tests.
    /// </summary>
    public static bool TryGetClosestUnattached(Player player, EffectiveCartPolicy policy, out Vagon cart)
    {
        cart = null;
        if (player == null) return false;
        if (policy is null) return false;
        Vector3 origin = player.transform.position;
        float radius = policy.SearchRadius, radiusSq = radius * radius;
        float bestDistance = float.PositiveInfinity; Vagon best = null;
        foreach (Vagon candidate in Vagon.m_instances)
        {
            if (candidate == null) continue;
            float distanceSq = (candidate.transform.position - origin).sqrMagnitude;
            if (distanceSq > radiusSq || distanceSq >= bestDistance || !IsFreeForHotkey(candidate)) continue;
            bestDistance = distanceSq; best = candidate;
        }
        cart = best;
        return best != null;
    }

    /// <summary>
    /// A hovered portal counts only when it has a target. Otherwise a dungeon teleport with a
    /// target point counts, classed as Basement or Dungeon by the current environment. When false
    /// is returned, the kind is left as Portal.
    /// </summary>
    public static bool TryGetHotkeyTransition(Player player, out CartTransitionKind kind)
    {
        kind = CartTransitionKind.Portal;
        GameObject hovering = player.m_hovering;
        if (hovering == null) return false;
        TeleportWorld portal = hovering.GetComponentInParent<TeleportWorld>();
        if (portal != null && portal.TargetFound()) { kind = CartTransitionKind.Portal; return true; }
        Teleport dungeon = hovering.GetComponentInParent<Teleport>();
        if (dungeon == null || dungeon.m_targetPoint == null) return false;
        kind = IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
        return true;
    }
    public static CartTransitionKind GetDungeonHoverTransitionKind() => IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
    /// <summary>
    /// An attached cart always wins. Otherwise the explicit hotkey cart is used only if the
    /// decision accepts it, given whether it is busy and whether it is still within the search
    /// radius. Mount carts are never returned here.
    /// </summary>
    public static bool TryGetTransportCart(Player player, EffectiveCartPolicy policy, out Vagon cart, out bool isAttached)
    {
        if (TryGetAttached(player, policy, out cart)) { isAttached = true; return true; }
        if (_explicitTargetCart != null && CartTransportDecision.CanUseUnattachedTarget(
            true, !IsFreeForHotkey(_explicitTargetCart), Vector3.Distance(_explicitTargetCart.transform.position, player.transform.position) <= policy.SearchRadius))
        { cart = _explicitTargetCart; isAttached = false; return true; }
        isAttached = false; cart = null; return false;
    }

    /// <summary>
    /// Returns the first cart in range whose attach join is connected to a body belonging to the
    /// character the player is controlling. The radius is measured from the player, not from that
    /// character.
    /// </summary>
    public static bool TryGetMountCart(Player player, EffectiveCartPolicy policy, out Vagon cart)
    {
        cart = null;
        if (player == null || !policy.MountCartsEnabled) return false;
        // The controlled component must be a Character other than a Player. That character is the
        // puller matched below.
        Character rider = player.GetDoodadController()?.GetControlledComponent() as Character;
        if (rider == null || rider is Player) return false;
        // Match on the connected body (the mount), never on the rider standing beside the cart.
        float radiusSq = policy.SearchRadius * policy.SearchRadius;
        Vector3 playerPos = player.transform.position;
        foreach (Vagon candidate in Vagon.m_instances)
        {
            if (candidate == null || (candidate.transform.position - playerPos).sqrMagnitude > radiusSq) continue;
            Rigidbody puller = candidate.m_attachJoin != null ? candidate.m_attachJoin.connectedBody : null;
            if (puller == null || puller.GetComponentInParent<Character>() != rider) continue;
            cart = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stores the cart pose in the puller's frame so it can be rebuilt behind the puller after
    /// arrival. It also copies the join settings, attach offset, detach distance and hitch flag
    /// that TryRehitchMountCart needs. Returns null when there is no puller or join, or when
    /// ownership cannot be claimed, which is logged.
    /// </summary>
    public static MountCartCapture CaptureMountCart(Player player, Vagon cart)
    {
        Character rider = player.GetDoodadController()?.GetControlledComponent() as Character;
        ConfigurableJoint join = cart.m_attachJoin;
        if (rider == null || join == null) return null;

        if (!TryClaimOwnedNetworkState(cart, out _))
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, ClassifyCurrentTransition(player), "mount-cart-ownership-unavailable", cart, true));
            return null;
        }

        Transform source = rider.transform;
        // Example: a puller facing +X (yaw 90) with the cart 2 m behind it at -X gives
        // localPosition (0, 0, -2), because the inverse puller rotation undoes the yaw.
        return new MountCartCapture(
            pullerId: rider.GetZDOID(),
            pullerSourcePosition: source.position,
            localPosition: Quaternion.Inverse(source.rotation) * (cart.transform.position - source.position),
            localRotation: Quaternion.Inverse(source.rotation) * cart.transform.rotation,
            joint: new MountCartJointSettings(join),
            attachOffset: cart.m_attachOffset,
            detachDistance: cart.m_detachDistance,
            hitchFlag: SavedHitchFlag(cart));
    }

    /// <summary>
    /// Reads the attach joint bool from the cart's record. It is false when the view is missing or
    /// invalid, or when the value was never set.
    /// </summary>
    public static bool SavedHitchFlag(Vagon cart)
        => cart.m_nview != null && cart.m_nview.IsValid()
            && cart.m_nview.GetZDO().GetBool(ZDOVars.s_attachJointHash, false);

    public static bool IsExplicitHotkeyCart(Vagon cart) => ReferenceEquals(_explicitTargetCart, cart);

    /// <summary>
    /// Any empty text, disabled plugin, missing hotkey, dead player, mismatched hover source or
    /// blocking UI clears the whole cache before returning the text unchanged. This keeps a stale
    /// result from being shown when the hover resumes.
    /// </summary>
    public static string AppendHoverHint(string baseText, CartTransitionKind transitionKind, object hoverSource)
    {
        if (string.IsNullOrEmpty(baseText)) { HoverAvailability.Clear(); return baseText; }
        Player player = Player.m_localPlayer;
        EffectiveCartPolicy policy = TeleportCartsPlugin.Policy;
        if (player == null || policy == null || !TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured)
        { HoverAvailability.Clear(); return baseText; }
        var hover = player.m_hovering;
        TeleportWorld teleportWorld = hover?.GetComponentInParent<TeleportWorld>();
        Teleport dungeon = hover?.GetComponentInParent<Teleport>();
        // The hover source must be the very object under the player's cursor. For a portal that is
        // the TeleportWorld with a found target; otherwise it is the dungeon Teleport with a
        // target point.
        bool validInteraction = transitionKind == CartTransitionKind.Portal ? teleportWorld != null && ReferenceEquals(teleportWorld, hoverSource) && teleportWorld.TargetFound() : dungeon != null && ReferenceEquals(dungeon, hoverSource) && dungeon.m_targetPoint != null;
        bool eligible = !player.IsDead() && validInteraction && policy.IsTransitionEnabled(transitionKind, TeleportCartsPlugin.BasementsInstalled) && Branomex.Shared.Input.ShortcutInputWorkGate.ShouldDiscoverTransport(true, true, true, policy.IsTransitionEnabled(transitionKind, TeleportCartsPlugin.BasementsInstalled), validInteraction, true) && !CartShortcutInput.IsUiBlocking();
        if (!eligible) { HoverAvailability.Clear(); return baseText; }
        var key = new CartHoverContextKey(player, ZNet.instance, hoverSource, transitionKind, policy);
        // On a cache miss, the cart lookup runs and its result is stored under the current time,
        // including a None result.
        if (!HoverAvailability.TryGet(key, Time.time, out CartShortcutTarget target))
        {
            target = GetShortcutTarget(player, policy);
            HoverAvailability.Store(key, Time.time, target);
        }
        if (target == CartShortcutTarget.None) return baseText;
        bool attached = target == CartShortcutTarget.Attached;
        string hotkey = FormatHotkey(TeleportCartsPlugin.TeleportCartHotkey);
        // When no localization instance exists, fixed English labels are shown instead of the
        // tokens.
        string label = Localization.instance != null
            ? Localization.instance.Localize(attached ? "$tcart_hover_teleport_attached_cart" : "$tcart_hover_teleport_cart")
            : attached ? "Teleport with attached cart" : "Teleport with nearest cart";
        return $"{baseText}\n[<color=yellow><b>{hotkey}</b></color>] {label}";
    }

    /// <summary>
    /// Re-checks a chosen unattached cart at the moment of use. The cart must not be attached to
    /// this player and must be within the search radius, and the player must still hover the same
    /// portal or entrance, which must still have a target.
    /// </summary>
    public static bool IsCurrentShortcutTarget(Player player, Vagon cart, TeleportWorld portal, Teleport dungeon, CartTransitionKind transition)
    {
        if (player == null || cart == null || player.IsDead() || !TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured || CartShortcutInput.IsUiBlocking()
            || !TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled) || cart.IsAttached(player)
            || (cart.transform.position - player.transform.position).sqrMagnitude > TeleportCartsPlugin.Policy.SearchRadius * TeleportCartsPlugin.Policy.SearchRadius) return false;
        GameObject hovering = player.m_hovering;
        return transition == CartTransitionKind.Portal
            ? portal != null && portal.TargetFound() && hovering != null && hovering.GetComponentInParent<TeleportWorld>() == portal
            : dungeon != null && dungeon.m_targetPoint != null && hovering != null && hovering.GetComponentInParent<Teleport>() == dungeon;
    }

    internal static string FormatHotkey(BepInEx.Configuration.KeyboardShortcut shortcut)
        => Branomex.Shared.Unity.ShortcutHoverText.Format(shortcut, token => Localization.instance != null ? Localization.instance.Localize(token) : token);
    /// <summary>
    /// Returns false when the cart has no container or the container has no inventory.
    /// </summary>
    public static bool CartIsTeleportable(Vagon cart, bool allowAllItems)
    {
        Container container = cart.GetComponentInChildren<Container>();
        return container?.m_inventory?.IsTeleportable(allowAllItems) ?? false;
    }

    /// <summary>
    /// A missing ZoneSystem or RandEventSystem makes its flags false, so only the loaded systems
    /// can block.
    /// </summary>
    public static bool IsWorldTeleportBlocked()
    {
        ZoneSystem zones = ZoneSystem.instance;
        RandEventSystem events = RandEventSystem.instance;
        return CartWorldGate.ShouldBlock(zones != null && zones.GetGlobalKey("noportals"),
            zones != null && zones.GetGlobalKey("nobossportals"), events != null && events.GetBossEvent() != null);
    }

    /// <summary>
    /// Measures the vertical span of all solid colliders' world bounds, with a minimum of 1 m. It
    /// falls back to 2 m when there is no cart or no solid collider. Example: colliders spanning y
    /// 10.2 to 10.9 give 0.7, which is returned as 1.
    /// </summary>
    public static float GetCartHeight(Vagon cart)
    {
        if (cart == null) return 2f;

        Collider[] colliders = cart.GetComponentsInChildren<Collider>();
        if (colliders == null || colliders.Length == 0) return 2f;

        float minY = float.MaxValue;
        float maxY = float.MinValue;
        bool hasCollider = false;
        foreach (var collider in colliders)
        {
            if (collider == null || collider.isTrigger) continue;
            Bounds bounds = collider.bounds;
            if (bounds.min.y < minY) minY = bounds.min.y;
            if (bounds.max.y > maxY) maxY = bounds.max.y;
            hasCollider = true;
        }
        if (!hasCollider) return 2f;
        return Mathf.Max(1f, maxY - minY);
    }

    /// <summary>
    /// Runs two checks. First, ceiling clearance at the detached forward point. Then each of this
    /// cart's solid colliders, at the proposed pose, is tested against every other cart's solid
    /// colliders. Only carts are tested for overlap here.
    /// </summary>
    public static bool IsPlacementSafe(Vagon cart, Vector3 targetPosition, Quaternion rotation, out string failureReason)
    {
        failureReason = "";
        if (cart == null)
        {
            failureReason = "Cart reference missing.";
            return false;
        }

        if (!HasVerticalClearance(cart, targetPosition, rotation, TeleportCartsPlugin.Policy, out float availHeight, out float cartHeight, CartTransitionKind.Portal, true))
        {
            failureReason = $"Insufficient vertical clearance at {targetPosition}. Required height: {cartHeight:0.##}m, Available: {availHeight:0.##}m.";
            return false;
        }

        // The pivot moves ahead of the target by the detached forward distance. The cart turns by
        // the difference between the new and current rotation, and each collider's current offset
        // from the pivot turns with it.
        Vector3 targetPivot = targetPosition + rotation * Vector3.forward
            * GetDetachedForwardOffset(cart, rotation, TeleportCartsPlugin.Policy);
        Quaternion relativeRotation = rotation * Quaternion.Inverse(cart.transform.rotation);
        Collider[] proposedColliders = cart.GetComponentsInChildren<Collider>();
        foreach (Vagon other in Vagon.m_instances)
        {
            if (other == cart || other == null) continue;
            Collider[] otherColliders = other.GetComponentsInChildren<Collider>();
            foreach (Collider proposed in proposedColliders)
            {
                if (proposed == null || proposed.isTrigger) continue;
                Vector3 proposedPosition = targetPivot + relativeRotation * (proposed.transform.position - cart.transform.position);
                Quaternion proposedPose = relativeRotation * proposed.transform.rotation;
                foreach (Collider existing in otherColliders)
                {
                    if (existing == null || existing.isTrigger) continue;
                    if (CollidersOverlapAtPose(proposed, proposedPosition, proposedPose, existing))
                    {
                        failureReason = $"Destination is obstructed by another stationary cart ({other.m_nview?.GetZDO()}) at {other.transform.position}.";
                        return false;
                    }
                }
            }
        }

        failureReason = "OK";
        return true;
    }

    /// <summary>
    /// Physics.ComputePenetration needs one collider of a box, sphere, capsule or convex mesh
    /// shape. The proposed collider is tried first at its hypothetical pose, then the roles are
    /// swapped. If neither shape qualifies, the bounds moved to the pose are intersected with the
    /// other collider's current bounds.
    /// </summary>
    private static bool CollidersOverlapAtPose(Collider first, Vector3 firstPosition, Quaternion firstRotation, Collider second)
    {
        if (CanComputePenetration(first))
            return Physics.ComputePenetration(first, firstPosition, firstRotation, second, second.transform.position, second.transform.rotation, out _, out _);
        if (CanComputePenetration(second))
            return Physics.ComputePenetration(second, second.transform.position, second.transform.rotation, first, firstPosition, firstRotation, out _, out _);

        Bounds firstBounds = GetBoundsAtPose(first, firstPosition, firstRotation);
        return firstBounds.Intersects(second.bounds);
    }

    private static bool CanComputePenetration(Collider collider)
        => collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
            || collider is MeshCollider mesh && mesh.convex;

    /// <summary>
    /// Moves the current world bounds to the pose and rebuilds an axis-aligned box around the
    /// rotated extents. Each new extent adds the absolute components of the three rotated unit
    /// axes, times the old extents. Example: extents (1, 0, 2) turned 90 degrees about Y become (2,
    /// 0, 1).
    /// </summary>
    private static Bounds GetBoundsAtPose(Collider collider, Vector3 position, Quaternion rotation)
    {
        Bounds original = collider.bounds;
        // The world bounds already hold the current rotation, so only the turn from it is applied.
        rotation = rotation * Quaternion.Inverse(collider.transform.rotation);
        Vector3 center = position + rotation * (original.center - collider.transform.position);
        Vector3 e = original.extents;
        Vector3 ex = rotation * Vector3.right, ey = rotation * Vector3.up, ez = rotation * Vector3.forward;
        Vector3 extents = new Vector3(Mathf.Abs(ex.x) * e.x + Mathf.Abs(ey.x) * e.y + Mathf.Abs(ez.x) * e.z,
            Mathf.Abs(ex.y) * e.x + Mathf.Abs(ey.y) * e.y + Mathf.Abs(ez.y) * e.z,
            Mathf.Abs(ex.z) * e.x + Mathf.Abs(ey.z) * e.y + Mathf.Abs(ez.z) * e.z);
        return new Bounds(center, extents * 2f);
    }

    /// <summary>
    /// Casts a 20 m ray straight up from 0.2 m above a check point ahead of the target. Except for
    /// kinds that keep the native height, the point is first dropped onto a floor found within 10
    /// m. No hit means no ceiling. Example: a hit 1.8 m up gives 2.0 m, which passes a 1.8 m cart
    /// (needs 1.95) but fails a 1.9 m cart (needs 2.05).
    /// </summary>
    internal static bool HasVerticalClearance(Vagon cart, Vector3 target, Quaternion rotation,
        EffectiveCartPolicy policy, out float availableHeight, out float cartHeight,
        CartTransitionKind transition = CartTransitionKind.Portal, bool useDetachedForwardOffset = false)
    {
        cartHeight = GetCartHeight(cart);
        availableHeight = float.MaxValue;
        float forwardOffset = useDetachedForwardOffset ? GetDetachedForwardOffset(cart, rotation, policy) : policy.ForwardOffset;
        Vector3 checkPos = target + rotation * Vector3.forward * forwardOffset;

        if (!CartPlacementDecision.UsesNativeTargetHeight(transition) && ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(checkPos, out float floorHeight) && Mathf.Abs(floorHeight - checkPos.y) < DirectPortalSourceDistance)
        {
            checkPos.y = floorHeight + 0.1f;
        }

        Vector3 rayOrigin = checkPos + Vector3.up * 0.2f;

        int rayMask = ZoneSystem.instance != null
            ? ZoneSystem.instance.m_blockRayMask | ZoneSystem.instance.m_solidRayMask
            : Physics.DefaultRaycastLayers;
        if (Physics.Raycast(rayOrigin, Vector3.up, out RaycastHit hit, 20f, rayMask, QueryTriggerInteraction.Ignore))
        {
            availableHeight = hit.distance + 0.2f;
            if (availableHeight < cartHeight + 0.15f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Claims ownership first. A cart whose view or record this client cannot own is left where it
    /// is, and its current position is reported as a failure. Position and rotation go to both the
    /// transform and the record, and linear velocity is zeroed.
    /// </summary>
    public static CartPlacementResult Transport(Vagon cart, Vector3 target, Quaternion rotation, EffectiveCartPolicy policy, CartTransitionKind transition = CartTransitionKind.Portal)
    {
        if (!TryClaimOwnedNetworkState(cart, out ZDO zdo) || zdo == null)
        {
            return CartPlacementResult.Failed(cart.transform.position);
        }

        float forwardOffset = GetDetachedForwardOffset(cart, rotation, policy);
        // Example: facing +Z with a 3 m forward distance puts the pivot at the target plus (0, 0,
        // 3), before any height adjustment.
        Vector3 pos = target + rotation * Vector3.forward * forwardOffset;

        // Height is chosen in this order: native target height, then a found floor, then a solid
        // height, then the raw terrain sample. Each is accepted only within 10 m of the probed y.
        // If all fail, the target y is kept unchanged.
        if (CartPlacementDecision.UsesNativeTargetHeight(transition))
        {
            pos.y = target.y + 0.1f; // Preserve the native target height without ground sampling.
        }
        else if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(pos, out float floorHeight) && Mathf.Abs(floorHeight - pos.y) < DirectPortalSourceDistance)
        {
            pos.y = floorHeight + 0.1f; // .1 meters above ground
        }
        else if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float solidHeight, out _, out _) && Mathf.Abs(solidHeight - pos.y) < DirectPortalSourceDistance)
        {
            pos.y = solidHeight + CartPlacementDecision.TerrainClearanceOffset; // Cart pivots sit above the cart base; 0.4m safely lifts it off standard flat ground
        }
        else if (ZoneSystem.instance != null)
        {
            // Fallback raw terrain sample if zone checks fail
            float groundY = ZoneSystem.instance.GetSolidHeight(pos);
            if (Mathf.Abs(groundY - pos.y) < DirectPortalSourceDistance)
            {
                pos.y = groundY + CartPlacementDecision.TerrainClearanceOffset;
            }
        }

        cart.transform.SetPositionAndRotation(pos, rotation);
        zdo.SetPosition(pos);
        zdo.SetRotation(rotation);
        if (cart.m_body != null)
        {
            cart.m_body.linearVelocity = Vector3.zero;
        }
        return CartPlacementResult.Placed(pos);
    }

    /// <summary>
    /// Combines the policy forward offset with how far the cart's colliders reach ahead of its
    /// pivot along the facing, using 0 when nothing reaches ahead.
    /// </summary>
    private static float GetDetachedForwardOffset(Vagon cart, Quaternion rotation, EffectiveCartPolicy policy)
        => CartPlacementDecision.DetachedForwardDistance(policy.ForwardOffset,
            TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward, out float extent) ? extent : 0f);

    /// <summary>
    /// Projects each solid collider's bounds onto the direction: the centre's projection plus the
    /// half-width along it. It then measures how far the furthest point lies past the pivot's
    /// projection. Example: direction +Z, pivot z 0, and a box centred at z 1 with z extent 0.5
    /// give 1.5. Returns false when nothing lies ahead.
    /// </summary>
    private static bool TryGetProjectedColliderForwardExtent(Vagon cart, Vector3 direction, out float forwardExtent)
    {
        forwardExtent = 0f;
        Collider[] colliders = cart.GetComponentsInChildren<Collider>();
        if (colliders == null || colliders.Length == 0) return false;
        Vector3 unit = direction.normalized;
        float maximum = float.MinValue;
        float pivotProjection = Vector3.Dot(cart.transform.position, unit);
        bool found = false;
        foreach (Collider collider in colliders)
        {
            if (collider == null || collider.isTrigger) continue;
            Bounds bounds = collider.bounds;
            Vector3 extents = bounds.extents;
            float center = Vector3.Dot(bounds.center, unit);
            float radius = Mathf.Abs(unit.x) * extents.x + Mathf.Abs(unit.y) * extents.y + Mathf.Abs(unit.z) * extents.z;
            maximum = Mathf.Max(maximum, center + radius);
            found = true;
        }
        if (!found) return false;
        forwardExtent = Mathf.Max(0f, maximum - pivotProjection);
        return forwardExtent > 0f;
    }

    /// <summary>
    /// Stores the cart offset and rotation in the player's frame, along with the saved hitch flag,
    /// so the pose can be rebuilt from the player's arrival pose.
    /// </summary>
    public static CartAttachedPose CaptureAttachedPose(Player player, Vagon cart)
        => new CartAttachedPose(
            Quaternion.Inverse(player.transform.rotation) * (cart.transform.position - player.transform.position),
            Quaternion.Inverse(player.transform.rotation) * cart.transform.rotation,
            SavedHitchFlag(cart));

    /// <summary>
    /// Puts the cart 0.4 m above the player's arrival point, turned by the player's rotation times
    /// the captured local rotation. It then pushes the player forward by the push distance so the
    /// two do not share a spot. Fails without moving anything when ownership cannot be claimed.
    /// </summary>
    public static CartPlacementResult PlaceAttachedCart(Vagon cart, Player player, CartAttachedPose pose, float playerPushDistance)
    {
        if (!TryClaimOwnedNetworkState(cart, out ZDO zdo) || zdo == null)
        {
            return CartPlacementResult.Failed(cart.transform.position);
        }

        Vector3 arrival = player.transform.position;
        Quaternion rotation = player.transform.rotation * pose.LocalRotation;
        Vector3 position = arrival + Vector3.up * CartPlacementDecision.TerrainClearanceOffset;
        player.transform.position = arrival + player.transform.forward * playerPushDistance;
        cart.transform.SetPositionAndRotation(position, rotation);
        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
        if (cart.m_body != null) cart.m_body.linearVelocity = Vector3.zero;
        return CartPlacementResult.Placed(position);
    }

    /// <summary>
    /// Copies everything CompleteAfterArrival will need, keyed by the cart's record id, and resets
    /// all per-journey counters and log flags. Returns false without touching any state when the
    /// cart has no record.
    /// </summary>
    public static bool BeginPendingTransport(Vagon cart, bool isAttached, CartTransitionKind transition, Vector3 target, Quaternion rotation, CartAttachedPose? attachedPose, EffectiveCartPolicy policy, MountCartCapture mount = null)
    {
        ZDO zdo = cart.m_nview?.GetZDO();
        if (zdo == null) return false;
        _pendingCartId = zdo.m_uid;
        _pendingCartAttached = isAttached;
        // Without an attached pose, the hitch flag defaults to true.
        _pendingCartHitchFlag = attachedPose?.HitchFlag ?? true;
        // Mount journeys are never treated as detached hotkey journeys, even when the cart is the
        // explicit hotkey target.
        _pendingDetachedHotkey = mount == null && CartArrivalDecision.ShouldDeferDetachedHotkey(IsExplicitHotkeyCart(cart), isAttached);
        _pendingStartedAt = Time.time;
        _pendingMount = mount;
        _pendingMountWaitStartedAt = -1f;
        _pendingMountWaitLogged = false;
        _pendingMountRehitchFailures = 0;
        _pendingMountRiderPushed = false;
        _pendingRecordMovedAt = 0f;
        _pendingRecordLandingPosition = default;
        _pendingRecordLandingRotation = default;
        _pendingCartAttempts = 0;
        _pendingCartUnavailableLogged = false;
        _pendingDetachedLandingUnavailableLogged = false;
        _pendingRecordWriteUnconfirmedLogged = false;
        _pendingCartPlaced = false;
        // Ownership is claimed while the cart is still loaded at the source. The result later
        // allows its record to be written before a live instance exists.
        _pendingCartSourceOwnershipCaptured = CaptureSourceOwnership(cart, zdo);
        _pendingCartTransition = transition;
        _pendingCartTarget = target;
        _pendingCartRotation = rotation;
        _pendingCartLocalPosition = attachedPose?.LocalPosition ?? default;
        _pendingCartLocalRotation = attachedPose?.LocalRotation ?? default;
        _pendingAttachedPlayerPushDistance = policy.ForwardOffset;
        _pendingDetachedLocalBounds = _pendingDetachedHotkey && TryCaptureLocalColliderBounds(cart, out Bounds bounds)
            ? bounds : (Bounds?)null;
        // Example: a forward offset of 1.5 plus a forward collider extent of 1.2 pushes the player
        // 2.7 m on arrival.
        if (isAttached && TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward, out float extent))
            _pendingAttachedPlayerPushDistance += extent;
        return true;
    }
    public static bool HasPendingTransport => _pendingCartId.HasValue;

    /// <summary>
    /// Ends the journey when the plugin is disabled, the player is dead or the transition kind has
    /// been turned off. Otherwise it reports that a journey is still pending.
    /// </summary>
    public static bool CanContinuePendingTransport(Player player)
    {
        if (!_pendingCartId.HasValue) return false;
        if (TeleportCartsPlugin.IsEnabled && !player.IsDead() && TeleportCartsPlugin.Policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled)) return true;
        ClearPendingTransport();
        return false;
    }

    /// <summary>
    /// Called while the destination is not ready. Only a detached hotkey journey has a limit here:
    /// 30 s after BeginPendingTransport it is logged and abandoned. Other journeys wait unless the
    /// plugin, the player or the transition rule ends them.
    /// </summary>
    public static void ObserveDestinationAreaUnavailable(Player player)
    {
        if (!TeleportCartsPlugin.IsEnabled || player.IsDead() || !TeleportCartsPlugin.Policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled))
        { ClearPendingTransport(); return; }
        if (!_pendingDetachedHotkey || !_pendingCartId.HasValue || !CartArrivalDecision.ShouldExpireDetachedHotkeyAreaWait(
            true, Time.time - _pendingStartedAt, MaximumDetachedHotkeyArrivalWaitSeconds)) return;
        TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=arrival-area-timeout transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} " +
            $"cartId={_pendingCartId.Value} waited={MaximumDetachedHotkeyArrivalWaitSeconds:0}s");
        ClearPendingTransport();
    }

    // Pushes the rider along their new facing, clear of the trailing mount cart, once per pending journey.
    public static void PushRiderForMountCart(Player player, EffectiveCartPolicy policy)
    {
        MountCartCapture mount = _pendingMount;
        if (mount == null || _pendingMountRiderPushed || !TeleportCartsPlugin.IsEnabled || player.IsDead()
            || !policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled)) return;

        // The flag is set before the distance check, so a zero or negative push still counts as
        // done and is not tried again.
        _pendingMountRiderPushed = true;
        float push = MountCartArrivalDecision.RiderPushDistance(mount.LocalPosition.z);
        if (push <= 0f) return;

        Vector3 arrival = player.transform.position;
        player.transform.position = arrival + player.transform.forward * push;
        TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=mount-cart-rider-pushed transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} " +
            $"distance={push:0.##} nativeArrival={CartTransportDiagnostics.Format(arrival)}");
    }

    // Runs every frame until the cart record is live at its requested destination and, when an attached
    // cart was involved, the native attach join has actually reformed.
    public static void CompleteAfterArrival(Player player, EffectiveCartPolicy policy)
    {
        if (!_pendingCartId.HasValue) return;
        if (!TeleportCartsPlugin.IsEnabled || player.IsDead() || !policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled))
        { ClearPendingTransport(); return; }

        // Mount journeys take their own path and never reach the attached or detached logic below.
        if (_pendingMount != null)
        {
            CompleteMountCartAfterArrival(player, _pendingMount);
            return;
        }

        ZDOID pendingId = _pendingCartId.Value;
        _pendingCartAttempts++;
        bool attached = _pendingCartAttached;
        ZDO zdo = ZDOMan.instance?.GetZDO(pendingId);
        ZNetScene scene = ZNetScene.instance;
        // The live instance is looked up only when both the record and the scene exist.
        GameObject instance = zdo == null || scene == null ? null : scene.FindInstance(pendingId);
        Vagon cart = instance?.GetComponent<Vagon>();

        // A detached hotkey cart whose record is owned here but has no live instance is placed by
        // writing its record, using the bounds captured at the source. The write is read back, and
        // only a match within 5 cm and 1 degree marks it placed. Otherwise an unconfirmed write is
        // logged once and the next call searches again.
        if (CartArrivalDecision.ShouldPlaceOwnedUnloadedDetachedHotkeyCart(_pendingDetachedHotkey, _pendingCartPlaced, cart != null,
                zdo != null, zdo?.IsOwner() ?? false, _pendingCartSourceOwnershipCaptured, _pendingDetachedLocalBounds.HasValue) && zdo != null)
        {
            // Landing-search diagnostics are collected only until the first wait is logged, so
            // later calls skip the bookkeeping.
            bool collectDiagnostics = TeleportCartsPlugin.DiagnosticsEnabled && !_pendingDetachedLandingUnavailableLogged;
            if (TryFindUnloadedDetachedLanding(player, policy, collectDiagnostics, out Vector3 landingPosition, out Quaternion landingRotation, out LandingSearchDiagnostics search))
            {
                zdo.SetPosition(landingPosition);
                zdo.SetRotation(landingRotation);
                if (Vector3.Distance(zdo.GetPosition(), landingPosition) <= 0.05f && Quaternion.Angle(zdo.GetRotation(), landingRotation) <= 1f)
                {
                    _pendingCartPlaced = true;
                    _pendingRecordMovedAt = Time.time;
                    _pendingRecordLandingPosition = landingPosition;
                    _pendingRecordLandingRotation = landingRotation;
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=record-placed transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} attached=False attempt={_pendingCartAttempts} " +
                        $"position={CartTransportDiagnostics.Format(landingPosition)} nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)} liveConfirmed=False");
                }
                else if (!_pendingRecordWriteUnconfirmedLogged)
                {
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=record-write-unconfirmed transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} " +
                        $"attempt={_pendingCartAttempts} requestedPosition={CartTransportDiagnostics.Format(landingPosition)} actualPosition={CartTransportDiagnostics.Format(zdo.GetPosition())}");
                    _pendingRecordWriteUnconfirmedLogged = true;
                }
            }
            else if (!_pendingDetachedLandingUnavailableLogged)
            {
                if (collectDiagnostics)
                {
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=record-placement-wait transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} " +
                        $"attempt={_pendingCartAttempts} reason=no-safe-floor-clearance-or-cart-space liveConfirmed=False search={search.Summary()}");
                }
                _pendingDetachedLandingUnavailableLogged = true;
            }
        }

        // An attached cart with an owned record but no live instance has its record written at the
        // player, as the attached pose would place it, and the player is pushed forward. On
        // success the method returns at once, and later calls wait for the live cart to re-attach.
        if (CartArrivalDecision.ShouldPlaceOwnedUnloadedAttachedCart(attached, _pendingCartPlaced, cart != null, zdo != null, _pendingCartSourceOwnershipCaptured) && zdo != null)
        {
            CartPlacementResult recordPlaced = PlaceAttachedRecord(zdo, player, new CartAttachedPose(_pendingCartLocalPosition, _pendingCartLocalRotation, true), _pendingAttachedPlayerPushDistance);
            if (CartArrivalDecision.ShouldMarkPlaced(CartArrivalAction.PlaceAttachedAndRetry, recordPlaced.Success))
            {
                _pendingCartPlaced = true;
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=arrival-target transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} attached=True attempt={_pendingCartAttempts} position={CartTransportDiagnostics.Format(recordPlaced.Position)} " +
                    $"nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)} finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                    $"rotation={_pendingCartRotation.eulerAngles} finalRotation={player.transform.rotation.eulerAngles} unloadedRecord=True");
                return;
            }
            // A record that cannot be written is retried on each call until 30 attempts have been
            // made.
            if (_pendingCartAttempts >= MaximumPendingCartAttempts)
            {
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=placement-timeout transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} attached=True attempt={_pendingCartAttempts} " +
                    $"position={CartTransportDiagnostics.Format(recordPlaced.Position)} ownership=False");
                ClearPendingTransport();
            }
            return;
        }

        // For a record-placed detached hotkey cart, the decision weighs the live cart's distance
        // from the written landing. If it is rejected, the cart counts as not loaded for this
        // call.
        Vagon cachedLiveCart = cart;
        bool liveAtRequestedLanding = CartArrivalDecision.IsLiveAtRequestedLanding(
            cart != null,
            _pendingDetachedHotkey && _pendingCartPlaced,
            cart == null ? float.PositiveInfinity : Vector3.Distance(cart.transform.position, _pendingRecordLandingPosition));
        if (!liveAtRequestedLanding) cart = null;
        CartArrivalAction plannedAction = CartArrivalDecision.Plan(attached, _pendingCartAttempts,
            _pendingCartPlaced, cart != null, verifiedAttached: false, MaximumPendingCartAttempts);

        // No usable live cart: the wait is logged once, and the journey continues until a timeout
        // is reached.
        if (cart == null)
        {
            if (!_pendingCartUnavailableLogged)
            {
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=waiting-for-cart transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} " +
                    $"cartId={pendingId} zdoFound={zdo != null} zdoLocallyOwned={(zdo != null ? zdo.IsOwner().ToString().ToLowerInvariant() : "unknown")} " +
                    $"sourceOwnershipHeldAfterClaim={_pendingCartSourceOwnershipCaptured.ToString().ToLowerInvariant()} " +
                    $"znetSceneFound={scene != null} liveInstanceFound={instance != null} vagonFound={cachedLiveCart != null} " +
                    $"liveAtRequestedLanding={liveAtRequestedLanding} " +
                    $"attempt={_pendingCartAttempts} waited={Time.time - _pendingStartedAt:0.##}s " +
                    $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)}");
                _pendingCartUnavailableLogged = true;
            }

            // Two limits apply. A record-placed detached hotkey cart gets 30 seconds from the
            // record write. Every other journey ends when the plan returns Timeout.
            if (_pendingDetachedHotkey && _pendingCartPlaced
                    && Time.time - _pendingRecordMovedAt >= MaximumDetachedHotkeyArrivalWaitSeconds
                || !(_pendingDetachedHotkey && _pendingCartPlaced) && plannedAction == CartArrivalAction.Timeout)
            {
                bool recordPoseMatches = _pendingDetachedHotkey && _pendingCartPlaced && zdo != null
                    && Vector3.Distance(zdo.GetPosition(), _pendingRecordLandingPosition) <= 0.05f
                    && Quaternion.Angle(zdo.GetRotation(), _pendingRecordLandingRotation) <= 1f;
                // The label names the stage that stalled, checked in order. First, a record moved
                // but never loaded, split by whether the record still holds the written pose. Then
                // a write never confirmed, no landing found, an attached record placed but never
                // re-attached, and finally a cart never loaded.
                string timeoutOutcome = _pendingDetachedHotkey && _pendingCartPlaced
                    ? recordPoseMatches ? "record-moved-unconfirmed" : "record-move-lost"
                    : _pendingRecordWriteUnconfirmedLogged ? "record-write-timeout"
                    : _pendingDetachedLandingUnavailableLogged ? "record-placement-timeout"
                    : _pendingCartPlaced ? "reattach-timeout"
                    : "cart-not-loaded";
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome={timeoutOutcome} transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} " +
                    $"zdoFound={zdo != null} zdoLocallyOwned={(zdo != null ? zdo.IsOwner().ToString().ToLowerInvariant() : "unknown")} " +
                    $"sourceOwnershipHeldAfterClaim={_pendingCartSourceOwnershipCaptured.ToString().ToLowerInvariant()} " + $"znetSceneFound={scene != null} liveInstanceFound={instance != null} vagonFound={cachedLiveCart != null} liveAtRequestedLanding={liveAtRequestedLanding} " +
                    $"recordPoseMatches={recordPoseMatches} recordPosition={(zdo == null ? "unknown" : CartTransportDiagnostics.Format(zdo.GetPosition()))} requestedPosition={CartTransportDiagnostics.Format(_pendingRecordLandingPosition)} " +
                    $"recordRotation={(zdo == null ? "unknown" : zdo.GetRotation().eulerAngles.ToString())} requestedRotation={_pendingRecordLandingRotation.eulerAngles} " +
                    $"attempts={_pendingCartAttempts} waited={Time.time - _pendingStartedAt:0.##}s " + $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)}");
                ClearPendingTransport();
            }
            return;
        }

        // A detached hotkey cart whose record was already moved is done once it is live at its landing;
        // it is never re-attached to the player.
        if (_pendingDetachedHotkey && _pendingCartPlaced)
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "record-loaded", cart, false, _pendingCartAttempts, cart.transform.position) + " liveConfirmed=True");
            ClearPendingTransport();
            return;
        }

        // A live cart is present. The plan now chooses between placing it, retrying attachment or
        // finishing.
        Vector3 observedCartPosition = cart.transform.position;
        bool cartAttached = attached && cart.IsAttached(player);
        CartArrivalAction action = CartArrivalDecision.Plan(attached, _pendingCartAttempts, _pendingCartPlaced, true, cartAttached, MaximumPendingCartAttempts);
        if (action is CartArrivalAction.PlaceDetachedAndComplete or CartArrivalAction.PlaceAttachedAndRetry)
        {
            if (attached)
            {
                // Attached carts are rebuilt at the player with the captured rotation. The saved
                // hitch flag is applied only after re-attachment succeeds.
                var placed = PlaceAttachedCart(cart, player, new CartAttachedPose(_pendingCartLocalPosition, _pendingCartLocalRotation, true), _pendingAttachedPlayerPushDistance);
                observedCartPosition = placed.Position;
                _pendingCartPlaced = CartArrivalDecision.ShouldMarkPlaced(action, placed.Success);
            }
            else
            {
                // Detached hotkey carts search forward for free floor. Other detached carts go
                // straight to the player's position through Transport, using the journey's kind.
                var placed = _pendingDetachedHotkey
                    ? TransportDetachedHotkeyAfterArrival(cart, player, policy, _pendingCartTransition)
                    : Transport(cart, player.transform.position, player.transform.rotation, policy, _pendingCartTransition);
                observedCartPosition = placed.Position;
                _pendingCartPlaced = CartArrivalDecision.ShouldMarkPlaced(action, placed.Success);
            }
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "arrival-target", cart, attached, _pendingCartAttempts, observedCartPosition) + $" nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)} " +
                $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                $"rotation={_pendingCartRotation.eulerAngles} finalRotation={player.transform.rotation.eulerAngles} offset={policy.ForwardOffset:0.##} placed={_pendingCartPlaced}");
            // An unplaced cart is retried on later calls until 30 attempts have been made, then it
            // is logged and dropped.
            if (!_pendingCartPlaced)
            {
                if (_pendingCartAttempts >= MaximumPendingCartAttempts)
                {
                    TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "placement-timeout", cart,
                        attached, _pendingCartAttempts, observedCartPosition) + " ownership=False finalPlayer=" + CartTransportDiagnostics.Format(player.transform.position));
                    ClearPendingTransport();
                }
                return;
            }
            // A detached cart is finished once placed and is never attached to the player.
            if (!attached)
            {
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition,
                    "placed", cart, false, _pendingCartAttempts, observedCartPosition));
                ClearPendingTransport();
                return;
            }
        }

        // Attachment is tried only when the plan asks for it and the cart accepts the player. The
        // result is read back, and a journey that began with the hitch flag off writes it off
        // again after a successful attach.
        if (action is CartArrivalAction.PlaceAttachedAndRetry or CartArrivalAction.RetryAttach
            && cart.CanAttach(player.gameObject))
        {
            cart.AttachTo(player.gameObject);
            cartAttached = cart.IsAttached(player);
            if (cartAttached && !_pendingCartHitchFlag)
                cart.m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
        }
        // The decision turns the verified attachment and attempt count into completion, a timeout,
        // or another retry on the next call.
        CartArrivalAction finish = CartArrivalDecision.FinishAttachedRetry(cartAttached, _pendingCartAttempts, MaximumPendingCartAttempts);
        if (finish == CartArrivalAction.CompleteAttached)
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "reattached", cart,
                true, _pendingCartAttempts, cart.transform.position) + $" verifiedAttached=True finalPlayer={CartTransportDiagnostics.Format(player.transform.position)}");
            ClearPendingTransport();
        }
        else if (finish == CartArrivalAction.Timeout)
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "reattach-timeout", cart,
                true, _pendingCartAttempts, cart.transform.position) + $" verifiedAttached=False finalPlayer={CartTransportDiagnostics.Format(player.transform.position)}");
            ClearPendingTransport();
        }
    }

    /// <summary>
    /// Waits for both the puller and the cart to load. The wait clock starts on the first call
    /// here, not when the journey began. Readiness of the puller depends on its horizontal distance
    /// from the player, how far it moved from its source position, and the source-to-arrival
    /// distance. The plan then waits, gives up, writes the record behind the puller, or continues
    /// to the live rehitch below.
    /// </summary>
    private static void CompleteMountCartAfterArrival(Player player, MountCartCapture mount)
    {
        if (_pendingMountWaitStartedAt < 0f) _pendingMountWaitStartedAt = Time.time;
        ZDOID pendingId = _pendingCartId.Value;
        _pendingCartAttempts++;
        float waited = Time.time - _pendingMountWaitStartedAt;

        ZNetScene scene = ZNetScene.instance;
        ZDO zdo = ZDOMan.instance?.GetZDO(pendingId);
        Vagon cart = scene?.FindInstance(pendingId)?.GetComponent<Vagon>();
        GameObject pullerInstance = scene?.FindInstance(mount.PullerId);
        Character puller = pullerInstance != null ? pullerInstance.GetComponent<Character>() : null;
        bool pullerLoaded = puller != null;
        bool pullerValid = pullerLoaded && puller.m_nview != null && puller.m_nview.IsValid();

        Vector3 finalPlayer = player.transform.position;
        // Puller distances stay infinite when the puller is not loaded.
        float pullerDistance = float.PositiveInfinity;
        float pullerHorizontalDistance = float.PositiveInfinity;
        float pullerTravel = 0f;
        if (pullerLoaded)
        {
            Vector3 at = puller.transform.position;
            pullerDistance = Vector3.Distance(at, finalPlayer);
            pullerHorizontalDistance = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(finalPlayer.x, finalPlayer.z));
            pullerTravel = Vector3.Distance(at, mount.PullerSourcePosition);
        }
        float journeyStandoff = Vector3.Distance(mount.PullerSourcePosition, finalPlayer);
        bool pullerReady = MountCartArrivalDecision.IsPullerReady(pullerLoaded, pullerValid,
            pullerHorizontalDistance, pullerTravel, journeyStandoff);

        // The plan receives the 10 s wait limit, whether the cart is live, whether its record is
        // owned, whether it has been placed, and a limit of 3 rehitch failures.
        MountCartArrivalAction action = MountCartArrivalDecision.Plan(pullerReady, waited, MountCartArrivalDecision.MaximumWaitSeconds,
            cart != null, zdo?.IsOwner() ?? false, _pendingCartPlaced, _pendingMountRehitchFailures, MountCartArrivalDecision.MaximumRehitchAttempts);
        switch (action)
        {
            case MountCartArrivalAction.Wait:
                if (!_pendingMountWaitLogged)
                {
                    _pendingMountWaitLogged = true;
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=mount-cart-waiting transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} " +
                        $"cartId={pendingId} pullerId={mount.PullerId} pullerLoaded={pullerLoaded} pullerValid={pullerValid} cartLoaded={cart != null}");
                }
                return;

            case MountCartArrivalAction.GiveUp:
                string mountGiveUpOutcome = !pullerReady ? "mount-cart-puller-missing"
                    : cart == null ? "mount-cart-cart-missing" : "mount-cart-rehitch-timeout";
                // On giving up, a cart that still holds a join not attached to the puller is
                // detached.
                if (cart != null && cart.m_attachJoin != null && (puller == null || !cart.IsAttached(puller))) cart.Detach();
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome={mountGiveUpOutcome} transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} " +
                    $"pullerId={mount.PullerId} pullerLoaded={pullerLoaded} pullerDistance={pullerDistance:0.#} cartLoaded={cart != null} " +
                    $"waited={waited:0.#}s recordMoved={_pendingCartPlaced} rehitchFailures={_pendingMountRehitchFailures}");
                ClearPendingTransport();
                return;

            case MountCartArrivalAction.PlaceRecord:
                // No live cart to hitch, so leave its record where the cart would end up behind the puller.
                Vector3 recordPose = SnapMountCartToFloor(puller.transform.position + puller.transform.rotation * mount.LocalPosition);
                // Placing the record does not end the journey. Later calls keep waiting for the
                // live cart to rehitch.
                zdo.SetPosition(recordPose);
                zdo.SetRotation(MountCartRotation(puller.transform.rotation, mount));
                _pendingCartPlaced = true;
                TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=mount-cart-record-placed transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} cartId={pendingId} " +
                    $"position={CartTransportDiagnostics.Format(recordPose)} liveConfirmed=False");
                return;
        }

        Vagon mountCart = cart;
        Character mountPuller = puller;
        // Each failed ownership claim counts as a rehitch failure toward the plan's limit.
        if (!TryClaimOwnedNetworkState(mountCart, out ZDO mountZdo) || mountZdo == null)
        {
            _pendingMountRehitchFailures++;
            return;
        }

        // The cart goes to its captured offset behind the puller, snapped to the floor, with only
        // its yaw kept.
        Vector3 pose = SnapMountCartToFloor(mountPuller.transform.position + mountPuller.transform.rotation * mount.LocalPosition);
        Quaternion poseRotation = MountCartRotation(mountPuller.transform.rotation, mount);

        mountCart.transform.SetPositionAndRotation(pose, poseRotation);
        // The moved transform is pushed into the physics scene before the join is rebuilt and
        // checked, and before velocities are zeroed.
        Physics.SyncTransforms();
        mountZdo.SetPosition(pose);
        mountZdo.SetRotation(poseRotation);
        if (mountCart.m_body != null)
        {
            mountCart.m_body.linearVelocity = Vector3.zero;
            mountCart.m_body.angularVelocity = Vector3.zero;
        }
        _pendingCartPlaced = true;

        // A rehitch is tried only when the cart is not already attached. Success is judged by
        // IsAttached afterwards, and any failure is counted and retried on the next call.
        if (!mountCart.IsAttached(mountPuller)) TryRehitchMountCart(mountCart, mountPuller, mount);

        if (mountCart.IsAttached(mountPuller))
        {
            TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "reattached-to-mount", mountCart, true, _pendingCartAttempts, mountCart.transform.position)
                + $" pullerId={mount.PullerId} verifiedAttached=True");
            ClearPendingTransport();
        }
        else
        {
            _pendingMountRehitchFailures++;
        }
    }

    // The cart's own yaw only: carried along with whatever rider happens to be pulling it.
    internal static Quaternion MountCartRotation(Quaternion pullerRotation, MountCartCapture mount)
        => Quaternion.Euler(0f, (pullerRotation * mount.LocalRotation).eulerAngles.y, 0f);

    /// <summary>
    /// Casts down from 1.5 m above the pose against the named layers. A hit sets y to 5 cm above
    /// the floor, and a miss returns the pose unchanged. The mask is built once, lazily, and shared
    /// with SnapMountCartToFloor.
    /// </summary>
    internal static Vector3 SnapPullerToFloor(Vector3 pose)
    {
        if (_mountCartFloorMask == 0)
            _mountCartFloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        if (!Physics.Raycast(pose + Vector3.up * MountCartFloorProbeHeight, Vector3.down, out RaycastHit hit,
            MountCartFloorProbeHeight + MountCartFloorProbeDepth, _mountCartFloorMask, QueryTriggerInteraction.Ignore))
            return pose;
        return new Vector3(pose.x, hit.point.y + 0.05f, pose.z);
    }

    /// <summary>
    /// Uses the same probe, but rests the cart 0.4 m above the hit. A miss still lifts the pose by
    /// 0.4 m.
    /// </summary>
    internal static Vector3 SnapMountCartToFloor(Vector3 pose)
    {
        if (_mountCartFloorMask == 0)
            _mountCartFloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        if (!Physics.Raycast(pose + Vector3.up * MountCartFloorProbeHeight, Vector3.down, out RaycastHit hit,
            MountCartFloorProbeHeight + MountCartFloorProbeDepth, _mountCartFloorMask, QueryTriggerInteraction.Ignore))
            return pose + Vector3.up * CartPlacementDecision.TerrainClearanceOffset;
        return new Vector3(pose.x, hit.point.y + CartPlacementDecision.TerrainClearanceOffset, pose.z);
    }

    /// <summary>
    /// Rebuilds the join directly instead of calling the cart's attach method. It restores the
    /// captured attach offset and detach distance, replaces any existing join with a new
    /// ConfigurableJoint carrying the captured settings, connects it to the puller's body and
    /// writes the captured hitch flag. Returns false when there is neither a body nor a record.
    /// </summary>
    internal static bool TryRehitchMountCart(Vagon cart, Character puller, MountCartCapture mount)
    {
        Rigidbody body = puller.m_body != null ? puller.m_body : puller.GetComponent<Rigidbody>();
        ZDO zdo = cart.m_nview?.GetZDO();
        if (body == null || zdo == null)
        {
            return false;
        }

        cart.m_attachOffset = mount.AttachOffset;
        cart.m_detachDistance = mount.DetachDistance;
        if (cart.m_attachJoin != null)
        {
            // Unity destroys a component at the end of the frame, so the field is cleared at once
            // to keep the old join from being read.
            UnityEngine.Object.Destroy(cart.m_attachJoin);
            cart.m_attachJoin = null;
        }

        ConfigurableJoint join = cart.gameObject.AddComponent<ConfigurableJoint>();
        mount.Joint.ApplyTo(join);
        join.connectedBody = body;
        cart.m_attachJoin = join;
        cart.m_attachedObject = puller.gameObject;
        zdo.Set(ZDOVars.s_attachJointHash, mount.HitchFlag);
        return true;
    }

    /// <summary>
    /// Ends a journey by resetting every per-journey field. It leaves the transition flags, portal
    /// source, stored dungeon kind, explicit hotkey cart and hitch flag alone.
    /// </summary>
    private static void ClearPendingTransport()
    {
        _pendingCartId = null;
        _pendingCartAttached = false;
        _pendingDetachedHotkey = false;
        _pendingCartAttempts = 0;
        _pendingCartUnavailableLogged = false;
        _pendingDetachedLandingUnavailableLogged = false;
        _pendingRecordWriteUnconfirmedLogged = false;
        _pendingCartPlaced = false;
        _pendingCartSourceOwnershipCaptured = false;
        _pendingCartTransition = CartTransitionKind.Portal;
        _pendingCartRotation = default;
        _pendingCartTarget = default;
        _pendingCartLocalPosition = default;
        _pendingCartLocalRotation = default;
        _pendingAttachedPlayerPushDistance = 0f;
        _pendingDetachedLocalBounds = null;
        _pendingStartedAt = 0f;
        _pendingMount = null;
        _pendingMountWaitStartedAt = -1f;
        _pendingMountWaitLogged = false;
        _pendingMountRehitchFailures = 0;
        _pendingMountRiderPushed = false;
        _pendingRecordMovedAt = 0f;
        _pendingRecordLandingPosition = default;
        _pendingRecordLandingRotation = default;
    }

    // Search only the short forward cart corridor for a floor and verified free space, then fall back
    // to the arrival point itself.
    private static CartPlacementResult TransportDetachedHotkeyAfterArrival(Vagon cart, Player player, EffectiveCartPolicy policy, CartTransitionKind transition)
    {
        // There are 28 candidates: four forward steps times seven yaw offsets, nearest and
        // straightest first. Each needs a floor at its forward point and must pass
        // IsPlacementSafe, and the first successful Transport wins. Candidates use the Portal kind
        // so floors are sampled; only the final fallback uses the journey's kind.
        float[] lateralOffsets = { 0f, -25f, 25f, -50f, 50f, -80f, 80f };
        foreach (float forwardStep in new[] { 0f, 2f, 4f, 6f })
            foreach (float yawOffset in lateralOffsets)
            {
                Quaternion rotation = Quaternion.AngleAxis(yawOffset, Vector3.up) * player.transform.rotation;
                Vector3 arrival = player.transform.position + rotation * Vector3.forward * forwardStep;
                if (!HasArrivalFloor(cart, arrival, rotation, policy)
                    || !IsPlacementSafe(cart, arrival, rotation, out _)) continue;
                CartPlacementResult result = Transport(cart, arrival, rotation, policy, CartTransitionKind.Portal);
                if (result.Success) return result;
            }
        return Transport(cart, player.transform.position, player.transform.rotation, policy, transition);
    }

    /// <summary>
    /// Takes the eight corners of each solid collider's world bounds and expresses them relative to
    /// the pivot with the cart's rotation undone. It then encloses them in one local box. The first
    /// corner seeds a zero-size box, so the pivot is not included unless a collider reaches it.
    /// </summary>
    private static bool TryCaptureLocalColliderBounds(Vagon cart, out Bounds localBounds)
    {
        localBounds = default; bool found = false;
        Quaternion inverse = Quaternion.Inverse(cart.transform.rotation);
        Vector3 origin = cart.transform.position;
        foreach (Collider collider in cart.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger) continue;
            Bounds bounds = collider.bounds;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z));
                Vector3 local = inverse * (corner - origin);
                if (!found) { localBounds = new Bounds(local, Vector3.zero); found = true; }
                else localBounds.Encapsulate(local);
            }
        }
        return found;
    }

    /// <summary>
    /// Follows the same 28-candidate pattern without a live cart, using the local bounds captured
    /// at the source. A candidate needs a floor within 10 m, floor under all four footprint
    /// corners, ceiling room for the box height plus 0.15 m, no solid obstruction and no
    /// overlapping cart. The first candidate that passes is returned, and diagnostics count each
    /// rejection.
    /// </summary>
    private static bool TryFindUnloadedDetachedLanding(Player player, EffectiveCartPolicy policy,
        bool collectDiagnostics, out Vector3 position, out Quaternion rotation, out LandingSearchDiagnostics diagnostics)
    {
        position = default; rotation = default; diagnostics = default;
        if (!_pendingDetachedLocalBounds.HasValue)
        {
            if (collectDiagnostics) diagnostics.FirstBlocker = "source-bounds-unavailable";
            return false;
        }
        if (ZoneSystem.instance == null)
        {
            if (collectDiagnostics) diagnostics.FirstBlocker = "zone-system-unavailable";
            return false;
        }
        Bounds local = _pendingDetachedLocalBounds.Value;
        // The front of the box sets the forward distance. Example: a centre z of 0.3 and a z
        // extent of 1.2 give 1.5, and a box entirely behind the pivot gives 0.
        float forwardOffset = CartPlacementDecision.DetachedForwardDistance(policy.ForwardOffset, Mathf.Max(0f, local.center.z + local.extents.z));
        // The box height is at least 1 m, matching GetCartHeight.
        float height = Mathf.Max(1f, local.size.y);
        float[] lateralOffsets = { 0f, -25f, 25f, -50f, 50f, -80f, 80f };
        foreach (float forwardStep in new[] { 0f, 2f, 4f, 6f })
        foreach (float yawOffset in lateralOffsets)
        {
            Quaternion yaw = Quaternion.AngleAxis(yawOffset, Vector3.up) * player.transform.rotation;
            Vector3 candidate = player.transform.position + yaw * Vector3.forward * (forwardStep + forwardOffset);
            if (collectDiagnostics) diagnostics.Candidates++;
            if (!ZoneSystem.instance.FindFloor(candidate, out float floorHeight)) {
                if (collectDiagnostics) { diagnostics.MissingFloor++; diagnostics.FirstBlocker ??= "floor-missing@" + CartTransportDiagnostics.Format(candidate); }
                continue;
            }
            if (Mathf.Abs(floorHeight - candidate.y) >= DirectPortalSourceDistance) {
                if (collectDiagnostics) { diagnostics.FloorHeightMismatch++; diagnostics.FirstBlocker ??= "floor-height-mismatch@" + CartTransportDiagnostics.Format(candidate) + ":floorY=" + floorHeight.ToString("0.##"); }
                continue;
            }
            candidate.y = floorHeight + 0.1f;
            if (!HasUnloadedFootprintFloor(local, candidate, yaw, floorHeight))
            {
                if (collectDiagnostics) { diagnostics.FootprintFloor++; diagnostics.FirstBlocker ??= "footprint-floor@" + CartTransportDiagnostics.Format(candidate); }
                continue;
            }
            int mask = ZoneSystem.instance.m_blockRayMask | ZoneSystem.instance.m_solidRayMask;
            // Uses the same rule as HasVerticalClearance: a hit 1.8 m above the ray start gives
            // 2.0 m of room, which must exceed the height plus 0.15 m.
            if (Physics.Raycast(candidate + Vector3.up * 0.2f, Vector3.up, out RaycastHit ceiling, 20f, mask, QueryTriggerInteraction.Ignore)
                && ceiling.distance + 0.2f < height + 0.15f) {
                if (collectDiagnostics) { diagnostics.LowCeiling++; diagnostics.FirstBlocker ??= "low-ceiling@" + CartTransportDiagnostics.Format(candidate) + ":clearance=" + (ceiling.distance + 0.2f).ToString("0.##") + ":height=" + height.ToString("0.##"); }
                continue;
            }
            // A world-aligned box around the turned local box is used for both the obstruction and
            // cart tests.
            Bounds proposed = RotateLocalBounds(local, candidate, yaw);
            if (HasUnloadedSolidObstruction(player, proposed, floorHeight, mask, out Collider obstruction))
            {
                if (collectDiagnostics) { diagnostics.SolidObstruction++; diagnostics.FirstBlocker ??= "solid-obstruction@" + CartTransportDiagnostics.Format(candidate) + ":collider=" + obstruction?.name + ":type=" + obstruction?.GetType().Name; }
                continue;
            }
            bool occupied = false; ZDOID? blockingCartId = null;
            foreach (Vagon other in Vagon.m_instances)
            {
                if (other == null) continue;
                // The pending cart itself is skipped by record id, so its own instance never
                // blocks its landing.
                ZDOID? otherId = other.m_nview?.GetZDO()?.m_uid;
                if (otherId == _pendingCartId) continue;
                foreach (Collider collider in other.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || collider.isTrigger || !proposed.Intersects(collider.bounds)) continue;
                    occupied = true;
                    // Stops at the first overlapping collider. The blocking cart's id is kept only
                    // when diagnostics are collected and no blocker has been recorded yet.
                    if (!collectDiagnostics || diagnostics.FirstBlocker != null) break;
                    blockingCartId = other.m_nview?.GetZDO()?.m_uid;
                    break;
                }
                if (occupied) break;
            }
            if (occupied) { if (collectDiagnostics) { diagnostics.OtherCart++; diagnostics.FirstBlocker ??= "other-cart@" + CartTransportDiagnostics.Format(candidate) + ":cartId=" + (blockingCartId?.ToString() ?? "unknown"); } continue; }
            position = candidate; rotation = yaw; return true;
        }
        return false;
    }

    /// <summary>
    /// Tests the four footprint corners from the x and z extents, ignoring y, turned by the
    /// candidate yaw. Each corner needs a floor that the decision accepts against the pivot's floor
    /// height.
    /// </summary>
    private static bool HasUnloadedFootprintFloor(Bounds bounds, Vector3 position, Quaternion rotation, float pivotFloorHeight)
    {
        if (ZoneSystem.instance == null) return false;
        for (int x = -1; x <= 1; x += 2)
        for (int z = -1; z <= 1; z += 2)
        {
            Vector3 local = new Vector3(bounds.center.x + bounds.extents.x * x, 0f, bounds.center.z + bounds.extents.z * z);
            Vector3 world = position + rotation * local;
            if (!ZoneSystem.instance.FindFloor(world, out float floorHeight)
                || !CartArrivalDecision.IsFootprintFloorAcceptable(pivotFloorHeight, floorHeight)) return false;
        }
        return true;
    }

    /// <summary>
    /// Queries an axis-aligned box over the proposed bounds. Terrain colliders, the player's own
    /// colliders and every cart collider are ignored, since carts are tested separately by the
    /// caller.
    /// </summary>
    private static bool HasUnloadedSolidObstruction(Player player, Bounds proposed, float floorHeight, int mask, out Collider obstruction)
    {
        obstruction = null;
        foreach (Collider collider in Physics.OverlapBox(proposed.center, proposed.extents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
        {
            if (collider == null || collider.isTrigger || collider.GetType().Name == "TerrainCollider" || collider.GetComponentInParent<Player>() == player || collider.GetComponentInParent<Vagon>() != null) continue;
            // Only a collider reaching above the floor by more than a small margin counts as an obstruction.
            if (collider.bounds.max.y <= floorHeight + 0.25f) continue;
            obstruction = collider;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Turns the eight corners of the local box by the yaw, moves them to the candidate position,
    /// and returns the world-aligned box around them. Example: a 1 by 3 box turned 45 degrees gives
    /// a box about 2.83 wide on both axes.
    /// </summary>
    private static Bounds RotateLocalBounds(Bounds local, Vector3 position, Quaternion rotation)
    {
        Bounds rotated = default; bool found = false;
        for (int x = -1; x <= 1; x += 2)
        for (int y = -1; y <= 1; y += 2)
        for (int z = -1; z <= 1; z += 2)
        {
            Vector3 corner = position + rotation * (local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
            if (!found) { rotated = new Bounds(corner, Vector3.zero); found = true; }
            else rotated.Encapsulate(corner);
        }
        return rotated;
    }

    /// <summary>
    /// Checks only that a floor exists at the forward point within 10 m of its height. Clearance
    /// and overlap are left to IsPlacementSafe.
    /// </summary>
    private static bool HasArrivalFloor(Vagon cart, Vector3 arrival, Quaternion rotation, EffectiveCartPolicy policy)
    {
        if (ZoneSystem.instance == null) return false;
        float colliderExtent = TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward, out float extent) ? extent : 0f;
        float forward = CartPlacementDecision.DetachedForwardDistance(policy.ForwardOffset, colliderExtent);
        Vector3 checkPos = arrival + rotation * Vector3.forward * forward;
        return ZoneSystem.instance.FindFloor(checkPos, out float floorHeight)
            && Mathf.Abs(floorHeight - checkPos.y) < DirectPortalSourceDistance;
    }

    /// <summary>
    /// Counts each kind of candidate rejection. FirstBlocker is assigned with ??=, so the first
    /// rejection recorded is the one reported.
    /// </summary>
    private struct LandingSearchDiagnostics
    {
        public int Candidates, MissingFloor, FloorHeightMismatch, FootprintFloor, LowCeiling, SolidObstruction, OtherCart;
        public string FirstBlocker;
        public string Summary() => $"candidates={Candidates} floorMissing={MissingFloor} floorHeightMismatch={FloorHeightMismatch} " +
            $"footprintFloor={FootprintFloor} lowCeiling={LowCeiling} solidObstruction={SolidObstruction} " +
            $"otherCart={OtherCart} firstBlocker={FirstBlocker ?? "none"}";
    }

    private static void ClearPortalSource()
    {
        _hasPortalSource = false;
        _portalSourcePosition = default;
        _portalSourceCapturedAt = 0f;
    }
    /// <summary>
    /// Always false unless basements are installed. The current environment's name then decides.
    /// </summary>
    private static bool IsInBasement()
        => TeleportCartsPlugin.BasementsInstalled && EnvMan.instance != null && CartEnvironmentDecision.IsBasement(EnvMan.instance.GetCurrentEnvironment().m_name);

    /// <summary>
    /// Claims ownership and then requires both the view and its record to report this client as
    /// owner. A missing view or record returns false without a claim.
    /// </summary>
    internal static bool TryClaimOwnedNetworkState(Vagon cart, out ZDO zdo)
    {
        zdo = cart.m_nview?.GetZDO();
        if (cart.m_nview == null || zdo == null) return false;
        cart.m_nview.ClaimOwnership();
        return cart.m_nview.IsOwner() && zdo.IsOwner();
    }

    /// <summary>
    /// Claims only when not already the owner. It is true when either the view or the record is
    /// owned, a looser test than TryClaimOwnedNetworkState.
    /// </summary>
    private static bool CaptureSourceOwnership(Vagon cart, ZDO zdo)
    {
        if (cart.m_nview != null && !cart.m_nview.IsOwner()) cart.m_nview.ClaimOwnership();
        return cart.m_nview != null && cart.m_nview.IsOwner() || zdo.IsOwner();
    }

    private static CartPlacementResult PlaceAttachedRecord(ZDO zdo, Player player, CartAttachedPose pose, float playerPushDistance)
    {
        // Only write a record this client owns.
        if (!zdo.IsOwner()) return CartPlacementResult.Failed(zdo.GetPosition());

        // Works like PlaceAttachedCart but writes only the record, because no live cart exists.
        // The player is pushed forward in the same way.
        Vector3 arrival = player.transform.position;
        Quaternion rotation = player.transform.rotation * pose.LocalRotation;
        Vector3 position = arrival + Vector3.up * CartPlacementDecision.TerrainClearanceOffset;
        player.transform.position = arrival + player.transform.forward * playerPushDistance;
        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
        return CartPlacementResult.Placed(position);
    }

    /// <summary>
    /// Set by SetTeleportOrigin and cleared by ClearTargetPortalHotkey.
    /// </summary>
    private static Vector3? _teleportOrigin;

    public static void SetTeleportOrigin(Vector3 origin) => _teleportOrigin = origin;

    /// <summary>
    /// True once the cart is more than 10 cm from the origin, which is 0.01 squared. False when no
    /// origin is set.
    /// </summary>
    public static bool HasTeleported(Vagon cart)
        => _teleportOrigin.HasValue && (cart.transform.position - _teleportOrigin.Value).sqrMagnitude > 0.01f;
}
