using System;
using System.Collections.Generic;
using System.Linq;
using DraroLio.Stubs.Server;
using Xunit;

namespace DraroLio.Tests
{
    // The add-in's client side against the running server stand-in.
    public class ApiClientTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this constructor resets the shared static
        /// settings before every test.
        /// </summary>
        public ApiClientTests() { Env.Reset(); }

        [Fact]
        public void CheckBatch_splits_into_chunks_and_keeps_one_list_a_text_in_order()
        {
            // 2001 texts go out in two requests (2000 items at most in one).
            var texts = Enumerable.Range(0, 2001).Select(i => i == 1 ? "Bu kitobb" : i == 2000 ? "shaharr yaxshi" : "Bu kitob").ToList();
            int words;
            // The ignored-word list "xyz" matches nothing in these texts, so every misspelling is
            // reported.
            var result = new ApiClient().CheckBatch(texts, new[] { "xyz" }, out words);
            Assert.Equal(2001, result.Count);
            // Every one of the 2001 texts holds two words, so the total counted over both requests
            // is 2001 × 2 = 4002.
            Assert.Equal(4002, words);
            Assert.Equal("kitobb", result[1].Single().Word);
            Assert.Contains("kitob", result[1][0].Suggestions);
            // Start is a character offset within its own text: "Bu " is three characters long, so
            // "kitobb" starts at 3.
            Assert.Equal(3, result[1][0].Start);
            Assert.Equal("shaharr", result[2000].Single().Word);
            Assert.Empty(result[0]);
            // An ignored word is never flagged.
            Assert.Empty(new ApiClient().CheckBatch(new[] { "Bu kitobb" }, new[] { "KITOBB" }, out words)[0]);
        }

        [Fact]
        public void TransliterateBatch_both_ways()
        {
            var api = new ApiClient();
            // Latin "oʻ" becomes ў and a word-initial "e" becomes э, while "e" inside a word stays
            // е.
            Assert.Equal(new List<string> { "Ўзбекистон гўзал шаҳар", "эрталаб" }, api.TransliterateBatch(new[] { "Oʻzbekiston goʻzal shahar", "ertalab" }, "cyrillic"));
            Assert.Equal(new List<string> { "Yozda choy" }, api.TransliterateBatch(new[] { "Ёзда чой" }, "latin"));
            // A text over 50000 characters comes back whole.
            var longText = api.TransliterateBatch(new[] { string.Concat(Enumerable.Repeat("ertalab ", 7500)) }, "cyrillic").Single();
            // 7500 copies of the eight-character "ertalab " make 60000 characters, and the
            // Cyrillic word has the same length, so an equal length shows nothing was cut at
            // 50000.
            Assert.Equal(60000, longText.Length);
            Assert.EndsWith("эрталаб ", longText);
        }

        [Fact]
        public void Translate_batches_by_its_own_limits_and_keeps_the_order()
        {
            // Translation needs a sign-in; the errors test below shows the 401 returned without
            // one.
            Env.SignIn();
            // Sixty numbered texts and a different last one let the asserts check a middle
            // position and the end once the client has split the list by its own limits.
            var texts = Enumerable.Range(0, 61).Select(i => i == 60 ? "Bu kitob" : "salom " + i).ToList();
            var result = new ApiClient().Translate(texts, "en");
            Assert.Equal(61, result.Count);
            Assert.Equal("hello 7", result[7]);
            Assert.Equal("This book", result[60]);
        }

        [Fact]
        public void Login_then_Me_and_the_usage_headers()
        {
            var api = new ApiClient();
            var user = api.Login("trial@example.com", "trial123");
            Assert.Equal("trial", user["plan"]);
            var me = api.Me();
            Assert.Equal("trial@example.com", me["email"]);
            // These values are read after Me; 10000000 is the user limit Env gives the shared
            // server.
            Assert.Equal("trial", api.Plan);
            Assert.Equal(7, api.DaysLeft);
            Assert.NotNull(api.WordsUsed);
            Assert.Equal(10000000, api.WordsLimit);
        }

        [Fact]
        public void Errors_become_ApiException_with_status_message_and_detail()
        {
            // A string detail.
            var e = Assert.Throws<ApiException>(() => new ApiClient().Translate(new[] { "salom" }, "en"));
            // Without a sign-in the server answers 401 with a plain string, so Detail stays null.
            Assert.Equal(401, e.Status);
            Assert.Equal("Tarjima uchun hisobingizga kiring.", e.Message);
            Assert.Null(e.Detail);
            // An object detail.
            using (var tight = new SpellServer { GuestLimit = 1 }.Start())
            {
                // This server allows a guest one word, so the two-word text goes over the quota.
                Settings.OverrideServerUrl = tight.Url;
                int words;
                e = Assert.Throws<ApiException>(() => new ApiClient().CheckBatch(new[] { "Bu kitob" }, null, out words));
                Assert.True(e.IsQuota);
                Assert.Equal("limit", Core.Code(e));
                // The detail object reports a guest as not registered, which a caller can use to
                // offer a sign-in.
                Assert.Equal(false, e.Detail["registered"]);
                Assert.StartsWith("Bugungi soʻz limiti tugadi", e.Message);
            }
            // Nobody listening.
            Settings.OverrideServerUrl = "http://127.0.0.1:9";
            e = Assert.Throws<ApiException>(() => new ApiClient().Me());
            Assert.True(e.IsNetwork);
            // Nothing listens on port 9, so the call fails at the network level and the message
            // names the address.
            Assert.Contains("127.0.0.1:9", e.Message);
            // The override is static and would otherwise carry over into later tests.
            Env.Reset();
        }
    }
}
