/*
 * Builds the one-line key=value text logged for cart transition outcomes. Event joins the outcome,
 * the transition and the player with whichever optional cart, attachment, attempt and position
 * values are supplied. Each name or id lookup falls back to "<unknown>" instead of throwing, so
 * building a log line cannot break the caller.
 */
using UnityEngine;

namespace TeleportCarts;

internal static class CartTransportDiagnostics
{
    public static string Player(Player player)
    {
        return "player=" + SafeName(player) + " playerId=" + SafeId(player);
    }

    public static string Cart(Vagon cart)
    {
        return "cart=" + SafePrefab(cart) + " cartId=" + SafeId(cart);
    }

    public static string Event(
        Player player,
        CartTransitionKind transition,
        string outcome,
        Vagon cart = null,
        bool? attached = null,
        int? attempt = null,
        Vector3? position = null)
    {
        // Optional values that are absent add nothing; for example, attached true and attempt 2
        // append " attached=True attempt=2".
        return string.Format("cart-transition outcome={0} transition={1} {2}", outcome, transition, Player(player))
            + (cart == null ? string.Empty : " " + Cart(cart))
            + (attached.HasValue ? string.Format(" attached={0}", attached.Value) : string.Empty)
            + (attempt.HasValue ? string.Format(" attempt={0}", attempt.Value) : string.Empty)
            + (position.HasValue ? " position=" + Format(position.Value) : string.Empty);
    }

    public static string Format(Vector3 position)
    {
        // Shows up to two decimals with trailing zeros dropped, so (1.5, 2.0, -3.254) prints as
        // (1.5,2,-3.25).
        return string.Format("({0:0.##},{1:0.##},{2:0.##})", position.x, position.y, position.z);
    }

    private static string SafeName(Player player)
    {
        try { return string.IsNullOrWhiteSpace(player.GetPlayerName()) ? "<unknown>" : player.GetPlayerName(); }
        catch { return "<unknown>"; }
    }

    private static string SafePrefab(Vagon cart)
    {
        try { return cart.m_nview?.GetPrefabName() ?? "<unknown>"; }
        catch { return "<unknown>"; }
    }

    private static string SafeId(Player player)
    {
        try { return player.GetZDOID().ToString(); }
        catch { return "<unknown>"; }
    }

    private static string SafeId(Vagon cart)
    {
        try { return cart.m_nview?.GetZDO()?.m_uid.ToString() ?? "<unknown>"; }
        catch { return "<unknown>"; }
    }
}
