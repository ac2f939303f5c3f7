/*
 * Flies rockets along a computed ballistic arc instead of a physics body, moving each copy once
 * per frame and sweeping the path from its last position to its new one. A ray finds world and
 * player colliders and a 0.75 m sphere cast finds enemy hitboxes; the nearest accepted hit ends
 * the flight. Static tables tie network messages to local copies: Pending holds predicted shots by
 * weapon object id and shot id, Active holds copies by rocket id, and Detonated holds ids that
 * already exploded here. Spawn calls create copies, OnLaunchReceived rebases or adds copies, the
 * authoritative Impact publishes through RocketNet, and ApplyDetonation removes the local copy and
 * plays the explosion, damage, sound and noise. DestroyAllActive and ResetSession empty all of
 * this shared state.
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// One flying rocket. The host's copy is authoritative and resolves hits,
    /// the shooter's predicted copy is rebased onto the authoritative rocket
    /// when its Launch arrives, and any other client spawns a visual-only copy
    /// from that Launch. Every client applies the detonation it receives.
    /// </summary>
    internal sealed class RocketProjectile : MonoBehaviour
    {
        /// <summary>
        /// Only Authoritative copies publish a detonation from Impact; Predicted and Visual copies
        /// park when they reach their own end and wait for the authoritative result.
        /// </summary>
        private enum CopyRole
        {
            Authoritative,
            Predicted,
            Visual,
        }

        private const string LogPrefix = "[ZENRIRIXRocket]";
        /// <summary>
        /// Layer index 19 gives the mask bit 1 &lt;&lt; 19. It is removed from the ray mask and is
        /// the only layer the sphere cast queries.
        /// </summary>
        private const int EnemyLayer = 19;
        private const int EnemyMask = 1 << EnemyLayer;
        /// <summary>
        /// The detonation point is pulled back 0.1 m along the heading from the contact, so it sits
        /// in front of the struck surface.
        /// </summary>
        private const float SurfaceStandoffMeters = 0.1f;
        /// <summary>
        /// Segments shorter than 0.1 mm count as no movement: casts report no hit and the redirect
        /// loop stops.
        /// </summary>
        private const float MinSegmentMeters = 0.0001f;
        private const int BlastNoiseId = 1841;

        /// <summary>
        /// Holds authoritative, visual and rebased copies by rocket id. A copy stays here until
        /// Unregister removes it.
        /// </summary>
        private static readonly Dictionary<uint, RocketProjectile> Active = new Dictionary<uint, RocketProjectile>();
        /// <summary>
        /// Holds predicted copies by (weapon network object id, shot id) until their Launch rebases
        /// them or they expire.
        /// </summary>
        private static readonly Dictionary<(ulong, uint), RocketProjectile> Pending = new Dictionary<(ulong, uint), RocketProjectile>();
        /// <summary>
        /// Ids already exploded on this machine. Clients use it to ignore a Launch that arrives
        /// after its detonation, and ResolveDetonation receives it so a repeated detonation can be
        /// handled.
        /// </summary>
        private static readonly HashSet<uint> Detonated = new HashSet<uint>();
        /// <summary>
        /// Keys of warnings already logged, so each kind of failure is logged once per process.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// Shared by every rocket and by both casts in TryCast. Each cast's results are read
        /// completely before the next cast overwrites them, and hits beyond 32 in one cast are not
        /// returned.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[32];

        /// <summary>
        /// Starts at 0; NextRocketId never hands out 0, so 0 means "no rocket" throughout.
        /// </summary>
        private static uint _lastRocketId;

        private CopyRole _role;
        private uint _rocketId;
        /// <summary>
        /// Meaningful only for predicted copies; other roles carry the default key.
        /// </summary>
        private (ulong weaponNetworkObjectId, uint shotId) _pendingKey;
        private ulong _weaponNetworkObjectId;
        private Vector3 _spawn;
        private Vector3 _direction;
        private float _speed;
        private float _gravity;
        /// <summary>
        /// _maxFlight is in seconds; _flightOrigin is the Time.time at creation, and every age is
        /// measured from it.
        /// </summary>
        private float _maxFlight;
        private float _flightOrigin;
        /// <summary>
        /// Age at which the current arc begins. It is 0 at launch and moves forward at each
        /// redirect, and PositionAt and VelocityAt subtract it from the age.
        /// </summary>
        private float _arcStartAge;
        /// <summary>
        /// The launch spawn used by the launch-overlap rule. Redirects leave it unchanged; Rebase
        /// resets it.
        /// </summary>
        private Vector3 _launchPoint;
        private float _createdAt;
        private bool _launchReceived;
        /// <summary>
        /// Set when a client copy reaches its own end. The copy is hidden and only waits for
        /// detonation or expiry.
        /// </summary>
        private bool _parked;
        /// <summary>
        /// Stops Update for good once the copy has detonated or is being destroyed.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Start point and age of the next swept segment; a segment runs from here to this frame's
        /// position.
        /// </summary>
        private Vector3 _lastPosition;
        private float _lastAge;
        private GameObject _visual;
        private Transform _weaponRoot;
        private Transform _shooterRoot;
        private ulong _shooterClientId;
        private bool _loggedIgnoredEnemyCollider;
        /// <summary>
        /// _redirects counts passes through redirect surfaces; _announcedRedirects is the count
        /// already reported, so each new pass is reported once.
        /// </summary>
        private int _redirects;
        private int _announcedRedirects;
        /// <summary>
        /// Filled lazily by the first ClearTrails call from the visual's children.
        /// </summary>
        private TrailRenderer[] _trails;
        private ParticleSystem[] _particles;
        private RocketPresentation.FlightFx _fx;
        /// <summary>
        /// Set by Rebase; the first frame that moves the copy afterwards restarts the flight
        /// particles.
        /// </summary>
        private bool _restartFxOnMove;
        /// <summary>
        /// Damage values are copied only into authoritative copies; client copies keep zeros, which
        /// they never publish.
        /// </summary>
        private float _killRange;
        private float _damageRange;
        private int _playerDamage;
        private int _directHitDamage;
        private bool _selfDamage;

        /// <summary>
        /// True only while SpawnExplosion runs Landmine.SpawnExplosion, and only when the
        /// detonation plan asks to spare the local shooter. It is reset in a finally block.
        /// </summary>
        internal static bool LocalSelfDamageSuppressed { get; private set; }

        internal static uint SpawnAuthoritative(
            CyviMexBase weapon,
            Vector3 spawn,
            Vector3 direction,
            RocketTuning tuning,
            PlayerControllerB shooter)
        {
            // Returns 0, the "no rocket" id, when weapon, tuning or shooter is missing; nothing is
            // created.
            if (weapon == null || tuning == null || shooter == null) return 0u;
            uint rocketId = NextRocketId();
            RocketProjectile rocket = Create(
                CopyRole.Authoritative, rocketId, default,
                weapon.NetworkObjectId, weapon.ConfigId,
                spawn, direction, tuning.SpeedMetersPerSecond, tuning.GravityMetersPerSecondSquared,
                tuning.MaxFlightSeconds,
                weapon.transform, shooter.transform, shooter.actualClientId);
            // The authoritative copy is its own launch, so it never counts as waiting for a Launch
            // message.
            rocket._launchReceived = true;
            rocket._killRange = tuning.KillRangeMeters;
            rocket._damageRange = tuning.DamageRangeMeters;
            rocket._playerDamage = tuning.PlayerDamage;
            rocket._directHitDamage = tuning.DirectHitEnemyDamage;
            rocket._selfDamage = tuning.SelfDamage;
            return rocketId;
        }

        internal static void SpawnPredicted(
            CyviMexBase weapon,
            uint shotId,
            Vector3 spawn,
            Vector3 direction,
            RocketTuning tuning,
            PlayerControllerB shooter)
        {
            // A missing shooter is allowed here. The copy then has no shooter transform for
            // collider filtering and uses client id 0.
            if (weapon == null || tuning == null) return;
            // Predicted copies have rocket id 0 and are keyed only by weapon and shot until Rebase
            // gives them the server's id.
            Create(
                CopyRole.Predicted, 0, (weapon.NetworkObjectId, shotId),
                weapon.NetworkObjectId, weapon.ConfigId,
                spawn, direction, tuning.SpeedMetersPerSecond, tuning.GravityMetersPerSecondSquared,
                tuning.MaxFlightSeconds,
                weapon.transform, shooter != null ? shooter.transform : null,
                shooter != null ? shooter.actualClientId : 0UL);
        }

        internal static void OnLaunchReceived(
            ulong weaponNetworkObjectId,
            uint shotId,
            uint rocketId,
            Vector3 spawn,
            Vector3 direction,
            float speed,
            float gravity,
            float maxFlight,
            ulong shooterClientId)
        {
            // Id 0 is never issued, so such a message does not name a rocket.
            if (rocketId == 0) return;
            NetworkManager nm = NetworkManager.Singleton;
            // With no NetworkManager, this machine is treated as the server, the same as in
            // ApplyDetonation.
            bool isServer = nm == null || nm.IsServer;
            // On clients, a Launch for an id that already has a copy, or that already exploded, is
            // dropped. For example, a detonation that arrives first leaves no copy behind.
            if (!isServer && (Active.ContainsKey(rocketId) || Detonated.Contains(rocketId))) return;
            Pending.TryGetValue((weaponNetworkObjectId, shotId), out var predicted);
            // The local shooter is recognised only when a predicted copy for this weapon and shot
            // is still waiting and the local client id matches the shooter.
            bool isShooter = predicted != null && !predicted._launchReceived
                && nm != null && nm.LocalClientId == shooterClientId;

            // RocketRules.ResolveLaunch chooses the action; any result other than the two handled
            // cases leaves every table as it was.
            switch (RocketRules.ResolveLaunch(isServer, isShooter))
            {
                case RocketLaunchAction.Rebase:
                    predicted.Rebase(rocketId, spawn, direction, speed, gravity, maxFlight, shooterClientId);
                    return;
                case RocketLaunchAction.SpawnVisual:
                    // The weapon or player may not be resolvable on this client. The copy then
                    // uses the "rpg7" visuals and has no root transforms, so Consider's own-weapon
                    // and shooter checks stay false.
                    CyviMexBase weapon = ResolveWeapon(weaponNetworkObjectId);
                    PlayerControllerB shooter = ResolvePlayer(shooterClientId);
                    RocketProjectile visual = Create(
                        CopyRole.Visual, rocketId, default,
                        weaponNetworkObjectId, weapon != null ? weapon.ConfigId : "rpg7",
                        spawn, direction, speed, gravity, maxFlight,
                        weapon != null ? weapon.transform : null,
                        shooter != null ? shooter.transform : null,
                        shooterClientId);
                    visual._launchReceived = true;
                    return;
            }
        }

        private static RocketProjectile Create(
            CopyRole role,
            uint rocketId,
            (ulong weaponNetworkObjectId, uint shotId) pendingKey,
            ulong weaponNetworkObjectId,
            string weaponId,
            Vector3 spawn,
            Vector3 direction,
            float speed,
            float gravity,
            float maxFlight,
            Transform weaponRoot,
            Transform shooterRoot,
            ulong shooterClientId)
        {
            // A second predicted shot with the same weapon and shot id replaces the first, which
            // is discarded.
            if (role == CopyRole.Predicted && Pending.TryGetValue(pendingKey, out var stale))
            {
                if (stale != null) stale.Discard();
                Pending.Remove(pendingKey);
            }

            // A direction with squared length of 1e-6 or less falls back to world forward.
            Vector3 heading = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
            GameObject go = new GameObject(
                role == CopyRole.Predicted
                    ? $"ZENRIRIX_Rocket_Predicted_{pendingKey.weaponNetworkObjectId}_{pendingKey.shotId}"
                    : $"ZENRIRIX_Rocket_{rocketId}");
            go.SetActive(false); // no Awake/Start until its identity is in place
            go.transform.SetPositionAndRotation(spawn, Orientation(heading, Quaternion.identity));

            RocketProjectile rocket = go.AddComponent<RocketProjectile>();
            rocket._role = role;
            rocket._rocketId = rocketId;
            rocket._pendingKey = pendingKey;
            rocket._weaponNetworkObjectId = weaponNetworkObjectId;
            rocket._spawn = spawn;
            rocket._launchPoint = spawn;
            rocket._direction = heading;
            rocket._speed = speed;
            rocket._gravity = gravity;
            rocket._maxFlight = maxFlight;
            rocket._arcStartAge = 0f;
            rocket._flightOrigin = Time.time;
            rocket._createdAt = Time.time;
            rocket._lastPosition = spawn;
            rocket._lastAge = 0f;
            rocket._weaponRoot = weaponRoot;
            rocket._shooterRoot = shooterRoot;
            rocket._shooterClientId = shooterClientId;
            rocket._visual = AttachVisual(go.transform, weaponId);

            // The visual is scaled by the clamped tuning scale, and its local offset is scaled
            // too, so a model set behind the origin stays in proportion.
            RocketTuning tuning = PresentationTuning(weaponId);
            float visualScale = tuning != null ? RocketRules.ClampVisualScale(tuning.VisualScale) : 1f;
            if (rocket._visual != null)
            {
                rocket._visual.transform.localScale *= visualScale;
                rocket._visual.transform.localPosition *= visualScale;
            }

            // A failure while building the flight effects is logged once, and the rocket flies
            // with _fx null. Every _fx use below is null-conditional.
            RocketPresentation.BeginLoad();
            try
            {
                rocket._fx = RocketPresentation.AttachFlightFx(go.transform, visualScale);
            }
            catch (Exception exc)
            {
                WarnOnce("fx", $"{LogPrefix} The rocket's exhaust and flight loop could not be built; it flies without them: {exc.Message}");
                rocket._fx = null;
            }
            // The copy is registered before SetActive, so any lookup made during activation
            // already finds it.
            if (role == CopyRole.Predicted) Pending[pendingKey] = rocket;
            else Active[rocketId] = rocket;
            go.SetActive(true);
            // Runs after activation so the loop starts on an active object.
            rocket._fx?.StartLoop();
            Plugin.Log?.LogDebug(
                $"{LogPrefix} rocket={rocketId} weapon={weaponNetworkObjectId} shot={pendingKey.shotId} {role} " +
                $"spawned at {spawn} dir={heading} speed={speed:F1} gravity={gravity:F2} " +
                $"maxFlight={maxFlight:F1}s shooter={shooterClientId}.");
            return rocket;
        }

        /// <summary>
        /// Moves a predicted copy onto the server's launch, keeping its GameObject and effects.
        /// _flightOrigin is not reset, so ages keep counting from the prediction. With
        /// _lastPosition at the server spawn and _lastAge 0, the next Update sweeps from the spawn
        /// to the point on the server's arc the rocket has reached by then.
        /// </summary>
        private void Rebase(
            uint rocketId,
            Vector3 spawn,
            Vector3 direction,
            float speed,
            float gravity,
            float maxFlight,
            ulong shooterClientId)
        {
            // Removes the Pending entry only when it still points at this copy.
            if (Pending.TryGetValue(_pendingKey, out var self) && self == this) Pending.Remove(_pendingKey);
            _rocketId = rocketId;
            Active[rocketId] = this;
            _spawn = spawn;
            _launchPoint = spawn;
            _arcStartAge = 0f;
            _redirects = 0;
            // A zero direction from the message keeps the predicted heading.
            _direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : _direction;
            _speed = speed;
            _gravity = gravity;
            _maxFlight = maxFlight;
            _shooterClientId = shooterClientId;
            _launchReceived = true;
            _lastPosition = spawn;
            _lastAge = 0f;
            // A predicted copy that parked before its Launch arrived is shown again and resumes
            // flight.
            _parked = false;
            if (_visual != null) _visual.SetActive(true);
            _fx?.Resume();
            _restartFxOnMove = true;
            gameObject.name = $"ZENRIRIX_Rocket_{rocketId}";
        }

        private static uint NextRocketId()
        {
            // Wraps from uint.MaxValue back to 1, skipping 0; after 4294967295 the next id is 1.
            _lastRocketId = _lastRocketId == uint.MaxValue ? 1u : _lastRocketId + 1u;
            return _lastRocketId;
        }

        private void Update()
        {
            if (_finished) return;
            float now = Time.time;
            // A predicted copy that heard no Launch within RocketRules' limit is removed instead
            // of flying on alone.
            if (_role == CopyRole.Predicted && RocketRules.PredictedCopyExpired(_launchReceived, now - _createdAt))
            {
                Plugin.Log?.LogDebug($"{LogPrefix} weapon={_pendingKey.weaponNetworkObjectId} shot={_pendingKey.shotId} predicted copy heard no Launch; removed.");
                Discard();
                return;
            }

            float age = now - _flightOrigin;
            if (_parked)
            {
                // Parked client copies are removed once RocketRules.ClientCopyExpired says the
                // detonation is overdue. Authoritative copies finish in Impact instead of parking.
                if (_role != CopyRole.Authoritative && RocketRules.ClientCopyExpired(age, _maxFlight)) Discard();
                return;
            }

            // The exhaust ignites once, on the first frame where RocketRules.ExhaustLit accepts
            // the age.
            if (_fx != null && !_fx.Ignited && RocketRules.ExhaustLit(age)) _fx.Ignite();

            bool expired = RocketRules.ShouldExpire(age, _maxFlight);
            // On expiry the age is clamped to the flight limit, at least 0. The last segment then
            // ends at the arc's final point instead of overshooting.
            float t = expired ? Mathf.Max(0f, _maxFlight) : age;
            IShotRedirectProvider redirects = ExternalWeapons.LiveShotRedirect;
            // Redirects run first and may move the arc. If one ends the flight it returns true;
            // otherwise PositionAt below already uses the redirected arc.
            if (redirects != null && PassThroughRedirects(redirects, t)) return;

            Vector3 to = PositionAt(t);
            Vector3 velocity = VelocityAt(t);
            // Falls back to the stored direction when the velocity is near zero.
            Vector3 heading = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : _direction;

            // The copy is not moved on a hit; Impact places it at the pulled-back contact.
            if (TryCast(_lastPosition, to, _lastAge, out Vector3 point, out EnemyAI enemy, out Collider hitCollider))
            {
                Impact(point - heading * SurfaceStandoffMeters, heading, enemy, hitCollider);
                return;
            }

            _lastPosition = to;
            _lastAge = t;
            // Orientation keeps the current rotation when the velocity is near zero.
            transform.SetPositionAndRotation(to, Orientation(velocity, transform.rotation));
            if (_restartFxOnMove)
            {
                _restartFxOnMove = false;
                _fx?.RestartParticles();
            }
            // Reaching the time limit without a hit detonates at the final point with no target.
            if (expired) Impact(to, heading, null, null);
        }

        /// <summary>
        /// A rocket that meets a shot redirect resumes from the provider's exit ray;
        /// its speed and heading are mapped by the provider, and the current segment
        /// restarts at the exit origin.
        /// </summary>
        private bool PassThroughRedirects(IShotRedirectProvider redirects, float t)
        {
            // At most MaxRedirects passes per frame. Each pass measures again from the last exit
            // point to this frame's position on the current arc.
            for (int pass = 0; pass < redirects.MaxRedirects; pass++)
            {
                Vector3 segment = PositionAt(t) - _lastPosition;
                float length = segment.magnitude;
                if (length < MinSegmentMeters) return false;

                Vector3 heading = segment / length;
                if (!redirects.TryRedirect(_lastPosition, heading, length, false, default, 0f, out ShotRedirect redirect))
                    return false;

                // When the redirect surface lies more than the provider's tolerance ahead, the
                // path up to just before its entry is checked for real hits first. For example,
                // with Consumed 2.0 and a tolerance of 0.05, the cast stops 0.05 m short of the
                // entry point.
                if (redirect.Consumed - redirects.SurfaceToleranceMeters >= MinSegmentMeters)
                {
                    Vector3 preContact = redirect.EntryPoint - heading * redirects.SurfaceToleranceMeters;
                    if (TryCast(_lastPosition, preContact, _lastAge, out Vector3 contact, out EnemyAI struckEnemy, out Collider collider))
                    {
                        Impact(contact - heading * SurfaceStandoffMeters, heading, struckEnemy, collider);
                        return true;
                    }
                }

                // Interpolates the age linearly by distance. With _lastAge 1.0, t 1.1, a segment
                // length of 4 and Consumed 1, the arc resumes at age 1.025.
                float resumeAge = _lastAge + redirect.Consumed / length * (t - _lastAge);
                // The provider maps the velocity at the crossing; a new arc starts at the exit
                // with that heading and speed, and gravity keeps acting from resumeAge.
                Vector3 velocity = redirects.MapVector(in redirect, VelocityAt(resumeAge));
                Vector3 origin = redirect.ExitOrigin;
                _spawn = origin;
                _direction = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : redirect.ExitDirection;
                _speed = velocity.magnitude;
                _arcStartAge = resumeAge;
                _lastPosition = origin;
                _lastAge = resumeAge;
                _redirects++;
                transform.SetPositionAndRotation(origin, Orientation(velocity, transform.rotation));
                // The old course would otherwise remain drawn up to the entry point.
                ClearTrails();
                AnnounceRedirectPass(redirects, in redirect);
            }
            return false;
        }

        private void AnnounceRedirectPass(IShotRedirectProvider redirects, in ShotRedirect redirect)
        {
            // Reports only when this copy has passed a surface not yet reported.
            if (_redirects <= _announcedRedirects) return;
            _announcedRedirects = _redirects;
            redirects.ReportProjectileThrough(in redirect, "rocket", _rocketId, _role.ToString());
        }

        private void Impact(Vector3 point, Vector3 heading, EnemyAI enemy, Collider hitCollider)
        {
            if (_role == CopyRole.Authoritative)
            {
                // The authoritative copy stops updating but stays in Active. It is removed when
                // ApplyDetonation for its id discards it.
                _finished = true;
                transform.position = point;
                bool enemyHit = enemy != null;
                LogDetonation(point, enemy, hitCollider);
                // Enemy object id 0 is sent when nothing but the world or a player was struck.
                RocketNet.PublishDetonation(_weaponNetworkObjectId, _rocketId, point, heading,
                    enemyHit, enemyHit ? enemy.NetworkObjectId : 0UL, _shooterClientId,
                    _killRange, _damageRange, _playerDamage, _directHitDamage, _selfDamage);
                return;
            }

            // A client copy that reached its own opinion of the end waits silently
            // for the authoritative one.
            _parked = true;
            // A client copy is held at its own end point, hidden, with effects suspended. Rebase
            // can show it again; otherwise Update discards it on expiry.
            transform.position = point;
            if (_visual != null) _visual.SetActive(false);
            _fx?.Suspend();
        }

        private void LogDetonation(Vector3 point, EnemyAI enemy, Collider hitCollider)
        {
            // A hit counts as a player hit only when there was a collider but no enemy and the
            // collider has a PlayerControllerB among its parents.
            bool playerHit = hitCollider != null && enemy == null;
            RocketDetonateReason reason = RocketRules.ResolveDetonateReason(
                hitCollider != null, enemy != null,
                playerHit && hitCollider.GetComponentInParent<PlayerControllerB>() != null);
            string target = reason switch
            {
                RocketDetonateReason.Enemy => enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.gameObject.name,
                RocketDetonateReason.Player => hitCollider.GetComponentInParent<PlayerControllerB>().playerUsername,
                RocketDetonateReason.World => hitCollider.gameObject.name,
                _ => "none",
            };
            Plugin.Log?.LogInfo($"{LogPrefix} detonate reason={RocketRules.DetonateReasonLabel(reason)} target={target} " +
                                $"rocket={_rocketId} at={point.ToString("F2")}");
        }

        // --- flight -----------------------------------------------------------

        private bool TryCast(Vector3 from, Vector3 to, float segmentAge, out Vector3 point, out EnemyAI enemy, out Collider hitCollider)
        {
            // The outputs default to "no hit, end point at to", which callers may read even when
            // false is returned.
            point = to;
            enemy = null;
            hitCollider = null;
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < MinSegmentMeters) return false;
            Vector3 direction = delta / length;

            StartOfRound sor = StartOfRound.Instance;
            // Enemies are taken out of the ray mask in both cases. When StartOfRound is missing, a
            // fixed mask is used.
            int mask = (sor != null
                           ? sor.collidersAndRoomMaskAndDefault | sor.playersMask
                           : -5)
                       & ~EnemyMask;
            float best = float.PositiveInfinity;
            bool found = false;

            // The ray ignores triggers, so only solid world and player colliders stop it here.
            int hitCount = Physics.RaycastNonAlloc(
                from, direction, HitBuffer, length, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = HitBuffer[i];
                Consider(hit.collider, null, hit.distance, hit.point, false, segmentAge, ref best, ref point, ref enemy, ref hitCollider, ref found);
            }
            // The nearest world or player hit is kept, so enemy contacts behind it can be
            // rejected.
            bool worldHit = found;
            float worldDistance = best;

            // Enemy hitboxes are swept with a 0.75 m sphere and triggers are included, so the fuse
            // reaches enemies near the path and not only on it.
            hitCount = Physics.SphereCastNonAlloc(
                from, 0.75f, direction, HitBuffer, length,
                EnemyMask, QueryTriggerInteraction.Collide);

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = HitBuffer[i];
                // RocketRules maps the sweep distance onto the segment; a contact not nearer than
                // the best hit so far loses to it.
                float hitDistance = RocketRules.FuseContactDistance(hit.distance, length);
                if (hitDistance >= best) continue;

                Collider collider = hit.collider;
                if (collider == null) continue;
                EnemyAI hitEnemy = ResolveHitboxEnemy(collider);
                if (hitEnemy == null || hitEnemy.isEnemyDead)
                {
                    LogIgnoredEnemyCollider(collider, hitEnemy, "no-live-enemy");
                    continue;
                }

                // The contact is placed on the flight path at the fuse distance, not on the
                // collider surface.
                Vector3 contact = from + direction * hitDistance;
                if (!EnemyContactInReach(
                        collider, hitEnemy, hit.distance, hit.point, from, direction, length,
                        contact, segmentAge, mask, worldHit, worldDistance))
                    continue;
                Consider(collider, hitEnemy, hitDistance, contact, true, segmentAge, ref best, ref point, ref enemy, ref hitCollider, ref found);
            }
            return found;
        }

        private void Consider(Collider collider, EnemyAI hitEnemy, float distance, Vector3 hitPoint, bool fromEnemyQuery, float segmentAge, ref float best, ref Vector3 point, ref EnemyAI enemy, ref Collider hitCollider, ref bool found)
        {
            // Only a collider strictly nearer than the current best can replace it.
            if (collider == null || distance >= best) return;
            bool deadEnemy = hitEnemy != null && hitEnemy.isEnemyDead;
            Transform candidate = collider.transform;
            bool ownWeapon = _weaponRoot != null && candidate.IsChildOf(_weaponRoot);
            bool shooter = _shooterRoot != null && candidate.IsChildOf(_shooterRoot);

            // RocketRules decides from the query kind, trigger flag, enemy state, whether the
            // collider belongs to this weapon or the shooter, and the segment age. The best hit is
            // updated only when it agrees.
            if (!RocketRules.AcceptsCollider(fromEnemyQuery, collider.isTrigger, hitEnemy != null, deadEnemy, ownWeapon, shooter, segmentAge))
                return;

            best = distance;
            point = hitPoint;
            enemy = hitEnemy;
            hitCollider = collider;
            found = true;
        }

        private bool EnemyContactInReach(
            Collider collider,
            EnemyAI hitEnemy,
            float sweepDistance,
            Vector3 hitPoint,
            Vector3 from,
            Vector3 direction,
            float segmentLength,
            Vector3 pathPoint,
            float segmentAge,
            int worldMask,
            bool worldHit,
            float worldDistance)
        {
            Vector3 contact = hitPoint;
            bool isConvex = true;
            bool overlapsLaunch = false;
            // A sweep distance of 0 means the sphere already overlapped the collider at the
            // segment start. The closest point to the start then stands in for the sweep contact.
            if (sweepDistance <= 0f)
            {
                isConvex = TryClosestPoint(collider, from, out contact);
                // The overlap counts as launch overlap only when the closest point is within 1 mm
                // of the start, a squared distance of 1e-6 or less.
                overlapsLaunch = isConvex && (contact - from).sqrMagnitude <= 1e-6f;
            }

            // A live ray is a plain ray along the segment that strikes this collider and does not
            // lie behind the nearest world hit.
            bool hasLiveRay = !overlapsLaunch &&
                              collider.Raycast(
                                  new Ray(from, direction), out RaycastHit ray, segmentLength) &&
                              !RocketRules.EnemyContactBehindWorldHit(worldDistance, worldHit, ray.distance);

            string ignoreReason;
            // Checked in order: the launch rule first, then direct acceptance, then three reasons
            // to reject a contact found only by the sphere sweep.
            if (!RocketRules.AcceptsEnemyContactAtLaunch(segmentAge, Vector3.Distance(from, _launchPoint),
                    overlapsLaunch, hasLiveRay))
            {
                ignoreReason = "launch-overlap";
            }
            else if (overlapsLaunch || hasLiveRay)
            {
                return true;
            }
            else if (!isConvex)
            {
                // Without a convex shape there is no exact closest point, so a sweep-only contact
                // is not trusted.
                ignoreReason = "non-convex";
            }
            else if (RocketRules.EnemyContactBehindWorldHit(worldDistance, worldHit, Vector3.Dot(contact - from, direction)))
            {
                ignoreReason = "behind-world";
            }
            else if (Physics.Linecast(
                         pathPoint,
                         contact,
                         worldMask,
                         QueryTriggerInteraction.Ignore))
            {
                ignoreReason = "blocked";
            }
            else
            {
                return true;
            }

            // Logged at most once per authoritative rocket.
            LogIgnoredEnemyCollider(collider, hitEnemy, ignoreReason);
            return false;
        }

        // Convex shapes get the exact closest point; anything else keeps the
        // contact reported by the sphere sweep.
        private static bool TryClosestPoint(Collider collider, Vector3 point, out Vector3 closest)
        {
            bool convex = collider is BoxCollider or SphereCollider or CapsuleCollider
                || (collider is MeshCollider mesh && mesh.convex);
            closest = convex ? collider.ClosestPoint(point) : point;
            return convex;
        }

        private static EnemyAI ResolveHitboxEnemy(Collider collider)
        {
            // Searches the collider's own object, then its parents, then its children, and takes
            // the first EnemyAICollisionDetect found.
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            if (detect == null) detect = collider.GetComponentInParent<EnemyAICollisionDetect>();
            if (detect == null) detect = collider.GetComponentInChildren<EnemyAICollisionDetect>();
            return detect != null ? detect.mainScript : null;
        }

        private void LogIgnoredEnemyCollider(Collider collider, EnemyAI enemy, string reason)
        {
            // Client copies never log this, and the authoritative copy logs only the first ignored
            // collider.
            if (_role != CopyRole.Authoritative || _loggedIgnoredEnemyCollider) return;
            _loggedIgnoredEnemyCollider = true;
            bool deadEnemy = enemy != null && enemy.isEnemyDead;
            string enemyName = enemy == null
                ? "none"
                : enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.gameObject.name;
            Plugin.Log?.LogInfo(
                $"{LogPrefix} rocket={_rocketId} ignored enemy-layer collider '{collider.gameObject.name}' " +
                $"(reason={reason}, enemy={enemyName}, dead={deadEnemy}, trigger={collider.isTrigger}).");
        }

        // --- mathematics ------------------------------------------------------

        private Vector3 PositionAt(float t)
        {
            // The arc is evaluated at the time since the current arc began, so a redirected rocket
            // starts its new arc from zero at the exit.
            RocketRules.PositionAt(
                _spawn.x, _spawn.y, _spawn.z,
                _direction.x, _direction.y, _direction.z,
                _speed, _gravity, t - _arcStartAge,
                out float x, out float y, out float z);
            return new Vector3(x, y, z);
        }

        private Vector3 VelocityAt(float t)
        {
            RocketRules.VelocityAt(
                _direction.x, _direction.y, _direction.z,
                _speed, _gravity, t - _arcStartAge,
                out float x, out float y, out float z);
            return new Vector3(x, y, z);
        }

        private static Quaternion Orientation(Vector3 velocity, Quaternion fallback)
        {
            // Returns the fallback rotation when the velocity is near zero.
            if (velocity.sqrMagnitude < 1e-6f) return fallback;
            Vector3 heading = velocity.normalized;
            // A heading within about 2.6 degrees of vertical uses world forward as the up hint,
            // because LookRotation has no defined roll when the heading is parallel to up.
            Vector3 up = Mathf.Abs(Vector3.Dot(heading, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(heading, up);
        }

        // --- detonation (every client) ----------------------------------------

        internal static void ApplyDetonation(
            ulong weaponNetworkObjectId,
            uint rocketId,
            Vector3 position,
            Vector3 direction,
            bool hasDirectHitEnemy,
            ulong enemyNetworkObjectId,
            ulong shooterClientId,
            float killRange,
            float damageRange,
            int playerDamage,
            int directHitDamage,
            bool selfDamage)
        {
            NetworkManager nm = NetworkManager.Singleton;
            bool server = nm == null || nm.IsServer;
            bool localIsShooter = nm != null && nm.LocalClientId == shooterClientId;
            // On the server, the attacker is connected when the shooter id is in ConnectedClients;
            // on a client, this is known only when the local player is the shooter.
            bool attackerConnected = server
                ? nm != null && nm.ConnectedClients != null && nm.ConnectedClients.ContainsKey(shooterClientId)
                : localIsShooter;
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // Counts as dead only for the local shooter, and a missing local player counts as
            // dead.
            bool localDead = localIsShooter && (localPlayer == null || localPlayer.isPlayerDead);

            // RocketRules.ResolveDetonation builds the plan. Whether this id already detonated is
            // one of its inputs, and nothing happens unless it asks for an explosion.
            var plan = RocketRules.ResolveDetonation(
                server, Detonated.Contains(rocketId), localIsShooter, attackerConnected, localDead, hasDirectHitEnemy, selfDamage);
            if (!plan.SpawnExplosion) return;
            // The id is recorded before the local copy is removed, so a later Launch for it is
            // ignored on clients.
            Detonated.Add(rocketId);
            if (Active.TryGetValue(rocketId, out RocketProjectile local))
            {
                // An entry whose Unity object is already destroyed compares as null and is only
                // removed from the table.
                if (local != null) local.Discard();
                else Active.Remove(rocketId);
            }

            Plugin.Log?.LogDebug(
                $"{LogPrefix} rocket={rocketId} weapon={weaponNetworkObjectId} detonated at {position} " +
                $"server={server} shooter={shooterClientId} localIsShooter={localIsShooter} " +
                $"directHit={plan.ApplyDirectHit} attackerLocal={plan.DirectHitAttackerIsLocalPlayer} " +
                $"suppressSelf={plan.SuppressLocalSelfDamage}.");

            // The local player is passed as attacker only when the plan says the attacker is
            // local; otherwise the hit is applied with no attacker.
            if (plan.ApplyDirectHit) ApplyDirectHit(enemyNetworkObjectId, directHitDamage, direction, plan.DirectHitAttackerIsLocalPlayer ? localPlayer : null);
            CyviMexBase weapon = ResolveWeapon(weaponNetworkObjectId);
            // Uses the weapon's config when it resolves here, otherwise "rpg7"; PresentationTuning
            // also falls back to "rpg7".
            RocketTuning tuning = PresentationTuning(weapon != null ? weapon.ConfigId : "rpg7");
            SpawnExplosion(position, killRange, damageRange, playerDamage, plan.SuppressLocalSelfDamage, tuning);
        }

        private static void ApplyDirectHit(ulong enemyNetworkObjectId, int damage, Vector3 direction, PlayerControllerB attacker)
        {
            // Zero or negative direct-hit damage does nothing.
            if (damage <= 0) return;
            EnemyAI enemy = ResolveEnemy(enemyNetworkObjectId);
            // An enemy that cannot be resolved here, or is already dead, takes no direct hit.
            if (enemy == null || enemy.isEnemyDead) return;
            try
            {
                enemy.HitEnemyOnLocalClient(damage, direction, attacker, true, -1);
            }
            catch (Exception exc)
            {
                WarnOnce("directhit", $"[ZENRIRIXRocket] Direct hit on {enemy.name} threw: {exc.Message}");
            }
        }

        private static void SpawnExplosion(Vector3 position, float killRange, float damageRange, int playerDamage, bool suppressLocalSelfDamage, RocketTuning tuning)
        {
            // Set just before the explosion and cleared in the finally block, so a throwing
            // explosion cannot leave it set.
            LocalSelfDamageSuppressed = suppressLocalSelfDamage;
            try
            {
                Landmine.SpawnExplosion(
                    position,
                    false,
                    killRange,
                    damageRange,
                    playerDamage,
                    0f,
                    null,
                    false);
            }
            catch (Exception exc)
            {
                WarnOnce("explosion", $"{LogPrefix} Landmine.SpawnExplosion threw: {exc}");
            }
            finally
            {
                LocalSelfDamageSuppressed = false;
            }

            try
            {
                // The visual effect plays even without tuning, at scale 1; the clip flag needs
                // both tuning and a loaded blast clip.
                bool clip = tuning != null && RocketPresentation.BlastClip != null;
                RocketPresentation.SpawnExplosionEffect(
                    position,
                    tuning != null ? tuning.ExplosionEffectScale : 1f,
                    clip);
            }
            catch (Exception exc)
            {
                WarnOnce("effect", $"[ZENRIRIXRocket] Explosion effect threw: {exc.Message}");
            }

            // The blast sound and noise need tuning values, so they are skipped without it.
            if (tuning == null) return;

            try { RocketPresentation.PlayBlast(position, tuning); }
            catch (Exception exc) { WarnOnce("blast", $"[ZENRIRIXRocket] Blast sound threw: {exc.Message}"); }

            try { PlayBlastNoise(position, tuning); }
            catch (Exception exc) { WarnOnce("noise", $"[ZENRIRIXRocket] Blast noise threw: {exc.Message}"); }
        }

        private static void PlayBlastNoise(Vector3 position, RocketTuning tuning)
        {
            // The range is clamped to 0–200 m; a tuned 350 m becomes 200 m. The !(range > 0f) test
            // below also stops on NaN.
            float range = Mathf.Clamp(tuning.BlastNoiseRangeMeters, 0, 200);
            RoundManager rm = RoundManager.Instance;
            if (!(range > 0f) || rm == null) return;
            StartOfRound sor = StartOfRound.Instance;
            // The noise is marked as inside the ship only when the hangar doors are closed and the
            // point lies within the ship's inner room bounds.
            bool inside = sor != null
                          && sor.hangarDoorsClosed
                          && sor.shipInnerRoomBounds != null
                          && sor.shipInnerRoomBounds.bounds.Contains(position);
            rm.PlayAudibleNoise(position, range, Mathf.Clamp01(tuning.BlastNoiseLoudness), 0, inside, BlastNoiseId);
        }

        internal static void DestroyAllActive()
        {
            // Both tables are copied and then cleared before anything is destroyed. Unregister
            // from OnDestroy then finds no entries, and a late Update stops on _finished.
            var copies = new List<RocketProjectile>(Active.Count + Pending.Count);
            copies.AddRange(Active.Values);
            copies.AddRange(Pending.Values);
            Active.Clear();
            Pending.Clear();
            for (int i = 0; i < copies.Count; i++)
            {
                RocketProjectile copy = copies[i];
                if (copy == null) continue;
                copy._finished = true;
                Destroy(copy.gameObject);
            }
            RocketPresentation.DestroyLingering();
            RocketPresentation.StopAllBlasts();
            // Clearing Detonated lets ids used later get fresh launches and detonations.
            Detonated.Clear();
            LocalSelfDamageSuppressed = false;
        }

        internal static void ResetSession()
        {
            DestroyAllActive();
            // The next rocket after a reset gets id 1.
            _lastRocketId = 0;
        }

        private void Discard()
        {
            // Unregisters at once because Destroy takes effect later in the frame. Without it,
            // lookups by id or key could still find this copy until then.
            _finished = true;
            Unregister();
            // Flight effects are detached first so they can linger after the rocket object is
            // gone.
            _fx?.DetachForLinger();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers copies destroyed by other means, such as their scene unloading; Unregister is
            // harmless after Discard.
            Unregister();
        }

        private void Unregister()
        {
            // Removes entries only when they point at this instance, so a newer copy under the
            // same id or key stays registered.
            if (_rocketId != 0 && Active.TryGetValue(_rocketId, out RocketProjectile owned) && owned == this)
                Active.Remove(_rocketId);
            if (_role == CopyRole.Predicted
                && Pending.TryGetValue(_pendingKey, out RocketProjectile predicted) && predicted == this)
            {
                Pending.Remove(_pendingKey);
            }
        }

        // The weapon's projectile prefab, or a plain stand-in when it is missing
        // or cannot be instanced. Physics and network parts are stripped so it
        // is only this rocket's visual.
        private static GameObject AttachVisual(Transform parent, string weaponId)
        {
            // An empty weapon id loads the "rpg7" projectile prefab.
            GameObject prefab = WeaponModelRuntimeAssets.LoadProjectilePrefab(string.IsNullOrEmpty(weaponId) ? "rpg7" : weaponId);
            if (prefab != null)
            {
                GameObject instance = null;
                try
                {
                    instance = Instantiate(prefab, parent, false);
                    instance.name = prefab.name;
                    StripPhysicsAndNetwork(instance);
                    return instance;
                }
                catch (Exception exc)
                {
                    WarnOnce("visual", $"[ZENRIRIXRocket] '{prefab.name}' could not be instanced; using the stand-in: {exc.Message}");
                    if (instance != null) DestroyImmediate(instance);
                }
            }
            return AttachFallbackVisual(parent, weaponId);
        }

        internal static void StripPhysicsAndNetwork(GameObject visual)
        {
            // All children are searched, inactive ones included. Joints go before Rigidbodies
            // because a Joint requires a Rigidbody on its object.
            foreach (var net in visual.GetComponentsInChildren<NetworkBehaviour>(true)) DestroyImmediate(net);
            foreach (var net in visual.GetComponentsInChildren<NetworkObject>(true)) DestroyImmediate(net);
            foreach (var joint in visual.GetComponentsInChildren<Joint>(true)) DestroyImmediate(joint);
            foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        }

        private static GameObject AttachFallbackVisual(Transform parent, string weaponId)
        {
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Collider primitiveCollider = visual.GetComponent<Collider>();
            if (primitiveCollider != null) DestroyImmediate(primitiveCollider);
            visual.name = "ZENRIRIX_RocketFallback";
            visual.transform.SetParent(parent, false);
            // The cylinder's long axis is turned to lie along the rocket's forward axis.
            visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The primitive cylinder is 2 units tall and 1 unit wide, so this gives a body 0.7 m
            // long and 0.09 m across.
            visual.transform.localScale = new Vector3(0.09f, 0.35f, 0.09f);
            // Centred 0.35 m back, the body spans from 0.7 m behind the rocket's origin to the
            // origin itself, so the origin is its nose.
            visual.transform.localPosition = new Vector3(0f, 0f, -0.35f);
            Renderer renderer = visual.GetComponent<Renderer>();
            Material[] materials = WeaponModelRuntimeAssets.LoadWeaponMaterials(string.IsNullOrEmpty(weaponId) ? "rpg7" : weaponId);
            // The first material of the weapon is used when one loads; otherwise the primitive
            // keeps its default material.
            if (renderer != null && materials != null && materials.Length > 0 && materials[0] != null)
                renderer.sharedMaterial = materials[0];
            return visual;
        }

        private void ClearTrails()
        {
            // The visual's trails and particles are looked up once, on the first redirect, and
            // reused afterwards.
            if (_trails == null && _visual != null)
            {
                _trails = _visual.GetComponentsInChildren<TrailRenderer>(true);
                _particles = _visual.GetComponentsInChildren<ParticleSystem>(true);
            }
            if (_trails != null)
                for (int i = 0; i < _trails.Length; i++) if (_trails[i] != null) _trails[i].Clear();
            if (_particles != null)
                for (int i = 0; i < _particles.Length; i++) if (_particles[i] != null) _particles[i].Clear(false);
            // The clear above drops the model's own trail along with the old course;
            // the effects attached at spawn keep trailing the redirected course.
            _fx?.RestartParticles();
        }

        private static CyviMexBase ResolveWeapon(ulong networkObjectId)
        {
            NetworkObject networkObject = ResolveNetworkObject(networkObjectId);
            // Returns null when the object is not spawned here or has no CyviMexBase.
            if (networkObject != null)
                return networkObject.GetComponent<CyviMexBase>();
            return null;
        }

        // Presentation tuning for a fired rocket's configId, falling back to the
        // "rpg7" config when that weapon is not in the catalog.
        private static RocketTuning PresentationTuning(string weaponId)
        {
            // An empty id skips the first lookup and goes straight to the "rpg7" config, which may
            // itself be missing and return null.
            RocketTuning tuning = string.IsNullOrEmpty(weaponId)
                ? null
                : WeaponCatalog.ById(weaponId)?.Rocket;
            if (tuning == null)
            {
                tuning = WeaponCatalog.ById("rpg7")?.Rocket;
            }
            return tuning;
        }

        private static EnemyAI ResolveEnemy(ulong networkObjectId)
        {
            NetworkObject networkObject = ResolveNetworkObject(networkObjectId);
            if (networkObject != null)
                return networkObject.GetComponent<EnemyAI>();
            return null;
        }

        private static NetworkObject ResolveNetworkObject(ulong networkObjectId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Returns null without a NetworkManager or SpawnManager, or when no object with this
            // id is spawned here.
            if (nm == null || nm.SpawnManager == null) return null;
            nm.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject);
            return networkObject;
        }

        private static PlayerControllerB ResolvePlayer(ulong actualClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return null;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                // Skips slots that are neither controlled nor dead, so a dead shooter can still be
                // matched by client id.
                if (player == null || (!player.isPlayerControlled && !player.isPlayerDead)) continue;
                if (player.actualClientId == actualClientId) return player;
            }
            return null;
        }

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so each key logs once.
            if (Warned.Add(key)) Plugin.Log?.LogWarning(message);
        }
    }
}
