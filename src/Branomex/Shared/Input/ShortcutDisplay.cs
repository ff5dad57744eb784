/*
 * Joins a shortcut's keys with " + ". Shift, Control, Alt, Command, Windows, Apple and AltGr keys
 * come first and other keys after, each group in input order with the main key last within its
 * group. Every name passes through the caller's displayName function.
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
            var modifierParts = new List<string>();
            var regularParts = new List<string>();
            foreach (var modifier in modifiers)
            {
                (IsModifier(modifier) ? modifierParts : regularParts).Add(modifier);
            }

            (IsModifier(mainKey) ? modifierParts : regularParts).Add(mainKey);
            // For example, modifiers A and LeftControl with main key LeftShift give LeftControl,
            // LeftShift, then A.
            modifierParts.AddRange(regularParts);
            return string.Join(
                " + ",
                modifierParts.ConvertAll(key => displayName(key)));
        }

        private static bool IsModifier(string key)
        {
            // Names match exactly and case-sensitively, so "leftshift" counts as an ordinary key.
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
