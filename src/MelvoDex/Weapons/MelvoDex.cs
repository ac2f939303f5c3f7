/*
 * Declares the enums, flag sets, string constants and small value structs for the weapon code:
 * swing and launch verdicts, ammo and fire modes, reload routes, throw phases and events,
 * wall-mount state, and rocket detonation plans. None of these types has behavior; they only carry
 * values. Some enums depend on their numbers: RocketDetonateReason and WeaponFireMode pin values
 * explicitly, ThrowHoldEvents and WallMountFlags are bit sets, and several enums are byte-backed
 * to keep each value to one byte.
 */
using System;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Byte-backed, so each verdict fits in one byte; Accepted has value 0, which makes it the
    /// default(MeleeSwingVerdict), so an unset verdict reads as Accepted.
    /// </summary>
    internal enum MeleeSwingVerdict : byte
    {
        Accepted,
        NotHolder,
        HolderInvalid,
        BadAim,
        Busy,
        Cadence
    }

    internal enum WeaponCrosshairFamily
    {
        Rifle,
        Marksman,
        Pistol,
        ShotgunBracket,
        Stream,
        Projectile
    }

    internal enum RocketFireRole
    {
        None,
        SpawnAuthoritativeAndBroadcast,
        SpawnPredicted
    }

    /// <summary>
    /// Values are pinned at 0 to 3, so casting to or from int gives these numbers even if the
    /// members are reordered.
    /// </summary>
    internal enum RocketDetonateReason
    {
        Enemy = 0,
        Player = 1,
        World = 2,
        Timeout = 3
    }

    /// <summary>
    /// None is not the first member: it has value 6 and Molotovs 7, while value 0, the default, is
    /// ShotgunShells, so a zeroed field reads as shotgun shells rather than None.
    /// </summary>
    internal enum WeaponAmmoType
    {
        ShotgunShells,
        Fuel,
        Grenades,
        SmallCaliberRounds,
        HeavyCaliberRounds,
        Rockets,
        None,
        Molotovs
    }

    internal enum WeaponFireMode
    {
        HitscanPellets,
        HitscanSingle,
        FullAutoHitscan,
        ContinuousStream,
        /// <summary>
        /// The explicit 4 equals what LobbedProjectile would get anyway after ContinuousStream at
        /// 3, so it pins the value without shifting anything.
        /// </summary>
        LobbedProjectile = 4,
        /// <summary>
        /// Explicit 5, and the members after it count on from 5:
        /// Melee is 6, ExternalShot 7, MeleeSwing 8, ExtinguisherStream 9.
        /// </summary>
        RocketProjectile = 5,
        Melee,
        ExternalShot,
        MeleeSwing,
        ExtinguisherStream,
    }

    internal enum WeaponPropFireMode
    {
        PlayState,
        FireOutTrigger,
        FireTrigger
    }

    internal enum WeaponLandmarkKind
    {
        Muzzle,
        EjectionPort,
        AimPoint,
        DominantGrip,
        SupportGrip
    }

    internal enum WeaponTriggerAction
    {
        Fire,
        StartReload,
        DryClick
    }

    internal enum ThrowableKind
    {
        Grenade,
        Molotov
    }

    internal enum WallMountSize
    {
        Short,
        Long
    }

    /// <summary>
    /// A default WeaponHit has a null Collider, HitEnemy false, Distance 0 and SurfaceIndex 0.
    /// </summary>
    internal struct WeaponHit
    {
        public Vector3 Point;
        public Vector3 Normal;
        public Collider Collider;
        public float Distance;
        public bool HitEnemy;
        public int SurfaceIndex;
    }

    internal enum WeaponImpactSoundFamily
    {
        Concrete,
        Ground,
        Tinplate,
        Metal,
        Water,
        Pottery,
        Snow,
        Soft,
        General,
        Wood
    }
    internal enum WeaponReloadRoute
    {
        ReloadKey,
        InteractRight,
        EmptyTrigger,
        BeginReload,
        CommitRounds,
        HostReloadMessage,
        HostStateMessage,
        RemoteReloadReplay
    }

    /// <summary>
    /// Each member is its own power of two, so events combine with bitwise OR into one value; for
    /// example ClipStart | Ignite is 3 and Release | Finish is 80, and None, 0, is the empty set.
    /// </summary>
    [Flags]
    internal enum ThrowHoldEvents
    {
        None = 0,
        ClipStart = 1,
        Ignite = 2,
        EnterHold = 4,
        ExitHold = 8,
        Release = 16,
        BeginExit = 32,
        Finish = 64,
        Lighter = 128
    }

    /// <summary>
    /// Plain sequential values from 0 (Stowing) to 6 (Cancelled), not flags, so a variable holds
    /// exactly one phase at a time, unlike ThrowHoldEvents.
    /// </summary>
    internal enum ThrowHoldPhase
    {
        Stowing,
        WindUp,
        Holding,
        Releasing,
        Released,
        Finished,
        Cancelled
    }

    #region Sabotage Wall Mounts
    internal enum WallMountApply
    {
        None,
        Park,
        OpenLive,
        OpenInstant,
        OpenEmpty,
        ClosedEmpty
    }

    /// <summary>
    /// The four bits 1, 2, 4 and 8 fit in the byte backing; for example Opened | Empty is 5, and
    /// None is 0.
    /// </summary>
    [Flags]
    internal enum WallMountFlags : byte
    {
        None = 0,
        Opened = 1,
        Snapshot = 2,
        Empty = 4,
        Removed = 8
    }

    internal enum WallMountOpenVerdict
    {
        Open,
        UnknownMount,
        AlreadyOpen,
        RequesterDead,
        TooFar
    }

    internal enum RoomAnchor
    {
        None,
        Entrance,
        Elevator
    }

    internal enum RoomTileVerdict
    {
        Candidate,
        StartTile,
        TooSmall,
        NoFloor,
        NotFlat,
        Blocked,
        NoPath,
        EntranceTile,
        TooClose
    }

    /// <summary>
    /// Lowercase hyphenated reason strings; since they are const, their values are copied into
    /// every referencing site at compile time.
    /// </summary>
    internal static class WallMountReason
    {
        internal const string SpawnWithParent = "spawn-with-parent";
        internal const string NoPose = "no-pose";
        internal const string NoBundle = "no-bundle";
        internal const string NoDungeon = "no-dungeon";
        internal const string NoDeadEnd = "no-dead-end";
        internal const string TooClose = "too-close";
        internal const string Unreachable = "unreachable";
        internal const string NoWallSpot = "no-wall-spot";
        internal const string RoomsUsedUp = "rooms-used-up";
        internal const string MountFailed = "mount-failed";
        internal const string Error = "error";
    }

    internal enum WeaponVisualBoreFailure
    {
        None,
        MissingArguments,
        NonAuthoritativeHost,
        BoreUnresolved
    }

    /// <summary>
    /// Byte-backed like WeaponVfxPrewarmStep below; EndFrame has value 0 and is therefore the
    /// default action.
    /// </summary>
    internal enum WeaponVfxPrewarmAction : byte
    {
        EndFrame,
        CloneFlash,
        CloneBurst,
        WarmSaw,
        Finish
    }

    internal enum WeaponVfxPrewarmStep : byte
    {
        CutAudio,
        CreatureBlood,
        VfxPrefabs,
        BulletHoles,
        MuzzleFlashes,
        ImpactBursts,
        SawContacts
    }

    internal enum WeaponWorldContactKind
    {
        Shot,
        Melee,
        MeleeChop,
        MeleeSlash,
        MeleeBlunt
    }

    internal enum WeaponWorldImpactFamily
    {
        Default,
        Metal,
        Wood
    }

    internal struct RoomGateCounts
    {
        internal int TooClose;
        internal int NoPath;
    }

    /// <summary>
    /// Stores a position as X, Y, Z and a normal as NormalX, NormalY, NormalZ in separate float
    /// fields, beside the ids, a seed, StartTime and Duration.
    /// </summary>
    internal struct MolotovPoolRecord
    {
        internal uint Id;
        internal ulong ThrowerNetworkObjectId;
        internal uint ThrowId;
        internal float X;
        internal float Y;
        internal float Z;
        internal float NormalX;
        internal float NormalY;
        internal float NormalZ;
        internal int Seed;
        internal float StartTime;
        internal float Duration;
    }
    #endregion

    internal enum ThrowReleaseHand
    {
        FirstPersonArms,
        Body
    }

    /// <summary>
    /// Enforce has value 0, so it is the default verdict; each other member begins with Remove.
    /// </summary>
    internal enum OwnerSlowVerdict
    {
        Enforce,
        RemoveExpired,
        RemoveDead,
        RemoveNotOwner,
        RemoveNoAgent
    }

    internal enum ThrowableBodyRelease
    {
        Pack,
        Vanilla
    }

    internal enum RocketSeatPoseCorrection
    {
        None,
        Reload,
        Hold
    }

    internal enum RocketSpawnSource
    {
        Seat,
        Muzzle,
        AimFallback,
        AimOrigin
    }

    internal enum RocketLaunchVerdict
    {
        Accept,
        HolderInvalid,
        AimInvalid,
        OriginTooFar,
        TooSoon
    }

    /// <summary>
    /// With every field false by default, a default plan spawns no explosion and applies no direct
    /// hit.
    /// </summary>
    internal struct RocketDetonationPlan
    {
        // spawning a local explosion?
        public bool SpawnExplosion;
        public bool SuppressLocalSelfDamage;
        // apply explicit direct player hit?
        public bool ApplyDirectHit;
        // is the shooter the local player?
        public bool DirectHitAttackerIsLocalPlayer;
    }

    internal enum RocketLaunchAction
    {
        Ignore,
        Rebase,
        SpawnVisual
    }

    internal enum VanillaShellReload
    {
        RunVanilla,
        LoadFromReserve,
        Dry,
        RemoteSkip
    }
    /// <summary>
    /// A default candidate has Rejected false, IsTrigger false, Layer 0 and Distance 0.
    /// </summary>
    internal struct ShovelHitCandidate
    {
        public float Distance;
        public int Layer;
        public bool IsTrigger;
        public bool Rejected;
    }

    /// <summary>
    /// Raw and Written are separate fields, and Applied starts false in a default instance.
    /// </summary>
    internal struct SlowSpeedState
    {
        public float Raw;
        public float Written;
        public bool Applied;
    }

}
