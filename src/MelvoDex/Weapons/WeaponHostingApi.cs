/*
 * Lets another mod use a ZENRIRIX weapon. It can check that a weapon is available, place a passive
 * copy of its model under its own transform, and read the muzzle and bounds landmarks. It can also
 * play muzzle flashes, fetch fire and reload clips, draw impacts, initialise a dropped weapon and
 * route incoming firearm damage. Each public entry catches exceptions, turns them into a null,
 * false, empty or unchanged result, and reports them through ReportOnce, keyed by operation and
 * usually id. Impact audio goes through WeaponImpactAudio, a persistent pool of 3D AudioSources
 * that reuses an idle source or steals the one started earliest. WeaponImpactAudioModel maps
 * surface tags to sound families, builds clip addresses and picks variant indices that don't
 * repeat.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BetterArmory;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace MelvoDex.Weapons
{
    // Gives other mods a supported way to wield a ZENRIRIX weapon.
    //
    // configId values are the bare config ids, selected by id. Every GetX returns a null/false shaped result for an
    // unknown id; nothing here throws across the boundary.
    public static class WeaponHostingApi
    {
        /// <summary>
        /// Exposed for callers to read; no method in this class checks it.
        /// </summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Prepended to every warning ReportOnce writes, so these lines can be found in a shared
        /// log.
        /// </summary>
        private const string LogPrefix = "[CyviMexHosting]";
        /// <summary>
        /// Appended to the cloned model's name so the hosted copy can be told apart from the
        /// prefab's own object in the hierarchy.
        /// </summary>
        private const string HostedVisualSuffix = " (HostedVisual)";
        /// <summary>
        /// PlayMuzzleFlashAt always uses this one prefab, whatever the weapon, unlike
        /// PlayMuzzleFlash, which picks per config.
        /// </summary>
        private const string ExternalMuzzleFlashPrefab = "ZENRIRIX_MuzzleFlash_02";

        // Once-keyed: a caller probing an id once per frame must not flood the debug log.
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// One-element list that DrawImpact refills for every impact instead of allocating a new
        /// list; it is cleared before and after each pass.
        /// </summary>
        private static readonly List<WeaponHit> SingleHit = new List<WeaponHit>(1);

        // ---------------- queries that must never throw ----------------

        public static bool IsWeaponAvailable(string configId)
        {
            try
            {
                // A null or empty id short-circuits before any catalog lookup.
                if (string.IsNullOrEmpty(configId))
                {
                    return false;
                }

                WeaponConfig config = WeaponCatalog.ById(configId);
                // The config's Id must equal the request exactly and case-sensitively, so a lookup
                // that hands back an entry under another id (for example "ABC" for "abc") counts
                // as unavailable.
                if (config == null || !string.Equals(config.Id, configId, StringComparison.Ordinal))
                {
                    return false;
                }

                // A matching catalog entry is not enough: the runtime model assets for the id must
                // also report available.
                return WeaponModelRuntimeAssets.AssetsAvailable(configId);
            }
            catch (Exception ex)
            {
                // The key carries the id, so each failing id warns once rather than once per call.
                ReportOnce("available:" + configId, ex);
                return false;
            }
        }

        public static GameObject GetItemPrefab(string configId)
        {
            try
            {
                // Whatever the registry returns is passed straight back; the id is not validated
                // here, and only an exception turns into null.
                return NativeWeaponRegistry.PrefabFor(configId);
            }
            catch (Exception ex)
            {
                ReportOnce("prefab:" + configId, ex);
                return null;
            }
        }

        // Parent should be the hosting item's worldModel transform. The instance has colliders, rigidbodies, network
        // objects and the weapon behaviour stripped, so it cannot double as a spawned weapon.
        public static GameObject InstantiateWorldModel(string configId, Transform parent)
        {
            try
            {
                // A null parent returns null without logging anything.
                if (parent == null)
                {
                    return null;
                }

                // A persistent prefab asset has no valid scene.
                if (!parent.gameObject.scene.IsValid())
                {
                    // Keyed by id, and returns before any asset is loaded, so nothing is ever
                    // parented under a prefab asset.
                    ReportOnce(
                        "model:persistent-parent:" + configId,
                        $"parent '{parent.name}' is a prefab asset, not a scene object; no model was instantiated. Pass a parent from a spawned instance.");
                    return null;
                }

                WeaponModelAssetSet set = WeaponModelRuntimeAssets.ById(configId);
                if (set == null)
                {
                    ReportOnce("model:noset:" + configId, $"'{configId}' has no bundled world model in this build.");
                    return null;
                }

                // A null load returns null with no warning from this method.
                GameObject source = WeaponModelRuntimeAssets.LoadPrefab(set);
                if (source == null)
                {
                    return null;
                }

                // With worldPositionStays false and the local transform reset just after, the copy
                // sits at the parent's origin with its rotation and unit local scale, whatever the
                // prefab root's own transform was.
                GameObject instance = Object.Instantiate(source, parent, false);
                instance.name = source.name + HostedVisualSuffix;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = Vector3.one;

                // Stripping happens before the instance is handed back, so the caller never holds
                // a copy that still has live colliders, bodies or network objects.
                StripGameplayComponents(instance);
                ApplyMaterials(instance, configId);
                // The copy takes the parent's layer, so camera culling and layer masks treat it
                // like the hosting item.
                SetLayerRecursively(instance, parent.gameObject.layer);
                return instance;
            }
            catch (Exception ex)
            {
                ReportOnce("model:" + configId, ex);
                return null;
            }
        }

        // False for an unknown id so the caller can fall back to whatever anchor it already had.
        public static bool TryGetMuzzle(string configId, out Vector3 localPosition, out Vector3 localForward)
        {
            // The out values are set before the try, so every return path, the catch included,
            // leaves them defined: a zero position and Vector3.forward.
            localPosition = Vector3.zero;
            localForward = Vector3.forward;
            try
            {
                WeaponLandmarks landmarks = WeaponLandmarkCatalog.ById(configId);
                if (landmarks == null)
                {
                    return false;
                }

                localPosition = landmarks.MuzzlePosition;
                // A forward with squared length at or under 1e-6 (length at most 0.001) is treated
                // as degenerate and replaced by Vector3.forward; otherwise it is normalised, so
                // (0,0,2) becomes (0,0,1).
                localForward = landmarks.MuzzleForward.sqrMagnitude > 1e-6f
                    ? landmarks.MuzzleForward.normalized
                    : Vector3.forward;
                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("muzzle:" + configId, ex);
                return false;
            }
        }

        public static bool TryGetModelBounds(string configId, out Bounds bounds)
        {
            // On failure the caller gets default Bounds, with zero centre and zero size.
            bounds = default;
            try
            {
                WeaponLandmarks landmarks = WeaponLandmarkCatalog.ById(configId);
                if (landmarks == null)
                {
                    return false;
                }

                bounds = landmarks.ModelBounds;
                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("bounds:" + configId, ex);
                return false;
            }
        }

        // Plays the muzzle flash off the model's muzzle landmark along worldForward. configId picks the prefab through
        // WeaponConfig.MuzzleFlashPrefabName; an unknown or unauthored id falls back to 01.
        public static void PlayMuzzleFlash(GameObject modelRoot, string configId, Vector3 worldForward, float scale)
        {
            try
            {
                if (modelRoot == null)
                {
                    return;
                }

                // Landmarks are required first; an unknown id logs once and returns before the
                // config is even looked up.
                WeaponLandmarks landmarks = WeaponLandmarkCatalog.ById(configId);
                if (landmarks == null)
                {
                    ReportOnce("flash:nolandmarks:" + configId, $"'{configId}' has no landmark entry, so a muzzle flash has nowhere to go.");
                    return;
                }

                WeaponConfig config = WeaponCatalog.ById(configId);
                // IsNullOrWhiteSpace means a name of only spaces also falls back to the 01 prefab.
                string prefab = config != null && !string.IsNullOrWhiteSpace(config.MuzzleFlashPrefabName)
                    ? config.MuzzleFlashPrefabName
                    : "ZENRIRIX_MuzzleFlash_01";
                // The scale is raised to at least 0.01, so 0 or -3 still plays a tiny flash here,
                // whereas PlayMuzzleFlashAt rejects such a scale.
                WeaponMuzzleFlash.PlayHosted(modelRoot, landmarks, prefab, worldForward, Mathf.Max(0.01f, scale));
            }
            catch (Exception ex)
            {
                ReportOnce("flash:" + configId, ex);
            }
        }

        // For a gun that has its own muzzle anchor: plays the external flash at a world position under parent.
        // NaN, an infinity, a zero forward or a non-positive scale is rejected rather than thrown on.
        public static bool PlayMuzzleFlashAt(Transform parent, Vector3 worldPosition, Vector3 worldForward, float scale)
        {
            try
            {
                // Finite values are checked before normalising, so NaN or infinity never reaches
                // the normalisation below.
                if (!IsFinite(worldPosition) || !IsFinite(worldForward))
                {
                    return false;
                }

                // normalized yields a zero vector for a zero or tiny input. A usable direction has
                // squared length near 1, so the 0.5 threshold separates the two: (3,0,0) becomes
                // (1,0,0) and passes, while (0,0,0) fails.
                Vector3 forward = worldForward.normalized;
                if (!(forward.sqrMagnitude > 0.5f))
                {
                    return false;
                }

                // Written as !(scale > 0f) so that zero, negatives and NaN are all rejected in one
                // test, since any comparison with NaN is false; infinity needs its own check.
                if (!(scale > 0f) || float.IsInfinity(scale))
                {
                    return false;
                }

                // The result of WeaponMuzzleFlash.PlayAt is returned as is; parent is passed on
                // without a null check here.
                return WeaponMuzzleFlash.PlayAt(parent, worldPosition, forward, ExternalMuzzleFlashPrefab, scale);
            }
            catch (Exception ex)
            {
                // The key has no id, so every failure of this method shares one warning.
                ReportOnce("flashat", ex);
                return false;
            }
        }

        // Every authored round clip for a config, in AudioSource-ready form. Empty (never null) when the set has no
        // numbered clips or loading fails, so the caller can always index the result without a null check.
        public static AudioClip[] GetFireClips(string configId)
        {
            try
            {
                WeaponModelAssetSet set = WeaponModelRuntimeAssets.ById(configId);
                // A missing set, a null name list and an empty one all give the same empty result.
                if (set == null || set.FireClipNames == null || set.FireClipNames.Length == 0)
                {
                    return Array.Empty<AudioClip>();
                }

                var clips = new List<AudioClip>(set.FireClipNames.Length);
                foreach (string clipName in set.FireClipNames)
                {
                    // A clip that fails to load is skipped, so the array can be shorter than
                    // FireClipNames and its indices need not line up with the names: with three
                    // names and the second failing, two clips come back.
                    AudioClip clip = WeaponModelRuntimeAssets.LoadClip(set, clipName);
                    if (clip != null)
                    {
                        clips.Add(clip);
                    }
                }

                // A fresh array per call, so the caller can keep or change it; if every load
                // failed, the shared empty array is returned instead.
                return clips.Count > 0 ? clips.ToArray() : Array.Empty<AudioClip>();
            }
            catch (Exception ex)
            {
                ReportOnce("fireclips:" + configId, ex);
                return Array.Empty<AudioClip>();
            }
        }

        // The two reload one-shots a host routes to its own AudioSource: tactical for a top-up, empty when dry.
        public static bool TryGetReloadClips(string configId, out AudioClip tactical, out AudioClip empty)
        {
            // Both out values start null so that every early return leaves them defined.
            tactical = null;
            empty = null;
            try
            {
                WeaponModelAssetSet set = WeaponModelRuntimeAssets.ById(configId);
                if (set == null)
                {
                    return false;
                }

                // The two clips load independently.
                tactical = WeaponModelRuntimeAssets.LoadClip(set, set.ReloadTacClipName);
                empty = WeaponModelRuntimeAssets.LoadClip(set, set.ReloadEmptyClipName);
                // True as soon as either clip loaded, so a true result can still leave the other
                // one null; check each clip before playing it.
                return tactical != null || empty != null;
            }
            catch (Exception ex)
            {
                ReportOnce("reloadclips:" + configId, ex);
                return false;
            }
        }

        // Single-hit impact pass through WeaponImpactEffects.PlayShotImpacts. An enemy hit is a collider with an
        // EnemyAICollisionDetect among its parents. A null hitCollider is a silent no-op.
        public static void PlayImpact(Vector3 point, Vector3 normal, Collider hitCollider, string configId)
        {
            try
            {
                if (hitCollider == null)
                {
                    return;
                }

                // GetComponentInParent also checks the collider's own GameObject, so a collider on
                // the enemy root counts too.
                bool hitEnemy = hitCollider.GetComponentInParent<EnemyAICollisionDetect>() != null;
                DrawImpact(point, normal, hitCollider, configId, hitEnemy);
            }
            catch (Exception ex)
            {
                ReportOnce("impact:" + configId, ex);
            }
        }

        // The same pass PlayImpact runs, with the hit already known to be a creature.
        internal static void PlayCreatureImpact(Vector3 point, Vector3 normal, Collider creatureCollider, string configId)
        {
            try
            {
                if (creatureCollider == null)
                {
                    return;
                }

                // The hit is marked as an enemy without searching parents, so the surface
                // classifier is skipped for it.
                DrawImpact(point, normal, creatureCollider, configId, true);
            }
            catch (Exception ex)
            {
                ReportOnce("creatureimpact:" + configId, ex);
            }
        }

        // The shared single-hit pass both impact entries end in.
        private static void DrawImpact(Vector3 point, Vector3 normal, Collider hitCollider, string configId, bool hitEnemy)
        {
            // Distance is 0 because no ray was cast. Enemy hits get surface index -1, and only
            // non-enemy hits go through the surface classifier.
            var hit = new WeaponHit
            {
                Point = point,
                Normal = normal,
                Collider = hitCollider,
                Distance = 0f,
                HitEnemy = hitEnemy,
                SurfaceIndex = hitEnemy ? -1 : WeaponSurfaceClassifier.ResolveSurfaceIndex(hitCollider)
            };

            WeaponConfig config = WeaponCatalog.ById(configId);
            // An unknown id still plays an impact, with no ammo type (None).
            WeaponAmmoType ammo = config != null ? config.AmmoType : WeaponAmmoType.None;
            // Clearing before adding guards against a leftover entry, and clearing afterwards
            // stops the static list from keeping the collider alive.
            SingleHit.Clear();
            SingleHit.Add(hit);
            WeaponImpactEffects.PlayShotImpacts(SingleHit, 1f, ammo);
            SingleHit.Clear();
        }

        // Plays a world impact whose family and contact kind the caller has already resolved.
        internal static void PlayWorldImpact(
            Vector3 point,
            Vector3 normal,
            Collider surfaceCollider,
            int surfaceIndex,
            WeaponWorldImpactFamily family,
            WeaponWorldContactKind kind,
            Vector3 strikeDirection,
            string configId,
            bool playSurfaceAudio = true)
        {
            try
            {
                // configId is used only in the warning key; the effect itself never receives it.
                WeaponImpactEffects.PlayResolvedWorldImpact(
                    point,
                    normal,
                    surfaceCollider,
                    surfaceIndex,
                    family,
                    kind,
                    1f,
                    strikeDirection,
                    playSurfaceAudio);
            }
            catch (Exception ex)
            {
                ReportOnce("worldimpact:" + configId, ex);
            }
        }

        // Sets magazine and safety on a spawned weapon for a host that does not run the weapon's own start path.
        public static bool InitializeDroppedWeapon(GameObject spawnedInstance, int magazine, bool safetyOn)
        {
            try
            {
                if (spawnedInstance == null)
                {
                    return false;
                }

                // Only the root object is searched, not its children, so the weapon component must
                // sit on the object passed in.
                var weapon = spawnedInstance.GetComponent<CyviMexBase>();
                if (weapon == null)
                {
                    // The key has no object name, so only the first object lacking the component
                    // is reported.
                    ReportOnce("drop:noweapon", $"'{spawnedInstance.name}' carries no ZENRIRIX weapon component; nothing was initialised.");
                    return false;
                }

                weapon.InitializeExternally(magazine, safetyOn);
                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("drop", ex);
                return false;
            }
        }

        // Passes incoming firearm damage through the resistance bridge; the unchanged damage on failure.
        public static int ResolveIncomingFirearmDamage(int damage)
        {
            try
            {
                return LguFirearmBridge.ResolveIncomingFirearmDamage(damage);
            }
            catch (Exception ex)
            {
                // The damage goes back unchanged, and one fixed key covers every failure of the
                // bridge call.
                ReportOnce("incomingfirearm", ex);
                return damage;
            }
        }

        public static bool IsIncomingFirearmResistanceAvailable()
        {
            try
            {
                // Any exception reading the flag counts as unavailable.
                return LguFirearmBridge.IncomingFirearmResistanceAvailable;
            }
            catch (Exception ex)
            {
                ReportOnce("incomingfirearm:available", ex);
                return false;
            }
        }

        // ---------------- internals ----------------

        // Strips a hosted copy to a passive visual. Each component list is materialised before destroying.
        private static void StripGameplayComponents(GameObject instance)
        {
            // includeInactive is true, so components on disabled children are stripped too.
            // DestroyImmediate removes them at once rather than at the end of the frame, so the
            // object returned to the caller is already passive.
            CyviMexBase[] weapons = instance.GetComponentsInChildren<CyviMexBase>(true);
            foreach (CyviMexBase weapon in weapons)
            {
                Object.DestroyImmediate(weapon);
            }

            NetworkObject[] networkObjects = instance.GetComponentsInChildren<NetworkObject>(true);
            foreach (NetworkObject networkObject in networkObjects)
            {
                Object.DestroyImmediate(networkObject);
            }

            Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                Object.DestroyImmediate(collider);
            }

            Rigidbody[] bodies = instance.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody body in bodies)
            {
                Object.DestroyImmediate(body);
            }
        }

        // Fills only empty material slots on the copy with the weapon's materials; the last material covers any
        // extra slots. A renderer without materials takes the whole set.
        private static void ApplyMaterials(GameObject instance, string configId)
        {
            // With no weapon materials, the prefab keeps the materials it was authored with.
            Material[] weaponMaterials = WeaponModelRuntimeAssets.LoadWeaponMaterials(configId);
            if (weaponMaterials == null || weaponMaterials.Length == 0)
            {
                return;
            }

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Unity hands back a copy of the array, so slots filled here only take effect once
                // the array is assigned back below.
                Material[] sharedMaterials = renderer.sharedMaterials;
                if (sharedMaterials == null || sharedMaterials.Length == 0)
                {
                    renderer.sharedMaterials = weaponMaterials;
                    continue;
                }

                bool changed = false;
                for (int index = 0; index < sharedMaterials.Length; index++)
                {
                    if (sharedMaterials[index] != null)
                    {
                        continue;
                    }

                    // Example: with two weapon materials and a renderer whose slots 1 and 3 are
                    // empty, slot 1 takes weaponMaterials[1] and slot 3 takes
                    // weaponMaterials[Min(3,1)] = weaponMaterials[1]. Authored slots stay as they
                    // are.
                    sharedMaterials[index] = weaponMaterials[Mathf.Min(index, weaponMaterials.Length - 1)];
                    changed = true;
                }

                // The renderer is only reassigned when at least one slot was filled.
                if (changed)
                {
                    renderer.sharedMaterials = sharedMaterials;
                }
            }
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null)
            {
                return;
            }

            // Sets the root and every descendant, inactive ones included; the recursion goes as
            // deep as the hierarchy.
            root.layer = layer;
            for (int index = 0; index < root.transform.childCount; index++)
            {
                SetLayerRecursively(root.transform.GetChild(index).gameObject, layer);
            }
        }

        private static bool IsFinite(Vector3 v)
        {
            // A Vector3 passes only if none of its three components is NaN or infinite.
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        private static void ReportOnce(string key, Exception ex)
        {
            // A null exception is logged as "<no detail>" rather than failing on ToString.
            ReportOnce(key, ex != null ? ex.ToString() : "<no detail>");
        }

        // Logs a warning once per key.
        private static void ReportOnce(string key, string detail)
        {
            // HashSet.Add returns false for a key already seen, and a null key is stored as empty.
            // The set is never cleared in this class, so each key warns at most once while the
            // process runs.
            if (!Reported.Add(key ?? string.Empty))
            {
                return;
            }

            // If Plugin.Log is null nothing is written, yet the key stays marked, so that warning
            // is never logged later either.
            Plugin.Log?.LogWarning($"{LogPrefix} {key}: {detail} Logged once.");
        }
    }

    // Pooled, positioned one-shot sources for world-hit audio.
    internal static class WeaponImpactAudio
    {
        /// <summary>
        /// At most this many impacts play at once; one more while all are busy steals the source
        /// started earliest.
        /// </summary>
        private const int MaxSources = 16;
        /// <summary>
        /// A blend of 1 makes every impact fully 3D, positioned at its contact point.
        /// </summary>
        private const float SpatialBlend = 1f;
        /// <summary>
        /// With linear rolloff, volume is full within 1.5 m and falls off linearly to silence at 25
        /// m.
        /// </summary>
        private const float MaxDistanceMeters = 25f;
        private const float MinDistanceMeters = 1.5f;
        /// <summary>
        /// A clip from the bundled family set varies pitch by ±3%, giving Random.Range(0.97, 1.03);
        /// a vanilla surface clip varies by ±6%.
        /// </summary>
        private const float AuthoredPitchVariation = 0.03f;
        private const float VanillaPitchVariation = 0.06f;
        private const float ImpactVolume = 0.75f;

        /// <summary>
        /// Persistent root that every pooled source hangs under. If it is destroyed, EnsureHost
        /// notices through Unity's null check and rebuilds the pool from nothing.
        /// </summary>
        private static GameObject _host;
        private static readonly List<AudioSource> Sources = new List<AudioSource>(MaxSources);
        /// <summary>
        /// Runs parallel to Sources index for index and holds the _playOrder stamp of each source's
        /// last play; 0 means never played or reset.
        /// </summary>
        private static readonly List<ulong> SourceStartedOrder = new List<ulong>(MaxSources);
        /// <summary>
        /// Rising counter that stamps plays; only StopAll and a rebuilt host reset it.
        /// </summary>
        private static ulong _playOrder;
        /// <summary>
        /// Cached mixer group, cleared by StopAll so the next play looks it up again.
        /// </summary>
        private static AudioMixerGroup _mixerGroup;

        /// <summary>
        /// Runs in order: the clip assets, then the host, then the pool, because the pool cannot be
        /// built without a host.
        /// </summary>
        internal static void Prewarm()
        {
            WeaponImpactAudioRuntimeAssets.Prewarm();
            EnsureHost();
            EnsureSourcePool();
        }

        internal static void PlaySurfaceHit(int surfaceIndex, Vector3 point)
        {
            // The surface index becomes a tag, and the tag becomes a sound family.
            WeaponImpactSoundFamily family = WeaponImpactAudioModel.FamilyForSurfaceTag(
                WeaponSurfaceClassifier.SurfaceTag(surfaceIndex));
            // Three tries in turn: the family's bundled clip, then the vanilla clip for the
            // surface, then the General family's bundled clip.
            bool authored = WeaponImpactAudioRuntimeAssets.TrySelectClip(family, out AudioClip clip);
            if (clip == null)
            {
                clip = WeaponSurfaceClassifier.HitSurfaceClip(surfaceIndex);
            }

            // The family != General test keeps General from being tried twice after it already
            // failed.
            if (clip == null
                && family != WeaponImpactSoundFamily.General
                && WeaponImpactAudioRuntimeAssets.TrySelectClip(WeaponImpactSoundFamily.General, out clip))
            {
                authored = true;
            }

            // With no clip from any source, the hit is silent.
            if (clip == null)
            {
                return;
            }

            float variation = authored ? AuthoredPitchVariation : VanillaPitchVariation;
            PlayAt(clip, point, ImpactVolume, UnityEngine.Random.Range(1f - variation, 1f + variation));
        }

        // Plays the given family variant at a world contact; a missing bundled clip falls back to the surface hit path.
        internal static void PlayMeleeWorldHit(
            WeaponImpactSoundFamily family,
            int zeroBasedVariant,
            int surfaceIndex,
            Vector3 point,
            float volumeScale,
            float pitch)
        {
            // A missing variant falls back to PlaySurfaceHit, which uses its own fixed volume and
            // random pitch and ignores the volumeScale and pitch given here.
            AudioClip clip = WeaponImpactAudioRuntimeAssets.ClipFor(family, zeroBasedVariant);
            if (clip == null)
            {
                PlaySurfaceHit(surfaceIndex, point);
                return;
            }

            // volumeScale is clamped to 0–2 and scaled by 0.75, so a scale of 3 becomes 2 and then
            // a volume of 1.5.
            PlayAt(clip, point, Mathf.Clamp(ImpactVolume * Mathf.Clamp(volumeScale, 0f, 2f), 0f, 2f), pitch);
        }

        private static void PlayAt(AudioClip clip, Vector3 point, float volume, float pitch)
        {
            int sourceIndex;
            // A null source, with no host or pool, drops the sound.
            AudioSource source = RentSource(out sourceIndex);
            if (source == null)
            {
                return;
            }

            // The pooled source is moved to the contact point before playing, which puts the 3D
            // sound there.
            source.transform.position = point;
            source.volume = volume;
            source.pitch = pitch;

            // The group is looked up on every play until one is found, then cached.
            AudioMixerGroup mixerGroup = ResolveMixerGroup();
            if (mixerGroup != null && source.outputAudioMixerGroup != mixerGroup)
            {
                source.outputAudioMixerGroup = mixerGroup;
            }

            // Stop cuts whatever the source was still playing, which matters when RentSource hands
            // back a busy source it has stolen.
            source.Stop();
            source.PlayOneShot(clip);
            // The pre-increment makes the first stamp 1, keeping 0 free to mean never played.
            SourceStartedOrder[sourceIndex] = ++_playOrder;
        }

        private static AudioSource RentSource(out int sourceIndex)
        {
            sourceIndex = -1;
            // Run on every rent: if the host was destroyed, EnsureHost rebuilds it and clears the
            // lists, and EnsureSourcePool fills them again.
            EnsureHost();
            EnsureSourcePool();
            if (_host == null || Sources.Count == 0)
            {
                return null;
            }

            for (int index = 0; index < Sources.Count; index++)
            {
                AudioSource candidate = Sources[index];
                // A single destroyed source is recreated in its own slot, leaving the others in
                // place.
                if (candidate == null)
                {
                    candidate = CreateSource(index);
                    Sources[index] = candidate;
                }

                // The first source that is not playing wins; a candidate that is still null,
                // because no host could make one, is skipped.
                if (candidate != null && !candidate.isPlaying)
                {
                    sourceIndex = index;
                    return candidate;
                }
            }

            // Every source is busy, so the one with the smallest stamp, started earliest, is
            // reused: stamps [5,3,9] pick index 1.
            int oldestIndex = 0;
            ulong oldestOrder = SourceStartedOrder[0];
            for (int index = 1; index < SourceStartedOrder.Count; index++)
            {
                if (SourceStartedOrder[index] < oldestOrder)
                {
                    oldestOrder = SourceStartedOrder[index];
                    oldestIndex = index;
                }
            }

            sourceIndex = oldestIndex;
            return Sources[oldestIndex];
        }

        private static void EnsureSourcePool()
        {
            if (_host == null)
            {
                return;
            }

            // Tops the pool up to MaxSources, and each new slot's stamp starts at 0 so it counts
            // as oldest.
            while (Sources.Count < MaxSources)
            {
                int index = Sources.Count;
                Sources.Add(CreateSource(index));
                SourceStartedOrder.Add(0);
            }
        }

        private static AudioSource CreateSource(int index)
        {
            if (_host == null)
            {
                return null;
            }

            // The index in the name tells the pooled objects apart under the host.
            var go = new GameObject(string.Format("ZENRIRIX_ImpactAudio_{0}", index));
            go.transform.SetParent(_host.transform, false);
            AudioSource source = go.AddComponent<AudioSource>();
            // Sources only play when asked. Doppler is off, so a moving listener does not bend the
            // pitch of an impact.
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = SpatialBlend;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = MinDistanceMeters;
            source.maxDistance = MaxDistanceMeters;
            source.dopplerLevel = 0f;
            return source;
        }

        private static AudioMixerGroup ResolveMixerGroup()
        {
            if (_mixerGroup != null)
            {
                return _mixerGroup;
            }

            // Unity's implicit bool treats a destroyed object as false. The group is borrowed from
            // the AudioSource on the local player's held item.
            GrabbableObject heldObject = StartOfRound.Instance && StartOfRound.Instance.localPlayerController
                ? StartOfRound.Instance.localPlayerController.currentlyHeldObjectServer
                : null;
            AudioSource reference = heldObject ? heldObject.GetComponent<AudioSource>() : null;
            // With nothing held, or no AudioSource on it, the cache stays null and the pool keeps
            // its default output until a later play finds one.
            if (reference != null)
            {
                _mixerGroup = reference.outputAudioMixerGroup;
            }

            return _mixerGroup;
        }

        private static void EnsureHost()
        {
            if (_host != null)
            {
                return;
            }

            // DontDestroyOnLoad keeps the pool alive across scene loads. The lists are cleared
            // because any old entries belonged to a previous host.
            _host = new GameObject("ZENRIRIX_WeaponImpactAudio");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            Sources.Clear();
            SourceStartedOrder.Clear();
            _playOrder = 0;
        }

        /// <summary>
        /// Stops every source and resets all stamps, the counter, the cached mixer and the clip
        /// selections, but leaves the pooled objects in place for reuse.
        /// </summary>
        internal static void StopAll()
        {
            for (int index = 0; index < Sources.Count; index++)
            {
                if (Sources[index] != null)
                {
                    Sources[index].Stop();
                }

                if (index < SourceStartedOrder.Count)
                {
                    SourceStartedOrder[index] = 0;
                }
            }

            _playOrder = 0;
            _mixerGroup = null;
            WeaponImpactAudioRuntimeAssets.ResetSelections();
        }
    }

    internal static class WeaponImpactAudioModel
    {
        /// <summary>
        /// Ten families, one entry each.
        /// </summary>
        internal static readonly WeaponImpactSoundFamily[] Families =
        {
            WeaponImpactSoundFamily.Concrete, WeaponImpactSoundFamily.Ground, WeaponImpactSoundFamily.Tinplate,
            WeaponImpactSoundFamily.Metal, WeaponImpactSoundFamily.Water, WeaponImpactSoundFamily.Pottery,
            WeaponImpactSoundFamily.Snow, WeaponImpactSoundFamily.Soft, WeaponImpactSoundFamily.General,
            WeaponImpactSoundFamily.Wood
        };

        /// <summary>
        /// The trimmed tag is first matched whole, ignoring case, against known tags, then by
        /// substrings in a fixed order where the first hit wins: "rocky_ground" gives Ground,
        /// because ground is checked before rock, and "metal_tile" gives Pottery.
        /// </summary>
        internal static WeaponImpactSoundFamily FamilyForSurfaceTag(string surfaceTag)
        {
            string tag = surfaceTag == null ? string.Empty : surfaceTag.Trim();
            // Null, empty, whitespace-only and "Untagged" all map to General.
            if (tag.Length == 0 || tag.Equals("Untagged", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.General;
            }

            if (tag.Equals("Concrete", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Concrete;
            }

            if (tag.Equals("Gravel", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Ground;
            }

            if (tag.Equals("Catwalk", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Tinplate;
            }

            if (tag.Equals("Aluminum", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Metal;
            }

            if (tag.Equals("Grass", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Ground;
            }

            if (tag.Equals("Rock", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Concrete;
            }

            if (tag.Equals("Puddle", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Water;
            }

            if (tag.Equals("Tiles", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Pottery;
            }

            if (tag.Equals("Snow", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Snow;
            }

            if (tag.Equals("Carpet", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Soft;
            }

            if (tag.Equals("Wood", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Wood;
            }

            if (tag.Equals("Slime", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Water;
            }

            if (tag.Equals("Tree", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.Wood;
            }

            if (tag.Equals("AnomalyObject", StringComparison.OrdinalIgnoreCase))
            {
                return WeaponImpactSoundFamily.General;
            }

            // Lowercased once, so every substring test below ignores case.
            string lower = tag.ToLowerInvariant();
            // A bare "tin" must be the whole tag or carry a tin_ or tin- prefix, so a word like
            // "painting" does not become Tinplate through that test.
            if (lower.Contains("catwalk") || lower.Contains("tinplate") || lower.Contains("tin plate")
                || lower.StartsWith("tin_", StringComparison.Ordinal)
                || lower.StartsWith("tin-", StringComparison.Ordinal)
                || lower == "tin")
            {
                return WeaponImpactSoundFamily.Tinplate;
            }

            if (lower.Contains("pottery") || lower.Contains("tile") || lower.Contains("ceramic") || lower.Contains("porcelain"))
            {
                return WeaponImpactSoundFamily.Pottery;
            }

            if (lower.Contains("gravel") || lower.Contains("ground") || lower.Contains("grass") || lower.Contains("dirt")
                || lower.Contains("soil") || lower.Contains("sand") || lower.Contains("mud"))
            {
                return WeaponImpactSoundFamily.Ground;
            }

            if (lower.Contains("puddle") || lower.Contains("slime") || lower.Contains("water") || lower.Contains("liquid"))
            {
                return WeaponImpactSoundFamily.Water;
            }

            if (lower.Contains("snow") || lower.Contains("ice"))
            {
                return WeaponImpactSoundFamily.Snow;
            }

            if (lower.Contains("carpet") || lower.Contains("soft") || lower.Contains("fabric") || lower.Contains("cloth"))
            {
                return WeaponImpactSoundFamily.Soft;
            }

            if (lower.Contains("wood") || lower.Contains("tree") || lower.Contains("timber"))
            {
                return WeaponImpactSoundFamily.Wood;
            }

            if (lower.Contains("metal") || lower.Contains("alumin") || lower.Contains("steel") || lower.Contains("iron")
                || lower.Contains("grate"))
            {
                return WeaponImpactSoundFamily.Metal;
            }

            if (lower.Contains("concrete") || lower.Contains("rock") || lower.Contains("stone") || lower.Contains("brick"))
            {
                return WeaponImpactSoundFamily.Concrete;
            }

            return WeaponImpactSoundFamily.General;
        }

        /// <summary>
        /// Pottery, Soft and Wood have four variants; every other family has five.
        /// </summary>
        internal static int VariantCount(WeaponImpactSoundFamily family)
        {
            switch (family)
            {
                case WeaponImpactSoundFamily.Pottery:
                case WeaponImpactSoundFamily.Soft:
                case WeaponImpactSoundFamily.Wood:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Out-of-range variants throw, so callers must stay below VariantCount(family).
        /// </summary>
        internal static string AddressFor(WeaponImpactSoundFamily family, int zeroBasedVariant)
        {
            int count = VariantCount(family);
            if (zeroBasedVariant < 0 || zeroBasedVariant >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(zeroBasedVariant));
            }

            // The address comes from the enum member name. Wood variant 0 gives
            // "ZENRIRIX_ImpactAudio_Wood_01", so renaming a member changes its address.
            return string.Format("ZENRIRIX_ImpactAudio_{0}_{1:00}", family, zeroBasedVariant + 1);
        }

        /// <summary>
        /// Never returns previousIndex when it is valid: entropy is reduced over count-1 slots and
        /// any result at or above previous moves up by one. With count 5 and previous 2, entropy 7
        /// gives 3 and then 4, while entropy 5 gives 1. A count of 0 gives -1, and a count of 1
        /// gives 0 even when that repeats.
        /// </summary>
        internal static int ChooseNonRepeatingIndex(int variantCount, int previousIndex, int entropy)
        {
            if (variantCount <= 0)
            {
                return -1;
            }

            if (variantCount == 1)
            {
                return 0;
            }

            // A previous index that is negative or out of range means there is nothing to avoid,
            // so any variant can come back.
            if (previousIndex < 0 || previousIndex >= variantCount)
            {
                return PositiveModulo(entropy, variantCount);
            }

            int candidate = PositiveModulo(entropy, variantCount - 1);
            return candidate < previousIndex ? candidate : candidate + 1;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative result is shifted up: -7 % 5 = -2,
        /// and adding 5 gives 3.
        /// </summary>
        private static int PositiveModulo(int value, int divisor)
        {
            int result = value % divisor;
            return result >= 0 ? result : result + divisor;
        }
    }
}
