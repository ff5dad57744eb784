/*
 * Builds a " + "-joined label for a shortcut, putting modifier keys before all other keys and
 * mapping each name through displayName. Modifiers keep their input order, and the main key
 * follows them when it is itself a modifier. For example, main key "A" with modifiers
 * "LeftControl" gives displayName("LeftControl") + " + " + displayName("A").
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.Input
{
    internal static class ShortcutDisplay
    {
        public static string Format(
            string mainKey,
            IEnumerable<string> modifiers,
            Func<string, string> displayName)
        {
            List<string> modifierKeys = new List<string>();
            List<string> regularKeys = new List<string>();
            foreach (string modifier in modifiers)
            {
                (IsModifier(modifier) ? modifierKeys : regularKeys).Add(modifier);
            }

            (IsModifier(mainKey) ? modifierKeys : regularKeys).Add(mainKey);
            modifierKeys.AddRange(regularKeys);
            return string.Join(" + ", modifierKeys.ConvertAll(key => displayName(key)).ToArray());
        }

        private static bool IsModifier(string key)
        {
            // Matching is exact and case-sensitive, so "leftshift" does not count as a modifier.
            switch (key)
            {
                case "LeftShift":
                case "LeftApple":
                case "RightShift":
                case "RightApple":
                case "LeftControl":
                case "LeftCommand":
                case "LeftWindows":
                case "RightControl":
                case "RightCommand":
                case "RightWindows":
                case "LeftAlt":
                case "RightAlt":
                case "AltGr":
                    return true;
                default:
                    return false;
            }
        }
    }
}
