/*
 * Declares the plain data shared by the chainsaw code: state, audio, HUD and presentation structs,
 * contact and damage bookkeeping, and enums for commands, cues, verdicts and reasons. Every enum
 * here is byte-backed, and four are flag sets combined with bitwise OR, with None as zero. The
 * structs hold fields only, so any rule on their values lives in the code that fills them. Two
 * interfaces supply convex closest-point queries and HUD readouts, and a delegate supplies a spray
 * pose.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Each command has its own bit, so one byte can carry several at once. For example, StopLoops |
/// PlayAccel is 6.
/// </summary>
[Flags]
internal enum ChainsawAudioCommands : byte
{
    None = 0,
    StartLoops = 1,
    StopLoops = 2,
    PlayAccel = 4,
    StopAccel = 8,
}

internal struct ChainsawAudioInput
{
    public ChainsawEngineSound Engine;
    public bool Equipped;
    public float MeterSeconds;
    public float Now;
    public float DeltaSeconds;
    public float LastContactAt;
    public float ReleaseSeconds;
}

internal struct ChainsawAudioMix
{
    public ChainsawEngineSound Engine;
    public float Envelope;
    public float EnvelopeTarget;
    public float EnvelopeRate;
    public float PitchSag;
    public float Throttle;
    public float ThrottleTarget;
    public float Load;
    public float AccelGain;
    public float AccelTarget;
    public float AccelRate;
    public bool LoopsPlaying;
    public bool AccelPlaying;
}

internal struct ChainsawBarBloodGate
{
    public bool Suppressed;
    public float SuppressedAt;
}

/// <summary>
/// Accepted is zero, so a default or unassigned verdict reads as Accepted.
/// </summary>
internal enum ChainsawBarPoseEyeVerdict : byte
{
    Accepted,
    BarRefused,
    NoHostEye,
    NonFinite,
    BadForward,
    FarFromHostEye,
    FarFromBar,
    Turned,
    Hidden,
}

internal enum ChainsawBarPoseVerdict : byte
{
    Accepted,
    Missing,
    OtherHolder,
    Stale,
    NonFinite,
    Length,
    FarFromEye,
}

internal struct ChainsawBiteOffset
{
    public float PushMetres;
    public float PitchDegrees;
    public float ShakeRightMetres;
    public float ShakeUpMetres;
    public float ShakeRollDegrees;
}

internal enum ChainsawBloodRoute : byte
{
    None,
    Stream,
    Wound,
}

/// <summary>
/// There is no None member. Drop is zero, so an unassigned reason reads as Drop.
/// </summary>
internal enum ChainsawCancelReason : byte
{
    Drop,
    Pocket,
    Unequip,
    Death,
    RoundReset,
    ShipLeave,
    Despawn,
    HolderInvalid,
    Disconnect,
}

/// <summary>
/// World is zero, so a default contact kind is World.
/// </summary>
internal enum ChainsawContactKind : byte
{
    World,
    Creature,
    Player,
    Damageable,
}

/// <summary>
/// Switched | Stopped is 6. Started, Switched and Stopped can all be set in one value, giving 7.
/// </summary>
[Flags]
internal enum ChainsawContactLoopEvents : byte
{
    None = 0,
    Started = 1,
    Switched = 2,
    Stopped = 4,
}

internal enum ChainsawContactMaterial : byte
{
    None,
    Wood,
    Metal,
    Concrete,
    Flesh,
}

internal struct ChainsawContactRecord
{
    internal bool Open;
    internal ChainsawContactKind Kind;
    internal ulong TargetId;
    internal int LocalId;
    internal byte HolderId;
    internal float LastSeenAt;
    internal byte Misses;
}

internal enum ChainsawContactVfxCommand : byte
{
    Start,
    Move,
    Swap,
}

internal enum ChainsawContactVfxLifecycle : byte
{
    Unequipped,
    HolderLost,
    RoundReset,
    Despawned,
    Destroyed,
    Scrapped,
}

internal enum ChainsawContactVfxStop : byte
{
    None,
    Expired,
    Stopped,
}

internal enum ChainsawContactVfxTeardown : byte
{
    StopThenRelease,
    ReleaseNow,
}

/// <summary>
/// Keeps the bar and surface points as separate floats, matching the float-only signature of
/// IChainsawConvexShape.
/// </summary>
internal struct ChainsawConvexGap
{
    public float BarX;
    public float BarY;
    public float BarZ;
    public float SurfaceX;
    public float SurfaceY;
    public float SurfaceZ;
    public float Gap;
    public float T;
}

internal enum ChainsawCreatureSurface : byte
{
    Neutral,
    Flesh,
    Insect,
    Metal,
    Ethereal,
    Inert,
}

internal enum ChainsawCutAxisSource : byte
{
    FirstPerson,
    World,
    Eye,
    OwnerPose,
}

internal struct ChainsawDamageGate
{
    public float NextTickTime;
    public float NextProbeTime;
}

internal enum ChainsawEngineCue : byte
{
    None,
    Start,
    StartRevving,
    RevUp,
    RevDown,
    Stall,
    Stop,
}

/// <summary>
/// None is zero, so an unset engine sound is None.
/// </summary>
internal enum ChainsawEngineSound : byte
{
    None,
    Idle,
    Running,
}

/// <summary>
/// All eight bits of the byte are used, with EngineStarted as the top bit. Every flag set together
/// gives 255.
/// </summary>
[Flags]
internal enum ChainsawEvents : byte
{
    None = 0,
    RevStarted = 1,
    RevStopped = 2,
    Stalled = 4,
    PullStarted = 8,
    PullSucceeded = 16,
    PullFailed = 32,
    PullInterrupted = 64,
    EngineStarted = 128,
}

internal struct ChainsawHudReadout
{
    public ChainsawHudState State;
    public float Fill01;
    public int Percent;
    public int MeterPercent;
    public int StartPulls;
    public int PullsToStart;
}

internal enum ChainsawHudState : byte
{
    Running,
    Empty,
    Pulling,
    Starting,
    Locked,
    Venting,
}

internal struct ChainsawPresentationFrame
{
    public ChainsawState State;
    public bool Equipped;
    public PlayerControllerB Holder;
    public bool IsLocalHolder;
    public bool OwnerPending;
    public bool StateKnown;
    public float HostCutIntervalSeconds;
    public bool BarBloody;
    public byte Lift;
}

internal struct ChainsawPullPresentation
{
    public bool Baseline;
    public bool Provisional;
    public ushort StartSerial;
    public ushort SoundSerial;
}

/// <summary>
/// Server is zero, so a default role is Server.
/// </summary>
internal enum ChainsawRole : byte
{
    Server,
    OwnerPredict,
    Remote,
}

internal enum ChainsawSprayEnd : byte
{
    None,
    EnemyGone,
    HolderChanged,
    Unequipped,
    Stopped,
    Released,
}

/// <summary>
/// The return value says whether a pose is available. Because origin and direction are out
/// parameters, an implementation must assign both even when it returns false.
/// </summary>
internal delegate bool ChainsawSprayPose(out Vector3 origin, out Vector3 direction);

internal enum ChainsawSprayTick : byte
{
    Begin,
    Pulse,
    Keep,
    ReplaceEnemy,
    ReplaceHolder,
}

/// <summary>
/// Its five bool fields match the five ChainsawStateFlags bits by name.
/// </summary>
internal struct ChainsawState
{
    public float MeterSeconds;
    public float BudgetSeconds;
    public float PullElapsed;
    public float PullDuration;
    public bool Revving;
    public bool Pulling;
    public bool PullWillFail;
    public bool FailPossible;
    public bool Bloody;
    public ushort PullSerial;
    public ushort AckSeq;
    public byte StartPulls;
    public byte PullsToStart;
}

/// <summary>
/// Only bits 1 through 16 are named, so the top three bits of the byte are unused.
/// </summary>
[Flags]
internal enum ChainsawStateFlags : byte
{
    None = 0,
    Revving = 1,
    Pulling = 2,
    PullWillFail = 4,
    FailPossible = 8,
    Bloody = 16,
}

/// <summary>
/// Accept is zero, so a default target verdict reads as Accept.
/// </summary>
internal enum ChainsawTargetVerdict : byte
{
    Accept,
    NoTarget,
    Holder,
    Dead,
    GroundedOnlyHitbox,
    AlreadyHit,
    Occluded,
    NotControlled,
    InEnemyAnimation,
}

internal enum ChainsawVerdict : byte
{
    Accepted,
    /// <summary>
    /// Applied is an alias for Accepted, both zero, so comparing or switching on the value cannot
    /// tell them apart. NotHolder continues from there as 1.
    /// </summary>
    Applied = Accepted,
    NotHolder,
    HolderInvalid,
    Pulling,
    Stalled,
    NoChange,
    Running,
}

internal struct ChainsawWorldNoise
{
    public bool Touching;
    public float LastContactAt;
    public float NextNoiseAt;
}

internal struct ChainsawWorldPick
{
    public int Index;
    public float Distance;
}

internal enum ChainsawWoundEnd : byte
{
    None,
    EnemyGone,
    EnemyDead,
    HolderChanged,
    Unequipped,
    Expired,
    Stopped,
    Released,
}

/// <summary>
/// Begin is zero, so a default tick is Begin.
/// </summary>
internal enum ChainsawWoundTick : byte
{
    Begin,
    Pulse,
    Move,
    ReplaceEnemy,
    ReplaceHolder,
    Keep,
    Skip,
}

internal interface IChainsawConvexShape
{
    /// <summary>
    /// Takes the query point as three floats and reports the closest point through three out floats
    /// rather than through Vector3.
    /// </summary>
    void ClosestPoint(float x, float y, float z, out float cx, out float cy, out float cz);
}

internal interface IChainsawHudSource
{
    /// <summary>
    /// Follows the Try pattern: the readout is meaningful only when the method returns true, though
    /// out forces it to be assigned either way.
    /// </summary>
    bool TryGetHudReadout(out ChainsawHudReadout readout);
}
