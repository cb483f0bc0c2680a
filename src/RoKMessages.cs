/*
 * Formats, shows and transports player notices, plus small network helpers. A notice travels as a
 * message type, a localization key and string arguments: Pack writes them into a ZPackage,
 * RPC_Notice reads them back in the same order and hands them to Show, which localizes, logs and
 * displays them. Send and Tell target one peer or, with a null rpc, show locally; Broadcast runs
 * only on the server. RoKNet adds the server check, role logging on change, sending to every ready
 * peer and list serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ReignOfKings
{
    internal static class RoKMessages
    {
        /// <summary>
        /// Each argument is localized on its own before being substituted into the localized key,
        /// so arguments may themselves be keys. Without a Localization instance the raw key is
        /// returned and the arguments are dropped.
        /// </summary>
        internal static string Localize(string key, params string[] args)
        {
            Localization localization = Localization.instance;
            if (localization == null)
            {
                return key;
            }
            string[] arguments = new string[args.Length];
            for (int index = 0; index < args.Length; index++)
            {
                arguments[index] = localization.Localize(args[index]);
            }
            return localization.Localize(key, arguments);
        }

        internal static string Colored(string text)
        {
            return "<color=" + RoKMessages.ColorTag + ">" + text + "</color>";
        }

        internal static string Muted(string text)
        {
            return "<color=#a59d8c>" + text + "</color>";
        }

        /// <summary>
        /// Only TopLeft notices are also printed to the in-game console; every notice is logged
        /// and, when a HUD exists, shown in the text color.
        /// </summary>
        internal static void Show(MessageHud.MessageType type, string key, params string[] args)
        {
            string text = RoKMessages.Localize(key, args);
            ReignOfKingsPlugin.Log.LogInfo(text);
            if (Console.instance != null && type == MessageHud.MessageType.TopLeft)
            {
                Console.instance.Print(text);
            }
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(type, RoKMessages.Colored(text));
            }
        }

        /// <summary>
        /// Field order here must match RPC_Notice: type as int, key, argument count, then each
        /// argument.
        /// </summary>
        private static ZPackage Pack(MessageHud.MessageType type, string key, string[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)type);
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (string arg in args)
            {
                pkg.Write(arg);
            }
            return pkg;
        }

        internal static void RPC_Notice(ZRpc rpc, ZPackage pkg)
        {
            MessageHud.MessageType type = (MessageHud.MessageType)pkg.ReadInt();
            string key = pkg.ReadString();
            string[] args = new string[pkg.ReadInt()];
            for (int index = 0; index < args.Length; index++)
            {
                args[index] = pkg.ReadString();
            }
            RoKMessages.Show(type, key, args);
        }

        internal static void Send(ZRpc rpc, MessageHud.MessageType type, string key, params string[] args)
        {
            if (rpc == null)
            {
                RoKMessages.Show(type, key, args);
                return;
            }
            rpc.Invoke(RpcNotice, RoKMessages.Pack(type, key, args));
        }

        internal static void Tell(ZRpc rpc, string key, params string[] args)
        {
            RoKMessages.Send(rpc, MessageHud.MessageType.TopLeft, key, args);
        }

        /// <summary>
        /// Does nothing on a client. Peers get the notice over RPC; a listen host also shows it
        /// itself, while a dedicated server only logs the key and raw arguments.
        /// </summary>
        internal static void Broadcast(string key, params string[] args)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
            {
                return;
            }
            RoKNet.Broadcast(RpcNotice, RoKMessages.Pack(MessageHud.MessageType.Center, key, args));
            if (!net.IsDedicated())
            {
                RoKMessages.Show(MessageHud.MessageType.Center, key, args);
                return;
            }
            ReignOfKingsPlugin.Log.LogInfo(key + " " + string.Join(" ", args));
        }

        internal static readonly Color TextColor = new Color(1f, 0.84f, 0.31f);

        /// <summary>
        /// Static initializers run in declaration order, so TextColor is set before this reads it;
        /// (1, 0.84, 0.31) becomes "#FFD64F".
        /// </summary>
        private static readonly string ColorTag = "#" + ColorUtility.ToHtmlStringRGB(RoKMessages.TextColor);

        internal const string RpcNotice = "RoK_Notice";
    }

    internal static class RoKNet
    {
        internal static bool IsServer
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer();
            }
        }

        /// <summary>
        /// The nullable field starts empty, so the first call always logs; later calls log only
        /// when the role differs from the last one logged.
        /// </summary>
        internal static void LogRole(bool server)
        {
            if (RoKNet._loggedRole == server)
            {
                return;
            }
            RoKNet._loggedRole = server;
            ReignOfKingsPlugin.Log.LogInfo(new RoKRoleLog(server));
        }

        /// <summary>
        /// Sends to each peer that has an rpc and is ready; peers that aren't ready yet are
        /// skipped.
        /// </summary>
        internal static void Broadcast(string rpcName, params object[] args)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer.m_rpc != null && peer.IsReady())
                {
                    peer.m_rpc.Invoke(rpcName, args);
                }
            }
        }

        /// <summary>
        /// Writing leaves a ZPackage positioned at its end, so it is rewound before the local
        /// handler reads it; a dedicated server skips the local handler.
        /// </summary>
        internal static void Broadcast(string rpcName, ZPackage pkg, Action<ZPackage> local)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return;
            }
            RoKNet.Broadcast(rpcName, pkg);
            if (net.IsDedicated())
            {
                return;
            }
            pkg.SetPos(0);
            local(pkg);
        }

        /// <summary>
        /// Writes the count first, then each key and value; ReadAmounts reads them back in the same
        /// order.
        /// </summary>
        internal static void WriteAmounts(ZPackage pkg, List<KeyValuePair<string, int>> amounts)
        {
            pkg.Write(amounts.Count);
            foreach (KeyValuePair<string, int> amount in amounts)
            {
                pkg.Write(amount.Key);
                pkg.Write(amount.Value);
            }
        }

        internal static List<KeyValuePair<string, int>> ReadAmounts(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            List<KeyValuePair<string, int>> amounts = new List<KeyValuePair<string, int>>(count);
            for (int index = 0; index < count; index++)
            {
                amounts.Add(new KeyValuePair<string, int>(pkg.ReadString(), pkg.ReadInt()));
            }
            return amounts;
        }

        /// <summary>
        /// A null rpc means the target is this process, so the handler runs directly on the rewound
        /// package instead of going over the network.
        /// </summary>
        internal static void Send(ZRpc rpc, string rpcName, ZPackage pkg, Action<ZPackage> local)
        {
            if (rpc != null)
            {
                rpc.Invoke(rpcName, pkg);
                return;
            }
            pkg.SetPos(0);
            local(pkg);
        }

        private static bool? _loggedRole;
    }

}
