/*
 * Placement rules after a transition: every kind except CarryingPortal keeps the native target
 * height, and a detached cart is pushed forward by the offset plus its extent, so 0.8 and 1.2 give
 * 2.0.
 */
using System;

namespace TeleportCarts
{
    internal static class CartPlacementDecision
    {
        public const float TerrainClearanceOffset = 0.4f;

        public static bool UsesNativeTargetWithoutPreOffset()
        {
            return true;
        }

        public static bool UsesNativeTargetHeight(CartTransitionKind transition)
        {
            return transition != CartTransitionKind.CarryingPortal;
        }

        public static float DetachedForwardDistance(
            float configuredForwardOffset,
            float projectedCartExtent)
        {
            // A negative extent is clamped to zero, so 0.8 and -0.5 give 0.8.
            return configuredForwardOffset + Math.Max(0f, projectedCartExtent);
        }
    }
}
