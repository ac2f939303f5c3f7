/*
 * Declares the shared state of a per-weapon chainsaw component whose behaviour is split across
 * several partial files. It holds constants, static scratch buffers reused by every instance, and
 * per-instance fields: replicated state, contact bookkeeping, the received bar pose, lift syncing,
 * world-contact memory and rev diagnostics. The static buffers are shared by all live drivers, so
 * any method that fills one clears it before returning, as the sweep and world-probe code does in
 * finally blocks. Live lists the drivers that have been initialized, and CancelAll walks it. The
 * nested structs adapt a collider or a bounds box to IChainsawConvexShape and carry one resolved
 * cut axis.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

// Runtime driver for the chainsaw.
internal sealed partial class ChainsawDriver : MonoBehaviour, IChainsawHudSource
{
    private const string BarBaseName = "BarBase";
    private const string BarTipName = "BarTip";
    private const float WorldSurfaceEpsilon = 0.0001f;
    private const float WorldProbeMarginMetres = 0.02f;
    /// <summary>
    /// Number of extra closest-point passes CutContact runs between the bar segment and a collider
    /// when the first-touch solve gives no finite gap.
    /// </summary>
    private const int BarContactRefinements = 2;
    /// <summary>
    /// NearestBone clears the whole BoneCache once it holds this many enemies, instead of evicting
    /// a single entry.
    /// </summary>
    private const int MaxBoneCacheEntries = 64;
    private const float BarPoseRejectionLogSeconds = 5f;
    /// <summary>
    /// Length of _contactRecords. Slot 0 is the world contact and slots 1 to 3 hold creature,
    /// player or damageable contacts, as ServerProbeContacts reads them.
    /// </summary>
    private const int ContactSlotCount = 4;
    /// <summary>
    /// Request kind bytes sent through ChainsawNet.SendRequest. ServerOnRequest treats
    /// RequestKindPull as a pull and any other value as a rev.
    /// </summary>
    private const byte RequestKindRev = 1;
    private const byte RequestKindPull = 2;
    private const int ChainsawHitId = -9531;
    /// <summary>
    /// Holder byte that PublishLift and ServerForceContactReleases use when there is no valid
    /// holder.
    /// </summary>
    private const byte NoHolderSlot = 255;
    /// <summary>
    /// Bits in ChainsawContactEvent.Flags: ContactFlagWorldMark asks receivers to leave a world
    /// mark, and ContactFlagNew marks the first contact after a gap.
    /// </summary>
    private const byte ContactFlagWorldMark = 1;
    private const byte ContactFlagNew = 2;
    /// <summary>
    /// Lift is sent at most every 0.1 s and re-sent at least every 1 s while it is non-zero. State
    /// heartbeats go out every 0.2 s while revving or pulling and every 1 s otherwise.
    /// </summary>
    private const float LiftSendIntervalSeconds = 0.1f;
    private const float LiftHeartbeatSeconds = 1f;
    private const float HeartbeatBusySeconds = 0.2f;
    private const float HeartbeatIdleSeconds = 1f;

    private static readonly List<ChainsawDriver> Live = new();

    /// <summary>
    /// Shared non-allocating overlap buffers. A sweep that overlaps more colliders than the array
    /// length only reports that many.
    /// </summary>
    private static readonly Collider[] SweepColliders = new Collider[64];
    private static readonly Collider[] WorldColliders = new Collider[32];
    /// <summary>
    /// Eight unit directions, 45 degrees apart, in the plane across the bar. TryProbeSurfacePoint
    /// casts its ring of rays along them.
    /// </summary>
    private static readonly Vector2[] RadialProbes =
    {
        new(1f, 0f),
        new(0.70710678f, 0.70710678f),
        new(0f, 1f),
        new(-0.70710678f, 0.70710678f),
        new(-1f, 0f),
        new(-0.70710678f, -0.70710678f),
        new(0f, -1f),
        new(0.70710678f, -0.70710678f),
    };
    /// <summary>
    /// Per-tick dedupe sets, so a target that several of its colliders put into one sweep is cut
    /// only once. TickHittables holds instance ids, with _tickHittableCount entries in use.
    /// </summary>
    private static readonly HashSet<EnemyAI> TickEnemies = new();
    private static readonly HashSet<PlayerControllerB> TickPlayers = new();
    private static readonly int[] TickHittables = new int[SweepColliders.Length];
    private static int _tickHittableCount;
    private static readonly List<EnemyAI> ContactPruneScratch = new();
    private static readonly List<ulong> PlayerPruneScratch = new();
    private static readonly List<int> HittablePruneScratch = new();
    /// <summary>
    /// Serialization buffer for one contact event, sized to the wire maximum and reused by every
    /// RaiseContactEvent call.
    /// </summary>
    private static readonly byte[] ContactEventBuffer = new byte[ChainsawContactWire.MaxBytes];
    private static readonly int[] BonePathScratch = new int[ChainsawContactWire.MaxBoneDepth];
    /// <summary>
    /// Bone arrays keyed by enemy instance id and built by CollectBones. The cache is cleared on
    /// despawn, on a round cancel and when it fills.
    /// </summary>
    private static readonly Dictionary<int, Transform[]> BoneCache = new();
    private static readonly List<Transform> BoneScratch = new();
    /// <summary>
    /// Returned by Tuning when the weapon has no chainsaw config.
    /// </summary>
    private static readonly ChainsawTuning FallbackTuning = new();
    private static int _enemiesLayerMask;
    private static int _mapHazardsLayerMask;
    /// <summary>
    /// Layer indices resolved once by WorldContactLayerMask. They stay -1 until then.
    /// </summary>
    private static bool _contactLayersResolved;
    private static int _roomLayer = -1;
    private static int _collidersLayer = -1;

    private CyviMexBase _weapon;
    private ChainsawState _state;
    private bool _hasState;
    private bool _hasServerState;
    /// <summary>
    /// Owner request sequence. OnEquipped moves it forward to the state's AckSeq when that is ahead
    /// under a 16-bit wraparound comparison.
    /// </summary>
    private ushort _localSeq;
    private bool _stateDirty;
    private float _nextHeartbeatAt;
    private ChainsawDamageGate _damageGate;

    // Host-only world tick timer, separate from _damageGate.
    private float _nextWorldTickTime;
    /// <summary>
    /// Damage tick interval last received from the host in OnStateReceived. OnDespawned resets it
    /// to 2 s.
    /// </summary>
    private float _hostCutIntervalSeconds = 2f;
    private ChainsawBarBloodGate _barBloodGate;
    private Transform _barBase;
    private Transform _barTip;
    /// <summary>
    /// Time of the owner's last predicted request. OwnerAcceptsServer receives the time elapsed
    /// since then.
    /// </summary>
    private float _predictedAt = float.NegativeInfinity;
    /// <summary>
    /// Incremented on each damage tick and stamped into every contact event built afterwards.
    /// </summary>
    private ushort _contactTick;
    /// <summary>
    /// Last contact time per target. IsFirstContact reads it to flag a contact as new, and
    /// PruneContacts removes entries that have aged out.
    /// </summary>
    private readonly Dictionary<EnemyAI, float> _contactTimes = new();
    private readonly Dictionary<ulong, float> _playerContactTimes = new();
    private readonly Dictionary<int, float> _hittableContactTimes = new();
    private readonly ChainsawContactRecord[] _contactRecords = new ChainsawContactRecord[ContactSlotCount];
    private float _nextContactProbeAt;
    /// <summary>
    /// Static scratch for one contact probe, indexed like _contactRecords and shared by every
    /// driver.
    /// </summary>
    private static readonly bool[] ContactProbePresent = new bool[ContactSlotCount];
    /// <summary>
    /// Latest bar pose from the holder's client. ServerOnBarPose stores it only when it comes from
    /// the current valid holder.
    /// </summary>
    private bool _hasBarPose;
    private Vector3 _barPoseBase;
    private Vector3 _barPoseTip;
    private Vector3 _barPoseEye;
    private Vector3 _barPoseForward;
    private bool _barPoseEyeVisible;
    private ulong _barPoseSender;
    private float _barPoseReceivedAt = float.NegativeInfinity;
    private float _nextBarPoseSendAt;
    /// <summary>
    /// _liftByte is the current quantized lift. The _liftSent group tracks the owner's sends, and
    /// the _liftBroadcast group tracks the host's publishes, each with a rate limit and a
    /// heartbeat.
    /// </summary>
    private byte _liftByte;
    private byte _liftSent;
    private float _nextLiftSendAt;
    private float _liftSendHeartbeatAt;
    private byte _liftBroadcast;
    private float _nextLiftBroadcastAt;
    private float _liftHeartbeatAt;
    private ulong _barPoseLogHolder = ulong.MaxValue;
    /// <summary>
    /// Next allowed log time per verdict value. A verdict byte at or past the array length is never
    /// logged.
    /// </summary>
    private readonly float[] _barPoseLogAt = new float[7];
    private ulong _barPoseEyeLogHolder = ulong.MaxValue;
    private readonly float[] _barPoseEyeLogAt = new float[9];
    private PlayerControllerB _eyeFallbackLoggedFor;
    private PlayerControllerB _eyeFallbackLogHolder;
    private float _eyeFallbackNextLogAt;
    private float _nextWorldBarSearchAt;
    private ChainsawWorldNoise _worldNoise;
    /// <summary>
    /// Last world collider and contact time, compared by ServerApplyWorldContact to decide new
    /// contacts and marks.
    /// </summary>
    private int _lastWorldContactColliderId;
    private float _lastWorldContactTime = float.NegativeInfinity;
    private Vector3 _lastWorldMarkPoint = NoWorldMark;
    /// <summary>
    /// Infinite point, so the squared distance from any real point to it is infinite after a reset.
    /// </summary>
    private static readonly Vector3 NoWorldMark = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);

    /// <summary>
    /// Per-rev diagnostics. TrackRevDiagnostics resets them when a rev starts and logs them when it
    /// stops.
    /// </summary>
    private bool _diagRevving;
    private int _revTicks;
    private int _revContacts;
    private int _revCuts;
    private float _revNearest = float.PositiveInfinity;
    private string _revAxisName = "none";
    private float _revCutStartDepth;
    private float _revCutEndDepth;

    /// <summary>
    /// Routes the convex solver's closest-point queries to Collider.ClosestPoint.
    /// </summary>
    private struct ColliderShape : IChainsawConvexShape
    {
        public Collider Collider;

        public void ClosestPoint(float x, float y, float z, out float cx, out float cy, out float cz)
        {
            Vector3 p = Collider.ClosestPoint(new Vector3(x, y, z));
            cx = p.x;
            cy = p.y;
            cz = p.z;
        }
    }

    /// <summary>
    /// Routes the convex solver's closest-point queries to an axis-aligned bounds box. Player
    /// bodies and concave meshes use this.
    /// </summary>
    private struct BoundsShape : IChainsawConvexShape
    {
        public Bounds Bounds;

        public void ClosestPoint(float x, float y, float z, out float cx, out float cy, out float cz)
        {
            Vector3 p = Bounds.ClosestPoint(new Vector3(x, y, z));
            cx = p.x;
            cy = p.y;
            cz = p.z;
        }
    }

    /// <summary>
    /// Cut geometry for one tick. Start to End is the bar capsule segment, and Eye with Forward is
    /// the view used for the ahead-of-eye and occlusion tests. OwnerEye marks that Eye and Forward
    /// come from the holder's sent pose.
    /// </summary>
    private struct CutAxis
    {
        public ChainsawCutAxisSource Source;
        public bool BodyView;
        public bool OwnerEye;
        public Vector3 Eye;
        public Vector3 Forward;
        public Vector3 Start;
        public Vector3 End;
    }
}
