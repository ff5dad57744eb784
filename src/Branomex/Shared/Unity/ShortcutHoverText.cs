/*
 * Builds hover text for a BepInEx keyboard shortcut. ShortcutDisplay.Format orders the key names.
 * Each name is then resolved through ZInput's key localization map, falling back to a display name
 * or the raw key name.
 */
using System;

namespace Branomex.Shared.Unity
{
    internal static class ShortcutHoverText
    {
        public static string Format(
            BepInEx.Configuration.KeyboardShortcut shortcut,
            Func<string, string> localize)
        {
            return Branomex.Shared.Input.ShortcutDisplay.Format(
                shortcut.MainKey.ToString(),
                System.Linq.Enumerable.Select(
                    shortcut.Modifiers,
                    key => key.ToString()),
                key => DisplayName(key, localize));
        }

        private static string DisplayName(string keyName, Func<string, string> localize)
        {
            var keyCode = (UnityEngine.KeyCode)System.Enum.Parse(
                typeof(UnityEngine.KeyCode),
                keyName);
            var path = ZInput.KeyCodeToPath(keyCode, false);
            var slash = path.LastIndexOf('/');
            var mapKey = slash < 0 ? path : path.Substring(slash + 1);
            if (mapKey.Length > 0)
            {
                // The lookup key is the last path segment with its first letter lowercased. For
                // example, a path ending in "/LeftShift" gives "leftShift".
                mapKey = char.ToLowerInvariant(mapKey[0]) + mapKey.Substring(1);
            }

            if (ZInput.s_keyLocalizationMap.TryGetValue(
                mapKey,
                out var mappedName))
            {
                return localize(mappedName);
            }

            var displayName = ZInput.KeyCodeToDisplayName(keyCode);
            // A missing result, or one starting with "$KeyCode ", counts as unresolved, so the KeyCode
            // enum name is shown instead.
            return displayName == null || displayName.StartsWith("$KeyCode ", StringComparison.Ordinal)
                ? keyName
                : displayName;
        }
    }
}
