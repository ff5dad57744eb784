/*
 * Formats a BepInEx KeyboardShortcut for hover text. It passes the enum names of the keys to
 * ShortcutDisplay and resolves each name's label through ZInput's localization map or display
 * names.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Branomex.Shared.Input;
using UnityEngine;

namespace Branomex.Shared.Unity
{
    /// <summary>
    /// Adapts vanilla Valheim key/shortcut presentation for hover text.
    /// </summary>
    internal static class ShortcutHoverText
    {
        public static string Format(KeyboardShortcut shortcut, Func<string, string> localize)
        {
            return ShortcutDisplay.Format(
                shortcut.MainKey.ToString(),
                shortcut.Modifiers.Select(key => key.ToString()),
                keyName => DisplayName(keyName, localize));
        }

        private static string DisplayName(string keyName, Func<string, string> localize)
        {
            // The names come from KeyCode.ToString, so parsing them back yields the original enum
            // values.
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), keyName);
            string path = ZInput.KeyCodeToPath(key, false);
            // The text after the last '/' of the ZInput path, with its first character lowercased,
            // becomes the key for the localization map.
            string normalized = path.Substring(path.LastIndexOf('/') + 1);
            if (normalized.Length > 0)
            {
                normalized = char.ToLowerInvariant(normalized[0]) + normalized.Substring(1);
            }

            // The localized label is preferred. Next comes ZInput's display name, unless it starts
            // with "$KeyCode ". Otherwise the raw KeyCode name is used.
            return ZInput.s_keyLocalizationMap.TryGetValue(normalized, out string labelKey)
                ? localize(labelKey)
                : ZInput.KeyCodeToDisplayName(key) is string label && !label.StartsWith("$KeyCode ", StringComparison.Ordinal) ? label : keyName;
        }
    }
}
