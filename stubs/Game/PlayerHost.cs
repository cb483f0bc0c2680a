// Stand-in for the game's player-side scene: prefabs, ObjectDB, Game, the local player's spawn and the player's host commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static partial class Host
{
    private static List<GameObject> s_items, s_prefabs;
    private static GameObject s_playerPrefab;
    private static StatusEffect s_rested;
    private static ObjectDB s_startDB;
    private static readonly Dictionary<int, float> s_localHealth = new Dictionary<int, float>();

    /// <summary>Item prefabs by max stack: name and (from the name) English display name.</summary>
    private const string PlayerItemTable =
        "30:CopperOre,TinOre,CopperScrap,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOreNew,FlametalOre,Copper,Tin,Bronze,Iron,Silver,BlackMetal,FlametalNew,Flametal;" +
        "50:Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Stone,Flint,Resin,Obsidian,Crystal,Tar,Guck,Chitin,BoneFragments,Feathers," +
        "LeatherScraps,DeerHide,TrollHide,WolfPelt,LoxPelt,Raspberry,Mushroom,Carrot;20:SurtlingCore,Amber,AmberPearl,Ruby,RawMeat;100:CarrotSeeds;999:Coins";

    private const string PlayerWords =
        "inventory_pickup=Pick up|piece_container_open=Open|piece_use=Use|piece_fire_burning=burning|piece_fire_out=out|piece_plant_growing=growing|" +
        "piece_bed_setspawn=Set spawn|msg_added=Added|msg_removed=Removed|msg_built=Built|msg_youdied=You died|msg_pvpon=PvP on|msg_pvpoff=PvP off|" +
        "msg_noroom=Your inventory is full|msg_inuse=In use|msg_cantaddmore=Can't add more|msg_outof=Out of|msg_damaged=Damage taken|" +
        "msg_privatezone=This area is protected|msg_invalidplacement=Invalid placement|msg_cantremovenow=Can't remove this|msg_nothingtoremove=Nothing to remove|" +
        "msg_spawnpointset=Spawn point set|inventory=Inventory|enemy_boar=Boar|piece_woodwall=Wood wall|piece_guardstone=Ward|piece_bed=Bed|" +
        "piece_firepit=Campfire|piece_chest=Chest|piece_chestwood=Wood chest|piece_raise=Raise ground|piece_sapling_carrot=Carrot sapling|" +
        "pickable_flint=Flint|pickable_raspberry=Raspberry bush|pickable_mushroom=Mushroom|pickable_carrot=Carrot|se_rested_name=Rested";

    // ---- prefabs

    private static GameObject PAsset(string name, bool networked = true)
    {
        var go = new GameObject(name);
        Engine.MarkAsset(go);
        if (networked) go.AddComponent<ZNetView>().m_persistent = true;
        return go;
    }

    private static GameObject PItem(string name) => s_items.First(i => i.name == name);

    private static T PAdd<T>(GameObject go, Action<T> setup = null) where T : Component
    {
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        return c;
    }

    private static void BuildPrefabs()
    {
        if (s_prefabs != null && s_prefabs.All(p => p != null)) return;
        s_startDB = null;
        s_items = new List<GameObject>();
        foreach (var group in PlayerItemTable.Split(';'))
        {
            var parts = group.Split(':');
            int stack = int.Parse(parts[0], CultureInfo.InvariantCulture);
            foreach (var name in parts[1].Split(','))
            {
                var go = PAsset(name);
                PAdd<ItemDrop>(go, d =>
                {
                    d.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = stack };
                    d.m_itemData.m_dropPrefab = go;
                });
                s_items.Add(go);
            }
        }

        var prefabs = new List<GameObject>(s_items);
        GameObject Make(string name, Action<GameObject> setup)
        {
            var go = PAsset(name);
            setup(go);
            prefabs.Add(go);
            return go;
        }

        var log = Make("beech_log", go => PAdd<TreeLog>(go, t => t.m_dropWhenDestroyed.Add(PItem("Wood"), 10, 10)));
        Make("Beech1", go => PAdd<TreeBase>(go, t =>
        {
            t.m_logPrefab = log;
            t.m_dropWhenDestroyed.Add(PItem("Resin"), 1, 2).m_dropChance = 0.5f;
        }));
        Make("MineRock_Tin", go => PAdd<MineRock>(go, r =>
        {
            r.m_name = "$item_tinore";
            r.m_dropItems.Add(PItem("TinOre"), 3, 3).Add(PItem("Stone"), 1, 2);
            r.m_dropItems.m_dropMin = r.m_dropItems.m_dropMax = 2;
            r.m_dropItems.m_oneOfEach = true;
        }));
        Make("rock4_copper", go => PAdd<MineRock5>(go, r =>
        {
            r.m_name = "$item_copperore";
            r.m_dropItems.Add(PItem("CopperOre"), 3, 3).Add(PItem("Stone"), 1, 2);
            r.m_dropItems.m_dropMin = r.m_dropItems.m_dropMax = 2;
            r.m_dropItems.m_oneOfEach = true;
        }));
        Make("stubbe", go =>
        {
            PAdd<Destructible>(go, d => d.m_health = 20f);
            PAdd<DropOnDestroyed>(go, d => d.m_dropWhenDestroyed.Add(PItem("Wood"), 2, 3));
        });
        GameObject Pickable(string name, string item, float respawn) => Make(name, go => PAdd<Pickable>(go, p =>
        {
            p.m_itemPrefab = PItem(item);
            p.m_overrideName = "$" + name.ToLowerInvariant();
            p.m_respawnTimeMinutes = respawn;
        }));
        Pickable("Pickable_Flint", "Flint", 240f);
        Pickable("Pickable_Mushroom", "Mushroom", 240f);
        Make("RaspberryBush", go => PAdd<Pickable>(go, p => { p.m_itemPrefab = PItem("Raspberry"); p.m_overrideName = "$pickable_raspberry"; p.m_respawnTimeMinutes = 300f; }));
        var carrot = Pickable("Pickable_Carrot", "Carrot", 0f);
        carrot.GetComponent<Pickable>().m_extraDrops.Add(PItem("CarrotSeeds"), 1, 2);
        Make("Boar", go =>
        {
            PAdd<Character>(go, c => { c.m_name = "$enemy_boar"; c.m_health = 10f; });
            PAdd<CharacterDrop>(go, d =>
            {
                d.m_drops.Add(new CharacterDrop.Drop { m_prefab = PItem("RawMeat") });
                d.m_drops.Add(new CharacterDrop.Drop { m_prefab = PItem("LeatherScraps"), m_amountMax = 2 });
            });
        });

        GameObject Piece(string name, string display, float health, Action<GameObject> setup)
        {
            return Make(name, go =>
            {
                PAdd<Piece>(go, p => p.m_name = display);
                setup?.Invoke(go);
                if (health > 0f) PAdd<WearNTear>(go, w => w.m_health = health);
            });
        }
        Piece("wood_wall", "$piece_woodwall", 200f, null);
        Piece("guard_stone", "$piece_guardstone", 1000f, go => PAdd<PrivateArea>(go));
        Piece("bed", "$piece_bed", 100f, go => PAdd<Bed>(go));
        Piece("fire_pit", "$piece_firepit", 100f, go => PAdd<Fireplace>(go, f => f.m_fuelItem = PItem("Wood")));
        Piece("piece_chest_wood", "$piece_chestwood", 200f, go => PAdd<Container>(go, c => { c.m_name = "$piece_chestwood"; c.m_width = 5; c.m_height = 2; }));
        Piece("raise", "$piece_raise", 0f, go => PAdd<TerrainOp>(go, t => t.m_raiseDelta = 0.5f));
        Piece("sapling_carrot", "$piece_sapling_carrot", 0f, go => PAdd<Plant>(go, p => { p.m_name = "$piece_sapling_carrot"; p.m_grownPrefabs = new[] { carrot }; }));

        // A player is no lasting world object: he leaves with his process.
        s_playerPrefab = Make("Player", go => { go.GetComponent<ZNetView>().m_persistent = false; PAdd<Player>(go, p => p.m_name = "Player"); PAdd<Talker>(go); });

        // This Rested is a plain SE_Stats with a fixed 480-second lifetime. The game's own Rested
        // effect lengthens its time with the comfort level.
        s_rested = ScriptableObject.CreateInstance<SE_Stats>();
        s_rested.name = "Rested";
        s_rested.m_name = "$se_rested_name";
        s_rested.m_ttl = 480f;
        ((SE_Stats)s_rested).m_healthRegenMultiplier = ((SE_Stats)s_rested).m_staminaRegenMultiplier = 1.5f;
        s_prefabs = prefabs;
    }

    static partial void AddPlayerPrefabs(List<GameObject> prefabs)
    {
        BuildPrefabs();
        prefabs.AddRange(s_prefabs);
    }

    // ---- boot and spawn

    static partial void BootPlayer(GameObject main)
    {
        BuildPrefabs();
        foreach (var word in PlayerWords.Split('|'))
        {
            var kv = word.Split('=');
            Localization.instance.AddWord(kv[0], kv[1]);
        }
        foreach (var item in s_items)
            Localization.instance.AddWord("item_" + item.name.ToLowerInvariant(), Regex.Replace(item.name, "(?<=[a-z])([A-Z])", m => " " + m.Value.ToLowerInvariant()));

        // The start scene's database (never awake) and the world's, which wakes with the items and then copies the other.
        if (s_startDB == null)
        {
            s_startDB = PAsset("_ObjectDB_Start", false).AddComponent<ObjectDB>();
            s_startDB.m_items = new List<GameObject>(s_items);
            s_startDB.m_StatusEffects = new List<StatusEffect> { s_rested };
        }
        var holder = new GameObject("_ObjectDB");
        holder.SetActive(false);
        holder.transform.SetParent(main.transform);
        var db = holder.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(s_items);
        holder.SetActive(true);
        db.CopyOtherDB(s_startDB);

        main.AddComponent<Game>().m_playerPrefab = s_playerPrefab;
        AddPlayerCommands();
    }

    static partial void SpawnPlayer()
    {
        if (Game.instance == null || Player.m_localPlayer != null) return;
        string digits = new string(PlayerId.Where(char.IsDigit).ToArray());
        long id = long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n != 0 ? n : (uint)PlayerId.GetStableHashCode();
        // The spawn point: the world's centre, on the ground or the sea.
        float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(0f, 0f) : 0f;
        // Unlike the game, which places a new character at the start temple location, this stub
        // spawns every player at the world's centre.
        Game.instance.SpawnPlayer(new Vector3(0f, Mathf.Max(ground, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f), 0f), PlayerName, id);
        // Chat lines reach every peer's chat window.
        ZRoutedRpc.instance?.Register<string, string, string>("ChatMessage", (sender, name, user, text) =>
        {
            // Unlike the game's chat, which also sends the speaker's position and talk type, these
            // lines carry only a name, a user id and text. Every message arrives as normal talk.
            if (Chat.instance != null && Splatform.PlatformUserID.TryParse(user, out var uid)) Chat.instance.OnNewChatMessage(name, uid, Talker.Type.Normal, text);
        });
    }

    // ---- helpers for the game objects

    /// <summary>World time in seconds (the network's clock when the world is up).</summary>
    internal static double WorldTime() => EnvMan.instance != null ? EnvMan.instance.m_totalSeconds : Time.time;

    internal static bool Owns(ZNetView nview) => nview == null || nview.GetZDO() == null || nview.IsOwner();

    /// <summary>Takes damage off an object's health (kept in its ZDO) and returns what is left.</summary>
    internal static float TakeHealth(ZNetView nview, float maxHealth, float damage)
    {
        var zdo = nview != null ? nview.GetZDO() : null;
        int key = nview != null ? nview.GetInstanceID() : 0;
        float health = (zdo != null ? zdo.GetFloat(PlayerVars.Health, maxHealth) : s_localHealth.TryGetValue(key, out var h) ? h : maxHealth) - damage;
        if (zdo != null) zdo.Set(PlayerVars.Health, health);
        else s_localHealth[key] = health;
        return health;
    }

    /// <summary>A hit goes to the owner of a network object; an object without one takes it here.</summary>
    internal static void SendHit(ZNetView nview, HitData hit, Action<long, HitData> local)
    {
        if (nview != null && nview.GetZDO() != null) nview.InvokeRPC("RPC_Damage", hit);
        else local(0L, hit);
    }

    /// <summary>Removes a network object everywhere (taking ownership first), or a plain object here.</summary>
    internal static void DestroyNet(GameObject go)
    {
        if (go == null) return;
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && ZNetScene.instance != null)
        {
            if (!nview.IsOwner()) nview.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
        else UnityEngine.Object.Destroy(go);
    }

    /// <summary>Drops items around a point, runs of the same item as stacks.</summary>
    internal static void DropItems(List<GameObject> drops, Vector3 center, float range)
    {
        for (int i = 0; i < drops.Count;)
        {
            var prefab = drops[i];
            int count = 0;
            while (i < drops.Count && drops[i] == prefab) { count++; i++; }
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>();
            int max = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            for (; count > 0; count -= max)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * range;
                var go = UnityEngine.Object.Instantiate(prefab, center + new Vector3(r.x, 0f, r.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null) continue;
                drop.SetStack(Mathf.Min(count, max));
                ItemDrop.OnCreateNew(drop);
            }
        }
    }

    // ---- host commands

    private static Player PMe()
    {
        var p = Player.m_localPlayer;
        if (p == null) System.Console.WriteLine("no local player");
        return p;
    }

    private static bool PCanAct(Player p)
    {
        if (p.TakeInput()) return true;
        System.Console.WriteLine("input blocked");
        return false;
    }

    private static GameObject PPrefab(string name)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        return go != null ? go : s_prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string PText(string s) => Regex.Replace(Localization.instance.Localize(s ?? ""), "<[^>]*>", "").Replace("\n", " | ");

    private static void AddPlayerCommands()
    {
        Commands["spawn"] = a =>
        {
            var prefab = a.Length > 0 ? PPrefab(a[0]) : null;
            if (prefab == null) { System.Console.WriteLine("unknown prefab " + a.ElementAtOrDefault(0)); return; }
            int n = a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1;
            var p = Player.m_localPlayer;
            Vector3 at = p != null ? p.transform.position + p.transform.forward * 2f : Vector3.zero;
            if (prefab.GetComponent<ItemDrop>() != null) DropItems(Enumerable.Repeat(prefab, n).ToList(), at, 0.2f);
            else for (int i = 0; i < n; i++) UnityEngine.Object.Instantiate(prefab, at + Vector3.right * (1.5f * i), Quaternion.identity);
            System.Console.WriteLine($"spawned {n} {prefab.name} at {at.x:0.#} {at.z:0.#}");
        };
        Commands["inv"] = a =>
        {
            var p = PMe();
            if (p == null) return;
            var items = p.GetInventory().GetAllItems();
            System.Console.WriteLine("inventory: " + (items.Count == 0 ? "empty" : string.Join(", ",
                items.GroupBy(i => i.m_shared.m_name).Select(g => PText(g.Key) + " x" + g.Sum(i => i.m_stack)))));
        };
        Commands["hover"] = a =>
        {
            var p = PMe();
            if (p == null) return;
            p.UpdateHover();
            var hover = p.m_hovering != null ? p.m_hovering.GetComponentInParent<Hoverable>() : null;
            System.Console.WriteLine("hover: " + (hover != null ? PText(hover.GetHoverText()) : "nothing"));
            if (p.m_hoveringCreature != null) System.Console.WriteLine("creature: " + PText(p.m_hoveringCreature.GetHoverName()));
        };
        Commands["use"] = a =>
        {
            var p = PMe();
            if (p == null || !PCanAct(p)) return;
            p.UpdateHover();
            var target = p.m_hovering != null ? p.m_hovering.GetComponentInParent<Interactable>() : null;
            if (target == null) { System.Console.WriteLine("nothing to use"); return; }
            bool done = target.Interact(p, false, false);
            System.Console.WriteLine($"use {p.m_hovering.name}: {(p.IsAttached() ? "seated" : done ? "done" : "nothing happened")}");
        };
        Commands["stand"] = a =>
        {
            var p = PMe();
            if (p == null) return;
            bool was = p.IsAttached();
            p.AttachStop();
            System.Console.WriteLine(was ? "stood up" : "not seated");
        };
        Commands["hit"] = a =>
        {
            var p = PMe();
            if (p == null || !PCanAct(p)) return;
            IDestructible target;
            Vector3 at;
            if (a.Length > 0)
            {
                string name = string.Join(" ", a);
                var other = Player.GetAllPlayers().FirstOrDefault(o => o != p && string.Equals(o.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
                if (other == null) { System.Console.WriteLine("no player " + name); return; }
                if (Vector3.Distance(other.transform.position, p.transform.position) > 10f) { System.Console.WriteLine(name + " is too far"); return; }
                if (!other.IsPVPEnabled() || !p.IsPVPEnabled()) { System.Console.WriteLine("pvp is off"); return; }
                target = other;
                at = other.transform.position;
            }
            else
            {
                var near = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m is IDestructible && !(m is Player) && !m.transform.IsChildOf(p.transform))
                    .OrderBy(m => Vector3.Distance(m.transform.position, p.transform.position)).FirstOrDefault();
                if (near == null || Vector3.Distance(near.transform.position, p.transform.position) > p.m_maxInteractDistance) { System.Console.WriteLine("nothing to hit"); return; }
                target = (IDestructible)near;
                at = near.transform.position;
            }
            // An axe-pickaxe of a weapon: it chops and mines things, and only cuts characters.
            var hit = new HitData { m_toolTier = 4, m_point = at, m_dir = (at - p.transform.position).normalized };
            hit.m_damage.m_slash = 20f;
            if (!(target is Character)) hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 50f;
            hit.SetAttacker(p);
            target.Damage(hit);
            System.Console.WriteLine("hit " + ((Component)target).name);
        };
        Commands["build"] = a =>
        {
            var p = PMe();
            if (p == null || !PCanAct(p)) return;
            var piece = a.Length > 0 ? PPrefab(a[0])?.GetComponent<Piece>() : null;
            if (piece == null) { System.Console.WriteLine("not a piece: " + a.ElementAtOrDefault(0)); return; }
            p.SetSelectedPiece(piece);
            p.UpdatePlacementGhost(false);
            bool placed = p.TryPlacePiece(piece);
            p.SetSelectedPiece(null);
            System.Console.WriteLine("build " + piece.name + ": " + (placed ? "placed" : "refused"));
        };
        Commands["remove"] = a =>
        {
            var p = PMe();
            if (p == null || !PCanAct(p)) return;
            p.UpdateHover();
            System.Console.WriteLine("remove: " + (p.RemovePiece() ? "removed" : "refused"));
        };
        Commands["pvp"] = a =>
        {
            var p = PMe();
            if (p == null) return;
            bool on = a.ElementAtOrDefault(0)?.ToLowerInvariant() == "on";
            if (p.CanSwitchPVP()) p.SetPVP(on);
            else System.Console.WriteLine("pvp can't be switched now");
            System.Console.WriteLine("pvp " + (p.IsPVPEnabled() ? "on" : "off"));
        };
        Commands["chat"] = a =>
        {
            if (PMe() == null) return;
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", PlayerName, PlayerId, string.Join(" ", a));
        };
        Commands["die"] = a =>
        {
            var p = PMe();
            if (p == null) return;
            p.SetHealth(0f);
            System.Console.WriteLine("health " + p.GetHealth().ToString("0", CultureInfo.InvariantCulture));
        };
    }
}
