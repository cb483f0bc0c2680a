/*
 * Runs a single tabbed treasury window bound to one chest, rebuilding the chosen tab's content
 * from client-side state held in TreasuryClient, KingClient, DecreeClient, HuntClient and the rule
 * classes. Open records the chest, resets the per-opening choices, shows the window, draws it and
 * asks the server for the vault and for the current tab's data. CheckClose is polled: it shuts the
 * window when the player may no longer stay, and otherwise redraws at most once a second, and only
 * when the state key has changed. Between full rebuilds it only updates the live lines. Buttons
 * send requests through TreasuryClient.Request, and decrees, hunts and replaced blessings first
 * ask in a yes/no popup.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReignOfKings
{
    // The treasury window at the chest: tax, vault, blessings, decrees, hunts and the guide.
    // It closes once the player walks away or may no longer use the chest.
    internal static class TreasuryMenu
    {
        /// <summary>
        /// Distance from the chest, as DistanceTo measures it, beyond which CheckClose shuts the
        /// window.
        /// </summary>
        private const float MaxDistance = 5f;

        /// <summary>
        /// Built once by EnsureBuilt and reused on every opening; it is built again only if its
        /// Root has been destroyed.
        /// </summary>
        private static RoKWindow _window;
        /// <summary>
        /// The chest the window is open at; null means closed, and IsOpen, CheckClose and Close all
        /// key off it.
        /// </summary>
        private static TreasuryChest _chest;

        /// <summary>
        /// Widgets of the tax and reign tabs that are updated in place; Refresh nulls them before
        /// each rebuild, so RefreshTax and OnAbdicate never write into text left over from another
        /// tab.
        /// </summary>
        private static TMP_Text _taxCurrent;
        private static TMP_Text _taxValue;
        private static Button _taxApply;
        private static TMP_Text _abdicateLabel;

        /// <summary>
        /// Remembered across openings; Open and Refresh fall back to Vault when this tab is hidden
        /// for the local player.
        /// </summary>
        private static Tab _tab = Tab.Vault;
        /// <summary>
        /// Index into DecreeRules.Timed, where the value equal to Timed.Length stands for the
        /// drop-bonus category; with three timed decrees, 0 to 2 pick them and 3 picks drop
        /// bonuses.
        /// </summary>
        private static int _decreeCategory;
        /// <summary>
        /// True shows the deposit side of the vault and false the withdraw side.
        /// </summary>
        private static bool _vaultDeposit;
        /// <summary>
        /// Reset to TaxRules.Percent on each Open, and sent only when Apply is pressed.
        /// </summary>
        private static float _tax; // the value being chosen
        /// <summary>
        /// Cleared on each Open, so an armed first press does not carry into a later opening.
        /// </summary>
        private static bool _confirmAbdicate; // The second press gives up the throne.
        /// <summary>
        /// Frame on which Close last shut a window that had a chest; -1 matches no frame before the
        /// first close.
        /// </summary>
        private static int _closedFrame = -1;

        /// <summary>
        /// Snapshot taken by Refresh; CheckClose compares it with a fresh StateKey to decide
        /// whether to rebuild.
        /// </summary>
        private static string _stateKey = "";
        /// <summary>
        /// Time.time after which CheckClose may next compare the state key.
        /// </summary>
        private static float _nextRefresh;
        private const float RefreshSeconds = 1f;

        /// <summary>
        /// True only when a chest is set and the window exists with a live, visible root.
        /// </summary>
        internal static bool IsOpen => _chest != null && _window != null && _window.Root != null && _window.Visible;

        /// <summary>
        /// Lets other code see that the window shut on this very frame, for example so the same key
        /// press is not handled twice.
        /// </summary>
        internal static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        // The king, or a guild member holding the right, may use the vault.
        private static bool CanDeposit => KingClient.IsLocalKing || RoKGuilds.LocalCanDeposit;
        /// <summary>
        /// The same rule for taking items out: the king, or a guild member with the withdraw right.
        /// </summary>
        private static bool CanWithdraw => KingClient.IsLocalKing || RoKGuilds.LocalCanWithdraw;

        /// <summary>
        /// With neither right, CheckClose shuts the window on its next pass.
        /// </summary>
        internal static bool CanUse => CanDeposit || CanWithdraw;

        /// <summary>
        /// The values follow the label order in EnsureBuilt, first row then second, because
        /// EnsureBuilt and Refresh both cast a tab index straight to Tab.
        /// </summary>
        private enum Tab
        {
            Reign,
            Tax,
            Vault,
            Chronicle,
            Blessings,
            Decrees,
            Hunt,
            Guide
        }

        /// <summary>
        /// Returns true at once when a live window exists, and otherwise builds it; it returns
        /// false only if RoKWindow.Create gave null.
        /// </summary>
        private static bool EnsureBuilt()
        {
            if (_window != null && _window.Root != null)
            {
                return true;
            }

            // Clicking a tab turns its index into a Tab for SelectTab, and the window's close
            // action calls Close.
            _window = RoKWindow.Create("RoK_TreasuryMenu",
                RoKUi.L("$rok_treasury"),
                new[]
                {
                    new[]
                    {
                        RoKUi.L("$rok_treasury_tab_reign"),
                        RoKUi.L("$rok_treasury_tab_tax"),
                        RoKUi.L("$rok_treasury_tab_vault"),
                        RoKUi.L("$rok_chronicle_tab")
                    },
                    new[]
                    {
                        RoKUi.L("$rok_treasury_tab_blessings"),
                        RoKUi.L("$rok_treasury_tab_decrees"),
                        RoKUi.L("$rok_treasury_tab_hunt"),
                        RoKUi.L("$rok_treasury_tab_guide")
                    }
                },
                index => SelectTab((Tab)index), Close);
            return _window != null;
        }

        /// <summary>
        /// Binds the window to the chest, resets the choices made in a former opening and draws
        /// before the server replies, so the first view shows loading text until data arrives.
        /// </summary>
        internal static void Open(TreasuryChest chest)
        {
            if (!EnsureBuilt() || _window == null)
            {
                return;
            }

            // The realm menu is shut first, so the two windows are not shown at once.
            RealmMenu.Close();

            // In Unity UI the last sibling draws on top, so the window sits above its siblings.
            _window.Root.transform.SetAsLastSibling();
            _chest = chest;
            _confirmAbdicate = false;
            // The tax being chosen starts from the rate now in force.
            _tax = TaxRules.Percent;

            // Those who may only deposit open at the deposit side.
            _vaultDeposit = !CanWithdraw && CanDeposit;
            // A tab the player may no longer see, such as a king's tab after the crown is lost,
            // gives way to Vault, which IsVisible always allows.
            if (!IsVisible(_tab))
            {
                _tab = Tab.Vault;
            }
            // Cleared so the withdraw and hunt tabs show loading text instead of the vault of a
            // former opening until the Open reply arrives.
            TreasuryClient.HasData = false;

            // The root is activated and the chest set before Refresh, because Refresh does nothing
            // unless IsOpen holds.
            _window.Root.SetActive(true);
            Refresh();

            // Asks for the vault, then for whatever the remembered tab needs.
            TreasuryClient.Request(TreasuryOp.Open);
            RequestTabData(_tab);
        }

        /// <summary>
        /// Only a close of an open window marks _closedFrame; calling Close on a shut window just
        /// hides the root again.
        /// </summary>
        internal static void Close()
        {
            if (_chest != null)
            {
                _closedFrame = Time.frameCount;
            }
            _chest = null;

            if (_window != null && _window.Root != null)
            {
                _window.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Does nothing while the window is closed or a confirm popup is up.
        /// </summary>
        internal static void CheckClose()
        {
            // While a popup is shown, the window waits.
            if (!IsOpen || UnifiedPopup.IsVisible())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Leaves when the chest or player is gone, the player is dead, both vault rights are
            // lost, the player is farther than MaxDistance, Escape is pressed or the inventory
            // opens.
            bool leave = _chest == null || player == null || player.IsDead() || !CanUse ||
                _chest.DistanceTo(player.transform.position) > MaxDistance ||
                ZInput.GetKeyDown(KeyCode.Escape) || InventoryGui.IsVisible();
            if (leave)
            {
                Close();
                return;
            }

            // Only what has changed redraws, so the writing reads on and holds still.
            if (Time.time < _nextRefresh)
            {
                return;
            }
            // Limits the comparison below to once per RefreshSeconds.
            _nextRefresh = Time.time + RefreshSeconds;

            // A changed key means a full rebuild; otherwise only the live lines are updated, and
            // the rest of the text stays as it was.
            if (StateKey() != _stateKey)
            {
                Refresh();
                return;
            }

            _window.UpdateLive();
        }

        /// <summary>
        /// Joins, with "|" between them, the tab, the protection state, parts used only by the
        /// blessings, hunt or decree tab, and the three rights; for a king with both rights on the
        /// Vault tab without protection it reads "Vault|False||||TrueTrueTrue". The blessing part
        /// holds the remaining time as RoKUi.Minutes formats it, so the key changes whenever that
        /// text does.
        /// </summary>
        private static string StateKey()
        {
            bool active = TreasuryClient.TryGetActiveBonus(out string effect, out float remainingSeconds);
            bool huntLive = _tab == Tab.Hunt && HuntClient.Active;
            return _tab + "|" + (KingClient.ProtectionSeconds > 0f) + "|" +
                (_tab == Tab.Blessings && active ? TreasuryClient.BonusId + effect + RoKUi.Minutes(remainingSeconds) : "") + "|" +
                (_tab == Tab.Hunt ? HuntClient.Active + "|" + HuntClient.Found + "|" + (HuntClient.CooldownSeconds > 0f) : "") + "|" +
                (_tab == Tab.Decrees ? DecreeClient.StateKey() : "") + "|" +
                KingClient.IsLocalKing + CanDeposit + CanWithdraw;
        }

        /// <summary>
        /// Stores the tab, asks for its data, then draws it at once with the data already held.
        /// </summary>
        private static void SelectTab(Tab tab)
        {
            _tab = tab;
            RequestTabData(tab);
            Refresh();
        }

        /// <summary>
        /// Only these four tabs fetch data when chosen; the rest draw from client state or from the
        /// reply to the Open request.
        /// </summary>
        private static void RequestTabData(Tab tab)
        {
            if (tab == Tab.Blessings)
            {
                TreasuryClient.Request(TreasuryOp.BlessingOptions);
            }
            else if (tab == Tab.Hunt)
            {
                TreasuryClient.Request(TreasuryOp.HuntPrizes);
            }
            else if (tab == Tab.Decrees)
            {
                TreasuryClient.Request(TreasuryOp.DecreeOptions);
            }
            else if (tab == Tab.Chronicle)
            {
                ChronicleClient.Request();
            }
        }

        /// <summary>
        /// Vault is the only tab every user sees; Chronicle follows its rule alone, Hunt and
        /// Decrees also need the crown, and Reign, Tax, Blessings and Guide need only the crown.
        /// </summary>
        private static bool IsVisible(Tab tab)
        {
            bool king = KingClient.IsLocalKing;
            switch (tab)
            {
                case Tab.Vault:
                    return true;
                case Tab.Chronicle:
                    return ChronicleRules.Enabled;
                case Tab.Hunt:
                    return king && HuntRules.Enabled;
                case Tab.Decrees:
                    return king && DecreeRules.AnyEnabled;
                default:
                    return king;
            }
        }

        /// <summary>
        /// Rebuilds the whole content of the active tab from empty, and resets the state key and
        /// the refresh timer so CheckClose starts a fresh second.
        /// </summary>
        internal static void Refresh()
        {
            if (!IsOpen || _window == null)
            {
                return;
            }

            // The throne gives its tab up once the crown is lost.
            if (!IsVisible(_tab))
            {
                _tab = Tab.Vault;
            }

            // Shows or hides each tab button by the same rule, reading button index i as Tab i.
            for (int index = 0; index < _window.Tabs.Count; index++)
            {
                _window.Tabs[index].gameObject.SetActive(IsVisible((Tab)index));
            }

            // Each build starts from an empty content area, with the active tab index passed to
            // the window.
            _window.Clear((int)_tab);
            _stateKey = StateKey();
            _nextRefresh = Time.time + RefreshSeconds;
            // The old widgets are destroyed with the content, so their references are dropped
            // before any new ones are made.
            _taxCurrent = _taxValue = _abdicateLabel = null;
            _taxApply = null;

            switch (_tab)
            {
                case Tab.Tax:
                    BuildTaxTab(_window.Content);
                    break;
                case Tab.Vault:
                    BuildVaultTab(_window.Content);
                    break;
                case Tab.Blessings:
                    BuildBlessingsTab(_window.Content);
                    break;
                case Tab.Hunt:
                    BuildHuntTab(_window.Content);
                    break;
                case Tab.Decrees:
                    BuildDecreesTab(_window.Content);
                    break;
                case Tab.Chronicle:
                    ChronicleView.Build(_window.Content);
                    break;
                case Tab.Reign:
                    BuildReignTab(_window.Content);
                    break;
                case Tab.Guide:
                    BuildGuideTab(_window.Content);
                    break;
            }

            // Runs after all rows exist, so the scroll area fits the finished content.
            _window.FitScroll();
        }

        /// <summary>
        /// Rounds to a whole percent before clamping; from 12.4 a press of +5 gives Round(17.4) =
        /// 17, and the clamp lowers that to the maximum if 17 lies above it.
        /// </summary>
        private static void ChangeTax(int delta)
        {
            _tax = TaxRules.Clamp(Mathf.Round(_tax + delta));
            RefreshTax();
        }

        /// <summary>
        /// Updates the three tax widgets in place, so pressing -1 or +1 does not rebuild the tab.
        /// </summary>
        private static void RefreshTax()
        {
            if (_taxCurrent != null)
            {
                _taxCurrent.text = RoKUi.L("$rok_treasury_tax_current", TaxRules.Percent.ToString("0"), TaxRules.MaxPercent.ToString("0"));
            }
            if (_taxValue != null)
            {
                _taxValue.text = _tax.ToString("0") + "%";
            }
            // Nothing happens that isn't a change in what they will keep.
            if (_taxApply != null)
            {
                // The 0.01 margin treats float noise as no change, so Apply is enabled only for a
                // real change of rate.
                _taxApply.interactable = Mathf.Abs(_tax - TaxRules.Percent) > 0.01f;
            }
        }

        /// <summary>
        /// Creates the tax widgets, stores them for RefreshTax, then fills them with one RefreshTax
        /// call.
        /// </summary>
        private static void BuildTaxTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_tax_header"));

            _taxCurrent = RoKUi.AddLine(content, "");

            RectTransform row = RoKUi.AddRow(content, 44f);
            RoKUi.AddButton(row, "-5", 56f, () => ChangeTax(-5));
            RoKUi.AddButton(row, "-1", 56f, () => ChangeTax(-1));
            _taxValue = RoKUi.AddText(row, "", 24f, RoKMessages.TextColor, TextAlignmentOptions.Center, 44f, 90f);
            RoKUi.AddButton(row, "+1", 56f, () => ChangeTax(1));
            RoKUi.AddButton(row, "+5", 56f, () => ChangeTax(5));
            RoKUi.AddFlexible(row);
            // The lambda reads _tax when pressed, so it sends the last value chosen with the step
            // buttons.
            _taxApply = RoKUi.AddButton(row, RoKUi.L("$rok_treasury_apply"), 140f, () => TreasuryClient.Request(TreasuryOp.SetTax, "", 0, _tax));

            RoKUi.AddParagraph(content, RoKUi.L("$rok_treasury_tax_info"), 60f);

            RefreshTax();
        }

        /// <summary>
        /// A player without the deposit right is held on the withdraw side, whatever side was
        /// stored.
        /// </summary>
        private static void BuildVaultTab(RectTransform content)
        {
            if (!CanDeposit)
            {
                _vaultDeposit = false;
            }

            RectTransform sides = RoKUi.AddRow(content, 40f);
            // The button of the side now shown is disabled, which marks it as chosen; switching
            // sides rebuilds the tab.
            RoKUi.AddButton(sides, RoKUi.L("$rok_treasury_tab_withdraw"), 180f, () => { _vaultDeposit = false; Refresh(); }, 36f).interactable = _vaultDeposit;
            RoKUi.AddButton(sides, RoKUi.L("$rok_treasury_tab_deposit"), 180f, () => { _vaultDeposit = true; Refresh(); }, 36f).interactable = !_vaultDeposit && CanDeposit;
            RoKUi.AddSpacer(content);

            if (_vaultDeposit)
            {
                BuildDepositTab(content);
            }
            else
            {
                BuildWithdrawTab(content);
            }
        }

        /// <summary>
        /// Shows loading until the vault has arrived, then an empty notice or one row per stored
        /// item.
        /// </summary>
        private static void BuildWithdrawTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_vault_header"));
            RoKUi.AddText(content, RoKUi.L("$rok_treasury_vault_info"), 15f, RoKUi.TextGrey, TextAlignmentOptions.Left, 24f);

            if (!TreasuryClient.HasData)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_loading"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            if (TreasuryClient.Items.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_vault_empty"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            foreach (KeyValuePair<string, long> entry in TreasuryClient.Items)
            {
                string item = entry.Key;

                // An item locked to a biome stays listed but cannot be taken out.
                bool locked = RoKBiomeLock.IsLocked(item, out Heightmap.Biome biome);
                // Amounts are 64-bit here, so a large stock prints in full after the x.
                string label = RoKUi.ItemName(item) + "  <color=#a59d8c>x" + entry.Value + "</color>";
                if (locked)
                {
                    label += "\n<size=14><color=#df8f8f>" + RoKUi.L("$rok_treasury_biome_locked", RoKUi.L(RoKBiomeLock.BiomeName(biome))) + "</color></size>";
                }

                // A locked item takes a taller row to hold its second line.
                TMP_Text line = RoKUi.AddIconLine(content, RoKUi.ItemIcon(item), label, locked ? 52f : 36f);
                // The withdraw buttons join the row that holds the icon line, so they sit beside
                // the item.
                RectTransform row = (RectTransform)line.transform.parent;
                // A player who may only deposit still sees the stock, with no buttons.
                if (!CanWithdraw)
                {
                    continue;
                }

                // Each closure holds the item of its own row; locked items keep disabled buttons.
                RoKUi.AddButton(row, "1", 46f, () => TreasuryClient.Withdraw(item, 1), 34f).interactable = !locked;
                RoKUi.AddButton(row, "10", 50f, () => TreasuryClient.Withdraw(item, 10), 34f).interactable = !locked;
                RoKUi.AddButton(row, "100", 58f, () => TreasuryClient.Withdraw(item, 100), 34f).interactable = !locked;
            }
        }
        /// <summary>
        /// Lists what TreasuryClient.DepositableItems returns, each with its count, and buttons for
        /// 1, 10 or 100.
        /// </summary>
        private static void BuildDepositTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_deposit_header"));
            RoKUi.AddText(content, RoKUi.L("$rok_treasury_deposit_info"), 15f, RoKUi.TextGrey, TextAlignmentOptions.Left, 24f);

            List<KeyValuePair<string, int>> items = TreasuryClient.DepositableItems();
            if (items.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_deposit_none"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            foreach (KeyValuePair<string, int> entry in items)
            {
                string item = entry.Key;
                TMP_Text line = RoKUi.AddIconLine(content, RoKUi.ItemIcon(item), RoKUi.ItemName(item) + "  <color=#a59d8c>x" + entry.Value + "</color>", 36f);
                RectTransform row = (RectTransform)line.transform.parent;
                RoKUi.AddButton(row, "1", 46f, () => TreasuryClient.Deposit(item, 1), 34f);
                RoKUi.AddButton(row, "10", 50f, () => TreasuryClient.Deposit(item, 10), 34f);
                RoKUi.AddButton(row, "100", 58f, () => TreasuryClient.Deposit(item, 100), 34f);
            }
        }

        /// <summary>
        /// An empty cost list reads as free instead of an empty cost text.
        /// </summary>
        private static string VaultCost(List<KeyValuePair<string, int>> cost) =>
            cost.Count > 0 ? RoKUi.CostText(cost, TreasuryClient.Amount) : RoKUi.L("$rok_guide_free");

        /// <summary>
        /// One row per blessing offered by the server; its buy button is enabled only when the
        /// vault can pay its cost.
        /// </summary>
        private static void BuildBlessingsTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_bonus_header"));

            List<TreasuryBlessing> options = TreasuryClient.Blessings;
            if (options.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_bonus_none"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            for (int index = 0; index < options.Count; index++)
            {
                TreasuryBlessing bonus = options[index];
                bool affordable = TreasuryClient.CanAfford(bonus.Cost);
                RectTransform row = RoKUi.AddRow(content, 74f);
                const float RowHeight = 74f;

                string title = bonus.Name + " <color=#9fdf9f>" + TreasuryBlessings.ValueText(bonus.Effect, bonus.Value) + "</color>  <color=#a59d8c>" + RoKUi.L("$rok_treasury_bonus_minutes", bonus.Minutes.ToString("0")) + "</color>";
                // Only the offer whose Id matches the active bonus gets the remaining-time note.
                if (TreasuryClient.TryGetActiveBonus(out _, out float seconds) && TreasuryClient.BonusId == bonus.Id)
                {
                    title += "  <color=#9fdf9f>" + RoKUi.L("$rok_treasury_bonus_active", RoKUi.Minutes(seconds)) + "</color>";
                }

                string detail = RoKUi.L(TreasuryBlessings.DescriptionKey(bonus.Effect), TreasuryBlessings.ValueText(bonus.Effect, bonus.Value));
                string cost = RoKUi.CostText(bonus.Cost, TreasuryClient.Amount);
                TMP_Text info = RoKUi.AddText(row, title + "\n<size=15><color=#cfc6b0>" + detail + "</color></size>\n<size=15>" + RoKUi.L("$rok_treasury_cost") + " " + cost + "</size>",
                    18f, RoKUi.TextWhite, TextAlignmentOptions.Left, RowHeight);
                // The text takes the spare width, which pushes the buy button to the right edge of
                // the row.
                info.GetComponent<LayoutElement>().flexibleWidth = 1f;

                Button button = RoKUi.AddButton(row, RoKUi.L("$rok_treasury_buy"), 120f, () => TryGrant(bonus), 38f);
                button.interactable = affordable;
            }
        }

        /// <summary>
        /// With no active blessing the request is sent straight away; otherwise a popup names the
        /// active one and its remaining time before anything is sent.
        /// </summary>
        private static void TryGrant(TreasuryBlessing bonus)
        {
            if (!TreasuryClient.TryGetActiveBonus(out string active, out float seconds))
            {
                TreasuryClient.Request(TreasuryOp.Bonus, bonus.Id);
                return;
            }

            // The same effect is renewed; another effect replaces the active one.
            string text = RoKUi.L(active == bonus.Effect ? "$rok_treasury_renew_text" : "$rok_treasury_replace_text",
                TreasuryClient.BonusName, RoKUi.Minutes(seconds), bonus.Name);
            // Yes closes the popup and then sends; No only closes it, and CheckClose waits while
            // it is shown.
            UnifiedPopup.Push(new YesNoPopup(RoKUi.L("$rok_treasury_replace_header"), text,
                () => { UnifiedPopup.Pop(); TreasuryClient.Request(TreasuryOp.Bonus, bonus.Id); }, UnifiedPopup.Pop, false, false));
        }
        /// <summary>
        /// Steps on from a disabled category before drawing; if the stored timed decree is
        /// disabled, the first enabled one is chosen, and with none enabled the index becomes
        /// Timed.Length, the drop category.
        /// </summary>
        private static void BuildDecreesTab(RectTransform content)
        {
            // With Timed holding two decrees, a stored 0 whose decree is disabled and an enabled
            // entry 1 gives 1; with both disabled it gives 2.
            if (_decreeCategory >= DecreeRules.Timed.Length ? !DecreeRules.DropBonusEnabled : !DecreeRules.Timed[_decreeCategory].Enabled)
            {
                _decreeCategory = DecreeRules.Timed.Length;
                for (int index = 0; index < DecreeRules.Timed.Length; index++)
                {
                    if (DecreeRules.Timed[index].Enabled)
                    {
                        _decreeCategory = index;
                        break;
                    }
                }
            }
            // Only enabled categories get a button, and drop bonuses get the last index.
            RectTransform categories = RoKUi.AddRow(content, 40f);
            for (int index = 0; index < DecreeRules.Timed.Length; index++)
            {
                if (DecreeRules.Timed[index].Enabled)
                {
                    AddDecreeCategory(categories, index, "$rok_decree_category_" + DecreeRules.Timed[index].Id);
                }
            }
            if (DecreeRules.DropBonusEnabled)
            {
                AddDecreeCategory(categories, DecreeRules.Timed.Length, "$rok_decree_category_drop");
            }
            RoKUi.AddSpacer(content);
            if (_decreeCategory < DecreeRules.Timed.Length)
            {
                BuildTimedDecree(content, _decreeCategory);
            }
            else
            {
                BuildDropBonuses(content);
            }
        }

        /// <summary>
        /// The chosen category's button is disabled to mark it, and a press rebuilds the tab on the
        /// new category.
        /// </summary>
        private static void AddDecreeCategory(RectTransform row, int index, string key)
        {
            Button button = RoKUi.AddButton(row, RoKUi.L(key), 108f,
                () =>
                {
                    _decreeCategory = index;
                    Refresh();
                }, 36f);
            button.interactable = _decreeCategory != index;
        }

        /// <summary>
        /// Shows the status of one timed decree and every offer whose Type matches its index.
        /// </summary>
        private static void BuildTimedDecree(RectTransform content, int index)
        {
            TimedDecree decree = DecreeRules.Timed[index];
            RoKUi.AddHeader(content, RoKUi.L(decree.Key + "_header"));
            RoKUi.AddInfo(content, decree == DecreeRules.Harvest
                ? RoKUi.L("$rok_decree_harvest_summary")
                : RoKUi.L(decree.Key + "_info"));

            // While this decree runs, no option of it can be issued.
            bool active = DecreeClient.Active(decree);
            if (active)
            {
                // The live line is redrawn by UpdateLive, so the countdown moves without a
                // rebuild.
                _window.AddLive(content, () => DecreeClient.ActiveName(decree) + ": " + RoKUi.L("$rok_decree_status", RoKUi.Minutes(DecreeClient.Seconds(decree))));
            }
            else
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_decree_none"));
            }

            RoKUi.AddSpacer(content);
            foreach (DecreeOption option in DecreeClient.TimedOptions)
            {
                if (option.Type != index)
                {
                    continue;
                }

                string detail = "";
                if (decree == DecreeRules.Harvest)
                {
                    detail = RoKUi.L("$rok_decree_growth", option.GrowthPercent.ToString("0.##")) + "\n";
                }
                if (decree == DecreeRules.Weather)
                {
                    List<string> biomes = new List<string>();
                    // Every flag set in option.Biomes, other than None, adds its name; an option
                    // with two biome bits set lists both, joined by a comma.
                    foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                    {
                        if (biome != Heightmap.Biome.None && (option.Biomes & biome) == biome)
                        {
                            biomes.Add(RoKUi.L(HuntRules.BiomeName(biome)));
                        }
                    }
                    detail = RoKUi.L("$rok_weather_biomes", string.Join(", ", biomes)) + "\n";
                    if (option.RemoveMist)
                    {
                        detail += RoKUi.L("$rok_weather_remove_mist") + "\n";
                    }
                }

                RectTransform row = RoKUi.AddRow(content, -1f);
                TMP_Text info = RoKUi.AddInfo(row, "<size=18>" + option.Name + "</size>\n" + detail +
                    RoKUi.L("$rok_treasury_bonus_minutes", option.Minutes.ToString("0.##")) + "\n" +
                    RoKUi.L("$rok_treasury_cost") + " " + VaultCost(option.Cost));
                // Zero minimum and preferred widths with flexible width 1 let the text wrap into
                // the space left by the button.
                LayoutElement layout = info.GetComponent<LayoutElement>();
                layout.flexibleWidth = 1f;
                layout.minWidth = 0f;
                layout.preferredWidth = 0f;
                Button button = RoKUi.AddButton(row, RoKUi.L("$rok_decree_button"), 120f, () => ConfirmTimed(option), 38f);
                // Needs the cost in the vault, no running decree of this kind and no cooldown on
                // this option.
                button.interactable = TreasuryClient.CanAfford(option.Cost) && !active && DecreeClient.CooldownSeconds(option) <= 0f;
                // The cooldown line is added only while one runs, and it then counts down live.
                if (DecreeClient.CooldownSeconds(option) > 0f)
                {
                    _window.AddLive(content, () => RoKUi.L("$rok_decree_cooldown", RoKUi.Minutes(DecreeClient.CooldownSeconds(option))));
                }
                RoKUi.AddSpacer(content);
            }
        }

        /// <summary>
        /// The popup header is the decree's own header, found through option.Type, and Yes sends
        /// the option's Id with its Type.
        /// </summary>
        private static void ConfirmTimed(DecreeOption option)
        {
            string text = RoKUi.L("$rok_decree_confirm", option.Name, option.Minutes.ToString("0.##"));
            UnifiedPopup.Push(new YesNoPopup(
                RoKUi.L(DecreeRules.Timed[option.Type].Key + "_header"),
                text,
                () =>
                {
                    UnifiedPopup.Pop();
                    TreasuryClient.Request(TreasuryOp.DecreeTimed, option.Id, option.Type);
                },
                UnifiedPopup.Pop, false, false));
        }
        /// <summary>
        /// Like the timed decrees, but one drop bonus may run at a time across all offers.
        /// </summary>
        private static void BuildDropBonuses(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_decree_drop_header"));
            RoKUi.AddInfo(content, RoKUi.L("$rok_decree_drop_info"));
            if (DecreeClient.DropActive)
            {
                _window.AddLive(content, () => DecreeClient.DropName + ": " + RoKUi.L("$rok_decree_status", RoKUi.Minutes(DecreeClient.DropSeconds)));
            }
            else
            {
                RoKUi.AddLine(content, RoKUi.L("$rok_decree_none"));
            }

            RoKUi.AddSpacer(content);
            foreach (DropBonus bonus in DecreeClient.DropOptions)
            {
                List<string> parts = new List<string>();
                // Percents holds one slot per DropCategory, 0 to 3, and only positive ones are
                // listed; slots {0, 25, 0, 10} give two parts, "+25%" and "+10%", each named by
                // its lower-case category key.
                for (int index = 0; index < 4; index++)
                {
                    if (bonus.Percents[index] > 0f)
                    {
                        parts.Add(RoKUi.L("$rok_drop_" + ((DropCategory)index).ToString().ToLowerInvariant()) + " +" + bonus.Percents[index].ToString("0.##") + "%");
                    }
                }

                RectTransform row = RoKUi.AddRow(content, -1f);
                TMP_Text info = RoKUi.AddInfo(row, "<size=18>" + bonus.Name + "</size>\n" + string.Join(", ", parts) + "\n" +
                    RoKUi.L("$rok_treasury_bonus_minutes", bonus.Minutes.ToString("0.##")) + "\n" +
                    RoKUi.L("$rok_treasury_cost") + " " + VaultCost(bonus.Cost));
                LayoutElement layout = info.GetComponent<LayoutElement>();
                layout.flexibleWidth = 1f;
                layout.minWidth = 0f;
                layout.preferredWidth = 0f;
                Button button = RoKUi.AddButton(row, RoKUi.L("$rok_decree_button"), 120f, () => ConfirmDropBonus(bonus), 38f);
                // Blocked while any drop bonus runs or this offer is cooling down.
                button.interactable = TreasuryClient.CanAfford(bonus.Cost) &&
                    !DecreeClient.DropActive && DecreeClient.DropCooldownSeconds(bonus) <= 0f;
                if (DecreeClient.DropCooldownSeconds(bonus) > 0f)
                {
                    _window.AddLive(content, () => RoKUi.L("$rok_decree_cooldown", RoKUi.Minutes(DecreeClient.DropCooldownSeconds(bonus))));
                }
                RoKUi.AddSpacer(content);
            }
        }

        /// <summary>
        /// Yes closes the popup, then sends only the bonus Id.
        /// </summary>
        private static void ConfirmDropBonus(DropBonus bonus)
        {
            string text = RoKUi.L("$rok_decree_confirm", bonus.Name, bonus.Minutes.ToString("0.##"));
            UnifiedPopup.Push(new YesNoPopup(
                RoKUi.L("$rok_decree_drop_header"),
                text,
                () =>
                {
                    UnifiedPopup.Pop();
                    TreasuryClient.Request(TreasuryOp.DecreeDrop, bonus.Id);
                },
                UnifiedPopup.Pop, false, false));
        }

        /// <summary>
        /// Steps through HuntRules.Biomes and wraps at both ends; with 5 biomes, -1 from 0 gives
        /// (-1 % 5) = -1 and then (-1 + 5) % 5 = 4, while +1 from 4 gives 0.
        /// </summary>
        private static void ChangeBiome(int delta)
        {
            int count = HuntRules.Biomes.Count;
            if (count == 0)
            {
                return;
            }
            HuntClient.SelectedBiome = (HuntClient.SelectedBiome + delta) % count;
            HuntClient.SelectedBiome = (HuntClient.SelectedBiome + count) % count;
            Refresh();
        }

        /// <summary>
        /// A running hunt shows its status; otherwise the biome chooser and the prizes allowed in
        /// that biome.
        /// </summary>
        private static void BuildHuntTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_hunt_header"));

            if (!HuntRules.Enabled)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_hunt_disabled"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            if (HuntClient.Active)
            {
                BuildHuntStatus(content);
                return;
            }

            List<Heightmap.Biome> biomes = HuntRules.Biomes;
            if (biomes.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_hunt_nobiomes"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            if (HuntClient.CooldownSeconds > 0f)
            {
                _window.AddLive(content, () => RoKUi.L("$rok_hunt_cooldown", RoKUi.Minutes(HuntClient.CooldownSeconds)));
            }

            // Keeps the stored choice in range if the biome list has shrunk since it was made.
            HuntClient.SelectedBiome = Mathf.Clamp(HuntClient.SelectedBiome, 0, biomes.Count - 1);
            Heightmap.Biome biome = biomes[HuntClient.SelectedBiome];
            // A biome claimed for a perk cannot be hunted in, so the choice is shown and the launch refused.
            bool locked = RoKBiomeLock.IsLocked(biome);

            RectTransform selector = RoKUi.AddRow(content, 44f);
            RoKUi.AddText(selector, RoKUi.L("$rok_hunt_biome"), 18f, RoKUi.TextWhite, TextAlignmentOptions.Left, 44f, 150f);
            RoKUi.AddButton(selector, "<", 56f, () => ChangeBiome(-1));
            string name = RoKUi.L(HuntRules.BiomeName(biome));
            if (locked)
            {
                name = "<color=#df8f8f><size=14>" + RoKUi.L("$rok_hunt_biome_locked") + "</size>\n" + name + "</color>";
            }
            RoKUi.AddText(selector, name, 22f, RoKMessages.TextColor, TextAlignmentOptions.Center, 44f, 200f);
            RoKUi.AddButton(selector, ">", 56f, () => ChangeBiome(1));
            RoKUi.AddFlexible(selector);

            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_hunt_prizes"));

            // Prize rows need the vault as well, to judge what the vault can pay for.
            if (!HuntClient.HasPrizes || !TreasuryClient.HasData)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_treasury_loading"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            if (HuntClient.Prizes.Count == 0)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_hunt_noprizes"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
                return;
            }

            // A hunt cooldown disables every launch button, not only one prize's.
            bool free = HuntClient.CooldownSeconds <= 0f;
            bool anything = false;
            for (int index = 0; index < HuntClient.Prizes.Count; index++)
            {
                HuntPrizeView prize = HuntClient.Prizes[index];
                // Prizes not allowed in the chosen biome are skipped, while index still counts
                // them.
                if (!HuntRules.AllowsBiome(prize.Biomes, biome))
                {
                    continue;
                }
                anything = true;

                List<KeyValuePair<string, int>> cost = prize.Cost;
                bool affordable = TreasuryClient.CanAfford(cost);
                const float RowHeight = 74f;
                string detail = prize.Name + " <color=#a59d8c>" + RoKUi.L("$rok_treasury_bonus_minutes", prize.Minutes.ToString("0.##")) + "</color>";
                string costText = VaultCost(cost);
                string info = detail + "\n<size=15><color=#cfc6b0>" + RoKUi.AmountsText(prize.Items) + "</color></size>\n<size=15>" + RoKUi.L("$rok_treasury_cost") + " " + costText + "</size>";

                RectTransform row = RoKUi.AddRow(content, RowHeight);
                TMP_Text line = RoKUi.AddText(row, info, 18f, RoKUi.TextWhite, TextAlignmentOptions.Left, RowHeight);
                line.GetComponent<LayoutElement>().flexibleWidth = 1f;

                // Locals hold this pass's values, so each button launches its own prize.
                string prizeName = prize.Name;
                int prizeIndex = index;
                // The line goes into the content below the row, not into the row beside the
                // button.
                if (prize.CooldownMinutes > 0f)
                {
                    RoKUi.AddLine(content, RoKUi.L("$rok_guide_hunt_cooldown", prize.CooldownMinutes.ToString("0.##")));
                }
                Button button = RoKUi.AddButton(row, RoKUi.L("$rok_hunt_launch"), 120f,
                    () => ConfirmLaunch(biome, prizeIndex, prizeName, prize.Minutes), 38f);
                // Needs the cost in the vault, no cooldown and a biome not locked.
                button.interactable = affordable && free && !locked;
            }

            // Prizes exist, but none fits this biome.
            if (!anything)
            {
                RoKUi.AddText(content, RoKUi.L("$rok_hunt_noprizesbiome"), 18f, RoKUi.TextGrey, TextAlignmentOptions.Left, 26f);
            }

            RoKUi.AddSpacer(content);
            RoKUi.AddParagraph(content, RoKUi.L("$rok_hunt_info",
                Meters(HuntRules.AreaRadius), Meters(HuntRules.RevealDistance)), 60f);
        }

        /// <summary>
        /// Shows the running hunt: prize, biome, reward items if any, a live countdown and who
        /// found it.
        /// </summary>
        private static void BuildHuntStatus(RectTransform content)
        {
            RoKUi.AddLine(content, RoKUi.L("$rok_hunt_status_prize", HuntClient.Prize));
            RoKUi.AddLine(content, RoKUi.L("$rok_hunt_status_biome", RoKUi.L(HuntClient.Biome)));
            if (HuntClient.Items.Count > 0)
            {
                RoKUi.AddInfo(content, RoKUi.AmountsText(HuntClient.Items));
            }
            _window.AddLive(content, () => RoKUi.L("$rok_hunt_status_time", RoKUi.Minutes(HuntClient.RemainingSeconds)));
            RoKUi.AddLine(content, HuntClient.Found ? RoKUi.L("$rok_hunt_status_found", HuntClient.Finder) : RoKUi.L("$rok_hunt_status_searching"));
        }

        /// <summary>
        /// Sends the biome as its enum name and the index into the full HuntClient.Prizes list, not
        /// into the filtered rows.
        /// </summary>
        private static void ConfirmLaunch(Heightmap.Biome biome, int index, string prize, float minutes)
        {
            string text = RoKUi.L("$rok_hunt_confirm_text", prize, RoKUi.L(HuntRules.BiomeName(biome)), minutes.ToString("0"));
            UnifiedPopup.Push(new YesNoPopup(
                RoKUi.L("$rok_hunt_confirm_header"),
                text,
                () =>
                {
                    UnifiedPopup.Pop();
                    TreasuryClient.Request(TreasuryOp.HuntLaunch, biome.ToString(), index);
                },
                UnifiedPopup.Pop, false, false));
        }

        /// <summary>
        /// The first press arms the action and changes the label in place with no rebuild; the
        /// second sends Abdicate and closes the window.
        /// </summary>
        private static void OnAbdicate()
        {
            if (!_confirmAbdicate)
            {
                _confirmAbdicate = true;
                if (_abdicateLabel != null)
                {
                    _abdicateLabel.text = RoKUi.L("$rok_treasury_abdicate_confirm");
                }
                return;
            }

            TreasuryClient.Request(TreasuryOp.Abdicate);
            Close();
        }

        /// <summary>
        /// Shows the king, the guild line, a live reign time and protection, the upkeep if enabled,
        /// and the abdicate button.
        /// </summary>
        private static void BuildReignTab(RectTransform content)
        {
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_reign_header"));
            RoKUi.AddLine(content, RoKUi.L("$rok_treasury_reign_king", KingClient.KingName));
            RoKUi.AddGuildLine(content);
            _window.AddLive(content, () => RoKUi.L("$rok_treasury_reign_time", RoKUi.Minutes(KingClient.ReignSeconds)));
            // One live line switches between the protected and unprotected texts as the protection
            // runs out.
            _window.AddLive(content, () => KingClient.ProtectionSeconds > 0f
                ? RoKUi.L("$rok_treasury_reign_protected", RoKUi.Minutes(KingClient.ProtectionSeconds))
                : RoKUi.L("$rok_treasury_reign_unprotected"));

            if (KingUpkeep.Enabled)
            {
                List<string> parts = new List<string>();
                // Each upkeep entry reads as item name then count, joined by commas.
                foreach (KeyValuePair<string, int> entry in KingUpkeep.Cost)
                {
                    parts.Add(RoKUi.ItemName(entry.Key) + " " + entry.Value);
                }
                RoKUi.AddLine(content, RoKUi.L("$rok_treasury_upkeep", string.Join(", ", parts)));
            }

            RoKUi.AddSpacer(content);
            RoKUi.AddHeader(content, RoKUi.L("$rok_treasury_abdicate_header"));
            RoKUi.AddParagraph(content, RoKUi.L("$rok_treasury_abdicate_info", RoKUi.Minutes(KingRules.CooldownSeconds)), 84f);
            RectTransform row = RoKUi.AddRow(content, 46f);
            // The label comes from _confirmAbdicate, so an armed press survives any rebuild of
            // this tab.
            Button abdicate = RoKUi.AddButton(row, RoKUi.L(_confirmAbdicate ? "$rok_treasury_abdicate_confirm" : "$rok_treasury_abdicate"), 280f, OnAbdicate);
            _abdicateLabel = abdicate.GetComponentInChildren<TMP_Text>();
        }

        /// <summary>
        /// Rounds up and never shows a negative; 2.1 gives "3" and -4 gives "0".
        /// </summary>
        private static string Seconds(float seconds) => Mathf.CeilToInt(Mathf.Max(0f, seconds)).ToString();
        private static string Meters(float meters) => Mathf.RoundToInt(meters).ToString();

        /// <summary>
        /// An empty list adds nothing, so a feature that is turned off leaves no empty header.
        /// </summary>
        private static void GuideSection(RectTransform content, string header, List<string> lines)
        {
            if (lines.Count == 0)
            {
                return;
            }

            RoKUi.AddHeader(content, RoKUi.L(header));
            foreach (string line in lines)
            {
                RoKUi.AddInfo(content, line);
            }
            RoKUi.AddSpacer(content);
        }

        /// <summary>
        /// Builds the rule summary from the current settings, one section per feature, each skipped
        /// by GuideSection when it has no lines.
        /// </summary>
        private static void BuildGuideTab(RectTransform content)
        {
            bool guilds = RoKGuilds.Enabled;
            // The guild wording applies only when the Guild builder mode is set and guilds are
            // enabled.
            bool guildCenter = RoyalBuilding.CE_Builders.Value == RoyalBuilders.Guild && guilds;

            List<string> reign = new List<string>();
            if (KingRules.MinReignSeconds > 0f)
            {
                reign.Add(RoKUi.L("$rok_guide_protection", RoKUi.Minutes(KingRules.MinReignSeconds)));
            }
            reign.Add(RoKUi.L("$rok_guide_immune"));
            if (KingPerks.CE_Majesty.Value)
            {
                reign.Add(RoKUi.L("$rok_guide_majesty", KingPerks.MajestyHealthRegen.ToString("0"), KingPerks.MajestyStaminaRegen.ToString("0")));
            }
            if (KingPerks.CE_ThroneRested.Value)
            {
                reign.Add(RoKUi.L("$rok_guide_throne_rested", KingPerks.CE_ThroneRestedMinutes.Value.ToString("0")));
            }
            if (KingPerks.CE_Title.Value)
            {
                reign.Add(RoKUi.L("$rok_guide_title"));
            }
            if (KingPerks.CE_Aura.Value && guilds)
            {
                reign.Add(RoKUi.L("$rok_guide_aura",
                    KingPerks.AuraRadius.ToString("0"), KingPerks.AuraHealthRegen.ToString("0"), KingPerks.AuraStaminaRegen.ToString("0")));
            }
            reign.Add(RoKUi.L("$rok_guide_absence", RoKUi.Minutes(KingRules.AbsenceSeconds)));
            if (KingRules.LeaveArea)
            {
                reign.Add(RoKUi.L("$rok_guide_leave", Meters(CastleState.RealmRadius), Seconds(KingRules.LeaveAreaSeconds)));
            }
            // Three death modes map to three texts, with any other value reading as the none text.
            reign.Add(RoKUi.L(KingRules.Death == KingDeathMode.Any ? "$rok_guide_death_any"
                : KingRules.Death == KingDeathMode.PlayerOnly ? "$rok_guide_death_player" : "$rok_guide_death_none"));
            if (KingRules.DirectClaim)
            {
                reign.Add(RoKUi.L("$rok_guide_directclaim"));
            }
            if (KingRules.MaxReignSeconds > 0f)
            {
                reign.Add(RoKUi.L("$rok_guide_maxreign", RoKUi.Minutes(KingRules.MaxReignSeconds)));
            }
            if (KingRules.CooldownSeconds > 0f)
            {
                reign.Add(RoKUi.L("$rok_guide_cooldown", RoKUi.Minutes(KingRules.CooldownSeconds)));
            }
            GuideSection(content, "$rok_guide_reign", reign);

            List<string> tax = new List<string>();
            tax.Add(RoKUi.L("$rok_guide_tax_rate", TaxRules.MaxPercent.ToString("0")));
            tax.Add(RoKUi.L("$rok_guide_tax_source"));
            if (guilds)
            {
                // TaxFactor is a fraction, shown as a percent, so 0.5 reads as 50.
                tax.Add(RoKUi.L("$rok_guide_tax_guild", (RoKGuilds.TaxFactor * 100f).ToString("0")));
            }
            GuideSection(content, "$rok_guide_tax", tax);

            List<string> building = new List<string>();
            building.Add(RoKUi.L("$rok_guide_build_castle", Meters(CastleState.Radius)));
            if (RoyalBuilding.Enabled)
            {
                string inner = Meters(CastleState.Radius);
                string outer = Meters(RoyalBuilding.OuterRadius);
                // Both radii are rounded to whole meters; the inner ring is the castle radius.
                building.Add(RoKUi.L(guildCenter ? "$rok_guide_build_ring_guild" : "$rok_guide_build_ring_king", inner, outer));
                building.Add(RoKUi.L("$rok_guide_build_blocked"));
                if (RoyalBuilding.CE_BlockWards.Value)
                {
                    building.Add(RoKUi.L("$rok_guide_build_wards"));
                }
                if (RoyalBuilding.CE_BlockBeds.Value)
                {
                    building.Add(RoKUi.L("$rok_guide_build_beds"));
                }
                building.Add(RoKUi.L("$rok_guide_build_damage"));
                if (RoyalBuilding.CE_RemoveOnDethrone.Value)
                {
                    building.Add(RoKUi.L("$rok_guide_build_remove"));
                }
                if (RoyalBuilding.CE_AllowGathering.Value)
                {
                    building.Add(RoKUi.L(guildCenter ? "$rok_guide_gather_guild" : "$rok_guide_gather_king"));
                }
            }
            GuideSection(content, "$rok_guide_build", building);

            List<string> vault = new List<string>();
            // Shows the server's most per action, as a whole number.
            vault.Add(RoKUi.L("$rok_guide_treasury_vault", TreasuryServer.MaxPerAction.ToString()));
            vault.Add(RoKUi.L("$rok_guide_treasury_blessings"));
            if (guilds && RoKGuilds.CE_OfficerDeposit.Value)
            {
                vault.Add(RoKUi.L("$rok_guide_treasury_deposit"));
            }
            if (guilds && RoKGuilds.CE_OfficerWithdraw.Value)
            {
                vault.Add(RoKUi.L("$rok_guide_treasury_withdraw"));
            }
            if (RoKBiomeLock.Available)
            {
                vault.Add(RoKUi.L("$rok_guide_treasury_biome"));
            }
            if (KingUpkeep.Enabled)
            {
                vault.Add(RoKUi.L("$rok_guide_upkeep", RoKUi.AmountsText(KingUpkeep.Cost)));
            }
            GuideSection(content, "$rok_guide_treasury", vault);

            List<string> hunting = new List<string>();
            if (HuntRules.Enabled)
            {
                hunting.Add(RoKUi.L("$rok_guide_hunt_launch"));
                hunting.Add(RoKUi.L("$rok_guide_hunt_area", Meters(HuntRules.AreaRadius), Meters(HuntRules.RevealDistance)));
                hunting.Add(RoKUi.L("$rok_guide_hunt_end"));
                // The king text is shown when the king's guild may win or guilds are off;
                // otherwise the guild text.
                hunting.Add(RoKUi.L(HuntRules.KingGuildCanWin || !guilds ? "$rok_guide_hunt_king" : "$rok_guide_hunt_guild"));
            }
            GuideSection(content, "$rok_guide_hunt", hunting);

            List<string> decrees = new List<string>();
            if (DecreeRules.DropBonusEnabled)
            {
                decrees.Add(RoKUi.L("$rok_guide_decree_drop"));
            }
            foreach (TimedDecree decree in DecreeRules.Timed)
            {
                if (decree.Enabled)
                {
                    decrees.Add(RoKUi.L("$rok_guide_decree_" + decree.Id));
                }
            }
            GuideSection(content, "$rok_guide_decrees", decrees);

            List<string> chronicle = new List<string>();
            if (ChronicleRules.Enabled)
            {
                chronicle.Add(RoKUi.L("$rok_guide_chronicle"));
            }
            GuideSection(content, "$rok_guide_chronicle_header", chronicle);

            List<string> duel = new List<string>();
            if (RealmRules.DuelEnabled)
            {
                // An empty fee list reads as free.
                List<KeyValuePair<string, int>> fee = RealmRules.DuelFee;
                duel.Add(RoKUi.L("$rok_guide_duel_rules",
                    fee.Count > 0 ? RoKUi.AmountsText(fee) : RoKUi.L("$rok_guide_free"),
                    Seconds(RealmRules.ArrivalSeconds)));
                duel.Add(RoKUi.L("$rok_guide_duel_fight", RoKUi.Minutes(RealmRules.DuelSeconds)));
                duel.Add(RoKUi.L("$rok_guide_duel_leave", Seconds(RealmRules.OutOfAreaSeconds)));
                if (guilds && RoKGuilds.CE_BlockChallenges.Value)
                {
                    duel.Add(RoKUi.L("$rok_guide_duel_guild"));
                }
            }
            GuideSection(content, "$rok_guide_duel", duel);

            List<string> revolt = new List<string>();
            if (RealmRules.RevoltEnabled)
            {
                // The vote percent is shown whole, and the minimum player count as is.
                revolt.Add(RoKUi.L("$rok_guide_revolt_rules",
                    RealmRules.VotePercent.ToString("0"), RealmRules.MinPlayers.ToString(), RoKUi.Minutes(RealmRules.RevoltSeconds)));
                if (guilds && RoKGuilds.CE_RevoltExclude.Value)
                {
                    revolt.Add(RoKUi.L("$rok_guide_revolt_guild"));
                }
            }
            GuideSection(content, "$rok_guide_revolt", revolt);
        }
    }
}
