/*
 * Carries king state and claim events between server and clients, and hooks player and chat code
 * to apply king rules on the local machine. The server builds one state package and sends it to
 * one connection or broadcasts it; a host also applies it locally. Client requests go through
 * SendToServer, which calls KingServer directly on a host. The Harmony patches cancel a claim on
 * detaching, damage or death, and report the king's death with the killer's name. They also block
 * other players' damage to the king outside the active duel, lock PvP on during a duel, add a
 * console command and tag the king's chat lines.
 */
using HarmonyLib;

namespace ReignOfKings
{
    internal static class KingNetwork
    {
        internal const string RpcState = "RoK_KingState";
        internal const string RpcClaimStarted = "RoK_ClaimStarted";
        internal const string RpcClaimEnded = "RoK_ClaimEnded";

        internal static void RegisterClient(ZRpc rpc)
        {
            rpc.Register<ZPackage>(RpcState, delegate(ZRpc _, ZPackage pkg)
            {
                KingClient.ApplyState(pkg);
            });
            rpc.Register<float>(RpcClaimStarted, delegate(ZRpc _, float seconds)
            {
                KingClient.OnClaimStarted(seconds);
            });
            rpc.Register(RpcClaimEnded, delegate(ZRpc _)
            {
                KingClient.OnClaimEnded();
            });
        }

        internal static ZPackage BuildState()
        {
            KingSaveData data = KingData.Current;
            ZPackage pkg = new ZPackage();
            pkg.Write(KingData.HasKing);
            pkg.Write(data.KingName);
            pkg.Write(data.KingId);
            // Remaining protection is the minimum reign minus time reigned, floored at zero; a 600
            // s minimum after 450 s gives 150 s. The write order must match KingClient.ApplyState.
            pkg.Write((float)System.Math.Max(0.0, KingRules.MinReignSeconds - KingData.ReignSeconds));
            pkg.Write(TaxRules.ServerPercent);
            pkg.Write((float)KingData.ReignSeconds);
            // The guild is updated right before its id and name are written.
            RoKGuilds.UpdateKingGuild();
            pkg.Write(RoKGuilds.ServerGuildId);
            pkg.Write(RoKGuilds.ServerGuildName);
            return pkg;
        }

        internal static void SendState(ZRpc rpc)
        {
            // Nothing is sent before the record is loaded, so a client never receives the empty
            // default state.
            if (!KingData.Loaded)
                return;
            rpc.Invoke(RpcState, BuildState());
        }

        internal static void BroadcastState()
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
                return;
            ZPackage pkg = BuildState();
            RoKNet.Broadcast(RpcState, pkg);
            // Writing leaves the package positioned at its end; rewinding lets the host's own
            // ApplyState read it from the start.
            pkg.SetPos(0);
            KingClient.ApplyState(pkg);
        }

        internal static void SendToServer(string rpcName)
        {
            ZNet instance = ZNet.instance;
            if (instance == null)
                return;
            // On a host, requests go straight to KingServer, not through an RPC. A client with no
            // server connection sends nothing.
            if (instance.IsServer())
            {
                KingServer.HandleLocal(rpcName);
                return;
            }
            instance.GetServerRPC()?.Invoke(rpcName);
        }

        internal static void SendDeath(string killer)
        {
            ZNet instance = ZNet.instance;
            if (instance == null)
                return;
            if (instance.IsServer())
            {
                KingServer.HandleLocalDeath(killer);
                return;
            }
            instance.GetServerRPC()?.Invoke("RoK_KingDied", killer);
        }
    }

    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class Player_AttachStop_Claim
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                KingClient.CancelClaim();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class Player_OnDamaged_Claim
    {
        private static void Postfix(Player __instance, HitData hit)
        {
            // Only hits with positive total damage end a claim.
            if (__instance == Player.m_localPlayer && hit.GetTotalDamage() > 0f)
                KingClient.CancelClaim();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_King
    {
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            // As a prefix this runs before the game's death handling. Any claim is cancelled and a
            // duel participant reports the duel death. Only the reigning local king goes on to
            // report a king death.
            KingClient.CancelClaim();
            if (RealmClient.LocalInDuel)
                RealmClient.Request(RealmOp.DuelDeath, 0);
            if (!KingClient.IsLocalKing)
                return;
            Character attacker = __instance.m_lastHit?.GetAttacker();
            // The killer is named only when the last hit came from another player; monsters,
            // self-inflicted hits and unknown causes give an empty name.
            string killer = (attacker is Player player && player != __instance) ? player.GetPlayerName() : "";
            KingNetwork.SendDeath(killer);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_KingImmunity
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Returning false skips the game's damage handling and drops the hit. Non-kings, hits
            // without an attacker, self-hits and non-player attackers pass through. Another
            // player's hit on the king is kept only while a duel is active and that player is the
            // challenger.
            if (__instance != Player.m_localPlayer || !KingClient.IsLocalKing)
                return true;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance || !(attacker is Player player))
                return true;
            return RealmClient.Phase == DuelPhase.Active && player.GetPlayerID() == RealmClient.ChallengerCharacter;
        }
    }

    [HarmonyPatch(typeof(Player), "SetPVP")]
    internal static class Player_SetPVP_Duel
    {
        private static void Prefix(Player __instance, ref bool enabled)
        {
            // While in a duel, any attempt to change PvP becomes a request to enable it, and the
            // CanSwitchPVP patch below reports the switch as locked.
            if (__instance == Player.m_localPlayer && KingClient.PvPForced)
                enabled = true;
        }
    }

    [HarmonyPatch(typeof(Player), "CanSwitchPVP")]
    internal static class Player_CanSwitchPVP_Duel
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && KingClient.PvPForced)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_King
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("rokkingremove", RoKMessages.Localize("$rok_cmd_desc_dethrone"), delegate
            {
                KingNetwork.SendToServer("RoK_Dethrone");
            });
        }
    }

    [HarmonyPatch(typeof(Terminal), "AddString", new System.Type[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    internal static class Terminal_AddString_KingSender
    {
        // Set by the sender-aware AddString patch for the length of that call and read by the
        // text-only AddString patch below.
        [System.ThreadStatic]
        internal static bool IsKingMessage;

        private static void Prefix(Terminal __instance, Splatform.PlatformUserID user, out bool __state)
        {
            // The previous value is kept in __state and put back by the Finalizer even if the call
            // throws. Nested calls therefore leave the flag as they found it.
            __state = IsKingMessage;
            IsKingMessage = __instance is Chat && KingClient.HasKing && user.ToString() == KingClient.KingId;
        }

        private static void Finalizer(bool __state)
        {
            IsKingMessage = __state;
        }
    }

    [HarmonyPatch(typeof(Terminal), "AddString", new System.Type[] { typeof(string) })]
    internal static class Terminal_AddString_KingTag
    {
        private static void Prefix(Terminal __instance, ref string text)
        {
            if (!(__instance is Chat) || !Terminal_AddString_KingSender.IsKingMessage)
                return;
            // The tag is placed right after the first <color=orange> opening tag; text without
            // that tag is left unchanged.
            int i = text.IndexOf("<color=orange>", System.StringComparison.Ordinal);
            if (i >= 0)
                text = text.Insert(i + "<color=orange>".Length, RoKMessages.Localize("$rok_chat_king_tag") + " ");
        }
    }
}
