/*
 * Data shapes for a hunt prize YAML file: a list of prizes, each with a draw number, name, cost
 * string and loosely typed items, plus an item with an amount and a weight of 1 by default.
 */
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using YamlDotNet.Core;

namespace ReignOfKings;

[PublicAPI]
public class HuntPrizeFile
{
  public System.Collections.Generic.List<HuntPrizeEntry> Prizes { get; set; } = [];
}

[PublicAPI]
public class HuntPrizeEntry
{
  public int Draw { get; set; } = 0;

  public string Name { get; set; } = "";

  public string Cost { get; set; } = "";

  public System.Collections.Generic.List<object> Items { get; set; } = [];
}

internal sealed class HuntPrizeItem
{
  internal string Item = "";
  internal int Amount;
  internal float Weight = 1f;
}
