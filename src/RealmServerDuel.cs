/*
 * Runs the server side of a duel in which a player challenges the current king. Realm operations
 * arrive through the registered RPC or the local path, and Handle dispatches them. A challenge
 * must pass DuelBlock. If a fee is configured, it then goes through a fee round-trip keyed by a
 * per-challenger token before it enters the Pending phase. Tick promotes a pending duel to Active
 * once both sides stand in the realm. Tick and DuelDeath end it on death, timeout, absence or
 * flight. All fields are static and shared with the revolt half of this partial class. Every
 * ending goes through EndDuel, which resets the fields, sets the global cooldown, saves and
 * broadcasts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings;

/// <summary>
/// None means no duel. Pending waits up to ArrivalSeconds for both sides to reach the realm. Active
/// lasts up to DuelSeconds.
/// </summary>
internal enum DuelPhase { None, Pending, Active }

/// <summary>
/// Handle casts the first int it reads to this enum, so the member order is part of the message
/// format.
/// </summary>
internal enum RealmOp { Info, Challenge, PayFee, StartRevolt, Vote, DuelDeath }

internal static partial class RealmServer
{
    internal const string RpcOp = "RoK_RealmOp";
    internal const string RpcState = "RoK_RealmState";
    internal const string RpcPersonal = "RoK_RealmPersonal";
    internal const string RpcFee = "RoK_DuelFee";
    internal const string RpcFeeResult = "RoK_DuelFeeResult";

    /// <summary>
    /// A PayFee reply counts only if it arrives within this many seconds after its token was
    /// issued.
    /// </summary>
    private const float FeeRequestSeconds = 30f;

    private static DuelPhase _phase;
    private static string _challengerId = "";
    private static string _challengerName = "";
    private static long _challengerCharacter;
    private static long _kingCharacter;
    private static float _duelDeadline;
    /// <summary>
    /// A value of -1 means the duelist is not being timed as outside. CheckOutside stores the
    /// moment they first leave the realm.
    /// </summary>
    private static float _kingOutsideSince = -1f;
    private static float _challengerOutsideSince = -1f;
    /// <summary>
    /// Incremented for each fee request, so a reply carrying an older token no longer matches the
    /// stored entry.
    /// </summary>
    private static int _feeToken;
    /// <summary>
    /// Keyed by challenger id: token, time sent, king id at issue time, and the parsed fee items. A
    /// second challenge by the same player overwrites the first.
    /// </summary>
    private static readonly Dictionary<string, (int token, float sent, string king, List<KeyValuePair<string, int>> items)> _feeRequests = new();

    internal static bool DuelActive => _phase == DuelPhase.Active;
    internal static DuelPhase Phase => _phase;
    internal static string ChallengerName => _challengerName;
    internal static bool RevoltActive => _revolt;

    /// <summary>
    /// Senders that FromRpc cannot resolve are dropped without a reply.
    /// </summary>
    internal static void Register(ZRpc rpc)
    {
        rpc.Register<ZPackage>(RpcOp, (r, pkg) =>
        {
            KingRequester requester = KingServer.FromRpc(r);
            if (requester != null)
                Handle(requester, pkg);
        });
    }

    /// <summary>
    /// The host or single-player path, fed into the same Handle as remote requests.
    /// </summary>
    internal static void HandleLocal(ZPackage pkg)
    {
        KingRequester requester = KingServer.Local();
        if (requester != null)
            Handle(requester, pkg);
    }

    /// <summary>
    /// Unlike EndDuel, this writes no cooldown and does not save or broadcast.
    /// </summary>
    internal static void Reset()
    {
        ResetDuel();
        ResetRevolt();
        _feeRequests.Clear();
    }

    /// <summary>
    /// The outside timers are left as they are here; StartChallenge and ActivateDuel set them back
    /// to -1.
    /// </summary>
    private static void ResetDuel()
    {
        _phase = DuelPhase.None;
        _challengerId = "";
        _challengerName = "";
        _challengerCharacter = 0;
        _kingCharacter = 0;
        _duelDeadline = 0f;
    }

    private static void ResetRevolt()
    {
        _revolt = false;
        _voters.Clear();
        _sentVotes = -1;
        _sentNeeded = -1;
        _revoltDeadline = 0f;
    }

    /// <summary>
    /// Every operation carries an int argument that is read even when unused; only PayFee uses it,
    /// as its token. Unknown op values match no case and are ignored.
    /// </summary>
    private static void Handle(KingRequester requester, ZPackage pkg)
    {
        var op = (RealmOp)pkg.ReadInt();
        int arg = pkg.ReadInt();
        switch (op)
        {
            case RealmOp.Info:
                SendPersonal(requester);
                break;
            case RealmOp.Challenge:
                Challenge(requester);
                break;
            case RealmOp.PayFee:
                PayFee(requester, arg);
                break;
            case RealmOp.StartRevolt:
                StartRevolt(requester);
                break;
            case RealmOp.Vote:
                Vote(requester);
                break;
            case RealmOp.DuelDeath:
                DuelDeath(requester);
                break;
        }
    }

    // Returns the message key if a duel cannot be challenged now, otherwise null.
    private static string DuelBlock(KingRequester q)
    {
        // The checks run in order and the first failure wins. For example, a king challenging
        // himself gets the isking key even while another duel is busy.
        if (!RealmRules.DuelEnabled)
            return "$rok_duel_disabled";
        if (!KingData.HasKing)
            return "$rok_cmd_noking";
        if (KingData.Current.KingId == q.Id)
            return "$rok_duel_isking";
        if (RoKGuilds.ChallengeBlocked(q))
            return "$rok_guild_duel_blocked";
        if (_phase != DuelPhase.None)
            return "$rok_duel_busy";
        if (KingServer.FindOnline(KingData.Current.KingId) == null)
            return "$rok_duel_kingoffline";
        if (!CastleState.HasCastle)
            return "$rok_duel_nocastle";
        // For example, with MinReignSeconds 600 and a reign of 400 seconds, 200 > 0 gives the
        // protected key.
        if (KingRules.MinReignSeconds - KingData.ReignSeconds > 0)
            return "$rok_duel_protected";
        if (RoKTime.SecondsUntil(KingData.Current.NextDuelTicks) > 0f)
            return "$rok_duel_globalcooldown";
        // This per-player cooldown is written when this player loses a duel.
        if (KingData.Current.DuelCooldownUntilTicks.TryGetValue(q.Id, out long until) && RoKTime.SecondsUntil(until) > 0f)
            return "$rok_duel_cooldown";
        return null;
    }

    private static void Challenge(KingRequester q)
    {
        string block = DuelBlock(q);
        if (block != null)
        {
            q.Message(block);
            return;
        }

        // With no fee configured, the challenge starts immediately without a token.
        if (RealmRules.DuelFee.Count == 0)
        {
            StartChallenge(q);
            return;
        }

        string feeText = RealmRules.CE_Duel_Fee.Value;
        // For example, if a player challenges twice, the stored token becomes 2, and a late reply
        // carrying 1 fails the match in PayFee.
        int token = ++_feeToken;
        // The king is recorded so that a payment arriving after the throne changed hands is
        // refused.
        _feeRequests[q.Id] = (token, Time.time, KingData.Current.KingId, KingUpkeep.ParseCost(feeText));
        // A null Rpc marks the local player, whose client side is called in-process instead of
        // over the network.
        if (q.Rpc != null)
            q.Rpc.Invoke(RpcFee, token, feeText);
        else
            RealmClient.PayFee(token, feeText);
    }

    // The challenger has paid the fee from his own inventory.
    private static void PayFee(KingRequester q, int token)
    {
        // A matching token is removed whatever the outcome, so each token can succeed at most
        // once.
        bool matches = _feeRequests.TryGetValue(q.Id, out var pending) && pending.token == token;
        if (matches)
            _feeRequests.Remove(q.Id);
        // The fee is taken from the challenger's inventory before this
        // message is sent, so the world state must be rechecked
        // here. A timed-out or answered token cannot later collect the fee.
        string block = DuelBlock(q);
        // For example, a reply arriving 31 seconds after the request fails against the 30-second
        // window even if every rule still passes.
        bool ok = matches
            && Time.time - pending.sent <= FeeRequestSeconds
            && pending.king == KingData.Current.KingId
            && block == null
            && TaxVault.EnsureLoaded();
        if (ok)
        {
            StartChallenge(q);
            // StartChallenge returns without changes when the king is offline. Checking the phase
            // and challenger confirms the duel really started before the fee is credited.
            ok = _phase == DuelPhase.Pending && _challengerId == q.Id;
            if (ok)
            {
                // Only on success are the parsed fee items added to the tax vault.
                foreach (var cost in pending.items)
                    TaxVault.Add(cost.Key, cost.Value);
            }
        }

        // The result is always sent with its token, so the client can tell which request it
        // answers.
        if (q.Rpc != null)
            q.Rpc.Invoke(RpcFeeResult, token, ok);
        else
            RealmClient.FeeResult(token, ok);

        // The block message is shown only when a rule failed; a stale or unmatched token is
        // reported through the result alone.
        if (!ok && block != null)
            q.Message(block);
    }

    private static void StartChallenge(KingRequester q)
    {
        KingRequester king = KingServer.FindOnline(KingData.Current.KingId);
        if (king == null)
            return;

        _phase = DuelPhase.Pending;
        _challengerId = q.Id;
        _challengerName = q.Name;
        // For example, with ArrivalSeconds 120 at Time.time 1000, both sides must be in the realm
        // by 1120.
        _duelDeadline = Time.time + RealmRules.ArrivalSeconds;
        _kingOutsideSince = -1f;
        _challengerOutsideSince = -1f;

        // The "0" format rounds to whole seconds for the message text.
        string seconds = RealmRules.ArrivalSeconds.ToString("0");
        RoKMessages.Send(king.Rpc, MessageHud.MessageType.Center,
            "$rok_duel_summoned", q.Name, seconds);
        KingServer.Announce("$rok_msg_duel_challenge", q.Name, KingData.Current.KingName, seconds);
        BroadcastState();
    }

    private static void ActivateDuel(KingRequester king, KingRequester challenger)
    {
        _phase = DuelPhase.Active;
        // The same deadline field is reused, now as the end of the duel itself.
        _duelDeadline = Time.time + RealmRules.DuelSeconds;
        // Character ids are captured only at activation and are sent to clients in the state
        // package.
        _kingCharacter = king.CharacterId;
        _challengerCharacter = challenger.CharacterId;
        _kingOutsideSince = -1f;
        _challengerOutsideSince = -1f;
        KingServer.Announce("$rok_msg_duel_start",
            KingData.Current.KingName, _challengerName,
            Mathf.CeilToInt(RealmRules.DuelSeconds / 60f).ToString());
        BroadcastState();
    }

    // Returns true once the duelist has been out for the full grace period.
    // Returning to the castle in time resets the count.
    private static bool CheckOutside(KingRequester duelist, ref float since)
    {
        float now = Time.time;
        // Being back inside clears the timer, and "back" is announced only if the duelist had been
        // counted as outside.
        if (CastleState.IsInRealm(duelist.Position))
        {
            if (since >= 0f)
            {
                since = -1f;
                KingServer.Announce("$rok_msg_duel_back", duelist.Name);
            }
            return false;
        }

        if (since < 0f)
            since = now;
        // For example, with OutOfAreaSeconds 10, leaving at 100 and a check at 104, left is 6 and
        // "6" is announced. This repeats on every call while the duelist stays outside.
        float left = RealmRules.OutOfAreaSeconds - (now - since);
        if (left <= 0f)
            return true;
        KingServer.Announce("$rok_msg_duel_outside",
            duelist.Name, Mathf.CeilToInt(left).ToString());
        return false;
    }

    private static void DuelDeath(KingRequester q)
    {
        // Deaths outside an active duel, or of anyone other than the two duelists, are ignored.
        if (_phase != DuelPhase.Active) return;
        if (q.Id == _challengerId)
            EndDuelKingWins("$rok_msg_duel_king_wins");
        else if (q.Id == KingData.Current.KingId)
            EndDuelChallengerWins();
    }

    private static void EndDuelWalkover()
    {
        // The name is captured before EndDuel clears the challenger fields.
        string name = _challengerName;
        RoKGuilds.Progress(_challengerId, _challengerName, "RoK Usurpers");
        EndDuel();
        KingServer.Announce("$rok_msg_duel_walkover", KingData.Current.KingName, name);
        // A walkover means the challenger arrived but the king did not; Dethrone is then called
        // with the challenger's name.
        KingServer.Dethrone("$rok_dethrone_walkover", name);
    }

    private static void EndDuelKingWins(string message)
    {
        // Both values are read before EndDuel resets them.
        string loserId = _challengerId;
        string loserName = _challengerName;

        // A successful defence counts for the Defenders.
        RoKGuilds.Progress(RoKGuilds.ServerGuildId, "RoK Defenders", 1f);

        EndDuel();
        // Loser cooldown persists: it is a punishment against re-challenging.
        KingData.Current.DuelCooldownUntilTicks[loserId] =
            RoKTime.TicksIn(RealmRules.LoserCooldownSeconds);
        KingData.Save();
        KingServer.Announce(message, KingData.Current.KingName, loserName);
    }

    private static void EndDuelChallengerWins()
    {
        string winnerName = _challengerName;
        RoKGuilds.Progress(_challengerId, _challengerName, "RoK Usurpers");
        EndDuel();
        KingServer.Announce("$rok_msg_duel_challenger_wins", winnerName, KingData.Current.KingName);
        KingServer.Dethrone("$rok_dethrone_duel", winnerName);
    }

    private static void EndDuel()
    {
        // The closing sound goes only to duelists who are still online.
        KingRequester king = KingServer.FindOnline(KingData.Current.KingId);
        KingRequester challenger = KingServer.FindOnline(_challengerId);
        if (king != null)
            RoKAudio.Send(king.Rpc, "sfx_king_finish_duel");
        if (challenger != null)
            RoKAudio.Send(challenger.Rpc, "sfx_king_finish_duel");

        ResetDuel();
        // The global cooldown then blocks every challenger in DuelBlock until it runs out.
        KingData.Current.NextDuelTicks = RoKTime.TicksIn(RealmRules.GlobalDuelCooldownSeconds);
        KingData.Save();
        BroadcastState();
    }
}
