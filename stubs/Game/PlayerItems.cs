// Stand-in for the game's items and effects: ItemDrop (+ItemData, SharedData), Inventory, ObjectDB, StatusEffect, SE_Stats, SEMan.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>What all items of one kind share (kept by reference, as the prefab's).</summary>
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
    }

    /// <summary>One stack of an item: in the world or in an inventory.</summary>
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The owner hands the drop to the player who asks for it, while it still owns it.
        if (m_nview != null) m_nview.Register("RequestOwn", uid => { if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid); });
        s_instances.Add(this);
        // Always the database's prefab: a copy of a dropped item must not point at the copy it came from.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) m_itemData.m_stack = zdo.GetInt(PlayerVars.Stack, m_itemData.m_stack);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && m_nview.IsOwner()) zdo.Set(PlayerVars.Stack, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>A drop was just created in the world: its data goes into its ZDO.</summary>
    public static void OnCreateNew(GameObject go) => OnCreateNew(go != null ? go.GetComponent<ItemDrop>() : null);
    public static void OnCreateNew(ItemDrop item) { if (item != null) item.Save(); }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name) + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>Called after every change (a container saves itself here).</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// The quality and matchWorldLevel arguments are ignored in this stub, so every stack with a
    /// matching shared name is counted. The game's Inventory also skips items whose quality differs
    /// when quality is zero or above, and can filter by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>How many of an item still fit: free room in its stacks and in empty slots.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int free = m_width * m_height - m_inventory.Count;
        return free * max + m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Mathf.Max(0, max - i.m_stack));
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Adds a stack, topping up stacks of the same item first; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_stack <= 0 || !CanAddItem(item)) return false;
        int left = item.m_stack, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int put = Mathf.Min(left, max - i.m_stack);
            if (put <= 0) continue;
            i.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(left, max);
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// The itemQuality and worldLevelBased arguments are ignored in this stub, so stacks are taken
    /// from any item with the name, starting with the last one added. The game's version removes
    /// only items of the requested quality when one is given.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).Reverse().ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    /// <summary>Moves every item of another inventory that fits into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
            if (AddItem(item.Clone())) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Items by prefab name and stack.</summary>
    public void Save(ZPackage pkg)
    {
        // In this stub only the prefab name and stack size are written per item, with no leading
        // version number. The game's Inventory.Save writes a version and, per item, its grid
        // position, durability, quality, equipped flag, crafter and more, so the two formats
        // cannot read each other.
        var items = m_inventory.Where(i => i.m_dropPrefab != null).ToList();
        pkg.Write(items.Count);
        foreach (var i in items)
        {
            pkg.Write(i.m_dropPrefab.name);
            pkg.Write(i.m_stack);
        }
    }

    /// <summary>
    /// Items here have no grid slot and are simply appended in the order read, and a name with no
    /// prefab is dropped. The game's Load reads the version it wrote and restores each item to its
    /// saved slot.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The item prefabs and status effects of the game.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Takes over another database's items and effects (the game's world scene copies the start scene's).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) && go != null ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Lifetime in seconds; 0 lasts until removed.</summary>
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => Instantiate(this);
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void Stop() { }
    public virtual string GetTooltipString() => m_tooltip;

    /// <summary>The text by the icon: the time left, as minutes or seconds.</summary>
    public virtual string GetIconText()
    {
        if (m_ttl <= 0f) return "";
        float left = Mathf.Max(0f, m_ttl - m_time);
        return left >= 60f ? Mathf.CeilToInt(left / 60f) + "m" : Mathf.CeilToInt(left) + "s";
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_addArmor, m_runStaminaDrainModifier;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
}

/// <summary>A character's running status effects.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    /// <summary>
    /// The ZNetView argument is ignored in this stub, so effects stay local to this object. The
    /// game's SEMan keeps the view to share added effects with other clients.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    /// <summary>
    /// The itemLevel and skillLevel arguments are ignored in this stub. The game's SEMan passes
    /// them on to the new effect so its strength can scale with them.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        var se = statusEffect.Clone();
        se.m_time = 0f;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToList()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ages every effect and removes the ones whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }
}
