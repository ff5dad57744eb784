/*
 * Decides whether portal travel is blocked; because && binds before ||, noBossPortals being true
 * on its own gives false.
 */
namespace TeleportCarts
{
    internal static class CartWorldGate
    {
        // Blocks whenever portals are disabled. Boss portals add a second block
        // only while the event is active.
        public static bool ShouldBlock(bool noPortals, bool noBossPortals, bool bossEventActive)
        {
            return noPortals || noBossPortals && bossEventActive;
        }
    }
}
