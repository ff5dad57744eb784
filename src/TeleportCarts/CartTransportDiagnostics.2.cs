/*
 * Builds one-line key=value log text for cart transitions; Event joins outcome, transition and
 * player with whichever optional cart, attached, attempt and position values are given. The Safe
 * helpers catch every exception and return "<unknown>", so a null or broken player or cart still
 * yields a line.
 */
using UnityEngine;
namespace TeleportCarts
{
    internal static class CartTransportDiagnostics
    {
        public static string Player(Player player)
        { return "player=" + SafeName(player) + " playerId=" + SafeId(player); }
        public static string Cart(Vagon cart)
        { return "cart=" + SafePrefab(cart) + " cartId=" + SafeId(cart); }
        /// <summary>
        /// E.g. outcome hotkey-blocked-cargo, Portal, a cart and attached false give
        /// "cart-transition outcome=hotkey-blocked-cargo transition=Portal player=… playerId=…
        /// cart=… cartId=… attached=False".
        /// </summary>
        public static string Event(Player player, CartTransitionKind transition,
            string outcome, Vagon cart = null, bool? attached = null,
            int? attempt = null, Vector3? position = null)
        {
            return string.Format("cart-transition outcome={0} transition={1} {2}",
                outcome, transition, Player(player)) +
                (cart == null ? string.Empty : " " + Cart(cart)) +
                (attached.HasValue ? string.Format(" attached={0}", attached.Value) : string.Empty) +
                (attempt.HasValue ? string.Format(" attempt={0}", attempt.Value) : string.Empty) +
                (position.HasValue ? " position=" + Format(position.Value) : string.Empty);
        }
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: (1.234, 2, -0.5) becomes (1.23,2,-0.5)
        /// where the culture uses a period separator.
        /// </summary>
        public static string Format(Vector3 position)
        { return string.Format("({0:0.##},{1:0.##},{2:0.##})", position.x, position.y, position.z); }
        /// <summary>
        /// Blank or whitespace names are also replaced.
        /// </summary>
        private static string SafeName(Player player)
        { try { return string.IsNullOrWhiteSpace(player.GetPlayerName()) ? "<unknown>" : player.GetPlayerName(); } catch { return "<unknown>"; } }
        private static string SafePrefab(Vagon cart)
        { try { return cart.m_nview?.GetPrefabName() ?? "<unknown>"; } catch { return "<unknown>"; } }
        private static string SafeId(Player player)
        { try { return player.GetZDOID().ToString(); } catch { return "<unknown>"; } }
        private static string SafeId(Vagon cart)
        { try { return cart.m_nview?.GetZDO()?.m_uid.ToString() ?? "<unknown>"; } catch { return "<unknown>"; } }
    }
}
