/*
 * Greys out player configuration rows that the server policy makes moot, giving each one a reason
 * while its saved value stays. A disabled module or disabled cart transport disables every row and
 * stops there. Otherwise each disabled teleport kind disables its own subtree, and several can
 * apply in one call.
 */
using System;
using Branomex.Shared.ConfigurationUi;

namespace TeleportCarts
{
    internal static class PlayerDescriptorAvailability
    {
        internal static void Apply(ModuleConfigurationView view,
            bool moduleEnabled, CartServerPolicy server)
        {
            if (!moduleEnabled)
            {
                Disable(view, _ => true,
                    "The cart module is off. Saved preferences are retained.");
                return;
            }

            if (!server.Carts.Enabled)
            {
                Disable(view, _ => true,
                    "Cart transport is off. Saved preferences are retained.");
                return;
            }

            if (!server.Carts.Teleport.Portals.Enabled)
            {
                Disable(view, row => Under(row, "Carts.Teleport.Portals"),
                    "Portal cart transport is off. Saved preferences are retained.");
            }

            if (!server.Carts.Teleport.Dungeons.Enabled)
            {
                Disable(view, row => Under(row, "Carts.Teleport.Dungeons"),
                    "Dungeon cart transport is off. Saved preferences are retained.");
            }

            if (!server.Carts.Teleport.Basements.Enabled)
            {
                Disable(view, row => Under(row, "Carts.Teleport.Basements"),
                    "Basement cart transport is off. Saved preferences are retained.");
            }
        }

        /// <summary>
        /// Needs the path plus a dot, so "Carts.Teleport.Portals" matches
        /// "Carts.Teleport.Portals.Range" but neither the node itself nor
        /// "Carts.Teleport.PortalsX".
        /// </summary>
        private static bool Under(ConfigurationDescriptor row, string path)
        {
            return row.StableId.StartsWith(path + ".", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only turns rows off; no row is turned back on here, and a later match overwrites the
        /// reason.
        /// </summary>
        private static void Disable(ModuleConfigurationView view,
            Func<ConfigurationDescriptor, bool> matches, string reason)
        {
            foreach (ConfigurationDescriptor descriptor in view.Descriptors)
            {
                if (matches(descriptor))
                {
                    descriptor.Enabled = false;
                    descriptor.DisabledReason = "Disabled by server: " + reason;
                }
            }
        }
    }
}
