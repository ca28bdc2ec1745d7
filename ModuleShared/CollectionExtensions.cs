/*
 * Extension helpers for sequences and dictionaries; each runs eagerly over its source in
 * enumeration order.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Adds or replaces each entry of the other dictionary.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> other)
        {
            foreach (var pair in other)
            {
                // The indexer, unlike Add, overwrites an existing key instead of throwing, e.g.
                // {a:1} merged with {a:2} holds a:2.
                target[pair.Key] = pair.Value;
            }
        }
    }
}
