/*
 * Pure checks for choosing a cart to move: an unattached target needs all three conditions, and a
 * cart counts as free only when it is not hitched and its storage is not in use.
 */
namespace TeleportCarts
{
    internal static class CartTransportDecision
    {
        // Only an explicit target within the search radius applies the no-attach exception.
        public static bool CanUseUnattachedTarget(
            bool hasExplicitTarget,
            bool targetIsAttached,
            bool targetInSearchRadius)
        {
            return hasExplicitTarget && !targetIsAttached && targetInSearchRadius;
        }

        public static bool IsFreeForHotkey(bool hitchedToAnyone, bool storageInUse)
        {
            return !hitchedToAnyone && !storageInUse;
        }
    }
}
