/*
 * Adds a string-dictionary Add overload that inserts the pair only when the given condition
 * delegate returns true.
 */
using System.Collections.Generic;

namespace NorsaDex
{
    public static class CollectionExtensions
    {
        public static void Add(this IDictionary<string, string> dictionary, string key, string value, System.Func<bool> condition)
        {
            if (condition())
            {
                dictionary.Add(key, value);
            }
        }
    }
}
