/*
 * Holds one static WeaponConfig per built-in weapon, each filled by an object initializer, plus a
 * private list of configs added at runtime through AddExternal. The configs fall into three
 * groups: the flamethrower, reached only through All; the eleven entries of OwnNativeWeapons; and
 * the externals. The enumeration methods chain these groups in a fixed order, and ById searches
 * them in that same order. ById returns the first Id match, or the heavy shotgun when nothing
 * matches. AddExternal relies on that fallback to detect ids already taken, so lookups and
 * registration stay consistent only while every id is unique.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class WeaponCatalog
{
    /// <summary>
    /// Each Id constant is the key that ById and AddExternal compare. Ids must stay distinct across
    /// every entry here, since ById returns the first match and a clash would hide the later entry.
    /// </summary>
    internal const string HeavyShotgunId = "heavy_shotgun";

    /// <summary>
    /// Also the object ById returns for any id it cannot find. ReloadSeconds 3.167 matches the
    /// staged timings for one round: 0.65 start + 0.866667 per round + 1.65 end = 3.166667. Fields
    /// left out of an initializer keep WeaponConfig's defaults, here and in every entry below.
    /// </summary>
    internal static readonly WeaponConfig HeavyShotgun = new()
    {
        Id = HeavyShotgunId,
        DisplayName = "Heavy Shotgun",
        Native = true,
        AmmoType = WeaponAmmoType.ShotgunShells,
        FireMode = WeaponFireMode.HitscanPellets,
        MagazineSize = 4,
        ReloadFillsMagazine = true,
        ReloadIsInterruptible = true,
        FireCooldownSeconds = 0.7f,
        FireCycleSeconds = 1.133333f,
        ReloadSeconds = 3.167f,
        ReloadStartSeconds = 0.65f,
        ReloadPerRoundSeconds = 0.866667f,
        ReloadEndSeconds = 1.65f,
        ReloadLoopCueOffsetSeconds = -0.04f,
        ReloadEndCueDelaySeconds = 0.84f,
        ReloadEmptySeconds = 0f,
        RecoilPitchDegrees = 6.0f,
        RecoilYawDegrees = 1.1f,
        RecoilRecoverySpeed = 7.0f,
        RecoilCameraRecoverySpeed = 4.0f,
        RecoilPermanentClimbFraction = 0.20f,
        RecoilBloomScale = 0.257f,
        PelletCount = 10,
        SpreadDegrees = 11f,
        MaxRangeMeters = 30f,
        EnemyDamageClose = 1,
        EnemyDamageFar = 1,
        EnemyShotForceCapNear = 5,
        EnemyShotForceCapMid = 3,
        EnemyShotForceCapFar = 2,
        PlayerDamageClose = 100,
        PlayerDamageFar = 25,
        CrosshairFamily = WeaponCrosshairFamily.ShotgunBracket,
        MoveBloomMaxDegrees = 0f,
        SprintBloomDegrees = 0f,
        AirborneBloomDegrees = 0.6f,
        CrouchSpreadMultiplier = 0.85f,
        ShotBloomPerShotDegrees = 0.6f,
        ShotBloomMaxDegrees = 1.8f,
        SpreadIsCosmetic = false,
        Weight = 1.15f,
        TwoHanded = false,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        CanBeGrabbedBeforeGameStart = false,
        GrabAnimation = "HoldShotgun",
        GrabAnimationTime = 0f,
        VerticalOffset = 0.095f,
        FloorYOffset = 82,
        RestingRotation = new Vector3(-10.5f, 0f, -146.8f),
        HeldRotationOffset = new Vector3(-90.89f, -1.5f, 0f),
        HeldPositionOffset = new Vector3(0f, 0.39f, 0f),
        MeshOffset = true,
        ReuseVanillaShotgunItemAssets = true,
        PreserveLegacyNetworkHash = true,
        NativeVisualConfigIsDelta = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_03",
        MuzzleFlashScale = 1f,
        VanillaFlareScale = 1f,
        ShotNoiseRange = 30f,
        ShotNoiseLoudness = 1f,
        CreditsWorth = 110,
        ShopPrice = 220,
        ShopDescription = "A short, brutal pump gun built for corridors. Wide pattern, heavy kick, and it feeds from the same shells the company's own shotgun uses."
    };

    internal const string RevolverId = "revolver";

    /// <summary>
    /// ReloadSeconds 8.5 equals the staged timings for a full six-round cylinder: 1.553333 start +
    /// 6 × 0.766667 per round + 2.346667 end = 8.5.
    /// </summary>
    internal static readonly WeaponConfig Revolver = new()
    {
        Id = RevolverId,
        DisplayName = "Revolver",
        Native = true,
        AmmoType = WeaponAmmoType.SmallCaliberRounds,
        FireMode = WeaponFireMode.HitscanSingle,
        MagazineSize = 6,
        ReloadFillsMagazine = true,
        ReloadEjectsUnspent = true,
        FireCooldownSeconds = 0.7f,
        FireCycleSeconds = 0.5f,
        ReloadSeconds = 8.5f,
        ReloadStartSeconds = 1.553333f,
        ReloadPerRoundSeconds = 0.766667f,
        ReloadEndSeconds = 2.346667f,
        ReloadStartCueDelaySeconds = 0.34f,
        ReloadEndCueDelaySeconds = 0.04f,
        ReloadSpinCueSeconds = 7.76f,
        ReloadEjectCueSeconds = 0.644f,
        RecoilPitchDegrees = 4.5f,
        RecoilYawDegrees = 0.7f,
        RecoilRecoverySpeed = 9.0f,
        RecoilCameraRecoverySpeed = 4.5f,
        RecoilBloomScale = 0.233f,
        RecoilPermanentClimbFraction = 0.20f,
        PelletCount = 1,
        SpreadDegrees = 2f,
        MaxRangeMeters = 60f,
        EnemyDamageClose = 2,
        EnemyDamageFar = 2,
        PlayerDamageClose = 60,
        PlayerDamageFar = 30,
        CrosshairFamily = WeaponCrosshairFamily.Pistol,
        MoveBloomMaxDegrees = 0.5f,
        SprintBloomDegrees = 0.35f,
        AirborneBloomDegrees = 0.9f,
        CrouchSpreadMultiplier = 0.65f,
        ShotBloomPerShotDegrees = 0.4f,
        ShotBloomMaxDegrees = 1.2f,
        SpreadIsCosmetic = false,
        Weight = 1.15f,
        TwoHanded = false,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        CanBeGrabbedBeforeGameStart = false,
        GrabAnimation = "HoldShotgun",
        GrabAnimationTime = 0f,
        VerticalOffset = 0.085f,
        FloorYOffset = 89,
        RestingRotation = new Vector3(-10.1f, 0f, -146.5f),
        HeldRotationOffset = new Vector3(-90.89f, -1.5f, 0f),
        HeldPositionOffset = new Vector3(0f, 0.39f, 0f),
        MeshOffset = true,
        ReuseVanillaShotgunItemAssets = true,
        PreserveLegacyNetworkHash = true,
        NativeVisualConfigIsDelta = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_02",
        MuzzleFlashScale = 1f,
        VanillaFlareScale = 0.7f,
        ShotNoiseRange = 26f,
        ShotNoiseLoudness = 0.85f,
        CreditsWorth = 80,
        ShopPrice = 80,
        ShopDescription = "A cylinder, no magazine, nothing to jam. Deliberate work at short range; the reload is slow enough that you will want cover for it."
    };

    internal const string FlameThrowerId = "flame_thrower";

    /// <summary>
    /// Unlike the other entries, it sets no Native flag and is absent from OwnNativeWeapons. So
    /// All, AllOwned and AllRegistered return it, but OwnNative and AllNative do not, and
    /// IsOwnNative gives false for it.
    /// </summary>
    internal static readonly WeaponConfig FlameThrower = new()
    {
        Id = FlameThrowerId,
        DisplayName = "Flamethrower",
        AmmoType = WeaponAmmoType.Fuel,
        FireMode = WeaponFireMode.ContinuousStream,
        MagazineSize = 100,
        ReloadFillsMagazine = true,
        ReloadStartCueDelaySeconds = 0.03f,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilRecoverySpeed = 0f,
        PelletCount = 0,
        SpreadDegrees = 0f,
        FireCooldownSeconds = 0f,
        EnemyDamageClose = 1,
        EnemyDamageFar = 1,
        PlayerDamageClose = 1,
        PlayerDamageFar = 1,
        Weight = 1.18f,
        TwoHanded = true,
        TwoHandedAnimation = true,
        CrosshairFamily = WeaponCrosshairFamily.Stream,
        RecoilBloomScale = 0f,
        CreditsWorth = 120,
        ShopPrice = 120,
        ShopDescription = "Sprays burning fuel in a short cone and leaves the floor alight behind it. Runs off fuel tanks, not rounds. Mind the tank on your back."
    };

    internal const string MX16A4Id = "mx16a4";

    /// <summary>
    /// At 750 rounds per minute, one round takes 60 / 750 = 0.08 s. FireCycleSeconds is left at 0,
    /// as in the pistol and RPG entries, which also give RoundsPerMinute.
    /// </summary>
    internal static readonly WeaponConfig MX16A4 = new()
    {
        Id = MX16A4Id,
        DisplayName = "Assault Rifle",
        Native = true,
        AmmoType = WeaponAmmoType.HeavyCaliberRounds,
        FireMode = WeaponFireMode.FullAutoHitscan,
        MagazineSize = 30,
        ReloadFillsMagazine = true,
        ReloadSeconds = 2.7f,
        RoundsPerMinute = 750f,
        FireCycleSeconds = 0f,
        PelletCount = 1,
        SpreadDegrees = 2f,
        MaxRangeMeters = 80f,
        EnemyDamageClose = 1,
        EnemyDamageFar = 1,
        PlayerDamageClose = 28,
        PlayerDamageFar = 18,
        CrosshairFamily = WeaponCrosshairFamily.Rifle,
        MoveBloomMaxDegrees = 1f,
        SprintBloomDegrees = 0.8f,
        AirborneBloomDegrees = 1.8f,
        CrouchSpreadMultiplier = 0.6f,
        ShotBloomPerShotDegrees = 0.35f,
        ShotBloomMaxDegrees = 3f,
        RecoilPitchDegrees = 3.2f,
        RecoilYawDegrees = 0.7f,
        RecoilRecoverySpeed = 6.5f,
        RecoilCameraRecoverySpeed = 5f,
        RecoilBloomScale = 0.263f,
        RecoilPermanentClimbFraction = 0.25f,
        Weight = 1.16f,
        TwoHanded = true,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = true,
        VerticalOffset = 0.205f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_02",
        MuzzleFlashScale = 0.8f,
        VanillaFlareScale = 0.7f,
        ShotNoiseRange = 30f,
        ShotNoiseLoudness = 0.9f,
        CreditsWorth = 140,
        ShopPrice = 280,
        ShopDescription = "Select-fire rifle chambered for heavy calibre. Holds a long burst, and the cone opens up fast if you hold the trigger down. Two hands, always."
    };

    internal const string Kar98KId = "kar98k";

    /// <summary>
    /// RoundsPerMinute and FireCycleSeconds describe the same interval: 60 / 0.96666664 ≈ 62.069
    /// rounds per minute. ReloadSeconds and ReloadEmptySeconds are equal.
    /// </summary>
    internal static readonly WeaponConfig Kar98K = new()
    {
        Id = Kar98KId,
        DisplayName = "Bolt-Action Rifle",
        Native = true,
        AmmoType = WeaponAmmoType.HeavyCaliberRounds,
        FireMode = WeaponFireMode.HitscanSingle,
        MagazineSize = 5,
        ReloadFillsMagazine = true,
        RoundsPerMinute = 62.068966f,
        FireCycleSeconds = 0.96666664f,
        FireMechanicalRefireHoldSeconds = new[] { 0f, 1.06f },
        ReloadSeconds = 4.6667f,
        ReloadEmptySeconds = 4.6667f,
        ReloadStartSeconds = 1.2667f,
        ReloadPerRoundSeconds = 0.7667f,
        ReloadEndSeconds = 2f,
        PelletCount = 1,
        SpreadDegrees = 0.65f,
        MaxRangeMeters = 110f,
        EnemyDamageClose = 2,
        EnemyDamageFar = 2,
        PlayerDamageClose = 85,
        PlayerDamageFar = 55,
        CrosshairFamily = WeaponCrosshairFamily.Marksman,
        MoveBloomMaxDegrees = 1.4f,
        SprintBloomDegrees = 1.2f,
        AirborneBloomDegrees = 2.4f,
        CrouchSpreadMultiplier = 0.5f,
        ShotBloomPerShotDegrees = 0.5f,
        ShotBloomMaxDegrees = 1f,
        RecoilPitchDegrees = 7.5f,
        RecoilYawDegrees = 1f,
        RecoilRecoverySpeed = 5.5f,
        RecoilCameraRecoverySpeed = 3.5f,
        RecoilPermanentClimbFraction = 0.35f,
        RecoilBloomScale = 0.28f,
        Weight = 1.2f,
        TwoHanded = true,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = true,
        VerticalOffset = 0.025f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 90f),
        ReuseVanillaShotgunItemAssets = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_03",
        MuzzleFlashScale = 1f,
        VanillaFlareScale = 0.9f,
        ShotNoiseRange = 38f,
        ShotNoiseLoudness = 1f,
        CreditsWorth = 165,
        ShopPrice = 165,
        ShopDescription = "Bolt-action marksman rifle on heavy calibre. The tightest shot in the catalogue if you stand still for it, and nearly useless on the move."
    };

    internal const string X18Id = "x18";

    /// <summary>
    /// At 900 rounds per minute, one round takes 60 / 900 ≈ 0.067 s. It is the only entry that sets
    /// EnemyForce at the top level instead of the EnemyDamageClose/Far pair.
    /// </summary>
    internal static readonly WeaponConfig X18 = new()
    {
        Id = X18Id,
        DisplayName = "Pistol",
        Native = true,
        AmmoType = WeaponAmmoType.SmallCaliberRounds,
        FireMode = WeaponFireMode.HitscanSingle,
        MagazineSize = 17,
        ReloadFillsMagazine = true,
        ReloadSeconds = 2.316667f,
        ReloadEmptySeconds = 2.583333f,
        RoundsPerMinute = 900f,
        FireCycleSeconds = 0f,
        PelletCount = 1,
        SpreadDegrees = 2.2f,
        MaxRangeMeters = 55f,
        EnemyForce = 0.5f,
        PlayerDamageClose = 22,
        PlayerDamageFar = 12,
        CrosshairFamily = WeaponCrosshairFamily.Pistol,
        MoveBloomMaxDegrees = 0.65f,
        SprintBloomDegrees = 0.5f,
        AirborneBloomDegrees = 1.1f,
        CrouchSpreadMultiplier = 0.65f,
        ShotBloomPerShotDegrees = 0.28f,
        ShotBloomMaxDegrees = 2.4f,
        RecoilPitchDegrees = 2.2f,
        RecoilYawDegrees = 0.45f,
        RecoilRecoverySpeed = 8.5f,
        RecoilCameraRecoverySpeed = 5f,
        RecoilPermanentClimbFraction = 0.2f,
        RecoilBloomScale = 0.215f,
        Weight = 1.06f,
        TwoHanded = false,
        TwoHandedAnimation = false,
        DefensiveWeapon = true,
        StartsWithSafetyOn = true,
        VerticalOffset = 0.135f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_02",
        MuzzleFlashScale = 0.75f,
        VanillaFlareScale = 0.5f,
        ShotNoiseRange = 24f,
        ShotNoiseLoudness = 0.8f,
        CreditsWorth = 95,
        ShopPrice = 50,
        ShopDescription = "Semi-automatic sidearm on small calibre. One shot per click, a deep magazine, and light enough to keep a hand free for the ladder."
    };

    internal const string Rpg7Id = "rpg7";

    internal const float RocketSeatSeconds = 1.8f;

    /// <summary>
    /// A one-round magazine with EmptyTriggerStartsReload false. ReloadSeconds equals
    /// ReloadEmptySeconds, and 60 rounds per minute is one per second. Rocket is a default
    /// RocketTuning, so all rocket values come from that type's defaults. All four damage fields
    /// are 0.
    /// </summary>
    internal static readonly WeaponConfig Rpg7 = new()
    {
        Id = Rpg7Id,
        DisplayName = "RPG-7",
        Native = true,
        AmmoType = WeaponAmmoType.Rockets,
        FireMode = WeaponFireMode.RocketProjectile,
        MagazineSize = 1,
        ReloadFillsMagazine = true,
        EmptyTriggerStartsReload = false,
        RandomizeFireClips = true,
        RequiresWorldBundle = true,
        ReloadSeconds = 4.1667f,
        ReloadEmptySeconds = 4.1667f,
        RoundsPerMinute = 60f,
        FireCycleSeconds = 0f,
        PelletCount = 1,
        SpreadDegrees = 0f,
        MaxRangeMeters = 240f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        CrosshairFamily = WeaponCrosshairFamily.Projectile,
        RecoilBloomScale = 0f,
        SpreadIsCosmetic = false,
        RecoilPitchDegrees = 3f,
        RecoilYawDegrees = 0.5f,
        RecoilRecoverySpeed = 5f,
        RecoilCameraRecoverySpeed = 5f,
        RecoilPermanentClimbFraction = 0.1f,
        Weight = 1.25f,
        TwoHanded = true,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = true,
        VerticalOffset = 0.085f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 90f),
        ReuseVanillaShotgunItemAssets = true,
        MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_03",
        MuzzleFlashScale = 1.6f,
        VanillaFlareScale = 1.3f,
        ShotNoiseRange = 45f,
        ShotNoiseLoudness = 1f,
        CreditsWorth = 500,
        ShopPrice = 500,
        ShopDescription = "A shoulder-fired launcher that puts one rocket wherever you point it, so check what is behind you and how close you are standing before you pull the trigger.",
        Rocket = new RocketTuning()
    };

    internal const string ChainsawId = "chainsaw";

    /// <summary>
    /// All damage fields are 0 and AmmoType is None. The saw's own tuning is a default
    /// ChainsawTuning instance.
    /// </summary>
    internal static readonly WeaponConfig Chainsaw = new()
    {
        Id = ChainsawId,
        DisplayName = "Chainsaw",
        Native = true,
        AmmoType = WeaponAmmoType.None,
        FireMode = WeaponFireMode.Melee,
        MagazineSize = 1,
        ReloadFillsMagazine = true,
        EmptyTriggerStartsReload = false,
        RequiresWorldBundle = true,
        PelletCount = 1,
        SpreadDegrees = 0f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilPermanentClimbFraction = 0f,
        CrosshairFamily = WeaponCrosshairFamily.Projectile,
        RecoilBloomScale = 0f,
        SpreadIsCosmetic = false,
        Weight = 1.25f,
        TwoHanded = true,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        VerticalOffset = 0.07f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        CreditsWorth = 400,
        ShopPrice = 250,
        ShopDescription = "A two-stroke chainsaw. Hold left mouse to rev it and cut whatever the bar touches; press R to pull the starter cord, a few times, to start it, and again after a stall. On a running saw, R tops the rev meter back up.",
        Chainsaw = new ChainsawTuning()
    };

    internal const string FireAxeId = "fireaxe";

    /// <summary>
    /// Top-level damage fields are 0; the swing numbers sit in MeleeSwing. Contact at 0.5 s falls
    /// halfway through the 1.0 s clip, and the 1.05 s cadence leaves 0.05 s after the clip ends.
    /// PickupColliderExtension widens the pickup collider only on the x axis.
    /// </summary>
    internal static readonly WeaponConfig FireAxe = new()
    {
        Id = FireAxeId,
        DisplayName = "Fire Axe",
        Native = true,
        AmmoType = WeaponAmmoType.None,
        FireMode = WeaponFireMode.MeleeSwing,
        MagazineSize = 1,
        ReloadFillsMagazine = true,
        EmptyTriggerStartsReload = false,
        RequiresWorldBundle = true,
        HidesMagazineHud = true,
        PelletCount = 1,
        SpreadDegrees = 0f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilPermanentClimbFraction = 0f,
        CrosshairFamily = WeaponCrosshairFamily.Projectile,
        RecoilBloomScale = 0f,
        SpreadIsCosmetic = false,
        Weight = 1.1f,
        TwoHanded = false,
        TwoHandedAnimation = true,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        VerticalOffset = 0.012f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 90f),
        PickupColliderExtension = new Vector3(0.03f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        ShopPrice = 150,
        CreditsWorth = 150,
        ShopDescription = "A red fire axe. Left mouse swings it; slow, but each hit lands like two shovel blows.",
        ToolTips = new[] { "Swing : [LMB]" },
        MeleeSwing = new MeleeSwingProfile
        {
            SwingClipSeconds = 1.0f,
            ContactSeconds = 0.5f,
            CadenceSeconds = 1.05f,
            ReachMetres = 1.5f,
            RadiusMetres = 0.5f,
            EnemyForce = 2f,
            PlayerDamage = 20,
            AlternateClips = 0,
            HitId = 1,
            FpSwingTrigger = "ZENRIRIX_FireAxeFP_Swing",
            TpSwingTrigger = "ZENRIRIX_FireAxeTP_Swing",
            WorldContactKind = WeaponWorldContactKind.MeleeChop
        }
    };

    internal const string ExtinguisherId = "extinguisher";

    /// <summary>
    /// The only entry here that sets CanReload false. MagazineSize comes from
    /// ExtinguisherRules.ChargeUnits, so changing that constant changes this capacity too. Its
    /// tuning is a default ExtinguisherTuning.
    /// </summary>
    internal static readonly WeaponConfig Extinguisher = new()
    {
        Id = ExtinguisherId,
        DisplayName = "Extinguisher",
        Native = true,
        AmmoType = WeaponAmmoType.None,
        FireMode = WeaponFireMode.ExtinguisherStream,
        MagazineSize = ExtinguisherRules.ChargeUnits,
        CanReload = false,
        ReloadFillsMagazine = false,
        EmptyTriggerStartsReload = false,
        RequiresWorldBundle = true,
        PelletCount = 0,
        SpreadDegrees = 0f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilPermanentClimbFraction = 0f,
        CrosshairFamily = WeaponCrosshairFamily.Stream,
        RecoilBloomScale = 0f,
        Weight = 1.08f,
        TwoHanded = false,
        TwoHandedAnimation = true,
        StartsWithSafetyOn = false,
        VerticalOffset = 0f,
        FloorYOffset = 335,
        RestingRotation = new Vector3(0f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        CreditsWorth = 80,
        ShopPrice = 80,
        ShopDescription = "Sprays a slowing cloud that puts out fires. Cannot be refilled.",
        ToolTips = new[] { "Spray : [LMB]" },
        Extinguisher = new ExtinguisherTuning()
    };

    internal const string CrowbarId = "crowbar";

    /// <summary>
    /// CadenceSeconds equals SwingClipSeconds at 0.6 s, so a new swing may follow as the clip ends.
    /// Contact at 0.233333 s is about 39% into the clip, and PlayerDamage 10 is half the fire axe's
    /// 20.
    /// </summary>
    internal static readonly WeaponConfig Crowbar = new()
    {
        Id = CrowbarId,
        DisplayName = "Crowbar",
        Native = true,
        AmmoType = WeaponAmmoType.None,
        FireMode = WeaponFireMode.MeleeSwing,
        MagazineSize = 1,
        ReloadFillsMagazine = true,
        EmptyTriggerStartsReload = false,
        RequiresWorldBundle = true,
        HidesMagazineHud = true,
        PelletCount = 1,
        SpreadDegrees = 0f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilPermanentClimbFraction = 0f,
        CrosshairFamily = WeaponCrosshairFamily.Projectile,
        RecoilBloomScale = 0f,
        SpreadIsCosmetic = false,
        Weight = 1.05f,
        TwoHanded = false,
        TwoHandedAnimation = false,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        VerticalOffset = 0.0229f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 90f),
        PickupColliderExtension = new Vector3(0.01f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        ShopPrice = 40,
        CreditsWorth = 60,
        ShopDescription =
            "A steel crowbar. Left mouse swings it; quick, and each hit lands like one shovel blow.",
        ToolTips = new[] { "Swing : [LMB]" },
        MeleeSwing = new MeleeSwingProfile
        {
            SwingClipSeconds = 0.6f,
            ContactSeconds = 0.233333f,
            CadenceSeconds = 0.6f,
            ReachMetres = 1.22f,
            RadiusMetres = 0.5f,
            EnemyForce = 1f,
            PlayerDamage = 10,
            AlternateClips = 0,
            HitId = 1,
            FpSwingTrigger = "ZENRIRIX_CrowbarFP_Swing",
            TpSwingTrigger = "ZENRIRIX_CrowbarTP_Swing",
            WorldContactKind = WeaponWorldContactKind.MeleeBlunt
        }
    };

    internal const string MacheteId = "machete";

    /// <summary>
    /// The 0.45 s cadence is slightly longer than the 0.433333 s clip, and contact at 0.2 s comes a
    /// little before the clip's midpoint.
    /// </summary>
    internal static readonly WeaponConfig Machete = new()
    {
        Id = MacheteId,
        DisplayName = "Machete",
        Native = true,
        AmmoType = WeaponAmmoType.None,
        FireMode = WeaponFireMode.MeleeSwing,
        MagazineSize = 1,
        ReloadFillsMagazine = true,
        EmptyTriggerStartsReload = false,
        RequiresWorldBundle = true,
        HidesMagazineHud = true,
        PelletCount = 1,
        SpreadDegrees = 0f,
        EnemyDamageClose = 0,
        EnemyDamageFar = 0,
        PlayerDamageClose = 0,
        PlayerDamageFar = 0,
        RecoilPitchDegrees = 0f,
        RecoilYawDegrees = 0f,
        RecoilPermanentClimbFraction = 0f,
        CrosshairFamily = WeaponCrosshairFamily.Projectile,
        RecoilBloomScale = 0f,
        SpreadIsCosmetic = false,
        Weight = 1.05f,
        TwoHanded = false,
        TwoHandedAnimation = false,
        DefensiveWeapon = true,
        StartsWithSafetyOn = false,
        VerticalOffset = 0.0083f,
        FloorYOffset = 270,
        RestingRotation = new Vector3(0f, 0f, 90f),
        PickupColliderExtension = new Vector3(0.034f, 0f, 0f),
        ReuseVanillaShotgunItemAssets = true,
        ShopPrice = 90,
        CreditsWorth = 90,
        ShopDescription =
            "A long machete. Left mouse swings it, forehand then backhand; quick, and each hit lands like one shovel blow.",
        ToolTips = new[] { "Swing : [LMB]" },
        MeleeSwing = new MeleeSwingProfile
        {
            SwingClipSeconds = 0.433333f,
            ContactSeconds = 0.2f,
            CadenceSeconds = 0.45f,
            ReachMetres = 1.19f,
            RadiusMetres = 0.5f,
            EnemyForce = 1f,
            PlayerDamage = 10,
            // Forehand and backhand in alternation.
            AlternateClips = 2,
            HitId = 1,
            FpSwingTrigger = "ZENRIRIX_MacheteFP_Swing",
            TpSwingTrigger = "ZENRIRIX_MacheteTP_Swing",
            WorldContactKind = WeaponWorldContactKind.MeleeSlash
        }
    };

    /// <summary>
    /// Yields only the flamethrower. It is the first group in AllOwned, AllRegistered and ById's
    /// search.
    /// </summary>
    internal static IEnumerable<WeaponConfig> All()
    {
        yield return FlameThrower;
    }

    /// <summary>
    /// Static field initializers run in textual order, so this array must stay below the configs it
    /// lists; placed above them, it would capture null entries. Its order is the order OwnNative,
    /// AllNative and ById walk.
    /// </summary>
    internal static readonly WeaponConfig[] OwnNativeWeapons =
        { HeavyShotgun, Revolver, MX16A4, Kar98K, X18, Rpg7, Chainsaw, FireAxe, Extinguisher, Crowbar, Machete };

    /// <summary>
    /// A lazy iterator over the array, so nothing runs until a caller enumerates it.
    /// </summary>
    internal static IEnumerable<WeaponConfig> OwnNative()
    {
        for (int index = 0; index < OwnNativeWeapons.Length; index++)
        {
            yield return OwnNativeWeapons[index];
        }
    }

    /// <summary>
    /// Checks identity with ReferenceEquals, so a different WeaponConfig object that carries the
    /// same Id returns false. Null returns false at once.
    /// </summary>
    internal static bool IsOwnNative(WeaponConfig config)
    {
        if (config == null)
        {
            return false;
        }

        for (int index = 0; index < OwnNativeWeapons.Length; index++)
        {
            if (ReferenceEquals(config, OwnNativeWeapons[index]))
            {
                return true;
            }
        }

        return false;
    }

    // Own natives plus the natives registered from outside at runtime.
    internal static IEnumerable<WeaponConfig> AllNative()
    {
        for (int index = 0; index < OwnNativeWeapons.Length; index++)
        {
            yield return OwnNativeWeapons[index];
        }

        // Externals.Count is read on every step. Configs added while a caller is still enumerating
        // are therefore yielded too, with none of the collection-modified exception a foreach over
        // the list would raise.
        for (int index = 0; index < Externals.Count; index++)
        {
            yield return Externals[index];
        }
    }

    /// <summary>
    /// The flamethrower first, then the eleven own natives. Externals are left out, which is what
    /// separates this from AllRegistered.
    /// </summary>
    internal static IEnumerable<WeaponConfig> AllOwned()
    {
        foreach (WeaponConfig config in All())
        {
            yield return config;
        }

        foreach (WeaponConfig config in OwnNative())
        {
            yield return config;
        }
    }

    /// <summary>
    /// Same order as ById's search: All, then own natives, then externals.
    /// </summary>
    internal static IEnumerable<WeaponConfig> AllRegistered()
    {
        foreach (WeaponConfig config in All())
        {
            yield return config;
        }

        foreach (WeaponConfig config in AllNative())
        {
            yield return config;
        }
    }

    // Unknown ids fall back to the heavy shotgun.
    internal static WeaponConfig ById(string id)
    {
        // The first match wins. Because AddExternal refuses ids that are already taken, an
        // external can never shadow a built-in entry.
        foreach (WeaponConfig config in All())
        {
            // String == compares ordinally and is case-sensitive, so "Revolver" does not find the
            // revolver and falls through to the heavy shotgun.
            if (config.Id == id)
            {
                return config;
            }
        }

        for (int index = 0; index < OwnNativeWeapons.Length; index++)
        {
            WeaponConfig config = OwnNativeWeapons[index];
            if (config.Id == id)
            {
                return config;
            }
        }

        for (int index = 0; index < Externals.Count; index++)
        {
            WeaponConfig config = Externals[index];
            if (config.Id == id)
            {
                return config;
            }
        }

        // A null or empty id also ends here, since every entry shown has a non-empty Id and
        // AddExternal rejects empty ones. A caller can tell a miss from a real heavy_shotgun
        // lookup only by comparing the returned Id.
        return HeavyShotgun;
    }

    /// <summary>
    /// Private, so AddExternal is its only writer, and nothing in this class removes entries.
    /// </summary>
    private static readonly List<WeaponConfig> Externals = new List<WeaponConfig>();

    internal static bool AddExternal(WeaponConfig config)
    {
        // The duplicate test leans on ById's fallback. For a new id such as "spear", ById returns
        // the heavy shotgun, whose Id differs, so the config is accepted. For "revolver" or
        // "heavy_shotgun", the returned Id matches and the call returns false.
        if (config == null || string.IsNullOrEmpty(config.Id) || ById(config.Id).Id == config.Id)
        {
            return false;
        }

        // Appended after existing externals, so earlier registrations keep their place in
        // AllNative and ById order.
        Externals.Add(config);
        return true;
    }

    /// <summary>
    /// Only the runtime list is searched, so built-in ids return false even though ById finds them.
    /// Null or empty returns false.
    /// </summary>
    internal static bool IsExternal(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        for (int index = 0; index < Externals.Count; index++)
        {
            if (Externals[index].Id == id)
            {
                return true;
            }
        }

        return false;
    }
}
