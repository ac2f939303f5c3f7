/*
 * Loads the molotov's props, world pickup and animation clips out of a content bundle, lazily and
 * with caching in static fields. An optional JSON manifest next to the plugin DLL is read once. It
 * can rename the bundle file, give the bundle's internal name and describe a lighter prop.
 * GetOrLoadBundle first reuses a matching bundle that is already loaded, and only then loads the
 * file from disk. While nothing is found it searches again at most every five seconds. Load
 * remembers which bundle instance each asset was looked up in, so a missing asset is queried and
 * warned about only once per bundle; sounds come from FireAudioAssets instead.
 */
using System;
using System.IO;
using BepInEx.Logging;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Loads the molotov's props, world pickup and animation clips out of the plugin's own content bundle, located through the
    /// optional manifest next to the DLL.
    /// </summary>
    internal static class MolotovContentAssets
    {
        /// <summary>
        /// Default file name, used when the manifest gives no body.bundleFileName; it is also
        /// compared against the names of bundles already loaded.
        /// </summary>
        internal const string BundleFileName = "ba-molotov-throw.animationbundle";
        internal const string ManifestFileName = "ba-molotov-livebody.manifest.json";
        internal const string InteractionId = "zenririx.molotov.throw";
        internal const string PropPrefabName = "ZENRIRIX_Molotov_Prop";
        internal const string LighterPrefabName = "ZENRIRIX_Lighter_Prop";
        internal const string WorldPrefabName = "BA_Molotov_World";
        internal const string DefaultLighterAttachBone = "hand.L";

        private const string LogPrefix = "[Molotov] ";
        /// <summary>
        /// Minimum gap, in unscaled seconds, between bundle searches while none is found; a failed
        /// search at t=10 makes every call before t=15 return null without touching loaded bundles
        /// or disk.
        /// </summary>
        private const float BundleRetrySeconds = 5.0f;

        // All sounds are the weapon bundle's (FireAudioAssets); this bundle ships the props, the animation clips and the world pickup.
        private static AssetBundle _bundle;
        /// <summary>
        /// Starts at 0, so the first GetOrLoadBundle call always searches.
        /// </summary>
        private static float _nextBundleSearchAt;
        /// <summary>
        /// Never reset here, so only the first bundle failure reason is logged.
        /// </summary>
        private static bool _bundleMissingLogged;
        /// <summary>
        /// Set before the file is read, so a missing or broken manifest is not retried and
        /// _manifest stays null.
        /// </summary>
        private static bool _manifestRead;
        private static ManifestFile _manifest;
        /// <summary>
        /// Each slot memoises one asset; see AssetSlot and Load.
        /// </summary>
        private static AssetSlot<GameObject> _propPrefab;
        private static AssetSlot<GameObject> _lighterPrefab;
        private static AssetSlot<GameObject> _worldPrefab;

        internal static GameObject LoadPropPrefab()
        {
            return Load<GameObject>(ref _propPrefab, PropPrefabName);
        }

        internal static GameObject LoadLighterPrefab()
        {
            // The asset name can be overridden by the manifest's lighterProp.prefabName.
            return Load<GameObject>(ref _lighterPrefab, ResolveLighterPrefabName());
        }

        internal static GameObject LoadWorldPrefab()
        {
            return Load<GameObject>(ref _worldPrefab, WorldPrefabName);
        }

        internal static AudioClip LoadLighterSound()
        {
            return FireAudioAssets.Get("molotov_lighter");
        }

        internal static AudioClip LoadIgniteSound()
        {
            return FireAudioAssets.Get("molotov_rag_ignite");
        }

        internal static AudioClip LoadThrowSound()
        {
            return FireAudioAssets.Get("molotov_throw");
        }

        internal static AudioClip LoadShatterSound()
        {
            return FireAudioAssets.Get("molotov_shatter");
        }

        /// <summary>The named clip out of the content bundle, or null when the bundle or the clip is missing. Callers handle null as a
        /// soft failure (the throw falls back to the vanilla animation).</summary>
        internal static AnimationClip LoadAnimationClip(string clipName)
        {
            // An empty clip name returns null without searching for the bundle at all.
            AssetBundle bundle = string.IsNullOrEmpty(clipName) ? null : GetOrLoadBundle();
            if (bundle == null) return null;
            try
            {
                return bundle.LoadAsset<AnimationClip>(clipName);
            }
            catch (Exception error)
            {
                // The LogGate key includes the clip name, so each failing clip warns once within
                // the session scope rather than on every call.
                if (LogGate.Once("BetterArmory.Molotov.clip:" + clipName, LogScope.Session))
                    Plugin.Log?.LogWarning("[BetterArmory.Molotov] loading animation clip '" + clipName + "' from bundle '" + bundle.name + "' threw: " + error.Message + "; the throw falls back to the vanilla throw; check the bundle " + BundleFileName + ".");
                return null;
            }
        }

        /// <summary>Instantiates the packaged world visual under the parent. Returns null when the prefab or the parent is missing.
        /// Colliders, rigidbodies and audio sources are stripped; the copy takes the parent's layer.</summary>
        internal static GameObject CreateWorldVisual(Transform parent)
        {
            GameObject prefab = LoadWorldPrefab();
            if (prefab == null || parent == null) return null;

            // worldPositionStays is false, so the prefab's own local position, rotation and scale
            // are kept relative to the parent.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = "ZENRIRIX_MolotovVisual";
            instance.SetActive(true);
            // Colliders and rigidbodies go through DestroyImmediate, so the copy neither collides
            // nor simulates even during the current frame; audio sources use the deferred Destroy.
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            foreach (AudioSource audio in instance.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.Destroy(audio);
            }
            // Every descendant takes the parent's layer, not only the root.
            SetLayerRecursive(instance.transform, parent.gameObject.layer);
            return instance;
        }

        /// <summary>
        /// Immutable copy of the manifest's lighter block, with the prefab name and attach bone
        /// already resolved to their defaults when empty.
        /// </summary>
        internal readonly struct LighterSpec
        {
            internal readonly string PrefabName;
            internal readonly string AttachBone;
            internal readonly Vector3 LocalPosition;
            internal readonly Vector3 LocalEulerAngles;
            internal readonly float LocalScale;

            internal LighterSpec(string prefabName, string attachBone, Vector3 localPosition, Vector3 localEulerAngles, float localScale)
            {
                PrefabName = prefabName;
                AttachBone = attachBone;
                LocalPosition = localPosition;
                LocalEulerAngles = localEulerAngles;
                LocalScale = localScale;
            }
        }

        /// <summary>The manifest's lighter-prop block, for wiring a lighter prop instance onto the live rig's bone. False when the
        /// manifest has no enabled lighter prop.</summary>
        internal static bool TryGetLighterSpec(out LighterSpec spec)
        {
            ManifestFile manifest = ReadManifest();
            ManifestLighterProp lighter = manifest != null ? manifest.lighterProp : null;
            if (lighter == null || !lighter.enabled)
            {
                spec = default(LighterSpec);
                return false;
            }
            spec = new LighterSpec(
                ResolveLighterPrefabName(),
                string.IsNullOrEmpty(lighter.attachBone) ? DefaultLighterAttachBone : lighter.attachBone,
                lighter.localPosition,
                lighter.localEulerAngles,
                lighter.localScale);
            return true;
        }

        /// <summary>
        /// Returns the cached asset if present; otherwise it needs a bundle. SearchedIn holds the
        /// bundle instance last searched, so a missing asset is not queried again on every call,
        /// while a newly loaded bundle instance triggers a fresh lookup. Warned keeps the warning
        /// to one per slot, and the exception path sets it so the not-found warning is not added on
        /// top.
        /// </summary>
        private static T Load<T>(ref AssetSlot<T> slot, string assetName) where T : UnityEngine.Object
        {
            if (slot.Asset != null) return slot.Asset;
            AssetBundle bundle = GetOrLoadBundle();
            if (bundle == null) return null;
            // ReferenceEquals compares object identity, bypassing Unity's overloaded equality.
            if (ReferenceEquals(slot.SearchedIn, bundle)) return null;

            slot.SearchedIn = bundle;
            try
            {
                slot.Asset = bundle.LoadAsset<T>(assetName);
            }
            catch (Exception error)
            {
                slot.Asset = null;
                Plugin.Log?.LogWarning(LogPrefix + "loading '" + assetName + "' threw: " + error.Message);
                slot.Warned = true;
            }
            if (slot.Asset == null && !slot.Warned)
            {
                slot.Warned = true;
                Plugin.Log?.LogWarning(LogPrefix + "bundle '" + bundle.name + "' has no " + typeof(T).Name + " '" + assetName + "'; the molotov uses its fallback for it.");
            }
            return slot.Asset;
        }

        private static AssetBundle GetOrLoadBundle()
        {
            // Unity's == treats an unloaded bundle as null, so that case also leads to a new
            // search.
            if (_bundle != null) return _bundle;
            if (Time.unscaledTime < _nextBundleSearchAt) return null;
            // The next search time is set before searching; on failure this throttles retries, and
            // on success _bundle short-circuits later calls anyway.
            _nextBundleSearchAt = Time.unscaledTime + BundleRetrySeconds;

            ManifestFile manifest = ReadManifest();
            string expectedBundle = manifest != null ? manifest.bundleInternalName : null;
            string fileName = manifest != null && manifest.body != null && !string.IsNullOrEmpty(manifest.body.bundleFileName)
                ? manifest.body.bundleFileName
                : BundleFileName;
            try
            {
                // An already loaded bundle is preferred, since Unity will not load the same bundle
                // file a second time. A candidate matches by the manifest's internal name, by the
                // file name, or by containing the world prefab at all.
                foreach (AssetBundle candidate in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (candidate == null) continue;
                    // An empty expectedBundle skips the internal-name test; all name tests ignore
                    // case.
                    if ((!string.IsNullOrEmpty(expectedBundle) && string.Equals(candidate.name, expectedBundle, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(candidate.name, fileName, StringComparison.OrdinalIgnoreCase) ||
                        candidate.Contains(WorldPrefabName))
                    {
                        _bundle = candidate;
                        return _bundle;
                    }
                }
                string path = Path.Combine(PluginDirectory(), fileName);
                if (!File.Exists(path))
                {
                    WarnBundleMissingOnce("not found: " + path);
                    return null;
                }
                // LoadFromFile signals failure with null here; the warning is logged once and the
                // throttle stays in place for the next attempt.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    WarnBundleMissingOnce("failed to load: " + path);
                }
                return _bundle;
            }
            catch (Exception error)
            {
                _bundle = null;
                WarnBundleMissingOnce("load threw: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses the manifest on first use; every later call returns the cached result, including
        /// null.
        /// </summary>
        private static ManifestFile ReadManifest()
        {
            if (_manifestRead) return _manifest;
            _manifestRead = true;

            string path = Path.Combine(PluginDirectory(), ManifestFileName);
            try
            {
                if (!File.Exists(path))
                {
                    Plugin.Log?.LogWarning(LogPrefix + "throw manifest not found: " + path + "; default bundle name in use, no lighter.");
                    return null;
                }
                // JsonUtility only overwrites fields present in the JSON, so absent keys keep the
                // initialisers of the manifest classes.
                _manifest = JsonUtility.FromJson<ManifestFile>(File.ReadAllText(path));
                if (_manifest == null)
                {
                    Plugin.Log?.LogWarning(LogPrefix + "throw manifest is empty: " + path);
                }
                return _manifest;
            }
            catch (Exception error)
            {
                _manifest = null;
                Plugin.Log?.LogWarning(LogPrefix + "throw manifest unreadable: " + path + " (" + error.Message + ")");
                return null;
            }
        }

        private static void WarnBundleMissingOnce(string detail)
        {
            if (_bundleMissingLogged) return;
            _bundleMissingLogged = true;
            Plugin.Log?.LogWarning(LogPrefix + "content bundle " + detail + "; the molotov uses the fallback bottle.");
        }

        private static string PluginDirectory()
        {
            return Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
        }

        /// <summary>
        /// A non-empty manifest prefabName wins even when the lighter block is disabled.
        /// </summary>
        private static string ResolveLighterPrefabName()
        {
            ManifestFile manifest = ReadManifest();
            if (manifest == null || manifest.lighterProp == null || string.IsNullOrEmpty(manifest.lighterProp.prefabName))
            {
                return LighterPrefabName;
            }
            return manifest.lighterProp.prefabName;
        }

        private static void SetLayerRecursive(Transform root, int layer)
        {
            if (root == null) return;
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayerRecursive(root.GetChild(i), layer);
            }
        }

        /// <summary>
        /// Public fields named after the JSON keys, as JsonUtility requires.
        /// </summary>
        [Serializable]
        private sealed class ManifestFile
        {
            public string bundleInternalName = string.Empty;
            public ManifestLighterProp lighterProp = new ManifestLighterProp();
            public ManifestBody body = new ManifestBody();
        }

        [Serializable]
        private sealed class ManifestLighterProp
        {
            public bool enabled;
            public string prefabName = string.Empty;
            public string attachBone = string.Empty;
            public Vector3 localPosition = Vector3.zero;
            public Vector3 localEulerAngles = Vector3.zero;
            public float localScale = 1f;
        }

        [Serializable]
        private sealed class ManifestBody
        {
            public string bundleFileName = string.Empty;
        }

        /// <summary>
        /// A mutable struct held in static fields and always passed by ref, so Load's updates land
        /// in the field itself.
        /// </summary>
        private struct AssetSlot<T> where T : UnityEngine.Object
        {
            internal T Asset;
            internal AssetBundle SearchedIn;
            internal bool Warned;
        }
    }
}
