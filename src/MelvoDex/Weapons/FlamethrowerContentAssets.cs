/*
 * Supplies the flamethrower's visuals: a prop prefab from an asset bundle, a runtime material
 * rebuilt for whichever lit shader is available, and a flame stream parented under a muzzle.
 * LoadPropPrefab feeds LoadRuntimeWeaponMaterial, which copies textures from the material of the
 * first renderer found in the prop onto a new material. ApplyRuntimeWeaponMaterial then pushes
 * that material onto a prop's renderers. CreateStreamObject first lets ResolveVanillaAssets scan
 * loaded particle systems for a named flame hierarchy to clone, and otherwise builds a fallback
 * particle system in code. Results are cached in static fields shared by every caller.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using GameObject = UnityEngine.GameObject;
using Object = UnityEngine.Object;
using Resources = UnityEngine.Resources;
using Shader = UnityEngine.Shader;
using Texture = UnityEngine.Texture;

namespace MelvoDex.Weapons
{
    internal static class FlamethrowerContentAssets
    {
        internal const string BundleFileName = "zenririx-interactions-flamethrower-iktargets.animationbundle";
        internal const string BundleInternalName = "zenririx-interactions-flamethrower-iktargets.animationbundle";
        internal const string PropPrefabName = "ZENRIRIX_FPSFlamethrowerProp";
        internal const string MuzzleName = "ZENRIRIX_FlamethrowerMuzzle";
        /// <summary>
        /// Each cache is filled only on success, so a null field means the next call searches
        /// again. Only the particle search is throttled, to once every two seconds of unscaled
        /// time.
        /// </summary>
        private static AssetBundle _bundle;
        private static GameObject _propPrefab;
        private static Material _runtimeWeaponMaterial;
        private static GameObject _vanillaStreamPrefab;
        private static float _nextVanillaAssetSearchTime;
        private static bool _missingParticleLogged;

        internal static GameObject LoadPropPrefab()
        {
            if (_propPrefab != null)
            {
                return _propPrefab;
            }

            // There is no backoff here: while the bundle or prefab is missing, every call searches
            // again and logs another error.
            AssetBundle bundle = GetOrLoadBundle();
            if (bundle == null)
            {
                return null;
            }

            _propPrefab = bundle.LoadAsset<GameObject>(PropPrefabName);
            if (_propPrefab == null)
            {
                BetterArmory.Plugin.Log?.LogError("[Flamethrower] consumer prop missing from " + BundleInternalName + ".");
            }

            return _propPrefab;
        }

        internal static Material LoadRuntimeWeaponMaterial()
        {
            if (_runtimeWeaponMaterial != null)
            {
                return _runtimeWeaponMaterial;
            }

            // A missing prefab, renderer or material leaves sourceMaterial null. The material is
            // still built, just with no textures copied.
            GameObject sourcePrefab = LoadPropPrefab();
            Renderer sourceRenderer = sourcePrefab != null ? sourcePrefab.GetComponentInChildren<Renderer>(true) : null;
            Material sourceMaterial = sourceRenderer != null ? sourceRenderer.sharedMaterial : null;
            // The first of these shaders that can be found wins, and that choice decides which
            // property names the texture and colour writes below can reach.
            Shader shader = Shader.Find("HDRP/Lit")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Standard");

            if (shader == null)
            {
                BetterArmory.Plugin.Log?.LogError("[Flamethrower] no supported runtime shader was found for the weapon model.");
                // Returning before anything is cached means a later call retries the shader
                // lookup.
                return null;
            }

            // HideAndDontSave keeps the material out of the hierarchy, out of scene saves and out
            // of unused-asset unloading, so one instance lives for the session.
            _runtimeWeaponMaterial = new Material(shader)
            {
                name = "ZENRIRIX_Flamethrower_RuntimeMaterial",
                hideFlags = HideFlags.HideAndDontSave,
            };

            // Each texture is read under its HDRP name first and its built-in name second.
            // SetTexture then writes it to whichever names the chosen shader has (URP's _BaseMap
            // too for the base colour), so textures carry across pipelines.
            Texture baseColor = GetTexture(sourceMaterial, "_BaseColorMap", "_MainTex");
            Texture normalMap = GetTexture(sourceMaterial, "_NormalMap", "_BumpMap");
            Texture mask = GetTexture(sourceMaterial, "_MaskMap", "_MetallicGlossMap");

            // The base texture goes to all three names because the lit shaders read it from
            // different ones. Names the chosen shader lacks are skipped by SetTexture.
            SetTexture(_runtimeWeaponMaterial, baseColor, "_BaseColorMap", "_BaseMap", "_MainTex");
            SetTexture(_runtimeWeaponMaterial, normalMap, "_NormalMap", "_BumpMap");
            SetTexture(_runtimeWeaponMaterial, mask, "_MaskMap", "_MetallicGlossMap");

            // The keyword is enabled only when a normal texture was actually copied.
            if (normalMap != null)
            {
                _runtimeWeaponMaterial.EnableKeyword("_NORMALMAP");
            }

            // Each property is set only when the chosen shader has it, because the tint and
            // surface names differ between shaders. White tints leave the copied base texture's
            // colours unchanged.
            if (_runtimeWeaponMaterial.HasProperty("_BaseColor"))
            {
                _runtimeWeaponMaterial.SetColor("_BaseColor", UnityEngine.Color.white);
            }

            if (_runtimeWeaponMaterial.HasProperty("_Color"))
            {
                _runtimeWeaponMaterial.SetColor("_Color", UnityEngine.Color.white);
            }

            if (_runtimeWeaponMaterial.HasProperty("_Metallic"))
            {
                _runtimeWeaponMaterial.SetFloat("_Metallic", 0.2f);
            }

            if (_runtimeWeaponMaterial.HasProperty("_Smoothness"))
            {
                _runtimeWeaponMaterial.SetFloat("_Smoothness", 0.35f);
            }

            BetterArmory.Plugin.Log?.LogInfo("[Flamethrower] built runtime weapon material with shader '" + shader.name + "' (baseColor=" + (baseColor != null) + ", normal=" + (normalMap != null) + ", mask=" + (mask != null) + ").");
            return _runtimeWeaponMaterial;
        }

        internal static void ApplyRuntimeWeaponMaterial(GameObject prop)
        {
            // The material is built before the prop check, so even a call with a null prop
            // triggers the one-time build.
            Material runtimeMaterial = LoadRuntimeWeaponMaterial();
            if (prop == null || runtimeMaterial == null)
            {
                return;
            }

            // Passing true includes inactive children. Every renderer gets the same shared
            // instance, so a later edit to it shows on all of them.
            Renderer[] renderers = prop.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sharedMaterial = runtimeMaterial;
            }
        }

        /// <summary>
        /// Returns the first non-null texture among the names the material has. For example, a
        /// material whose _BaseColorMap is empty but whose _MainTex is set yields the _MainTex
        /// texture.
        /// </summary>
        private static Texture GetTexture(Material material, params string[] names)
        {
            if (material == null)
            {
                return null;
            }

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (material.HasProperty(name))
                {
                    Texture texture = material.GetTexture(name);
                    if (texture != null)
                    {
                        return texture;
                    }
                }
            }

            return null;
        }

        private static void SetTexture(Material material, Texture texture, params string[] names)
        {
            if (material == null || texture == null)
            {
                return;
            }

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (material.HasProperty(name))
                {
                    material.SetTexture(name, texture);
                }
            }
        }

        internal static GameObject CreateStreamObject(UnityEngine.Transform muzzle)
        {
            if (muzzle == null)
            {
                return null;
            }

            // The particle search runs before a source is chosen, so once the named particle
            // object is loaded, later streams clone it instead of building the fallback.
            ResolveVanillaAssets();

            GameObject stream;
            if (_vanillaStreamPrefab != null)
            {
                // With false, the clone's stored transform values are kept as local values under
                // the muzzle. The local pose is then reset below for both branches.
                stream = UnityEngine.Object.Instantiate(_vanillaStreamPrefab, muzzle, false);
                stream.name = "ZENRIRIX_RadMechBlueFlamethrowerParticle";
            }
            else
            {
                stream = CreateBlueFallback(muzzle);
            }

            stream.transform.localPosition = UnityEngine.Vector3.zero;
            stream.transform.localRotation = UnityEngine.Quaternion.identity;
            // Streams are returned inactive, so the caller decides when they appear.
            stream.SetActive(false);
            return stream;
        }

        private static AssetBundle GetOrLoadBundle()
        {
            if (_bundle != null)
            {
                return _bundle;
            }

            // A bundle already loaded under the internal name is reused, since Unity refuses to
            // load a second copy of the same bundle.
            AssetBundle[] assetBundles = System.Linq.Enumerable.ToArray(AssetBundle.GetAllLoadedAssetBundles());
            for (int i = 0; i < assetBundles.Length; i++)
            {
                AssetBundle candidate = assetBundles[i];
                if (candidate != null && string.Equals(candidate.name, BundleInternalName, System.StringComparison.OrdinalIgnoreCase))
                {
                    _bundle = candidate;
                    return _bundle;
                }
            }

            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Without a directory the path stays null, and the error below logs an empty path.
            string path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, BundleFileName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                BetterArmory.Plugin.Log?.LogError("[Flamethrower] consumer bundle missing: " + path);
                return null;
            }

            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null)
            {
                BetterArmory.Plugin.Log?.LogError("[Flamethrower] failed to load consumer bundle: " + path);
            }

            return _bundle;
        }

        private static void ResolveVanillaAssets()
        {
            if (_vanillaStreamPrefab != null)
            {
                return;
            }

            // The scan is throttled because FindObjectsOfTypeAll returns every particle system,
            // including ones on inactive objects and assets that are not in a scene.
            if (UnityEngine.Time.unscaledTime < _nextVanillaAssetSearchTime)
            {
                return;
            }

            _nextVanillaAssetSearchTime = UnityEngine.Time.unscaledTime + 2f;

            if (_vanillaStreamPrefab == null)
            {
                UnityEngine.ParticleSystem[] systems = Resources.FindObjectsOfTypeAll<UnityEngine.ParticleSystem>();
                UnityEngine.ParticleSystem stream = null;
                for (int i = 0; i < systems.Length; i++)
                {
                    UnityEngine.ParticleSystem system = systems[i];
                    if (system == null || !string.Equals(system.name, "FlamethrowerParticle", System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Prefer the authored parent containing the full FlamethrowerParticle__* hierarchy.
                    stream = system;
                    // Each name match replaces the previous pick, and the loop stops at the first
                    // match whose hierarchy holds more than one ParticleSystem; the count includes
                    // the system itself. A lone match followed by one with three systems picks the
                    // second. If no match has children, the last match is kept.
                    if (system.GetComponentsInChildren<UnityEngine.ParticleSystem>(true).Length > 1)
                    {
                        break;
                    }
                }

                if (stream != null)
                {
                    _vanillaStreamPrefab = stream.gameObject;
                    BetterArmory.Plugin.Log?.LogInfo("[Flamethrower] resolved vanilla RadMech FlamethrowerParticle hierarchy (children=" + stream.GetComponentsInChildren<UnityEngine.ParticleSystem>(true).Length + ").");
                }
                else if (!_missingParticleLogged)
                {
                    _missingParticleLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning("[Flamethrower] vanilla RadMech FlamethrowerParticle is not loaded yet; using a blue fallback and retrying.");
                }
            }
        }

        private static GameObject CreateBlueFallback(UnityEngine.Transform muzzle)
        {
            GameObject stream = new GameObject("ZENRIRIX_BlueFlameFallback");
            stream.transform.SetParent(muzzle, false);

            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which the GetComponent
            // call below relies on. The module structs write straight through to the system, so
            // setting their fields needs no reassignment.
            UnityEngine.ParticleSystem system = stream.AddComponent<UnityEngine.ParticleSystem>();
            UnityEngine.ParticleSystem.MainModule main = system.main;
            main.loop = true;
            // Each MinMaxCurve pair gives every particle a random value between the two bounds,
            // and the gradient pair gives it a colour between the two colours.
            main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.18f, 0.35f);
            main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(8f, 14f);
            main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(
                new UnityEngine.Color(0.18f, 0.55f, 1f, 0.90f),
                new UnityEngine.Color(0.62f, 0.90f, 1f, 0.55f));

            UnityEngine.ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 110f;

            UnityEngine.ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = UnityEngine.ParticleSystemShapeType.Cone;
            shape.angle = 5f;
            shape.radius = 0.05f;

            UnityEngine.ParticleSystemRenderer renderer = stream.GetComponent<UnityEngine.ParticleSystemRenderer>();
            // If neither shader is found, the renderer keeps its default material. Each fallback
            // builds its own new material rather than sharing a cached one.
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader != null)
            {
                Material material = new Material(shader)
                {
                    name = "ZENRIRIX_BlueFlameMaterial_Fallback",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", new UnityEngine.Color(0.2f, 0.6f, 1f, 0.75f));
                }
                renderer.sharedMaterial = material;
            }

            return stream;
        }
    }
}
