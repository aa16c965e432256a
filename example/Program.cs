// The start: does the loader's part (each plug-in registered, created and woken, dependencies first),
// then the game's part (the target's screen shown in each game language named on the command line).
// Run it with DOTNET_JitNoInline=1, as its launch settings do: an inlined original body would bypass
// the rewrite of a small method.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CampfireCards.Cards;
using CampfireCards.Ui;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        Start(args.Contains("--font-mod"));
        var languages = args.Where(a => a != "--font-mod").DefaultIfEmpty("English");
        foreach (var name in languages)
        {
            var language = Enum.Parse<LocalizedText.Language>(name, true);
            Console.WriteLine("--- " + language + " ---");
            foreach (var label in Show(language).Labels) Console.WriteLine(label.text);
            Console.WriteLine("Font: " + UiKit.Font.name);
        }
        Console.WriteLine("Run log: " + string.Join("; ", Deck.RunLog));
    }

    /// <summary>The target first, since it is the hard dependency, then the companion font mod when
    /// it is installed, then this mod.</summary>
    public static void Start(bool fontMod)
    {
        Load(typeof(CampfireCards.Plugin));
        if (fontMod) Load(typeof(CompanionFont.Plugin));
        Load(typeof(CampfireCardsRU.Plugin));
    }

    public static void Load(Type type, string location = null)
    {
        var meta = type.GetCustomAttribute<BepInPlugin>();
        var info = new PluginInfo { Metadata = meta, Location = location ?? type.Assembly.Location };
        Chainloader.PluginInfos[meta.GUID] = info;
        info.Instance = (BaseUnityPlugin)Activator.CreateInstance(type);
        // The engine calls the plug-in's private Awake.
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(info.Instance, null);
    }

    public static CampScreen Show(LocalizedText.Language language)
    {
        LocalizedText.CURRENT_LANGUAGE = language;
        var screen = new CampScreen();
        screen.Show(3);
        return screen;
    }
}
