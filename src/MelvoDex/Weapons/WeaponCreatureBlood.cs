using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;
using Effects = BetterArmory.Effects;

namespace MelvoDex.Weapons;

/// <summary>
/// Blood drawn out of a shot creature. There is no renderer here: the effect is driven
/// entirely by ZENRIRIXBloodFX, which needs its own install (<c>com.zenririx.bloodfx</c>).
/// If it is missing or unavailable, creatures simply draw no blood; nothing here draws
/// its own.
/// </summary>
internal static class WeaponCreatureBlood
{
    // Reference size: every weapon's blood is this burst scaled by its ammunition type.
    internal const float BurstScale = 1f;

    /// <summary>Relative volume of a contact by ammunition type.</summary>
    private static float AmmoScale(WeaponAmmoType ammo)
    {
        // Unlisted types, including None, fall back to the reference volume of 1.0.
        switch (ammo)
        {
            case WeaponAmmoType.SmallCaliberRounds: return 1.0f;
            case WeaponAmmoType.HeavyCaliberRounds: return 1.45f;
            case WeaponAmmoType.ShotgunShells: return 1.7f;
            case WeaponAmmoType.Grenades: return 2.2f;
            case WeaponAmmoType.Fuel: return 1.0f;
            default: return 1.0f;
        }
    }

    /// <summary>
    /// Blood for a weapon hit; it leaves the hit point against the surface normal.
    /// </summary>
    internal static void Play(WeaponHit hit, EnemyAI enemy, ImpactMaterial material,
                              int contacts, WeaponAmmoType ammo)
    {
        if (enemy == null)
        {
            return;
        }

        // A near-zero normal would normalize to garbage, so travel becomes zero instead. Otherwise
        // blood leaves opposite the normal, into the struck surface.
        Vector3 travel = hit.Normal.sqrMagnitude > 1e-6f ? -hit.Normal.normalized : Vector3.zero;
        PlayCore(enemy, material, ImpactMaterialCatalog.BloodTint(material),
                 hit.Point, travel, contacts, ammo);
    }

    /// <summary>
    /// Enabled and the plugin lookup come before the bridge, so the bridge is never queried while
    /// blood is off or the plugin is absent.
    /// </summary>
    internal static bool IsAvailable
    {
        get { return Enabled && BloodFxPluginPresent() && Effects.BloodFxBridge.IsAvailable; }
    }

    internal static bool Bleeds(Collider creatureCollider)
    {
        return ImpactMaterialCatalog.Bleeds(ImpactMaterialCatalog.ResolveFromCollider(creatureCollider));
    }

    /// <summary>
    /// Puncture blood at a given point and direction, for a single contact with no
    /// ammunition scaling.
    /// </summary>
    internal static bool PlayAt(EnemyAI enemy, ImpactMaterial material, Color tint,
                                Vector3 point, Vector3 direction)
    {
        // Non-finite input is rejected here, before any blood is drawn or anything is logged.
        if (enemy == null || !IsFinite(point) || !IsFinite(direction))
        {
            return false;
        }

        // Unlike Play, the direction is kept as given rather than reversed. Zero length gives zero
        // travel.
        Vector3 travel = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.zero;
        return PlayCore(enemy, material, tint, point, travel, 1, WeaponAmmoType.None);
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
            && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
            && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }

    private static bool PlayCore(EnemyAI enemy, ImpactMaterial material, Color tint,
                                 Vector3 point, Vector3 travel, int contacts,
                                 WeaponAmmoType ammo)
    {
        // Disabled blood returns before the plugin checks, so turning it off never logs either
        // note.
        if (!Enabled || enemy == null || !ImpactMaterialCatalog.Bleeds(material))
        {
            return false;
        }

        if (!BloodFxPluginPresent())
        {
            // Each reason logs once per session under its own key, so absent and unavailable can
            // each appear once.
            NoteBloodFxAbsent();
            return false;
        }

        return PlayViaBloodFx(enemy, tint, point, travel, contacts, ammo);
    }

    internal static bool BloodFxPluginPresent()
    {
        if (_bloodFxPluginPresent == null)
        {
            // The lookup by plugin GUID runs once and is cached, so the answer is fixed for the
            // rest of the process.
            _bloodFxPluginPresent = Chainloader.PluginInfos.ContainsKey("com.zenririx.bloodfx");
        }
        return _bloodFxPluginPresent.Value;
    }
    private static bool? _bloodFxPluginPresent;

    /// <summary>
    /// Bridge calls stay in their own non-inlined body, reached only after PlayCore's presence
    /// check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool PlayViaBloodFx(EnemyAI enemy, Color tint, Vector3 point,
                                       Vector3 travel, int contacts, WeaponAmmoType ammo)
    {
        if (!Effects.BloodFxBridge.IsAvailable)
        {
            NoteBloodFxUnavailable();
            return false;
        }

        // The burst grows with the ammunition scale, never below a small floor.
        float scale = Mathf.Max(0.01f, BurstScale * AmmoScale(ammo));
        // With ShotgunShells the scale is 1 × 1.7 = 1.7. The 0.01 floor only matters if the
        // product drops to zero or below.
        return Effects.BloodFxBridge.PlayCreatureBleed(enemy.GetInstanceID(), point,
                                                       travel, tint, contacts, scale);
    }

    // Without ZENRIRIXBloodFX the hit makes no blood; nothing here fabricates a spray.
    private static void NoteBloodFxAbsent()
    {
        if (LogGate.Once("BetterArmory.BloodFx.absent", LogScope.Session))
        {
            BetterArmory.Plugin.Log?.LogInfo(
                "[BetterArmory.BloodFx] ZENRIRIXBloodFX (com.zenririx.bloodfx" +
                ") is not installed; flesh and insect creatures draw no blood; install ZENRIRIXBloodFX for creature blood.");
        }
    }

    // The plugin is present but reports itself unavailable, so no bleeding call can draw.
    private static void NoteBloodFxUnavailable()
    {
        if (LogGate.Once("BetterArmory.BloodFx.unavailable", LogScope.Session))
        {
            BetterArmory.Plugin.Log?.LogInfo(
                "[BetterArmory.BloodFx] ZENRIRIXBloodFX reports creature blood unavailable; " +
                "flesh and insect creatures draw no blood; check '[08 - Blood FX] Enabled' " +
                "in com.zenririx.bloodfx.cfg and the ZENRIRIXBloodFX log.");
        }
    }

    //  Trigger-held sustained stream (chainsaw).

    /// <summary>The creature stream can actually render.</summary>
    internal static bool StreamsAvailable
    {
        get { return IsAvailable && Effects.BloodFxBridge.StreamsAvailable; }
    }

    /// <summary>
    /// One latched note naming why a cut on a blooded creature drew no sustained
    /// stream: the plugin is absent, unavailable, or lacks the wound and stream API.
    /// </summary>
    internal static void NoteStreamsUnavailable(string label)
    {
        // Same order as PlayCore: disabled says nothing, then absent, then unavailable. Only the
        // last case names the missing APIs.
        if (!Enabled)
        {
            return;
        }

        if (!BloodFxPluginPresent())
        {
            NoteBloodFxAbsent();
            return;
        }

        if (!Effects.BloodFxBridge.IsAvailable)
        {
            NoteBloodFxUnavailable();
            return;
        }

        if (LogGate.Once("BetterArmory.BloodFx.woundStreamApi", LogScope.Session))
        {
            BetterArmory.Plugin.Log?.LogWarning(
                "[BetterArmory.BloodFx] ZENRIRIXBloodFX lacks the creature-wound API (missing: " +
                (Effects.BloodFxBridge.WoundApiMissing ?? "?") + ") and the creature-stream API (missing: " +
                (Effects.BloodFxBridge.StreamsMissing ?? "?") + "); " + label +
                " cuts draw their burst only; update ZENRIRIXBloodFX (wounds need BloodVFX 1.1.5, streams 1.1.1).");
        }
    }

    /// <summary>
    /// Starts a chainsaw cut's sustained spray. Returns whether the stream will draw;
    /// callers use false to keep the burst-only fallback.
    /// </summary>
    internal static bool BeginSpray(int key, Transform creatureRoot,
                                    ChainsawSprayPose pose, float scale, string label, Color tint)
    {
        if (creatureRoot == null || pose == null || !StreamsAvailable)
        {
            return false;
        }

        // NaN or infinity becomes 1. Any other value is floored, so 0 or -3 becomes 0.01.
        float safeScale = (float.IsNaN(scale) || float.IsInfinity(scale)) ? 1f : Mathf.Max(0.01f, scale);
        return Effects.BloodFxBridge.BeginCreatureStream(key, creatureRoot, pose,
                                                         safeScale, label, tint);
    }

    /// <summary>Intensity pulse for a running stream.</summary>
    internal static void PulseSpray(int key, float intensity)
    {
        // Pulse and End check only StreamsAvailable, not Enabled, so a stream begun before blood
        // was switched off can still be pulsed and ended.
        if (!Effects.BloodFxBridge.StreamsAvailable)
        {
            return;
        }
        // NaN becomes 0. Clamp01 sends +infinity to 1 and -infinity to 0.
        Effects.BloodFxBridge.PulseCreatureStream(key,
                                                  float.IsNaN(intensity) ? 0f : Mathf.Clamp01(intensity));
    }

    /// <summary>Ends the stream.</summary>
    internal static void EndSpray(int key, string reason)
    {
        if (!Effects.BloodFxBridge.StreamsAvailable)
        {
            return;
        }
        Effects.BloodFxBridge.EndCreatureStream(key, reason);
    }

    #region Local wound and exterior mark

    /// <summary>
    /// Whether a localized wound can render: blood is available and the bridge
    /// has the wound API.
    /// </summary>
    internal static bool WoundsAvailable
    {
        get { return IsAvailable && Effects.BloodFxBridge.HasWoundApi; }
    }

    /// <summary>
    /// Opens a localized wound at a cut or impact point. Returns false when the
    /// wound did not open, so the caller keeps its burst.
    /// </summary>
    internal static bool BeginWound(int key, Transform anchor,
        Vector3 localPoint, Vector3 localDirection, Color tint, float scale, string label)
    {
        // Key 0 never opens a wound. EndWound likewise ignores 0, so 0 works as a "no wound" key.
        if (key == 0 || anchor == null || !IsFinite(localPoint) || !IsFinite(localDirection)
            || !WoundsAvailable)
        {
            return false;
        }

        return Effects.BloodFxBridge.BeginCreatureWound(key, anchor, localPoint,
            localDirection, tint, SafeWoundScale(scale), label);
    }

    /// <summary>Intensity pulse for an open wound.</summary>
    internal static void PulseWound(int key, float intensity, Vector3 cutDirection)
    {
        if (!Effects.BloodFxBridge.HasWoundApi)
        {
            return;
        }
        // A non-finite cut direction is passed as zero rather than rejected, so the pulse still
        // lands.
        Effects.BloodFxBridge.PulseCreatureWound(key,
            float.IsNaN(intensity) ? 0f : Mathf.Clamp01(intensity),
            IsFinite(cutDirection) ? cutDirection : Vector3.zero);
    }

    /// <summary>
    /// A short slash effect for a melee strike against a blooded creature. Returns
    /// false when the plugin or its wound API is absent.
    /// </summary>
    internal static bool PlaySlash(int key, Vector3 point, Vector3 direction,
        Color tint, float scale)
    {
        if (!IsFinite(point) || !IsFinite(direction) || !WoundsAvailable)
        {
            return false;
        }

        return Effects.BloodFxBridge.PlayCreatureSlash(key, point, direction, tint,
            SafeWoundScale(scale));
    }

    /// <summary>Releases one wound.</summary>
    internal static void EndWound(int key, string reason)
    {
        if (key == 0 || !Effects.BloodFxBridge.HasWoundApi)
        {
            return;
        }
        Effects.BloodFxBridge.EndCreatureWound(key, reason);
    }

    /// <summary>
    /// Places one wound mark on an enemy body. Returns whether a mark was placed.
    /// </summary>
    internal static bool PlaceBodyMark(int key, Transform anchor,
        Vector3 worldSurface, Vector3 worldDirection, Color tint, float scale, string label)
    {
        if (anchor == null || !IsFinite(worldSurface) || !IsFinite(worldDirection)
            || !WoundsAvailable)
        {
            return false;
        }

        // The bridge returns the placed mark, or null when nothing was placed.
        return Effects.BloodFxBridge.PlaceCreatureBodyMark(key, anchor, worldSurface,
            worldDirection, tint, SafeWoundScale(scale), label) != null;
    }

    /// <summary>A non-finite scale falls back to one.</summary>
    private static float SafeWoundScale(float scale)
    {
        // Same rule as BeginSpray: 2.5 stays 2.5, 0 becomes 0.01, and NaN becomes 1.
        return (float.IsNaN(scale) || float.IsInfinity(scale)) ? 1f : Mathf.Max(0.01f, scale);
    }

    #endregion

    // Not const, so blood can be switched off at runtime.
    internal static bool Enabled = true;
}
