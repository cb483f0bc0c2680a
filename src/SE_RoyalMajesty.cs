/*
 * Two status effects that raise health and stamina regeneration by percentages from KingPerks.
 * Majesty applies only while MajestyActive is true; Aura always applies.
 */
using UnityEngine;

namespace ReignOfKings
{
    public class SE_RoyalMajesty : StatusEffect
    {
        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            // A percentage becomes a multiplier, so 25 gives 1.25, multiplied into whatever the
            // incoming value already holds.
            if (KingPerks.MajestyActive)
                regenMultiplier *= 1f + KingPerks.MajestyHealthRegen / 100f;
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            if (KingPerks.MajestyActive)
                staminaRegen *= 1f + KingPerks.MajestyStaminaRegen / 100f;
        }

        public override string GetIconText()
        {
            // A dash on the icon marks the effect as present but inactive.
            return KingPerks.MajestyActive ? "" : "-";
        }

        public override string GetTooltipString()
        {
            string tooltip = RoKMessages.Localize("$rok_se_majesty_tooltip", KingPerks.MajestyHealthRegen.ToString("0"), KingPerks.MajestyStaminaRegen.ToString("0"));
            if (KingPerks.MajestyActive)
                return tooltip;
            // When inactive, the tooltip keeps the bonus values and adds a muted inactive note.
            return tooltip + "\n" + RoKMessages.Muted(RoKMessages.Localize("$rok_se_majesty_inactive"));
        }
    }

    public class SE_RoyalAura : StatusEffect
    {
        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            regenMultiplier *= 1f + KingPerks.AuraHealthRegen / 100f;
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            staminaRegen *= 1f + KingPerks.AuraStaminaRegen / 100f;
        }

        public override string GetTooltipString()
        {
            return RoKMessages.Localize("$rok_se_aura_tooltip", KingPerks.AuraHealthRegen.ToString("0"), KingPerks.AuraStaminaRegen.ToString("0"));
        }
    }
}
