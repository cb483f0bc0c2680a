/*
 * Runs the revolt vote against the king. A non-king player starts it, and others join through
 * Vote. EvaluateRevolt compares the votes of currently eligible online players with a percentage
 * threshold and dethrones the king once it is met. Tick is the server watchdog for both the duel
 * phases and the revolt deadline. BuildState and BroadcastState push the shared duel and revolt
 * state to every client, while SendPersonal sends one player their own cooldown and vote flag. The
 * Cancel methods abandon activity without cooldowns or announcements.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings;

internal static partial class RealmServer
{
    private static bool _revolt;
    private static float _revoltDeadline;
    /// <summary>
    /// Voters stay in this set after going offline; OnlineVotes counts only those still eligible.
    /// </summary>
    private static readonly HashSet<string> _voters = new();
    /// <summary>
    /// A value of -1 can never equal a real count, so the first evaluation always broadcasts.
    /// </summary>
    private static int _sentVotes = -1;
    private static int _sentNeeded = -1;

    // Returns the eligible vote pool: online players other than the king and
    // those excluded by their guild. [online] counts every player online.
    private static int EligibleVoters(out int online) => EligibleIds(out online).Count;

    /// <summary>
    /// For example, five players online including the king and one guild-excluded player give
    /// online 5 and a set of 3.
    /// </summary>
    private static HashSet<string> EligibleIds(out int online)
    {
        string kingId = KingData.Current.KingId;
        var ids = new HashSet<string>();
        int count = 0;

        void Add(string id, string name)
        {
            count++;
            // The HashSet ignores an id seen twice, but count still rises.
            if (id != kingId && !RoKGuilds.RevoltExcluded(id, name))
                ids.Add(id);
        }

        KingRequester local = KingServer.Local();
        if (local != null)
            Add(local.Id, local.Name);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Peers without a socket, or not yet ready, are left out of both totals.
            if (peer.m_socket != null && peer.IsReady())
                Add(KingServer.NormalizeId(peer.m_socket.GetHostName()), peer.m_playerName);
        }

        online = count;
        return ids;
    }

    /// <summary>
    /// For example, 7 eligible at VotePercent 50 gives 3.5, rounded up to 4. Zero eligible still
    /// needs 1.
    /// </summary>
    private static int VotesNeeded(int eligible) => System.Math.Max(1, Mathf.CeilToInt(eligible * RealmRules.VotePercent / 100f));

    private static int OnlineVotes()
    {
        // Voters who have left, or who have since become excluded, no longer count.
        HashSet<string> eligible = EligibleIds(out _);
        int count = 0;
        foreach (string id in _voters)
        {
            if (eligible.Contains(id))
                count++;
        }
        return count;
    }

    // Returns the message key that blocks this player from initiating or voting, if any.
    private static string RevoltBlock(KingRequester q)
    {
        if (!RealmRules.RevoltEnabled)
            return "$rok_revolt_disabled";
        if (!KingData.HasKing)
            return "$rok_cmd_noking";
        if (KingData.Current.KingId == q.Id)
            return "$rok_revolt_isking";
        if (RoKGuilds.RevoltExcluded(q.Id, q.Name))
            return "$rok_guild_revolt_blocked";
        if (KingRules.MinReignSeconds - KingData.ReignSeconds > 0)
            return "$rok_revolt_protected";
        return null;
    }

    private static void StartRevolt(KingRequester q)
    {
        // Starting while a revolt is already running counts as a vote for it.
        if (_revolt)
        {
            Vote(q);
            return;
        }

        string block = RevoltBlock(q);
        // The revolt cooldown is checked only if no earlier rule already blocked.
        if (block == null && RoKTime.SecondsUntil(KingData.Current.NextRevoltTicks) > 0f)
            block = "$rok_revolt_cooldown";
        // The player minimum uses the full online count, including the king and excluded players.
        EligibleVoters(out int online);
        if (block == null && online < RealmRules.MinPlayers)
            block = "$rok_revolt_fewplayers";

        if (block != null)
        {
            // MinPlayers is passed as the message argument, which the fewplayers key uses.
            q.Message(block, RealmRules.MinPlayers.ToString());
            return;
        }

        _revolt = true;
        _voters.Clear();
        // The initiator counts as the first vote.
        _voters.Add(q.Id);
        _revoltDeadline = Time.time + RealmRules.RevoltSeconds;
        KingServer.Announce("$rok_msg_revolt_start", q.Name, KingData.Current.KingName);
        // The vote threshold may already be met (e.g. a single person on a LAN); evaluating after
        // announcing keeps the chat ordered start → success.
        EvaluateRevolt();
        // This is sent after evaluation, so the initiator's vote flag is already set.
        SendPersonal(q);
    }

    private static void Vote(KingRequester q)
    {
        if (!_revolt)
        {
            q.Message("$rok_revolt_none");
            return;
        }

        string block = RevoltBlock(q);
        if (block != null)
        {
            q.Message(block);
            return;
        }

        // Add returns false for a repeat vote, so it is not announced again but is still
        // re-evaluated.
        if (_voters.Add(q.Id))
            KingServer.Announce("$rok_msg_revolt_vote", q.Name);

        EvaluateRevolt();
        SendPersonal(q);
    }

    private static void EvaluateRevolt()
    {
        int eligible = EligibleVoters(out int online);
        int voting = OnlineVotes();
        int needed = VotesNeeded(eligible);

        if (voting >= needed)
        {
            // The name is read before EndRevolt, for the success announcement.
            string oldKing = KingData.Current.KingName;
            EndRevolt();
            KingServer.Announce("$rok_msg_revolt_success", oldKing);
            KingServer.Dethrone("$rok_dethrone_revolt", "");
            return;
        }

        // The state is broadcast only when the count or the threshold changed.
        if (voting == _sentVotes && needed == _sentNeeded)
            return;
        _sentVotes = voting;
        _sentNeeded = needed;
        BroadcastState();
    }

    private static void EndRevolt()
    {
        ResetRevolt();
        // Success and deadline failure both pass through here, so both start the revolt cooldown.
        KingData.Current.NextRevoltTicks = RoKTime.TicksIn(RealmRules.RevoltCooldownSeconds);
        KingData.Save();
        BroadcastState();
    }

    // Abandons any duel or revolt in progress without putting either on cooldown
    // and without announcing it to players. Returns true when something was actually cancelled.
    internal static bool CancelAll()
    {
        // Open fee requests count as activity, even with no duel phase set.
        bool had = _phase != DuelPhase.None || _revolt || _feeRequests.Count > 0;
        ResetDuel();
        ResetRevolt();
        _feeRequests.Clear();
        // RefreshCooldowns also resends personal data, which changes because the voter set was
        // cleared.
        if (had)
            RefreshCooldowns();
        return had;
    }

    internal static bool CancelDuel()
    {
        bool had = _phase != DuelPhase.None || _feeRequests.Count > 0;
        ResetDuel();
        _feeRequests.Clear();
        if (had)
            BroadcastState();
        return had;
    }

    internal static bool CancelRevolt()
    {
        bool had = _revolt;
        ResetRevolt();
        if (had)
            RefreshCooldowns();
        return had;
    }

    /// <summary>
    /// Broadcasts the shared state, then on a server sends personal data to each ready peer, and
    /// also to the host's own player unless the server is dedicated.
    /// </summary>
    internal static void RefreshCooldowns()
    {
        BroadcastState();
        ZNet zNet = ZNet.instance;
        if (zNet == null || !zNet.IsServer())
            return;
        foreach (ZNetPeer peer in zNet.GetPeers())
        {
            if (!peer.IsReady())
                continue;
            KingRequester requester = KingServer.FromRpc(peer.m_rpc);
            if (requester != null)
                SendPersonal(requester);
        }
        if (!zNet.IsDedicated())
        {
            KingRequester local = KingServer.Local();
            if (local != null)
                SendPersonal(local);
        }
    }

    // Server: watchdog for realms and timeouts.
    internal static void Tick()
    {
        // Runs only on the server, and only after king data has loaded.
        if (!RoKNet.IsServer || !KingData.Loaded)
            return;

        // Without a king, any duel or revolt is dropped silently.
        if (!KingData.HasKing)
        {
            if (_phase != DuelPhase.None || _revolt)
                CancelAll();
            return;
        }

        float now = Time.time;
        string kingId = KingData.Current.KingId;

        // Pending resolution order: challenger gone cancels; both in the realm activates.
        // Otherwise at the deadline, an absent challenger loses, and a present challenger wins by
        // walkover.
        if (_phase == DuelPhase.Pending)
        {
            KingRequester challenger = KingServer.FindOnline(_challengerId);
            KingRequester king = KingServer.FindOnline(kingId);
            bool kingReady = king != null && CastleState.IsInRealm(king.Position);
            bool challengerReady = challenger != null && CastleState.IsInRealm(challenger.Position);

            if (challenger == null)
            {
                KingServer.Announce("$rok_msg_duel_cancelled", _challengerName);
                EndDuel();
            }
            else if (kingReady && challengerReady)
            {
                ActivateDuel(king, challenger);
            }
            else if (now >= _duelDeadline)
            {
                if (!challengerReady)
                    EndDuelKingWins("$rok_msg_duel_challenger_absent");
                else
                    EndDuelWalkover();
            }
        }
        else if (_phase == DuelPhase.Active)
        {
            KingRequester challenger = KingServer.FindOnline(_challengerId);
            KingRequester king = KingServer.FindOnline(kingId);

            // Order settles ties: the challenger's absence is checked before the king's, a timeout
            // favours the king, and the challenger's flight is tested before the king's.
            if (challenger == null)
                EndDuelKingWins("$rok_msg_duel_king_wins");
            else if (king == null)
                EndDuelChallengerWins();
            else if (now >= _duelDeadline)
                EndDuelKingWins("$rok_msg_duel_timeout");
            else if (CheckOutside(challenger, ref _challengerOutsideSince))
                EndDuelKingWins("$rok_msg_duel_challenger_fled");
            else if (CheckOutside(king, ref _kingOutsideSince))
                EndDuelChallengerWins();
        }

        if (_revolt)
        {
            // When the deadline expires, the revolt ends as failed and still enters cooldown.
            if (now >= _revoltDeadline)
            {
                string oldKing = KingData.Current.KingName;
                EndRevolt();
                KingServer.Announce("$rok_msg_revolt_failed", oldKing);
            }
            else
            {
                // Re-evaluated on every tick because the eligible pool shifts as players join or
                // leave.
                EvaluateRevolt();
            }
        }
    }

    /// <summary>
    /// The write order is the message format, so the client must read the fields in the same order.
    /// </summary>
    private static ZPackage BuildState()
    {
        int eligible = EligibleVoters(out _);
        ZPackage pkg = new();
        pkg.Write((int)_phase);
        pkg.Write(_challengerName);
        // Clamped at zero so that a reset deadline of 0 never reports negative time.
        pkg.Write(Mathf.Max(0f, _duelDeadline - Time.time));
        pkg.Write(_challengerCharacter);
        pkg.Write(_kingCharacter);
        pkg.Write(_revolt);
        // The vote count is 0 outside a revolt, while the threshold is still computed.
        pkg.Write(_revolt ? OnlineVotes() : 0);
        pkg.Write(VotesNeeded(eligible));
        pkg.Write(Mathf.Max(0f, _revoltDeadline - Time.time));
        pkg.Write(RoKTime.SecondsUntil(KingData.Current.NextDuelTicks));
        pkg.Write(RoKTime.SecondsUntil(KingData.Current.NextRevoltTicks));
        return pkg;
    }

    internal static void BroadcastState()
    {
        ZNet zNet = ZNet.instance;
        if (zNet == null || !zNet.IsServer() || !KingData.Loaded)
            return;
        RoKNet.Broadcast(RpcState, BuildState(), RealmClient.ApplyState);
    }

    internal static void SendState(ZRpc rpc)
    {
        // BuildState reads KingData, so nothing is sent before it has loaded.
        if (!KingData.Loaded)
            return;
        rpc.Invoke(RpcState, BuildState());
    }

    // Remaining duel cooldown for this player, and whether they are among the voters.
    private static void SendPersonal(KingRequester q)
    {
        // A player with no cooldown entry reports 0.
        float cooldown = KingData.Current.DuelCooldownUntilTicks.TryGetValue(q.Id, out long until) ? RoKTime.SecondsUntil(until) : 0f;
        bool voting = _voters.Contains(q.Id);

        if (q.Rpc != null)
            q.Rpc.Invoke(RpcPersonal, cooldown, voting);
        else
            RealmClient.ApplyPersonal(cooldown, voting);
    }
}
