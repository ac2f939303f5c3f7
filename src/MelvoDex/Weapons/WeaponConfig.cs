/*
 * Holds one weapon's settings as public fields with defaults, covering ammo, fire mode and
 * magazine through recoil, spread, damage, shop data, held pose and reload timing. It also carries
 * optional tuning objects for rockets, chainsaws, melee swings and extinguishers. Three resolvers
 * derive values from these fields: pickup collider bounds from the mounted bounds plus the
 * extension, the time between shots from rounds per minute or the cooldown, and the reload length
 * from flat, staged or staged-empty timings. The remaining fields are plain data with no logic
 * here.
 */
using System.Linq;
using UnityEngine;

namespace MelvoDex.Weapons;

internal sealed class WeaponConfig
{
    public string Id;
    public string DisplayName;
    public WeaponAmmoType AmmoType;
    public WeaponFireMode FireMode;
    public int MagazineSize = 2;
    public bool EmptyTriggerStartsReload = true;
    public bool CanReload = true;
    public bool ReloadFillsMagazine;
    public bool ReloadEjectsUnspent;
    public bool RandomizeFireClips;
    public bool RequiresWorldBundle;
    public RocketTuning Rocket;
    public ChainsawTuning Chainsaw;
    public MeleeSwingProfile MeleeSwing;
    // Fire extinguisher tuning; null = not an extinguisher.
    public ExtinguisherTuning Extinguisher;
    public bool TriggerOnly;
    public bool HidesMagazineHud;
    public string[] ToolTips;
    public string ScanDescription;
    public float RecoilPitchDegrees = 3.2f;
    public float RecoilYawDegrees = 0.9f;
    public float RecoilRecoverySpeed = 8f;
    public float RecoilCameraRecoverySpeed = 4f;
    public float RecoilPermanentClimbFraction = 0.2f;
    public int PelletCount = 8;
    public float SpreadDegrees = 10f;
    public float FireCooldownSeconds;
    public int EnemyDamageClose = 1;
    public int EnemyDamageFar = 1;
    public int PlayerDamageClose = 20;
    public int PlayerDamageFar = 10;
    public float EnemyCastRadiusMeters = 0.3f;
    // Optional override of the enemy hit force (null = engine default).
    public float? EnemyForce;
    public int EnemyShotForceCapNear;
    public int EnemyShotForceCapMid;
    public int EnemyShotForceCapFar;
    public WeaponCrosshairFamily CrosshairFamily;
    public float MoveBloomMaxDegrees;
    public float SprintBloomDegrees;
    public float AirborneBloomDegrees;
    public float CrouchSpreadMultiplier = 1f;
    public float RecoilBloomScale = 0.35f;
    public float ShotBloomPerShotDegrees;
    public float ShotBloomMaxDegrees;
    public bool SpreadIsCosmetic;
    public bool Native;
    public int CreditsWorth = 90;
    public int ShopPrice = 90;
    public string ShopDescription = string.Empty;
    public float MaxRangeMeters = 60f;
    public float Weight = 1.08f;
    public bool DisallowUtilitySlot = true;
    public bool DefensiveWeapon = true;
    public bool StartsWithSafetyOn = true;
    public bool CanBeGrabbedBeforeGameStart = true;
    public string GrabAnimation = string.Empty;
    public float GrabAnimationTime = 0.3f;
    public float VerticalOffset = 0.06f;
    public Vector3 RestingRotation = Vector3.zero;
    public Vector3 HeldRotationOffset = Vector3.zero;
    public Vector3 HeldPositionOffset = Vector3.zero;
    // Grows the pickup collider bounds along each axis.
    public Vector3 PickupColliderExtension = Vector3.zero;
    public float ReloadSeconds = 1.9f;
    public int FloorYOffset;
    // Staged reload: start, one step per round, end. Unset → ReloadSeconds.
    public float ReloadStartSeconds;
    public float ReloadPerRoundSeconds;
    public float ReloadEndSeconds;
    // Reload time from an empty magazine; 0 = unset.
    public float ReloadEmptySeconds;
    public float ReloadEndCueDelaySeconds;
    public float ReloadStartCueDelaySeconds;
    public float ReloadLoopCueOffsetSeconds;
    public float ReloadSpinCueSeconds;
    public float ReloadEjectCueSeconds;
    public float[] FireMechanicalRefireHoldSeconds;
    public bool ReloadIsInterruptible;
    public float VanillaFlareScale;
    public string MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_01";
    // 1 = the prefab's authored size.
    public float MuzzleFlashScale = 1f;
    public float ShotNoiseRange = 26f;
    public float ShotNoiseLoudness = 0.85f;
    public bool TwoHanded;
    public bool TwoHandedAnimation;
    public bool SpawnsInInteriorsDefault;
    public bool IsScrap;
    public bool MeshOffset;
    public bool ReuseVanillaShotgunItemAssets;
    public bool PreserveLegacyNetworkHash;
    public bool NativeVisualConfigIsDelta;

    internal Bounds ResolvePickupColliderBounds(Bounds mounted)
    {
        // 0.02 m is added to every axis of the mounted size, whether or not that axis is extended.
        float spareClearance = 0.02f;
        var center = mounted.center;
        var size = mounted.size;
        var extension = PickupColliderExtension;
        // The centre moves by half the extension and the size grows by its absolute value, so only
        // the extended side grows: x = 0.4 shifts the centre +0.2 and adds 0.42, and x = -0.4
        // shifts it -0.2 and adds the same 0.42.
        return new Bounds(
            new Vector3(center.x + extension.x * 0.5f, center.y + extension.y * 0.5f,
                center.z + extension.z * 0.5f),
            new Vector3(
                size.x + spareClearance + Mathf.Abs(extension.x),
                size.y + spareClearance + Mathf.Abs(extension.y),
                size.z + spareClearance + Mathf.Abs(extension.z)));
    }

    // Rounds per minute wins when set; otherwise the fire cooldown applies.
    internal float ResolveFireInterval() =>
        RoundsPerMinute > 0f
            ? 60f / RoundsPerMinute
            : Mathf.Max(0f, FireCooldownSeconds);

    /// <summary>
    /// All three stage times must be positive; if any one is 0, staged reloads are off and the flat
    /// ReloadSeconds applies.
    /// </summary>
    internal bool HasStagedReload =>
        ReloadStartSeconds > 0f && ReloadPerRoundSeconds > 0f && ReloadEndSeconds > 0f;

    /// <summary>
    /// Checked independently of HasStagedReload, so an empty reload can use its own time even when
    /// no staged timings are set.
    /// </summary>
    internal bool HasStagedEmptyReload => ReloadEmptySeconds > 0f;

    // Empty reloads use the staged empty time when set; otherwise a staged
    // reload sums start, each drawn round (at least one) and end; else the
    // flat reload time.
    internal float ResolveReloadDuration(bool wasEmpty, int roundsDrawn) =>
        wasEmpty && HasStagedEmptyReload
            ? ReloadEmptySeconds
            : HasStagedReload
                ? ReloadStartSeconds + Mathf.Max(1, roundsDrawn) * ReloadPerRoundSeconds +
                  ReloadEndSeconds
                : ReloadSeconds;
    /// <summary>
    /// Read by ResolveFireInterval; a value of 0 or less leaves FireCooldownSeconds in charge.
    /// </summary>
    public float RoundsPerMinute;
    public float FireCycleSeconds;
}
