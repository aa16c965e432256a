/*
 * Reads the translation JSON into ordinal lookup tables and an ordered list of regexes. Load fills
 * Strings, Rarities and Statuses from flat objects, and Scoped from one object per class name.
 * Patterns come from an array of match/ru pairs. CardText pairs each card's en and ru fields by
 * field name. MatchesPattern and ApplyPattern share one rule: only the first matching pattern
 * counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CampfireCardsRU;

/// <summary>
/// The Russian catalogue. Every key is an exact English string used by Campfire
/// Cards, and interpolated strings are covered by Patterns: an ordered list of
/// regular expressions, of which the first that matches is applied.
/// </summary>
internal sealed class Lang
{
    public string MadeFor = "";
    public readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Dictionary<string, string>> Scoped = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> CardText = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Rarities = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Statuses = new(StringComparer.Ordinal);
    public readonly List<KeyValuePair<Regex, string>> Patterns = new();

    /// <summary>
    /// Counts every entry across all tables. For example, 10 strings, 4 card texts, 2 patterns and
    /// two scoped classes of 3 entries each give 22.
    /// </summary>
    public int Count =>
        Strings.Count + CardText.Count + Rarities.Count + Statuses.Count + ScopedCount + Patterns.Count;

    public bool MatchesPattern(string s)
    {
        for (var i = 0; i < Patterns.Count; i++)
            if (Patterns[i].Key.IsMatch(s)) return true;
        return false;
    }

    /// <summary>
    /// Replace rewrites every match of that one pattern in s, filling $1-style groups from the ru
    /// text. For ^(\d+) cards$ with ru "$1 x", "3 cards" becomes "3 x". With no match, s comes back
    /// unchanged.
    /// </summary>
    public string ApplyPattern(string s)
    {
        for (var i = 0; i < Patterns.Count; i++)
            if (Patterns[i].Key.IsMatch(s))
                return Patterns[i].Key.Replace(s, Patterns[i].Value);
        return s;
    }

    private int ScopedCount
    {
        get
        {
            var n = 0;
            foreach (var kv in Scoped) n += kv.Value.Count;
            return n;
        }
    }

    public static Lang Load(string path)
    {
        var lang = new Lang();
        // A missing file or malformed JSON throws out of Load for the caller to handle. Absent
        // sections are simply skipped.
        var root = JObject.Parse(File.ReadAllText(path));
        lang.MadeFor = (string)root["madeFor"] ?? "";
        Fill(root["strings"] as JObject, lang.Strings);
        Fill(root["rarities"] as JObject, lang.Rarities);
        Fill(root["statuses"] as JObject, lang.Statuses);
        if (root["scoped"] is JObject scoped)
        {
            foreach (var cls in scoped.Properties())
            {
                var part = new Dictionary<string, string>(StringComparer.Ordinal);
                Fill(cls.Value as JObject, part);
                // A class whose entries are all empty or non-string is not added at all.
                if (part.Count > 0) lang.Scoped[cls.Name] = part;
            }
        }
        if (root["patterns"] is JArray patterns)
        {
            foreach (var p in patterns)
            {
                var match = (string)p["match"];
                var ru = (string)p["ru"];
                if (string.IsNullOrEmpty(match) || ru == null) continue;
                // A pattern that is not a valid regex is dropped silently, and the rest still load
                // in their order.
                try { lang.Patterns.Add(new KeyValuePair<Regex, string>(new Regex(match), ru)); }
                catch (ArgumentException) { }
            }
        }
        if (root["cards"] is JObject cards)
        {
            foreach (var card in cards.Properties())
            {
                var en = card.Value["en"] as JObject;
                var ru = card.Value["ru"] as JObject;
                if (en == null || ru == null) continue;
                foreach (var field in en.Properties())
                {
                    var source = (string)field.Value;
                    // A field present in en but absent in ru gives null and is skipped. When two
                    // cards share an English text, the later card's translation wins.
                    var target = (string)ru[field.Name];
                    if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(target))
                        lang.CardText[source] = target;
                }
            }
        }
        return lang;
    }

    private static void Fill(JObject from, Dictionary<string, string> into)
    {
        if (from == null) return;
        foreach (var p in from.Properties())
        {
            // Non-string and empty values are skipped, so an empty translation leaves its English
            // key unmapped.
            if (p.Value.Type != JTokenType.String) continue;
            var v = (string)p.Value;
            if (!string.IsNullOrEmpty(v)) into[p.Name] = v;
        }
    }
}
