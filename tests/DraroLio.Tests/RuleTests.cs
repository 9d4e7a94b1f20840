/*
 * Checks word splitting, bounded-match counting, translation fallback and error location by
 * calling the static helpers directly, with no Office host or server.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DraroLio.Tests
{
    // The rules the jobs rest on, with no host or server.
    public class RuleTests
    {
        [Fact]
        public void Tokenizer_keeps_inner_apostrophes_and_oʻ_gʻ_endings()
        {
            // Outer apostrophes go ("'men'da'" gives "men'da"), an ʻ ending after g stays as in
            // "togʻ", "Soʻz" and "soʻz" stay apart, the second "men'da" is dropped and "12" yields
            // no word.
            Assert.Equal(new List<string> { "men'da", "oʻtdi", "ba", "togʻ", "Soʻz", "soʻz" },
                Tokenizer.UniqueWords("'men'da' oʻtdi' ba' togʻ Soʻz soʻz men'da 12"));
            Assert.Equal("gʻ", Tokenizer.Clean("gʻ"));
            Assert.Equal(string.Empty, Tokenizer.Clean("ʻʻ"));
            Assert.Empty(Tokenizer.UniqueWords(null));
            Assert.True(Tokenizer.HasApostrophe("oʻg'il"));
        }

        [Fact]
        public void Occurrences_count_bounded_matches_only_and_FindWord_inverts_them()
        {
            const string text = "kitob kitoblar kitob, oʻkitob kitob";
            // Trace: "kitob" appears at 0, 6, 15, 24 and 30; 6 fails on the letter after it and 24
            // on the ʻ before it, so 15 and 30 are occurrences 1 and 2.
            Assert.Equal(0, WordDoc.OccurrenceIndex(text, "kitob", 0));
            Assert.Equal(1, WordDoc.OccurrenceIndex(text, "kitob", 15));   // "kitoblar" does not count
            Assert.Equal(2, WordDoc.OccurrenceIndex(text, "kitob", 30));   // nor "oʻkitob"
            Assert.Equal(15, SpellDialog.FindWord(text, "kitob", 1));
            Assert.Equal(30, SpellDialog.FindWord(text, "kitob", 2));
            Assert.Equal(-1, SpellDialog.FindWord(text, "kitob", 3));
            // A non-letter end needs no boundary on that side.
            Assert.Equal(2, SpellDialog.FindWord("ab ,c", " ,", 0));
            // " ," sits at 2 and 5, so 5 is occurrence 1.
            Assert.Equal(1, WordDoc.OccurrenceIndex("ab ,c ,", " ,", 5));
            Assert.Equal(-1, SpellDialog.FindWord("", "a", 0));
        }

        [Fact]
        public void Translations_fall_back_to_Uzbek()
        {
            // L.Lang is set on the type, so the finally restores "uz" for the tests that follow.
            L.Lang = "ru";
            try
            {
                Assert.Equal("Проверить", L.T("Tekshirish"));
                Assert.Equal("no such key", L.T("no such key"));
                Assert.Equal("Версия 2", L.F("Versiya {0}", 2));
                L.Lang = "en";
                Assert.Equal("Check", L.T("Tekshirish"));
                // A pattern whose translation is missing still gets its values.
                Assert.Equal("a 1 b", L.F("a {0} b", 1));
            }
            finally { L.Lang = "uz"; }
        }

        [Fact]
        public void Locate_uses_the_reported_place_then_the_word_and_refuses_a_stale_one()
        {
            var e = new ErrorItem { Word = "kitobb", Start = 3, End = 9 };
            // Start 3 in "Bu kitobb" still holds "kitobb"; in "kitobb bu" it does not, so the word
            // is found again at 0; "Bu kitob" lacks it, hence StaleException.
            Assert.Equal(3, OfficeHost.Locate("Bu kitobb", e));
            Assert.Equal(0, OfficeHost.Locate("kitobb bu", e));
            Assert.Throws<StaleException>(() => OfficeHost.Locate("Bu kitob", e));
        }
    }
}
