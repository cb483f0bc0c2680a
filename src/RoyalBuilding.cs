/*
 * Enforces building rules around the castle. Nobody may place inside the castle disc, only royal
 * builders may build in the ring between Radius and OuterRadius, and wards whose area would reach
 * the realm can be refused. Harmony patches on Player set the _placing and _removing flags around
 * the game's ghost update and piece removal, so BypassNoBuild and TakeRemoveBlock know which
 * action is under way. Other patches refuse placement or removal and mark placed pieces royal
 * through a ZDO flag. Royal pieces get back the health and damage modifiers snapshotted when the
 * scene awoke. Server functions list and destroy every royal piece.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// King lets only the king build; Guild also lets members of the king's guild build.
    /// </summary>
    internal enum RoyalBuilders { King, Guild }

    /// <summary>
    /// Royal lands: a ring around the castle where only the King (and optionally the King's guild) may build.
    /// Pieces placed there are marked royal and keep their vanilla health and damage modifiers.
    /// </summary>
    internal static class RoyalBuilding
    {
        /// <summary>
        /// This flag is stored on each royal piece's ZDO and read through its stable hash.
        /// </summary>
        internal const string ZdoKey = "RoK_RoyalPiece";
        /// <summary>
        /// Fallback radius for pieces recognised as wards by name alone, without a PrivateArea
        /// component.
        /// </summary>
        private const float DefaultWardRadius = 32f;
        /// <summary>
        /// The game's no-build message key, which TakeRemoveBlock swaps for a more specific reason.
        /// </summary>
        private const string VanillaNoBuildMessage = "$msg_nobuildzone";

        internal static readonly int ZdoHash = ZdoKey.GetStableHashCode();

        internal static ConfigEntry<bool> CE_Enabled = null;
        internal static ConfigEntry<bool> CE_RemoveOnDethrone = null;
        internal static ConfigEntry<RoyalBuilders> CE_Builders = null;
        internal static ConfigEntry<bool> CE_BlockWards = null;
        internal static ConfigEntry<bool> CE_BlockBeds = null;
        internal static ConfigEntry<bool> CE_AllowGathering = null;
        internal static ConfigEntry<float> CE_RingWidth = null;

        // Vanilla health and damage modifiers per prefab, captured before any other mod changes them.
        private static readonly Dictionary<string, KeyValuePair<float, HitData.DamageModifiers>> _vanilla
            = new Dictionary<string, KeyValuePair<float, HitData.DamageModifiers>>();

        /// <summary>
        /// True only while the local player's placement ghost is being updated.
        /// </summary>
        private static bool _placing;
        private static bool _removing;
        /// <summary>
        /// The most recent reason a removal was refused; it is consumed once by TakeRemoveBlock.
        /// </summary>
        private static string _removeBlock;

        internal static bool Enabled => CE_Enabled.Value;

        /// <summary>
        /// A negative ring width is clamped to 0. For example, a width of 20 gives 60, and -5 gives
        /// 40, which leaves the ring empty.
        /// </summary>
        internal static float OuterRadius => CastleState.Radius + Mathf.Max(0f, CE_RingWidth.Value);

        /// <summary>
        /// Because IsInside uses &lt;=, a point exactly 40 from the castle belongs to the castle
        /// disc, not to the ring.
        /// </summary>
        internal static bool IsInRing(Vector3 point)
            => Enabled && CastleState.HasCastle && !CastleState.IsInside(point)
               && Utils.DistanceXZ(point, CastleState.Position) <= OuterRadius;

        // The local player may build in the ring: the King, or a member of the King's guild.
        internal static bool LocalCanBuild => Enabled && KingClient.HasKing
            && (KingClient.IsLocalKing
                || (CE_Builders.Value == RoyalBuilders.Guild && RoKGuilds.LocalInKingGuild));

        /// <summary>
        /// Needs royal lands and gathering both turned on, and the character must be a player who
        /// is a royal member.
        /// </summary>
        internal static bool CanGather(Character character)
        {
            if (CE_Enabled.Value && CE_AllowGathering.Value && character is Player player)
                return IsRoyalMember(player);
            return false;
        }

        /// <summary>
        /// The local player is judged from cached client state. Remote players are found in ZNet's
        /// player list by their character ZDOID, and the first matching entry decides.
        /// </summary>
        private static bool IsRoyalMember(Player player)
        {
            if (!KingClient.HasKing) return false;
            bool guildBuilds = CE_Builders.Value == RoyalBuilders.Guild;
            if (player == Player.m_localPlayer)
                return KingClient.IsLocalKing || (guildBuilds && RoKGuilds.LocalInKingGuild);
            if (ZNet.instance == null) return false;
            ZDOID characterId = player.GetZDOID();
            foreach (ZNet.PlayerInfo info in ZNet.instance.m_players)
            {
                if (info.m_characterID != characterId) continue;
                // The platform user id is turned into a string so it can be compared with the
                // king's id.
                string id = info.m_userInfo.m_id.ToString();
                if (id == KingClient.KingId) return true;
                return guildBuilds && KingClient.KingGuildId != 0
                    && RoKGuilds.GuildOf(id, info.m_name) == KingClient.KingGuildId;
            }
            return false;
        }

        internal static void Reset()
        {
            _placing = false;
            _removing = false;
            _removeBlock = null;
        }

        internal static bool IsRoyal(ZNetView nview)
            => nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZdoHash);

        internal static void BeginPlacing() => _placing = true;
        internal static void EndPlacing() => _placing = false;

        internal static void BeginRemoving()
        {
            _removing = true;
            _removeBlock = null;
        }

        internal static void EndRemoving()
        {
            _removing = false;
            _removeBlock = null;
        }

        /// <summary>
        /// Notes are kept only during a removal; at any other time they are dropped.
        /// </summary>
        internal static void NoteBlocked(string reason)
        {
            if (_removing) _removeBlock = reason;
        }

        // Swaps the vanilla no-build message for the reason a removal was blocked.
        internal static string TakeRemoveBlock(string message)
        {
            // Returns null unless a removal is under way, a reason was noted, and the message is
            // the game's no-build one. Clearing the reason means it is shown only once.
            if (!_removing || _removeBlock == null || message != VanillaNoBuildMessage) return null;
            string reason = _removeBlock;
            _removeBlock = null;
            return reason;
        }

        /// <summary>
        /// While removing, any royal builder gets past the no-build check. While placing, the
        /// current ghost must also have no BlockReason.
        /// </summary>
        internal static bool BypassNoBuild()
        {
            if (_removing) return LocalCanBuild;
            if (!_placing || !LocalCanBuild) return false;
            Player player = Player.m_localPlayer;
            return player != null && player.m_placementGhost != null && BlockReason(player.m_placementGhost) == null;
        }

        /// <summary>
        /// Also catches pieces with no PrivateArea by a case-insensitive name check.
        /// </summary>
        internal static bool IsWard(GameObject piece)
            => piece.GetComponent<PrivateArea>() != null || piece.name.ToLowerInvariant().Contains("ward");

        /// <summary>
        /// Checks whether the ward's disc would overlap the realm. With a realm of 60 and a ward
        /// radius of 32, a ward 90 away is refused (90 &lt; 92) but one 95 away is allowed.
        /// </summary>
        internal static bool WardReachesCastle(GameObject piece)
        {
            if (!CE_BlockWards.Value || !CastleState.HasCastle || !IsWard(piece)) return false;
            PrivateArea area = piece.GetComponent<PrivateArea>();
            float wardRadius = area != null ? area.m_radius : DefaultWardRadius;
            return Utils.DistanceXZ(piece.transform.position, CastleState.Position) < CastleState.RealmRadius + wardRadius;
        }

        /// <summary>
        /// The terrain check runs first, so terrain tools and plants are refused even when the ward
        /// and bed switches are off.
        /// </summary>
        internal static string BlockReason(GameObject piece)
        {
            if (piece.GetComponent<TerrainOp>() != null || piece.GetComponent<TerrainModifier>() != null
                || piece.GetComponent<Plant>() != null) return "$rok_build_blocked_terrain";
            if (CE_BlockWards.Value && IsWard(piece)) return "$rok_build_blocked_ward";
            if (CE_BlockBeds.Value && piece.GetComponent<Bed>() != null) return "$rok_build_blocked_bed";
            return null;
        }

        /// <summary>
        /// Checks run in order: the castle disc refuses everyone, including the king; the ring
        /// refuses non-royal builders or gives the piece's BlockReason; outside the ring only ward
        /// overlap matters.
        /// </summary>
        internal static string PlacementBlock(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            if (ghost == null) return null;
            Vector3 position = ghost.transform.position;
            if (CastleState.IsInside(position)) return "$rok_build_no_castle";
            if (IsInRing(position)) return LocalCanBuild ? BlockReason(ghost) : "$rok_build_no_royal_lands";
            return WardReachesCastle(ghost) ? "$rok_build_blocked_ward_area" : null;
        }

        /// <summary>
        /// Outside the ring anything may be removed. Inside it, only a royal builder may remove,
        /// and only pieces marked royal.
        /// </summary>
        internal static bool CanRemove(Piece piece)
            => !IsInRing(piece.transform.position) || (LocalCanBuild && IsRoyal(piece.m_nview));

        internal static void OnPlaced(Piece piece)
        {
            ZNetView nview = piece.m_nview;
            // Only the owner writes the flag, so the ZDO change starts from a single client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (!LocalCanBuild || !IsInRing(piece.transform.position)) return;
            // The WearNTear Awake hook has already run before the flag existed, so vanilla values
            // are applied to this live instance here.
            nview.GetZDO().Set(ZdoHash, true);
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear != null) ApplyVanilla(wear);
        }

        /// <summary>
        /// The first snapshot for each prefab name is kept; later scene awakenings do not overwrite
        /// it.
        /// </summary>
        internal static void Snapshot(ZNetScene scene)
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || _vanilla.ContainsKey(prefab.name)) continue;
                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear != null)
                    _vanilla[prefab.name] = new KeyValuePair<float, HitData.DamageModifiers>(wear.m_health, wear.m_damages);
            }
        }

        internal static void ApplyVanilla(WearNTear wear)
        {
            // Uses the instance's prefab name as the key, so pieces whose prefab was never
            // snapshotted are left unchanged.
            if (!_vanilla.TryGetValue(Utils.GetPrefabName(wear.gameObject), out var values)) return;
            wear.m_health = values.Key;
            wear.m_damages = values.Value;
        }

        private static int Destroy(List<ZDO> zdos)
        {
            foreach (ZDO zdo in zdos) RoKZdos.Destroy(zdo);
            // Returns the number of ZDOs handed over for destruction.
            return zdos.Count;
        }

        // Server-authoritative.
        internal static int ServerRemoveAll()
        {
            // Controlled by the dethrone option only; the admin clear below does not check it.
            if (!CE_RemoveOnDethrone.Value) return 0;
            int removed = Destroy(ServerRoyalPieces());
            if (removed > 0) ReignOfKingsPlugin.Log.LogInfo("[RoyalBuilding] Removed " + removed + " royal pieces.");
            return removed;
        }

        internal static List<ZDO> ServerRoyalPieces()
        {
            var pieces = new List<ZDO>();
            // Returns an empty list unless running on the server with both ZDO manager and scene
            // ready. Flagged ZDOs whose prefab has no Piece component are skipped.
            if (!RoKNet.IsServer || ZDOMan.instance == null || ZNetScene.instance == null) return pieces;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(ZdoHash)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
                pieces.Add(zdo);
            }
            return pieces;
        }

        internal static int ServerClearRoyalPieces()
        {
            int removed = Destroy(ServerRoyalPieces());
            if (removed > 0) ReignOfKingsPlugin.Log.LogInfo("[RoyalBuilding] Admin cleared " + removed + " royal pieces.");
            return removed;
        }
    }

    /// <summary>
    /// The Finalizer runs even when the original throws, so the placing flag cannot stay set.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Player_UpdatePlacementGhost_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Prefix(Player __instance)
        {
            // Only the local player's ghost updates count as placement.
            if (__instance == Player.m_localPlayer) RoyalBuilding.BeginPlacing();
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Finalizer() => RoyalBuilding.EndPlacing();
    }

    /// <summary>
    /// The Finalizer clears the removal flag and any noted reason whatever the outcome.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class Player_RemovePiece_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) RoyalBuilding.BeginRemoving();
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Finalizer() => RoyalBuilding.EndRemoving();
    }

    /// <summary>
    /// Rewrites only the local player's messages, and only when a noted removal reason is waiting.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Message")]
    internal static class Player_Message_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Prefix(Player __instance, ref string msg)
        {
            if (__instance != Player.m_localPlayer) return;
            string reason = RoyalBuilding.TakeRemoveBlock(msg);
            if (reason != null) msg = RoKMessages.Localize(reason);
        }
    }

    /// <summary>
    /// When a reason is found, the original method is skipped and reports failure after the reason
    /// is shown.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer) return true;
            string reason = RoyalBuilding.PlacementBlock(__instance);
            if (reason == null) return true;
            RoKMessages.Show(MessageHud.MessageType.Center, reason);
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// This postfix can only turn an allowed removal into a refused one, never the other way round.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class Player_CheckCanRemovePiece_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || piece == null) return;
            if (RoyalBuilding.CanRemove(piece)) return;
            __result = false;
            RoKMessages.Show(MessageHud.MessageType.Center, "$rok_build_cannot_remove");
        }
    }

    /// <summary>
    /// Piece creation is used as the moment a piece is placed, to mark it royal.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class Piece_SetCreator_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        private static void Postfix(Piece __instance) => RoyalBuilding.OnPlaced(__instance);
    }

    // Runs last so royal pieces end up with vanilla values whatever other mods changed.
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class WearNTear_Awake_Royal
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(WearNTear __instance)
        {
            if (RoyalBuilding.IsRoyal(__instance.m_nview)) RoyalBuilding.ApplyVanilla(__instance);
        }
    }

    // Runs first so the snapshot sees the prefabs before other mods alter them.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_RoyalSnapshot
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Harmony lifecycle hook.")]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance) => RoyalBuilding.Snapshot(__instance);
    }
}
