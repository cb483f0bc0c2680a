using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings;

// Scopes tax assessment to derived resources: tree and rock harvesting and pickups. Other
// item-drop sources are deliberately not tax-withheld.
//
// The drop patches cannot tell who produced a drop, so gather events set a context naming the
// player and his tax rate, and the drop patches only withhold while inside one.
//
// RPC handlers name the peer directly; local harvesting (single-player, and the listen host
// gathering his own resources) resolves through the local player instead.
internal static class TaxContext
{
    /// Players currently named, innermost last. Gathering nests, so a stack is required.
    private static readonly Stack<(string playerId, float rate, DropCategory category)> _players = new();

    /// <summary>
    /// Depth above zero means a gather event is in progress, and only then do the drop patches
    /// withhold anything.
    /// </summary>
    internal static int Depth => _players.Count;
    internal static DropCategory Category => Depth > 0 ? _players.Peek().category : DropCategory.None;
    internal static string PlayerId => Depth > 0 ? _players.Peek().playerId : "";

    // The rate is decided once, when the gather event opens the context: it must not shift if
    // the player's standing changes while a harvest is under way.
    internal static float Rate => Depth > 0 ? _players.Peek().rate : TaxRules.RateFor("", "");

    /// <summary>
    /// A nested context with no player inherits the enclosing gatherer and rate, with the category
    /// reset to None.
    /// </summary>
    internal static void Enter() => _players.Push((PlayerId, Rate, DropCategory.None));

    // By character reference, for hits that carry the attacking character.
    // A null [player] leaves the gatherer unnamed.
    internal static void Enter(Player player, DropCategory category = DropCategory.None)
    {
        string id = "";
        string name = "";
        // An unresolved player keeps an empty id, and the rate is then whatever RateFor gives for
        // an unnamed player.
        if (player != null && ZNet.instance != null)
        {
            name = player.GetPlayerName();
            if (player == Player.m_localPlayer)
                id = KingClient.LocalUserId;
            else
            {
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    // Remote players are matched by their character's ZDO id in the player list.
                    if (info.m_characterID == player.GetZDOID())
                    {
                        id = info.m_userInfo.m_id.ToString();
                        break;
                    }
                }
            }
        }

        _players.Push((id, TaxRules.RateFor(id, name), category));
    }

    // By peer, for the RPCs Valheim routes: sender is always the connection owner.
    internal static void Enter(long sender, DropCategory category = DropCategory.None)
    {
        // A local sender is resolved through the local player, since its id comes from the client
        // rather than the player list.
        if (ZNet.instance != null && sender == ZNet.GetUID())
        {
            Enter(Player.m_localPlayer, category);
            return;
        }

        string id = "";
        string name = "";
        if (ZNet.instance != null && ZDOMan.instance != null)
        {
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                // A peer is matched by ownership of the player's character ZDO.
                if (zdo == null || zdo.GetOwner() != sender)
                    continue;

                id = info.m_userInfo.m_id.ToString();
                name = info.m_name;
                break;
            }
        }

        _players.Push((id, TaxRules.RateFor(id, name), category));
    }

    /// <summary>
    /// Popping an empty stack is ignored, so an unmatched Exit does no harm.
    /// </summary>
    internal static void Exit()
    {
        if (Depth > 0)
            _players.Pop();
    }

    // Withholds up to the gatherer's tax from a drop list; taxed items are removed rather than
    // dropped.
    internal static void TaxList(List<GameObject> drops)
    {
        if (drops.Count == 0 || Rate <= 0f)
            return;

        // Drops are counted per prefab name so that rounding runs once for each item type.
        Dictionary<string, int> present = new();
        foreach (GameObject d in drops)
        {
            if (d == null)
                continue;
            present.TryGetValue(d.name, out int held);
            present[d.name] = held + 1;
        }

        foreach (KeyValuePair<string, int> entry in present)
        {
            int tax = TaxCollector.Retain(entry.Key, entry.Value, PlayerId, Rate);
            if (tax <= 0)
                continue;

            // Trailing instances are removed so the drop order the gatherer sees is unchanged.
            for (int i = drops.Count - 1; i >= 0 && tax > 0; i--)
            {
                if (drops[i] != null && drops[i].name == entry.Key)
                {
                    drops.RemoveAt(i);
                    tax--;
                }
            }
        }
    }
}
