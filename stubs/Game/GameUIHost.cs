// The host program's screen side: boots the game's UI objects, runs console lines, and the host commands
// screen, click, drag, inventory and key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class Host
{
    static partial void BootUI(GameObject main)
    {
        var gui = new GameObject("GUI", typeof(RectTransform));
        var rect = (RectTransform)gui.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        gui.AddComponent<Canvas>();
        gui.AddComponent<GraphicRaycaster>();
        if (!Dedicated)
        {
            UIParts.Rect("MessageHud", gui.transform, true).gameObject.AddComponent<MessageHud>();
            UIParts.Rect("Hud", gui.transform, true).gameObject.AddComponent<Hud>();
            UIParts.Rect("Inventory_screen", gui.transform, true).gameObject.AddComponent<InventoryGui>();
            UIParts.Rect("Chat", gui.transform, true).gameObject.AddComponent<Chat>();
            UIParts.Rect("Menu", gui.transform, true).gameObject.AddComponent<Menu>();
            UIParts.Rect("UnifiedPopup", gui.transform, true).gameObject.AddComponent<UnifiedPopup>();
            new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            main.AddComponent<PlayerController>();
        }
        UIParts.Rect("Console", gui.transform, true).gameObject.AddComponent<Console>();
        Commands["screen"] = ShowScreen;
        Commands["click"] = a => Click(string.Join(" ", a));
        Commands["drag"] = Drag;
        Commands["inventory"] = a => ToggleInventory();
        Commands["key"] = PressKey;
    }

    static partial void RunConsoleCommand(string line, ref bool handled)
    {
        if (Console.instance != null) handled = Console.instance.TryRunCommand(line, true);
    }

    private static void ToggleInventory()
    {
        var gui = InventoryGui.instance;
        if (gui == null || Player.m_localPlayer == null) { System.Console.WriteLine(gui == null ? "no inventory screen" : "no player"); return; }
        if (InventoryGui.IsVisible()) gui.Hide(); else gui.Show(null);
        System.Console.WriteLine("inventory " + (InventoryGui.IsVisible() ? "open" : "closed"));
    }

    /// <summary>`key NAME` presses a key for one frame; `key NAME down|up` holds or releases it.</summary>
    private static void PressKey(string[] a)
    {
        string name = a.ElementAtOrDefault(0) ?? "";
        if (name.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) name = "LeftControl";
        if (name.Equals("esc", StringComparison.OrdinalIgnoreCase)) name = "Escape";
        if (!Enum.TryParse(name, true, out KeyCode key)) { System.Console.WriteLine("no key: " + name); return; }
        string mode = (a.ElementAtOrDefault(1) ?? "").ToLowerInvariant();
        // Unity's own Input class can only be read and has no SetHeld or Press, so key state here
        // is fed into the stub's Input rather than Unity's.
        if (mode == "down" || mode == "hold") Input.SetHeld(key, true);
        else if (mode == "up" || mode == "release") Input.SetHeld(key, false);
        else Input.Press(key);
    }

    private static string Label(Component c)
    {
        var text = c.GetComponentInChildren<TMP_Text>(true);
        string label = text != null ? UIParts.Plain(text.text).Trim() : "";
        return label.Length > 0 ? label.Replace('\n', ' ') : c.name;
    }

    /// <summary>The visible button (or toggle) whose label, else name, best matches: exact first, then contained.</summary>
    private static Selectable FindControl(string text, out string why)
    {
        why = "";
        var all = UnityEngine.Object.FindObjectsOfType<Selectable>().Where(s => (s is Button || s is Toggle) && s.isActiveAndEnabled).ToList();
        bool Is(string a) => string.Equals(a, text, StringComparison.OrdinalIgnoreCase);
        bool Has(string a) => a.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        var tests = new Func<Selectable, bool>[] { s => Is(Label(s)), s => Is(s.name), s => Has(Label(s)), s => Has(s.name) };
        foreach (var test in tests)
        {
            var found = all.Where(test).ToList();
            if (found.Count == 0) continue;
            var usable = found.FirstOrDefault(s => s.interactable);
            if (usable != null) return usable;
            why = "[" + Label(found[0]) + "] is disabled";
            return null;
        }
        why = "no button: " + text;
        return null;
    }

    private static void Click(string text)
    {
        var control = FindControl(text, out string why);
        if (control == null) { System.Console.WriteLine(why); return; }
        System.Console.WriteLine("clicked [" + Label(control) + "]");
        PointerInput.Click(control.gameObject);
    }

    /// <summary>`drag TEXT DX DY`: presses the control, moves the pointer by pixels and releases (held keys apply).</summary>
    private static void Drag(string[] a)
    {
        if (a.Length < 3) { System.Console.WriteLine("usage: drag TEXT DX DY"); return; }
        var control = FindControl(string.Join(" ", a.Take(a.Length - 2)), out string why);
        if (control == null) { System.Console.WriteLine(why); return; }
        var go = control.gameObject;
        PointerInput.Drag(go, new Vector2(float.Parse(a[a.Length - 2]), float.Parse(a[a.Length - 1])));
        var pos = ((RectTransform)go.transform).anchoredPosition;
        System.Console.WriteLine($"dragged [{Label(control)}] to ({pos.x:0}, {pos.y:0})");
    }

    /// <summary>What the player sees: messages since last time, status effects, hover text, claim bar, cursor, and
    /// every open window with its texts and buttons.</summary>
    private static void ShowScreen(string[] a)
    {
        var o = new StringBuilder();
        if (MessageHud.instance != null)
        {
            foreach (var m in MessageHud.instance.m_shown) o.AppendLine("message " + m);
            MessageHud.instance.m_shown.Clear();
        }
        var player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (var se in player.GetSEMan().GetStatusEffects())
            {
                string icon = UIParts.Plain(se.GetIconText());
                o.AppendLine("status " + UIParts.Plain(Localization.instance.Localize(se.m_name)) + (icon.Length > 0 ? " (" + icon + ")" : ""));
            }
            var hover = player.m_hovering != null ? player.m_hovering.GetComponentInParent<Hoverable>() : null;
            string hoverText = hover != null ? UIParts.Plain(hover.GetHoverText()).Trim() : "";
            if (hoverText.Length > 0) o.AppendLine("hover " + hoverText.Replace("\n", " | "));
        }
        // A bar drawn by IMGUI: a track, then a fill over it at the same place and height.
        var drawn = GUI.Drawn;
        // Unity's GUI keeps no list of what was drawn, so GUI.Drawn is the stub's own record of
        // IMGUI rects. The bar is the first later rect that shares x, y and height with an earlier
        // rect of nonzero width, and its share of that width is the fill: a 30-wide rect over a
        // 120-wide one prints "bar 25%".
        var bar = Enumerable.Range(0, drawn.Count).SelectMany(i => Enumerable.Range(i + 1, drawn.Count - i - 1)
            .Where(j => drawn[j].rect.x == drawn[i].rect.x && drawn[j].rect.y == drawn[i].rect.y && drawn[j].rect.height == drawn[i].rect.height && drawn[i].rect.width > 0f)
            .Select(j => drawn[j].rect.width / drawn[i].rect.width)).Take(1).ToList();
        if (bar.Count > 0) o.AppendLine($"bar {100f * bar[0]:0}%");
        o.AppendLine("cursor " + (ZCursor.LockState == CursorLockMode.None ? "free" : "locked"));
        foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.transform.parent == null && c.isActiveAndEnabled))
            foreach (Transform window in canvas.transform)
            {
                if (!window.gameObject.activeSelf || window.GetComponent<MessageHud>() != null) continue;
                var lines = new List<string>();
                Describe(window, lines);
                if (lines.Count == 0) continue;
                o.AppendLine("window " + window.name);
                foreach (var l in lines) o.AppendLine("  " + l);
            }
        System.Console.Write(o.ToString());
    }

    private static void Describe(Transform t, List<string> lines)
    {
        if (!t.gameObject.activeSelf) return;
        var control = t.GetComponent<Selectable>();
        if (control is Button || control is Toggle)
        {
            if (!control.enabled) return;
            string state = control is Toggle toggle ? (toggle.isOn ? "[x] " : "[ ] ") : "";
            lines.Add(state + "[" + Label(control) + "]" + (control.interactable ? "" : " (disabled)"));
            return;
        }
        var text = t.GetComponent<TMP_Text>();
        if (text != null && text.enabled)
            foreach (var line in UIParts.Plain(text.text).Split('\n'))
                if (line.Trim().Length > 0) lines.Add(line.Trim());
        foreach (Transform child in t) Describe(child, lines);
    }
}
