/*
 * Keeps the client's copy of the royal treasury and sends treasury requests. Request packs an
 * operation, text, number and value and either hands the package straight to TreasuryServer on the
 * host or sends it to the server by RPC. Replies arrive through the registered RPCs: ReceiveData
 * refills the sorted item list, ReceiveBlessings the purchasable blessings, ApplyBonus the single
 * active blessing, and Give puts withdrawn or refunded items into the inventory or drops them at
 * the player's feet. Deposit removes items locally before the request goes out, so the server
 * hands back anything it refuses. Static state lives until Reset clears it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReignOfKings
{
    // Client side of the royal treasury: the data the treasury menu shows, deposits, deliveries
    // and the blessing bonuses.
    internal static class TreasuryClient
    {
        /// <summary>
        /// Replaced whole on each ReceiveData and kept sorted by name.
        /// </summary>
        internal static readonly List<KeyValuePair<string, long>> Items = new List<KeyValuePair<string, long>>();
        internal static float TaxPercent = 0f;
        /// <summary>
        /// False until the first treasury data arrives; CanAfford refuses everything until then.
        /// </summary>
        internal static bool HasData = false;

        // ---- bonuses ----
        internal static readonly List<TreasuryBlessing> Blessings = new List<TreasuryBlessing>();
        internal static string BonusId = "";
        internal static string BonusName = "";
        /// <summary>
        /// Maps a status-effect name to the Time.time at which it ends; ApplyBonus clears it first,
        /// so it holds at most one entry.
        /// </summary>
        private static readonly Dictionary<string, float> _bonusEnd = new Dictionary<string, float>();

        /// <summary>
        /// These names match TreasuryServer's Rpc constants.
        /// </summary>
        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZPackage>("RoK_TreasuryData", (ZRpc _, ZPackage pkg) => ReceiveData(pkg));
            rpc.Register<string, int>("RoK_Give", (ZRpc _, string name, int amount) => Give(name, amount));
            rpc.Register<ZPackage>("RoK_Bonus", (ZRpc _, ZPackage pkg) => ApplyBonus(pkg));
            rpc.Register<ZPackage>("RoK_Blessings", (ZRpc _, ZPackage pkg) => ReceiveBlessings(pkg));
        }

        internal static void Reset()
        {
            Items.Clear();
            TaxPercent = 0f;
            HasData = false;
            _bonusEnd.Clear();
            Blessings.Clear();
            BonusId = "";
            BonusName = "";
        }

        /// <summary>
        /// Package order is op as int, text, number, value; TreasuryServer.Handle reads them back
        /// in the same order.
        /// </summary>
        internal static void Request(TreasuryOp op, string text = "", int number = 0, float value = 0f)
        {
            // The treasurer may not launch a hunt in a locked biome.
            if (op == TreasuryOp.HuntLaunch && Enum.TryParse<global::Heightmap.Biome>(text, out var biome)
                && RoKBiomeLock.IsLocked(biome))
            {
                RoKMessages.Show(global::MessageHud.MessageType.Center, "$rok_treasury_biome_locked",
                    RoKBiomeLock.BiomeName(biome));
                TreasuryMenu.Refresh();
                return;
            }
            ZNet net = ZNet.instance;
            if (net == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(text);
            pkg.Write(number);
            pkg.Write(value);

            if (net.IsServer())
            {
                // Rewinds the written package so the local handler reads from the first field.
                pkg.SetPos(0);
                TreasuryServer.HandleLocal(pkg);
                return;
            }
            // Without a server RPC the request is dropped with no message.
            net.GetServerRPC()?.Invoke("RoK_TreasuryOp", pkg);
        }

        // Withdraw gates biome-locked resources.
        internal static void Withdraw(string item, int amount)
        {
            // The check runs on the client before any request is sent.
            if (RoKBiomeLock.IsLocked(item, out global::Heightmap.Biome biome))
            {
                RoKMessages.Show(global::MessageHud.MessageType.Center, "$rok_treasury_biome_locked",
                    RoKBiomeLock.BiomeName(biome));
                return;
            }
            Request(TreasuryOp.Withdraw, item, amount);
        }

        internal static void ReceiveData(ZPackage pkg)
        {
            // Reads the layout written by TreasuryServer.BuildData: tax percent, item count, then
            // name/amount pairs.
            TaxPercent = pkg.ReadSingle();
            Items.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
                Items.Add(new KeyValuePair<string, long>(pkg.ReadString(), pkg.ReadLong()));
            // Ordinal comparison gives the same order on every machine regardless of culture.
            Items.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            HasData = true;
            TreasuryMenu.Refresh();
        }

        /// <summary>
        /// A linear scan; a name not in the treasury counts as 0.
        /// </summary>
        internal static long Amount(string name)
        {
            foreach (KeyValuePair<string, long> kv in Items)
                if (kv.Key == name) return kv.Value;
            return 0;
        }

        internal static bool CanAfford(List<KeyValuePair<string, int>> cost)
        {
            if (!HasData) return false;
            foreach (KeyValuePair<string, int> kv in cost)
                if (Amount(kv.Key) < kv.Value) return false;
            return true;
        }

        // Taxable items in the player's own inventory, for depositing.
        internal static List<KeyValuePair<string, int>> DepositableItems()
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            Player player = Player.m_localPlayer;
            if (player == null) return list;

            // Stacks of one item are summed, e.g. stacks of 50 and 30 wood give one entry of 80.
            Dictionary<string, int> totals = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Items with no drop prefab have no name to deposit under and are skipped.
                if (item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                if (!TaxRules.IsTaxable(name)) continue;
                totals.TryGetValue(name, out int total);
                totals[name] = total + item.m_stack;
            }
            foreach (KeyValuePair<string, int> kv in totals) list.Add(kv);
            list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return list;
        }

        // Takes the items out of the player's inventory and sends them to the treasury; a refused
        // deposit is handed back by the server.
        internal static void Deposit(string name, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null || !TaxRules.IsTaxable(name)) return;

            ItemDrop prefab = RoKItems.Find(name);
            if (prefab == null) return;

            Inventory inv = p.GetInventory();
            string shared = prefab.m_itemData.m_shared.m_name;
            // The smallest of request, amount carried and server cap: asking 250 with 180 carried
            // gives 100.
            int count = Mathf.Min(amount, inv.CountItems(shared), TreasuryServer.MaxPerAction);
            if (count <= 0) return;
            // Removed before the request goes out; if the server refuses, its Refund sends the
            // items back through Give.
            inv.RemoveItem(shared, count);
            Request(TreasuryOp.Deposit, name, count);
            RoKMessages.Show(global::MessageHud.MessageType.TopLeft, "$rok_treasury_deposited",
                count.ToString(), shared);
        }

        // ---- bonuses ----
        internal static void ReceiveBlessings(ZPackage pkg)
        {
            Blessings.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Fields are read in the order SendBlessings writes them, with the cost list last.
                TreasuryBlessing blessing = new TreasuryBlessing
                {
                    Id = pkg.ReadString(),
                    Name = pkg.ReadString(),
                    Effect = pkg.ReadString(),
                    Minutes = pkg.ReadSingle(),
                    Value = pkg.ReadSingle(),
                };
                blessing.Cost.AddRange(RoKNet.ReadAmounts(pkg));
                Blessings.Add(blessing);
            }
            TreasuryMenu.Refresh();
        }

        internal static void ApplyBonus(ZPackage pkg)
        {
            // Reads the layout written by TreasuryServer.BuildBonus.
            string effect = pkg.ReadString();
            float seconds = pkg.ReadSingle();
            BonusId = pkg.ReadString();
            BonusName = pkg.ReadString();
            float value = pkg.ReadSingle();

            TreasuryBlessingDef def = TreasuryBlessings.Find(effect);
            // The definition gets the purchased value before Apply refreshes the effect.
            if (def != null) def.ActiveValue = value;

            // Clearing first means a new blessing replaces any earlier one instead of running
            // alongside it.
            _bonusEnd.Clear();
            _bonusEnd[effect] = Time.time + seconds;
            RemoveOtherBlessings(effect);
            Apply(effect, seconds);
        }

        private static void RemoveOtherBlessings(string keep)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            SEMan se = p.GetSEMan();
            foreach (TreasuryBlessingDef def in TreasuryBlessings.Defs)
            {
                if (def.EffectName == keep) continue;
                int stable = def.EffectName.GetStableHashCode();
                if (se.HaveStatusEffect(stable)) se.RemoveStatusEffect(stable, true);
            }
        }

        /// <summary>
        /// Returns the tracked bonus with the most time left, ignoring any with one second or less;
        /// with nothing tracked it returns false and empty values.
        /// </summary>
        internal static bool TryGetActiveBonus(out string effect, out float seconds)
        {
            effect = "";
            seconds = 0f;
            foreach (KeyValuePair<string, float> kv in _bonusEnd)
            {
                float left = kv.Value - Time.time;
                if (left <= 1f || left <= seconds) continue;
                effect = kv.Key;
                seconds = left;
            }
            return effect.Length > 0;
        }

        private static void Apply(string effect, float seconds)
        {
            TreasuryBlessingDef def = TreasuryBlessings.Find(effect);
            // The definition is refreshed even when no player exists or too little time remains to
            // add the effect.
            if (def != null) TreasuryBlessings.UpdateEffect(def);

            Player p = Player.m_localPlayer;
            // One second or less, including a bonus already expired, adds no status effect.
            if (p == null || seconds <= 1f) return;
            SEMan se = p.GetSEMan();
            int stable = effect.GetStableHashCode();
            se.AddStatusEffect(stable, true);
            StatusEffect added = se.GetStatusEffect(stable);
            if (def != null) TreasuryBlessings.UpdateEffect(def);
            // The effect's lifetime is set to the remaining seconds, so a rejoin or respawn keeps
            // the original end time.
            if (added != null) added.m_ttl = seconds;
        }

        // Called when the player spawns.
        internal static void OnSpawned()
        {
            ZNet net = ZNet.instance;
            // On the host the tracked bonus is rebuilt from the vault, since the host applies
            // bonuses directly rather than through the RPC.
            if (net != null && net.IsServer() && TaxVault.EnsureLoaded())
                foreach (KeyValuePair<string, float> kv in TaxVault.ActiveBonusesRemaining())
                {
                    ZPackage pkg = TreasuryServer.BuildBonus(kv.Key, kv.Value);
                    pkg.SetPos(0);
                    ApplyBonus(pkg);
                }

            // Reapplies each tracked bonus with its remaining time; Apply skips any with one
            // second or less left.
            foreach (KeyValuePair<string, float> kv in _bonusEnd) Apply(kv.Key, kv.Value - Time.time);
        }

        internal static void Give(string name, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return;

            ItemDrop prefab = RoKItems.Find(name);
            if (prefab == null) return; // unresolved prefab — nothing spawned, nothing to report

            GameObject go = prefab.gameObject;
            Inventory inv = p.GetInventory();
            // At least 1 so the loop below always makes progress even for a zero stack size.
            int stackMax = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);

            int left = amount;
            bool dropped = false;
            // Hands out in stack-sized pieces: 250 with stacks of 100 gives 100, 100 and 50, each
            // added or dropped on its own.
            while (left > 0)
            {
                int take = Mathf.Min(left, stackMax);
                if (inv.CanAddItem(go, take)) inv.AddItem(go, take);
                else
                {
                    // Pieces that do not fit are spawned one unit ahead of the player and one unit
                    // up.
                    Vector3 at = p.transform.position + p.transform.forward + Vector3.up;
                    GameObject drop = UnityEngine.Object.Instantiate(go, at, Quaternion.identity);
                    drop.GetComponent<ItemDrop>().SetStack(take);
                    ItemDrop.OnCreateNew(drop);
                    dropped = true;
                }
                left -= take;
            }
            // The message reports the full amount, and says items were dropped if any piece did
            // not fit.
            RoKMessages.Show(global::MessageHud.MessageType.TopLeft,
                dropped ? "$rok_treasury_dropped" : "$rok_treasury_received", amount.ToString(), prefab.m_itemData.m_shared.m_name);
        }
    }
}
