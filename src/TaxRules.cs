using UnityEngine;

namespace ReignOfKings
{
    /// <summary>Royal tax on the items harvested by the player.</summary>
    internal static class TaxRules
    {
        internal const string DefaultItems =
            "CopperOre,TinOre,CopperScrap,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOreNew,FlametalOre," +
            "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood," +
            "Coins,Stone,Flint,Resin,Obsidian,Crystal,Tar,Guck,Chitin,BoneFragments,Feathers,LeatherScraps,DeerHide,TrollHide,WolfPelt,LoxPelt,SurtlingCore,Amber,AmberPearl,Ruby";

        /// <summary>
        /// A negative configured maximum becomes 0, so Clamp never gets an inverted range.
        /// </summary>
        internal static float MaxPercent => Mathf.Max(0f, ReignOfKingsPlugin.CE_Tax_MaxPercent.Value);

        internal static float Clamp(float percent) => Mathf.Clamp(percent, 0f, MaxPercent);

        internal static float Percent =>
            KingClient.HasKing ? Clamp(KingClient.TaxPercent) : 0f;

        /// <summary>The royal tax current on the server, read from
        /// <see cref="KingData"/>.</summary>
        internal static float ServerPercent
        {
            get
            {
                if (!KingData.HasKing) return 0f;
                return Clamp(Mathf.Max(0f, KingData.Current.TaxPercent));
            }
        }

        /// <summary>The royal tax rate that the LOCAL player sees, with the
        /// <see cref="RoKGuilds.TaxFactor"/> factor applied when the player is
        /// in the king's guild.</summary>
        internal static float LocalPercent =>
            RoKGuilds.LocalInKingGuild ? Percent * RoKGuilds.TaxFactor : Percent;

        /// <summary>The local tax percentage, as text with at most one
        /// decimal (e.g. 2.1). Used by the HUD and the personal status effect.</summary>
        internal static string LocalPercentText => LocalPercent.ToString("0.#");

        /// <summary>
        /// Fraction, not percent, e.g. 2.5 gives 0.025.
        /// </summary>
        internal static float Rate => LocalPercent / 100f;

        /// <summary>
        /// Requires a king as well as a positive rate.
        /// </summary>
        internal static bool Active => KingClient.HasKing && Rate > 0f;

        /// <summary>The tax rate for the player with the given id and name:
        /// members of the king's guild other than the king have the
        /// <see cref="RoKGuilds.TaxFactor"/> factor applied.</summary>
        internal static float RateFor(string id, string name)
        {
            bool server = RoKNet.IsServer;
            float percent = server ? ServerPercent : Percent;
            int kingGuild = server ? RoKGuilds.ServerGuildId : KingClient.KingGuildId;
            string kingId = server ? KingData.Current.KingId : KingClient.KingId;
            // An empty id and the king never get the guild factor; guild id 0 means there is no
            // king's guild to match.
            if (id.Length > 0 && id != kingId && kingGuild != 0 && RoKGuilds.GuildOf(id, name) == kingGuild)
                percent *= RoKGuilds.TaxFactor;
            // Percent to fraction, e.g. 10 with a factor of 0.5 gives 5 / 100 = 0.05.
            return percent / 100f;
        }

        /// <summary>Whether the <paramref name="prefabName"/> is part of the royal tax in the current rule.</summary>
        internal static bool IsTaxable(string prefabName)
        {
            EnsureItems();
            return _items.Contains(prefabName);
        }

        /// <summary>The taxable items, ordered and without duplicates, for the configuration menu of the king.</summary>
        internal static System.Collections.Generic.IReadOnlyList<string> Items
        {
            get { EnsureItems(); return _itemList; }
        }

        private static void EnsureItems()
        {
            string src = ReignOfKingsPlugin.CE_Tax_Items.Value;
            // Reference check: the lists are rebuilt only when the config hands back a different
            // string instance, not on every lookup.
            if (ReferenceEquals(src, _itemsSource)) return;
            _itemsSource = src;
            _items.Clear();
            _itemList.Clear();
            foreach (string raw in src.Split(','))
            {
                string name = raw.Trim();
                // Blank entries are skipped and HashSet.Add rejects repeats, so _itemList keeps
                // first-seen order without duplicates; matching is case-sensitive.
                if (name.Length > 0 && _items.Add(name)) _itemList.Add(name);
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> _items =
            new System.Collections.Generic.HashSet<string>();
        private static readonly System.Collections.Generic.List<string> _itemList =
            new System.Collections.Generic.List<string>();
        private static string _itemsSource;
    }
}
