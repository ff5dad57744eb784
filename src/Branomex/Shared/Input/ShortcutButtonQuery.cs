/*
 * Carries one button query as an immutable value. It holds the button and main-key names, the
 * query kind, the frame, and precomputed flags for context eligibility, binding match and the main
 * key's pressed, held and released states. ShortcutConsumptionState reads it to decide
 * suppression.
 */
using System;

namespace Branomex.Shared.Input
{
    internal readonly struct ShortcutButtonQuery
    {
        public ShortcutButtonQuery(
            string buttonName,
            string mainKeyName,
            ButtonQueryKind kind,
            int frame,
            bool contextEligible,
            bool actionMatchesShortcut,
            bool mainKeyPressed,
            bool mainKeyHeld,
            bool mainKeyReleased)
        {
            // Null names become empty strings, so this side of a comparison is never null.
            ButtonName = buttonName ?? string.Empty;
            MainKeyName = mainKeyName ?? string.Empty;
            Kind = kind;
            Frame = frame;
            ContextEligible = contextEligible;
            ActionMatchesShortcut = actionMatchesShortcut;
            MainKeyPressed = mainKeyPressed;
            MainKeyHeld = mainKeyHeld;
            MainKeyReleased = mainKeyReleased;
        }

        public string ButtonName { get; }
        public string MainKeyName { get; }
        public ButtonQueryKind Kind { get; }
        public int Frame { get; }
        public bool ContextEligible { get; }
        public bool ActionMatchesShortcut { get; }
        public bool MainKeyPressed { get; }
        public bool MainKeyHeld { get; }
        public bool MainKeyReleased { get; }

        public bool IsButton(string other)
        {
            return string.Equals(ButtonName, other, StringComparison.Ordinal);
        }

        /// <summary>
        /// Main-key names compare case-insensitively, so "f" matches a stored "F", while button
        /// names must match exactly.
        /// </summary>
        public bool IsMainKey(string other)
        {
            return string.Equals(MainKeyName, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal enum ButtonQueryKind
    {
        Down,
        Held,
        Up
    }
}
