/*
 * Combines flags the caller has already worked out into one yes-or-no answer on whether to prepare
 * a cart that is not attached.
 */
using UnityEngine;

namespace TeleportCarts;

internal static class DirectCartTeleportDecision
{
    public static bool ShouldPrepareUnattachedCart(
        bool teleportIsDirect,
        bool isLocalPlayer,
        bool sourcePortalIsValid,
        bool sourceDistanceIsValid,
        bool attachedCartAvailable,
        bool transitionEnabled)
    {
        // All six must hold, so an available attached cart always makes the answer false.
        return teleportIsDirect
            && isLocalPlayer
            && sourcePortalIsValid
            && sourceDistanceIsValid
            && !attachedCartAvailable
            && transitionEnabled;
    }
}
