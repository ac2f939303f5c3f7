using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace MelvoDex.Weapons;

/// <summary>
/// One holder's fire-extinguisher spray. The host drains the charge while the spray
/// runs and sweeps a cone of the configured range, marking enemies as slowed and
/// doused and other players as doused and blinded. The owner predicts its own spray
/// and paces what it sends. The spray itself is ExtinguisherSprayEffects, all of it
/// non-damaging.
/// </summary>
internal sealed class ExtinguisherStreamDriver : MonoBehaviour, IChainsawHudSource
{
    // -------------------------------------------------------------------------
    // Static access
    // -------------------------------------------------------------------------

    private static readonly List<ExtinguisherStreamDriver> Live = new List<ExtinguisherStreamDriver>();

    private const string LogPrefix = "[Extinguisher] ";

    /// <summary>
    /// Seconds after a local start during which a late server snapshot may still not
    /// carry this spray.
    /// </summary>
    private const float OwnerPredictionSeconds = 0.5f;

    /// <summary>
    /// Minimum seconds between verbs the owner sends over the wire. One gap paces the
    /// wire whether the player is still holding the button (the aim stream) or cycling
    /// it, so the host is not flooded.
    /// </summary>
    private const float OwnerUseGapSeconds = 0.1f;

    /// <summary>
    /// How long the owner waits for the host's answer before a missing confirmation
    /// counts as real.
    /// </summary>
    private const float StopAckTimeoutSeconds = 0.5f;

    /// <summary>
    /// Seconds between resolutions of the bore anchor. On a miss the nozzle falls back
    /// to the holder's eye position.
    /// </summary>
    private const float BoreResolveIntervalSeconds = 0.25f;

    /// <summary>
    /// Cadence at which the spray pose is reasserted while spraying.
    /// </summary>
    private const float SprayAnimationReassertSeconds = 0.5f;

    /// <summary>
    /// Sample heights above a player's position for the cone test.
    /// </summary>
    private const float PlayerFeetHeight = 0.3f;
    private const float PlayerChestHeight = 1.0f;
    private const float EnemyFallbackHeight = 0.8f;
    private const float EyeFallbackHeight = 1.5f;

    /// <summary>
    /// Cached mask of the Enemies layer.
    /// </summary>
    private static int _enemiesLayerMask;

    /// <summary>
    /// Fallback when the config entry is not bound: the default tuning, so the driver
    /// has one tuning number per field rather than one per use site.
    /// </summary>
    private static readonly ExtinguisherTuning FallbackTuning = new ExtinguisherTuning();

    // -------------------------------------------------------------------------
    // Instance references
    // -------------------------------------------------------------------------

    private CyviMexBase? _weapon;
    private WeaponLandmarks? _landmarks;
    private ExtinguisherSprayEffects? _effects;
    private float _effectsRange;

    /// <summary>
    /// Starts at forward and is replaced only by a non-zero snapshot direction.
    /// </summary>
    private Vector3 _replicatedDirection = Vector3.forward;
    private bool _replicatedSpraying;

    /// <summary>
    /// A snapshot that arrived for a weapon the client has not bound yet; applied once
    /// Initialize binds the weapon.
    /// </summary>
    private ExtinguisherSnapshot _pendingState;
    private bool _hasPendingState;

    // The owner's own clock.

    private bool _localSpraying;
    private bool _startSent;
    private bool _confirmed;
    /// <summary>
    /// Negative infinity lets the first start and the first timeout checks pass.
    /// </summary>
    private float _startSentAt = float.NegativeInfinity;
    private float _lastStopSentAt = float.NegativeInfinity;

    /// <summary>
    /// The next moment the owner may send anything, start or stop alike.
    /// </summary>
    private float _nextUseAllowedAt = float.NegativeInfinity;

    private float _nextAimSendAt;

    // Host state, on the authoritative peer only.

    private bool _serverSpraying;
    /// <summary>
    /// The host's fractional charge. Magazine carries its whole-unit form via ToMagazine.
    /// </summary>
    private float _exact;

    /// <summary>
    /// ulong.MaxValue marks no sprayer; ServerStop restores it.
    /// </summary>
    private ulong _sprayerClientId = ulong.MaxValue;
    private Vector3 _serverOrigin;
    private Vector3 _serverDirection = Vector3.forward;
    private float _lastAimTime = float.NegativeInfinity;
    private float _lastAimMessageTime = float.NegativeInfinity;
    private float _lastUseMessageTime = float.NegativeInfinity;

    private float _nextSweepAt;
    private float _nextHeartbeatAt;
    private bool _stateDirty;
    private float _nextRefusalLog;

    // Presentation (every peer).

    private bool _presented;
    private bool _crosshairOn;

    /// <summary>
    /// Bore host the nozzle was resolved against, with the holder and when it is
    /// resolved again. An unresolved nozzle falls back to the holder's eye position.
    /// </summary>
    private Transform? _boreHost;
    private bool _boreValid;
    private PlayerControllerB? _boreHolder;
    private float _nextBoreResolveAt;

    private PlayerControllerB? _tpHolder;
    private bool _tpSpraying;
    private PlayerControllerB? _fpHolder;
    private bool _fpSpraying;
    private float _nextSprayAnimationAt;

    /// <summary>
    /// One missing config object falls back to the whole default tuning, not field by field.
    /// </summary>
    private ExtinguisherTuning Tuning
    {
        get
        {
            var cfg = _weapon != null ? _weapon.Config : null;
            if (cfg == null || cfg.Extinguisher == null) return FallbackTuning;
            return cfg.Extinguisher;
        }
    }

    /// <summary>
    /// Configured stream length, clamped once at the source. It drives the sweep's
    /// capsule and end radius and the effects' reach.
    /// </summary>
    private float RangeMetres => ExtinguisherRules.ClampRangeMetres(Tuning.RangeMetres);

    // -------------------------------------------------------------------------
    // Binding and holder transitions
    // -------------------------------------------------------------------------

    internal void Initialize(CyviMexBase weapon)
    {
        // Binding happens once; later calls are ignored.
        if (weapon == null) return;
        if (_weapon != null) return;
        _weapon = weapon;
        _landmarks = weapon.Landmarks;
        BuildEffects();
        if (!Live.Contains(this)) Live.Add(this);
        // A snapshot that arrived before binding is applied only after the effects exist.
        if (_hasPendingState)
        {
            _hasPendingState = false;
            ApplyState(_pendingState);
        }
    }

    internal void OnEquipped()
    {
        if (_weapon == null) return;
        ForgetBore();
        if (_localSpraying) ResetLocalInput();
    }

    internal void OnHolderLost(ExtinguisherStopReason reason)
    {
        if (_weapon == null) return;
        var previous = _weapon.playerHeldBy;

        // A holder that is neither controlled nor dead has disconnected rather than dropped.
        if (reason == ExtinguisherStopReason.Drop && previous != null
            && !previous.isPlayerControlled && !previous.isPlayerDead)
        {
            reason = ExtinguisherStopReason.Disconnect;
        }

        // Losing the holder stops the spray and broadcasts the stop; the third-person
        // pose is left to clear on the next frame.
        StopEverything(reason, broadcast: true, ExtinguisherStreamDriver.SprayAnimationStop.ThirdPersonNextFrame);
    }

    internal void OnDespawned()
    {
        // Despawn broadcasts nothing; the spray, local input and poses are cut here.
        StopEverything(ExtinguisherStopReason.Despawn, broadcast: false, ExtinguisherStreamDriver.SprayAnimationStop.Now);
        Live.Remove(this);
    }

    /// <summary>
    /// Puts every driver away — a server shutdown, where the spray is cut and the
    /// stop is broadcast; a disconnect, where there is nowhere to broadcast to — and
    /// forgets any held input.
    /// </summary>
    internal static void CancelAll(ExtinguisherStopReason reason)
    {
        // A disconnect broadcasts nothing and makes no animation calls. A shutdown cuts the poses
        // at once and broadcasts the stop.
        var broadcast = reason != ExtinguisherStopReason.Disconnect;
        var animation = broadcast
            ? ExtinguisherStreamDriver.SprayAnimationStop.Now
            : ExtinguisherStreamDriver.SprayAnimationStop.Forget;

        // Iterates backwards so RemoveAt does not skip the next entry. Destroyed drivers, which
        // compare equal to null, are pruned here.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var driver = Live[i];
            if (driver == null)
            {
                Live.RemoveAt(i);
                continue;
            }
            // A driver that was never bound has nothing to stop.
            if (driver._weapon == null) continue;
            driver.StopEverything(reason, broadcast, animation);
        }
    }

    private void StopEverything(ExtinguisherStopReason reason, bool broadcast, ExtinguisherStreamDriver.SprayAnimationStop animation)
    {
        ResetLocalInput();
        ReleaseCrosshair();
        _replicatedSpraying = false;
        StopPresentation(animation);
        ForgetBore();

        if (!IsServerAuthority())
        {
            // A client never runs the host sweep; its replicated state follows the
            // host's next snapshot instead.
            _serverSpraying = false;
            return;
        }

        ServerStop(reason);
        // Only a host that actually changed state publishes here.
        if (broadcast && _stateDirty) ServerBroadcast(Time.unscaledTime);
    }

    private void OnDestroy()
    {
        Live.Remove(this);
        ReleaseCrosshair();
        StopSprayAnimation(ExtinguisherStreamDriver.SprayAnimationStop.Now);
        // StopImmediate leaves the effects alive; they are disposed exactly once, here.
        if (_effects != null) _effects.Dispose();
    }

    // -------------------------------------------------------------------------
    // Owner side (the one that holds the player)
    // -------------------------------------------------------------------------

    /// <summary>
    /// LocalUse entry (the held input, both edges). Starts the local predicted spray
    /// and sends the start; the host confirms or refuses shortly after. Release stops
    /// it and sends the stop. A press while already spraying is ignored.
    /// </summary>
    internal void LocalUse(bool buttonDown)
    {
        var weapon = _weapon;
        if (weapon == null || !weapon.IsSpawned) return;

        if (!buttonDown)
        {
            if (_localSpraying) LocalStop(send: true);
            return;
        }

        // A press while already spraying is ignored.
        if (_localSpraying) return;

        var holder = weapon.playerHeldBy;
        var localPlayer = LocalPlayerLookup.Resolve();
        if (holder == null || localPlayer == null || holder != localPlayer)
        {
            var net = NetworkManager.Singleton;
            // The id goes through long so a missing manager can report -1. Cast to ulong that
            // becomes ulong.MaxValue, 18446744073709551615.
            WeaponHolderReconciliation.LogRejectedUse(weapon, (ulong)(net != null ? (long)net.LocalClientId : -1L), "extinguisher-local-holder");
            return;
        }
        // An invalid holder or a dry tank ignores the press; no local spray begins.
        if (!HolderValid(holder) || weapon.Magazine <= 0) return;

        _localSpraying = true;
        _startSent = false;
        _confirmed = false;
        // A start held back by pacing leaves _startSent false, and OwnerUpdate retries it every
        // frame while the button stays down.
        TrySendStart(holder, IsServerPeer(), Time.unscaledTime);
    }

    /// <summary>
    /// The local peer holds this weapon: repeat the latest aim toward the host, pacing
    /// sends by OwnerUseGapSeconds. Deducts nothing on the client.
    /// </summary>
    private void OwnerUpdate(PlayerControllerB? holder, bool isLocalHolder, bool isServer, float now)
    {
        if (!isLocalHolder)
        {
            ResetLocalInput();
            return;
        }
        if (!HolderValid(holder))
        {
            ResetLocalInput();
            return;
        }
        // A holder who can no longer rev stops the spray.
        if (!ChainsawInput.CanRevNow(holder))
        {
            LocalStop(send: true);
            return;
        }
        // The start has not gone out yet, so keep trying before any aim is sent.
        if (!_startSent)
        {
            TrySendStart(holder, isServer, now);
            return;
        }
        // On the host the start runs synchronously through ServerOnUse. If the host refused or
        // later stopped it, _serverSpraying is false and the local input is dropped.
        if (isServer && !_serverSpraying)
        {
            // The host stopped the spray.
            ResetLocalInput();
            return;
        }
        // Aims go out at most every 0.1 s, about ten a second. The host accepts them no closer
        // than 0.05 s apart.
        if (now < _nextAimSendAt) return;
        _nextAimSendAt = now + OwnerUseGapSeconds;

        ResolveAim(holder!, out var origin, out var direction);
        if (isServer)
            ServerOnAim(holder!.actualClientId, origin, direction);
        else
            ExtinguisherNet.SendAim(_weapon!, origin, direction);
    }

    private void TrySendStart(PlayerControllerB? holder, bool isServer, float now)
    {
        // Returning leaves _startSent false, so the start is retried later.
        if (now < _nextUseAllowedAt) return; // verb pacing: within the gap, the client waits

        // Shortly after a stop, wait until the host's stop has replicated before starting again.
        if (!isServer && _replicatedSpraying && now - _lastStopSentAt < StopAckTimeoutSeconds) return;
        if (_weapon!.Magazine <= 0)
        {
            ResetLocalInput(); // dry tank: drop it, no spray
            return;
        }

        ResolveAim(holder!, out var origin, out var direction);
        _startSent = true;
        _confirmed = false;
        _startSentAt = now;
        // Both the next verb and the next aim wait one 0.1 s gap after the start.
        _nextUseAllowedAt = now + OwnerUseGapSeconds;
        _nextAimSendAt = now + OwnerUseGapSeconds;
        if (isServer)
            ServerOnUse(holder!.actualClientId, spraying: true, origin, direction);
        else
            ExtinguisherNet.SendUse(_weapon!, spraying: true, origin, direction);
    }

    private void LocalStop(bool send)
    {
        var weapon = _weapon;
        // A stop goes out only if a start did; otherwise there is nothing for the host to cancel.
        if (send && _startSent && weapon != null && weapon.IsSpawned)
        {
            var holder = weapon.playerHeldBy;
            // With no holder the stop carries zero origin and direction.
            var origin = Vector3.zero;
            var direction = Vector3.zero;
            if (holder != null)
            {
                ResolveAim(holder, out origin, out direction);
            }
            var now = Time.unscaledTime;
            // TrySendStart reads this to hold back a client restart for up to 0.5 s while the old
            // spray still shows as spraying.
            _lastStopSentAt = now;
            _nextUseAllowedAt = now + OwnerUseGapSeconds;

            if (IsServerPeer())
            {
                // Single-process host release: the stop is evaluated exactly as any
                // other host stop is.
                if (holder != null) ServerOnUse(holder.actualClientId, spraying: false, origin, direction);
            }
            else
            {
                ExtinguisherNet.SendUse(weapon, spraying: false, origin, direction);
            }
        }
        ResetLocalInput();
    }

    private void ResetLocalInput()
    {
        _localSpraying = false;
        _startSent = false;
        _confirmed = false;
    }

    // -------------------------------------------------------------------------
    // Host side (the authoritative peer: server or host process)
    // -------------------------------------------------------------------------

    /// <summary>
    /// A spray-use message, already decoded by the net ops. The sender must be the
    /// current holder, the holder valid, the aim plausible against the holder's eye,
    /// the verb paced, and a start needs charge left in the tank.
    /// </summary>
    internal void ServerOnUse(ulong senderClientId, bool spraying, Vector3 origin, Vector3 direction)
    {
        var weapon = _weapon;
        if (!IsServerAuthority()) return;

        // Adopt any out-of-band charge change first.
        ResyncCharge();

        var holder = weapon!.playerHeldBy;
        var matches = holder != null && holder.actualClientId == senderClientId;
        var valid = HolderValid(holder);
        var aimValid = holder != null && ExtinguisherRules.ValidateAim(ToRules(origin), ToRules(direction), ToRules(EyeOf(holder)));
        var now = Time.unscaledTime;

        var verdict = ExtinguisherRules.EvaluateUse(
            matches, valid, aimValid, spraying, weapon.Magazine, now, _lastUseMessageTime);
        if (verdict != ExtinguisherUseVerdict.Accepted)
        {
            LogRefusal(verdict, senderClientId, spraying);
            return;
        }

        // The pacing clock advances only on accepted verbs, so refused messages do not push it
        // back.
        _lastUseMessageTime = now;

        if (!spraying)
        {
            ServerStop(ExtinguisherStopReason.Release);
            return;
        }

        _serverOrigin = origin;
        // Only the direction is normalised; the origin is kept as sent.
        _serverDirection = direction.normalized;
        _lastAimTime = now;
        _lastAimMessageTime = now;
        if (_serverSpraying) return; // a repeated start refreshes aim, charge untouched

        _serverSpraying = true;
        _sprayerClientId = senderClientId;
        _stateDirty = true;
        BetterArmory.Plugin.Log?.LogDebug(
            $"{LogPrefix}{weapon.NetworkObjectId} spray started by {senderClientId} (charge {weapon.Magazine}).");
    }

    /// <summary>
    /// A re-aim while the holder keeps spraying: refreshes the sprayer's last-known
    /// aim, valid only from the recorded sender while the spray is on.
    /// </summary>
    internal void ServerOnAim(ulong senderClientId, Vector3 origin, Vector3 direction)
    {
        // Aims count only while spraying and only from the client that started the spray.
        if (!_serverSpraying || !IsServerAuthority()) return;
        if (senderClientId != _sprayerClientId) return;
        var weapon = _weapon;
        var holder = weapon!.playerHeldBy;
        if (holder == null || holder.actualClientId != senderClientId || !HolderValid(holder)) return;

        // Aims are paced so a high send rate cannot hold the spray on.
        var now = Time.unscaledTime;
        // 0.05 s caps accepted aims at 20 a second, whatever the send rate.
        if (now - _lastAimMessageTime < 0.05f) return;
        if (!ExtinguisherRules.ValidateAim(ToRules(origin), ToRules(direction), ToRules(EyeOf(holder)))) return;

        _lastAimMessageTime = now;
        _lastAimTime = now;
        _serverOrigin = origin;
        _serverDirection = direction.normalized;
    }

    private void ServerUpdate(PlayerControllerB? holder, float now)
    {
        var weapon = _weapon;
        ResyncCharge();

        if (_serverSpraying)
        {
            // The holder must still be valid and must be the same client that started the spray. A
            // handover to another player ends it.
            var holderValid = HolderValid(holder) && holder!.actualClientId == _sprayerClientId;
            var stopReason = holderValid ? ExtinguisherStopReason.None : HolderLostReason(holder);
            var reason = ExtinguisherRules.ServerTickStop(
                true, weapon!.Magazine, holderValid, stopReason, now, _lastAimTime);

            if (reason == ExtinguisherStopReason.None)
            {
                // The drain uses scaled Time.deltaTime, while pacing and timeouts use unscaled
                // time.
                _exact = ExtinguisherRules.Drain(_exact, Time.deltaTime, ExtinguisherRules.ClampChargeSeconds(Tuning.ChargeSeconds));
                var mag = ExtinguisherRules.ToMagazine(_exact);
                // Writes Magazine only when the whole-unit value changes, so the next ResyncCharge
                // sees them match.
                if (weapon!.Magazine != mag) weapon.Magazine = mag;
                // Running dry stops the spray with Empty in the same tick, and that tick does no
                // sweep.
                if (mag <= 0)
                    reason = ExtinguisherStopReason.Empty;
                else if (Time.time >= _nextSweepAt)
                {
                    // Sweeps reuse the 0.25 s bore interval, so there are at most four a second,
                    // timed on scaled Time.time.
                    _nextSweepAt = Time.time + BoreResolveIntervalSeconds;
                    Sweep(holder!);
                }
            }

            if (reason != ExtinguisherStopReason.None) ServerStop(reason);
        }

        // The driver broadcasts because its state is dirty or a heartbeat is due; an idle
        // extinguisher still syncs its charge through the heartbeat.
        if (_stateDirty || now >= _nextHeartbeatAt) ServerBroadcast(now);
    }

    /// <summary>
    /// Adopts an out-of-band charge change as the authoritative value, clamped to the
    /// tank's range. Without it the exact balance would restore the old charge one
    /// drain later on the host.
    /// </summary>
    private void ResyncCharge()
    {
        var weapon = _weapon;
        var magazine = weapon!.Magazine;
        // A match means the magazine only reflects the host's own drain. Returning here keeps the
        // fractional balance in _exact instead of snapping it to whole units each tick.
        if (magazine == ExtinguisherRules.ToMagazine(_exact)) return;
        // Clamps into 0..1000 and writes the clamped value back: 1200 becomes 1000, -5 becomes 0.
        if (magazine < 0 || magazine > ExtinguisherRules.ChargeUnits)
        {
            magazine = magazine < 0 ? 0 : ExtinguisherRules.ChargeUnits;
            weapon.Magazine = magazine;
        }
        // Adopting the whole-unit value drops any fraction the exact balance held.
        _exact = magazine;
        _stateDirty = true;
    }

    private void ServerStop(ExtinguisherStopReason reason)
    {
        // Stopping a spray that is not running changes nothing, dirties nothing and logs nothing.
        if (!_serverSpraying) return;
        _serverSpraying = false;
        _sprayerClientId = ulong.MaxValue;
        _stateDirty = true;
        // Ordinary releases are not logged.
        if (reason != ExtinguisherStopReason.Release)
            BetterArmory.Plugin.Log?.LogDebug(
                LogPrefix
                + (_weapon != null && _weapon.IsSpawned
                    ? _weapon.NetworkObjectId.ToString()
                    : "?")
                + " spray stopped: " + reason);
    }

    private void ServerBroadcast(float now)
    {
        // Cleared before publishing. The next heartbeat time depends on whether the spray is
        // running.
        _stateDirty = false;
        _nextHeartbeatAt = ExtinguisherRules.NextHeartbeat(_serverSpraying, now);
        // Publication itself is left to the net ops.
        ExtinguisherNet.PublishState(this);
    }

    /// <summary>Host-process snapshot read for the net ops' publication. False when the weapon is missing or not spawned.</summary>
    internal bool TryGetPublishedState(out ulong weaponNetworkObjectId, out ExtinguisherSnapshot snapshot)
    {
        var weapon = _weapon;
        if (weapon == null || !weapon.IsSpawned)
        {
            weaponNetworkObjectId = 0ul;
            snapshot = default;
            return false;
        }

        weaponNetworkObjectId = weapon.NetworkObjectId;
        snapshot = new ExtinguisherSnapshot
        {
            ChargeUnits = weapon.Magazine,
            Spraying = _serverSpraying,
            Origin = ToRules(_serverOrigin),
            Direction = ToRules(_serverDirection),
        };
        return true;
    }

    private static ExtinguisherStopReason HolderLostReason(PlayerControllerB? holder)
    {
        if (holder == null) return ExtinguisherStopReason.Drop;
        if (holder.isPlayerDead) return ExtinguisherStopReason.Death;
        if (!holder.isPlayerControlled) return ExtinguisherStopReason.Disconnect;
        return ExtinguisherStopReason.HolderInvalid;
    }

    // -------------------------------------------------------------------------
    // Host cone sweep
    // -------------------------------------------------------------------------

    private static readonly Collider[] SweepColliders = new Collider[64];
    private static readonly HashSet<EnemyAI> SweepEnemies = new HashSet<EnemyAI>();

    private void Sweep(PlayerControllerB holder)
    {
        var origin = _serverOrigin;
        var direction = _serverDirection;
        var range = RangeMetres;
        var ruleOrigin = ToRules(origin);
        var ruleDirection = ToRules(direction);

        // SweepEnemies is static and shared by every driver. It is cleared on entry and again in
        // finally, so one sweep's hits never suppress another driver's sweep.
        SweepEnemies.Clear();
        try
        {
            // The collider pass marks an enemy as handled only when it is accepted. An enemy it
            // rejects still gets a second test in the spawned-list pass, this time at its fallback
            // point.
            SweepEnemiesByCollider(origin, direction, range, ruleOrigin, ruleDirection);
            SweepSpawnedEnemies(origin, range, ruleOrigin, ruleDirection);
            SweepPlayers(holder, origin, range, ruleOrigin, ruleDirection);
        }
        catch (System.Exception ex)
        {
            // The warning goes through LogGate under one key, so a failing sweep does not flood
            // the log.
            if (LogGate.Every("BetterArmory.Extinguisher.sweep", 30.0))
                BetterArmory.Plugin.Log?.LogWarning(
                    LogPrefix + "cone sweep failed: " + ex.Message + "; that sweep slows, douses and blinds nothing; check for a modded enemy in the spray.");
        }
        finally
        {
            SweepEnemies.Clear();
        }
    }

    private static void SweepEnemiesByCollider(Vector3 origin, Vector3 direction, float range, ExtinguisherVec3 ruleOrigin, ExtinguisherVec3 ruleDirection)
    {
        // A capsule from the nozzle to the stream's end, using the range's end radius. Trigger
        // colliders are included.
        var hits = Physics.OverlapCapsuleNonAlloc(
            origin, origin + direction * range, ExtinguisherRules.EndRadiusFor(range),
            SweepColliders, EnemiesLayerMask(), QueryTriggerInteraction.Collide);
        try
        {
            for (var i = 0; i < hits; i++)
            {
                var collider = SweepColliders[i];
                if (collider == null) continue;
                var enemy = FlamethrowerStreamDriver.ResolveEnemyFromCollider(collider);
                if (enemy == null || enemy.isEnemyDead) continue;
                if (SweepEnemies.Contains(enemy)) continue;

                // Projects the collider's centre onto the spray axis, clamped to 0..range, then
                // takes the collider point nearest that axis point. With a 4 m range, a centre 6 m
                // ahead gives t = 4 and a centre behind the nozzle gives t = 0.
                var t = Mathf.Clamp(Vector3.Dot(collider.bounds.center - origin, direction), 0f, range);
                var point = FlamethrowerStreamDriver.ClosestPointOnCollider(collider, origin + direction * t);
                if (!AcceptsPoint(origin, point, enemy, range, ruleOrigin, ruleDirection)) continue;
                SweepEnemies.Add(enemy);
                HitEnemy(enemy);
            }
        }
        finally
        {
            // Clears the used slots so the static buffer holds no collider references between
            // sweeps.
            for (var i = 0; i < hits; i++) SweepColliders[i] = null!;
        }
    }

    private static void SweepSpawnedEnemies(Vector3 origin, float range, ExtinguisherVec3 ruleOrigin, ExtinguisherVec3 ruleDirection)
    {
        var round = RoundManager.Instance;
        var spawned = round != null ? round.SpawnedEnemies : null;
        if (spawned == null) return;

        for (var i = 0; i < spawned.Count; i++)
        {
            var enemy = spawned[i];
            if (enemy == null || enemy.isEnemyDead) continue;
            // Add runs before the cone test, so this pass tests each enemy at most once. It also
            // skips any enemy the collider pass already hit, so one sweep slows and douses an
            // enemy at most once.
            if (!SweepEnemies.Add(enemy)) continue;
            var point = EnemyFallbackPoint(enemy);
            if (!AcceptsPoint(origin, point, enemy, range, ruleOrigin, ruleDirection)) continue;
            HitEnemy(enemy);
        }
    }

    private static void SweepPlayers(PlayerControllerB holder, Vector3 origin, float range, ExtinguisherVec3 ruleOrigin, ExtinguisherVec3 ruleDirection)
    {
        var start = StartOfRound.Instance;
        var players = start != null ? start.allPlayerScripts : null;
        if (players == null) return;

        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            // The holder never douses or blinds themselves.
            if (player == null || player == holder) continue;
            if (!player.isPlayerControlled || player.isPlayerDead) continue;
            var position = player.transform.position;
            var camera = player.gameplayCamera;
            // A player counts as caught if any one of three points passes: the feet at 0.3 m, the
            // chest at 1.0 m, or the camera.
            if (!AcceptsPoint(origin, position + Vector3.up * PlayerFeetHeight, null, range, ruleOrigin, ruleDirection) &&
                !AcceptsPoint(origin, position + Vector3.up * PlayerChestHeight, null, range, ruleOrigin, ruleDirection) &&
                (camera == null || !AcceptsPoint(origin, camera.transform.position, null, range, ruleOrigin, ruleDirection))) continue;

            ExtinguisherDouse.HostMarkPlayer(player);
            ExtinguisherBlind.HostMark(player, holder);
        }
    }

    private static bool AcceptsPoint(Vector3 origin, Vector3 point, EnemyAI? target, float range, ExtinguisherVec3 ruleOrigin, ExtinguisherVec3 ruleDirection)
    {
        var inside = ExtinguisherRules.IsInsideCone(ruleOrigin, ruleDirection, ToRules(point), range);
        // The occlusion test runs only for points already inside the cone.
        var occluded = inside && FlamethrowerStreamDriver.IsWorldOccluded(origin, point, target);
        return ExtinguisherRules.AcceptsTarget(inside, occluded, alive: true);
    }

    private static void HitEnemy(EnemyAI enemy)
    {
        ExtinguisherSlow.HostMark(enemy);
        ExtinguisherDouse.HostMarkEnemy(enemy);
    }

    /// <summary>
    /// The centre of the enemy's first enabled overlap collider, else a point a little
    /// above its position.
    /// </summary>
    private static Vector3 EnemyFallbackPoint(EnemyAI enemy)
    {
        var colliders = enemy.overlapColliders;
        if (colliders != null)
        {
            for (var i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                // The first enabled collider wins; disabled ones are skipped.
                if (collider != null && collider.enabled) return collider.bounds.center;
            }
        }
        return enemy.transform.position + Vector3.up * EnemyFallbackHeight;
    }

    private static int EnemiesLayerMask()
    {
        // Zero means not cached yet. If the Enemies layer is missing, GetMask returns 0 and bit 19
        // (mask 524288) is used instead.
        if (_enemiesLayerMask == 0)
        {
            _enemiesLayerMask = LayerMask.GetMask("Enemies");
            if (_enemiesLayerMask == 0) _enemiesLayerMask = 1 << 19;
        }
        return _enemiesLayerMask;
    }

    // -------------------------------------------------------------------------
    // Snapshot application & presentation (all peers)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Applies a snapshot the client ops routed here, or keeps it until the weapon is
    /// bound. A spraying snapshot confirms a local start; a not-spraying snapshot ends
    /// the local spray only once it was confirmed.
    /// </summary>
    internal void OnStateReceived(ExtinguisherSnapshot snapshot)
    {
        if (_weapon == null)
        {
            // Only the latest early snapshot is kept; earlier ones are overwritten.
            _pendingState = snapshot;
            _hasPendingState = true;
            return;
        }
        ApplyState(snapshot);
    }

    private void ApplyState(ExtinguisherSnapshot snapshot)
    {
        // A server process never applies replicated state: its own state is the
        // authority, so charge writes stay one-way.
        if (IsServerPeer()) return;

        _weapon!.Magazine = snapshot.ChargeUnits;

        _replicatedSpraying = snapshot.Spraying;
        // A zero direction keeps the last known aim rather than replacing it.
        if (snapshot.Direction.SqrMagnitude > 0f) _replicatedDirection = new Vector3(snapshot.Direction.X, snapshot.Direction.Y, snapshot.Direction.Z);

        // Confirmation logic runs only while this peer is spraying and its start went out.
        if (_localSpraying && _startSent)
        {
            // The start confirms the moment the host says spraying. A not-spraying
            // snapshot before that is the host not having processed the start yet,
            // not its last word.
            if (snapshot.Spraying)
                _confirmed = true;
            else if (_confirmed)
                ResetLocalInput();
        }
    }

    private void Update()
    {
        var weapon = _weapon;
        if (weapon == null || !weapon.IsSpawned) return;

        var holder = weapon.playerHeldBy;
        var localPlayer = LocalPlayerLookup.Resolve();
        var isLocalHolder = holder != null && localPlayer != null && holder == localPlayer;
        var isServer = IsServerPeer();
        var now = Time.unscaledTime;

        // On the host the owner step runs first, so a local start or aim reaches the host state
        // before ServerUpdate ticks in the same frame.
        if (_localSpraying) OwnerUpdate(holder, isLocalHolder, isServer, now);
        if (isServer) ServerUpdate(holder, now);
    }

    private void LateUpdate()
    {
        var weapon = _weapon;
        if (weapon == null || _effects == null) return;

        var holder = weapon.playerHeldBy;
        var localPlayer = LocalPlayerLookup.Resolve();
        var isLocalHolder = holder != null && localPlayer != null && holder == localPlayer;

        // Renders only for a living holder with the weapon in hand, not pocketed.
        var shouldPresent = holder != null
            && weapon.isHeld && !weapon.isPocketed
            && !holder.isPlayerDead && weapon.IsSpawned
            && PresentedSpraying(isLocalHolder);

        if (shouldPresent != _presented)
        {
            // Effects are rebuilt only between sprays and only when the configured range changed,
            // so a running spray is never torn down.
            if (shouldPresent && !_effects.IsActive && RangeMetres != _effectsRange)
            {
                _effects.Dispose();
                BuildEffects();
            }
            _presented = shouldPresent;
            _effects.SetSpraying(shouldPresent);
        }

        ApplySprayAnimation(holder, isLocalHolder ? holder : null, shouldPresent);

        // Only the local holder sees the stream crosshair, and only while presenting.
        SetCrosshair(isLocalHolder && shouldPresent);

        if (shouldPresent)
        {
            ResolveNozzle(holder, out var anchor, out var nozzle);
            var aim = PresentationDirection(holder!, isLocalHolder);
            _effects.UpdatePose(anchor, nozzle, BlendWithNozzle(aim, anchor));
        }
        // Tick runs every frame, presented or not.
        _effects.Tick(Time.deltaTime);
    }

    private void BuildEffects()
    {
        _effectsRange = RangeMetres;
        _effects = new ExtinguisherSprayEffects(this, _effectsRange, ExtinguisherRules.EndRadiusFor(_effectsRange), Tuning.SprayDensity);
    }

    /// <summary>
    /// Whether the spray renders on this peer: host state on the host, the local
    /// holder's own clock for the local presentation, the replicated state elsewhere.
    /// </summary>
    private bool PresentedSpraying(bool isLocalHolder)
    {
        if (IsServerPeer()) return _serverSpraying;
        if (isLocalHolder)
            return _localSpraying && _startSent
                && (_replicatedSpraying || Time.unscaledTime - _startSentAt < StopAckTimeoutSeconds);
        return _replicatedSpraying;
    }

    /// <summary>
    /// Aim direction for the presentation: the holder's own camera where local, the
    /// host's last-known aim elsewhere.
    /// </summary>
    private Vector3 PresentationDirection(PlayerControllerB holder, bool isLocalHolder)
    {
        if (isLocalHolder)
        {
            var cam = holder.gameplayCamera;
            if (cam != null) return cam.transform.forward;
        }
        return IsServerPeer() ? _serverDirection : _replicatedDirection;
    }

    /// <summary>
    /// The rendered direction: the aim blended toward the nozzle's forward by the
    /// configured follow weight, or the plain aim when no nozzle anchor resolved.
    /// </summary>
    private Vector3 BlendWithNozzle(Vector3 aim, Transform? nozzleAnchor)
    {
        if (nozzleAnchor == null || _landmarks == null) return aim;
        var nozzleForward = nozzleAnchor.TransformDirection(_landmarks.MuzzleForward);
        var blended = ExtinguisherRules.BlendSprayDirection(
            ToRules(aim), ToRules(nozzleForward), Tuning.SprayFollowsNozzle);
        return new Vector3(blended.X, blended.Y, blended.Z);
    }

    private void StopPresentation(ExtinguisherStreamDriver.SprayAnimationStop animation)
    {
        _presented = false;
        _effects?.StopImmediate();
        StopSprayAnimation(animation);
    }

    /// <summary>
    /// Drives the third-person pose for the holder and the first-person pose for the
    /// local holder, reasserting both on a cadence while spraying.
    /// </summary>
    private void ApplySprayAnimation(PlayerControllerB? holder, PlayerControllerB? localHolder, bool spraying)
    {
        var weapon = _weapon;
        var now = Time.time;
        var reassert = spraying && now >= _nextSprayAnimationAt;
        if (reassert)
            _nextSprayAnimationAt = now + SprayAnimationReassertSeconds;

        if (holder != _tpHolder)
        {
            if (_tpHolder != null && _tpSpraying)
                WeaponThirdPersonAnimation.OnNativeContinuousState(weapon, _tpHolder, false);
            _tpHolder = holder;
            _tpSpraying = false;
        }
        if (holder != null && (spraying != _tpSpraying || reassert))
        {
            WeaponThirdPersonAnimation.OnNativeContinuousState(weapon, holder, spraying);
            _tpSpraying = spraying;
        }

        if (localHolder != _fpHolder)
        {
            if (_fpHolder != null && _fpSpraying)
                WeaponFirstPersonAnimation.SetContinuousFiring(weapon, _fpHolder, false);
            _fpHolder = localHolder;
            _fpSpraying = false;
        }
        if (localHolder != null && (spraying != _fpSpraying || reassert))
        {
            WeaponFirstPersonAnimation.SetContinuousFiring(weapon, localHolder, spraying);
            _fpSpraying = spraying;
        }
    }

    private void StopSprayAnimation(ExtinguisherStreamDriver.SprayAnimationStop stop)
    {
        var weapon = _weapon;
        // Forget makes no animation calls at all but still resets the flags below.
        var weaponUsable = stop != ExtinguisherStreamDriver.SprayAnimationStop.Forget && weapon != null;

        if (weaponUsable && _fpSpraying && _fpHolder != null)
            WeaponFirstPersonAnimation.SetContinuousFiring(weapon!, _fpHolder, false);
        _fpSpraying = false;
        // Zero lets the next spray assert its pose on its first frame.
        _nextSprayAnimationAt = 0f;

        // The third-person flag stays set so the next LateUpdate sees the change: a pose still
        // marked spraying, or a changed holder, is cleared there.
        if (stop == ExtinguisherStreamDriver.SprayAnimationStop.ThirdPersonNextFrame)
            return;

        if (weaponUsable && _tpSpraying && _tpHolder != null)
            WeaponThirdPersonAnimation.OnNativeContinuousState(weapon!, _tpHolder, false);
        _tpSpraying = false;
    }

    private void SetCrosshair(bool on)
    {
        if (on == _crosshairOn) return;
        _crosshairOn = on;
        MelvoDex.Interactive.Feedback.CrosshairSignals.SetContinuousStream(on);
    }

    private void ReleaseCrosshair()
    {
        if (_crosshairOn) SetCrosshair(false);
    }

    /// <summary>
    /// Nozzle anchor and tip: the resolved bore host while it resolves, otherwise no
    /// anchor and the holder's eye position (or this object's position without a holder).
    /// </summary>
    private void ResolveNozzle(PlayerControllerB? holder, out Transform? anchor, out Vector3 nozzle)
    {
        var now = Time.unscaledTime;
        // Re-resolves on a holder change, when the interval is due, or when the resolved host was
        // destroyed.
        if (holder != _boreHolder || now >= _nextBoreResolveAt
            || (_boreValid && _boreHost == null))
        {
            _boreHolder = holder;
            _nextBoreResolveAt = now + BoreResolveIntervalSeconds;
            Transform? host = null;
            // Counts as resolved only with landmarks and a non-null host transform.
            _boreValid = _landmarks != null && WeaponVisualBore.TryResolve(
                    gameObject, _landmarks, _weapon, holder,
                    out _, out _, out host, out _, out _)
                && host != null;
            _boreHost = _boreValid ? host : null;
        }

        if (_boreValid && _boreHost != null)
        {
            anchor = _boreHost;
            nozzle = _boreHost.TransformPoint(_landmarks!.MuzzlePosition);
            return;
        }

        anchor = null;
        nozzle = holder != null ? EyeOf(holder) : transform.position;
    }

    private void ForgetBore()
    {
        _boreHost = null;
        _boreValid = false;
        _boreHolder = null;
        // Zero forces a fresh resolve on the next call.
        _nextBoreResolveAt = 0f;
    }

    // -------------------------------------------------------------------------
    // Shared helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// The held player's aim: the nozzle position (per ResolveNozzle) as origin and the
    /// camera's forward as direction, or the body's forward without a camera.
    /// </summary>
    private void ResolveAim(PlayerControllerB holder, out Vector3 origin, out Vector3 direction)
    {
        ResolveNozzle(holder, out _, out origin);
        var cam = holder.gameplayCamera;
        // The direction is not normalised here; the host normalises it on receipt.
        direction = cam != null ? cam.transform.forward : holder.transform.forward;
    }

    /// <summary>The player's eye: gameplayCamera, else a fixed height above the body.</summary>
    private static Vector3 EyeOf(PlayerControllerB player)
    {
        var cam = player.gameplayCamera;
        return cam != null ? cam.transform.position : player.transform.position + Vector3.up * EyeFallbackHeight;
    }

    /// <summary>
    /// The extinguisher gauge: the tank's charge, shown while the local player holds
    /// the weapon in hand.
    /// </summary>
    public bool TryGetHudReadout(out ChainsawHudReadout readout)
    {
        var weapon = _weapon;
        var holder = weapon != null ? weapon.playerHeldBy : null;
        // The gauge shows only for the local holder, with the weapon in hand, not pocketed, and
        // alive.
        if (holder == null || holder != LocalPlayerLookup.Resolve()
            || !weapon!.isHeld || weapon.isPocketed || holder.isPlayerDead)
        {
            readout = default;
            return false;
        }

        var magazine = weapon.Magazine;
        readout = new ChainsawHudReadout
        {
            State = ChainsawHudState.Running,
            Fill01 = ExtinguisherRules.Fill01(magazine),
            Percent = ExtinguisherRules.Percent(magazine),
        };
        return true;
    }

    private bool HolderValid(PlayerControllerB? holder)
        => CyviMexBase.IsValidHolder(_weapon, holder);

    private bool IsServerAuthority()
        => CyviMexBase.IsServerAuthority(_weapon);

    private static bool IsServerPeer()
    {
        // Host/server process, not client identity: in a host session the local
        // holder sits on this same host peer.
        var manager = NetworkManager.Singleton;
        return manager != null && manager.IsServer;
    }

    private static ExtinguisherVec3 ToRules(Vector3 v) => new ExtinguisherVec3(v.x, v.y, v.z);

    private void LogRefusal(ExtinguisherUseVerdict verdict, ulong senderClientId, bool spraying)
    {
        // Refusals log at most once a second per driver.
        if (Time.unscaledTime < _nextRefusalLog) return;
        _nextRefusalLog = Time.unscaledTime + 1f;
        if (verdict == ExtinguisherUseVerdict.NotHolder
            || verdict == ExtinguisherUseVerdict.HolderInvalid)
        {
            WeaponHolderReconciliation.LogRejectedUse(
                _weapon,
                senderClientId,
                verdict == ExtinguisherUseVerdict.NotHolder
                    ? "extinguisher-not-holder"
                    : "extinguisher-holder-invalid");
            return;
        }
        BetterArmory.Plugin.Log?.LogDebug(
            $"{LogPrefix}{_weapon!.NetworkObjectId} refused "
            + $"{(spraying ? "start" : "stop")} from {senderClientId}: {verdict}");
    }

    private enum SprayAnimationStop
    {
        Now,
        ThirdPersonNextFrame,
        Forget,
    }
}
