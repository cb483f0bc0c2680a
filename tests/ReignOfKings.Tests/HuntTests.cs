// Job 19 (treasure hunt): launched by an admin or by the king from the treasury, shown on the map, the chest revealed
// near a player, opened (found) and emptied (over); the rules on who may open it, refusals, cooldown and prize files.
using System.Globalization;
using System.IO;
using System.Linq;
using ReignOfKings;
using UnityEngine;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Tests the royal treasure hunt in the single-process test world. It covers launches by the admin
/// command and from the king's treasury, the map pins, and the chest that appears once a player
/// stands at the hidden spot. It also covers opening and emptying the chest, guild rules, refusals
/// without charge, the cooldown after a timeout, and prize file parsing. Tests read hunt state from
/// HuntServer.Current and poll with Until while the world advances. Near and OpenTreasury are
/// internal so that RealmTests can reuse them.
/// </summary>
public class HuntTests
{
    /// <summary>
    /// Coordinates are formatted invariantly to one decimal, and the trailing wait gives the world
    /// a second after the move.
    /// </summary>
    internal static string Goto(float x, float z) =>
        TestWorld.Run(string.Format(CultureInfo.InvariantCulture, "goto {0:0.0} {1:0.0}", x, z), "wait 1");

    /// <summary>Goes to the hidden treasure and waits for its chest to be revealed.</summary>
    private static void ToChest()
    {
        Goto(HuntServer.Current.X, HuntServer.Current.Z);
        // The chest appears only near the treasure, so Crate is polled until it holds something;
        // the extra wait then lets it settle.
        Assert.True(TestWorld.Until(() => HuntServer.Current.Crate.Length > 0));
        TestWorld.Run("wait 1");
    }

    /// <summary>Goes to the castle, then 1.6 m from the named part towards the castle's centre.</summary>
    internal static void Near(string part)
    {
        Goto(CastleState.Position.x, CastleState.Position.z);
        // Set to empty because the lambda assigns it on each poll, and the last output is parsed
        // below.
        string find = "";
        // Each find line is read as "name x y z"; polling continues until the named part has
        // loaded.
        Assert.True(TestWorld.Until(() => (find = TestWorld.Run("find " + part)).Contains(part + " ")));
        var found = find.Split('\n').First(l => l.StartsWith(part + " ")).Split(' ');
        // Index 1 is x and index 3 is z; y is dropped so that the step is flat.
        var at = new Vector3(float.Parse(found[1], CultureInfo.InvariantCulture), 0f, float.Parse(found[3], CultureInfo.InvariantCulture));
        // The 1.6 m step points towards the centre. For example, a part at (10, 0) with the centre
        // at (0, 0) puts the player at (8.4, 0).
        var toCentre = (new Vector3(CastleState.Position.x, 0f, CastleState.Position.z) - at).normalized * 1.6f;
        Goto(at.x + toCentre.x, at.z + toCentre.z);
    }

    /// <summary>Crowns the host and opens the treasury chest's window at the castle.</summary>
    internal static void OpenTreasury()
    {
        TestWorld.Run("rokkingset Alice");
        Near("TesouroReal");
        TestWorld.Run("use");
        // The treasury menu may need a few frames to open, so the screen is polled for up to 3 s.
        Assert.True(TestWorld.Until(() => TestWorld.Run("screen").Contains("RoK_TreasuryMenu"), 3f));
    }

    [Fact]
    public void AdminHuntIsShownOnTheMapFoundAndEndsWhenLooted()
    {
        TestWorld.Fresh();
        // The last argument picks the prize, here pack 1, the Coin Purse, hidden for 60 min.
        Assert.Contains("Alice launched a treasure hunt in the Meadows! Prize Coin Purse, 60 min.", TestWorld.Run("roktreasurestart Meadows 1"));
        Assert.True(HuntServer.Current.Active);
        var area = Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.EventArea);
        // The event circle is 300 wide, and its centre is expected to sit 37 to 113 m from the
        // treasure, so the circle alone does not give the spot away.
        Assert.Equal(300f, area.m_worldSize);
        Assert.InRange(Utils.DistanceXZ(area.m_pos, new Vector3(HuntServer.Current.X, 0f, HuntServer.Current.Z)), 37f, 113f);
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Royal Treasure");

        ToChest();
        Assert.Contains("Alice found the royal treasure!", TestWorld.Run("use"));
        // Opening sets Found, but the hunt stays active until the chest is emptied.
        Assert.True(HuntServer.Current.Found && HuntServer.Current.Active);
        TestWorld.Run("click Take all");
        Assert.True(TestWorld.Until(() => !HuntServer.Current.Active));
        Assert.Contains("Coins x500", TestWorld.Run("wait 1", "inv"));
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.EventArea);
        // Once emptied, the chest object is gone, the area pin is removed, and the loot window is
        // closed.
        Assert.Contains("nothing named", TestWorld.Run("find RDR_RoyalTreasure"));
        Assert.DoesNotContain("Take all", TestWorld.Run("screen"));
    }

    [Fact]
    public void KingLaunchesFromTreasuryPaysTheCostAndCannotOpenTheChest()
    {
        TestWorld.Fresh();
        OpenTreasury();
        // The vault gets 300 wood; after the launch 100 remain, so this hunt is expected to cost
        // 200 wood.
        TestWorld.Run("rokvaultedit add Wood 300", "click Hunt", "wait 1", "click Launch");
        Assert.Contains("launched a treasure hunt", TestWorld.Run("click Yes", "wait 1"));
        Assert.Equal(100, TaxVault.Current.Items["Wood"]);
        Assert.Contains("Not found yet", TestWorld.Run("screen"));

        ToChest();
        Assert.Contains("The king can't open the royal treasure.", TestWorld.Run("use", "screen"));
        Assert.False(HuntServer.Current.Found);
        // Cancelling removes the unopened chest; a second cancel reports that no hunt is running.
        Assert.Contains("The treasure hunt was cancelled.", TestWorld.Run("roktreasurecancel"));
        Assert.True(TestWorld.Until(() => TestWorld.Run("find RDR_RoyalTreasure").Contains("nothing named")));
        Assert.Contains("No treasure hunt is running.", TestWorld.Run("roktreasurecancel"));
    }

    [Fact]
    public void KingsGuildOpensTheChestOnlyWhenAllowed()
    {
        TestWorld.Fresh(("13.09 - KingGuildCanWin", false));
        string guilds = Path.Combine(TestWorld.Root, "BepInEx", "config", "guilds.txt");
        // Each line gives guild, number, id, name and rank. Kate leads Crown, and Alice, the host,
        // is a member.
        File.WriteAllText(guilds, "Crown;7;Steam_9;Kate;Leader\nCrown;7;Steam_1;Alice;Member\n");
        try
        {
            // The king is set by hand after loading, then the king's guild is recomputed and the
            // state broadcast, so the host counts as being in the king's guild.
            KingData.TryLoad();
            KingData.Current.KingId = "Steam_9";
            KingData.Current.KingName = "Kate";
            KingData.Current.ReignStartTicks = KingData.Current.LastSeenTicks = RoKTime.Now;
            RoKGuilds.UpdateKingGuild();
            KingNetwork.BroadcastState();
            TestWorld.Run("roktreasurestart Meadows 1");
            ToChest();
            Assert.Contains("The king's guild can't open the royal treasure.", TestWorld.Run("use"));
            Assert.False(HuntServer.Current.Found);
            // Turning the setting on lets the same chest be opened without launching again.
            TestWorld.Set("13.09 - KingGuildCanWin", true);
            Assert.Contains("Alice found the royal treasure!", TestWorld.Run("use"));
        }
        finally { File.Delete(guilds); }
    }

    [Fact]
    public void RefusalsChargeNothingAndTimeoutStartsTheCooldown()
    {
        TestWorld.Fresh();
        // Each refused admin launch is expected to start no hunt.
        Assert.Contains("This prize can't be hidden in that biome.", TestWorld.Run("roktreasurestart Meadows Royal Jewels"));
        Assert.Contains("Unknown biome.", TestWorld.Run("roktreasurestart Ocean 1"));
        Assert.Contains("Unknown prize", TestWorld.Run("roktreasurestart Meadows Nothing"));
        var king = KingServer.Local();
        TestWorld.Run("rokkingset Alice", "rokvaultedit add Wood 100");
        // The vault's 100 wood is short of the cost, so the launch fails and the wood is
        // untouched.
        Assert.False(HuntServer.Launch(king, "Meadows", 0, false));
        Assert.Contains("The vault can't pay for that.", TestWorld.Run("screen"));
        Assert.Equal(100, TaxVault.Current.Items["Wood"]);

        Assert.Contains("Treasure hunt started.", TestWorld.Run("roktreasurestart Swamp 2"));
        Assert.Contains("A treasure hunt is already running.", TestWorld.Run("roktreasurestart Swamp 2"));
        // Moving the end to now makes the hunt time out without waiting the full duration.
        HuntServer.Current.EndTicks = RoKTime.Now;
        Assert.True(TestWorld.Until(() => !HuntServer.Current.Active));
        Assert.Contains("Nobody found the royal treasure in time.", TestWorld.Run("screen"));
        TestWorld.Run("rokvaultedit add Wood 500");
        // After a timeout a king's launch is refused for the cooldown, even with 600 wood in the
        // vault.
        Assert.False(HuntServer.Launch(king, "Meadows", 0, false));
        Assert.Contains("A new hunt can start in 60 min.", TestWorld.Run("screen"));
        // With the last argument true, the same launch goes through despite the cooldown.
        Assert.True(HuntServer.Launch(king, "Meadows", 0, true));
    }

    [Fact]
    public void PrizeFilesDropBadPacksAndUnknownItems()
    {
        TestWorld.Fresh();
        string file = Path.Combine(HuntPrizes.FolderPath, "zz-test.cfg");
        // Zero is expected to be dropped for its 0 duration, and Junk for having only an unknown
        // item. Mixed is kept with its unknown item removed, and Huge is kept but is too big for
        // the chest.
        File.WriteAllText(file, "[Zero]\nDurationMinutes = 0\nItems = Coins:5\n\n[Junk]\nItems = NoSuchThing:5\n\n" +
            "[Mixed]\nBiomes = Swamp\nCost = Wood:1\nItems = NoSuchThing:5,Coins:10\n\n[Huge]\nItems = Coins:99999\n");
        try
        {
            var packs = HuntPrizes.All;
            // The two packs that precede the file's packs are expected to be Coin Purse and Royal
            // Jewels.
            Assert.Equal(new[] { "Coin Purse", "Royal Jewels", "Mixed", "Huge" }, packs.Select(p => p.Name));
            Assert.Equal("Coins", packs[2].Items.Single().Key);
            Assert.Contains("doesn't fit the chest", TestWorld.Run("roktreasurestart Meadows Huge"));
            Assert.Contains("can't be hidden", TestWorld.Run("roktreasurestart Meadows Mixed"));
            Assert.Contains("Treasure hunt started.", TestWorld.Run("roktreasurestart Swamp Mixed"));
        }
        finally { File.Delete(file); }
    }
}
