/*
 * Loads the grenade launcher asset bundle and the prop prefab inside it. From that prefab it
 * builds one runtime material, rebuilt on whichever lit shader the running render pipeline
 * provides, and applies it to props. CreateProjectileVisual pulls the "slug1" child out of the
 * prop to make a small, purely visual projectile mesh. The bundle, prefab and material are cached
 * in static fields after the first successful load. A failed load is retried on the next call
 * because the cache stays null.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class GrenadeLauncherContentAssets
    {
        /// <summary>
        /// GetOrLoadBundle compares this name, case-insensitively, against loaded bundles and also
        /// uses it as the file name next to the plugin assembly.
        /// </summary>
        internal const string BundleFileName = "zenririx-interactions-grenadelauncher-iktargets.animationbundle";
        internal const string BundleInternalName = "zenririx-interactions-grenadelauncher-iktargets.animationbundle";
        internal const string PropPrefabName = "ZENRIRIX_FPSGrenadeLauncherProp";

        private static AssetBundle _bundle;
        private static GameObject _propPrefab;
        private static Material _runtimeMaterial;

        /// <summary>
        /// When the asset is missing from the bundle, _propPrefab stays null, so every later call
        /// reloads it from the bundle and logs the error again.
        /// </summary>
        internal static GameObject LoadPropPrefab()
        {
            if (_propPrefab != null) return _propPrefab;
            AssetBundle bundle = GetOrLoadBundle();
            if (bundle == null) return null;
            _propPrefab = bundle.LoadAsset<GameObject>(PropPrefabName);
            if (_propPrefab == null) BetterArmory.Plugin.Log?.LogError($"[GrenadeLauncher] consumer prop missing from {BundleFileName}.");
            return _propPrefab;
        }

        /// <summary>
        /// The source textures are read from the first Renderer in the prefab, inactive ones
        /// included. If there is no prefab or renderer, the material is still built with no
        /// textures.
        /// </summary>
        internal static Material LoadRuntimeWeaponMaterial()
        {
            if (_runtimeMaterial != null) return _runtimeMaterial;
            GameObject prefab = LoadPropPrefab();
            Renderer renderer = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
            Material source = renderer != null ? renderer.sharedMaterial : null;
            // The shaders are tried in order, HDRP Lit, then URP Lit, then built-in Standard, and
            // the first the running build can find is used.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null)
            {
                BetterArmory.Plugin.Log?.LogError("[GrenadeLauncher] no supported runtime shader was found for the weapon model.");
                return null;
            }

            // HideAndDontSave keeps the material out of the hierarchy and stops scene unloads from
            // destroying it, so the cached reference stays valid.
            _runtimeMaterial = new Material(shader)
            {
                name = "ZENRIRIX_GrenadeLauncher_RuntimeMaterial",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Each map is read under the HDRP name first, then the built-in name, and written
            // under whichever of those names (and URP's _BaseMap for the base colour) the new
            // shader has, so textures carry across pipelines.
            Texture baseMap = GetTexture(source, "_BaseColorMap", "_MainTex");
            Texture normalMap = GetTexture(source, "_NormalMap", "_BumpMap");
            Texture maskMap = GetTexture(source, "_MaskMap", "_MetallicGlossMap");
            SetTexture(_runtimeMaterial, baseMap, "_BaseColorMap", "_BaseMap", "_MainTex");
            SetTexture(_runtimeMaterial, normalMap, "_NormalMap", "_BumpMap");
            SetTexture(_runtimeMaterial, maskMap, "_MaskMap", "_MetallicGlossMap");
            if (normalMap != null) _runtimeMaterial.EnableKeyword("_NORMALMAP");
            // Each property is set only if the chosen shader has it. White base colours leave the
            // base map untinted.
            if (_runtimeMaterial.HasProperty("_BaseColor")) _runtimeMaterial.SetColor("_BaseColor", Color.white);
            if (_runtimeMaterial.HasProperty("_Color")) _runtimeMaterial.SetColor("_Color", Color.white);
            if (_runtimeMaterial.HasProperty("_Metallic")) _runtimeMaterial.SetFloat("_Metallic", 0.35f);
            if (_runtimeMaterial.HasProperty("_Smoothness")) _runtimeMaterial.SetFloat("_Smoothness", 0.42f);
            BetterArmory.Plugin.Log?.LogInfo("[GrenadeLauncher] built runtime material with shader '" + shader.name + "' " +
                "(baseColor=" + (baseMap != null) + ", normal=" + (normalMap != null) + ", mask=" + (maskMap != null) + ").");
            return _runtimeMaterial;
        }

        /// <summary>
        /// Every material slot on every renderer, including inactive children, is replaced with the
        /// one shared runtime material.
        /// </summary>
        internal static void ApplyRuntimeWeaponMaterial(GameObject prop)
        {
            Material runtime = LoadRuntimeWeaponMaterial();
            if (prop == null || runtime == null) return;
            Renderer[] renderers = prop.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                // Renderer.sharedMaterials returns a copy of the array, so the edited array has to
                // be assigned back before the change takes effect.
                Material[] materials = renderers[index].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++) materials[materialIndex] = runtime;
                renderers[index].sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Returns null and logs a warning when the prefab, its "slug1" child or the parent is
        /// missing. Spawn then falls back to a primitive capsule.
        /// </summary>
        internal static GameObject CreateProjectileVisual(Transform parent)
        {
            GameObject prop = LoadPropPrefab();
            Transform slug = prop != null ? FindChild(prop.transform, "slug1") : null;
            if (slug == null || parent == null)
            {
                BetterArmory.Plugin.Log?.LogWarning("[GrenadeLauncher] authored slug1 projectile visual is unavailable.");
                return null;
            }
            GameObject visual = UnityEngine.Object.Instantiate(slug.gameObject, parent, false);
            visual.name = "ZENRIRIX_GrenadeProjectileVisual";
            visual.SetActive(true);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            visual.transform.localScale = Vector3.one;
            ApplyRuntimeWeaponMaterial(visual);
            // The mesh gets the parent's layer so it renders and is culled like the projectile
            // object.
            SetLayerRecursive(visual.transform, parent.gameObject.layer);
            // Colliders, rigidbodies and the animator are removed, so the visual neither collides
            // nor moves on its own. Only the parent's physics drives it. Destroy is deferred until
            // the end of the frame.
            Collider[] colliders = visual.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++) UnityEngine.Object.Destroy(colliders[index]);
            Rigidbody[] bodies = visual.GetComponentsInChildren<Rigidbody>(true);
            for (int index = 0; index < bodies.Length; index++) UnityEngine.Object.Destroy(bodies[index]);
            Animator animator = visual.GetComponent<Animator>();
            if (animator != null) UnityEngine.Object.Destroy(animator);
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
                // The visual is scaled so its longest side becomes 0.16 units. For example, a
                // largest extent of 0.8 gives a factor of 0.2, so 0.8 × 0.2 = 0.16. A degenerate
                // bounds size of 0.0001 or less skips the scaling.
                float maxSize = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
                if (maxSize > 0.0001f) visual.transform.localScale *= 0.16f / maxSize;
                // The bounds are measured again after scaling, and the visual is shifted so their
                // centre sits on the parent position. This centres a mesh whose pivot is
                // off-centre.
                bounds = renderers[0].bounds;
                for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
                visual.transform.position += parent.position - bounds.center;
            }
            return visual;
        }

        /// <summary>
        /// Loaded bundles are searched first because Unity refuses to load a bundle that is already
        /// loaded. That lets this code reuse a copy loaded elsewhere.
        /// </summary>
        private static AssetBundle GetOrLoadBundle()
        {
            if (_bundle != null) return _bundle;
            AssetBundle[] allBundles = System.Linq.Enumerable.ToArray(AssetBundle.GetAllLoadedAssetBundles());
            for (int index = 0; index < allBundles.Length; index++)
            {
                AssetBundle bundle = allBundles[index];
                if (bundle != null && string.Equals(bundle.name, BundleFileName, StringComparison.OrdinalIgnoreCase))
                {
                    _bundle = bundle;
                    return _bundle;
                }
            }
            // Otherwise the bundle file is expected in the same folder as this plugin's assembly.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, BundleFileName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                BetterArmory.Plugin.Log?.LogError("[GrenadeLauncher] consumer bundle missing: " + path);
                return null;
            }
            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null) BetterArmory.Plugin.Log?.LogError("[GrenadeLauncher] failed to load consumer bundle: " + path);
            return _bundle;
        }

        /// <summary>
        /// Returns the first non-null texture among the property names, in the order given, or
        /// null.
        /// </summary>
        private static Texture GetTexture(Material material, params string[] names)
        {
            if (material == null) return null;
            for (int index = 0; index < names.Length; index++)
            {
                string name = names[index];
                if (!material.HasProperty(name)) continue;
                Texture texture = material.GetTexture(name);
                if (texture != null) return texture;
            }
            return null;
        }

        /// <summary>
        /// Unlike GetTexture, this writes the texture to every listed property the material has,
        /// not just the first.
        /// </summary>
        private static void SetTexture(Material material, Texture texture, params string[] names)
        {
            if (material == null || texture == null) return;
            for (int index = 0; index < names.Length; index++)
            {
                string name = names[index];
                if (material.HasProperty(name)) material.SetTexture(name, texture);
            }
        }

        /// <summary>
        /// A depth-first, case-insensitive search that checks the root itself first and returns the
        /// first match found.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int index = 0; index < root.childCount; index++)
            {
                Transform found = FindChild(root.GetChild(index), name);
                if (found != null) return found;
            }
            return null;
        }

        private static void SetLayerRecursive(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int index = 0; index < root.childCount; index++) SetLayerRecursive(root.GetChild(index), layer);
        }
    }
}
