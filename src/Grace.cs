using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ReignOfKings;

/// <summary>
/// While the grace decree is active, a storm or rain queued in a protected
/// biome is swapped for the first clear environment that biome offers,
/// unless a random event overrides the weather.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "QueueEnvironment", typeof(string))]
internal static class EnvMan_QueueEnvironment_Grace
{
  private static void Prefix(EnvMan __instance, ref string name)
  {
    if (!DecreeClient.GraceActive) return;
    // An active random event's weather override wins, so the swap is skipped.
    if (RandEventSystem.instance != null && !string.IsNullOrEmpty(RandEventSystem.instance.GetEnvOverride())) return;

    var sector = __instance.GetBiome();
    if (Array.IndexOf(DecreeRules.GraceBiomes, sector.Biome) < 0) return;

    var env = __instance.GetEnv(name);
    if (env == null || !EnvMan_GetAvailableEnvironments_Grace.IsBadWeather(env)) return;

    var available = __instance.GetAvailableEnvironments(sector);
    if (available == null) return;

    foreach (var entry in available)
    {
      // Picks the first clear entry in list order; if the biome has none, the queued storm is left
      // as it is.
      if (entry.m_env == null || EnvMan_GetAvailableEnvironments_Grace.IsBadWeather(entry)) continue;
      name = entry.m_env.m_name;
      return;
    }
  }
}

/// <summary>
/// While the grace decree is active, a protected biome offers only its clear
/// environments, as long as it has at least one.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
internal static class EnvMan_GetAvailableEnvironments_Grace
{
  private static void Postfix(BiomeSector biome, List<EnvEntry> __result)
  {
    if (!DecreeClient.GraceActive || __result == null || __result.Count == 0) return;
    if (Array.IndexOf(DecreeRules.GraceBiomes, biome.Biome) < 0) return;

    var clear = 0;
    foreach (var entry in __result)
    {
      if (!IsBadWeather(entry)) clear++;
    }

    // If no entry is clear, the list is kept so the biome never ends up with no environment. If
    // all are clear, there is nothing to remove.
    if (clear == 0 || clear == __result.Count) return;
    __result.RemoveAll(IsBadWeather);
  }

  internal static bool IsBadWeather(EnvEntry entry)
  {
    // A resolved EnvSetup is judged by its wet flag and its name; otherwise only the environment
    // name string is checked.
    if (entry.m_env != null) return IsBadWeather(entry.m_env);
    return IsBadWeatherName(entry.m_environment ?? "");
  }

  internal static bool IsBadWeather(EnvSetup environment)
  {
    return environment.m_isWet || IsBadWeatherName(environment.m_name);
  }

  private static bool IsBadWeatherName(string name)
  {
    // Any name containing "storm" or "rain" in any case counts, so a name like "Rainbow" would be
    // treated as bad weather too.
    return name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 ||
           name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0;
  }
}
