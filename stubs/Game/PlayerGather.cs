// Stand-in for the game's gathering (trees, rocks, destructibles, creature loot, pickables, plants), dropping where the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Add(GameObject item, int min, int max, float weight = 1f)
    {
        m_drops.Add(new DropData { m_item = item, m_stackMin = min, m_stackMax = max, m_weight = weight });
        return this;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    /// <summary>Rolls the given number of entries by weight; each gives its stack as single items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        for (int n = 0; n < amount && pool.Count > 0; n++)
        {
            float roll = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight));
            var pick = pool[pool.Count - 1];
            foreach (var d in pool)
            {
                if (roll < d.m_weight) { pick = d; break; }
                roll -= d.m_weight;
            }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int i = 0; i < stack; i++) list.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
        }
        return list;
    }
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 40f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) HitData.Register(m_nview, RPC_Damage);
    }

    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    /// <summary>Chopping: when its health is gone the tree falls into a log, drops its table and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Host.Owns(m_nview) || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        float health = Host.TakeHealth(m_nview, m_health, hit.m_damage.m_chop);
        if (health > 0f) return;
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        Host.DropItems(m_dropWhenDestroyed.GetDropList(), transform.position + Vector3.up, 0.5f);
        Host.DestroyNet(gameObject);
    }
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) HitData.Register(m_nview, RPC_Damage);
    }

    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Host.Owns(m_nview) || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        if (Host.TakeHealth(m_nview, m_health, hit.m_damage.m_chop) <= 0f) Destroy(hit, false);
    }

    /// <summary>The log breaks: its wood drops (and smaller logs, if any) and it is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool isCriticalHit)
    {
        Host.DropItems(m_dropWhenDestroyed.GetDropList(), transform.position, 0.5f);
        if (m_subLogPrefab != null) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        Host.DestroyNet(gameObject);
    }
}

/// <summary>A rock mined in one piece.</summary>
public partial class MineRock : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public string m_name = "";
    public float m_health = 40f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_nview.Register<HitData, int>("RPC_Hit", RPC_Hit);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || m_nview.GetZDO() == null) RPC_Hit(0L, hit, 0);
        else m_nview.InvokeRPC("RPC_Hit", hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        // The area index is ignored here and the whole rock shares one health value. The game's
        // MineRock keeps a separate health for each hit area.
        if (!Host.Owns(m_nview) || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;
        if (Host.TakeHealth(m_nview, m_health, hit.m_damage.m_pickaxe) > 0f) return;
        Host.DropItems(m_dropItems.GetDropList(), hit.m_point == Vector3.zero ? transform.position : hit.m_point, 0.5f);
        Host.DestroyNet(gameObject);
    }
}

/// <summary>A deposit mined area by area; each area drops when it breaks, the rock goes with the last.</summary>
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public string m_name = "";
    public float m_health = 30f;
    public int m_areas = 3;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private static int AreaKey(int index) => ("health" + index).GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) HitData.Register(m_nview, RPC_Damage);
    }

    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    private float AreaHealth(int index) => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(AreaKey(index), m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Host.Owns(m_nview)) return;
        // Unlike the game's MineRock5, which damages the area whose collider was struck, this stub
        // always damages the first area with health left, so areas break in index order wherever
        // the hit lands, and each hit reaches at most one area.
        for (int i = 0; i < m_areas; i++)
            if (AreaHealth(i) > 0f) { DamageArea(i, hit); break; }
        if (Enumerable.Range(0, m_areas).All(i => AreaHealth(i) <= 0f)) Host.DestroyNet(gameObject);
    }

    /// <summary>Damages one area; true when it broke (and dropped its items).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        float health = AreaHealth(hitAreaIndex);
        if (health <= 0f || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return false;
        health -= hit.m_damage.m_pickaxe;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(AreaKey(hitAreaIndex), health);
        if (health > 0f) return false;
        Host.DropItems(m_dropItems.GetDropList(), transform.position + Vector3.up, 0.5f);
        return true;
    }
}

/// <summary>Something that breaks from any damage (stumps, small rocks); its drops come from DropOnDestroyed.</summary>
public partial class Destructible : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 10f;
    public int m_minToolTier;
    public Action m_onDestroyed;
    public GameObject m_spawnWhenDestroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) HitData.Register(m_nview, RPC_Damage);
    }

    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Host.Owns(m_nview) || hit.m_toolTier < m_minToolTier || hit.GetTotalDamage() <= 0f) return;
        if (Host.TakeHealth(m_nview, m_health, hit.GetTotalDamage()) <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        Host.DestroyNet(gameObject);
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    private void Awake()
    {
        var destructible = GetComponent<Destructible>();
        if (destructible != null) destructible.m_onDestroyed += OnDestroyed;
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => Host.DropItems(m_dropWhenDestroyed.GetDropList(), transform.position + Vector3.up * 0.5f, 0.5f);
}

/// <summary>A creature's loot, rolled when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    public void OnDeath()
    {
        var drops = GenerateDropList();
        Host.DropItems(drops.SelectMany(d => Enumerable.Repeat(d.Key, d.Value)).ToList(), transform.position + Vector3.up * 0.75f, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            // The amount comes straight from the min and max. Unlike the game's CharacterDrop,
            // this stub does not scale it by the creature's level.
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}

/// <summary>Something picked by hand (berries, flint, mushrooms); it comes back after its respawn time.</summary>
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = zdo.GetBool(PlayerVars.Picked, false);
        InvokeRepeating(nameof(UpdateRespawn), 1f, 2f);
    }

    private string Name => m_overrideName.Length > 0 ? m_overrideName
        : m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop d ? d.m_itemData.m_shared.m_name : name;

    public string GetHoverName() => Localization.instance.Localize(Name);
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || m_nview.GetZDO() == null || IsPicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private bool IsPicked() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool(PlayerVars.Picked, false) : m_picked;

    /// <summary>On the owner: the item and extra drops fall, and the pickable is marked picked (or removed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!Host.Owns(m_nview) || IsPicked()) return;
        int offset = 0;
        Drop(m_itemPrefab, offset++, m_amount + bonus);
        foreach (var item in m_extraDrops.GetDropList()) Drop(item, offset++, 1);
        // What never comes back (a harvested carrot) is gone once picked.
        if (m_respawnTimeMinutes <= 0f) Host.DestroyNet(gameObject);
        else SetPicked(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null || stack <= 0) return;
        Vector2 r = UnityEngine.Random.insideUnitCircle * 0.2f;
        var go = Instantiate(prefab, transform.position + new Vector3(r.x, 0.5f + 0.1f * offset, r.y), Quaternion.identity);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return;
        drop.SetStack(stack);
        ItemDrop.OnCreateNew(drop);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(PlayerVars.Picked, picked);
        if (picked) zdo.Set(PlayerVars.PickedTime, (long)(Host.WorldTime() * 1000.0));
    }

    private void UpdateRespawn()
    {
        m_picked = IsPicked();
        if (m_picked && Host.Owns(m_nview) && ShouldRespawn()) SetPicked(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn()
    {
        if (m_respawnTimeMinutes <= 0f) return false;
        double pickedAt = m_nview.GetZDO().GetLong(PlayerVars.PickedTime, 0L) / 1000.0;
        return Host.WorldTime() - pickedAt > m_respawnTimeMinutes * 60.0;
    }
}

/// <summary>A planted sapling; after its grow time it becomes its grown prefab.</summary>
public partial class Plant : MonoBehaviour, Hoverable
{
    public ZNetView m_nview;
    public string m_name = "";
    public float m_growTime = 60f, m_growTimeMax = 120f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (m_nview.IsOwner() && zdo.GetLong(PlayerVars.PlantTime, 0L) == 0L) zdo.Set(PlayerVars.PlantTime, (long)(Host.WorldTime() * 1000.0));
        InvokeRepeating(nameof(SUpdate), 1f, 2f);
    }

    /// <summary>Seconds until grown: between the two grow times, fixed per plant.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        int seed = m_nview != null && m_nview.GetZDO() != null ? (int)m_nview.GetZDO().m_uid.ID : 0;
        float t = new System.Random(seed).Next(0, 1000) / 1000f;
        return Mathf.Lerp(m_growTime, m_growTimeMax, t);
    }

    public double TimeSincePlanted() => Host.WorldTime() - m_nview.GetZDO().GetLong(PlayerVars.PlantTime, 0L) / 1000.0;

    private void SUpdate()
    {
        // The plant grows once its time is up, with no further checks. The game's Plant also
        // checks biome, cultivated ground and free space, and may stay unhealthy instead of
        // growing.
        if (!Host.Owns(m_nview) || m_grownPrefabs.Length == 0 || TimeSincePlanted() < GetGrowTime()) return;
        Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        Host.DestroyNet(gameObject);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_plant_growing )");
}
