// Boots the host program in this process: the plug-ins once (their Harmony patches stay for the whole run), then a
// fresh world for each test. Output (console, HUD messages, logs) is captured per command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReignOfKings.Tests;

internal static class TestWorld
{
    private static bool _plugins;
    private static readonly StringWriter Output = new StringWriter();

    internal static string Root => Host.Root;
    internal static string DataFolder => Path.Combine(Host.Root, "BepInEx", "config", "ReignOfKings");

    /// <summary>A new world with a listen-server host player; the plug-ins' saved data is cleared and their
    /// settings are back at their defaults, then changed by <paramref name="settings"/> ("07.01 - ClaimSeconds", 1f).</summary>
    internal static void Fresh(params (string key, object value)[] settings)
    {
        if (_plugins) Host.StopGame();
        else Boot();
        foreach (var entry in Entries().Values) entry.BoxedValue = entry.DefaultValue;
        foreach (var (key, value) in settings) Set(key, value);
        foreach (var dir in new[] { Path.Combine(DataFolder, "SavedData"), Path.Combine(DataFolder, "Configs"), Path.Combine(Root, "worlds") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.Delete(Path.Combine(Root, "BepInEx", "config", "guilds.txt"));
        Output.GetStringBuilder().Clear();
        Host.StartGame();
        Host.RunFrames(0.3f);
    }

    private static void Boot()
    {
        Host.ParseArgs(new[] { "--server", "--name", "Alice", "--id", "Steam_1", "--root", Path.Combine(Path.GetTempPath(), "rok-tests-" + Environment.ProcessId) });
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        foreach (var name in new[] { "ReignOfKings", "Guilds", "BiomeLock" })
        {
            var asm = Assembly.Load(name);
            var dir = Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins", name)).FullName;
            File.Copy(asm.Location, Path.Combine(dir, name + ".dll"), true);
        }
        System.Console.SetOut(Output);
        Host.StartPlugins();
        _plugins = true;
    }

    private static Dictionary<ConfigDefinition, ConfigEntryBase> Entries()
    {
        var config = ((BaseUnityPlugin)Chainloader.PluginInfos["caldebex.ReignOfKings"].Instance).Config;
        return (Dictionary<ConfigDefinition, ConfigEntryBase>)typeof(ConfigFile)
            .GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(config);
    }

    /// <summary>Sets a setting of the plug-in by its key ("09.02 - MaxPercent").</summary>
    internal static void Set(string key, object value) => Entries().Values.Single(e => e.Definition.Key == key).BoxedValue = value;

    /// <summary>Runs input lines as the host's standard input would, then frames; returns what they printed.</summary>
    internal static string Run(params string[] lines)
    {
        int start = Output.GetStringBuilder().Length;
        foreach (var line in lines)
        {
            Host.Run(line);
            Host.RunFrames(0.1f);
        }
        return Output.GetStringBuilder().ToString(start, Output.GetStringBuilder().Length - start);
    }

    /// <summary>Runs frames until the condition holds or the seconds pass.</summary>
    internal static bool Until(Func<bool> condition, float seconds = 10f)
    {
        float until = Time.realtimeSinceStartup + seconds;
        while (!condition())
        {
            if (Time.realtimeSinceStartup > until) return false;
            Host.RunFrames(0.05f);
        }
        return true;
    }
}
