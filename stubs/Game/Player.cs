// Stand-in for the game's characters: Character, Humanoid, Player, HitData, Skills, Talker, Game and the hover/use interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
/// <summary>Something a hit can damage.</summary>
public interface IDestructible { void Damage(HitData hit); }

/// <summary>The ZDO keys the player area keeps in world objects.</summary>
internal static class PlayerVars
{
    public static readonly int Health = "health".GetStableHashCode(), Dead = "dead".GetStableHashCode(),
        PlayerId = "playerID".GetStableHashCode(), PlayerName = "playerName".GetStableHashCode(), Pvp = "pvp".GetStableHashCode(),
        Stack = "stack".GetStableHashCode(), Picked = "picked".GetStableHashCode(), PickedTime = "picked_time".GetStableHashCode(),
        Creator = "creator".GetStableHashCode(), PlantTime = "plantTime".GetStableHashCode(), Fuel = "fuel".GetStableHashCode();
}

public partial class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>The character that dealt the hit, found among the loaded characters by its ZDO id.</summary>
    public Character GetAttacker() =>
        m_attacker.IsNone() ? null : Character.s_characters.FirstOrDefault(c => c != null && c.GetZDOID() == m_attacker);

    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(f);
        pkg.Write(m_toolTier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_toolTier = pkg.ReadInt();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
    }

    /// <summary>Registers a network object's RPC_Damage handler.</summary>
    internal static void Register(ZNetView nview, Action<long, HitData> handler) => nview.Register("RPC_Damage", handler);
}

public partial class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, All = 999 }
}

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public partial class Character : MonoBehaviour, Hoverable, IDestructible
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    /// <summary>Maximum health; the current health is kept in the ZDO.</summary>
    public float m_health = 100f;
    public ZNetView m_nview;
    public HitData m_lastHit;
    protected SEMan m_seman;
    private float m_localHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null) HitData.Register(m_nview, RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (!IsOwner()) return;
        m_seman.Update(Time.deltaTime);
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner();

    public float GetMaxHealth() => m_health;

    public float GetHealth()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) return zdo.GetFloat(PlayerVars.Health, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(PlayerVars.Health, health);
        else m_localHealth = health;
    }

    public void Heal(float amount) { if (!IsDead()) SetHealth(GetHealth() + amount); }

    public bool IsDead()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetBool(PlayerVars.Dead, false) : m_dead;
    }

    private bool m_dead;
    protected void SetDead(bool dead)
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(PlayerVars.Dead, dead);
        else m_dead = dead;
    }

    /// <summary>A hit reaches the character: sent to the owner of its network object, who runs RPC_Damage.</summary>
    public void Damage(HitData hit) => Host.SendHit(m_nview, hit, RPC_Damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead() || GetHealth() <= 0f) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        OnDamaged(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(HitData hit) { }

    /// <summary>A creature dies: its drops fall and the object is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        SetDead(true);
        Host.DestroyNet(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("$inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes an item lying in the world into the inventory, only when this process owns the drop (else it asks
    /// the owner for it), so one drop reaches one inventory.</summary>
    public bool Pickup(GameObject go)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead()) return false;
        if (!Host.Owns(drop.m_nview)) { drop.m_nview.InvokeRPC("RequestOwn"); return false; }
        var item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        m_inventory.AddItem(item.Clone());
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        Host.DestroyNet(go);
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public GameObject m_placementGhost;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public bool m_attached;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 3f;
    public float m_stamina = 100f, m_maxStamina = 100f;
    private bool m_pvp;
    private float m_regenTimer, m_hoverTimer;
    private string m_playerName = "";
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("$inventory", null, 8, 4); // its own, not the prefab's (plain classes are shared by copies)
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Makes this the local player with the host's name and id.</summary>
    public void SetLocalPlayer(string name, long id)
    {
        m_localPlayer = this;
        m_playerName = name;
        m_playerID = id;
        m_name = name;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(PlayerVars.PlayerName, name);
        zdo.Set(PlayerVars.PlayerId, id);
        zdo.Set(PlayerVars.Pvp, m_pvp);
    }

    public string GetPlayerName()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetString(PlayerVars.PlayerName, m_playerName) : m_playerName;
    }

    public long GetPlayerID()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(PlayerVars.PlayerId, m_playerID) : m_playerID;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() => GetPlayerName();
    public override string GetHoverText() => GetHoverName();

    // ---- PvP

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        if (m_pvp == enabled) return;
        m_pvp = enabled;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(PlayerVars.Pvp, enabled);
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSwitchPVP() => !IsDead() && m_lastHitTime + 10f < Time.time;

    public bool IsPVPEnabled()
    {
        if (this == m_localPlayer || m_nview == null || m_nview.GetZDO() == null) return m_pvp;
        return m_nview.GetZDO().GetBool(PlayerVars.Pvp, false);
    }

    // ---- sitting

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // Only attachPoint and detachOffset are used here. The stub just snaps the player onto the
        // seat. The game's version also plays the sitting animation and can hide the weapons, but
        // colliderRoot, hideWeapons, isBed, onShip, attachAnimation and cameraPos are all ignored
        // in this stub.
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    public bool IsAttached() => m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
    }

    // ---- damage and death

    private float m_lastHitTime = -100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit)
    {
        m_lastHitTime = Time.time;
        if (hit.GetTotalDamage() > 0f)
            Message(MessageHud.MessageType.TopLeft, "$msg_damaged " + hit.GetTotalDamage().ToString("0") + " (" + GetHealth().ToString("0") + "/" + GetMaxHealth().ToString("0") + ")");
    }

    /// <summary>The player dies: marked dead, stands up, and the game respawns him after a few seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        AttachStop();
        SetDead(true);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(3f, this);
    }

    /// <summary>Back to life at full health, without effects or last hit (a respawn: a new character).</summary>
    public void Revive(Vector3 point)
    {
        SetDead(false);
        m_lastHit = null;
        SetHealth(GetMaxHealth());
        m_seman.RemoveAllStatusEffects();
        transform.position = point;
        OnSpawned(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored in this stub, so every spawn and respawn here only refills
        // stamina and resets the regen timer. In the game, a true value also plays the arrival
        // flight.
        m_stamina = m_maxStamina;
        m_regenTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- input, hover and pickup (local player only)

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead();

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer) return;
        if (m_attached && m_attachPoint != null)
        {
            // Moving away stands the player up; otherwise he stays on the seat.
            Vector3 moved = transform.position;
            if (Vector3.Distance(moved, m_attachPoint.position) > 0.5f) { AttachStop(); transform.position = moved; }
            else transform.position = m_attachPoint.position;
        }
        if ((m_hoverTimer += Time.deltaTime) >= 0.2f) { m_hoverTimer = 0f; UpdateHover(); }
        UpdateRegen(Time.deltaTime);
        if (!IsDead()) AutoPickup();
    }

    /// <summary>What the player looks at: the nearest usable or hoverable object (not himself) within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        // The stub picks objects by distance around the player, over every active behaviour in the
        // scene, rather than by a ray from the camera as the game does. Things behind the player
        // or behind a wall can therefore become hovered here.
        m_hovering = null;
        m_hoveringCreature = null;
        float best = m_maxInteractDistance, bestCreature = m_maxInteractDistance;
        Vector3 at = transform.position;
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(mb is Hoverable || mb is Interactable) || mb.transform.IsChildOf(transform)) continue;
            // What can be used wins over what only shows a text at about the same distance.
            float d = Vector3.Distance(mb.transform.position, at) - (mb is Interactable ? 0.5f : 0f);
            if (mb is Character c)
            {
                if (d < bestCreature && !c.IsDead()) { bestCreature = d; m_hoveringCreature = c; }
                continue;
            }
            // A thing with nothing to show (a picked bush) is not looked at.
            if (d < best && !(mb is Hoverable h && string.IsNullOrEmpty(h.GetHoverText()))) { best = d; m_hovering = mb.gameObject; }
        }
    }

    /// <summary>Health and stamina come back over time, scaled by the status effects.</summary>
    private void UpdateRegen(float dt)
    {
        float stamina = 1f;
        m_seman.ModifyStaminaRegen(ref stamina);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * stamina * dt);
        m_regenTimer += dt;
        if (m_regenTimer < 10f) return;
        m_regenTimer = 0f;
        if (IsDead() || GetHealth() >= GetMaxHealth()) return;
        float health = 1f;
        m_seman.ModifyHealthRegen(ref health);
        Heal(2f * health);
    }

    private void AutoPickup()
    {
        foreach (var drop in ItemDrop.s_instances.ToList())
            if (drop != null && drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange)
                Pickup(drop.gameObject);
    }

    // ---- building

    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone }
    public PlacementStatus m_placementStatus;

    /// <summary>Chooses the piece to build and shows its ghost.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        if (piece == null) return;
        // An inactive copy holding the components the placement rules look at; it never wakes.
        m_placementGhost = new GameObject(piece.gameObject.name);
        m_placementGhost.SetActive(false);
        foreach (var c in piece.GetComponents<Component>())
        {
            if (!(c is PrivateArea || c is Bed || c is TerrainOp || c is TerrainModifier || c is Plant)) continue;
            var copy = m_placementGhost.AddComponent(c.GetType());
            if (c is PrivateArea area) ((PrivateArea)copy).m_radius = area.m_radius;
        }
    }

    /// <summary>The ghost stands two metres in front of the player; its status says whether building there is allowed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        m_placementGhost.transform.rotation = transform.rotation;
        Vector3 p = m_placementGhost.transform.position;
        if (Location.IsInsideNoBuildLocation(p)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(p, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.PrivateZone;
        else m_placementStatus = PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus == PlacementStatus.NoBuildZone) { Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return false; }
        if (m_placementStatus == PlacementStatus.PrivateZone) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        PlacePiece(piece);
        return true;
    }

    private void PlacePiece(Piece piece)
    {
        var go = UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        var placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        Message(MessageHud.MessageType.TopLeft, "$msg_built " + piece.m_name);
    }

    /// <summary>Removes the hovered piece, as the hammer's second button does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        var piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null)
            piece = UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => Vector3.Distance(p.transform.position, transform.position) <= m_maxInteractDistance)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (piece == null) { Message(MessageHud.MessageType.Center, "$msg_nothingtoremove"); return false; }
        if (!CheckCanRemovePiece(piece)) return false;
        if (Location.IsInsideNoBuildLocation(piece.transform.position)) { Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return false; }
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else Host.DestroyNet(piece.gameObject);
        Message(MessageHud.MessageType.TopLeft, "$msg_removed " + piece.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        return true;
    }
}

/// <summary>The running game: spawns the local player and respawns him after death.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public Player SpawnPlayer(Vector3 spawnPoint, string name, long id)
    {
        m_spawnPoint = spawnPoint;
        var go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetLocalPlayer(name, id);
        player.OnSpawned(true);
        return player;
    }

    public void RequestRespawn(float delay, Player player) => StartCoroutine(Respawn(delay, player));

    private System.Collections.IEnumerator Respawn(float delay, Player player)
    {
        yield return new WaitForSeconds(delay);
        if (player != null && player.IsDead()) player.Revive(m_spawnPoint);
    }
}
