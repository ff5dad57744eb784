/*
 * Tracks the local player's portal and dungeon transitions in static fields, picks a cart to bring
 * along, and moves that cart's transform and network record (ZDO) to the arrival point. The cart
 * is either one attached to the player or an explicitly chosen unattached one, and it must lie
 * within the policy's search radius. A transport starts with BeginPendingTransport, which records
 * the cart's ZDOID, pose and transition kind. CompleteAfterArrival is then called repeatedly after
 * arrival to find the cart again, place it and, for attached carts, reattach it, until that
 * succeeds or 30 attempts pass. Placement is checked first with an upward clearance raycast and a
 * collider overlap test against other carts. All state is static, so at most one transport is
 * pending at a time.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TeleportCarts
{
    internal static class CartTransport
    {
        /// <summary>
        /// Set by EnterPortalTransition and cleared by ExitPortalTransition or CancelPending. While
        /// true, ClassifyCurrentTransition reports Portal before it looks at any dungeon state.
        /// </summary>
        private static bool _portalTransition;
        private static bool _dungeonTransition;
        /// <summary>
        /// Snapshot of where the local player stood when ObservePortalEntry last ran. It is only
        /// meaningful while _hasPortalSource is true.
        /// </summary>
        private static Vector3 _portalSourcePosition;
        /// <summary>
        /// Time.time at which _portalSourcePosition was captured. PrepareDirectPortalCart compares
        /// it against the 30 s lifetime.
        /// </summary>
        private static float _portalSourceCapturedAt;
        private static bool _hasPortalSource;
        /// <summary>
        /// Result of the last PrepareDirectPortalCart check. Every enter, exit, observe and cancel
        /// path resets it to false.
        /// </summary>
        private static bool _directPortalTransition;
        /// <summary>
        /// Seconds a captured portal-entry position stays usable for the direct-portal check.
        /// </summary>
        private const float DirectPortalSourceLifetimeSeconds = 30.0f;
        /// <summary>
        /// Metres the player may be from the captured portal-entry position. The same 10 m value is
        /// also the largest vertical gap allowed when snapping a footprint to floor or solid
        /// height.
        /// </summary>
        private const float DirectPortalSourceDistance = 10.0f;
        /// <summary>
        /// CompleteAfterArrival increments the attempt counter once per call. Reaching this count
        /// ends the pending transport with a timeout log.
        /// </summary>
        private const int MaximumPendingCartAttempts = 30;
        /// <summary>
        /// Longest wait, measured from _pendingStartedAt, that ObserveDestinationAreaUnavailable
        /// allows for a detached hotkey cart before it gives up.
        /// </summary>
        private const float MaximumDetachedHotkeyArrivalWaitSeconds = 30.0f;
        /// <summary>
        /// Network id of the cart being carried. Its presence is what HasPendingTransport reports,
        /// and ClearPendingTransport or CancelPending resets it to null.
        /// </summary>
        private static ZDOID? _pendingCartId;
        private static bool _pendingCartAttached;
        /// <summary>
        /// True when the pending cart is a detached hotkey cart whose arrival spot is chosen only
        /// after the player lands. That spot comes from TransportDetachedHotkeyAfterArrival.
        /// </summary>
        private static bool _pendingDetachedHotkey;
        private static int _pendingCartAttempts;
        /// <summary>
        /// Makes sure the waiting-for-cart diagnostic is logged once per pending transport, not on
        /// every retry.
        /// </summary>
        private static bool _pendingCartUnavailableLogged;
        /// <summary>
        /// Set once a placement has succeeded. For attached carts, later calls then move on to
        /// reattachment instead of placing again.
        /// </summary>
        private static bool _pendingCartPlaced;
        /// <summary>
        /// Whether, at BeginPendingTransport, the local peer owned the cart's view or its ZDO after
        /// claiming. This lets an unloaded attached cart's record be placed directly on arrival.
        /// </summary>
        private static bool _pendingCartSourceOwnershipCaptured;
        private static CartTransitionKind _pendingCartTransition = CartTransitionKind.Portal;
        /// <summary>
        /// Remembered kind of the last dungeon transition. ExitDungeonTransition keeps it, so
        /// ClassifyCurrentTransition can still use it after the flag drops; only
        /// ClearDungeonTransition or CancelPending clears it.
        /// </summary>
        private static CartTransitionKind? _dungeonTransitionKind;
        private static Quaternion _pendingCartRotation;
        private static Vector3 _pendingCartTarget;
        /// <summary>
        /// Cart pose relative to the player, as captured by CaptureAttachedPose. Only the rotation
        /// part is used when placing; the position is always set to 0.4 m above the player.
        /// </summary>
        private static Vector3 _pendingCartLocalPosition;
        private static Quaternion _pendingCartLocalRotation;
        /// <summary>
        /// How far the player is shoved forward when an attached cart is placed on them. It is the
        /// policy's forward offset plus the cart's forward collider reach at the target rotation.
        /// </summary>
        private static float _pendingAttachedPlayerPushDistance;
        /// <summary>
        /// Time.time at BeginPendingTransport. It is used for wait durations in logs and for the
        /// detached-hotkey area timeout.
        /// </summary>
        private static float _pendingStartedAt;
        /// <summary>
        /// Records the local player's position and time on portal entry. Calls for any other player
        /// are ignored, so remote players never overwrite the snapshot.
        /// </summary>
        public static void ObservePortalEntry(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            _portalSourcePosition = player.transform.position;
            _portalSourceCapturedAt = Time.time;
            _hasPortalSource = true;
            _directPortalTransition = false;
        }

        /// <summary>
        /// Marks a portal transition as in progress. The direct-portal flag is cleared, and
        /// PrepareDirectPortalCart must be called again to set it.
        /// </summary>
        public static void EnterPortalTransition()
        {
            _portalTransition = true;
            _directPortalTransition = false;
        }

        /// <summary>
        /// Ends a portal transition and also forgets the portal-entry snapshot, so a later
        /// direct-portal check fails until the next ObservePortalEntry.
        /// </summary>
        public static void ExitPortalTransition()
        {
            _portalTransition = false;
            _directPortalTransition = false;
            ClearPortalSource();
        }

        /// <summary>
        /// Fixes the dungeon kind at entry time, as Basement or Dungeon depending on the current
        /// environment. A later environment change during loading does not alter the
        /// classification.
        /// </summary>
        public static void EnterDungeonTransition()
        {
            _dungeonTransition = true;
            _dungeonTransitionKind = IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
        }

        /// <summary>
        /// Drops only the in-progress flag. The remembered kind stays, so ClassifyCurrentTransition
        /// keeps returning it until ClearDungeonTransition is called.
        /// </summary>
        public static void ExitDungeonTransition()
        {
            _dungeonTransition = false;
        }

        public static void ClearDungeonTransition()
        {
            _dungeonTransition = false;
            _dungeonTransitionKind = null;
        }

        /// <summary>
        /// Sets the direct-portal flag only when all three tests hold: a snapshot exists, it is at
        /// most 30 s old, and the player is within 10 m of it. For example, a snapshot taken 12 s
        /// ago 4 m away qualifies, but one taken 31 s ago does not.
        /// </summary>
        public static void PrepareDirectPortalCart(Player player, EffectiveCartPolicy policy)
        {
            _directPortalTransition = _hasPortalSource
                                      && Time.time - _portalSourceCapturedAt <= DirectPortalSourceLifetimeSeconds
                                      && Vector3.Distance(player.transform.position, _portalSourcePosition) <= DirectPortalSourceDistance;
        }

        /// <summary>
        /// Ends the direct-portal case and discards the snapshot, so the next portal use needs a
        /// fresh ObservePortalEntry.
        /// </summary>
        public static void EndDirectPortalCart()
        {
            _directPortalTransition = false;
            ClearPortalSource();
        }

        /// <summary>
        /// Full reset of every transition flag and all pending-transport state, including the
        /// explicit hotkey cart. It goes further than ClearPendingTransport, which leaves the
        /// transition flags, the portal snapshot and the explicit cart alone.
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
            _pendingCartPlaced = false;
            _pendingCartSourceOwnershipCaptured = false;
            _pendingCartTransition = CartTransitionKind.Portal;
            _dungeonTransitionKind = null;
            _pendingCartRotation = default;
            _pendingCartTarget = default;
            _pendingCartLocalPosition = default;
            _pendingCartLocalRotation = default;
            _pendingAttachedPlayerPushDistance = 0.0f;
            _pendingStartedAt = 0.0f;
            _explicitTargetCart = null;
        }

        /// <summary>
        /// Priority order: an active portal transition wins, then an active dungeon transition (its
        /// stored kind, or the environment when none is stored), then a leftover stored dungeon
        /// kind. Otherwise the result depends on location: Basement when in a basement environment,
        /// Dungeon when the player is in an interior, and Portal everywhere else.
        /// </summary>
        public static CartTransitionKind ClassifyCurrentTransition(Player player)
        {
            if (_portalTransition)
            {
                return CartTransitionKind.Portal;
            }

            if (_dungeonTransition)
            {
                return _dungeonTransitionKind ?? (IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon);
            }

            if (_dungeonTransitionKind.HasValue)
            {
                return _dungeonTransitionKind.Value;
            }

            return IsInBasement() ? CartTransitionKind.Basement : player.InInterior() ? CartTransitionKind.Dungeon : CartTransitionKind.Portal;
        }

        /// <summary>
        /// Returns the first cart in Vagon.m_instances that is within the search radius and
        /// attached to this player. Distances are compared squared, so a 5 m radius becomes a 25
        /// threshold. Unlike TryGetClosestUnattached, this method does not check policy for null.
        /// </summary>
        public static bool TryGetAttached(Player player, EffectiveCartPolicy policy, out Vagon cart)
        {
            cart = null;
            if (player == null)
            {
                return false;
            }

            float searchRadiusSqr = policy.SearchRadius * policy.SearchRadius;
            Vector3 position = player.transform.position;
            foreach (Vagon candidate in Vagon.m_instances)
            {
                if (candidate == null || (candidate.transform.position - position).sqrMagnitude > searchRadiusSqr || !candidate.IsAttached(player))
                {
                    continue;
                }

                cart = candidate;
                break;
            }

            return cart != null;
        }

        /// <summary>
        /// Linear scan for the nearest cart that is within the search radius and not attached to
        /// this player. Carts attached to another player still qualify. Using &gt;= on the squared
        /// distance means that when two carts are equally close, the one met first in m_instances
        /// is kept.
        /// </summary>
        public static bool TryGetClosestUnattached(Player player, EffectiveCartPolicy policy, out Vagon cart)
        {
            cart = null;
            if (player == null || policy == null)
            {
                return false;
            }

            Vector3 playerPosition = player.transform.position;
            float searchRadius = policy.SearchRadius;
            float searchRadiusSqr = searchRadius * searchRadius;
            float bestDistance = float.PositiveInfinity;
            Vagon bestCart = null;

            foreach (Vagon candidate in Vagon.m_instances)
            {
                if (candidate == null)
                {
                    continue;
                }

                float distanceSqr = (candidate.transform.position - playerPosition).sqrMagnitude;
                if (distanceSqr > searchRadiusSqr || distanceSqr >= bestDistance || candidate.IsAttached(player))
                {
                    continue;
                }

                bestDistance = distanceSqr;
                bestCart = candidate;
            }

            cart = bestCart;
            return bestCart != null;
        }

        /// <summary>
        /// Decides which transition the hotkey would trigger from what the player is looking at. A
        /// portal counts only if it has found a target, and it is checked before dungeon entrances.
        /// A dungeon entrance needs a target point, and it yields Basement or Dungeon depending on
        /// the current environment. The method reads player.m_hovering, so player must not be null.
        /// </summary>
        public static bool TryGetHotkeyTransition(Player player, out CartTransitionKind kind)
        {
            kind = CartTransitionKind.Portal;
            GameObject hovering = player.m_hovering;
            if (hovering == null)
            {
                return false;
            }

            TeleportWorld portal = hovering.GetComponentInParent<TeleportWorld>();
            if (portal != null && portal.TargetFound())
            {
                kind = CartTransitionKind.Portal;
                return true;
            }

            Teleport dungeon = hovering.GetComponentInParent<Teleport>();
            if (dungeon == null || dungeon.m_targetPoint == null)
            {
                return false;
            }

            kind = IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
            return true;
        }

        /// <summary>
        /// Same Basement/Dungeon split as EnterDungeonTransition, but without recording anything.
        /// </summary>
        public static CartTransitionKind GetDungeonHoverTransitionKind()
        {
            return IsInBasement() ? CartTransitionKind.Basement : CartTransitionKind.Dungeon;
        }

        /// <summary>
        /// An attached cart always takes precedence. Otherwise the explicitly chosen hotkey cart is
        /// used when CartTransportDecision.CanUseUnattachedTarget accepts it. That call receives
        /// whether the cart is attached to this player and whether it is within the search radius.
        /// </summary>
        public static bool TryGetTransportCart(Player player, EffectiveCartPolicy policy, out Vagon cart, out bool isAttached)
        {
            if (TryGetAttached(player, policy, out cart))
            {
                isAttached = true;
                return true;
            }

            // The explicit cart field holds a Unity object, so the null test here also fails for a
            // destroyed cart.
            if (_explicitTargetCart != null && CartTransportDecision.CanUseUnattachedTarget(
                    true,
                    _explicitTargetCart.IsAttached(player),
                    Vector3.Distance(_explicitTargetCart.transform.position, player.transform.position) <= policy.SearchRadius))
            {
                cart = _explicitTargetCart;
                isAttached = false;
                return true;
            }

            isAttached = false;
            cart = null;
            return false;
        }

        public static bool IsExplicitHotkeyCart(Vagon cart)
        {
            return _explicitTargetCart == cart;
        }

        /// <summary>
        /// The unattached cart picked by the hotkey. It is set by SetExplicitTargetCart and cleared
        /// by ClearExplicitTargetCart, ClearTargetPortalHotkey or CancelPending.
        /// </summary>
        private static Vagon _explicitTargetCart;
        /// <summary>
        /// Cart position recorded before a teleport. HasTeleported compares a cart's current
        /// position against it.
        /// </summary>
        private static Vector3? _teleportOrigin;

        /// <summary>
        /// Caches the hotkey-hint availability result per hover context, with a lifetime of 0.2, so
        /// the cart scans do not run on every hover-text refresh. The cache is cleared whenever the
        /// hint cannot apply.
        /// </summary>
        private static readonly Branomex.Shared.Timing.TimedContextCache<CartHoverContextKey, bool> HoverAvailability
            = new Branomex.Shared.Timing.TimedContextCache<CartHoverContextKey, bool>(0.2);

        /// <summary>
        /// Cache key for hover availability. Player, session, hover source and policy are compared
        /// by reference, so a new ZNet instance or a replaced policy object counts as a different
        /// context.
        /// </summary>
        private readonly struct CartHoverContextKey : System.IEquatable<CartHoverContextKey>
        {
            private readonly Player _player;
            private readonly object _session;
            private readonly object _hover;
            private readonly CartTransitionKind _transition;
            private readonly EffectiveCartPolicy _policy;

            public CartHoverContextKey(Player player, object session, object hover, CartTransitionKind transition, EffectiveCartPolicy policy)
            {
                _player = player;
                _session = session;
                _hover = hover;
                _transition = transition;
                _policy = policy;
            }

            public bool Equals(CartHoverContextKey other)
            {
                return ReferenceEquals(_player, other._player)
                    && ReferenceEquals(_session, other._session)
                    && ReferenceEquals(_hover, other._hover)
                    && _transition == other._transition
                    && ReferenceEquals(_policy, other._policy);
            }
        }

        public static void ClearExplicitTargetCart()
        {
            _explicitTargetCart = null;
        }

        /// <summary>
        /// Clears the explicit target only when it is this cart, so a newer choice survives. The
        /// teleport origin is always cleared.
        /// </summary>
        public static void ClearTargetPortalHotkey(Vagon cart)
        {
            if (_explicitTargetCart == cart)
            {
                _explicitTargetCart = null;
            }

            _teleportOrigin = null;
        }

        public static void SetExplicitTargetCart(Vagon cart)
        {
            _explicitTargetCart = cart;
        }

        /// <summary>
        /// Appends a hotkey line to portal or dungeon hover text when the player has no attached
        /// cart but an unattached cart is within range. Every early exit returns the text unchanged
        /// and empties the availability cache, so a stale "available" value cannot carry over to
        /// another hover.
        /// </summary>
        public static string AppendHoverHint(string baseText, CartTransitionKind transitionKind, object hoverSource)
        {
            if (string.IsNullOrEmpty(baseText))
            {
                // Empty text means there is no hover to annotate, so the cache is dropped as well.
                HoverAvailability.Clear();
                return baseText;
            }

            Player player = Player.m_localPlayer;
            EffectiveCartPolicy policy = TeleportCartsPlugin.Policy;
            if (player == null || policy == null || !TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured)
            {
                HoverAvailability.Clear();
                return baseText;
            }

            GameObject hovering = player.m_hovering;
            TeleportWorld portal = hovering?.GetComponentInParent<TeleportWorld>();
            Teleport dungeon = hovering?.GetComponentInParent<Teleport>();
            // The hover source passed in must be the same portal or entrance object the player is
            // actually hovering, found through its parents. For a portal, a target must also be
            // found; for a dungeon entrance, a target point must exist.
            bool hoveringTransition = transitionKind == CartTransitionKind.Portal
                ? portal != null && ReferenceEquals(portal, hoverSource) && portal.TargetFound()
                : dungeon != null && ReferenceEquals(dungeon, hoverSource) && dungeon.m_targetPoint != null;
            if (player.IsDead() || !hoveringTransition || !policy.IsTransitionEnabled(transitionKind, TeleportCartsPlugin.BasementsInstalled)
                || !Branomex.Shared.Input.ShortcutInputWorkGate.ShouldDiscoverTransport(
                    true,
                    true,
                    true,
                    policy.IsTransitionEnabled(transitionKind, TeleportCartsPlugin.BasementsInstalled),
                    hoveringTransition,
                    true)
                || CartShortcutInput.IsUiBlocking())
            {
                HoverAvailability.Clear();
                return baseText;
            }

            // The current ZNet instance is part of the key, so cached results never cross from one
            // session to the next.
            var hoverContext = new CartHoverContextKey(player, ZNet.instance, hoverSource, transitionKind, policy);
            if (!HoverAvailability.TryGet(hoverContext, Time.time, out bool available))
            {
                // The hint appears only when no cart is attached to the player. An attached cart
                // already travels with the player, so the hotkey would add nothing.
                available = !TryGetAttached(player, policy, out Vagon _) && TryGetClosestUnattached(player, policy, out Vagon _);
                HoverAvailability.Store(hoverContext, Time.time, available);
            }

            if (!available)
            {
                return baseText;
            }

            string hotkey = FormatHotkey(TeleportCartsPlugin.TeleportCartHotkey);
            // Uses the localized hover string when Localization is ready, and the fixed English
            // text otherwise.
            string action = Localization.instance != null ? Localization.instance.Localize("$tcart_hover_teleport_cart") : "Teleport with nearest cart";
            return $"{baseText}\n[<color=yellow><b>{hotkey}</b></color>] {action}";
        }

        /// <summary>
        /// Checks again, at the moment the hotkey is pressed, that this cart and this portal or
        /// entrance are still a valid target. The cart must be alive, enabled for this transition,
        /// unattached and within the search radius, and the player must still be hovering that
        /// exact portal or entrance.
        /// </summary>
        public static bool IsCurrentShortcutTarget(Player player, Vagon cart, TeleportWorld portal, Teleport dungeon, CartTransitionKind transition)
        {
            if (player == null || cart == null || player.IsDead() || !TeleportCartsPlugin.IsEnabled || !TeleportCartsPlugin.IsHotkeyConfigured
                || CartShortcutInput.IsUiBlocking() || !TeleportCartsPlugin.Policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled)
                || cart.IsAttached(player) || (cart.transform.position - player.transform.position).sqrMagnitude > TeleportCartsPlugin.Policy.SearchRadius * TeleportCartsPlugin.Policy.SearchRadius)
            {
                return false;
            }

            GameObject hovering = player.m_hovering;
            if (transition == CartTransitionKind.Portal)
            {
                // A portal must have found its target, and the hovered object's parent
                // TeleportWorld must be this same portal.
                return portal != null && portal.TargetFound() && hovering != null && hovering.GetComponentInParent<TeleportWorld>() == portal;
            }

            return dungeon != null && dungeon.m_targetPoint != null && hovering != null && hovering.GetComponentInParent<Teleport>() == dungeon;
        }

        /// <summary>
        /// Localizes key-name tokens through Localization when it exists, and returns the raw
        /// tokens otherwise.
        /// </summary>
        internal static string FormatHotkey(KeyboardShortcut shortcut)
        {
            return Branomex.Shared.Unity.ShortcutHoverText.Format(shortcut, token => Localization.instance != null ? Localization.instance.Localize(token) : token);
        }

        /// <summary>
        /// Looks at the first Container under the cart. A cart with no container, or a container
        /// whose inventory is null, counts as not teleportable.
        /// </summary>
        public static bool CartIsTeleportable(Vagon cart, bool allowAllItems)
        {
            return cart.GetComponentInChildren<Container>()?.m_inventory?.IsTeleportable(allowAllItems) ?? false;
        }

        /// <summary>
        /// Reads the noportals and nobossportals global keys and whether a boss event is running,
        /// then lets CartWorldGate.ShouldBlock combine them. A missing ZoneSystem or
        /// RandEventSystem makes the matching input false.
        /// </summary>
        public static bool IsWorldTeleportBlocked()
        {
            ZoneSystem zs = ZoneSystem.instance;
            RandEventSystem randomEvent = RandEventSystem.instance;
            return CartWorldGate.ShouldBlock(
                zs != null && zs.GetGlobalKey("noportals"),
                zs != null && zs.GetGlobalKey("nobossportals"),
                randomEvent != null && randomEvent.GetBossEvent() != null);
        }

        /// <summary>
        /// Vertical span of the cart's non-trigger colliders in world space, with a minimum of 1 m.
        /// For example, collider bounds from y=10.2 to y=11.0 give 0.8, which is raised to 1.0. A
        /// null cart, no colliders, or only trigger colliders fall back to 2 m.
        /// </summary>
        public static float GetCartHeight(Vagon cart)
        {
            if (cart == null)
            {
                return 2.0f;
            }

            Collider[] colliders = cart.GetComponentsInChildren<Collider>();
            if (colliders == null || colliders.Length == 0)
            {
                return 2.0f;
            }

            float minY = float.MaxValue;
            float maxY = float.MinValue;
            bool found = false;

            foreach (Collider col in colliders)
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                Bounds bounds = col.bounds;
                minY = Mathf.Min(minY, bounds.min.y);
                maxY = Mathf.Max(maxY, bounds.max.y);
                found = true;
            }

            if (!found)
            {
                return 2.0f;
            }
                
            return Mathf.Max(1.0f, maxY - minY);
        }

        /// <summary>
        /// Validates a detached drop at target with rotation. First it checks vertical clearance,
        /// then whether the cart's colliders, moved to the proposed pose, would overlap any other
        /// cart's non-trigger colliders. It reads TeleportCartsPlugin.Policy, not a policy passed
        /// by the caller. On success failureReason is set to "OK".
        /// </summary>
        public static bool IsPlacementSafe(Vagon cart, Vector3 targetPosition, Quaternion rotation, out string failureReason)
        {
            failureReason = "";

            if (cart == null)
            {
                failureReason = "Cart reference missing.";
                return false;
            }

            if (!HasVerticalClearance(cart, targetPosition, rotation, TeleportCartsPlugin.Policy,
                    out float availableHeight, out float cartHeight, CartTransitionKind.Portal, true))
            {
                failureReason = $"Insufficient vertical clearance at {targetPosition}. Required height: {cartHeight:0.##}m, Available: {availableHeight:0.##}m.";
                return false;
            }

            // The footprint is pushed ahead of the target by the detached forward offset, the same
            // offset Transport will use, so the overlap test matches where the cart will actually
            // land.
            Vector3 proposedPosition = targetPosition + rotation * Vector3.forward * GetDetachedForwardOffset(cart, rotation, TeleportCartsPlugin.Policy);
            // rotationDelta turns the cart from its current rotation to the requested one. Each
            // collider's offset from the cart pivot is rotated by it, which gives every collider's
            // pose after the move.
            Quaternion rotationDelta = rotation * Quaternion.Inverse(cart.transform.rotation);
            Collider[] ghostColliders = cart.GetComponentsInChildren<Collider>();

            foreach (Vagon otherCart in Vagon.m_instances)
            {
                if (otherCart == cart || otherCart == null) continue;

                Collider[] otherColliders = otherCart.GetComponentsInChildren<Collider>();
                foreach (Collider ghostCol in ghostColliders)
                {
                    if (ghostCol == null || ghostCol.isTrigger) continue;
                    // Each collider keeps its pivot offset, rotated into the new orientation, and
                    // is placed relative to the proposed pivot position.
                    Vector3 ghostPos = proposedPosition + rotationDelta * (ghostCol.transform.position - cart.transform.position);
                    Quaternion ghostRot = rotationDelta * ghostCol.transform.rotation;

                    foreach (Collider otherCol in otherColliders)
                    {
                        if (otherCol == null || otherCol.isTrigger)
                        {
                            continue;
                        }

                        if (CollidersOverlapAtPose(ghostCol, ghostPos, ghostRot, otherCol))
                        {
                            failureReason = $"Destination is obstructed by another stationary cart ({otherCart.m_nview?.GetZDO()}) at {otherCart.transform.position}.";
                            return false;
                        }
                    }
                }
            }

            failureReason = "OK";
            return true;
        }

        /// <summary>
        /// Uses Physics.ComputePenetration whenever either collider is a primitive or a convex
        /// mesh, passing that collider first. When both are unsupported, such as two concave
        /// meshes, it falls back to an axis-aligned bounds intersection, which is coarser.
        /// </summary>
        private static bool CollidersOverlapAtPose(Collider first, Vector3 firstPosition, Quaternion firstRotation, Collider second)
        {
            if (CanComputePenetration(first))
            {
                return Physics.ComputePenetration(first, firstPosition, firstRotation, second, second.transform.position, second.transform.rotation, out _, out _);
            }

            if (CanComputePenetration(second))
            {
                return Physics.ComputePenetration(second, second.transform.position, second.transform.rotation, first, firstPosition, firstRotation, out _, out _);
            }

            // The fallback compares the first collider's bounds moved to the hypothetical pose
            // against the second collider's current world bounds.
            return GetBoundsAtPose(first, firstPosition, firstRotation).Intersects(second.bounds);
        }

        private static bool CanComputePenetration(Collider collider)
        {
            // These collider types are the ones handled by the penetration query here; a
            // MeshCollider qualifies only when marked convex.
            return collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || collider is MeshCollider convexMesh && convexMesh.convex;
        }

        /// <summary>
        /// Approximates a collider's world bounds at a different pose. It rotates the bounds centre
        /// about the transform's position, then builds a new axis-aligned box that encloses the
        /// original box after rotation.
        /// </summary>
        private static Bounds GetBoundsAtPose(Collider collider, Vector3 position, Quaternion rotation)
        {
            Bounds original = collider.bounds;
            // Only the change from the current rotation is applied, because collider.bounds
            // already reflects the current rotation.
            rotation = rotation * Quaternion.Inverse(collider.transform.rotation);
            Vector3 center = position + rotation * (original.center - collider.transform.position);
            Vector3 extents = original.extents;
            Vector3 xAxis = rotation * Vector3.right;
            Vector3 yAxis = rotation * Vector3.up;
            Vector3 zAxis = rotation * Vector3.forward;
            // Each world-axis half-size is the sum of the original extents projected onto that
            // axis. For a 45 degree turn about Y of a box with extents (1,0.5,2), the new x extent
            // is 0.707*1 + 0.707*2 ≈ 2.12.
            Vector3 rotatedExtents = new Vector3(
                Mathf.Abs(xAxis.x) * extents.x + Mathf.Abs(yAxis.x) * extents.y + Mathf.Abs(zAxis.x) * extents.z,
                Mathf.Abs(xAxis.y) * extents.x + Mathf.Abs(yAxis.y) * extents.y + Mathf.Abs(zAxis.y) * extents.z,
                Mathf.Abs(xAxis.z) * extents.x + Mathf.Abs(yAxis.z) * extents.y + Mathf.Abs(zAxis.z) * extents.z);
            return new Bounds(center, rotatedExtents * 2.0f);
        }

        /// <summary>
        /// Measures the space above the cart's intended footprint. It returns false only when an
        /// upward ray within 20 m hits something closer than the cart height plus a 0.15 m margin.
        /// No hit at all leaves availableHeight at float.MaxValue and passes.
        /// </summary>
        internal static bool HasVerticalClearance(Vagon cart, Vector3 target, Quaternion rotation, EffectiveCartPolicy policy,
                                                  out float availableHeight, out float cartHeight,
                                                  CartTransitionKind transition = CartTransitionKind.Portal,
                                                  bool useDetachedForwardOffset = false)
        {
            cartHeight = GetCartHeight(cart);
            availableHeight = float.MaxValue;

            // Detached placements use the collider-aware offset so the check matches Transport.
            // Other callers use the raw policy forward offset.
            float forwardOffset = useDetachedForwardOffset ? GetDetachedForwardOffset(cart, rotation, policy) : policy.ForwardOffset;
            Vector3 proposedFootprintPosition = target + rotation * Vector3.forward * forwardOffset;
            // For transitions that do not keep the native target height, the footprint snaps to a
            // floor found within 10 m vertically, the same rule Transport uses. Floors further
            // away leave the target height unchanged.
            if (!CartPlacementDecision.UsesNativeTargetHeight(transition) && ZoneSystem.instance != null
                                                                         && ZoneSystem.instance.FindFloor(proposedFootprintPosition, out float groundHeight)
                                                                         && Mathf.Abs(groundHeight - proposedFootprintPosition.y) < DirectPortalSourceDistance)
            {
                proposedFootprintPosition.y = groundHeight + 0.1f;
            }

            // The ray starts 0.2 m above the footprint, so the footprint's own ground surface is
            // not hit. That 0.2 m is added back into availableHeight.
            Vector3 ceilingOrigin = proposedFootprintPosition + Vector3.up * 0.2f;
            // Uses the game's block and solid ray masks when ZoneSystem exists, and Unity's
            // default raycast layers otherwise.
            int rayMask = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_blockRayMask | ZoneSystem.instance.m_solidRayMask
                : Physics.DefaultRaycastLayers;
            if (Physics.Raycast(ceilingOrigin, Vector3.up, out RaycastHit hit, 20.0f, rayMask,
                    QueryTriggerInteraction.Ignore))
            {
                availableHeight = hit.distance + 0.2f;
                // Example: a ray hit at 1.9 m gives 2.1 m available. A 2.0 m cart needs 2.15 m, so
                // the check fails.
                if (availableHeight < cartHeight + 0.15f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves a cart to a detached pose ahead of the target. It first claims network ownership,
        /// and if it does not end up owning the view and the ZDO it returns Failed at the cart's
        /// current position without moving anything.
        /// </summary>
        public static CartPlacementResult Transport(Vagon cart, Vector3 target, Quaternion rotation, EffectiveCartPolicy policy,
                                                   CartTransitionKind transition = CartTransitionKind.Portal)
        {
            if (!TryClaimOwnedNetworkState(cart, out ZDO cartZdo))
            {
                return CartPlacementResult.Failed(cart.transform.position);
            }

            float forwardOffset = GetDetachedForwardOffset(cart, rotation, policy);
            Vector3 footprintPosition = target + rotation * Vector3.forward * forwardOffset;
            // Transitions that keep the native target height sit 0.1 m above the target. Otherwise
            // three height sources are tried in order: floor, solid hit, then plain solid height.
            // The first one within 10 m vertically is used, and if none qualifies the footprint
            // keeps the target's y.
            if (CartPlacementDecision.UsesNativeTargetHeight(transition))
            {
                footprintPosition.y = target.y + 0.1f;
            }
            else
            {
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.FindFloor(footprintPosition, out float groundHeight)
                    && Mathf.Abs(groundHeight - footprintPosition.y) < DirectPortalSourceDistance)
                {
                    footprintPosition.y = groundHeight + 0.1f;
                }
                else if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(footprintPosition, out float solidHeight, out Vector3 _, out GameObject _)
                    && Mathf.Abs(solidHeight - footprintPosition.y) < DirectPortalSourceDistance)
                {
                    // Solid-height snaps add 0.4 m instead of the 0.1 m used for floors, leaving
                    // more room above whatever surface was hit.
                    footprintPosition.y = solidHeight + 0.4f;
                }
                else if (ZoneSystem.instance != null)
                {
                    float nearbySolidHeight = ZoneSystem.instance.GetSolidHeight(footprintPosition);
                    if (Mathf.Abs(nearbySolidHeight - footprintPosition.y) < DirectPortalSourceDistance)
                    {
                        footprintPosition.y = nearbySolidHeight + 0.4f;
                    }
                }
            }

            // The transform and the ZDO are both updated, so the local object and the networked
            // record agree on the new pose.
            cart.transform.SetPositionAndRotation(footprintPosition, rotation);
            cartZdo.SetPosition(footprintPosition);
            cartZdo.SetRotation(rotation);

            if (cart.m_body != null)
            {
                // Zeroing velocity keeps momentum carried from before the teleport from moving the
                // cart off its new spot.
                cart.m_body.linearVelocity = Vector3.zero;
            }

            return CartPlacementResult.Placed(footprintPosition);
        }

        /// <summary>
        /// Distance from the target to the cart pivot.
        /// CartPlacementDecision.DetachedForwardDistance derives it from the policy forward offset
        /// and how far the colliders reach forward of the pivot at this rotation. A reach of 0 is
        /// passed when none can be measured.
        /// </summary>
        private static float GetDetachedForwardOffset(Vagon cart, Quaternion rotation, EffectiveCartPolicy policy)
        {
            float forwardColliderExtent = TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward,
                out float projectedExtent)
                ? projectedExtent
                : 0.0f;
            return CartPlacementDecision.DetachedForwardDistance(policy.ForwardOffset, forwardColliderExtent);
        }

        /// <summary>
        /// Finds how far the non-trigger collider bounds reach past the cart pivot along direction.
        /// It returns false when nothing reaches ahead of the pivot, including when no colliders
        /// exist.
        /// </summary>
        private static bool TryGetProjectedColliderForwardExtent(Vagon cart, Vector3 direction, out float forwardExtent)
        {
            forwardExtent = 0.0f;
            Collider[] colliders = cart.GetComponentsInChildren<Collider>();
            if (colliders == null || colliders.Length == 0)
            {
                return false;
            }

            Vector3 forward = direction.normalized;
            float maxForward = float.MinValue;
            float pivotForward = Vector3.Dot(cart.transform.position, forward);
            bool found = false;
            foreach (Collider collider in colliders)
            {
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                Bounds bounds = collider.bounds;
                Vector3 extents = bounds.extents;
                float centerForward = Vector3.Dot(bounds.center, forward);
                // This is the half-width of each axis-aligned bounds box projected onto the
                // direction. For direction (0,0,1) and extents (0.8,0.6,1.5) it is 1.5, so a
                // bounds centre 0.5 ahead of the pivot gives a reach of 2.0.
                float radiusForward = Mathf.Abs(forward.x) * extents.x
                                    + Mathf.Abs(forward.y) * extents.y
                                    + Mathf.Abs(forward.z) * extents.z;
                maxForward = Mathf.Max(maxForward, centerForward + radiusForward);
                found = true;
            }

            if (!found)
            {
                return false;
            }

            // Negative reach, with every collider behind the pivot, is clamped to 0 and reported
            // as not found.
            forwardExtent = Mathf.Max(0.0f, maxForward - pivotForward);
            return forwardExtent > 0.0f;
        }

        /// <summary>
        /// Stores the cart's offset and rotation in the player's local frame, so the same
        /// arrangement can be rebuilt after the player has turned.
        /// </summary>
        public static CartAttachedPose CaptureAttachedPose(Player player, Vagon cart)
        {
            Quaternion inversePlayerRotation = Quaternion.Inverse(player.transform.rotation);
            return new CartAttachedPose(inversePlayerRotation * (cart.transform.position - player.transform.position),
                                        inversePlayerRotation * cart.transform.rotation);
        }

        /// <summary>
        /// Places an attached cart at the player's current position, 0.4 m up, with the captured
        /// relative rotation. It then moves the player forward by playerPushDistance so the player
        /// is no longer standing inside the cart. The captured local position in pose is not used.
        /// Without ownership nothing moves, neither the player nor the cart.
        /// </summary>
        public static CartPlacementResult PlaceAttachedCart(Vagon cart, Player player, CartAttachedPose pose, float playerPushDistance)
        {
            if (!TryClaimOwnedNetworkState(cart, out ZDO cartZdo))
            {
                return CartPlacementResult.Failed(cart.transform.position);
            }

            Vector3 playerPosition = player.transform.position;
            Quaternion cartRotation = player.transform.rotation * pose.LocalRotation;
            // The cart goes where the player stood, not at the captured local offset; the player
            // is the one moved out of the way.
            Vector3 cartPosition = playerPosition + Vector3.up * 0.4f;
            player.transform.position = playerPosition + player.transform.forward * playerPushDistance;
            cart.transform.SetPositionAndRotation(cartPosition, cartRotation);
            cartZdo.SetPosition(cartPosition);
            cartZdo.SetRotation(cartRotation);

            if (cart.m_body != null)
            {
                cart.m_body.linearVelocity = Vector3.zero;
            }

            return CartPlacementResult.Placed(cartPosition);
        }

        /// <summary>
        /// Starts a pending transport. It stores everything CompleteAfterArrival needs after the
        /// area loads, because the live Vagon may not exist any more by then. Returns false,
        /// storing nothing, when the cart has no ZDO. Any earlier pending state is overwritten.
        /// </summary>
        public static bool BeginPendingTransport(Vagon cart, bool isAttached, CartTransitionKind transition,
                                                 Vector3 target, Quaternion rotation, CartAttachedPose? attachedPose, EffectiveCartPolicy policy)
        {
            ZDO cartZdo = cart.m_nview?.GetZDO();
            if (cartZdo == null)
            {
                return false;
            }

            _pendingCartId = cartZdo.m_uid;
            _pendingCartAttached = isAttached;
            // Whether the detached arrival spot is chosen after landing is decided by
            // CartArrivalDecision.ShouldDeferDetachedHotkey. It receives whether this is the
            // explicit hotkey cart and whether it is attached.
            _pendingDetachedHotkey = CartArrivalDecision.ShouldDeferDetachedHotkey(IsExplicitHotkeyCart(cart), isAttached);
            _pendingStartedAt = Time.time;
            _pendingCartAttempts = 0;
            _pendingCartUnavailableLogged = false;
            _pendingCartPlaced = false;
            // Claims ownership before departure, so that after arrival an unloaded cart's record
            // can still be written by this peer.
            _pendingCartSourceOwnershipCaptured = CaptureSourceOwnership(cart, cartZdo);
            _pendingCartTransition = transition;
            _pendingCartTarget = target;
            _pendingCartRotation = rotation;
            _pendingCartLocalPosition = attachedPose?.LocalPosition ?? default;
            _pendingCartLocalRotation = attachedPose?.LocalRotation ?? default;
            // Push distance = forward offset + the cart's forward collider reach at the target
            // rotation. With an offset of 1.0 and a reach of 1.8, the player is moved 2.8 m.
            _pendingAttachedPlayerPushDistance = policy.ForwardOffset;
            if (isAttached && TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward,
                    out float rotatedForwardColliderExtent))
            {
                _pendingAttachedPlayerPushDistance += rotatedForwardColliderExtent;
            }
            return true;
        }

        public static bool HasPendingTransport => _pendingCartId.HasValue;

        /// <summary>
        /// Reports whether a pending transport should keep going. If the plugin was disabled, the
        /// player died, or this transition kind was turned off, the pending state is cleared and
        /// false is returned.
        /// </summary>
        public static bool CanContinuePendingTransport(Player player)
        {
            if (!_pendingCartId.HasValue)
            {
                return false;
            }

            if (TeleportCartsPlugin.IsEnabled && !player.IsDead() && TeleportCartsPlugin.Policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled))
            {
                return true;
            }

            ClearPendingTransport();
            return false;
        }

        /// <summary>
        /// Called while the destination area is not ready. It drops the pending transport under the
        /// same conditions as CanContinuePendingTransport. Otherwise it expires only a detached
        /// hotkey transport, once CartArrivalDecision says the 30 s wait has run out.
        /// </summary>
        public static void ObserveDestinationAreaUnavailable(Player player)
        {
            if (!TeleportCartsPlugin.IsEnabled || player.IsDead() || !TeleportCartsPlugin.Policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled))
            {
                ClearPendingTransport();
                return;
            }

            if (!_pendingDetachedHotkey || !_pendingCartId.HasValue
                || !CartArrivalDecision.ShouldExpireDetachedHotkeyAreaWait(true, Time.time - _pendingStartedAt, MaximumDetachedHotkeyArrivalWaitSeconds))
            {
                return;
            }

            TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=arrival-area-timeout transition={_pendingCartTransition} {CartTransportDiagnostics.Player(player)} " +
                                              $"cartId={_pendingCartId.Value} " +
                                              $"waited={MaximumDetachedHotkeyArrivalWaitSeconds:0}s");
            ClearPendingTransport();
        }

        /// <summary>
        /// One retry step after arrival, meant to run repeatedly until the pending state is
        /// cleared. Each call counts an attempt and looks the cart up by ZDOID. It then either
        /// writes an unloaded attached cart's record directly, waits for the live cart, places the
        /// cart, or reattaches it, and it logs the outcome.
        /// </summary>
        public static void CompleteAfterArrival(Player player, EffectiveCartPolicy policy)
        {
            if (!_pendingCartId.HasValue)
            {
                return;
            }

            if (!TeleportCartsPlugin.IsEnabled || player.IsDead() || !policy.IsTransitionEnabled(_pendingCartTransition, TeleportCartsPlugin.BasementsInstalled))
            {
                ClearPendingTransport();
                return;
            }

            // The ZDOID is copied locally because ClearPendingTransport may null the field before
            // the log lines that use it.
            ZDOID cartId = _pendingCartId.Value;
            _pendingCartAttempts++;
            bool wasAttached = _pendingCartAttached;

            ZDO cartZdo = ZDOMan.instance?.GetZDO(cartId);
            ZNetScene scene = ZNetScene.instance;
            // The live object is searched for only when the ZDO exists, since without a record
            // there can be no instance.
            GameObject liveCartObject = cartZdo == null || scene == null ? null : scene.FindInstance(cartId);
            Vagon cart = liveCartObject?.GetComponent<Vagon>();

            // Branch for an attached cart whose record exists but which has no live Vagon yet.
            // CartArrivalDecision decides whether to write the record's pose directly, based on
            // placement state and the ownership captured at departure.
            if (CartArrivalDecision.ShouldPlaceOwnedUnloadedAttachedCart(
                    wasAttached,
                    _pendingCartPlaced,
                    cart != null,
                    cartZdo != null,
                    _pendingCartSourceOwnershipCaptured)
                && cartZdo != null)
            {
                // Writes only the ZDO pose, because there is no transform to move. A later call
                // that finds the live cart continues with reattachment, because _pendingCartPlaced
                // is now true.
                CartPlacementResult result = PlaceAttachedRecord(cartZdo, player,
                    new CartAttachedPose(_pendingCartLocalPosition, _pendingCartLocalRotation),
                    _pendingAttachedPlayerPushDistance);
                if (CartArrivalDecision.ShouldMarkPlaced(CartArrivalAction.PlaceAttachedAndRetry, result.Success))
                {
                    _pendingCartPlaced = true;
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=arrival-target transition={_pendingCartTransition} " +
                                                      $"{CartTransportDiagnostics.Player(player)} " +
                                                      $"cartId={cartId} attached=True attempt={_pendingCartAttempts} position={CartTransportDiagnostics.Format(result.Position)} " +
                                                      $"nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)} finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                                                      $"rotation={_pendingCartRotation.eulerAngles} finalRotation={player.transform.rotation.eulerAngles} unloadedRecord=True");
                }
                else if (_pendingCartAttempts >= MaximumPendingCartAttempts)
                {
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=placement-timeout transition={_pendingCartTransition} " +
                                                      $"{CartTransportDiagnostics.Player(player)} cartId={cartId} attached=True attempt={_pendingCartAttempts} position={CartTransportDiagnostics.Format(result.Position)} " +
                                                      "ownership=False");
                    ClearPendingTransport();
                }
                return;
            }

            // Plan receives false for attached-after-wait because no cart may exist yet. Here it
            // only matters for whether waiting has run out.
            CartArrivalAction action = CartArrivalDecision.Plan(wasAttached, _pendingCartAttempts,
                _pendingCartPlaced, cart != null, false, MaximumPendingCartAttempts);
            // No live cart yet: log once, then keep waiting until Plan reports Timeout. The
            // timeout outcome is named reattach-timeout when the cart had already been placed, and
            // cart-not-loaded otherwise.
            if (cart == null)
            {
                if (!_pendingCartUnavailableLogged)
                {
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome=waiting-for-cart transition={_pendingCartTransition} " +
                                                      $"{CartTransportDiagnostics.Player(player)} cartId={cartId} " +
                                                      $"zdoFound={cartZdo != null} zdoLocallyOwned={cartZdo?.IsOwner().ToString().ToLowerInvariant() ?? "unknown"} " +
                                                      $"sourceOwnershipHeldAfterClaim={_pendingCartSourceOwnershipCaptured.ToString().ToLowerInvariant()} " +
                                                      $"znetSceneFound={scene != null} liveInstanceFound={liveCartObject != null} vagonFound={cart != null} " +
                                                      $"attempt={_pendingCartAttempts} waited={Time.time - _pendingStartedAt:0.##}s " +
                                                      $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                                                      $"nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)}");
                    _pendingCartUnavailableLogged = true;
                }

                if (action == CartArrivalAction.Timeout)
                {
                    string outcome = _pendingCartPlaced ? "reattach-timeout" : "cart-not-loaded";
                    TeleportCartsPlugin.LogDiagnostic($"cart-transition outcome={outcome} transition={_pendingCartTransition} " +
                                                      $"{CartTransportDiagnostics.Player(player)} cartId={cartId} " +
                                                      $"zdoFound={cartZdo != null} zdoLocallyOwned={cartZdo?.IsOwner().ToString().ToLowerInvariant() ?? "unknown"} " +
                                                      $"sourceOwnershipHeldAfterClaim={_pendingCartSourceOwnershipCaptured.ToString().ToLowerInvariant()} " +
                                                      $"znetSceneFound={scene != null} liveInstanceFound={liveCartObject != null} vagonFound={cart != null} " +
                                                      $"attempts={_pendingCartAttempts} waited={Time.time - _pendingStartedAt:0.##}s " +
                                                      $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                                                      $"nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)}");
                    ClearPendingTransport();
                }
                return;
            }

            Vector3 cartPosition = cart.transform.position;
            // An originally detached cart never counts as attached after the wait, even if someone
            // else has attached it.
            bool attachedAfterWait = wasAttached && cart.IsAttached(player);
            CartArrivalAction placementAction = CartArrivalDecision.Plan(wasAttached, _pendingCartAttempts,
                _pendingCartPlaced, true, attachedAfterWait, MaximumPendingCartAttempts);
            // Placement step. Attached carts are put at the player. Detached hotkey carts search
            // nearby for a spot, and other detached carts drop at the player's pose.
            if (placementAction is CartArrivalAction.PlaceDetachedAndRetry or CartArrivalAction.PlaceAttachedAndRetry)
            {
                if (wasAttached)
                {
                    CartPlacementResult result = PlaceAttachedCart(cart, player,
                        new CartAttachedPose(_pendingCartLocalPosition, _pendingCartLocalRotation),
                        _pendingAttachedPlayerPushDistance);
                    cartPosition = result.Position;
                    _pendingCartPlaced = CartArrivalDecision.ShouldMarkPlaced(placementAction, result.Success);
                }
                else
                {
                    CartPlacementResult result = _pendingDetachedHotkey
                        ? TransportDetachedHotkeyAfterArrival(cart, player, policy, _pendingCartTransition)
                        : Transport(cart, player.transform.position, player.transform.rotation, policy, _pendingCartTransition);
                    cartPosition = result.Position;
                    _pendingCartPlaced = CartArrivalDecision.ShouldMarkPlaced(placementAction, result.Success);
                }

                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "arrival-target",
                                                  cart, wasAttached, _pendingCartAttempts, cartPosition) +
                                                  $" nativeTarget={CartTransportDiagnostics.Format(_pendingCartTarget)} " +
                                                  $"finalPlayer={CartTransportDiagnostics.Format(player.transform.position)} " +
                                                  $"rotation={_pendingCartRotation.eulerAngles} finalRotation={player.transform.rotation.eulerAngles} " +
                                                  $"offset={policy.ForwardOffset:0.##} placed={_pendingCartPlaced}");
                // A failed placement is retried on later calls. At the attempt cap it is abandoned
                // with a placement-timeout log.
                if (!_pendingCartPlaced)
                {
                    if (_pendingCartAttempts >= MaximumPendingCartAttempts)
                    {
                        TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "placement-timeout",
                                                              cart, wasAttached, _pendingCartAttempts, cartPosition) +
                                                          " ownership=False finalPlayer=" + CartTransportDiagnostics.Format(player.transform.position));
                        ClearPendingTransport();
                    }
                    return;
                }

                // A detached cart is finished once placed. Only attached carts go on to
                // reattachment.
                if (!wasAttached)
                {
                    TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "placed",
                                                          cart, false, _pendingCartAttempts, cartPosition));
                    ClearPendingTransport();
                    return;
                }
            }

            // Reattaches when the plan calls for it and the cart accepts this player.
            // attachedAfterWait is then reread from the cart instead of being assumed.
            if (placementAction is CartArrivalAction.PlaceAttachedAndRetry or CartArrivalAction.RetryAttachment &&
                cart.CanAttach(player.gameObject))
            {
                cart.AttachTo(player.gameObject);
                attachedAfterWait = cart.IsAttached(player);
            }

            // FinishAttachedRetry decides between done, timed out, or trying again on the next
            // call. On the retry path nothing is cleared, so the next CompleteAfterArrival
            // continues.
            CartArrivalAction finalAction = CartArrivalDecision.FinishAttachedRetry(attachedAfterWait,
                _pendingCartAttempts, MaximumPendingCartAttempts);
            if (finalAction == CartArrivalAction.CompleteAttached)
            {
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "reattached",
                                                      cart, true, _pendingCartAttempts, cart.transform.position) +
                                                  $" verifiedAttached=True finalPlayer={CartTransportDiagnostics.Format(player.transform.position)}");
                ClearPendingTransport();
            }
            else if (finalAction == CartArrivalAction.Timeout)
            {
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(player, _pendingCartTransition, "reattach-timeout",
                                                      cart, true, _pendingCartAttempts, cart.transform.position) +
                                                  $" verifiedAttached=False finalPlayer={CartTransportDiagnostics.Format(player.transform.position)}");
                ClearPendingTransport();
            }
        }

        /// <summary>
        /// Resets only the pending-cart fields. Transition flags, the remembered dungeon kind, the
        /// portal snapshot and the explicit hotkey cart are left as they are.
        /// </summary>
        private static void ClearPendingTransport()
        {
            _pendingCartId = null;
            _pendingCartAttached = false;
            _pendingDetachedHotkey = false;
            _pendingCartAttempts = 0;
            _pendingCartUnavailableLogged = false;
            _pendingCartPlaced = false;
            _pendingCartSourceOwnershipCaptured = false;
            _pendingCartTransition = CartTransitionKind.Portal;
            _pendingCartRotation = default;
            _pendingCartTarget = default;
            _pendingCartLocalPosition = default;
            _pendingCartLocalRotation = default;
            _pendingAttachedPlayerPushDistance = 0.0f;
            _pendingStartedAt = 0.0f;
        }

        /// <summary>
        /// Picks arrival coordinates for a detached Hotkey cart only after the player
        /// is actually standing at their arrival spot, trying positions ahead of the
        /// player's position and facing before falling back to the player's own position.
        /// </summary>
        private static CartPlacementResult TransportDetachedHotkeyAfterArrival(Vagon cart, Player player,
                                                                               EffectiveCartPolicy policy,
                                                                               CartTransitionKind transition)
        {
            // Search order: distances 0, 2, 4 and 6 m, and at each distance angles 0, then ±25,
            // ±50 and ±80 degrees from the player's facing. That is 28 candidates, nearest and
            // most central first. The first one with a floor, a safe placement and a successful
            // Transport wins.
            float[] fanAngles = { 0.0f, -25.0f, 25.0f, -50.0f, 50.0f, -80.0f, 80.0f };
            foreach (float distance in new[] { 0.0f, 2.0f, 4.0f, 6.0f })
            {
                foreach (float angle in fanAngles)
                {
                    Quaternion rotation = Quaternion.AngleAxis(angle, Vector3.up) * player.transform.rotation;
                    Vector3 target = player.transform.position + rotation * Vector3.forward * distance;
                    if (!HasArrivalFloor(cart, target, rotation, policy))
                    {
                        continue;
                    }

                    if (!IsPlacementSafe(cart, target, rotation, out _))
                    {
                        continue;
                    }

                    // Candidates are moved with the Portal kind, so their height comes from floor
                    // snapping, not the native target height.
                    CartPlacementResult result = Transport(cart, target, rotation, policy, CartTransitionKind.Portal);
                    if (result.Success)
                    {
                        return result;
                    }
                }
            }

            // No nearby safe spot: keep the exact native arrival spot.
            return Transport(cart, player.transform.position, player.transform.rotation, policy, transition);
        }

        /// <summary>
        /// True only when ZoneSystem finds a floor within 10 m vertically of the footprint, which
        /// sits the detached forward offset ahead of the candidate. Without a ZoneSystem every
        /// candidate is rejected.
        /// </summary>
        private static bool HasArrivalFloor(Vagon cart, Vector3 arrival, Quaternion rotation, EffectiveCartPolicy policy)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            float forwardColliderExtent = TryGetProjectedColliderForwardExtent(cart, rotation * Vector3.forward,
                out float projectedExtent)
                ? projectedExtent
                : 0.0f;
            float forwardOffset = CartPlacementDecision.DetachedForwardDistance(policy.ForwardOffset, forwardColliderExtent);
            Vector3 footprint = arrival + rotation * Vector3.forward * forwardOffset;
            return ZoneSystem.instance.FindFloor(footprint, out float floorHeight) && Mathf.Abs(floorHeight - footprint.y) < DirectPortalSourceDistance;
        }

        private static void ClearPortalSource()
        {
            _hasPortalSource = false;
            _portalSourcePosition = default;
            _portalSourceCapturedAt = 0.0f;
        }

        /// <summary>
        /// Counts as a basement only when basement support is installed and the current environment
        /// name passes CartEnvironmentDecision.IsBasement.
        /// </summary>
        private static bool IsInBasement()
        {
            return TeleportCartsPlugin.BasementsInstalled && EnvMan.instance != null
                && CartEnvironmentDecision.IsBasement(EnvMan.instance.GetCurrentEnvironment().m_name);
        }

        /// <summary>
        /// Claims ownership of the cart's network view. It succeeds only when both the view and its
        /// ZDO then report this peer as owner, because the transform and the ZDO are both written
        /// afterwards.
        /// </summary>
        private static bool TryClaimOwnedNetworkState(Vagon cart, out ZDO zdo)
        {
            zdo = cart.m_nview?.GetZDO();
            if (cart.m_nview == null || zdo == null)
            {
                return false;
            }

            cart.m_nview.ClaimOwnership();
            return cart.m_nview.IsOwner() && zdo.IsOwner();
        }

        /// <summary>
        /// Claims ownership when not already held. Owning either the view or the ZDO counts, which
        /// is looser than TryClaimOwnedNetworkState.
        /// </summary>
        private static bool CaptureSourceOwnership(Vagon cart, ZDO zdo)
        {
            if (cart.m_nview != null && !cart.m_nview.IsOwner())
            {
                cart.m_nview.ClaimOwnership();
            }

            return cart.m_nview != null && cart.m_nview.IsOwner() || zdo.IsOwner();
        }

        /// <summary>
        /// Record-only counterpart of PlaceAttachedCart, used when no live cart object exists. It
        /// writes the ZDO pose at 0.4 m above the player and pushes the player forward. Without ZDO
        /// ownership it returns Failed at the stored position and leaves the player alone.
        /// </summary>
        private static CartPlacementResult PlaceAttachedRecord(ZDO zdo, Player player, CartAttachedPose pose, float playerPushDistance)
        {
            if (!zdo.IsOwner())
            {
                return CartPlacementResult.Failed(zdo.GetPosition());
            }

            Vector3 playerPosition = player.transform.position;
            Quaternion cartRotation = player.transform.rotation * pose.LocalRotation;
            Vector3 cartPosition = playerPosition + Vector3.up * 0.4f;
            player.transform.position = playerPosition + player.transform.forward * playerPushDistance;
            zdo.SetPosition(cartPosition);
            zdo.SetRotation(cartRotation);
            return CartPlacementResult.Placed(cartPosition);
        }

        public static void SetTeleportOrigin(Vector3 origin)
        {
            _teleportOrigin = origin;
        }

        /// <summary>
        /// True when the cart is more than 0.1 m from the recorded origin, because 0.01 is the
        /// squared threshold. With no origin recorded it is always false.
        /// </summary>
        public static bool HasTeleported(Vagon cart)
        {
            if (_teleportOrigin == null)
                return false;

            return (cart.transform.position - (Vector3)_teleportOrigin).sqrMagnitude > 0.01f;
        }
    }
}
