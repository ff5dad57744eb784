/*
 * Defines the server's cart policy tree, with defaults set by property initializers, and a
 * validator that rejects a bad policy by throwing InvalidDataException. The validator checks the
 * shape before the ranges, so the range checks never read a null section. A missing
 * PulledByCreatures section is the only one filled with defaults instead of rejected.
 * EffectiveCartPolicy.Create runs this validator before any query reads these values.
 */
using System.IO;

namespace TeleportCarts
{
    // The server-owned contract. It deliberately contains no user interface or MonoBehaviour access.
    public sealed class CartServerPolicy
    {
        // The schema version is not negotiated by this slice.
        public int SchemaVersion { get; set; } = 1;

        public CartFeatureConfig Carts { get; set; } = new CartFeatureConfig();

        public CartPlacementConfig Placement { get; set; } = new CartPlacementConfig();
    }

    public sealed class CartFeatureConfig
    {
        public bool Enabled { get; set; } = true;

        public CartTeleportConfig Teleport { get; set; } = new CartTeleportConfig();

        /// <summary>
        /// The valid range is above 0 and up to 100, so 0 fails and 100 passes.
        /// </summary>
        public float SearchRadius { get; set; } = 10f;

        public CartPulledByCreaturesConfig PulledByCreatures { get; set; } = new CartPulledByCreaturesConfig();
    }

    // Per-transport and per-destination booleans are intentionally independent.
    public sealed class CartTeleportConfig
    {
        public CartPortalTransportConfig Portals { get; set; } = new CartPortalTransportConfig();

        public CartTransitionToggleConfig Dungeons { get; set; } = new CartTransitionToggleConfig();

        public CartTransitionToggleConfig Basements { get; set; } = new CartTransitionToggleConfig();
    }

    public sealed class CartPulledByCreaturesConfig
    {
        public bool Mounts { get; set; } = true;

        public bool Allies { get; set; } = true;
    }

    public sealed class CartPortalTransportConfig
    {
        public bool Enabled { get; set; } = true;
    }

    public sealed class CartTransitionToggleConfig
    {
        public bool Enabled { get; set; } = true;
    }

    public sealed class CartPlacementConfig
    {
        /// <summary>
        /// Accepted only above 0 and up to 20; for detached placement this value is added to the
        /// cart's projected extent.
        /// </summary>
        public float ForwardOffset { get; set; } = 0.8f;

        /// <summary>
        /// Accepted only above 0 and up to 100.
        /// </summary>
        public float ReattachRadius { get; set; } = 15f;
    }

    // Validate after every read and before replacing the retained last-valid policy.
    public static class CartServerPolicyValidator
    {
        public static void Validate(CartServerPolicy policy)
        {
            if (policy == null)
            {
                throw new InvalidDataException("Cart server policy cannot be null.");
            }

            // The version is checked before the sections, so an unsupported file fails with the
            // version message.
            if (policy.SchemaVersion != 1)
            {
                throw new InvalidDataException("Only SchemaVersion 1 is supported.");
            }

            if (policy.Carts == null
                || policy.Carts.Teleport == null
                || policy.Placement == null
                || policy.Carts.Teleport.Portals == null
                || policy.Carts.Teleport.Dungeons == null
                || policy.Carts.Teleport.Basements == null)
            {
                throw new InvalidDataException("Carts, Carts.Teleport, Carts.Teleport.Portals, Carts.Teleport.Dungeons, Carts.Teleport.Basements, and Placement sections are required.");
            }

            // When this section is absent, the creature toggles default to true, so a file without
            // it still allows mount and ally carts.
            if (policy.Carts.PulledByCreatures == null)
            {
                policy.Carts.PulledByCreatures = new CartPulledByCreaturesConfig();
            }

            // For example, 10 passes, while 0, -5 and 150 each throw.
            if (policy.Carts.SearchRadius <= 0f || policy.Carts.SearchRadius > 100f)
            {
                throw new InvalidDataException("Carts.SearchRadius must be between 0 and 100.");
            }

            if (policy.Placement.ForwardOffset <= 0f
                || policy.Placement.ForwardOffset > 20f
                || policy.Placement.ReattachRadius <= 0f
                || policy.Placement.ReattachRadius > 100f)
            {
                throw new InvalidDataException("Placement.ForwardOffset must be between 0 and 20 and Placement.ReattachRadius must be between 0 and 100.");
            }
        }
    }
}
