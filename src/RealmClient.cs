/*
 * Runs the client side of duels: it limits damage during a duel, turns a fatal duel hit into full
 * health, and drives the duel stone. RealmClient keeps a copy of the realm state received by RPC
 * and turns each remaining-seconds value into an end time on the local clock, so the countdowns
 * need no further messages. Requests go out as an op code plus an argument, to the local handler
 * on a host and otherwise to the server RPC. Duel fees are matched by token: items are removed
 * when a fee call arrives, remembered, and given back through the treasury if the payment is
 * refused.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Returning false skips the original damage call. This applies only during an active duel, to
    /// player hits on the local player. A hit where neither side is a duelist goes through. A hit
    /// between two duelists goes through. A hit where only one side is a duelist is dropped: a
    /// bystander hitting the king gives true and false, so the result is false.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_Duel
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            if (RealmClient.Phase != DuelPhase.Active || __instance != Player.m_localPlayer)
                return true;
            Character attacker = hit.GetAttacker();
            // Self-damage and hits from anything other than a player are left to normal handling.
            if (attacker == null || attacker == __instance || !(attacker is Player)) return true;
            bool victimDuelist = RealmClient.IsDuelist(Player.m_localPlayer.GetPlayerID());
            bool attackerDuelist = RealmClient.IsDuelist(((Player)attacker).GetPlayerID());
            if (!victimDuelist && !attackerDuelist) return true;
            return victimDuelist && attackerDuelist;      // duelists may fight each other
        }
    }

    // Runs first so a fatal duel hit is turned into full health before it applies.
    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    internal static class Character_SetHealth_Duel
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Character __instance, ref float health)
        { if (__instance == Player.m_localPlayer) RealmClient.PreventDuelDeath(Player.m_localPlayer, ref health); }
    }

    /// <summary>
    /// An interactable duel stone that shows the duel state on a label and lets the local player
    /// start a challenge against the king after a confirmation popup.
    /// </summary>
    public class DuelStone : MonoBehaviour, Hoverable, Interactable
    {
        internal const string ChildName = "Duel_Stone";
        const float UseDistance = 3.0f;
        const float LabelHeight = 0.5f;

        static readonly List<DuelStone> _all = new List<DuelStone>();
        TextMeshPro _label;
        /// <summary>
        /// Starts as an empty array so DistanceTo always has a non-null collider list; Awake fills
        /// it, including inactive colliders.
        /// </summary>
        Collider[] _colliders = new Collider[0];

        void Awake()
        {
            _colliders = GetComponentsInChildren<Collider>(true);
            _label = RoKLabel.Create(transform, "DuelLabel", LabelHeight, "Label_Duel");
            _all.Add(this);
            Refresh();
        }
        void OnDestroy() { _all.Remove(this); }
        internal static void RefreshAll() { foreach (DuelStone stone in _all) stone.Refresh(); }

        void Refresh()
        {
            if (_label == null) return;
            string state;
            // The arguments differ in order: the pending text takes the challenger then the king,
            // and the active text takes the king then the challenger.
            if (RealmClient.Phase == DuelPhase.Pending)
                state = RoKUi.L("$rok_duelstone_label_pending", RealmClient.ChallengerName, KingClient.KingName);
            else if (RealmClient.Phase == DuelPhase.Active)
                state = RoKUi.L("$rok_duelstone_label_active", KingClient.KingName, RealmClient.ChallengerName);
            else state = RoKUi.L(KingClient.HasKing ? "$rok_duelstone_label_idle" : "$rok_duelstone_label_noking");
            _label.text = RoKUi.L("$rok_duelstone") + "\n<size=70%>" + state + "</size>";
        }

        float DistanceTo(Vector3 point) { return RoKPhysics.DistanceTo(transform, _colliders, point); }

        /// <summary>
        /// Returns the first reason in this fixed order why a challenge can't start, or null when
        /// one may. A pending or active duel is reported before any cooldown, and the global
        /// cooldown before the player's own.
        /// </summary>
        internal static string Status()
        {
            if (!RealmRules.DuelEnabled) return RoKUi.L("$rok_duel_disabled");
            if (!KingClient.HasKing) return RoKUi.L("$rok_cmd_noking");
            if (KingClient.IsLocalKing) return RoKUi.L("$rok_duelstone_isking");
            if (RoKGuilds.LocalChallengeBlocked) return RoKUi.L("$rok_guild_duel_blocked");
            if (RealmClient.Phase == DuelPhase.Pending)
                return RoKUi.L("$rok_duel_status_pending", RealmClient.ChallengerName,
                    KingClient.KingName, RealmClient.DuelSecondsLeft.ToString("0"));
            if (RealmClient.Phase == DuelPhase.Active)
                return RoKUi.L("$rok_duel_status_active", KingClient.KingName,
                    RealmClient.ChallengerName, RoKUi.Minutes(RealmClient.DuelSecondsLeft));
            if (KingClient.ProtectionSeconds > 0f)
                return RoKUi.L("$rok_realm_king_protected",
                    RoKUi.Minutes(KingClient.ProtectionSeconds));
            if (RealmClient.NextDuelSeconds > 0f)
                return RoKUi.L("$rok_duel_status_global", RoKUi.Minutes(RealmClient.NextDuelSeconds));
            if (RealmClient.MyDuelCooldownSeconds > 0f)
                return RoKUi.L("$rok_duel_status_cooldown",
                    RoKUi.Minutes(RealmClient.MyDuelCooldownSeconds));
            return null;
        }

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "";
            string text = RoKUi.L("$rok_duelstone");
            string status = Status();
            if (status != null) return text + "\n<color=#cfc6b0>" + status + "</color>";
            // Blocking reasons come before the distance check, so they show from any range.
            if (DistanceTo(player.transform.position) > UseDistance)
                return text + "\n" + RoKUi.L("<color=#888888>$piece_toofar</color>");
            string result = text + "\n" +
                RoKUi.L("[<color=yellow><b>$KEY_Use</b></color>] $rok_duel_challenge");
            List<KeyValuePair<string, int>> fee = RealmRules.DuelFee;
            // The fee line appears only when a fee is configured, with the player's own counts
            // from InventoryAmount.
            if (fee.Count > 0)
                result += "\n" + RoKUi.L("$rok_duel_fee", RoKUi.CostText(fee, InventoryAmount));
            return result;
        }
        public string GetHoverName() { return RoKUi.L("$rok_duelstone"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = Player.m_localPlayer;
            if (player == null || user != player || DistanceTo(player.transform.position) > UseDistance)
                return false;
            return RequestChallenge();
        }

        /// <summary>
        /// Checks Status, then the fee items in the inventory, then asks for confirmation. The
        /// Challenge op is sent only on Yes, and nothing is removed from the inventory here.
        /// Returns true whenever the popup opens, whatever the answer.
        /// </summary>
        internal static bool RequestChallenge()
        {
            string blocked = Status();
            if (blocked != null)
            {
                RoKMessages.Show(MessageHud.MessageType.Center, blocked);
                return false;
            }
            if (!RealmClient.HasFee(out string missing))
            {
                RoKMessages.Show(MessageHud.MessageType.Center, "$rok_duel_nofee", missing);
                return false;
            }
            string fee = RealmRules.DuelFee.Count > 0
                ? RoKUi.L("$rok_duel_fee", RoKUi.CostText(RealmRules.DuelFee, InventoryAmount))
                : "";
            string body = RoKUi.L("$rok_duelstone_confirm", KingClient.KingName,
                RealmRules.ArrivalSeconds.ToString("0"), RoKUi.Minutes(RealmRules.DuelSeconds),
                RealmRules.OutOfAreaSeconds.ToString("0")) +
                (fee.Length > 0 ? "\n\n" + fee : "");
            UnifiedPopup.Push(new YesNoPopup(RoKUi.L("$rok_duelstone"), body, () =>
            {
                UnifiedPopup.Pop();
                RealmClient.Request(RealmOp.Challenge);
            }, UnifiedPopup.Pop));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Counts by the item's shared name, so all stacks of that item add up. Returns 0 when
        /// there is no local player or the prefab isn't known.
        /// </summary>
        internal static long InventoryAmount(string prefab)
        {
            Player player = Player.m_localPlayer;
            ItemDrop item = RoKItems.Find(prefab);
            return player != null && item != null
                ? player.GetInventory().CountItems(item.m_itemData.m_shared.m_name) : 0;
        }
    }

    /// <summary>
    ///     Mirror of the realm-activity state and the client half of duels and revolts.
    /// </summary>
    internal static class RealmClient
    {
        /// <summary>
        /// These public fields mirror the broadcast state and are overwritten on each ApplyState.
        /// </summary>
        internal static DuelPhase Phase = DuelPhase.None;
        internal static string ChallengerName = "";
        internal static long ChallengerCharacter;
        internal static long KingCharacter;
        internal static bool RevoltActive;
        internal static int Votes;
        internal static int VotesNeeded;
        internal static bool Voted;
        /// <summary>
        /// End times are stored in Time.time terms, so the properties below work out the remaining
        /// time locally.
        /// </summary>
        static float _duelEnd;
        static float _revoltEnd;
        static float _nextDuel;
        static float _nextRevolt;
        static float _myDuelCooldownEnd;
        /// <summary>
        /// Set only when this code turned PvP on, so Tick never turns off PvP the player chose.
        /// </summary>
        static bool _pvpForcedByUs;
        /// <summary>
        /// Makes sure at most one DuelDeath request goes out while a duel stays active. It is
        /// cleared whenever ApplyState receives a phase other than Active.
        /// </summary>
        static bool _duelLossSent;
        /// <summary>
        /// Keeps what was removed for each fee token, so repeated calls are ignored and a refusal
        /// can be refunded.
        /// </summary>
        static readonly Dictionary<int, List<KeyValuePair<string, int>>> _paidFees =
            new Dictionary<int, List<KeyValuePair<string, int>>>();

        /// <summary>
        /// Clamped at zero: with an end of 100 and Time.time at 130 this gives 0, not -30.
        /// </summary>
        internal static float DuelSecondsLeft { get { return Mathf.Max(0f, _duelEnd - Time.time); } }
        internal static float RevoltSecondsLeft { get { return Mathf.Max(0f, _revoltEnd - Time.time); } }
        internal static float NextDuelSeconds { get { return Mathf.Max(0f, _nextDuel - Time.time); } }
        internal static float NextRevoltSeconds { get { return Mathf.Max(0f, _nextRevolt - Time.time); } }
        internal static float MyDuelCooldownSeconds
        { get { return Mathf.Max(0f, _myDuelCooldownEnd - Time.time); } }

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZPackage>("RoK_RealmState", (sender, pkg) => ApplyState(pkg));
            rpc.Register<float, bool>("RoK_RealmPersonal",
                (sender, cooldown, voted) => ApplyPersonal(cooldown, voted));
            rpc.Register<int, string>("RoK_DuelFee", (sender, token, fee) => PayFee(token, fee));
            rpc.Register<int, bool>("RoK_DuelFeeResult",
                (sender, token, accepted) => FeeResult(token, accepted));
        }

        /// <summary>
        /// Clears the mirrored duel and revolt fields and the PvP flag. It leaves the timers, the
        /// duel-loss flag and any pending fee tokens in place.
        /// </summary>
        internal static void Reset()
        {
            Phase = DuelPhase.None;
            ChallengerName = "";
            ChallengerCharacter = 0L;
            KingCharacter = 0L;
            RevoltActive = false;
            Votes = 0;
            VotesNeeded = 0;
            Voted = false;
            _pvpForcedByUs = false;
        }

        /// <summary>
        /// The package holds the op as an int and then the argument. On a host the read position is
        /// rewound to 0, because writing moved it to the end. On a client nothing is sent when
        /// there is no server RPC.
        /// </summary>
        internal static void Request(RealmOp op, int arg = 0)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(arg);
            if (net.IsServer()) { pkg.SetPos(0); RealmServer.HandleLocal(pkg); }
            else net.GetServerRPC()?.Invoke("RoK_RealmOp", pkg);
        }

        /// <summary>
        /// The reads must match the sender's write order exactly. Each seconds value becomes an end
        /// time: 45 received at Time.time 200 gives a duel end of 245.
        /// </summary>
        internal static void ApplyState(ZPackage pkg)
        {
            bool previousRevolt = RevoltActive;
            Phase = (DuelPhase)pkg.ReadInt();
            if (Phase != DuelPhase.Active) _duelLossSent = false;
            ChallengerName = pkg.ReadString();
            _duelEnd = Time.time + pkg.ReadSingle();
            ChallengerCharacter = pkg.ReadLong();
            KingCharacter = pkg.ReadLong();
            RevoltActive = pkg.ReadBool();
            Votes = pkg.ReadInt();
            VotesNeeded = pkg.ReadInt();
            _revoltEnd = Time.time + pkg.ReadSingle();
            _nextDuel = Time.time + pkg.ReadSingle();
            _nextRevolt = Time.time + pkg.ReadSingle();
            // A vote is kept only while the same revolt stays active across updates. It is cleared
            // when there is no revolt or a new one has just begun.
            if (!RevoltActive || !previousRevolt) Voted = false;
            DuelStone.RefreshAll();
            RealmMenu.Refresh();
        }

        internal static void ApplyPersonal(float duelCooldown, bool voted)
        {
            _myDuelCooldownEnd = Time.time + duelCooldown;
            Voted = voted;
            RealmMenu.Refresh();
        }

        /// <summary>
        /// An id of 0 never counts, so unset challenger or king ids match nobody.
        /// </summary>
        internal static bool IsDuelist(long character)
        {
            return Phase == DuelPhase.Active && character != 0L &&
                (character == ChallengerCharacter || character == KingCharacter);
        }

        internal static bool LocalInDuel
        { get { return Player.m_localPlayer != null && IsDuelist(Player.m_localPlayer.GetPlayerID()); } }

        // While the server forces PvP, keep it on locally; switch it back off
        // when the force ends, but only if it was turned on here.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool forced = KingClient.PvPForced;
            // If PvP is already on when the force begins, the flag stays false and PvP is left
            // alone afterwards.
            if (forced && !player.IsPVPEnabled()) { player.SetPVP(true); _pvpForcedByUs = true; }
            else if (!forced && _pvpForcedByUs) { _pvpForcedByUs = false; player.SetPVP(false); }
        }

        /// <summary>
        /// Acts only when the new health is 0 or below and the local player is a duelist. It
        /// restores full health and reports the loss once, then returns true to say the death was
        /// prevented.
        /// </summary>
        internal static bool PreventDuelDeath(Player player, ref float health)
        {
            if (health > 0f || !LocalInDuel) return false;
            health = player.GetMaxHealth();
            if (!_duelLossSent)
            {
                _duelLossSent = true;
                Request(RealmOp.DuelDeath);
            }
            return true;
        }

        internal static bool HasFee(out string missing) { return HasFee(RealmRules.DuelFee, out missing); }

        /// <summary>
        /// Stops at the first shortfall and reports it as the item name and required amount. An
        /// unknown prefab counts as missing. With no player or ObjectDB it returns false and leaves
        /// missing empty.
        /// </summary>
        static bool HasFee(List<KeyValuePair<string, int>> cost, out string missing)
        {
            missing = "";
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return false;
            Inventory inventory = player.GetInventory();
            foreach (KeyValuePair<string, int> item in cost)
            {
                ItemDrop data = RoKItems.Find(item.Key);
                if (data == null || inventory.CountItems(data.m_itemData.m_shared.m_name) < item.Value)
                {
                    missing = RoKUi.ItemName(item.Key) + " " + item.Value;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The fee arrives as a config-style string and is parsed with ParseCost. If the player is
        /// short, only a message is shown and no payment op is sent back for this token.
        /// </summary>
        internal static void PayFee(int token, string fee)
        {
            if (_paidFees.ContainsKey(token)) return;     // duplicate delivery: already charged
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return;
            List<KeyValuePair<string, int>> cost = KingUpkeep.ParseCost(fee);
            if (!HasFee(cost, out string missing))
            { RoKMessages.Show(MessageHud.MessageType.Center, "$rok_duel_nofee", missing); return; }
            // Recorded before the items are removed, so a repeated call with the same token is
            // ignored.
            _paidFees[token] = cost;
            Inventory inventory = player.GetInventory();
            foreach (KeyValuePair<string, int> item in cost)
            { inventory.RemoveItem(RoKItems.SharedName(item.Key), item.Value); }
            Request(RealmOp.PayFee, token);
        }

        internal static void FeeResult(int token, bool accepted)
        {
            // Unknown tokens are ignored, and the entry is dropped on either answer. Only a
            // refusal gives the same amounts back through TreasuryClient.
            if (!_paidFees.TryGetValue(token, out List<KeyValuePair<string, int>> cost)) return;
            _paidFees.Remove(token);
            if (!accepted)
            {
                foreach (KeyValuePair<string, int> item in cost)
                    TreasuryClient.Give(item.Key, item.Value);
            }
        }
    }
}
