/*
 * Tracks one shortcut press from its down edge to its release so that queries for that key are
 * swallowed. A qualifying Down query arms it, Down or Held queries stay suppressed while the key
 * is held, and the releasing Up query disarms it and records that frame. For example, down at
 * frame 10, held to 14 and up at 15 suppresses each query, and any query at frame 16 starts idle.
 */
namespace Branomex.Shared.Input
{
    internal sealed class ShortcutConsumptionState
    {
        private string _mainKeyName;
        private bool _awaitingMainKeyRelease;
        private int? _releaseFrame;

        public bool IsConsuming => _awaitingMainKeyRelease;

        public bool RequiresInspectionForFrame(int frame)
        {
            return _releaseFrame == frame;
        }

        public void Reset()
        {
            _mainKeyName = null;
            _awaitingMainKeyRelease = false;
            _releaseFrame = null;
        }

        public bool ShouldSuppress(ShortcutButtonQuery query)
        {
            AdvanceFrame(query);

            // During the release frame, only further Up queries for this key whose action matches
            // are suppressed; other queries on the key pass.
            if (_releaseFrame == query.Frame && query.IsMainKey(_mainKeyName))
            {
                return query.Kind == ButtonQueryKind.Up &&
                       query.ActionMatchesShortcut;
            }

            if (_awaitingMainKeyRelease)
            {
                if (!query.IsMainKey(_mainKeyName) ||
                    !query.ActionMatchesShortcut)
                {
                    return false;
                }

                if (query.Kind == ButtonQueryKind.Up && query.MainKeyReleased)
                {
                    _awaitingMainKeyRelease = false;
                    _releaseFrame = query.Frame;
                    return true;
                }

                return (query.Kind == ButtonQueryKind.Down ||
                        query.Kind == ButtonQueryKind.Held) &&
                       query.MainKeyHeld;
            }

            var isStartingNewPress = query.Kind == ButtonQueryKind.Down &&
                                     query.ContextEligible &&
                                     query.ActionMatchesShortcut &&
                                     query.MainKeyPressed;
            if (!isStartingNewPress)
            {
                return false;
            }

            _mainKeyName = query.MainKeyName;
            _awaitingMainKeyRelease = true;
            _releaseFrame = null;
            return true;
        }

        private void AdvanceFrame(ShortcutButtonQuery query)
        {
            // Any frame after the release frame clears the state.
            if (_releaseFrame.HasValue && query.Frame > _releaseFrame.Value)
            {
                Reset();
                return;
            }

            // A main key that is neither held nor released means the release was never seen, so
            // the press is abandoned.
            if (_awaitingMainKeyRelease &&
                query.IsMainKey(_mainKeyName) &&
                !query.MainKeyHeld &&
                !query.MainKeyReleased)
            {
                Reset();
            }
        }
    }
}
