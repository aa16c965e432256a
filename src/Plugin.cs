/*
 * Serves as the BepInEx entry point. Awake binds the Language and Font settings, then loads
 * ru.json from the plugin's own folder. It hands the catalogue and the IsOn check to Tr, rewrites
 * the target assembly's display code and installs the font patch. It stops early, patching
 * nothing, if the file cannot be read or the target plugin has no instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CampfireCardsRU;

/// <summary>
/// These are the values of the Language setting; IsOn maps them to on or off.
/// </summary>
public enum Mode { Auto, Always, Off }

/// <summary>
/// These are the values of the Font setting, which Fonts.Pick reads.
/// </summary>
public enum FontChoice { Auto, Game, Mod }

[BepInPlugin(Id, Name, Version)]
[BepInDependency(TargetId, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(Fonts.RtlcId, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "galteto.campfirecards.ru";
    public const string Name = "Campfire Cards RU";
    public const string Version = "1.0.0";
    public const string TargetId = "selremex.campfirecards";

    internal static ManualLogSource Log;
    internal static ConfigEntry<Mode> Language;
    internal static ConfigEntry<FontChoice> Font;

    private void Awake()
    {
        Log = Logger;
        Language = Config.Bind("General", "Language", Mode.Auto,
            "Auto: карты на русском, когда сама игра на русском. Always: на русском всегда. "
            + "Off: оригинальный английский. (Auto: Russian when the game is set to Russian. "
            + "Always: always Russian. Off: the mod's own English.)");
        Font = Config.Bind("General", "Font", FontChoice.Auto,
            "Шрифт русского текста. Auto: шрифт из папки font рядом с этим модом (Darumadrop One "
            + "с кириллицей; файл можно заменить своим .ttf или .otf). Если установлен мод PEAK "
            + "Russian Translation, берется его шрифт. Game: шрифт игры. Mod: не трогать шрифт "
            + "Campfire Cards. (Font for Russian text. Auto: the font in this mod's font folder, "
            + "a Cyrillic Darumadrop One; replace the file with any .ttf/.otf. With the PEAK "
            + "Russian Translation mod installed, its font is used. Game: the game's font. Mod: "
            + "leave the Campfire Cards font alone.)");

        var dir = Path.GetDirectoryName(Info.Location) ?? "";
        var file = Path.Combine(dir, "ru.json");
        Lang lang;
        // The file is loaded before any patch, so a read or parse failure leaves the target
        // completely unpatched.
        try { lang = Lang.Load(file); }
        catch (Exception e)
        {
            Logger.LogError("Translation file could not be read (" + file + "): " + e.Message
                + ". Campfire Cards stays in English.");
            return;
        }

        if (!Chainloader.PluginInfos.TryGetValue(TargetId, out var target) || target.Instance == null)
        {
            Logger.LogWarning("Campfire Cards is not loaded; nothing to translate.");
            return;
        }

        // Both are set before patching begins, so the rewritten code finds the catalogue and the
        // switch in place.
        Tr.Lang = lang;
        Tr.IsOn = IsOn;
        var targetVersion = target.Metadata.Version.ToString();
        var assembly = target.Instance.GetType().Assembly;
        // Only the rewrite is timed; the font patch falls outside the measured span.
        var watch = Stopwatch.StartNew();
        var harmony = new Harmony(Id);
        var r = Rewriter.Apply(harmony, assembly, lang, m => Logger.LogWarning(m));
        watch.Stop();
        // A font failure is logged and does not undo the text patches already applied.
        try { Fonts.Install(harmony, assembly, dir); }
        catch (Exception e) { Logger.LogWarning("Font support is off: " + e.Message); }
        Logger.LogInfo(
            $"Russian translation {Version} for Campfire Cards {targetVersion}: {lang.Count} texts, "
            + $"{r.Methods} display methods rewritten ({r.Literals} literals, {r.Fields} table reads, "
            + $"{r.Calls} calls) in {watch.ElapsedMilliseconds} ms, {r.Failed} skipped. "
            + "Display text only: cards, rules, saves and network are untouched.");
        // The notice appears only when madeFor is non-empty and differs from the loaded target
        // version.
        if (!string.IsNullOrEmpty(lang.MadeFor) && lang.MadeFor != targetVersion)
            Logger.LogInfo("The translation was written for Campfire Cards " + lang.MadeFor
                + "; texts added or changed in " + targetVersion + " stay in English.");
    }

    /// <summary>
    /// The setting is read on every call, so a change is seen at the next call. Auto follows the
    /// game's current language.
    /// </summary>
    private static bool IsOn()
    {
        switch (Language.Value)
        {
            case Mode.Always: return true;
            case Mode.Off: return false;
            default: return LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;
        }
    }
}
