/*
 * Defines the built-in royal blessing kinds and the status effects that carry them. Each kind has
 * a default cost and value, and an Apply delegate that turns its value into SE_Stats modifiers.
 * Register creates one SE_RoyalBlessing per kind and adds it to ObjectDB. UpdateEffect pushes the
 * live value into that asset and into any copy the local player holds. On the server, All rereads
 * the Blessings folder. It writes default .cfg files when the folder is empty and parses the files
 * again only when the file set or their write times change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>Royal blessing effect: status bonus granted while the blessing is active.</summary>
    public class SE_RoyalBlessing : SE_Stats
    {
        /// <summary>
        /// Filled in by Register and UpdateEffect; the tooltip localizes the description with this
        /// value text, then adds a fixed footer.
        /// </summary>
        public string m_descriptionKey = "";
        public string m_valueText = "";

        public override string GetTooltipString() =>
            RoKMessages.Localize(m_descriptionKey, m_valueText) + "\n" +
            RoKMessages.Localize("$rok_bless_footer");
    }

    /// <summary>One treasury blessing configuration loaded from the Blessings config folder.</summary>
    internal sealed class TreasuryBlessing
    {
        internal string Id = "";
        internal string Name = "";
        internal string Effect = "";
        internal readonly List<KeyValuePair<string, int>> Cost =
            new List<KeyValuePair<string, int>>();
        internal float Minutes = 60f;
        internal float Value;
    }

    /// <summary>Reusable implementation for a blessing distributed by the throne treasury.</summary>
    internal sealed class TreasuryBlessingDef
    {
        internal string Id = "";
        internal string DefaultCost = "";
        internal string Icon = "";
        /// <summary>
        /// Defaults: Apply does nothing and Format writes the value with no decimals.
        /// </summary>
        internal Action<SE_RoyalBlessing, float> Apply = (_, _) => { };
        internal Func<float, string> Format = v => v.ToString("0");
        internal ConfigEntry<bool> Enabled = null;
        internal float DefaultValue;
        /// <summary>The live magnitude applied to the effect.</summary>
        internal float ActiveValue;
        /// <summary>
        /// Created lazily by Register and then reused.
        /// </summary>
        internal SE_RoyalBlessing Effect;

        /// <summary>
        /// For Id "Vigor", EffectName is "SE_RoK_Vigor" and Key is "vigor", as used in
        /// "$rok_bless_vigor".
        /// </summary>
        internal string EffectName => "SE_RoK_" + Id;
        internal string Key => Id.ToLowerInvariant();
    }

    /// <summary>Definitions and folder-based configuration for treasury blessings.</summary>
    internal static class TreasuryBlessings
    {
        /// <summary>
        /// Percent kinds are scaled: Vigor 50 sets a stamina regen multiplier of 1.5, and Swiftness
        /// 25 sets a run stamina drain modifier of -0.25. Abundance and Guard add the raw value.
        /// </summary>
        internal static readonly List<TreasuryBlessingDef> Defs = new List<TreasuryBlessingDef>
        {
            new TreasuryBlessingDef
            {
                Id = "Vigor", Icon = "ico_reign_of_kings_vigor",
                DefaultValue = 50f,
                DefaultCost = "Wood:300,CopperOre:50",
                Apply = (se, v) => se.m_staminaRegenMultiplier = 1f + v / 100f,
                Format = v => "+" + v.ToString("0") + "%"
            },
            new TreasuryBlessingDef
            {
                Id = "Abundance", Icon = "ico_king_effect_weigth", DefaultValue = 100f,
                DefaultCost = "FineWood:100,TinOre:50",
                Apply = (se, v) => se.m_addMaxCarryWeight = v,
                Format = v => "+" + v.ToString("0")
            },
            new TreasuryBlessingDef
            {
                Id = "Guard", Icon = "ico_king_effect_protect", DefaultValue = 15f,
                DefaultCost = "CopperOre:100,TinOre:50",
                Apply = (se, v) => se.m_addArmor = v,
                Format = v => "+" + v.ToString("0")
            },
            new TreasuryBlessingDef
            {
                Id = "Swiftness", Icon = "ico_king_effect_speed", DefaultValue = 25f,
                DefaultCost = "RoundLog:100,IronScrap:50",
                Apply = (se, v) => se.m_runStaminaDrainModifier = -v / 100f,
                Format = v => "-" + v.ToString("0") + "%"
            },
            new TreasuryBlessingDef
            {
                Id = "Wisdom", Icon = "ico_king_effect_skill",
                DefaultValue = 50f,
                DefaultCost = "SilverOre:100",
                Apply = (se, v) =>
                {
                    // Wisdom 50 raises all skills with a modifier of 0.5.
                    se.m_raiseSkill = Skills.SkillType.All;
                    se.m_raiseSkillModifier = v / 100f;
                },
                Format = v => "+" + v.ToString("0") + "%"
            },
            new TreasuryBlessingDef
            {
                Id = "Balm", Icon = "ico_king_effect_health",
                DefaultValue = 50f,
                DefaultCost = "Coins:300",
                Apply = (se, v) => se.m_healthRegenMultiplier = 1f + v / 100f,
                Format = v => "+" + v.ToString("0") + "%"
            },
            new TreasuryBlessingDef
            {
                Id = "Eitr", Icon = "ico_king_effect_eitr",
                DefaultValue = 50f,
                DefaultCost = "YggdrasilWood:100,BlackMetalScrap:50",
                Apply = (se, v) => se.m_eitrRegenMultiplier = 1f + v / 100f,
                Format = v => "+" + v.ToString("0") + "%"
            },
        };

        /// <summary>
        /// _list caches the parsed blessings; _stamps maps each .cfg path to its last UTC write
        /// time at that parse.
        /// </summary>
        private static List<TreasuryBlessing> _list = new List<TreasuryBlessing>();
        private static Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>();

        /// <summary>
        /// Linear search by status effect name; null for a name that is not a built-in kind.
        /// </summary>
        internal static TreasuryBlessingDef Find(string effect)
        {
            foreach (var d in Defs) if (d.EffectName == effect) return d;
            return null;
        }

        /// <summary>Localize key of the display name for this effect, so the
        /// active-blessing readout follows the player's locale.</summary>
        internal static string EffectDisplayName(string effect)
        {
            TreasuryBlessingDef d = Find(effect);
            // Unknown effects fall back to the raw effect name.
            return d != null ? "$rok_bless_" + d.Key : effect;
        }

        internal static string DescriptionKey(string effect)
        {
            TreasuryBlessingDef d = Find(effect);
            return d != null ? "$rok_bless_" + d.Key + "_desc" : effect;
        }

        internal static string ValueText(string effect, float value)
        {
            TreasuryBlessingDef d = Find(effect);
            // Unknown effects yield an empty value text.
            return d != null ? d.Format(value) : "";
        }

        /// <summary>Apply the current value to the blessing's effect
        /// asset and to the local player currently holding it.</summary>
        internal static void UpdateEffect(TreasuryBlessingDef def)
        {
            // Nothing to update until Register has created the asset.
            if (def.Effect == null) return;
            def.Apply(def.Effect, def.ActiveValue);
            def.Effect.m_valueText = def.Format(def.ActiveValue);
            Player local = Player.m_localPlayer;
            if (local == null) return;
            int hash = def.EffectName.GetStableHashCode();
            // Looks up the local player's active effect by hash, so a blessing already shown picks
            // up the new value.
            if (local.GetSEMan().GetStatusEffect(hash) is SE_RoyalBlessing active)
            {
                def.Apply(active, def.ActiveValue);
                active.m_valueText = def.Effect.m_valueText;
            }
        }

        internal static void Register(ObjectDB db)
        {
            bool changed = false;
            foreach (var d in Defs)
            {
                if (d.Effect == null)
                {
                    d.Effect = ScriptableObject.CreateInstance<SE_RoyalBlessing>();
                    d.Effect.name = d.EffectName;
                    d.Effect.m_name = "$rok_bless_" + d.Key;
                    d.Effect.m_descriptionKey = "$rok_bless_" + d.Key + "_desc";
                    d.Effect.m_icon = CastleLocation.GetSprite(d.Icon);
                }
                // A value of 0 counts as unset and is replaced by the default, so a live value of
                // 0 does not survive Register.
                if (d.ActiveValue == 0f) d.ActiveValue = d.DefaultValue;
                UpdateEffect(d);
                // Adds each asset at most once and calls UpdateRegisters only when something was
                // added.
                if (!db.m_StatusEffects.Contains(d.Effect))
                {
                    db.m_StatusEffects.Add(d.Effect);
                    changed = true;
                }
            }
            if (changed) db.UpdateRegisters();
        }

        internal static string FolderPath
            => System.IO.Path.Combine(RoKPaths.ConfigFolder, "Blessings");

        /// <summary>
        /// Each read reloads. On clients Reload returns at once and the cached list comes back
        /// unchanged.
        /// </summary>
        internal static List<TreasuryBlessing> All
        {
            get
            {
                Reload();
                return _list;
            }
        }

        private static void Reload()
        {
            if (!RoKNet.IsServer) return; // treasury loads from disk on the server only
            try
            {
                Directory.CreateDirectory(FolderPath);
                string[] files = Directory.GetFiles(FolderPath, "*.cfg");
                // Seeds one file per kind. Eitr is named "Royal Mysticism" and the others "Royal
                // <Id>". Values use the invariant culture, so the decimal point parses back the
                // same on any locale.
                if (files.Length == 0)
                {
                    foreach (var d in Defs)
                    {
                        string file = Path.Combine(FolderPath, d.Id + ".cfg");
                        string name = d.Id == "Eitr" ? "Royal Mysticism" : "Royal " + d.Id;
                        File.WriteAllText(file,
                            "[Blessing]\nType = " + d.Id + "\nName = " + name + "\nCost = " + d.DefaultCost +
                            "\nDurationMinutes = 60\nValue = " +
                            d.DefaultValue.ToString(CultureInfo.InvariantCulture) + "\n");
                    }
                    // Lists the folder again to pick up the files just written.
                    files = Directory.GetFiles(FolderPath, "*.cfg");
                }
                // Sorting makes the blessing order follow file names, whatever order GetFiles
                // returns.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                var seen = new Dictionary<string, DateTime>();
                foreach (string path in files) seen[path] = File.GetLastWriteTimeUtc(path);
                // Reparses when the file count differs, or when any path is new or has a different
                // write time. Swapping one file for another keeps the count, but the new path
                // still triggers a reparse.
                bool changed = seen.Count != _stamps.Count;
                foreach (var kv in seen)
                {
                    if (!_stamps.TryGetValue(kv.Key, out DateTime prev) || prev != kv.Value)
                        changed = true;
                }
                if (changed)
                {
                    var loaded = new List<TreasuryBlessing>();
                    foreach (string path in files)
                    {
                        // Each file has its own try, so one bad file is logged and skipped while
                        // the rest still load.
                        try
                        {
                            TreasuryBlessing blessing = ParseBlessing(path);
                            if (blessing != null) loaded.Add(blessing);
                        }
                        catch (Exception e)
                        {
                            ReignOfKingsPlugin.Log.LogError(
                                $"[Blessing] Failed to load {path}: {e.Message}");
                        }
                    }

                    // A file that failed to parse is still stamped, so it is not retried until its
                    // write time changes.
                    _list = loaded;
                    _stamps = seen;
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-file loop keep the previous list and stamps.
                ReignOfKingsPlugin.Log.LogError("[Blessing] Failed to load configurations: " + e.Message);
            }
        }

        private static TreasuryBlessing ParseBlessing(string path)
        {
            var cfg = new ConfigFile(path, false) { SaveOnConfigSet = false }; // read-only parser
            string type = cfg.Bind("Blessing", "Type", "").Value.Trim();
            // The Type match ignores case. An unknown type throws, and Reload's per-file catch
            // logs it.
            TreasuryBlessingDef def = Defs.Find(
                d => string.Equals(d.Id, type, StringComparison.OrdinalIgnoreCase));
            if (def == null)
                throw new FormatException("Unknown blessing type: " + type);

            // File "Vigor.cfg" with Type Vigor gives Id "vigor/vigor"; a missing Name defaults to
            // the file name.
            var blessing = new TreasuryBlessing
            {
                Id = def.Key + "/" + Path.GetFileNameWithoutExtension(path).ToLowerInvariant(),
                Name = cfg.Bind("Blessing", "Name", Path.GetFileNameWithoutExtension(path)).Value.Trim(),
                Effect = def.EffectName,
                Minutes = cfg.Bind("Blessing", "DurationMinutes", 60f).Value,
                Value = cfg.Bind("Blessing", "Value", def.DefaultValue).Value
            };
            blessing.Cost.AddRange(KingUpkeep.ParseCost(
                cfg.Bind("Blessing", "Cost", def.DefaultCost).Value));
            // Requires a non-empty name, a finite duration of at least one minute and a finite
            // positive value. Swiftness is capped at 100, so its drain modifier stays between -1
            // and 0.
            if (blessing.Name.Length == 0 || !Finite(blessing.Minutes) ||
                blessing.Minutes < 1f || !Finite(blessing.Value) || blessing.Value <= 0f ||
                (def.Id == "Swiftness" && blessing.Value > 100f))
                throw new FormatException("Invalid duration or blessing value.");
            return blessing;
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
