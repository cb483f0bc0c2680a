/*
 * Keeps track of whether a castle location exists in the world and where it stands, and answers
 * distance questions against it. All distance checks work on the horizontal X/Z plane, so height
 * is ignored. On the server, ServerRefresh uses TryFind to scan the zone system's location
 * instances and passes the result to ServerSet. ServerSet applies the state only when it changed,
 * then logs it and broadcasts it. Apply is the shared step that stores the state and repaints the
 * map area. Reset clears the state without repainting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    internal static class CastleState
    {
        internal const float Radius = 40f;

        internal static bool HasCastle { get; private set; }
        internal static Vector3 Position { get; private set; }

        /// <summary>
        /// Compares squared distances, so no square root is needed. For example, a point 30 east
        /// and 30 north gives 900 + 900 = 1800, which is more than 40² = 1600, so it is outside
        /// even though each axis alone is within 40.
        /// </summary>
        internal static bool IsInside(Vector3 point)
        {
            if (!HasCastle) return false;
            float dx = point.x - Position.x, dz = point.z - Position.z;
            return dx * dx + dz * dz <= Radius * Radius;
        }

        /// <summary>
        /// When royal lands are on, the realm reaches out to the ring's outer edge, which is Radius
        /// plus the configured ring width; otherwise it is just the castle disc.
        /// </summary>
        internal static float RealmRadius => RoyalBuilding.Enabled ? RoyalBuilding.OuterRadius : Radius;

        // RoyalBuilding.IsInRing covers this disc too, so the widened realm is also the
        // building disc and the two cannot drift apart.
        internal static bool IsInRealm(Vector3 point)
        {
            if (!HasCastle) return false;
            float dx = point.x - Position.x, dz = point.z - Position.z;
            float r = RealmRadius;
            return dx * dx + dz * dz <= r * r;
        }

        internal static void Reset()
        {
            HasCastle = false;
            Position = Vector3.zero;
        }

        internal static void Apply(bool hasCastle, Vector3 position)
        {
            HasCastle = hasCastle;
            // Storing zero whenever there is no castle means every "no castle" state compares
            // equal in ServerSet's change check.
            Position = hasCastle ? position : Vector3.zero;
            CastleMapArea.Repaint();
        }

        internal static void ServerSet(bool hasCastle, Vector3 position)
        {
            // Skipping unchanged input keeps repeated refreshes from logging and broadcasting the
            // same state again.
            if (HasCastle == hasCastle && Position == position) return;
            Apply(hasCastle, position);
            ReignOfKingsPlugin.Log.LogInfo(!hasCastle ? "[Castle] No castle" : "[Castle] Position " + position);
            CastleNetwork.BroadcastState();
        }

        internal static void ServerRefresh()
        {
            if (TryFind(out _, out var instance)) ServerSet(true, instance.m_position);
            else ServerSet(false, Vector3.zero);
        }

        /// <summary>
        /// Returns the first castle met in dictionary order. On failure both outputs are left at
        /// their defaults, and the method also fails when the zone system does not exist yet.
        /// </summary>
        internal static bool TryFind(out Vector2s zone, out ZoneSystem.LocationInstance instance)
        {
            zone = default;
            instance = default;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> pair in zs.m_locationInstances)
            {
                if (!CastleLocation.IsCastle(pair.Value.m_location)) continue;
                zone = pair.Key;
                instance = pair.Value;
                return true;
            }
            return false;
        }

    }
}
