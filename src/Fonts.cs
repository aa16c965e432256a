/*
 * Chooses the font asset for translated text and swaps it in through a Harmony prefix on the
 * target plugin's UiKit.Font getter. Install records the plugin folder and patches the getter.
 * Each getter call then runs FontPrefix, which asks Pick for a font and, when it gets one, returns
 * it in place of the original result. Depending on the setting, Pick tries the RtlcId plugin's
 * public static font, then a font built once from the font folder, then the game's TMP default
 * font. The built font, and whether building was already tried, are cached in static fields for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace CampfireCardsRU;

internal static class Fonts
{
    // PEAK Russian Translation installs its own font replacer.
    public const string RtlcId = "ru.RTLC.fontreplacer";

    /// <summary>
    /// Install sets this before patching; while it is null, Own combines an empty string and looks
    /// for a relative font folder.
    /// </summary>
    private static string _pluginDir;
    private static TMP_FontAsset _own;
    /// <summary>
    /// This is set before loading starts, so a failed or empty load is never retried and Own keeps
    /// returning the same null.
    /// </summary>
    private static bool _ownTried;
    private static string _lastSource;

    public static void Install(Harmony harmony, Assembly campfireCards, string pluginDir)
    {
        _pluginDir = pluginDir;
        var uiKit = campfireCards.GetType("CampfireCards.Ui.UiKit");
        var font = AccessTools.PropertyGetter(uiKit, "Font");
        if (font == null)
        {
            Plugin.Log.LogWarning("Campfire Cards has no UiKit.Font; its font is left as it is.");
            return;
        }
        harmony.Patch(font, prefix: new HarmonyMethod(typeof(Fonts), nameof(FontPrefix)));
    }

    /// <summary>
    /// Returning false skips the original getter and hands back __result. Returning true lets the
    /// original getter run, which happens when translation is inactive or Pick finds nothing. The
    /// info line is written only when the source differs from the last one logged.
    /// </summary>
    private static bool FontPrefix(ref TMP_FontAsset __result)
    {
        if (!Tr.Active) return true;
        var f = Pick(out var source);
        if (f == null) return true;
        if (source != _lastSource)
        {
            _lastSource = source;
            Plugin.Log.LogInfo("Font for Russian text: " + source + " (" + f.name + ")");
        }
        __result = f;
        return false;
    }

    internal static TMP_FontAsset Pick(out string source)
    {
        source = null;
        var choice = Plugin.Font != null ? Plugin.Font.Value : FontChoice.Auto;
        // Mod leaves the getter alone. Game skips both Auto steps and falls through to the default
        // font.
        if (choice == FontChoice.Mod) return null;
        if (choice == FontChoice.Auto)
        {
            var rtlc = Rtlc();
            if (rtlc != null) { source = "PEAK Russian Translation"; return rtlc; }
            var own = Own();
            if (own != null) { source = "the font folder"; return own; }
        }
        TMP_FontAsset game = null;
        // Reading the TMP settings may throw, and any error counts as no font. When nothing is
        // found, source stays null.
        try { game = TMP_Settings.defaultFontAsset; } catch { }
        if (game != null) source = "the game's default font";
        return game;
    }

    private static TMP_FontAsset Rtlc()
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(RtlcId, out var info)
                || info.Instance == null) return null;
            // The font is read by reflection. A missing field, a non-font value or any exception
            // gives null.
            var field = info.Instance.GetType().GetField("newFontTextMeshPro",
                BindingFlags.Public | BindingFlags.Static);
            return field != null ? field.GetValue(null) as TMP_FontAsset : null;
        }
        catch { return null; }
    }

    /// <summary>The mod's own font, made on first use from the first .ttf or .otf
    /// file in the mod's font folder.</summary>
    private static TMP_FontAsset Own()
    {
        if (_ownTried) return _own;
        _ownTried = true;
        try
        {
            var dir = Path.Combine(_pluginDir ?? "", "font");
            if (!Directory.Exists(dir)) return null;
            string file = null;
            foreach (var p in Directory.GetFiles(dir))
            {
                var e = Path.GetExtension(p).ToLowerInvariant();
                // The extension is lowercased, so .TTF also counts. The first match in listing
                // order is taken.
                if (e == ".ttf" || e == ".otf") { file = p; break; }
            }
            if (file == null) return null;
            // The arguments are face index 0, a 90-point sampling size, padding 9, SDF rendering
            // and a 1024 by 1024 atlas. Multi-atlas lets glyphs spill into further textures.
            var f = TMP_FontAsset.CreateFontAsset(file, 0, 90, 9,
                GlyphRenderMode.SDFAA, 1024, 1024);
            if (f == null) return null;
            f.name = Path.GetFileNameWithoutExtension(file);
            f.isMultiAtlasTexturesEnabled = true;
            f.boldStyle = 0.3f;
            f.boldSpacing = 2f;
            // Glyphs missing from the file are looked up in the game's default font.
            TMP_FontAsset fallback = null;
            try { fallback = TMP_Settings.defaultFontAsset; } catch { }
            if (fallback != null)
                f.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
            // DontSave keeps the asset, its material and its atlas out of saved data and stops
            // them being unloaded as unused.
            f.hideFlags = HideFlags.DontSave;
            if (f.material != null) f.material.hideFlags = HideFlags.DontSave;
            if (f.atlasTexture != null) f.atlasTexture.hideFlags = HideFlags.DontSave;
            _own = f;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The font in the font folder could not be loaded: " + e.Message);
        }
        return _own;
    }
}
