/*
 * Makes chosen items drop twice while a drop decree is active, and reads which items those are
 * from a YAML file. Three Harmony patches double results at different points: drop tables get
 * extra copies appended, pickables get their stack doubled, and character drops get their amounts
 * doubled. Each patch asks DecreeClient.IsDoubled about the prefab name. DoubleDropItems re-reads
 * doubledrop.yml whenever its write time changes, writing an example file first if none exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using YamlDotNet.Serialization;

namespace ReignOfKings;

/// <summary>
/// Which items drop double, and how much that decree costs and lasts.
/// </summary>
internal sealed class DoubleDropView
{
  internal string Item = "";
  /// <summary>
  /// Cost as item name and amount pairs.
  /// </summary>
  internal List<KeyValuePair<string, int>> Cost = new();
  internal float Minutes;
}

[HarmonyPatch(typeof(DropTable), "GetDropList", typeof(int))]
internal static class DropTable_GetDropList_DoubleDrop
{
  [HarmonyPriority(Priority.High)]
  private static void Postfix(List<GameObject> __result)
  {
    // Only acts while TaxContext.Depth is above zero and a drop decree is active; an empty list
    // returns at once.
    if (TaxContext.Depth == 0 || !DecreeClient.DropActive || __result.Count == 0) return;

    // The count is taken before the loop so that appended copies are not visited again; otherwise
    // each added drop would match and be added once more, and the loop would not end. Example:
    // [Wood, Stone] with Wood doubled becomes [Wood, Stone, Wood].
    var count = __result.Count;
    for (var i = 0; i < count; i++)
    {
      var drop = __result[i];
      // The same GameObject reference is appended, so the prefab simply appears a second time.
      if (drop != null && DecreeClient.IsDoubled(drop.name)) __result.Add(drop);
    }
  }
}

[HarmonyPatch(typeof(Pickable), "Drop")]
internal static class Pickable_Drop_DoubleDrop
{
  [HarmonyPriority(Priority.High)]
  private static void Prefix(GameObject prefab, ref int stack)
  {
    // Runs before Drop, so the original method sees the doubled stack, e.g. 3 becomes 6. Only
    // TaxContext.Depth and IsDoubled are checked here.
    if (TaxContext.Depth > 0 && prefab != null && DecreeClient.IsDoubled(prefab.name)) stack *= 2;
  }
}

[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
internal static class CharacterDrop_GenerateDropList_DoubleDrop
{
  [HarmonyPriority(Priority.High)]
  private static void Postfix(ref List<KeyValuePair<GameObject, int>> __result)
  {
    // Unlike the drop table patch, this one does not check TaxContext.Depth.
    if (!DecreeClient.DropActive || __result.Count == 0) return;

    for (var i = 0; i < __result.Count; i++)
    {
      var drop = __result[i];
      // KeyValuePair is immutable, so the element is replaced with the same prefab and twice the
      // amount, e.g. 2 becomes 4.
      if (drop.Key != null && DecreeClient.IsDoubled(drop.Key.name))
        __result[i] = new KeyValuePair<GameObject, int>(drop.Key, drop.Value * 2);
    }
  }
}

/// <summary>
/// One double-drop item as written in doubledrop.yml.
/// </summary>
[PublicAPI]
public class DoubleDropFileEntry
{
  public string Item { get; set; } = "";

  /// <summary>
  /// What the decree costs: Item:Amount pairs separated by commas, eg
  /// "Coins:100" or "CopperOre:300,Wood:200". Parsed by KingUpkeep.ParseCost.
  /// </summary>
  public string Cost { get; set; } = "";

  /// <summary>
  /// How long the decree lasts; at least one minute is used.
  /// </summary>
  public float Minutes { get; set; } = 30f;
}

[PublicAPI]
public class DoubleDropFile
{
  public List<DoubleDropFileEntry> Items { get; set; } = [];
}

/// <summary>
/// A double-drop item as the decree panel sees it, converted from YAML by
/// DoubleDropItems.
/// </summary>
internal sealed class DoubleDropEntry
{
  internal string Item = "";
  internal List<KeyValuePair<string, int>> Cost = new();
  internal float Minutes;
}

internal static class DoubleDropItems
{
  private const string FolderName = "Decrees";
  private const string FileName = "doubledrop.yml";

  /// <summary>
  /// Written to disk when the file is missing; its lowercase keys match the
  /// LowerCaseNamingConvention used to parse it.
  /// </summary>
  private const string Example = """
                                 # Items the king can decree a double drop for. Only one double drop runs at a time.
                                 # item: prefab name of the item that drops twice as much from trees, rocks, ores, monsters and pickables.
                                 # cost: paid from the royal vault. Format: Item:Amount,Item:Amount
                                 # minutes: how long the decree lasts.
                                 items:
                                   - item: Wood
                                     cost: Coins:100
                                     minutes: 30

                                   - item: CopperOre
                                     cost: Coins:300,Wood:200
                                     minutes: 20

                                   - item: IronScrap
                                     cost: Coins:500,Wood:300
                                     minutes: 15

                                 """;

  /// <summary>
  /// Set when the last parse ran with ObjectDB present, so unknown item names were filtered out.
  /// </summary>
  private static bool _validated;

  internal static string FilePath
  {
    get { return Path.Combine(RoKPaths.DataFolder, FolderName, FileName); }
  }

  internal static List<DoubleDropEntry> All
  {
    get
    {
      // Reload runs on every access, but it returns early when the file's write time matches the
      // stored stamp.
      Reload();
      return _items;
    }
  }

  [CanBeNull]
  internal static DoubleDropEntry Find(string item)
  {
    // Exact, case-sensitive match against the trimmed names; returns null when no entry matches.
    return All.Find(e => e.Item == item);
  }

  private static void Reload()
  {
    var path = FilePath;

    try
    {
      if (!File.Exists(path))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Example);
      }

      var modified = File.GetLastWriteTimeUtc(path);
      var hasDb = ObjectDB.instance != null;
      // An unchanged file is parsed again once the item database is up, so
      // entries read before it existed get checked against it.
      if (modified == _stamp && (_validated || !hasDb)) return;
      // The stamp is stored before parsing. A parse that fails with the database present therefore
      // keeps the empty list until the file's write time changes.
      _stamp = modified;
      _validated = hasDb;

      var deserializer = new DeserializerBuilder().WithNamingConvention(YamlDotNet.Serialization.NamingConventions
        .LowerCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

      var content = File.ReadAllText(path);
      // An empty document deserializes to null and is treated as a file with no items.
      var file = deserializer.Deserialize<DoubleDropFile>(content) ?? new();
      _items = Parse(file);
    }
    catch (Exception e)
    {
      ReignOfKingsPlugin.Log.LogError($"[Decree] Failed to load {path}: {e.Message}");
      _items = [];
    }
  }


  private static List<DoubleDropEntry> Parse(DoubleDropFile file)
  {
    var result = new List<DoubleDropEntry>();
    // A missing items list counts as empty, and null or blank entries are skipped.
    foreach (var entry in file.Items ?? [])
    {
      var item = entry?.Item?.Trim() ?? "";
      if (entry == null || item.Length == 0) continue;
      // When a name appears twice, the first entry wins.
      if (result.Exists(e => e.Item == item))
      {
        ReignOfKingsPlugin.Log.LogWarning($"[Decree] Double drop item {item} is listed twice; the first entry is used.");
        continue;
      }

      // Names are only checked against the item database once it exists; before that, every name
      // is kept.
      if (ObjectDB.instance != null && !RoKItems.Find(item))
      {
        ReignOfKingsPlugin.Log.LogWarning($"[Decree] Unknown double drop item {item} ignored.");
        continue;
      }

      // Minutes below one are raised to one, e.g. 0 becomes 1 and 45 stays 45.
      result.Add(new DoubleDropEntry
      {
        Item = item,
        Cost = KingUpkeep.ParseCost(entry.Cost ?? ""),
        Minutes = Mathf.Max(1f, entry.Minutes),
      });
    }

    return result;
  }

  private static List<DoubleDropEntry> _items = new();
  /// <summary>
  /// Starts at MinValue so the first Reload parses the file.
  /// </summary>
  private static DateTime _stamp = DateTime.MinValue;
}
