/*
 * Greys out rows of a configuration view according to the module switch and the server's cart
 * policy. If the module or cart transport is off, every row is disabled and nothing else is
 * checked. Otherwise each feature the server has off disables only its own rows, so several of
 * these can apply at once. Rows are chosen by stable id, either every row beneath a path or one
 * exact id.
 */
using System;
using Branomex.Shared.ConfigurationUi;

namespace TeleportCarts;

/// <summary>
/// Disables player descriptors that have no effect under the server's cart
/// policy. Saved preferences are retained, but shown off.
/// </summary>
internal static class PlayerDescriptorAvailability
{
    internal static void Apply(
        ModuleConfigurationView view,
        bool moduleEnabled,
        CartServerPolicy server)
    {
        if (!moduleEnabled)
        {
            Disable(view, _ => true, "The cart module is off. Saved preferences are retained.");
            return;
        }
        if (!server.Carts.Enabled)
        {
            Disable(view, _ => true, "Cart transport is off. Saved preferences are retained.");
            return;
        }

        if (!server.Carts.Teleport.Portals.Enabled)
        {
            Disable(
                view,
                row => Under(row, "Carts.Teleport.Portals"),
                "Portal cart transport is off. Saved preferences are retained.");
        }
        if (!server.Carts.Teleport.Dungeons.Enabled)
        {
            Disable(
                view,
                row => Under(row, "Carts.Teleport.Dungeons"),
                "Dungeon cart transport is off. Saved preferences are retained.");
        }
        if (!server.Carts.Teleport.Basements.Enabled)
        {
            Disable(
                view,
                row => Under(row, "Carts.Teleport.Basements"),
                "Basement cart transport is off. Saved preferences are retained.");
        }
        // Mounts and Allies are single rows, so they are matched by exact id rather than by
        // prefix.
        if (!server.Carts.PulledByCreatures.Mounts)
        {
            Disable(
                view,
                row => row.StableId == "Carts.PulledByCreatures.Mounts",
                "Carts pulled by your mount are off. Saved preferences are retained.");
        }
        if (!server.Carts.PulledByCreatures.Allies)
        {
            Disable(
                view,
                row => row.StableId == "Carts.PulledByCreatures.Allies",
                "Carts pulled by allies are off. Saved preferences are retained.");
        }
    }

    /// <summary>
    /// The appended dot means "Carts.Teleport.Portals.X" matches, but neither
    /// "Carts.Teleport.Portals" itself nor "Carts.Teleport.PortalsExtra" does.
    /// </summary>
    private static bool Under(ConfigurationDescriptor row, string path)
    {
        return row.StableId.StartsWith(path + ".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only ever switches rows off: rows that match nothing keep whatever Enabled state they
    /// already had, and a row matched twice keeps the last reason written.
    /// </summary>
    private static void Disable(
        ModuleConfigurationView view,
        Func<ConfigurationDescriptor, bool> matches,
        string reason)
    {
        foreach (var descriptor in view.Descriptors)
        {
            if (!matches(descriptor))
            {
                continue;
            }
            descriptor.Enabled = false;
            descriptor.DisabledReason = "Disabled by server: " + reason;
        }
    }
}
