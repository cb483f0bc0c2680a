// Jobs 11-14, 27, 28: tax at the source, the treasury chest and window, blessings, BiomeLock, rokvaultedit, roktaxset.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ReignOfKings.Tests;

/// <summary>
/// Tests taxing of gathered items, the treasury chest and its window, blessings, the BiomeLock
/// link, and the rokvaultedit and roktaxset commands. The helpers crown Alice with a tax rate,
/// spawn and strike gatherables, walk the player to the chest, and read inventory and vault
/// amounts. Each test starts from a fresh world, so vault contents and settings begin at their
/// defaults. Vault flushes the tax collector before reading, while the window tests read
/// TaxVault.Amount directly.
/// </summary>
public class TreasuryTests
{
    private static string Run(params string[] lines) => TestWorld.Run(lines);

    /// <summary>
    /// Sums stacks across all inventory slots whose drop prefab has the given name; items without a
    /// drop prefab are skipped.
    /// </summary>
    private static int Held(string item) => Player.m_localPlayer.GetInventory().GetAllItems()
        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    private static long Vault(string item)
    {
        // Flushes the collector so amounts withheld while gathering are counted before the vault
        // is read.
        TaxCollector.Flush();
        return TaxVault.Amount(item);
    }

    /// <summary>
    /// The invariant culture keeps a rate such as 12.5 written with a dot on any machine. With the
    /// default of 0, the king is crowned untaxed.
    /// </summary>
    private static void King(float tax = 0f) => Run("rokkingset Alice", "roktaxset " + tax.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Spawns a gatherable beside the player and hits (or uses) it the given times.</summary>
    private static void Gather(string prefab, int times, string action = "hit")
    {
        Run("spawn " + prefab);
        // Each strike is its own Run, so frames pass between strikes and after each one.
        for (int i = 0; i < times; i++) Run(action);
        Run("wait 0.3");
    }

    /// <summary>Brings the player to the treasury chest (the castle spawns as he comes near).</summary>
    private static void AtChest() => HuntTests.Near(TreasuryChest.ChestChild);

    private static void OpenChest()
    {
        AtChest();
        // The use command must report done before the window is expected to be open.
        Assert.Contains("done", Run("use"));
        Assert.True(TreasuryMenu.IsOpen);
    }

    // ---- job 11: tax at the source

    [Fact]
    public void TaxIsCutFromMiningAndReachesTheVault()
    {
        TestWorld.Fresh();
        King(30f);
        // The HUD shows the rate while a king rules with a tax set.
        Assert.Contains("Royal Tax (30%)", Run("screen"));
        Gather("rock4_copper", 3);
        // Three areas of 3 ore at 30%: 0.9, 1.8 -> 1 (0.8 kept), 1.7 -> 1: 7 kept, 2 withheld.
        Assert.Equal(7, Held("CopperOre"));
        Assert.Equal(2, Vault("CopperOre"));
    }

    [Fact]
    public void EverySourceIsTaxed()
    {
        // Without raising 09.02, the tax would be held at 30%, as roktaxset 80 shows in the last
        // test.
        TestWorld.Fresh(("09.02 - MaxPercent", 100f));
        King(100f);
        Gather("Beech1", 3);
        Gather("MineRock_Tin", 1);
        Gather("rock4_copper", 3);
        Gather("stubbe", 1);
        Gather("Boar", 1);
        Gather("Pickable_Flint", 1, "use");
        Run("wait 0.5");
        // Everything taxable went to the vault; the raw meat (not in 09.01) was dropped and picked up.
        Assert.Equal(1, Held("RawMeat"));
        // At 100%, no taxable item may be left in the inventory.
        Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => TaxRules.IsTaxable(i.m_dropPrefab.name));
        // Only a lower bound is checked, because the wood from three tree strikes is not a fixed
        // amount.
        Assert.True(Vault("Wood") >= 12);
        Assert.Equal(3, Vault("TinOre"));
        // Three strikes of 3 copper ore each, all withheld at 100%, make 9.
        Assert.Equal(9, Vault("CopperOre"));
        Assert.Equal(1, Vault("Flint"));
        Assert.True(Vault("LeatherScraps") >= 1);
    }

    [Fact]
    public void OnlyListedItemsAreTaxedAndOnlyUnderAKing()
    {
        // Only Stone and Flint are taxable here, so copper must never be withheld.
        TestWorld.Fresh(("09.02 - MaxPercent", 100f), ("09.01 - TaxableItems", "Stone, Flint"));
        Gather("rock4_copper", 3);
        // There is no king yet, so all 9 ore are kept and no tax is shown.
        Assert.Equal(9, Held("CopperOre"));
        int stone = Held("Stone");
        Assert.True(stone >= 3);
        Assert.DoesNotContain("Royal Tax", Run("screen"));

        King(100f);
        Gather("rock4_copper", 3);
        // After the crowning, another 9 ore are kept (18 in all), while all the new stone goes to
        // the vault and the held stone stays the same.
        Assert.Equal(18, Held("CopperOre"));
        Assert.Equal(stone, Held("Stone"));
        Assert.Equal(0, Vault("CopperOre"));
        Assert.True(Vault("Stone") >= 3);
    }

    [Fact]
    public void VaultIgnoresUnknownItemsAndBadCounts()
    {
        TestWorld.Fresh();
        var pkg = new ZPackage();
        // The package holds a count of 3, then name and amount pairs; SetPos(0) rewinds it so
        // Receive reads from the start.
        pkg.Write(3);
        pkg.Write("NoSuchItem"); pkg.Write(5);
        pkg.Write("Wood"); pkg.Write(-4);
        pkg.Write("Stone"); pkg.Write(6);
        pkg.SetPos(0);
        TaxVault.Receive(pkg);
        // The unknown name and the negative count are dropped, leaving only Stone at 6.
        Assert.Equal(new[] { "Stone" }, TaxVault.Current.Items.Keys.ToArray());
        Assert.Equal(6, TaxVault.Amount("Stone"));
    }

    // ---- job 12: treasury chest and window

    [Fact]
    public void TreasuryWindowSetsTaxWithdrawsDepositsAndAbdicates()
    {
        TestWorld.Fresh();
        King();
        Run("rokvaultedit add Wood 250");
        OpenChest();
        string screen = Run("screen");
        foreach (var tab in new[] { "Reign", "Tax", "Vault", "Chronicle", "Blessings", "Decrees", "Hunt", "Guide" })
            Assert.Contains("[" + tab + "]", screen);

        // The chooser stops at 09.02 (30).
        Run("click Tax", "click +5", "click +5", "click +5", "click +5", "click +5", "click +5", "click +5");
        // Seven +5 clicks from 0 would reach 35, but Apply announces 30 and KingData stores 30.
        Assert.Contains("King Alice set the tax to 30%", Run("click Apply"));
        Assert.Equal(30f, KingData.Current.TaxPercent);

        Run("click Vault");
        // 250 minus 100 leaves 150 in the vault.
        Assert.Contains("Received 100 Wood", Run("click 100"));
        Assert.Equal(100, Held("Wood"));
        Assert.Equal(150, TaxVault.Amount("Wood"));

        Run("click Deposit");
        // Depositing 10 gives 90 held and 150 plus 10, which is 160, in the vault.
        Assert.Contains("Deposited 10 Wood", Run("click 10"));
        Assert.Equal(90, Held("Wood"));
        Assert.Equal(160, TaxVault.Amount("Wood"));

        // The first Abdicate click leaves the king in place, so abdicating takes a second click;
        // it also closes the window.
        Run("click Reign", "click Abdicate");
        Assert.True(KingData.HasKing);
        Run("click Abdicate");
        Assert.False(KingData.HasKing);
        Assert.False(TreasuryMenu.IsOpen);
    }

    [Fact]
    public void TreasuryRefusesOthersAndRequestsFromAfar()
    {
        TestWorld.Fresh();
        Run("rokvaultedit add Wood 50");
        AtChest();
        Assert.Contains("Only the king may open the treasury.", Run("use"));
        Assert.False(TreasuryMenu.IsOpen);
        // A request that reaches the server anyway is refused there.
        TreasuryClient.Request(TreasuryOp.Withdraw, "Wood", 10);
        Assert.Contains("Only the king can do that.", Run("screen"));
        Assert.Equal(50, TaxVault.Amount("Wood"));

        // The king away from the castle: a deposit comes back, a withdrawal gives nothing.
        King();
        // Moves away from the castle, then spawns 20 wood and waits for it to be picked up.
        Run("goto 0 0", "spawn Wood 20", "wait 0.5");
        Assert.Equal(20, Held("Wood"));
        TreasuryClient.Deposit("Wood", 10);
        Assert.Contains("You are too far from the treasury.", Run("screen"));
        Assert.Equal(20, Held("Wood"));
        // The far withdrawal changes neither the held wood nor the vault's 50.
        TreasuryClient.Withdraw("Wood", 10);
        Assert.Equal(20, Held("Wood"));
        Assert.Equal(50, TaxVault.Amount("Wood"));
    }

    [Fact]
    public void WithdrawGivesAtMostAHundredAndWhatIsHeld()
    {
        TestWorld.Fresh();
        King();
        Run("rokvaultedit add Stone 140");
        AtChest();
        // Two 500 requests against 140 stone: the first gives 100, the second the remaining 40, so
        // 140 are held and the vault is empty.
        TreasuryClient.Withdraw("Stone", 500);
        TreasuryClient.Withdraw("Stone", 500);
        Run("wait 0.5");
        Assert.Equal(140, Held("Stone"));
        Assert.Equal(0, TaxVault.Amount("Stone"));
        // With the vault at 0, even a request for 1 is refused with a message.
        TreasuryClient.Withdraw("Stone", 1);
        Assert.Contains("The vault has none of that.", Run("screen"));
    }

    // ---- job 13: blessings

    [Fact]
    public void BlessingBoughtFromTheVaultReachesThePlayerAndOutlivesDeath()
    {
        TestWorld.Fresh();
        // A fresh world leaves seven blessing files in the folder.
        Assert.Equal(7, Directory.GetFiles(TreasuryBlessings.FolderPath, "*.cfg").Length);
        King();
        // These amounts are exactly what Royal Abundance costs: after Grant, both are back to
        // zero.
        Run("rokvaultedit add FineWood 100", "rokvaultedit add TinOre 50");
        OpenChest();
        Assert.Contains("Royal Abundance", Run("click Blessings", "screen"));
        Assert.Contains("King Alice granted Royal Abundance to everyone for 60 min!", Run("click Grant"));
        Assert.Contains("Blessing of Abundance", Run("screen"));
        Assert.Equal(0, TaxVault.Amount("FineWood") + TaxVault.Amount("TinOre"));

        // Status effects are looked up by the stable hash of their name.
        int hash = "SE_RoK_Abundance".GetStableHashCode();
        Run("die");
        // Waits for respawn, then requires that the blessing is still on the player.
        Assert.True(TestWorld.Until(() => !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetSEMan().HaveStatusEffect(hash)));
    }

    [Fact]
    public void BlessingFolderRulesSwitchesAndCost()
    {
        // Abundance is switched off, so it must disappear from the list.
        TestWorld.Fresh(("17.02 - AbundanceEnabled", false));
        string quick = Path.Combine(TreasuryBlessings.FolderPath, "Quick.cfg"), bad = Path.Combine(TreasuryBlessings.FolderPath, "Bad.cfg");
        try
        {
            // Quick.cfg is a valid Balm costing 5 wood for 2 minutes. Bad.cfg has a duration of 0
            // and must be left out of the client's blessing list.
            File.WriteAllText(quick, "[Blessing]\nType = Balm\nName = Quick Balm\nCost = Wood:5\nDurationMinutes = 2\nValue = 10\n");
            File.WriteAllText(bad, "[Blessing]\nType = Vigor\nName = Bad\nCost = Wood:1\nDurationMinutes = 0\nValue = 10\n");
            King();
            OpenChest();
            string list = Run("click Blessings", "screen");
            Assert.Contains("Quick Balm", list);
            Assert.DoesNotContain(TreasuryClient.Blessings, b => b.Name == "Bad");
            Assert.DoesNotContain("Royal Abundance", list);

            // Switched off: refused even by id; unaffordable: refused with a message.
            Run("rokvaultedit add FineWood 100", "rokvaultedit add TinOre 50");
            // The request is made by id despite the switch; nothing is taken, so FineWood stays at
            // 100.
            TreasuryClient.Request(TreasuryOp.Bonus, "abundance/abundance");
            Assert.Equal(100, TaxVault.Amount("FineWood"));
            // The vault holds no Wood, so the 5-wood cost cannot be paid.
            TreasuryClient.Request(TreasuryOp.Bonus, "balm/quick");
            Assert.Contains("The vault can't pay for that.", Run("screen"));

            // Exactly the cost is added, so the purchase leaves 0 wood.
            Run("rokvaultedit add Wood 5");
            TreasuryClient.Request(TreasuryOp.Bonus, "balm/quick");
            Assert.Contains("Quick Balm to everyone for 2 min", Run("screen"));
            Assert.Equal(0, TaxVault.Amount("Wood"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_RoK_Balm".GetStableHashCode()));
        }
        finally
        {
            File.Delete(quick);
            File.Delete(bad);
        }
    }

    // ---- job 14: BiomeLock

    [Fact]
    public void LockedBiomesCantBeWithdrawnOrHunted()
    {
        // TestWorld.Fresh resets only this plugin's own settings, so the BiomeLock entry is bound
        // here and cleared in finally.
        var locked = ((BaseUnityPlugin)Chainloader.PluginInfos["radamanto.BiomeLock"].Instance).Config.Bind("General", "LockedBiomes", "");
        try
        {
            TestWorld.Fresh();
            // Set after Fresh, so the world starts with Swamp locked.
            locked.BoxedValue = "Swamp";
            King();
            Run("rokvaultedit add IronOre 20", "rokvaultedit add Wood 500");
            OpenChest();
            Assert.Contains("Swamp is locked.", Run("click Vault", "screen"));
            Assert.Contains("Received 10 Wood", Run("click 10"));  // Iron ore's buttons are off: Wood's is pressed.
            TreasuryClient.Withdraw("IronOre", 10);
            Assert.Contains("Swamp is locked.", Run("screen"));
            Assert.Equal(20, TaxVault.Amount("IronOre"));
            // A hunt in a locked biome is refused and none starts.
            TreasuryClient.Request(TreasuryOp.HuntLaunch, "Swamp", 0);
            Assert.Contains("Swamp is locked.", Run("screen"));
            Assert.False(HuntClient.Active);

            // With this plugin's 02.01 setting off, the same withdrawal passes: 20 minus 10 leaves
            // 10.
            TestWorld.Set("02.01 - Enabled", false);
            TreasuryClient.Withdraw("IronOre", 10);
            Run("wait 0.2");
            Assert.Equal(10, TaxVault.Amount("IronOre"));
        }
        finally
        {
            locked.BoxedValue = "";
        }
    }

    // ---- jobs 27, 28: rokvaultedit, roktaxset

    [Fact]
    public void VaultEditListsSetsAddsRemovesAndClears()
    {
        TestWorld.Fresh();
        Assert.Contains("The vault is empty.", Run("rokvaultedit"));
        Assert.Contains("Wood 50", Run("rokvaultedit add Wood 50"));
        // set replaces the amount instead of adding to it, so 50 becomes 7.
        Assert.Contains("Wood 7", Run("rokvaultedit set Wood 7"));
        Assert.Contains("Stone 3", Run("rokvaultedit add Stone 3"));
        // Removing 100 from 7 leaves Wood at 0 rather than a negative amount.
        Assert.Contains("Wood 0", Run("rokvaultedit remove Wood 100"));
        Assert.Contains("Stone 3", Run("rokvaultedit"));
        Assert.Contains("Unknown item Nope.", Run("rokvaultedit add Nope 5"));
        // A zero count, a non-number, an unknown verb and clear without confirm each print usage,
        // leaving Stone at 3.
        foreach (var bad in new[] { "add Wood 0", "add Wood x", "give Wood 5", "clear" })
            Assert.Contains("Usage - rokvaultedit", Run("rokvaultedit " + bad));
        Assert.Equal(3, TaxVault.Amount("Stone"));
        Assert.Contains("The vault was emptied.", Run("rokvaultedit clear confirm"));
        Assert.Empty(TaxVault.Current.Items);
    }

    [Fact]
    public void TaxSetNeedsAKingAndIsCappedByTheMaximum()
    {
        TestWorld.Fresh();
        // Before any crowning, the tax cannot be set.
        Assert.Contains("There is no king.", Run("roktaxset 10"));
        Run("rokkingset Alice");
        Assert.Contains("Usage - roktaxset PERCENT", Run("roktaxset ten"));
        Assert.Contains("Usage - roktaxset PERCENT", Run("roktaxset -5"));
        // 80 is above the default 09.02 maximum, so the tax becomes 30%.
        Assert.Contains("Tax set to 30%.", Run("roktaxset 80"));
        // 12.5 is accepted and ends as 12, both on the HUD and in TaxRules.Percent.
        Assert.Contains("Tax set to 12%.", Run("roktaxset 12.5"));
        Assert.Contains("Royal Tax (12%)", Run("screen"));
        Assert.Equal(12f, TaxRules.Percent);
    }
}
