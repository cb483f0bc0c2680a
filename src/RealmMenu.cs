/*
 * Runs the realm window. It builds the window on first open, fills one tab at a time from
 * client-side king, realm, treasury, decree, hunt and chronicle state, and sends requests to the
 * server when opened and when buttons are pressed. CheckClose has to be called each frame while
 * the window is open. It closes the window on death, Escape or a reappearing inventory, and once a
 * second either rebuilds the current tab or only updates its live lines. StateKey makes that
 * choice: if the layout-affecting inputs differ from the key saved at the last Refresh, the tab is
 * rebuilt; otherwise only the AddLive lines re-read their text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ReignOfKings
{
    // The realm window: tabs for the realm, taxes, the revolt and the chronicle.
    internal static class RealmMenu
    {
        /// <summary>
        /// Interval, in seconds, between the checks in CheckClose that either rebuild the tab or
        /// update its live lines.
        /// </summary>
        private const float RefreshSeconds = 1f;
        /// <summary>
        /// Grace period after opening. Open hides the inventory, and an inventory still visible
        /// within these frames does not close the window.
        /// </summary>
        private const int InventoryHideFrames = 5;

        private static RoKWindow _window;
        private static Tab _tab = Tab.Realm;
        private static bool _open;
        /// <summary>
        /// ClosedThisFrame compares this frame number with the current frame, so callers can tell
        /// that the window closed during this frame.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Frame in which Open ran; CheckClose starts the inventory grace period from it.
        /// </summary>
        private static int _openedFrame = -1;
        private static float _nextRefresh;
        /// <summary>
        /// The StateKey value saved by the last Refresh, which CheckClose compares against a fresh
        /// key.
        /// </summary>
        private static string _stateKey = "";

        // Build-affecting inputs only; live countdowns come from AddLive instead.
        private static string StateKey()
        {
            // Countdowns enter the key only as "above zero", so a ticking timer does not force a
            // rebuild but one that reaches zero does. For example, protection going from 12 to 0
            // seconds flips that field from True to False.
            bool blessing = TreasuryClient.TryGetActiveBonus(out string blessingId, out _);
            return _tab + "|" + KingClient.HasKing + "|" + KingClient.KingId + "|"
                + RealmClient.Phase + "|" + RealmClient.RevoltActive + "|" + RealmClient.Voted + "|"
                + (KingClient.ProtectionSeconds > 0f) + "|" + (RealmClient.NextRevoltSeconds > 0f) + "|"
                + (blessing ? blessingId : "") + "|" + KingClient.KingGuildId + "|"
                + RoKGuilds.LocalInKingGuild + "|" + (RealmClient.NextDuelSeconds > 0f) + "|"
                + (RealmClient.MyDuelCooldownSeconds > 0f) + "|" + KingClient.TaxPercent
                + "|" + HuntClient.Active + HuntClient.Found + "|" + DecreeClient.StateKey();
        }

        /// <summary>
        /// Requires the flag, the window object, its root and the window's own visible state, so a
        /// destroyed root counts as closed.
        /// </summary>
        internal static bool IsOpen => _open && _window != null
            && _window.Root != null && _window.Visible;

        internal static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        private enum Tab { Realm, Tax, Revolt, Chronicle }

        // Built lazily on first open: prefab textures are not loaded at plugin Awake.
        private static bool EnsureBuilt()
        {
            // Builds again if the window object is missing or its root has been destroyed.
            if (_window != null && _window.Root != null) return true;
            // Tab captions must follow the order of the Tab enum, because the callback casts the
            // clicked index straight to Tab and Refresh indexes Tabs by enum value.
            _window = RoKWindow.Create("RoK_RealmMenu", RoKUi.L("$rok_realm"), new[]
            {
                RoKUi.L("$rok_realm_tab_realm"), RoKUi.L("$rok_realm_tab_tax"),
                RoKUi.L("$rok_realm_tab_dethrone"), RoKUi.L("$rok_chronicle_tab")
            }, i => SelectTab((Tab)i), Close);
            // If creation fails, Open returns without showing anything.
            return _window != null;
        }

        internal static void Open()
        {
            if (!EnsureBuilt()) return;
            TreasuryMenu.Close();
            // Only one native window may be open at a time.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            // Moving the root to the end of its siblings draws it above them.
            _window.Root.transform.SetAsLastSibling();
            _open = true;
            // CheckClose measures the inventory grace period from this frame.
            _openedFrame = Time.frameCount;
            _window.Root.SetActive(true);
            // Refresh comes after the flag is set and the root is activated, because it returns
            // early unless IsOpen holds.
            Refresh();
            // Ask the server for fresh realm info.
            RealmClient.Request(RealmOp.Info);
            // Build first from the cache, then request fresh entries.
            if (_tab == Tab.Chronicle) ChronicleClient.Request();
        }

        internal static void Close()
        {
            // The closing frame is recorded only if the window was open, so extra Close calls do
            // not mark a frame.
            if (_open) _closedFrame = Time.frameCount;
            _open = false;
            // Before the window is built, only the flag changes.
            if (_window != null && _window.Root != null) _window.Root.SetActive(false);
        }

        // Closes on player death, Esc or when the inventory has opened above;
        // otherwise refreshes the display once a second.
        internal static void CheckClose()
        {
            if (!IsOpen) return;
            // While a popup is showing, the window neither closes nor refreshes, so Escape pressed
            // on the popup does not also close the window.
            if (UnifiedPopup.IsVisible()) return;
            Player player = Player.m_localPlayer;
            // The inventory closes the window only after the grace period: opened at frame 100, a
            // visible inventory closes it from frame 106 on, since 106 - 100 > 5.
            bool closing = player == null || player.IsDead() || ZInput.GetKeyDown(KeyCode.Escape)
                || (InventoryGui.IsVisible() && Time.frameCount - _openedFrame > InventoryHideFrames);
            if (closing)
            {
                Close();
                return;
            }
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + RefreshSeconds;
            // A changed key rebuilds the whole tab; otherwise UpdateLive only re-reads the live
            // lines.
            if (StateKey() != _stateKey) Refresh(); else _window.UpdateLive();
        }

        private static void SelectTab(Tab tab)
        {
            _tab = tab;
            // The chronicle fetch is requested, and the tab is built at once from the entries
            // already cached.
            if (tab == Tab.Chronicle) ChronicleClient.Request();
            Refresh();
        }

        internal static void Refresh()
        {
            if (!IsOpen) return;
            // If the chronicle is disabled, a selected chronicle tab falls back to the realm tab,
            // and its tab button is hidden.
            if (!ChronicleRules.Enabled && _tab == Tab.Chronicle) _tab = Tab.Realm;
            _window.Tabs[(int)Tab.Chronicle].gameObject.SetActive(ChronicleRules.Enabled);
            // Pushing the timer forward here keeps CheckClose from refreshing again right after
            // this rebuild.
            _nextRefresh = Time.time + RefreshSeconds;
            _window.Clear((int)_tab);
            // The key is stored before building, so the next CheckClose compares against the state
            // this build used.
            _stateKey = StateKey();
            switch (_tab)
            {
                case Tab.Realm: BuildRealmTab(_window.Content); break;
                case Tab.Tax: BuildTaxTab(_window.Content); break;
                case Tab.Revolt: BuildRevoltTab(_window.Content); break;
                case Tab.Chronicle: ChronicleView.Build(_window.Content); break;
            }
            // Sizes the scroll area after all rows have been added.
            _window.FitScroll();
        }

        // Tax tab: the current rate and the list of taxed items.
        private static void BuildTaxTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_tab_tax"));
            // With no king, only the rate lines are replaced; the explanation and the item list
            // still follow.
            if (!KingClient.HasKing)
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_realm_tax_noking"));
            }
            else
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_treasury_tax_current",
                    TaxRules.Percent.ToString("0"), TaxRules.MaxPercent.ToString("0")));
                if (RoKGuilds.LocalInKingGuild)
                    RoKUi.AddLine(content, RoKUi.L("$rok_guild_tax_line", TaxRules.LocalPercentText));
            }
            RoKUi.AddParagraph(content, RoKUi.L("$rok_realm_tax_info"), 64f);
            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_tax_items"));
            IReadOnlyList<string> items = TaxRules.Items;
            // An empty list shows one placeholder line instead of icons.
            if (items.Count == 0)
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_realm_tax_none"));
                return;
            }
            foreach (string item in items) RoKUi.AddIconLine(content, RoKUi.ItemIcon(item), RoKUi.ItemName(item), 30f);
        }

        // Throne, blessing, decrees and the active hunt; duel and revolt have
        // their own tab.
        private static void BuildRealmTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_tab_realm"));
            // With no king, the blessing, decree and hunt sections are still shown; only the reign
            // lines are left out.
            if (!KingClient.HasKing)
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_treasury_noking"));
                RoKUi.AddParagraph(content, RoKUi.L("$rok_realm_noking_info"), 60f);
                BuildBlessingSection(content);
                BuildDecreeSection(content);
                BuildHuntSection(content);
                return;
            }
            RoKUi.AddLine(content, RoKUi.L("$rok_treasury_reign_king", KingClient.KingName));
            RoKUi.AddGuildLine(content);
            // Live lines run their lambda again on every UpdateLive, so reign time and protection
            // count down without a rebuild.
            _window.AddLive(content, () => RoKUi.L("$rok_treasury_reign_time",
                RoKUi.Minutes(KingClient.ReignSeconds)));
            _window.AddLive(content, () => KingClient.ProtectionSeconds > 0f
                ? RoKUi.L("$rok_realm_king_protected", RoKUi.Minutes(KingClient.ProtectionSeconds))
                : RoKUi.L("$rok_realm_king_unprotected"));
            RoKUi.AddLine(content, RoKUi.L("$rok_treasury_tax_current",
                TaxRules.Percent.ToString("0"), TaxRules.MaxPercent.ToString("0")));
            if (RoKGuilds.LocalInKingGuild)
                RoKUi.AddLine(content, RoKUi.L("$rok_guild_tax_line", TaxRules.LocalPercentText));
            BuildBlessingSection(content);
            BuildDecreeSection(content);
            BuildHuntSection(content);
        }

        // The active treasury blessing with its remaining time.
        private static void BuildBlessingSection(RectTransform content)
        {
            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_tab_blessings"));
            // The lambda checks the bonus again on every update, so the text switches to the
            // no-bonus line as soon as the blessing ends.
            _window.AddLive(content, () =>
            {
                return TreasuryClient.TryGetActiveBonus(out string id, out float seconds)
                    ? RoKUi.L("$rok_status_bonus", RoKUi.L(TreasuryBlessings.EffectDisplayName(id)),
                        RoKUi.Minutes(seconds))
                    : RoKUi.L("$rok_realm_nobonus");
            });
        }

        // Active timed decrees and the active drop decree, each with its
        // remaining time.
        private static void BuildDecreeSection(RectTransform content)
        {
            // The set of active decrees is fixed at build time; a decree that starts or ends
            // appears only after a rebuild.
            var timed = new List<TimedDecree>();
            foreach (TimedDecree decree in DecreeRules.Timed)
                if (DecreeClient.Active(decree)) timed.Add(decree);
            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_decrees"));
            if (!DecreeClient.DropActive && timed.Count == 0)
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_decree_none"));
                return;
            }
            // Each lambda captures its own decree, because foreach declares a new variable for
            // each pass.
            foreach (TimedDecree decree in timed)
                _window.AddLive(content, () => DecreeClient.ActiveName(decree) + ": "
                    + RoKUi.L("$rok_decree_status", RoKUi.Minutes(DecreeClient.Seconds(decree))));
            if (DecreeClient.DropActive)
                _window.AddLive(content, () => DecreeClient.DropName + ": "
                    + RoKUi.L("$rok_decree_status", RoKUi.Minutes(DecreeClient.DropSeconds)));
        }

        // Hunt status, once active.
        private static void BuildHuntSection(RectTransform content)
        {
            // Active and Found are part of StateKey, so the section appears, disappears and
            // changes its found line through rebuilds.
            if (!HuntClient.Active) return;
            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_hunt_header"));
            RoKUi.AddLine(content, RoKUi.L("$rok_hunt_status_prize", HuntClient.Prize));
            RoKUi.AddLine(content, RoKUi.L("$rok_hunt_status_biome", RoKUi.L(HuntClient.Biome)));
            _window.AddLive(content, () => RoKUi.L("$rok_hunt_status_time",
                RoKUi.Minutes(HuntClient.RemainingSeconds)));
            RoKUi.AddLine(content, HuntClient.Found
                ? RoKUi.L("$rok_hunt_status_found", HuntClient.Finder)
                : RoKUi.L("$rok_hunt_status_searching"));
            RoKUi.AddParagraph(content, RoKUi.L("$rok_hunt_realm_info"), 40f);
        }

        // Duel status line, live: pending, active or no duel.
        private static string DuelStatus()
        {
            // A pending duel shows whole seconds left and an active duel shows minutes; any other
            // phase gives the no-duel line.
            if (RealmClient.Phase == DuelPhase.Pending)
                return RoKUi.L("$rok_duel_status_pending", RealmClient.ChallengerName,
                    KingClient.KingName, RealmClient.DuelSecondsLeft.ToString("0"));
            if (RealmClient.Phase == DuelPhase.Active)
                return RoKUi.L("$rok_duel_status_active", KingClient.KingName,
                    RealmClient.ChallengerName, RoKUi.Minutes(RealmClient.DuelSecondsLeft));
            return RoKUi.L("$rok_realm_duel_none");
        }

        // The duel: status, explanation, and the challenger's button.
        private static void BuildDuelSection(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_tab_duel"));
            _window.AddLive(content, DuelStatus);
            RoKUi.AddParagraph(content, RoKUi.L("$rok_realm_duel_info"), 50f);
            // The local king is always blocked. For anyone else, DuelStone.Status supplies the
            // blocking text, and a null result leaves the button enabled.
            string blocker = KingClient.IsLocalKing
                ? RoKUi.L("$rok_duel_isking")
                : DuelStone.Status();
            // The reason is printed only when no duel is pending or active, but any blocker keeps
            // the button disabled.
            if (blocker != null && RealmClient.Phase == DuelPhase.None)
                RoKUi.AddParagraph(content, blocker, 40f);
            RectTransform row = RoKUi.AddRow(content, 46f);
            Button challenge = RoKUi.AddButton(row, RoKUi.L("$rok_duel_challenge"), 280f,
                () => DuelStone.RequestChallenge());
            challenge.interactable = blocker == null;
            RoKUi.AddSpacer(content);
        }

        // The revolt: a vote against the crown over time, below the duel.
        private static void BuildRevoltTab(RectTransform content)
        {
            // The duel section always comes first, so it is shown even when revolts are disabled.
            BuildDuelSection(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_realm_tab_revolt"));
            if (!RealmRules.RevoltEnabled)
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_revolt_disabled"));
                return;
            }
            RoKUi.AddParagraph(content, RoKUi.L("$rok_revolt_rules",
                RealmRules.VotePercent.ToString("0"), RealmRules.MinPlayers.ToString(),
                RoKUi.Minutes(RealmRules.RevoltSeconds),
                RoKUi.Minutes(RealmRules.RevoltCooldownSeconds)), 110f);
            RoKUi.AddSpacer(content);
            bool isKing = KingClient.IsLocalKing;
            // The king and excluded guild members can neither vote nor start a revolt.
            bool excluded = isKing || RoKGuilds.LocalRevoltExcluded;
            if (isKing) RoKUi.AddParagraph(content, RoKUi.L("$rok_revolt_isking"), 40f);
            else if (excluded) RoKUi.AddParagraph(content, RoKUi.L("$rok_guild_revolt_blocked"), 40f);
            // During a revolt only the vote row is built, and the method returns before the start
            // button.
            if (RealmClient.RevoltActive)
            {
                _window.AddLive(content, () => RoKUi.L("$rok_revolt_status_active",
                    RealmClient.Votes.ToString(), RealmClient.VotesNeeded.ToString(),
                    RoKUi.Minutes(RealmClient.RevoltSecondsLeft)));
                RectTransform row = RoKUi.AddRow(content, 46f);
                Button vote = RoKUi.AddButton(row,
                    RoKUi.L(RealmClient.Voted ? "$rok_revolt_voted" : "$rok_revolt_vote"), 280f,
                    () => RealmClient.Request(RealmOp.Vote));
                // Voted is part of StateKey, so after a vote the rebuild changes the caption and
                // disables the button.
                vote.interactable = !RealmClient.Voted && !excluded;
                return;
            }
            // The start button is always added. It is enabled only if there is a king, the player
            // is not excluded, and neither protection nor the cooldown is running.
            bool canStart = KingClient.HasKing && !excluded;
            if (!KingClient.HasKing)
                RoKUi.AddLine(content, RoKUi.L("$rok_cmd_noking"));
            else if (KingClient.ProtectionSeconds > 0f)
            {
                // Protection is checked before the cooldown, so only one of the two countdown
                // lines is shown.
                _window.AddLive(content, () => RoKUi.L("$rok_realm_king_protected",
                    RoKUi.Minutes(KingClient.ProtectionSeconds)));
                canStart = false;
            }
            else if (RealmClient.NextRevoltSeconds > 0f)
            {
                _window.AddLive(content, () => RoKUi.L("$rok_revolt_status_cooldown",
                    RoKUi.Minutes(RealmClient.NextRevoltSeconds)));
                canStart = false;
            }
            RectTransform start = RoKUi.AddRow(content, 46f);
            Button button = RoKUi.AddButton(start, RoKUi.L("$rok_revolt_start"), 280f,
                () => RealmClient.Request(RealmOp.StartRevolt));
            button.interactable = canStart;
        }
    }
}
