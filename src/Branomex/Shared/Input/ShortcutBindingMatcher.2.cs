/*
 * Decides whether a keyboard shortcut's main key is bound to an input action and whether a press
 * should count, by comparing control paths and key names as lowercase strings. A path such as
 * "<Keyboard>/leftCtrl" and a name such as "Left Control" both reduce to "leftctrl", so
 * differently spelled sources compare with plain equality. MatchesKeyboardShortcut combines these
 * path checks with the main key's state and the held state of each modifier.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.Input
{
    internal static class ShortcutBindingMatcher
    {
        public static bool ActionContainsKeyboardKey(IEnumerable<string> controlPaths, string mainKey)
        {
            // A blank main key never matches, which also keeps NormalizeKeyName from receiving
            // null from this path.
            if (string.IsNullOrWhiteSpace(mainKey))
            {
                return false;
            }

            string normalizedMainKey = NormalizeKeyName(mainKey);
            foreach (string controlPath in controlPaths)
            {
                // Each path is cut to its last segment before comparing, e.g. "<Keyboard>/space"
                // becomes "space", which equals the normalized key "Space".
                if (NormalizeControlPath(controlPath) == normalizedMainKey)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool MatchesKeyboardShortcut(
            IEnumerable<string> actionControlPaths,
            IEnumerable<string> activeControlPaths,
            string mainKey,
            bool mainKeyActive,
            IEnumerable<bool> modifiersHeld,
            bool allowMissingActiveControl = false)
        {
            bool hasActionControls = HasAnyControlPath(actionControlPaths);
            bool hasActiveControls = HasAnyControlPath(activeControlPaths);
            bool actionContainsMainKey = ActionContainsKeyboardKey(actionControlPaths, mainKey);
            // Rejects when the main key is inactive, or the action lacks the main key, or the
            // active control must contain the main key but does not, or any active control is not
            // a keyboard control. When allowMissingActiveControl is true and the action has no
            // control paths at all, the action's main key check and the active control check are
            // both skipped.
            if (!mainKeyActive ||
                (!actionContainsMainKey && (!allowMissingActiveControl || hasActionControls)) ||
                (!allowMissingActiveControl && !ActiveControlsContainKeyboardKey(activeControlPaths, mainKey)) ||
                ActiveControlsContainNonKeyboardControl(activeControlPaths))
            {
                return false;
            }

            // Each modifier must be held, and an empty sequence passes, so a shortcut without
            // modifiers matches on its main key alone.
            foreach (bool modifierHeld in modifiersHeld)
            {
                if (!modifierHeld)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ActiveControlsContainKeyboardKey(IEnumerable<string> activeControlPaths, string mainKey)
        {
            return ActionContainsKeyboardKey(activeControlPaths, mainKey);
        }

        public static bool ActiveControlsContainNonKeyboardControl(IEnumerable<string> activeControlPaths)
        {
            foreach (string controlPath in activeControlPaths)
            {
                // Null or blank entries are skipped, so they never count as non-keyboard controls.
                string trimmed = (controlPath ?? string.Empty).Trim();
                if (trimmed.Length > 0 && !IsKeyboardControlPath(trimmed))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyControlPath(IEnumerable<string> controlPaths)
        {
            foreach (string controlPath in controlPaths)
            {
                // Whitespace-only entries do not count as bindings.
                if (!string.IsNullOrWhiteSpace(controlPath))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string NormalizeControlPath(string controlPath)
        {
            string trimmed = (controlPath ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            // Backslashes become forward slashes so either separator splits the path. A trailing
            // slash keeps the whole string, so "Keyboard/" normalizes to "keyboard/".
            string normalized = trimmed.Replace("\\", "/");
            int lastSlash = normalized.LastIndexOf('/');
            if (lastSlash >= 0 && lastSlash < normalized.Length - 1)
            {
                normalized = normalized.Substring(lastSlash + 1);
            }

            return NormalizeKeyName(normalized);
        }

        private static bool IsKeyboardControlPath(string controlPath)
        {
            // Three prefix spellings are accepted, ignoring case. Anything else, such as
            // "<Mouse>/leftButton", counts as a non-keyboard control.
            return controlPath.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase) ||
                   controlPath.StartsWith("/Keyboard/", StringComparison.OrdinalIgnoreCase) ||
                   controlPath.StartsWith("Keyboard/", StringComparison.OrdinalIgnoreCase);
        }

        internal static string NormalizeKeyName(string keyName)
        {
            // Spaces are removed and the text is lowercased before mapping, so "Left Control"
            // becomes "leftcontrol" and then "leftctrl". "Return", "KeypadEnter" and "NumpadEnter"
            // all become "enter", and "Alpha1" becomes "1". Any other name is returned after this
            // cleanup alone.
            string normalized = keyName.Trim().Replace(" ", string.Empty).ToLowerInvariant();
            switch (normalized)
            {
                case "leftshift": return "leftshift";
                case "rightshift": return "rightshift";
                case "leftctrl": return "leftctrl";
                case "rightctrl": return "rightctrl";
                case "leftcontrol": return "leftctrl";
                case "rightcontrol": return "rightctrl";
                case "leftalt": return "leftalt";
                case "rightalt": return "rightalt";
                case "return": return "enter";
                case "keypadenter": return "enter";
                case "numpadenter": return "enter";
                case "alpha0": return "0";
                case "alpha1": return "1";
                case "alpha2": return "2";
                case "alpha3": return "3";
                case "alpha4": return "4";
                case "alpha5": return "5";
                case "alpha6": return "6";
                case "alpha7": return "7";
                case "alpha8": return "8";
                case "alpha9": return "9";
                default: return normalized;
            }
        }
    }
}
