/*
 * Spawns short-lived particle muzzle flashes at a weapon's bore, plus an optional second flare
 * built from the vanilla shotgun flare template, and reuses instances through one shared
 * VfxInstanceCache. Play resolves the bore through WeaponVisualBore, PlayHosted derives it from
 * landmark data on a model root, and PlayAt takes a world pose directly; the flash paths all end
 * in Spawn. Spawn first tries to reuse the oldest live instance of the same prefab once that
 * prefab is at its live bound, and otherwise rents a pooled copy or instantiates one and tracks it
 * with a fixed lifetime. Each entry carries a FlashState that remembers the authored layers, so a
 * copy moved onto a first-person host's layer can be put back when it is reused elsewhere.
 * PrewarmNext is meant to be called repeatedly and parks at most one new copy per call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // One-shot muzzle flash placed at a weapon's muzzle landmark, pooled through a shared
    // instance cache.

    internal static class WeaponMuzzleFlash
    {
        /// <summary>
        /// Passed as both numeric arguments of the shared cache constructor below.
        /// </summary>
        private const int MaxLiveInstances = 24;

        // Live instances per prefab before the oldest one is recycled.
        private const int MaxLiveFlashesPerPrefab = 8;

        /// <summary>
        /// Lifetime in seconds handed to Track for new instances and to TryRecycleOldest when a
        /// live instance is reused.
        /// </summary>
        private const float InstanceLifetime = 1.5f;

        /// <summary>
        /// Single cache shared by the custom flash prefabs and the vanilla flare; entries are keyed
        /// by prefab name, with "Vanilla_ShotgunFlare" as the flare's key.
        /// </summary>
        private static readonly VfxInstanceCache Cache = new VfxInstanceCache(
            MaxLiveInstances, MaxLiveInstances, true);

        /// <summary>
        /// Static, so the non-authoritative-host warning is written at most once for as long as
        /// this class stays loaded.
        /// </summary>
        private static bool _hostWarningLogged;
        /// <summary>
        /// Relative to the host's x scale: with x = 2 the allowed drift is 0.0002, so a y of 2.0001
        /// still counts as uniform but 2.001 does not.
        /// </summary>
        private const float UniformHostScaleTolerance = 0.0001f;

        // Extra scale applied to the vanilla flare when it is shown in first person.
        private const float FirstPersonFlareScale = 0.35f;

        // Minimum interval between lit vanilla-flare instances (one light + one overdraw each).
        // At most one lit flare spawns per interval; later flares in the interval spawn with
        // their light disabled.
        private const float MinLitFlareIntervalSeconds = 0.15f;

        /// <summary>
        /// Starts at negative infinity so the very first lit flare always passes the interval
        /// check.
        /// </summary>
        private static float _lastLitFlareTime = float.NegativeInfinity;

        // Flash variants parked ahead of time by the prewarm driver, so a live shot can rent a
        // warm copy instead of instantiating one.
        private static readonly string[] PrewarmPrefabNames =
        {
            "ZENRIRIX_MuzzleFlash_01",
            "ZENRIRIX_MuzzleFlash_02", "ZENRIRIX_MuzzleFlash_03",
        };

        /// <summary>
        /// Parked-copy targets used by PrewarmNext: flash variants not used by a full-auto hitscan
        /// weapon get 2, and the vanilla flare gets 3.
        /// </summary>
        private const int PrewarmPerOtherFlashPrefab = 2;
        private const int PrewarmVanillaFlares = 3;

        /// <summary>
        /// Entry point for held weapons: the bore, its direction, the parent transform and the
        /// first-person flag all come from WeaponVisualBore. A zero shotDirection makes the flash
        /// follow the bore direction, and the vanilla flare is added only when vanillaFlareScale is
        /// above zero.
        /// </summary>
        internal static void Play(
            GameObject weaponInstance,
            WeaponLandmarks landmarks,
            string prefabName,
            Vector3 shotDirection = default,
            float scale = 1f,
            IY4NGZFpWeapon fpWeapon = null,
            PlayerControllerB fpHeldBy = null,
            float vanillaFlareScale = 0f)
        {
            if (weaponInstance == null || landmarks == null) { return; }
            // Expired instances are retired before anything is spawned, so the recycle and
            // capacity steps in Spawn work on the cache after cleanup.
            Cache.RetireExpired();
            if (!WeaponVisualBore.TryResolve(
                weaponInstance, landmarks, fpWeapon, fpHeldBy,
                out Vector3 bore, out Vector3 boreDirection, out Transform parent,
                out bool firstPerson, out WeaponVisualBoreFailure failure))
            {
                // Only the NonAuthoritativeHost failure is logged; every other bore failure
                // returns silently.
                if (failure == WeaponVisualBoreFailure.NonAuthoritativeHost && !_hostWarningLogged)
                {
                    _hostWarningLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning(
                        $"[CyviMexVfx] Muzzle flash suppressed: '{weaponInstance.name}' has no child named '{landmarks.VisualRootName}', so the muzzle landmark would resolve to the wrong place. Logged once.");
                }
                return;
            }
            Spawn(prefabName, bore, boreDirection, shotDirection, parent, firstPerson, scale);
            if (vanillaFlareScale > 0f)
            {
                SpawnVanillaFlare(bore, boreDirection, shotDirection, parent, firstPerson,
                    vanillaFlareScale);
            }
        }

        /// <summary>
        /// Variant for a bare model root: there is no first-person resolution, so the flash always
        /// keeps its authored layers.
        /// </summary>
        internal static void PlayHosted(
            GameObject modelRoot,
            WeaponLandmarks landmarks,
            string prefabName,
            Vector3 shotDirection = default,
            float scale = 1f)
        {
            if (modelRoot == null || landmarks == null) { return; }
            Cache.RetireExpired();
            Transform parent = modelRoot.transform;
            Vector3 bore = parent.TransformPoint(landmarks.MuzzlePosition);
            // A squared length of 0.000001 is a length of 0.001; a MuzzleForward shorter than that
            // falls back to the root's own forward axis.
            Vector3 boreDirection = landmarks.MuzzleForward.sqrMagnitude > 0.000001f
                ? parent.TransformDirection(landmarks.MuzzleForward).normalized
                : parent.forward;
            Spawn(prefabName, bore, boreDirection, shotDirection, parent, false, scale);
        }

        /// <summary>
        /// The caller supplies the world pose; with no shot direction the flash faces worldForward.
        /// Returns false only when the prefab cannot be loaded, and a null parent leaves the
        /// instance in world space.
        /// </summary>
        internal static bool PlayAt(Transform parent, Vector3 worldPosition, Vector3 worldForward, string prefabName, float scale)
        {
            Cache.RetireExpired();
            return Spawn(
                prefabName, worldPosition, worldForward, Vector3.zero, parent, false, scale);
        }

        /// <summary>
        /// Returns false only when the prefab fails to load. A recycled entry skips the final Track
        /// call, while a rented or created one is tracked only after it is fully set up.
        /// </summary>
        private static bool Spawn(
            string prefabName,
            Vector3 origin,
            Vector3 direction,
            Vector3 shotDirection,
            Transform host,
            bool firstPerson,
            float scale)
        {
            GameObject prefab = WeaponVfxRuntimeAssets.LoadPrefab(prefabName);
            if (prefab == null) { return false; }

            bool reserved = Cache.TryRecycleOldest(prefabName, MaxLiveFlashesPerPrefab,
                InstanceLifetime, out VfxInstanceCache.Entry recycled);
            // When nothing was recycled, room is made in the cache before a pooled copy is rented
            // or a new one is created.
            if (!reserved) { Cache.EnforceCapacityForNewInstance(); }

            // Point the prefab's own z axis along the shot, then a random roll about it.
            Vector3 shotAxis = shotDirection.sqrMagnitude > 0.000001f
                ? shotDirection.normalized
                : direction;
            // The random roll only spins the flash about the shot axis, so it varies from shot to
            // shot without changing its direction.
            Quaternion rotation = Quaternion.LookRotation(shotAxis)
                * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            // Adds up to plus or minus 15 percent to the size of each shot.
            float variation = UnityEngine.Random.Range(0.85f, 1.15f);
            VfxInstanceCache.Entry entry = reserved ? recycled : RentFlash(prefabName, prefab);
            GameObject instance = entry.Instance;
            Transform instanceTransform = instance.transform;

            // While the instance is still under the same uniformly scaled host, only its pose
            // needs writing. Otherwise it is detached, reset to its base scale, placed, and
            // reparented keeping its world pose.
            if (instanceTransform.parent == host
                && TryHostCompensatedScale(host, entry.BaseScale, out Vector3 localScale))
            {
                // Here localScale comes from TryHostCompensatedScale: a base scale of 1 under a
                // host scaled 2 gives 0.5, so the flash keeps its authored world size.
                instanceTransform.SetPositionAndRotation(origin, rotation);
            }
            else
            {
                // Detaching without keeping the world pose and restoring the base scale keeps
                // leftover scale from an earlier host out of the result. Reparenting with
                // worldPositionStays set makes Unity compute the compensating local scale, which
                // is then read back.
                instanceTransform.SetParent(null, false);
                instanceTransform.localScale = entry.BaseScale;
                instanceTransform.SetPositionAndRotation(origin, rotation);
                if (host != null) { instanceTransform.SetParent(host, true); }
                localScale = instanceTransform.localScale;
            }
            // Every entry built by CreateFlash carries a FlashState, so the cast holds for both
            // rented and recycled entries.
            var flashState = (FlashState)entry.State;
            ApplyViewLayers(instance, flashState, firstPerson, host);

            // The caller's scale composes with a small random variation.
            float factor = (scale > 0f ? scale : 1f) * variation;
            instanceTransform.localScale = Mathf.Approximately(factor, 1f)
                ? localScale
                : localScale * factor;

            // Activate and restart every particle system from a clean state.
            if (!instance.activeSelf) { instance.SetActive(true); }
            // A recycled instance may still be emitting, so each system is cleared and restarted
            // rather than just played.
            ReplaySystems(entry.Systems);

            if (!reserved) { Cache.Track(entry, InstanceLifetime); }

            WeaponVfxHousekeeping.EnsureDriver();
            return true;
        }

        // A local scale that cancels a uniformly scaled host. Returns false when the host scale
        // is not uniform or not positive.
        private static bool TryHostCompensatedScale(Transform host, Vector3 baseScale,
            out Vector3 localScale)
        {
            localScale = baseScale;
            if (host == null) { return true; }
            Vector3 hostScale = host.lossyScale;
            float uniform = hostScale.x;
            float tolerance = uniform * UniformHostScaleTolerance;
            if (uniform <= 0.000001f
                || Mathf.Abs(hostScale.y - uniform) > tolerance
                || Mathf.Abs(hostScale.z - uniform) > tolerance)
            {
                return false;
            }
            localScale = baseScale / uniform;
            return true;
        }

        /// <summary>
        /// Follows the same reuse and pose steps as Spawn, with three differences: the flare is
        /// pushed forward of the bore, its local scale is always set to its base scale times the
        /// flare scale without host compensation, and its light is rate-limited.
        /// </summary>
        private static void SpawnVanillaFlare(
            Vector3 origin,
            Vector3 direction,
            Vector3 shotDirection,
            Transform host,
            bool firstPerson,
            float scale)
        {
            GameObject template = WeaponVfxRuntimeAssets.LoadVanillaFlareTemplate();
            if (template == null) { return; }
            bool reserved = Cache.TryRecycleOldest(
                "Vanilla_ShotgunFlare", MaxLiveFlashesPerPrefab, InstanceLifetime, out VfxInstanceCache.Entry recycled);
            if (!reserved) { Cache.EnforceCapacityForNewInstance(); }
            Vector3 shotAxis = shotDirection.sqrMagnitude > 0.000001f
                ? shotDirection.normalized
                : direction;
            Quaternion rotation = Quaternion.LookRotation(shotAxis)
                * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            float variation = UnityEngine.Random.Range(0.85f, 1.15f);
            // In first person the flare shrinks to 35 percent: a caller scale of 1 with a
            // variation of 1.0 gives 0.35.
            float flareViewScale = firstPerson ? FirstPersonFlareScale : 1f;
            float flareScale = scale * flareViewScale * variation;
            VfxInstanceCache.Entry entry = reserved
                ? recycled
                : RentVanillaFlare(template);
            GameObject instance = entry.Instance;
            var flareState = (FlashState)entry.State;
            // The flare is shifted forward along the shot by half its anticipated maximum size,
            // so its trailing edge sits at the bore and its body lies in front of it.
            float anticipatedRadius = entry.BaseScale.x * flareScale
                * WeaponVfxRuntimeAssets.VanillaFlareStartSizeMax;
            float leadingEdgeOffset = 0.5f * anticipatedRadius;
            Vector3 flareOrigin = origin + shotAxis * leadingEdgeOffset;
            Transform instanceTransform = instance.transform;
            bool hostAttached = host != null;

            // Only parent identity is checked here, because the local scale is overwritten just
            // below in either branch; the flare's world size therefore follows the host's lossy
            // scale.
            if (instanceTransform.parent == host)
            {
                instanceTransform.SetPositionAndRotation(flareOrigin, rotation);
            }
            else
            {
                instanceTransform.SetParent(null, false);
                instanceTransform.localScale = entry.BaseScale;
                instanceTransform.SetPositionAndRotation(flareOrigin, rotation);
                if (hostAttached) { instanceTransform.SetParent(host, true); }
            }
            instanceTransform.localScale = entry.BaseScale * flareScale;
            ApplyViewLayers(instance, flareState, firstPerson, host);

            ApplyFlareLight(flareState);

            if (!instance.activeSelf) { instance.SetActive(true); }
            ReplaySystems(entry.Systems);

            if (!reserved) { Cache.Track(entry, InstanceLifetime); }

            WeaponVfxHousekeeping.EnsureDriver();
        }

        /// <summary>
        /// LightsModule is a Unity struct that wraps the native particle system, so writes through
        /// this local copy take effect on the flare itself.
        /// </summary>
        private static void ApplyFlareLight(FlashState flareState)
        {
            // Flares whose root emitter has no Light assigned are left untouched.
            if (!flareState.FlareHasLight) { return; }

            ParticleSystem.LightsModule flareLights = flareState.FlareLights;
            float now = Time.time;
            // With flares at 1.00, 1.10 and 1.20 seconds, the first is lit, the second is unlit
            // (0.10 < 0.15) and the third is lit (0.20 from the last lit one). Unlit flares do not
            // move the timestamp.
            if (now - _lastLitFlareTime < MinLitFlareIntervalSeconds)
            {
                flareLights.enabled = false;
                return;
            }

            _lastLitFlareTime = now;
            flareLights.enabled = true;
            // The base light intensity is set explicitly on every lit flare.
            flareLights.intensityMultiplier =
                WeaponVfxRuntimeAssets.VanillaFlareBaseLightIntensity;
        }

        /// <summary>
        /// In first person with a host, the whole instance tree takes the host's layer. Otherwise,
        /// if an earlier use changed the layers, the authored layers are restored. LayersDirty is
        /// true exactly while the tree carries a layer other than its authored ones.
        /// </summary>
        private static void ApplyViewLayers(
            GameObject instance, FlashState flashState, bool firstPerson, Transform host)
        {
            if (firstPerson && host != null)
            {
                int viewLayer = host.gameObject.layer;
                // The early return also compares the root's current layer, so a root layer changed
                // by other code is reapplied rather than trusted.
                if (flashState.LayersDirty
                    && flashState.AppliedLayer == viewLayer
                    && flashState.AppliedLayerHost == host
                    && instance.layer == viewLayer)
                {
                    return;
                }
                SetLayerRecursively(instance, viewLayer);
                flashState.LayersDirty = true;
                flashState.AppliedLayer = viewLayer;
                flashState.AppliedLayerHost = host;
            }
            else if (flashState.LayersDirty)
            {
                // The cursor is passed by reference so that every level of the recursion advances
                // through the same pre-order list.
                int cursor = 0;
                RestoreLayersRecursively(instance, flashState.AuthoredLayers, ref cursor);
                flashState.LayersDirty = false;
                flashState.AppliedLayerHost = null;
            }
        }

        /// <summary>
        /// Systems destroyed since they were captured compare equal to null in Unity and are
        /// skipped. Stop and Play are called with withChildren false because the array already
        /// holds every child system, and StopEmittingAndClear drops particles left from the
        /// previous shot.
        /// </summary>
        private static void ReplaySystems(ParticleSystem[] systems)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null) { continue; }
                systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                systems[i].Play(false);
            }
        }

        // Per-instance state: the authored layers to restore after first-person use, the
        // layer last applied, and the vanilla flare's light module.
        private sealed class FlashState
        {
            /// <summary>
            /// Layers of the instance tree in pre-order, captured once when the instance is
            /// created.
            /// </summary>
            public int[] AuthoredLayers;
            public bool LayersDirty;
            public int AppliedLayer;
            /// <summary>
            /// Host whose layer was last applied; with AppliedLayer it lets the same host and layer
            /// skip the recursive walk.
            /// </summary>
            public Transform AppliedLayerHost;
            public ParticleSystem.LightsModule FlareLights;
            /// <summary>
            /// Set only for vanilla flares: true when their root emitter's lights module references
            /// a Light.
            /// </summary>
            public bool FlareHasLight;
        }

        // Rents a pooled copy of the flash, or instantiates a new one when none is pooled.
        private static VfxInstanceCache.Entry RentFlash(string prefabName, GameObject prefab)
        {
            if (Cache.TryRent(prefabName, out VfxInstanceCache.Entry entry)) { return entry; }
            return CreateFlash(prefabName, prefab, parkingRoot: null);
        }

        /// <summary>
        /// Copies parked for prewarming are created under the parking root and forced active. Live
        /// copies keep the prefab's active state until Spawn activates them. BaseScale is the
        /// instantiated local scale, and inactive particle systems are collected as well.
        /// </summary>
        private static VfxInstanceCache.Entry CreateFlash(
            string prefabName, GameObject prefab, Transform parkingRoot)
        {
            GameObject instance = parkingRoot != null
                ? UnityEngine.Object.Instantiate(prefab, parkingRoot)
                : UnityEngine.Object.Instantiate(prefab);
            if (parkingRoot != null && !instance.activeSelf) { instance.SetActive(true); }
            var authoredLayers = new List<int>();
            CaptureLayersRecursively(instance, authoredLayers);
            return new VfxInstanceCache.Entry
            {
                Instance = instance,
                Systems = instance.GetComponentsInChildren<ParticleSystem>(true),
                PoolKey = prefabName,
                BaseScale = instance.transform.localScale,
                State = new FlashState { AuthoredLayers = authoredLayers.ToArray() },
            };
        }

        private static VfxInstanceCache.Entry RentVanillaFlare(GameObject template)
        {
            if (Cache.TryRent("Vanilla_ShotgunFlare", out VfxInstanceCache.Entry entry)) { return entry; }
            return CreateVanillaFlare(template, parkingRoot: null);
        }

        private static VfxInstanceCache.Entry CreateVanillaFlare(
            GameObject template, Transform parkingRoot)
        {
            // The flare reuses CreateFlash, so it gets the same layer capture and pooling under
            // the "Vanilla_ShotgunFlare" key.
            VfxInstanceCache.Entry entry = CreateFlash(
                "Vanilla_ShotgunFlare", template, parkingRoot);
            entry.Instance.hideFlags = HideFlags.None;
            // Only the root ParticleSystem's lights are read; child systems are never light-gated.
            var singleEmitter = entry.Instance.GetComponent<ParticleSystem>();
            if (singleEmitter != null)
            {
                var flareState = (FlashState)entry.State;
                flareState.FlareLights = singleEmitter.lights;
                flareState.FlareHasLight = flareState.FlareLights.light != null;
            }
            return entry;
        }

        // Prewarm driver: each call banks at most one parked copy until every variant and the
        // vanilla flare reach their target counts.
        internal static int PrewarmEpoch => Cache.Epoch;

        /// <summary>
        /// Returns true after parking exactly one copy. It returns false when the pool has no room,
        /// when every target is met, or when the flare template is missing. Variants are filled in
        /// array order before the flare, and a variant whose prefab fails to load is skipped in
        /// favour of the next one.
        /// </summary>
        internal static bool PrewarmNext()
        {
            if (!Cache.PoolHasRoom) { return false; }
            for (int i = 0; i < PrewarmPrefabNames.Length; i++)
            {
                string prefabName = PrewarmPrefabNames[i];
                if (Cache.PooledCount(prefabName) >= PrewarmTargetFor(prefabName)) { continue; }
                GameObject prefab = WeaponVfxRuntimeAssets.LoadPrefab(prefabName);
                if (prefab == null) { continue; }
                Cache.Bank(CreateFlash(prefabName, prefab, Cache.ParkingRoot));
                return true;
            }
            if (Cache.PooledCount("Vanilla_ShotgunFlare") < PrewarmVanillaFlares)
            {
                GameObject template = WeaponVfxRuntimeAssets.LoadVanillaFlareTemplate();
                if (template == null) { return false; }
                Cache.Bank(CreateVanillaFlare(template, Cache.ParkingRoot));
                return true;
            }
            return false;
        }

        // Variants used by full-auto hitscan weapons warm up to the live bound; other flash
        // variants warm modestly.
        private static int PrewarmTargetFor(string prefabName)
        {
            // Every registered config is scanned on each call. A blank MuzzleFlashPrefabName
            // counts as the first variant, so if a full-auto weapon uses
            // "ZENRIRIX_MuzzleFlash_02", that variant targets 8 copies and the others target 2.
            foreach (WeaponConfig cfg in WeaponCatalog.AllRegistered())
            {
                if (cfg == null || cfg.FireMode != WeaponFireMode.FullAutoHitscan) { continue; }
                string variant = string.IsNullOrWhiteSpace(cfg.MuzzleFlashPrefabName)
                    ? "ZENRIRIX_MuzzleFlash_01"
                    : cfg.MuzzleFlashPrefabName;
                if (variant == prefabName) { return MaxLiveFlashesPerPrefab; }
            }
            return PrewarmPerOtherFlashPrefab;
        }

        /// <summary>
        /// Records the root first and then each child subtree in order; RestoreLayersRecursively
        /// relies on this pre-order.
        /// </summary>
        private static void CaptureLayersRecursively(GameObject root, List<int> layers)
        {
            if (root == null) { return; }
            layers.Add(root.layer);
            for (int i = 0; i < root.transform.childCount; i++)
            {
                CaptureLayersRecursively(root.transform.GetChild(i).gameObject, layers);
            }
        }

        // Re-walks the tree in CaptureLayersRecursively's pre-order. A pooled instance that grew
        // children since (unexpected, but cheap to survive) simply keeps its current layers, and
        // saved entries beyond the current tree are ignored.
        private static void RestoreLayersRecursively(GameObject root, int[] layers, ref int cursor)
        {
            // Once the cursor passes the saved list, the remaining nodes keep their current
            // layers.
            if (root == null || layers == null || cursor >= layers.Length) { return; }
            root.layer = layers[cursor];
            cursor++;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                RestoreLayersRecursively(root.transform.GetChild(i).gameObject, layers, ref cursor);
            }
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) { return; }
            root.layer = layer;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                SetLayerRecursively(root.transform.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>Housekeeping for the plugin driver: retires expired instances, skipping
        /// the work when none are live.</summary>
        internal static void RetireExpiredExternal()
        {
            if (Cache.LiveCount > 0) { Cache.RetireExpired(); }
        }

        /// <summary>Stops and flushes every cached instance.</summary>
        internal static void StopAll() => Cache.StopAll();
    }
}
