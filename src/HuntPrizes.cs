/*
 * Loads treasure-hunt prize packs from INI-style .cfg files in a folder under the mod's config
 * folder, and does so only on the server. Reading All calls Reload. Reload rescans the folder and
 * compares each file's last-write time with the stamps saved at the last load. It reparses every
 * file only when a file changed, was added or removed, or when ObjectDB has become available since
 * the last parse. Parse turns each bracketed section into a HuntPrize and drops sections with bad
 * timings or no usable items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace ReignOfKings
{
    internal static class HuntPrizes
    {
        private const string FolderName = "TreasureHunt";
        private const string FilePattern = "*.cfg";
        /// <summary>
        /// Written out as default.cfg when the folder holds no .cfg files, so an empty folder still
        /// yields two packs.
        /// </summary>
        private const string Example =
            "[Coin Purse]\n" +
            "Biomes = Meadows,BlackForest\n" +
            "Cost = Wood:200\n" +
            "DurationMinutes = 60\n" +
            "CooldownMinutes = 60\n" +
            "Items = Coins:500,Amber:10\n" +
            "\n" +
            "[Royal Jewels]\n" +
            "Biomes = Swamp,Mountain,Plains,Mistlands\n" +
            "Cost = IronScrap:100,Wood:500\n" +
            "DurationMinutes = 60\n" +
            "CooldownMinutes = 60\n" +
            "Items = Ruby:3,AmberPearl:5,Coins:1000\n";

        /// <summary>
        /// _prizes and _stamps are replaced together after a full parse. _validated records whether
        /// that parse ran with ObjectDB loaded, so that item names were checked.
        /// </summary>
        private static List<HuntPrize> _prizes = new List<HuntPrize>();
        private static Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>();
        private static bool _validated;

        internal static string FolderPath => Path.Combine(RoKPaths.ConfigFolder, FolderName);

        /// <summary>
        /// Every read may rescan the folder. On a client, Reload returns at once and this returns
        /// the last list, which is empty by default.
        /// </summary>
        internal static List<HuntPrize> All { get { Reload(); return _prizes; } }

        // Prize files are read again when they change, and once more after ObjectDB has
        // loaded so unknown items can be dropped with a warning.
        private static void Reload()
        {
            if (!RoKNet.IsServer) return;
            try
            {
                Directory.CreateDirectory(FolderPath);
                var files = Directory.GetFiles(FolderPath, FilePattern);
                if (files.Length == 0)
                {
                    var path = Path.Combine(FolderPath, "default.cfg");
                    File.WriteAllText(path, Example);
                    files = new[] { path };
                }
                // Sorting case-insensitively by path fixes the order of packs. Launches choose a
                // prize by its index into this list, so the order matters.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                var stamps = new Dictionary<string, DateTime>();
                bool dbReady = ObjectDB.instance != null;
                // A count mismatch catches added or deleted files. The ObjectDB clause forces one
                // reparse the first time items can be validated.
                bool stale = files.Length != _stamps.Count || (!_validated && dbReady);
                foreach (var path in files)
                {
                    var writeTime = File.GetLastWriteTimeUtc(path);
                    stamps[path] = writeTime;
                    // Example: one file already loaded with an unchanged write time leaves stale
                    // false, so the cached list is kept.
                    if (!_stamps.TryGetValue(path, out var old) || writeTime != old) stale = true;
                }
                if (!stale) return;

                var list = new List<HuntPrize>();
                foreach (var path in files)
                {
                    // A file that throws is logged and skipped, and packs from the other files are
                    // still loaded.
                    try { list.AddRange(Parse(path)); }
                    catch (Exception ex)
                    {
                        ReignOfKingsPlugin.Log.LogError("[Hunt] Failed to load " + path + ": " + ex.Message);
                    }
                }
                _prizes = list;
                _stamps = stamps;
                _validated = dbReady;
            }
            catch (Exception ex)
            {
                ReignOfKingsPlugin.Log.LogError("[Hunt] Failed to load " + FolderPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Section names come from scanning the raw lines for [Name] headers. Each section is then
        /// read through Bind, whose defaults fill any missing key: empty biomes, cost and items,
        /// and 60 minutes for duration and cooldown.
        /// </summary>
        private static List<HuntPrize> Parse(string path)
        {
            // ConfigFile is used only as an INI parser, with SaveOnConfigSet off.
            var ini = new ConfigFile(path, false) { SaveOnConfigSet = false };
            var list = new List<HuntPrize>();
            var seen = new HashSet<string>();

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (!line.StartsWith("[") || !line.EndsWith("]")) continue;
                var section = line.Substring(1, line.Length - 2).Trim();
                // Empty names and sections repeated within one file are skipped. The same name in
                // two files yields two packs.
                if (section.Length == 0 || !seen.Add(section)) continue;

                var prize = new HuntPrize
                {
                    Name = section,
                    Biomes = ini.Bind(section, "Biomes", "", "Allowed biomes for this pack, comma-separated. Empty uses all globally enabled hunt biomes.").Value,
                    Minutes = ini.Bind(section, "DurationMinutes", 60f, "").Value,
                    CooldownMinutes = ini.Bind(section, "CooldownMinutes", 60f, "").Value,
                    Cost = KingUpkeep.ParseCost(ini.Bind(section, "Cost", "", "").Value),
                    Items = KingUpkeep.ParseCost(ini.Bind(section, "Items", "", "").Value),
                };

                // Duration must be finite and above zero. Cooldown must be finite and zero or
                // more. For example, DurationMinutes = 0 drops the pack.
                if (float.IsNaN(prize.Minutes) || float.IsInfinity(prize.Minutes) || prize.Minutes <= 0f ||
                    float.IsNaN(prize.CooldownMinutes) || float.IsInfinity(prize.CooldownMinutes) || prize.CooldownMinutes < 0f)
                {
                    ReignOfKingsPlugin.Log.LogWarning("[Hunt] Prize '" + section + "' has invalid duration or cooldown and was ignored.");
                    continue;
                }
                // Item names are checked only once ObjectDB exists. Before that they are kept as
                // written, and Reload reparses once the database is ready.
                if (ObjectDB.instance != null)
                {
                    prize.Items.RemoveAll(item =>
                    {
                        if (RoKItems.Find(item.Key) != null) return false;
                        ReignOfKingsPlugin.Log.LogWarning("[Hunt] Prize '" + section + "': unknown item " + item.Key + " ignored.");
                        return true;
                    });
                }
                // A pack that listed no items, or whose items were all unknown, is dropped instead
                // of being offered as an empty prize.
                if (prize.Items.Count == 0)
                {
                    ReignOfKingsPlugin.Log.LogWarning("[Hunt] Prize '" + section + "' has no valid items and was ignored.");
                    continue;
                }
                list.Add(prize);
            }
            return list;
        }
    }
}
