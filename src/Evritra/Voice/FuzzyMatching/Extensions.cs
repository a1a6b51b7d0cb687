using System;
using System.Collections.Generic;

namespace Evritra.Voice.FuzzyMatching.Extensions
{
    /// <summary>
    /// String extensions for fuzzy matching.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The runs of n consecutive words of the string.
        /// </summary>
        public static IEnumerable<string> ShingleFilter(this string value, int n)
        {
            string[] words = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + n <= words.Length; i++)
            {
                yield return string.Join(" ", words, i, n);
            }
        }
    }
}
