/*
 * Turns a string-to-string dictionary into an NSDictionary by passing its values and keys as two
 * parallel arrays.
 */
using System.Collections.Generic;
using System.Linq;
using Foundation;

namespace Common.Client.Mac.Extensions
{
    public static class DictionaryExtension
    {
        public static NSDictionary ToNSDictionary(this Dictionary<string, string> dictionary)
        {
            // Keys and Values of one unmodified Dictionary enumerate in matching order, so each
            // value stays paired with its key.
            return NSDictionary.FromObjectsAndKeys(dictionary.Values.ToArray(), dictionary.Keys.ToArray());
        }
    }
}
