/*
 * Lets a KeyValuePair be split into its key and value with tuple syntax, as in foreach (var (k, v)
 * in dict).
 */
using System.Collections.Generic;

namespace System.Collections.Generic
{
    internal static class DeconstructionExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value) =>
            (key, value) = (pair.Key, pair.Value);
    }
}
