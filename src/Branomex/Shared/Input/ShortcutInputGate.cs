/*
 * Cheap boolean gates that run before any binding or context work. They decide whether a button
 * query is worth inspecting, whether live context should be captured, and whether transport
 * discovery may run. ShortcutPressGate turns sampled held and down flags into one start event per
 * physical press.
 */
namespace Branomex.Shared.Input
{
    /// <summary>
    /// Gates shortcut input work. A new press may inspect bindings only while
    /// its context is present; consumption and a pending release frame bypass
    /// the context check.
    /// </summary>
    internal static class ShortcutInputWorkGate
    {
        /// <summary>
        /// Holds and releases can retire an otherwise dormant consumption state.
        /// New-press queries are useful only when live context can make them
        /// eligible; the game may check unrelated buttons on every frame.
        /// </summary>
        public static bool ShouldInspectBindings(
            bool contextAllowsNewPress,
            bool newPressQuery,
            bool consuming,
            bool releaseFramePending)
        {
            // An ongoing consumption or a pending release frame always needs inspection, whatever
            // the context allows.
            return (contextAllowsNewPress && newPressQuery) ||
                   consuming ||
                   releaseFramePending;
        }

        /// <summary>
        /// Avoid building live context for every unrelated vanilla query.
        /// Context observation is relevant only while capturing a fresh press.
        /// </summary>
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
            // All six conditions must hold; any single false blocks discovery.
            return playerAlive &&
                   moduleEnabled &&
                   hotkeyConfigured &&
                   transitionEnabled &&
                   usableHoverTarget &&
                   uiAllowsInput;
        }
    }

    /// <summary>
    /// Converts sampled Unity input snapshots into edge events.
    /// A continuing key press must not be replayed after every temporary
    /// denial; the physical press must pass through an up-frame first.
    /// </summary>
    internal sealed class ShortcutPressGate
    {
        private bool _pressed;

        public bool ShouldStart(bool mainKeyDown, bool mainKeyHeld)
        {
            // Seeing the key up is the only way to re-arm the gate.
            if (!mainKeyHeld)
            {
                _pressed = false;
                return false;
            }

            // A repeated down flag while already pressed is ignored. Down at frame 1 starts, and a
            // second down flag at frame 3 with no up-frame in between returns false.
            if (!mainKeyDown || _pressed)
            {
                return false;
            }

            _pressed = true;
            return true;
        }

        public void Reset()
        {
            _pressed = false;
        }
    }
}
