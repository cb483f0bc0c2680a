// Job 24 (chronicle: reigns recorded, shown in the Realm and Treasury windows, edited by admins) and job 30
// (persistence: king, vault, hunt, decrees and chronicle kept in SavedData/ReignOfKings.db over a restart; a broken or
// cut file refused, not overwritten).
using System.IO;
using System.Linq;
using ReignOfKings;
using Xunit;

namespace ReignOfKings.Tests;

public class ChronicleTests
{
    /// <summary>
    /// Location of the saved database inside the test world's data folder.
    /// </summary>
    private static string DbFile => Path.Combine(TestWorld.DataFolder, "SavedData", "ReignOfKings.db");

    /// <summary>
    /// Opens the Realm window, switches to its Chronicle tab, captures the screen text and closes
    /// the window with Escape.
    /// </summary>
    private static string RealmChronicle() => TestWorld.Run("click RoK_RealmButton", "wait 1", "click Chronicle", "wait 1", "screen", "key Escape");

    /// <summary>
    /// The 0.3 s of frames after starting gives the host time to load its data before the next
    /// command.
    /// </summary>
    private static void Restart()
    {
        Host.StopGame();
        Host.StartGame();
        Host.RunFrames(0.3f);
    }

    [Fact]
    public void ClaimedReignIsRecordedAndShownInRealmAndTreasury()
    {
        // With ClaimSeconds at 1, using the throne crowns the host quickly.
        TestWorld.Fresh(("07.01 - ClaimSeconds", 1f));
        HuntTests.Near("Trono");
        TestWorld.Run("use");
        Assert.True(TestWorld.Until(() => KingData.HasKing));
        // The admin removal becomes entry 1 with reason "admin", and both the Realm and Treasury
        // windows show it.
        Assert.Contains("King Alice was removed by an admin.", TestWorld.Run("rokkingremove", "stand"));
        Assert.Contains("1) King Alice , days 1 to 1, admin", TestWorld.Run("rokchronicleedit"));
        var realm = RealmChronicle();
        Assert.Contains("Chronicle of the Realm", realm);
        Assert.Contains("Reigned 1min · Removed by an admin", realm);

        HuntTests.OpenTreasury();
        var treasury = TestWorld.Run("click Chronicle", "wait 1", "screen");
        Assert.Contains("Alice  reigning", treasury);
        Assert.Contains("Removed by an admin", treasury);
        // A removal with no king must add no second entry.
        TestWorld.Run("rokkingremove");
        Assert.DoesNotContain("2)", TestWorld.Run("rokchronicleedit"));
    }

    [Fact]
    public void ChronicleKeepsNewestFirstSkipsWhenOffAndAdminEditsIt()
    {
        TestWorld.Fresh();
        TestWorld.Run("rokrealmstatus");
        // Three reigns end by death, abdication and revolt. The third ends with the chronicle
        // disabled, so it is not recorded and the Realm window shows no chronicle section.
        KingServer.Crown("Steam_1", "Alice");
        KingServer.Dethrone("$rok_dethrone_death", "Bob");
        KingServer.Crown("Steam_1", "Alice");
        KingServer.Dethrone("$rok_dethrone_abdicate");
        TestWorld.Set("15.01 - Enabled", false);
        KingServer.Crown("Steam_1", "Alice");
        KingServer.Dethrone("$rok_dethrone_revolt");
        Assert.DoesNotContain("[Chronicle]", TestWorld.Run("click RoK_RealmButton", "wait 1", "screen", "key Escape"));
        TestWorld.Set("15.01 - Enabled", true);

        // Entries are numbered newest first, so the abdication is 1 and the death is 2, and the
        // Realm window lists the abdication above the death.
        var list = TestWorld.Run("rokchronicleedit");
        Assert.Contains("1) King Alice , days 1 to 1, abdicate", list);
        Assert.Contains("2) King Alice , days 1 to 1, death Bob", list);
        Assert.DoesNotContain("3)", list);
        var realm = RealmChronicle();
        Assert.True(realm.IndexOf("Abdicated") < realm.IndexOf("Killed by Bob"));

        // Entry 3 does not exist among two, so the usage text returns. Removing 2 leaves one entry
        // for the clear to remove.
        Assert.Contains("Usage - rokchronicleedit [remove N]", TestWorld.Run("rokchronicleedit remove 3"));
        Assert.Contains("Removed entry 2 (Alice).", TestWorld.Run("rokchronicleedit remove 2"));
        Assert.Contains("Chronicle cleared, 1 entries removed.", TestWorld.Run("rokchronicleclear"));
        Assert.Contains("No reign has been recorded yet.", RealmChronicle());
        Assert.Contains("The chronicle is empty.", TestWorld.Run("rokchronicleedit"));
    }

    [Fact]
    public void KingVaultHuntDecreeAndChronicleSurviveARestart()
    {
        TestWorld.Fresh();
        // Before the restart, a past reign, a current king, 300 wood, a running hunt and a paid
        // drop-bonus decree are all set up. The bonus's costs are added to the vault first so the
        // decree can be paid.
        TestWorld.Run("rokrealmstatus");
        KingServer.Crown("Steam_1", "Alice");
        KingServer.Dethrone("$rok_dethrone_abdicate");
        KingServer.Crown("Steam_1", "Alice");
        var bonus = DropBonuses.All[0];
        TestWorld.Run("rokvaultedit add Wood 300", "roktreasurestart Meadows 1");
        foreach (var cost in bonus.Cost) TestWorld.Run($"rokvaultedit add {cost.Key} {cost.Value}");
        DecreeServer.DropBonus(KingServer.Local(), bonus.Id);
        Assert.Equal(bonus.Id, DecreeServer.Current.DropId);

        Restart();
        Assert.Contains("King Alice (Steam_1)", TestWorld.Run("rokrealmstatus"));
        Assert.Contains("Wood 300", TestWorld.Run("rokvaultedit"));
        Assert.Contains("1) King Alice", TestWorld.Run("rokchronicleedit"));
        // The hunt, the decree and the treasure pin are waited for, since they may come back only
        // some frames after the restart.
        Assert.True(TestWorld.Until(() => HuntServer.Current.Active && DecreeServer.Current.DropId == bonus.Id));
        Assert.True(TestWorld.Until(() => Minimap.instance.m_pins.Any(p => p.m_name == "Royal Treasure")));
    }

    [Fact]
    public void BrokenOrCutDatabaseIsRefusedAndNotOverwritten()
    {
        TestWorld.Fresh();
        TestWorld.Run("rokkingset Alice", "rokvaultedit add Wood 300");
        // The game is stopped before the file is read or replaced.
        Host.StopGame();
        var good = File.ReadAllBytes(DbFile);
        // Three damaged copies are tried: the first 4000 bytes, a file of the same length filled
        // with one repeated byte, and a cut copy. The cut uses integer division, so a 40000-byte
        // file gives 40000 / 16384 = 2, times 8192 = 16384 bytes.
        foreach (var broken in new[] { good.Take(4000).ToArray(), Enumerable.Repeat((byte)0x5A, good.Length).ToArray(), good.Take(good.Length / 16384 * 8192).ToArray() })
        {
            File.WriteAllBytes(DbFile, broken);
            Host.StartGame();
            Host.RunFrames(0.3f);
            // Each broken start must report the failed king collection, refuse the vault edit and
            // the crowning, and leave the file at its broken length after stopping, so nothing was
            // written over it.
            var output = TestWorld.Run("rokkingset Alice", "rokvaultedit add Wood 5", "wait 3");
            Assert.Contains("Failed to load database collection king", output);
            Assert.DoesNotContain("Wood 305", output);
            Assert.DoesNotContain("now the king", output);
            Assert.False(KingData.Loaded);
            Host.StopGame();
            Assert.Equal(broken.Length, new FileInfo(DbFile).Length);
        }
        // Putting the good bytes back restores the king and the 300 wood.
        File.WriteAllBytes(DbFile, good);
        Host.StartGame();
        Host.RunFrames(0.3f);
        Assert.Contains("King Alice", TestWorld.Run("rokrealmstatus"));
        Assert.Contains("Wood 300", TestWorld.Run("rokvaultedit"));
    }
}
