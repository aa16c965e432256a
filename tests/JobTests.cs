/*
 * Starts the example mod once and checks what it logs, the label texts Program.Show returns, the
 * language and font settings, and the fallback for a method that cannot be rewritten. Harmony
 * patches stay for the whole process, so the start sits in a static field that every test touches
 * first with `_ = Started.Log`. Settings and the game language are static and shared, so each test
 * that changes them restores them in a finally block. Capture catches the logger's console output.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using CampfireCards.Cards;
using CampfireCards.Core;
using CampfireCards.Ui;
using CampfireCardsRU;
using Example;
using HarmonyLib;
using Xunit;
using static LocalizedText.Language;

// The mod's state is static, as in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The mod started once, as the example starts it: Harmony's patches last for the process.</summary>
public static class Started
{
    /// <summary>
    /// A static initializer runs only once, on the first access to Started, so Program.Start is
    /// never repeated whatever order the tests run in.
    /// </summary>
    public static readonly string Log = Capture(() => Program.Start(false));

    /// <summary>
    /// Output is redirected only while the action runs. The finally block restores the old writer
    /// even if the action throws, so a failing assertion inside the action does not silence later
    /// tests.
    /// </summary>
    public static string Capture(Action action)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    public static string[] Show(LocalizedText.Language language)
    {
        _ = Log;
        // Reading Log first ensures the patches exist before labels are built; the texts come back
        // in label order, which the index ranges below depend on.
        return Program.Show(language).Labels.Select(l => l.text).ToArray();
    }
}

public class JobTests
{
    [Fact]
    public void Start_rewrites_the_target_and_logs_one_summary()
    {
        // The elapsed time varies, so the summary is checked in two pieces around the
        // milliseconds.
        Assert.Contains("[Info: Campfire Cards RU] Russian translation 1.0.0 for Campfire Cards 1.2.0: 22 texts, "
            + "3 display methods rewritten (3 literals, 6 table reads, 6 calls) in ", Started.Log);
        Assert.Contains(" ms, 1 skipped.", Started.Log);
        // No line containing this phrase may be logged on a normal start.
        Assert.DoesNotContain("was written for", Started.Log);
    }

    [Fact]
    public void Start_without_catalogue_or_target_patches_nothing()
    {
        _ = Started.Log;
        // The two Load calls below must leave this count unchanged, as checked at the end.
        var patched = Harmony.GetAllPatchedMethods().Count();
        var empty = Directory.CreateTempSubdirectory().FullName;
        var noCatalogue = Started.Capture(() =>
            Program.Load(typeof(CampfireCardsRU.Plugin), Path.Combine(empty, "CampfireCardsRU.dll")));
        // Removing the target's registration makes it look unloaded; the finally block puts it
        // back because the other tests need it.
        Chainloader.PluginInfos.Remove(CampfireCardsRU.Plugin.TargetId, out var target);
        string noTarget;
        try { noTarget = Started.Capture(() => Program.Load(typeof(CampfireCardsRU.Plugin))); }
        finally { Chainloader.PluginInfos[CampfireCardsRU.Plugin.TargetId] = target; }
        Assert.StartsWith("[Error: Campfire Cards RU] Translation file could not be read", noCatalogue);
        Assert.Equal("[Warning: Campfire Cards RU] Campfire Cards is not loaded; nothing to translate.",
            noTarget.Trim());
        Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Language_setting_and_game_language_are_read_at_every_text()
    {
        // With the Auto setting and English as the game language, every label keeps its English
        // text.
        Assert.Equal(new[] { "Camp", "Round 3", "Rest", "Ember Heart", "Heal 2 each night", "Lose 1 food",
            "It never quite goes out.", "Pine Torch", "Rare", "Burning", "Warmth", "Normal", "Sound: off" },
            Started.Show(English));
        Assert.Equal("Лагерь", Started.Show(Russian)[0]);
        try
        {
            // Always gives Russian even when the game is English, and Off keeps English even when
            // the game is Russian; the finally block restores Auto.
            CampfireCardsRU.Plugin.Language.Value = Mode.Always;
            Assert.Equal("Лагерь", Started.Show(English)[0]);
            CampfireCardsRU.Plugin.Language.Value = Mode.Off;
            Assert.Equal("Camp", Started.Show(Russian)[0]);
        }
        finally { CampfireCardsRU.Plugin.Language.Value = Mode.Auto; }
    }

    [Fact]
    public void Literals_patterns_and_the_screens_scoped_entry_are_translated()
    {
        // "Rest" also has a global entry, and sits in a lambda's compiler-made class.
        Assert.Equal(new[] { "Лагерь", "Раунд 3", "Привал" }, Started.Show(Russian)[..3]);
    }

    [Fact]
    public void Card_texts_are_translated_but_the_run_log_keeps_English()
    {
        Assert.Equal(new[] { "Сердце углей", "Лечит 2 каждую ночь", "Теряешь 1 еду", "Оно так и не гаснет.",
            "Сосновый факел" }, Started.Show(Russian)[3..8]);
        // Translation happens only where text is displayed, so the game's own run log still holds
        // English.
        Assert.Equal("Drew Ember Heart", Deck.RunLog[^1]);
    }

    [Fact]
    public void Rarity_and_status_names_are_translated()
    {
        Assert.Equal(new[] { "Редкая", "Горит" }, Started.Show(Russian)[8..10]);
    }

    [Fact]
    public void Display_fields_and_phrase_tables_are_translated_and_the_table_is_kept()
    {
        var russian = Started.Show(Russian);
        Assert.Equal(new[] { "Тепло", "Обычно" }, russian[10..12]);
        // The shown tier name is Russian, yet the array the game holds still reads "Normal".
        Assert.Equal("Normal", DifficultyScale.TierNames[1]);
    }

    [Fact]
    public void A_label_read_back_gives_the_code_its_own_text()
    {
        // The toggle flips only when its label reads back as the English it set.
        Assert.Equal("Звук: выкл", Started.Show(Russian)[12]);
    }

    [Fact]
    public void A_method_that_cannot_be_rewritten_is_named_and_its_texts_translated_when_shown()
    {
        Assert.Contains("[Warning: Campfire Cards RU] CampfireCards.Ui.Hints::Sound could not be rewritten", Started.Log);
        // The 2 counts the messages of the method that could not be rewritten; the label at index
        // 12 still starts with the translated prefix.
        Assert.Contains("2 of its messages will be translated when shown instead.", Started.Log);
        Assert.StartsWith("Звук: ", Started.Show(Russian)[12]);
    }

    [Fact]
    public void Auto_font_takes_the_companion_then_the_font_folder_then_the_game_font()
    {
        _ = Started.Log;
        // The font folder is looked for beside the assembly that contains Fonts.
        var folder = Path.Combine(Path.GetDirectoryName(typeof(Fonts).Assembly.Location)!, "font");
        LocalizedText.CURRENT_LANGUAGE = Russian;
        try
        {
            var log = Started.Capture(() =>
            {
                // Loading the companion plug-in registers it, so Auto picks its font first. The
                // second, identical read checks that repeated use does not log again.
                Program.Load(typeof(CompanionFont.Plugin));
                Assert.Equal("companion font", UiKit.Font.name);
                Assert.Equal("companion font", UiKit.Font.name);
                // With the companion gone and a font file present, Auto falls back to the folder.
                // The font's name comes from the file name, "Cyrillic".
                Chainloader.PluginInfos.Remove(Fonts.RtlcId);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "Cyrillic.ttf"), new byte[] { 0, 1, 0, 0, 0, 12 });
                // The folder is read only once per process, so the cached result is cleared before
                // each new check.
                ForgetOwnFont();
                Assert.Equal("Cyrillic", UiKit.Font.name);
                Directory.Delete(folder, true);
                ForgetOwnFont();
                Assert.Equal("game default font", UiKit.Font.name);
            });
            // Logged when the source changes, not at every call.
            Assert.Equal(3, log.Split('\n').Count(l => l.Contains("Font for Russian text")));
        }
        finally
        {
            // Removes any companion registration and folder left behind when an assertion fails
            // partway, so later tests see the usual fallback.
            Chainloader.PluginInfos.Remove(Fonts.RtlcId);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            ForgetOwnFont();
        }
    }

    [Fact]
    public void Game_and_Mod_fonts_and_the_targets_own_font_while_off()
    {
        _ = Started.Log;
        try
        {
            LocalizedText.CURRENT_LANGUAGE = Russian;
            // Game gives the game's default font and Mod gives the target's own font. With Auto
            // and the game in English, the target's own font stays.
            CampfireCardsRU.Plugin.Font.Value = FontChoice.Game;
            Assert.Equal("game default font", UiKit.Font.name);
            CampfireCardsRU.Plugin.Font.Value = FontChoice.Mod;
            Assert.Equal("target's own font", UiKit.Font.name);
            CampfireCardsRU.Plugin.Font.Value = FontChoice.Auto;
            LocalizedText.CURRENT_LANGUAGE = English;
            Assert.Equal("target's own font", UiKit.Font.name);
        }
        finally { CampfireCardsRU.Plugin.Font.Value = FontChoice.Auto; }
    }

    // The font folder is read once per process; these tests read it again.
    private static void ForgetOwnFont()
    {
        // Reflection resets the private static cache; the field names must match those in Fonts or
        // GetField returns null and the test fails.
        typeof(Fonts).GetField("_ownTried", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        typeof(Fonts).GetField("_own", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
