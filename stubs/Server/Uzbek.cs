// Stand-in for the add-in's server: Uzbek text rules (words, transliteration, spelling
// through Hunspell with Debian's hunspell-uz dictionary).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace DraroLio.Stubs.Server
{
    public class Token { public int Start, End; public string Word; }

    public static class Uzbek
    {
        const string Apos = "ʻʼ'‘’`";
        static readonly Regex WordRe = new Regex(@"[\p{L}ʻʼ'‘’`]+", RegexOptions.Compiled);

        /// <summary>Runs of letters and apostrophes; apostrophes at the ends dropped but after o and g.</summary>
        public static List<Token> Words(string text)
        {
            var list = new List<Token>();
            foreach (Match m in WordRe.Matches(text ?? ""))
            {
                int s = m.Index, e = m.Index + m.Length;
                while (s < e && Apos.IndexOf(text[s]) >= 0) s++;
                while (e - s > 1 && Apos.IndexOf(text[e - 1]) >= 0 && "oOgG".IndexOf(text[e - 2]) < 0) e--;
                if (e - s == 1 && Apos.IndexOf(text[s]) >= 0) continue;
                if (e > s) list.Add(new Token { Start = s, End = e, Word = text.Substring(s, e - s) });
            }
            return list;
        }

        static bool IsCyr(char c) { return c >= '\u0400' && c <= '\u04FF'; }
        static bool IsLat(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }
        public static bool IsCyrillic(string w) { return w.Any(IsCyr); }
        public static bool IsLatin(string w) { return w.Any(IsLat) && !w.Any(IsCyr); }

        static readonly Dictionary<char, string> ToLat = new Dictionary<char, string>
        {
            {'а',"a"},{'б',"b"},{'в',"v"},{'г',"g"},{'д',"d"},{'ё',"yo"},{'ж',"j"},{'з',"z"},{'и',"i"},{'й',"y"},
            {'к',"k"},{'л',"l"},{'м',"m"},{'н',"n"},{'о',"o"},{'п',"p"},{'р',"r"},{'с',"s"},{'т',"t"},{'у',"u"},
            {'ф',"f"},{'х',"x"},{'ц',"ts"},{'ч',"ch"},{'ш',"sh"},{'щ',"sh"},{'ъ',"ʼ"},{'ы',"i"},{'ь',""},{'э',"e"},
            {'ю',"yu"},{'я',"ya"},{'ў',"oʻ"},{'қ',"q"},{'ғ',"gʻ"},{'ҳ',"h"},
        };
        const string CyrVowels = "аеёиоуўэюя";

        public static string ToLatin(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i], lc = char.ToLowerInvariant(c);
                bool upper = c != lc;
                string t;
                if (lc == 'е')
                {
                    bool start = i == 0 || !char.IsLetter(text[i - 1]);
                    t = start || CyrVowels.IndexOf(char.ToLowerInvariant(text[i - 1])) >= 0 ? "ye" : "e";
                }
                else if (!ToLat.TryGetValue(lc, out t)) { sb.Append(c); continue; }
                if (upper && t.Length > 0)
                {
                    bool allCaps = i + 1 < text.Length && char.IsUpper(text[i + 1]);
                    t = allCaps ? t.ToUpperInvariant() : char.ToUpperInvariant(t[0]) + t.Substring(1);
                }
                sb.Append(t);
            }
            return sb.ToString();
        }

        static readonly Dictionary<string, string> ToCyr = new Dictionary<string, string>
        {
            {"sh","ш"},{"ch","ч"},{"yo","ё"},{"yu","ю"},{"ya","я"},
            {"a","а"},{"b","б"},{"c","ц"},{"d","д"},{"f","ф"},{"g","г"},{"h","ҳ"},{"i","и"},{"j","ж"},{"k","к"},
            {"l","л"},{"m","м"},{"n","н"},{"o","о"},{"p","п"},{"q","қ"},{"r","р"},{"s","с"},{"t","т"},{"u","у"},
            {"v","в"},{"w","в"},{"x","х"},{"y","й"},{"z","з"},
        };

        public static string ToCyrillic(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i], lc = char.ToLowerInvariant(c);
                bool upper = c != lc;
                bool start = i == 0 || !(char.IsLetter(text[i - 1]) || Apos.IndexOf(text[i - 1]) >= 0);
                char next = i + 1 < text.Length ? char.ToLowerInvariant(text[i + 1]) : '\0';
                string t = null;
                int len = 1;
                if ((lc == 'o' || lc == 'g') && Apos.IndexOf(next) >= 0) { t = lc == 'o' ? "ў" : "ғ"; len = 2; }
                else if (lc == 'y' && next == 'e' && start) { t = "е"; len = 2; }
                else if (lc == 'e') t = start ? "э" : "е";
                else if (Apos.IndexOf(c) >= 0 && !start && char.IsLetter(next)) t = "ъ";
                else if (IsLat(c))
                {
                    string two = next == '\0' ? null : "" + lc + next;
                    if (two != null && ToCyr.TryGetValue(two, out t)) len = 2;
                    else t = ToCyr[lc.ToString()];
                }
                if (t == null) { sb.Append(c); continue; }
                sb.Append(upper ? t.ToUpperInvariant() : t);
                i += len - 1;
            }
            return sb.ToString();
        }

        public static string Transliterate(string text, string target)
        {
            return target == "latin" ? ToLatin(text) : ToCyrillic(text);
        }
    }

    /// <summary>Spelling against the Cyrillic hunspell-uz word list; Latin words go through transliteration.</summary>
    public class Speller
    {
        readonly WordList words;
        readonly object gate = new object();

        public Speller(string dicPath) { words = WordList.CreateFromFiles(dicPath); }

        /// <summary>Null when the word is right (or not Uzbek script), else up to five suggestions in its own script.</summary>
        public List<string> Check(string word)
        {
            bool latin = Uzbek.IsLatin(word);
            if (!latin && !Uzbek.IsCyrillic(word)) return null;
            string cyr = latin ? Uzbek.ToCyrillic(word) : word;
            lock (gate)
            {
                if (words.Check(cyr)) return null;
                return words.Suggest(cyr).Take(5).Select(s => latin ? Uzbek.ToLatin(s) : s).ToList();
            }
        }
    }
}
