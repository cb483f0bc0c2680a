/*
 * Runs the server-side rules for who is king: claims, crowning, dethroning, and the timers that
 * drive them. KingRules reads the settings and converts minutes to seconds. KingRequester hides
 * whether a player is a remote peer (Rpc set) or the host (Rpc null), sending replies over RPC or
 * straight to KingClient. KingServer receives requests from RPC handlers or HandleLocal, gates
 * everything behind EnsureLoaded, and holds the single active claim in static fields. Its Tick
 * completes or cancels that claim and applies the absence, maximum-reign and leave-area rules to
 * the saved king record in KingData.
 */
#nullable enable
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// None means death never dethrones. PlayerOnly dethrones only when KingDied receives a
    /// non-empty killer. Any dethrones on every reported death.
    /// </summary>
    internal enum KingDeathMode { None, PlayerOnly, Any }

    internal static class KingRules
    {
        internal static float ClaimSeconds =>
            ReignOfKingsPlugin.CE_King_ClaimSeconds.Value;
        /// <summary>
        /// Minute settings become seconds; for example, 30 minutes gives 1800.
        /// </summary>
        internal static float MinReignSeconds =>
            ReignOfKingsPlugin.CE_King_MinReignMinutes.Value * 60f;
        internal static float CooldownSeconds =>
            ReignOfKingsPlugin.CE_King_CooldownMinutes.Value * 60f;
        internal static float AbsenceSeconds =>
            ReignOfKingsPlugin.CE_King_AbsenceMinutes.Value * 60f;
        internal static bool LeaveArea =>
            ReignOfKingsPlugin.CE_Dethrone_LeaveArea.Value;
        internal static float LeaveAreaSeconds =>
            ReignOfKingsPlugin.CE_Dethrone_LeaveAreaSeconds.Value;
        internal static float MaxReignSeconds =>
            ReignOfKingsPlugin.CE_Dethrone_MaxReignMinutes.Value * 60f;
        internal static KingDeathMode Death =>
            ReignOfKingsPlugin.CE_Dethrone_Death.Value;
        internal static bool DirectClaim =>
            ReignOfKingsPlugin.CE_Dethrone_DirectClaim.Value;

        /// <summary>
        /// Called from EnsureLoaded after loading. It warns only when every optional dethrone path
        /// is off, leaving absence, abdication and admin as the only ways out.
        /// </summary>
        internal static void WarnIfOnlyFloor()
        {
            if (!LeaveArea && Death == KingDeathMode.None && !DirectClaim &&
                !RealmRules.DuelEnabled && !RealmRules.RevoltEnabled && MaxReignSeconds <= 0f)
            {
                ReignOfKingsPlugin.Log.LogWarning(
                    "[King] All dethrone rules are disabled. Only absence, abdication and admin can dethrone the king.");
            }
        }
    }

    /// <summary>
    /// A player who asked for the crown: a remote peer over RPC, or the host
    /// over the local server request path. The contact methods make the
    /// server's logic independent of the two.
    /// </summary>
    internal sealed class KingRequester
    {
        /// <summary>
        /// For peers this is HostId's normalized id; for the host it is KingClient.LocalUserId. It
        /// is compared with KingData's KingId and the claimant id.
        /// </summary>
        internal string Id = "";
        internal string Name = "";
        internal Vector3 Position;
        /// <summary>
        /// Null stands for the host, which has no peer connection.
        /// </summary>
        internal ZRpc? Rpc;
        /// <summary>
        /// The player id read from the character ZDO, or 0 if that ZDO has not arrived yet.
        /// </summary>
        internal long CharacterId;

        internal void Message(string key, params string[] args) => RoKMessages.Tell(Rpc, key, args);

        /// <summary>
        /// Sends ClaimEnded before the center message, even for requests that never started a
        /// claim.
        /// </summary>
        internal void Reject(string key, params string[] args)
        {
            ClaimEnded();
            RoKMessages.Send(Rpc, MessageHud.MessageType.Center, key, args);
        }

        internal void ClaimStarted(float seconds)
        {
            // Remote players receive the duration over RPC; the host's KingClient is called
            // directly with the same value.
            if (Rpc != null) Rpc.Invoke("RoK_ClaimStarted", seconds);
            else KingClient.OnClaimStarted(seconds);
        }

        internal void ClaimEnded()
        {
            if (Rpc != null) Rpc.Invoke("RoK_ClaimEnded");
            else KingClient.OnClaimEnded();
        }
    }

    /// <summary>
    /// Server-side succession logic. Every decision happens here; clients
    /// only ask. All of it only runs on the server.
    /// </summary>
    internal static class KingServer
    {
        /// <summary>
        /// These names are the RPC keys registered in Register and matched in HandleLocal.
        /// </summary>
        internal const string RpcClaim = "RoK_Claim";
        internal const string RpcClaimCancel = "RoK_ClaimCancel";
        internal const string RpcKingDied = "RoK_KingDied";
        internal const string RpcDethrone = "RoK_Dethrone";

        internal const float TickSeconds = 2f;

        /// <summary>
        /// LastSeenTicks is updated in memory every tick but written to disk at most once per 60 s
        /// of Time.time.
        /// </summary>
        private const float LastSeenSaveSeconds = 60f;

        private static string _claimantId = "";
        private static string _claimantName = "";
        private static float _claimEndTime;
        /// <summary>
        /// -1 means the king is not being timed outside the castle area; otherwise it holds the
        /// Time.time the timer started.
        /// </summary>
        private static float _outsideSince = -1f;
        private static float _lastSeenSave;
        /// <summary>
        /// Whether the end of minimum-reign protection has already been handled for the current
        /// reign.
        /// </summary>
        private static bool _protectionAnnounced;

        // ---------- rpc -----------------------------------------------

        internal static void Register(ZRpc rpc)
        {
            // FromRpc returns null off the server, before data loads, or for an unknown peer; such
            // requests are dropped.
            rpc.Register(RpcClaim, (ZRpc r) =>
            {
                KingRequester? requester = FromRpc(r);
                if (requester != null) Claim(requester);
            });
            // The claim target is whoever the socket really belongs to,
            // never an id sent in the packet.
            rpc.Register(RpcClaimCancel, (ZRpc r) => ClaimCancel(HostId(r)));
            // An empty killer string reaches KingDied as a death not caused by a player.
            rpc.Register<string>(RpcKingDied, (ZRpc r, string killer) => KingDied(HostId(r), killer));
            rpc.Register(RpcDethrone, (ZRpc r) =>
            {
                KingRequester? requester = FromRpc(r);
                // Admin status comes from CastleNetwork.IsAdmin for this connection, not from the
                // requester.
                if (requester != null) AdminDethrone(requester, CastleNetwork.IsAdmin(r));
            });
        }

        /// <summary>
        /// The host plays the game through the local server request path:
        /// the same handlers as remote RPCs, called directly with the host.
        /// </summary>
        internal static void HandleLocal(string rpcName)
        {
            // The king-death RPC is not routed here; the host reports deaths through
            // HandleLocalDeath. The host is always treated as an admin for dethroning.
            KingRequester? requester = Local();
            if (requester == null) return;

            switch (rpcName)
            {
                case RpcClaim: Claim(requester); break;
                case RpcClaimCancel: ClaimCancel(requester.Id); break;
                case RpcDethrone: AdminDethrone(requester, isAdmin: true); break;
            }
        }

        internal static void Reset()
        {
            KingData.Reset();
            ClearClaim();
            _outsideSince = -1f;
        }

        /// <summary>
        /// The server-created playerID of the peer's character. Filled by ZDO
        /// distribution, so it can be 0 during the first moments.
        /// </summary>
        private static long CharacterIdOf(ZNetPeer peer)
        {
            // Returns 0 while the character ZDO is not yet known.
            ZDO? zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID) : 0L;
        }

        private static readonly Splatform.Platform SteamPlatform = new Splatform.Platform("Steam");

        // GetHostName() may hand back an id without its platform; such ids
        // are taken as Steam ids.
        internal static string NormalizeId(string raw) =>
            Splatform.PlatformUserID.TryParse(raw, out Splatform.PlatformUserID puid)
                ? puid.ToString()
                : new Splatform.PlatformUserID(SteamPlatform, raw).ToString();

        /// <summary>
        /// The id comes from the connection's socket, so a client cannot name someone else.
        /// </summary>
        private static string HostId(ZRpc rpc) => NormalizeId(rpc.GetSocket().GetHostName());

        internal static KingRequester? FromRpc(ZRpc rpc)
        {
            if (!EnsureLoaded()) return null;

            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer == null) return null;

            // Position is the peer's reference position on the server, and claim checks use it to
            // decide whether the requester is inside the castle.
            return new KingRequester
            {
                Id = HostId(rpc),
                Name = peer.m_playerName,
                Position = peer.m_refPos,
                CharacterId = CharacterIdOf(peer),
                Rpc = rpc
            };
        }

        internal static KingRequester? Local()
        {
            if (!EnsureLoaded()) return null;

            Player? player = Player.m_localPlayer;
            if (player == null || Game.instance == null) return null;

            // The host's position is read from its character transform rather than from a peer.
            return new KingRequester
            {
                Id = KingClient.LocalUserId,
                Name = player.GetPlayerName(),
                Position = player.transform.position,
                CharacterId = player.GetPlayerID(),
                Rpc = null
            };
        }

        /// <summary>
        /// A player currently online, found by name. The host is found
        /// locally, since their own peer does not exist.
        /// </summary>
        internal static KingRequester? FindOnlineByName(string name)
        {
            // The host is checked first because it has no peer entry. Matching ignores case.
            Player? self = Player.m_localPlayer;
            if (self != null && Game.instance != null &&
                string.Equals(self.GetPlayerName(), name, System.StringComparison.OrdinalIgnoreCase))
            {
                return Local();
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_socket == null) continue;
                if (!string.Equals(peer.m_playerName, name, System.StringComparison.OrdinalIgnoreCase)) continue;
                // The first peer with a matching name wins. It is then looked up again by id, so
                // the requester carries its Rpc and character id.
                return FindOnline(NormalizeId(peer.m_socket.GetHostName()));
            }
            return null;
        }

        /// <summary>Cancels the active claim, if there is one.</summary>
        internal static bool CancelActiveClaim()
        {
            // An empty claimant id means no claim is active.
            if (_claimantId.Length == 0) return false;
            // FindOnline can return null if the claimant has left; CancelClaim still clears the
            // claim and announces the failure.
            CancelClaim(FindOnline(_claimantId));
            return true;
        }

        internal static string ClaimantName => _claimantName;

        internal static KingRequester? FindOnline(string id)
        {
            // The host's id is matched locally before scanning peers.
            if (Player.m_localPlayer != null && Game.instance != null && id == KingClient.LocalUserId)
                return Local();

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_socket == null) continue;
                if (NormalizeId(peer.m_socket.GetHostName()) != id) continue;

                return new KingRequester
                {
                    Id = id,
                    Name = peer.m_playerName,
                    Position = peer.m_refPos,
                    CharacterId = CharacterIdOf(peer),
                    Rpc = peer.m_rpc
                };
            }
            return null;
        }

        private static bool EnsureLoaded()
        {
            // Returns false on anything but the server. Data is loaded lazily on the first call,
            // and later calls return early.
            if (!RoKNet.IsServer) return false;
            if (KingData.Loaded) return true;
            if (!KingData.TryLoad()) return false;

            ReignOfKingsPlugin.Log.LogInfo($"[King] State loaded: {KingData.Path}");
            KingRules.WarnIfOnlyFloor();
            // Set from the loaded reign so an expired protection is not re-announced. For example,
            // a 40-minute reign against a 30-minute minimum gives true.
            _protectionAnnounced = KingData.ReignSeconds >= KingRules.MinReignSeconds;
            if (KingData.HasKing)
                ReignOfKingsPlugin.Log.LogInfo($"[King] Loaded king {KingData.Current.KingName}");
            // The state is broadcast once, right after loading.
            KingNetwork.BroadcastState();
            return true;
        }

        internal static void Announce(string key, params string[] args)
        {
            // Each announcement goes both to players and to the webhook.
            RoKMessages.Broadcast(key, args);
            WebhookEvents.Announce(key, args);
        }

        // ---------- ticking -------------------------------------------

        internal static void Tick()
        {
            if (!EnsureLoaded()) return;

            float now = Time.time;

            // An ongoing claim fails if the claimant leaves or
            // walks out of the castle area.
            if (_claimantId.Length > 0)
            {
                // The claim is resolved before any king checks, so a king crowned here is handled
                // by the rest of this same tick. It fails if the claimant is offline or outside
                // the castle; otherwise it completes once Time.time reaches the end time.
                KingRequester? claimant = FindOnline(_claimantId);
                if (claimant == null || !CastleState.IsInside(claimant.Position)) CancelClaim(claimant);
                else if (now >= _claimEndTime) CompleteClaim(claimant);
            }

            if (!KingData.HasKing) return;

            KingSaveData king = KingData.Current;
            KingRequester? kingPlayer = FindOnline(king.KingId);

            if (kingPlayer == null)
            {
                // Ticks are converted to seconds. For example, 36,000,000,000 ticks is 3600 s,
                // which exceeds a 30-minute limit (1800 s) and dethrones the king.
                double absent = (RoKTime.Now - king.LastSeenTicks) / (double)TimeSpan.TicksPerSecond;
                if (absent > KingRules.AbsenceSeconds)
                    Dethrone("$rok_dethrone_absence");
                return;
            }

            // Saving is throttled against _lastSeenSave, which starts at 0, so the first save
            // happens once Time.time passes 60.
            king.LastSeenTicks = RoKTime.Now;
            if (now - _lastSeenSave > LastSeenSaveSeconds)
            {
                _lastSeenSave = now;
                KingData.Save();
            }

            // A value of zero or less disables the maximum reign.
            if (KingRules.MaxReignSeconds > 0f && KingData.ReignSeconds > KingRules.MaxReignSeconds)
            {
                Dethrone("$rok_dethrone_maxreign");
                return;
            }

            // Leaving means leaving the castle area, not moving away
            // from the throne.
            if (KingRules.LeaveArea && RealmServer.Phase == DuelPhase.None &&
                CastleState.HasCastle && !CastleState.IsInRealm(kingPlayer.Position))
            {
                // The king is warned and the absence announced only when the timer starts, not on
                // every tick.
                if (_outsideSince < 0f)
                {
                    _outsideSince = now;
                    string seconds = KingRules.LeaveAreaSeconds.ToString("0");
                    ReignOfKingsPlugin.Log.LogInfo($"[King] {king.KingName} left the castle area at {kingPlayer.Position}");
                    kingPlayer.Message("$rok_king_outside", seconds);
                    Announce("$rok_msg_king_left", king.KingName, seconds);
                }
                else if (now - _outsideSince > KingRules.LeaveAreaSeconds)
                {
                    Dethrone("$rok_dethrone_leftarea");
                    return;
                }
            }
            else if (_outsideSince >= 0f)
            {
                // Leaving this branch for any reason stops the timer.
                _outsideSince = -1f;
                // A duel phase or a disabled rule also resets the timer; only a real return is announced.
                if (CastleState.IsInRealm(kingPlayer.Position)) Announce("$rok_msg_king_returned", king.KingName);
            }

            // Runs at most once per reign, when the reign first reaches the minimum.
            if (!_protectionAnnounced && KingData.ReignSeconds >= KingRules.MinReignSeconds)
            {
                _protectionAnnounced = true;
                if (KingRules.DirectClaim)
                    Announce("$rok_msg_king_vulnerable", king.KingName);
                // Without direct claims there is nothing to announce.
            }
        }

        internal static void OnPeerJoined(ZRpc rpc)
        {
            if (!EnsureLoaded() || !KingData.HasKing) return;
            // Compares the socket id of the joining peer with the stored king.
            if (HostId(rpc) == KingData.Current.KingId)
                Announce("$rok_msg_king_online", KingData.Current.KingName);
        }

        // ---------- claiming ------------------------------------------

        private static void Claim(KingRequester requester)
        {
            // Checks run in a fixed order and the first failure rejects the claim. The guild,
            // direct-claim and protection checks apply only when a king exists, so an empty throne
            // can be claimed by anyone in the castle without a cooldown.
            if (!CastleState.HasCastle || !CastleState.IsInside(requester.Position))
            {
                requester.Reject("$rok_claim_toofar");
                return;
            }

            if (KingData.Current.KingId == requester.Id)
            {
                requester.Reject("$rok_claim_already");
                return;
            }

            if (_claimantId.Length > 0)
            {
                // A repeat request from the current claimant gets a plain message instead of
                // Reject, so their running claim is not ended on their client.
                if (_claimantId == requester.Id) requester.Message("$rok_claim_inprogress");
                else requester.Reject("$rok_claim_busy");
                return;
            }

            double cooldown = KingData.CooldownRemaining(requester.Id);
            if (cooldown > 0)
            {
                requester.Reject("$rok_claim_cooldown", RoKTime.Minutes(cooldown));
                return;
            }

            if (KingData.HasKing)
            {
                if (RoKGuilds.ChallengeBlocked(requester))
                {
                    requester.Reject("$rok_guild_claim_blocked");
                    return;
                }

                if (!KingRules.DirectClaim)
                {
                    requester.Reject("$rok_claim_occupied");
                    return;
                }

                // For example, with a 1800 s minimum and a 1200 s reign, 600 s remain and the
                // claim is rejected.
                double protect = KingRules.MinReignSeconds - KingData.ReignSeconds;
                if (protect > 0)
                {
                    requester.Reject("$rok_claim_protected", RoKTime.Minutes(protect));
                    return;
                }
            }

            _claimantId = requester.Id;
            _claimantName = requester.Name;
            // The end time is kept only in memory in Time.time, so a pending claim does not
            // survive a reset.
            _claimEndTime = Time.time + KingRules.ClaimSeconds;

            requester.ClaimStarted(KingRules.ClaimSeconds);
            Announce("$rok_msg_claim_start", requester.Name);
        }

        private static void ClaimCancel(string id)
        {
            // The id comes from the caller's socket or the host's own id, so the check limits
            // cancellation to the claimant.
            if (_claimantId.Length == 0 || _claimantId != id) return;
            // Only the claimant can cancel their own claim.
            CancelClaim(FindOnline(id));
        }

        private static void CancelClaim(KingRequester? claimant)
        {
            // The name is captured before ClearClaim wipes it, for the announcement below.
            string who = _claimantName;
            ClearClaim();

            claimant?.ClaimEnded();
            claimant?.Message("$rok_claim_cancelled");
            Announce("$rok_msg_claim_failed", who);
        }

        private static void ClearClaim()
        {
            _claimantId = "";
            _claimantName = "";
            _claimEndTime = 0f;
        }

        private static void CompleteClaim(KingRequester claimant)
        {
            // The claim is copied and cleared before Dethrone runs. The old king is then dethroned
            // with the claimant named as the usurper, which leaves no king for Crown's own admin
            // dethrone to hit.
            string id = _claimantId;
            string name = _claimantName;
            ClearClaim();

            if (KingData.HasKing) Dethrone("$rok_dethrone_usurped", name);
            Crown(id, name);
            claimant.ClaimEnded();
        }

        internal static void Crown(string id, string name, bool admin = false)
        {
            // Crowning a different id dethrones the old king first. Re-crowning the same id
            // overwrites the record and restarts the reign without a dethrone.
            RealmServer.CancelAll();

            if (KingData.HasKing && KingData.Current.KingId != id)
                Dethrone("$rok_dethrone_admin");

            // The same save object is reused. Tax, upkeep day, the protection flag and the leave
            // timer are all reset for the new reign.
            KingSaveData king = KingData.Current;
            king.KingId = id;
            king.KingName = name;
            king.ReignStartTicks = RoKTime.Now;
            king.ReignStartDay = ChronicleRules.GameDay;
            king.AdminCrowned = admin;
            king.LastSeenTicks = king.ReignStartTicks;
            king.TaxPercent = 0f;
            _protectionAnnounced = false;
            _outsideSince = -1f;
            king.LastUpkeepDay = -1;
            KingData.Save();

            ReignOfKingsPlugin.Log.LogInfo($"[King] New king {name} ({id})");
            RoKGuilds.UpdateKingGuild();

            if (RoKGuilds.ServerGuildId != 0)
            {
                Announce("$rok_msg_new_king_guild", name, RoKGuilds.ServerGuildName);
                RoKGuilds.Progress(RoKGuilds.ServerGuildId, "RoK Crowned");
            }
            else
            {
                Announce("$rok_msg_new_king", name);
            }
            KingNetwork.BroadcastState();
            RoKAudio.Broadcast("sfx_king_conquest");
        }

        internal static void Dethrone(string reason, string by = "")
        {
            if (!KingData.HasKing) return;

            // Any duel or revolt ends with the reign.
            RealmServer.CancelAll();

            // The name is kept because the fields are cleared before announcing.
            KingSaveData king = KingData.Current;
            string name = king.KingName;

            if (KingRules.CooldownSeconds > 0f)
                king.CooldownUntilTicks[king.KingId] = RoKTime.TicksIn(KingRules.CooldownSeconds);

            // Recorded before the fields are cleared, so the chronicle still sees the ending
            // reign.
            ChronicleServer.Record(king, reason, by);

            king.KingId = "";
            king.KingName = "";
            king.ReignStartTicks = 0;
            king.ReignStartDay = 0;
            king.AdminCrowned = false;
            king.LastSeenTicks = 0;
            _outsideSince = -1f;
            KingData.Save();

            ReignOfKingsPlugin.Log.LogInfo($"[King] {name} dethroned: {reason}");
            // The reason key doubles as the announcement, with the dethroner added as an extra
            // argument when given.
            if (by.Length > 0) Announce(reason, name, by);
            else Announce(reason, name);

            // The realm no longer belongs to anyone: royal buildings are removed.
            int removed = RoyalBuilding.ServerRemoveAll();
            if (removed > 0) Announce("$rok_msg_royal_removed", name, removed.ToString());

            KingNetwork.BroadcastState();
        }

        internal static void HandleLocalDeath(string killer)
        {
            KingRequester? king = Local();
            if (king != null) KingDied(king.Id, killer);
        }

        private static void KingDied(string id, string killer)
        {
            if (!EnsureLoaded()) return;
            // Deaths of anyone other than the current king, or any death during a duel, are
            // ignored. For example, under PlayerOnly an empty killer keeps the king on the throne.
            if (KingData.Current.KingId != id) return;
            if (RealmServer.DuelActive) return;

            bool byPlayer = killer.Length > 0;
            KingDeathMode death = KingRules.Death;
            if (death == KingDeathMode.Any || (death == KingDeathMode.PlayerOnly && byPlayer))
                Dethrone("$rok_dethrone_death", killer);
        }

        internal static void Abdicate(KingRequester requester)
        {
            // Only the current king can abdicate; the id comparison decides this.
            if (KingData.Current.KingId != requester.Id)
            {
                requester.Message("$rok_cmd_notking");
                return;
            }

            Dethrone("$rok_dethrone_abdicate");
        }

        private static void AdminDethrone(KingRequester requester, bool isAdmin)
        {
            // The admin check comes first, so non-admins learn nothing about whether a king
            // exists.
            if (!isAdmin)
            {
                requester.Message("$rok_cmd_notadmin");
                return;
            }
            if (!KingData.HasKing)
            {
                requester.Message("$rok_cmd_noking");
                return;
            }

            Dethrone("$rok_dethrone_admin");
        }

        internal static void OnPeerDisconnect(ZNetPeer peer)
        {
            // Disconnects keep arriving after the world is closed: the
            // data must not be reloaded for them.
            if (!RoKNet.IsServer || !KingData.Loaded || peer.m_socket == null) return;

            string id = NormalizeId(peer.m_socket.GetHostName());

            // The claim is cleared without sending ClaimEnded to the departing peer.
            if (_claimantId == id)
            {
                string who = _claimantName;
                ClearClaim();
                Announce("$rok_msg_claim_failed", who);
            }

            if (KingData.Current.KingId == id)
            {
                // Stamping the disconnect time makes the absence timer in Tick count from this
                // moment.
                KingData.Current.LastSeenTicks = RoKTime.Now;
                KingData.Save();
                Announce("$rok_msg_king_offline", KingData.Current.KingName,
                         RoKTime.Minutes(KingRules.AbsenceSeconds));
            }
        }
    }

    /// <summary>Runs before ZNet drops a peer's connection.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class ZNet_Disconnect_King
    {
        /// <summary>
        /// Runs as a prefix, so the handler sees the peer before ZNet.Disconnect acts on it.
        /// </summary>
        private static void Prefix(ZNetPeer peer) => KingServer.OnPeerDisconnect(peer);
    }
}
