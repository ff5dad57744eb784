/*
 * Decides whether a direct teleport should prepare an unattached cart: every condition must hold,
 * including no attached cart being available.
 */
namespace TeleportCarts
{
    internal static class DirectCartTeleportDecision
    {
        public static bool ShouldPrepareUnattachedCart(bool teleportIsDirect,
            bool isLocalPlayer, bool sourcePortalIsValid,
            bool sourceDistanceIsValid, bool attachedCartAvailable,
            bool transitionEnabled)
        {
            return teleportIsDirect && isLocalPlayer && sourcePortalIsValid &&
                sourceDistanceIsValid && !attachedCartAvailable && transitionEnabled;
        }
    }
}
