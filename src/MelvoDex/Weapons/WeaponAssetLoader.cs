/*
 * Loads weapon art at runtime: meshes read through ZENRIRIXMeshFile, lit materials filled with
 * albedo and normal PNGs, and inventory icon sprites from the WeaponAssets folder beside the
 * plugin assembly. Each loader catches its own exceptions, logs a warning and returns null, so
 * callers treat null as the signal to fall back. Texture loading looks in packaged content before
 * the loose file. Icon loads are cached per id, misses included. Created textures, materials and
 * sprites are flagged HideAndDontSave, so they are not saved with a scene or shown in the
 * hierarchy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class WeaponAssetLoader
    {
        /// <summary>
        /// Keyed by weapon id and holding null entries for misses; nothing in this class removes
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();

        // The WeaponAssets folder beside the plugin assembly.
        internal static string AssetDirectory()
        {
            try
            {
                // An empty assembly location yields null rather than a path relative to the
                // working directory.
                string pluginLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return string.IsNullOrEmpty(pluginLocation) ? null : Path.Combine(pluginLocation, "WeaponAssets");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] Could not resolve WeaponAssets directory: {ex.Message}");
                return null;
            }
        }

        internal static Mesh LoadMesh(string path, string label)
        {
            try
            {
                Mesh mesh;
                // The mesh's asset name is the label with its spaces stripped.
                ZENRIRIXMeshFileStatus status = ZENRIRIXMeshFile.TryRead(
                    path, $"ZENRIRIX_{SafeAssetName(label)}", label, out mesh);

                // Only Missing and BadMagic are rejected here; every other status goes on to the
                // success log.
                if (status == ZENRIRIXMeshFileStatus.Missing)
                {
                    Plugin.Log?.LogWarning($"[CyviMexs] {label} mesh missing: {path ?? "<null>"}");
                    return null;
                }

                if (status == ZENRIRIXMeshFileStatus.BadMagic)
                {
                    Plugin.Log?.LogWarning($"[CyviMexs] {label} mesh has an invalid magic value.");
                    return null;
                }

                // The triangle count treats submesh 0 as a triangle list: its index count divided
                // by three.
                Plugin.Log?.LogInfo($"[CyviMexs] {label} mesh loaded: {mesh.vertexCount} verts, {mesh.GetIndexCount(0) / 3} tris.");
                return mesh;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] {label} mesh failed to load: {ex.Message}");
                return null;
            }
        }

        // Lit material with base colour + normal maps from the weapon's own
        // texture set (<prefix>_albedo.png / <prefix>_normal.png). Shader fallback chain
        // HDRP → URP → Standard.
        internal static Material BuildMaterial(string directory, string filePrefix, string label)
        {
            try
            {
                // Shader.Find returns null for a shader that is absent, so each name is tried in
                // turn and the first one found is used.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                if (shader == null)
                {
                    Plugin.Log?.LogWarning($"[CyviMexs] No usable shader for {label} material.");
                    return null;
                }

                // HideAndDontSave keeps the runtime material out of scene saving and the
                // hierarchy.
                Material material = new Material(shader)
                {
                    name = $"ZENRIRIX_{SafeAssetName(label)}_Mat",
                    hideFlags = HideFlags.HideAndDontSave
                };

                // Without a directory or prefix the material is still returned, untextured, with
                // the fixed surface values below.
                if (!string.IsNullOrWhiteSpace(directory) && !string.IsNullOrWhiteSpace(filePrefix))
                {
                    // Albedo loads as sRGB (linear false) and the normal map as linear data, since
                    // colour-space conversion would distort the stored normal vectors.
                    Texture2D albedo = LoadPng(Path.Combine(directory, filePrefix + "_albedo.png"), false);
                    Texture2D normal = LoadPng(Path.Combine(directory, filePrefix + "_normal.png"), true);

                    if (albedo != null)
                    {
                        // Each pipeline names the colour map differently (_BaseColorMap in HDRP
                        // Lit, _BaseMap in URP Lit, _MainTex in Standard), so every one the chosen
                        // shader has is set.
                        if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", albedo);
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", albedo);
                        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
                    }
                    if (normal != null)
                    {
                        // _NormalMap is the HDRP slot and _BumpMap the URP and Standard slot; the
                        // _NORMALMAP keyword switches the shader to the variant that samples it.
                        if (material.HasProperty("_NormalMap"))
                        {
                            material.SetTexture("_NormalMap", normal);
                            material.EnableKeyword("_NORMALMAP");
                        }
                        if (material.HasProperty("_BumpMap"))
                        {
                            material.SetTexture("_BumpMap", normal);
                            material.EnableKeyword("_NORMALMAP");
                        }
                    }
                }

                // Fixed surface values, applied whether or not any texture was found.
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.35f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.2f);

                return material;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] {label} material failed to build: {ex.Message}");
                return null;
            }
        }

        internal static Texture2D LoadPng(string path, bool linear)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                // Packaged content first, so the file on disk can never hide a correct texture.
                Texture2D packaged = WeaponTextureAssets.Load(Path.GetFileName(path));
                if (packaged != null)
                {
                    return packaged;
                }

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    Plugin.Log?.LogWarning($"[CyviMexs] texture missing: {path ?? "<null>"}");
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG, keeping
                // the mip chain and the requested colour space.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                texture.hideFlags = HideFlags.HideAndDontSave;
                // The second argument makes the texture non-readable after upload, which frees its
                // CPU copy; on a failed decode the texture is destroyed instead of being returned
                // blank.
                if (!texture.LoadImage(bytes, true))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                return texture;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] texture failed to load ({path ?? "<null>"}): {ex.Message}");
                return null;
            }
        }

        // 2D inventory-slot art from WeaponAssets/Icons/<id>.png. Cached per
        // weapon; null when the PNG is absent so the caller's fallback handles it.
        internal static Sprite LoadIconSprite(string id)
        {
            // Blank ids return null without touching the cache.
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            Sprite cached;
            // A cached null also returns here, so a missing or broken icon is not retried.
            if (IconCache.TryGetValue(id, out cached))
            {
                return cached;
            }

            Sprite sprite = null;
            try
            {
                string directory = AssetDirectory();
                string iconPath = string.IsNullOrWhiteSpace(directory)
                    ? null
                    : Path.Combine(directory, "Icons", id + ".png");

                // A missing file leaves sprite null, and that null is cached below just like a
                // loaded icon.
                if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
                {
                    byte[] bytes = File.ReadAllBytes(iconPath);
                    // The throw icons (grenade, molotov) and the swap icon have thin strokes that
                    // reach out of their own bounds; the mip chain would blend them into the
                    // transparent surroundings, so they render from one level with point sampling.
                    bool pointSampled = id == "grenade" || id == "molotov" || id == "swap";
                    // Point-sampled icons get no mip chain (the fourth argument), so they always
                    // draw from the full-resolution image.
                    Texture2D texture = new Texture2D(
                        2, 2, TextureFormat.RGBA32, !pointSampled, false)
                    {
                        name = $"ZENRIRIX_{SafeAssetName(id)}_Icon",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = pointSampled ? FilterMode.Point : FilterMode.Bilinear,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    if (texture.LoadImage(bytes, true))
                    {
                        // 100 px/unit mirrors Unity's builtin sprite convention.
                        sprite = Sprite.Create(
                            texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        if (sprite != null)
                        {
                            sprite.name = $"ZENRIRIX_{SafeAssetName(id)}_IconSprite";
                            sprite.hideFlags = HideFlags.HideAndDontSave;
                            Plugin.Log?.LogInfo($"[CyviMexs] Inventory icon loaded for '{id}' ({texture.width}x{texture.height}).");
                        }
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(texture);
                        Plugin.Log?.LogWarning($"[CyviMexs] Inventory icon failed to decode: {iconPath}");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[CyviMexs] Inventory icon failed to load for '{id}': {ex.Message}");
                // An exception also falls through to caching null for this id.
                sprite = null;
            }

            // Cache the result (including a null miss) - the HUD rebuilds its slot displays every
            // frame and must not read or decode the file from disk on any of those frames.
            IconCache[id] = sprite;
            return sprite;
        }

        internal static float LongestAxis(Vector3 size)
        {
            // Absolute values make a negative extent count by its size; e.g. (−3, 1, 2) gives 3.
            return Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
        }

        private static string SafeAssetName(string label)
        {
            // Only spaces are removed; a null or blank label becomes RuntimeAsset.
            return string.IsNullOrWhiteSpace(label) ? "RuntimeAsset" : label.Replace(" ", string.Empty);
        }
    }
}
