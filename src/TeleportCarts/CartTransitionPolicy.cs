/*
 * Maps a transition kind to its matching toggle, once for the server's teleport section and once
 * for the player's. EffectiveCartPolicy calls both overloads and ANDs the results.
 */
namespace TeleportCarts
{
    // Portal rules and destination rules are independent.
    internal static class CartTransitionPolicy
    {
        // Server installation and cart permission must both be true for the Basements gate.
        public static bool IsEnabled(
            CartTeleportConfig config,
            CartTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case CartTransitionKind.Basement:
                    // basementsInstalled is checked first, so when it is false the answer is false
                    // even if the Basements toggle is enabled.
                    return basementsInstalled && config.Basements.Enabled;

                case CartTransitionKind.Portal:
                    return config.Portals.Enabled;

                // Every kind other than Basement and Portal falls through to here and is decided
                // by the Dungeons toggle.
                default:
                    return config.Dungeons.Enabled;
            }
        }

        // Player preferences have the same independent portal, Dungeons, and Basements
        // categories as the validated server policy.
        public static bool IsEnabled(
            PlayerCartTeleportConfig config,
            CartTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case CartTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;

                case CartTransitionKind.Portal:
                    return config.Portals.Enabled;

                default:
                    return config.Dungeons.Enabled;
            }
        }
    }

    /// <summary>
    /// Portal comes first, so a default value is Portal.
    /// </summary>
    public enum CartTransitionKind
    {
        Portal,
        Dungeon,
        Basement,
        World,
        CarryingPortal
    }
}
