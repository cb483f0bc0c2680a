/*
 * Mirrors the king state the server sends and tracks the local player's throne claim. ApplyState
 * turns the server's remaining and elapsed seconds into anchors on the local Time.time clock.
 * Protection and reign length therefore keep counting without new packages. It then asks the
 * dependent objects and menus to refresh.
 */
using UnityEngine;

namespace ReignOfKings
{
    internal static class KingClient
    {
        /// <summary>
        /// Stored as points on the local Time.time clock, not as durations.
        /// </summary>
        private static float _protectedUntil;
        private static float _reignStart;
        private static float _claimStart;
        private static float _claimDuration;

        internal static bool HasKing { get; private set; }

        internal static string KingName { get; private set; } = "";

        internal static string KingId { get; private set; } = "";

        internal static int KingGuildId { get; private set; }

        internal static string KingGuildName { get; private set; } = "";

        internal static float TaxPercent { get; private set; }

        internal static bool Claiming { get; private set; }

        internal static bool IsLocalKing
        {
            // The local player is the king when their platform user id text matches the stored
            // KingId.
            get => HasKing && Player.m_localPlayer != null && LocalUserId == KingId;
        }

        internal static bool PvPForced =>
            Player.m_localPlayer != null && RealmClient.LocalInDuel;

        internal static string LocalUserId =>
            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();

        internal static float ReignSeconds => HasKing ? (Time.time - _reignStart) : 0f;

        internal static float ProtectionSeconds => HasKing ? Mathf.Max(0f, _protectedUntil - Time.time) : 0f;

        internal static void Reset()
        {
            HasKing = false;
            KingName = "";
            KingId = "";
            KingGuildId = 0;
            KingGuildName = "";
            TaxPercent = 0f;
            Claiming = false;
            _claimDuration = 0f;
            _protectedUntil = 0f;
        }

        /// <summary>
        /// Fields must be read in the order KingNetwork.BuildState writes them. For example, 120 s
        /// of protection left arriving at Time.time 500 sets _protectedUntil to 620.
        /// ProtectionSeconds then reads 60 at time 560 and 0 from 620 on.
        /// </summary>
        internal static void ApplyState(ZPackage pkg)
        {
            HasKing = pkg.ReadBool();
            KingName = pkg.ReadString();
            KingId = pkg.ReadString();
            _protectedUntil = Time.time + pkg.ReadSingle();
            TaxPercent = pkg.ReadSingle();
            _reignStart = Time.time - pkg.ReadSingle();
            KingGuildId = pkg.ReadInt();
            KingGuildName = pkg.ReadString();
            KingThrone.RefreshAll();
            DuelStone.RefreshAll();
            TreasuryChest.RefreshAll();
            TaxStatus.Refresh();
            KingPerks.RefreshMajesty();
            TreasuryMenu.Refresh();
        }

        /// <summary>
        /// RequestClaim sets Claiming before the server answers, but the duration stays 0 until
        /// OnClaimStarted. This is therefore true only once the server has confirmed the claim.
        /// </summary>
        internal static bool ClaimAccepted => Claiming && _claimDuration > 0f;

        /// <summary>
        /// For example, a 10 s claim started 4 s ago gives 0.4, and the value stops at 1 once the
        /// time is up.
        /// </summary>
        internal static float ClaimProgress =>
            (_claimDuration > 0f) ? Mathf.Clamp01((Time.time - _claimStart) / _claimDuration) : 0f;

        internal static void OnClaimStarted(float seconds)
        {
            Claiming = true;
            _claimStart = Time.time;
            _claimDuration = seconds;
            RoKMessages.Show(MessageHud.MessageType.TopLeft, "$rok_claim_started", seconds.ToString("0"));
        }

        internal static void OnClaimEnded()
        {
            Claiming = false;
            _claimDuration = 0f;
        }

        internal static void RequestClaim()
        {
            Claiming = true;
            KingNetwork.SendToServer("RoK_Claim");
        }

        internal static void CancelClaim()
        {
            // Returns early when no claim is active, so repeated triggers from detaching, damage
            // and death send no extra cancel requests.
            if (!Claiming)
                return;
            Claiming = false;
            _claimDuration = 0f;
            KingNetwork.SendToServer("RoK_ClaimCancel");
        }
    }
}
