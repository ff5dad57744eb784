/*
 * Pure decision helpers for a cart arriving after a transition, taking facts the caller already
 * gathered and returning yes/no answers or a CartArrivalAction. Plan picks the step for each
 * arrival check, FinishAttachedRetry judges the result after a RetryAttach, and ShouldMarkPlaced
 * says when a placement should be remembered so that later calls pass hasPlacedCart as true. No
 * state is kept here, so the caller must count attempts and remember placement between calls.
 */
namespace TeleportCarts
{
    internal static class CartArrivalDecision
    {
        public const float MaximumFootprintFloorDifference = 0.75f;
        public const float MaximumLiveLandingDistance = 3f;

        /// <summary>
        /// Compares one corner's floor with the pivot's floor: 10.0 and 10.6 differ by 0.6, which
        /// is within 0.75, so the result is true, while 10.9 differs by 0.9 and fails.
        /// </summary>
        public static bool IsFootprintFloorAcceptable(float pivotFloorHeight, float cornerFloorHeight)
        {
            return System.Math.Abs(pivotFloorHeight - cornerFloorHeight) <= MaximumFootprintFloorDifference;
        }

        /// <summary>
        /// When the record has not moved, the distance is ignored; when it has moved, a found cart
        /// counts only within 3 units, so 2.5 passes and 4 fails.
        /// </summary>
        public static bool IsLiveAtRequestedLanding(bool liveCartFound, bool recordMoved, float distanceToLanding)
        {
            return liveCartFound && (!recordMoved || distanceToLanding <= MaximumLiveLandingDistance);
        }

        public static bool ShouldDeferDetachedHotkey(bool isHotkeyTarget, bool wasAttachedAtDeparture)
        {
            return isHotkeyTarget && !wasAttachedAtDeparture;
        }

        public static bool ShouldExpireDetachedHotkeyAreaWait(bool isDetachedHotkey, float elapsedSeconds, float timeoutSeconds)
        {
            return isDetachedHotkey && elapsedSeconds >= timeoutSeconds;
        }

        public static CartArrivalAction Plan(
            bool wasAttachedAtDeparture,
            int attempts,
            bool hasPlacedCart,
            bool cartFound,
            bool verifiedAttached,
            int maximumAttempts)
        {
            // With no cart found, only the attempt count matters: with a limit of 5, attempts 4
            // waits and attempts 5 times out.
            if (!cartFound)
            {
                return attempts < maximumAttempts ? CartArrivalAction.WaitForCart : CartArrivalAction.Timeout;
            }

            if (!wasAttachedAtDeparture)
            {
                return hasPlacedCart
                    ? CartArrivalAction.CompleteDetached
                    : CartArrivalAction.PlaceDetachedAndComplete;
            }

            if (verifiedAttached)
            {
                return CartArrivalAction.CompleteAttached;
            }

            // The cart was attached at departure but is not yet verified, so it is placed first if
            // it never was, and otherwise only hitching is retried.
            return hasPlacedCart
                ? CartArrivalAction.RetryAttach
                : CartArrivalAction.PlaceAttachedAndRetry;
        }

        public static CartArrivalAction FinishAttachedRetry(
            bool verifiedAttached,
            int attempts,
            int maximumAttempts)
        {
            if (!verifiedAttached)
            {
                return attempts < maximumAttempts
                    ? CartArrivalAction.RetryAttach
                    : CartArrivalAction.Timeout;
            }

            return CartArrivalAction.CompleteAttached;
        }

        public static bool ShouldMarkPlaced(
            CartArrivalAction action,
            bool placementSucceeded)
        {
            return placementSucceeded
                && (action == CartArrivalAction.PlaceAttachedAndRetry
                    || action == CartArrivalAction.PlaceDetachedAndComplete);
        }

        public static bool ShouldPlaceOwnedUnloadedAttachedCart(
            bool wasAttachedAtDeparture,
            bool hasPlacedCart,
            bool liveCartFound,
            bool recordFound,
            bool sourceOwnershipCaptured)
        {
            return wasAttachedAtDeparture
                && !hasPlacedCart
                && !liveCartFound
                && recordFound
                && sourceOwnershipCaptured;
        }

        public static bool ShouldPlaceOwnedUnloadedDetachedHotkeyCart(
            bool isDetachedHotkey,
            bool hasPlacedCart,
            bool liveCartFound,
            bool recordFound,
            bool recordLocallyOwned,
            bool sourceOwnershipCaptured,
            bool sourceGeometryCaptured)
        {
            return isDetachedHotkey
                && !hasPlacedCart
                && !liveCartFound
                && recordFound
                && recordLocallyOwned
                && sourceOwnershipCaptured
                && sourceGeometryCaptured;
        }
    }

    internal enum CartArrivalAction
    {
        WaitForCart,
        Timeout,
        CompleteDetached,
        PlaceDetachedAndComplete,
        CompleteAttached,
        RetryAttach,
        PlaceAttachedAndRetry
    }
}
