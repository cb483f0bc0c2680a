/*
 * Adds an icon to the inventory screen that opens the realm window, and lets the player move it by
 * holding ctrl while dragging. A Harmony postfix on the inventory's Awake calls Ensure, which
 * builds the button under its own canvas on the root canvas; the static root reference stops later
 * Awakes from building a second one. RealmButtonView shows or hides the icon every frame.
 * RealmButtonDrag moves it and, on release, writes the new offset into the config entry.
 * ApplyPosition copies the stored offset back onto a button that has already been built.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReignOfKings
{
    // The realm button on the left of the inventory screen: click to open,
    // ctrl+drag to move it.
    internal static class RealmButton
    {
        /// <summary>
        /// Offset from the left edge and the vertical middle, because the button's anchors and
        /// pivot are at the left middle of the root rect; x = 20 puts its left side twenty units
        /// in.
        /// </summary>
        internal static readonly Vector2 DefaultPosition = new Vector2(20f, 0f);

        private const float IconSize = 64f;

        private static readonly Color NormalTint = new Color(0.68f, 0.68f, 0.68f, 1f);
        private static readonly Color HoverTint = Color.white;
        private static readonly Color PressedTint = new Color(0.45f, 0.45f, 0.45f, 1f);

        /// <summary>
        /// Create, SavePosition and ApplyPosition all read or write its Value, so it has to be
        /// bound before the inventory's Awake runs.
        /// </summary>
        internal static ConfigEntry<Vector2> CE_Position = null;

        private static GameObject _root;
        /// <summary>
        /// Limits a failed build to one warning, because Ensure tries again on every later
        /// inventory Awake while _root stays null.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Either ctrl key counts. The click listener ignores clicks made with ctrl held, so a
        /// ctrl+drag does not also open the menu.
        /// </summary>
        internal static bool CtrlHeld => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);

        // Called when the inventory is created; creates the button once.
        internal static void Ensure(InventoryGui gui)
        {
            if (_root != null) return;
            _root = Create(gui);
            if (_root == null && !_warned)
            {
                _warned = true;
                ReignOfKingsPlugin.Log.LogWarning("[Realm] Could not create the realm button.");
            }
        }

        private static GameObject Create(InventoryGui gui)
        {
            // Returns null without building anything if there is no parent canvas or the icon
            // sprite cannot be found; Ensure then tries again on the next Awake.
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            Sprite icon = CastleLocation.GetSprite("ico_reign_of_kings_menu");
            if (canvas == null || icon == null) return null;

            // The root covers the whole root canvas, so the button's anchored position is measured
            // against it, and Clamp uses the root's size as its bounds.
            RectTransform rootRect = RoKUi.NewRect("RoK_RealmButtonRoot", canvas.rootCanvas.transform);
            RoKUi.Stretch(rootRect, 0f);
            // A nested canvas with its own GraphicRaycaster lets the button take clicks and drags;
            // sorting is not overridden, so it keeps the parent canvas's order.
            Canvas rootCanvas = rootRect.gameObject.AddComponent<Canvas>();
            rootCanvas.overrideSorting = false;
            rootRect.gameObject.AddComponent<GraphicRaycaster>();

            RectTransform rect = RoKUi.NewRect("RoK_RealmButton", rootRect);
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(IconSize, IconSize);
            rect.anchoredPosition = CE_Position.Value;

            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // ColorBlock is a struct, so the tints are set on a copy and then assigned back as a
            // whole.
            ColorBlock colors = button.colors;
            colors.normalColor = NormalTint;
            // Selected uses the normal tint so the icon does not stay lit after a click.
            colors.selectedColor = NormalTint;
            colors.highlightedColor = HoverTint;
            colors.pressedColor = PressedTint;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // With navigation off, keyboard and gamepad focus never moves onto the button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => { if (!CtrlHeld) RealmMenu.Open(); });
            rect.gameObject.AddComponent<RealmButtonDrag>();
            AddTooltip(gui, rect.gameObject);

            // The view sits on the root, which stays active, and toggles only the child; a
            // deactivated root would no longer run its LateUpdate.
            rootRect.gameObject.AddComponent<RealmButtonView>().Button = rect.gameObject;
            return rootRect.gameObject;
        }

        // Reuse a vanilla tooltip prefab so the button shows the game's own
        // tooltip, borders and fonts instead of a plain text box.
        private static void AddTooltip(InventoryGui gui, GameObject go)
        {
            // The search includes inactive children. If no tooltip or prefab is found, the button
            // simply gets no tooltip.
            UITooltip vanilla = gui.GetComponentInChildren<UITooltip>(true);
            if (vanilla == null || vanilla.m_tooltipPrefab == null) return;
            UITooltip tooltip = go.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = vanilla.m_tooltipPrefab;
            tooltip.Set(RoKUi.L("$rok_realm"), RoKUi.L("$rok_realm_tooltip"));
        }

        internal static void SavePosition(Vector2 position)
        {
            CE_Position.Value = position;
        }

        internal static void ApplyPosition()
        {
            // Does nothing before the button exists, because Create reads the config value itself
            // when it builds.
            if (_root == null) return;
            RealmButtonView view = _root.GetComponent<RealmButtonView>();
            if (view != null && view.Button != null)
                ((RectTransform)view.Button.transform).anchoredPosition = CE_Position.Value;
        }

    }

    // Shows the button only while a local player exists and the HUD is not
    // hidden by the user.
    public class RealmButtonView : MonoBehaviour
    {
        internal GameObject Button = null;

        private void LateUpdate()
        {
            // Runs every frame, but SetActive is called only when the visibility actually changes.
            bool visible = Player.m_localPlayer != null && !Hud.IsUserHidden();
            if (Button.activeSelf != visible) Button.SetActive(visible);
        }
    }

    // Ctrl+drag to move the button, clamped to its parent rect.
    public class RealmButtonDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _rect = null;
        private Canvas _canvas = null;
        private bool _dragging;

        private void Awake()
        {
            _rect = (RectTransform)transform;
            _canvas = GetComponentInParent<Canvas>();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The decision is made once, at drag start; clearing pointerDrag drops the gesture so
            // the button does not move without ctrl.
            _dragging = RealmButton.CtrlHeld;
            if (!_dragging) eventData.pointerDrag = null;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            // Pointer deltas are in screen pixels and anchoredPosition is in canvas units, so the
            // delta is divided by the root scale factor, never by less than 0.01. At scale 2, a
            // 10-pixel move shifts the button by 5 units.
            float scale = _canvas != null ? _canvas.rootCanvas.scaleFactor : 1f;
            _rect.anchoredPosition = Clamp(_rect.anchoredPosition + eventData.delta / Mathf.Max(0.01f, scale));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;
            // Only the final position is saved, once per drag.
            RealmButton.SavePosition(_rect.anchoredPosition);
        }

        private Vector2 Clamp(Vector2 position)
        {
            RectTransform parent = _rect.parent as RectTransform;
            if (parent == null) return position;
            Vector2 parentSize = parent.rect.size;
            Vector2 size = _rect.rect.size;
            // x runs from 0 to the parent width minus the button width, because anchors and pivot
            // are on the left edge: a 1920-wide parent with a 64-wide icon gives 0..1856.
            float x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, parentSize.x - size.x));
            // y is measured from the vertical middle, so the limit is half the parent height minus
            // half the button either way: 1080 high with a 64 icon gives -508..508.
            float y = Mathf.Clamp(position.y, -parentSize.y * 0.5f + size.y * 0.5f, parentSize.y * 0.5f - size.y * 0.5f);
            return new Vector2(x, y);
        }
    }

    /// <summary>
    /// Calls Ensure after every InventoryGui Awake; the button is built only until one attempt
    /// succeeds.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class InventoryGui_Awake_RealmButton
    {
        private static void Postfix(InventoryGui __instance)
        {
            RealmButton.Ensure(__instance);
        }
    }
}
