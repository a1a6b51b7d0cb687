/*
 * Checks text helpers, collection helpers, LRUCache, configuration path rules and fuzzy ratios,
 * with no desktop fixture. Key comparison is expected to ignore case, whitespace, hyphens and
 * Unicode composition. The cache test also runs the indexer and Add from two threads. The path
 * test shows that a name outside the user's local application data folder falls back to the
 * folder's default file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Voice.ActionEngine.WindowManagement;
using Evritra.Voice.FuzzyMatching;
using Evritra.Voice.FuzzyMatching.Extensions;
using Evritra.Voice.Utilities.Collections;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    public class TextAndCacheTests
    {
        [Fact]
        public void KeysMatchIgnoringCaseWhitespaceAndComposition()
        {
            // Case, repeated spaces and line breaks are ignored, and a precomposed é equals e plus
            // a combining acute. Null is equivalent only to null, not to a blank string.
            Assert.True(Extensions.AreEquivalent("Open  Mail\r\n", "openmail"));
            Assert.True(Extensions.AreEquivalent("caf\u00e9", "cafe\u0301"));
            Assert.True(Extensions.AreEquivalent(null, null));
            Assert.False(Extensions.AreEquivalent(null, " "));
            Assert.Equal("openmail", "Open Mail".KeyNormalize());
            // é is encoded as its two UTF-8 bytes, while the spaces, & and ? are left as they are.
            Assert.Equal("caf%C3%A9 & ?", "café & ?".UrlEncodeUTF8());
            Assert.True("Hello World".ContainsIgnoreCase("WORLD"));
            Assert.False("Hello World".ContainsIgnoreCase("planet"));

            // KeyComparer also drops hyphens and spaces and orders other keys alphabetically, so a
            // HashSet built with it keeps one of the two spellings.
            var comparer = new KeyComparer();
            Assert.True(comparer.Equals("Note-Pad", "notepad"));
            Assert.Equal(0, comparer.Compare("A b", "ab"));
            Assert.True(comparer.Compare("alpha", "beta") < 0);
            Assert.Single(new HashSet<string>(new[] { "Note-Pad", "notepad" }, comparer));
        }

        [Fact]
        public void CollectionHelpersKeepExistingEntriesAndRefuseNull()
        {
            var target = new Dictionary<string, int> { { "a", 1 } };
            // On a key clash the existing value is kept, so "a" stays 1, and new keys such as "b"
            // are added.
            target.AddRange(new Dictionary<string, int> { { "a", 2 }, { "b", 3 } });
            Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 3 } }, target);
            Assert.Throws<ArgumentNullException>(() => target.AddRange(null));

            // As an extension method, IsNullOrEmpty accepts a null receiver.
            Assert.True(((int[])null).IsNullOrEmpty());
            Assert.True(new int[0].IsNullOrEmpty());
            Assert.False(new[] { 1 }.IsNullOrEmpty());
        }

        [Fact]
        public void CacheEvictsTheLeastRecentlyUsedEntry()
        {
            // The capacity is 2. Reading "a" makes it the most recent, so setting "c" through the
            // indexer evicts "b".
            var cache = new LRUCache<string, int>(2);
            cache.Add("a", 1);
            cache.Add("b", 2);
            Assert.Equal(1, cache.Get("a"));
            cache["c"] = 3;

            Assert.False(cache.TryGetValue("b", out _));
            // Get returns the default 0 for a missing key, while the indexer throws
            // KeyNotFoundException. Null keys throw on both get and set.
            Assert.Equal(0, cache.Get("b"));
            Assert.True(cache.TryGetValue("a", out int a) && a == 1);
            // Add on an existing key replaces its value instead of throwing.
            cache.Add("c", 30);
            Assert.Equal(30, cache["c"]);
            Assert.Throws<KeyNotFoundException>(() => cache["b"]);
            Assert.Throws<ArgumentNullException>(() => cache[null]);
            Assert.Throws<ArgumentNullException>(() => cache[null] = 1);

            // The indexer and Add, used from two threads, keep the list and map consistent.
            Task.WaitAll(
                Task.Run(() => { for (int i = 0; i < 200000; i++) _ = cache[i % 2 == 0 ? "a" : "c"]; }),
                Task.Run(() => { for (int i = 0; i < 200000; i++) cache.Add(i % 2 == 0 ? "a" : "c", i); }));
            // Only "a" and "c" were used and the capacity is 2, so both must still be present
            // after the concurrent run.
            Assert.True(cache.TryGetValue("a", out _) && cache.TryGetValue("c", out _));
        }

        [Fact]
        public void SettingsFilesGoUnderTheUsersApplicationData()
        {
            var files = ConfigurationFileManager.Instance;
            string root = ConfigurationFileManager.WindowManagementPath;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Pathnames go under WindowManagementPath in a subfolder per kind, with a .json
            // extension. The subfolder is created.
            string named = files.CreatePathname("work", ConfigurationFileManager.WindowManagementFolders.Layouts);
            Assert.Equal(Path.Combine(root, "Layouts", "work.json"), named);
            Assert.True(Directory.Exists(Path.GetDirectoryName(named)));
            // A null name gets the folder's default file name.
            Assert.Equal(Path.Combine(root, "Alias", "alias.json"), files.CreatePathname(null, ConfigurationFileManager.WindowManagementFolders.Alias));
            // A path outside local application data falls back to layouts.json. That includes a
            // sibling folder whose name only begins the same way. A path inside keeps its folder
            // but gets the .json extension.
            Assert.Equal(Path.Combine(root, "Layouts", "layouts.json"), files.CreatePathname("/etc/evil.txt", ConfigurationFileManager.WindowManagementFolders.Layouts));
            Assert.Equal(Path.Combine(root, "Layouts", "layouts.json"),
                files.CreatePathname(Path.Combine(local + "-other", "evritra-test", "mine.txt"), ConfigurationFileManager.WindowManagementFolders.Layouts));
            Assert.Equal(Path.Combine(local, "evritra-test", "mine.json"),
                files.CreatePathname(Path.Combine(local, "evritra-test", "mine.txt"), ConfigurationFileManager.WindowManagementFolders.Layouts));
        }

        [Fact]
        public void FuzzyRatiosScoreSharedCharactersAndWords()
        {
            // QuickRatio counts shared characters whatever their order: abcd and bcde share 3, so
            // 2×3 over 8 characters gives 75. The last argument turns on case folding, which is
            // why ABC scores 100 against cab with it and 0 against abc without it.
            Assert.Equal(75, FuzzyCompare.Ratio("abcd", "bcde", RatioMethod.QuickRatio, false).Ratio);
            Assert.Equal(100, FuzzyCompare.Ratio("ABC", "cab", RatioMethod.QuickRatio, true).Ratio);
            Assert.Equal(0, FuzzyCompare.Ratio("ABC", "abc", RatioMethod.QuickRatio, false).Ratio);
            // TokenSortRatio sorts the words first, so swapped word order scores 100.
            Assert.Equal(100, FuzzyCompare.Ratio("paint net", "Net Paint", RatioMethod.TokenSortRatio, true).Ratio);
            // ShingleFilter(n) yields each run of n adjacent words, and a doubled space yields no
            // empty word.
            Assert.Equal(new[] { "visual", "studio", "code" }, "visual  studio code".ShingleFilter(1).ToArray());
            Assert.Equal(new[] { "visual studio", "studio code" }, "visual studio code".ShingleFilter(2).ToArray());
        }
    }
}
