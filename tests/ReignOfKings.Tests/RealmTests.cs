// Jobs 15-18: the realm button and window, the duel, the revolt and the Guilds bridge; the two-player jobs run the
// host program as processes (Players.cs).
using System.IO;
using Xunit;

namespace ReignOfKings.Tests;

public class RealmTests
{
    private static string Screen() => TestWorld.Run("screen");

    /// <summary>What a direct call into the plug-in printed (TestWorld.Run captures only its own lines).</summary>
    private static string Capture(System.Action action)
    {
        var before = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try { action(); } finally { System.Console.SetOut(before); }
        return output.ToString();
    }

    [Fact]
    public void RealmButtonDragsSavesOpensTabsWithLiveTimersAndCloses()
    {
        TestWorld.Fresh(("07.02 - MinReignMinutes", 1.04f));
        TestWorld.Run("rokkingset Alice", "inventory", "key ctrl down");
        Assert.Contains("to (120, 50)", TestWorld.Run("drag Realm 100 50", "key ctrl up"));
        Assert.DoesNotContain("RoK_RealmMenu", Screen());
        Assert.Contains("01.01 - RealmButtonPosition = {\"x\":120,\"y\":50}",
            File.ReadAllText(Path.Combine(TestWorld.Root, "BepInEx", "config", "caldebex.ReignOfKings.cfg")));

        string realm = TestWorld.Run("click Realm", "screen");
        foreach (var text in new[] { "[Realm] (disabled)", "[Tax]", "[Dethrone]", "[Chronicle]", "King Alice", "Protected for 2 min" })
            Assert.Contains(text, realm);
        Assert.True(TestWorld.Until(() => Screen().Contains("Protected for 1 min"), 8f));
        Assert.Contains("Taxed items", TestWorld.Run("click Tax", "screen"));
        Assert.Contains("The king can't revolt against himself.", TestWorld.Run("click Dethrone", "screen"));

        TestWorld.Run("key esc");
        Assert.DoesNotContain("RoK_RealmMenu", Screen());
        TestWorld.Run("click Realm", "inventory");
        string shown = Screen();
        Assert.DoesNotContain("RoK_RealmMenu", shown);
        Assert.Contains("Inventory_screen", shown);
    }

    [Fact]
    public void ChallengeIsRefusedWithoutKingFeeOrOnlineKingAndWhenDisabled()
    {
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f));
        string tab = TestWorld.Run("inventory", "click Realm", "click Dethrone", "screen");
        Assert.Contains("There is no king.", tab);
        Assert.Contains("[Challenge the king] (disabled)", tab);

        KingServer.Crown("Steam_9", "Zed");
        Assert.Contains("[Challenge the king]\n", TestWorld.Run("wait 1.2", "screen").Replace("\r", ""));
        Assert.Contains("You can't pay the duel fee, missing Coins 200.", TestWorld.Run("click Challenge the king"));
        TestWorld.Run("spawn Coins 200", "wait 0.5", "click Challenge the king");
        Assert.Contains("The king is not online.", TestWorld.Run("click Yes", "wait 0.3"));
        Assert.Contains("Coins x200", TestWorld.Run("inv"));
        Assert.Equal(DuelPhase.None, RealmServer.Phase);

        TestWorld.Set("11.01 - Enabled", false);
        Assert.Contains("Duels are disabled.", TestWorld.Run("wait 1.2", "click Realm", "click Dethrone", "screen"));
    }

    [Fact]
    public void LoneSubjectRevoltNeedsMinPlayersThenOverthrowsAndCoolsDown()
    {
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f), ("12.03 - MinPlayers", 2));
        KingServer.Crown("Steam_9", "Zed");
        TestWorld.Run("inventory", "click Realm", "click Dethrone");
        Assert.Contains("A revolt needs 2 players online.", TestWorld.Run("click Start a revolt"));
        Assert.True(KingData.HasKing);

        TestWorld.Set("12.03 - MinPlayers", 1);
        string won = TestWorld.Run("click Start a revolt");
        Assert.Contains("Alice started a revolt against King Zed!", won);
        Assert.Contains("The revolt succeeded! King Zed was overthrown.", won);
        Assert.False(KingData.HasKing);

        KingServer.Crown("Steam_9", "Zed");
        Assert.Contains("A revolt can't start again yet.", Capture(() => RealmClient.Request(RealmOp.StartRevolt)));
        Assert.Contains("Next revolt in 60 min", TestWorld.Run("click Realm", "click Dethrone", "screen"));
    }

    [Fact]
    public void KingsGuildGetsTaxShareOfficerTreasuryBlocksAndAchievement()
    {
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f), ("12.03 - MinPlayers", 1));
        File.WriteAllText(Path.Combine(TestWorld.Root, "BepInEx", "config", "guilds.txt"),
            "Knights;7;Steam_9;Zed;Leader\nKnights;7;Steam_1;Alice;Officer\nCrows;8;Steam_3;Carol;Leader\n");
        Assert.Contains("Guild Knights achievement RoK Crowned", Capture(() => KingServer.Crown("Steam_9", "Zed")));
        TestWorld.Run("roktaxset 20", "wait 2.2");
        Assert.Equal(0.1f, TaxRules.RateFor("Steam_1", "Alice"), 3);
        Assert.Equal(0.2f, TaxRules.RateFor("Steam_3", "Carol"), 3);

        string realm = TestWorld.Run("inventory", "click Realm", "screen");
        Assert.Contains("Guild Knights", realm);
        Assert.Contains("Your guild pays 10%.", realm);
        string tab = TestWorld.Run("click Dethrone", "screen");
        Assert.Contains("Members of the king's guild can't challenge him.", tab);
        Assert.Contains("Members of the king's guild can't join a revolt.", tab);
        Assert.Contains("Members of the king's guild can't join a revolt.", Capture(() => RealmClient.Request(RealmOp.StartRevolt)));

        TestWorld.Run("key esc", "goto -1036 780", "wait 1");
        Assert.Contains("Members of the king's guild can't claim his throne.", GoAndUse("Trono"));
        Assert.Contains("RoK_TreasuryMenu", GoAndUse("TesouroReal") + Screen());
        TestWorld.Run("key esc");
        TestWorld.Set("03.05 - OfficerDeposit", false);
        Assert.Contains("Only the king may open the treasury.", GoAndUse("TesouroReal"));

        TestWorld.Set("03.01 - Enabled", false);
        Assert.Equal(0.2f, TaxRules.RateFor("Steam_1", "Alice"), 3);
    }

    /// <summary>The host walks to the object so named and uses it; returns what it printed.</summary>
    private static string GoAndUse(string name)
    {
        var m = System.Text.RegularExpressions.Regex.Match(TestWorld.Run("find " + name), name + @" (-?[\d.]+) -?[\d.]+ (-?[\d.]+)");
        return TestWorld.Run($"goto {m.Groups[1].Value} {m.Groups[2].Value}", "stand", "use", "wait 0.5");
    }

    [Fact]
    public void DuelFeeFleeCooldownThenKingsDeathDethrones()
    {
        const string ini = "[07 - King]\n07.02 - MinReignMinutes = 0\n[11 - Duel]\n11.02 - KingArrivalSeconds = 20\n"
            + "11.04 - LoserCooldownMinutes = 0.1\n11.05 - GlobalCooldownMinutes = 0\n11.07 - OutOfAreaSeconds = 2\n";
        using var players = new Players(24410, ini);
        var alice = players.Host("Alice", "Steam_1");
        var bob = players.Join("Bob", "Steam_2");
        alice.Run("rokkingset Alice", "goto -1036 780", "wait 1");
        bob.Run("goto -1036 780", "wait 1", "spawn Coins 200", "wait 1");
        bob.GoTo("Duel_Stone", 1f);
        Assert.Contains("Fee Coins 200/200", bob.Run("hover"));
        Assert.Contains("Challenge King Alice?", bob.Run("use", "screen"));
        bob.Run("click Yes");
        alice.WaitFor("Bob challenges you!");
        bob.WaitFor("The duel begins! King Alice against Bob");
        Assert.Contains("inventory: empty", bob.Run("wait 0.5", "inv"));
        Assert.Contains("pvp can't be switched now", alice.Run("wait 0.5", "pvp off"));
        bob.Run("hit Alice");
        alice.WaitFor("Damage taken 20");

        bob.Run("goto -1036 700");
        bob.WaitFor("Bob left the royal lands!");
        alice.WaitFor("Bob fled the duel. King Alice keeps the throne.", 10);
        Assert.Contains("1 kinds of items in the vault", alice.Run("rokrealmstatus"));
        bob.Run("goto -1036 780", "wait 1", "spawn Coins 200", "wait 1");
        bob.GoTo("Duel_Stone", 1f);
        Assert.Contains("You can challenge again in 1 min.", bob.Run("use"));

        bob.Run("wait 6", "use", "click Yes");
        bob.WaitFor("The duel begins!");
        alice.Run("wait 0.5", "die");
        bob.WaitFor("Bob defeated King Alice!", 10);
        alice.WaitFor("King Alice lost the throne to Bob in a duel.");
        Assert.Contains("No king", alice.Run("rokrealmstatus"));
    }

    [Fact]
    public void RevoltFailsOnTimeThenCoolsDownThenVotesOverthrowTheKing()
    {
        const string ini = "[07 - King]\n07.02 - MinReignMinutes = 0\n[12 - Revolt]\n12.03 - MinPlayers = 3\n"
            + "12.04 - DurationMinutes = 0.05\n12.05 - CooldownMinutes = 0.1\n";
        using var players = new Players(24411, ini);
        var alice = players.Host("Alice", "Steam_1");
        var bob = players.Join("Bob", "Steam_2");
        alice.Run("rokkingset Alice");
        bob.Run("inventory", "click Realm", "click Dethrone");
        Assert.Contains("A revolt needs 3 players online.", bob.Run("click Start a revolt"));

        var carol = players.Join("Carol", "Steam_3");
        bob.Run("click Start a revolt");
        Assert.Contains("Votes 1 of 2", carol.Run("inventory", "click Realm", "click Dethrone", "screen"));
        alice.WaitFor("The revolt against King Alice failed.", 10);
        Assert.Contains("A revolt can't start again yet.", bob.Run("click Start a revolt", "wait 0.5"));

        bob.Run("wait 6", "click Realm", "click Dethrone", "click Start a revolt");
        carol.WaitFor("Bob started a revolt against King Alice!");
        carol.Run("wait 1.2", "click Vote");
        alice.WaitFor("The revolt succeeded! King Alice was overthrown.");
        Assert.Contains("No king", alice.Run("rokrealmstatus"));
    }
}
