/*
 * Tests Tr's lookup order, its handling of null and of the off state, and whole-text labels
 * against a small Lang. xUnit builds a new instance for each test and disposes it afterwards,
 * which puts back the shared Lang and switch.
 */
using System.Text.RegularExpressions;
using CampfireCardsRU;
using TMPro;
using Xunit;

namespace Tests;

public class TrTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these save the started mod's values
    /// before they are replaced.
    /// </summary>
    private readonly Lang _savedLang = Tr.Lang;
    private readonly Func<bool> _savedIsOn = Tr.IsOn;
    private bool _on = true;

    public TrTests()
    {
        var lang = new Lang();
        lang.Strings["Camp"] = "Лагерь";
        lang.Strings["Round 1"] = "Первый раунд";
        lang.Scoped["Screen"] = new() { ["Camp"] = "Стоянка" };
        lang.Patterns.Add(new(new Regex(@"^Round (\d+)$"), "Раунд $1"));
        Tr.Lang = lang;
        // The switch reads _on at every call, so a test can turn translation off partway through.
        Tr.IsOn = () => _on;
    }

    // The started mod shares Tr with these tests.
    public void Dispose()
    {
        Tr.Lang = _savedLang;
        Tr.IsOn = _savedIsOn;
    }

    [Fact]
    public void Scoped_beats_global_and_strings_beat_patterns()
    {
        // The entry scoped to "Screen" wins there, while any other scope falls back to the global
        // entry.
        Assert.Equal("Стоянка", Tr.S2("Camp", "Screen"));
        Assert.Equal("Лагерь", Tr.S2("Camp", "Other"));
        // The exact string "Round 1" beats the pattern, while "Round 2" has no entry and goes
        // through the pattern.
        Assert.Equal("Первый раунд", Tr.S("Round 1"));
        Assert.Equal("Раунд 2", Tr.S("Round 2"));
    }

    [Fact]
    public void Null_passes_and_input_is_unchanged_while_off()
    {
        Assert.Null(Tr.S(null));
        Assert.Null(Tr.S2(null, "Screen"));
        Assert.Null(Tr.Card(null));
        Assert.Null(Tr.Arr(null));
        _on = false;
        Assert.Equal("Camp", Tr.S("Camp"));
        Assert.Equal("Camp", Tr.S2("Camp", "Screen"));
        var table = new[] { "Camp" };
        Assert.Same(table, Tr.Arr(table));
    }

    [Fact]
    public void Whole_texts_show_translated_and_read_back_as_set()
    {
        var before = Tr.WholeCount;
        Tr.AddWhole("Tip: rest", "Совет: отдохни");
        Tr.AddWhole("Tip: rest", "Совет: отдохни");
        // Adding the same text twice counts it only once.
        Assert.Equal(before + 1, Tr.WholeCount);
        var label = new TMP_Text();
        Tr.SetText(label, "Tip: rest");
        Assert.Equal("Совет: отдохни", label.text);
        // Reading back gives the English that was set while the label shows Russian, but it gives
        // the label's own text once something else has changed it.
        Assert.Equal("Tip: rest", Tr.GetText(label));
        label.text = "Changed elsewhere";
        Assert.Equal("Changed elsewhere", Tr.GetText(label));
        _on = false;
        Tr.SetText(label, "Tip: rest");
        Assert.Equal("Tip: rest", label.text);
    }
}
