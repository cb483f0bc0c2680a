// Jobs 7-10: claiming the throne, the dethrone rules, the king's perks and the upkeep, played by the host.
using System;
using System.IO;
using Xunit;
using static ReignOfKings.Tests.TestWorld;
using Object = UnityEngine.Object;

namespace ReignOfKings.Tests;

public class CrownTests
{
    /// <summary>Walks the host to the castle and sits on the throne; returns what that printed.</summary>
    internal static string Sit()
    {
        // Standing first ends any earlier sitting. The goto to the seat and the use run in one
        // call, so the returned text holds the claim message.
        Run("stand");
        ToCastle();
        var seat = Object.FindObjectOfType<KingThrone>().transform.Find("attachpoint").position;
        return Run(FormattableString.Invariant($"goto {seat.x} {seat.z}"), "use");
    }

    internal static void ToCastle()
    {
        // Fails unless a castle exists, then goes to its centre and waits until the throne has
        // spawned near the host.
        Assert.True(Until(() => CastleState.HasCastle));
        Run(FormattableString.Invariant($"goto {CastleState.Position.x} {CastleState.Position.z}"));
        Assert.True(Until(() => Object.FindObjectOfType<KingThrone>() != null));
    }

    /// <summary>Crowns an offline player, Bob (Steam_9), once the king's data is loaded.</summary>
    internal static void CrownBob()
    {
        // Bob is not online, so he is crowned directly on the server rather than by command.
        Assert.True(Until(() => KingData.Loaded));
        KingServer.Crown("Steam_9", "Bob");
    }

    /// <summary>Waits for the 2 s tick to make the condition true, then returns the screen.</summary>
    static string After(Func<bool> condition, float seconds = 6f)
    {
        // The default of 6 s covers three of the 2 s ticks.
        Assert.True(Until(condition, seconds));
        return Run("screen");
    }

    [Fact]
    public void Claim_SeatedClaimantIsCrownedAfterClaimSeconds()
    {
        // While the claim runs, the screen shows a progress bar. Once crowned, the conquest sound
        // is playing and the throne's hover names the king.
        Fresh(("07.01 - ClaimSeconds", 1f));
        Assert.Contains("Alice is claiming the throne!", Sit());
        Assert.Contains("bar ", Run("screen"));
        string screen = After(() => KingClient.IsLocalKing);
        Assert.Contains("Alice is the new king!", screen);
        Assert.Equal("Alice", KingData.Current.KingName);
        Assert.Contains(Object.FindObjectsOfType<UnityEngine.AudioSource>(), a => a.clip.name == "sfx_king_conquest");
        Assert.Contains("hover: King Alice reigns", Run("stand", "hover"));
    }

    [Fact]
    public void Claim_StandingUpDamageOrDeathCancels()
    {
        // A claim ends three ways here: standing up, taking 5 blunt damage, and dying. The host
        // sits again before each, so each case starts a fresh claim.
        Fresh();
        Sit();
        Assert.Contains("Your claim was cancelled.", Run("stand"));
        Assert.Equal("", KingServer.ClaimantName);
        Sit();
        Player.m_localPlayer.Damage(new HitData { m_damage = { m_blunt = 5f } });
        Assert.Contains("The claim of Alice failed.", Run("screen"));
        Sit();
        Assert.Equal("Alice", KingServer.ClaimantName);
        Assert.Contains("Your claim was cancelled.", Run("die"));
        Assert.False(KingClient.Claiming);
    }

    [Fact]
    public void Claim_RefusedWhileOccupiedProtectedOrGuildBlocked_ThenUsurps()
    {
        // The checks are passed one at a time. First the throne is occupied. With DirectClaim on,
        // the king's 60 min protection applies. With MinReignMinutes at 0, the guild rule blocks.
        // Last, the claim usurps.
        Fresh(("07.01 - ClaimSeconds", 1f));
        CrownBob();
        Assert.Contains("The throne is occupied.", Sit());
        Set("08.04 - DirectClaim", true);
        Assert.Contains("The king is protected for 60 more min.", Run("stand", "use"));
        Set("07.02 - MinReignMinutes", 0f);
        // The guild file puts Bob as leader and the host as member of guild 7. It is deleted in
        // finally so a failed assert does not leave it behind, and the next claim then succeeds.
        string guilds = Path.Combine(Root, "BepInEx", "config", "guilds.txt");
        File.WriteAllText(guilds, $"Crown;7;Steam_9;Bob;Leader\nCrown;7;{KingClient.LocalUserId};Alice;Member\n");
        try
        {
            Assert.True(Until(() => RoKGuilds.ServerGuildId == 7));
            Assert.Contains("Members of the king's guild can't claim his throne.", Run("stand", "use"));
        }
        finally { File.Delete(guilds); }
        Run("stand", "use");
        string screen = After(() => KingClient.IsLocalKing);
        Assert.Contains("King Bob was usurped by Alice.", screen);
        // The usurped king gets a crown cooldown.
        Assert.True(KingData.CooldownRemaining("Steam_9") > 0);
    }

    [Fact]
    public void Dethrone_AbsenceMaxReignAndLeavingTheLands()
    {
        // Absence of 0.01 min (0.6 s) removes the offline Bob, and a maximum reign of 0.02 min
        // (1.2 s) ends the host's reign. Then, with the limit at 0, leaving the lands past the 1 s
        // tolerance dethrones the host.
        Fresh(("07.04 - AbsenceMinutes", 0.01f), ("08.05 - MaxReignMinutes", 0.02f), ("08.01 - LeaveArea", true), ("08.02 - LeaveAreaToleranceSeconds", 30f));
        CrownBob();
        Assert.Contains("King Bob was dethroned for absence.", After(() => !KingData.HasKing));
        ToCastle();
        Run("rokkingset Alice");
        Assert.Contains("The reign of King Alice has ended.", After(() => !KingData.HasKing));
        Set("08.02 - LeaveAreaToleranceSeconds", 1f);
        Set("08.05 - MaxReignMinutes", 0f);
        Run("rokkingset Alice", "goto 0 0");
        string screen = After(() => !KingData.HasKing);
        Assert.Contains("King Alice left the royal lands! 1 s to return.", screen);
        Assert.Contains("King Alice left the royal lands and lost the throne.", screen);
        // 110 * 60 = 6600 s, so the ex-king's cooldown must still exceed 110 minutes.
        Assert.True(KingData.CooldownRemaining(KingClient.LocalUserId) > 110 * 60);
    }

    [Fact]
    public void Dethrone_DeathFollowsTheDeathRule()
    {
        // With PlayerOnly, death by the die command leaves the host on the throne, and Majesty
        // returns after the respawn. Switching to Any makes the same death dethrone.
        Fresh(("08.03 - Death", KingDeathMode.PlayerOnly));
        Run("rokkingset Alice", "die");
        Assert.True(KingData.HasKing);
        Assert.True(Until(() => !Player.m_localPlayer.IsDead()));
        Assert.True(Until(() => Player.m_localPlayer.GetSEMan().HaveStatusEffect(KingPerks.MajestyHash)));
        Set("08.03 - Death", KingDeathMode.Any);
        Assert.Contains("King Alice died and lost the throne.", Run("die"));
        Assert.False(KingData.HasKing);
    }

    [Fact]
    public void Dethrone_AbdicationAndAdminRemovalLeaveTheExKingACooldown()
    {
        Fresh();
        Run("rokkingset Alice");
        // An admin removal leaves the 120 min cooldown shown when sitting, and a second removal
        // finds no king. The cooldowns are cleared before the host is crowned again.
        Assert.Contains("King Alice was removed by an admin.", Run("rokkingremove"));
        Assert.Contains("You can claim the throne again in 120 min.", Sit());
        Assert.Contains("There is no king.", Run("stand", "rokkingremove"));
        Run("rokcooldownsclear", "rokkingset Alice");
        var chest = Object.FindObjectOfType<TreasuryChest>().transform.position;
        // Standing 1 m north of the chest opens it. The first Abdicate click keeps the king in
        // place, and only the second abdicates.
        Run(FormattableString.Invariant($"goto {chest.x} {chest.z + 1}"), "use", "click Reign", "click Abdicate");
        Assert.True(KingData.HasKing);
        Assert.Contains("King Alice abdicated.", Run("click Abdicate"));
        Assert.True(KingData.CooldownRemaining(KingClient.LocalUserId) > 0);
    }

    [Fact]
    public void Perks_MajestyTitleChatTagAndRestOnTheThrone()
    {
        // ThroneRestedMinutes of 2 means the seated king's Rested effect must reach a 120 s time
        // to live.
        Fresh(("07.09 - ThroneRestedMinutes", 2f));
        Sit();
        Run("rokkingset Alice");
        Assert.Contains("status Majesty", Run("screen"));
        Assert.True(Until(() => Player.m_localPlayer.GetHoverName() == "King Alice"));
        Assert.Contains("(King) Alice", Run("chat hail"));
        var seman = Player.m_localPlayer.GetSEMan();
        Assert.True(Until(() => seman.GetStatusEffect(SEMan.s_statusEffectRested)?.m_ttl == 120f));
        // Turning Majesty and the title off removes both, and turning Majesty back on restores it.
        // Removing the king drops Majesty at once along with the chat tag.
        Set("07.05 - Majesty", false);
        Set("07.10 - KingTitle", false);
        Assert.True(Until(() => !seman.HaveStatusEffect(KingPerks.MajestyHash)));
        Assert.Equal("Alice", Player.m_localPlayer.GetHoverName());
        Set("07.05 - Majesty", true);
        Assert.True(Until(() => seman.HaveStatusEffect(KingPerks.MajestyHash)));
        Run("rokkingremove");
        Assert.False(seman.HaveStatusEffect(KingPerks.MajestyHash));
        Assert.DoesNotContain("(King)", Run("chat hail"));
    }

    [Fact]
    public void Upkeep_PaidEachDayWarnsWhenShortAndBankruptsTheKing()
    {
        // The cost lists Wood twice and Stone without a number, and the test expects a daily cost
        // of Wood 15. The vault's 20 wood pays one day and leaves 5, so the next day's 15 is
        // short.
        Fresh(("10.01 - Enabled", true), ("10.02 - DailyCost", "Wood:10, Wood:5,Stone:x"));
        Run("rokvaultedit add Wood 20", "rokkingset Alice");
        Assert.True(Until(() => KingData.Current.LastUpkeepDay >= 0));
        int day = KingData.Current.LastUpkeepDay;
        // skiptime 1200 moves the upkeep day on by one.
        Run("skiptime 1200");
        string screen = After(() => KingData.Current.LastUpkeepDay == day + 1);
        Assert.Contains("The vault paid the upkeep of King Alice.", screen);
        Assert.Equal(5, TaxVault.Amount("Wood"));
        screen = "";
        // Each poll's screen text is appended, so a warning shown only briefly is still caught
        // within the 5 s.
        Assert.True(Until(() => (screen += Run("screen")).Contains("short of the upkeep"), 5));
        Assert.Contains("The vault is short of the upkeep, Wood 15.", screen);
        Run("skiptime 1200");
        Assert.Contains("King Alice lost the throne, the vault could not pay the upkeep.", After(() => !KingData.HasKing));
    }
}
