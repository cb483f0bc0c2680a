// Job 1 (load) and job 25 (realm status): the plug-in loads through the chainloader and answers its console command.
using System.IO;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Checks that the plugin boots through the chainloader set up by TestWorld. It must write its
/// config file with its numbered sections and answer rokrealmstatus. It must also pick up a config
/// edit made on disk while frames run, with no restart.
/// </summary>
public class StartTests
{
    [Fact]
    public void PluginLoadsWritesConfigAndAnswersRealmStatus()
    {
        TestWorld.Fresh();
        // The file name is the plugin id that TestWorld also uses to find the plugin in the
        // chainloader.
        string cfg = File.ReadAllText(Path.Combine(TestWorld.Root, "BepInEx", "config", "caldebex.ReignOfKings.cfg"));
        Assert.Contains("[04 - Castle]", cfg);
        Assert.Contains("[16 - ", cfg);
        string output = TestWorld.Run("rokrealmstatus");
        Assert.Contains("Castle", output, System.StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ConfigFileEditIsReloadedWhileRunning()
    {
        TestWorld.Fresh();
        Assert.True(HarmonyLib.Harmony.HasAnyPatches(ReignOfKingsPlugin.ModGUID));
        // The condition never holds, so this simply runs frames for four seconds.
        TestWorld.Until(() => false, 4f);
        string path = Path.Combine(TestWorld.Root, "BepInEx", "config", "caldebex.ReignOfKings.cfg");
        // The edit relies on the default line reading exactly "09.02 - MaxPercent = 30". If it
        // does not, nothing changes and Until gives up after its default ten seconds.
        File.WriteAllText(path, File.ReadAllText(path).Replace("09.02 - MaxPercent = 30", "09.02 - MaxPercent = 45"));
        Assert.True(TestWorld.Until(() => ReignOfKingsPlugin.CE_Tax_MaxPercent.Value == 45f));
    }
}
