/*
 * Harmony patches keep the game's input, camera, scroll wheel and hover from acting while one of
 * the mod's menus is open. While a menu is open, player and controller input report false, the
 * cursor is unlocked and shown after each mouse-capture update, and the wheel reads zero. The
 * local player's hover targets are also cleared. The menu patch lets each menu check whether to
 * close before deciding whether the game's own menu runs.
 */
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings;

// The menus open like the game's own: the view stops, the cursor comes out.
// The player's hover is cleared while a menu is up, so the use key can't
// reach anything behind it.

internal static class RoKMenus
{
    internal static bool AnyOpen => TreasuryMenu.IsOpen || RealmMenu.IsOpen;

    internal static bool ClosedThisFrame => TreasuryMenu.ClosedThisFrame || RealmMenu.ClosedThisFrame;

    internal static void CheckClose()
    {
        TreasuryMenu.CheckClose();
        RealmMenu.CheckClose();
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class Player_TakeInput_Menu
{
    private static void Postfix(ref bool __result) { if (RoKMenus.AnyOpen) __result = false; }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class PlayerController_TakeInput_Menu
{
    private static void Postfix(ref bool __result) { if (RoKMenus.AnyOpen) __result = false; }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class GameCamera_UpdateMouseCapture_Menu
{
    private static void Postfix()
    {
        if (!RoKMenus.AnyOpen) return;
        // As a postfix this runs after the game has set its own capture, so the unlock holds for
        // the frame.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class Menu_Update_Menu
{
    private static bool Prefix()
    {
        RoKMenus.CheckClose();
        // Returning false makes Harmony skip the game's Menu.Update, both while a menu is open and
        // on the frame one closed.
        return !RoKMenus.AnyOpen && !RoKMenus.ClosedThisFrame;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class ZInput_GetMouseScrollWheel_Menu
{
    private static void Postfix(ref float __result) { if (RoKMenus.AnyOpen) __result = 0f; }
}

[HarmonyPatch(typeof(Player), "UpdateHover")]
internal static class Player_UpdateHover_Menu
{
    private static void Postfix(Player __instance)
    {
        // Every Player runs UpdateHover, so only the local player's hover is cleared.
        if (!RoKMenus.AnyOpen || __instance != Player.m_localPlayer) return;
        __instance.m_hovering = null;
        __instance.m_hoveringCreature = null;
    }
}
