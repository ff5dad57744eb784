/*
 * Memoizes one key/value pair with the time it was stored, using a clock value the caller passes
 * to each call.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.Timing
{
    /// <summary>
    /// Short-lived, single-entry memoization for hot lookup paths.
    /// </summary>
    internal sealed class TimedContextCache<TKey, TValue> where TKey : IEquatable<TKey>
    {
        private readonly double _lifetimeSeconds;
        private TKey _key;
        private TValue _value;
        private double _storedAt;
        private bool _hasValue;

        public TimedContextCache(double lifetimeSeconds)
        {
            // A negative lifetime is clamped to zero, which makes every TryGet miss.
            _lifetimeSeconds = Math.Max(0d, lifetimeSeconds);
        }

        public bool TryGet(TKey key, double now, out TValue value)
        {
            // A hit needs the same key and storedAt <= now < storedAt + lifetime. For example, a
            // value stored at 10.0 with lifetime 0.5 hits for now in [10.0, 10.5) and misses at
            // 10.5 or 9.9. Any miss clears the entry, so a lookup with a different key evicts it.
            if (!_hasValue || !EqualityComparer<TKey>.Default.Equals(_key, key) || now < _storedAt || !(now < _storedAt + _lifetimeSeconds))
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
            _storedAt = 0d;
            _hasValue = false;
        }
    }
}
