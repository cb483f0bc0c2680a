/*
 * Harmony patches that open a TaxContext around each gather event and close it in a finalizer:
 * rock hits, tree damage, log destruction, destructible destruction and pickable picks. Two
 * further patches withhold tax from drops made while a context is open: the drop-table list and
 * the pickable drop. Finalizers run even when the patched method throws, so every Exit balances
 * its Enter. Each finalizer returns the incoming exception unchanged, so original failures still
 * surface.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings;

// Trees and rocks name the gatherer through the hit's attacker; pickables through the RPC sender.

// GetDropList is the funnel for ore deposits, rock piles, and any other list-based drop source.
[HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new[] { typeof(int) })]
internal static class DropTable_GetDropList_Tax
{
    // Runs after other postfixes, so the tax applies to the final drop list.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(List<GameObject> __result)
    {
        // Drops made outside any gather context are left untaxed.
        if (TaxContext.Depth > 0)
            TaxContext.TaxList(__result);
    }
}

[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
internal static class MineRock5_DamageArea_TaxContext
{
    /// <summary>
    /// A null hit, or an attacker that is not a Player, pushes an unnamed context whose rate comes
    /// from empty id and name.
    /// </summary>
    private static void Prefix(HitData hit) => TaxContext.Enter(hit?.GetAttacker() as Player, DropCategory.Rocks);

    /// <summary>
    /// Returning the exception as received leaves the original method's outcome unchanged while
    /// still popping the context.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
internal static class MineRock_RPC_Hit_TaxContext
{
    private static void Prefix(HitData hit) => TaxContext.Enter(hit?.GetAttacker() as Player, DropCategory.Rocks);

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
internal static class TreeBase_RPC_Damage_TaxContext
{
    private static void Prefix(HitData hit) => TaxContext.Enter(hit?.GetAttacker() as Player, DropCategory.Trees);

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

// Logs of a felled tree drop through TreeLog.Destroy, not TreeBase.RPC_Damage.
[HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Destroy), new[] { typeof(HitData), typeof(bool) })]
internal static class TreeLog_Destroy_TaxContext
{
    // Harmony injects arguments by parameter name, so this must be called hitData to match the
    // original method.
    private static void Prefix(HitData hitData) => TaxContext.Enter(hitData?.GetAttacker() as Player, DropCategory.Trees);

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

// Destructible drops go through DropOnDestroyed.OnDestroyed, which inherits the context
// opened here.
[HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy), new[] { typeof(HitData) })]
internal static class Destructible_Destroy_TaxContext
{
    // Drops under this context get no category, even when nested.
    private static void Prefix(HitData hit) => TaxContext.Enter(hit?.GetAttacker() as Player, DropCategory.None);

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
internal static class DropOnDestroyed_OnDestroyed_TaxContext
{
    /// <summary>
    /// The parameterless Enter copies the enclosing gatherer and rate with category None. Outside
    /// any context, it gets the rate for an empty id.
    /// </summary>
    private static void Prefix() => TaxContext.Enter();

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
internal static class Pickable_RPC_Pick_TaxContext
{
    /// <summary>
    /// The RPC sender is resolved to a player through ownership of that player's character ZDO.
    /// </summary>
    private static void Prefix(long sender) => TaxContext.Enter(sender, DropCategory.Pickables);

    private static Exception Finalizer(Exception __exception)
    {
        TaxContext.Exit();
        return __exception;
    }
}

// Pickable.Drop runs inside RPC_Pick. Its actual pickup prefab can differ from
// Pickable.m_itemPrefab, so the tax is withheld from the real drop here.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
internal static class Pickable_Drop_Tax
{
    /// <summary>
    /// Runs last among prefixes, so it sees the stack as other prefixes left it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(GameObject prefab, ref int stack)
    {
        if (TaxContext.Depth == 0 || prefab == null)
            return true;

        // For example, with stack 10, rate 0.15 and no carried fraction, 1.5 yields a tax of 1.
        // The 0.5 is carried forward, and 9 items drop.
        int tax = TaxCollector.Retain(prefab.name, stack, TaxContext.PlayerId, TaxContext.Rate);
        if (tax <= 0)
            return true;
        // When the whole stack is taxed, returning false skips the original Drop, so nothing
        // spawns.
        if (tax >= stack)
            return false;

        stack -= tax;
        return true;
    }
}
