/*
 * Caches a single key/value pair together with the time it was stored. The value is returned only
 * for the same key within a fixed lifetime, and callers pass the clock reading into every TryGet
 * and Store.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.Timing
{
    /// <summary>
    /// Keeps an expensive context observation only while the same context is
    /// queried again within a short lifetime.
    /// </summary>
    internal sealed class TimedContextCache<TKey, TValue>
        where TKey : IEquatable<TKey>
    {
        private readonly double _lifetimeSeconds;
        private TKey _key;
        private TValue _value;
        private double _storedAt;
        private bool _hasValue;

        public TimedContextCache(double lifetimeSeconds)
        {
            // A negative lifetime is clamped to zero, which makes every TryGet miss.
            _lifetimeSeconds = Math.Max(0.0, lifetimeSeconds);
        }

        public bool TryGet(TKey key, double now, out TValue value)
        {
            // A miss also clears the slot. This happens when the slot is empty, the key differs,
            // the time is earlier than the store, or the entry has expired: stored at 10.0 with a
            // lifetime of 0.25, a query at 10.2 hits and one at 10.25 misses.
            if (!_hasValue ||
                !EqualityComparer<TKey>.Default.Equals(_key, key) ||
                now < _storedAt ||
                !(now < _storedAt + _lifetimeSeconds))
            {
                Clear();
                value = default;
                return false;
            }

            value = _value;
            return true;
        }

        public void Store(TKey key, double now, TValue value)
        {
            _key = key;
            _storedAt = now;
            _value = value;
            _hasValue = true;
        }

        public void Clear()
        {
            _key = default;
            _value = default;
            _storedAt = 0.0;
            _hasValue = false;
        }
    }
}
