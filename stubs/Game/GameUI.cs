// Stand-in for the game's screens: inventory, menu, HUD, messages, popups, tooltips, camera, input and cursor.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Builds the plain UI objects the game's screens are made of.</summary>
public static class UIParts
{
    public static RectTransform Rect(string name, Transform parent, bool stretch = false)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        if (stretch) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero; }
        return rect;
    }

    public static TMP_FontAsset Font;

    public static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Font;
        t.text = text;
        return t;
    }

    public static Image Image(GameObject go, string sprite)
    {
        var image = go.AddComponent<Image>();
        var tex = new Texture2D(8, 8);
        image.sprite = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        image.sprite.name = sprite;
        return image;
    }

    public static Button Button(string name, Transform parent, string label, Action onClick)
    {
        var rect = Rect(name, parent);
        Image(rect.gameObject, "button");
        var button = rect.gameObject.AddComponent<Button>();
        Text("Text", rect, label);
        if (onClick != null) button.onClick.AddListener(() => onClick());
        return button;
    }

    private static readonly Regex _tags = new Regex("<[^>]*>");
    /// <summary>Text without rich-text tags, as a player reads it.</summary>
    public static string Plain(string text) => _tags.Replace(text ?? "", "");
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public Transform m_player;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Scrollbar m_recipeListScroll;
    public Toggle m_pvp;
    public Container m_currentContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_inventoryRoot = UIParts.Rect("root", transform, true).gameObject;
        m_inventoryRoot.SetActive(false);
        var root = m_inventoryRoot.transform;
        m_player = UIParts.Rect("Player", root);
        UIParts.Image(m_player.gameObject, "woodpanel_playerinventory");
        UIParts.Image(UIParts.Rect("Bkg", m_player).gameObject, "woodpanel_playerinventory");
        UIParts.Image(UIParts.Rect("sunken", m_player).gameObject, "panel_interior_bkg_128");
        UIParts.Text("Title", m_player, "Inventory");
        m_pvp = UIParts.Rect("PVP", m_player).gameObject.AddComponent<Toggle>();
        UIParts.Text("Label", m_pvp.transform, "PvP");
        m_pvp.onValueChanged.AddListener(on => { if (Player.m_localPlayer != null) Player.m_localPlayer.SetPVP(on); });
        var tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        UIParts.Text("Topic", tooltipPrefab.transform, "");
        UIParts.Text("Text", tooltipPrefab.transform, "");
        Engine.MarkAsset(tooltipPrefab);
        m_pvp.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;
        m_container = UIParts.Rect("Container", root);
        m_containerName = UIParts.Text("container_name", m_container, "");
        m_takeAllButton = UIParts.Button("TakeAll", m_container, "Take all", TakeAll);
        UIParts.Rect("gamepad_hint", m_takeAllButton.transform).gameObject.AddComponent<UIGamePad>();
        var crafting = UIParts.Rect("Crafting", root);
        UIParts.Text("Title", crafting, "Crafting");
        m_recipeListScroll = UIParts.Rect("RecipeScroll", crafting).gameObject.AddComponent<Scrollbar>();
        UIParts.Image(m_recipeListScroll.gameObject, "scroll_bkg");
        m_recipeListScroll.handleRect = UIParts.Rect("Handle", m_recipeListScroll.transform);
        UIParts.Image(m_recipeListScroll.handleRect.gameObject, "scroll_handle");
    }

    private void TakeAll()
    {
        var player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    public void Show(Container container)
    {
        if (Player.m_localPlayer == null) return;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        m_containerName.text = container != null ? Localization.instance.Localize(container.m_name) : "";
        m_inventoryRoot.SetActive(true);
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_inventoryRoot.SetActive(false);
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player != null && ZInput.GetKeyDown(KeyCode.Tab) && !Menu.IsVisible()) Show(null);
            return;
        }
        if (player == null || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab))
        {
            Hide();
            m_hiddenFrame = Time.frameCount;
            return;
        }
        if (m_container.gameObject.activeSelf && m_currentContainer == null) m_container.gameObject.SetActive(false);
        UpdateCharacterStats(player);
    }

    public int m_hiddenFrame = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterStats(Player player)
    {
        m_pvp.interactable = player.CanSwitchPVP();
        if (m_pvp.isOn != player.IsPVPEnabled()) m_pvp.SetIsOnWithoutNotify(player.IsPVPEnabled());
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = UIParts.Rect("MenuRoot", transform, true).gameObject;
        UIParts.Text("Title", m_root.transform, "Menu");
        UIParts.Button("Continue", m_root.transform, "Continue", Hide);
        UIParts.Button("Quit", m_root.transform, "Quit", Application.Quit);
        m_root.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);

    /// <summary>Escape opens the menu (when nothing else took the key this frame) and closes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) || UnifiedPopup.IsVisible()) return;
        if (IsVisible()) Hide();
        else if (!InventoryGui.IsVisible() && (InventoryGui.instance == null || InventoryGui.instance.m_hiddenFrame != Time.frameCount)) Show();
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;

    private void Awake() => instance = this;

    /// <summary>Ctrl+F3 hides the HUD, as in the game.</summary>
    private void Update()
    {
        if (ZInput.GetKey(KeyCode.LeftControl) && ZInput.GetKeyDown(KeyCode.F3)) m_userHidden = !m_userHidden;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    /// <summary>Messages shown since the host's `screen` last read them.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
        UIParts.Font ??= ScriptableObject.CreateInstance<TMP_FontAsset>();
        UIParts.Font.name = "Averia";
        m_messageText = UIParts.Text("TopLeftMessage", transform, "");
        m_messageCenterText = UIParts.Text("CenterMessage", transform, "");
    }

    /// <summary>
    /// icon and queue are ignored here, so each call replaces the shown text at once. The game
    /// lists its top-left messages one after another, each with its icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool queue = false, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
        string line = "[" + type + "] " + UIParts.Plain(text);
        m_shown.Add(line);
        System.Console.WriteLine(line);
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string m_header, m_text;
    public abstract void Build(Transform panel);
}

public class YesNoPopup : PopupBase
{
    private readonly PopupButtonCallback _yes, _no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        m_header = localizeHeader ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        _yes = yesCallback;
        _no = noCallback;
    }

    public override void Build(Transform panel)
    {
        UIParts.Button("Yes", panel, "Yes", () => _yes?.Invoke());
        UIParts.Button("No", panel, "No", () => _no?.Invoke());
    }
}

/// <summary>The game's popup stack: the top popup is shown with its header, text and buttons.</summary>
public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    private readonly Stack<PopupBase> _stack = new Stack<PopupBase>();
    private GameObject _panel;

    private void Awake() => instance = this;

    public static void Push(PopupBase popup)
    {
        if (instance == null) return;
        instance._stack.Push(popup);
        instance.ShowTop();
    }

    public static void Pop()
    {
        if (instance == null || instance._stack.Count == 0) return;
        instance._stack.Pop();
        instance.ShowTop();
    }

    public static bool IsVisible() => instance != null && instance._stack.Count > 0;

    private void ShowTop()
    {
        if (_panel != null) { _panel.SetActive(false); Destroy(_panel); }
        _panel = null;
        if (_stack.Count == 0) return;
        var popup = _stack.Peek();
        transform.SetAsLastSibling();
        _panel = UIParts.Rect("Popup", transform, true).gameObject;
        UIParts.Text("Header", _panel.transform, popup.m_header);
        UIParts.Text("Text", _panel.transform, popup.m_text);
        popup.Build(_panel.transform);
    }
}

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

/// <summary>Gamepad key hints on the game's buttons.</summary>
public partial class UIGamePad : MonoBehaviour { }

/// <summary>Turns its object to face the camera each frame.</summary>
public partial class Billboard : MonoBehaviour
{
    public bool m_vertical, m_invert;

    private void LateUpdate()
    {
        var cam = GameCamera.instance;
        if (cam == null) return;
        Vector3 dir = cam.transform.position - transform.position;
        if (m_vertical) dir.y = 0f;
        if (m_invert) dir = -dir;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
    }
}

/// <summary>The local player's input: the use key reaches what the player hovers, unless a screen takes the input.</summary>
public partial class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Only the console, menu, inventory and popup block input here. The game's check also covers
    /// other screens, such as chat and text input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !UnifiedPopup.IsVisible();

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || !TakeInput() || !ZInput.GetKeyDown(KeyCode.E) || player.m_hovering == null) return;
        player.m_hovering.GetComponentInParent<Interactable>()?.Interact(player, false, false);
    }
}

/// <summary>The camera follows the local player; screens free the cursor.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 10f);
        var player = Player.m_localPlayer;
        if (player != null) transform.position = player.transform.position + new Vector3(0f, 2f, -m_distance);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || UnifiedPopup.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

public static partial class ZInput
{
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public static partial class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}
