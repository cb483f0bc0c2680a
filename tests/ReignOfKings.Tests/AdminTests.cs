// Jobs 25, 26 and 29: the admin console commands for the realm's state, the crown, events and cooldowns.
using Xunit;
using static ReignOfKings.Tests.TestWorld;

namespace ReignOfKings.Tests;

public class AdminTests
{
    /// <summary>
    /// The status is read twice. While the host only sits on the throne, it must name the claimant
    /// and report no king. After an admin crowning, the claim line must be gone and the new king's
    /// protection time and tax must show.
    /// </summary>
    [Fact]
    public void RealmStatus_ShowsTheClaimThenTheKing()
    {
        Fresh();
        CrownTests.Sit();
        string status = Run("rokrealmstatus");
        Assert.Contains("No king", status);
        Assert.Contains("Alice is claiming the throne", status);
        Assert.Contains("0 crown cooldowns", status);
        // The text returned for several commands is searched for the status printed after the
        // crowning has taken effect.
        status = Run("rokkingset Alice", "rokrealmstatus");
        Assert.Contains("King Alice (" + KingClient.LocalUserId + ")", status);
        Assert.Contains("protected 60 min more", status);
        Assert.Contains("Tax 0% (max 30%)", status);
        Assert.DoesNotContain("is claiming", status);
    }

    /// <summary>
    /// Bob is not online, so naming him is refused and he is crowned directly on the server
    /// instead. Crowning the host by the lowercase name then dethrones Bob, gives him a crown
    /// cooldown and marks the reign as admin-crowned.
    /// </summary>
    [Fact]
    public void KingSet_CrownsAnOnlinePlayerOverTheOldKing()
    {
        Fresh();
        Assert.Contains("Usage - rokkingset NAME", Run("rokkingset"));
        Assert.Contains("Player Bob is not online.", Run("rokkingset Bob"));
        CrownTests.CrownBob();
        string output = Run("rokkingset alice");
        Assert.Contains("King Bob was removed by an admin.", output);
        Assert.Contains("Alice is now the king.", output);
        Assert.True(KingClient.IsLocalKing);
        Assert.True(KingData.Current.AdminCrowned);
        Assert.True(KingData.CooldownRemaining("Steam_9") > 0);
        // Crowning the sitting king again prints no removal line.
        Assert.DoesNotContain("removed by an admin", Run("rokkingset Alice"));
    }

    [Fact]
    public void EventCancel_EndsTheRunningClaim()
    {
        Fresh();
        // "crown" is not an accepted kind, so the usage text comes back. "claim" with no claim
        // running and "duel" while only a claim runs both find nothing to cancel.
        Assert.Contains("Usage - rokeventcancel [all|claim|duel|revolt]", Run("rokeventcancel crown"));
        Assert.Contains("Nothing to cancel.", Run("rokeventcancel claim"));
        CrownTests.Sit();
        Assert.Contains("Nothing to cancel.", Run("rokeventcancel duel"));
        // With no argument the running claim is cancelled and announced as failed, and both the
        // client's claiming flag and the server's claimant name are cleared.
        string output = Run("rokeventcancel");
        Assert.Contains("The claim of Alice failed.", output);
        Assert.Contains("Cancelled.", output);
        Assert.False(KingClient.Claiming);
        Assert.Equal("", KingServer.ClaimantName);
    }

    [Fact]
    public void Cooldowns_ClearedForOneOrAllAndResetByKind()
    {
        Fresh();
        CrownTests.CrownBob();
        // Bob is replaced by the host, who is then removed, so both Steam_9 and the host hold a
        // crown cooldown, which gives the two entries.
        Run("rokkingset Alice", "rokkingremove");
        var data = KingData.Current;
        Assert.Equal(2, data.CooldownUntilTicks.Count);
        Assert.Contains("Cooldowns cleared for Alice.", Run("rokcooldownsclear Alice"));
        Assert.Contains("No cooldowns for Alice.", Run("rokcooldownsclear Alice"));
        // Once the host's entry is gone, the bare command clears the single one left, Bob's.
        Assert.Contains("1 cooldowns cleared.", Run("rokcooldownsclear"));
        // Every kind of cooldown is armed RoKTime.TicksIn(600) ahead, so each reset kind has
        // something to clear.
        data.DuelCooldownUntilTicks["Steam_9"] = data.CooldownUntilTicks["Steam_9"] = data.NextRevoltTicks = data.NextDuelTicks = RoKTime.TicksIn(600);
        // A player name is refused for the revolt kind, and a bare reset with no kind gets the
        // usage text too.
        Assert.Contains("Usage - rokcooldownreset all|crown|duel|revolt [player]", Run("rokcooldownreset revolt Bob"));
        Assert.Contains("Usage", Run("rokcooldownreset"));
        Assert.Contains("Cooldowns reset (crown) for Steam_9.", Run("rokcooldownreset crown Steam_9"));
        Assert.Empty(data.CooldownUntilTicks);
        // A duel reset for one player leaves the realm-wide NextDuelTicks set; only the reset with
        // "all" and no player clears it.
        Assert.Contains("Cooldowns reset (duel) for Steam_9.", Run("rokcooldownreset duel Steam_9"));
        Assert.NotEqual(0L, data.NextDuelTicks);
        Run("rokcooldownreset revolt");
        Assert.Equal(0L, data.NextRevoltTicks);
        Run("rokcooldownreset all");
        Assert.Equal(0L, data.NextDuelTicks);
    }
}
