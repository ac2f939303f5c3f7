/*
 * Classifies weapon contacts as leaving a bullet hole or a melee mark, and maps a surface tag
 * string to a Metal, Wood or Default impact family.
 */
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>Maps weapon contacts and surface tags to world impact families.</summary>
    internal static class WeaponWorldImpactFamilies
    {
        /// <summary>
        /// Only shots leave holes; melee contacts and any other kinds do not.
        /// </summary>
        internal static bool LeavesBulletHole(WeaponWorldContactKind kind)
        {
            return kind == WeaponWorldContactKind.Shot;
        }

        /// <summary>
        /// Exactly the three melee kinds leave marks; a shot leaves a hole instead.
        /// </summary>
        internal static bool LeavesMark(WeaponWorldContactKind kind)
        {
            return kind == WeaponWorldContactKind.MeleeChop
                || kind == WeaponWorldContactKind.MeleeSlash
                || kind == WeaponWorldContactKind.MeleeBlunt;
        }

        /// <summary>
        /// A null or empty tag gives Default. The metal fragments are tested before the wood ones,
        /// so a tag containing both, such as "MetalPlank", maps to Metal.
        /// </summary>
        internal static WeaponWorldImpactFamily ForSurfaceTag(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return WeaponWorldImpactFamily.Default;

            // Exact tags first.
            if (tag == "Catwalk" || tag == "Aluminum")
                return WeaponWorldImpactFamily.Metal;
            if (tag == "Wood" || tag == "Tree")
                return WeaponWorldImpactFamily.Wood;

            if (TagContains(tag, "metal") || TagContains(tag, "steel")
                || TagContains(tag, "alumin")
                || TagContains(tag, "catwalk") || TagContains(tag, "grate"))
            {
                return WeaponWorldImpactFamily.Metal;
            }
            if (TagContains(tag, "wood") || TagContains(tag, "plank") || TagContains(tag, "tree"))
                return WeaponWorldImpactFamily.Wood;
            return WeaponWorldImpactFamily.Default;
        }

        private static bool TagContains(string tag, string fragment)
        {
            // Case-insensitive ordinal substring test, so "SteelBeam" matches "steel".
            return tag.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
