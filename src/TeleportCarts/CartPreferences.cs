/*
 * Player preferences mirror the server's teleport and creature sections, without numeric settings,
 * and are read from YAML. TryReplace deserializes the text and runs the validator. On any
 * exception it returns the last valid object together with the exception message, so a bad edit
 * never replaces working settings. Because the validator fills a missing PulledByCreatures
 * section, that section is non-null after a successful replace.
 */
using System.IO;
using YamlDotNet.Serialization;

namespace TeleportCarts
{
    // These values are validated before they can narrow already-validated server authority.
    public sealed class PlayerCartPreferences
    {
        /// <summary>
        /// Only 1 passes validation, and any other value in the YAML makes TryReplace keep the
        /// previous preferences.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        public PlayerCartFeaturePreferences Carts { get; set; } = new PlayerCartFeaturePreferences();

        // Creating a distinct player instance prevents one caller from mutating another
        // caller's default preferences.
        public static PlayerCartPreferences CreateDefault()
        {
            return new PlayerCartPreferences();
        }
    }

    public sealed class PlayerCartFeaturePreferences
    {
        public bool Enabled { get; set; } = true;

        public PlayerCartTeleportConfig Teleport { get; set; } = new PlayerCartTeleportConfig();

        public CartPulledByCreaturesConfig PulledByCreatures { get; set; } = new CartPulledByCreaturesConfig();
    }

    public sealed class PlayerCartTeleportConfig
    {
        public CartPortalTransportConfig Portals { get; set; } = new CartPortalTransportConfig();

        public CartTransitionToggleConfig Dungeons { get; set; } = new CartTransitionToggleConfig();

        public CartTransitionToggleConfig Basements { get; set; } = new CartTransitionToggleConfig();
    }

    public static class PlayerCartPreferencesValidator
    {
        public static void Validate(PlayerCartPreferences preferences)
        {
            if (preferences == null)
            {
                throw new InvalidDataException("Player cart preferences cannot be null.");
            }

            if (preferences.SchemaVersion != 1)
            {
                throw new InvalidDataException("Only SchemaVersion 1 is supported.");
            }

            // These sections are required rather than defaulted. A section that deserializes to
            // null is rejected, while a key left out of the YAML keeps the object created by its
            // initializer.
            if (preferences.Carts == null
                || preferences.Carts.Teleport == null
                || preferences.Carts.Teleport.Portals == null
                || preferences.Carts.Teleport.Dungeons == null
                || preferences.Carts.Teleport.Basements == null)
            {
                throw new InvalidDataException("Carts and Carts.Teleport sections are required.");
            }

            if (preferences.Carts.PulledByCreatures == null)
            {
                preferences.Carts.PulledByCreatures = new CartPulledByCreaturesConfig();
            }
        }
    }

    // Fail-closed replacement: malformed edits keep the caller's last successful settings.
    public static class PlayerCartPreferenceSnapshot
    {
        public static bool TryReplace(
            PlayerCartPreferences lastValid,
            string yaml,
            out PlayerCartPreferences retained,
            out string error)
        {
            try
            {
                // A fresh default deserializer matches keys to property names exactly as written,
                // so an unknown key throws and is handled by the catch below.
                PlayerCartPreferences proposed = new DeserializerBuilder().Build().Deserialize<PlayerCartPreferences>(yaml);
                PlayerCartPreferencesValidator.Validate(proposed);
                retained = proposed;
                error = string.Empty;
                return true;
            }
            catch (System.Exception exception)
            {
                // lastValid is passed back unchanged, so a caller can always store retained,
                // whether or not the replace succeeded.
                retained = lastValid;
                error = exception.Message;
                return false;
            }
        }
    }
}
