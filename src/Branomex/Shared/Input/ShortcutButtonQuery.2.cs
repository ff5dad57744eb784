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

        public bool IsMainKey(string other)
        {
            return string.Equals(MainKeyName, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
