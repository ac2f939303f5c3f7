/*
 * Replaces a vanilla shotgun item's rendering with a custom weapon model. A spec table keyed by
 * config id lazily loads each weapon's mesh and material. Apply strips the vanilla mesh and shell
 * renderers, adds a named child renderer under the instance root, and seats it by a grip pose
 * times a fitted uniform scale. The flamethrower id takes its own path: it instantiates a prefab
 * and fits it either to a fixed landmark size or to the vanilla bounds. The fitted scale lives on
 * the static spec, so it is shared by every instance of that weapon. Renderer lookups check a
 * landmark host first, then the flamethrower child, then each spec's child.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Visuals for custom weapons that reuse a vanilla base item's model (the Heavy
    /// Shotgun and Revolver reuse the shotgun's). The vanilla mesh renderers are
    /// removed and a child renderer with the loaded mesh is parented to the instance
    /// root, so it rides through hold, drop, and pickup.
    /// </summary>
    internal static class WeaponVisuals
    {
        /// <summary>
        /// GetVisualRenderers and Apply find a mounted visual only by these names, so renaming one
        /// stops existing children from being found or replaced.
        /// </summary>
        internal const string VisualChildName = "ZENRIRIX_HeavyShotgunVisual";
        internal const string RevolverVisualChildName = "ZENRIRIX_RevolverVisual";
        internal const string FlamethrowerVisualChildName = "ZENRIRIX_FlamethrowerVisual";

        // Live-tunable visual offsets; the next apply re-reads them.
        internal static Vector3 HeavyShotgunPos = Vector3.zero;
        internal static Vector3 HeavyShotgunEuler = Vector3.zero;
        /// <summary>
        /// ApplyTransform treats zero or negative values as 1, so the scale cannot collapse or
        /// mirror the model.
        /// </summary>
        internal static float HeavyShotgunScale = 1f;

        /// <summary>
        /// Read through the spec's lambdas rather than copied into it, so new values take effect at
        /// the next ApplyTransform without rebuilding Specs.
        /// </summary>
        internal static Vector3 RevolverPos = Vector3.zero;
        internal static Vector3 RevolverEuler = Vector3.zero;
        /// <summary>
        /// Uniform scale factor for the revolver world model.
        /// </summary>
        internal static float RevolverScale = 1f;

        /// <summary>
        /// SpecFor searches this array linearly, so the first entry with a matching ConfigId wins.
        /// An id not listed here, such as flame_thrower, has no spec.
        /// </summary>
        private static readonly VisualSpec[] Specs = new[]
        {
            new VisualSpec
            {
                // ConfigId is the key callers pass in. FilePrefix names the loose mesh file and
                // the material prefix inside the asset directory.
                ConfigId = "heavy_shotgun",
                ChildName = VisualChildName,
                FilePrefix = "heavy_shotgun",
                Label = "Heavy Shotgun",
                Pos = () => HeavyShotgunPos,
                Euler = () => HeavyShotgunEuler,
                Scale = () => HeavyShotgunScale,
                GripPos = new Vector3(0.0279f, -0.0221f, -0.0887f),
                GripEuler = new Vector3(7.4f, 169.4f, 301.8f)
            },
            new VisualSpec
            {
                ConfigId = "revolver",
                ChildName = RevolverVisualChildName,
                FilePrefix = "revolver",
                Label = "Revolver",
                Pos = () => RevolverPos,
                Euler = () => RevolverEuler,
                Scale = () => RevolverScale,
                GripPos = new Vector3(0.0321f, -0.0113f, -0.0826f),
                GripEuler = new Vector3(0.6f, 169.9f, 303.4f),
                // Seat at 40% of the fitted size.
                WorldSizeFraction = 0.4f
            }
        };
        
        /// <summary>
        /// Holds fixed per-weapon settings together with runtime state (Mesh, Material,
        /// LoadAttempted, AutoScale), which every instance of that weapon shares.
        /// </summary>
        private sealed class VisualSpec
        {
            public string ConfigId;
            public string ChildName;
            public string FilePrefix;
            public string Label;
            public Func<Vector3> Pos;
            public Func<Vector3> Euler;
            public Func<float> Scale;
            public Vector3 GripPos;   // grip pivot in the model's own space
            public Vector3 GripEuler; // mount rotation
            // Lazily-loaded runtime assets.
            public Mesh Mesh;
            public Material Material;
            /// <summary>
            /// EnsureLoaded sets this before trying to load and never clears it, so a failed load
            /// leaves Mesh null and is not retried.
            /// </summary>
            public bool LoadAttempted;
            /// <summary>
            /// Grip-seat factor applied on top of the auto-scale.
            /// </summary>
            public float WorldSizeFraction = 1f;
            /// <summary>
            /// Uniform world scale fitted at runtime so the model's longest axis
            /// matches the vanilla renderer's, times WorldSizeFraction.
            /// </summary>
            public float AutoScale = 1f;
        }

        /// <summary>
        /// Returns null for an unknown id. Callers pass the result to EnsureLoaded, which ignores
        /// null, and only null-check it afterwards.
        /// </summary>
        private static VisualSpec SpecFor(string configId)
        {
            foreach (VisualSpec s in Specs)
                if (s.ConfigId == configId) return s;
            return null;
        }

        private static string AssetDir()
        {
            return WeaponAssetLoader.AssetDirectory();
        }

        /// <summary>Load `<prefix>.mesh` + its material once per spec; idempotent.</summary>
        private static void EnsureLoaded(VisualSpec spec)
        {
            // Once the flag is set, repeat calls return at once, so a mesh and material are loaded
            // at most once for each spec.
            if (spec == null || spec.LoadAttempted) return;
            // The flag is set before the try, so a missing directory or a thrown exception still
            // counts as an attempt.
            spec.LoadAttempted = true;

            try
            {
                string dir = AssetDir();
                if (dir == null) return; // caller falls back
                // If LoadMesh throws, Material stays unset. If LoadMesh returns null, Material may
                // still be built, but Apply and TryMountNativeModel treat the weapon as
                // unavailable because they check Mesh.
                spec.Mesh = WeaponAssetLoader.LoadMesh(
                    Path.Combine(dir, spec.FilePrefix + ".mesh"), spec.Label);
                spec.Material = WeaponAssetLoader.BuildMaterial(dir, spec.FilePrefix, spec.Label);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. Callers only see the failure as a null
                // Mesh.
                BetterArmory.Plugin.Log?.LogError("[CyviMexs] Failed to load " + spec.Label + " visual assets: " + e);
            }
        }

        /// <summary>
        /// Swap the vanilla shotgun renderers for the item's authored mesh, parented
        /// under the in-game instance root so it rides through hold / drop / pickup.
        /// Returns false if anything is unavailable, in which case the caller falls
        /// back to the raw shotgun.
        /// </summary>
        internal static bool Apply(string configId, GameObject root, ShotgunItem shotgun)
        {
            // The flamethrower has no VisualSpec and never reaches EnsureLoaded or
            // ComputeAutoScale.
            if (configId == "flame_thrower")
                return ApplyFlamethrower(root, shotgun);

            VisualSpec spec = SpecFor(configId);
            EnsureLoaded(spec);
            // This check follows EnsureLoaded because EnsureLoaded already returns early on a null
            // spec.
            if (spec == null || root == null || spec.Mesh == null)
                return false;

            // A re-apply keeps the fitted scale; the seated custom visual is not a vanilla reference.
            Transform existing = root.transform.Find(spec.ChildName);
            if (existing == null)
            {
                Vector3 rootLossyScale;
                float vanWorldLongest, ourMeshLongest;
                string referenceBranch;
                float autoScale = ComputeAutoScale(
                    spec.Mesh, root, shotgun,
                    out rootLossyScale, out vanWorldLongest, out ourMeshLongest, out referenceBranch);
                // Example: a revolver fit of 2.0 times its WorldSizeFraction of 0.4 stores 0.8.
                // Because the value sits on the shared spec, a later re-apply on any instance
                // reuses the most recently computed value.
                spec.AutoScale = autoScale * spec.WorldSizeFraction;
                BetterArmory.Plugin.Log?.LogInfo(
                    "[CyviMexs] " + spec.Label + " auto-scale = " + spec.AutoScale.ToString("0.###")
                    + " (x config scale), rootLossy=" + FormatVector(rootLossyScale)
                    + ", vanWorldLongest=" + vanWorldLongest.ToString("0.###")
                    + ", ourMeshLongest=" + ourMeshLongest.ToString("0.###")
                    + ", branch=" + referenceBranch + ".");
            }

            // Remove the vanilla mesh renderers (shells excepted) and hide skinned ones.
            RemoveVanillaRenderComponents(root, shotgun);
            if (shotgun != null)
            {
                // Also deactivate the shells; they aren't part of our visual.
                DeactivateRenderer(shotgun.shotgunShellLeft);
                DeactivateRenderer(shotgun.shotgunShellRight);
                DeactivateRenderer(shotgun.shotgunShellInHand);
            }

            // Idempotent against re-running this per instance.
            if (existing != null)
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            // The old child is removed with DestroyImmediate rather than deferred Destroy, so a
            // later Find by this name cannot return the stale child.
            GameObject child = new GameObject(spec.ChildName);
            // With worldPositionStays set to false, the local values ApplyTransform writes are
            // taken relative to the root.
            child.transform.SetParent(root.transform, false);
            // The child copies the root's layer so cameras and culling treat it like the item it
            // replaces.
            child.layer = root.layer;
            MeshFilter filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = spec.Mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = spec.Material;
            // This runs after parenting because ApplyTransform writes local position, rotation and
            // scale.
            ApplyTransform(spec, child.transform);

            // Report the authored renderer as the item's visual.
            if (shotgun != null)
                shotgun.mainObjectRenderer = renderer;
            // Returns true only after the child exists; every earlier failure returns false before
            // the vanilla renderers are touched.
            return true;
        }

        /// <summary>Heavy Shotgun convenience entry.</summary>
        internal static bool ApplyHeavyShotgun(GameObject root, ShotgunItem shotgun)
        {
            return Apply("heavy_shotgun", root, shotgun);
        }

        /// <summary>
        /// Mount a weapon's world mesh + material under a native visual root.
        /// Returns the mounted renderer, or null if assets are unavailable.
        /// </summary>
        internal static MeshRenderer TryMountNativeModel(string configId, GameObject visualRoot)
        {
            // Unlike Apply, this removes no vanilla renderers, computes no auto-scale and applies
            // no grip seat. The mesh keeps its own frame under visualRoot.
            VisualSpec spec = SpecFor(configId);
            EnsureLoaded(spec);
            if (spec == null || visualRoot == null || spec.Mesh == null)
                return null;

            // The child is named after FilePrefix rather than ChildName, so the spec-name search
            // in GetVisualRenderers does not find it. Each call adds another child.
            GameObject child = new GameObject(spec.FilePrefix);
            child.transform.SetParent(visualRoot.transform, false);
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            child.transform.localScale = Vector3.one;
            child.layer = visualRoot.layer;
            MeshFilter filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = spec.Mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = spec.Material;

            BetterArmory.Plugin.Log?.LogInfo("[CyviMexs] Mounted native " + spec.Label
                + " from loose '" + spec.FilePrefix + "' assets "
                + "(" + spec.Mesh.vertexCount + " verts; landmark frame preserved).");
            return renderer;
        }

        /// <summary>
        /// Lookup order: renderers under the landmark host, then the flamethrower child, then the
        /// first spec child found. Inactive renderers are included, and a null instance gives an
        /// empty array.
        /// </summary>
        internal static Renderer[] GetVisualRenderers(GameObject instance)
        {
            if (instance == null)
                return Array.Empty<Renderer>();

            Renderer[] nativeRenderers = GetNativeVisualRenderers(instance);
            if (nativeRenderers.Length != 0)
                return nativeRenderers;

            Transform flame = instance.transform.Find(FlamethrowerVisualChildName);
            if (flame != null)
                return flame.GetComponentsInChildren<Renderer>(true);

            foreach (VisualSpec spec in Specs)
            {
                Transform child = instance.transform.Find(spec.ChildName);
                if (child != null)
                    return child.GetComponentsInChildren<Renderer>(true);
            }

            return Array.Empty<Renderer>();
        }

        private static Renderer[] GetNativeVisualRenderers(GameObject instance)
        {
            // An empty result here makes GetVisualRenderers fall through to the name-based
            // lookups.
            CyviMexBase nativeBase = instance.GetComponent<CyviMexBase>();
            WeaponLandmarks landmarks = nativeBase != null ? nativeBase.Landmarks : null;
            if (landmarks == null
                || !WeaponLandmarkResolver.ResolvedHostIsAuthoritative(instance, landmarks))
                return Array.Empty<Renderer>();

            Transform host = WeaponLandmarkResolver.HostFor(instance, landmarks);
            if (host == null)
                return Array.Empty<Renderer>();

            var renderers = new List<Renderer>();
            foreach (Renderer renderer in host.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned renderers count, which excludes particle, line and trail
                // renderers.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    continue;
                // Also drops mesh renderers that sit below a ParticleSystem between the renderer
                // and the host.
                if (IsUnderParticleEffect(renderer.transform, host))
                    continue;
                renderers.Add(renderer);
            }
            return renderers.Count > 0 ? renderers.ToArray() : Array.Empty<Renderer>();
        }

        /// <summary>
        /// Walks from the renderer up to, but not including, root. A ParticleSystem on root itself
        /// does not count. If root is not an ancestor, the walk runs to the scene top.
        /// </summary>
        private static bool IsUnderParticleEffect(Transform renderer, Transform root)
        {
            Transform current = renderer;
            while (current != null && current != root)
            {
                if (current.GetComponent<ParticleSystem>() != null)
                    return true;
                current = current.parent;
            }
            return false;
        }

        private static bool ApplyFlamethrower(GameObject root, ShotgunItem shotgun)
        {
            GameObject prefab = FlamethrowerContentAssets.LoadPropPrefab();
            if (prefab == null || root == null)
                return false;

            // The reference is mainObjectRenderer, or else the largest non-shell renderer under
            // the root.
            Renderer vanillaRenderer = shotgun != null ? shotgun.mainObjectRenderer : null;
            if (vanillaRenderer == null)
                vanillaRenderer = FindLargestWorldRenderer(root, shotgun);

            // Bounds and pose are captured here, before RemoveVanillaRenderComponents destroys the
            // reference renderer.
            bool hadVanillaRenderer = vanillaRenderer != null;
            Bounds vanillaBounds = hadVanillaRenderer
                ? vanillaRenderer.bounds
                : new Bounds(root.transform.position, Vector3.one);
            Vector3 rendererLocalPosition = hadVanillaRenderer
                ? root.transform.InverseTransformPoint(vanillaRenderer.transform.position)
                : Vector3.zero;
            Quaternion rendererLocalRotation = hadVanillaRenderer
                ? Quaternion.Inverse(root.transform.rotation) * vanillaRenderer.transform.rotation
                : Quaternion.identity;

            // This runs before the prop is instantiated, so the prop's own renderers are not
            // removed.
            RemoveVanillaRenderComponents(root, shotgun);

            // With worldPositionStays set to false, the prefab's authored local pose is kept
            // relative to the root.
            GameObject visual = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            visual.name = FlamethrowerVisualChildName;
            FlamethrowerContentAssets.ApplyRuntimeWeaponMaterial(visual);
            int layer = hadVanillaRenderer ? vanillaRenderer.gameObject.layer : root.layer;
            SetLayerRecursive(visual.transform, layer);

            // Copying the reference renderer's pose relative to the root starts the prop where the
            // vanilla model sat.
            if (hadVanillaRenderer)
            {
                visual.transform.localPosition = rendererLocalPosition;
                visual.transform.localRotation = rendererLocalRotation;
            }

            // Prefer the landmark's fixed world size; otherwise fit to the vanilla bounds.
            Bounds rawBounds = CombinedBounds(visual);
            float rawLongest = LongestAxis(rawBounds.size);
            float vanillaLongest = LongestAxis(vanillaBounds.size);
            // Example: an authored longest axis of 2.0 against a vanilla one of 1.0 gives 0.5.
            // Lengths at or below 0.0001 fall back to 1.
            float vanillaFitScale = rawLongest > 0.0001f && vanillaLongest > 0.0001f
                ? vanillaLongest / rawLongest
                : 1f;
            WeaponLandmarks flameLandmarks = WeaponLandmarkCatalog.Flamethrower;
            // Taken after parenting, so it includes the prefab's own local scale and every
            // parent's scale.
            float inheritedScale = LongestAxis(visual.transform.lossyScale);
            // Example: a FixedVisualScale of 0.6 with an inherited 1.5 gives a local scale of 0.4.
            // Without a fixed scale, the vanilla fit is used.
            float worldScale = flameLandmarks != null && flameLandmarks.UsesFixedVisualScale
                && inheritedScale > 0.0001f
                ? flameLandmarks.FixedVisualScale / inheritedScale
                : vanillaFitScale;
            visual.transform.localScale = Vector3.one * worldScale;

            // Measured after scaling. Translating the prop does not change the size of these
            // bounds, so fittedLongest below stays valid.
            Bounds fittedBounds = CombinedBounds(visual);
            // Moves the prop so the center of its combined bounds matches the vanilla bounds
            // center. This shifts the pose set above by a pure translation.
            visual.transform.position += vanillaBounds.center - fittedBounds.center;
            if (shotgun != null)
            {
                DeactivateRenderer(shotgun.shotgunShellLeft);
                DeactivateRenderer(shotgun.shotgunShellRight);
                DeactivateRenderer(shotgun.shotgunShellInHand);
                // Points at the first MeshRenderer in the prop, inactive ones included, or null if
                // the prop has none.
                shotgun.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>(true);
            }

            float fittedLongest = LongestAxis(fittedBounds.size);
            BetterArmory.Plugin.Log?.LogInfo(
                "[Flamethrower] world prop mounted (autoScale=" + worldScale.ToString("0.###")
                + ", landmarkScale=" + (flameLandmarks != null ? flameLandmarks.FixedVisualScale : 0f).ToString("0.####")
                + ", inherited=" + inheritedScale.ToString("0.####")
                + ", worldLongest=" + fittedLongest.ToString("0.###")
                + ", vanillaFitScale=" + vanillaFitScale.ToString("0.###")
                + ", authoredLongest=" + rawLongest.ToString("0.###")
                + ", vanillaLongest=" + vanillaLongest.ToString("0.###")
                + ", rootLayer=" + root.layer + ", visualLayer=" + layer
                + ", localPosition=" + FormatVector(visual.transform.localPosition) + ").");
            // Example: with worldScale 0.4, the allowed gap is 0.02, so a fit of 0.45 warns. When
            // no fixed scale is used, the two values are equal and this never warns.
            if (Mathf.Abs(vanillaFitScale - worldScale) > worldScale * 0.05f)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[Flamethrower] vanilla renderer bounds disagree with the declared world size "
                    + "(vanillaFitScale=" + vanillaFitScale.ToString("0.###")
                    + " vs landmark " + worldScale.ToString("0.###")
                    + "); the declared size ships.");
            }
            return true;
        }

        /// <summary>
        /// Ranks renderers by the longest axis of mesh bounds times lossy scale, ignoring rotation.
        /// Ties keep the first renderer found. Returns null if none has a mesh of positive size.
        /// </summary>
        private static Renderer FindLargestWorldRenderer(GameObject root, ShotgunItem shotgun)
        {
            Renderer best = null;
            float bestLongest = 0f;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Skinned renderers cast to null here, so they are never excluded as shells.
                if (renderer == null || IsShotgunShellRenderer(renderer as MeshRenderer, shotgun))
                    continue;
                Mesh mesh = GetRendererMesh(renderer);
                if (mesh == null)
                    continue;
                float longest = LongestAxis(Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale));
                if (longest > bestLongest)
                {
                    best = renderer;
                    bestLongest = longest;
                }
            }
            return best;
        }

        /// <summary>
        /// Builds a world-space box around every renderer, inactive ones included. With no
        /// renderers, it returns a unit box at the object's position.
        /// </summary>
        private static Bounds CombinedBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
                return new Bounds(root.transform.position, Vector3.one);
            // Starting from the first renderer's bounds keeps the world origin out of the result.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        /// <summary>
        /// Sets the layer depth-first on every descendant, including inactive ones.
        /// </summary>
        private static void SetLayerRecursive(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayerRecursive(root.GetChild(i), layer);
        }

        internal static Renderer[] GetHeavyShotgunVisualRenderers(GameObject instance)
        {
            return GetVisualRenderers(instance);
        }

        /// <summary>
        /// May trigger the one-time load. Returns null for an unknown id or when no material was
        /// built.
        /// </summary>
        internal static Material GetMaterial(string configId)
        {
            VisualSpec spec = SpecFor(configId);
            EnsureLoaded(spec);
            return spec != null ? spec.Material : null;
        }

        internal static Material GetHeavyShotgunMaterial()
        {
            return GetMaterial("heavy_shotgun");
        }

        private static void ApplyTransform(VisualSpec spec, Transform t)
        {
            float scale = spec.Scale != null ? spec.Scale() : 1f;
            // Example: a config scale of 0 or -1 becomes 1, so worldScale equals AutoScale.
            float systemScale = scale <= 0f ? 1f : scale;
            float worldScale = spec.AutoScale * systemScale;

            // Seat the model's grip landmark at the host root and rotate it into
            // the item pose; one uniform scale applies to the fitted mesh.
            Quaternion mount = Quaternion.Inverse(Quaternion.Euler(spec.GripEuler));
            // With zero config position and rotation, the grip point GripPos ends up exactly at
            // the root origin: the rotation maps it to mount*GripPos*s, and this offset cancels
            // it. A nonzero config Euler rotates about the child pivot, so it moves the grip off
            // the origin.
            Vector3 baseLocal = mount * -spec.GripPos * worldScale;

            Vector3 pos = spec.Pos != null ? spec.Pos() : Vector3.zero;
            Vector3 euler = spec.Euler != null ? spec.Euler() : Vector3.zero;
            // Mount rotation WITH the residual framing composed in; position is plain-additive.
            t.localRotation = mount * Quaternion.Euler(euler);
            t.localPosition = baseLocal + pos;
            t.localScale = Vector3.one * worldScale;

            BetterArmory.Plugin.Log?.LogInfo(
                "[CyviMexs] " + spec.Label + " visual seated: gripMount=" + FormatVector(mount.eulerAngles)
                + ", gripOffset=" + FormatVector(baseLocal)
                + ", cfgPos=" + FormatVector(pos) + ", cfgEuler=" + FormatVector(euler)
                + ", worldScale=" + worldScale.ToString("0.####")
                + " -> localPos=" + FormatVector(t.localPosition)
                + ", localEuler=" + FormatVector(t.localEulerAngles) + ".");
        }

        /// <summary>
        /// Fallback longest-axis reference when no vanilla renderer can be measured.
        /// </summary>
        private const float ReferenceFittedLongestAxis = 1.4f;

        /// <summary>
        /// Uniform world scale so the model's longest axis matches the vanilla
        /// renderer's world longest axis, divided by the root's lossy scale. Uses
        /// mainObjectRenderer, else the largest renderer under the root, else the
        /// fixed reference length.
        /// </summary>
        private static float ComputeAutoScale(
            Mesh ourMesh,
            GameObject root,
            ShotgunItem shotgun,
            out Vector3 rootLossyScale,
            out float vanWorldLongest,
            out float ourMeshLongest,
            out string referenceBranch)
        {
            // Returns the child's local scale. The result is divided by the root's longest lossy
            // axis because the child's world size is that local scale times the root's scale.
            rootLossyScale = root != null ? root.transform.lossyScale : Vector3.one;
            vanWorldLongest = 0f;
            ourMeshLongest = LongestAxis(ourMesh.bounds.size);
            referenceBranch = "last-resort";

            // A degenerate custom mesh or root scale returns 1 rather than dividing by near zero.
            if (ourMeshLongest < 1e-5f)
                return 1f;
            float rootLongest = LongestAxis(rootLossyScale);
            if (rootLongest < 1e-5f)
                return 1f;

            // The main renderer is the first choice. If it has no readable mesh, the loop below
            // searches every renderer under the root, shells included.
            Renderer mapped = shotgun != null ? shotgun.mainObjectRenderer : null;
            Mesh mappedMesh = GetRendererMesh(mapped);
            if (mappedMesh != null)
                referenceBranch = "mainObjectRenderer";

            if (mappedMesh == null)
            {
                if (root != null)
                {
                    float largest = 0f;
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        Mesh m = GetRendererMesh(r);
                        if (m == null) continue;
                        float candidate = LongestAxis(Vector3.Scale(m.bounds.size, r.transform.lossyScale));
                        if (candidate > largest)
                        {
                            largest = candidate;
                            mapped = r;
                            mappedMesh = m;
                            referenceBranch = "fallback-largest";
                        }
                    }
                }
            }

            if (mapped == null || mappedMesh == null)
            {
                vanWorldLongest = ReferenceFittedLongestAxis;
                // Example: a reference of 1.4, a root scale of 1 and a mesh longest of 0.7 give
                // 2.0.
                return vanWorldLongest / (rootLongest * ourMeshLongest);
            }

            // Example: vanilla bounds of 0.5 times a lossy scale of 2 give 1.0. With a root scale
            // of 1 and a mesh longest of 2.5, the result is 0.4.
            vanWorldLongest = LongestAxis(Vector3.Scale(mappedMesh.bounds.size, mapped.transform.lossyScale));
            if (vanWorldLongest > 1e-5f)
                return vanWorldLongest / (rootLongest * ourMeshLongest);

            // A reference renderer measuring zero falls back to the fixed length, as if no
            // renderer had been found.
            referenceBranch = "last-resort";
            vanWorldLongest = ReferenceFittedLongestAxis;
            return vanWorldLongest / (rootLongest * ourMeshLongest);
        }

        /// <summary>
        /// Prefers a MeshFilter's shared mesh, then a skinned renderer's mesh. Returns null for a
        /// null renderer or one with no mesh.
        /// </summary>
        private static Mesh GetRendererMesh(Renderer r)
        {
            if (r == null) return null;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            return skinned != null ? skinned.sharedMesh : null;
        }

        /// <summary>
        /// Returns the largest signed component, with no absolute value. Example: (-2, 1, 1) gives
        /// 1.
        /// </summary>
        private static float LongestAxis(Vector3 v)
        {
            return Mathf.Max(v.x, Mathf.Max(v.y, v.z));
        }

        /// <summary>
        /// Prints each component with at most three decimals, for log lines only.
        /// </summary>
        private static string FormatVector(Vector3 v)
        {
            return "(" + v.x.ToString("0.###")
                + ", " + v.y.ToString("0.###")
                + ", " + v.z.ToString("0.###") + ")";
        }

        /// <summary>
        /// Destroy the vanilla mesh renderers and their filters (shells excepted)
        /// and deactivate any skinned renderers.
        /// </summary>
        private static void RemoveVanillaRenderComponents(GameObject root, ShotgunItem shotgun)
        {
            // Destroy is deferred to the end of the frame, so the removed components still exist
            // during the rest of this call.
            if (root == null) return;
            MeshRenderer[] meshes = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in meshes)
            {
                if (renderer == null || IsShotgunShellRenderer(renderer, shotgun))
                    continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter != null)
                    UnityEngine.Object.Destroy(filter);
                UnityEngine.Object.Destroy(renderer);
            }
            // Skinned renderers are not destroyed. Their whole GameObject is deactivated, which
            // also hides its children.
            SkinnedMeshRenderer[] skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in skinned)
            {
                if (renderer != null)
                    renderer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Compares by reference against the three shell fields. A null shotgun means nothing
        /// counts as a shell.
        /// </summary>
        private static bool IsShotgunShellRenderer(MeshRenderer renderer, ShotgunItem shotgun)
        {
            return shotgun != null
                && (renderer == shotgun.shotgunShellLeft
                    || renderer == shotgun.shotgunShellRight
                    || renderer == shotgun.shotgunShellInHand);
        }

        /// <summary>
        /// Deactivates the renderer's whole GameObject, not just the component. A null renderer is
        /// ignored.
        /// </summary>
        private static void DeactivateRenderer(Renderer r)
        {
            if (r != null) r.gameObject.SetActive(false);
        }
    }
}
