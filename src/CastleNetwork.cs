/*
 * The server packs the castle flag and position into one package and sends it to every peer
 * through BroadcastState or to a single peer through SendState. Each receiver reads the values
 * back in the same order and passes them to CastleState.Apply. The zone-system postfixes refresh
 * the server-side state after world load, after the castle location is registered, and after
 * unplaced locations are cleared.
 */
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>The server shares whether the castle exists and where it stands.</summary>
    internal static class CastleNetwork
    {
        internal const string RpcState = "RoK_CastleState";
        internal const string RpcCommand = "RoK_CastleCommand";

        internal static void BroadcastState()
        {
            ZNet net = ZNet.instance;
            // Returns on clients, and when there is no network, so only the server broadcasts.
            if (net == null || !net.IsServer()) return;
            RoKNet.Broadcast(RpcState, BuildState());
        }

        internal static void SendState(ZRpc rpc) => rpc.Invoke(RpcState, BuildState());

        /// <summary>
        /// The write order, bool then Vector3, must match the read order in RPC_State.
        /// </summary>
        private static ZPackage BuildState()
        {
            ZPackage package = new();
            package.Write(CastleState.HasCastle);
            package.Write(CastleState.Position);
            return package;
        }

        internal static void RPC_State(ZRpc rpc, ZPackage pkg)
        {
            bool hasCastle = pkg.ReadBool();
            Vector3 position = pkg.ReadVector3();
            CastleState.Apply(hasCastle, position);
        }

        internal static bool IsAdmin(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            // A sender counts as admin when its socket's host name is in the admin list.
            return net != null && net.ListContainsId(net.m_adminList, rpc.GetSocket().GetHostName());
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Load")]
    internal static class ZoneSystem_Load_Castle
    {
        private static void Postfix() => CastleState.ServerRefresh();
    }

    [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")]
    internal static class ZoneSystem_RegisterLocation_Castle
    {
        private static void Postfix(ZoneSystem.ZoneLocation location)
        {
            if (CastleLocation.IsCastle(location)) CastleState.ServerRefresh();
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "ClearNonPlacedLocations")]
    internal static class ZoneSystem_ClearNonPlacedLocations_Castle
    {
        private static void Postfix() => CastleState.ServerRefresh();
    }
}
