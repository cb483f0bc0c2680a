/*
 * Runs the server side of a treasure hunt and persists its state as one HuntSaveData record
 * through RoKDatabase. Launch checks rules, cost and whether the prize fits the chest, then picks
 * a hidden point and an offset area centre, charges the treasury and announces the hunt. Tick is
 * called repeatedly: it sends the warning, ends the hunt at its end time, and creates the chest
 * ZDO with the prize once a ready player comes within reveal distance. After that, Tick ends the
 * hunt when the chest is gone. Found records the first valid opener, End removes the chest and
 * sets the next start, and state reaches clients through BroadcastState and SendState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// End replaces this record with a fresh one carrying only NextTicks, so every other field
    /// resets between hunts.
    /// </summary>
    public class HuntSaveData
    {
        public bool Active { get; set; }       // a hunt is out and not yet resolved
        public float X { get; set; }           // the hidden treasure
        public float Y { get; set; }
        public float Z { get; set; }
        public float AreaX { get; set; }       // the search area's centre, offset from the treasure
        public float AreaZ { get; set; }
        public long EndTicks { get; set; }     // when the hunt runs out
        public long NextTicks { get; set; }    // earliest the next hunt may start
        public float CooldownMinutes { get; set; } = 60f;
        public bool Warned { get; set; }       // five-minute warning sent
        public string Prize { get; set; } = "";    // selected prize name
        /// <summary>
        /// Kept as text so Spawn can rebuild the amounts through KingUpkeep.ParseCost after a
        /// restart.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();  // prize stacks, Name:Amount
        public string Launcher { get; set; } = ""; // who ran the hunt
        public bool Found { get; set; }        // someone has registered the find
        public string Finder { get; set; } = "";   // who found it
        public string Crate { get; set; } = "";    // the revealed chest, UserID:ID form, once spawned
        public string Biome { get; set; } = "";    // resolved biome, as its enum name
    }

    // The server end of the hunt: validates launches, owns the ZDO, judges finds and
    // reveals. Everything here is decided again on the server no matter what the client
    // asked for, and the one RPC the clients send carries no information to trust.
    internal static class HuntServer
    {
        internal const string RpcFound = "RoK_HuntFound";
        internal const string RpcState = "RoK_HuntState";
        internal const string RpcPrizes = "RoK_HuntPrizes";
        /// <summary>
        /// PointAttempts bounds FindPoint's random sampling. WardDistance is the clearance required
        /// from any ward. SpawnHeight lifts the chest above the ground height.
        /// </summary>
        private const int PointAttempts = 400;
        private const float WardDistance = 64f;
        private const float SpawnHeight = 1.5f;

        internal static HuntSaveData Current = new HuntSaveData();
        /// <summary>
        /// _loaded gates Save, so a default record is never written before the stored one has been
        /// read. _wardPrefabs caches ward prefab hashes. _sent makes Tick broadcast once after
        /// loading.
        /// </summary>
        private static bool _loaded;
        private static HashSet<int> _wardPrefabs;
        private static bool _sent;

        private static Vector3 Point => new Vector3(Current.X, Current.Y, Current.Z);

        internal static void Register(ZRpc rpc)
        {
            // The RPC carries no arguments. The sender's identity and position come from
            // KingServer.FromRpc, and a null requester is ignored.
            rpc.Register(RpcFound, (ZRpc r) =>
            {
                var q = KingServer.FromRpc(r);
                if (q != null) Found(q);
            });
        }

        /// <summary>
        /// Lets the server's own player reach Found directly, without an RPC.
        /// </summary>
        internal static void HandleLocalFound()
        {
            var q = KingServer.Local();
            if (q != null) Found(q);
        }

        /// <summary>
        /// Clears the cached state so the next EnsureLoaded reads the record again and the ward
        /// cache is rebuilt.
        /// </summary>
        internal static void Reset()
        {
            Current = new HuntSaveData();
            _loaded = false;
            _wardPrefabs = null;
            _sent = false;
        }

        /// <summary>
        /// Loads once per world. It returns false on clients, before a world exists, or when the
        /// database yields null; in that last case the next call tries again.
        /// </summary>
        private static bool EnsureLoaded()
        {
            if (!RoKNet.IsServer) return false;
            if (_loaded) return true;
            if (ZNet.m_world == null) return false;
            var data = RoKDatabase.Load<HuntSaveData>("hunt", "Hunt");
            if (data == null) { _loaded = false; return false; }
            _loaded = true;
            Current = data;
            // A stored record with null Items is repaired so BuildState and Spawn can use the
            // list.
            if (Current.Items == null) Current.Items = new List<string>();
            return true;
        }

        internal static void Save()
        {
            if (!_loaded) return;
            RoKDatabase.Save("hunt", Current, "Hunt");
        }

        /// <summary>
        /// Reading All may reload the prize files. Each pack is written as name, biomes, duration,
        /// cooldown, cost amounts and item amounts, and the client reader has to read them in this
        /// order.
        /// </summary>
        internal static void SendPrizes(KingRequester q)
        {
            var packs = HuntPrizes.All;
            var pkg = new ZPackage();
            pkg.Write(packs.Count);
            foreach (var p in packs)
            {
                pkg.Write(p.Name);
                pkg.Write(p.Biomes);
                pkg.Write(p.Minutes);
                pkg.Write(p.CooldownMinutes);
                RoKNet.WriteAmounts(pkg, p.Cost);
                RoKNet.WriteAmounts(pkg, p.Items);
            }
            RoKNet.Send(q.Rpc, RpcPrizes, pkg, HuntClient.ApplyPrizes);
        }

        /// <summary>
        /// Checks run first, then the prize-fit test, then the point search, and payment comes
        /// last, so a failed fit or point search costs nothing. Setting free skips both the
        /// cooldown and the cost.
        /// </summary>
        internal static bool Launch(KingRequester q, string biomeName, int prizeIndex, bool free)
        {
            if (!EnsureLoaded()) return false;
            string block = LaunchBlock(biomeName, prizeIndex, free, out Heightmap.Biome biome, out HuntPrize prize);
            if (block != null || prize == null)
            {
                // The remaining cooldown in minutes is passed as an argument for messages that
                // show it.
                q.Message(block ?? "$rok_hunt_badprize", RoKTime.Minutes(RoKTime.SecondsUntil(Current.NextTicks)));
                return false;
            }

            var items = new List<KeyValuePair<string, int>>(prize.Items);
            if (BuildInventory(items) == null)
            {
                q.Message("$rok_hunt_badprize");
                return false;
            }

            if (!FindPoint(biome, out Vector3 point)) { q.Message("$rok_hunt_nopoint"); return false; }

            if (!free)
            {
                // The cost is taken item by item, only after TaxVault.Has has passed in
                // LaunchBlock.
                foreach (var c in prize.Cost) TaxVault.Take(c.Key, c.Value);
            }

            float minutes = prize.Minutes;
            // The area centre is moved from the treasure by 25 to 75 percent of the radius in a
            // random direction, so the treasure lies inside the shown circle without marking its
            // middle. With a radius of 100 the offset is 25 to 75 units.
            var jitter = UnityEngine.Random.insideUnitCircle.normalized *
                         (HuntRules.AreaRadius * UnityEngine.Random.Range(0.25f, 0.75f));
            Current = new HuntSaveData
            {
                Active = true,
                Biome = biome.ToString(),
                X = point.x, Y = point.y, Z = point.z,
                AreaX = point.x + jitter.x, AreaZ = point.z + jitter.y,
                EndTicks = RoKTime.TicksIn(minutes * 60f),
                CooldownMinutes = prize.CooldownMinutes,
                NextTicks = Current.NextTicks,
                Prize = prize.Name,
                Launcher = q.Name,
                Items = items.ConvertAll(p => p.Key + ":" + p.Value),
            };
            Save();
            ReignOfKingsPlugin.Log.LogInfo("[Hunt] " + q.Name + " launched '" + prize.Name +
                "' in " + biome + " at " + point);
            KingServer.Announce("$rok_msg_hunt_start", q.Name, HuntRules.BiomeName(biome), prize.Name, minutes.ToString("0.##"));
            BroadcastState();
            return true;
        }

        /// <summary>
        /// Returns the first failing check as a localization key, or null when every check passes.
        /// When it returns null, prize has been set.
        /// </summary>
        private static string LaunchBlock(string biomeName, int prizeIndex, bool free,
            out Heightmap.Biome biome, out HuntPrize prize)
        {
            biome = 0;
            prize = null;
            if (!HuntRules.Enabled) return "$rok_hunt_disabled";
            if (Current.Active) return "$rok_hunt_active";
            if (!free && RoKTime.SecondsUntil(Current.NextTicks) > 0f) return "$rok_hunt_cooldown";
            // The chest prefab must be registered, or no chest could be revealed.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab("RDR_RoyalTreasure") == null)
                return "$rok_hunt_noprefab";
            if (!HuntRules.TryParseBiome(biomeName, out biome)) return "$rok_hunt_badbiome";
            var prizes = HuntPrizes.All;
            // The index refers to the sorted HuntPrizes.All list. If the files changed after the
            // client got the list, the same index may name another pack.
            if (prizeIndex < 0 || prizeIndex >= prizes.Count) return "$rok_hunt_badprize";
            prize = prizes[prizeIndex];
            if (!HuntRules.AllowsBiome(prize.Biomes, biome)) return "$rok_hunt_badprizebiome";
            return !free && !TaxVault.Has(prize.Cost) ? "$rok_treasury_cantafford" : null;
        }

        // Candidates are drawn from the map: above water level, away from the castle
        // realm and from wards, in the requested biome. A bounded number of tries keeps
        // a launch from hanging if the world gives the biome nothing.
        private static bool FindPoint(Heightmap.Biome biome, out Vector3 point)
        {
            point = Vector3.zero;
            var gen = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            if (gen == null || zs == null) return false;
            for (int i = 0; i < PointAttempts; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of a uniform value spreads candidates evenly over a disc
                // of radius 10000 around the origin.
                float dist = Mathf.Sqrt(UnityEngine.Random.value) * 10000f;
                var p = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                if (gen.GetBiome(p) != biome) continue;
                float h = gen.GetHeight(p.x, p.z);
                // Rejects points less than 2 units above water level.
                if (h < zs.m_waterLevel + 2f) continue;
                p.y = h;
                // The point must lie farther from the castle than the realm radius plus the area
                // radius, so the whole search area stays outside the realm.
                if (CastleState.HasCastle && Utils.DistanceXZ(p, CastleState.Position) < CastleState.RealmRadius + HuntRules.AreaRadius) continue;
                if (WardNear(p)) continue;
                point = p;
                return true;
            }
            return false;
        }

        // A ward within WardDistance of the point rules it out.
        private static bool WardNear(Vector3 point)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return false;
            // Ward prefab hashes are gathered once and reused until Reset.
            if (_wardPrefabs == null)
            {
                _wardPrefabs = new HashSet<int>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab != null && RoyalBuilding.IsWard(prefab))
                        _wardPrefabs.Add(prefab.name.GetStableHashCode());
                }
            }
            // The zone lookup narrows the candidates, and the exact XZ distance then decides.
            foreach (var zdo in RoKZdos.Around(point, RoKZdos.ZoneRange(WardDistance)))
            {
                if (zdo == null || !_wardPrefabs.Contains(zdo.GetPrefab())) continue;
                if (Utils.DistanceXZ(zdo.GetPosition(), point) <= WardDistance) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies no new cooldown, so the previous NextTicks is kept.
        /// </summary>
        internal static bool Cancel()
        {
            if (!EnsureLoaded() || !Current.Active) return false;
            End("$rok_msg_hunt_cancelled", cooldown: false);
            return true;
        }

        /// <summary>
        /// Steps run in order: a one-time broadcast, the warning, the end-time check, then either
        /// watching an existing chest or waiting for a player to reveal it. The end-time check
        /// comes first so a hunt ends on time even while its chest exists.
        /// </summary>
        internal static void Tick()
        {
            if (!EnsureLoaded()) return;
            if (!_sent) { _sent = true; BroadcastState(); }
            if (!Current.Active) return;

            // Warned is saved along with the announcement, so a reload of the record does not
            // repeat the warning.
            if (!Current.Warned && RoKTime.SecondsUntil(Current.EndTicks) <= HuntRules.WarningSeconds)
            {
                Current.Warned = true;
                Save();
                KingServer.Announce("$rok_msg_hunt_warning", HuntRules.BiomeName(ParseBiome()),
                    RoKTime.Minutes(RoKTime.SecondsUntil(Current.EndTicks)));
            }
            if (RoKTime.Now >= Current.EndTicks)
            {
                // A hunt whose treasure was found still runs until its end time, and then ends
                // with the over message.
                End(Current.Found ? "$rok_msg_hunt_over" : "$rok_msg_hunt_timeout", cooldown: true);
                return;
            }
            // Once a chest has been made, failing to find its ZDO by ID or nearby ends the hunt as
            // looted, with the cooldown applied.
            if (Current.Crate.Length > 0)
            {
                if (CrateZdo() == null) End("$rok_msg_hunt_looted", cooldown: true);
                return;
            }
            if (NearestPlayer(out long owner)) Spawn(owner);
        }

        /// <summary>
        /// Falls back to the zero value when the stored name does not parse.
        /// </summary>
        private static Heightmap.Biome ParseBiome()
        {
            return Enum.TryParse(Current.Biome, out Heightmap.Biome biome) ? biome : 0;
        }

        // The nearest ready player within reveal distance becomes the chest's owner.
        private static bool NearestPlayer(out long owner)
        {
            var p = Point;
            // Because best starts at RevealDistance, only players within 60 units qualify. Since
            // <= replaces the current choice, a tie goes to whoever is checked later. Example: a
            // host at 50 units and a peer at 40 gives the peer.
            float best = HuntRules.RevealDistance;
            owner = 0L;
            if (Player.m_localPlayer != null)
            {
                float d = Utils.DistanceXZ(Player.m_localPlayer.transform.position, p);
                // The host's own player counts through its session ID.
                if (d <= best) { best = d; owner = ZDOMan.GetSessionID(); }
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                float d = Utils.DistanceXZ(peer.m_refPos, p);
                if (d <= best) { best = d; owner = peer.m_uid; }
            }
            // An owner of 0 means nobody qualified.
            return owner != 0L;
        }

        // The whole prize must fit the treasure chest, or no inventory is built.
        private static Inventory BuildInventory(List<KeyValuePair<string, int>> items)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("RDR_RoyalTreasure") : null;
            var proto = go != null ? go.GetComponent<Container>() : null;
            if (proto == null || ObjectDB.instance == null) return null;
            var inventory = new Inventory(proto.m_name, null, proto.m_width, proto.m_height);
            foreach (var item in items)
            {
                ItemDrop drop = RoKItems.Find(item.Key);
                // An unknown item, a non-positive amount or a bad stack size rejects the whole
                // prize.
                if (drop == null || item.Value <= 0 || drop.m_itemData.m_shared.m_maxStackSize <= 0) return null;
                int left = item.Value;
                while (left > 0)
                {
                    // Amounts are split into stacks no larger than the item's maximum. For
                    // example, 1000 with a stack size of 999 becomes 999 and 1.
                    int amount = Mathf.Min(left, drop.m_itemData.m_shared.m_maxStackSize);
                    if (!inventory.CanAddItem(drop.gameObject, amount) || !inventory.AddItem(drop.gameObject, amount)) return null;
                    left -= amount;
                }
            }
            return inventory;
        }

        /// <summary>
        /// Creates the chest's ZDO directly at the hidden point, copying the prefab's ZNetView
        /// settings and storing the prize items in it.
        /// </summary>
        private static void Spawn(long owner)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("RDR_RoyalTreasure") : null;
            var proto = go != null ? go.GetComponent<Container>() : null;
            var protoView = go != null ? go.GetComponent<ZNetView>() : null;
            if (go == null || proto == null || protoView == null || ObjectDB.instance == null)
            {
                ReignOfKingsPlugin.Log.LogWarning("[Hunt] Treasure chest prefab is missing or invalid.");
                return;
            }
            // Rebuilt from the saved strings, so a restart between launch and reveal still yields
            // the launched prize.
            var inventory = BuildInventory(KingUpkeep.ParseCost(string.Join(",", Current.Items)));
            if (inventory == null) { ReignOfKingsPlugin.Log.LogWarning("[Hunt] The full prize cannot fit in the treasure chest."); return; }

            int prefab = go.name.GetStableHashCode();
            // Placed SpawnHeight above the ground height recorded at launch.
            var zdo = ZDOMan.instance.CreateNewZDO(Point + Vector3.up * SpawnHeight, prefab);
            zdo.SetPrefab(prefab);
            zdo.Persistent = protoView.m_persistent;
            zdo.Type = protoView.m_type;
            zdo.Distant = protoView.m_distant;
            // The owner is the player whose approach triggered the reveal.
            zdo.SetOwner(owner);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var pkg = new ZPackage();
            inventory.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            // Marks the default items as added, so the stored prize is the chest's content.
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            // Stored as UserID:ID text, which CrateZdo parses back.
            Current.Crate = zdo.m_uid.UserID + ":" + zdo.m_uid.ID;
            Save();
            ReignOfKingsPlugin.Log.LogInfo("[Hunt] Treasure chest revealed at " + Point);
            BroadcastState();
        }

        /// <summary>
        /// Resolves the stored ID first. If that fails, it searches near the treasure for any chest
        /// of this prefab and saves the ID it finds.
        /// </summary>
        private static ZDO CrateZdo()
        {
            var parts = Current.Crate.Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id))
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                if (zdo != null) return zdo;
            }
            var found = FindCrateNear(Point);
            if (found != null)
            {
                Current.Crate = found.m_uid.UserID + ":" + found.m_uid.ID;
                Save();
            }
            return found;
        }

        private static ZDO FindCrateNear(Vector3 point)
        {
            int prefab = "RDR_RoyalTreasure".GetStableHashCode();
            // Searches a zone range of 1 around the point and matches by prefab hash only.
            foreach (var zdo in RoKZdos.Around(point, 1))
            {
                if (zdo != null && zdo.GetPrefab() == prefab) return zdo;
            }
            return null;
        }

        private static void Found(KingRequester q)
        {
            // Only the first valid finder counts. The reigning king cannot win, and the king's
            // guild can win only when the config allows it. The position allowance is reveal
            // distance plus area radius, for example 60 + 100 = 160 units.
            if (!EnsureLoaded() || !Current.Active || Current.Found) return;
            if (KingData.HasKing && q.Id == KingData.Current.KingId) return;
            if (!HuntRules.KingGuildCanWin && RoKGuilds.InKingGuild(q.Id, q.Name)) return;
            // The client reports when it opens the treasure chest; the distance check
            // guards against a doctored report.
            if (Current.Crate.Length == 0 || Utils.DistanceXZ(q.Position, Point) > HuntRules.RevealDistance + HuntRules.AreaRadius) return;
            Current.Found = true;
            Current.Finder = q.Name;
            Save();
            ReignOfKingsPlugin.Log.LogInfo("[Hunt] " + q.Name + " found the treasure.");
            KingServer.Announce("$rok_msg_hunt_found", q.Name);
            BroadcastState();
        }

        /// <summary>
        /// Destroys the chest if one exists, then replaces the record and keeps only the next
        /// allowed start. With cooldown, that start is now plus the hunt's CooldownMinutes; without
        /// it, the previous value stays.
        /// </summary>
        private static void End(string message, bool cooldown)
        {
            var zdo = Current.Crate.Length > 0 ? CrateZdo() : null;
            if (zdo != null) RoKZdos.Destroy(zdo);
            long next = cooldown ? RoKTime.TicksIn(Current.CooldownMinutes * 60f) : Current.NextTicks;
            Current = new HuntSaveData { NextTicks = next };
            Save();
            KingServer.Announce(message);
            BroadcastState();
        }

        /// <summary>
        /// An inactive state is only the flag and the cooldown seconds. An active state adds the
        /// biome key, the area centre at height 0, radius, remaining seconds, prize, launcher,
        /// found flag, finder and items. The treasure point itself is not written.
        /// </summary>
        private static ZPackage BuildState()
        {
            var pkg = new ZPackage();
            pkg.Write(Current.Active);
            pkg.Write(RoKTime.SecondsUntil(Current.NextTicks));
            if (!Current.Active) return pkg;
            pkg.Write(HuntRules.BiomeName(ParseBiome()));
            pkg.Write(new Vector3(Current.AreaX, 0f, Current.AreaZ));
            pkg.Write(HuntRules.AreaRadius);
            pkg.Write(RoKTime.SecondsUntil(Current.EndTicks));
            pkg.Write(Current.Prize);
            pkg.Write(Current.Launcher);
            pkg.Write(Current.Found);
            pkg.Write(Current.Finder);
            pkg.Write(Current.Items.Count);
            foreach (var item in Current.Items) pkg.Write(item);
            return pkg;
        }

        internal static void BroadcastState()
        {
            var net = ZNet.instance;
            // Only the server broadcasts, and only once the record has loaded.
            if (net == null || !net.IsServer() || !EnsureLoaded()) return;
            RoKNet.Broadcast(RpcState, BuildState(), HuntClient.ApplyState);
        }

        /// <summary>
        /// Sends the same state to a single connection.
        /// </summary>
        internal static void SendState(ZRpc rpc)
        {
            if (!EnsureLoaded()) return;
            rpc.Invoke(RpcState, BuildState());
        }
    }
}
