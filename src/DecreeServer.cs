/*
 * Runs decrees on the server. Saved state is loaded lazily into Current. DropBonus and Timed
 * validate a request, charge the TaxVault, write end and cooldown ticks, save and announce, and
 * Tick expires finished decrees. Every change ends in BroadcastState, which serializes Current
 * together with all drop bonus charters and timed options into one packet. Off the server, or
 * before a world exists, EnsureLoaded fails, and every member except Reset then returns false or
 * zero or does nothing.
 */
using System.Collections.Generic;

namespace ReignOfKings
{
    // RPC broadcasts, the server tick and the decree verbs.
    internal static class DecreeServer
    {
        internal const string RpcState = "RoK_DecreeState";

        /// <summary>
        /// Default instance until a load succeeds; Save refuses to write while nothing is loaded,
        /// so this empty record cannot overwrite stored data.
        /// </summary>
        internal static DecreeSaveData Current = new DecreeSaveData();
        private static bool _loaded;
        private static bool _sent;

        internal static bool DropActive { get { return EnsureLoaded() && Current.DropEndTicks > RoKTime.Now; } }

        internal static float DropPercent(DropCategory category)
        {
            // Out-of-range categories such as DropCategory.None (-1) give 0; e.g. with percents
            // {25,0,0,0} and a running drop, Trees returns 25.
            return DropActive && (int)category >= 0 && (int)category < Current.DropPercents.Length ? Current.DropPercents[(int)category] : 0f;
        }

        internal static bool Active(TimedDecree decree) { return EnsureLoaded() && Get(Current.EndTicks, decree) > RoKTime.Now; }

        /// <summary>
        /// Clearing _loaded makes the next EnsureLoaded reread the database, and clearing _sent
        /// makes the next Tick broadcast again.
        /// </summary>
        internal static void Reset()
        {
            Current = new DecreeSaveData();
            _loaded = false;
            _sent = false;
        }

        private static bool EnsureLoaded()
        {
            if (!RoKNet.IsServer) return false;
            if (_loaded) return true;
            if (ZNet.m_world == null) return false;
            DecreeSaveData loaded = RoKDatabase.Load<DecreeSaveData>("decrees", "Decree");
            if (loaded == null)
            {
                // A null load leaves Current untouched and is retried on the next call.
                _loaded = false;
                return false;
            }
            _loaded = true;
            Current = loaded;
            // Collections missing from the stored record are recreated so the TryGetValue and
            // indexer calls elsewhere never meet null.
            if (Current.DropCooldowns == null) Current.DropCooldowns = new Dictionary<string, long>();
            if (Current.DropPercents == null) Current.DropPercents = new float[4];
            if (Current.ActiveIds == null) Current.ActiveIds = new Dictionary<string, string>();
            if (Current.ActiveNames == null) Current.ActiveNames = new Dictionary<string, string>();
            if (Current.EndTicks == null) Current.EndTicks = new Dictionary<string, long>();
            if (Current.NextTicks == null) Current.NextTicks = new Dictionary<string, long>();
            return true;
        }

        private static void Save()
        {
            if (!_loaded) return;
            RoKDatabase.Save<DecreeSaveData>("decrees", Current, "Decree");
        }

        internal static void DropBonus(KingRequester q, string id)
        {
            if (!EnsureLoaded()) return;
            if (!DecreeRules.DropBonusEnabled) { q.Message("$rok_decree_disabled"); return; }
            // Only one drop bonus can run at a time, whichever charter started it.
            if (Current.DropEndTicks > RoKTime.Now) { q.Message("$rok_decree_drop_active"); return; }
            DropBonus bonus = DropBonuses.All.Find(b => b.Id == id);
            // An unknown id gets the same disabled message as a switched-off decree.
            if (bonus == null) { q.Message("$rok_decree_disabled"); return; }
            Current.DropCooldowns.TryGetValue(bonus.Id, out long cooldownEnd);
            float left = RoKTime.SecondsUntil(cooldownEnd);
            if (left > 0f) { q.Message("$rok_decree_cooldown", RoKTime.Minutes(left)); return; }
            List<KeyValuePair<string, int>> cost = bonus.Cost;
            // The whole cost list is checked before anything is taken.
            if (!TaxVault.Has(cost)) { q.Message("$rok_treasury_cantafford"); return; }

            foreach (KeyValuePair<string, int> item in cost) TaxVault.Take(item.Key, item.Value);
            float duration = bonus.Minutes * 60f;
            Current.DropEndTicks = RoKTime.TicksIn(duration);
            Current.DropId = bonus.Id;
            Current.DropName = bonus.Name;
            // Cloned so the saved percentages do not share the charter's array.
            Current.DropPercents = (float[])bonus.Percents.Clone();
            // The cooldown runs from the start of the decree: with 20 minutes of duration and 60
            // of cooldown, this charter can be decreed again 80 minutes after this call.
            Current.DropCooldowns[bonus.Id] = RoKTime.TicksIn(duration + bonus.CooldownMinutes * 60f);
            Save();
            ReignOfKingsPlugin.Log.LogInfo("[Decree] " + q.Name + " decreed " + bonus.Name + ".");
            KingServer.Announce("$rok_msg_decree_drop", q.Name, RoKTime.Minutes(duration), bonus.Name);
            BroadcastState();
        }

        /// <summary>
        /// A missing id reads as 0 ticks, which Active and Tick treat as not running.
        /// </summary>
        private static long Get(Dictionary<string, long> map, TimedDecree decree)
        {
            return map.TryGetValue(decree.Id, out long ticks) ? ticks : 0L;
        }

        internal static void Timed(KingRequester q, int index, string id)
        {
            if (!EnsureLoaded()) return;
            if (index < 0 || index >= DecreeRules.Timed.Length) return;
            TimedDecree decree = DecreeRules.Timed[index];
            if (!decree.Enabled) { q.Message("$rok_decree_disabled"); return; }
            // Each timed decree runs one option at a time; a second request is refused until Tick
            // clears the end tick.
            if (Get(Current.EndTicks, decree) > RoKTime.Now) { q.Message("$rok_decree_active"); return; }
            DecreeOption option = decree.Options.Find(o => o.Id == id);
            if (option == null) { q.Message("$rok_decree_disabled"); return; }
            // An option that names a weather environment is rejected when EnvMan is missing or
            // cannot find it; an empty environment skips this check.
            if (decree == DecreeRules.Weather && option.Environment.Length > 0 && (EnvMan.instance == null || EnvMan.instance.GetEnv(option.Environment) == null))
            {
                ReignOfKingsPlugin.Log.LogWarning("[Decree] Unknown weather environment: " + option.Environment);
                q.Message("$rok_decree_disabled");
                return;
            }
            // Cooldown is per decree and option pair, so once the decree ends another option of it
            // can be decreed while this one still cools down.
            Current.NextTicks.TryGetValue(decree.Id + "/" + option.Id, out long nextTicks);
            float left = RoKTime.SecondsUntil(nextTicks);
            if (left > 0f) { q.Message("$rok_decree_cooldown", RoKTime.Minutes(left)); return; }
            List<KeyValuePair<string, int>> cost = option.Cost;
            if (!TaxVault.Has(cost)) { q.Message("$rok_treasury_cantafford"); return; }

            foreach (KeyValuePair<string, int> item in cost) TaxVault.Take(item.Key, item.Value);
            float duration = option.Minutes * 60f;
            Current.EndTicks[decree.Id] = RoKTime.TicksIn(duration);
            Current.NextTicks[decree.Id + "/" + option.Id] = RoKTime.TicksIn(duration + option.CooldownMinutes * 60f);
            Current.ActiveIds[decree.Id] = option.Id;
            Current.ActiveNames[decree.Id] = option.Name;
            // Harvest and weather values stay in Current after the decree ends, because Tick
            // removes only the end tick, active id and name.
            if (decree == DecreeRules.Harvest) Current.HarvestGrowthPercent = option.GrowthPercent;
            if (decree == DecreeRules.Weather)
            {
                Current.WeatherEnvironment = option.Environment;
                Current.WeatherBiomes = (int)option.Biomes;
                Current.WeatherRemoveMist = option.RemoveMist;
            }
            Save();
            ReignOfKingsPlugin.Log.LogInfo("[Decree] " + q.Name + " decreed " + option.Name + ".");
            // The announcement key is formed from the decree id, and Tick uses the same prefix
            // with an "_end" suffix.
            KingServer.Announce("$rok_msg_decree_" + decree.Id, q.Name, RoKTime.Minutes(duration), option.Name);
            BroadcastState();
        }

        internal static void Tick()
        {
            if (!EnsureLoaded()) return;
            // The first Tick after loading broadcasts once, so clients get the loaded state even
            // when nothing changes.
            if (!_sent) { _sent = true; BroadcastState(); }
            long now = RoKTime.Now;
            if (Current.DropEndTicks > 0L && now >= Current.DropEndTicks)
            {
                // Zeroing the end tick makes the expiry fire only once; the drop's id, name and
                // percentages stay in Current.
                Current.DropEndTicks = 0L;
                Save();
                KingServer.Announce("$rok_msg_decree_drop_end");
                BroadcastState();
            }
            foreach (TimedDecree decree in DecreeRules.Timed)
            {
                long endTicks = Get(Current.EndTicks, decree);
                // Unset or still-running decrees are skipped; each expiry saves, announces and
                // broadcasts separately.
                if (endTicks <= 0L || now < endTicks) continue;
                // NextTicks is kept, so the option's cooldown continues after the decree ends.
                Current.EndTicks.Remove(decree.Id);
                Current.ActiveIds.Remove(decree.Id);
                Current.ActiveNames.Remove(decree.Id);
                Save();
                KingServer.Announce("$rok_msg_decree_" + decree.Id + "_end");
                BroadcastState();
            }
        }

        /// <summary>
        /// Write order must match what DecreeClient.ApplyState reads: the drop flag, remaining
        /// seconds, name and four current percents, then each charter, then each timed decree with
        /// its options, then the harvest and weather values.
        /// </summary>
        private static ZPackage BuildState()
        {
            long now = RoKTime.Now;
            ZPackage pkg = new ZPackage();
            pkg.Write(Current.DropEndTicks > now);
            pkg.Write(Current.DropEndTicks > now ? RoKTime.SecondsUntil(Current.DropEndTicks) : 0f);
            pkg.Write(Current.DropName);
            // Always exactly four floats; a shorter stored array is padded with 0.
            for (int i = 0; i < 4; i++) pkg.Write(i < Current.DropPercents.Length ? Current.DropPercents[i] : 0f);
            List<DropBonus> drops = DropBonuses.All;
            pkg.Write(drops.Count);
            foreach (DropBonus b in drops)
            {
                pkg.Write(b.Id);
                pkg.Write(b.Name);
                RoKNet.WriteAmounts(pkg, b.Cost);
                pkg.Write(b.Minutes);
                for (int i = 0; i < 4; i++) pkg.Write(b.Percents[i]);
                Current.DropCooldowns.TryGetValue(b.Id, out long cooldown);
                pkg.Write(RoKTime.SecondsUntil(cooldown));
            }
            pkg.Write(DecreeRules.Timed.Length);
            foreach (TimedDecree d in DecreeRules.Timed)
            {
                long endTicks = Get(Current.EndTicks, d);
                pkg.Write(endTicks > now ? RoKTime.SecondsUntil(endTicks) : 0f);
                Current.ActiveNames.TryGetValue(d.Id, out string name);
                // An inactive decree has no name entry and is sent as an empty string.
                pkg.Write(name ?? "");
                List<DecreeOption> options = d.Options;
                pkg.Write(options.Count);
                foreach (DecreeOption o in options)
                {
                    pkg.Write(o.Id);
                    pkg.Write(o.Name);
                    RoKNet.WriteAmounts(pkg, o.Cost);
                    pkg.Write(o.Minutes);
                    pkg.Write(o.GrowthPercent);
                    pkg.Write(o.Environment);
                    pkg.Write((int)o.Biomes);
                    pkg.Write(o.RemoveMist);
                    Current.NextTicks.TryGetValue(d.Id + "/" + o.Id, out long nextTicks);
                    pkg.Write(RoKTime.SecondsUntil(nextTicks));
                }
            }
            pkg.Write(Current.HarvestGrowthPercent);
            pkg.Write(Current.WeatherEnvironment);
            pkg.Write(Current.WeatherBiomes);
            pkg.Write(Current.WeatherRemoveMist);
            return pkg;
        }

        internal static void BroadcastState()
        {
            ZNet net = ZNet.instance;
            // Only the server broadcasts, and only once the save data has loaded.
            if (net == null || !net.IsServer() || !EnsureLoaded()) return;
            RoKNet.Broadcast(RpcState, BuildState(), DecreeClient.ApplyState);
        }

        internal static void SendState(KingRequester q)
        {
            if (!EnsureLoaded()) return;
            // Sends the state to one requester; the overload below invokes the RPC directly on a
            // given connection.
            RoKNet.Send(q.Rpc, RpcState, BuildState(), DecreeClient.ApplyState);
        }

        internal static void SendState(ZRpc rpc)
        {
            if (!EnsureLoaded()) return;
            rpc.Invoke(RpcState, BuildState());
        }
    }
}
