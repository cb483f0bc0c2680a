using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings;

// Withholds the tax slice of shared resources.
//
// Tax is retained from the gatherer's drop stack before it is spawned into the world.
// Rounding keeps a persistent per-player fraction per item rather than deducting a separate
// item after the drop.
internal static class TaxCollector
{
    internal const string RpcTax = "RoK_Tax";

    // Bounds the time between a resource being gathered and the tax appearing in the vault.
    internal const float SendSeconds = 15f;

    /// <summary>
    /// The leftover fraction is kept per player and item, so small gathers still add up to whole
    /// items.
    /// </summary>
    private static readonly Dictionary<(string playerId, string itemId), float> _fractions = new();
    private static readonly Dictionary<string, int> _pending = new();
    /// <summary>
    /// Pending tax is batched and sent at most once every SendSeconds.
    /// </summary>
    private static float _lastSend;

    internal static void Reset()
    {
        _fractions.Clear();
        _pending.Clear();
        _lastSend = Time.time;
    }

    // Returns how many of [amount] are withheld as tax and queues them for the vault.
    internal static int Retain(string prefabName, int amount, string playerId, float rate)
    {
        if (amount <= 0 || rate <= 0f || !TaxRules.IsTaxable(prefabName))
            return 0;

        _fractions.TryGetValue((playerId, prefabName), out float fraction);
        // For example, at a rate of 0.1, gathering 3 items three times gives 0.3, 0.6 and 0.9,
        // then 1.2 on the fourth, which withholds 1 and keeps 0.2.
        fraction += amount * rate;

        // Tax is capped at the stack size, so a large stored fraction can never withhold more
        // items than this drop holds.
        int tax = Mathf.Min(amount, Mathf.FloorToInt(fraction));
        _fractions[(playerId, prefabName)] = fraction - tax;

        if (tax > 0)
        {
            _pending.TryGetValue(prefabName, out int held);
            _pending[prefabName] = held + tax;
        }

        return tax;
    }

    internal static void Tick()
    {
        if (_pending.Count == 0)
            return;
        if (Time.time - _lastSend < SendSeconds)
            return;

        Flush();
    }

    internal static void Flush()
    {
        // The timer resets even when sending fails, so a disconnected client retries every
        // SendSeconds instead of every tick.
        _lastSend = Time.time;
        if (_pending.Count == 0)
            return;

        ZNet zNet = ZNet.instance;
        if (zNet == null)
            return;

        ZRpc toServer = zNet.IsServer() ? null : zNet.GetServerRPC();
        if (!zNet.IsServer() && (toServer == null || !toServer.IsConnected()))
            return;   // retried on the next pass

        ZPackage pkg = new();
        pkg.Write(_pending.Count);
        foreach (KeyValuePair<string, int> entry in _pending)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }

        if (zNet.IsServer())
        {
            // Listen host: this is the vault, nothing to transmit.
            pkg.SetPos(0);
            TaxVault.Receive(pkg);
            _pending.Clear();
        }
        else
        {
            toServer.Invoke(RpcTax, pkg);
            _pending.Clear();
        }
    }
}
