/*
 * Loads the drop bonus charters from the Decrees/DropBonus config folder, one .cfg file per
 * charter. When the folder holds no files, it first writes four defaults that each boost a single
 * category. All rechecks the file write times on every read and reparses the whole folder only
 * when a file is added, removed or changed. DecreeServer reads the list to validate requests and
 * to send the charters to clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace ReignOfKings
{
    /// <summary>
    /// Trees to Pickables map to indexes 0 to 3 of the percent arrays, and their names form config
    /// keys such as TreesPercent; None (-1) falls outside every array.
    /// </summary>
    internal enum DropCategory { None = -1, Trees, Rocks, Creatures, Pickables }

    internal static class DropBonuses
    {
        private static List<DropBonus> _all = new List<DropBonus>();
        private static Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>();

        internal static string FolderPath
        {
            get { return Path.Combine(RoKPaths.ConfigFolder, "Decrees", "DropBonus"); }
        }

        // All configured drop bonus charters, re-reading the folder when a file changes.
        internal static List<DropBonus> All
        {
            get
            {
                Reload();
                return _all;
            }
        }

        private static void Reload()
        {
            // Off the server nothing is read from disk.
            if (!RoKNet.IsServer) return;
            try
            {
                Directory.CreateDirectory(FolderPath);
                string[] files = Directory.GetFiles(FolderPath, "*.cfg");
                if (files.Length == 0)
                {
                    string[] ids = { "trees", "rocks", "creatures", "pickables" };
                    string[] names = { "Forest Abundance", "Mining Prosperity", "Bountiful Hunt", "Gathering Abundance" };
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Each default grants 25 percent to its own category only; rocks.cfg, for
                        // example, gets RocksPercent = 25 and 0 for the other three.
                        string file = "[Decree]\nName = " + names[i] + "\nCost = Coins:300\nDurationMinutes = 20\nCooldownMinutes = 60\n\n[Drop Bonus]\n";
                        for (int c = 0; c < ids.Length; c++)
                            file += ((DropCategory)c).ToString() + "Percent = " + (i == c ? "25" : "0") + "\n";
                        File.WriteAllText(Path.Combine(FolderPath, ids[i] + ".cfg"), file);
                    }
                    files = Directory.GetFiles(FolderPath, "*.cfg");
                }
                // Sorted so the charter order, which the state packet follows, does not depend on
                // the file system.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                Dictionary<string, DateTime> stamps = new Dictionary<string, DateTime>();
                // A count change catches deletions; a new path or a different write time catches
                // additions and edits, even when the count stays the same.
                bool changed = files.Length != _stamps.Count;
                foreach (string file in files)
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(file);
                    stamps[file] = stamp;
                    if (!_stamps.TryGetValue(file, out DateTime old) || old != stamp) changed = true;
                }
                if (!changed) return;

                List<DropBonus> loaded = new List<DropBonus>();
                foreach (string file in files)
                {
                    try
                    {
                        // SaveOnConfigSet is off so binding a missing key does not write defaults
                        // back into the file.
                        ConfigFile cfg = new ConfigFile(file, false) { SaveOnConfigSet = false };
                        DropBonus bonus = new DropBonus();
                        // The id is the lower-cased file name without its extension.
                        bonus.Id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                        bonus.Name = cfg.Bind("Decree", "Name", Path.GetFileNameWithoutExtension(file), "").Value.Trim();
                        bonus.Cost = KingUpkeep.ParseCost(cfg.Bind("Decree", "Cost", "Coins:300", "").Value);
                        bonus.Minutes = cfg.Bind("Decree", "DurationMinutes", 20f, "").Value;
                        bonus.CooldownMinutes = cfg.Bind("Decree", "CooldownMinutes", 60f, "").Value;
                        // A charter needs a non-blank name, a finite duration of at least one
                        // minute, a finite non-negative cooldown, finite non-negative percents,
                        // and at least one percent above zero.
                        bool valid = bonus.Name.Length > 0 && Finite(bonus.Minutes) && bonus.Minutes >= 1f && Finite(bonus.CooldownMinutes) && bonus.CooldownMinutes >= 0f;
                        bool hasBonus = false;
                        for (int c = 0; c < 4; c++)
                        {
                            float percent = cfg.Bind("Drop Bonus", ((DropCategory)c).ToString() + "Percent", 0f, "").Value;
                            valid &= Finite(percent) && percent >= 0f;
                            hasBonus |= percent > 0f;
                            bonus.Percents[c] = percent;
                        }
                        if (!valid || !hasBonus) throw new FormatException("Invalid duration, cooldown or drop percentages.");
                        loaded.Add(bonus);
                    }
                    catch (Exception ex)
                    {
                        // A bad file is logged and skipped; its write time is still recorded, so
                        // it is not reparsed until it changes.
                        ReignOfKingsPlugin.Log.LogError("[Decree] Failed to load " + file + ": " + ex.Message);
                    }
                }
                _all = loaded;
                _stamps = stamps;
            }
            catch (Exception ex)
            {
                // On a folder error the previous list and stamps stay in place, so the next read
                // retries.
                ReignOfKingsPlugin.Log.LogError("[Decree] Failed to load drop bonuses: " + ex.Message);
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
