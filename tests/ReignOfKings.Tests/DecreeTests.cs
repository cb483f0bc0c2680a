// Jobs 20-23 (drop-bonus, peace, harvest and weather decrees), ordered by the king from the treasury's Decrees tab.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Runs the king's decrees end to end in the test world. Each test resets the world and writes its
/// own charter files under Configs/Decrees. It then has Alice, crowned and holding 1000 vault
/// coins, order a decree from the treasury's Decrees tab, and checks the broadcast text, the vault
/// balance and the game effect. Some tests end a decree early by moving its end ticks to now and
/// polling until the server clears them. Dispose removes the whole Decrees folder after each test,
/// so every test starts from an absent charter folder. The last test calls the bonus rounding
/// helper directly and needs no world.
/// </summary>
public class DecreeTests : IDisposable
{
    /// <summary>Each test's charters go after it, so the next reads write the default ones again.</summary>
    public void Dispose()
    {
        // The recursive delete removes every folder that Charter wrote during the test. The Exists
        // check keeps a test that wrote no charter from throwing here.
        string dir = Path.Combine(TestWorld.DataFolder, "Configs", "Decrees");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>Replaces the charters of Configs/Decrees/FOLDER by one file a.cfg (none when text is null).</summary>
    private static void Charter(string folder, string text, string cost = "100")
    {
        // The folder is wiped before writing, so a charter from an earlier call in the same test
        // cannot linger beside the new a.cfg; the loop over weather charters depends on this.
        string dir = Path.Combine(TestWorld.DataFolder, "Configs", "Decrees", folder);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // The [Decree] header fixes the name, a Coins cost (100 unless given), 5 min of duration
        // and 10 of cooldown; the decree's own section follows after a blank line. With the
        // default cost one order takes the vault from 1000 to 900.
        if (text != null)
            File.WriteAllText(Path.Combine(dir, "a.cfg"), "[Decree]\nName = Test Decree\nCost = Coins:" + cost + "\nDurationMinutes = 5\nCooldownMinutes = 10\n\n" + text);
    }

    /// <summary>Alice is crowned with 1000 coins in the vault, opens the treasury and picks the Decrees tab.</summary>
    private static string OpenDecrees(string tab)
    {
        // Invariant formatting keeps a dot as the decimal mark in the goto coordinates, whatever
        // the test machine's culture.
        TestWorld.Run("rokkingset Alice", "rokvaultedit add Coins 1000", FormattableString.Invariant($"goto {CastleState.Position.x} {CastleState.Position.z}"));
        // The treasury chest may not exist on the first frame after arriving at the castle, so
        // Until polls for it before its position is read.
        Assert.True(TestWorld.Until(() => UnityEngine.Object.FindObjectsOfType<TreasuryChest>().Length > 0));
        Vector3 chest = UnityEngine.Object.FindObjectsOfType<TreasuryChest>()[0].transform.position;
        // The returned text includes the output of the use and the clicks, so callers can assert
        // on tab contents.
        return TestWorld.Run(FormattableString.Invariant($"goto {chest.x} {chest.z}"), "use", "click Decrees", "click " + tab);
    }

    /// <summary>
    /// The opening output is joined with the confirmation output, so a broadcast printed by either
    /// step can be asserted in the result.
    /// </summary>
    private static string Order(string tab) => OpenDecrees(tab) + TestWorld.Run("click Decree", "click Yes");

    /// <summary>
    /// With no arguments the command lists the vault, which tests match as "Coins 900" and similar.
    /// </summary>
    private static string Vault() => TestWorld.Run("rokvaultedit");

    [Fact]
    public void DropBonusDecreeGrowsItsCategoriesUntilItEndsThenCoolsDown()
    {
        TestWorld.Fresh();
        Charter("DropBonus", "[Drop Bonus]\nTreesPercent = 100\n");
        Assert.Contains("King Alice decreed Test Decree for 5 min!", Order("Bounty"));
        Assert.Contains("Coins 900", Vault());
        // Trees get +100 %, so the beech's wood is expected at 20 here against 10 once the decree
        // ends. The mushroom is outside the charter's categories and stays x1.
        string wood = TestWorld.Run("goto -900 780", "spawn Beech1", "hit", "hit", "hit", "spawn Pickable_Mushroom", "use");
        Assert.Contains("Added Wood x20", wood);
        Assert.Contains("Added Mushroom x1", wood);
        // Moving the end to now expires the decree without waiting 5 min; the server marks the end
        // by setting DropEndTicks back to 0.
        DecreeServer.Current.DropEndTicks = RoKTime.Now;
        Assert.True(TestWorld.Until(() => DecreeServer.Current.DropEndTicks == 0, 5f));
        Assert.Contains("The bounty decree has ended.", TestWorld.Run("screen"));
        Assert.Contains("can be issued again in 15 min", OpenDecrees("Bounty") + TestWorld.Run("screen"));
        Assert.Contains("Added Wood x10", TestWorld.Run("goto -900 780", "spawn Beech1", "hit", "hit", "hit"));
    }

    [Fact]
    public void PeaceDecreeKeepsPvPOff()
    {
        TestWorld.Fresh();
        // An empty Peace folder is expected to give the built-in King's Peace, 30 min long, rather
        // than a Test Decree.
        Charter("Peace", null);
        // PvP is switched on first, so the assertions below show that the decree turns it off and
        // then locks it.
        Assert.Contains("PvP on", TestWorld.Run("pvp on"));
        string output = Order("Peace");
        Assert.Contains("King Alice decreed King's Peace for 30 min. No PvP!", output);
        Assert.Contains("pvp can't be switched now", TestWorld.Run("pvp on"));
        Assert.False(Player.m_localPlayer.IsPVPEnabled());
        // Hits from another player are dropped, a creature's still land.
        TestWorld.Run("spawn Player", "spawn Boar");
        Player me = Player.m_localPlayer;
        // Measures the health lost to one 10-slash hit delivered straight through RPC_Damage with
        // the given attacker, so no weapon or skill changes the number.
        float Hit(Character from)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(from);
            float health = me.GetHealth();
            me.RPC_Damage(0L, hit);
            return health - me.GetHealth();
        }
        // The other player's hit is expected to do nothing, while the boar's hit takes the full
        // 10.
        Assert.Equal(0f, Hit(Character.s_characters.First(c => c is Player && c != me)));
        Assert.Equal(10f, Hit(Character.s_characters.First(c => !(c is Player))));
    }

    [Fact]
    public void HarvestDecreeSpeedsGrowthAndRespawnByItsPercent()
    {
        TestWorld.Fresh();
        Charter("Harvest", "[Harvest]\nGrowthPercent = 25\n");
        TestWorld.Run("goto -900 780", "spawn sapling_carrot");
        Plant plant = UnityEngine.Object.FindObjectsOfType<Plant>().Single();
        float grow = plant.GetGrowTime();
        Assert.Contains("King Alice decreed Test Decree for 5 min!", Order("Harvest"));
        // GrowthPercent 25 is expected to cut the grow time to a quarter; for example a 4000 s
        // time becomes 1000 s, compared to three decimals.
        Assert.Equal(grow * 0.25f, plant.GetGrowTime(), 3);
        // A mushroom comes back after 240 min, here a quarter of it.
        Assert.Contains("Added Mushroom x1", TestWorld.Run("goto -900 780", "spawn Pickable_Mushroom", "use", "skiptime 3700"));
        // The frames after skipping time let the picked mushroom respawn before it is used again.
        Host.RunFrames(2.5f);
        Assert.Contains("Added Mushroom x1", TestWorld.Run("use"));
    }

    [Fact]
    public void WeatherDecreeGivesItsBiomesTheEnvironmentUntilItEnds()
    {
        TestWorld.Fresh();
        // The charter folder is Grace; the server keys its end time as "grace", as the test uses
        // below.
        Charter("Grace", "[Weather]\nEnvironment = Rain\nBiomes = Meadows\n");
        // Unlike the bounty broadcast, the weather broadcast is expected to end with a full stop.
        Assert.Contains("King Alice decreed Test Decree for 5 min.", Order("Weather"));
        TestWorld.Run("goto -900 780");
        // Half a second of frames lets the environment change take effect before env is queried.
        Host.RunFrames(0.5f);
        Assert.Contains("biome Meadows env Rain", TestWorld.Run("env"));
        DecreeServer.Current.EndTicks["grace"] = RoKTime.Now;
        Assert.True(TestWorld.Until(() => !DecreeServer.Current.EndTicks.ContainsKey("grace"), 5f));
        Assert.Contains("The weather decree has ended.", TestWorld.Run("screen"));
        Host.RunFrames(0.5f);
        // After the decree ends, the Meadows are expected to leave the rain environment.
        Assert.DoesNotContain("env Rain", TestWorld.Run("env"));
    }

    [Fact]
    public void MistRemovalDecreeClearsTheMistAndGivesItBack()
    {
        TestWorld.Fresh();
        // An empty Environment with RemoveMist set makes a mist-only decree for the Mistlands.
        Charter("Grace", "[Weather]\nEnvironment =\nBiomes = Mistlands\nRemoveMist = true\n");
        Order("Weather");
        // While the decree runs, the mist particles are off and the origin no longer counts as in
        // mist.
        Assert.False(ParticleMist.instance.m_ps.emission.enabled);
        Assert.False(ParticleMist.IsInMist(Vector3.zero));
        DecreeServer.Current.EndTicks["grace"] = RoKTime.Now;
        // Clearing the end tick is expected to turn mist emission back on within 5 s.
        Assert.True(TestWorld.Until(() => ParticleMist.instance.m_ps.emission.enabled, 5f));
    }

    [Fact]
    public void RefusedOrdersTakeNothingFromTheVault()
    {
        // Peace is disabled for this world, so its tab must not appear.
        TestWorld.Fresh(("14.03 - PeaceEnabled", false));
        // A weather charter naming an environment the world lacks is refused before payment.
        Charter("Grace", "[Weather]\nEnvironment = Sandstorm\nBiomes = Meadows\n");
        // A refusal here happens before payment, so the vault keeps the 1000 coins that
        // OpenDecrees added.
        Assert.Contains("This decree is disabled.", Order("Weather"));
        Assert.DoesNotContain("[Peace]", TestWorld.Run("screen"));
        // Empty text leaves a.cfg with only the [Decree] header and no [Harvest] section.
        Charter("Harvest", "");
        Charter("Grace", "[Weather]\nEnvironment = Rain\nBiomes = Meadows\n", "5000");
        // A requester carrying the current king's id lets the test call DecreeServer.Timed
        // directly and skip the UI.
        var king = new KingRequester { Id = KingData.Current.KingId, Name = "Alice" };
        // Kind 0 under the charter name "default" is expected to be disabled.
        DecreeServer.Timed(king, 0, "default");
        Assert.Contains("This decree is disabled.", TestWorld.Run("screen"));
        DecreeServer.Timed(king, 1, "a");
        // Ordering kind 1 twice has the first call succeed and pay 100 (1000 → 900), while the
        // second is refused because a decree of that kind is in force.
        DecreeServer.Timed(king, 1, "a");
        Assert.Contains("A decree of this kind is already in force.", TestWorld.Run("screen"));
        // This charter now costs 5000 against 900 coins, so the vault refuses it and the balance
        // stays at 900.
        DecreeServer.Timed(king, 2, "a");
        Assert.Contains("The vault can't pay for that.", TestWorld.Run("screen"));
        Assert.Contains("Coins 900", Vault());
    }

    [Fact]
    public void ChartersWithBadValuesAreSkipped()
    {
        TestWorld.Fresh();
        // The folder path is read before Charter empties that folder.
        string dir = DropBonuses.FolderPath;
        Charter("DropBonus", null);
        // The test expects an empty DropBonus folder to give four drop bonuses. Each bad file
        // below leaves the count at four: a zero percent, a half-minute duration, and a negative
        // percent next to a valid one.
        Assert.Equal(4, DropBonuses.All.Count);
        File.WriteAllText(Path.Combine(dir, "zero.cfg"), "[Decree]\nName = Zero\n[Drop Bonus]\nTreesPercent = 0\n");
        File.WriteAllText(Path.Combine(dir, "short.cfg"), "[Decree]\nName = Short\nDurationMinutes = 0.5\n[Drop Bonus]\nTreesPercent = 10\n");
        File.WriteAllText(Path.Combine(dir, "minus.cfg"), "[Decree]\nName = Minus\n[Drop Bonus]\nRocksPercent = -5\nTreesPercent = 10\n");
        Assert.Equal(4, DropBonuses.All.Count);
        // Each charter is expected to give no weather options: Rain over Swamp, a biome list that
        // includes Moon, and mist removal outside the Mistlands.
        foreach (string weather in new[] { "Environment = Rain\nBiomes = Swamp", "Environment = Rain\nBiomes = Meadows,Moon", "Environment =\nBiomes = Meadows\nRemoveMist = true" })
        {
            Charter("Grace", "[Weather]\n" + weather + "\n");
            Assert.Empty(DecreeRules.Weather.Options);
        }
        // A growth percent of 150 is expected to be rejected.
        Charter("Harvest", "[Harvest]\nGrowthPercent = 150\n");
        Assert.Empty(DecreeRules.Harvest.Options);
    }

    [Fact]
    public void BonusAmountKeepsTheExpectedValueAndSaturates()
    {
        // A zero amount stays zero and a negative percent leaves the amount unchanged.
        Assert.Equal(0, DecreeClient.BonusAmount(0, 50f));
        Assert.Equal(3, DecreeClient.BonusAmount(3, -10f));
        // Adding 100 % to int.MaxValue − 5 would overflow, so the result is expected to clamp at
        // int.MaxValue.
        Assert.Equal(int.MaxValue, DecreeClient.BonusAmount(int.MaxValue - 5, 100f));
        // 3 plus 50 % is 4.5, so the result is expected to be 4 or 5, which keeps the expected
        // value of 4.5.
        Assert.InRange(DecreeClient.BonusAmount(3, 50f), 4, 5);
        Assert.Equal(6, DecreeClient.BonusAmount(3, 100f));
    }
}
