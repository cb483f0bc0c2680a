/*
 * Puts a seat on the throne that lets a player claim the crown, and keeps its labels showing the
 * current king and guild. Each throne adds itself to a shared static list when it wakes and
 * removes itself when destroyed. Through that list, IsThroneSeat can recognise any throne's seat
 * point, and RefreshAll can rewrite every label from KingClient state. Hover text shows the crown
 * status, then a too-far notice or a key prompt. Interact seats the local player, and only someone
 * who is not already king sends a claim request.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    ///     The throne piece. Sitting on it claims the crown for anyone who is not
    ///     already king; its labels show the current king and guild.
    /// </summary>
    public class KingThrone : MonoBehaviour, Hoverable, Interactable
    {
        internal const string ThroneChild = "Trono";
        const string AttachChild = "attachpoint";
        /// <summary>
        /// Measured from the seat point with a strict less-than, so a player exactly 2.0 m away
        /// counts as too far.
        /// </summary>
        const float UseDistance = 2.0f;
        const float LabelHeight = 0.5f;

        /// <summary>
        /// Shared by every throne instance so the static helpers can reach all live thrones.
        /// </summary>
        static readonly List<KingThrone> _all = new List<KingThrone>();
        static readonly Vector3 DetachOffset = new Vector3(0f, 0.5f, 1.2f);

        Transform _attach;
        readonly List<TextMeshPro> _labels = new List<TextMeshPro>();

        void Awake()
        {
            _all.Add(this);
            // Falls back to the throne's own transform when it has no "attachpoint" child, so
            // seating and distance checks still have a point.
            _attach = transform.Find(AttachChild) ?? transform;
            CreateLabels();
            // Fills the label at once so a new throne doesn't stay blank until the next
            // RefreshAll.
            Refresh();
        }
        void OnDestroy() { _all.Remove(this); }

        /// <summary>
        /// Compares by reference, so it returns true only for the exact seat transform of a
        /// registered throne.
        /// </summary>
        internal static bool IsThroneSeat(Transform point)
        {
            if (point == null) return false;
            foreach (KingThrone throne in _all)
            {
                if (throne._attach == point) return true;
            }
            return false;
        }

        internal static void RefreshAll()
        {
            foreach (KingThrone throne in _all) throne.Refresh();
        }

        void CreateLabels()
        {
            // A null result is not stored, which makes Refresh return early for a throne without a
            // label.
            TextMeshPro label = RoKLabel.Create(transform, "KingLabel", LabelHeight, "Label_Trono");
            if (label != null) _labels.Add(label);
        }

        void Refresh()
        {
            if (_labels.Count == 0) return;
            string text;
            if (!KingClient.HasKing) text = RoKMessages.Localize("$rok_throne_vacant");
            else
            {
                text = RoKMessages.Localize("$rok_throne_label_king", KingClient.KingName);
                if (KingClient.KingGuildName.Length > 0)
                    text += "\n<size=70%>[" + KingClient.KingGuildName + "]</size>";
            }
            foreach (TextMeshPro label in _labels) label.text = text;
        }

        bool InUseDistance(Humanoid human)
        {
            return Vector3.Distance(human.transform.position, _attach.position) < UseDistance;
        }

        /// <summary>
        /// Any player within 0.05 m of the seat point counts as already sitting there.
        /// </summary>
        bool IsOccupied() { return Player.GetClosestPlayer(_attach.position, 0.05f) != null; }

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "";
            // No hover text while the player is attached to something or a claim is still in
            // flight.
            if (player.IsAttached() || KingClient.Claiming) return "";

            string status = KingClient.HasKing
                ? RoKMessages.Localize("$rok_throne_hover_king", KingClient.KingName)
                : RoKMessages.Localize("$rok_throne_vacant");
            if (KingClient.HasKing && KingClient.KingGuildName.Length > 0)
                status += "\n" + RoKMessages.Localize("$rok_guild_king_line", KingClient.KingGuildName);

            // Out of range, only the status and a grey notice are shown, with no key prompt.
            if (!InUseDistance(player))
                return Localization.instance.Localize(status + "\n<color=#888888>$piece_toofar</color>");
            string action = KingClient.IsLocalKing ? "$piece_use" : "$rok_throne_claim";
            return Localization.instance.Localize(status +
                "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        public string GetHoverName() { return Localization.instance.Localize("$rok_throne"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = Player.m_localPlayer;
            if (player == null || user != player) return false;
            if (!InUseDistance(player) || player.IsAttached() || IsOccupied()) return false;

            // The player is seated first. The current king can sit without sending a new claim.
            // DetachOffset sets where the player is placed on leaving.
            player.AttachStart(_attach, null, false, false, false, "attach_chair", DetachOffset);
            if (!KingClient.IsLocalKing) KingClient.RequestClaim();
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
