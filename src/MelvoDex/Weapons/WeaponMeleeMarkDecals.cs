/*
 * Leaves a melee mark where a weapon strikes static world geometry. PlayWorldHit runs a chain of
 * early-return gates: the contact kind must leave a mark and marks must be enabled, the normal
 * must be finite and not tiny, and a short raycast must land on a collider judged a static world
 * anchor. Only then does it build the placement axis and rotation and hand everything to
 * WeaponBulletHoleDecals.PlaceMark. The prefab names it passes come from ResolvePrefabs, which
 * works out once per kind and family which melee prefabs can load and keeps that answer in a
 * static array. When none can load, it uses bullet-hole prefabs instead. Anchor decisions are
 * cached per collider through WeaponImpactEffects, and PrewarmExisting walks the same resolver to
 * stage prefabs ahead of their first use.
 */
using System;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Places melee marks on static world surfaces, using the melee mark prefabs
    // where they are present and the bullet-hole prefabs otherwise.
    internal static class WeaponMeleeMarkDecals
    {
        // Bullet-hole family count: Default, Metal, HazardMetal.
        private const int FamilyCount = 3;

        /// <summary>
        /// Resolved prefab name arrays, one slot per kind and family pair, laid out by SlotIndex; a
        /// null slot means that pair has not been resolved yet. With 5 * 3 = 15 slots, the kind
        /// value must be 0 to 4, and kind 3 with family 1 lands in slot 3 * 3 + 1 = 10.
        /// </summary>
        private static readonly string[][] ResolvedPrefabs = new string[5 * FamilyCount][];
        /// <summary>
        /// One flag per contact kind so the fallback warning in ResolvePrefabs is logged at most
        /// once per kind; nothing in this class clears them.
        /// </summary>
        private static readonly bool[] FallbackWarned = new bool[5];

        internal static void PlayWorldHit(
            Vector3 point,
            Vector3 normal,
            WeaponWorldImpactFamily family,
            WeaponWorldContactKind kind,
            Vector3 strikeDirection)
        {
            // These gates come first so no vector math or physics query runs for kinds that leave
            // no mark, or while marks are switched off.
            if (!WeaponWorldImpactFamilies.LeavesMark(kind) ||
                !WeaponBulletHoleDecals.MarksEnabled)
            {
                return;
            }

            // A zero, NaN or infinite normal would feed a degenerate direction into the anchor
            // probe and into LookRotation, so the hit is dropped.
            if (!IsUsableNormal(normal))
            {
                return;
            }

            // The raycast both confirms a surface sits right behind the hit point and supplies the
            // collider the mark is placed against; any failed condition drops the mark.
            if (!TryResolveAnchor(point, normal, out Collider anchor))
            {
                return;
            }

            // Placed axis: the reverse of the anchor probe direction.
            MeleeMarkRules.AnchorProbe(
                point.x, point.y, point.z, normal.x, normal.y, normal.z,
                out _, out _, out _, out float ax, out float ay, out float az);
            // Negating the probe direction flips it, so a probe of (0, 0, -1) gives a placement
            // axis of (0, 0, 1).
            Vector3 placementAxis = new Vector3(-ax, -ay, -az);

            // The mark's length runs along the strike; without a usable strike
            // direction it gets a random roll.
            Quaternion worldRotation = MeleeMarkRules.TryProjectStrike(
                    placementAxis.x, placementAxis.y, placementAxis.z,
                    strikeDirection.x, strikeDirection.y, strikeDirection.z,
                    out float sx, out float sy, out float sz)
                ? Quaternion.LookRotation(placementAxis, new Vector3(sx, sy, sz))
                : WeaponBulletHoleDecals.RandomRollOrientation(placementAxis);

            // The prefab list is resolved here, on the first hit of each kind and family, so that
            // first hit pays the load checks and later hits read the cached array.
            WeaponBulletHoleDecals.PlaceMark(
                anchor,
                point,
                placementAxis,
                worldRotation,
                kind,
                ResolvePrefabs(kind, family));
        }

        // NaN/Infinity lengths cannot satisfy the range check.
        private static bool IsUsableNormal(Vector3 normal)
        {
            // The length is summed in double so squaring large float components stays finite; a
            // normal of (1e-5, 0, 0) has length 1e-5 and fails the 1e-4 threshold.
            double length = System.Math.Sqrt(
                (double)normal.x * normal.x +
                (double)normal.y * normal.y +
                (double)normal.z * normal.z);
            // The normal only has to be long enough, not unit length; LookRotation and the probe
            // take care of direction.
            return !double.IsNaN(length) && !double.IsInfinity(length) && length >= 1e-4f;
        }

        /// <summary>
        /// Returns true with the collider only when a 0.15-unit ray from the probe origin hits a
        /// collider that IsStaticWorldAnchor accepts; every other path returns false with anchor
        /// left null.
        /// </summary>
        internal static bool TryResolveAnchor(
            Vector3 point,
            Vector3 normal,
            out Collider anchor)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the early false returns below.
            anchor = null;
            MeleeMarkRules.AnchorProbe(
                point.x, point.y, point.z, normal.x, normal.y, normal.z,
                out float ox, out float oy, out float oz,
                out float dx, out float dy, out float dz);

            // The layer mask comes from the round object, so there is nothing to cast against
            // before it exists.
            if (StartOfRound.Instance == null)
            {
                return false;
            }

            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Trigger colliders are ignored, and the 0.15-unit range means only a surface directly
            // behind the hit point counts.
            if (!Physics.Raycast(new Vector3(ox, oy, oz), new Vector3(dx, dy, dz), out RaycastHit hit, 0.15f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (!IsStaticWorldAnchor(hit.collider))
            {
                return false;
            }

            anchor = hit.collider;
            return true;
        }

        /// <summary>
        /// On a cache miss, collects trait flags by walking the collider's parents for rigidbody,
        /// grabbable, enemy, player and hazard components, then lets
        /// MeleeMarkRules.IsStaticWorldAnchor decide. A null collider returns false and is not
        /// cached.
        /// </summary>
        internal static bool IsStaticWorldAnchor(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            // The cache check comes before the GetComponentInParent walks, so each collider pays
            // for those lookups only once.
            if (WeaponImpactEffects.TryGetCachedAnchor(collider, out bool isAnchor))
            {
                return isAnchor;
            }

            // The flags are independent, so a collider that has both a rigidbody and a grabbable
            // parent carries both traits.
            MarkAnchorTraits traits = MarkAnchorTraits.None;
            if (WeaponImpactEffects.IsImpactSurface(collider))
            {
                traits |= MarkAnchorTraits.ImpactSurface;
            }

            if (collider.attachedRigidbody != null)
            {
                traits |= MarkAnchorTraits.Rigidbody;
            }

            if (collider.GetComponentInParent<GrabbableObject>() != null)
            {
                traits |= MarkAnchorTraits.Grabbable;
            }

            if (collider.GetComponentInParent<EnemyAICollisionDetect>() != null)
            {
                traits |= MarkAnchorTraits.Enemy;
            }

            if (collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null)
            {
                traits |= MarkAnchorTraits.Player;
            }

            // Hazard is set either by the material catalog or by a spike roof trap in the parents.
            if (ImpactMaterialCatalog.IsMetalHazard(collider) ||
                collider.GetComponentInParent<SpikeRoofTrap>() != null)
            {
                traits |= MarkAnchorTraits.Hazard;
            }

            bool result = MeleeMarkRules.IsStaticWorldAnchor(traits);
            // Both accepted and rejected results are stored, so later hits on the same collider
            // return at the cache check.
            WeaponImpactEffects.StoreAnchor(collider, result);
            return result;
        }

        // A full roster is used as is, a partial one keeps only the loadable
        // prefabs, and an empty one falls back to the bullet-hole prefabs after
        // one warning per kind.
        private static string[] ResolvePrefabs(WeaponWorldContactKind kind, WeaponWorldImpactFamily family)
        {
            // An out-of-range family becomes Default, matching the clamp in SlotIndex, so the slot
            // and the name lookup agree.
            if ((int)family < 0 || (int)family >= FamilyCount)
            {
                family = WeaponWorldImpactFamily.Default;
            }

            int slot = SlotIndex(kind, family);
            // A cached slot returns the same array instance on every call, which the reference
            // comparison in PrewarmExisting depends on.
            string[] resolved = ResolvedPrefabs[slot];
            if (resolved != null)
            {
                return resolved;
            }

            // Counts how many of the named prefabs load, without logging for the ones that don't.
            string[] prefabNames = MeleeMarkRules.PrefabNames(kind, family);
            int boundCount = 0;
            for (int i = 0; i < prefabNames.Length; i++)
            {
                if (WeaponVfxRuntimeAssets.TryLoadPrefabQuiet(prefabNames[i]) != null)
                {
                    boundCount++;
                }
            }

            // If 4 names are given and all 4 load, the original array is kept; if 2 of the 4 load,
            // a new 2-element array holds just those; if none load, or the list is empty, the
            // fallback branch runs.
            if (prefabNames.Length > 0 && boundCount == prefabNames.Length)
            {
                resolved = prefabNames;
            }
            else if (boundCount > 0)
            {
                // The second pass copies the loadable names in their original order.
                resolved = new string[boundCount];
                int cursor = 0;
                for (int i = 0; i < prefabNames.Length; i++)
                {
                    if (WeaponVfxRuntimeAssets.TryLoadPrefabQuiet(prefabNames[i]) != null)
                    {
                        resolved[cursor++] = prefabNames[i];
                    }
                }
            }
            else
            {
                int kindInt = (int)kind;
                // Indexed by the raw kind value, so the kind must be below 5 here as well.
                if (!FallbackWarned[kindInt])
                {
                    FallbackWarned[kindInt] = true;
                    Plugin.Log?.LogWarning("[CyviMexVfx] Melee mark prefabs for " + MeleeMarkRules.ShapeName(kind) + " are not in zenririx-upgrades-weaponvfx.armorybundle; using bullet-hole prefabs until W7-A ships them.");
                }
                // The fallback array comes from WeaponBulletHoleDecals for the family that
                // MeleeMarkRules maps this kind and family to.
                resolved = WeaponBulletHoleDecals.PrefabsFor(MeleeMarkRules.FallbackBulletHoleFamily(kind, family));
            }

            // Whichever branch ran, the answer is stored, so a slot is never re-resolved later
            // even if more prefabs become loadable afterwards.
            ResolvedPrefabs[slot] = resolved;
            return resolved;
        }

        /// <summary>
        /// Maps a kind and family to a flat index, kind-major: kind 2 with family 0 gives 6, and
        /// kind 4 with family 2 gives 14.
        /// </summary>
        private static int SlotIndex(WeaponWorldContactKind kind, WeaponWorldImpactFamily family)
        {
            int familyIndex = (int)family;
            if (familyIndex < 0 || familyIndex >= FamilyCount)
            {
                familyIndex = (int)WeaponWorldImpactFamily.Default;
            }

            return (int)kind * FamilyCount + familyIndex;
        }

        // Stages the melee prefabs that differ from their bullet-hole fallback.
        internal static int PrewarmExisting(Transform stagingParent)
        {
            int staged = 0;
            // Covers kinds 2 through 4 with all 3 families, which makes 9 pairs, each resolved
            // (and cached) through ResolvePrefabs.
            for (int kindInt = 2;
                 kindInt <= 4;
                 kindInt++)
            {
                for (int familyInt = 0; familyInt < FamilyCount; familyInt++)
                {
                    WeaponWorldContactKind kind = (WeaponWorldContactKind)kindInt;
                    WeaponWorldImpactFamily family = (WeaponWorldImpactFamily)familyInt;
                    string[] resolved = ResolvePrefabs(kind, family);
                    // This is a reference comparison, true when the slot holds the very array
                    // instance that PrefabsFor returns for the fallback family, as the else branch
                    // of ResolvePrefabs stores it.
                    if (resolved == WeaponBulletHoleDecals.PrefabsFor(
                            MeleeMarkRules.FallbackBulletHoleFamily(kind, family)))
                    {
                        continue;
                    }

                    // The return value is the sum of the counts PrewarmFamily reports for the
                    // pairs that were not skipped.
                    staged += WeaponBulletHoleDecals.PrewarmFamily(resolved, stagingParent);
                }
            }

            return staged;
        }
    }
}
