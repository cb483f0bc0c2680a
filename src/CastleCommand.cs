using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace ReignOfKings
{
    internal delegate void Notify(string key, params string[] args);

    /// <summary>
    /// <c>rokcastleplace [force]</c> or <c>rokcastleplace &lt;x&gt; &lt;z&gt; [force]</c> - the operator command
    /// that places the castle location. Posted to the server, where admin status is checked.
    /// </summary>
    /// <remarks>
    /// <c>force</c> is needed to replace an existing castle. The old one is removed only
    /// once the new one exists.
    /// </remarks>
    internal static class CastleCommand
    {
        internal const string CommandName = "rokcastleplace";

        /// <summary>
        /// The zone system GenerateRandom runs in, so that a second command cannot start a parallel
        /// generation there. A destroyed one never matches, as its stopped coroutine skips the reset.
        /// </summary>
        private static ZoneSystem _generating;

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                Print("$rok_cmd_noworld");
                return;
            }

            bool force = false;
            List<float> coordinates = new List<float>();
            // Index 0 is the command name. "force" may appear anywhere among the other arguments.
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, "force", StringComparison.OrdinalIgnoreCase))
                {
                    force = true;
                }
                else
                {
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        Print("$rok_cmd_usage");
                        return;
                    }
                    coordinates.Add(value);
                }
            }

            // Either no coordinates (a random site) or exactly x and z are accepted. A single
            // number is refused.
            if (coordinates.Count != 0 && coordinates.Count != 2)
            {
                Print("$rok_cmd_usage");
                return;
            }

            bool hasPosition = coordinates.Count == 2;
            // Unused coordinates are sent as 0. Execute ignores them when hasPosition is false.
            float x = hasPosition ? coordinates[0] : 0f;
            float z = hasPosition ? coordinates[1] : 0f;

            if (net.IsServer())
            {
                Execute(force, hasPosition, x, z, Print);
            }
            else
            {
                ZRpc rpc = net.GetServerRPC();
                if (rpc == null)
                {
                    Print("$rok_cmd_noworld");
                }
                else
                {
                    ZPackage pkg = new ZPackage();
                    // RPC_Command reads these fields back in this exact order: force, hasPosition,
                    // x, z.
                    pkg.Write(force);
                    pkg.Write(hasPosition);
                    pkg.Write(x);
                    pkg.Write(z);
                    rpc.Invoke("RoK_CastleCommand", pkg);
                }
            }
        }

        internal static void RPC_Command(ZRpc rpc, ZPackage pkg)
        {
            // Every reply is logged on the server as well as sent to the caller, so there is a
            // record of who placed what.
            Notify reply = delegate(string key, string[] args)
            {
                ReignOfKingsPlugin.Log.LogInfo("[Castle] " + key + " " + string.Join(" ", args));
                RoKMessages.Tell(rpc, key, args);
            };

            // The admin check runs before the package is read, so a non-admin never reaches
            // placement.
            if (!CastleNetwork.IsAdmin(rpc))
            {
                reply("$rok_cmd_notadmin");
                return;
            }

            bool force = pkg.ReadBool();
            bool hasPosition = pkg.ReadBool();
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            Execute(force, hasPosition, x, z, reply);
        }

        /// <param name="force">Replace the existing castle once the replacement exists.</param>
        /// <param name="hasPosition">An explicit position was given, so placement is synchronous.</param>
        /// <param name="x">Coordinate. Only read when <paramref name="hasPosition"/> is set.</param>
        /// <param name="z">Coordinate. Only read when <paramref name="hasPosition"/> is set.</param>
        private static void Execute(bool force, bool hasPosition, float x, float z, Notify reply)
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                reply("$rok_cmd_noworld");
                return;
            }

            // Only one generation may run at a time.
            if (_generating == zoneSystem)
            {
                reply("$rok_cmd_busy");
                return;
            }

            ZoneSystem.ZoneLocation location = zoneSystem.GetLocation("QUALETRO_Location_ReignOfKings");
            if (location == null || !location.m_prefab.IsValid)
            {
                reply("$rok_cmd_missing");
                return;
            }

            // The configuration is applied before the existing castle is looked up and before any
            // placement.
            CastleLocation.ApplyConfig(location);

            // Without force, an existing castle is reported and left in place.
            bool replacing = CastleState.TryFind(out Vector2s oldZone, out ZoneSystem.LocationInstance oldInstance);
            if (replacing && !force)
            {
                reply("$rok_cmd_exists", FormatPosition(oldInstance.m_position));
                return;
            }

            if (hasPosition)
            {
                // Only the old castle is removed, and only once the new one exists.
                if (PlaceAt(zoneSystem, location, new Vector3(x, 0f, z), reply) && replacing)
                {
                    Remove(zoneSystem, oldZone, oldInstance);
                    reply("$rok_cmd_removed");
                }
                return;
            }

            // A random site is searched for over several frames, so the result is reported later
            // from the coroutine.
            zoneSystem.StartCoroutine(GenerateRandom(zoneSystem, location, reply));
        }

        /// <summary>
        /// Removes one instance from the zone system's caches and, if it was placed,
        /// destroys the castle's location proxies within its radius.
        /// </summary>
        private static void Remove(ZoneSystem zoneSystem, Vector2s zone, ZoneSystem.LocationInstance instance)
        {
            // The instance is removed from every cache so the zone system does not place it or
            // report it again.
            zoneSystem.m_locationInstances.Remove(zone);

            foreach (List<ZoneSystem.LocationInstance> instances in zoneSystem.m_locationIDCache.Values)
            {
                instances.Remove(instance);
            }
            foreach (List<ZoneSystem.LocationInstance> instances in zoneSystem.m_locationGroupCache.Values)
            {
                instances.Remove(instance);
            }
            foreach (List<ZoneSystem.LocationInstance> instances in zoneSystem.m_locationMaxGroupCache.Values)
            {
                instances.Remove(instance);
            }

            if (instance.m_placed)
            {
                float radius = Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius);
                List<ZDO> proxies = new List<ZDO>();
                int cursor = 0;
                // The iterative search is repeated until it reports completion, which collects
                // every proxy of that prefab.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(zoneSystem.m_locationProxyPrefab.name, proxies, ref cursor))
                {
                }
                foreach (ZDO proxy in proxies)
                {
                    // Only proxies of this location within its radius are destroyed, so other
                    // locations nearby are kept.
                    if (proxy.GetInt(ZDOVars.s_location) != CastleLocation.PrefabHash)
                    {
                        continue;
                    }
                    if (Utils.DistanceXZ(proxy.GetPosition(), instance.m_position) > radius)
                    {
                        continue;
                    }
                    // Ownership is taken first so that this session is the one that destroys the
                    // object.
                    proxy.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(proxy);
                }
                // Icons are resent to every peer, so that the removed castle disappears from their
                // maps.
                zoneSystem.SendLocationIcons(0L);
            }

            // The cached castle state is refreshed last, after all caches and proxies are cleared.
            CastleState.ServerRefresh();
        }

        /// <param name="pos">Ground position. Y is ignored and re-read from the terrain.</param>
        private static bool PlaceAt(ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location, Vector3 pos, Notify reply)
        {
            Vector2s zone = ZoneSystem.GetZone(pos);
            // Each zone holds at most one location instance, so an occupied zone is refused.
            if (zoneSystem.m_locationInstances.ContainsKey(zone))
            {
                reply("$rok_cmd_zonetaken");
                return false;
            }

            // Keep the castle inside its zone so it does not straddle the zone border.
            float margin = Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius);
            Vector3 zoneCentre = ZoneSystem.GetZonePos(zone);
            // Zones are 64 units wide, so the half-width is 32. With a margin of 20, a centre x of
            // 0 allows x from -12 to 12.
            pos.x = Mathf.Clamp(pos.x, zoneCentre.x - 32f + margin, zoneCentre.x + 32f - margin);
            pos.z = Mathf.Clamp(pos.z, zoneCentre.z - 32f + margin, zoneCentre.z + 32f - margin);

            pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            // A site less than 3 units above the water level is refused.
            if (pos.y - ZoneSystem.instance.m_waterLevel < 3f)
            {
                reply("$rok_cmd_water", 3f.ToString("0"));
                return false;
            }

            // A zone that has not been generated yet only gets the location registered;
            // it is spawned when the zone is generated.
            if (!zoneSystem.IsZoneGenerated(zone))
            {
                // The returned true still lets Execute remove the old castle, even though the new
                // one only exists as a registration.
                zoneSystem.RegisterLocation(location, pos, false);
                reply("$rok_cmd_pending", FormatPosition(pos));
                return true;
            }

            try
            {
                zoneSystem.RegisterLocation(location, pos, true);
                // There are 16 steps of 22.5 degrees, which gives a full 360-degree range of
                // rotations.
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
                zoneSystem.SpawnLocation(location, UnityEngine.Random.Range(0, 99999), pos, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false);
            }
            catch (Exception ex)
            {
                // A half-finished placement is not kept.
                // The instance registered just above is undone, so a failed spawn does not leave
                // the zone taken.
                if (zoneSystem.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance failed))
                {
                    Remove(zoneSystem, zone, failed);
                }
                ReignOfKingsPlugin.Log.LogError("[Castle] Placement failed: " + ex.Message);
                reply("$rok_cmd_failed");
                return false;
            }
            zoneSystem.SendLocationIcons(0L);
            reply("$rok_cmd_placed", FormatPosition(pos));
            return true;
        }

        /// <summary>
        /// Generates one site through the zone system's own location generator, then
        /// removes the old castle if a new one was placed.
        /// </summary>
        private static IEnumerator GenerateRandom(ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location, Notify reply)
        {
            _generating = zoneSystem;
            reply("$rok_cmd_searching");

            // The existing castle is read again here, because the state may have changed since
            // Execute checked it.
            bool replacing = CastleState.TryFind(out Vector2s oldZone, out ZoneSystem.LocationInstance oldInstance);

            bool unique = location.m_unique;
            int quantity = location.m_quantity;
            try
            {
                // While replacing, allow one more instance than exists so the new one can
                // be placed beside the old one.
                if (replacing)
                {
                    // A unique location with its quantity already reached would never be placed.
                    // Both limits are lifted for this one run.
                    location.m_unique = false;
                    location.m_quantity = zoneSystem.CountNrOfLocation(location) + 1;
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                ZPackage iterations = new ZPackage();
                yield return zoneSystem.GenerateLocationsTimeSliced(location, stopwatch, iterations);
            }
            finally
            {
                // The finally block restores the limits and the busy flag even if generation
                // throws. A stopped coroutine skips it, so the flag names a zone system.
                location.m_unique = unique;
                location.m_quantity = quantity;
                _generating = null;
            }

            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in zoneSystem.m_locationInstances)
            {
                if (!CastleLocation.IsCastle(entry.Value.m_location))
                {
                    continue;
                }
                // The old castle's zone is skipped, so the first castle found elsewhere counts as
                // the new one.
                if (replacing && entry.Key == oldZone)
                {
                    continue;
                }

                Vector3 position = entry.Value.m_position;
                if (replacing)
                {
                    // The old castle is removed only after a new instance has been found, so the
                    // world is never left without one.
                    Remove(zoneSystem, oldZone, oldInstance);
                    reply("$rok_cmd_removed");
                }
                reply("$rok_cmd_pending", FormatPosition(position));
                yield break;
            }

            // If no new instance exists after generation, the old castle is kept and failure is
            // reported.
            reply("$rok_cmd_failed");
        }

        private static string FormatPosition(Vector3 pos)
        {
            // The invariant culture keeps the number format the same on every locale.
            return "(" + pos.x.ToString("0", CultureInfo.InvariantCulture) + ", " + pos.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        internal static void Print(string key, params string[] args)
        {
            RoKMessages.Show(MessageHud.MessageType.TopLeft, key, args);
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Castle
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand(CastleCommand.CommandName, RoKMessages.Localize("$rok_cmd_desc_castle"), CastleCommand.Run);
        }
    }
}
