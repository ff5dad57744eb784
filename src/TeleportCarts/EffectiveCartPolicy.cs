/*
 * Joins server policy and player preferences into one object. Create runs both validators first,
 * so the properties below can read every section without null checks. Each toggle query ANDs the
 * server's answer with the player's, so a player can only narrow what the server allows. The
 * radius and offset values come from the server alone.
 */
namespace TeleportCarts
{
    // Immutable server authority combined with immutable player preference. Both values are
    // validated before this aggregate exists, so the intersection itself is pure and repeatable.
    public sealed class EffectiveCartPolicy
    {
        private EffectiveCartPolicy(CartServerPolicy serverPolicy, PlayerCartPreferences playerPreferences)
        {
            ServerPolicy = serverPolicy;
            PlayerPreferences = playerPreferences;
        }

        public CartServerPolicy ServerPolicy { get; }

        public PlayerCartPreferences PlayerPreferences { get; }

        public float SearchRadius { get { return ServerPolicy.Carts.SearchRadius; } }

        public float ForwardOffset { get { return ServerPolicy.Placement.ForwardOffset; } }

        public float ReattachRadius
        {
            get { return ServerPolicy.Placement.ReattachRadius; }
        }

        public bool MountCartsEnabled
        {
            get
            {
                return ServerPolicy.Carts.PulledByCreatures.Mounts
                    && PlayerPreferences.Carts.PulledByCreatures.Mounts;
            }
        }

        public bool AllyCartsEnabled
        {
            get
            {
                return ServerPolicy.Carts.PulledByCreatures.Allies
                    && PlayerPreferences.Carts.PulledByCreatures.Allies;
            }
        }

        public static EffectiveCartPolicy Create(
            CartServerPolicy server,
            PlayerCartPreferences player)
        {
            // Validation throws InvalidDataException on bad input and may fill a missing
            // PulledByCreatures section with defaults, so this call can change the objects passed
            // in.
            CartServerPolicyValidator.Validate(server);
            PlayerCartPreferencesValidator.Validate(player);
            return new EffectiveCartPolicy(server, player);
        }

        public bool IsTransitionEnabled(CartTransitionKind kind, bool basementsInstalled)
        {
            // All four gates must pass: if the server allows basements but the player turns them
            // off, the Basement kind is disabled.
            return ServerPolicy.Carts.Enabled
                && PlayerPreferences.Carts.Enabled
                && CartTransitionPolicy.IsEnabled(ServerPolicy.Carts.Teleport, kind, basementsInstalled)
                && CartTransitionPolicy.IsEnabled(
                    PlayerPreferences.Carts.Teleport,
                    kind,
                    basementsInstalled);
        }
    }
}
