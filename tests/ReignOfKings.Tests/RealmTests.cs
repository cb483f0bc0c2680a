// Jobs 15-18: the realm button and window, the duel, the revolt and the Guilds bridge; the two-player jobs run the
// host program as processes (Players.cs).
using System;
using System.IO;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Tests the realm features: the movable realm button and its window, duel challenges, revolts, and
/// the effects of the king's guild. Single-process tests drive TestWorld with UI commands, and
/// change settings through Fresh and Set using "NN.NN - Name" keys. The two multi-player tests
/// start separate host processes with Players, each on its own loopback port with an ini string,
/// and wait on each process's output. Capture collects what direct plug-in calls print, since Run
/// returns only its own command output.
/// </summary>
public class RealmTests
{
    private static string Screen() => TestWorld.Run("screen");

    /// <summary>
    /// On failure the whole output is put into the message, which a plain Contains assert would not
    /// show.
    /// </summary>
    private static void Has(string output, string text) => Assert.True(output.Contains(text), $"no \"{text}\" in:\n{output}");

    /// <summary>What a direct call into the plug-in printed (TestWorld.Run captures only its own lines).</summary>
    private static string Capture(Action action)
    {
        var before = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        // The finally restores the previous console writer even if the action throws, so later
        // output is not lost into the StringWriter.
        try { action(); } finally { System.Console.SetOut(before); }
        return output.ToString();
    }

    [Fact]
    public void RealmButtonDragsSavesOpensTabsWithLiveTimersAndCloses()
    {
        // 1.04 min is 62.4 s, so the protection timer is expected to read 2 min at first and 1 min
        // a few seconds later.
        TestWorld.Fresh(("07.02 - MinReignMinutes", 1.04f));
        // Holding ctrl makes the button drag rather than open the menu, which the next assertion
        // checks.
        TestWorld.Run("rokkingset Alice", "inventory", "key ctrl down");
        Has(TestWorld.Run("drag Realm 100 50", "key ctrl up"), "to (120, 50)");
        Assert.DoesNotContain("RoK_RealmMenu", Screen());
        // The dropped position is saved to the plug-in's config file as JSON.
        Assert.Contains("01.01 - RealmButtonPosition = {\"x\":120,\"y\":50}",
            File.ReadAllText(Path.Combine(TestWorld.Root, "BepInEx", "config", "caldebex.ReignOfKings.cfg")));

        string realm = TestWorld.Run("click Realm", "click Realm", "screen");
        // The Realm tab is shown disabled because it is the tab already open.
        foreach (var text in new[] { "[Realm] (disabled)", "[Tax]", "[Dethrone]", "[Chronicle]", "King Alice", "Protected for 2 min" })
            Has(realm, text);
        Assert.True(TestWorld.Until(() => Screen().Contains("Protected for 1 min"), 8f));
        Has(TestWorld.Run("click Tax", "screen"), "Taxed items");
        Has(TestWorld.Run("click Dethrone", "screen"), "The king can't revolt against himself.");

        TestWorld.Run("key esc");
        // Esc closes the realm window, and opening the inventory afterwards also closes it.
        Assert.DoesNotContain("RoK_RealmMenu", Screen());
        TestWorld.Run("click Realm", "inventory");
        string shown = Screen();
        Assert.DoesNotContain("RoK_RealmMenu", shown);
        Has(shown, "Inventory_screen");
    }

    [Fact]
    public void ChallengeIsRefusedWithoutKingFeeOrOnlineKingAndWhenDisabled()
    {
        // With no king on the throne the challenge button is disabled.
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f));
        string tab = TestWorld.Run("inventory", "click Realm", "click Dethrone", "screen");
        Has(tab, "There is no king.");
        Has(tab, "[Challenge the king] (disabled)");

        TestWorld.Run("key esc");
        CrownZed();
        Has(TestWorld.Run("click Realm", "screen").Replace("\r", ""), "[Challenge the king]\n");
        // The duel fee is 200 coins, and the refusal names what is missing.
        Has(TestWorld.Run("click Challenge the king"), "You can't pay the duel fee, missing Coins 200.");
        TestWorld.Run("spawn Coins 200", "wait 0.5", "click Challenge the king");
        Has(TestWorld.Run("click Yes", "wait 0.3"), "The king is not online.");
        // When the king is offline the challenge fails, and the 200 coins stay with the challenger
        // with no duel phase started.
        Has(TestWorld.Run("inv"), "Coins x200");
        Assert.Equal(DuelPhase.None, RealmServer.Phase);

        TestWorld.Set("11.01 - Enabled", false);
        Has(TestWorld.Run("wait 1.2", "click Realm", "click Dethrone", "screen"), "Duels are disabled.");
    }

    [Fact]
    public void LoneSubjectRevoltNeedsMinPlayersThenOverthrowsAndCoolsDown()
    {
        // MinPlayers 2 with only the host online makes the first revolt attempt fail.
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f), ("12.03 - MinPlayers", 2));
        CrownZed();
        TestWorld.Run("inventory", "click Realm", "click Dethrone");
        Has(TestWorld.Run("click Start a revolt"), "A revolt needs 2 players online.");
        Assert.True(KingData.HasKing);

        TestWorld.Set("12.03 - MinPlayers", 1);
        // With one player enough, the lone subject's revolt is expected to succeed at once and
        // clear the throne.
        string won = TestWorld.Run("click Start a revolt");
        Has(won, "Alice started a revolt against King Zed!");
        Has(won, "The revolt succeeded! King Zed was overthrown.");
        Assert.False(KingData.HasKing);

        CrownZed();
        // The request is called directly, and its refusal is read through Capture.
        Has(Capture(() => RealmClient.Request(RealmOp.StartRevolt)), "A revolt can't start again yet.");
        Has(TestWorld.Run("click Realm", "click Dethrone", "screen"), "Next revolt in 60 min");
    }

    [Fact]
    public void KingsGuildGetsTaxShareOfficerTreasuryBlocksAndAchievement()
    {
        TestWorld.Fresh(("07.02 - MinReignMinutes", 0f), ("12.03 - MinPlayers", 1));
        string guilds = Path.Combine(TestWorld.Root, "BepInEx", "config", "guilds.txt");
        // Zed leads Knights, Alice is an officer of Knights, and Carol leads another guild.
        File.WriteAllText(guilds, "Knights;7;Steam_9;Zed;Leader\nKnights;7;Steam_1;Alice;Officer\nCrows;8;Steam_3;Carol;Leader\n");
        try
        {
            Has(Capture(CrownZed), "Guild Knights achievement RoK Crowned");
            // With a 20 % tax, the king's guild is expected to pay half of it (0.1) while others
            // pay the full 0.2.
            TestWorld.Run("roktaxset 20");
            Assert.True(TestWorld.Until(() => RoKGuilds.LocalInKingGuild, 5f));
            Assert.Equal(0.1f, TaxRules.RateFor("Steam_1", "Alice"), 3);
            Assert.Equal(0.2f, TaxRules.RateFor("Steam_3", "Carol"), 3);

            string realm = TestWorld.Run("inventory", "click Realm", "click Realm", "screen");
            Has(realm, "Guild Knights");
            Has(realm, "Your guild pays 10%.");
            string tab = TestWorld.Run("click Dethrone", "screen");
            Has(tab, "Members of the king's guild can't challenge him.");
            Has(tab, "Members of the king's guild can't join a revolt.");
            Has(Capture(() => RealmClient.Request(RealmOp.StartRevolt)), "Members of the king's guild can't join a revolt.");

            TestWorld.Run("key esc", FormattableString.Invariant($"goto {CastleState.Position.x} {CastleState.Position.z}"), "wait 1");
            Has(GoAndUse("Trono"), "Members of the king's guild can't claim his throne.");
            // An officer of the king's guild may open the treasury while 03.05 is on; with it off,
            // the next use is refused.
            Has(GoAndUse("TesouroReal") + Screen(), "RoK_TreasuryMenu");
            TestWorld.Run("key esc");
            TestWorld.Set("03.05 - OfficerDeposit", false);
            Has(GoAndUse("TesouroReal"), "Only the king may open the treasury.");

            TestWorld.Set("03.01 - Enabled", false);
            // With 03.01 off, the guild discount is gone and Alice pays the full 0.2.
            Assert.Equal(0.2f, TaxRules.RateFor("Steam_1", "Alice"), 3);
        }
        finally { File.Delete(guilds); }
    }

    /// <summary>Crowns an offline player once the plug-in has loaded its saved state (its first tick).</summary>
    private static void CrownZed()
    {
        // The assert fails if the state is not loaded within 5 s, so the crown is never set before
        // the saved state is read.
        Assert.True(TestWorld.Until(() => KingData.Loaded, 5f));
        KingServer.Crown("Steam_9", "Zed");
    }

    /// <summary>The host walks to the object so named and uses it; returns what it printed.</summary>
    private static string GoAndUse(string name)
    {
        HuntTests.Near(name);
        return TestWorld.Run("use", "wait 0.5");
    }

    [Fact]
    public void DuelFeeOnlyChallengerHurtsKingFleeCooldownThenKingsDeathDethrones()
    {
        // Short timings keep the test fast: a 0.1 min loser cooldown (6 s), no global cooldown,
        // and 2 s outside the area to count as fleeing.
        const string ini = "[07 - King]\n07.02 - MinReignMinutes = 0\n[11 - Duel]\n11.02 - KingArrivalSeconds = 20\n"
            + "11.04 - LoserCooldownMinutes = 0.1\n11.05 - GlobalCooldownMinutes = 0\n11.07 - OutOfAreaSeconds = 2\n";
        // Each multi-player test uses its own port; the port and player name are also part of each
        // process's temporary root.
        using var players = new Players(24410, ini);
        var alice = players.Host("Alice", "Steam_1");
        var bob = players.Join("Bob", "Steam_2");
        var carol = players.Join("Carol", "Steam_3");
        // The castle centre is read from the status text, so every player can walk to the same
        // point.
        var castle = System.Text.RegularExpressions.Regex.Match(alice.Run("rokrealmstatus"), @"Castle at (-?\d+), (-?\d+)");
        string center = $"goto {castle.Groups[1].Value} {castle.Groups[2].Value}";
        alice.Run("rokkingset Alice", center, "wait 1");
        bob.Run(center, "wait 1", "spawn Coins 200", "wait 1");
        // Bob stands 1 m off the duel stone and then reads the fee on hover.
        bob.GoTo("Duel_Stone", 1f);
        Has(bob.Run("hover"), "Fee Coins 200/200");
        Has(bob.Run("use", "screen"), "Challenge King Alice?");
        bob.Run("click Yes");
        alice.WaitFor("Bob challenges you!");
        bob.WaitFor("The duel begins! King Alice against Bob");
        bob.WaitFor("PvP on");
        alice.Run("screen");
        // Carol is not in the duel, so her hit on Alice must register but do no damage.
        Has(carol.Run(center, "pvp on", "hit Alice"), "hit Player");
        Assert.DoesNotContain("Damage taken", alice.Run("wait 1", "screen"));
        // An empty inventory shows that Bob paid the fee when the duel began.
        Has(bob.Run("wait 0.5", "inv"), "inventory: empty");
        Has(alice.Run("wait 0.5", "pvp off"), "pvp can't be switched now");
        // Only the challenger's hit hurts the king, here for 20.
        bob.Run(center, "hit Alice");
        alice.WaitFor("Damage taken 20");

        // Walking to the origin takes Bob out of the royal lands; after the 2 s limit he loses by
        // fleeing.
        bob.Run("goto 0 0");
        bob.WaitFor("Bob left the royal lands!");
        alice.WaitFor("Bob fled the duel. King Alice keeps the throne.", 10);
        // The vault now holds one kind of item, which the test expects to be the fee.
        Has(alice.Run("rokrealmstatus"), "1 kinds of items in the vault");
        bob.Run(center, "wait 1", "spawn Coins 200", "wait 1");
        bob.GoTo("Duel_Stone", 1f);
        bob.Run("use", "click Yes");
        // Right after losing, Bob is refused by the loser cooldown and keeps his new coins.
        bob.WaitFor("You lost a duel and can't challenge again yet.");
        Has(bob.Run("inv"), "Coins x200");

        // Six seconds cover the 0.1 min loser cooldown, so the next challenge starts a duel.
        bob.Run("wait 6", "use", "click Yes");
        bob.WaitFor("The duel begins!");
        // The king's death during the duel hands the throne to the challenger.
        alice.Run("wait 0.5", "die");
        bob.WaitFor("Bob defeated King Alice!", 10);
        alice.WaitFor("King Alice lost the throne to Bob in a duel.");
        Has(alice.Run("rokrealmstatus"), "No king");
    }

    [Fact]
    public void RevoltFailsOnTimeThenCoolsDownThenVotesOverthrowTheKing()
    {
        // Revolts need 3 players online, last 0.05 min (3 s) and then cool down for 0.1 min (6 s).
        const string ini = "[07 - King]\n07.02 - MinReignMinutes = 0\n[12 - Revolt]\n12.03 - MinPlayers = 3\n"
            + "12.04 - DurationMinutes = 0.05\n12.05 - CooldownMinutes = 0.1\n";
        using var players = new Players(24411, ini);
        var alice = players.Host("Alice", "Steam_1");
        var bob = players.Join("Bob", "Steam_2");
        alice.Run("rokkingset Alice");
        bob.Run("inventory", "click Realm", "click Dethrone");
        bob.Run("click Start a revolt");
        // With only Alice and Bob online, the revolt is refused.
        bob.WaitFor("A revolt needs 3 players online.");

        var carol = players.Join("Carol", "Steam_3");
        // Bob's start counts as his vote, so his button shows Voted and is disabled; Carol sees 1
        // of 2 votes.
        Has(bob.Run("click Start a revolt", "wait 0.5", "screen"), "[Voted] (disabled)");
        Has(carol.Run("inventory", "click Realm", "click Dethrone", "screen"), "Votes 1 of 2");
        // With no second vote, the revolt fails once its 3 s run out.
        alice.WaitFor("The revolt against King Alice failed.", 10);
        carol.WaitFor("The revolt against King Alice failed.");
        Has(bob.Run("wait 1.2", "screen"), "Next revolt in 1 min");

        // After the cooldown Bob starts again, and Carol's vote is enough to overthrow Alice.
        bob.Run("wait 6", "click Start a revolt");
        carol.WaitFor("Bob started a revolt against King Alice!");
        carol.Run("wait 1.2", "click Vote");
        alice.WaitFor("The revolt succeeded! King Alice was overthrown.");
        Has(alice.Run("rokrealmstatus"), "No king");
    }
}
