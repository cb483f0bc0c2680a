/*
 * Builds a popup window in code over the inventory screen's root canvas: a fixed 640×760 panel
 * with a title, one or more rows of tabs, a masked scrolling list and a close button. Create
 * returns the window hidden, or null when the inventory GUI or its canvas is missing. Callers then
 * use Clear(tab) to empty the list and mark the chosen tab, add rows under Content (AddLive for
 * text that must follow changing values), and call FitScroll so the scrollbar shows only when the
 * rows overflow. UpdateLive re-reads the live texts without rebuilding rows, and the live list
 * lasts only until the next Clear.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReignOfKings
{
    // A window built in code, dressed to look like the vanilla windows: a wood panel, rows of tabs,
    // a sunken scrolling content area and a close button.
    internal sealed class RoKWindow
    {
        /// <summary>
        /// The scroll rect, viewport and scrollbar are kept so FitScroll and SetScrollbar can
        /// attach, detach and resize them after creation.
        /// </summary>
        private ScrollRect _scroll;
        private RectTransform _viewport;
        private Scrollbar _scrollbar;

        internal GameObject Root = null;
        internal RectTransform Content = null;
        internal readonly List<Button> Tabs = new List<Button>();
        /// <summary>
        /// Starts at -1 so the first Clear, whatever tab it selects, snaps the list to the top.
        /// </summary>
        private int _lastTab = -1;

        /// <summary>
        /// Each live label is paired with the function that produces its text; UpdateLive calls
        /// these again.
        /// </summary>
        private readonly List<KeyValuePair<TMP_Text, Func<string>>> _live = new List<KeyValuePair<TMP_Text, Func<string>>>();

        internal bool Visible
        {
            // False before Create has set Root or after that object is destroyed, since a
            // destroyed Unity object compares equal to null.
            get { return Root != null && Root.activeSelf; }
        }

        // A single row of tabs.
        internal static RoKWindow Create(string name, string title, string[] tabLabels,
            Action<int> onTab, UnityEngine.Events.UnityAction onClose)
        {
            // Wraps the labels in a one-row array, so tab indices run 0..n-1 left to right.
            return Create(name, title, new string[][] { tabLabels }, onTab, onClose);
        }

        // One row of tabs per outer array.
        internal static RoKWindow Create(string name, string title, string[][] tabRows,
            Action<int> onTab, UnityEngine.Events.UnityAction onClose)
        {
            // Every caller must expect null here: no window is built until the inventory GUI and
            // its canvas exist.
            if (InventoryGui.instance == null) return null;
            Canvas parentCanvas = InventoryGui.instance.GetComponentInParent<Canvas>();
            if (parentCanvas == null) return null;

            // The font is taken from the inventory's container name so the window's text matches
            // it.
            RoKUi.Font = InventoryGui.instance.m_containerName.font;

            RoKWindow w = new RoKWindow();

            RectTransform panel = RoKUi.NewRect(name, parentCanvas.rootCanvas.transform);
            // The root is stretched over the whole root canvas; the visible box is a centred child
            // of it.
            RoKUi.Stretch(panel, 0f);
            w.Root = panel.gameObject;

            // A nested Canvas with its own GraphicRaycaster lets the window's buttons receive
            // clicks, while sorting is left to the parent canvas.
            Canvas canvas = w.Root.AddComponent<Canvas>();
            canvas.overrideSorting = false;
            w.Root.AddComponent<GraphicRaycaster>();

            RectTransform box = RoKUi.NewRect("Panel", w.Root.transform);
            box.sizeDelta = new Vector2(640f, 760f);
            // Falls back to the built-in panel sprite when no existing "Bkg" image can be copied.
            if (!RoKUi.CopyVanillaImage(box.gameObject, "Bkg"))
                RoKUi.AddImage(box.gameObject, RoKUi.PanelSprite, Color.white);
            VerticalLayoutGroup layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(34, 34, 28, 28);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            RoKUi.AddText(box, title, 30f, RoKMessages.TextColor,
                TextAlignmentOptions.Center, 44f);

            foreach (string[] tabLabels in tabRows)
            {
                RectTransform tabRow = RoKUi.AddRow(box, 44f);
                // The 528 px row width is split evenly, e.g. 4 labels give 132 px each; Mathf.Max
                // keeps an empty row from dividing by zero.
                float tabWidth = 528f / Mathf.Max(1, tabLabels.Length);
                foreach (string label in tabLabels)
                {
                    // Indices count across all rows, so rows {A,B} and {C} give C index 2; the
                    // local copy keeps each closure bound to its own index.
                    int index = w.Tabs.Count;
                    w.Tabs.Add(RoKUi.AddButton(tabRow, label, tabWidth,
                                               () => onTab(index), 40f));
                }
            }

            RectTransform inset = RoKUi.NewRect("Inset", box);
            if (!RoKUi.CopyVanillaImage(inset.gameObject, "sunken"))
                RoKUi.AddImage(inset.gameObject, RoKUi.InsetSprite,
                               new Color(1f, 1f, 1f, 0.9f));
            // Flexible height lets the inset take all vertical space left after the title, tab
            // rows and bottom row.
            inset.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;

            RectTransform scrollArea = RoKUi.NewRect("ScrollArea", inset);
            RoKUi.Stretch(scrollArea, 10f);
            RectTransform viewport = RoKUi.NewRect("Viewport", scrollArea);
            RoKUi.Stretch(viewport, 0f);
            // RectMask2D clips rows scrolled outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = RoKUi.NewRect("Content", viewport);
            // Anchored to the top with a top pivot, so as the size fitter grows the content it
            // extends downward and the first row stays at the top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup list = content.gameObject.AddComponent<VerticalLayoutGroup>();
            list.padding = new RectOffset(8, 8, 6, 6);
            list.spacing = 6f;
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            w.Content = content;

            ScrollRect scroll = scrollArea.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            // Clamped stops dragging past either end of the content.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            w._scrollbar = RoKUi.AddScrollbar(scrollArea);
            // The scrollbar is switched on and off by FitScroll, only when the content overflows.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            w._scroll = scroll;
            w._viewport = viewport;

            RectTransform bottomRow = RoKUi.AddRow(box, 46f);
            RoKUi.AddFlexible(bottomRow);
            RoKUi.AddButton(bottomRow, RoKMessages.Localize("$rok_treasury_close"), 160f, onClose);

            // Stays hidden until the caller activates Root.
            w.Root.SetActive(false);
            return w;
        }

        /// <summary>
        /// The text function runs once at once for the initial label and is kept until the next
        /// Clear.
        /// </summary>
        internal TMP_Text AddLive(Transform parent, Func<string> text)
        {
            TMP_Text label = RoKUi.AddLine(parent, text());
            _live.Add(new KeyValuePair<TMP_Text, Func<string>>(label, text));
            return label;
        }

        // Plain assignment, no rebuild.
        internal void UpdateLive()
        {
            foreach (KeyValuePair<TMP_Text, Func<string>> kv in _live)
            {
                // A label destroyed elsewhere compares equal to null and is skipped rather than
                // written to.
                if (kv.Key == null) continue;
                string text = kv.Value();
                // Only changed texts are assigned, so unchanged labels are left untouched on each
                // call.
                if (kv.Key.text != text) kv.Key.text = text;
            }
        }

        // Measure with the bar HIDDEN: shown-bar viewports are 26 px narrower and would count lines
        // that fit at full width as overflow. A one-pixel band keeps rounding from showing the bar.
        internal void FitScroll()
        {
            if (_viewport == null || _scrollbar == null) return;
            SetScrollbar(false);
            // The root is rebuilt first so the viewport has its final size, then the content so
            // its height reflects all rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)Root.transform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            // With a 400 px viewport, content of 400.8 px stays without a bar; 402 px shows it.
            if (Content.rect.height <= _viewport.rect.height + 1f) return;
            SetScrollbar(true);
            // The content is rebuilt again because the narrower viewport can rewrap text and
            // change its height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
        }

        private void SetScrollbar(bool visible)
        {
            // Detached from the ScrollRect while hidden so the ScrollRect does not drive a bar
            // that is switched off.
            if (_scroll != null) _scroll.verticalScrollbar = visible ? _scrollbar : null;
            _scrollbar.gameObject.SetActive(visible);
            // Pulls the viewport's right edge in by 26 px to make room for the bar.
            _viewport.offsetMax = new Vector2(visible ? -26f : 0f, 0f);
        }

        internal void Clear(int selectedTab)
        {
            // Live entries are dropped because the rows holding those labels are destroyed below.
            _live.Clear();
            // Snap to the top only when the tab changes; a refresh must not reset a
            // player who is scrolling to read.
            if (selectedTab != _lastTab && _scroll != null)
                _scroll.verticalNormalizedPosition = 1f;
            _lastTab = selectedTab;
            // Only the selected tab is disabled; an index matching no tab, such as -1, leaves
            // every tab clickable.
            for (int i = 0; i < Tabs.Count; i++)
                Tabs[i].interactable = i != selectedTab;
            // Rows are unparented before the deferred Destroy so they take no layout space meanwhile.
            for (int i = Content.childCount - 1; i >= 0; i--)
            {
                GameObject child = Content.GetChild(i).gameObject;
                child.SetActive(false);
                child.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(child);
            }
        }
    }
}
