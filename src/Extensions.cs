using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evritra.Voice.ActionEngine
{
    /// <summary>
    /// Commonly used extensions that may be used by all projects
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// URLEncode the given collection printably
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string UrlEncodeUTF8(this string url)
        {
            UTF8Encoding utf8Encoding = new UTF8Encoding();
            byte[] bytes = utf8Encoding.GetBytes(url);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Only bytes of non-ASCII characters are escaped, so "é" becomes "%C3%A9", while
                // ASCII such as spaces, '&' and '?' passes through unchanged.
                if (bytes[i] >= 128)
                    builder.Append("%" + bytes[i].ToString("X").PadLeft(2, '0'));
                else
                    builder.Append((char)bytes[i]);
            }
            return builder.ToString();
        }

		/// <summary>
		/// matches source and target exactly with UTF8 normalization and ignoring whitespace and case
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public static bool AreEquivalent(string source, string target)
		{
			// Two nulls count as equivalent, and null never matches a non-null string, even an
			// empty or whitespace-only one.
			if (source == null)
			{
				return target == null;
			}
			if (target == null)
			{
				return false;
			}

			var first = Normalize(source);
			var second = Normalize(target);
			return string.Equals(first, second);
		}

		/// <summary>
		/// Normalize the key for use in the rules repository
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string KeyNormalize(this string value)
		{
			return Normalize(value);
		}

		/// <summary>
		/// Normalise blindly to UTF-C, newlines are normalized and white spaces are omitted
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string Normalize(string value)
		{
			// Composing first means a precomposed "é" and "e" plus a combining accent normalize to
			// the same key.
			var normalized = value.Normalize(NormalizationForm.FormC);

			var withNewLinesNormalized = normalized.Replace("\r\n", "\n").Replace("\r", "\n");

			// Whitespace includes newlines, so "Open  Mail\r\n" and "openmail" give the same key,
			// which makes the newline step above redundant for the result.
			var withoutWhitespace = Regex.Replace(withNewLinesNormalized, @"\s", string.Empty);

			return withoutWhitespace.ToLowerInvariant();
		}

		public static void AddRange<T, S>(this Dictionary<T, S> source, Dictionary<T, S> collection)
		{
			/// Throw exception when the input collection is Empty
			if (collection == null)
				throw new ArgumentNullException("Empty collection");

			/// Iterate over the items in collection
			foreach (var item in collection)
				if (!source.ContainsKey(item.Key))
					source.Add(item.Key, item.Value);
		}
		public static bool ContainsIgnoreCase(this string sentence, string word)
		{
			// Case-insensitive matching follows the current culture, so results can differ between
			// machines; an empty word always matches.
			var compareInfo = new CultureInfo(CultureInfo.CurrentCulture.Name).CompareInfo;
			return compareInfo.IndexOf(sentence, word, CompareOptions.IgnoreCase) >= 0 ? true : false;
		}

		/// <summary>
		/// Check if the IEnumerable collection is null or empty
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source"></param>
		/// <returns></returns>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
		{
			/// if source not null and the count is greater than 0 return false, else return true
			return (source != null && source.Count() > 0) ? false : true;
		}
	}

	/// <summary>
	/// A comparer that ignores symbols and case, for both ordering and equality
	/// </summary>
	public class KeyComparer : IComparer<string>, IEqualityComparer<string>
	{
		public int Compare(string x, string y)
		{
			return string.Compare(
			x,
			y,
			CultureInfo.CurrentCulture,
			CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols);
		}

		public bool Equals(string x, string y)
		{
			return string.Compare(
			  x,
			  y,
			  CultureInfo.CurrentCulture,
			  CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols) == 0;
		}
		/// <summary>
		/// Hashes with the same culture and options as Equals, so "a-b" and "ab" hash alike. A null
		/// argument throws.
		/// </summary>
		public int GetHashCode(string obj)
		{
			return CultureInfo.CurrentCulture.CompareInfo.GetHashCode(obj, CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols);
		}
	}
}
