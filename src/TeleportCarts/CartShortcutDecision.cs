/*
 * Chooses what the cart shortcut acts on: an attached cart wins even when a free cart is also
 * nearby, and with neither the answer is None.
 */
namespace TeleportCarts
{
    internal static class CartShortcutDecision
    {
        // An attached cart is a continuation of the current wagon and is the most
        // predictable shortcut subject. Have none, and only a free nearby cart may
        // be hitched by the shortcut.
        public static CartShortcutTarget Select(
            bool hasAttachedCart,
            bool hasNearbyFreeCart)
        {
            return hasAttachedCart
                ? CartShortcutTarget.Attached
                : hasNearbyFreeCart ? CartShortcutTarget.Nearby : CartShortcutTarget.None;
        }
    }

    internal enum CartShortcutTarget
    {
        None,
        Attached,
        Nearby
    }
}
