namespace MelvoDex.Weapons;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BetterArmory;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Loads authored VFX prefabs (muzzle flash, impacts, bullet holes) from the
/// <c>zenririx-upgrades-weaponvfx.armorybundle</c> next to the plugin assembly,
/// and builds a template of the vanilla shotgun's muzzle flare.
/// </summary>
internal static class WeaponVfxRuntimeAssets
{
    internal const string BundleName = "zenririx-upgrades-weaponvfx.armorybundle";
    internal const string MuzzleFlash01 = "ZENRIRIX_MuzzleFlash_01";
    internal const string MuzzleFlash02 = "ZENRIRIX_MuzzleFlash_02";
    internal const string MuzzleFlash03 = "ZENRIRIX_MuzzleFlash_03";
    internal const string VanillaShotgunFlare = "Vanilla_ShotgunFlare";
    // Name of the vanilla shotgun burst child that renders the flare.
    private const string VanillaFlareChildName = "BulletParticleFlare";
    internal const string HitImpactConcrete01 = "ZENRIRIX_HitImpact_Concrete_01";
    internal const string HitImpactConcrete02 = "ZENRIRIX_HitImpact_Concrete_02";
    internal const string HitImpactMetal01 = "ZENRIRIX_HitImpact_Metal_01";
    internal const string HitImpactWood01 = "ZENRIRIX_HitImpact_Wood_01";
    internal const string HitImpactWood02 = "ZENRIRIX_HitImpact_Wood_02";
    internal const string BulletHoleDefault01 = "ZENRIRIX_BulletHole_Default_01";
    internal const string BulletHoleDefault02 = "ZENRIRIX_BulletHole_Default_02";
    internal const string BulletHoleDefault03 = "ZENRIRIX_BulletHole_Default_03";
    internal const string BulletHoleDefault04 = "ZENRIRIX_BulletHole_Default_04";
    internal const string BulletHoleDefault05 = "ZENRIRIX_BulletHole_Default_05";
    internal const string BulletHoleMetal01 = "ZENRIRIX_BulletHole_Metal_01";
    internal const string BulletHoleMetal02 = "ZENRIRIX_BulletHole_Metal_02";
    internal const string BulletHoleMetal03 = "ZENRIRIX_BulletHole_Metal_03";
    internal const string BulletHoleMetal04 = "ZENRIRIX_BulletHole_Metal_04";
    internal const string BulletHoleWood01 = "ZENRIRIX_BulletHole_Wood_01";
    internal const string BulletHoleWood02 = "ZENRIRIX_BulletHole_Wood_02";
    internal const string BulletHoleWood03 = "ZENRIRIX_BulletHole_Wood_03";
    internal const string BulletHoleWood04 = "ZENRIRIX_BulletHole_Wood_04";
    internal const string BulletHoleWood05 = "ZENRIRIX_BulletHole_Wood_05";

    // Common hot-path assets loaded up front so the first trigger pull and the
    // first bullet impact never stall on a synchronous bundle load.
    // These names are instantiated frequently in combat.
    internal static readonly string[] PrewarmAssetNames =
    {
        MuzzleFlash01, MuzzleFlash02, MuzzleFlash03,
        HitImpactConcrete01, HitImpactConcrete02, HitImpactMetal01,
        HitImpactWood01, HitImpactWood02,
        BulletHoleDefault01, BulletHoleDefault02, BulletHoleDefault03,
        BulletHoleDefault04, BulletHoleDefault05, BulletHoleMetal01,
        BulletHoleMetal02, BulletHoleMetal03, BulletHoleMetal04,
        BulletHoleWood01, BulletHoleWood02, BulletHoleWood03,
        BulletHoleWood04, BulletHoleWood05,
        "ZENRIRIX_SawContact_Metal",
        "ZENRIRIX_SawContact_Concrete",
        "ZENRIRIX_SawContact_Wood",
    };

    // Loads slower than this are logged as potential combat hitches.
    private const double SlowLoadThresholdMs = 5d;

    /// <summary>
    /// _loadAttempted and _loadSucceeded make a failed bundle load permanent for the session.
    /// Neither a missing file nor a null LoadFromFile is retried, and Prewarm does not reset these
    /// flags.
    /// </summary>
    private static AssetBundle? _bundle;
    private static bool _loadAttempted;
    private static bool _loadSucceeded;
    /// <summary>
    /// One missing-asset warning per 15 seconds is shared by all names. Unscaled time keeps pausing
    /// or slow motion from stretching the interval.
    /// </summary>
    private static float _nextMissingLogAt;
    /// <summary>
    /// Only non-null prefabs are stored. An entry whose object was destroyed fails the Unity null
    /// check and is reloaded.
    /// </summary>
    private static readonly Dictionary<string, GameObject?> PrefabCache = [];
    /// <summary>
    /// When an asset is found in a different bundle later, the newer source replaces the older one.
    /// </summary>
    private static readonly Dictionary<string, string> SourceByAsset = [];

    // Inactive clone of the vanilla shotgun's flare child; built once per lookup.
    private static GameObject? _vanillaFlareTemplate;
    // Defaults until the flare template has been built.
    internal static float VanillaFlareStartSizeMax { get; private set; } = 1f;
    internal static float VanillaFlareBaseLightIntensity { get; private set; } = 1f;
    // Upper bound applied to the cloned flare's particle size.
    private const float VanillaFlareMaxParticleSize = 0.12f;
    /// <summary>
    /// Converts timestamp ticks to milliseconds. At 10,000,000 ticks per second, 50,000 ticks give
    /// 5.0 ms, which is not above the threshold.
    /// </summary>
    private static double ElapsedMs(long startedTimestamp) =>
        (Stopwatch.GetTimestamp() - startedTimestamp) * 1000d / Stopwatch.Frequency;
    private static bool _vanillaFlareLookupAttempted;
    private static bool _vanillaFlareWarningLogged;

    /// <summary>
    /// Diagnostics only: which on-disk bundle or already-loaded bundle backs each
    /// loaded asset.
    /// </summary>
    internal static string? SourceFor(string assetName)
    {
        return assetName is not null && SourceByAsset.TryGetValue(assetName, out var source)
            ? source
            : null;
    }

    /// <summary>
    /// Loads the bundle and every common hot-path VFX prefab once, up front.
    /// Must run on the main thread. Skips names already resolved, so it is cheap
    /// to call again. Also retries the vanilla flare template lookup.
    /// Returns how many of the prefabs resolved.
    /// </summary>
    internal static int Prewarm()
    {
        var started = Stopwatch.GetTimestamp();
        var resolved = 0;
        for (var i = 0; i < PrewarmAssetNames.Length; i++)
        {
            if (LoadPrefab(PrewarmAssetNames[i]) != null)
            {
                resolved++;
            }
        }

        var elapsedMs = ElapsedMs(started);
        // Cache hits count as resolved, so a repeat call reports the full total.
        if (resolved == PrewarmAssetNames.Length)
        {
            Plugin.Log?.LogInfo($"[CyviMexVfx] Prewarmed {resolved}/{PrewarmAssetNames.Length} VFX prefabs " +
                             $"from {(_bundle != null ? _bundle.name : "already-loaded bundles")} in {elapsedMs:F1} ms.");
        }
        else
        {
            Plugin.Log?.LogWarning($"[CyviMexVfx] Prewarmed only {resolved}/{PrewarmAssetNames.Length} VFX prefabs " +
                                $"in {elapsedMs:F1} ms; the first shot will retry the missing ones.");
        }

        // Clearing the flag lets each round start retry a failed flare lookup. A template that was
        // already built is returned as is. The warning stays suppressed because
        // _vanillaFlareWarningLogged is never cleared.
        _vanillaFlareLookupAttempted = false;
        LoadVanillaFlareTemplate();
        return resolved;
    }

    /// <summary>
    /// The vanilla shotgun's flare child, cloned as an inactive
    /// DontDestroyOnLoad template. Null when the shotgun burst cannot be found.
    /// </summary>
    internal static GameObject? LoadVanillaFlareTemplate()
    {
        if (_vanillaFlareTemplate != null)
        {
            return _vanillaFlareTemplate;
        }

        // Only one lookup until Prewarm() resets the flag.
        if (_vanillaFlareLookupAttempted)
        {
            return null;
        }

        _vanillaFlareLookupAttempted = true;

        try
        {
            _vanillaFlareTemplate = BuildVanillaFlareTemplate();
        }
        catch (Exception ex)
        {
            _vanillaFlareTemplate = null;
            WarnVanillaFlareOnce($"building its template threw: {ex.Message}");
        }

        return _vanillaFlareTemplate;
    }

    private static GameObject? BuildVanillaFlareTemplate()
    {
        var shotgunPrefab = NativeWeaponRegistry.FindVanillaShotgunPrefab();
        var burstRoot = shotgunPrefab != null ? shotgunPrefab.gunShootParticle : null;
        if (burstRoot == null)
        {
            WarnVanillaFlareOnce(shotgunPrefab == null
                ? "no vanilla shotgun prefab resolved"
                : "the vanilla shotgun has no gunShootParticle");
            return null;
        }

        var flare = FindVanillaFlare(burstRoot);
        if (flare == null)
        {
            WarnVanillaFlareOnce(
                $"'{burstRoot.name}' has no child particle system that renders");
            return null;
        }

        // Clone the whole flare child rather than only its particle system.
        var template = Object.Instantiate(flare.gameObject);
        // The clone has no parent, so this places it at the world origin with no rotation.
        template.transform.localPosition = Vector3.zero;
        template.transform.localRotation = Quaternion.identity;
        // Keep the flare at the scale it was authored at.
        template.transform.localScale = flare.transform.localScale;
        // Both values are read from the source flare, not the clone. They change only when a build
        // succeeds.
        VanillaFlareStartSizeMax = ReadStartSizeMax(flare);
        VanillaFlareBaseLightIntensity = flare.lights.intensityMultiplier;
        var templateRenderer = template.GetComponent<ParticleSystemRenderer>();
        if (templateRenderer != null)
        {
            // maxParticleSize is a fraction of the viewport size, so 0.12 caps a flare particle at
            // 12% of the screen.
            templateRenderer.maxParticleSize = VanillaFlareMaxParticleSize;
        }

        // Deactivating before registering keeps the template from ever playing. Instantiating an
        // inactive object gives an inactive clone.
        template.SetActive(false);
        template.name = "ZENRIRIX_VanillaShotgunFlare_Template";
        // Keep the template alive across scene loads and out of saves.
        Object.DontDestroyOnLoad(template);
        // HideAndDontSave also keeps the template out of the hierarchy and out of unused-asset
        // unloading.
        template.hideFlags = HideFlags.HideAndDontSave;

        Plugin.Log?.LogInfo($"[CyviMexVfx] Vanilla shotgun flare template built from " +
                         $"'{flare.name}' (child of '{burstRoot.name}').");
        return template;
    }

    // Reads the flare's startSize ceiling. Returns 1 when it is not positive so
    // callers never divide by 0.
    private static float ReadStartSizeMax(ParticleSystem flare)
    {
        var startSize = flare.main.startSize;
        // Curve modes use curveMultiplier as the ceiling because it scales the curve. For example,
        // TwoConstants of 0.2 to 0.5 gives 0.5.
        var value = startSize.mode switch
        {
            ParticleSystemCurveMode.Constant => startSize.constant,
            ParticleSystemCurveMode.TwoConstants => startSize.constantMax,
            _ => startSize.curveMultiplier,
        };
        // A constant of 0 or below falls back to 1, so both defaults match until a valid flare is
        // read.
        return value > 0f ? value : 1f;
    }

    /// <summary>
    /// Picks the flare among the burst root's child particle systems: the child
    /// with the known flare name wins; otherwise the first child whose renderer
    /// actually renders.
    /// </summary>
    private static ParticleSystem? FindVanillaFlare(ParticleSystem pelletRoot)
    {
        // Passing true includes inactive children. The result also includes the root itself, which
        // is skipped below.
        var all = pelletRoot.GetComponentsInChildren<ParticleSystem>(true);
        ParticleSystem? renderableFallback = null;
        for (var i = 0; i < all.Length; i++)
        {
            var candidate = all[i];
            if (candidate == null || candidate == pelletRoot) continue;
            // A name match wins even after a fallback is found, so the scan continues past the
            // first renderable child.
            if (candidate.name == VanillaFlareChildName) return candidate;
            if (renderableFallback != null) continue;

            var renderer = candidate.GetComponent<ParticleSystemRenderer>();
            if (renderer != null && renderer.renderMode != ParticleSystemRenderMode.None)
            {
                renderableFallback = candidate;
            }
        }

        return renderableFallback;
    }

    private static void WarnVanillaFlareOnce(string reason)
    {
        if (_vanillaFlareWarningLogged)
        {
            return;
        }

        _vanillaFlareWarningLogged = true;
        Plugin.Log?.LogWarning($"[CyviMexVfx] Vanilla muzzle flare unavailable: {reason}. Better Armory " +
                         $"firearms show only their own muzzle flash; the lookup retries at the next " +
                         $"round start. Logged once.");
    }

    internal static GameObject? LoadPrefab(string assetName)
    {
        // Null, empty or whitespace names return null without logging or a cache entry.
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return null;
        }

        if (PrefabCache.TryGetValue(assetName, out var cached) && cached != null)
        {
            return cached;
        }

        var started = Stopwatch.GetTimestamp();
        var loaded = LoadFromAnyBundle(assetName);
        var elapsedMs = ElapsedMs(started);
        // A slow load is logged even when it failed. In that case SourceFor shows an earlier
        // source or "<unresolved>".
        if (elapsedMs > SlowLoadThresholdMs)
        {
            Plugin.Log?.LogInfo($"[CyviMexVfx] LoadPrefab '{assetName}' took {elapsedMs:F1} ms " +
                             $"(source={SourceFor(assetName) ?? "<unresolved>"}).");
        }
        if (loaded != null)
        {
            PrefabCache[assetName] = loaded;
            return loaded;
        }

        // Unity null here means the asset was absent from every bundle.
        if (Time.unscaledTime >= _nextMissingLogAt)
        {
            _nextMissingLogAt = Time.unscaledTime + 15f;
            Plugin.Log?.LogWarning($"[CyviMexVfx] '{assetName}' could not be loaded. Missing {BundleName}?");
        }

        return null;
    }

    // Looks only in our own bundle and logs nothing when the asset is missing.
    internal static GameObject? TryLoadPrefabQuiet(string assetName)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return null;
        }

        if (PrefabCache.TryGetValue(assetName, out var cached) && cached != null)
        {
            return cached;
        }

        // The first call still opens the bundle, so it can log the bundle-not-found or
        // load-failure warning once.
        var loaded = LoadFromOwnBundle(assetName);
        if (loaded != null)
        {
            PrefabCache[assetName] = loaded;
        }

        return loaded;
    }

    // Prefer our own bundle, then any other already-loaded bundle.
    private static GameObject? LoadFromAnyBundle(string assetName)
    {
        var owned = LoadFromOwnBundle(assetName);
        if (owned != null)
        {
            return owned;
        }

        // The first bundle in enumeration order that holds the exact name wins. LoadAsset is not
        // allowed on streamed scene bundles, and our own bundle was already searched.
        foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (bundle == null || bundle.isStreamedSceneAssetBundle || bundle == _bundle)
            {
                continue;
            }

            GameObject? match;
            try
            {
                match = bundle.LoadAsset<GameObject>(assetName);
            }
            catch (Exception)
            {
                // A bundle that throws is skipped instead of ending the search.
                continue;
            }

            if (match != null)
            {
                SourceByAsset[assetName] = $"already-loaded:{bundle.name}";
                return match;
            }
        }

        return null;
    }

    private static GameObject? LoadFromOwnBundle(string assetName)
    {
        EnsureBundleLoaded();
        var loaded = _bundle != null ? _bundle.LoadAsset<GameObject>(assetName) : null;
        if (loaded != null && _bundle != null)
        {
            SourceByAsset[assetName] = $"LoadFromFile:{_bundle.name}";
        }

        return loaded;
    }

    private static void EnsureBundleLoaded()
    {
        if (_bundle != null)
        {
            return;
        }

        if (_loadAttempted && !_loadSucceeded)
        {
            // A previous attempt failed; do not try again.
            return;
        }

        _loadAttempted = true;
        _loadSucceeded = false;

        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        var pluginDirectory = Path.GetDirectoryName(assemblyPath) ?? string.Empty;
        // The bundle must sit in the same directory as the plugin assembly.
        var probePath = Path.Combine(pluginDirectory, BundleName);

        if (!File.Exists(probePath))
        {
            // Expected when the optional VFX bundle is not deployed.
            Plugin.Log?.LogWarning($"[CyviMexVfx] Bundle not found at {probePath}.");
            return;
        }

        var started = Stopwatch.GetTimestamp();
        // LoadFromFile blocks the main thread, which is why Prewarm does it at round start. Unity
        // also returns null when a bundle with the same contents is already loaded, and
        // LoadFromAnyBundle's scan of loaded bundles covers that case.
        _bundle = AssetBundle.LoadFromFile(probePath);
        var elapsedMs = ElapsedMs(started);
        if (_bundle == null)
        {
            Plugin.Log?.LogWarning($"[CyviMexVfx] Failed to load bundle at {probePath}.");
            return;
        }

        _loadSucceeded = true;
        Plugin.Log?.LogInfo($"[CyviMexVfx] Loaded {BundleName} ({_bundle.name}).");
        if (elapsedMs > SlowLoadThresholdMs)
        {
            Plugin.Log?.LogInfo($"[CyviMexVfx] Bundle open took {elapsedMs:F1} ms " +
                             $"(source=LoadFromFile:{_bundle.name}).");
        }
    }
}
