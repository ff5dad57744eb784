/*
 * Keeps two static queues of carts towed by tamed allies. Stage fills Staged before the teleport,
 * OnArrivalFrame moves those entries to Pending, and Tick runs Process on each pending entry every
 * frame until it is re-hitched or given up. Calls must come in that order, with
 * DiscardStagedUnless(false) dropping the captures when no teleport starts and Cancel emptying
 * both queues. Each entry carries its own wait timer, failure count and once-only flags. The two
 * buffers are shared and overwritten on every call that fills them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TeleportCarts;

/// <summary>
/// Cart hitched to a tamed ally crossing a teleport with the player. The carts
/// are staged before the teleport; on the arrival frame each cart whose ally is
/// in transport is detached and queued, then placed behind the arrived ally and
/// re-hitched, or given up after a timeout or repeated failed re-hitches.
/// </summary>
internal static class AllyCartTransport
{
    /// <summary>
    /// Per-cart state carried from staging to completion; after construction only the timer, the
    /// failure count and the flags change.
    /// </summary>
    private sealed class Entry
    {
        public Entry(ZDOID cartId, MountCartCapture capture, CartTransitionKind transition)
        {
            CartId = cartId;
            Capture = capture;
            Transition = transition;
        }

        public ZDOID CartId { get; }
        public MountCartCapture Capture { get; }
        public CartTransitionKind Transition { get; }
        /// <summary>
        /// Set on the arrival frame, so the 15 s ally timeout counts from arrival, not from
        /// staging.
        /// </summary>
        public float WaitStartedAt { get; set; }
        /// <summary>
        /// Counts failed ownership claims, pushes and re-hitches; reaching MaximumRehitchAttempts
        /// makes Plan give up.
        /// </summary>
        public int Failures { get; set; }
        /// <summary>
        /// Latches so that the puller is moved forward at most once per entry.
        /// </summary>
        public bool PullerPushed { get; set; }
        public bool RecordPlaced { get; set; }
        /// <summary>
        /// Limits the waiting message to one log line per entry.
        /// </summary>
        public bool WaitLogged { get; set; }
    }

    /// <summary>
    /// Captures taken before the teleport, held until the arrival frame.
    /// </summary>
    private static readonly List<Entry> Staged = new List<Entry>();
    /// <summary>
    /// Detached carts waiting for their ally; Tick removes each entry once it finishes.
    /// </summary>
    private static readonly List<Entry> Pending = new List<Entry>();
    /// <summary>
    /// Reused scratch lists whose contents are only meaningful until the next call that fills them.
    /// </summary>
    private static readonly List<(Vagon, Character)> FoundBuffer = new List<(Vagon, Character)>();
    private static readonly List<Entry> ArrivalBuffer = new List<Entry>();

    /// <summary>
    /// Linear scan by cart id, used so that a cart already in the pipeline is not staged a second
    /// time.
    /// </summary>
    private static bool IsPending(ZDOID cartId)
    {
        for (var i = 0; i < Pending.Count; i++)
        {
            if (Pending[i].CartId == cartId)
            {
                return true;
            }
        }
        return false;
    }

    public static bool HasPending
    {
        get { return Pending.Count > 0; }
    }

    /// <summary>
    /// Drops both queues without touching any cart, so a cart already detached on arrival stays
    /// where it is.
    /// </summary>
    public static void Cancel()
    {
        Staged.Clear();
        Pending.Clear();
    }

    /// <summary>
    /// Ally carts near the player: hitched to a tamed creature that is neither a
    /// player nor the one the player controls, and not ridden by another player.
    /// Requires the server policy and the Creatures API.
    /// </summary>
    public static bool TryGetAllyCarts(
        Player player,
        EffectiveCartPolicy policy,
        List<(Vagon, Character)> result)
    {
        // Cleared first, so the list is empty whenever false is returned.
        result.Clear();
        if (player == null || !policy.AllyCartsEnabled || !CreaturesApiBridge.IsAvailable)
        {
            return false;
        }

        var controlled = player.GetDoodadController()?.GetControlledComponent() as Character;
        var playerPosition = player.transform.position;
        var vagons = Vagon.m_instances;
        for (var i = 0; i < vagons.Count; i++)
        {
            var cart = vagons[i];
            if (cart == null)
            {
                continue;
            }
            var joint = cart.m_attachJoin;
            var jointTarget = joint != null ? joint.connectedBody : null;
            // The puller is the Character that owns the joint's connected body; a cart with no
            // joint has no puller and is skipped.
            var puller = jointTarget != null ? jointTarget.GetComponentInParent<Character>() : null;
            if (puller == null || puller is Player || puller == controlled || !puller.IsTamed())
            {
                continue;
            }
            // A cart just outside the radius still counts when its puller is inside it, and the
            // reverse.
            if (!MountCartArrivalDecision.IsAllyCartInRange(
                    Vector3.Distance(cart.transform.position, playerPosition),
                    Vector3.Distance(puller.transform.position, playerPosition),
                    policy.SearchRadius))
            {
                continue;
            }
            // A saddle with no user, or one the local player is using, does not exclude the cart.
            var seat = puller.GetComponentInChildren<Sadle>();
            if (seat != null && seat.HaveValidUser() && !seat.IsLocalUser())
            {
                continue;  // another player rides the ally
            }
            result.Add((cart, puller));
        }
        return result.Count > 0;
    }

    /// <summary>Captures the ally carts before the teleport.</summary>
    public static void Stage(Player player, EffectiveCartPolicy policy, CartTransitionKind transition)
    {
        // Cleared even when nothing qualifies, so a capture from an earlier attempt cannot
        // survive.
        Staged.Clear();
        if (!policy.IsTransitionEnabled(transition, TeleportCartsPlugin.BasementsInstalled)
            || !TryGetAllyCarts(player, policy, FoundBuffer))
        {
            return;
        }

        var isPortal = transition == CartTransitionKind.Portal;
        // The allow-all-items value is trusted only if it was recorded on this same frame;
        // otherwise no cargo gate is applied below.
        var policyActive = HumanoidCartTeleportablePatch.LastAllowAllItemsFrame == Time.frameCount;
        var permitAllItems = policyActive && HumanoidCartTeleportablePatch.LastAllowAllItems;
        foreach (var (cart, puller) in FoundBuffer)
        {
            var joint = cart.m_attachJoin;
            var nview = cart.m_nview;
            var cartZdo = nview?.GetZDO();
            // A cart without a joint or a network record, or one still pending from an earlier
            // teleport, is not staged.
            if (joint == null || cartZdo == null || IsPending(cartZdo.m_uid))
            {
                continue;
            }
            if (isPortal && policyActive && !AllyCartCargoDecision.MayTravel(
                    isPortal,
                    policyActive,
                    permitAllItems,
                    CartTransport.CartIsTeleportable(cart, false),
                    CartTransport.CartIsTeleportable(cart, true)))
            {
                // An ally cart goes through the same cargo gate as the player's
                // own cart: with non-teleportable cargo it stays behind, hitched.
                TeleportCartsPlugin.LogDiagnostic(CartTransportDiagnostics.Event(
                    player,
                    transition,
                    "ally-cart-cargo-not-teleportable",
                    cart,
                    attached: true));
                continue;
            }

            // The cart's pose is stored in the puller's frame: a puller at the origin facing +Z,
            // with the cart at (0,0,-3), gives local position (0,0,-3) plus a relative rotation.
            // The cart can then be placed around wherever the puller arrives.
            var pullerTransform = puller.transform;
            Staged.Add(new Entry(
                cartZdo.m_uid,
                new MountCartCapture(
                    puller.GetZDOID(),
                    pullerTransform.position,
                    Quaternion.Inverse(pullerTransform.rotation) * (cart.transform.position - pullerTransform.position),
                    Quaternion.Inverse(pullerTransform.rotation) * cart.transform.rotation,
                    new MountCartJointSettings(joint),
                    cart.m_attachOffset,
                    cart.m_detachDistance,
                    CartTransport.SavedHitchFlag(cart)),
                transition));
        }
    }

    /// <summary>
    /// Called after the teleport attempt; when the teleport did not start, the captures are dropped
    /// so that a later arrival frame cannot act on them.
    /// </summary>
    public static void DiscardStagedUnless(bool teleportStarted)
    {
        if (!teleportStarted)
        {
            Staged.Clear();
        }
    }

    /// <summary>
    /// Arrival hook: the player's first frame in the destination. Each staged
    /// entry whose ally is in transport has its cart detached, if loaded, and is
    /// handed to the deferred pipeline.
    /// </summary>
    public static void OnArrivalFrame(Player player)
    {
        if (Staged.Count == 0)
        {
            return;
        }

        // Staged is copied and emptied first, so each capture is acted on at most once.
        var work = ArrivalBuffer;
        work.Clear();
        work.AddRange(Staged);
        Staged.Clear();

        var zns = ZNetScene.instance;
        foreach (var entry in work)
        {
            // A dropped entry leaves its cart untouched and still hitched; this includes the case
            // where the query itself fails.
            if (!CreaturesApiBridge.IsInTransport(entry.Capture.PullerId))
            {
                Log(player, "ally-cart-left-hitched", entry, "reason=ally-not-in-transport");
                continue;
            }

            // A cart that is not loaded still goes to Pending, and Process later moves its record
            // once the ally is ready.
            var cart = zns?.FindInstance(entry.CartId)?.GetComponent<Vagon>();
            if (cart != null)
            {
                // Without ownership the entry is dropped before any detach, so the cart keeps its
                // hitch.
                if (!CartTransport.TryClaimOwnedNetworkState(cart, out _))
                {
                    Log(player, "ally-cart-ownership-unavailable", entry, string.Empty);
                    continue;
                }
                cart.Detach();
            }
            entry.WaitStartedAt = Time.time;
            Pending.Add(entry);
            Log(player, "deferred-ally-cart", entry, string.Format("cartLoaded={0}", cart != null));
        }
    }

    public static void Tick(Player player, EffectiveCartPolicy policy)
    {
        if (Pending.Count == 0)
        {
            return;
        }
        // Each of these drops every pending entry without re-hitching, so detached carts stay
        // where they are.
        if (!TeleportCartsPlugin.IsEnabled || player.IsDead() || !policy.AllyCartsEnabled)
        {
            Pending.Clear();
            return;
        }

        // Runs backwards so that RemoveAt cannot shift an entry that has not been visited yet.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var entry = Pending[i];
            // A transition switched off after arrival removes its entry without running Process;
            // Process returning true means the entry is finished.
            if (!policy.IsTransitionEnabled(entry.Transition, TeleportCartsPlugin.BasementsInstalled)
                || Process(player, entry))
            {
                Pending.RemoveAt(i);
            }
        }
    }

    private static bool Process(Player player, Entry entry)
    {
        var capture = entry.Capture;
        var elapsed = Time.time - entry.WaitStartedAt;
        var zns = ZNetScene.instance;
        // The record and the live objects are looked up every frame, because either may load or
        // unload during the wait.
        var cartZdo = ZDOMan.instance?.GetZDO(entry.CartId);
        var cart = zns?.FindInstance(entry.CartId)?.GetComponent<Vagon>();
        var puller = zns?.FindInstance(capture.PullerId)?.GetComponent<Character>();
        var pullerLoaded = puller != null;
        var pullerValid = pullerLoaded && puller.m_nview != null && puller.m_nview.IsValid();
        // While the ally is still in transport it is not ready.
        var stillInTransport = pullerLoaded && CreaturesApiBridge.IsInTransport(capture.PullerId);
        // Infinity for an unloaded puller keeps the 30 m test false.
        var pullerDistance = pullerLoaded
            ? Vector3.Distance(puller.transform.position, player.transform.position)
            : float.PositiveInfinity;
        var pullerReady = MountCartArrivalDecision.IsAllyPullerReady(
            pullerLoaded, pullerValid, stillInTransport, pullerDistance);

        var action = MountCartArrivalDecision.Plan(
            pullerReady,
            elapsed,
            MountCartArrivalDecision.AllyMaximumWaitSeconds,
            cart != null,
            cartZdo?.IsOwner() == true,
            entry.RecordPlaced,
            entry.Failures,
            MountCartArrivalDecision.MaximumRehitchAttempts);
        switch (action)
        {
            case MountCartArrivalAction.Wait:
                if (!entry.WaitLogged)
                {
                    entry.WaitLogged = true;
                    Log(player, "ally-cart-waiting", entry,
                        string.Format("pullerLoaded={0} pullerValid={1} cartLoaded={2}",
                            pullerLoaded, pullerValid, cart != null));
                }
                return false;

            case MountCartArrivalAction.GiveUp:
                // The outcome names the first thing missing: the puller not ready, then the cart
                // not loaded; otherwise both were present and the failure cap or the timeout ended
                // the wait.
                var outcome = !pullerReady ? "ally-cart-puller-missing"
                    : cart == null ? "ally-cart-cart-missing" : "ally-cart-rehitch-timeout";
                // Drop a hitch that does not hold the arrived puller.
                if (cart != null && cart.m_attachJoin != null
                    && (puller == null || !cart.IsAttached(puller)))
                {
                    cart.Detach();
                }
                Log(player, outcome, entry,
                    string.Format("pullerLoaded={0} pullerDistance={1:0.#} cartLoaded={2} waited={3:0.#}s recordMoved={4} rehitchFailures={5}",
                        pullerLoaded, pullerDistance, cart != null, elapsed,
                        entry.RecordPlaced, entry.Failures));
                return true;
        }

        // The cart is not loaded but its record is ours: move the record behind
        // the puller.
        if (action == MountCartArrivalAction.PlaceRecord)
        {
            // A failed push counts toward the failure cap exactly as a failed re-hitch does.
            if (!EnsurePullerPushed(puller, entry))
            {
                entry.Failures++;
                return false;
            }
            // Both puller and cartZdo are non-null here, because PlaceRecord needs a ready, hence
            // loaded, puller and an owned record.
            var placed = CartTransport.SnapMountCartToFloor(
                puller.transform.position + puller.transform.rotation * capture.LocalPosition);
            cartZdo.SetPosition(placed);
            cartZdo.SetRotation(CartTransport.MountCartRotation(puller.transform.rotation, capture));
            entry.RecordPlaced = true;
            Log(player, "ally-cart-record-placed", entry,
                "position=" + CartTransportDiagnostics.Format(placed) + " liveConfirmed=False");
            // Returns false to keep waiting; once the cart loads, Plan chooses PlaceAndRehitch.
            return false;
        }

        // The cart is loaded: place it at the captured offset and re-hitch it.
        var targetCart = cart;
        var targetPuller = puller;
        if (!CartTransport.TryClaimOwnedNetworkState(targetCart, out var zdo)
            || zdo == null || !EnsurePullerPushed(targetPuller, entry))
        {
            entry.Failures++;
            return false;
        }

        // Applies the captured offset and rotation around the puller's current pose, which already
        // includes any push.
        var hitchPosition = CartTransport.SnapMountCartToFloor(
            targetPuller.transform.position + targetPuller.transform.rotation * capture.LocalPosition);
        var hitchRotation = CartTransport.MountCartRotation(targetPuller.transform.rotation, capture);
        targetCart.transform.SetPositionAndRotation(hitchPosition, hitchRotation);
        // Pushes the moved transform into the physics scene, so the re-hitch and the attach check
        // below work from the new pose.
        Physics.SyncTransforms();
        zdo.SetPosition(hitchPosition);
        zdo.SetRotation(hitchRotation);
        // Zeroed so that the cart does not carry earlier motion into its new spot.
        if (targetCart.m_body != null)
        {
            targetCart.m_body.linearVelocity = Vector3.zero;
            targetCart.m_body.angularVelocity = Vector3.zero;
        }
        // Marked placed even if the re-hitch fails, so that if the cart later unloads the record
        // is not moved again.
        entry.RecordPlaced = true;
        if (!targetCart.IsAttached(targetPuller))
        {
            // Retried next frame until it verifies (bounded by MaximumRehitchAttempts).
            CartTransport.TryRehitchMountCart(targetCart, targetPuller, capture);
        }
        // Checked again after the attempt. Only a verified hitch finishes the entry; each
        // unverified frame adds one failure, so three such frames end in GiveUp.
        if (targetCart.IsAttached(targetPuller))
        {
            Log(player, "reattached-to-ally", entry,
                "position=" + CartTransportDiagnostics.Format(targetCart.transform.position)
                + " verifiedAttached=True");
            return true;
        }
        entry.Failures++;
        return false;
    }

    /// <summary>
    /// Returns true once the puller has been pushed or needs no push. Returns false, which the
    /// caller counts as a failure, when the puller's network state is missing or not owned.
    /// </summary>
    private static bool EnsurePullerPushed(Character puller, Entry entry)
    {
        if (entry.PullerPushed)
        {
            return true;
        }
        // When the cart was captured behind the puller, the puller is moved
        // forward by that distance, once per entry.
        var riderPushDistance = MountCartArrivalDecision.RiderPushDistance(entry.Capture.LocalPosition.z);
        // Example: a cart captured at local z -3 moves the puller 3 m along its forward direction,
        // so the cart, placed 3 m behind it, lands roughly where the puller arrived.
        if (riderPushDistance > 0f)
        {
            var pullerNview = puller.m_nview;
            var pullerZdo = pullerNview?.GetZDO();
            if (pullerNview == null || pullerZdo == null)
            {
                return false;
            }
            // Ownership is requested and then checked, and the push is skipped this frame if
            // ownership is not held.
            pullerNview.ClaimOwnership();
            if (!pullerNview.IsOwner())
            {
                return false;
            }

            var pushed = CartTransport.SnapPullerToFloor(
                puller.transform.position + puller.transform.forward * riderPushDistance);
            puller.transform.position = pushed;
            pullerZdo.SetPosition(pushed);
            if (puller.m_body != null)
            {
                puller.m_body.linearVelocity = Vector3.zero;
                puller.m_body.angularVelocity = Vector3.zero;
            }
        }
        // Also latched when no push was needed, so the distance is not worked out again.
        entry.PullerPushed = true;
        return true;
    }

    /// <summary>
    /// Uses the stored ids rather than the live cart, so it can log entries whose cart is not
    /// loaded.
    /// </summary>
    private static void Log(Player player, string outcome, Entry entry, string extra)
    {
        TeleportCartsPlugin.LogDiagnostic(
            string.Format("cart-transition outcome={0} transition={1} {2} cartId={3} pullerId={4}",
                outcome,
                entry.Transition,
                CartTransportDiagnostics.Player(player),
                entry.CartId,
                entry.Capture.PullerId)
            + (string.IsNullOrEmpty(extra) ? string.Empty : " " + extra));
    }
}
