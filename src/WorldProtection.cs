/*
 * Harmony patches turn the castle area test into game rules. Damage to building pieces inside the
 * castle is cancelled for everyone. Damage to rocks, trees, logs and destructibles, and picking,
 * are cancelled unless RoyalBuilding lets that attacker gather. The no-build check reports true
 * inside the castle, and inside the Royal Building ring unless building is allowed there. Refused
 * hits go to CastleHitAlert, which shows the local player a centre message or routes an RPC to the
 * attacker's owner, limited to one send per owner every five seconds and one message every ten.
 */
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Blocks gathering and damage inside the protected castle area.
    /// </summary>
    internal static class WorldProtection
    {
        internal static bool Blocked(Component target)
        {
            return CastleState.IsInside(target.transform.position);
        }

        /// <summary>
        /// Lets the hit through outside the castle or for attackers the Royal Building lets
        /// gather; anyone else leaves the object untouched and is warned.
        /// </summary>
        internal static bool AllowHit(Component target, HitData hit)
        {
            if (!Blocked(target) || RoyalBuilding.CanGather(hit.GetAttacker()))
                return true;
            CastleHitAlert.Report(hit);
            return false;
        }
    }

    internal static class CastleHitAlert
    {
        internal const string RpcHit = "RoK_ProtectedHit";
        /// <summary>
        /// Minimum gap between alert RPCs routed to the same owner.
        /// </summary>
        private const float SendSeconds = 5f;
        /// <summary>
        /// Minimum gap between messages shown on this client.
        /// </summary>
        private const float ShowSeconds = 10f;
        /// <summary>
        /// The last send time for each owner id.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> _lastSent = new();
        /// <summary>
        /// Starting one full interval in the past lets the very first alert show, even at time
        /// zero.
        /// </summary>
        private static float _lastShown = -ShowSeconds;

        internal static void Register()
        {
            // The handler ignores the sender and the arguments and simply shows the message.
            ZRoutedRpc.instance?.Register(RpcHit, _ => Show());
        }

        internal static void Reset()
        {
            _lastSent.Clear();
            _lastShown = -ShowSeconds;
        }

        internal static void Report(HitData? hit)
        {
            // Only player attackers are warned; a null hit, or a hit from a creature, is dropped.
            if (hit?.GetAttacker() is not Player attacker) return;
            // A local attacker is shown the message directly, with no RPC.
            if (attacker == Player.m_localPlayer) { Show(); return; }

            ZDO? zdo = attacker.m_nview != null ? attacker.m_nview.GetZDO() : null;
            if (zdo == null || ZRoutedRpc.instance == null) return;
            long owner = zdo.GetOwner();
            // Example: after a send at 100 s, a hit at 103 s is dropped and one at 105.1 s sends
            // again.
            if (_lastSent.TryGetValue(owner, out float sentAt)
                && Time.time - sentAt < SendSeconds) return;
            _lastSent[owner] = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcHit);
        }

        internal static void Show()
        {
            if (Time.time - _lastShown < ShowSeconds) return;
            _lastShown = Time.time;
            RoKMessages.Show(MessageHud.MessageType.Center, "$rok_castle_protected");
        }
    }

    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    internal static class Location_IsInsideNoBuildLocation_Protect
    {
        /// <summary>
        /// Inside the castle the answer is always true; in the ring it becomes true only when the
        /// original check allowed building and RoyalBuilding does not bypass it.
        /// </summary>
        private static void Postfix(Vector3 point, ref bool __result)
        {
            // Nothing may be built inside the castle.
            if (CastleState.IsInside(point)) { __result = true; RoyalBuilding.NoteBlocked("$rok_remove_no_castle"); }
            // Within the Royal Building's ring only what it allows may be built; elsewhere
            // Valheim's ordinary location rules stand.
            else if (!__result && RoyalBuilding.IsInRing(point)) { __result = !RoyalBuilding.BypassNoBuild(); if (__result) RoyalBuilding.NoteBlocked("$rok_remove_no_royal_lands"); }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    internal static class WearNTear_RPC_Damage_Protect
    {
        /// <summary>
        /// Building pieces inside the castle ignore all damage, with no gathering exception.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (!CastleState.IsInside(__instance.transform.position)) return true;
            CastleHitAlert.Report(hit);
            return false;
        }
    }

    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    internal static class MineRock5_RPC_Damage_Protect
    {
        [HarmonyPrefix]
        private static bool Prefix(MineRock5 __instance, HitData hit)
            => WorldProtection.AllowHit(__instance, hit);
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    internal static class MineRock_RPC_Hit_Protect
    {
        [HarmonyPrefix]
        private static bool Prefix(MineRock __instance, HitData hit)
            => WorldProtection.AllowHit(__instance, hit);
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
    internal static class TreeBase_RPC_Damage_Protect
    {
        [HarmonyPrefix]
        private static bool Prefix(TreeBase __instance, HitData hit)
            => WorldProtection.AllowHit(__instance, hit);
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage))]
    internal static class TreeLog_RPC_Damage_Protect
    {
        [HarmonyPrefix]
        private static bool Prefix(TreeLog __instance, HitData hit)
            => WorldProtection.AllowHit(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    internal static class Destructible_RPC_Damage_Protect
    {
        [HarmonyPrefix]
        private static bool Prefix(Destructible __instance, HitData hit)
            => WorldProtection.AllowHit(__instance, hit);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    internal static class Pickable_Interact_Protect
    {
        /// <summary>
        /// A refused pick returns false from Interact and warns only the local player; no RPC is
        /// sent.
        /// </summary>
        private static bool Prefix(Pickable __instance, Humanoid character, ref bool __result)
        {
            if (!WorldProtection.Blocked(__instance) || RoyalBuilding.CanGather(character)) return true;
            if (character == Player.m_localPlayer) CastleHitAlert.Show();
            __result = false;
            return false;
        }
    }
}
