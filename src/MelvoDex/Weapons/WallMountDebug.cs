/*
 * Debug entry points and pure helper rules for placing wall-mount cases. WallMountDebugApi passes
 * requests to WallMountRuntime. It turns any exception into a false result with a message, and
 * logs a warning. WallMountDebugRules holds checks that touch no scene state. They give a refusal
 * reason in a fixed priority order, look up a weapon by name, sort valid tiles by distance from a
 * point, and test spacing between mounts. These helpers use System.Numerics.Vector3, while
 * TryBuild hands the runtime a UnityEngine.Vector3.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BepInEx.Logging;
using BetterArmory;

namespace MelvoDex.Weapons
{
    public static class WallMountDebugApi
    {
        public const int ProtocolVersion = 1;

        /// <summary>
        /// The three coordinates become a UnityEngine.Vector3 for the runtime. Whatever the runtime
        /// reports ends up in result.
        /// </summary>
        public static bool TryBuild(string weapon, float x, float y, float z, out string result)
        {
            try
            {
                return WallMountRuntime.DebugBuild(weapon, new UnityEngine.Vector3(x, y, z), out result);
            }
            catch (Exception e)
            {
                return Fail("build", e, out result);
            }
        }

        public static bool TryList(out string result)
        {
            try
            {
                result = WallMountRuntime.DebugList();
                return true;
            }
            catch (Exception e)
            {
                return Fail("list", e, out result);
            }
        }

        public static bool TryRemove(out string result)
        {
            try
            {
                return WallMountRuntime.DebugRemove(out result);
            }
            catch (Exception e)
            {
                return Fail("remove", e, out result);
            }
        }

        /// <summary>
        /// The caller's result gets only the exception message, while the log gets the whole
        /// exception text. It returns false so callers can return its value directly.
        /// </summary>
        private static bool Fail(string what, Exception e, out string result)
        {
            Plugin.Log?.LogWarning("[WallMount] debug " + what + " failed safely: " + e);
            result = "failed: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Order identifies a tile in the list that TileOrder returns. A tile with Valid false is left
    /// out of that list.
    /// </summary>
    internal readonly struct WallMountDebugTile
    {
        internal readonly int Order;
        internal readonly bool Valid;
        internal readonly Vector3 BoundsMin;
        internal readonly Vector3 BoundsMax;

        internal WallMountDebugTile(int order, bool valid, Vector3 boundsMin, Vector3 boundsMax)
        {
            Order = order;
            Valid = valid;
            BoundsMin = boundsMin;
            BoundsMax = boundsMax;
        }
    }

    internal static class WallMountDebugRules
    {
        internal const float DebugCaseSpacing = 2f;
        internal const string HostOnly = "host only";
        internal const string NoFacility = "no facility is generated; land first";
        internal const string ShipLeaving = "the ship is leaving";
        internal const string PassRunning = "the scrap pass is running";
        internal const string NoBundle = "the wall mount bundle is not loaded";
        internal const string PointNotFinite = "the asked point is not finite";
        internal const string NoWallSpot = "no room has a free wall spot that passes the rules";

        /// <summary>
        /// Compared against squared distances, so mounts must be at least 2 units apart without
        /// taking a square root.
        /// </summary>
        private const float MinMountSpacingSquared = 4f;

        /// <summary>
        /// Checks run in a fixed order and the first one that fails is returned. For example, a
        /// client with no facility gets "host only". A null result means every check passed.
        /// </summary>
        internal static string BuildRefusal(bool host, bool facility, bool shipLeaving,
            bool inPass, bool bundleLoaded, Vector3 point)
        {
            if (!host)
            {
                return HostOnly;
            }
            if (!facility)
            {
                return NoFacility;
            }
            if (shipLeaving)
            {
                return ShipLeaving;
            }
            if (inPass)
            {
                return PassRunning;
            }
            if (!bundleLoaded)
            {
                return NoBundle;
            }
            // float.IsFinite is false for NaN and for both infinities.
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z))
            {
                return PointNotFinite;
            }
            return null;
        }

        /// <summary>
        /// Adds one entry per pose, in the order of WallMountRules.Poses. A weapon used by several
        /// poses therefore appears more than once.
        /// </summary>
        internal static List<(string Id, string DisplayName)> PoseWeapons()
        {
            var list = new List<(string Id, string DisplayName)>(WallMountRules.Poses.Count);
            for (int i = 0; i < WallMountRules.Poses.Count; i++)
            {
                string id = WallMountRules.Poses[i].WeaponId;
                list.Add((id, WeaponCatalog.ById(id).DisplayName));
            }
            return list;
        }

        /// <summary>
        /// Returns null and sets index on success; otherwise it returns a message and index stays
        /// -1. An exact match on id or display name, ignoring case, is tried first and the first
        /// one wins. If none matches, a substring of the display names must match exactly one
        /// weapon.
        /// </summary>
        internal static string MatchWeapon(string query, IReadOnlyList<(string Id, string DisplayName)> weapons, out int index)
        {
            index = -1;
            // A null query counts as empty, and surrounding whitespace is trimmed.
            string q = query != null ? query.Trim() : string.Empty;
            if (q.Length == 0)
            {
                return "no weapon was named (known: " + Names(weapons) + ")";
            }

            for (int i = 0; i < weapons.Count; i++)
            {
                if (string.Equals(weapons[i].Id, q, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(weapons[i].DisplayName, q, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return null;
                }
            }

            var hits = new List<string>();
            int first = -1;
            for (int i = 0; i < weapons.Count; i++)
            {
                string name = weapons[i].DisplayName;
                // Only display names are searched for substrings, never ids. For example, "gun"
                // against "Shotgun" and "Handgun" gives 2 hits and an ambiguity message.
                if (name != null && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (first < 0)
                    {
                        first = i;
                    }
                    hits.Add(name);
                }
            }

            if (hits.Count == 1)
            {
                // With exactly one hit, first is the index of that hit.
                index = first;
                return null;
            }
            if (hits.Count > 0)
            {
                return "weapon name '" + q + "' is ambiguous, it matches " + hits.Count + ": " + string.Join(", ", hits);
            }

            return "no weapon matches '" + q + "' (known: " + Names(weapons) + ")";
        }

        private static string Names(IReadOnlyList<(string Id, string DisplayName)> weapons)
        {
            var names = new string[weapons.Count];
            for (int i = 0; i < weapons.Count; i++)
            {
                names[i] = weapons[i].DisplayName;
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Clamping gives the nearest point in the box, which is 0 away when the point is inside.
        /// Example: box (0,0,0)–(2,2,2) and point (5,1,1) clamp to (2,1,1), giving a distance of 3.
        /// </summary>
        internal static float BoundsDistance(Vector3 boundsMin, Vector3 boundsMax, Vector3 point)
        {
            return Vector3.Distance(point, Vector3.Clamp(point, boundsMin, boundsMax));
        }

        internal static List<int> TileOrder(IReadOnlyList<WallMountDebugTile> tiles, Vector3 point)
        {
            var keyed = new List<(float Distance, int Order)>(tiles.Count);
            for (int i = 0; i < tiles.Count; i++)
            {
                WallMountDebugTile t = tiles[i];
                if (t.Valid)
                {
                    keyed.Add((BoundsDistance(t.BoundsMin, t.BoundsMax, point), t.Order));
                }
            }

            // Tuples compare Distance first and then Order, so tiles at equal distance come out in
            // ascending Order.
            keyed.Sort();

            var orders = new List<int>(keyed.Count);
            for (int i = 0; i < keyed.Count; i++)
            {
                orders.Add(keyed[i].Order);
            }
            return orders;
        }

        /// <summary>
        /// An empty mount list passes. Being exactly 2 units away also passes, because the
        /// comparison is strict.
        /// </summary>
        internal static bool Spaced(Vector3 spot, IReadOnlyList<Vector3> mounts)
        {
            for (int i = 0; i < mounts.Count; i++)
            {
                if (Vector3.DistanceSquared(spot, mounts[i]) < MinMountSpacingSquared)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
