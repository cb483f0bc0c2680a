/*
 * Keeps a server-side record of finished reigns and sends it to clients. ChronicleServer loads the
 * list from the database once a world exists. It inserts a new entry at the front whenever a reign
 * ends, and lets an admin list, remove or clear entries, saving after each change. Each change is
 * broadcast, and a client can ask for the list through the request RPC or, on a host, through
 * HandleLocal. ChronicleClient.Apply reads the package in exactly the order Build writes it, so
 * the two must change together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    internal static class ChronicleServer
    {
        internal const string RpcRequest = "RoK_ChronicleRequest";
        internal const string RpcData = "RoK_ChronicleData";

        /// <summary>
        /// Holds an empty default until a load succeeds; Reset puts the default back and makes the
        /// next access reload.
        /// </summary>
        private static ChronicleFile _file = new ChronicleFile();
        private static bool _loaded;

        internal static void Register(ZRpc rpc)
        {
            rpc.Register(RpcRequest, delegate(ZRpc r)
            {
                SendTo(r);
            });
        }

        internal static void Reset()
        {
            _file = new ChronicleFile();
            _loaded = false;
        }

        /// <summary>
        /// Loading is retried on each call until it succeeds. A non-server peer, no world yet or a
        /// null load all return false and leave _loaded unset, so callers simply do nothing. A
        /// loaded file with a missing list gets an empty one, so later code can use Reigns without
        /// null checks.
        /// </summary>
        private static bool EnsureLoaded()
        {
            if (!RoKNet.IsServer)
                return false;
            if (_loaded)
                return true;
            if (ZNet.m_world == null)
                return false;
            ChronicleFile loaded = RoKDatabase.Load<ChronicleFile>("chronicle", "Chronicle");
            if (loaded == null)
            {
                _loaded = false;
                return false;
            }
            _loaded = true;
            _file = loaded;
            if (_file.Reigns == null)
            {
                _file.Reigns = new List<ChronicleEntry>();
            }
            return true;
        }

        private static void Save()
        {
            // Before a successful load the in-memory file is only the empty default, and this
            // guard keeps it from replacing the stored chronicle.
            if (!_loaded)
                return;
            RoKDatabase.Save("chronicle", _file, "Chronicle");
        }

        internal static void Record(KingSaveData data, string reason, string by)
        {
            // Reigns of admin-crowned kings leave no entry, nor do calls made while the chronicle
            // is disabled or not loaded.
            if (!ChronicleRules.Enabled || data.AdminCrowned || !EnsureLoaded())
                return;
            RoKGuilds.UpdateKingGuild();
            // Inserting at index 0 keeps the list newest first, which is the order the admin
            // listing numbers and the client iterates. A reason starting with
            // ChronicleRules.ReasonPrefix is stored with the prefix cut off; other reasons are
            // stored as given. The guild is left empty when ServerGuildId is 0.
            _file.Reigns.Insert(0, new ChronicleEntry
            {
                King = data.KingName,
                Guild = ((RoKGuilds.ServerGuildId != 0) ? RoKGuilds.ServerGuildName : ""),
                StartTicks = data.ReignStartTicks,
                EndTicks = RoKTime.Now,
                StartDay = data.ReignStartDay,
                EndDay = ChronicleRules.GameDay,
                Reason = (reason.StartsWith(ChronicleRules.ReasonPrefix, StringComparison.Ordinal) ? reason.Substring(ChronicleRules.ReasonPrefix.Length) : reason),
                By = by
            });
            Save();
        }

        internal static int Clear()
        {
            if (!EnsureLoaded())
                return 0;
            // Returns how many entries were removed, or 0 when nothing could be loaded, and pushes
            // the now-empty list to every client.
            int count = _file.Reigns.Count;
            _file.Reigns.Clear();
            Save();
            RoKNet.Broadcast(RpcData, Build(), ChronicleClient.Apply);
            return count;
        }

        internal static void Admin(KingRequester q, string[] args)
        {
            if (!EnsureLoaded())
                return;
            // A lone argument lists every entry numbered from 1. Three arguments of the form
            // remove N delete one entry. Anything else, including N outside 1..Count, only prints
            // the usage message.
            if (args.Length == 1)
            {
                if (_file.Reigns.Count == 0)
                {
                    q.Message("$rok_cmd_chronicle_empty");
                    return;
                }
                for (int i = 0; i < _file.Reigns.Count; i++)
                {
                    ChronicleEntry entry = _file.Reigns[i];
                    q.Message("$rok_cmd_chronicle_line", (i + 1).ToString(), entry.King, entry.Guild, entry.StartDay.ToString(),
                        entry.EndDay.ToString(), entry.Reason, entry.By);
                }
                return;
            }
            if (args.Length != 3 || !string.Equals(args[1], "remove", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(args[2], out var index) || index < 1 || index > _file.Reigns.Count)
            {
                q.Message("$rok_cmd_usage_chronicleedit");
                return;
            }
            // The typed number is one-based, so remove 2 takes Reigns[1]. The name is read before
            // removal so the confirmation can show it.
            string king = _file.Reigns[index - 1].King;
            _file.Reigns.RemoveAt(index - 1);
            Save();
            RoKNet.Broadcast(RpcData, Build(), ChronicleClient.Apply);
            q.Message("$rok_cmd_chronicle_removed", index.ToString(), king);
        }

        private static ZPackage Build()
        {
            // Layout: a bool for whether a king reigns, the current reign's start ticks and start
            // day, the entry count, then eight fields per entry. The reader discards the bool but
            // must still consume it.
            ZPackage pkg = new ZPackage();
            KingSaveData data = KingData.Current;
            pkg.Write(KingData.HasKing);
            pkg.Write(data.ReignStartTicks);
            pkg.Write(data.ReignStartDay);
            int count = _file.Reigns.Count;
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                ChronicleEntry entry = _file.Reigns[i];
                pkg.Write(entry.King);
                pkg.Write(entry.Guild);
                pkg.Write(entry.StartTicks);
                pkg.Write(entry.EndTicks);
                pkg.Write(entry.StartDay);
                pkg.Write(entry.EndDay);
                pkg.Write(entry.Reason);
                pkg.Write(entry.By);
            }
            return pkg;
        }

        private static void SendTo(ZRpc rpc)
        {
            // Requests are ignored while the chronicle is disabled, so an asking client gets no
            // data and its HasData stays false.
            if (!ChronicleRules.Enabled || !EnsureLoaded())
                return;
            RoKNet.Send(rpc, RpcData, Build(), ChronicleClient.Apply);
        }

        internal static void HandleLocal()
        {
            // Host path used by ChronicleClient.Request, going through SendTo with no connection.
            SendTo(null);
        }
    }

    internal static class ChronicleClient
    {
        /// <summary>
        /// Refilled by each Apply, newest entry first as sent by the server.
        /// </summary>
        internal static readonly List<ChronicleEntry> Entries = new List<ChronicleEntry>();

        internal static bool HasData { get; private set; }

        internal static long KingStartTicks { get; private set; }

        internal static int KingStartDay { get; private set; }

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZPackage>("RoK_ChronicleData", delegate(ZRpc _, ZPackage pkg)
            {
                Apply(pkg);
            });
        }

        /// <summary>
        /// Only the list and HasData are cleared; KingStartTicks and KingStartDay keep their values
        /// until the next Apply overwrites them.
        /// </summary>
        internal static void Reset()
        {
            Entries.Clear();
            HasData = false;
        }

        internal static void Request()
        {
            ZNet instance = ZNet.instance;
            // On a host the server code runs in the same process, so ChronicleServer is called
            // directly. A client with no server connection yet sends nothing.
            if (instance == null || !ChronicleRules.Enabled)
                return;
            if (instance.IsServer())
            {
                ChronicleServer.HandleLocal();
                return;
            }
            instance.GetServerRPC()?.Invoke("RoK_ChronicleRequest");
        }

        internal static void Apply(ZPackage pkg)
        {
            // The king-present flag is read only to move past it.
            pkg.ReadBool();
            KingStartTicks = pkg.ReadLong();
            KingStartDay = pkg.ReadInt();
            Entries.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Entries.Add(new ChronicleEntry
                {
                    King = pkg.ReadString(),
                    Guild = pkg.ReadString(),
                    StartTicks = pkg.ReadLong(),
                    EndTicks = pkg.ReadLong(),
                    StartDay = pkg.ReadInt(),
                    EndDay = pkg.ReadInt(),
                    Reason = pkg.ReadString(),
                    By = pkg.ReadString()
                });
            }
            // HasData is set only after the whole package has been read. The treasury and realm
            // menus are then told to refresh.
            HasData = true;
            TreasuryMenu.Refresh();
            RealmMenu.Refresh();
        }
    }
}
