/*
 * Decides whether an ally-pulled cart's cargo may travel. Non-portal moves always pass, as do
 * frames where the native check did not run; otherwise the result that matches the native
 * allow-all setting is used.
 */
namespace TeleportCarts
{
    internal static class AllyCartCargoDecision
    {
        public static bool MayTravel(
            bool isPortal,
            bool nativeCheckRanThisFrame,
            bool nativeAllowAllItems,
            bool cartTeleportableWithoutAllowAll,
            bool cartTeleportableWithAllowAll)
        {
            return !isPortal
                || !nativeCheckRanThisFrame
                || (nativeAllowAllItems
                    ? cartTeleportableWithAllowAll
                    : cartTeleportableWithoutAllowAll);
        }
    }
}
