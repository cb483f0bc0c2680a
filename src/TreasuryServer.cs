/*
 * Runs treasury requests on the server. Handle reads the package Request wrote, then checks in
 * order that the vault loads, that the sender is the king or an officer the guild rules allow, and
 * that the sender is inside the castle, refunding any deposit at a failed check. It then
 * dispatches the operation and replies with the current treasury data, except after abdication.
 * Items move through TaxVault, capped at MaxPerAction per request, and leave through Give, which
 * uses the requester's RPC or calls the client directly for the local player. Bonuses and treasury
 * data are sent with builders whose field order matches TreasuryClient's readers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Sent as its int value, so the order of members must match on client and server; Open has no
    /// case and only gets the data reply.
    /// </summary>
    internal enum TreasuryOp { Open, SetTax, Withdraw, Deposit, Bonus, BlessingOptions, Abdicate, HuntPrizes, HuntLaunch, DecreeDrop, DecreeOptions, DecreeTimed }

    // Server side of the royal treasury.
    internal static class TreasuryServer
    {
        /// <summary>
        /// These RPC names must match the strings TreasuryClient registers.
        /// </summary>
        internal const string RpcOp = "RoK_TreasuryOp";
        internal const string RpcData = "RoK_TreasuryData";
        internal const string RpcGive = "RoK_Give";
        internal const string RpcBonus = "RoK_Bonus";
        internal const string RpcBlessings = "RoK_Blessings";
        /// <summary>
        /// Caps each withdraw, deposit and refund; TreasuryClient.Deposit applies the same cap
        /// before sending.
        /// </summary>
        internal const int MaxPerAction = 100;

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZPackage>(RpcOp, (ZRpc r, ZPackage pkg) => {
                // Requests whose sender cannot be resolved are ignored without a reply.
                KingRequester req = KingServer.FromRpc(r);
                if (req != null) Handle(req, pkg);
            });
        }

        // The treasurer's own withdraw: the same handler, no RPC.
        internal static void HandleLocal(ZPackage pkg)
        {
            KingRequester req = KingServer.Local();
            if (req != null) Handle(req, pkg);
        }

        private static void Handle(KingRequester q, ZPackage pkg)
        {
            // Reads the fields in the order TreasuryClient.Request writes them.
            TreasuryOp op = (TreasuryOp)pkg.ReadInt();
            string text = pkg.ReadString();
            int number = pkg.ReadInt();
            float value = pkg.ReadSingle();

            // If the vault cannot load, the request gets no reply; deposited items are handed back.
            if (!TaxVault.EnsureLoaded()) { Refund(q, op, text, number); return; }

            // The treasurer serves the king, or an officer the guild rules allow (RoKGuilds.OfficerMay).
            if (!KingData.HasKing || (KingData.Current.KingId != q.Id && !RoKGuilds.OfficerMay(q, op)))
            {
                Refund(q, op, text, number);
                // The guild message is used only when there is a king and a guild is set;
                // otherwise the sender is told they are not king.
                q.Message(KingData.HasKing && RoKGuilds.ServerGuildId != 0
                    ? "$rok_guild_treasury_denied" : "$rok_cmd_notking");
                return;
            }

            // Proximity to the castle is checked here too.
            // Refused deposit items are handed back so nothing vanishes.
            if (!CastleState.IsInside(q.Position))
            {
                Refund(q, op, text, number);
                q.Message("$rok_treasury_toofar");
                return;
            }

            // Operations without a case, such as Open, simply fall through to the data reply.
            switch (op)
            {
                case TreasuryOp.SetTax: SetTax(q, value); break;
                case TreasuryOp.Withdraw: Withdraw(q, text, number); break;
                case TreasuryOp.Deposit: Deposit(q, text, number); break;
                case TreasuryOp.Bonus: BuyBonus(q, text); break;
                case TreasuryOp.BlessingOptions: SendBlessings(q); break;
                case TreasuryOp.Abdicate:
                    KingServer.Abdicate(q); // abdication refreshes the data itself
                    return;
                case TreasuryOp.HuntPrizes: HuntServer.SendPrizes(q); break;
                case TreasuryOp.HuntLaunch: HuntServer.Launch(q, text, number, false); break;
                case TreasuryOp.DecreeDrop: DecreeServer.DropBonus(q, text); break;
                case TreasuryOp.DecreeOptions: DecreeServer.SendState(q); break;
                case TreasuryOp.DecreeTimed: DecreeServer.Timed(q, number, text); break;
            }
            // Every handled request ends with fresh data, so the client's menu reflects the
            // outcome.
            SendData(q);
        }

        // What a refused deposit carried is handed straight back.
        private static void Refund(KingRequester q, TreasuryOp op, string name, int amount)
        {
            // Only deposits carried items, so only they are refunded, capped like the deposit
            // itself.
            if (op == TreasuryOp.Deposit && amount > 0 && TaxRules.IsTaxable(name))
                Give(q, name, Math.Min(amount, MaxPerAction));
        }

        private static void Give(KingRequester q, string name, int amount)
        {
            // A requester without an RPC is the local player, whose client handler runs directly.
            if (q.Rpc != null) q.Rpc.Invoke(RpcGive, name, amount);
            else TreasuryClient.Give(name, amount);
        }

        // ------------------------------------------------------------------ operations

        internal static void SetTax(KingRequester q, float percent)
        {
            // Rounded to a whole percent before clamping, e.g. 12.6 becomes 13.
            float p = TaxRules.Clamp((float)Math.Round(percent));
            // An unchanged rate causes no save, broadcast or announcement.
            if (Math.Abs(p - TaxRules.ServerPercent) < 0.01f) return;
            KingData.Current.TaxPercent = p;
            KingData.Save();   // round-tripped for the server's next restart
            KingNetwork.BroadcastState();
            KingServer.Announce("$rok_msg_tax_changed", KingData.Current.KingName, p.ToString("0"));
        }

        private static void Withdraw(KingRequester q, string name, int amount)
        {
            long have = TaxVault.Amount(name);
            // Takes the smallest of stock, request and cap: 40 in stock with 250 asked takes 40;
            // the result is at most 100, so the cast is safe.
            int take = (int)Math.Min(have, Math.Min(amount, MaxPerAction));
            if (take <= 0) { q.Message("$rok_treasury_empty"); return; }
            TaxVault.Take(name, take);
            Give(q, name, take);
            // The king's own withdrawal is neither logged nor reported.
            if (q.Id == KingData.Current.KingId) return;
            // An officer withdrew: the king is told if he is online.
            ReignOfKingsPlugin.Log.LogInfo($"[Treasury] Officer {q.Name} withdrew {take} {name}");
            // The notice is skipped when the king is not online.
            KingServer.FindOnline(KingData.Current.KingId)?.Message("$rok_guild_officer_withdrew",
                q.Name, take.ToString(), RoKItems.SharedName(name));
        }

        private static void Deposit(KingRequester q, string name, int amount)
        {
            // Zero or negative amounts and untaxable items are dropped without a message.
            if (amount <= 0 || !TaxRules.IsTaxable(name)) return;
            // Never bank a name that is no known item.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) == null) return;
            TaxVault.Add(name, Math.Min(amount, MaxPerAction));
        }

        private static void BuyBonus(KingRequester q, string id)
        {
            // The blessing is looked up by id; an unknown or disabled one is ignored without a
            // message.
            TreasuryBlessing b = TreasuryBlessings.All.Find(x => x.Id == id);
            TreasuryBlessingDef def = b == null ? null : TreasuryBlessings.Find(b.Effect);
            if (b == null || def == null || !def.Enabled.Value) return;
            if (ObjectDB.instance != null
                && ObjectDB.instance.GetStatusEffect(b.Effect.GetStableHashCode()) == null)
            {
                // Can't happen while the names are right, but charging for nothing is the worst
                // possible failure — so buying is refused, atomically, if the effect is missing.
                q.Message("$rok_treasury_badbonus", b.Effect);
                return;
            }
            // The full cost is checked before anything is taken, so a purchase is all or nothing.
            if (!TaxVault.Has(b.Cost)) { q.Message("$rok_treasury_cantafford"); return; }

            foreach (KeyValuePair<string, int> kv in b.Cost) TaxVault.Take(kv.Key, kv.Value);
            float seconds = b.Minutes * 60f;
            TaxVault.StartBonus(b, seconds);
            // Saved after starting the bonus so the vault keeps it for SendActiveBonuses and
            // OnSpawned.
            TaxVault.Save();
            // The local handler is passed so the host applies the bonus too.
            RoKNet.Broadcast(RpcBonus, BuildBonus(b.Effect, seconds), TreasuryClient.ApplyBonus);
            KingServer.Announce("$rok_msg_bonus", KingData.Current.KingName, b.Name, b.Minutes.ToString("0"));
            WebhookEvents.Announce("$rok_webhook_bonus", KingData.Current.KingName, b.Name, b.Minutes.ToString("0"));
        }

        // A player who arrives mid-bonus still gets the buff, with the time it has left.
        internal static void SendActiveBonuses(ZRpc rpc)
        {
            // A vault that cannot load sends nothing to the arriving player.
            if (!TaxVault.EnsureLoaded()) return;
            foreach (KeyValuePair<string, float> kv in TaxVault.ActiveBonusesRemaining())
                rpc.Invoke(RpcBonus, BuildBonus(kv.Key, kv.Value));
        }

        // effect, seconds left, id, name, value.
        internal static ZPackage BuildBonus(string effect, float seconds)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(effect);
            pkg.Write(seconds);
            // Id, name and value come from the vault's current bonus, whatever effect name is
            // passed.
            pkg.Write(TaxVault.Current.BonusId);
            pkg.Write(TaxVault.Current.BonusName);
            pkg.Write(TaxVault.Current.BonusValue);
            return pkg;
        }

        // Only the enabled blessings go out.
        private static void SendBlessings(KingRequester q)
        {
            List<TreasuryBlessing> all = TreasuryBlessings.All.FindAll(
                b => TreasuryBlessings.Find(b.Effect)?.Enabled.Value == true);
            ZPackage pkg = new ZPackage();
            pkg.Write(all.Count);
            foreach (TreasuryBlessing b in all)
            {
                pkg.Write(b.Id);
                pkg.Write(b.Name);
                pkg.Write(b.Effect);
                pkg.Write(b.Minutes);
                pkg.Write(b.Value);
                RoKNet.WriteAmounts(pkg, b.Cost);
            }
            // The local handler is passed for a requester served without an RPC.
            RoKNet.Send(q.Rpc, RpcBlessings, pkg, TreasuryClient.ReceiveBlessings);
        }

        private static void SendData(KingRequester q) => RoKNet.Send(q.Rpc, RpcData, BuildData(), TreasuryClient.ReceiveData);
        internal static void BroadcastData() => RoKNet.Broadcast(RpcData, BuildData(), TreasuryClient.ReceiveData);

        private static ZPackage BuildData()
        {
            ZPackage pkg = new ZPackage();
            // Layout read by TreasuryClient.ReceiveData: tax percent, item count, then name/amount
            // pairs.
            pkg.Write(TaxRules.ServerPercent);
            pkg.Write(TaxVault.Current.Items.Count);
            foreach (KeyValuePair<string, long> kv in TaxVault.Current.Items)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            return pkg;
        }
    }
}
