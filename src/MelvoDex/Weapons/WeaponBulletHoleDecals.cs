/*
 * Places, reuses and fades pooled bullet-hole and mark decals, all held in one static
 * VfxInstanceCache. Configure clamps the settings and rebuilds the cache when its capacity
 * changes. PlayWorldHit is gated by _enabled and PlaceMark by _marksEnabled; both retire expired
 * entries and then call PlaceDecal. PlaceDecal either moves an overlapping decal of the same class
 * on the same surface, or rents or instantiates a new one at a stacked depth. UpdateExternal
 * visits live entries to fade them or expire those whose surface is gone, then retires the expired
 * ones; each instance's DecalState keeps the renderers and base colours that the fade uses.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class WeaponBulletHoleDecals
{
    internal const float DefaultLifetimeSeconds = 15f;
    internal const float DefaultFadeSeconds = 2f;
    internal const int DefaultMaxLive = 32;
    internal const float DefaultScale = 1f;
    /// <summary>
    /// Configure clamps the lifetime to 5–120 seconds and the live capacity to 8–256 decals.
    /// </summary>
    private const float MinimumLifetimeSeconds = 5f;
    private const float MaximumLifetimeSeconds = 120f;
    private const int MinimumMaxLive = 8;
    private const int MaximumMaxLive = 256;
    /// <summary>
    /// Two decals overlap when their positions are within 0.08 m; the scan compares squared
    /// distances against 0.0064.
    /// </summary>
    private const float OverlapRadiusMeters = 0.08f;
    /// <summary>
    /// Normals with a dot product of at least 0.94, about 20 degrees apart or less, count as the
    /// same surface.
    /// </summary>
    private const float SameSurfaceNormalDot = 0.94f;

    /// <summary>
    /// Created lazily by EnsureCache or by Configure, with both capacity arguments equal to
    /// _maxLive.
    /// </summary>
    private static VfxInstanceCache _cache;
    private static bool _enabled = true;
    /// <summary>
    /// _enabled gates world hits and _marksEnabled gates marks; with both off, Prewarm returns 0
    /// and Configure stops every live decal.
    /// </summary>
    private static bool _marksEnabled = true;
    private static float _lifetimeSeconds = DefaultLifetimeSeconds;
    private static float _fadeSeconds = DefaultFadeSeconds;
    private static float _scale = DefaultScale;
    private static int _maxLive = DefaultMaxLive;

    internal static bool MarksEnabled => _marksEnabled;

    internal static void Configure(
        bool enabled,
        bool marksEnabled,
        float lifetimeSeconds,
        float fadeSeconds,
        int maxLive,
        float scale)
    {
        // For example, a maxLive of 4 becomes 8 and a maxLive of 500 becomes 256.
        int clampedMaxLive = Mathf.Clamp(maxLive, MinimumMaxLive, MaximumMaxLive);
        // Computed before _maxLive is overwritten, so it compares against the old capacity; it is
        // also true on the first call, when no cache exists yet.
        bool capacityChanged = _cache == null || clampedMaxLive != _maxLive;
        _enabled = enabled;
        _marksEnabled = marksEnabled;
        _lifetimeSeconds = Mathf.Clamp(lifetimeSeconds, MinimumLifetimeSeconds, MaximumLifetimeSeconds);
        // The fade is clamped after the lifetime, so it can never outlast it: a lifetime of 3
        // becomes 5, and a fade of 10 then becomes 5.
        _fadeSeconds = Mathf.Clamp(fadeSeconds, 0f, _lifetimeSeconds);
        _scale = Mathf.Clamp(scale, 0.1f, 5f);
        _maxLive = clampedMaxLive;
        if (capacityChanged)
        {
            // Decals owned by the old cache are stopped before it is dropped, so they are not left
            // behind untracked.
            _cache?.StopAll();
            _cache = new VfxInstanceCache(_maxLive, _maxLive, false);
        }
        else if (!_enabled && !_marksEnabled)
        {
            // Switching off only one of the two kinds leaves existing decals to expire normally;
            // they are stopped only when both are off.
            _cache.StopAll();
        }
    }

    internal static void PlayWorldHit(WeaponHit hit, WeaponWorldImpactFamily family)
    {
        if (!_enabled)
        {
            return;
        }
        EnsureCache();
        // Entries already past expiry are cleared before PlaceDecal scans for overlaps and makes
        // room.
        _cache.RetireExpired();
        Vector3 normal = NormalOrUp(hit.Normal);
        Quaternion orientation = RandomRollOrientation(normal);
        // World hits use decal class 0, and FindStackSlot reuses a decal in place only when its
        // class matches.
        PlaceDecal(hit.Collider, hit.Point, normal, orientation, 0, PrefabsFor(family));
    }

    internal static void PlaceMark(
        Collider anchor,
        Vector3 point,
        Vector3 normal,
        Quaternion orientation,
        WeaponWorldContactKind kind,
        string[] prefabNames)
    {
        if (!_marksEnabled)
        {
            return;
        }
        EnsureCache();
        _cache.RetireExpired();
        // The contact kind becomes the decal class, so a mark only replaces earlier marks of the
        // same kind.
        PlaceDecal(anchor, point, normal, orientation, (int)kind, prefabNames);
    }

    /// <summary>
    /// A normal with sqrMagnitude of 1e-6 or less, a length of about 0.001 or less, falls back to
    /// world up.
    /// </summary>
    internal static Vector3 NormalOrUp(Vector3 normal)
        => normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;

    internal static Quaternion RandomRollOrientation(Vector3 normal)
    {
        // LookRotation needs an up vector that is not parallel to the normal, so forward replaces
        // up when the normal is within about 18 degrees of vertical.
        Vector3 referenceUp = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.95f
            ? Vector3.forward
            : Vector3.up;
        // The decal's forward faces along the normal, and a random spin about that normal varies
        // how repeated holes look.
        return Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), normal)
            * Quaternion.LookRotation(normal, referenceUp);
    }

    private static void PlaceDecal(
        Collider collider,
        Vector3 point,
        Vector3 normal,
        Quaternion orientation,
        int decalClass,
        string[] prefabs)
    {
        // Returns two things: the first overlapping decal of the same class, and a slot above
        // every overlapping decal of any class.
        int stackSlot = FindStackSlot(
            collider, point, normal, decalClass, out VfxInstanceCache.Entry overlappedDecal);
        // Hitting the same spot again moves the existing decal instead of adding one, so piles of
        // one class do not grow.
        if (overlappedDecal != null)
        {
            ReplaceInPlace(overlappedDecal, collider, point, normal, orientation);
            return;
        }
        // Room for a new decal is made in the cache before one is rented.
        _cache.EnforceCapacityForNewInstance();
        // The integer Random.Range excludes its upper bound, so the index runs from 0 to Length -
        // 1.
        string prefabName = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
        var prefab = WeaponVfxRuntimeAssets.LoadPrefab(prefabName);
        if (prefab == null)
        {
            return;
        }
        // Each stack slot maps to an offset along the normal, so decals piled at one spot sit at
        // different heights off the surface.
        float stackOffset = BulletHoleDecalModel.OffsetForStackSlot(stackSlot);
        Vector3 decalPosition = point + normal * stackOffset;
        VfxInstanceCache.Entry entry = RentDecal(prefabName, prefab);
        if (entry == null)
        {
            return;
        }
        var decal = entry.Instance;
        // A rented instance may still be parented to an earlier surface or to the staging parent,
        // so it is detached before being placed.
        decal.transform.SetParent(null, true);
        decal.transform.SetPositionAndRotation(decalPosition, orientation);
        // The size is the prefab's base scale times the configured scale times a random 0.9–1.1;
        // at a scale of 1 that gives 90–110 % of the prefab size.
        decal.transform.localScale = entry.BaseScale * (_scale * UnityEngine.Random.Range(0.9f, 1.1f));
        if (collider != null)
        {
            // Kept in world space when it has no collider; with one, it keeps its world pose and
            // then follows that collider.
            decal.transform.SetParent(collider.transform, true);
        }
        decal.SetActive(true);
        // Records the surface, normal, slot and class, which FindStackSlot and UpdateFade read
        // later.
        var state = (DecalState)entry.State;
        state.Collider = collider;
        state.Normal = normal;
        state.StackSlot = stackSlot;
        state.Class = decalClass;
        // Forced so that a reused instance's renderers are reset to full opacity whatever step was
        // cached before.
        state.SetOpacity(1f, force: true);
        // Tracked with the full lifetime; UpdateFade dims it during the last _fadeSeconds.
        _cache.Track(entry, _lifetimeSeconds);
        WeaponVfxHousekeeping.EnsureDriver();
    }

    private static void ReplaceInPlace(
        VfxInstanceCache.Entry decal,
        Collider collider,
        Vector3 point,
        Vector3 normal,
        Quaternion orientation)
    {
        // The class and stack slot stay as they were; only the surface, normal, pose, scale,
        // opacity and lifetime are renewed.
        var state = (DecalState)decal.State;
        // Same slot ⇒ same depth: the replaced decal keeps its own stack offset.
        Vector3 decalPosition = point +
            normal * BulletHoleDecalModel.OffsetForStackSlot(state.StackSlot);
        var instance = decal.Instance;
        // Re-parent to world before moving so the world position is applied
        // as-is rather than relative to the previous surface.
        instance.transform.SetParent(null, true);
        instance.transform.SetPositionAndRotation(decalPosition, orientation);
        // A new random factor from 0.9 to 1.1 is drawn for each replacement.
        instance.transform.localScale = decal.BaseScale * (_scale * UnityEngine.Random.Range(0.9f, 1.1f));
        if (collider != null)
        {
            instance.transform.SetParent(collider.transform, true);
        }
        state.Collider = collider;
        state.Normal = normal;
        state.SetOpacity(1f, force: true);
        // Renewed with the full lifetime, so a spot that keeps being hit stays visible.
        _cache.Refresh(decal, _lifetimeSeconds);
    }

    /// <summary>
    /// Metal and Wood have their own prefab sets; any other family value uses the default set.
    /// </summary>
    internal static string[] PrefabsFor(WeaponWorldImpactFamily family) =>
        family switch
        {
            WeaponWorldImpactFamily.Metal => MetalFamily,
            WeaponWorldImpactFamily.Wood => WoodFamily,
            _ => DefaultFamily,
        };

    // Instantiates every decal prefab under the staging parent ahead of time
    // so the first impact does not pay the instantiate cost.
    internal static int Prewarm(Transform stagingParent)
    {
        if (!_enabled && !_marksEnabled)
        {
            // Returns early without creating the cache.
            return 0;
        }
        EnsureCache();
        // The count is the sum of instances made for the default, metal and wood sets, plus melee
        // marks when marks are on.
        int count = PrewarmFamily(DefaultFamily, stagingParent);
        count += PrewarmFamily(MetalFamily, stagingParent);
        count += PrewarmFamily(WoodFamily, stagingParent);
        if (_marksEnabled)
        {
            count += WeaponMeleeMarkDecals.PrewarmExisting(stagingParent);
        }
        // Prewarmed entries were tracked with a zero lifetime, so they are already due for
        // retirement here.
        _cache.RetireExpired();
        return count;
    }

    /// <summary>
    /// Returns how many instances were made; a name whose prefab fails to load, or that yields no
    /// entry, adds nothing.
    /// </summary>
    internal static int PrewarmFamily(string[] family, Transform stagingParent)
    {
        int count = 0;
        for (int i = 0; i < family.Length; i++)
        {
            string prefabName = family[i];
            var prefab = WeaponVfxRuntimeAssets.LoadPrefab(prefabName);
            if (prefab == null)
            {
                continue;
            }
            VfxInstanceCache.Entry entry = RentDecal(prefabName, prefab, stagingParent);
            if (entry != null)
            {
                // Left inactive under the staging parent until PlaceDecal activates it.
                entry.Instance.SetActive(false);
                _cache.Track(entry, 0f);
                count++;
            }
        }
        return count;
    }

    private static VfxInstanceCache.Entry RentDecal(
        string prefabName,
        GameObject prefab,
        Transform stagingParent = null)
    {
        // A pooled instance with the same prefab name is used first; a new one is instantiated
        // only when none is available.
        if (_cache.TryRent(prefabName, out VfxInstanceCache.Entry entry))
        {
            return entry;
        }
        // Only Prewarm passes a staging parent; placements instantiate at the scene root.
        var instance = stagingParent != null
            ? UnityEngine.Object.Instantiate(prefab, stagingParent)
            : UnityEngine.Object.Instantiate(prefab);
        // Inactive children are included; a prefab with no MeshRenderer anywhere is destroyed and
        // gives null, so nothing is placed.
        var renderers = instance.GetComponentsInChildren<MeshRenderer>(true);
        if (renderers.Length == 0)
        {
            UnityEngine.Object.Destroy(instance);
            return null;
        }
        // BaseScale is read once from the fresh instance, so later scaling always multiplies the
        // prefab size, never a size already scaled.
        return new VfxInstanceCache.Entry
        {
            Instance = instance,
            Systems = null,
            PoolKey = prefabName,
            BaseScale = instance.transform.localScale,
            State = new DecalState(renderers),
        };
    }

    /// <summary>
    /// Per-instance state: the surface, normal, slot and class used for overlap checks, plus what
    /// the fade needs to dim the renderers.
    /// </summary>
    private sealed class DecalState
    {
        private readonly MeshRenderer[] _renderers;
        /// <summary>
        /// Base colours come from each shared material's _BaseColor, or white when it has none, so
        /// fading scales the original alpha and never compounds.
        /// </summary>
        private readonly Color[] _baseColors;
        /// <summary>
        /// One property block per renderer, reused on every fade step.
        /// </summary>
        private readonly MaterialPropertyBlock[] _blocks;

        internal Collider Collider;
        internal Vector3 Normal;
        internal int StackSlot;
        internal int Class;
        /// <summary>
        /// -1 matches no step, so the first non-forced call always applies.
        /// </summary>
        private float _opacity = -1f;

        internal DecalState(MeshRenderer[] renderers)
        {
            _renderers = renderers;
            _baseColors = new Color[renderers.Length];
            _blocks = new MaterialPropertyBlock[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                var material = renderer != null ? renderer.sharedMaterial : null;
                _baseColors[i] = material != null && material.HasProperty(BaseColorProperty)
                    ? material.GetColor(BaseColorProperty)
                    : Color.white;
                _blocks[i] = new MaterialPropertyBlock();
            }
        }

        // Opacity moves in 8 discrete steps and is only reapplied when a step
        // actually changes.
        private const float FadeSteps = 8f;

        internal void SetOpacity(float opacity, bool force)
        {
            opacity = Mathf.Clamp01(opacity);
            if (opacity < 1f)
            {
                // Ceil keeps the last step visible right up to full expiry.
                opacity = Mathf.Ceil(opacity * FadeSteps) / FadeSteps;
            }
            // Consecutive frames within one step skip all renderer work.
            if (!force && Mathf.Abs(opacity - _opacity) < 0.001f)
            {
                return;
            }
            _opacity = opacity;
            for (int i = 0; i < _renderers.Length; i++)
            {
                var renderer = _renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                if (opacity >= 1f)
                {
                    // At full opacity the block is cleared, so the renderer falls back to its
                    // material's own colour.
                    renderer.SetPropertyBlock(null);
                    continue;
                }
                var color = _baseColors[i];
                // Only alpha is scaled; RGB stays at the material's base colour.
                color.a *= opacity;
                var block = _blocks[i];
                block.SetColor(BaseColorProperty, color);
                renderer.SetPropertyBlock(block);
            }
        }
    }

    // First overlapping decal of the same class on the same surface, plus the
    // next stack slot above the overlapping pile (wrapping around).
    private static int FindStackSlot(
        Collider collider,
        Vector3 point,
        Vector3 normal,
                    int decalClass,
        out VfxInstanceCache.Entry overlapped)
    {
        overlapped = null;
        int maxSlot = 0;
        float radiusSqr = OverlapRadiusMeters * OverlapRadiusMeters;
        for (int i = 0; i < _cache.LiveCount; i++)
        {
            var entry = _cache.LiveEntryAt(i);
            if (entry == null || entry.Instance == null)
            {
                continue;
            }
            if (!(entry.State is DecalState state))
            {
                continue;
            }
            // With no collider, only decals whose stored collider is reference-null match; the
            // is-not check ignores Unity's destroyed-object null.
            if ((collider != null ? state.Collider != collider : state.Collider is not null)
                || Vector3.Dot(state.Normal, normal) < SameSurfaceNormalDot)
            {
                continue;
            }
            // Measured from the decal's current position, which already includes its stack offset
            // along the normal.
            if ((entry.Instance.transform.position - point).sqrMagnitude > radiusSqr)
            {
                continue;
            }
            // Only the first match of the same class is kept, but every overlapping decal of any
            // class raises the slot.
            if (overlapped == null && state.Class == decalClass)
            {
                overlapped = entry;
            }
            maxSlot = Mathf.Max(maxSlot, state.StackSlot + 1);
        }
        // Overlapping slots 0 and 1 give maxSlot 2, so the new decal takes slot 2, or wraps to 0
        // when that equals StackedSlotCount.
        return maxSlot % BulletHoleDecalModel.StackedSlotCount;
    }

    private static void EnsureCache()
    {
        if (_cache == null)
        {
            // Uses the current _maxLive, so a later Configure with the same capacity keeps this
            // cache.
            _cache = new VfxInstanceCache(_maxLive, _maxLive, false);
        }
    }

    private static void UpdateFade(VfxInstanceCache.Entry entry, float remainingSeconds)
    {
        // Entries without a DecalState are skipped.
        if (!(entry.State is DecalState state))
        {
            return;
        }
        var instance = entry.Instance;
        // The two collider checks differ: is-not-null tells whether a collider was ever recorded,
        // while != null uses Unity's overload and turns false once that collider is destroyed.
        if (BulletHoleDecalModel.OutlivedSurface(
                state.Collider is not null,
                state.Collider != null,
                instance.transform.parent != null,
                instance.activeInHierarchy))
        {
            // An expiry of zero lets the next RetireExpired remove the decal at once.
            entry.ExpiresAt = 0f;
            return;
        }
        // Not forced, so renderers are touched only when the opacity crosses into a new step.
        state.SetOpacity(BulletHoleDecalModel.OpacityForRemaining(remainingSeconds, _fadeSeconds), false);
    }

    /// <summary>
    /// Looked up once and used both to read the base colour and to write the faded colour.
    /// </summary>
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    // Built once: rebuilding the method-group conversion on every cache visit
    // would allocate a fresh delegate per frame while decals are live.
    private static readonly Action<VfxInstanceCache.Entry, float> FadeVisitor = UpdateFade;

    private static readonly string[] DefaultFamily =
    {
        "ZENRIRIX_BulletHole_Default_01",
        "ZENRIRIX_BulletHole_Default_02",
        "ZENRIRIX_BulletHole_Default_03",
        "ZENRIRIX_BulletHole_Default_04",
        "ZENRIRIX_BulletHole_Default_05",
    };

    private static readonly string[] MetalFamily =
    {
        "ZENRIRIX_BulletHole_Metal_01",
        "ZENRIRIX_BulletHole_Metal_02",
        "ZENRIRIX_BulletHole_Metal_03",
        "ZENRIRIX_BulletHole_Metal_04",
    };

    private static readonly string[] WoodFamily =
    {
        "ZENRIRIX_BulletHole_Wood_01",
        "ZENRIRIX_BulletHole_Wood_02",
        "ZENRIRIX_BulletHole_Wood_03",
        "ZENRIRIX_BulletHole_Wood_04",
        "ZENRIRIX_BulletHole_Wood_05",
    };

    internal static void UpdateExternal()
    {
        // Returns before visiting anything when no cache exists or nothing is live.
        if (_cache == null || _cache.LiveCount == 0)
        {
            return;
        }

        // Visiting first means decals that UpdateFade expires are retired in the same call.
        _cache.VisitLive(FadeVisitor);
        _cache.RetireExpired();
    }

    internal static void StopAll()
    {
        // Does nothing if no cache exists yet.
        _cache?.StopAll();
    }
}
