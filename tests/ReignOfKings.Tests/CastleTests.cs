// Jobs 2-6: castle generation and map, rokcastleplace, castle protection, royal building, royal fire and effects.
using System.Linq;
using UnityEngine;
using Xunit;

namespace ReignOfKings.Tests;

public class CastleTests
{
    /// <summary>
    /// Teleports the host to an offset from the castle centre, then waits half a second on a
    /// condition that never holds, so the world can load around the new spot.
    /// </summary>
    private static void Goto(float dx, float dz)
    {
        // Formatting with the invariant culture keeps a comma decimal separator from splitting the
        // goto arguments.
        TestWorld.Run(FormattableString($"goto {CastleState.Position.x + dx:0.#} {CastleState.Position.z + dz:0.#}"));
        TestWorld.Until(() => false, 0.5f);
    }

    /// <summary>
    /// Crowns or removes the host with the admin commands and fails unless the client sees the
    /// change in time.
    /// </summary>
    private static void Crown(bool king)
    {
        TestWorld.Run(king ? "rokkingset Alice" : "rokkingremove");
        Assert.True(TestWorld.Until(() => KingClient.IsLocalKing == king));
    }

    private static string FormattableString(System.FormattableString s) => System.FormattableString.Invariant(s);

    /// <summary>
    /// Scans the whole scene and returns the first T within the radius of the local player, or null
    /// when none is that close.
    /// </summary>
    private static T Near<T>(float meters = 3f) where T : Component =>
        Object.FindObjectsOfType<T>().FirstOrDefault(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position) < meters);

    /// <summary>
    /// Sums the absolute RGB differences between the map pixel, offset pixels right of the castle,
    /// and the expected colour; alpha is ignored. For example, (0.84, 0.1, 0.11) against (0.85,
    /// 0.1, 0.1) sums to 0.02, under the 0.05 tolerance.
    /// </summary>
    private static bool MapPixelIs(int offset, Color expected)
    {
        Minimap.instance.WorldToPixel(CastleState.Position, out int x, out int y);
        Color c = Minimap.instance.m_mapTexture.GetPixel(x + offset, y);
        return Mathf.Abs(c.r - expected.r) + Mathf.Abs(c.g - expected.g) + Mathf.Abs(c.b - expected.b) < 0.05f;
    }

    [Fact]
    public void CastleIsPlacedInItsRingSpawnsNearAPlayerAndIsPaintedOnTheMap()
    {
        TestWorld.Fresh();
        Assert.True(CastleState.HasCastle);
        // The distance is taken on the horizontal plane only, so it ignores height. The castle
        // must sit 1000 to 2000 m from the world centre, in Meadows, with exactly one castle
        // location instance.
        float distance = new Vector2(CastleState.Position.x, CastleState.Position.z).magnitude;
        Assert.InRange(distance, 1000f, 2000f);
        Assert.True((WorldGenerator.instance.GetBiome(CastleState.Position) & Heightmap.Biome.Meadows) != 0);
        Assert.Single(ZoneSystem.instance.m_locationInstances.Values, l => CastleLocation.IsCastle(l.m_location));

        // Going 20 m east of the centre lets the castle's pieces spawn. The throne, duel stone and
        // treasury chest must then exist with their labels.
        Goto(20f, 0f);
        Assert.True(TestWorld.Until(() => Object.FindObjectOfType<KingThrone>() != null));
        Assert.NotNull(Object.FindObjectOfType<DuelStone>());
        Assert.NotNull(Object.FindObjectOfType<TreasuryChest>());
        string labels = TestWorld.Run("find Label_");
        Assert.Contains("The throne is vacant", labels);
        Assert.Contains("Duel Stone", labels);
        Assert.Contains("Royal Treasury", labels);

        // The castle icon must be registered both with a loaded sprite in the minimap and under
        // its name in the zone system.
        Assert.Contains(Minimap.instance.m_locationIcons, i => i.m_name == "QUALETRO_Location_ReignOfKings" && i.m_icon != null);
        Assert.Contains("QUALETRO_Location_ReignOfKings", ZoneSystem.instance.m_locationIcons.Values);
        // After the map is generated, the pixel 6 to the right of the castle must turn the default
        // red within 5 s, and a new config colour must repaint it at once.
        Minimap.instance.FinishGenerating();
        Assert.True(TestWorld.Until(() => MapPixelIs(6, new Color(0.85f, 0.1f, 0.1f)), 5f));
        TestWorld.Set("05.02 - MapColor", Color.blue);
        Assert.True(MapPixelIs(6, Color.blue));
        Minimap.instance.WorldToPixel(CastleState.Position, out int cx, out int cy);
        // Blacking out the 21 by 21 pixel square around the castle checks that the mark is painted
        // again, not just once.
        for (int y = cy - 10; y <= cy + 10; y++)
            for (int x = cx - 10; x <= cx + 10; x++) Minimap.instance.m_mapTexture.SetPixel(x, y, Color.black);
        Assert.True(TestWorld.Until(() => MapPixelIs(6, Color.blue), 5f));
        // With ShowOnMap off the mark is gone. With ring width 80 set and the map shown again, the
        // mark is found 9 pixels out.
        TestWorld.Set("05.01 - ShowOnMap", false);
        Assert.False(MapPixelIs(6, Color.blue));
        TestWorld.Set("06.02 - RingWidth", 80f);
        TestWorld.Set("05.01 - ShowOnMap", true);
        Assert.True(MapPixelIs(9, Color.blue));
    }

    [Fact]
    public void BiomeListSkipsUnknownNamesAndFallsBackToMeadows()
    {
        // Names are trimmed and matched without regard to case. Unknown "Nowhere" is skipped,
        // leaving Plains and Swamp, and a list with only unknown or empty names falls back to
        // Meadows.
        TestWorld.Fresh(("04.01 - Biomes", " plains, Nowhere ,Swamp"), ("04.02 - MinDistance", 300f));
        var location = ZoneSystem.instance.GetLocation("QUALETRO_Location_ReignOfKings");
        CastleLocation.ApplyConfig(location);
        Assert.Equal(Heightmap.Biome.Plains | Heightmap.Biome.Swamp, location.m_biome);
        Assert.Equal(300f, location.m_minDistance);
        TestWorld.Set("04.01 - Biomes", "Nowhere,");
        CastleLocation.ApplyConfig(location);
        Assert.Equal(Heightmap.Biome.Meadows, location.m_biome);
    }

    [Fact]
    public void CastlePlaceMovesTheCastleAndRefusesBadSpots()
    {
        TestWorld.Fresh();
        Vector3 old = CastleState.Position;
        // With a castle standing, the bare command is refused. One coordinate or a non-number gets
        // the usage text. Forcing the castle onto its own spot fails because the zone is already
        // taken.
        Assert.Contains("A castle already stands at", TestWorld.Run("rokcastleplace"));
        Assert.Contains("Usage", TestWorld.Run("rokcastleplace 5"));
        Assert.Contains("Usage", TestWorld.Run("rokcastleplace 5 x"));
        Assert.Contains("Another location takes that zone", TestWorld.Run(FormattableString($"rokcastleplace {old.x} {old.z} force")));

        // Walks a 40 by 40 grid of points 150 m apart starting at (-3000, -3000); for example, i =
        // 41 gives (-2850, -2850). First throws if no point has ground below water level.
        Vector3 wet = Enumerable.Range(0, 400).Select(i => new Vector3(-3000f + 150f * (i % 40), 0f, -3000f + 150f * (i / 40)))
            .First(p => WorldGenerator.instance.GetHeight(p.x, p.z) < ZoneSystem.instance.m_waterLevel);
        Assert.Contains("can't stand in water", TestWorld.Run(FormattableString($"rokcastleplace {wet.x} {wet.z} force")));
        // A refused placement must leave the castle where it was.
        Assert.Equal(old, CastleState.Position);

        // A forced move 200 m east removes the old castle, so exactly one castle instance remains.
        string moved = TestWorld.Run(FormattableString($"rokcastleplace {old.x + 200f} {old.z} force"));
        Assert.Contains("The old castle was removed", moved);
        Assert.Equal(old.x + 200f, CastleState.Position.x, 0.5f);
        Assert.Single(ZoneSystem.instance.m_locationInstances.Values, l => CastleLocation.IsCastle(l.m_location));

        // With a 400 to 600 m ring and no coordinates, the forced placement picks its own spot.
        // The wait allows the move to finish over several frames.
        TestWorld.Set("04.02 - MinDistance", 400f);
        TestWorld.Set("04.03 - MaxDistance", 600f);
        Vector3 before = CastleState.Position;
        TestWorld.Run("rokcastleplace force");
        Assert.True(TestWorld.Until(() => CastleState.Position != before));
        Assert.InRange(new Vector2(CastleState.Position.x, CastleState.Position.z).magnitude, 400f, 600f);
        Assert.Single(ZoneSystem.instance.m_locationInstances.Values, l => CastleLocation.IsCastle(l.m_location));
    }

    [Fact]
    public void CastleAreaBlocksGatheringAndDamageExceptRoyalGatherers()
    {
        TestWorld.Fresh();
        // A wood wall is spawned 25 m west. A tier-4 hit with 500 chop damage from the host is
        // prepared for it and used only after the host is crowned.
        Goto(-25f, 0f);
        TestWorld.Run("spawn wood_wall");
        var wall = Near<WearNTear>();
        var hit = new HitData { m_toolTier = 4 };
        hit.m_damage.m_chop = 500f;
        hit.SetAttacker(Player.m_localPlayer);
        Goto(25f, 0f);
        TestWorld.Run("spawn Beech1");
        // Before any crowning, the tree hit is refused and the tree stays, and using the flint
        // pickable gives nothing.
        Assert.Contains("The castle is protected", TestWorld.Run("hit"));
        Assert.NotNull(Near<TreeBase>());
        TestWorld.Run("spawn Pickable_Flint", "use");
        Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("$item_flint"));

        // As king, the host can pick and fell, yet the wall still takes no damage and stays at
        // full health.
        Crown(true);
        TestWorld.Run("use");
        Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("$item_flint"));
        TestWorld.Run("hit");
        Assert.Null(Near<TreeBase>());
        wall.Damage(hit);
        Assert.Equal(wall.m_health, wall.GetHealth());

        // With AllowGathering off, even the king can't fell a tree 25 m out, while a tree 60 m
        // from the centre still falls.
        TestWorld.Set("06.08 - AllowGathering", false);
        Goto(25f, 10f);
        TestWorld.Run("spawn Beech1", "hit");
        Assert.NotNull(Near<TreeBase>());
        Goto(60f, 0f);
        TestWorld.Run("spawn Beech1", "hit");
        Assert.Null(Near<TreeBase>());
    }

    [Fact]
    public void RoyalLandsLetOnlyTheKingBuildAndRemovePiecesOnDethrone()
    {
        TestWorld.Fresh();
        Goto(60f, 0f);
        // At 60 m only the king may build; at the centre nobody may.
        Assert.Contains("Only the king may build in the royal lands", TestWorld.Run("build wood_wall"));
        Goto(0f, 0f);
        Assert.Contains("Nothing can be built inside the castle", TestWorld.Run("build wood_wall"));
        Crown(true);
        Goto(60f, 0f);
        // The prefab's health is cut to 1 only while the wall is placed. The placed royal wall
        // must still end with the restored health, not the 1 it was built from.
        var prefab = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<WearNTear>();
        float vanilla = prefab.m_health;
        prefab.m_health = 1f;
        Assert.Contains("placed", TestWorld.Run("build wood_wall"));
        prefab.m_health = vanilla;
        var wall = Near<WearNTear>();
        Assert.True(RoyalBuilding.IsRoyal(wall.m_nview));
        Assert.Equal(vanilla, wall.m_health);
        // Beds, wards, terrain shaping and planting are refused in the royal lands.
        Assert.Contains("Beds can't be placed", TestWorld.Run("build bed"));
        Assert.Contains("Wards can't be placed", TestWorld.Run("build guard_stone"));
        Assert.Contains("can't be reshaped or planted", TestWorld.Run("build raise"));
        Assert.Contains("can't be reshaped or planted", TestWorld.Run("build sapling_carrot"));
        // At 100 m a ward is refused because its area would reach the royal lands. At 120 m it is
        // placed and is not marked royal.
        Goto(100f, 0f);
        Assert.Contains("This ward would reach into the royal lands", TestWorld.Run("build guard_stone"));
        Goto(120f, 0f);
        Assert.Contains("placed", TestWorld.Run("build guard_stone"));
        Assert.False(RoyalBuilding.IsRoyal(Near<PrivateArea>().GetComponent<ZNetView>()));

        // Without "confirm" the clear command only counts the royal pieces. With the default
        // settings, dethroning the king then removes them.
        Assert.Contains("1 royal pieces. Add confirm", TestWorld.Run("rokroyalclear"));
        Crown(false);
        Assert.True(TestWorld.Until(() => RoyalBuilding.ServerRoyalPieces().Count == 0));
    }

    [Fact]
    public void RoyalPiecesStayOnDethroneWhenSetAndAdminClearsThem()
    {
        // With RemoveOnDethrone off, both royal pieces outlive the reign and can't be removed by
        // hand; only the confirmed admin clear deletes them.
        TestWorld.Fresh(("06.03 - RemoveOnDethrone", false));
        Crown(true);
        Goto(60f, 0f);
        TestWorld.Run("build wood_wall", "build piece_chest_wood");
        Crown(false);
        Assert.Equal(2, RoyalBuilding.ServerRoyalPieces().Count);
        Assert.Contains("You can't remove this here", TestWorld.Run("remove"));
        Assert.Contains("2 royal pieces removed", TestWorld.Run("rokroyalclear confirm"));
        Assert.Empty(RoyalBuilding.ServerRoyalPieces());
    }

    [Fact]
    public void RoyalFireBurnsWithoutFuelAndEffectsAreRegistered()
    {
        TestWorld.Fresh();
        Goto(0f, 0f);
        // The iron fire pit is found by its name prefix. Even with its stored fuel set to 0,
        // CheckEnv must leave it burning, and it can be neither refilled, turned off nor used.
        Assert.True(TestWorld.Until(() => Object.FindObjectsOfType<Fireplace>().Any(f => f.name.StartsWith("QUALETRO_ReignOfKings_Decor_fire_pit_iron_"))));
        var fire = Object.FindObjectsOfType<Fireplace>().First(f => f.name.StartsWith("QUALETRO_ReignOfKings_Decor_fire_pit_iron_"));
        fire.m_nview.GetZDO().Set("fuel".GetStableHashCode(), 0f);
        fire.CheckEnv();
        Assert.True(fire.IsBurning());
        Assert.False(fire.m_canRefill);
        Assert.False(fire.m_canTurnOff);
        Assert.False(fire.Interact(Player.m_localPlayer, false, false));

        // The fire effect and treasure prefabs must be registered. The spark effect's first
        // material must no longer use the bundle's own effects shader path.
        var scene = ZNetScene.instance;
        Assert.NotNull(scene.GetPrefab("fx_king_fire"));
        Assert.Contains(scene.m_prefabs, p => p.name == "RDR_RoyalTreasure");
        var effect = scene.GetPrefab("vfx_king_hit_sparks").GetComponentInChildren<Renderer>(true);
        Assert.DoesNotContain("CALDEBEX/Effects/", effect.sharedMaterials[0].shader.name);
        // The barrier renderer in the castle asset stays enabled, and the conquest sound plays
        // through the mixer group named SFX.
        var barrier = CastleLocation.Bundle.LoadAsset<GameObject>("QUALETRO_Location_ReignOfKings").transform.Find("HaldorBarrier").GetComponent<MeshRenderer>();
        Assert.True(barrier.enabled);
        Assert.Equal("SFX", CastleLocation.Bundle.LoadAsset<GameObject>("sfx_king_conquest").GetComponent<AudioSource>().outputAudioMixerGroup.name);
    }
}
