// Stand-in for the companion font mod: a plug-in whose public static field holds the font it brings.
using BepInEx;
using TMPro;

namespace CompanionFont
{
    [BepInPlugin("ru.RTLC.fontreplacer", "companion font mod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static TMP_FontAsset newFontTextMeshPro;

        private void Awake()
        {
            newFontTextMeshPro = new TMP_FontAsset { name = "companion font" };
        }
    }
}
