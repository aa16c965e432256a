using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;

namespace CampfireCardsRU;

/// <summary>
/// The runtime side of the rewrite: every call that Rewriter adds lands here. While translation is
/// not active each method hands back its input, and null always comes back null, since field reads
/// can push null.
/// </summary>
internal static class Tr
{
    public static Lang Lang;
    public static Func<bool> IsOn;

    // Whole texts of methods that could not be rewritten, translated when a label is set to them.
    private static readonly Dictionary<string, string> Whole = new(StringComparer.Ordinal);
    // What the target's code last set on each label, for reading it back.
    private static readonly ConditionalWeakTable<TMP_Text, string> Set = new();

    // IsOn is called at every lookup, so a change of language shows on the next text.
    public static bool Active => Lang != null && IsOn();

    public static int WholeCount => Whole.Count;

    public static void AddWhole(string en, string ru) => Whole[en] = ru;

    public static string S(string s)
    {
        if (s == null || !Active) return s;
        return Lang.Strings.TryGetValue(s, out var ru) ? ru : Lang.ApplyPattern(s);
    }

    public static string S2(string s, string scope)
    {
        if (s == null || !Active) return s;
        return Lang.Scoped.TryGetValue(scope, out var part) && part.TryGetValue(s, out var ru) ? ru : S(s);
    }

    public static string Card(string s) => s != null && Active && Lang.CardText.TryGetValue(s, out var ru) ? ru : s;

    public static string Rarity(string s) => s != null && Active && Lang.Rarities.TryGetValue(s, out var ru) ? ru : s;

    public static string Status(string s) => s != null && Active && Lang.Statuses.TryGetValue(s, out var ru) ? ru : s;

    /// <summary>A translated copy: the target's own table is never changed.</summary>
    public static string[] Arr(string[] a)
    {
        if (a == null || !Active) return a;
        var copy = new string[a.Length];
        for (var i = 0; i < a.Length; i++) copy[i] = S(a[i]);
        return copy;
    }

    public static void SetText(TMP_Text t, string s)
    {
        if (s != null && Active && Whole.TryGetValue(s, out var ru))
        {
            Set.Remove(t);
            Set.Add(t, s);
            t.text = ru;
            return;
        }
        t.text = s;
    }

    /// <summary>While the label still shows the translation of what the target's code set, the code
    /// reads back its own text, so its logic sees English.</summary>
    public static string GetText(TMP_Text t)
    {
        var shown = t.text;
        if (shown != null && Active && Set.TryGetValue(t, out var s) && Whole.TryGetValue(s, out var ru)
            && ru == shown) return s;
        return shown;
    }
}
