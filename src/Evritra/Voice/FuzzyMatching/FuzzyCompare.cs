using System.Linq;
using FuzzySharp;
using FuzzySharp.PreProcess;

namespace Evritra.Voice.FuzzyMatching
{
    /// <summary>
    /// The ways two strings can be compared.
    /// </summary>
    public enum RatioMethod
    {
        QuickRatio,
        TokenSortRatio,
        WeightedRatio,
    }

    /// <summary>
    /// A similarity ratio from 0 to 100, and the string it was computed against.
    /// </summary>
    public class FuzzyResult
    {
        public double Ratio { get; set; }
        public string Target { get; set; }
    }

    /// <summary>
    /// Fuzzy string comparison.
    /// </summary>
    public static class FuzzyCompare
    {
        public static FuzzyResult Ratio(string source, string target, RatioMethod method, bool ignorecasing)
        {
            var preprocess = ignorecasing ? PreprocessMode.Full : PreprocessMode.None;
            switch (method)
            {
                case RatioMethod.TokenSortRatio:
                    return new FuzzyResult { Ratio = Fuzz.TokenSortRatio(source, target, preprocess), Target = target };
                case RatioMethod.WeightedRatio:
                    return new FuzzyResult { Ratio = Fuzz.WeightedRatio(source, target, preprocess), Target = target };
                default:
                    return new FuzzyResult { Ratio = QuickRatio(ignorecasing ? source.ToLowerInvariant() : source, ignorecasing ? target.ToLowerInvariant() : target), Target = target };
            }
        }

        /// <summary>
        /// 2 x the characters the strings share, counted with repeats, over the sum of their lengths, x 100.
        /// </summary>
        private static double QuickRatio(string source, string target)
        {
            int total = source.Length + target.Length;
            if (total == 0)
            {
                return 100;
            }
            var available = target.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
            int matches = 0;
            foreach (char c in source)
            {
                if (available.TryGetValue(c, out int count) && count > 0)
                {
                    available[c] = count - 1;
                    matches++;
                }
            }
            return 200.0 * matches / total;
        }
    }
}
