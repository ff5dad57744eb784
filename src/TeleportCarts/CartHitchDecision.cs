/*
 * Pure rule for clearing a saved in-use flag: an owner that still has a joint attached keeps the
 * flag.
 */
namespace TeleportCarts
{
    internal static class CartHitchDecision
    {
        // Only an empty hitch, and only on the authoritative owner,
        // may clear a persisted m_inUse.
        public static bool ShouldClearStaleFlag(bool isOwner, bool hasJoint, bool savedFlag)
        {
            return isOwner && !hasJoint && savedFlag;
        }
    }
}
