// Stand-in for the game: only its current language, which the mod's Auto setting follows.
public class LocalizedText
{
    public enum Language { English, Russian }

    public static Language CURRENT_LANGUAGE;
}
