/*
 * Matches a keyboard shortcut against an input action by comparing key names. Control paths are
 * cut to their last segment, and both sides go through NormalizeKeyName, which lowercases, strips
 * spaces and folds aliases. That lets a KeyCode name such as Alpha1 or Return meet a path such as
 * "<Keyboard>/1" or "<Keyboard>/enter". MatchesKeyboardShortcut combines the action's bound paths,
 * its active control and the modifier states into one verdict.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.Input
{
    internal static class ShortcutBindingMatcher
    {
        /// <summary>
        /// Returns true when any bound path normalizes to the same name as mainKey. A blank mainKey
        /// never matches.
        /// </summary>
        public static bool ActionContainsKeyboardKey(
            IEnumerable<string> controlPaths,
            string mainKey)
        {
            if (string.IsNullOrWhiteSpace(mainKey))
            {
                return false;
            }

            var normalizedMainKey = NormalizeKeyName(mainKey);
            foreach (var controlPath in controlPaths)
            {
                if (NormalizeControlPath(controlPath) == normalizedMainKey)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each path sequence is enumerated more than once, so it must be re-readable.
        /// </summary>
        public static bool MatchesKeyboardShortcut(
            IEnumerable<string> actionControlPaths,
            IEnumerable<string> activeControlPaths,
            string mainKey,
            bool mainKeyActive,
            IEnumerable<bool> modifiersHeld,
            bool allowMissingActiveControl = false)
        {
            var actionHasControls = HasAnyControlPath(actionControlPaths);
            var actionUsesMainKey = ActionContainsKeyboardKey(
                actionControlPaths,
                mainKey);
            // The match is rejected in four cases: the main key is not active; the action's
            // bindings lack the main key, unless allowMissingActiveControl is set and the action
            // has no bindings at all; the active control is not the main key, unless that flag is
            // set; or any active control belongs to a non-keyboard device.
            if (!mainKeyActive ||
                (!actionUsesMainKey &&
                 (!allowMissingActiveControl || actionHasControls)) ||
                (!allowMissingActiveControl &&
                 !ActiveControlsContainKeyboardKey(
                     activeControlPaths,
                     mainKey)) ||
                ActiveControlsContainNonKeyboardControl(
                    activeControlPaths))
            {
                return false;
            }

            // Every modifier must be held, and an empty sequence requires none.
            foreach (var modifierHeld in modifiersHeld)
            {
                if (!modifierHeld)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ActiveControlsContainKeyboardKey(
            IEnumerable<string> activeControlPaths,
            string mainKey)
        {
            return ActionContainsKeyboardKey(activeControlPaths, mainKey);
        }

        public static bool ActiveControlsContainNonKeyboardControl(
            IEnumerable<string> activeControlPaths)
        {
            foreach (var controlPath in activeControlPaths)
            {
                var trimmed = (controlPath ?? string.Empty).Trim();
                // Blank entries are skipped, so an empty active list reports no foreign device.
                if (trimmed.Length != 0 && !IsKeyboardControlPath(trimmed))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyControlPath(IEnumerable<string> controlPaths)
        {
            foreach (var controlPath in controlPaths)
            {
                if (!string.IsNullOrWhiteSpace(controlPath))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string NormalizeControlPath(string controlPath)
        {
            var trimmed = (controlPath ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            var normalizedPath = trimmed.Replace("\\", "/");
            var slashIndex = normalizedPath.LastIndexOf('/');
            // Backslashes were already turned into slashes. A trailing slash keeps the path whole,
            // so "<Keyboard>/" normalizes to "<keyboard>/", which equals no key name.
            if (slashIndex >= 0 && slashIndex < normalizedPath.Length - 1)
            {
                normalizedPath = normalizedPath.Substring(slashIndex + 1);
            }

            return NormalizeKeyName(normalizedPath);
        }

        /// <summary>
        /// The prefix test is case-insensitive and covers both the bracketed layout form and
        /// slash-separated device paths.
        /// </summary>
        private static bool IsKeyboardControlPath(string controlPath)
        {
            return controlPath.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase) ||
                   controlPath.StartsWith("/Keyboard/", StringComparison.OrdinalIgnoreCase) ||
                   controlPath.StartsWith("Keyboard/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// keyName must be non-null, because Trim on null throws. For example, "Left Control"
        /// becomes "leftcontrol" and then "leftctrl".
        /// </summary>
        internal static string NormalizeKeyName(string keyName)
        {
            var normalized = keyName.Trim().Replace(" ", string.Empty).ToLowerInvariant();
            switch (normalized)
            {
                case "leftshift":
                    return "leftshift";
                case "rightshift":
                    return "rightshift";
                case "leftctrl":
                case "leftcontrol":
                    return "leftctrl";
                case "rightctrl":
                case "rightcontrol":
                    return "rightctrl";
                case "leftalt":
                    return "leftalt";
                case "rightalt":
                    return "rightalt";
                // Both Enter keys, by KeyCode name or control name, fold to one name, and the
                // AlphaN KeyCode names fold to bare digits.
                case "return":
                case "keypadenter":
                case "numpadenter":
                    return "enter";
                case "alpha0":
                    return "0";
                case "alpha1":
                    return "1";
                case "alpha2":
                    return "2";
                case "alpha3":
                    return "3";
                case "alpha4":
                    return "4";
                case "alpha5":
                    return "5";
                case "alpha6":
                    return "6";
                case "alpha7":
                    return "7";
                case "alpha8":
                    return "8";
                case "alpha9":
                    return "9";
                default:
                    return normalized;
            }
        }
    }
}
