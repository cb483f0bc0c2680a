// Stand-in for the game's built things: Container, Fireplace, Piece, WearNTear, PrivateArea, Bed, TerrainOp, TerrainModifier.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A chest: its inventory lives in its ZDO; opening asks the owner, who answers with RPC_OpenResponse.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 5, m_height = 2;
    public ZNetView m_nview;
    public DropTable m_defaultItems = new DropTable();
    public bool m_autoDestroyEmpty;
    private Inventory m_inventory;
    private bool m_loading;
    private byte[] m_loaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        if (m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            foreach (var item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
        }
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Reads the inventory from the ZDO when another peer changed it.</summary>
    private void Load()
    {
        var data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null || (m_loaded != null && data.SequenceEqual(m_loaded))) return;
        m_loaded = data;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || m_nview.GetZDO() == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loaded = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loaded);
        if (m_autoDestroyEmpty && m_inventory.GetAllItems().Count == 0 && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) Load();
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Unlike the game, no ward, lock or private-chest check is made before asking the owner to
        // open the chest. Any single press is sent as a RequestOpen.
        if (hold || m_nview == null || m_nview.GetZDO() == null) return false;
        var player = character as Player;
        m_nview.InvokeRPC("RequestOpen", player != null ? player.GetPlayerID() : 0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>On the owner: the opener becomes the owner (so his changes are kept) and is told yes.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        // Every request that reaches the owner is granted in this stub. The game answers false
        // while someone else has the chest open, and that answer is the only case where
        // RPC_OpenResponse shows $msg_inuse.
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        Load();
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }
}

/// <summary>A fire: burns while it has fuel and is neither wet nor covered.</summary>
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;
    public string m_name = "$piece_firepit";
    public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 60f;
    public bool m_infiniteFuel, m_canRefill = true, m_canTurnOff, m_checkWaterLevel = true, m_blocked, m_wet;
    public GameObject m_fuelItem;
    private float m_lastTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(PlayerVars.Fuel, -1f) < 0f) m_nview.GetZDO().Set(PlayerVars.Fuel, m_startFuel);
        m_lastTime = Time.time;
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    private float Fuel => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(PlayerVars.Fuel, 0f) : 0f;

    /// <summary>Wet when standing in water (below the sea level); nothing covers a fire here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckEnv()
    {
        m_blocked = false;
        m_wet = m_checkWaterLevel && ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 0.5f;
    }

    private void UpdateFireplace()
    {
        CheckEnv();
        float dt = Time.time - m_lastTime;
        m_lastTime = Time.time;
        if (!m_nview.IsOwner() || m_infiniteFuel || !IsBurning()) return;
        m_nview.GetZDO().Set(PlayerVars.Fuel, Mathf.Max(0f, Fuel - dt / m_secPerFuel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBurning() => !m_blocked && !m_wet && (m_infiniteFuel || Fuel > 0f);

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + (IsBurning() ? " ($piece_fire_burning)" : " ($piece_fire_out)")
        + (m_infiniteFuel ? "" : "\n" + Mathf.CeilToInt(Fuel) + "/" + m_maxFuel + (m_canRefill ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use" : "")));

    /// <summary>Adds one fuel item from the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || m_nview.GetZDO() == null) return false;
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        string fuel = m_fuelItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        if (Fuel > m_maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        if (user.GetInventory().CountItems(fuel) == 0) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(PlayerVars.Fuel, Fuel + 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    public ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(PlayerVars.Creator, 0L);
    }

    /// <summary>The builder, set once when the piece is placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner()) m_nview.GetZDO().Set(PlayerVars.Creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(PlayerVars.Creator, m_creator) : m_creator;
}

/// <summary>A building piece's health; it breaks when damage takes it to zero.</summary>
public partial class WearNTear : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public Action m_onDestroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        HitData.Register(m_nview, RPC_Damage);
        m_nview.Register("RPC_Remove", _ => { if (m_nview.IsOwner()) Destroy(); });
    }

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(PlayerVars.Health, m_health) : m_health;

    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    private static float Scale(float damage, HitData.DamageModifier mod) => mod switch
    {
        HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => 0f,
        HitData.DamageModifier.Resistant => damage * 0.5f,
        HitData.DamageModifier.VeryResistant => damage * 0.25f,
        HitData.DamageModifier.Weak => damage * 1.5f,
        HitData.DamageModifier.VeryWeak => damage * 2f,
        _ => damage
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Host.Owns(m_nview)) return;
        var d = hit.m_damage;
        var m = m_damages;
        float damage = d.m_damage + Scale(d.m_blunt, m.m_blunt) + Scale(d.m_slash, m.m_slash) + Scale(d.m_pierce, m.m_pierce) + Scale(d.m_chop, m.m_chop)
            + Scale(d.m_pickaxe, m.m_pickaxe) + Scale(d.m_fire, m.m_fire) + Scale(d.m_frost, m.m_frost) + Scale(d.m_lightning, m.m_lightning)
            + Scale(d.m_poison, m.m_poison) + Scale(d.m_spirit, m.m_spirit);
        if (damage > 0f && Host.TakeHealth(m_nview, m_health, damage) <= 0f) Destroy();
    }

    /// <summary>Taken down with the hammer.</summary>
    public void Remove()
    {
        if (m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner()) Destroy();
        else m_nview.InvokeRPC("RPC_Remove");
    }

    private void Destroy()
    {
        m_onDestroyed?.Invoke();
        Host.DestroyNet(gameObject);
    }
}

/// <summary>A ward: inside its radius only its builder may build.</summary>
public partial class PrivateArea : MonoBehaviour, Hoverable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Only the builder is permitted in this stub. The game also admits players added to the ward,
    /// and a ward that is switched off blocks no one there.
    /// </summary>
    public bool IsPermitted(long playerID) => m_piece == null || m_piece.GetCreator() == playerID;

    /// <summary>False when the point lies in a ward the local player is not permitted in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && Utils.DistanceXZ(a.transform.position, point) < a.m_radius + radius && !a.IsPermitted(id));
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName();
}

/// <summary>A bed: using it makes it the player's spawn point.</summary>
public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => Localization.instance.Localize("$piece_bed");
    public string GetHoverText() => Localization.instance.Localize("$piece_bed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_setspawn");

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || Game.instance == null) return false;
        Game.instance.m_spawnPoint = transform.position;
        human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A terrain tool's stroke (level, raise, dig): it changes the ground once and is gone.</summary>
public partial class TerrainOp : MonoBehaviour
{
    public float m_radius = 3f, m_raiseDelta;
    public static readonly List<Vector3> s_applied = new List<Vector3>();

    private void Start()
    {
        // The ground itself is not changed here, unlike in the game. The stub only records where
        // the stroke landed in s_applied and then removes the object.
        s_applied.Add(transform.position);
        Host.DestroyNet(gameObject);
    }
}

/// <summary>A lasting ground change under a piece (a path, a levelled floor).</summary>
public partial class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public float m_levelRadius = 2f, m_levelOffset;
    public bool m_level = true;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
}
