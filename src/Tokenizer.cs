using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DraroLio;

public static class Tokenizer
{
    // Word characters: letters plus the Uzbek apostrophes.
    private static readonly Regex WordRe = new Regex(
        @"[\p{L}ʻʼ'‘’`]+", RegexOptions.Compiled);

    /// <summary>
    /// Must contain the same apostrophe characters as the character class in WordRe.
    /// </summary>
    private const string Apos = "ʻʼ'‘’`";

    // List contract:
    //   Order-preserving, first occurrence wins.
    //   Empty/null text -> empty list.
    public static List<string> UniqueWords(string text)
    {
        HashSet<string> seen = new HashSet<string>();
        List<string> list = new List<string>();
        foreach (Match m in WordRe.Matches(text ?? string.Empty))
        {
            // Keep apostrophes glued between letters (men'da) but drop quote
            // characters attached to the ends (o'tdi' -> o'tdi, ba' -> ba).
            string w = Clean(m.Value);
            // The comparison is ordinal and case-sensitive, so "Soʻz" and "soʻz" are both kept.
            if (w.Length > 0 && seen.Add(w)) list.Add(w);
        }
        return list;
    }

    // Leading apostrophes are always dropped; trailing ones are dropped
    // unless they follow o/g (oʻ, gʻ). A lone apostrophe yields empty.
    public static string Clean(string t)
    {
        int f = 0;
        while (f < t.Length && Apos.IndexOf(t[f]) >= 0) f++;
        t = t.Substring(f);
        // Length above 1 keeps "oʻ" intact; "gʻʻ" becomes "gʻ" only if the trailing check fails,
        // and here it stops because 'ʻ' precedes.
        while (t.Length > 1 && Apos.IndexOf(t[t.Length - 1]) >= 0 &&
            "oOgG".IndexOf(t[t.Length - 2]) < 0) t = t.Substring(0, t.Length - 1);
        // Example: "ʻʻ" becomes "ʻ" after the loops, and is then returned as empty.
        return t.Length == 1 && Apos.IndexOf(t[0]) >= 0 ? string.Empty : t;
    }

    public static bool HasApostrophe(string t)
    {
        foreach (char c in t) if (Apos.IndexOf(c) >= 0) return true;
        return false;
    }
}
