/*
 * Spawns particle bursts, decals and surface audio for weapon hits on creatures and world
 * geometry, reusing pooled effect instances. PlayShotImpacts sends each hit to either creature or
 * world handling. World hits reach PlayWorldSurface, which spawns a burst from a prefab set chosen
 * by surface family, then adds a bullet hole or mark decal depending on the contact kind and can
 * also play audio. A per-collider flag cache remembers lookups already answered (impact surface,
 * metal hazard, static anchor) and is wiped when it would grow past its cap. Bursts are rented
 * from or created into a VfxInstanceCache and tracked for a fixed lifetime. PrewarmNext can be
 * called repeatedly to bank inactive instances one at a time.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class WeaponImpactEffects
    {
        private const int MaxLiveInstances = 32;
        private const int MaxPooledInstances = 32;
        private const float InstanceLifetime = 3f;
        /// <summary>
        /// The spawn point is moved this far along the hit normal so the burst starts just in front
        /// of the surface rather than exactly on it.
        /// </summary>
        private const float NormalOffsetMeters = 0.002f;
        /// <summary>
        /// Each burst gets a random roll about the hit normal between -15 and +15 degrees.
        /// </summary>
        private const float RollRangeDegrees = 15f;
        /// <summary>
        /// Applies only to bursts drawn from MetalFamily, compared by array reference in
        /// SpawnBurst: a call with scale 1.5 gives 4.5 times the prefab's base scale.
        /// </summary>
        private const float MetalFamilyScale = 3f;
        /// <summary>
        /// Live-instance cap per prefab name, enforced before the overall cap when a burst spawns.
        /// </summary>
        private const int MaxLivePerPrefab = 10;
        /// <summary>
        /// When a new collider would be added with this many entries present, the whole dictionary
        /// is cleared first.
        /// </summary>
        private const int SurfaceColliderCacheCap = 256;
        /// <summary>
        /// Prewarm targets per prefab name: 6 for each concrete prefab and 3 for each metal and
        /// wood prefab, giving 18 banked instances in total.
        /// </summary>
        private const int PrewarmPerDefaultVariant = 6;
        private const int PrewarmPerOtherVariant = 3;
        private static readonly string[] DefaultFamily =
        {
            "ZENRIRIX_HitImpact_Concrete_01",
            "ZENRIRIX_HitImpact_Concrete_02"
        };

        private static readonly string[] MetalFamily =
        {
            "ZENRIRIX_HitImpact_Metal_01"
        };

        private static readonly string[] WoodFamily =
        {
            "ZENRIRIX_HitImpact_Wood_01",
            "ZENRIRIX_HitImpact_Wood_02"
        };

        /// <summary>
        /// Index -1 means no surface was identified, and it maps straight to Default without asking
        /// the classifier.
        /// </summary>
        private static WeaponWorldImpactFamily FamilyKeyFor(int surfaceIndex)
        {
            return surfaceIndex == -1
                ? WeaponWorldImpactFamily.Default
                : WeaponWorldImpactFamilies.ForSurfaceTag(WeaponSurfaceClassifier.SurfaceTag(surfaceIndex));
        }

        /// <summary>
        /// Every family except Metal and Wood shares the concrete prefabs.
        /// </summary>
        private static string[] BurstFamilyFor(WeaponWorldImpactFamily family)
        {
            switch (family)
            {
                case WeaponWorldImpactFamily.Metal:
                    return MetalFamily;
                case WeaponWorldImpactFamily.Wood:
                    return WoodFamily;
                default:
                    return DefaultFamily;
            }
        }

        /// <summary>
        /// A collider flagged as a metal hazard overrides a non-metal surface tag; when the tag is
        /// already Metal, the short-circuit skips the hazard lookup.
        /// </summary>
        internal static WeaponWorldImpactFamily WorldFamilyFor(int surfaceIndex, Collider collider)
        {
            var tagged = FamilyKeyFor(surfaceIndex);
            return tagged != WeaponWorldImpactFamily.Metal && IsMetalHazardCached(collider)
                ? WeaponWorldImpactFamily.Metal
                : tagged;
        }

        /// <summary>
        /// Expired instances are retired first, so capacity checks count only bursts that are still
        /// live. Hits on players or grabbable objects are neither creature nor surface hits and
        /// produce nothing. Creature handling receives the whole list so that hits on the same
        /// enemy can be counted together.
        /// </summary>
        internal static void PlayShotImpacts(
            List<WeaponHit> hits,
            float scale = 1f,
            WeaponAmmoType ammo = WeaponAmmoType.SmallCaliberRounds)
        {
            if (hits == null || hits.Count == 0)
            {
                return;
            }

            Cache.RetireExpired();
            for (var index = 0; index < hits.Count; index++)
            {
                var hit = hits[index];
                if (hit.HitEnemy)
                {
                    PlayCreatureImpact(hits, index, scale, ammo);
                }
                else if (IsImpactSurface(hit.Collider))
                {
                    PlayWorldSurface(hit, scale, WorldFamilyFor(hit.SurfaceIndex, hit.Collider),
                                     WeaponWorldContactKind.Shot, Vector3.zero, true);
                }
            }
        }

        /// <summary>
        /// For callers that have already resolved the family. The synthesized hit sets only point,
        /// normal, collider and surface index, leaving HitEnemy at its default.
        /// </summary>
        internal static void PlayResolvedWorldImpact(
            Vector3 point,
            Vector3 normal,
            Collider collider,
            int surfaceIndex,
            WeaponWorldImpactFamily family,
            WeaponWorldContactKind kind,
            float scale,
            Vector3 strikeDirection,
            bool playSurfaceAudio)
        {
            Cache.RetireExpired();
            var hit = new WeaponHit
            {
                Point = point,
                Normal = normal,
                Collider = collider,
                SurfaceIndex = surfaceIndex
            };
            PlayWorldSurface(hit, scale, family, kind, strikeDirection, playSurfaceAudio);
        }

        /// <summary>
        /// Melee world hits always use unit scale and leave surface audio off.
        /// </summary>
        internal static void PlayMeleeWorldImpact(Vector3 point, Vector3 normal, Collider surfaceCollider, int surfaceIndex,
                                                  WeaponWorldImpactFamily family, WeaponWorldContactKind kind,
                                                  Vector3 strikeDirection)
        {
            PlayResolvedWorldImpact(point, normal, surfaceCollider, surfaceIndex, family, kind, 1f,
                                    strikeDirection, false);
        }

        /// <summary>
        /// A chainsaw contact produces only a mark decal, with no burst or audio, and only when the
        /// contact kind leaves a mark.
        /// </summary>
        internal static void PlayChainsawWorldContact(Vector3 point, Vector3 normal, WeaponWorldImpactFamily family,
                                                      WeaponWorldContactKind kind, Vector3 strikeDirection)
        {
            if (WeaponWorldImpactFamilies.LeavesMark(kind))
            {
                WeaponMeleeMarkDecals.PlayWorldHit(point, normal, family, kind, strikeDirection);
            }
        }

        private static void PlayWorldSurface(WeaponHit hit, float scale, WeaponWorldImpactFamily family,
                                             WeaponWorldContactKind kind, Vector3 strikeDirection, bool playSurfaceAudio)
        {
            SpawnBurst(hit, scale, BurstFamilyFor(family));
            // Bullet holes take precedence: a kind that reports both a hole and a mark gets only
            // the hole.
            if (WeaponWorldImpactFamilies.LeavesBulletHole(kind))
            {
                WeaponBulletHoleDecals.PlayWorldHit(hit, family);
            }
            else if (WeaponWorldImpactFamilies.LeavesMark(kind))
            {
                WeaponMeleeMarkDecals.PlayWorldHit(hit.Point, hit.Normal, family, kind, strikeDirection);
            }

            if (playSurfaceAudio)
            {
                WeaponImpactAudio.PlaySurfaceHit(hit.SurfaceIndex, hit.Point);
            }
        }

        /// <summary>
        /// A collider counts as a surface when it has no player, enemy collision detector or
        /// grabbable object among its parents. The answer is cached under SurfaceResolved, and
        /// OR-ing into the traits already read keeps any other answers for the same collider.
        /// </summary>
        internal static bool IsImpactSurface(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }
            ColliderTraits traits;
            // On a cache miss, traits is None, so the resolved check fails and the component
            // lookups run.
            var known = SurfaceColliderCache.TryGetValue(collider, out traits);
            if ((traits & ColliderTraits.SurfaceResolved) != 0)
            {
                return (traits & ColliderTraits.Surface) != 0;
            }

            var surface = collider.GetComponentInParent<PlayerControllerB>() == null
                && collider.GetComponentInParent<EnemyAICollisionDetect>() == null
                && collider.GetComponentInParent<GrabbableObject>() == null;
            traits |= ColliderTraits.SurfaceResolved | (surface ? ColliderTraits.Surface : ColliderTraits.None);
            StoreTraits(collider, traits, known);
            return surface;
        }

        /// <summary>
        /// Same pattern as IsImpactSurface, with the catalog's metal-hazard test cached under its
        /// own resolved bit.
        /// </summary>
        private static bool IsMetalHazardCached(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }
            ColliderTraits traits;
            var known = SurfaceColliderCache.TryGetValue(collider, out traits);
            if ((traits & ColliderTraits.MetalHazardResolved) != 0)
            {
                return (traits & ColliderTraits.MetalHazard) != 0;
            }

            var metal = ImpactMaterialCatalog.IsMetalHazard(collider);
            traits |= ColliderTraits.MetalHazardResolved | (metal ? ColliderTraits.MetalHazard : ColliderTraits.None);
            StoreTraits(collider, traits, known);
            return metal;
        }

        /// <summary>
        /// Each lookup pairs a Resolved bit with its answer bit, because a clear answer bit alone
        /// cannot tell "false" apart from "not yet asked".
        /// </summary>
        [Flags]
        private enum ColliderTraits : byte
        {
            None = 0,
            SurfaceResolved = 1,
            Surface = 2,
            MetalHazardResolved = 4,
            MetalHazard = 8,
            AnchorResolved = 16,
            StaticAnchor = 32
        }

        private static readonly VfxInstanceCache Cache = new VfxInstanceCache(MaxLiveInstances, MaxPooledInstances, false);
        /// <summary>
        /// Keyed by Collider reference; entries for destroyed colliders stay until a cap-triggered
        /// clear or StopAll.
        /// </summary>
        private static readonly Dictionary<Collider, ColliderTraits> SurfaceColliderCache =
            new Dictionary<Collider, ColliderTraits>(64);

        /// <summary>
        /// This class never computes anchors; answers come only from StoreAnchor. A false return
        /// means "unknown", and isStaticAnchor is meaningful only when the method returns true.
        /// </summary>
        internal static bool TryGetCachedAnchor(Collider collider, out bool isStaticAnchor)
        {
            isStaticAnchor = false;
            if (collider == null || !SurfaceColliderCache.TryGetValue(collider, out var traits) ||
                (traits & ColliderTraits.AnchorResolved) == 0)
            {
                return false;
            }

            isStaticAnchor = (traits & ColliderTraits.StaticAnchor) != 0;
            return true;
        }

        /// <summary>
        /// Merges into the collider's existing traits, so surface and metal answers already cached
        /// for it are kept.
        /// </summary>
        internal static void StoreAnchor(Collider collider, bool isStaticAnchor)
        {
            if (collider == null)
            {
                return;
            }

            var known = SurfaceColliderCache.TryGetValue(collider, out var traits);
            traits |= ColliderTraits.AnchorResolved |
                      (isStaticAnchor ? ColliderTraits.StaticAnchor : ColliderTraits.None);
            StoreTraits(collider, traits, known);
        }

        /// <summary>
        /// An update to an existing key never triggers the clear; only a new key at the cap empties
        /// the cache, after which every answer is computed again on demand.
        /// </summary>
        private static void StoreTraits(Collider collider, ColliderTraits traits, bool known)
        {
            if (!known && SurfaceColliderCache.Count >= SurfaceColliderCacheCap)
            {
                SurfaceColliderCache.Clear();
            }
            SurfaceColliderCache[collider] = traits;
        }

        /// <summary>
        /// A creature part of Metal material gets a metal spark burst instead of blood, and other
        /// non-bleeding materials get nothing. Blood plays once per enemy per shot, at that enemy's
        /// earliest hit, carrying the total contact count.
        /// </summary>
        private static void PlayCreatureImpact(List<WeaponHit> hits, int index, float scale, WeaponAmmoType ammo)
        {
            var hit = hits[index];
            var material = ImpactMaterialCatalog.ResolveFromCollider(hit.Collider);
            if (material == ImpactMaterial.Metal)
            {
                SpawnBurst(hit, scale, MetalFamily);
                return;
            }
            if (!ImpactMaterialCatalog.Bleeds(material))
            {
                return;
            }

            var enemy = ImpactMaterialCatalog.EnemyFor(hit.Collider);
            if (!IsFirstContactOnCreature(hits, index, enemy, out var contacts))
            {
                return;
            }

            WeaponCreatureBlood.Play(hit, enemy, material, contacts, ammo);
        }

        /// <summary>
        /// Example: hits [A on enemy E, B on a wall, C on enemy E]. For index 0 the loop counts A
        /// and C, so contacts is 2 and it returns true. For index 2 it meets A at candidate 0,
        /// before index, and returns false. A null enemy also returns false, so bleeding colliders
        /// without an EnemyAI produce no blood.
        /// </summary>
        private static bool IsFirstContactOnCreature(List<WeaponHit> hits, int index, EnemyAI enemy, out int contacts)
        {
            contacts = 0;
            if (enemy == null)
            {
                return false;
            }

            for (var candidate = 0; candidate < hits.Count; candidate++)
            {
                if (!hits[candidate].HitEnemy ||
                    ImpactMaterialCatalog.EnemyFor(hits[candidate].Collider) != enemy)
                {
                    continue;
                }
                if (candidate < index)
                {
                    contacts = 0;
                    return false;
                }
                contacts++;
            }
            return true;
        }

        private static void SpawnBurst(WeaponHit hit, float scale, string[] family)
        {
            var prefabName = family[UnityEngine.Random.Range(0, family.Length)];
            var prefab = WeaponVfxRuntimeAssets.LoadPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            // Both caps are enforced before renting, making room for the instance about to become
            // live.
            Cache.EnforcePerKeyCapacityForNewInstance(prefabName, MaxLivePerPrefab);
            Cache.EnforceCapacityForNewInstance();
            var normal = hit.Normal.sqrMagnitude > 1e-6f ? hit.Normal.normalized : Vector3.up;
            // LookRotation cannot use an up reference nearly parallel to its forward, so
            // near-vertical normals (|dot| over 0.95) switch the reference to world forward.
            var reference = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            var orientation = Quaternion.AngleAxis(UnityEngine.Random.Range(-RollRangeDegrees, RollRangeDegrees), normal) *
                              Quaternion.LookRotation(normal, reference);
            var origin = hit.Point + (normal * NormalOffsetMeters);
            var pooled = RentBurst(prefabName, prefab, origin, orientation);
            var instance = pooled.Instance;
            var metal = family == MetalFamily;
            // Scale multiplies the BaseScale recorded at creation, so reused instances never
            // accumulate earlier scaling; a scale of zero or below is treated as 1.
            instance.transform.localScale = pooled.BaseScale * ((scale > 0f ? scale : 1f) * (metal ? MetalFamilyScale : 1f));
            instance.SetActive(true);
            var systems = pooled.Systems;
            for (var index = 0; index < systems.Length; index++)
            {
                if (systems[index] == null)
                {
                    continue;
                }

                // Each system from the child list is cleared and played on its own, without
                // recursing, and clearing removes particles left over from an earlier use of a
                // pooled instance.
                systems[index].Clear(false);
                systems[index].Play(false);
            }

            Cache.Track(pooled, InstanceLifetime);
            WeaponVfxHousekeeping.EnsureDriver();
        }

        /// <summary>
        /// Pooled instances are moved into place, while new ones are instantiated directly at the
        /// target pose.
        /// </summary>
        private static VfxInstanceCache.Entry RentBurst(string prefabName, GameObject prefab,
                                                        Vector3 origin, Quaternion orientation)
        {
            if (Cache.TryRent(prefabName, out var pooled))
            {
                pooled.Instance.transform.SetPositionAndRotation(origin, orientation);
                return pooled;
            }

            return CreateBurst(prefabName, prefab, origin, orientation, null);
        }

        private static VfxInstanceCache.Entry CreateBurst(string prefabName, GameObject prefab,
                                                          Vector3 origin, Quaternion orientation, Transform stagingParent)
        {
            // A staging parent is passed only by prewarming; shot-time bursts are created without
            // a parent.
            var instance = stagingParent == null
                ? UnityEngine.Object.Instantiate(prefab, origin, orientation)
                : UnityEngine.Object.Instantiate(prefab, origin, orientation, stagingParent);
            // Including inactive children means systems on disabled child objects also get their
            // collision cost clamped.
            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (var index = 0; index < systems.Length; index++)
            {
                if (systems[index] == null)
                {
                    continue;
                }
                ClampCollisionCost(systems[index]);
            }
            return new VfxInstanceCache.Entry
            {
                Instance = instance,
                Systems = systems,
                PoolKey = prefabName,
                BaseScale = instance.transform.localScale
            };
        }

        internal static int PrewarmEpoch => Cache.Epoch;

        /// <summary>
        /// Creates at most one instance per call and returns true only when it did. It returns
        /// false once the pool is full or every prefab has reached its target or failed to load.
        /// Concrete prefabs are filled first, then metal, then wood.
        /// </summary>
        internal static bool PrewarmNext(Transform stagingParent)
        {
            if (!Cache.PoolHasRoom)
            {
                return false;
            }
            return PrewarmFamilyNext(DefaultFamily, PrewarmPerDefaultVariant, stagingParent) ||
                   PrewarmFamilyNext(MetalFamily, PrewarmPerOtherVariant, stagingParent) ||
                   PrewarmFamilyNext(WoodFamily, PrewarmPerOtherVariant, stagingParent);
        }
        private static bool PrewarmFamilyNext(string[] family, int perVariant, Transform stagingParent)
        {
            for (var variant = 0; variant < family.Length; variant++)
            {
                var name = family[variant];
                if (Cache.PooledCount(name) >= perVariant)
                {
                    continue;
                }

                var prefab = WeaponVfxRuntimeAssets.LoadPrefab(name);
                // A prefab that fails to load is skipped, so it does not block the other variants.
                if (prefab == null)
                {
                    continue;
                }

                // Banked instances are created at the origin with no rotation and deactivated,
                // because SpawnBurst sets their pose and activates them when rented.
                var entry = CreateBurst(name, prefab, Vector3.zero, Quaternion.identity, stagingParent);
                entry.Instance.SetActive(false);
                Cache.Bank(entry);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only systems with collision enabled are changed: they get low collision quality and at
        /// most 32 collision shapes.
        /// </summary>
        private static void ClampCollisionCost(ParticleSystem system)
        {
            var collision = system.collision;
            if (!collision.enabled)
            {
                return;
            }

            collision.quality = ParticleSystemCollisionQuality.Low;
            collision.maxCollisionShapes = 32;
        }

        /// <summary>
        /// Avoids calling RetireExpired when no burst is live.
        /// </summary>
        internal static void RetireExpiredExternal()
        {
            if (Cache.LiveCount > 0)
            {
                Cache.RetireExpired();
            }
        }

        internal static void StopAll()
        {
            Cache.StopAll();
            // Also clears every cached collider answer, including anchors stored through
            // StoreAnchor.
            SurfaceColliderCache.Clear();
        }
    }
}
