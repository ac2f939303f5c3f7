/*
 * Drives a flamethrower built on the game's shotgun item, split between the local holder, the
 * server and every client. The holder's trigger, aim and reload requests travel to the server as
 * named messages. The server burns fuel, damages enemies and players inside a widening cone,
 * lights ground fires where the stream dwells, and broadcasts the authoritative firing, reloading
 * and fuel state. Each client applies that state to play the flame particles, light and audio, and
 * samples where the stream lands to leave scorch decals. Static tables shared by all instances
 * hold the live drivers, per-enemy and per-player damage clocks, and the damage settings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BetterArmory.Effects;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using MelvoDex.Interactive.Feedback;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Expects a ShotgunItem on the same GameObject; many paths dereference _shotgun without a null
    /// check, so the component must be present before Update runs.
    /// </summary>
    internal sealed class FlamethrowerStreamDriver : MonoBehaviour
    {
        /// <summary>
        /// Stream length in world units, shared by the damage cone, the capsule sweep, the surface
        /// trace and the cone radius interpolation.
        /// </summary>
        internal const float MaxRange = 8f;
        /// <summary>
        /// The cone radius grows linearly from this value at the muzzle to EndRadius at MaxRange: 4
        /// units out the radius is Lerp(0.2, 0.9, 0.5) = 0.55.
        /// </summary>
        internal const float MuzzleRadius = 0.2f;
        internal const float EndRadius = 0.9f;
        /// <summary>
        /// At 10 per second a full tank of 100 lasts ten seconds of continuous firing.
        /// </summary>
        internal const float FuelPerSecond = 10f;
        internal const int FuelAmmoCompatibilityId = -1;
        /// <summary>
        /// The default of 0.5 gives a period of 2 seconds, which is why DamageInterval starts at 2
        /// and DirectDamage at 1.
        /// </summary>
        internal const float DefaultDamagePerSecond = 0.5f;
        internal const float MinDamageInterval = 0.1f;
        internal const float MaxDamageInterval = 10f;
        /// <summary>
        /// How often the server scans for enemies and players in the cone; each target's own clock
        /// still decides whether the touch lands.
        /// </summary>
        internal const float DamageScanInterval = 0.25f;
        private const float BurnDurationSeconds = 3f;
        private const float BurnRefreshInterval = 1f;
        /// <summary>
        /// With aims sent every 0.1 s and a 0.25 s timeout on the server, roughly two consecutive
        /// lost aim messages end the stream.
        /// </summary>
        internal const float AimSendInterval = 0.1f;
        internal const float AimTimeout = 0.25f;
        /// <summary>
        /// Used both as the server's wait before fuel is added and as the upper bound for the
        /// reload cue delay.
        /// </summary>
        internal const float ReloadDuration = 4.2f;
        internal const int TankCapacity = 100;
        /// <summary>
        /// Passed as the hit identifier on every direct stream hit, both to HitEnemy and to
        /// HitEnemyClientRpc.
        /// </summary>
        private const int DirectHitId = -9410;
        /// <summary>
        /// Smallest particle size multiplier, reached while the envelope intensity is zero.
        /// </summary>
        private const float StreamMinSizeScale = 0.6f;
        /// <summary>
        /// Upper bound on how long particles linger after release, whatever lifetime the particle
        /// systems declare.
        /// </summary>
        private const float StreamTailCapSeconds = 2f;
        private const float StreamLightRange = 7f;
        /// <summary>
        /// The light sits at most this far down the stream, backed off from the hit surface and
        /// never nearer than the minimum distance.
        /// </summary>
        private const float StreamLightReach = 2.75f;
        private const float StreamLightSurfaceBackoff = 0.35f;
        private const float StreamLightMinimumDistance = 0.25f;
        private const float ScorchSampleInterval = 0.1f;
        /// <summary>
        /// Seconds the stream must stay near one point before a scorch decal is placed; six samples
        /// at 0.1 s.
        /// </summary>
        private const float ScorchDwellSeconds = 0.6f;
        private const float GroundFireSampleInterval = 0.1f;
        /// <summary>
        /// Normal y of 0.5 or more means the surface faces within 60 degrees of straight up.
        /// </summary>
        private const float GroundFireMinNormalY = 0.5f;

        /// <summary>
        /// Named-message channels; sender and receiver must use the same names, and each is
        /// registered on the messaging manager in RegisterNetworkHandlers.
        /// </summary>
        private const string MsgUse = "ZENRIRIX_Flamethrower_Use";
        private const string MsgAim = "ZENRIRIX_Flamethrower_Aim";
        private const string MsgReload = "ZENRIRIX_Flamethrower_Reload";
        private const string MsgState = "ZENRIRIX_Flamethrower_State";
        private const string MsgGroundFire = "ZENRIRIX_Flamethrower_GroundFire";

        // The configurable strength (damage per second on contact) and its derived
        // timing: at most one hit per MinDamageInterval with a larger hit above that
        // rate, otherwise single points stretched out to MaxDamageInterval.
        internal static float DamagePerSecond { get; private set; } = DefaultDamagePerSecond;
        /// <summary>
        /// Recomputed only by SetDamagePerSecond, together with DirectDamage and DamagePerSecond.
        /// </summary>
        internal static float DamageInterval { get; private set; } = 2f;
        internal static int DirectDamage { get; private set; } = 1;

        // Player burn baseline: 8 HP every half second.
        internal static int PlayerDamage { get; private set; } = FlamethrowerPlayerBurnRules.DefaultPlayerDamage;
        /// <summary>
        /// Both player burn values are set through SetPlayerBurn, which clamps them.
        /// </summary>
        internal static float PlayerIntervalSeconds { get; private set; } = FlamethrowerPlayerBurnRules.DefaultIntervalSeconds;

        /// <summary>
        /// Every live driver, so the static message handlers can find the one whose shotgun matches
        /// an incoming network object id.
        /// </summary>
        private static readonly List<FlamethrowerStreamDriver> Instances = new List<FlamethrowerStreamDriver>();
        /// <summary>
        /// Tracks whether handlers are armed on the current messaging manager, so registration runs
        /// once per session rather than every frame.
        /// </summary>
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();

        // One enemy, one hit per trace: several of an enemy's colliders can pass the
        // cone test at once, and a hit per collider would overstate the damage rate.
        private static readonly HashSet<EnemyAI> SeenEnemies = new HashSet<EnemyAI>();

        // Per enemy contact timing for the stream: direct damage on the cadence above,
        // and the one-second burn refresh. Per-trace burn re-application would churn
        // the burn effect every quarter second.
        private struct EnemyTouch
        {
            /// <summary>
            /// Time.time of the last direct damage this enemy took from the stream.
            /// </summary>
            public float LastDamage;
            /// <summary>
            /// Time.time of the last burn application; stays unchanged while the enemy is doused.
            /// </summary>
            public float LastBurn;
        }
        /// <summary>
        /// Shared by all drivers, so two flamethrowers on one enemy still respect a single damage
        /// cadence.
        /// </summary>
        private static readonly Dictionary<EnemyAI, EnemyTouch> Touched = new Dictionary<EnemyAI, EnemyTouch>();
        /// <summary>
        /// A Dictionary cannot be modified while it is enumerated, so stale keys are collected here
        /// first and removed afterwards.
        /// </summary>
        private static readonly List<EnemyAI> PruneScratch = new List<EnemyAI>();

        // The damage cone's swept hull: a capsule along the stream, overlap-tested
        // against the Enemies layer.
        private static readonly Collider[] ConeColliders = new Collider[64];

        // Per-victim burn clock: each exposed player burns at most once per interval.
        private static readonly FlamethrowerPlayerBurnRules.PlayerBurnClock PlayerBurns =
            new FlamethrowerPlayerBurnRules.PlayerBurnClock();

        // Prunes once the touch table grows past what a single stream plausibly
        // touches. Server only: the client tables never fill.
        private const int PruneThreshold = 32;

        // Resolved by name: the Enemies layer, with the vanilla 1 << 19 as the fallback.
        private static int _enemiesLayerMask;

        /// <summary>
        /// The manager whose disconnect callback is subscribed; when a new manager appears the old
        /// subscription is removed first.
        /// </summary>
        private static NetworkManager _callbackManager;

        private ShotgunItem _shotgun;
        private CyviMexItem _weapon;

        private bool _localTriggerHeld;
        private bool _localReloading;
        /// <summary>
        /// Unscaled time before which no further aim message is sent while the trigger is held.
        /// </summary>
        private float _nextAimSendTime;

        private bool _serverInitialized;
        private bool _serverFiring;
        private bool _serverReloading;
        /// <summary>
        /// Fractional fuel on the server; shellsLoaded is its ceiling, so 37.4 fuel still shows as
        /// 38.
        /// </summary>
        private float _serverFuelExact;
        /// <summary>
        /// Last accepted aim or use time, checked against AimTimeout to end a stream whose holder
        /// stopped sending.
        /// </summary>
        private float _serverLastAimTime;
        private float _serverLastAimMessageTime;
        private float _serverLastUseMessageTime;
        private float _serverReloadEndTime;
        /// <summary>
        /// Fuel promised for the running reload, already clamped to what the tank can take.
        /// </summary>
        private int _serverReloadRequested;
        private float _nextDamageTime;
        private float _nextStateTime;
        private Vector3 _serverOrigin;
        /// <summary>
        /// ulong.MaxValue marks that no client is firing; the same sentinel marks the reload and
        /// audio holder ids.
        /// </summary>
        private ulong _serverFiringClientId = ulong.MaxValue;
        private ulong _serverReloadClientId = ulong.MaxValue;
        /// <summary>
        /// On clients this and _serverOrigin are written by the state message, so traces and
        /// alignment use the server's aim everywhere.
        /// </summary>
        private Vector3 _serverDirection = Vector3.forward;

        /// <summary>
        /// The last state applied from the server, or set locally on release; drives effects and
        /// audio on every client.
        /// </summary>
        private bool _replicatedFiring;
        private bool _replicatedReloading;

        private GameObject _streamObject;
        private Transform _streamMuzzle;
        private AudioSource _streamAudio;
        private AudioSource _streamCueAudio;
        private AudioSource _reloadAudio;
        private bool _streamAudioFiring;
        /// <summary>
        /// While set, stream audio stays silent until the replicated stream stops or the local
        /// holder presses again.
        /// </summary>
        private bool _streamAudioSuppressed;
        private bool _reloadAudioStateKnown;
        private bool _reloadAudioSuppressed;
        /// <summary>
        /// The loop's authored volume, captured when the source is created and scaled by the
        /// envelope intensity.
        /// </summary>
        private float _streamAudioVolume = 1f;

        // Audible only to whoever is driving it, kept outside the replicated flags.
        private ulong _streamAudioHolderId = ulong.MaxValue;
        private ulong _reloadAudioHolderId = ulong.MaxValue;

        /// <summary>
        /// Unscaled time of the next muzzle re-resolution while the stream is warm.
        /// </summary>
        private float _nextEffectResolveTime;
        private Transform _cachedEffectMuzzle;
        private bool _cachedEffectMuzzleIsFirstPerson;
        private StreamParticle[] _streamParticles;
        private Light _streamLight;
        private HDAdditionalLightData _streamLightData;
        private bool _streamEmitting;
        private FlamethrowerStreamEnvelope _streamEnvelope;
        private Vector3 _streamLocalScale;
        private float _streamTailSeconds;
        /// <summary>
        /// NaN compares unequal to every value, so the first ApplyStreamIntensity after caching
        /// always writes the particle settings.
        /// </summary>
        private float _appliedEmissionScale = float.NaN;
        private float _appliedSizeScale = float.NaN;
        private float _appliedBrightness = float.NaN;

        private float _nextScorchSampleTime;
        private float _lastScorchSampleTime;
        private Vector3 _scorchDwellPoint;
        private Vector3 _scorchDwellNormal;
        private Renderer _scorchDwellSurface;
        private float _scorchDwellSeconds;
        private bool _scorchDwellValid;

        private float _nextGroundFireSampleTime;
        private float _lastGroundFireSampleTime;
        private Vector3 _groundFireDwellPoint;
        private float _groundFireDwellSeconds;
        private bool _groundFireDwellValid;

        // A warning, once, the first time a burn throws.
        private static bool _playerBurnFailureLogged;

        // The stream's reach: full range while nothing has been hit, then the
        // measured trace distance for the light's placement.
        private float _streamReach = MaxRange;

        private static class ShaderIds
        {
            internal static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
            internal static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        }

        private struct StreamParticle
        {
            internal ParticleSystem System;
            internal float BaseRate;
            internal float BaseSize;
            internal ParticleSystemRenderer Renderer;
            internal MaterialPropertyBlock Properties;
            internal bool HasEmissiveColor;
            internal bool HasEmissionColor;
            internal Color EmissiveColor;
            internal Color EmissionColor;
        }

        /// <summary>
        /// Converts damage per second into a cadence of whole hits. 0.5 gives a period of 2 s, one
        /// point every 2 s. 30 gives a period under 0.1 s, so hits land every 0.1 s for round(3) =
        /// 3 points. 0.05 gives 20 s, clamped to 10 s, one point every 10 s.
        /// </summary>
        internal static void SetDamagePerSecond(float perSecond)
        {
            DamagePerSecond = Mathf.Max(0f, perSecond);
            // Zero or negative input disables direct damage entirely; TouchEnemy then only applies
            // burns.
            if (DamagePerSecond <= 0f)
            {
                DirectDamage = 0;
                DamageInterval = MaxDamageInterval;
                return;
            }

            float period = 1f / DamagePerSecond;
            if (period >= MinDamageInterval)
            {
                // Slow rates stretch the interval, capped so a very small value still deals a
                // point at least every 10 seconds.
                DamageInterval = Mathf.Min(period, MaxDamageInterval);
                DirectDamage = 1;
            }
            else
            {
                DamageInterval = MinDamageInterval;
                // Fast rates keep the 0.1 s floor and pack the surplus into a larger hit, never
                // below one point.
                DirectDamage = Mathf.Max(1, Mathf.RoundToInt(DamagePerSecond * MinDamageInterval));
            }
        }

        internal static void SetPlayerBurn(int damage, float intervalSeconds)
        {
            // Damage is kept within 0 to TankCapacity; zero makes BurnExposedPlayers return before
            // scanning.
            PlayerDamage = Mathf.Clamp(damage, 0, TankCapacity);
            PlayerIntervalSeconds = FlamethrowerPlayerBurnRules.ClampInterval(intervalSeconds);
        }

        /// <summary>
        /// True as soon as any of the local request, the server's reload or the replicated state
        /// says reloading.
        /// </summary>
        internal bool IsReloading => _localReloading || _serverReloading || _replicatedReloading;

        private void Awake()
        {
            _shotgun = GetComponent<ShotgunItem>();
            _weapon = GetComponent<CyviMexItem>();
            // Guarded so a re-run Awake does not list the driver twice.
            if (!Instances.Contains(this)) Instances.Add(this);
            RegisterNetworkHandlers();
            SuppressVanillaGunPresentation();
        }

        /// <summary>
        /// Removes the driver from lookups and destroys the stream object, which may have been
        /// detached from the gun by ReleaseEffects.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
            StopStreamAudio();
            StopReloadAudio();
            if (_streamObject != null) UnityEngine.Object.Destroy(_streamObject);
        }

        /// <summary>
        /// Stops everything this driver started; on the server it also ends the firing and
        /// reloading state so clients are told.
        /// </summary>
        private void OnDisable()
        {
            StopStreamAudio();
            StopReloadAudio();
            if (_localTriggerHeld) SetLocalUse(false);
            ResetLocalInput();
            if (IsServer())
            {
                // A reload cut short by the disable still needs a closing state when
                // no stream stop broadcast one.
                bool reloading = _serverReloading;
                _serverReloading = false;
                _serverReloadRequested = 0;
                _serverReloadClientId = ulong.MaxValue;
                ServerStopStream(true);
                // When no stream was running, this extra broadcast is the only message that tells
                // clients the reload ended.
                if (reloading && !_serverFiring) BroadcastState(true, 0);
            }
            StopEffects();
        }

        /// <summary>
        /// Per frame: retry handler registration, drive the holder's aim messages, run server
        /// logic, then play the effects for the replicated state.
        /// </summary>
        private void Update()
        {
            // Retried every frame because registration returns early while no messaging manager
            // exists or the latch is already armed.
            RegisterNetworkHandlers();
            SuppressVanillaGunPresentation();

            if (IsLocalHolder())
            {
                // A held trigger is released as soon as the holder pockets the gun, drops it or
                // dies.
                if (_localTriggerHeld && !IsEquippedAndAlive()) SetLocalUse(false);
                else if (_localTriggerHeld && Time.unscaledTime >= _nextAimSendTime)
                {
                    _nextAimSendTime = Time.unscaledTime + AimSendInterval;
                    // Aim messages do not probe for a first-person muzzle, so a cached world
                    // muzzle is reused between presses.
                    ResolveAim(false, out Vector3 origin, out Vector3 direction);
                    SendAim(origin, direction);
                }
            }
            else if (_localTriggerHeld || _localReloading)
            {
                // This client no longer holds the weapon, so any leftover input state is dropped.
                ResetLocalInput();
            }

            if (IsServer()) ServerTick();

            // Audio and effects follow the replicated firing flag on every client, including the
            // host.
            UpdateStreamAudio(_replicatedFiring);
            UpdateReloadAudio();
            if (_replicatedFiring) EnsureEffects();
            AdvanceStreamEnvelope();
            AdvanceScorchDwell();
        }

        private void LateUpdate()
        {
            // Re-sight the flame root onto the current damage direction after the
            // player's own transform work. No-op when not firing.
            AlignStreamToDamageDirection();
        }

        private void AlignStreamToDamageDirection()
        {
            // Only while the envelope is firing and the direction has a usable length.
            if (!_streamEnvelope.Firing || _streamObject == null || _serverDirection.sqrMagnitude < 0.0001f) return;
            // Keeps the muzzle's up vector so the flame does not roll when the aim swings.
            Vector3 up = _streamMuzzle != null ? _streamMuzzle.up : Vector3.up;
            _streamObject.transform.rotation = Quaternion.LookRotation(_serverDirection.normalized, up);
        }

        // Measures how long the stream keeps landing on roughly the same point and
        // leaves a scorch decal once it has dwelt there long enough.
        private void AdvanceScorchDwell()
        {
            // Not firing resets the dwell so the next stream starts a fresh measurement.
            if (!_replicatedFiring)
            {
                _scorchDwellValid = false;
                _scorchDwellSeconds = 0f;
                _lastScorchSampleTime = 0f;
                return;
            }

            // A paced sample, not every frame: the dwell measures elapsed time on a
            // continuously landing stream.
            if (Time.time < _nextScorchSampleTime) return;
            // Elapsed time since the last sample, capped at 0.5 s, with 0.1 s for the first
            // sample. A frame hitch of 1.2 s therefore adds only 0.5 s of dwell.
            float sampleInterval = _lastScorchSampleTime > 0f ? Mathf.Min(Time.time - _lastScorchSampleTime, 0.5f) : ScorchSampleInterval;
            _lastScorchSampleTime = Time.time;
            _nextScorchSampleTime = Time.time + ScorchSampleInterval;

            // No surface within range: the light returns to full reach and the dwell restarts.
            if (!TryTraceStream(out RaycastHit hit))
            {
                _streamReach = MaxRange;
                _scorchDwellValid = false;
                _scorchDwellSeconds = 0f;
                return;
            }

            // The hit distance also places the stream light in ApplyStreamIntensity.
            _streamReach = hit.distance;

            // Hits within 1.2 units of the dwell point count as the same spot; farther hits start
            // a new dwell there.
            float continueRadius = 1.2f;
            bool continues = _scorchDwellValid && (hit.point - _scorchDwellPoint).sqrMagnitude <= continueRadius * continueRadius;
            // Six samples 0.1 s apart inside the radius reach 0.6 s and place a decal.
            if (continues) _scorchDwellSeconds += sampleInterval;
            else { _scorchDwellPoint = hit.point; _scorchDwellValid = true; _scorchDwellSeconds = sampleInterval; }

            _scorchDwellNormal = hit.normal;
            // The surface is refreshed each sample so the decal lands on whatever renderer was
            // last hit.
            _scorchDwellSurface = ResolveHitRenderer(hit);

            // Dwell threshold reached: leave the decal and restart the measurement on
            // the current point.
            if (_scorchDwellSeconds < ScorchDwellSeconds) return;
            FlamethrowerScorchDecals.Spawn(_scorchDwellPoint, _scorchDwellNormal, _scorchDwellSurface);
            // Restarting at the current point means a stream held still keeps placing a decal
            // every 0.6 s.
            _scorchDwellSeconds = 0f;
            _scorchDwellPoint = hit.point;
        }

        private bool TryTraceStream(out RaycastHit hit)
        {
            hit = default;
            // Also fails while the direction is still zero, before any state has arrived.
            if (_serverDirection.sqrMagnitude < 0.0001f) return false;
            // The fallback mask -5 clears only bit 2, Unity's built-in Ignore Raycast layer.
            int envMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            return Physics.Raycast(_serverOrigin, _serverDirection.normalized, out hit,
                MaxRange, envMask, QueryTriggerInteraction.Ignore);
        }

        // Collider first, then its own hierarchy (a renderer above a colliderless child
        // is the common prefab shape).
        private static Renderer ResolveHitRenderer(RaycastHit hit)
        {
            // Returns null when neither the collider nor any ancestor has a renderer.
            Collider hitCollider = hit.collider;
            if (hitCollider == null) return null;
            Renderer direct = hitCollider.GetComponent<Renderer>();
            return direct != null ? direct : hitCollider.GetComponentInParent<Renderer>();
        }

        // Client-side input. Local state changes immediately, then the server confirms
        // and broadcasts the authoritative state.
        internal void SetLocalUse(bool firing)
        {
            if (!IsLocalHolder())
            {
                if (firing) WeaponHolderReconciliation.LogRejectedUse(_shotgun, Unity.Netcode.NetworkManager.Singleton != null ? Unity.Netcode.NetworkManager.Singleton.LocalClientId : ulong.MaxValue, "local-holder");
                return;
            }
            firing = firing && !_localReloading
                && IsEquippedAndAlive() && _shotgun.shellsLoaded > 0;
            // Only edges are handled, so repeated calls with the same value send nothing.
            if (_localTriggerHeld != firing)
            {
                _localTriggerHeld = firing;
                // A fresh press lifts the suppression left by a previous stop.
                if (firing) _streamAudioSuppressed = false;
                CrosshairSignals.SetContinuousStream(firing);
                _shotgun.isBeingUsed = firing;

                ResolveAim(true, out Vector3 shootPosition, out Vector3 shootDirection);
                // The use message carries the aim of the press, so the server can start the stream
                // without waiting for an aim message.
                SendUse(firing, shootPosition, shootDirection);

                WeaponFirstPersonAnimation.SetContinuousFiring(_weapon, _shotgun.playerHeldBy, firing);

                // On release the local copy stops at once instead of waiting for the server's
                // reply; reload and fuel keep their replicated values, and the non-authoritative
                // call leaves reload audio alone.
                if (!firing) ApplyReplicatedState(false, _replicatedReloading, _shotgun.shellsLoaded, 0, false);
            }
        }

        // Reload requests as much fuel as the tank is missing, capped by the local
        // Fuel reserve; the server confirms what was actually added.
        internal bool TryBeginReload()
        {
            if (!IsLocalHolder() || !IsEquippedAndAlive() || _localReloading) return false;
            // Clamped so an out-of-range shellsLoaded cannot make the missing amount negative or
            // larger than the tank.
            int missing = TankCapacity - Mathf.Clamp(_shotgun.shellsLoaded, 0, TankCapacity);
            int available = AmmoReserve.Get(WeaponAmmoType.Fuel);
            if (missing <= 0 || available <= 0) return false;
            // Releases the trigger first, because the server also refuses to fire while reloading.
            SetLocalUse(false);
            _localReloading = true;
            _shotgun.isReloading = true;
            // The local holder plays the reload visuals and cue immediately; ApplyReloadAudioState
            // skips the cue for the holder so it is not doubled.
            WeaponFirstPersonAnimation.OnWeaponReloadStarted(_weapon, _shotgun.playerHeldBy);
            TriggerWorldPropReload();
            PlayReloadAudio();
            SendReload(Mathf.Min(missing, available));
            return true;
        }

        /// <summary>
        /// Clears the crosshair signal only if it was set, then forgets both local flags.
        /// </summary>
        private void ResetLocalInput()
        {
            if (_localTriggerHeld) CrosshairSignals.SetContinuousStream(false);
            _localTriggerHeld = false;
            _localReloading = false;
        }

        /// <summary>
        /// Immediate local shutdown of audio, input and effects, with the replicated state forced
        /// to idle at the current fuel.
        /// </summary>
        internal void ForceLocalStop()
        {
            StopStreamAudio();
            StopReloadAudio();
            SetLocalUse(false);
            ResetLocalInput();
            if (_shotgun != null) _shotgun.isReloading = false;
            ApplyReplicatedState(false, false, _shotgun != null ? _shotgun.shellsLoaded : 0, 0, false);
            StopEffects();
        }

        /// <summary>
        /// Registers the five message handlers and the disconnect callback on the current session's
        /// manager. The latch refuses while already armed or while shutting down; a failure disarms
        /// it so the next Update tries again.
        /// </summary>
        internal static void RegisterNetworkHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            // Read before TryArm changes it, only to pick the log message.
            bool rebinding = Latch.IsArmed;
            if (messaging == null || !Latch.TryArm(messaging, manager.ShutdownInProgress)) return;
            try
            {
                messaging.RegisterNamedMessageHandler(MsgUse, OnUseMessage);
                messaging.RegisterNamedMessageHandler(MsgAim, OnAimMessage);
                messaging.RegisterNamedMessageHandler(MsgReload, OnReloadMessage);
                messaging.RegisterNamedMessageHandler(MsgState, OnStateMessage);
                messaging.RegisterNamedMessageHandler(MsgGroundFire, OnGroundFireMessage);
                // Resubscribes the disconnect callback only when the manager instance changed.
                if (!ReferenceEquals(_callbackManager, manager))
                {
                    if (_callbackManager != null) _callbackManager.OnClientDisconnectCallback -= OnClientDisconnect;
                    manager.OnClientDisconnectCallback += OnClientDisconnect;
                    _callbackManager = manager;
                }
                BetterArmory.Plugin.Log?.LogInfo(rebinding
                    ? "[Flamethrower] re-registered stream network handlers on a new session's messaging manager."
                    : "[Flamethrower] registered stream network handlers.");
            }
            catch (Exception exception)
            {
                // Disarming lets the next call retry registration.
                Latch.Disarm();
                BetterArmory.Plugin.Log?.LogWarning("[Flamethrower] network handler registration failed: " + exception.Message);
            }
        }

        // Session teardown only; armed marks are session-relative and must not survive.
        internal static void ResetNetworkHandlers()
        {
            Latch.Disarm();
            StopAllAudio();
        }

        // Scene transition: silences every live instance's stream and reload audio.
        internal static void StopAllAudio()
        {
            for (int i = 0; i < Instances.Count; i++)
            {
                if (Instances[i] != null)
                {
                    Instances[i].StopStreamAudio();
                    Instances[i].StopReloadAudio();
                }
            }
        }

        /// <summary>
        /// Server loop: initialize fuel once, burn fuel and scan for targets while firing, finish
        /// or cancel a reload, then broadcast state on a schedule.
        /// </summary>
        private void ServerTick()
        {
            if (!_serverInitialized)
            {
                // The server's exact fuel starts from whatever shellsLoaded holds the first time
                // this runs.
                _serverFuelExact = Mathf.Clamp(_shotgun.shellsLoaded, 0, TankCapacity);
                _serverInitialized = true;
                _nextStateTime = Time.unscaledTime;
            }

            if (_serverFiring)
            {
                // The stream ends when the sender no longer holds the weapon or no aim arrived
                // within AimTimeout.
                if (!SenderOwnsHeldWeapon(_serverFiringClientId) || Time.unscaledTime - _serverLastAimTime > AimTimeout)
                {
                    ServerStopStream(true);
                }
                else
                {
                    // Drains 10 per second scaled by frame time; with deltaTime 0.02 fuel drops by
                    // 0.2, and 37.5 shows as 38.
                    _serverFuelExact = Mathf.Max(0f, _serverFuelExact - FuelPerSecond * Time.deltaTime);
                    _shotgun.shellsLoaded = Mathf.Clamp(Mathf.CeilToInt(_serverFuelExact), 0, TankCapacity);
                    // An empty tank forces zero shells and stops the stream with a broadcast.
                    if (_serverFuelExact <= 0f)
                    {
                        _shotgun.shellsLoaded = 0;
                        ServerStopStream(true);
                    }
                    else
                    {
                        // The damage scan runs once per server quantum; the per-enemy
                        // and per-player clocks decide whether a touch actually lands.
                        if (Time.time >= _nextDamageTime)
                        {
                            // Scheduled on scaled game time, the same clock the enemy and player
                            // damage clocks use.
                            _nextDamageTime = Time.time + DamageScanInterval;
                            DamageExposedEnemies();
                            BurnExposedPlayers(Time.time);
                        }
                        // Ground-fire sampling runs every tick while firing, on its own pacing.
                        AdvanceGroundFireDwell();
                    }
                }
            }

            if (_serverReloading)
            {
                // The reload is cancelled if its requester lost the weapon, and clients learn of
                // it at once.
                if (!SenderOwnsHeldWeapon(_serverReloadClientId))
                {
                    _serverReloading = false;
                    _serverReloadRequested = 0;
                    _serverReloadClientId = ulong.MaxValue;
                    BroadcastState(true, 0);
                }
                else if (Time.unscaledTime >= _serverReloadEndTime)
                {
                    int current = Mathf.Clamp(Mathf.CeilToInt(_serverFuelExact), 0, TankCapacity);
                    // Example: 60 loaded and 50 requested adds min(40, 50) = 40, filling the tank
                    // to 100; the added amount is sent so the holder can consume its reserve.
                    int actualAdded = Mathf.Min(TankCapacity - current, _serverReloadRequested);
                    _serverFuelExact = current + actualAdded;
                    _shotgun.shellsLoaded = current + actualAdded;
                    _serverReloading = false;
                    _serverReloadRequested = 0;
                    _serverReloadClientId = ulong.MaxValue;
                    BroadcastState(true, actualAdded);
                }
            }

            // State goes out every 0.1 s while firing or reloading and every second otherwise,
            // besides the forced broadcasts on changes.
            float interval = _serverFiring || _serverReloading ? 0.1f : 1f;
            if (Time.unscaledTime >= _nextStateTime)
            {
                _nextStateTime = Time.unscaledTime + interval;
                BroadcastState(false, 0);
            }
        }

        /// <summary>
        /// Server handling of a trigger edge: release always stops; press starts firing only when
        /// the sender holds the weapon, the message is not throttled, the tank has fuel, nothing is
        /// reloading and the aim passes validation.
        /// </summary>
        private void ServerSetUse(ulong senderClientId, bool firing, Vector3 origin, Vector3 direction)
        {
            // A use message can arrive before the first ServerTick has set the fuel.
            EnsureServerInitialized();
            if (!SenderOwnsHeldWeapon(senderClientId))
            {
                if (firing) WeaponHolderReconciliation.LogRejectedUse(_shotgun, senderClientId, "server-holder");
                return;
            }

            // Releases bypass the throttle so a stop is never dropped.
            if (!firing)
            {
                ServerStopStream(true);
                return;
            }

            // Inbound throttle on trigger-open messages.
            if (Time.unscaledTime - _serverLastUseMessageTime < 0.05f) return;
            _serverLastUseMessageTime = Time.unscaledTime;

            if (_serverReloading || _serverFuelExact <= 0f || !ValidateAim(origin, direction)) return;

            _serverOrigin = origin;
            _serverDirection = direction.normalized;
            _serverLastAimTime = Time.unscaledTime;
            _serverLastAimMessageTime = Time.unscaledTime;
            if (!_serverFiring)
            {
                _serverFiring = true;
                _serverFiringClientId = senderClientId;
                // Only the first ignition schedules a scan right away; later presses keep the
                // pending scan time.
                if (_nextDamageTime <= 0f) _nextDamageTime = Time.time;
                // Clients are told only on the transition into firing; later presses just refresh
                // the aim.
                BroadcastState(true, 0);
            }
        }

        /// <summary>
        /// Updates the aim of a running stream; throttled to one accepted message per 0.05 s and
        /// rejected when invalid, in which case the timeout keeps counting.
        /// </summary>
        private void ServerSetAim(ulong senderClientId, Vector3 origin, Vector3 direction)
        {
            if (!_serverFiring || !SenderOwnsHeldWeapon(senderClientId)) return;
            if (Time.unscaledTime - _serverLastAimMessageTime < 0.05f || !ValidateAim(origin, direction)) return;
            _serverLastAimMessageTime = Time.unscaledTime;
            _serverLastAimTime = Time.unscaledTime;
            _serverOrigin = origin;
            _serverDirection = direction.normalized;
        }

        /// <summary>
        /// Starts a timed reload for the holder; ignored when one runs, the request is not
        /// positive, or the tank is already full.
        /// </summary>
        private void ServerBeginReload(ulong senderClientId, int requested)
        {
            EnsureServerInitialized();
            if (!SenderOwnsHeldWeapon(senderClientId) || _serverReloading || requested <= 0) return;
            int current = Mathf.Clamp(Mathf.CeilToInt(_serverFuelExact), 0, TankCapacity);
            if (current >= TankCapacity) return;
            // No broadcast here, since the reload broadcast below already carries firing as false.
            ServerStopStream(false);
            _serverReloading = true;
            _serverReloadClientId = senderClientId;
            // Example: 30 loaded and 500 requested keeps 70, what the tank can take.
            _serverReloadRequested = Mathf.Clamp(requested, 1, TankCapacity - current);
            _serverReloadEndTime = Time.unscaledTime + ReloadDuration;
            BroadcastState(true, 0);
        }

        /// <summary>
        /// Ends the stream and its ground-fire dwell; does nothing when not firing, so it is safe
        /// to call from every stop path.
        /// </summary>
        private void ServerStopStream(bool broadcast)
        {
            if (!_serverFiring) return;
            _serverFiring = false;
            _serverFiringClientId = ulong.MaxValue;
            ResetGroundFireDwell();
            if (broadcast) BroadcastState(true, 0);
        }

        // Server-side and parallel to the scorch accumulator: a stream that dwells on
        // roughly the same floor point long enough lights a ground fire there.
        private void AdvanceGroundFireDwell()
        {
            // A missing setting counts as enabled; only an explicit false turns ground fires off.
            if (BetterArmory.Plugin.GroundFireEnabled != null && !BetterArmory.Plugin.GroundFireEnabled.Value)
            {
                return;
            }
            if (Time.time < _nextGroundFireSampleTime) return;
            // Elapsed time since the last sample, capped at 0.5 s, with 0.1 s for the first
            // sample.
            float sampleInterval = _lastGroundFireSampleTime > 0f
                ? Mathf.Min(Time.time - _lastGroundFireSampleTime, 0.5f)
                : GroundFireSampleInterval;
            _lastGroundFireSampleTime = Time.time;
            _nextGroundFireSampleTime = Time.time + GroundFireSampleInterval;

            // Only surfaces facing mostly upward count as ground.
            if (!TryTraceStream(out RaycastHit hit) || hit.normal.y < GroundFireMinNormalY)
            {
                ResetGroundFireDwell();
                return;
            }
            // Used both as the dwell tolerance and as the size of the spawned patch.
            float radius = 1.6f;
            bool continues = _groundFireDwellValid && (hit.point - _groundFireDwellPoint).sqrMagnitude <= radius * radius;
            if (continues) _groundFireDwellSeconds += sampleInterval;
            else
            {
                _groundFireDwellPoint = hit.point;
                _groundFireDwellValid = true;
                _groundFireDwellSeconds = sampleInterval;
            }
            // Ten samples at 0.1 s near one point reach the one-second threshold.
            if (_groundFireDwellSeconds < 1f) return;
            // Cleared before the patch check so an already burning spot is tested again only after
            // another full second.
            _groundFireDwellSeconds = 0f;
            // A spot that already burns is left alone.
            if (FlamethrowerGroundFire.HasPatchNear(_groundFireDwellPoint, radius))
            {
                return;
            }
            float duration = 5f;
            // The host spawns its patch with the holder as the source; clients receive a copy
            // through the broadcast with no source.
            FlamethrowerGroundFire.Spawn(_groundFireDwellPoint, radius, duration,
                _shotgun.playerHeldBy);
            BroadcastGroundFire(_groundFireDwellPoint, radius, duration);
        }

        /// <summary>
        /// Clearing the last sample time makes the next sample count as the first.
        /// </summary>
        private void ResetGroundFireDwell()
        {
            _groundFireDwellValid = false;
            _groundFireDwellSeconds = 0f;
            _lastGroundFireSampleTime = 0f;
        }

        /// <summary>
        /// Same initialization as the start of ServerTick, for messages that arrive before it.
        /// </summary>
        private void EnsureServerInitialized()
        {
            if (_serverInitialized) return;
            _serverFuelExact = Mathf.Clamp(_shotgun != null ? _shotgun.shellsLoaded : 0, 0, TankCapacity);
            _serverInitialized = true;
            _nextStateTime = Time.unscaledTime;
        }

        // One touch, two channels: the direct-damage cadence and the burn refresh,
        // each with its own clock. Returns true only when this touch actually landed
        // HP damage.
        internal static bool TouchEnemy(EnemyAI enemy, PlayerControllerB sourcePlayer, string channel)
        {
            if (enemy == null || enemy.isEnemyDead) return false;
            float now = Time.time;
            bool known = Touched.TryGetValue(enemy, out EnemyTouch state);
            // Pruning runs only when a new enemy would be added to a full table.
            if (!known && Touched.Count >= PruneThreshold) PruneTouched(now);
            bool hit = false;
            // Direct damage is off entirely when DirectDamage is zero.
            if (DirectDamage > 0 && (!known || now - state.LastDamage >= DamageInterval))
            {
                state.LastDamage = now;
                hit = true;
                // Applied on the server first, then sent to clients by the enemy's own RPC.
                enemy.HitEnemy(DirectDamage, sourcePlayer, false, DirectHitId);
                int sender = GameNetworkManager.Instance?.localPlayerController != null
                    ? (int)GameNetworkManager.Instance.localPlayerController.playerClientId : -1;
                enemy.HitEnemyClientRpc(DirectDamage, sender, false, DirectHitId);
                HitConfirmNet.ServerConfirm(sourcePlayer, HitConfirmKind.Fire, DirectDamage);
                if (BetterArmory.Plugin.FlameDamageDebugLogging != null && BetterArmory.Plugin.FlameDamageDebugLogging.Value)
                    BetterArmory.Plugin.Log?.LogMessage("[Flamethrower] " + channel + " hit " + (enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.name) + " for " + DirectDamage + " (hp now " + enemy.enemyHP + ") at t=" + now.ToString("F2") + "s; next no sooner than +" + DamageInterval.ToString("F2") + "s (" + DamagePerSecond.ToString("F2") + "/s)");
            }
            // The burn refresh is independent of direct damage, so it keeps running even with
            // direct damage disabled.
            if (!known || now - state.LastBurn >= BurnRefreshInterval)
            {
                // A doused enemy is not re-ignited.
                if (!ExtinguisherDouse.IsEnemyDoused(enemy))
                {
                    state.LastBurn = now;
                    BetterArmory.Effects.EnemyStatusEffects.ApplyBurning(enemy, sourcePlayer, BurnDurationSeconds, 0, 1f);
                }
            }
            // The struct from TryGetValue is a copy, so it is written back after each touch.
            Touched[enemy] = state;
            return hit;
        }

        internal static void ResetEnemyTouches()
        {
            Touched.Clear();
            SeenEnemies.Clear();
        }

        internal static void ResetPlayerBurns() => PlayerBurns.Clear();

        /// <summary>
        /// Drops destroyed, dead or idle entries. With a 2 s damage interval and the 1 s burn
        /// refresh, an entry idle for more than 2 s is stale.
        /// </summary>
        private static void PruneTouched(float now)
        {
            PruneScratch.Clear();
            foreach (KeyValuePair<EnemyAI, EnemyTouch> entry in Touched)
            {
                EnemyAI enemy = entry.Key;
                bool stale = now - Mathf.Max(entry.Value.LastDamage, entry.Value.LastBurn)
                    > Mathf.Max(DamageInterval, BurnRefreshInterval);
                if (enemy == null || enemy.isEnemyDead || stale) PruneScratch.Add(enemy);
            }
            for (int i = 0; i < PruneScratch.Count; i++) Touched.Remove(PruneScratch[i]);
            PruneScratch.Clear();
        }

        // Enemies are found by a collider sweep along the cone first, then every
        // spawned enemy not yet seen is tested by its own point. World geometry
        // between the muzzle and the enemy blocks the stream.
        private void DamageExposedEnemies()
        {
            PlayerControllerB player = _shotgun.playerHeldBy;
            if (player == null) return;
            // Cleared per scan so the next scan may hit the same enemies again.
            SeenEnemies.Clear();

            DamageEnemiesByCollider(player);

            List<EnemyAI> spawned = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            if (spawned != null)
            {
                for (int i = 0; i < spawned.Count; i++)
                {
                    DamageEnemyIfExposed(spawned[i], player);
                }
            }
            else
            {
                // When the round manager is missing, every EnemyAI in the scene is searched
                // instead.
                EnemyAI[] sceneEnemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                for (int i = 0; i < sceneEnemies.Length; i++) DamageEnemyIfExposed(sceneEnemies[i], player);
            }
        }

        private void DamageEnemiesByCollider(PlayerControllerB sourcePlayer)
        {
            // The layer lookup is cached once; 1 << 19 is used when no layer is named Enemies.
            if (_enemiesLayerMask == 0)
            {
                _enemiesLayerMask = LayerMask.GetMask("Enemies");
                if (_enemiesLayerMask == 0) _enemiesLayerMask = 1 << 19;
            }

            Vector3 end = _serverOrigin + _serverDirection * MaxRange;
            // The capsule has the end radius along its whole length, wider than the cone near the
            // muzzle, so each candidate is tested against the cone below. At most 64 colliders
            // come back; the spawned-enemy pass still tests the rest by point.
            int count = Physics.OverlapCapsuleNonAlloc(_serverOrigin, end,
                EndRadius, ConeColliders, _enemiesLayerMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = ConeColliders[i];
                // The slot is cleared so the shared buffer keeps no references between scans.
                ConeColliders[i] = null;
                if (collider == null) continue;
                EnemyAI enemy = ResolveEnemyFromCollider(collider);
                if (enemy == null || enemy.isEnemyDead || SeenEnemies.Contains(enemy)) continue;

                // Cover stays a blocker.
                float along = Mathf.Clamp(Vector3.Dot(collider.bounds.center - _serverOrigin, _serverDirection), 0f, MaxRange);
                Vector3 point = ClosestPointOnCollider(collider, _serverOrigin + _serverDirection * along);
                if (!IsPointInsideCone(point) || IsWorldOccluded(_serverOrigin, point, enemy)) continue;

                SeenEnemies.Add(enemy);
                ApplyStreamHit(enemy, sourcePlayer);
            }
        }

        private void DamageEnemyIfExposed(EnemyAI enemy, PlayerControllerB sourcePlayer)
        {
            // HashSet.Add returns false for an enemy already handled by the collider pass.
            if (enemy == null || enemy.isEnemyDead || !SeenEnemies.Add(enemy))
            {
                return;
            }

            // A single point per enemy: its first enabled overlap collider's centre, or 0.8 units
            // above its position.
            Vector3 point = ResolveEnemyPoint(enemy);
            if (!IsPointInsideCone(point) || IsWorldOccluded(_serverOrigin, point, enemy))
            {
                return;
            }

            ApplyStreamHit(enemy, sourcePlayer);
        }

        private void ApplyStreamHit(EnemyAI enemy, PlayerControllerB sourcePlayer)
        {
            TouchEnemy(enemy, sourcePlayer, "stream");
        }

        // The damage cone: the stream's forward beam widening from the muzzle radius
        // to the end radius over its full range.
        private bool IsPointInsideCone(Vector3 point)
        {
            Vector3 offset = point - _serverOrigin;
            float along = Vector3.Dot(offset, _serverDirection);
            if (along < 0f || along > MaxRange) return false;
            float radius = Mathf.Lerp(MuzzleRadius, EndRadius, along / MaxRange);
            Vector3 lateral = offset - (_serverDirection * along);
            return lateral.sqrMagnitude <= (radius * radius);
        }

        /// <summary>
        /// Scans every player script; the burn rules decide from self, control, death, douse and
        /// damage facts whether a player can burn at all.
        /// </summary>
        private void BurnExposedPlayers(float now)
        {
            int playerDamage = PlayerDamage;
            if (playerDamage <= 0) return;
            PlayerControllerB player = _shotgun.playerHeldBy;
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (player == null || players == null) return;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB target = players[i];
                if (target == null || !FlamethrowerPlayerBurnRules.IsBurnable(target == player, target.isPlayerControlled, target.isPlayerDead, ExtinguisherDouse.IsPlayerDoused(target), playerDamage))
                {
                    continue;
                }
                // Each exposed victim burns at most once per its own interval.
                if (!IsPlayerExposed(target) || !PlayerBurns.TryConsume(target.NetworkObjectId, now, PlayerIntervalSeconds)) continue;
                // A throwing send is caught so one failing player does not stop the scan; only the
                // first failure is logged.
                try { MolotovNet.SendBurn(target, playerDamage); }
                catch (Exception ex)
                {
                    if (!_playerBurnFailureLogged)
                    {
                        _playerBurnFailureLogged = true;
                        BetterArmory.Plugin.Log?.LogWarning("[Flamethrower] player burn threw (logged once): " + ex);
                    }
                }
            }
        }

        // Fallback test point when a player has no usable collider.
        private const float PlayerChestHeight = 1.0f;

        private bool IsPlayerExposed(PlayerControllerB player)
        {
            // The collider's nearest point to the cone segment; chest and head points
            // only when the collider is unavailable.
            Collider collider = player.playerCollider;
            // Only an enabled collider on an active object is used.
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy)
            {
                float along = Mathf.Clamp(Vector3.Dot(collider.bounds.center - _serverOrigin, _serverDirection), 0f, MaxRange);
                Vector3 point = ClosestPointOnCollider(collider, _serverOrigin + _serverDirection * along);
                // No target is given, so any world hit between muzzle and player blocks the burn.
                return IsPointInsideCone(point) && !IsWorldOccluded(_serverOrigin, point, null);
            }

            // Without a collider the chest point is tried first, then the camera's position as the
            // head.
            Vector3 chest = player.transform.position + Vector3.up * PlayerChestHeight;
            if (IsPointInsideCone(chest) && !IsWorldOccluded(_serverOrigin, chest, null)) return true;
            Camera camera = player.gameplayCamera;
            if (camera == null) return false;
            Vector3 head = camera.transform.position;
            return IsPointInsideCone(head) && !IsWorldOccluded(_serverOrigin, head, null);
        }

        internal static EnemyAI ResolveEnemyFromCollider(Collider collider)
        {
            // The game's collision-detect component names its owning enemy; otherwise the nearest
            // EnemyAI up the hierarchy is used.
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null) return detect.mainScript;
            return collider.GetComponentInParent<EnemyAI>();
        }

        // Collider.ClosestPoint is only defined for convex colliders; non-convex mesh
        // colliders fall back to their bounds.
        internal static Vector3 ClosestPointOnCollider(Collider collider, Vector3 point)
        {
            MeshCollider mesh = collider as MeshCollider;
            // Falls back to the bounds' closest point for non-convex meshes, which can lie outside
            // the mesh itself.
            return mesh != null && !mesh.convex ? collider.bounds.ClosestPoint(point) : collider.ClosestPoint(point);
        }

        private static Vector3 ResolveEnemyPoint(EnemyAI enemy)
        {
            if (enemy.overlapColliders != null)
            {
                foreach (Collider collider in enemy.overlapColliders)
                {
                    if (collider != null && collider.enabled) return collider.bounds.center;
                }
            }
            // 0.8 units above the enemy's position when no enabled overlap collider exists.
            return enemy.transform.position + Vector3.up * 0.8f;
        }

        // World geometry only; a hit on the target's own hierarchy does not occlude.
        internal static bool IsWorldOccluded(Vector3 origin, Vector3 point, EnemyAI target)
        {
            Vector3 delta = point - origin;
            float distance = delta.magnitude;
            // Points closer than 0.05 are never occluded.
            if (distance <= 0.05f) return false;
            int envMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            // The ray stops 0.05 short so the surface at the test point itself does not count as
            // cover.
            if (!Physics.Raycast(origin, delta / distance, out RaycastHit hit, distance - 0.05f, envMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // With a null target any hit occludes; otherwise hits on the target or its children
            // are ignored.
            return target == null || (hit.transform != target.transform && !hit.transform.IsChildOf(target.transform));
        }

        private bool ValidateAim(Vector3 origin, Vector3 direction)
        {
            // Length must be finite and between 0.8 and 1.2, since sqrMagnitude is checked against
            // 0.64 and 1.44; the origin must lie within 2.5 units of the muzzle, or of the gun
            // when it has no ray point.
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.64f || direction.sqrMagnitude > 1.44f) return false;
            Transform muzzle = _shotgun.shotgunRayPoint != null ? _shotgun.shotgunRayPoint : _shotgun.transform;
            return Vector3.Distance(origin, muzzle.position) <= 2.5f;
        }

        // Both the sender's identity and the server's own holder state must agree. A stale
        // use message from a client that dropped the weapon would otherwise re-ignite the
        // stream with that client's origin and direction.
        private bool SenderOwnsHeldWeapon(ulong senderClientId) => ServerHolderValid() && _shotgun.playerHeldBy.actualClientId == senderClientId;

        /// <summary>
        /// The holder must be alive, have the gun in hand and not pocketed, and have it as the
        /// server's held object.
        /// </summary>
        private bool ServerHolderValid()
        {
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            return holder != null && !holder.isPlayerDead && _shotgun.isHeld && !_shotgun.isPocketed && holder.currentlyHeldObjectServer == _shotgun;
        }

        private bool IsEquippedAndAlive()
        {
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            return holder != null && !holder.isPlayerDead && _shotgun.isHeld && !_shotgun.isPocketed && holder.currentlyHeldObjectServer == _shotgun;
        }

        /// <summary>
        /// True only on the client whose local player is the holder.
        /// </summary>
        private bool IsLocalHolder()
        {
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            return holder != null && local != null && holder == local;
        }

        // Damage aim: the camera's forward direction, starting from the visible muzzle
        // when one is found and from the camera otherwise.
        private void ResolveAim(bool probeFirstPerson, out Vector3 origin, out Vector3 direction)
        {
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            Camera camera = holder != null ? holder.gameplayCamera : null;
            // Without a camera, the gun's ray point or this transform stands in for both origin
            // and forward.
            Transform cameraTransform = camera != null ? camera.transform : _shotgun != null && _shotgun.shotgunRayPoint != null ? _shotgun.shotgunRayPoint : transform;
            Transform muzzleTransform = ResolveEffectMuzzle(probeFirstPerson);
            origin = muzzleTransform != null ? muzzleTransform.position : cameraTransform.position;
            direction = cameraTransform.forward.normalized;
        }

        /// <summary>
        /// Layout is id, firing, origin, direction; OnUseMessage reads it in the same order. Sent
        /// with the default delivery, unlike aims.
        /// </summary>
        private void SendUse(bool firing, Vector3 origin, Vector3 direction)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null || _shotgun == null) return;
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, -1);
            ulong networkObjectId = _shotgun.NetworkObjectId;
            writer.WriteValueSafe(networkObjectId);
            writer.WriteValueSafe(firing);
            writer.WriteValueSafe(origin);
            writer.WriteValueSafe(direction);
            manager.CustomMessagingManager.SendNamedMessage(MsgUse, NetworkManager.ServerClientId, writer);
        }

        private void SendAim(Vector3 origin, Vector3 direction)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null || _shotgun == null) return;
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, -1);
            ulong networkObjectId = _shotgun.NetworkObjectId;
            writer.WriteValueSafe(networkObjectId);
            writer.WriteValueSafe(origin);
            writer.WriteValueSafe(direction);
            // Unreliable sequenced: lost or out-of-order aims are dropped, and the server's
            // timeout absorbs short losses.
            manager.CustomMessagingManager.SendNamedMessage(MsgAim, NetworkManager.ServerClientId, writer, NetworkDelivery.UnreliableSequenced);
        }

        private void SendReload(int requested)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null || _shotgun == null) return;
            using FastBufferWriter writer = new FastBufferWriter(24, Allocator.Temp, -1);
            ulong networkObjectId = _shotgun.NetworkObjectId;
            writer.WriteValueSafe(networkObjectId);
            writer.WriteValueSafe(requested);
            manager.CustomMessagingManager.SendNamedMessage(MsgReload, NetworkManager.ServerClientId, writer);
        }

        /// <summary>
        /// Sent from the server to all clients; the layout must match OnStateMessage: id, fuel,
        /// firing, reloading, added, origin, direction.
        /// </summary>
        private void BroadcastState(bool force, int reloadAdded)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!IsServer() || manager?.CustomMessagingManager == null || _shotgun == null) return;
            using FastBufferWriter writer = new FastBufferWriter(80, Allocator.Temp, -1);
            ulong networkObjectId = _shotgun.NetworkObjectId;
            // Fuel is sent as the clamped whole-number shell count, not the exact float.
            int fuel = Mathf.Clamp(_shotgun.shellsLoaded, 0, TankCapacity);
            writer.WriteValueSafe(networkObjectId);
            writer.WriteValueSafe(fuel);
            writer.WriteValueSafe(_serverFiring);
            writer.WriteValueSafe(_serverReloading);
            writer.WriteValueSafe(reloadAdded);
            writer.WriteValueSafe(_serverOrigin);
            writer.WriteValueSafe(_serverDirection);
            manager.CustomMessagingManager.SendNamedMessageToAll(MsgState, writer);
        }

        /// <summary>
        /// Position, radius and duration only; no weapon id, since clients spawn the patch without
        /// a source.
        /// </summary>
        private void BroadcastGroundFire(Vector3 position, float radius, float duration)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!IsServer() || manager?.CustomMessagingManager == null) return;
            using FastBufferWriter writer = new FastBufferWriter(40, Allocator.Temp, -1);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(radius);
            writer.WriteValueSafe(duration);
            manager.CustomMessagingManager.SendNamedMessageToAll(MsgGroundFire, writer);
        }

        private static void OnGroundFireMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Only messages from the server are accepted.
            if (NetworkManager.Singleton == null || senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out float radius);
            reader.ReadValueSafe(out float duration);
            // The host already spawned its own copy.
            if (IsServer()) return;
            FlamethrowerGroundFire.Spawn(position, radius, duration, null);
        }
        private static void OnUseMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Use, aim and reload requests are handled only on the server; an unknown weapon id is
            // ignored.
            if (!IsServer()) return;
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out bool firing);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out Vector3 direction);
            Find(networkObjectId)?.ServerSetUse(senderClientId, firing, origin, direction);
        }

        private static void OnAimMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer()) return;
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out Vector3 direction);
            Find(networkObjectId)?.ServerSetAim(senderClientId, origin, direction);
        }

        private static void OnReloadMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer()) return;
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out int requested);
            Find(networkObjectId)?.ServerBeginReload(senderClientId, requested);
        }

        private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Only the server's state is accepted.
            if (NetworkManager.Singleton == null || senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out int fuel);
            reader.ReadValueSafe(out bool firing);
            reader.ReadValueSafe(out bool reloading);
            reader.ReadValueSafe(out int added);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out Vector3 direction);
            FlamethrowerStreamDriver driver = Find(networkObjectId);
            if (driver == null) return;
            // Clients take the server's aim so traces, alignment and light placement match the
            // damage; on the host these are the same values.
            driver._serverOrigin = origin;
            driver._serverDirection = direction;
            driver.ApplyReplicatedState(firing, reloading, fuel, added, true);
        }

        /// <summary>
        /// Applies a state to the local copy. Edges in reloading pick the prop's reload trigger and
        /// audio; only the authoritative path from the server touches reload audio.
        /// </summary>
        private void ApplyReplicatedState(bool firing, bool reloading, int fuel, int reloadAdded, bool authoritative)
        {
            bool reloadStarted = reloading && !_replicatedReloading;
            bool reloadEnded = !reloading && _replicatedReloading;
            // Firing with an empty tank is treated as not firing.
            _replicatedFiring = firing && fuel > 0;
            _replicatedReloading = reloading;
            _shotgun.shellsLoaded = Mathf.Clamp(fuel, 0, TankCapacity);
            _shotgun.isReloading = reloading;

            if (IsLocalHolder())
            {
                WeaponFirstPersonAnimation.SetContinuousFiring(_weapon, _shotgun.playerHeldBy, _replicatedFiring);
                if (!reloading) _localReloading = false;
                // The reserve is consumed only by the holder and only when the server reports fuel
                // added; a warning is logged when the reserve holds less.
                if (reloadAdded > 0 && !AmmoReserve.TryConsume(WeaponAmmoType.Fuel, reloadAdded))
                    BetterArmory.Plugin.Log?.LogWarning("[Flamethrower] completed reload exceeded the owner's Fuel reserve snapshot.");
            }

            Animator animator = ResolveWorldAnimator();
            if (animator != null)
            {
                animator.SetBool("ZENRIRIX_FlamethrowerProp_Firing", _replicatedFiring);
                // The world prop's reload trigger fires only on the transition into reloading.
                if (reloadStarted) animator.SetTrigger("ZENRIRIX_FlamethrowerProp_Reload");
            }

            if (authoritative) ApplyReloadAudioState(reloading, reloadStarted, reloadEnded);
            UpdateStreamAudio(_replicatedFiring);
            // Releasing lets the envelope fade out instead of cutting the flame.
            if (_replicatedFiring) EnsureEffects();
            else ReleaseEffects();
        }

        private void TriggerWorldPropReload()
        {
            Animator animator = ResolveWorldAnimator();
            if (animator != null) animator.SetTrigger("ZENRIRIX_FlamethrowerProp_Reload");
        }

        private Animator ResolveWorldAnimator()
        {
            // Both the animator and the world muzzle live under a child found by this name.
            Transform visual = transform.Find("ZENRIRIX_FlamethrowerVisual");
            return visual != null ? visual.GetComponent<Animator>() : null;
        }

        /// <summary>
        /// Builds or reattaches the stream for the current muzzle, restarts the envelope, starts
        /// emission once per ignition and makes sure the loop audio runs.
        /// </summary>
        private void EnsureEffects()
        {
            // Re-resolve the muzzle at most four times a second while the stream is
            // warm, and rebuild the stream object only when the muzzle changes.
            if (_streamObject == null || Time.unscaledTime >= _nextEffectResolveTime)
            {
                _nextEffectResolveTime = Time.unscaledTime + 0.25f;
                Transform muzzle = ResolveEffectMuzzle(true);
                // Without a muzzle, the stream cannot be built this time.
                if (muzzle == null) return;
                // A changed muzzle, such as switching between first-person and world props,
                // rebuilds the stream and its light.
                if (_streamObject == null || !ReferenceEquals(_streamMuzzle, muzzle))
                {
                    if (_streamObject != null) UnityEngine.Object.Destroy(_streamObject);
                    _streamMuzzle = muzzle;
                    _streamLight = null;
                    _streamLightData = null;
                    _streamEmitting = false;
                    _streamObject = FlamethrowerContentAssets.CreateStreamObject(muzzle);
                    _streamLocalScale = _streamObject.transform.localScale;
                    // Particles and light are read from the new object; the tail length and cached
                    // intensity are reset.
                    CacheStreamParticles();
                    CreateStreamLight();
                    WeaponFirstPersonAnimation.InvalidateHeldVisuals();
                }
            }

            if (_streamObject == null) return;
            // A stream detached by ReleaseEffects is reattached with its saved local scale.
            if (!ReferenceEquals(_streamObject.transform.parent, _streamMuzzle))
            {
                _streamObject.transform.SetParent(_streamMuzzle, false);
                _streamObject.transform.localPosition = Vector3.zero;
                _streamObject.transform.localRotation = Quaternion.identity;
                _streamObject.transform.localScale = _streamLocalScale;
                WeaponFirstPersonAnimation.InvalidateHeldVisuals();
            }
            _streamEnvelope.Start();
            if (_streamLight == null) CreateStreamLight();

            // Play once at arrival, not on every replication.
            if (_streamObject != null && !_streamEmitting)
            {
                if (!_streamObject.activeSelf)
                {
                    _streamObject.SetActive(false);
                    _streamObject.SetActive(true);
                }
                ApplyStreamIntensity();
                for (int i = 0; i < _streamParticles.Length; i++)
                {
                    ParticleSystem particle = _streamParticles[i].System;
                    if (particle != null) particle.Play(false);
                }
                _streamEmitting = true;
            }

            EnsureStreamAudio();
        }

        /// <summary>
        /// Runs only while the stream cue is live and not suppressed; the source starts silent and
        /// ApplyStreamIntensity raises it with the envelope.
        /// </summary>
        private void EnsureStreamAudio()
        {
            if (!_streamAudioFiring || _streamAudioSuppressed) return;
            if (_streamAudio == null)
            {
                _streamAudio = CreateStreamAudio(true);
                _streamAudioVolume = _streamAudio.volume;
                _streamAudio.volume = 0f;
            }
            // The clip may not be loaded yet when the source is created; claim it as
            // soon as it is present.
            if (_streamAudio.clip == null) _streamAudio.clip = FireAudioAssets.Get("flamethrower_loop");
            // Starts playing only once a clip is present.
            if (_streamAudio.clip != null && !_streamAudio.isPlaying) _streamAudio.Play();
        }

        private AudioSource CreateStreamAudio(bool loop)
        {
            // Added to this GameObject; 3D with linear rolloff between 1 and 25 units.
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.loop = loop;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 25f;
            source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            WeaponSoundRegistry.ApplyFoleyBusGroup(source);
            return source;
        }

        // Start and end cues play as one-shots on their own source, independent of the loop.
        private void PlayStreamCue(string cue)
        {
            AudioClip clip = FireAudioAssets.Get(cue);
            if (clip == null) return;
            // The one-shot source is created on first use and reused for both cues.
            if (_streamCueAudio == null) _streamCueAudio = CreateStreamAudio(false);
            _streamCueAudio.PlayOneShot(clip);
        }

        /// <summary>
        /// Plays the ignite or end cue on edges of the audible firing state; every stop outside the
        /// world, such as disabling, losing the weapon or death, silences everything.
        /// </summary>
        private void UpdateStreamAudio(bool firing)
        {
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            // Every non-world stop reason, in one place.
            if (!isActiveAndEnabled || !IsEquippedAndAlive() || !holder.isPlayerControlled)
            {
                if (_streamAudioFiring ||
                    (_streamAudio != null && _streamAudio.isPlaying) ||
                    (_streamCueAudio != null && _streamCueAudio.isPlaying))
                {
                    StopStreamAudio();
                }
                return;
            }
            // Suppressed audio stays silent until the replicated stream has stopped.
            if (_streamAudioSuppressed)
            {
                // Suppression lifts once the replicated stream stops, so the next ignition is
                // heard again.
                if (!firing) _streamAudioSuppressed = false;
                return;
            }
            // The local holder hears the stream only while still holding the trigger; other
            // clients follow replication.
            bool shouldFire = firing && (!IsLocalHolder() || _localTriggerHeld);
            // A replicated stream the holder has released loses its loop at once, before the end
            // cue plays.
            if (firing && !shouldFire) StopStreamLoop();
            if (_streamAudioFiring == shouldFire) return;
            _streamAudioFiring = shouldFire;
            // Remembered so a disconnect of this client can silence the stream.
            if (shouldFire) _streamAudioHolderId = holder.actualClientId;
            PlayStreamCue(shouldFire ? "flamethrower_ignite" : "flamethrower_end");
        }

        private void StopStreamLoop()
        {
            if (_streamAudio == null) return;
            _streamAudio.volume = 0f;
            if (_streamAudio.isPlaying) _streamAudio.Stop();
        }

        /// <summary>
        /// Also sets suppression, so stopped audio stays off until the replicated stream ends or
        /// the holder presses again.
        /// </summary>
        private void StopStreamAudio()
        {
            _streamAudioFiring = false;
            _streamAudioSuppressed = true;
            StopStreamLoop();
            if (_streamCueAudio != null) _streamCueAudio.Stop();
        }

        /// <summary>
        /// Remote clients play the reload cue on the edge into reloading; the holder already played
        /// it in TryBeginReload.
        /// </summary>
        private void ApplyReloadAudioState(bool reloading, bool reloadStarted, bool reloadEnded)
        {
            if (!reloading)
            {
                if (reloadEnded || !IsLocalHolder()) StopReloadAudio();
                _reloadAudioSuppressed = false;
            }
            else if (_reloadAudioStateKnown && reloadStarted && !IsLocalHolder())
            {
                // The holder check runs first, so a reload by a changed or dead holder is silent.
                UpdateReloadAudio();
                if (!_reloadAudioSuppressed) PlayReloadAudio();
            }
            _reloadAudioStateKnown = true;
        }

        private void PlayReloadAudio()
        {
            // Any cue already playing is stopped first, so cues never overlap.
            StopReloadAudio();
            if (!isActiveAndEnabled || !IsEquippedAndAlive() || !_shotgun.playerHeldBy.isPlayerControlled) return;
            _reloadAudioSuppressed = false;
            // Recorded so UpdateReloadAudio and disconnects can stop the cue when this holder goes
            // away.
            _reloadAudioHolderId = _shotgun.playerHeldBy.actualClientId;
            AudioClip clip = WeaponSoundRegistry.GetReloadStartClip("flame_thrower");
            if (clip == null) return;
            if (_reloadAudio == null)
            {
                _reloadAudio = gameObject.AddComponent<AudioSource>();
                _reloadAudio.playOnAwake = false;
                _reloadAudio.loop = false;
                _reloadAudio.dopplerLevel = 0f;
                _reloadAudio.spatialBlend = 1f;
                _reloadAudio.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
                _reloadAudio.minDistance = 1f;
                _reloadAudio.maxDistance = 25f;
            }
            WeaponSoundRegistry.ApplyFoleyBus(_reloadAudio);
            // The cue is delayed to line up with the tank swap, clamped to the reload's length.
            float delay = ExtinguisherRules.ClampTankSwapCueDelay(WeaponCatalog.FlameThrower.ReloadStartCueDelaySeconds, ReloadDuration);
            _reloadAudio.pitch = 1f;
            _reloadAudio.clip = clip;
            _reloadAudio.PlayDelayed(delay);
        }

        // Polled: stops the reload cue once its holder changes, drops the weapon or dies.
        private void UpdateReloadAudio()
        {
            // Does nothing while no reload cue is tracked.
            if (_reloadAudioHolderId == ulong.MaxValue) return;
            PlayerControllerB holder = _shotgun != null ? _shotgun.playerHeldBy : null;
            if (!isActiveAndEnabled || !IsEquippedAndAlive() || !holder.isPlayerControlled || holder.actualClientId != _reloadAudioHolderId)
            {
                StopReloadAudio();
            }
        }

        private void StopReloadAudio()
        {
            // A cue stopped mid-reload is marked suppressed; ApplyReloadAudioState then skips the
            // cue until the reload ends.
            if (_replicatedReloading) _reloadAudioSuppressed = true;
            _reloadAudioHolderId = ulong.MaxValue;
            if (_reloadAudio == null) return;
            _reloadAudio.Stop();
            _reloadAudio.clip = null;
            _reloadAudio.pitch = 1f;
        }

        /// <summary>
        /// Records each particle system's base rate, size and emissive colors so the envelope can
        /// scale from them, and switches them to world simulation so emitted flame stays where it
        /// was emitted.
        /// </summary>
        private void CacheStreamParticles()
        {
            _streamTailSeconds = 0f;
            _appliedEmissionScale = float.NaN;
            _appliedSizeScale = float.NaN;
            _appliedBrightness = float.NaN;
            if (_streamObject == null)
            {
                _streamParticles = Array.Empty<StreamParticle>();
                return;
            }

            ParticleSystem[] systems = _streamObject.GetComponentsInChildren<ParticleSystem>(true);
            _streamParticles = new StreamParticle[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                ParticleSystem.MainModule main = system.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystemRenderer particleRenderer = system.GetComponent<ParticleSystemRenderer>();
                Material material = particleRenderer != null ? particleRenderer.sharedMaterial : null;
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                // Starts from the renderer's current property block so existing overrides are
                // kept.
                if (particleRenderer != null) particleRenderer.GetPropertyBlock(properties);
                bool hasEmissive = material != null && material.HasProperty(ShaderIds.EmissiveColor);
                bool hasEmission = material != null && material.HasProperty(ShaderIds.EmissionColor);
                _streamParticles[i] = new StreamParticle
                {
                    System = system,
                    BaseRate = system.emission.rateOverTimeMultiplier,
                    BaseSize = main.startSizeMultiplier,
                    Renderer = particleRenderer,
                    Properties = properties,
                    HasEmissiveColor = hasEmissive,
                    HasEmissionColor = hasEmission,
                    EmissiveColor = hasEmissive ? material.GetColor(ShaderIds.EmissiveColor) : Color.black,
                    EmissionColor = hasEmission ? material.GetColor(ShaderIds.EmissionColor) : Color.black
                };
                // The tail is the longest upper bound of any system's start lifetime, capped at
                // StreamTailCapSeconds.
                _streamTailSeconds = Mathf.Max(_streamTailSeconds, main.startLifetime.constantMax);
            }
            _streamTailSeconds = Mathf.Min(_streamTailSeconds, StreamTailCapSeconds);
        }

        private void CreateStreamLight()
        {
            if (_streamObject == null) return;
            GameObject lightObject = new GameObject("ZENRIRIX_FlamethrowerStream_Light");
            lightObject.transform.SetParent(_streamObject.transform, false);
            // Placed at the minimum distance until ApplyStreamIntensity moves it along the stream.
            lightObject.transform.localPosition = Vector3.forward * StreamLightMinimumDistance;
            lightObject.transform.localRotation = Quaternion.identity;
            _streamLightData = lightObject.AddHDLight(HDLightTypeAndShape.Point);
            _streamLight = lightObject.GetComponent<Light>();
            _streamLight.color = new Color(1f, 0.42f, 0.12f);
            _streamLight.range = StreamLightRange;
            _streamLight.shadows = LightShadows.None;
            _streamLight.bounceIntensity = 0.28f;
            // The light starts disabled; ApplyStreamIntensity turns it on once intensity is above
            // zero.
            _streamLightData.SetIntensity(ResolveVisibleLightLumens(), LightUnit.Lumen);
            _streamLightData.affectsVolumetric = true;
            _streamLightData.volumetricDimmer = 0.25f;
            _streamLight.enabled = false;
        }

        /// <summary>
        /// Ticks the envelope every frame. Once it no longer wants emission, emitters stop spawning
        /// but live particles finish; when it is no longer active the object is hidden.
        /// </summary>
        private void AdvanceStreamEnvelope()
        {
            if (_streamObject == null) return;
            _streamEnvelope.Tick(Time.deltaTime, 0.25f);
            ApplyStreamIntensity();
            if (_streamEmitting && !_streamEnvelope.ShouldEmit)
            {
                for (int i = 0; i < _streamParticles.Length; i++)
                {
                    if (_streamParticles[i].System != null) _streamParticles[i].System.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                _streamEmitting = false;
            }
            if (!_streamEnvelope.Active && _streamObject.activeSelf) _streamObject.SetActive(false);
        }

        /// <summary>
        /// Example: intensity 0.5 gives size scale 0.8 and brightness 0.2; emission comes from the
        /// envelope separately.
        /// </summary>
        private void ApplyStreamIntensity()
        {
            float intensity = _streamEnvelope.Intensity;
            float emission = _streamEnvelope.Emission;
            float sizeScale = Mathf.Lerp(StreamMinSizeScale, 1f, intensity);
            float brightness = 0.4f * intensity;

            // Particle settings are written only when a value changed since the last write.
            if (_streamObject != null && _streamObject.activeSelf && _streamParticles != null
                && (emission != _appliedEmissionScale || sizeScale != _appliedSizeScale || brightness != _appliedBrightness))
            {
                _appliedEmissionScale = emission;
                _appliedSizeScale = sizeScale;
                _appliedBrightness = brightness;
                for (int i = 0; i < _streamParticles.Length; i++)
                {
                    ParticleSystem system = _streamParticles[i].System;
                    if (system == null) continue;
                    ParticleSystem.EmissionModule emissionModule = system.emission;
                    emissionModule.rateOverTimeMultiplier = _streamParticles[i].BaseRate * emission;
                    ParticleSystem.MainModule main = system.main;
                    main.startSizeMultiplier = _streamParticles[i].BaseSize * sizeScale;

                    StreamParticle particle = _streamParticles[i];
                    // Renderers whose material has neither emissive property get only rate and
                    // size.
                    if (particle.Renderer == null || (!particle.HasEmissiveColor && !particle.HasEmissionColor)) continue;
                    if (particle.HasEmissiveColor) particle.Properties.SetColor(ShaderIds.EmissiveColor, particle.EmissiveColor * brightness);
                    if (particle.HasEmissionColor) particle.Properties.SetColor(ShaderIds.EmissionColor, particle.EmissionColor * brightness);
                    particle.Renderer.SetPropertyBlock(particle.Properties);
                }
            }

            if (_streamLight != null)
            {
                _streamLight.enabled = intensity > 0f;
                if (_streamLight.enabled)
                {
                    // Perlin flicker of roughly 0.9 to 1.1; the instance id offsets the noise so
                    // separate weapons do not flicker in step.
                    float flicker = 0.9f + Mathf.PerlinNoise(Time.time * 15f, GetInstanceID() * 0.01f) * 0.2f;
                    float lumens = ResolveVisibleLightLumens() * intensity * flicker;
                    if (_streamLightData != null) _streamLightData.SetIntensity(lumens, LightUnit.Lumen);
                    else _streamLight.intensity = lumens;
                    // Keep the warm light in front of whatever surface the stream reaches.
                    if (_streamEnvelope.Firing)
                    {
                        // Example: reach 2 gives min(2.75, 1.65) = 1.65; reach 0.4 gives 0.05,
                        // raised to the 0.25 minimum.
                        float reach = Mathf.Min(StreamLightReach, _streamReach - StreamLightSurfaceBackoff);
                        _streamLight.transform.localPosition = Vector3.forward * Mathf.Max(StreamLightMinimumDistance, reach);
                    }
                }
            }

            if (_streamAudio != null)
            {
                _streamAudio.volume = _streamAudioVolume * intensity;
                // At zero intensity the loop is stopped as well as muted.
                if (intensity <= 0f && _streamAudio.isPlaying) _streamAudio.Stop();
            }
        }

        private void ReleaseEffects()
        {
            // Detaches only when the envelope actually entered release.
            if (!_streamEnvelope.Release(1f, _streamTailSeconds)) return;
            // The fading flame stays where it was released instead of following the gun.
            if (_streamObject != null) _streamObject.transform.SetParent(null, true);
        }

        private static float ResolveVisibleLightLumens() => 900f;

        // The local holder's first-person prop muzzle when there is one, otherwise the
        // world visual's muzzle. The result is cached while it stays valid.
        private Transform ResolveEffectMuzzle(bool probeFirstPerson)
        {
            bool localHolder = IsLocalHolder();
            PlayerControllerB holder = localHolder ? _shotgun.playerHeldBy : null;
            if (_cachedEffectMuzzle != null)
            {
                if (_cachedEffectMuzzleIsFirstPerson)
                {
                    if (holder != null && _cachedEffectMuzzle.IsChildOf(holder.transform)) return _cachedEffectMuzzle;
                }
                else if (!localHolder || !probeFirstPerson)
                {
                    return _cachedEffectMuzzle;
                }
            }

            _cachedEffectMuzzle = null;
            if (holder != null)
            {
                foreach (Transform candidate in holder.GetComponentsInChildren<Transform>(true))
                {
                    // The name match is exact for the muzzle, but the ancestor test is a
                    // case-insensitive substring match.
                    if (candidate != null && candidate.name == "ZENRIRIX_FlamethrowerMuzzle" && HasAncestorNamed(candidate, "ZENRIRIX_FPSFlamethrowerProp"))
                    {
                        _cachedEffectMuzzle = candidate;
                        _cachedEffectMuzzleIsFirstPerson = true;
                        return candidate;
                    }
                }
            }

            Transform visual = transform.Find("ZENRIRIX_FlamethrowerVisual");
            if (visual == null) return null;
            foreach (Transform candidate in visual.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name == "ZENRIRIX_FlamethrowerMuzzle")
                {
                    _cachedEffectMuzzle = candidate;
                    _cachedEffectMuzzleIsFirstPerson = false;
                    return candidate;
                }
            }
            // Null when neither prop has a muzzle, which makes EnsureEffects wait.
            return null;
        }

        /// <summary>
        /// Immediate, not faded: particles are cleared, the object hidden, the light and all audio
        /// stopped.
        /// </summary>
        private void StopEffects()
        {
            _streamEnvelope.Stop();
            _streamEmitting = false;
            if (_streamObject != null)
            {
                foreach (ParticleSystem particle in _streamObject.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                _streamObject.SetActive(false);
            }
            if (_streamLight != null) _streamLight.enabled = false;
            StopStreamAudio();
            StopReloadAudio();
        }

        // Keeps the underlying shotgun from firing, misfiring or showing its muzzle flash.
        private void SuppressVanillaGunPresentation()
        {
            if (_shotgun == null) return;
            _shotgun.safetyOn = true;
            _shotgun.hasHitGroundWithSafetyOff = false;
            _shotgun.misfireTimer = 0f;
            ParticleSystem shootParticle = _shotgun.gunShootParticle;
            if (shootParticle != null && shootParticle.gameObject.activeSelf)
            {
                shootParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                shootParticle.gameObject.SetActive(false);
            }
        }

        private static FlamethrowerStreamDriver Find(ulong networkObjectId)
        {
            // Walks backwards so removing destroyed entries does not skip the next one.
            for (int i = Instances.Count - 1; i >= 0; i--)
            {
                FlamethrowerStreamDriver driver = Instances[i];
                if (driver == null)
                {
                    Instances.RemoveAt(i);
                }
                else if (driver._shotgun != null && driver._shotgun.NetworkObjectId == networkObjectId)
                {
                    return driver;
                }
            }
            return null;
        }

        /// <summary>
        /// Silences audio tied to the departing client; on the server, a weapon that client held
        /// also loses its reload and stream.
        /// </summary>
        private static void OnClientDisconnect(ulong clientId)
        {
            bool server = IsServer();
            for (int i = 0; i < Instances.Count; i++)
            {
                FlamethrowerStreamDriver driver = Instances[i];
                if (driver == null) continue;
                PlayerControllerB holder = driver._shotgun != null ? driver._shotgun.playerHeldBy : null;
                bool heldByClient = holder != null && holder.actualClientId == clientId;
                if (heldByClient || driver._streamAudioHolderId == clientId) driver.StopStreamAudio();
                if (heldByClient || driver._reloadAudioHolderId == clientId) driver.StopReloadAudio();
                if (server && heldByClient)
                {
                    driver._serverReloading = false;
                    driver._serverReloadRequested = 0;
                    driver._serverReloadClientId = ulong.MaxValue;
                    driver.ServerStopStream(true);
                    // Sent even after ServerStopStream, because that one broadcasts only when the
                    // stream was firing.
                    driver.BroadcastState(true, 0);
                }
            }
        }

        private static bool HasAncestorNamed(Transform transform, string name)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                // Any ancestor, including the transform itself, matches when its name contains the
                // text, ignoring case.
                if (current.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// False whenever no network manager exists, so offline all server paths are skipped.
        /// </summary>
        private static bool IsServer() => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);

        /// <summary>
        /// NaN and both infinities are rejected, so aims with broken vectors fail validation.
        /// </summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
