/*
 * Behaviour for the throne treasury chest. It keeps a floating label naming the reigning king, or
 * saying there is none. Its hover text depends, in order, on whether there is a king, whether
 * TreasuryMenu.CanUse allows the local player, and distance. Interacting opens TreasuryMenu. Live
 * chests are kept in a static list, so RefreshAll can update every label when the king changes.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// The throne treasury chest. Its visible child is named TesouroReal.
    /// </summary>
    public class TreasuryChest : MonoBehaviour, Hoverable, Interactable
    {
        internal const string ChestChild = "TesouroReal";
        /// <summary>
        /// Compared against the distance RoKPhysics.DistanceTo gives from the chest's colliders to
        /// the player.
        /// </summary>
        private const float UseDistance = 2.5f;

        private const float LabelHeight = 0.5f;

        /// <summary>
        /// Filled in Awake, including colliders on inactive children.
        /// </summary>
        private UnityEngine.Collider[] _colliders = new UnityEngine.Collider[0];
        /// <summary>
        /// Registry of live chests: added in Awake, removed in OnDestroy.
        /// </summary>
        private static readonly List<TreasuryChest> _all = new List<TreasuryChest>();

        private TMPro.TextMeshPro _label;

        private void Awake()
        {
            _colliders = GetComponentsInChildren<UnityEngine.Collider>(true);

            _label = RoKLabel.Create(transform, "TreasuryLabel", LabelHeight, "Label_Tesouro");

            _all.Add(this);
            Refresh();
        }

        private void OnDestroy()
        {
            _all.Remove(this);
        }

        internal static void RefreshAll()
        {
            foreach (TreasuryChest chest in _all)
                chest.Refresh();
        }

        private void Refresh()
        {
            // Without a label there is nothing to update.
            if (_label == null) return;

            string sub = KingClient.HasKing
                ? RoKMessages.Localize("$rok_treasury_reign_king", KingClient.KingName)
                : RoKMessages.Localize("$rok_treasury_noking");
            // The king line is drawn at 70% size with TextMeshPro rich text.
            _label.text = RoKMessages.Localize("$rok_treasury") + "\n<size=70%>" + sub + "</size>";
        }

        internal float DistanceTo(Vector3 point)
        {
            return RoKPhysics.DistanceTo(transform, _colliders, point);
        }

        private bool InUseDistance(Humanoid human) =>
            DistanceTo(human.transform.position) < UseDistance;

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "";
            // The earlier cases win: no king, then no permission, then too far. A usable chest
            // also shows the guild officer line to anyone who is not the king.
            if (!KingClient.HasKing)
                return RoKMessages.Localize("$rok_treasury\n$rok_treasury_noking");
            if (!TreasuryMenu.CanUse)
                return RoKMessages.Localize("$rok_treasury_hover_other", KingClient.KingName, TaxRules.LocalPercentText);
            if (!InUseDistance(player))
                return RoKMessages.Localize("$rok_treasury\n<color=#888888>$piece_toofar</color>");
            string hover = RoKMessages.Localize("[<color=yellow><b>$KEY_Use</b></color>] $rok_treasury");
            return KingClient.IsLocalKing
                ? hover
                : hover + "\n" + RoKMessages.Muted(RoKMessages.Localize("$rok_guild_treasury_officer", KingClient.KingGuildName));
        }

        public string GetHoverName() => RoKMessages.Localize("$rok_treasury");

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key is ignored, so the menu opens only on a press.
            if (hold) return false;
            Player player = Player.m_localPlayer;
            // Only the local player, within use distance, can open the chest.
            if (player == null || !ReferenceEquals(user, player) || !InUseDistance(player))
                return false;
            if (!TreasuryMenu.CanUse)
            {
                RoKMessages.Show(MessageHud.MessageType.Center, "$rok_treasury_onlyking");
                return false;
            }

            TreasuryMenu.Open(this);
            return true;
        }

        /// <summary>
        /// The chest accepts no items.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
