// Stand-in for the engine and its text package. Nothing is rendered: a label only holds its text,
// and a font asset only its settings.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public enum HideFlags { None, DontSave }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
    }

    public class Material : Object { }

    public class Texture2D : Object { }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace TMPro
{
    public class TMP_Text
    {
        /// <summary>What the label shows.</summary>
        public virtual string text { get; set; }
    }

    public class TMP_FontAsset : Object
    {
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public float boldStyle { get; set; }
        public float boldSpacing { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Material material { get; set; }
        public Texture2D atlasTexture { get; set; }

        /// <summary>A font asset for a TrueType or OpenType file, told by its first bytes; null when the
        /// file can't be read or is no font.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            var head = new byte[4];
            try
            {
                using var file = File.OpenRead(fontFilePath);
                if (file.Read(head, 0, 4) < 4) return null;
            }
            catch (System.Exception) { return null; }
            var tag = System.Text.Encoding.ASCII.GetString(head);
            var trueType = head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0;
            if (!trueType && tag != "OTTO" && tag != "true") return null;
            return new TMP_FontAsset
            {
                name = Path.GetFileNameWithoutExtension(fontFilePath),
                material = new Material(),
                atlasTexture = new Texture2D(),
            };
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "game default font" };
    }
}
