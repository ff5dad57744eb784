/*
 * Suppresses queries for a main key from the moment a matching press is claimed. Later Pressed or
 * Held queries for that key are suppressed until an Up query reports the release. That frame is
 * recorded, so other matching Up queries in the same frame are also suppressed. The first query
 * from a later frame clears the state, so all transitions happen only when queries arrive.
 */
namespace Branomex.Shared.Input
{
    /// <summary>
    /// Tracks a consumed shortcut activation until its main key is released,
    /// suppressing matching queries for that main key in the meantime.
    /// </summary>
    internal sealed class ShortcutConsumptionState
    {
        private string _mainKeyName;
        private bool _awaitingMainKeyRelease;
        /// <summary>
        /// Null until an Up query reports the release. Afterwards it holds that query's frame.
        /// </summary>
        private int? _releaseFrame;

        public bool IsConsuming
        {
            get { return _awaitingMainKeyRelease; }
        }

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
            // Stale state from an earlier frame is dropped first, so this query is judged against
            // current state only.
            AdvanceFrame(query);

            // Within the release frame, only Up queries from a matching action are suppressed, and
            // every other kind for that key passes through.
            if (_releaseFrame == query.Frame && query.IsMainKey(_mainKeyName))
            {
                return query.Kind == ButtonQueryKind.Up && query.ActionMatchesShortcut;
            }

            if (_awaitingMainKeyRelease)
            {
                if (!query.IsMainKey(_mainKeyName) || !query.ActionMatchesShortcut)
                {
                    return false;
                }

                if (query.Kind == ButtonQueryKind.Up && query.MainKeyReleased)
                {
                    _awaitingMainKeyRelease = false;
                    _releaseFrame = query.Frame;
                    return true;
                }

                if ((query.Kind == ButtonQueryKind.Pressed || query.Kind == ButtonQueryKind.Held) && query.MainKeyHeld)
                {
                    return true;
                }

                return false;
            }

            // A new claim needs a Pressed query in an eligible context, from a matching action,
            // with the main key pressed.
            if (query.Kind != ButtonQueryKind.Pressed ||
                !query.ContextEligible ||
                !query.ActionMatchesShortcut ||
                !query.MainKeyPressed)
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
            if (_releaseFrame.HasValue && query.Frame > _releaseFrame.Value)
            {
                Reset();
                return;
            }

            // If the main key is neither held nor released, no query saw its release, so the state
            // is dropped rather than suppressing indefinitely.
            if (_awaitingMainKeyRelease && query.IsMainKey(_mainKeyName) && !query.MainKeyHeld && !query.MainKeyReleased)
            {
                Reset();
            }
        }
    }
}
