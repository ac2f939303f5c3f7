/*
 * Builds a networked, grabbable weapon prefab and a matching Item for each native weapon config,
 * registers both through DawnLibCompat, and keeps them in step as configs change. TryRegisterAll
 * walks the native catalog once and RegisterLate adds single weapons afterwards. Both go through
 * BuildAndRegister, which builds the inactive prefab and its Item, wires them to each other and
 * records them in the Prefabs and Items maps keyed by config id. The lookups, the audio pass and
 * the WeaponApplied handler all read those maps. TryApplyWeaponAudio is a separate pass over every
 * registered prefab, and it borrows combat clips from the vanilla shotgun prefab when one can be
 * found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using System.Security.Cryptography;
using System.Text;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Registers the runtime-built native weapons as Dawn-backed items. Each prefab is
    /// built at runtime from the landmark catalog (WeaponLandmarks): NetworkObject +
    /// Rigidbody + AudioSource + weapon MonoBehaviour on the root, a single non-trigger
    /// BoxCollider, requiresBattery=false, syncInteractLRFunction per the fire mode, and
    /// catalog values copied from WeaponCatalog onto the Item.
    /// </summary>
    internal static class NativeWeaponRegistry
    {
        private const string LogPrefix = "[ZENRIRIXNative]";
        /// <summary>
        /// Layer index given to the prefab root, the pickup collider and every object in the visual
        /// tree, which copies it from the root.
        /// </summary>
        private const int PropsLayer = 6;
        /// <summary>
        /// Used for the scan node only when LayerMask.NameToLayer finds no layer named "ScanNode".
        /// </summary>
        private const int ScanNodeFallbackLayer = 22;
        private const float RootGroundOffset = 0.06f;

        /// <summary>
        /// Master prefab per config id. BuildAndRegister skips an id that already has an entry
        /// here, and RegisteredCount reports the size of this map.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Item per config id, written together with Prefabs after a successful build, so both maps
        /// hold the same keys.
        /// </summary>
        private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        /// <summary>
        /// Keeps a reference to each inactive holder object, and each holder parents one master
        /// prefab.
        /// </summary>
        private static readonly List<GameObject> PrefabHolders = new List<GameObject>();
        /// <summary>
        /// Per-id cache of the bundle probe result. Because the comparison is ordinal, ids that
        /// differ only in letter case get separate entries.
        /// </summary>
        private static readonly Dictionary<string, bool> HiddenForMissingBundle = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Set once a catalog pass completes. It makes TryRegisterAll return early on later calls,
        /// lets RegisterLate run, and keeps the WeaponApplied subscription to a single attach.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Placeholder material built lazily for the first placeholder cube and shared by later
        /// ones. It stays null when no HDRP shader is found, so each later placeholder build tries
        /// again.
        /// </summary>
        private static Material _placeholderMaterial;

        /// <summary>
        /// The registered master prefab for a native weapon config id, or null when
        /// that weapon is not registered (registration failed or the id is unknown).
        /// </summary>
        internal static GameObject PrefabFor(string configId)
        {
            GameObject prefab;
            // A null id is mapped to the empty string because Dictionary.TryGetValue throws on a
            // null key.
            return Prefabs.TryGetValue(configId ?? string.Empty, out prefab) ? prefab : null;
        }

        /// <summary>
        /// The backing Item for a registered native weapon config id, or null when
        /// that weapon is not registered.
        /// </summary>
        internal static Item ItemFor(string configId)
        {
            Item item;
            // Same null-to-empty mapping as PrefabFor, so a null id returns null instead of
            // throwing.
            return Items.TryGetValue(configId ?? string.Empty, out item) ? item : null;
        }

        /// <summary>
        /// Number of native weapon prefabs currently registered (0 when registration failed
        /// or ran against an empty catalog).
        /// </summary>
        internal static int RegisteredCount { get { return Prefabs.Count; } }

        /// <summary>
        /// Returns true on a repeat call without doing anything, and true after a full pass. It
        /// returns false when any build throws; in that case _registered stays false and weapons
        /// built before the throw remain in the maps. A later call skips those by id and retries
        /// the rest.
        /// </summary>
        internal static bool TryRegisterAll()
        {
            if (_registered)
            {
                return true;
            }

            try
            {
                // Configs are built in catalog order, and the first throw ends the loop and skips
                // every config after it.
                foreach (WeaponConfig config in WeaponCatalog.AllNative())
                {
                    BuildAndRegister(config);
                }

                // The flag is set before subscribing, and later calls return at the top, so the
                // handler is attached at most once.
                _registered = true;
                // Re-tune each Item whenever a weapon's values are applied.
                ArmoryContentConfig.WeaponApplied += OnWeaponApplied;

                if (Prefabs.Count > 0)
                {
                    Plugin.Log?.LogInfo($"{LogPrefix} Registered {Prefabs.Count} native weapons.");
                }
                else
                {
                    // An empty catalog must not look like a clean success with zero registrations.
                    Plugin.Log?.LogWarning("[ZENRIRIXNative] Registered 0 native weapons: the native weapon catalog yielded no entries. No ZENRIRIX weapon will appear in game.");
                }

                // The sound registry pass is skipped when nothing registered.
                if (Prefabs.Count > 0)
                {
                    WeaponSoundRegistry.TryApplyAll();
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"{LogPrefix} Native weapon registration failed (other gameplay continues): {ex}");
                return false;
            }
        }

        /// <summary>
        /// Registers one native weapon after the initial TryRegisterAll pass. Idempotent by
        /// config id. Never throws; a failure disables only the weapon it was registering.
        /// </summary>
        internal static void RegisterLate(WeaponConfig config)
        {
            // Does nothing until TryRegisterAll has completed a pass, so a call made before then
            // registers nothing.
            if (!_registered || config == null) return;
            try
            {
                // Comparing the count before and after shows whether a new weapon was actually
                // built. An id already present returns early in BuildAndRegister and leaves the
                // count unchanged, so the sound registry is not re-applied.
                int before = Prefabs.Count;
                BuildAndRegister(config);
                if (Prefabs.Count > before) WeaponSoundRegistry.TryApplyAll();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"{LogPrefix} Late registration of {config.DisplayName} failed (other gameplay continues): {ex}");
            }
        }

        /// <summary>
        /// Builds and Dawn-registers one native weapon, skipping an already-registered id.
        /// Exceptions propagate to each caller.
        /// </summary>
        private static void BuildAndRegister(WeaponConfig config)
        {
            // Stopping on an id that already has a prefab is what makes both the catalog pass and
            // RegisterLate idempotent.
            if (config == null || PrefabFor(config.Id) != null)
            {
                return;
            }

            // The holder is returned separately and added to PrefabHolders only after every
            // registration step below succeeds.
            GameObject prefab = BuildPrefab(config, out GameObject holder);
            // CopyCatalogValues, run inside this call, already writes the magazine size onto the
            // prefab's CyviMexBase.
            Item itemProps = BuildItemProperties(config, prefab);

            // Wire the CyviMexBase's own itemProperties reference.
            var weaponBase = prefab.GetComponent<CyviMexBase>();
            if (weaponBase == null)
            {
                throw new InvalidOperationException($"Generated native weapon prefab '{config.Id}' has no CyviMexBase.");
            }
            // The weapon component and the Item point at each other before the prefab is handed to
            // network and item registration.
            weaponBase.itemProperties = itemProps;
            itemProps.spawnPrefab = prefab;

            // The NetworkObject already carries its id-derived hash from BuildPrefab when the
            // prefab is registered here.
            DawnLibCompat.FixMixerGroups(prefab);
            DawnLibCompat.RegisterNetworkPrefab(prefab);
            string weaponId = config.Id;
            AcquisitionMode mode = ArmoryContentConfig.Acquisition;
            WeaponAcquisitionInput signals = ArmoryContentConfig.AcquisitionInput(config);
            // The interior spawn weight comes from the acquisition mode and this weapon's config
            // signals. It is used on every moon unless a per-moon resolver replaces it, and it is
            // logged either way.
            int interiorWeight = WeaponAcquisition.InteriorWeight(mode, signals);
            // A weapon with its own per-moon interior weights uses them; the fixed
            // interiorWeight above stays the fallback when none are provided.
            Func<ScrapMoon, int> moonWeight = null;
            // A per-moon resolver is only looked up when the mode allows interior finds and an
            // external weapon entry supplies one. A negative rarity is clamped before it is passed
            // in, so -5 becomes 0.
            if (WeaponAcquisition.FindsAllowed(mode, signals)
                && ExternalWeapons.TryGet(weaponId, out ExternalWeapon extWeapon)
                && extWeapon.InteriorMoonWeight != null)
            {
                try
                {
                    moonWeight = extWeapon.InteriorMoonWeight(Math.Max(0, signals.InteriorSpawnRarity));
                }
                catch (Exception ex)
                {
                    // Fall back to the fixed interior weight: a throwing resolver
                    // must not break the weapon's registration.
                    Plugin.Log?.LogError($"[ZENRIRIXNative] {config.DisplayName}'s per-moon interior weights threw; it registers its fixed interior weight {interiorWeight} on every moon instead: {ex}");
                }
            }
            // Shop availability and price are passed as delegates, which read the current config
            // each time they are invoked rather than being fixed at registration.
            DawnLibCompat.RegisterItem(
                weaponId,
                itemProps,
                () => ArmoryContentConfig.IsWeaponInShop(config),
                () => ArmoryContentConfig.WeaponShopPrice(weaponId, config.ShopPrice),
                config.ShopDescription,
                interiorWeight,
                moonWeight);

            // The maps are written only after every step above has succeeded, so a throw leaves
            // the id absent and a later pass tries it again.
            Prefabs[config.Id] = prefab;
            Items[config.Id] = itemProps;
            if (holder != null)
            {
                PrefabHolders.Add(holder);
            }

            // Reads back the hash that AssignStableNetworkHash wrote, for the log line, and logs 0
            // when the component is missing.
            NetworkObject hashSource = prefab.GetComponent<NetworkObject>();
            // Probing here fills the bundle cache, so a missing-bundle warning appears at
            // registration time.
            bool bundleMissing = IsHiddenForMissingBundle(config);
            Plugin.Log?.LogInfo($"[ZENRIRIXNative] Registered native {config.DisplayName} (hash={(hashSource != null ? hashSource.GlobalObjectIdHash : 0u)}, magazine={config.MagazineSize}, " +
                                $"rpm={config.RoundsPerMinute}, ammo={config.AmmoType}{(bundleMissing ? ", hidden: world bundle missing" : string.Empty)}): interior weight {interiorWeight}" +
                                (moonWeight != null ? ", per moon from its own list" : string.Empty) + $" (Acquisition Mode {mode}).");
        }

        // A weapon that requires its world bundle is hidden when that bundle is missing.
        // The result is cached per weapon id, so a missing bundle logs once per weapon;
        // a failed probe is treated as missing.
        internal static bool IsHiddenForMissingBundle(WeaponConfig config)
        {
            // Weapons that do not require a world bundle are never hidden, and they are never
            // probed or cached.
            if (config == null || !config.RequiresWorldBundle) return false;
            // A cached result is returned without another probe, so the warning below fires at
            // most once per id.
            if (HiddenForMissingBundle.TryGetValue(config.Id, out bool cached)) return cached;
            try
            {
                // The probe asks the runtime asset layer whether this id's assets are present, and
                // hidden is the negation of that answer.
                cached = !WeaponModelRuntimeAssets.AssetsAvailable(config.Id);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] {config.DisplayName} bundle probe failed: {ex.Message}");
                cached = true; // Fail safe: an unprovable source is treated as missing.
            }
            // Both outcomes are cached, hidden and visible alike.
            HiddenForMissingBundle[config.Id] = cached;
            if (cached)
            {
                string bundleName = WeaponModelRuntimeAssets.ById(config.Id)?.BundleName ?? "(no bundle entry)";
                Plugin.Log?.LogWarning($"[CyviMexs] {config.DisplayName} world bundle {bundleName} not found; {config.DisplayName} is hidden from the shop and interiors.");
            }
            return cached;
        }

        /// <summary>
        /// An ammo family is hidden only when it has weapons and every one of them is hidden for a
        /// missing bundle; a family no weapon fires (throwables) is never hidden.
        /// </summary>
        internal static bool IsAmmoFamilyHiddenForMissingBundle(WeaponAmmoType family)
        {
            // The loop returns false on the first visible weapon, and the any flag separates an
            // all-hidden family from an empty one. For example, a family with one hidden and one
            // visible weapon returns false, and a family with no weapons also returns false.
            bool any = false;
            foreach (WeaponConfig weapon in WeaponCatalog.AllRegistered())
            {
                // Null entries and weapons of other families are skipped, and each matching weapon
                // either probes or reads the cache.
                if (weapon == null || weapon.AmmoType != family) continue;
                if (!IsHiddenForMissingBundle(weapon)) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Assembles the master prefab in a fixed order: network, physics, audio and weapon
        /// components, then the visual, the pickup collider and the scan node. The collider comes
        /// after the visual because its bounds are read through the mounted visual transform, and
        /// the scan node comes after the collider because it is sized from it.
        /// </summary>
        private static GameObject BuildPrefab(WeaponConfig config, out GameObject holder)
        {
            // Master prefab must never be active. Root starts inactive under a
            // DontDestroyOnLoad holder.
            holder = new GameObject($"ZENRIRIX_{config.Id}_InactiveHolder");
            // HideAndDontSave hides the holder from the hierarchy and keeps it out of saving.
            holder.hideFlags = HideFlags.HideAndDontSave;
            // Deactivating the holder before the root is parented under it means the root's
            // components never receive Awake or OnEnable while it serves as a prefab.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var root = new GameObject($"ZENRIRIX_{config.Id}_Prefab");
            root.transform.SetParent(holder.transform, false);
            // The root keeps default flags; only the holder is hidden.
            root.hideFlags = HideFlags.None;
            // The vanilla prop layer and tag.
            root.layer = PropsLayer;
            SetTagSafe(root, "PhysicsProp");

            var networkObject = root.AddComponent<NetworkObject>();
            // Netcode options: transform and parent syncing are on, the object spawns for all
            // observers, and DontDestroyWithOwner keeps it spawned when its owning client
            // disconnects.
            networkObject.SynchronizeTransform = true;
            networkObject.SceneMigrationSynchronization = true;
            networkObject.SpawnWithObservers = true;
            networkObject.DontDestroyWithOwner = true;
            networkObject.AutoObjectParentSync = true;
            // Stable MD5-derived network hash from the config id.
            AssignStableNetworkHash(networkObject, config);

            var rb = root.AddComponent<Rigidbody>();
            // The body starts kinematic with gravity off, and a kinematic body is not moved by
            // physics forces, so drag and mass only take effect if kinematic is turned off.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.mass = 1.0f;
            rb.drag = 0.15f;
            rb.angularDrag = 4.0f;

            var src = root.AddComponent<AudioSource>();
            // Fully 3D and without Doppler. With Linear rolloff the volume falls to silence at the
            // 60-unit maxDistance, and nothing plays on spawn.
            src.playOnAwake = false;
            src.spatialBlend = 1.0f;
            src.dopplerLevel = 0f;
            src.maxDistance = 60f;
            src.rolloffMode = AudioRolloffMode.Linear;

            var weapon = root.AddComponent<CyviMexBase>();
            weapon.ConfigId = config.Id;
            // The initial safety state comes from the config, and ConfigId is the key that later
            // lookups by id use for this component.
            weapon.SafetyOn = config.StartsWithSafetyOn;
            ApplyWeaponVfxConfig(weapon, config);
            // Each of the three special fire modes adds its own driver next to the weapon base,
            // and any other fire mode adds none.
            if (config.FireMode == WeaponFireMode.Melee)
            {
                // Chainsaw-only: rev/cutting drive on top of the base controls.
                root.AddComponent<ChainsawDriver>();
            }
            if (config.FireMode == WeaponFireMode.MeleeSwing)
            {
                // Scrap Cutter: discrete swing driver.
                root.AddComponent<MeleeSwingDriver>();
            }
            if (config.FireMode == WeaponFireMode.ExtinguisherStream)
            {
                root.AddComponent<ExtinguisherStreamDriver>();
            }
            // Default grab state for a fresh prop: grabbable by players and enemies, not held or
            // pocketed, with no scrap value and no use cooldown. propBody points at the Rigidbody
            // added above.
            weapon.grabbable = true;
            weapon.grabbableToEnemies = true;
            weapon.deactivated = false;
            weapon.isHeld = false;
            weapon.isPocketed = false;
            weapon.scrapValue = 0;
            weapon.rotateObject = false;
            weapon.propBody = rb;
            weapon.originalScale = Vector3.one;
            weapon.useCooldown = 0f;
            weapon.customGrabTooltip = $"Pick up {config.DisplayName}";

            // Landmarks may be null for an id without a catalog entry, and each step below has a
            // branch for that case.
            WeaponLandmarks landmarks = WeaponLandmarkCatalog.ById(config.Id);
            MeshRenderer visualRenderer = BuildVisual(root, config, landmarks);
            Bounds mountedModelBounds = ResolveMountedBounds(root, landmarks);
            // Without landmarks the pickup box falls back to 0.06 x 0.15 x 0.24 centered 0.02
            // above the root. That is slightly larger than the 0.036 x 0.138 x 0.227 placeholder
            // cube that BuildVisual uses in the same case.
            Bounds pickupBounds = landmarks != null
                ? config.ResolvePickupColliderBounds(mountedModelBounds)
                : new Bounds(new Vector3(0f, 0.02f, 0f), new Vector3(0.06f, 0.15f, 0.24f));

            // The pickup box is solid rather than a trigger, and it is the only collider listed in
            // propColliders.
            var boxCollider = root.AddComponent<BoxCollider>();
            boxCollider.isTrigger = false;
            boxCollider.size = pickupBounds.size;
            boxCollider.center = pickupBounds.center;
            boxCollider.gameObject.layer = PropsLayer;
            SetTagSafe(boxCollider.gameObject, "PhysicsProp");
            weapon.propColliders = new Collider[] { boxCollider };
            // This is null when a real model was mounted, because BuildVisual returns a renderer
            // only for the placeholder cube.
            weapon.mainObjectRenderer = visualRenderer;

            // The scan node reads this collider's center and size, so the box must already be
            // configured.
            BuildScanNode(root, boxCollider, config);
            return root;
        }

        /// <summary>
        /// Re-tunes one already-built native weapon instance after its config changed:
        /// muzzle-flash settings, the mounted visual root's position/rotation/scale, and the
        /// pickup box, re-derived the same way as at spawn time. A failed mount retune logs a
        /// warning and leaves the spawn-time mount in place.
        /// </summary>
        internal static void RetuneInstance(GameObject instance, WeaponConfig config)
        {
            if (instance == null || config == null)
            {
                return;
            }

            // Visual-effect settings are re-applied first, independent of landmarks. An instance
            // without a CyviMexBase is ignored inside ApplyWeaponVfxConfig.
            ApplyWeaponVfxConfig(instance.GetComponent<CyviMexBase>(), config);
            WeaponLandmarks landmarks = WeaponLandmarkCatalog.ById(config.Id);
            if (landmarks == null || string.IsNullOrEmpty(landmarks.VisualRootName))
            {
                return; // No recorded landmarks (or no named visual root to retune).
            }

            // Find with a plain name searches only direct children, which is where BuildVisual
            // parented the visual root. An instance without that child keeps its current mount and
            // pickup box.
            Transform visual = instance.transform.Find(landmarks.VisualRootName);
            if (visual == null)
            {
                return;
            }
            try
            {
                // These are the same resolvers BuildVisual uses, so a retuned instance ends up
                // where a freshly built one would.
                visual.localPosition = ResolveVisualPosition(config, landmarks.VisualLocalPosition);
                visual.localEulerAngles = ResolveVisualEuler(config, landmarks.VisualLocalEuler);
                visual.localScale = Vector3.one * ResolveVisualScale(config, landmarks.VisualLocalScale);
                // Re-derive the pickup collider exactly as the spawn-time build did, so a
                // resized model does not keep a stale Interact box.
                Bounds mounted = ResolveMountedBounds(instance, landmarks);
                var pickupCollider = instance.GetComponent<BoxCollider>();
                if (pickupCollider != null)
                {
                    Bounds pickupBounds = config.ResolvePickupColliderBounds(mounted);
                    pickupCollider.size = pickupBounds.size;
                    pickupCollider.center = pickupBounds.center;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Mount retune failed for '{config.Id}' (the spawn-time mount stands): {ex.Message}");
            }
        }

        private static void ApplyWeaponVfxConfig(CyviMexBase weapon, WeaponConfig config)
        {
            if (weapon == null || config == null)
            {
                return;
            }

            // A blank or whitespace-only name falls back to the default flash prefab. The scale is
            // floored, so a config value of 0 or -1 becomes 0.01.
            weapon.MuzzleFlashPrefabName = string.IsNullOrWhiteSpace(config.MuzzleFlashPrefabName)
                ? "ZENRIRIX_MuzzleFlash_01"
                : config.MuzzleFlashPrefabName;
            weapon.MuzzleFlashScale = Mathf.Max(0.01f, config.MuzzleFlashScale);
        }

        /// <summary>
        /// Returns the placeholder's renderer, or null when a real model was mounted or when
        /// anything threw. A throw leaves the prefab without a full visual but does not stop the
        /// build.
        /// </summary>
        private static MeshRenderer BuildVisual(GameObject root, WeaponConfig config, WeaponLandmarks landmarks)
        {
            try
            {
                // The visual root takes the landmark name when one exists, because
                // ResolveMountedBounds and RetuneInstance later find it by that name.
                var visualRoot = new GameObject(landmarks != null && !string.IsNullOrEmpty(landmarks.VisualRootName)
                    ? landmarks.VisualRootName
                    : $"ZENRIRIX_{config.Id}Visual");
                visualRoot.transform.SetParent(root.transform, false);
                visualRoot.layer = root.layer;

                if (landmarks != null)
                {
                    visualRoot.transform.localPosition = ResolveVisualPosition(config, landmarks.VisualLocalPosition);
                    visualRoot.transform.localEulerAngles = ResolveVisualEuler(config, landmarks.VisualLocalEuler);
                    visualRoot.transform.localScale = Vector3.one * ResolveVisualScale(config, landmarks.VisualLocalScale);
                }

                // When landmarks are null no offsets are applied, so the model or cube sits at the
                // root's origin.
                if (TryMountModel(visualRoot, config))
                {
                    return null; // Real model mounted; no placeholder renderer.
                }

                GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Kept inactive while it is set up.
                mesh.SetActive(false);
                mesh.name = landmarks != null && !string.IsNullOrEmpty(landmarks.PropMeshNode)
                    ? landmarks.PropMeshNode
                    : $"ZENRIRIX_{config.Id}_PlaceholderMesh";
                mesh.transform.SetParent(visualRoot.transform, false);
                // CreatePrimitive adds its own collider, so it is removed immediately rather than
                // at the end of the frame, leaving the pickup box as the weapon's solid collider.
                var residentCollider = mesh.GetComponent<Collider>();
                if (residentCollider != null)
                {
                    UnityEngine.Object.DestroyImmediate(residentCollider);
                }
                mesh.layer = root.layer;
                // Without landmarks the cube gets a fixed 0.036 x 0.138 x 0.227 size at the visual
                // root's origin; with landmarks it fills the authored model bounds.
                mesh.transform.localScale = landmarks != null ? landmarks.ModelBounds.size : new Vector3(0.036f, 0.138f, 0.227f);
                mesh.transform.localPosition = landmarks != null ? landmarks.ModelBounds.center : Vector3.zero;
                mesh.SetActive(true);

                var renderer = mesh.GetComponent<MeshRenderer>();
                // The material is built on first use and reused for every later placeholder.
                Material material = _placeholderMaterial ?? (_placeholderMaterial = BuildPlaceholderMaterial());
                if (renderer != null && material != null)
                {
                    renderer.sharedMaterial = material;
                }
                return renderer;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Visual build failed for '{config.Id}' (the weapon still spawns and fires): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Mounts the model through WeaponModelRuntimeAssets' engine-asset path, or through
        /// WeaponVisuals when the weapon has no model asset. Returning false keeps the
        /// primitive fallback; a failed mount logs one warning and falls back.
        /// </summary>
        private static bool TryMountModel(GameObject visualRoot, WeaponConfig config)
        {
            // There are two mount paths. An asset set that names a model asset loads and
            // instantiates that prefab. Otherwise WeaponVisuals is asked, and a non-null result
            // counts as mounted. A loaded prefab that comes back null returns false without trying
            // WeaponVisuals.
            WeaponModelAssetSet assets = config != null
                ? WeaponModelRuntimeAssets.ById(config.Id) : null;
            if (assets != null && !string.IsNullOrEmpty(assets.ModelAssetName))
            {
                try
                {
                    GameObject prefab = WeaponModelRuntimeAssets.LoadPrefab(assets);
                    if (prefab == null) return false;
                    GameObject mounted = UnityEngine.Object.Instantiate(
                        prefab, visualRoot.transform, false);
                    // The clone is renamed to drop the "(Clone)" suffix and reset to the visual
                    // root's origin, so all offsets come from the visual root alone.
                    mounted.name = prefab.name;
                    mounted.transform.localPosition = Vector3.zero;
                    mounted.transform.localRotation = Quaternion.identity;
                    mounted.transform.localScale = Vector3.one;
                    // The layer is copied through the whole cloned hierarchy, so every part of the
                    // model uses the weapon's layer.
                    SetLayerRecursively(mounted, visualRoot.layer);
                    Plugin.Log?.LogInfo($"[ZENRIRIXNative] Mounted the '{config.Id}' model from {WeaponModelRuntimeAssets.SourceFor(assets.ModelAssetName) ?? "unknown"}.");
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ZENRIRIXNative] Model mount failed for '{config.Id}' (falling back to the placeholder box): {ex.Message}");
                    return false;
                }
            }
            return config != null && WeaponVisuals.TryMountNativeModel(config.Id, visualRoot) != null;
        }

        /// <summary>
        /// Depth-first recursion that goes one call deeper for each level of the hierarchy.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) return;
            root.layer = layer;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                SetLayerRecursively(root.transform.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>
        /// Transforms the landmark ModelBounds corners through the mounted visual
        /// transform into root-local space.
        /// </summary>
        private static Bounds ResolveMountedBounds(GameObject root, WeaponLandmarks landmarks)
        {
            // Without landmarks a unit cube at the origin is returned. When the visual root cannot
            // be found, the authored bounds are returned unchanged, ignoring any rotation or
            // scale.
            if (landmarks == null)
            {
                return new Bounds(Vector3.zero, Vector3.one);
            }

            Transform mounted = !string.IsNullOrEmpty(landmarks.VisualRootName)
                ? root.transform.Find(landmarks.VisualRootName)
                : null;
            if (mounted == null)
            {
                return landmarks.ModelBounds;
            }

            // Bits of the corner index choose the sign on each axis: bit 0 for x, bit 1 for y, bit
            // 2 for z. For example, i = 5 (binary 101) gives (+x, -y, +z).
            Vector3 center = landmarks.ModelBounds.center;
            Vector3 extents = landmarks.ModelBounds.extents;
            bool any = false;
            Bounds result = new Bounds();
            // All 8 corners of the authored AABB.
            for (int i = 0; i < 8; i++)
            {
                Vector3 cornerOffset = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z);
                // Each corner goes through the visual root's full transform into world space and
                // back into root space, so rotation and scale on the visual carry into the result.
                // For example, a 90-degree yaw on the visual swaps the x and z extents.
                Vector3 worldPoint = mounted.TransformPoint(center + cornerOffset);
                Vector3 rootLocal = root.transform.InverseTransformPoint(worldPoint);
                // The first corner starts a zero-size box at its own position. A default new
                // Bounds() would pull the origin into the result.
                if (!any)
                {
                    result = new Bounds(rootLocal, Vector3.zero);
                    any = true;
                }
                else
                {
                    result.Encapsulate(rootLocal);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the authored landmark position unless a position entry exists. In delta mode the
        /// parsed value is added and an unparsable entry counts as zero; otherwise the parsed value
        /// replaces the authored one and an unparsable entry keeps it. For example, authored (0,
        /// 0.1, 0) plus an entry parsing to (0, 0.05, 0) in delta mode gives (0, 0.15, 0).
        /// </summary>
        private static Vector3 ResolveVisualPosition(WeaponConfig config, Vector3 authored)
        {
            ConfigEntry<string> positionEntry;
            Vector3 configured;
            if (config == null
                || !Plugin.TryGetNativeWeaponVisualConfig(config.Id, out positionEntry, out _, out _)
                || positionEntry == null)
            {
                return authored;
            }

            configured = Plugin.ParseVectorOrDefault(
                positionEntry.Value,
                config.NativeVisualConfigIsDelta ? Vector3.zero : authored);
            return config.NativeVisualConfigIsDelta ? authored + configured : configured;
        }

        private static Vector3 ResolveVisualEuler(WeaponConfig config, Vector3 authored)
        {
            ConfigEntry<string> rotationEntry;
            Vector3 configured;
            if (config == null
                || !Plugin.TryGetNativeWeaponVisualConfig(config.Id, out _, out rotationEntry, out _)
                || rotationEntry == null)
            {
                return authored;
            }

            configured = Plugin.ParseVectorOrDefault(
                rotationEntry.Value,
                config.NativeVisualConfigIsDelta ? Vector3.zero : authored);
            // Delta rotations are composed as quaternions rather than by adding Euler angles, so
            // the configured rotation is applied in the authored rotation's local frame. The
            // result is read back as Euler angles in the 0 to 360 range.
            return config.NativeVisualConfigIsDelta
                ? (Quaternion.Euler(authored) * Quaternion.Euler(configured)).eulerAngles
                : configured;
        }

        /// <summary>
        /// A missing entry or a value of 0 or less keeps the authored scale. Delta mode multiplies,
        /// so authored 1.2 with an entry of 0.5 gives 0.6; otherwise the entry replaces the
        /// authored scale.
        /// </summary>
        private static float ResolveVisualScale(WeaponConfig config, float authored)
        {
            ConfigEntry<float> scaleEntry;
            if (config == null
                || !Plugin.TryGetNativeWeaponVisualConfig(config.Id, out _, out _, out scaleEntry)
                || scaleEntry == null || scaleEntry.Value <= 0f)
            {
                return authored;
            }

            return config.NativeVisualConfigIsDelta ? authored * scaleEntry.Value : scaleEntry.Value;
        }

        private static Material BuildPlaceholderMaterial()
        {
            try
            {
                // Tries the lit HDRP shader first, then the unlit one. When neither is found, no
                // material is built and the cube keeps the default material it was created with.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
                if (shader == null)
                {
                    return null;
                }
                var material = new Material(shader)
                {
                    name = "ZENRIRIX_NativeWeapon_Placeholder",
                    hideFlags = HideFlags.HideAndDontSave
                };
                Color gunmetal = new Color(0.16f, 0.16f, 0.18f);
                // Each color or surface property is set only when the shader defines it, so the
                // same code works for both the lit and unlit shaders.
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", gunmetal);
                }
                if (material.HasProperty("_UnlitColor"))
                {
                    material.SetColor("_UnlitColor", gunmetal);
                }
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", gunmetal);
                }
                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat("_Metallic", 0.8f);
                }
                if (material.HasProperty("_Smoothness"))
                {
                    material.SetFloat("_Smoothness", 0.45f);
                }
                return material;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Placeholder material build failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A failure here is only logged, and the weapon is left without a scan node.
        /// </summary>
        private static void BuildScanNode(GameObject root, BoxCollider propCollider, WeaponConfig config)
        {
            // Vanilla-style "ScanNode" child; the trigger is sized to the pickup box plus
            // 0.05m margin each side.
            try
            {
                var scanRoot = new GameObject("ScanNode");
                scanRoot.transform.SetParent(root.transform, false);
                scanRoot.layer = ResolveLayer("ScanNode", ScanNodeFallbackLayer);
                // The trigger is centered on the pickup box and is 0.1 larger on each axis. For
                // example, the 0.06 x 0.15 x 0.24 fallback box gives 0.16 x 0.25 x 0.34.
                scanRoot.transform.localPosition = propCollider.center;
                var scanCollider = scanRoot.AddComponent<BoxCollider>();
                scanCollider.isTrigger = true;
                scanCollider.size = propCollider.size + Vector3.one * 0.1f;
                var scanBody = scanRoot.AddComponent<Rigidbody>();
                scanBody.isKinematic = true;
                scanBody.useGravity = false;

                var node = scanRoot.AddComponent<ScanNodeProperties>();
                node.headerText = config.DisplayName;
                node.subText = DescribeWeapon(config);
                // The node is scannable from 1 to 24 units without line of sight, and
                // creatureScanID -1 and scrapValue 0 are written explicitly.
                node.maxRange = 24;
                node.minRange = 1;
                node.requiresLineOfSight = false;
                node.nodeType = 0;
                node.creatureScanID = -1;
                node.scrapValue = 0;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Scan node setup failed for '{config.DisplayName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Short line for the scan node: the config's own scan description when set,
        /// otherwise a description built from the fire mode, handedness and magazine size.
        /// </summary>
        private static string DescribeWeapon(WeaponConfig config)
        {
            // A non-null ScanDescription wins, even when it is empty. Fallback examples: any other
            // fire mode with MagazineSize 12 and TwoHanded false reads "12-round sidearm", and
            // pellets with 6 read "6-shell shotgun".
            if (config.ScanDescription != null) return config.ScanDescription;
            if (config.FireMode == WeaponFireMode.Melee || config.FireMode == WeaponFireMode.MeleeSwing)
            {
                return (config.TwoHanded ? "two-handed" : "one-handed") + " melee";
            }
            if (config.FireMode == WeaponFireMode.ExtinguisherStream)
            {
                return (config.TwoHanded ? "two-handed" : "one-handed") + " extinguisher";
            }
            if (config.FireMode == WeaponFireMode.HitscanPellets)
            {
                return $"{config.MagazineSize}-shell shotgun";
            }

            string kind = config.TwoHanded ? "two-handed" : "sidearm";
            return $"{config.MagazineSize}-round {kind}";
        }

        /// <summary>
        /// Creates a runtime Item ScriptableObject from the config. BuildAndRegister then points
        /// the prefab's weapon base at it.
        /// </summary>
        private static Item BuildItemProperties(WeaponConfig config, GameObject prefab)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = $"ZENRIRIX_{config.Id}_Item";
            item.itemName = config.DisplayName;
            item.spawnPositionTypes = new List<ItemGroup>();
            item.canBeGrabbedBeforeGameStart = config.CanBeGrabbedBeforeGameStart;
            item.disallowUtilitySlot = config.DisallowUtilitySlot;
            item.itemSpawnsOnGround = true;
            item.isScrap = config.IsScrap;
            // Passing carry as true also writes weight and handedness.
            CopyCatalogValues(config, item, prefab, true);
            item.spawnPrefab = prefab;
            item.requiresBattery = false;
            // The icon is loaded by id and may be null. For configs that reuse the shotgun's Item
            // assets, the audio pass can later fill it from the vanilla shotgun.
            item.itemIcon = WeaponAssetLoader.LoadIconSprite(config.Id);

            item.grabAnim = config.GrabAnimation;
            item.grabAnimationTime = config.GrabAnimationTime;

            item.isDefensiveWeapon = config.DefensiveWeapon;
            bool meleeFireMode = config.FireMode == WeaponFireMode.Melee;
            bool meleeSwingFireMode = config.FireMode == WeaponFireMode.MeleeSwing;
            bool extinguisherFireMode = config.FireMode == WeaponFireMode.ExtinguisherStream;
            item.syncGrabFunction = true;
            item.syncUseFunction = false;
            item.syncDiscardFunction = true;
            // Left/right interact sync is off for the melee, swing and extinguisher modes and for
            // trigger-only configs, and on for every other case.
            item.syncInteractLRFunction = !meleeFireMode && !meleeSwingFireMode && !extinguisherFireMode && !config.TriggerOnly;
            item.saveItemVariable = true;
            // Hold-to-use applies only to full-auto hitscan and the extinguisher stream.
            item.holdButtonUse = config.FireMode == WeaponFireMode.FullAutoHitscan || extinguisherFireMode;
            item.itemIsTrigger = false;

            // Tooltips come from one of three sources: chainsaw controls for Melee, a clone of the
            // config's own tooltips when set (so the Item never shares the config's array), or the
            // default firearm set.
            if (meleeFireMode)
            {
                item.toolTips = new[]
                {
                    ChainsawInput.Tooltip("Rev"),
                    WeaponReloadInput.Tooltip("Start/rev up")
                };
            }
            else if (config.ToolTips != null)
            {
                item.toolTips = (string[])config.ToolTips.Clone();
            }
            else
            {
                item.toolTips = new[]
                {
                    "Fire : [LMB]",
                    WeaponReloadInput.Tooltip("Reload"),
                    "Turn safety off : [Q]"
                };
            }

            // Resting, held and mesh offsets are copied from the config unchanged.
            item.verticalOffset = config.VerticalOffset;
            item.floorYOffset = config.FloorYOffset;
            item.allowDroppingAheadOfPlayer = true;
            item.restingRotation = config.RestingRotation;
            item.rotationOffset = config.HeldRotationOffset;
            item.positionOffset = config.HeldPositionOffset;
            item.meshOffset = config.MeshOffset;
            item.canBeInspected = false;

            // The Item survives scene loads and is hidden from the hierarchy and from saving.
            item.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(item);
            return item;
        }

        /// <summary>
        /// Applies the catalog values onto the item and prefab: credits-worth range and the
        /// weapon base's magazine size. <paramref name="carry"/> also copies weight and
        /// handedness.
        /// </summary>
        internal static void CopyCatalogValues(WeaponConfig config, Item item, GameObject prefab, bool carry)
        {
            // When carry is false, only the value fields and the magazine are refreshed, and
            // weight and handedness keep their current values.
            if (carry)
            {
                item.weight = config.Weight;
                item.twoHanded = config.TwoHanded;
                item.twoHandedAnimation = config.TwoHandedAnimation;
            }
            // All three value fields get the same worth, so the value range collapses to one
            // number; 150 credits gives a minimum of 150 and a maximum of 150.
            item.creditsWorth = config.CreditsWorth;
            item.minValue = config.CreditsWorth;
            item.maxValue = config.CreditsWorth;

            var weaponBase = prefab != null ? prefab.GetComponent<CyviMexBase>() : null;
            if (weaponBase != null)
            {
                weaponBase.Magazine = config.MagazineSize;
            }
        }

        /// <summary>
        /// Copies the config values onto a live item and, when the change moves its weight,
        /// keeps the local player's carried weight in step.
        /// </summary>
        internal static void FollowCatalog(WeaponConfig config, Item item, GameObject prefab, bool carry)
        {
            // The weight change is measured across the copy. For example, going from 1.10 to 1.25
            // adds 0.15 to the local player's carry weight for each matching slot.
            float priorWeight = item.weight;
            CopyCatalogValues(config, item, prefab, carry);
            float delta = item.weight - priorWeight;
            if (delta != 0f) FollowLocalCarryWeight(item, delta);
        }

        /// <summary>After a native weapon's values are applied, re-tune its live item.</summary>
        private static void OnWeaponApplied(WeaponConfig config)
        {
            // Configs whose ids never registered here are ignored, and a throw is logged instead
            // of being passed back to whoever raised the event.
            Item item = ItemFor(config.Id);
            if (item == null) return;
            try { FollowCatalog(config, item, PrefabFor(config.Id), true); }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] {config.DisplayName}'s Item could not follow the settings in use: {ex.Message}");
            }
        }

        /// <summary>Adds delta to the local player's carryWeight for every item slot holding this
        /// item, then sends the weight change event once. carryWeight is client-local, so another
        /// player's carried load only catches up on their own next slot assignment.</summary>
        private static void FollowLocalCarryWeight(Item item, float delta)
        {
            // Nothing happens without a local player or its item slots.
            PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || me.ItemSlots == null) return;
            bool carrying = false;
            for (int i = 0; i < me.ItemSlots.Length; i++)
            {
                GrabbableObject heldNow = me.ItemSlots[i];
                if (heldNow != null && heldNow.itemProperties == item)
                {
                    // Each matching slot adds the delta and the total is clamped to the 1 to 10
                    // range, so 9.9 + 0.3 becomes 10. Two copies of the item in the slots add the
                    // delta twice.
                    me.carryWeight = Mathf.Clamp(me.carryWeight + delta, 1f, 10f);
                    carrying = true;
                }
            }
            StartOfRound round = StartOfRound.Instance;
            // The event is sent once after the loop, and only when at least one slot matched.
            if (carrying && round != null) round.SendChangedWeightEvent();
        }

        /// <summary>Assigns a tag that may not exist in this game/build without throwing. Vanilla
        /// grabbable props use the "PhysicsProp" tag; a missing tag would make these weapons
        /// unpickupable, so the failure is surfaced once and prefab construction continues.</summary>
        private static void SetTagSafe(GameObject target, string tag)
        {
            try
            {
                target.tag = tag;
            }
            catch (Exception ex)
            {
                // Once per tag per session.
                if (LogGate.Once("BetterArmory.Native.tag:" + tag, LogScope.Session))
                {
                    Plugin.Log?.LogError($"[BetterArmory.Native] Could not tag {target.name} '{tag}': {ex.Message}; native weapons cannot be picked up this session; check that the game still defines the '{tag}' tag.");
                }
            }
        }

        /// <summary>Returns the named layer index, or the supplied fallback if it does not exist.</summary>
        private static int ResolveLayer(string layerName, int fallback)
        {
            // NameToLayer returns -1 for an unknown name, so any negative result picks the
            // fallback.
            int layer = LayerMask.NameToLayer(layerName);
            return layer >= 0 ? layer : fallback;
        }

        private static void AssignStableNetworkHash(NetworkObject networkObject, WeaponConfig config)
        {
            if (networkObject == null || config == null)
            {
                return;
            }

            try
            {
                uint hash;
                using (MD5 md5 = MD5.Create())
                {
                    // A config can opt into the legacy domain to keep its earlier network hash.
                    string domainSegment = config.PreserveLegacyNetworkHash ? ".Weapon." : ".NativeWeapon.";
                    // The hash is the first four bytes of the MD5 of "com.zenririx.betterarmory",
                    // the domain segment and the config id. The same id always yields the same
                    // hash on every machine, so peers resolve the same network prefab. Changing
                    // the prefix, the domain segment or the id changes the hash, and clients built
                    // with the other string no longer match.
                    hash = BitConverter.ToUInt32(
                        md5.ComputeHash(Encoding.UTF8.GetBytes("com.zenririx.betterarmory" + domainSegment + config.Id)),
                        0);
                }
                // The hash is written by reflection. It tries a field named GlobalObjectIdHash
                // first, then the backing field of an auto-property with that name. When neither
                // exists the hash is left unchanged without a log; only a throw is logged.
                FieldInfo field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(networkObject, hash);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Failed to assign network hash for '{config.Id}': {ex.Message}");
            }
        }

        /// <summary>
        /// Assigns audio per native weapon: clips from the weapon's model asset set (fire,
        /// mechanical, reload slots), plus the vanilla shotgun's combat clips for hitscan
        /// firearms, then re-applies the sound registry.
        /// </summary>
        internal static void TryApplyWeaponAudio()
        {
            // Any throw aborts the whole pass, including weapons not yet reached, and skips the
            // final registry re-apply.
            try
            {
                // The vanilla shotgun may be null. Every use below allows for that, and in that
                // case the borrowed slots stay null.
                ShotgunItem shotgunProto = FindVanillaShotgunPrefab();
                WeaponSoundRegistry.CaptureVanillaGunBus(shotgunProto);
                // Only the first vanilla shoot clip is borrowed.
                AudioClip vanillaFireClip = shotgunProto != null && shotgunProto.gunShootSFX != null && shotgunProto.gunShootSFX.Length > 0 ? shotgunProto.gunShootSFX[0] : null;

                foreach (KeyValuePair<string, GameObject> entry in Prefabs)
                {
                    GameObject prefab = entry.Value;
                    var weapon = prefab != null ? prefab.GetComponent<CyviMexBase>() : null;
                    if (weapon == null)
                    {
                        continue;
                    }

                    // The foley bus is applied to the root AudioSource added in BuildPrefab.
                    WeaponSoundRegistry.ApplyFoleyBus(prefab.GetComponent<AudioSource>());

                    WeaponModelAssetSet assets = WeaponModelRuntimeAssets.ById(entry.Key);
                    WeaponConfig config = WeaponCatalog.ById(entry.Key);
                    bool borrowVanillaCombatAudio = BorrowsVanillaShotgunAudio(config);
                    // Configs that reuse the shotgun's Item assets take its icon only when none
                    // was loaded, and its throw and clink sounds only when they are hitscan
                    // firearms.
                    if (config != null && config.ReuseVanillaShotgunItemAssets)
                    {
                        Item itemProps;
                        if (shotgunProto?.itemProperties != null
                            && Items.TryGetValue(entry.Key, out itemProps) && itemProps != null)
                        {
                            if (itemProps.itemIcon == null) itemProps.itemIcon = shotgunProto.itemProperties.itemIcon;
                            if (borrowVanillaCombatAudio)
                            {
                                itemProps.throwSFX = shotgunProto.itemProperties.throwSFX;
                                itemProps.clinkAudios = shotgunProto.itemProperties.clinkAudios;
                            }
                        }
                    }
                    // Any slot may resolve to null. Mechanical slots keep their nulls so that
                    // positions line up with the declared names.
                    AudioClip[] bundledFireClips = LoadAuthoredFireClips(assets);
                    AudioClip[] fireMechanicalClips = LoadAuthoredClipSlots(assets, assets != null ? assets.FireMechanicalClipNames : null);
                    AudioClip reloadTacClip = WeaponModelRuntimeAssets.LoadClip(assets, assets != null ? assets.ReloadTacClipName : null);
                    AudioClip reloadEmptyClip = WeaponModelRuntimeAssets.LoadClip(assets, assets != null ? assets.ReloadEmptyClipName : null);
                    AudioClip reloadStageStartClip = WeaponModelRuntimeAssets.LoadClip(assets, assets != null ? assets.ReloadStageStartClipName : null);
                    AudioClip reloadStageLoopClip = WeaponModelRuntimeAssets.LoadClip(assets, assets != null ? assets.ReloadStageLoopClipName : null);
                    AudioClip reloadStageEndClip = WeaponModelRuntimeAssets.LoadClip(assets, assets != null ? assets.ReloadStageEndClipName : null);

                    weapon.FireClips = bundledFireClips;
                    weapon.FireMechanicalClips = fireMechanicalClips;
                    // The mechanical delay is passed on only when at least one mechanical clip
                    // resolved.
                    weapon.FireMechanicalClipDelaySeconds = fireMechanicalClips != null ? assets?.FireMechanicalClipDelaySeconds : null;
                    weapon.ReloadTacClip = reloadTacClip;
                    weapon.ReloadEmptyClip = reloadEmptyClip;
                    weapon.ReloadStageStartClip = reloadStageStartClip;
                    weapon.ReloadStageLoopClip = reloadStageLoopClip;
                    weapon.ReloadStageEndClip = reloadStageEndClip;
                    // Spin and eject clips are cleared on every pass.
                    weapon.ReloadSpinClip = null;
                    weapon.ReloadEjectClip = null;

                    // Weapons that do not borrow get null in every borrowed slot, so rerunning the
                    // pass also clears clips assigned by an earlier run.
                    ShotgunItem mirrorSource = borrowVanillaCombatAudio ? shotgunProto : null;
                    weapon.FireClip = borrowVanillaCombatAudio ? vanillaFireClip : null;
                    weapon.DryFireClip = mirrorSource?.noAmmoSFX;
                    weapon.ReloadStartClip = mirrorSource?.gunReloadSFX;
                    weapon.ReloadFinishClip = mirrorSource?.gunReloadFinishSFX;
                    weapon.SafetyOnClip = mirrorSource?.switchSafetyOnSFX;
                    weapon.SafetyOffClip = mirrorSource?.switchSafetyOffSFX;

                    // The bundled count includes only resolved clips. For example, 2 fire clips, 1
                    // of 3 mechanical slots and a tac reload give 4.
                    int fireMechanicalClipCount = CountResolvedClips(fireMechanicalClips);
                    int bundleClipCount = (bundledFireClips != null ? bundledFireClips.Length : 0)
                        + fireMechanicalClipCount
                        + (reloadTacClip != null ? 1 : 0)
                        + (reloadEmptyClip != null ? 1 : 0)
                        + (reloadStageStartClip != null ? 1 : 0)
                        + (reloadStageLoopClip != null ? 1 : 0)
                        + (reloadStageEndClip != null ? 1 : 0);
                    string authoredSlots = WeaponSoundRegistry.DescribeAuthoredSlots(entry.Key);
                    var fillParts = new List<string>();
                    // The fill list names the slots the shotgun supplies, for the log: safety
                    // always, dry fire when the registry does not declare one, and fire when no
                    // bundled fire clips loaded and the registry declares none.
                    if (borrowVanillaCombatAudio)
                    {
                        fillParts.Add("safety");
                        if (!WeaponSoundRegistry.DeclaresDryFireClip(entry.Key)) fillParts.Add("dry fire");
                        if (bundledFireClips == null && !WeaponSoundRegistry.DeclaresFireClips(entry.Key))
                            fillParts.Add("fire");
                    }
                    Plugin.Log?.LogInfo($"{LogPrefix} '{entry.Key}' audio: bundled={bundleClipCount} " +
                                        $"(fire x{(bundledFireClips != null ? bundledFireClips.Length : 0)}, fireMechanical={fireMechanicalClipCount}, " +
                                        $"reloadTac={reloadTacClip != null}, reloadEmpty={reloadEmptyClip != null}, stagedReload=" +
                                        $"{reloadStageStartClip != null}/{reloadStageLoopClip != null}/{reloadStageEndClip != null}); " +
                                        (authoredSlots ?? "loose=0") + "; " +
                                        (borrowVanillaCombatAudio
                                            ? "vanilla shotgun fills (" + string.Join(", ", fillParts.ToArray()) + ")."
                                            : "no vanilla shotgun fill (not a hitscan firearm; unauthored slots are silent)."));
                }

                // Re-applied once at the end, after every weapon's slots are set.
                WeaponSoundRegistry.TryApplyAll();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Audio assignment failed (weapons still fire silently): {ex.Message}");
            }
        }

        /// <summary>Hitscan firearms borrow the vanilla shotgun's combat audio.</summary>
        internal static bool BorrowsVanillaShotgunAudio(WeaponConfig config)
        {
            if (config == null) return false;
            return config.FireMode == WeaponFireMode.FullAutoHitscan
                || config.FireMode == WeaponFireMode.HitscanSingle
                || config.FireMode == WeaponFireMode.HitscanPellets;
        }

        /// <summary>Loads the asset set's named fire clips; returns null when no names are
        /// declared or none of them resolves.</summary>
        private static AudioClip[] LoadAuthoredFireClips(WeaponModelAssetSet assets)
        {
            // Null, never an empty array, is returned both when no names are declared and when
            // none loads, so callers only need to test for null.
            if (assets?.FireClipNames == null || assets.FireClipNames.Length == 0) return null;
            var clips = new List<AudioClip>();
            foreach (string name in assets.FireClipNames)
            {
                AudioClip clip = WeaponModelRuntimeAssets.LoadClip(assets, name);
                if (clip != null) clips.Add(clip);
            }
            return clips.Count > 0 ? clips.ToArray() : null;
        }

        private static AudioClip[] LoadAuthoredClipSlots(
            WeaponModelAssetSet assets, string[] clipNames)
        {
            // Unresolved slots stay as null entries so index i matches name i, and the result is
            // null only when every slot failed. For example, names a, b and c with only b loading
            // give null, b, null.
            if (assets == null || clipNames == null || clipNames.Length == 0) return null;
            var clips = new AudioClip[clipNames.Length];
            bool any = false;
            for (int i = 0; i < clipNames.Length; i++)
            {
                clips[i] = WeaponModelRuntimeAssets.LoadClip(assets, clipNames[i]);
                any |= clips[i] != null;
            }
            return any ? clips : null;
        }

        private static int CountResolvedClips(AudioClip[] clips)
        {
            // Counts non-null entries, and a null array counts as 0.
            if (clips == null) return 0;
            int count = 0;
            foreach (AudioClip clip in clips)
            {
                if (clip != null) count++;
            }
            return count;
        }

        /// <summary>
        /// Finds the vanilla ShotgunItem prefab: StartOfRound's allItemsList first, then any
        /// loaded ShotgunItem that does not belong to a scene (a prefab asset).
        /// </summary>
        internal static ShotgunItem FindVanillaShotgunPrefab()
        {
            // The game's item list is searched first, returning the first item whose spawn prefab
            // has a ShotgunItem.
            if (StartOfRound.Instance?.allItemsList?.itemsList != null)
            {
                foreach (Item it in StartOfRound.Instance.allItemsList.itemsList)
                {
                    ShotgunItem shotgun = it != null && it.spawnPrefab != null ? it.spawnPrefab.GetComponent<ShotgunItem>() : null;
                    if (shotgun != null)
                    {
                        return shotgun;
                    }
                }
            }

            // The fallback scans every loaded ShotgunItem. One whose GameObject has no valid scene
            // is a prefab asset rather than a live instance.
            foreach (ShotgunItem candidate in Resources.FindObjectsOfTypeAll<ShotgunItem>())
            {
                if (candidate != null && !candidate.gameObject.scene.IsValid())
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
