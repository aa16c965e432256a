// Stand-in for the target mod, the plug-in whose display methods the mod rewrites: a deck of cards and
// one screen that shows each kind of text the mod translates. Written from the names that the mod uses.
using System;
using System.Collections.Generic;
using BepInEx;
using CampfireCards.Abilities;
using CampfireCards.Cards;
using CampfireCards.Core;
using TMPro;

namespace CampfireCards
{
    [BepInPlugin("selremex.campfirecards", "target", "1.2.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace CampfireCards.Cards
{
    public class CardDef
    {
        public string Id, Name, Positive, Negative, Flavor;
        public int Rarity;
    }

    public static class Deck
    {
        // Data built in a static constructor, which the mod never rewrites.
        public static readonly List<CardDef> Cards = new()
        {
            new CardDef { Id = "ember", Name = "Ember Heart", Positive = "Heal 2 each night", Negative = "Lose 1 food",
                Flavor = "It never quite goes out.", Rarity = 1 },
            new CardDef { Id = "pine", Name = "Pine Torch", Positive = "See further", Negative = "Burns out",
                Flavor = "Smells of resin.", Rarity = 0 },
        };

        // The run log is saved, so card names in it stay English.
        public static readonly List<string> RunLog = new();

        public static CardDef Draw(string id)
        {
            var card = Cards.Find(c => c.Id == id);
            RunLog.Add("Drew " + card.Name);
            return card;
        }

        public static string NameOf(string id) => Cards.Find(c => c.Id == id).Name;

        public static string RarityName(int rarity) => rarity == 0 ? "Common" : "Rare";
    }
}

namespace CampfireCards.Abilities
{
    public static class Ability
    {
        public static string StatusName(bool burning) => burning ? "Burning" : "Chilled";
    }
}

namespace CampfireCards.Core
{
    public class StatLine
    {
        public string Label;
        public static readonly StatLine Warmth = new() { Label = "Warmth" };
    }

    public static class DifficultyScale
    {
        public static readonly string[] TierNames = { "Easy", "Normal", "Hard" };
    }
}

namespace CampfireCards.Ui
{
    public static class UiKit
    {
        private static readonly TMP_FontAsset Own = new() { name = "target's own font" };

        public static TMP_FontAsset Font => Own;
    }

    public static class Hints
    {
        // The exception filter keeps Harmony from rewriting this method.
        public static string Sound(bool on)
        {
            try { return on ? "Sound: on" : "Sound: off"; }
            catch (Exception e) when (e is InvalidOperationException) { return ""; }
        }
    }

    public class CampScreen
    {
        public readonly List<TMP_Text> Labels = new();

        public void Show(int round)
        {
            Labels.Clear();
            Label("Camp");
            Label($"Round {round}");
            // The lambda lives in a compiler-made class; its literal still takes this screen's entry.
            Func<string> rest = () => "Rest";
            Label(rest());
            var card = Deck.Draw("ember");
            Label(card.Name);
            Label(card.Positive);
            Label(card.Negative);
            Label(card.Flavor);
            Label(Deck.NameOf("pine"));
            Label(Deck.RarityName(card.Rarity));
            Label(Ability.StatusName(true));
            Label(StatLine.Warmth.Label);
            Label(DifficultyScale.TierNames[1]);
            // A toggle that flips by comparing its own label.
            var sound = Label(Hints.Sound(true));
            sound.text = sound.text == Hints.Sound(true) ? Hints.Sound(false) : Hints.Sound(true);
        }

        private TMP_Text Label(string s)
        {
            var label = new TMP_Text();
            label.text = s;
            Labels.Add(label);
            return label;
        }
    }
}
