/*
 * Routes the mod's admin console commands from the terminal to one server-side dispatcher. Send
 * packs the typed words as a count followed by strings. On the server it replays that package
 * locally with admin rights; on a client it posts it over the RoK_Admin RPC. The RPC handler set
 * up by Register then works out the requester and the admin flag from the connection. Handle reads
 * the package back, refuses non-admins, requires the tax vault to be loaded, and then switches on
 * the command name to the per-command methods, which all reply through the requester's Message.
 * The Harmony postfix gives every command name the same handler, Send, so all commands take this
 * one path.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// The operator console commands. A client posts the command to the server,
    /// which re-checks admin status before running it.
    /// </summary>
    internal static class AdminCommands
    {
        /// <summary>
        /// Register and Send both use this name, so the two sides must agree on it.
        /// </summary>
        internal const string RpcAdmin = "RoK_Admin";

        internal static void Register(ZRpc rpc)
        {
            // Admin status comes from the sender's connection, not from the package contents. A
            // sender that does not resolve to a requester is dropped without any reply.
            rpc.Register<ZPackage>(RpcAdmin, (sender, pkg) =>
            {
                KingRequester requester = KingServer.FromRpc(sender);
                if (requester != null)
                {
                    Handle(requester, CastleNetwork.IsAdmin(sender), pkg);
                }
            });
        }

        /// <summary>
        /// Terminal console handler. On a client it is the command channel to the server;
        /// on a private server or the host it runs directly.
        /// </summary>
        internal static void Send(Terminal.ConsoleEventArgs args)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                CastleCommand.Print("$rok_cmd_noworld");
                return;
            }

            // The layout is an int count followed by that many strings, and Handle reads them back
            // in the same order. The command name itself is one of the words, since Handle
            // switches on args[0]. For example, "rokvaultedit add Wood 50" gives a count of 4.
            ZPackage pkg = new ZPackage();
            pkg.Write(args.Args.Length);
            foreach (string arg in args.Args)
            {
                pkg.Write(arg);
            }

            if (net.IsServer())
            {
                // The package has just been written, so its read position must go back to the
                // start before Handle can read the count.
                pkg.SetPos(0);
                KingRequester local = KingServer.Local();
                if (local != null)
                {
                    // The host is passed as admin without a check.
                    Handle(local, true, pkg);
                }
            }
            else
            {
                // With no server connection the request is dropped silently.
                net.GetServerRPC()?.Invoke(RpcAdmin, pkg);
            }
        }

        private static void Handle(KingRequester q, bool isAdmin, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            // A count of zero would leave no args[0] to switch on. Anything above 16 is refused
            // before the array is allocated.
            if (count <= 0 || count > 16)
            {
                return; // never trust a counter from a client.
            }

            string[] args = new string[count];
            for (int i = 0; i < count; i++)
            {
                args[i] = pkg.ReadString();
            }

            if (!isAdmin)
            {
                q.Message("$rok_cmd_notadmin");
                return;
            }

            // Refuse to operate blind. Saving over an unloaded companion file would erase
            // the treasury and the cooldowns with it.
            if (!TaxVault.EnsureLoaded())
            {
                return;
            }

            // An unknown command name matches no case and gets no reply.
            switch (args[0])
            {
                case "rokrealmstatus":
                    Status(q);
                    break;
                case "rokkingset":
                    SetKing(q, args);
                    break;
                case "rokvaultedit":
                    Vault(q, args);
                    break;
                case "rokeventcancel":
                    Cancel(q, args);
                    break;
                case "rokcooldownsclear":
                    ClearCooldowns(q, args);
                    break;
                case "roktaxset":
                    SetTax(q, args);
                    break;
                case "rokcooldownreset":
                    // Clear only cooldowns. The vault and the throne remain untouched.
                    ResetCooldowns(q, args);
                    break;
                case "rokchronicleedit":
                    ChronicleServer.Admin(q, args);
                    break;
                case "rokroyalclear":
                    RoyalClear(q, args);
                    break;
                case "roktreasurestart":
                    HuntStart(q, args);
                    break;
                case "roktreasurecancel":
                    HuntCancel(q);
                    break;
                case "rokchronicleclear":
                    q.Message("$rok_cmd_chronicle_cleared", ChronicleServer.Clear().ToString());
                    break;
            }
        }

        /// <summary>
        /// `rokroyalclear` shows the count of royal pieces,
        /// `rokroyalclear confirm` removes them.
        /// </summary>
        private static void RoyalClear(KingRequester q, string[] args)
        {
            // Any other second word, or none at all, only previews. Only the literal "confirm", in
            // any letter case, deletes the pieces.
            bool confirmed = args.Length > 1 && string.Equals(args[1], "confirm", StringComparison.OrdinalIgnoreCase);
            if (!confirmed)
            {
                q.Message("$rok_cmd_royalclear_preview", RoyalBuilding.ServerRoyalPieces().Count.ToString());
                return;
            }
            q.Message("$rok_cmd_royalclear_done", RoyalBuilding.ServerClearRoyalPieces().ToString());
        }

        private static void HuntStart(KingRequester q, string[] args)
        {
            // `roktreasurestart [biome] [prize]`. Both optional; a missing one is picked at
            // random. The prize is matched by name or number.
            List<Heightmap.Biome> biomes = HuntRules.Biomes;
            List<HuntPrize> prizes = HuntPrizes.All;
            if (biomes.Count == 0 || prizes.Count == 0)
            {
                q.Message(biomes.Count == 0 ? "$rok_hunt_nobiomes" : "$rok_hunt_noprizes");
                return;
            }

            // A typed biome is passed on as written, without checking it against the list.
            // Otherwise a configured biome is picked at random; the int overload of Random.Range
            // excludes its upper bound, so the index stays within 0..Count-1.
            string biome = args.Length > 1 ? args[1] : biomes[UnityEngine.Random.Range(0, biomes.Count)].ToString();
            int prize = UnityEngine.Random.Range(0, prizes.Count);
            if (args.Length > 2)
            {
                // Everything after the biome is joined, so prize names with spaces work. A number
                // is read as 1-based, so "3" becomes index 2. A name with no match gives -1 from
                // FindIndex. Either index reaches Launch unchecked.
                string raw = Join(args, 2);
                prize = int.TryParse(raw, out int number)
                    ? number - 1
                    : prizes.FindIndex(p => string.Equals(p.Name, raw, StringComparison.OrdinalIgnoreCase));
            }
            // The started message is sent only when Launch returns true.
            if (HuntServer.Launch(q, biome, prize, true))
            {
                q.Message("$rok_cmd_hunt_started");
            }
        }

        private static void HuntCancel(KingRequester q)
        {
            if (!HuntServer.Cancel())
            {
                q.Message("$rok_cmd_hunt_none");
            }
        }

        private static string Join(string[] args, int start)
        {
            // Math.Max keeps the count at zero when start is past the end, so the result is an
            // empty string instead of an exception. For example, ["rokkingset","Old","Bear"] from
            // 1 gives "Old Bear".
            return string.Join(" ", args, start, Math.Max(0, args.Length - start));
        }

        private static void Status(KingRequester q)
        {
            if (KingData.HasKing)
            {
                KingSaveData data = KingData.Current;
                q.Message("$rok_status_king", data.KingName, data.KingId);
                q.Message("$rok_status_reign",
                    RoKTime.Minutes(KingData.ReignSeconds),
                    RoKTime.Minutes(KingRules.MinReignSeconds - KingData.ReignSeconds));
                q.Message("$rok_status_tax",
                    TaxRules.ServerPercent.ToString("0"),
                    TaxRules.MaxPercent.ToString("0"));
            }
            else
            {
                q.Message("$rok_status_noking");
            }

            foreach (KeyValuePair<string, float> bonus in TaxVault.ActiveBonusesRemaining())
            {
                q.Message("$rok_status_bonus",
                          TreasuryBlessings.EffectDisplayName(bonus.Key),
                          RoKTime.Minutes(bonus.Value));
            }
            if (KingServer.ClaimantName.Length > 0)
            {
                q.Message("$rok_status_claim", KingServer.ClaimantName);
            }
            if (RealmServer.Phase != DuelPhase.None)
            {
                q.Message("$rok_status_duel",
                    RealmServer.ChallengerName,
                    RealmServer.Phase == DuelPhase.Active ? "$rok_duel_phase_active" : "$rok_duel_phase_pending");
            }
            if (RealmServer.RevoltActive)
            {
                q.Message("$rok_status_revolt");
            }
            q.Message("$rok_status_vault", TaxVault.Current.Items.Count.ToString());
            // This counts crown cooldown entries only; duel cooldowns are not included.
            q.Message("$rok_status_cooldowns", KingData.Current.CooldownUntilTicks.Count.ToString());
            // The coordinates are passed even on the no-castle branch, using whatever
            // CastleState.Position holds.
            q.Message(CastleState.HasCastle ? "$rok_status_castle" : "$rok_status_nocastle",
                      CastleState.Position.x.ToString("0"),
                      CastleState.Position.z.ToString("0"));
        }

        private static void SetKing(KingRequester q, string[] args)
        {
            if (args.Length < 2)
            {
                q.Message("$rok_cmd_usage_setking");
                return;
            }

            string name = Join(args, 1);
            // The name is joined from all remaining words, so names with spaces work. Only online
            // players are found, so an offline name is refused.
            KingRequester target = KingServer.FindOnlineByName(name);
            if (target == null)
            {
                q.Message("$rok_cmd_playernotfound", name);
                return;
            }

            // Any active claim is cancelled before the target is crowned by id and name.
            KingServer.CancelActiveClaim();
            KingServer.Crown(target.Id, target.Name, true);
            q.Message("$rok_cmd_setking_done", target.Name);
        }

        private static void Vault(KingRequester q, string[] args)
        {
            if (args.Length == 1)
            {
                if (TaxVault.Current.Items.Count == 0)
                {
                    q.Message("$rok_treasury_vault_empty");
                    return;
                }
                foreach (KeyValuePair<string, long> kv in TaxVault.Current.Items)
                {
                    q.Message("$rok_cmd_vault_line", kv.Key, kv.Value.ToString());
                }
                return;
            }

            if (args.Length >= 2 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing the vault destroys a collected treasury. It is the one vault
                // edit that also needs an explicit confirmation.
                if (args.Length != 3 || !string.Equals(args[2], "confirm", StringComparison.OrdinalIgnoreCase))
                {
                    q.Message("$rok_cmd_usage_vault");
                    return;
                }

                // The loop runs over a copy of the keys, so Take can change Items during the loop
                // without breaking the enumeration.
                foreach (string item in new List<string>(TaxVault.Current.Items.Keys))
                {
                    TaxVault.Take(item, TaxVault.Amount(item));
                }
                TaxVault.Save();
                TreasuryServer.BroadcastData();
                q.Message("$rok_cmd_vault_cleared");
                return;
            }

            // An edit needs exactly four words: command, verb, prefab and quantity. Negative
            // quantities are refused. Zero is allowed only with set, where it empties that item:
            // "set Wood 0" passes, while "add Wood 0" prints the usage.
            if (args.Length != 4 || !int.TryParse(args[3], out int quantity) || quantity < 0
                || (quantity == 0 && !string.Equals(args[1], "set", StringComparison.OrdinalIgnoreCase)))
            {
                q.Message("$rok_cmd_usage_vault");
                return;
            }

            string prefab = args[2];
            // When ObjectDB has no instance, this check is skipped and any prefab name is
            // accepted.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) == null)
            {
                q.Message("$rok_cmd_itemnotfound", prefab);
                return;
            }

            switch (args[1].ToLowerInvariant())
            {
                case "set":
                    // Set takes the whole held amount and then adds the quantity, so the result is
                    // exactly that quantity. Holding 80 and setting 50 takes 80 and adds 50.
                    TaxVault.Take(prefab, TaxVault.Amount(prefab));
                    if (quantity > 0)
                    {
                        TaxVault.Add(prefab, quantity);
                    }
                    break;
                case "add":
                    TaxVault.Add(prefab, quantity);
                    break;
                case "remove":
                    // Removal is capped at what is held: holding 20 and removing 50 takes 20.
                    TaxVault.Take(prefab, Math.Min(quantity, TaxVault.Amount(prefab)));
                    break;
                default:
                    // A verb other than set, add or remove returns here, before anything is saved
                    // or broadcast.
                    q.Message("$rok_cmd_usage_vault");
                    return;
            }

            // Changes are saved and then broadcast, and the reply reads the amount back after the
            // edit.
            TaxVault.Save();
            TreasuryServer.BroadcastData();
            q.Message("$rok_cmd_vault_line", prefab, TaxVault.Amount(prefab).ToString());
        }

        private static void SetTax(KingRequester q, string[] args)
        {
            // The invariant culture makes "12.5" parse the same way on any locale. NaN, infinity
            // and negative values are refused, but no upper limit is checked here.
            if (args.Length != 2
                || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                q.Message("$rok_cmd_usage_tax");
                return;
            }

            if (!KingData.HasKing)
            {
                q.Message("$rok_cmd_noking");
                return;
            }

            TreasuryServer.SetTax(q, value);
            TreasuryServer.BroadcastData();
            // The reply reads TaxRules.ServerPercent after SetTax, not the requested value, so it
            // shows what was actually applied.
            q.Message("$rok_cmd_tax_done", TaxRules.ServerPercent.ToString("0"));
        }

        private static void Cancel(KingRequester q, string[] args)
        {
            // A bare command means "all". The word is lower-cased, so matching ignores letter
            // case.
            string which = args.Length == 1 ? "all" : args[1].ToLowerInvariant();
            if (args.Length > 2 || (which != "all" && which != "claim" && which != "duel" && which != "revolt"))
            {
                q.Message("$rok_cmd_usage_cancel");
                return;
            }

            bool cancelled = false;
            // Each call sits on the right of |=, which does not short-circuit, so every call runs.
            // The reply says "done" if any of them reports a cancellation. "all" cancels the claim
            // here, then calls CancelAll in place of the separate duel and revolt calls.
            if (which == "all" || which == "claim")
            {
                cancelled |= KingServer.CancelActiveClaim();
            }
            if (which == "all")
            {
                cancelled |= RealmServer.CancelAll();
            }
            else if (which == "duel")
            {
                cancelled |= RealmServer.CancelDuel();
            }
            else if (which == "revolt")
            {
                cancelled |= RealmServer.CancelRevolt();
            }
            q.Message(cancelled ? "$rok_cmd_cancel_done" : "$rok_cmd_cancel_none");
        }

        private static void ResetCooldowns(KingRequester q, string[] args)
        {
            // `rokcooldownreset all|crown|duel|revolt [player]` clears only cooldown
            // gates. The treasury vault and the throne itself are never touched.
            string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // The && binds tighter than ||. The command is refused if the kind is unknown, or if a
            // player name is given with a kind other than crown or duel. Revolt has only the
            // single NextRevoltTicks value, so "revolt Bob" is refused.
            if (kind != "all" && kind != "crown" && kind != "duel" && kind != "revolt" || args.Length > 2 && kind != "crown" && kind != "duel")
            {
                q.Message("$rok_cmd_usage_realmcooldowns");
                return;
            }

            string raw = args.Length > 2 ? Join(args, 2) : "";
            KingRequester target = raw.Length > 0 ? KingServer.FindOnlineByName(raw) : null;
            // An online player resolves to their id. Any other text goes through NormalizeId and
            // is used as the key, so offline players can be reset by id.
            string key = raw.Length > 0 ? (target != null ? target.Id : KingServer.NormalizeId(raw)) : "";

            KingSaveData data = KingData.Current;
            if (kind == "all" || kind == "crown")
            {
                // With a key, only that player's entry is removed; without one, the whole
                // dictionary is cleared.
                if (key.Length > 0)
                {
                    data.CooldownUntilTicks.Remove(key);
                }
                else
                {
                    data.CooldownUntilTicks.Clear();
                }
            }
            if (kind == "all" || kind == "duel")
            {
                if (key.Length > 0)
                {
                    data.DuelCooldownUntilTicks.Remove(key);
                }
                else
                {
                    // A reset for all players also zeroes NextDuelTicks, while a per-player reset
                    // leaves that realm-wide duel gate alone.
                    data.DuelCooldownUntilTicks.Clear();
                    data.NextDuelTicks = 0L;
                }
            }
            if (kind == "all" || kind == "revolt")
            {
                data.NextRevoltTicks = 0L;
            }
            // The data is saved and broadcast, then RealmServer refreshes its cooldowns from it.
            KingData.Save();
            KingNetwork.BroadcastState();
            RealmServer.RefreshCooldowns();
            q.Message("$rok_cmd_realmcooldowns_done", kind, raw.Length > 0 ? raw : "all");
        }

        private static void ClearCooldowns(KingRequester q, string[] args)
        {
            // Unlike ResetCooldowns, this command only touches the crown cooldown dictionary.
            Dictionary<string, long> cooldowns = KingData.Current.CooldownUntilTicks;

            if (args.Length == 1)
            {
                int count = cooldowns.Count;
                cooldowns.Clear();
                KingData.Save();
                KingNetwork.BroadcastState();
                q.Message("$rok_cmd_cooldowns_cleared", count.ToString());
                return;
            }

            string name = Join(args, 1);
            KingRequester target = KingServer.FindOnlineByName(name);
            string id = target != null ? target.Id : KingServer.NormalizeId(name);

            // Remove returns false when the id has no entry; in that case nothing is saved or
            // broadcast.
            if (!cooldowns.Remove(id))
            {
                q.Message("$rok_cmd_cooldown_none", name);
                return;
            }

            KingData.Save();
            KingNetwork.BroadcastState();
            q.Message("$rok_cmd_cooldown_cleared", name);
        }
    }

    /// <summary>
    /// The postfix runs after Terminal.InitTerminal. The command objects are not kept; building
    /// them is what registers each name with the terminal, with Send as its handler.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Admin
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("rokrealmstatus", RoKMessages.Localize("$rok_cmd_desc_status"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokkingset", RoKMessages.Localize("$rok_cmd_desc_setking"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokvaultedit", RoKMessages.Localize("$rok_cmd_desc_vault"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokeventcancel", RoKMessages.Localize("$rok_cmd_desc_cancel"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokcooldownsclear", RoKMessages.Localize("$rok_cmd_desc_clearcooldowns"), AdminCommands.Send);
            new Terminal.ConsoleCommand("roktaxset", RoKMessages.Localize("$rok_cmd_desc_taxset"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokcooldownreset", RoKMessages.Localize("$rok_cmd_desc_realmcooldowns"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokchronicleedit", RoKMessages.Localize("$rok_cmd_desc_chronicleedit"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokroyalclear", RoKMessages.Localize("$rok_cmd_desc_royalclear"), AdminCommands.Send);
            new Terminal.ConsoleCommand("roktreasurestart", RoKMessages.Localize("$rok_cmd_desc_huntstart"), AdminCommands.Send);
            new Terminal.ConsoleCommand("roktreasurecancel", RoKMessages.Localize("$rok_cmd_desc_huntcancel"), AdminCommands.Send);
            new Terminal.ConsoleCommand("rokchronicleclear", RoKMessages.Localize("$rok_cmd_desc_chronicleclear"), AdminCommands.Send);
        }
    }
}
