using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ReignOfKings;

// Shared look for the mod's own menus, copied from the game's:
// same wood panel, same button art.

internal static class RoKUi
{
    internal static readonly Color TextWhite = new(0.93f, 0.89f, 0.8f);
    internal static readonly Color TextGrey = new(0.65f, 0.62f, 0.55f);

    internal const string PanelSprite = "woodpanel_512x512";
    internal const string InsetSprite = "panel_interior_bkg_128";
    internal const string ButtonSprite = "button";

    // The font for new text; the game's default is used while it's unset.
    internal static TMP_FontAsset Font;

    internal static string L(string key, params string[] args) => RoKMessages.Localize(key, args);
    internal static string Minutes(float seconds) => RoKTime.Minutes(seconds);
    internal static string ItemName(string prefab) => L(RoKItems.SharedName(prefab));

    // Sprites the game ships with, found once and kept.
    private static readonly Dictionary<string, Sprite> _sprites = [];
    internal static Sprite GetSprite(string name)
    {
        // The cache is filled on the first call only, so sprites loaded later are never found. On
        // duplicate names the first sprite seen is kept.
        if (_sprites.Count == 0)
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && !_sprites.ContainsKey(sprite.name)) { _sprites[sprite.name] = sprite; }
        // Null when the game has no sprite of that name; AddImage then falls back to a flat color.
        return _sprites.TryGetValue(name, out var found) ? found : null;
    }

    // ---- layout parts -------------------------------------------------

    internal static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new(inset, inset);
        rect.offsetMax = new(-inset, -inset);
    }

    // An image copied from one the game already has, so it is the exact same
    // wood. Returns false if the game has nothing to copy from.
    internal static bool CopyVanillaImage(GameObject go, string childName)
    {
        // Copies from the inventory's player panel, so this only works once the game's inventory
        // screen exists.
        var player = InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
        var part = player != null ? player.Find(childName) : null;
        var source = part != null ? part.GetComponent<Image>() : null;
        if (source == null || source.sprite == null) return false;

        var image = go.AddComponent<Image>();
        image.sprite = source.sprite;
        image.type = source.type;
        image.color = source.color;
        image.material = source.material;
        // The multiplier is copied too, or the sliced border would draw at a different thickness
        // than the game's.
        image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        return true;
    }

    internal static void AddImage(GameObject go, string spriteName, Color color)
    {
        var image = go.AddComponent<Image>();
        image.sprite = GetSprite(spriteName);
        // Sliced image for bordered art, plain one for icons and cells.
        image.type = image.sprite != null && image.sprite.border != Vector4.zero
            ? Image.Type.Sliced : Image.Type.Simple;
        // With no sprite the image would be a plain white block, so it gets a dark brown fill
        // instead.
        image.color = image.sprite != null ? color : new Color(0.15f, 0.10f, 0.06f, 0.95f);
    }

    internal static RectTransform AddRow(Transform parent, float height)
    {
        var row = NewRect("Row", parent);
        var group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = 6f;
        group.childAlignment = TextAnchor.MiddleLeft;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        return row;
    }

    internal static void AddFlexible(Transform parent)
    {
        var rect = NewRect("Space", parent);
        rect.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
    }

    internal static TMP_Text AddText(Transform parent, string text, float size, Color color,
        TextAlignmentOptions align, float height, float width = -1f)
    {
        var rect = NewRect("Text", parent);
        // Keep it off until the text is in and it's inside the menu. Otherwise
        // the mesh's first frame is its default size, out at the top-left.
        rect.gameObject.SetActive(false);
        var tmp = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (Font != null) tmp.font = Font;
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = align;
        tmp.richText = true;
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        var layout = rect.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = height;
        if (width > 0) layout.preferredWidth = width;
        rect.gameObject.SetActive(true);
        return tmp;
    }

    internal static TMP_Text AddHeader(Transform parent, string text) =>
        AddText(parent, text, 22f, RoKMessages.TextColor, TextAlignmentOptions.Left, 30f);

    internal static TMP_Text AddLine(Transform parent, string text) =>
        AddText(parent, text, 18f, TextWhite, TextAlignmentOptions.Left, 26f);

    // Grey text that wraps, at a set height.
    internal static TMP_Text AddParagraph(Transform parent, string text, float height)
    {
        var line = AddText(parent, text, 16f, TextGrey, TextAlignmentOptions.Left, height);
        line.textWrappingMode = TextWrappingModes.Normal;
        return line;
    }

    // Text that fills its panel, top to bottom, long paragraphs included.
    internal static TMP_Text AddInfo(Transform parent, string text)
    {
        var line = AddText(parent, text, 16f, TextWhite, TextAlignmentOptions.TopLeft, -1f);
        line.textWrappingMode = TextWrappingModes.Normal;
        // Unset height, so the parent layout alone decides how tall the text is.
        line.GetComponent<LayoutElement>().preferredHeight = -1; // the parent sets it
        return line;
    }

    // "Gold 3, Wood 5" from a list of prefab names and amounts.
    internal static string AmountsText(List<KeyValuePair<string, int>> items)
    {
        var parts = new List<string>();
        foreach (var item in items) parts.Add(ItemName(item.Key) + " " + item.Value);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// An empty text 8 high, used only for its height.
    /// </summary>
    internal static void AddSpacer(Transform parent) =>
        AddText(parent, "", 8f, TextWhite, TextAlignmentOptions.Left, 8f);

    // A button in the game's own art: a copy of the take-all button, its
    // gamepad hints stripped off. Built plain only if the game hasn't got one.
    internal static Button AddButton(Transform parent, string text, float width,
        UnityAction onClick, float height = 40f)
    {
        var takeAll = InventoryGui.instance != null ? InventoryGui.instance.m_takeAllButton : null;
        GameObject go;

        if (takeAll != null)
        {
            // A copy of the take-all button, gamepad hints stripped off.
            go = UnityEngine.Object.Instantiate(takeAll.gameObject, parent, false);
            go.name = "Button";
            // The copy would still carry the take-all button's gamepad hints and bindings;
            // removing them keeps them off this button.
            foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(pad);
            go.SetActive(true);
        }
        else
        {
            go = NewRect("Button", parent).gameObject;
            AddImage(go, ButtonSprite, Color.white);
            go.AddComponent<Button>();
            AddText(go.transform, "", 18f, TextWhite, TextAlignmentOptions.Center, height);
        }

        var button = go.GetComponent<Button>();
        // A fresh event drops the take-all listeners that came with the copy, so a click only runs
        // onClick.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        button.interactable = true;

        // The first text under the button is its label, in the copy and in the plain build alike.
        var label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = text;
            label.textWrappingMode = TextWrappingModes.NoWrap;
        }
        // The copied button may already have a layout element; reusing it avoids adding a second
        // one.
        var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.preferredHeight = height;
        // Zero keeps buttons at their set width instead of growing to fill a row.
        layout.flexibleWidth = 0;
        return button;
    }

    // Art and colors of one, used for the scrollbar's own track and handle.
    private static void CopyLook(Image target, Image source, Color fallback)
    {
        if (source != null && source.sprite != null)
        {
            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }
        else
        {
            target.color = fallback;
        }
    }

    // A scrollbar in the game's own wood: the recipe list's one if the
    // game has it, a plain one if the game has nothing to copy from.
    internal const float ScrollbarWidth = 12f;
    internal const float ScrollbarSpacing = 14f;

    internal static Scrollbar AddScrollbar(RectTransform parent)
    {
        // The recipe list's scrollbar is the model; every part below has a fallback for when the
        // game hasn't built it.
        var recipeScroll = InventoryGui.instance != null ? InventoryGui.instance.m_recipeListScroll : null;
        var trackLook = recipeScroll != null ? recipeScroll.GetComponent<Image>() : null;
        var handleLook = recipeScroll != null && recipeScroll.handleRect != null ? recipeScroll.handleRect.GetComponent<Image>() : null;

        var rect = NewRect("Scrollbar", parent);
        // Anchored to the parent's right edge over its full height, 12 wide; the list beside it
        // must leave ScrollbarSpacing free.
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.sizeDelta = new Vector2(ScrollbarWidth, 0f);
        rect.anchoredPosition = Vector2.zero;

        var background = rect.gameObject.AddComponent<Image>();
        CopyLook(background, trackLook, new Color(0f, 0f, 0f, 0.35f));

        // The handle rides on its own area, inset a pixel from the track.
        var area = NewRect("Sliding Area", rect);
        Stretch(area, 1f);
        var handle = NewRect("Handle", area);
        handle.anchorMin = Vector2.zero;
        handle.anchorMax = Vector2.one;
        // Zero size fills the sliding area; the scrollbar resizes the handle itself by the list's
        // visible share.
        handle.sizeDelta = Vector2.zero;
        var handleImage = handle.gameObject.AddComponent<Image>();
        CopyLook(handleImage, handleLook, new Color(0.65f, 0.55f, 0.4f, 0.9f));

        var scrollbar = rect.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        if (recipeScroll != null)
        {
            scrollbar.transition = recipeScroll.transition;
            scrollbar.colors = recipeScroll.colors;
            scrollbar.spriteState = recipeScroll.spriteState;
        }
        else
        {
            var colors = scrollbar.colors;
            colors.normalColor = RoKMessages.TextColor;
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.8f, 0.65f, 0.25f, 1f);
            colors.selectedColor = RoKMessages.TextColor;
            scrollbar.colors = colors;
        }
        // Bottom-to-top means a value of 1 is the top of the list.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // Focusing it takes keyboard Up/Down away from the list it scrolls.
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        scrollbar.value = 1f; // top, until a list reports where it is
        rect.gameObject.SetActive(false); // shown only when the list scrolls
        return scrollbar;
    }

    // ---- guild pieces -------------------------------------------------

    // "The king of [guild icon] Name" on its own line, between a title and its details.
    internal static void AddGuildLine(Transform parent)
    {
        // An empty name means there is no king guild to show, so the line is skipped.
        if (KingClient.KingGuildName.Length == 0) return;
        AddIconLine(parent, RoKGuilds.Icon(KingClient.KingGuildId), L("$rok_guild_king_line", KingClient.KingGuildName));
    }

    // One line of text with an icon before it.
    internal static TMP_Text AddIconLine(Transform parent, Sprite icon, string text, float height = 30f)
    {
        var row = AddRow(parent, height);
        if (icon != null)
        {
            var iconRect = NewRect("Icon", row);
            var image = iconRect.gameObject.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            var layout = iconRect.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = 28f;
            layout.preferredHeight = 28f;
        }
        var line = AddText(row, text, 18f, TextWhite, TextAlignmentOptions.Left, height);
        line.GetComponent<LayoutElement>().flexibleWidth = 1f;
        return line;
    }

    // The picture of an item, from the game itself.
    internal static Sprite ItemIcon(string prefab)
    {
        var item = RoKItems.Find(prefab);
        // Null if the prefab is unknown or has no icons; the first icon is the one used.
        return item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
    }

    // A cost laid out like the game's own: each ingredient's name followed by
    // how many the player has out of what's needed, green when there's enough,
    // red when not. have returns the player's amount of each prefab.
    internal static string CostText(List<KeyValuePair<string, int>> cost, Func<string, long> have)
    {
        var parts = new List<string>();
        foreach (var item in cost)
        {
            var got = have(item.Key);
            // Enough means at least the amount needed; exactly equal counts as enough.
            var color = got >= item.Value ? "#9fdf9f" : "#df8f8f";
            parts.Add(ItemName(item.Key) + " <color=" + color + ">" + got + "/" + item.Value + "</color>");
        }
        return string.Join(", ", parts);
    }
}
