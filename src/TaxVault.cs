/*
 * Keeps the server's royal vault ledger of item totals and blessing state. EnsureLoaded reads it
 * lazily from RoKDatabase, and only on the server once a world exists. The ledger grows from
 * RoK_Tax RPC packages and changes through Add and Take, and each change marks it dirty. Tick
 * writes it at most once every 30 seconds of game time, while Save writes at once. Reset drops it
 * so that the next world loads its own.
 */
namespace ReignOfKings
{
    /// <summary>The royal vault data (separate from the throne <see cref="KingData"/>). Fed by the tax.</summary>
    public class TaxVaultData
    {
        /// <summary>
        /// Item prefab name mapped to its stored total; long lets totals grow past the int range.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, long> Items { get; set; }
            = new System.Collections.Generic.Dictionary<string, long>();
        /// <summary>
        /// BonusId, BonusName and BonusValue describe the last blessing started through StartBonus.
        /// </summary>
        public string BonusId { get; set; } = "";
        public string BonusName { get; set; } = "";
        public float BonusValue { get; set; }
        /// <summary>Expiry ticks (100 ns) by royal blessing effect.</summary>
        public System.Collections.Generic.Dictionary<string, long> ActiveBonuses { get; set; }
            = new System.Collections.Generic.Dictionary<string, long>();
    }

    /// <summary>The accounting of the royal vault, kept on the server and flushed to the disk at most every 30 seconds.</summary>
    /// <remarks>It receives the tax contributions via the RoK_Tax RPC.</remarks>
    internal static class TaxVault
    {
        /// <summary>
        /// Replaced wholesale by Reset and EnsureLoaded, so callers should not keep this reference
        /// across those calls.
        /// </summary>
        internal static TaxVaultData Current = new TaxVaultData();

        private const float SaveSeconds = 30f;
        /// <summary>
        /// Both Tick and Save return early until a load succeeds, so the ledger is not written
        /// before a load has succeeded.
        /// </summary>
        private static bool _loaded, _dirty;
        private static float _lastSave;

        internal static void Register(ZRpc rpc)
        {
            // The sender is ignored and only the package contents are used.
            rpc.Register<ZPackage>("RoK_Tax", (_, pkg) => Receive(pkg));
        }

        /// <summary>Clears the ledger before loading another world.</summary>
        internal static void Reset()
        {
            Current = new TaxVaultData();
            _loaded = false;
            _dirty = false;
        }

        /// <summary>Loads the ledger from the disk on the server; true when it is available.</summary>
        internal static bool EnsureLoaded()
        {
            if (!RoKNet.IsServer) return false;
            if (_loaded) return true;
            // With no world there is nowhere to load from; _loaded stays false so a later call
            // retries.
            if (ZNet.m_world == null) return false;
            TaxVaultData loaded = RoKDatabase.Load<TaxVaultData>("vault", "Vault");
            if (loaded == null)
            {
                // A failed load leaves the vault unloaded, and Receive drops contributions until a
                // later attempt succeeds.
                _loaded = false;
                return false;
            }
            _loaded = true;
            Current = loaded;
            // Stored data may lack either dictionary, so both are created when missing.
            Current.Items ??= new System.Collections.Generic.Dictionary<string, long>();
            Current.ActiveBonuses ??= new System.Collections.Generic.Dictionary<string, long>();
            // Starts the save timer, so the first periodic flush comes at least 30 seconds after
            // loading.
            _lastSave = UnityEngine.Time.time;
            return true;
        }

        internal static void Receive(ZPackage pkg)
        {
            if (!EnsureLoaded()) return;
            // Package layout: an int count, then that many pairs of a string item name and an int
            // amount.
            int count = pkg.ReadInt();
            if (count <= 0 || count > 256) return; // corrupted or excessive package
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                int coins = pkg.ReadInt();
                // Skipped entries have already been read, so the package position stays in step
                // with the next pair.
                if (coins <= 0 || string.IsNullOrEmpty(name)) continue;
                // Only names that resolve to an item prefab in ObjectDB are credited.
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(name) == null) continue;
                RoKGuilds.AddTax(coins);
                // TryGetValue leaves 0 for a new name, so the first contribution starts the total.
                Current.Items.TryGetValue(name, out long curCoins);
                Current.Items[name] = curCoins + coins;
                _dirty = true;
            }
        }

        internal static long Amount(string name) =>
            Current.Items.TryGetValue(name, out long a) ? a : 0;

        /// <summary>
        /// An empty cost returns true. Each requirement is checked on its own, so two Wood:200
        /// entries pass with 300 Wood stored.
        /// </summary>
        internal static bool Has(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> cost)
        {
            foreach (var req in cost)
                if (Amount(req.Key) < req.Value) return false;
            return true;
        }

        internal static void Add(string name, long amount)
        {
            Current.Items[name] = Amount(name) + amount;
            _dirty = true;
        }

        internal static void Take(string name, long amount)
        {
            // Totals that reach zero or below are removed, so 50 minus 80 deletes the entry rather
            // than storing -30.
            long left = Amount(name) - amount;
            if (left > 0) Current.Items[name] = left;
            else Current.Items.Remove(name);
            _dirty = true;
        }

        internal static void StartBonus(TreasuryBlessing bonus, float seconds)
        {
            // Clearing first keeps one active blessing at a time.
            Current.ActiveBonuses.Clear();
            // Stores an absolute expiry tick from RoKTime.TicksIn, which ActiveBonusesRemaining
            // compares against RoKTime.Now.
            Current.ActiveBonuses[bonus.Effect] = RoKTime.TicksIn(seconds);
            Current.BonusId = bonus.Id;
            Current.BonusName = bonus.Name;
            Current.BonusValue = bonus.Value;
            _dirty = true;
        }

        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> ActiveBonusesRemaining()
        {
            var active = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
            var expired = new System.Collections.Generic.List<string>();
            long now = RoKTime.Now;
            foreach (var bonus in Current.ActiveBonuses)
            {
                // Ticks converted to seconds: 30,000,000 ticks ahead gives 3 seconds.
                float left = (bonus.Value - now) / (float)System.TimeSpan.TicksPerSecond;
                // One second or less counts as expired. Removal waits until after the loop because
                // the dictionary cannot change while it is being enumerated.
                if (left > 1f) active.Add(new System.Collections.Generic.KeyValuePair<string, float>(bonus.Key, left));
                else expired.Add(bonus.Key);
            }
            foreach (string effect in expired)
            {
                Current.ActiveBonuses.Remove(effect);
                _dirty = true;
            }
            return active;
        }

        /// <summary>Periodic flush coalesced to the vault store (~30 seconds).</summary>
        internal static void Tick()
        {
            // Only dirty, loaded data is written, and only once 30 seconds have passed since the
            // last attempt.
            if (!_dirty || !_loaded) return;
            if (UnityEngine.Time.time - _lastSave < SaveSeconds) return;
            Save();
        }

        /// <summary>Immediate flush to the vault store.</summary>
        internal static void Save()
        {
            if (!_loaded) return;
            // The timer restarts even if saving fails, and _dirty stays true, so Tick retries a
            // failing save every 30 seconds.
            _lastSave = UnityEngine.Time.time;
            _dirty = !RoKDatabase.Save<TaxVaultData>("vault", Current, "Vault");
        }
    }
}
