namespace Branomex.Shared.Input
{
    /// <summary>
    /// Gates shortcut input work. A new press may inspect bindings only while
    /// its context is present; consumption and a pending release frame bypass
    /// the context check.
    /// </summary>
    internal static class ShortcutInputWorkGate
    {
        public static bool ShouldInspectBindings(
            bool contextAllowsNewPress,
            bool newPressQuery,
            bool consuming,
            bool releaseFramePending)
        {
            return (contextAllowsNewPress && newPressQuery) || consuming || releaseFramePending;
        }

        public static bool ShouldCaptureContext(
            bool actionMatchesShortcut,
            bool mainKeyPressed,
            bool alreadyConsuming)
        {
            return actionMatchesShortcut && mainKeyPressed && !alreadyConsuming;
        }

        public static bool ShouldDiscoverTransport(
            bool playerAlive,
            bool moduleEnabled,
            bool hotkeyConfigured,
            bool transitionEnabled,
            bool usableHoverTarget,
            bool uiAllowsInput)
        {
            return playerAlive && moduleEnabled && hotkeyConfigured && transitionEnabled
                && usableHoverTarget && uiAllowsInput;
        }
    }
}
