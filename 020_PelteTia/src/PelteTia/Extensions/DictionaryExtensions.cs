/*
 * Adds a Node under a string key only when that key is absent. An existing entry is left
 * untouched, and the result reports whether the insert happened.
 */
using PelteTia.Processor;

namespace PelteTia.Extensions
{
    using System.Collections.Generic;

    using static PelteTia.Processor.MsixProcessor;

    public static class DictionaryExtensions
    {
        public static bool TryAdd(this Dictionary<string, Node> inputDictionary, string key, Node val)
        {
            if (inputDictionary.ContainsKey(key))
            {
                return false;
            }

            inputDictionary[key] = val;
            return true;
        }

    }
}
