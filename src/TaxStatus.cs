using UnityEngine;

namespace ReignOfKings
{
    /// <summary>The royal tax icon shown in the vanilla status effect bar of the local player while it is active in kingdom.</summary>
    public class SE_RoyalTax : StatusEffect
    {
        public override string GetIconText() => TaxRules.LocalPercentText + "%";
        public override string GetTooltipString()
        {
            if (RoKGuilds.LocalInKingGuild)
                return RoKMessages.Localize("$rok_se_tax_tooltip_guild",
                    TaxRules.LocalPercentText, KingClient.KingName,
                    TaxRules.Percent.ToString("0"));
            return RoKMessages.Localize("$rok_se_tax_tooltip",
                TaxRules.LocalPercentText, KingClient.KingName);
        }
    }

    /// <summary>Creates, registers and applies the royal tax status effect (vanilla status bar) to the local player.</summary>
    internal static class TaxStatus
    {
        internal const string EffectName = "SE_RoK_RoyalTax";
        /// <summary>
        /// Stable hash, so the id matches across sessions and machines.
        /// </summary>
        internal static readonly int Hash = EffectName.GetStableHashCode();

        private static SE_RoyalTax _effect;

        private static SE_RoyalTax Create()
        {
            // One shared instance, so Register's Contains check matches it again on a later
            // ObjectDB.
            if (_effect != null) return _effect;
            _effect = ScriptableObject.CreateInstance<SE_RoyalTax>();
            _effect.name = EffectName;
            _effect.m_name = "$rok_se_tax";
            _effect.m_tooltip = "$rok_se_tax_tooltip";
            _effect.m_icon = CastleLocation.GetSprite("ico_reign_of_kings_tax");
            // A ttl of 0 keeps the effect until Refresh removes it.
            _effect.m_ttl = 0f;

            return _effect;
        }

        /// <summary>Registers the effect in the ObjectDB StatusEffects.</summary>
        internal static void Register(ObjectDB db)
        {
            SE_RoyalTax eff = Create();
            if (db.m_StatusEffects.Contains(eff)) return;
            db.m_StatusEffects.Add(eff);
            // Registers are rebuilt only when the effect was actually added.
            db.UpdateRegisters();
        }

        /// <summary>Shows or hides the status effect in the HUD of the local player as the tax applies or stops applying.</summary>
        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            SEMan seMan = player.GetSEMan();
            bool has = seMan.HaveStatusEffect(Hash);

            // Compares against the current state, so the effect is added or removed only on a
            // change and not on every call.
            if (TaxRules.Active && !has)
                seMan.AddStatusEffect(Hash);
            else if (!TaxRules.Active && has)
                seMan.RemoveStatusEffect(Hash, true);
        }
    }
}
