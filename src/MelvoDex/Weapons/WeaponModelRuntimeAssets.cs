/*
 * Finds and loads the world model, projectile, materials and audio for a weapon by its id. Ids
 * resolve first against the built-in Catalog and then against sets that add-on packs hand to
 * AddExternal together with their bundle directory. Every loader goes through LoadFromAnyBundle,
 * which first scans bundles already loaded in the process and then asks EnsureBundleLoaded for the
 * weapon's own bundle file, which it tries to load once per bundle name. Loaded assets are cached
 * by asset name, and materials by weapon id. Projectile and named-prefab misses are remembered so
 * they are neither retried nor warned about again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Names of one weapon's world model, projectile and audio clips and the
    // bundle that holds them.
    internal sealed class WeaponModelAssetSet
    {
        /// <summary>
        /// Matched by ById with an ordinal, case-sensitive comparison.
        /// </summary>
        public string WeaponId;
        /// <summary>
        /// Bundle file name, used both as the OwnBundles key and as the file name joined to
        /// BundleDirectory.
        /// </summary>
        public string BundleName;
        public string ModelAssetName;
        public string[] FireClipNames;
        public string[] FireMechanicalClipNames;
        /// <summary>
        /// In the built-in catalog this is set only on the kar98k entry, which gives two delays
        /// beside its two mechanical clip names.
        /// </summary>
        public float[] FireMechanicalClipDelaySeconds;
        public string ReloadTacClipName;
        public string ReloadEmptyClipName;
        public string ReloadStageStartClipName;
        public string ReloadStageLoopClipName;
        public string ReloadStageEndClipName;
        public string ProjectileAssetName;
        /// <summary>
        /// Among the built-in sets only rpg7 sets this to true.
        /// </summary>
        public bool WorldPropUsesTriggers;
    }

    // Weapon model registry: built-in sets plus sets registered from add-on
    // packs, loaded from already-loaded bundles or from the bundle file.
    internal static class WeaponModelRuntimeAssets
    {
        /// <summary>
        /// Searched before ExternalSets, so an external set that reuses a built-in id is never
        /// returned by ById. Fields an entry leaves unset are null, and the loaders return null for
        /// them.
        /// </summary>
        private static readonly WeaponModelAssetSet[] Catalog =
        {
            new WeaponModelAssetSet
            {
                WeaponId = "mx16a4",
                BundleName = "zenririx-upgrades-mx16a4.armorybundle",
                ModelAssetName = "ZENRIRIX_MX16A4",
                FireClipNames = new[]
                {
                    "ZENRIRIX_MX16A4_Fire_0",
                    "ZENRIRIX_MX16A4_Fire_1",
                    "ZENRIRIX_MX16A4_Fire_2",
                    "ZENRIRIX_MX16A4_Fire_3"
                },
                ReloadTacClipName = "ZENRIRIX_MX16A4_Reload_Tac",
                ReloadEmptyClipName = "ZENRIRIX_MX16A4_Reload_Empty",
            },
            new WeaponModelAssetSet
            {
                WeaponId = "kar98k",
                BundleName = "zenririx-upgrades-kar98k.armorybundle",
                ModelAssetName = "ZENRIRIX_Kar98K",
                FireClipNames = new[]
                {
                    "ZENRIRIX_Kar98K_Fire_0",
                    "ZENRIRIX_Kar98K_Fire_1",
                    "ZENRIRIX_Kar98K_Fire_2",
                    "ZENRIRIX_Kar98K_Fire_3"
                },
                FireMechanicalClipNames = new[]
                {
                    "ZENRIRIX_Kar98K_Reload_Open",
                    "ZENRIRIX_Kar98K_Reload_Close"
                },
                FireMechanicalClipDelaySeconds = new[] { 0.053333f, 0.3f },
                ReloadStageStartClipName = "ZENRIRIX_Kar98K_Reload_Open",
                ReloadStageLoopClipName = "ZENRIRIX_Kar98K_Reload_Insert",
                ReloadStageEndClipName = "ZENRIRIX_Kar98K_Reload_Close",
            },
            new WeaponModelAssetSet
            {
                WeaponId = "x18",
                BundleName = "zenririx-upgrades-x18.armorybundle",
                ModelAssetName = "ZENRIRIX_X18",
                FireClipNames = new[]
                {
                    "ZENRIRIX_X18_Fire_0",
                    "ZENRIRIX_X18_Fire_1",
                    "ZENRIRIX_X18_Fire_2",
                    "ZENRIRIX_X18_Fire_3"
                },
                ReloadTacClipName = "ZENRIRIX_X18_Reload_Tac_Full",
                ReloadEmptyClipName = "ZENRIRIX_X18_Reload_Empty_Full",
                ReloadStageStartClipName = "ZENRIRIX_X18_Reload_MagOut",
                ReloadStageLoopClipName = "ZENRIRIX_X18_Reload_MagIn",
                ReloadStageEndClipName = "ZENRIRIX_X18_Reload_Slide",
            },
            new WeaponModelAssetSet
            {
                WeaponId = "rpg7",
                BundleName = "ba-rpg7-world.armorybundle",
                ModelAssetName = "BA_RPG7_World",
                ProjectileAssetName = "BA_RPG7_Rocket",
                FireClipNames = new[]
                {
                    "RPG7_Fire_01",
                    "RPG7_Fire_02",
                    "RPG7_Fire_03",
                    "RPG7_Fire_04"
                },
                ReloadTacClipName = "RPG7_Reload",
                ReloadEmptyClipName = "RPG7_Reload",
                WorldPropUsesTriggers = true
            },
            new WeaponModelAssetSet { WeaponId = "chainsaw", BundleName = "ba-chainsaw-world.armorybundle", ModelAssetName = "BA_Chainsaw_World", WorldPropUsesTriggers = false },
            new WeaponModelAssetSet { WeaponId = "fireaxe", BundleName = "ba-fireaxe-world.armorybundle", ModelAssetName = "BA_FireAxe_World", WorldPropUsesTriggers = false },
            new WeaponModelAssetSet { WeaponId = "extinguisher", BundleName = "ba-extinguisher-world.armorybundle", ModelAssetName = "BA_Extinguisher_World", WorldPropUsesTriggers = false },
            new WeaponModelAssetSet { WeaponId = "crowbar", BundleName = "ba-crowbar-world.armorybundle", ModelAssetName = "BA_Crowbar_World", WorldPropUsesTriggers = false },
            new WeaponModelAssetSet { WeaponId = "machete", BundleName = "ba-machete-world.armorybundle", ModelAssetName = "BA_Machete_World", WorldPropUsesTriggers = false },
        };

        // Model sets registered at runtime by add-on packs.
        private static readonly List<WeaponModelAssetSet> ExternalSets = new List<WeaponModelAssetSet>();

        // Directory of each externally registered bundle, keyed by bundle name.
        private static readonly Dictionary<string, string> ExternalBundleDirectories = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by asset name only and shared by the model, projectile and named-prefab loaders,
        /// so two weapons that use the same asset name share one entry. An entry whose object has
        /// been destroyed compares equal to null and is loaded again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, AudioClip> ClipCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Keyed by weapon id and filled by LoadWeaponMaterials only on success.
        /// </summary>
        private static readonly Dictionary<string, Material[]> MaterialCacheByWeapon = new Dictionary<string, Material[]>();
        /// <summary>
        /// Records where each asset was last found, as "already-loaded:" or "LoadFromFile:"
        /// followed by the bundle name; SourceFor reads it.
        /// </summary>
        private static readonly Dictionary<string, string> SourceByAsset = new Dictionary<string, string>();
        /// <summary>
        /// Bundles this class loaded from file, keyed by the requested bundle name rather than by
        /// the bundle's own name.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> OwnBundles = new Dictionary<string, AssetBundle>();
        // Bundles whose load from file was already attempted this session.
        private static readonly HashSet<string> LoadAttempted = new HashSet<string>();
        /// <summary>
        /// Projectile asset names that failed to load, so LoadProjectilePrefab neither searches for
        /// them nor warns about them again.
        /// </summary>
        private static readonly HashSet<string> ProjectileMisses = new HashSet<string>();
        /// <summary>
        /// Keyed by weapon and asset together, so an asset missed for one weapon is still searched
        /// for when another weapon asks for it.
        /// </summary>
        private static readonly HashSet<(string weaponId, string assetName)> NamedPrefabMisses = new HashSet<(string, string)>();

        /// <summary>
        /// Returns null for a null or empty id; otherwise returns the first match, built-in entries
        /// first.
        /// </summary>
        internal static WeaponModelAssetSet ById(string weaponId)
        {
            if (string.IsNullOrEmpty(weaponId))
            {
                return null;
            }

            for (int i = 0; i < Catalog.Length; i++)
            {
                if (Catalog[i] != null &&
                    string.Equals(Catalog[i].WeaponId, weaponId, StringComparison.Ordinal))
                {
                    return Catalog[i];
                }
            }

            for (int i = 0; i < ExternalSets.Count; i++)
            {
                if (string.Equals(ExternalSets[i].WeaponId, weaponId, StringComparison.Ordinal))
                {
                    return ExternalSets[i];
                }
            }

            return null;
        }

        /// <summary>
        /// A set with no id is ignored. Sets are appended with no duplicate check, and a later
        /// directory registered for the same bundle name replaces the earlier one.
        /// </summary>
        internal static void AddExternal(WeaponModelAssetSet set, string directory)
        {
            if (set == null || string.IsNullOrEmpty(set.WeaponId))
            {
                return;
            }

            ExternalSets.Add(set);
            if (!string.IsNullOrWhiteSpace(set.BundleName) && !string.IsNullOrEmpty(directory))
            {
                ExternalBundleDirectories[set.BundleName] = directory;
            }
        }

        /// <summary>
        /// Bundles not registered by an add-on are looked for beside this plugin's own assembly
        /// file.
        /// </summary>
        private static string BundleDirectory(string bundleName)
        {
            if (bundleName != null && ExternalBundleDirectories.TryGetValue(bundleName, out string directory))
            {
                return directory;
            }

            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Returns null for a null name or for an asset that has not been loaded through
        /// LoadFromAnyBundle.
        /// </summary>
        internal static string SourceFor(string assetName)
        {
            return assetName != null && SourceByAsset.TryGetValue(assetName, out string source)
                ? source
                : null;
        }

        /// <summary>
        /// Checks cheapest first and loads nothing: a cached prefab, this class's own loaded
        /// bundle, any loaded bundle that contains the model name, and finally whether the bundle
        /// file exists on disk.
        /// </summary>
        internal static bool AssetsAvailable(string weaponId)
        {
            WeaponModelAssetSet set = ById(weaponId);
            if (set == null || string.IsNullOrWhiteSpace(set.ModelAssetName))
            {
                return false;
            }

            if (PrefabCache.TryGetValue(set.ModelAssetName, out GameObject cachedPrefab) &&
                cachedPrefab != null)
            {
                return true;
            }

            // The null bundle name becomes an empty key because Dictionary lookups throw on a null
            // key.
            if (OwnBundles.TryGetValue(set.BundleName ?? string.Empty, out AssetBundle ownBundle) &&
                ownBundle != null)
            {
                return true;
            }

            foreach (AssetBundle loadedBundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loadedBundle != null && loadedBundle.Contains(set.ModelAssetName))
                {
                    return true;
                }
            }

            // Not loaded yet, but the bundle file may still be on disk.
            return !string.IsNullOrWhiteSpace(set.BundleName) &&
                   File.Exists(Path.Combine(BundleDirectory(set.BundleName) ?? string.Empty, set.BundleName));
        }

        /// <summary>
        /// Unlike the projectile and named-prefab loaders, a failure here is not remembered, so
        /// each call searches again and logs the warning again.
        /// </summary>
        internal static GameObject LoadPrefab(WeaponModelAssetSet set)
        {
            if (set == null || string.IsNullOrWhiteSpace(set.ModelAssetName))
            {
                return null;
            }

            if (PrefabCache.TryGetValue(set.ModelAssetName, out GameObject cached) &&
                cached != null)
            {
                return cached;
            }

            GameObject prefab = LoadFromAnyBundle<GameObject>(set.ModelAssetName, set.BundleName);
            if (prefab != null)
            {
                PrefabCache[set.ModelAssetName] = prefab;
                return prefab;
            }

            Plugin.Log?.LogWarning("[CyviMexModel] '" + set.ModelAssetName + "' could not be loaded. Missing " + set.BundleName + "? The weapon will fall back to its placeholder box.");
            return null;
        }

        /// <summary>
        /// Uses the weapon's ProjectileAssetName and its own bundle; weapons without a projectile
        /// return null without logging.
        /// </summary>
        internal static GameObject LoadProjectilePrefab(string weaponId)
        {
            WeaponModelAssetSet set = ById(weaponId);
            if (set == null || string.IsNullOrWhiteSpace(set.ProjectileAssetName))
            {
                return null;
            }

            string assetName = set.ProjectileAssetName;
            if (PrefabCache.TryGetValue(assetName, out GameObject cached) &&
                cached != null)
            {
                return cached;
            }

            if (ProjectileMisses.Contains(assetName))
            {
                return null;
            }

            GameObject prefab = LoadFromAnyBundle<GameObject>(assetName, set.BundleName);
            if (prefab != null)
            {
                PrefabCache[assetName] = prefab;
                return prefab;
            }

            ProjectileMisses.Add(assetName);
            Plugin.Log?.LogWarning("[CyviMexModel] Projectile '" + assetName + "' could not be loaded. Missing " + set.BundleName + "? '" + weaponId + "' cannot launch until it is present.");
            return null;
        }

        /// <summary>
        /// Loads any prefab by name for a known weapon, searching the weapon's bundle; an unknown
        /// id or blank name returns null.
        /// </summary>
        internal static GameObject LoadNamedPrefab(string weaponId, string assetName)
        {
            WeaponModelAssetSet set = ById(weaponId);
            if (set == null || string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }

            if (PrefabCache.TryGetValue(assetName, out GameObject cached) &&
                cached != null)
            {
                return cached;
            }

            // The shared cache is checked before the miss set, so an asset loaded later for
            // another weapon is still returned here.
            if (NamedPrefabMisses.Contains((weaponId, assetName)))
            {
                return null;
            }

            GameObject prefab = LoadFromAnyBundle<GameObject>(assetName, set.BundleName);
            if (prefab != null)
            {
                PrefabCache[assetName] = prefab;
                return prefab;
            }

            NamedPrefabMisses.Add((weaponId, assetName));
            // Warn only when the weapon's own bundle is loaded but lacks the prefab.
            if (OwnBundleLoaded(set.BundleName))
            {
                Plugin.Log?.LogWarning("[CyviMexModel] '" + assetName + "' is not in " + set.BundleName +
                    "; '" + weaponId + "' uses its placeholder for it.");
            }
            return null;
        }

        /// <summary>
        /// Returns the sharedMaterials array of the first renderer in the weapon's model that has
        /// any materials, and caches it per weapon; a failure is not cached, so the next call tries
        /// again.
        /// </summary>
        internal static Material[] LoadWeaponMaterials(string weaponId)
        {
            if (string.IsNullOrEmpty(weaponId))
            {
                return null;
            }

            if (MaterialCacheByWeapon.TryGetValue(weaponId, out Material[] cachedByWeapon) &&
                cachedByWeapon != null)
            {
                return cachedByWeapon;
            }

            // Materials are cached per weapon; the first renderer that has any
            // materials supplies the full set.
            WeaponModelAssetSet set = ById(weaponId);
            // ById may return null, and LoadPrefab returns null for a null set, so an unknown id
            // ends at the check below.
            GameObject prefab = LoadPrefab(set);
            if (prefab == null)
            {
                return null;
            }

            // Passing true includes renderers on inactive children in the search.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                if (materials != null && materials.Length > 0)
                {
                    // The cached array is the renderer's own sharedMaterials array, returned to
                    // every caller for this weapon.
                    MaterialCacheByWeapon[weaponId] = materials;
                    Plugin.Log?.LogInfo("[CyviMexModel] '" + weaponId + "' first-person materials resolved from '" +
                        set.ModelAssetName + "': " + string.Join(", ", Array.ConvertAll(
                            materials, m => m != null ? m.name : "(null)")));
                    return materials;
                }
            }

            Plugin.Log?.LogWarning("[CyviMexModel] '" + set.ModelAssetName +
                "' has no renderer with materials; the first-person prop keeps its authoring materials.");
            return null;
        }

        /// <summary>
        /// Clips are cached by asset name across weapons. A failed load is not remembered, so each
        /// call searches again.
        /// </summary>
        internal static AudioClip LoadClip(WeaponModelAssetSet set, string assetName)
        {
            if (set == null || string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }

            if (ClipCache.TryGetValue(assetName, out AudioClip cached) && cached != null)
            {
                return cached;
            }

            AudioClip clip = LoadFromAnyBundle<AudioClip>(assetName, set.BundleName);
            if (clip != null)
            {
                ClipCache[assetName] = clip;
                return clip;
            }

            // The warning is logged only when this class loaded the weapon's bundle itself; its
            // wording depends on NativeWeaponRegistry.BorrowsVanillaShotgunAudio for the catalog
            // entry.
            if (OwnBundleLoaded(set.BundleName))
            {
                string detail = NativeWeaponRegistry.BorrowsVanillaShotgunAudio(WeaponCatalog.ById(set.WeaponId))
                    ? "That sound is silent unless its slot is one the vanilla shotgun fills."
                    : "That sound is silent.";
                Plugin.Log?.LogWarning("[CyviMexModel] Audio '" + assetName + "' could not be loaded from " + set.BundleName + ". " +
                    detail);
            }
            return null;
        }

        /// <summary>
        /// True only for bundles this class loaded from file, not for bundles loaded by anything
        /// else in the process.
        /// </summary>
        private static bool OwnBundleLoaded(string bundleName)
        {
            return !string.IsNullOrWhiteSpace(bundleName) &&
                   OwnBundles.TryGetValue(bundleName, out AssetBundle bundle) &&
                   bundle != null;
        }

        // Searches already-loaded bundles first (scene bundles skipped), then
        // the weapon's own bundle file.
        private static T LoadFromAnyBundle<T>(string assetName, string bundleName) where T : UnityEngine.Object
        {
            // The first loaded bundle in enumeration order that holds the asset wins; streamed
            // scene bundles are skipped because Unity does not load assets from them.
            foreach (AssetBundle loadedBundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loadedBundle == null || loadedBundle.isStreamedSceneAssetBundle)
                {
                    continue;
                }

                T loadedAsset;
                try
                {
                    loadedAsset = loadedBundle.LoadAsset<T>(assetName);
                }
                catch (Exception)
                {
                    // Treat a failing bundle as "asset not here" and keep scanning.
                    continue;
                }

                if (loadedAsset != null)
                {
                    SourceByAsset[assetName] = "already-loaded:" + loadedBundle.name;
                    return loadedAsset;
                }
            }

            // Reached only when no loaded bundle had the asset; on the first call this is what
            // loads the weapon's own bundle file.
            AssetBundle bundle = EnsureBundleLoaded(bundleName);
            T asset = bundle != null ? bundle.LoadAsset<T>(assetName) : null;
            if (asset != null)
            {
                SourceByAsset[assetName] = "LoadFromFile:" + bundle.name;
            }

            return asset;
        }

        /// <summary>
        /// Tries each bundle file at most once, since LoadAttempted records the name before the
        /// file is checked. A missing or failed file therefore returns null on every later call, as
        /// does a bundle loaded here that has since been unloaded.
        /// </summary>
        private static AssetBundle EnsureBundleLoaded(string bundleName)
        {
            if (string.IsNullOrWhiteSpace(bundleName))
            {
                return null;
            }

            if (OwnBundles.TryGetValue(bundleName, out AssetBundle cached) && cached != null)
            {
                return cached;
            }

            // HashSet.Add returns false when the name is already present, meaning an earlier
            // attempt already ran.
            if (!LoadAttempted.Add(bundleName))
            {
                return null;
            }

            // A null directory becomes an empty string, which leaves just the bundle name as a
            // relative path.
            string bundlePath = Path.Combine(BundleDirectory(bundleName) ?? string.Empty, bundleName);
            if (!File.Exists(bundlePath))
            {
                Plugin.Log?.LogWarning("[CyviMexModel] Bundle not found at " + bundlePath + ".");
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Plugin.Log?.LogWarning("[CyviMexModel] Failed to load bundle at " + bundlePath + ".");
                return null;
            }

            // Stored under the requested name, while the log line also shows the bundle's own
            // name, which may differ.
            OwnBundles[bundleName] = bundle;
            Plugin.Log?.LogInfo("[CyviMexModel] Loaded " + bundleName + " (" + bundle.name + ").");
            return bundle;
        }
    }
}
