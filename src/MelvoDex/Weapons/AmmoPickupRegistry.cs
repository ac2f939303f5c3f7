/*
 * Builds a hidden networked pickup prefab and a matching Item asset for each catalog entry, then
 * registers both through DawnLibCompat for network spawning and item/shop use. TryRegisterAll
 * drives the flow. For each id missing from the two static dictionaries it calls BuildAndRegister,
 * which chains BuildItemPrefab (network object, body, audio, prop, visual, collider, scan node)
 * with BuildItemProperties and records the pair only after every registration call succeeds.
 * Visuals come from a bundled model for three ids, else from a mesh file, else from a cube, and
 * each is scaled and grounded with the same offset constants. The grab sound loads asynchronously
 * at most once, and ApplySoundsToRegisteredItems runs after each registration pass and again when
 * the clip arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BetterArmory;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Registers ammunition as network physics props and as DawnLib items.
    /// </summary>
    internal static class AmmoPickupRegistry
    {
        /// <summary>
        /// Built prefabs keyed by catalog id. An entry is written only after every registration
        /// step for that id has succeeded, so its presence marks the id as done.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Item assets keyed by the same ids as Prefabs. TryRegisterAll counts an id as registered
        /// only when both dictionaries hold it.
        /// </summary>
        private static readonly Dictionary<string, Item> Items =
            new Dictionary<string, Item>();
        /// <summary>
        /// Inactive parent object of each registered prefab. Entries are only ever added here, so
        /// the holders stay referenced for the session.
        /// </summary>
        private static readonly List<GameObject> PrefabHolders = new List<GameObject>();

        /// <summary>
        /// True only after a pass in which every catalog entry had both a prefab and an item. Once
        /// it is set, TryRegisterAll skips building and only reapplies sounds.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Limits TryBeginPickupSoundLoad to a single attempt. That holds whether the file was
        /// missing, the coroutine was started, or starting it threw.
        /// </summary>
        private static bool _pickupSoundLoadAttempted;
        /// <summary>
        /// Keeps the missing-file warning to one log line even if the check were reached again.
        /// </summary>
        private static bool _missingPickupSoundWarned;
        /// <summary>
        /// Shared grab clip, written only by LoadPickupSound on success. It stays null when the
        /// load fails, and ApplySoundsToRegisteredItems then leaves grabSFX untouched.
        /// </summary>
        private static AudioClip _pickupSound;
        /// <summary>
        /// Fallback icon cached by GetSimpleIcon and shared by every item that has no icon file.
        /// </summary>
        private static Sprite _simpleIcon;

        private const string PickupSoundFileName = "ammo_pickup.mp3";
        private const int PropsLayer = 6;
        private const int ScanNodeFallbackLayer = 22;
        /// <summary>
        /// Vertical shift applied below the root by every visual and bounds calculation. The same
        /// value is written to item.verticalOffset, so both placements use one number.
        /// </summary>
        private const float PickupRootGroundOffset = 0.120f;
        /// <summary>
        /// Gap kept between the visual's lowest point and the level that lies
        /// PickupRootGroundOffset below the root.
        /// </summary>
        private const float VisualFloorClearance = 0.0150f;
        /// <summary>
        /// Target length of the rocket visual's longest axis in world units; the rocket path uses
        /// this instead of TargetWorldSize.
        /// </summary>
        private const float RocketPickupLength = 0.8622f;

        /// <summary>
        /// Returns null for unknown ids. A null id is looked up as the empty string because
        /// Dictionary throws on a null key.
        /// </summary>
        internal static GameObject PrefabFor(string configId)
        {
            GameObject prefab;
            return Prefabs.TryGetValue(configId ?? string.Empty, out prefab) ? prefab : null;
        }

        /// <summary>
        /// Same null-tolerant lookup as PrefabFor, against Items.
        /// </summary>
        internal static Item ItemFor(string configId)
        {
            Item item;
            return Items.TryGetValue(configId ?? string.Empty, out item) ? item : null;
        }

        /// <summary>
        /// Number of ids with a recorded prefab. BuildAndRegister writes Prefabs and Items
        /// together, so this also counts items.
        /// </summary>
        internal static int RegisteredCount
        {
            get { return Prefabs.Count; }
        }

        /// <summary>
        /// Can be called repeatedly. Ids already built are skipped, and ids that failed are retried
        /// on the next call. Returns true only when every catalog entry ends with both a prefab and
        /// an item. An exception outside the per-entry try is logged and gives false.
        /// </summary>
        internal static bool TryRegisterAll()
        {
            try
            {
                // After full success, later calls only refresh sounds and retry the sound load.
                // The sound load itself does nothing after its first attempt.
                if (_registered)
                {
                    ApplySoundsToRegisteredItems();
                    TryBeginPickupSoundLoad();
                    return true;
                }

                bool allRegistered = true;
                foreach (AmmoPickupConfig data in AmmoPickupCatalog.All())
                {
                    // A missing entry in either dictionary triggers a full rebuild of that id.
                    if (PrefabFor(data.Id) == null || ItemFor(data.Id) == null)
                    {
                        // Each failure is contained to its own entry, so the remaining entries
                        // still build on this pass.
                        try
                        {
                            BuildAndRegister(data);
                        }
                        catch (Exception ex)
                        {
                            allRegistered = false;
                            Plugin.Log?.LogError("[ZENRIRIXAmmo] Registration failed for " + data.DisplayName +
                                "; other gameplay will continue: " + ex);
                        }
                    }
                }

                // Second pass rechecks the dictionaries, so entries built on earlier calls count
                // as well and the result does not depend only on this pass's builds.
                foreach (AmmoPickupConfig data in AmmoPickupCatalog.All())
                {
                    allRegistered = allRegistered
                        && PrefabFor(data.Id) != null
                        && ItemFor(data.Id) != null;
                }

                // The early return above leaves _registered false here, so the success message is
                // logged once, on the pass that first completes.
                bool completedNow = allRegistered && !_registered;
                _registered = allRegistered;
                if (completedNow)
                {
                    // An empty catalog leaves allRegistered true with zero prefabs. That case is
                    // reported as a warning rather than as success.
                    if (Prefabs.Count > 0)
                    {
                        Plugin.Log?.LogInfo("[ZENRIRIXAmmo] Registered " + Prefabs.Count + " ammo pickups.");
                    }
                    else
                    {
                        Plugin.Log?.LogWarning(
                            "[ZENRIRIXAmmo] Registered 0 ammo pickups: the ammo pickup catalog yielded no entries. No ammunition will spawn or appear in the shop.");
                    }
                }

                // Also runs on partial success, so items built so far get whatever clips are
                // already loaded.
                ApplySoundsToRegisteredItems();
                TryBeginPickupSoundLoad();
                return allRegistered;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[ZENRIRIXAmmo] Ammo pickup registration failed safely: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the prefab and the item, links them to each other, registers them, and records
        /// them. On any exception it destroys whatever it created and rethrows, so TryRegisterAll
        /// logs the failure and can retry the id later.
        /// </summary>
        private static void BuildAndRegister(AmmoPickupConfig config)
        {
            GameObject holder = null;
            GameObject prefab = null;
            Item item = null;

            try
            {
                // BuildItemPrefab assigns the stable network hash, so the hash is in place before
                // RegisterNetworkPrefab runs below.
                prefab = BuildItemPrefab(config, out holder);
                item = BuildItemProperties(config, prefab);
                // Prefab and item must reference each other: the prop reads itemProperties, and
                // the item spawns spawnPrefab.
                PhysicsProp physicsProp = prefab.GetComponent<PhysicsProp>();
                if (physicsProp == null)
                    throw new InvalidOperationException("The generated prefab has no PhysicsProp component.");
                physicsProp.itemProperties = item;
                item.spawnPrefab = prefab;

                DawnLibCompat.FixMixerGroups(prefab);
                DawnLibCompat.RegisterNetworkPrefab(prefab);

                // Stored in locals so the two local functions read the current config each time
                // they are invoked. The shop flag and price are therefore not frozen at
                // registration, unlike weight, which is computed once here.
                WeaponAmmoType family = config.AmmoType;
                AcquisitionMode mode = ArmoryContentConfig.Acquisition;
                int weight = ArmoryContentConfig.AmmoInteriorWeight(
                    family, config.DefaultScrapRarity);
                bool ShopEnabled()
                    => ArmoryContentConfig.IsAmmoInShop(family);
                int ShopPrice()
                    => ArmoryContentConfig.AmmoShopPrice(family);
                // The interior spawn weight comes from config, with config.DefaultScrapRarity as
                // its default input.
                DawnLibCompat.RegisterItem(config.Id, item, ShopEnabled, ShopPrice,
                    config.ShopDescription, weight, null);

                // Written last so that an exception anywhere above leaves no dictionary entry for
                // this id.
                Prefabs[config.Id] = prefab;
                Items[config.Id] = item;
                if (holder != null)
                    PrefabHolders.Add(holder);

                NetworkObject network = prefab.GetComponent<NetworkObject>();
                Plugin.Log?.LogInfo("[ZENRIRIXAmmo] Registered " + config.DisplayName +
                    " (hash=" + (network != null ? network.GlobalObjectIdHash : 0) +
                    ", rounds=" + config.RoundsGranted + "): interior weight " + weight +
                    " (Acquisition Mode " + mode + ").");
            }
            catch
            {
                // Destroying the holder also destroys the prefab parented under it. The prefab
                // alone is destroyed only when no holder exists.
                if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
                else if (prefab != null) UnityEngine.Object.DestroyImmediate(prefab);
                if (item != null) UnityEngine.Object.DestroyImmediate(item);
                throw;
            }
        }

        /// <summary>
        /// Builds the prefab root under an inactive holder. Order matters: the visual comes before
        /// the box collider, which copies its bounds. The collider comes before the scan node,
        /// which copies the collider's center and size. AmmoPickupItem is added last, with its
        /// ConfigId.
        /// </summary>
        private static GameObject BuildItemPrefab(AmmoPickupConfig config, out GameObject holder)
        {
            // Because the holder is inactive, the root is inactive in the hierarchy and its
            // components do not run. The root's own active flag stays true, so copies instantiated
            // from it come out active.
            holder = new GameObject("ZENRIRIX_" + config.Id + "_InactiveHolder");
            // HideAndDontSave hides the holder from the hierarchy and keeps it out of scene
            // saving. DontDestroyOnLoad keeps it across scene loads.
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject root = new GameObject("ZENRIRIX_" + config.Id + "_Prefab");
            root.transform.SetParent(holder.transform, false);
            root.hideFlags = HideFlags.None;
            root.layer = PropsLayer;
            SetTagSafe(root, "PhysicsProp");

            // These network options are set before AssignStableNetworkHash replaces the default
            // GlobalObjectIdHash.
            NetworkObject network = root.AddComponent<NetworkObject>();
            network.SynchronizeTransform = true;
            network.SceneMigrationSynchronization = true;
            network.SpawnWithObservers = true;
            network.DontDestroyWithOwner = true;
            network.AutoObjectParentSync = true;
            AssignStableNetworkHash(network, config.Id);

            // Starts kinematic with gravity off; mass and drag only take effect if isKinematic is
            // cleared later.
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.mass = 0.80f;
            body.drag = 0.15f;
            body.angularDrag = 4.00f;

            // Fully 3D foley source with no Doppler shift and a logarithmic fade between 1 and 16
            // units. ApplySoundsToRegisteredItems later assigns its mixer bus.
            AudioSource foley = root.AddComponent<AudioSource>();
            foley.playOnAwake = false;
            foley.spatialBlend = 1.00f;
            foley.dopplerLevel = 0.00f;
            foley.rolloffMode = AudioRolloffMode.Logarithmic;
            foley.minDistance = 1.00f;
            foley.maxDistance = 16.00f;

            // Grabbable prop with zero scrap value, linked to the body created above.
            PhysicsProp prop = root.AddComponent<PhysicsProp>();
            prop.grabbable = true;
            prop.grabbableToEnemies = false;
            prop.deactivated = false;
            prop.isHeld = false;
            prop.isPocketed = false;
            prop.scrapValue = 0;
            prop.rotateObject = false;
            prop.propBody = body;
            prop.originalScale = Vector3.one;
            prop.customGrabTooltip = config.DisplayName;
            AmmoPickupItem.RegisterPrefabLabel(config.DisplayName);

            VisualBuildResult visual = BuildVisual(root, config);

            // The solid collider equals the visual's root-local bounds, so it matches whichever
            // visual path was taken. That includes the last fallback, which has no renderer.
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = visual.LocalBounds.center;
            collider.size = visual.LocalBounds.size;
            collider.enabled = true;
            collider.gameObject.layer = PropsLayer;
            SetTagSafe(collider.gameObject, "PhysicsProp");
            // This is the prop's only registered collider; the scan node's trigger box is separate
            // and not listed here.
            prop.propColliders = new Collider[] { collider };
            prop.mainObjectRenderer = visual.Renderer;

            BuildScanNode(root, collider, config);

            // ConfigId ties each spawned copy to the catalog id used as the key of both
            // dictionaries.
            AmmoPickupItem behaviour = root.AddComponent<AmmoPickupItem>();
            behaviour.ConfigId = config.Id;
            return root;
        }

        /// <summary>
        /// Result of every visual path: the renderer, which is null after the last fallback, and
        /// bounds in the root's local space that size the box collider.
        /// </summary>
        private readonly struct VisualBuildResult
        {
            internal readonly MeshRenderer Renderer;
            internal readonly Bounds LocalBounds;

            internal VisualBuildResult(MeshRenderer renderer, Bounds localBounds)
            {
                Renderer = renderer;
                LocalBounds = localBounds;
            }
        }

        /// <summary>
        /// Tries a bundled model for the grenade, rocket_crate and molotov ids. Otherwise it loads
        /// "&lt;FilePrefix&gt;.mesh" from the asset directory and falls back to a cube. Any
        /// exception switches to a cube sized to TargetWorldSize. If that also throws, bounds are
        /// still returned without a renderer, so the prefab keeps a collider.
        /// </summary>
        private static VisualBuildResult BuildVisual(GameObject root, AmmoPickupConfig config)
        {
            try
            {
                VisualBuildResult bundled;
                if (string.Equals(config.Id, "grenade") &&
                    TryBuildBundledGrenadeVisual(root, config, out bundled))
                {
                    return bundled;
                }

                if (string.Equals(config.Id, "rocket_crate") &&
                    TryBuildBundledRocketVisual(root, config, out bundled))
                {
                    return bundled;
                }
                if (string.Equals(config.Id, "molotov") &&
                    TryBuildBundledMolotovVisual(root, config, out bundled))
                {
                    return bundled;
                }

                // A null path is passed when no asset directory is known.
                string assetDirectory = WeaponAssetLoader.AssetDirectory();
                Mesh mesh = WeaponAssetLoader.LoadMesh(
                    string.IsNullOrWhiteSpace(assetDirectory)
                        ? null
                        : Path.Combine(assetDirectory, config.FilePrefix + ".mesh"),
                    config.DisplayName);
                Material material = WeaponAssetLoader.BuildMaterial(
                    assetDirectory, config.FilePrefix, config.DisplayName);

                GameObject visualObject;
                MeshRenderer renderer;
                // A mesh whose longest side is at most 0.00001 is treated as absent, since fitting
                // it to TargetWorldSize would divide by nearly zero.
                if (mesh == null || WeaponAssetLoader.LongestAxis(mesh.bounds.size) <= 0.00001f)
                {
                    // The cube is kept inactive while it is renamed and reparented. Its own
                    // collider is destroyed so that the root BoxCollider is the only solid
                    // collider.
                    visualObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    visualObject.SetActive(false);
                    visualObject.name = "ZENRIRIX_" + config.Id + "_PlaceholderVisual";
                    visualObject.transform.SetParent(root.transform, false);
                    Collider primitiveCollider = visualObject.GetComponent<Collider>();
                    if (primitiveCollider != null)
                        UnityEngine.Object.DestroyImmediate(primitiveCollider);
                    // The cube's mesh is taken for the size math below, so the cube is scaled
                    // exactly like a loaded mesh.
                    mesh = visualObject.GetComponent<MeshFilter>()?.sharedMesh;
                    renderer = visualObject.GetComponent<MeshRenderer>();
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                        " is using a primitive-cube placeholder visual.");
                    visualObject.SetActive(true);
                }
                else
                {
                    visualObject = new GameObject("ZENRIRIX_" + config.Id + "_Visual");
                    visualObject.transform.SetParent(root.transform, false);
                    visualObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = visualObject.AddComponent<MeshRenderer>();
                }

                visualObject.layer = root.layer;
                if (renderer != null && material != null)
                    renderer.sharedMaterial = material;

                // If the mesh is still null, a unit cube centered on the origin is assumed so the
                // scale stays finite.
                Bounds meshBounds = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                float longestAxis = Mathf.Max(0.00001f, WeaponAssetLoader.LongestAxis(meshBounds.size));
                // Fits the longest side to TargetWorldSize, which is clamped to at least 0.01.
                // Example: mesh size (2, 0.5, 1) with TargetWorldSize 0.3 gives scale 0.3 / 2 =
                // 0.15.
                float scale = Mathf.Max(0.01f, config.TargetWorldSize) / longestAxis;
                visualObject.transform.localRotation = Quaternion.identity;
                visualObject.transform.localScale = Vector3.one * scale;
                // Centers X and Z on the root and puts the bottom at clearance minus offset.
                // Example: center x 0.1 and min.y 0 at scale 0.15 give position (-0.015, 0.015 -
                // 0.12 = -0.105, 0).
                visualObject.transform.localPosition = new Vector3(
                    -meshBounds.center.x * scale,
                    -meshBounds.min.y * scale + VisualFloorClearance - PickupRootGroundOffset,
                    -meshBounds.center.z * scale);

                Vector3 visualSize = new Vector3(
                    Mathf.Abs(meshBounds.size.x * scale),
                    Mathf.Abs(meshBounds.size.y * scale),
                    Mathf.Abs(meshBounds.size.z * scale));
                // Bounds are rebuilt from the scaled size rather than transformed. Continuing the
                // example: size (0.3, 0.075, 0.15), center y = 0.0375 + 0.015 - 0.12 = -0.0675, so
                // the bottom sits at -0.105, the same level as the mesh bottom.
                Bounds localBounds = new Bounds(
                    new Vector3(
                        0f,
                        visualSize.y * 0.5f + VisualFloorClearance - PickupRootGroundOffset,
                        0f),
                    visualSize);
                return new VisualBuildResult(renderer, localBounds);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Visual build failed for " + config.DisplayName +
                    "; using a minimal pickup box: " + ex.Message);
                try
                {
                    // Unit cube scaled to TargetWorldSize and lifted by half its height, so its
                    // bottom uses the same clearance-minus-offset rule as the main path.
                    GameObject emergency = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    emergency.SetActive(false);
                    emergency.name = "ZENRIRIX_" + config.Id + "_EmergencyPlaceholderVisual";
                    emergency.transform.SetParent(root.transform, false);
                    Collider emergencyCollider = emergency.GetComponent<Collider>();
                    if (emergencyCollider != null)
                        UnityEngine.Object.DestroyImmediate(emergencyCollider);
                    emergency.layer = root.layer;
                    emergency.transform.localPosition = Vector3.up *
                        (config.TargetWorldSize * 0.5f + VisualFloorClearance - PickupRootGroundOffset);
                    emergency.transform.localRotation = Quaternion.identity;
                    emergency.transform.localScale = Vector3.one * config.TargetWorldSize;
                    emergency.SetActive(true);
                    Bounds emergencyBounds = new Bounds(
                        new Vector3(0f, config.TargetWorldSize * 0.5f + VisualFloorClearance - PickupRootGroundOffset, 0f),
                        Vector3.one * config.TargetWorldSize);
                    return new VisualBuildResult(emergency.GetComponent<MeshRenderer>(), emergencyBounds);
                }
                catch (Exception emergencyEx)
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Emergency placeholder also failed: " + emergencyEx.Message);
                    // No renderer is available, but the bounds still size the root collider the
                    // same way as the cube above.
                    Bounds fallbackBounds = new Bounds(
                        new Vector3(0f, config.TargetWorldSize * 0.5f + VisualFloorClearance - PickupRootGroundOffset, 0f),
                        Vector3.one * config.TargetWorldSize);
                    return new VisualBuildResult(null, fallbackBounds);
                }
            }
        }

        /// <summary>
        /// Builds the pickup visual from the bundled grenade model, sized to the
        /// configured world size and placed on the ground. Returns false when the
        /// model or its mesh renderer is absent; the caller then uses the regular pipeline.
        /// </summary>
        private static bool TryBuildBundledGrenadeVisual(
            GameObject root, AmmoPickupConfig config, out VisualBuildResult result)
        {
            // The default result is returned with false; the caller ignores it and continues down
            // the fallback chain.
            result = default(VisualBuildResult);
            GameObject visual = GrenadeContentAssets.CreateVisual(root.transform);
            if (visual == null) return false;

            visual.name = "ZENRIRIX_" + config.Id + "_Visual";
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            MeshRenderer renderer = null;
            // Selects the first filter with a mesh and a mesh renderer.
            foreach (MeshFilter filter in filters)
            {
                MeshRenderer candidate = filter != null && filter.sharedMesh != null
                    ? filter.GetComponent<MeshRenderer>() : null;
                if (candidate == null) continue;
                renderer = candidate;
                break;
            }

            Bounds localBounds;
            // Measured in root space, so the scale and position CreateVisual gave the model are
            // included.
            if (renderer == null || !TryGetRootMeshBounds(root.transform, filters, out localBounds))
            {
                UnityEngine.Object.DestroyImmediate(visual);
                return false;
            }

            // Same fit rule as the file mesh path. localScale is multiplied, not replaced, and the
            // bounds are measured again because scaling changed them.
            float fit = Mathf.Max(0.01f, config.TargetWorldSize) /
                Mathf.Max(0.00001f, WeaponAssetLoader.LongestAxis(localBounds.size));
            visual.transform.localScale *= fit;
            TryGetRootMeshBounds(root.transform, filters, out localBounds);
            // Centers X and Z and puts the bottom at clearance minus offset. The bounds are
            // shifted by the same vector rather than remeasured, since a translation moves the box
            // without resizing it.
            Vector3 placement = new Vector3(
                -localBounds.center.x,
                VisualFloorClearance - PickupRootGroundOffset - localBounds.min.y,
                -localBounds.center.z);
            visual.transform.localPosition += placement;
            localBounds.center += placement;

            result = new VisualBuildResult(renderer, localBounds);
            return true;
        }

        /// <summary>
        /// Instances the RPG-7 projectile prefab and strips it to its mesh
        /// renderers, lying flat at a fixed length. Returns false when the
        /// asset is missing; the caller then uses the regular pipeline.
        /// </summary>
        private static bool TryBuildBundledRocketVisual(
            GameObject root, AmmoPickupConfig config, out VisualBuildResult result)
        {
            result = default(VisualBuildResult);
            const string WorldAsset = "rpg7";
            // Bundle and asset names appear only in log messages; the string fallbacks keep those
            // messages readable when the lookup returns null.
            WeaponModelAssetSet rpg7Assets = WeaponModelRuntimeAssets.ById("rpg7");
            string bundle = rpg7Assets?.BundleName ?? "rpg7 world bundle";
            string asset = rpg7Assets?.ProjectileAssetName ?? "rocket prefab";
            GameObject visual = null;
            try
            {
                GameObject rocketPrefab = WeaponModelRuntimeAssets.AssetsAvailable(WorldAsset)
                    ? WeaponModelRuntimeAssets.LoadProjectilePrefab(WorldAsset)
                    : null;
                if (rocketPrefab == null)
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                        " pickup: '" + asset + "' in " + bundle +
                        " is missing; using the stand-in ammo box.");
                    return false;
                }

                // Instanced under the root with its local transform kept. SetActive below only
                // sets the instance's own flag, because the holder keeps it inactive in the
                // hierarchy.
                visual = UnityEngine.Object.Instantiate(rocketPrefab, root.transform, false);
                visual.name = "ZENRIRIX_" + config.Id + "_Visual";
                visual.SetActive(true);
                // Removes network, physics and script components from the copy so that the pickup
                // root's own components are the only working ones.
                StripToMeshComponents(visual);

                // Puts every child, including inactive ones, on the root's layer.
                foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = root.layer;

                MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
                MeshRenderer renderer = null;
                Mesh mesh = null;
                foreach (MeshFilter filter in filters)
                {
                    MeshRenderer candidate = filter != null && filter.sharedMesh != null
                        ? filter.GetComponent<MeshRenderer>() : null;
                    if (candidate == null) continue;
                    renderer = candidate;
                    mesh = filter.sharedMesh;
                    break;
                }

                Bounds localBounds;
                if (renderer == null || !TryGetRootMeshBounds(root.transform, filters, out localBounds))
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                        " pickup: '" + asset + "' in " + bundle +
                        " has no mesh renderer; using the stand-in ammo box.");
                    UnityEngine.Object.DestroyImmediate(visual);
                    return false;
                }

                // When Y is the longest axis, a 90 degree turn about X maps the Y axis onto Z, so
                // the rocket lies flat. Example: size (0.1, 1.2, 0.1) becomes (0.1, 0.1, 1.2)
                // after remeasuring.
                bool rotatedToFlat = localBounds.size.y > localBounds.size.x
                    && localBounds.size.y > localBounds.size.z;
                if (rotatedToFlat)
                {
                    visual.transform.localRotation =
                        Quaternion.Euler(90f, 0f, 0f) * visual.transform.localRotation;
                    TryGetRootMeshBounds(root.transform, filters, out localBounds);
                }

                // Scales to the fixed length. Example: a longest axis of 1.2 gives fit = 0.8622 /
                // 1.2 ≈ 0.7185, so the long side becomes 0.8622 regardless of TargetWorldSize.
                float fit = RocketPickupLength /
                    Mathf.Max(0.00001f, WeaponAssetLoader.LongestAxis(localBounds.size));
                visual.transform.localScale *= fit;
                TryGetRootMeshBounds(root.transform, filters, out localBounds);
                // Same centering and grounding as the grenade path, applied after the rotation and
                // the scale.
                Vector3 placement = new Vector3(
                    -localBounds.center.x,
                    VisualFloorClearance - PickupRootGroundOffset - localBounds.min.y,
                    -localBounds.center.z);
                visual.transform.localPosition += placement;
                localBounds.center += placement;

                // Logs the chosen mesh, material, final size, scale and rotation of the built
                // visual.
                Material rocketMaterial = renderer.sharedMaterial;
                Plugin.Log?.LogMessage("[ZENRIRIXAmmo] " + config.DisplayName + " visual: mesh=" +
                    (mesh != null ? mesh.name : "none") + " material=" +
                    (rocketMaterial != null ? rocketMaterial.name : "none") + " " +
                    "localBounds=(" + localBounds.size.x.ToString("F3") + ", " +
                    localBounds.size.y.ToString("F3") + ", " +
                    localBounds.size.z.ToString("F3") + ") m " +
                    "scale=" + fit.ToString("F3") + " rotated=" +
                    rotatedToFlat + ".");
                result = new VisualBuildResult(renderer, localBounds);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                    " pickup: '" + asset + "' in " + bundle +
                    " could not be instanced; using the stand-in ammo box: " + ex.Message);
                // Destroys a partly built instance so the fallback visual is not added next to it.
                if (visual != null) UnityEngine.Object.DestroyImmediate(visual);
                return false;
            }
        }

        /// <summary>
        /// Builds the molotov pickup visual from its world prefab when the molotov
        /// bundle file sits beside the plugin, stripped to mesh components and
        /// sized like the other pickups. Anything missing falls back to the
        /// stand-in ammo box.
        /// </summary>
        private static bool TryBuildBundledMolotovVisual(
            GameObject root, AmmoPickupConfig config, out VisualBuildResult result)
        {
            result = default(VisualBuildResult);
            const string Asset = "BA_Molotov_World";
            const string Bundle = "ba-molotov-throw.animationbundle";
            GameObject visual = null;
            try
            {
                // The bundle file must exist beside the plugin assembly before
                // MolotovContentAssets is asked to load. An empty directory string is used when
                // the location yields none.
                string pluginDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
                GameObject pickupPrefab = File.Exists(Path.Combine(pluginDirectory, Bundle))
                    ? MolotovContentAssets.LoadWorldPrefab()
                    : null;
                if (pickupPrefab == null)
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                        " pickup: '" + Asset + "' in " + Bundle +
                        " is missing; using the stand-in ammo box.");
                    return false;
                }

                // Instanced and stripped like the rocket, but without the flat rotation.
                visual = UnityEngine.Object.Instantiate(pickupPrefab, root.transform, false);
                visual.name = "ZENRIRIX_" + config.Id + "_Visual";
                visual.SetActive(true);
                StripToMeshComponents(visual);

                foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = root.layer;

                MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
                MeshRenderer renderer = null;
                Mesh mesh = null;
                foreach (MeshFilter filter in filters)
                {
                    MeshRenderer candidate = filter != null && filter.sharedMesh != null
                        ? filter.GetComponent<MeshRenderer>() : null;
                    if (candidate == null) continue;
                    renderer = candidate;
                    mesh = filter.sharedMesh;
                    break;
                }

                Bounds localBounds;
                if (renderer == null || !TryGetRootMeshBounds(root.transform, filters, out localBounds))
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                        " pickup: '" + Asset + "' in " + Bundle +
                        " has no mesh renderer; using the stand-in ammo box.");
                    UnityEngine.Object.DestroyImmediate(visual);
                    return false;
                }

                // Fits the longest side to TargetWorldSize, the same rule as the grenade and file
                // mesh paths.
                float fit = Mathf.Max(0.01f, config.TargetWorldSize) /
                    Mathf.Max(0.00001f, WeaponAssetLoader.LongestAxis(localBounds.size));
                visual.transform.localScale *= fit;
                TryGetRootMeshBounds(root.transform, filters, out localBounds);
                // Centering and grounding shared with the other bundled paths.
                Vector3 placement = new Vector3(
                    -localBounds.center.x,
                    VisualFloorClearance - PickupRootGroundOffset - localBounds.min.y,
                    -localBounds.center.z);
                visual.transform.localPosition += placement;
                localBounds.center += placement;

                Material molotovMaterial = renderer.sharedMaterial;
                Plugin.Log?.LogMessage("[ZENRIRIXAmmo] " + config.DisplayName + " visual: mesh=" +
                    (mesh != null ? mesh.name : "none") + " material=" +
                    (molotovMaterial != null ? molotovMaterial.name : "none") + " " +
                    "localBounds=(" + localBounds.size.x.ToString("F3") + ", " +
                    localBounds.size.y.ToString("F3") + ", " +
                    localBounds.size.z.ToString("F3") + ") m " +
                    "scale=" + fit.ToString("F3") + ".");
                result = new VisualBuildResult(renderer, localBounds);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] " + config.DisplayName +
                    " pickup: '" + Asset + "' in " + Bundle +
                    " could not be instanced; using the stand-in ammo box: " + ex.Message);
                // Removes a partly built instance before the caller falls back.
                if (visual != null) UnityEngine.Object.DestroyImmediate(visual);
                return false;
            }
        }

        /// <summary>Removes every component of an instanced world prefab except
        /// transforms, mesh filters and mesh renderers.</summary>
        private static void StripToMeshComponents(GameObject visual)
        {
            // Dependents are removed first, ending with joints before the general sweep removes
            // the Rigidbody they need, so that each destroy succeeds.
            foreach (NetworkBehaviour behaviour in visual.GetComponentsInChildren<NetworkBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (NetworkObject nested in visual.GetComponentsInChildren<NetworkObject>(true))
                UnityEngine.Object.DestroyImmediate(nested);
            foreach (Joint joint in visual.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            // The final sweep removes everything else except transforms, mesh filters and mesh
            // renderers. Null entries are skipped.
            foreach (Component component in visual.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                if (component is Transform || component is MeshFilter || component is MeshRenderer) continue;
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>Union of the filters' mesh bounds in root-local space. False when
        /// no filter has both a mesh and a mesh renderer.</summary>
        private static bool TryGetRootMeshBounds(
            Transform root, MeshFilter[] filters, out Bounds bounds)
        {
            // Only filters that have both a mesh and a MeshRenderer count, the same test the
            // callers use to pick their renderer.
            bounds = default(Bounds);
            bool hasBounds = false;
            Matrix4x4 rootInverse = root.worldToLocalMatrix;
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null ||
                    filter.GetComponent<MeshRenderer>() == null) continue;
                Bounds meshBounds = filter.sharedMesh.bounds;
                // Mesh space to world space, then world space to root space, maps each corner
                // straight into root-local coordinates.
                Matrix4x4 toRoot = rootInverse * filter.transform.localToWorldMatrix;
                // Walks all eight corners of the mesh box. Each bit of the index picks a sign:
                // corner 5 (binary 101) is +x, -y, +z.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 local = toRoot.MultiplyPoint3x4(point);
                    if (!hasBounds)
                    {
                        // The first corner seeds a zero-size box, and later corners grow it. The
                        // result is axis-aligned in root space, so a rotated mesh yields a box at
                        // least as large as the mesh.
                        bounds = new Bounds(local, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(local);
                    }
                }
            }
            return hasBounds;
        }

        /// <summary>
        /// Adds a trigger child for scanning, sized from the pickup collider. A failure only logs,
        /// and the pickup is then built without a scan node.
        /// </summary>
        private static void BuildScanNode(GameObject root, BoxCollider pickupCollider,
            AmmoPickupConfig config)
        {
            try
            {
                GameObject node = new GameObject("ScanNode");
                node.transform.SetParent(root.transform, false);
                // Uses the project's ScanNode layer when it exists, otherwise
                // ScanNodeFallbackLayer.
                node.layer = ResolveLayer("ScanNode", ScanNodeFallbackLayer);
                // Sits 0.08 above the collider center, with a trigger 0.08 larger on every axis.
                // Example: a 0.3 × 0.1 × 0.2 collider gives a 0.38 × 0.18 × 0.28 trigger.
                node.transform.localPosition = pickupCollider.center + Vector3.up * 0.08f;

                BoxCollider scanCollider = node.AddComponent<BoxCollider>();
                scanCollider.isTrigger = true;
                scanCollider.size = pickupCollider.size + Vector3.one * 0.08f;
                // A kinematic body with no gravity keeps the trigger fixed to the pickup.
                Rigidbody scanBody = node.AddComponent<Rigidbody>();
                scanBody.isKinematic = true;
                scanBody.useGravity = false;

                ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
                properties.headerText = config.DisplayName;
                // The subtitle depends only on IsThrowable.
                properties.subText = config.IsThrowable ? "Throwable" : "Ammunition";
                properties.maxRange = 24;
                properties.minRange = 1;
                properties.requiresLineOfSight = false;
                properties.nodeType = 0;
                properties.creatureScanID = -1;
                properties.scrapValue = 0;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Scan node setup failed for " +
                    config.DisplayName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the Item asset for one entry. Any failure is rethrown with the display name, so
        /// BuildAndRegister's cleanup runs and TryRegisterAll logs which entry failed.
        /// </summary>
        private static Item BuildItemProperties(AmmoPickupConfig config, GameObject prefab)
        {
            try
            {
                Item item = ScriptableObject.CreateInstance<Item>();
                item.name = "ZENRIRIX_" + config.Id + "_Item";
                item.itemName = config.DisplayName;
                item.spawnPositionTypes = new List<ItemGroup>();
                item.twoHanded = false;
                item.twoHandedAnimation = false;
                item.canBeGrabbedBeforeGameStart = true;
                item.disallowUtilitySlot = true;
                item.weight = 1f;
                item.itemSpawnsOnGround = true;
                // Marked as scrap with the configured value range.
                item.isScrap = true;
                // Integer midpoint of the range. Example: min 10 and max 25 give (10 + 25) / 2 =
                // 17.
                item.creditsWorth = (config.ScrapMinValue + config.ScrapMaxValue) / 2;
                item.minValue = config.ScrapMinValue;
                item.maxValue = config.ScrapMaxValue;
                item.spawnPrefab = prefab;
                item.requiresBattery = false;
                // Uses the per-id icon file, else the shared solid icon; that can still be null if
                // creating it failed.
                item.itemIcon = WeaponAssetLoader.LoadIconSprite(config.Id) ?? GetSimpleIcon();
                item.grabAnimationTime = 0.25f;
                item.syncGrabFunction = true;
                item.syncUseFunction = false;
                item.syncDiscardFunction = true;
                item.syncInteractLRFunction = false;
                item.saveItemVariable = false;
                // A single empty tooltip entry rather than an empty array.
                item.toolTips = new[] { string.Empty };
                // Same constant the visuals are shifted by, so the drop height and the visual
                // offset agree.
                item.verticalOffset = PickupRootGroundOffset;
                item.floorYOffset = 0;
                item.allowDroppingAheadOfPlayer = true;
                item.restingRotation = Vector3.zero;
                item.rotationOffset = Vector3.zero;
                item.positionOffset = Vector3.zero;
                item.meshOffset = false;
                item.canBeInspected = true;
                // Hidden, unsaved, and kept across scene loads, like the prefab holder.
                item.hideFlags = HideFlags.HideAndDontSave;

                UnityEngine.Object.DontDestroyOnLoad(item);
                return item;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Could not build Item data for " + config.DisplayName + ".", ex);
            }
        }

        /// <summary>
        /// Copies the current clips onto every registered item and routes each prefab's AudioSource
        /// to the foley bus. Only non-null clips overwrite, so a call before loading finishes keeps
        /// earlier values. It is safe to call repeatedly and is called by both registration and the
        /// sound loader.
        /// </summary>
        internal static void ApplySoundsToRegisteredItems()
        {
            try
            {
                // Drop and pocket sounds reuse the pistol foley family for all ammo.
                AudioClip dropFoley = WeaponSoundRegistry.FoleyClip(FoleyFamily.Pistol);
                AudioClip pocketClip = WeaponSoundRegistry.ResolvePocketClip(FoleyFamily.Pistol);
                foreach (KeyValuePair<string, Item> pair in Items)
                {
                    Item item = pair.Value;
                    if (item == null) continue;
                    if (_pickupSound != null)
                        item.grabSFX = _pickupSound;
                    if (dropFoley != null)
                        item.dropSFX = dropFoley;
                    if (pocketClip != null)
                        item.pocketSFX = pocketClip;

                    // The AudioSource added in BuildItemPrefab is found on the prefab root; a
                    // missing prefab passes null on.
                    GameObject prefab = PrefabFor(pair.Key);
                    AudioSource foley = prefab != null
                        ? prefab.GetComponent<AudioSource>() : null;
                    WeaponSoundRegistry.ApplyFoleyBusGroup(foley);
                    WeaponSoundRegistry.LogFoley("[ZENRIRIXAmmo]", item.itemName, item, foley);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Could not apply pickup sounds: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the shared foley load and then the one-time grab sound load. Every branch sets
        /// the attempt flag, so later calls return at once.
        /// </summary>
        private static void TryBeginPickupSoundLoad()
        {
            WeaponSoundRegistry.TryBeginFoleyLoad();
            try
            {
                if (_pickupSoundLoadAttempted || _pickupSound != null) return;
                string assetDirectory = WeaponAssetLoader.AssetDirectory();
                string path = string.IsNullOrWhiteSpace(assetDirectory)
                    ? null : Path.Combine(assetDirectory, PickupSoundFileName);
                // A missing file counts as an attempt, so the file check does not repeat on later
                // calls.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    _pickupSoundLoadAttempted = true;
                    if (!_missingPickupSoundWarned)
                    {
                        _missingPickupSoundWarned = true;
                        Plugin.Log?.LogWarning("[ZENRIRIXAmmo] ammo_pickup.mp3 is missing; ammo pickups will have no grab sound.");
                    }
                    return;
                }

                // Set before starting so that a call made while the coroutine is running does not
                // start a second load.
                _pickupSoundLoadAttempted = true;
                // A null result means the runner did not start the coroutine.
                object started = ArmoryPersistentRunner.Run(LoadPickupSound(path));
                if (started == null)
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Could not start the pickup sound load; ammo pickups have no grab sound.");
                }
            }
            catch (Exception ex)
            {
                _pickupSoundLoadAttempted = true;
                Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Pickup sound load could not start; ammo pickups have no grab sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Coroutine split into three blocks because C# forbids yield return inside a try that has
        /// a catch. The request is started in one try/catch, awaited outside any try, and handled
        /// in a try/catch/finally.
        /// </summary>
        private static IEnumerator LoadPickupSound(string path)
        {
            UnityWebRequest request = null;
            UnityWebRequestAsyncOperation operation = null;
            try
            {
                // The file path is turned into a file URI for UnityWebRequest and decoded as MPEG
                // audio.
                request = UnityWebRequestMultimedia.GetAudioClip(
                    new Uri(path).AbsoluteUri, AudioType.MPEG);
                operation = request.SendWebRequest();
            }
            catch (Exception ex)
            {
                request?.Dispose();
                Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Pickup sound request failed to start; ammo pickups have no grab sound: " + ex.Message);
                yield break;
            }

            // Suspends until the request finishes, successfully or not.
            yield return operation;
            try
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log?.LogWarning(
                        "[ZENRIRIXAmmo] Pickup sound failed to load; ammo pickups have no grab sound: " + request.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Pickup sound decoded as null; ammo pickups have no grab sound.");
                    yield break;
                }
                clip.name = "ZENRIRIX_AmmoPickup";
                // Stores the clip, then reapplies sounds so items registered before the load
                // finished receive grabSFX.
                _pickupSound = clip;
                ApplySoundsToRegisteredItems();
                Plugin.Log?.LogInfo("[ZENRIRIXAmmo] Loaded shared ammo pickup grab sound.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Pickup sound processing failed; ammo pickups have no grab sound: " + ex.Message);
            }
            finally
            {
                // Runs on every exit after the wait, including the yield break branches, so the
                // request is always disposed.
                request?.Dispose();
            }
        }

        /// <summary>
        /// Builds the icon once and returns the cached sprite afterwards. It returns null if
        /// creation throws and caches nothing in that case, so the next call tries again.
        /// </summary>
        private static Sprite GetSimpleIcon()
        {
            try
            {
                if (_simpleIcon != null) return _simpleIcon;

                // 2×2 RGBA texture without mipmaps, hidden and not saved.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "ZENRIRIX_AmmoPickupIconTexture",
                    hideFlags = HideFlags.HideAndDontSave
                };
                Color orange = new Color(0.86f, 0.53f, 0.16f, 1f);
                // Four colors for the four pixels of the 2×2 texture.
                texture.SetPixels(new[] { orange, orange, orange, orange });
                // Uploads the pixels and drops the CPU copy, so the texture becomes non-readable.
                texture.Apply(false, true);
                // The sprite covers the whole 2×2 texture with a centered pivot at 100 pixels per
                // unit.
                _simpleIcon = Sprite.Create(texture, new Rect(0f, 0f, 2f, 2f),
                    new Vector2(0.5f, 0.5f), 100f);
                _simpleIcon.name = "ZENRIRIX_AmmoPickupIcon";
                _simpleIcon.hideFlags = HideFlags.HideAndDontSave;
                return _simpleIcon;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Could not create the simple ammo icon: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets GlobalObjectIdHash from the catalog id alone, so every machine computes the same
        /// value for the same id. Failure only logs, and the NetworkObject keeps whatever hash it
        /// had.
        /// </summary>
        private static void AssignStableNetworkHash(NetworkObject networkObject, string id)
        {
            if (networkObject == null) return;

            try
            {
                uint hash;
                using (MD5 md5 = MD5.Create())
                {
                    // MD5 of a fixed prefix plus the id. The first four digest bytes become the
                    // uint in platform byte order.
                    byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(
                        "com.zenririx.betterarmory.AmmoPickup." + id));
                    hash = BitConverter.ToUInt32(bytes, 0);
                }

                // Written by reflection: first a field named GlobalObjectIdHash, public or not,
                // then an auto-property backing field.
                FieldInfo hashField =
                    typeof(NetworkObject).GetField("GlobalObjectIdHash",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                // When neither field exists, the throw is caught below and logged like any other
                // failure.
                if (hashField == null)
                    throw new MissingFieldException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
                hashField.SetValue(networkObject, hash);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Failed to assign the stable network hash for " + id + ": " + ex.Message);
            }
        }

        private static int ResolveLayer(string name, int fallback)
        {
            // NameToLayer returns -1 for an undefined layer name, which selects the fallback.
            int layer = LayerMask.NameToLayer(name);
            return layer >= 0 ? layer : fallback;
        }

        /// <summary>
        /// Unity throws when assigning an undefined tag. The throw is caught and logged so a
        /// missing tag does not stop the prefab build.
        /// </summary>
        private static void SetTagSafe(GameObject target, string tag)
        {
            try
            {
                if (target != null) target.tag = tag;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Tag '" + tag + "' was not available for " + target?.name + ": " + ex.Message);
            }
        }
    }
}
