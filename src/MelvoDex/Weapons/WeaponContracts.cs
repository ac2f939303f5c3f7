/*
 * Declares the delegates and interfaces through which weapon code reaches pluggable behaviour:
 * equip cues, interact raycasts, shot redirection, thrown-object passes and first-person weapon
 * data. It also declares small enums for foley families, ground-fire visuals and legacy scrap-save
 * handling.
 */
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// lastCueAt is passed by ref, so a handler can update the caller's stored time directly.
/// </summary>
internal delegate void ExternalEquipHandler(CyviMexBase weapon, ref float lastCueAt);

/// <summary>
/// Shaped like a raycast. It returns whether something was hit, and because hit is an out parameter
/// it is assigned in every case.
/// </summary>
internal delegate bool InteractRaycastHook(Ray ray, out RaycastHit hit, float maxDistance, int layerMask);

internal enum FoleyFamily
{
    LongGun,
    Pistol,
}

internal enum GroundFireVisual
{
    FlamethrowerVanilla,
    MolotovSustainedVanilla,
}

internal enum LegacyScrapSaveDecision
{
    None,
    Shim,
    Mismatch,
}

internal enum LegacyScrapSaveEntry
{
    Plain,
    Scrap,
    LegacyWeapon,
    Aborts,
}

internal interface IShotRedirectProvider
{
    int MaxRedirects { get; }
    float SurfaceToleranceMeters { get; }
    bool HasLiveRedirects { get; }
    bool TryRedirect(Vector3 origin, Vector3 direction, float maxDistance, bool worldHit, Vector3 hitPoint, float hitDistance, out ShotRedirect redirect);
    /// <summary>
    /// The redirect is passed with in, by read-only reference, so the callee cannot reassign it.
    /// </summary>
    Vector3 MapVector(in ShotRedirect redirect, Vector3 vector);
    void ReportShotThrough(in ShotRedirect first, string weaponId, int segments);
    void ReportProjectileThrough(in ShotRedirect redirect, string kind, uint projectileId, string role);
}

internal interface IThrownPass
{
    void Step();
    void RestoreAll();
}

internal interface IThrownPassProvider
{
    IThrownPass TryBegin(Rigidbody body, Collider collider, float radius, string kind, uint throwId);
}

internal interface IY4NGZFpWeapon
{
    string FpConfigId { get; }
    GrabbableObject FpGrabbable { get; }
    ShotgunItem FpLegacyShotgun { get; }
}
