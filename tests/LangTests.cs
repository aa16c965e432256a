/*
 * Checks Lang.Load against small catalogues written to temp files: which sections it reads, which
 * entries and classes it drops, and which entry wins when two apply.
 */
using CampfireCardsRU;
using Xunit;

namespace Tests;

public class LangTests
{
    /// <summary>
    /// The file is deleted as soon as Load returns, so the loaded Lang cannot depend on the file
    /// still being there.
    /// </summary>
    private static Lang Load(string json)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, json);
        try { return Lang.Load(file); }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Reads_every_section_and_counts_them()
    {
        var lang = Load("""
        {
          "madeFor": "1.2.0",
          "strings": { "Camp": "Лагерь" },
          "rarities": { "Rare": "Редкая" },
          "statuses": { "Burning": "Горит" },
          "scoped": { "A.Screen": { "Rest": "Привал", "Go": "Идти" } },
          "patterns": [ { "match": "^Round (\\d+)$", "ru": "Раунд $1" } ],
          "cards": { "ember": { "en": { "Name": "Ember", "Flavor": "Warm" }, "ru": { "Name": "Уголь", "Flavor": "Тепло" } } }
        }
        """);
        Assert.Equal("1.2.0", lang.MadeFor);
        Assert.Equal("Лагерь", lang.Strings["Camp"]);
        Assert.Equal("Редкая", lang.Rarities["Rare"]);
        Assert.Equal("Горит", lang.Statuses["Burning"]);
        Assert.Equal("Идти", lang.Scoped["A.Screen"]["Go"]);
        Assert.Equal("Раунд 7", lang.ApplyPattern("Round 7"));
        // Card texts are keyed by their English text, not by card id.
        Assert.Equal("Тепло", lang.CardText["Warm"]);
        // 1 string, 1 rarity, 1 status, 2 scoped, 1 pattern and 2 card texts (Name and Flavor)
        // give 8.
        Assert.Equal(8, lang.Count);
    }

    [Fact]
    public void Skips_unusable_entries_and_drops_empty_classes_and_bad_regexes()
    {
        var lang = Load("""
        {
          "strings": { "A": "А", "Number": 5, "Empty": "", "Object": {} },
          "scoped": { "Kept": { "B": "Б" }, "Dropped": { "C": "", "D": 1 } },
          "patterns": [
            { "match": "(", "ru": "broken" },
            { "match": "^NoRu$" },
            { "match": "^Blank$", "ru": "" },
            { "match": "^X$", "ru": "Икс" }
          ],
          "cards": { "c": { "en": { "Name": "Card", "Flavor": "Text" }, "ru": { "Name": "Карта", "Flavor": "" } } }
        }
        """);
        // Only non-empty string values are kept, so the number, the empty string and the object
        // are all skipped.
        Assert.Equal(new[] { "A" }, lang.Strings.Keys);
        // The class whose entries were all unusable is removed entirely.
        Assert.Equal(new[] { "Kept" }, lang.Scoped.Keys);
        // The invalid regex and the pattern without "ru" are dropped, but a pattern with an empty
        // "ru" is kept.
        Assert.Equal(new[] { "^Blank$", "^X$" }, lang.Patterns.Select(p => p.Key.ToString()));
        Assert.Equal("", lang.ApplyPattern("Blank"));
        // Only the card field with an empty Russian text is skipped; its Name is still kept.
        Assert.Equal(new[] { "Card" }, lang.CardText.Keys);
    }

    [Fact]
    public void Later_card_wins_and_first_matching_pattern_applies()
    {
        var lang = Load("""
        {
          "patterns": [ { "match": "^Round", "ru": "Раунд" }, { "match": "^Round 1$", "ru": "Первый" } ],
          "cards": {
            "a": { "en": { "Name": "Torch" }, "ru": { "Name": "Факел" } },
            "b": { "en": { "Name": "Torch" }, "ru": { "Name": "Светоч" } }
          }
        }
        """);
        // The first pattern matches and replaces only "Round", which leaves " 1" in place and
        // gives "Раунд 1".
        Assert.Equal("Раунд 1", lang.ApplyPattern("Round 1"));
        // Both cards share the English "Torch", so the later card overwrites the earlier one.
        Assert.Equal("Светоч", lang.CardText["Torch"]);
    }
}
