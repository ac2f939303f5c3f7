/*
 * Runs one melee weapon's swing across the holding client, the server and every other peer. An
 * owner press plays the first- and third-person swing and its sound at once, then sends the eye
 * position and aim to the server. A host calls the server path directly instead. The server checks
 * the sender, the holder and the aim against its own camera pose, then records a pending hit in
 * `_server` and publishes the accepted swing. Once that hit is due, `Update` runs one sweep,
 * damages at most one enemy and one player or else strikes the world, and publishes the hit for
 * peers to present. All drivers share static scratch buffers, clip caches and the `Live` registry
 * that `CancelAll` walks.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// One melee-swing weapon's shared owner and server logic. The owner starts a swing locally and
/// requests it; the server accepts it at the swing start, performs the authoritative forward sweep
/// once the hit is due, and applies vanilla-shaped damage. Accepted swings and hits are published so
/// every peer plays the matching presentation.
/// </summary>
internal sealed class MeleeSwingDriver : MonoBehaviour
{
    // Audio range sized to the hit noise's 17m audible radius (MeleeSwingDriver.PlayHit).
    private const float AudioMaxDistance = 30f;
    /// <summary>
    /// Fixed size of the sweep buffer and of every candidate array; colliders past this count are
    /// not reported by the cast and are never considered.
    /// </summary>
    private const int MaxSweepHits = 32;

    /// <summary>
    /// Shovel clips are cached once for all drivers. The resolved flag is set only after a Shovel
    /// prefab is found, and the logged flag keeps the missing-prefab warning to one per run.
    /// </summary>
    private static AudioClip _shovelSwingClip;
    private static AudioClip[] _shovelHitClips;
    private static bool _shovelClipsResolved;
    private static bool _shovelMissingLogged;
    /// <summary>
    /// Knife swing and hit pools are shared like the shovel's. `_knifeClipNameMissingLogged` is a
    /// single flag for every clip name, so only the first missing name is ever logged.
    /// </summary>
    private static AudioClip[] _knifeSwingClips;
    private static AudioClip[] _knifeHitClips;
    private static bool _knifeClipsResolved;
    private static bool _knifeMissingLogged;
    private static bool _knifeClipNameMissingLogged;

    /// <summary>
    /// `_server` holds the pending swing that the rules read and update where this peer has server
    /// authority: whether a hit is pending, its serial, variant and holder client id. `_owner`
    /// holds the local holder's swing-start state.
    /// </summary>
    private readonly MeleeSwingServerState _server = new();
    private readonly MeleeSwingOwnerState _owner = new();
    /// <summary>
    /// Registry that `CancelAll` walks. `Initialize` adds to it, and `OnDespawned` and `OnDestroy`
    /// remove from it. Destroyed drivers that are still listed compare equal to null and are pruned
    /// there.
    /// </summary>
    private static readonly List<MeleeSwingDriver> Live = new();

    // Reused, no per-swing garbage. Every sweep path runs on Unity's main thread.
    private static readonly RaycastHit[] SweepHits = new RaycastHit[MaxSweepHits];
    /// <summary>
    /// `Candidates` and the five arrays below are parallel. Index i in `Candidates` holds the
    /// scoring fields, and index i in each array holds that candidate's collider, enemy, player,
    /// point and normal.
    /// </summary>
    private static readonly List<MeleeCandidate> Candidates = new(MaxSweepHits);
    private static readonly Collider[] CandidateColliders = new Collider[MaxSweepHits];
    private static readonly EnemyAI[] CandidateEnemies = new EnemyAI[MaxSweepHits];
    private static readonly PlayerControllerB[] CandidatePlayers = new PlayerControllerB[MaxSweepHits];
    private static readonly Vector3[] CandidatePoints = new Vector3[MaxSweepHits];
    private static readonly Vector3[] CandidateNormals = new Vector3[MaxSweepHits];

    /// <summary>
    /// Set once by `Initialize`; every other method treats a null weapon as an uninitialized or
    /// dead driver and does nothing.
    /// </summary>
    private CyviMexBase _weapon;
    private AudioSource _audio;
    private AudioSource _hitAudio;
    /// <summary>
    /// Per-weapon clip cache filled by `ResolveAudio`. `_audioResolved` stays false while knife
    /// clips are still unknown, so the lookup is repeated on the next sound.
    /// </summary>
    private MeleeAudioSet _audioSet;
    private AudioClip[] _swingClips;
    private AudioClip[] _creatureClips;
    private bool _audioResolved;
    private bool _missingProfileLogged;
    /// <summary>
    /// Unscaled time before which further refusals from this driver are not logged; `LogRefusal`
    /// moves it one second ahead after each log.
    /// </summary>
    private float _nextRefusalLog;
    /// <summary>
    /// Read fresh from the weapon's config on every access, so a config change takes effect at the
    /// next swing. It is null when the weapon, its config or the swing profile is missing, and
    /// callers then skip the swing or fall back to defaults.
    /// </summary>
    private MeleeSwingProfile Profile
    {
        get
        {
            WeaponConfig config = _weapon != null ? _weapon.Config : null;
            MeleeSwingProfile profile = config != null ? config.MeleeSwing : null;
            if (profile == null && _weapon != null && !_missingProfileLogged)
            {
                // The warning fires once per driver, not once per swing attempt.
                _missingProfileLogged = true;
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXMelee] {_weapon.ConfigId} is a melee swing weapon without a swing profile; it cannot swing.");
            }
            return profile;
        }
    }

    /// <summary>
    /// Ignores a null weapon and any second call, so a driver is bound to one weapon and gets
    /// exactly two sources. Swing and hit sounds get separate sources so each can set its own pitch
    /// before playing.
    /// </summary>
    internal void Initialize(CyviMexBase weapon)
    {
        if (weapon == null || _weapon != null)
        {
            return;
        }
        _weapon = weapon;
        if (!Live.Contains(this))
        {
            Live.Add(this);
        }
        _audio = CreateSource(weapon.gameObject);
        _hitAudio = CreateSource(weapon.gameObject);
    }

    /// <summary>
    /// Builds a 3D source with linear falloff from 1 m to `AudioMaxDistance`. Looping and
    /// play-on-awake are off because sounds are only started through `PlayOneShot`.
    /// </summary>
    private static AudioSource CreateSource(GameObject host)
    {
        var audio = host.AddComponent<AudioSource>();
        audio.loop = false;
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.minDistance = 1f;
        audio.maxDistance = AudioMaxDistance;
        audio.rolloffMode = AudioRolloffMode.Linear;
        WeaponSoundRegistry.ApplyFoleyBusGroup(audio);
        return audio;
    }

    internal void OnEquipped()
    {
        // Equipping again must not cut a swing off.
        MeleeSwingRules.OwnerEquipped(_owner);
        // The sources exist only if `Initialize` ran; the foley bus group is reapplied on each
        // equip.
        if (_audio != null)
        {
            WeaponSoundRegistry.ApplyFoleyBusGroup(_audio);
        }
        if (_hitAudio != null)
        {
            WeaponSoundRegistry.ApplyFoleyBusGroup(_hitAudio);
        }
    }

    /// <summary>
    /// Only the server holds a pending hit, so other peers return without touching any state.
    /// </summary>
    internal void OnHolderLost(MeleeCancelReason reason)
    {
        if (_weapon == null || !IsServerAuthority())
        {
            return;
        }
        CancelPending(reason);
    }

    internal void OnDespawned()
    {
        // The server state is cleared without an authority check, then both sources are stopped so
        // no sound outlives the despawned weapon. Owner state is left as is.
        MeleeSwingRules.Cancel(_server, MeleeCancelReason.Despawn);
        if (_audio != null)
        {
            _audio.Stop();
        }
        if (_hitAudio != null)
        {
            _hitAudio.Stop();
        }
        Live.Remove(this);
    }

    /// <summary>
    /// Walks backwards so `RemoveAt` on a destroyed entry doesn't skip the next driver. Every
    /// reason cancels the server's pending hit. Only a round reset or ship leave also resets the
    /// owner state on every peer.
    /// </summary>
    internal static void CancelAll(MeleeCancelReason reason)
    {
        bool resetOwners = reason == MeleeCancelReason.RoundReset || reason == MeleeCancelReason.ShipLeave;
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            MeleeSwingDriver driver = Live[i];
            // Unity reports a destroyed driver as null; it is dropped from the registry here.
            if (driver == null)
            {
                Live.RemoveAt(i);
                continue;
            }
            // A driver whose weapon is gone stays listed but is skipped until its own removal
            // runs.
            if (driver._weapon == null)
            {
                continue;
            }
            if (driver.IsServerAuthority())
            {
                driver.CancelPending(reason);
            }
            if (resetOwners)
            {
                MeleeSwingRules.OwnerReset(driver._owner);
            }
        }
    }

    /// <summary>
    /// Covers drivers destroyed without going through `OnDespawned`.
    /// </summary>
    private void OnDestroy()
    {
        Live.Remove(this);
    }

    // Owner click, behind vanilla's ownership gate. The local swing plays at once; the server
    // re-checks the request before any damage is done.
    internal void LocalPress()
    {
        CyviMexBase weapon = _weapon;
        // Only the spawned owner copy of the weapon may start a swing.
        if (weapon == null || !weapon.IsSpawned || !weapon.IsOwner)
        {
            return;
        }
        PlayerControllerB holder = weapon.playerHeldBy;
        PlayerControllerB local = LocalPlayerLookup.Resolve();
        // The weapon must be held by this machine's own player, and that player must still pass
        // the weapon's holder check.
        if (holder == null || local == null || holder != local || !HolderValid(holder))
        {
            return;
        }
        MeleeSwingProfile profile = Profile;
        if (profile == null)
        {
            return;
        }
        // When the owner rules refuse a start, nothing plays and nothing is sent. On success they
        // supply the serial and clip variant that tag this swing in the animation triggers, the
        // audio picks and the request.
        if (!MeleeSwingRules.OwnerTryStart(_owner, profile, Time.time, out ushort serial, out byte variant))
        {
            return;
        }
        // Presentation runs inside its own try so an animation or audio failure still lets the
        // request go out.
        try
        {
            WeaponFirstPersonAnimation.PlayMeleeSwing(weapon, holder, MeleeSwingRules.ResolveTrigger(profile.FpSwingTrigger, profile.AlternateClips, variant));
            WeaponThirdPersonAnimation.PlayMeleeSwing(weapon, holder, MeleeSwingRules.ResolveTrigger(profile.TpSwingTrigger, profile.AlternateClips, variant));
            PlaySwingSound(serial);
        }
        catch (System.Exception e)
        {
            LogPresentationFailure(e);
        }
        // The aim sent is the owner's current camera pose; the server compares it with its own
        // copy of that pose.
        ResolveView(holder, out Vector3 eye, out Vector3 forward, out _);
        NetworkManager manager = NetworkManager.Singleton;
        // A host's local player skips the network hop and calls the server path with its own
        // client id, so the sender check matches.
        if (manager != null && manager.IsServer)
        {
            ServerOnRequest(holder.actualClientId, serial, variant, eye, forward);
            return;
        }
        MeleeSwingNet.SendSwing(weapon.NetworkObjectId, serial, variant, eye, forward);
    }

    /// <summary>Server accepts at the swing start. Refused requests are logged (rate-limited) and get
    /// no damaging sweep.</summary>
    internal void ServerOnRequest(ulong senderClientId, ushort serial, byte variant, Vector3 eye, Vector3 forward)
    {
        CyviMexBase weapon = _weapon;
        NetworkManager manager = NetworkManager.Singleton;
        // Runs only on the server for a spawned weapon; anything else drops the request without a
        // verdict.
        if (weapon == null || !weapon.IsSpawned || manager == null || !manager.IsServer)
        {
            return;
        }
        MeleeSwingProfile profile = Profile;
        if (profile == null)
        {
            return;
        }
        PlayerControllerB holder = weapon.playerHeldBy;
        // The request counts as the holder's only when it arrives from the client currently
        // holding the weapon.
        bool senderMatches = holder != null && holder.actualClientId == senderClientId;
        bool holderValid = HolderValid(holder);
        // With no holder, aim stays invalid, and the rules refuse the request.
        bool aimValid = false;
        if (holder != null)
        {
            // The requested aim is checked against the server's own copy of the holder's camera pose.
            ResolveView(holder, out Vector3 serverEye, out _, out _);
            aimValid = MeleeSwingRules.ValidateAim(ToRules(eye), ToRules(forward), ToRules(serverEye));
        }
        // This is the swing boundary; the hit time is derived from the profile after acceptance.
        float now = Time.time;
        MeleeSwingVerdict verdict = MeleeSwingRules.EvaluateRequest(_server, profile, now, senderMatches, holderValid, aimValid);
        if (verdict != MeleeSwingVerdict.Accepted)
        {
            // Refusals only log, at most once per second per driver. No pending hit is recorded,
            // so no damaging sweep follows.
            LogRefusal(verdict, senderClientId, serial);
            return;
        }
        MeleeSwingRules.Accept(_server, profile, now, serial, variant, holder.actualClientId);
        // The variant published is read back from `_server` after `Accept`, so peers get the
        // stored value rather than the raw request byte.
        byte acceptedVariant = _server.PendingVariant;
        // Server time at acceptance lets receivers drop swing states that arrive too late to
        // matter.
        float acceptedServerTime = manager.ServerTime.TimeAsFloat;
        // A host that isn't the holder plays the third-person swing itself. The holder already
        // played its own swing locally.
        if (holder != LocalPlayerLookup.Resolve())
        {
            PlayRemoteSwing(holder, profile, acceptedVariant, serial);
        }
        MeleeSwingNet.PublishSwingState(weapon.NetworkObjectId, holder.actualClientId, serial, acceptedVariant, acceptedServerTime);
    }

    // Server only: damage once the pending hit is due, vanilla-shaped —
    // HitEnemy or DamagePlayerFromOtherClientClientRpc.
    private void Update()
    {
        MeleeSwingServerState state = _server;
        // The cheap pending and due checks run before the authority check, so most frames return
        // at once.
        if (!state.HitPending || !MeleeSwingRules.IsHitDue(state, Time.time) || !IsServerAuthority())
        {
            return;
        }
        // The holder is checked again at hit time because it may have dropped, changed, died or
        // become invalid since the swing was accepted. Each case cancels with its own reason and
        // deals no damage.
        PlayerControllerB holder = _weapon.playerHeldBy;
        if (holder == null)
        {
            CancelPending(MeleeCancelReason.HolderInvalid);
            return;
        }
        if (holder.actualClientId != state.PendingHolderClientId)
        {
            CancelPending(MeleeCancelReason.HolderChanged);
            return;
        }
        if (holder.isPlayerDead)
        {
            CancelPending(MeleeCancelReason.Death);
            return;
        }
        if (!HolderValid(holder))
        {
            CancelPending(MeleeCancelReason.HolderInvalid);
            return;
        }
        MeleeSwingProfile profile = Profile;
        ushort hitSerial = state.PendingSerial;
        // `CompleteHit` runs in `finally`, so the pending hit is cleared even when the profile
        // vanished or the sweep threw, and `Update` never retries the same hit.
        try
        {
            if (profile != null)
            {
                ServerPerformSweep(holder, profile, hitSerial);
            }
        }
        finally
        {
            MeleeSwingRules.CompleteHit(state);
        }
    }

    // ---------------------------------------------------------------- sweep

    /// <summary>One spherecast along the holder's camera view. The candidates are collected, the
    /// rules pick at most one enemy and one player, and a swing that hits neither strikes the world.
    /// Runs on the server only.</summary>
    private void ServerPerformSweep(PlayerControllerB holder, MeleeSwingProfile profile, ushort serial)
    {
        // Uses the holder's view at hit time, not the aim from the request.
        ResolveView(holder, out Vector3 eye, out Vector3 forward, out Quaternion view);
        int hitCount = 0;
        try
        {
            // Casts a sphere of the profile's radius from the eye up to the profile's reach.
            // `QueryTriggerInteraction.Collide` makes trigger colliders report too.
            hitCount = Physics.SphereCastNonAlloc(eye, profile.RadiusMetres, forward, SweepHits,
                profile.ReachMetres, MeleeSwingRules.WorldMaskFists, QueryTriggerInteraction.Collide);
            hitCount = Mathf.Min(hitCount, SweepHits.Length);
            Candidates.Clear();
            StartOfRound round = StartOfRound.Instance;
            for (int i = 0; i < hitCount; i++)
            {
                // Each reported hit becomes at most one candidate per enemy or player; world
                // colliders are not candidates here.
                AddCandidate(SweepHits[i], holder, round, eye, forward, profile.RadiusMetres);
            }
            // Player targets are allowed only when the profile deals player damage.
            MeleeSelection selection = MeleeSwingRules.SelectTargets(Candidates, profile.PlayerDamage > 0);
            // An enemy and a player can both be struck by one swing. The world raycast runs only
            // when neither was struck.
            bool soundOccupied = false;
            if (selection.EnemyIndex >= 0)
            {
                ServerHitEnemy(selection.EnemyIndex, holder, profile, serial);
                soundOccupied = true;
            }
            if (selection.PlayerIndex >= 0)
            {
                ServerHitPlayer(selection.PlayerIndex, holder, eye, forward, profile, serial);
                soundOccupied = true;
            }
            if (!soundOccupied)
            {
                ServerHitWorld(holder, round, eye, forward, view, profile, serial);
            }
        }
        catch (System.Exception e)
        {
            // Failures are logged at most every 30 seconds under one key shared by all drivers.
            if (LogGate.Every("BetterArmory.Melee.sweep", 30.0))
            {
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXMelee] Hit sweep failed: {e}");
            }
        }
        finally
        {
            // Clears the object references left from this sweep so the shared buffers don't keep
            // colliders, enemies or players alive. The count is taken before `Candidates` is
            // cleared. Points and normals are plain values and are simply overwritten next time.
            if (hitCount > 0)
            {
                System.Array.Clear(SweepHits, 0, hitCount);
            }
            int count = Candidates.Count;
            if (count > 0)
            {
                System.Array.Clear(CandidateColliders, 0, count);
                System.Array.Clear(CandidateEnemies, 0, count);
                System.Array.Clear(CandidatePlayers, 0, count);
            }
            Candidates.Clear();
        }
    }

    private static void AddCandidate(RaycastHit hit, PlayerControllerB holder, StartOfRound round,
        Vector3 eye, Vector3 forward, float radius)
    {
        Collider collider = hit.collider;
        if (collider == null)
        {
            return;
        }
        // SphereCastNonAlloc can report the cast's initial-overlap sentinel. Its normal would point
        // opposite the camera even when no material was actually struck.
        bool initialOverlap = hit.distance <= 0f || hit.point == Vector3.zero;
        // Centre of the sphere one radius ahead of the eye, used to find a contact point on an
        // initial overlap. For example, eye (0, 1.5, 0), forward (0, 0, 1) and radius 0.5 give (0,
        // 1.5, 0.5).
        Vector3 sphereCenter = eye + forward * radius;
        // A missing, non-finite or zero-length normal falls back to facing the camera.
        Vector3 normal = initialOverlap || !IsUsableNormal(hit.normal)
            ? -forward
            : hit.normal.normalized;

        // An enemy is tried first. Otherwise the player controller is taken from the collider or a
        // parent, and a collider that is neither is ignored.
        EnemyAI enemy = FlamethrowerStreamDriver.ResolveEnemyFromCollider(collider);
        PlayerControllerB player = null;
        if (enemy == null)
        {
            player = collider.GetComponent<PlayerControllerB>();
            if (player == null)
            {
                player = collider.GetComponentInParent<PlayerControllerB>();
            }
            if (player == null)
            {
                return;
            }
        }

        MeleeCandidate candidate = new()
        {
            Distance = hit.distance,
        };
        Vector3 point;
        if (enemy != null)
        {
            // On an initial overlap the reported point isn't usable, so the nearest point on the
            // enemy collider to the sphere centre is used instead.
            point = initialOverlap ? FlamethrowerStreamDriver.ClosestPointOnCollider(collider, sphereCenter) : hit.point;
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            // Enemy hitboxes flagged to collide only when grounded are filtered out unless they
            // always allow hitting.
            bool groundedFiltered = detect != null && detect.onlyCollideWhenGrounded && !detect.alwaysAllowHitting;
            // With hangar doors closed, an enemy on the other side of the ship boundary from the
            // holder can't be hit.
            bool hangarWrongSide = round != null && round.hangarDoorsClosed && enemy.isInsidePlayerShip != holder.isInHangarShipRoom;
            candidate.Kind = MeleeHitKind.Enemy;
            candidate.TargetKey = enemy.GetInstanceID();
            candidate.Eligible = !enemy.isEnemyDead && !groundedFiltered && !hangarWrongSide
                && !IsBehindEye(eye, forward, point);
            // The occlusion raycast runs only for eligible candidates; the enemy itself is passed
            // in to the occlusion check.
            candidate.Occluded = candidate.Eligible
                && FlamethrowerStreamDriver.IsWorldOccluded(eye, point, enemy);
        }
        else
        {
            // A player's overlap point comes from its collider's bounding box, not the collider's
            // surface.
            point = initialOverlap
                ? collider.bounds.ClosestPoint(sphereCenter) : hit.point;
            candidate.Kind = MeleeHitKind.Player;
            candidate.TargetKey = player.GetInstanceID();
            // The holder's own collider is marked, and the holder is never tested for occlusion.
            candidate.IsHolder = player == holder;
            candidate.Eligible = player.isPlayerControlled && !player.isPlayerDead
                && player.inAnimationWithEnemy == null && !IsBehindEye(eye, forward, point);
            candidate.Occluded = candidate.Eligible && !candidate.IsHolder
                && FlamethrowerStreamDriver.IsWorldOccluded(eye, point, null);
        }

        // When the same target is already listed, the new hit replaces it only if `Supersedes`
        // prefers it; the index and slot are kept.
        int existing = FindCandidate(candidate.Kind, candidate.TargetKey);
        if (existing >= 0)
        {
            // The cast can repeat a target across child colliders. Keep its best candidate, not
            // the earliest child.
            if (!Supersedes(candidate, Candidates[existing]))
            {
                return;
            }
            Candidates[existing] = candidate;
            StoreCandidate(existing, collider, enemy, player, point, normal);
            return;
        }
        int index = Candidates.Count;
        // Beyond the array capacity new targets are dropped, though an already listed target can
        // still be replaced.
        if (index >= MaxSweepHits)
        {
            return;
        }
        Candidates.Add(candidate);
        StoreCandidate(index, collider, enemy, player, point, normal);
    }

    /// <summary>
    /// Linear search over at most `MaxSweepHits` entries by kind and instance id; returns -1 when
    /// not found.
    /// </summary>
    private static int FindCandidate(MeleeHitKind kind, int targetKey)
    {
        for (int i = 0; i < Candidates.Count; i++)
        {
            MeleeCandidate candidate = Candidates[i];
            if (candidate.Kind == kind && candidate.TargetKey == targetKey)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// An eligible, unoccluded hit beats one that is not; between equally valid hits the nearer
    /// wins, and a tie keeps the current one. For example, an occluded hit at 0.4 m loses to a
    /// clear one at 0.9 m.
    /// </summary>
    private static bool Supersedes(MeleeCandidate next, MeleeCandidate current)
    {
        bool nextValid = next.Eligible && !next.Occluded;
        bool currentValid = current.Eligible && !current.Occluded;
        if (nextValid != currentValid)
        {
            return nextValid;
        }
        return next.Distance < current.Distance;
    }

    /// <summary>
    /// Writes every parallel array slot, so a replaced candidate leaves no stale collider, enemy or
    /// player behind.
    /// </summary>
    private static void StoreCandidate(int index, Collider collider, EnemyAI enemy,
        PlayerControllerB player, Vector3 point, Vector3 normal)
    {
        CandidateColliders[index] = collider;
        CandidateEnemies[index] = enemy;
        CandidatePlayers[index] = player;
        CandidatePoints[index] = point;
        CandidateNormals[index] = normal;
    }

    private void ServerHitEnemy(int index, PlayerControllerB holder, MeleeSwingProfile profile, ushort serial)
    {
        EnemyAI enemy = CandidateEnemies[index];
        Collider collider = CandidateColliders[index];
        Vector3 point = CandidatePoints[index];
        Vector3 normal = CandidateNormals[index];
        if (enemy == null)
        {
            return;
        }

        NetworkObject no = enemy.NetworkObject;
        // Only an enemy with a spawned network object can be named in the published hit. An
        // unspawned one is still damaged and shown on the server, but peers receive no hit
        // message.
        bool published = no != null && no.IsSpawned;
        ulong netId = published ? no.NetworkObjectId : 0UL;
        // Damage comes from `ConsumeEnemyForce`, given the profile's `EnemyForce` and this
        // driver's server state.
        int damage = MeleeSwingRules.ConsumeEnemyForce(_server, profile.EnemyForce);

        // The server copy is hit directly, then the client RPC carries the same hit to the peers.
        enemy.HitEnemy(damage, holder, true, profile.HitId);
        PlayerControllerB localShim = LocalPlayerLookup.Resolve();
        if (localShim != null)
        {
            // The client RPC names the server's own local player as the hitter and is skipped when
            // that player can't be found.
            enemy.HitEnemyClientRpc(damage, (int)localShim.playerClientId, true, profile.HitId);
        }
        // The holder gets a melee hit confirmation carrying the damage dealt.
        HitConfirmNet.ServerConfirm(holder, HitConfirmKind.Melee, damage);
        BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXMelee] {_weapon.ConfigId} hit enemy={enemy.name} damage={damage} holder={holder.actualClientId}");

        // The server plays the impact itself, then publishes it for peers under the same serial.
        PlayHit(MeleeHitKind.Enemy, point, normal, -1, WeaponWorldImpactFamily.Default,
            WeaponWorldContactKind.Melee, Vector3.zero, collider, holder, serial);
        if (published)
        {
            MeleeSwingNet.PublishHit(_weapon.NetworkObjectId, serial, MeleeHitKind.Enemy, netId,
                point, normal, -1, WeaponWorldImpactFamily.Default, Vector3.zero);
        }
    }

    private void ServerHitPlayer(int index, PlayerControllerB holder, Vector3 eye, Vector3 forward, MeleeSwingProfile profile, ushort serial)
    {
        PlayerControllerB victim = CandidatePlayers[index];
        Vector3 point = CandidatePoints[index];
        Vector3 normal = CandidateNormals[index];
        if (victim == null)
        {
            return;
        }

        int damage = profile.PlayerDamage;
        // The push direction points from the eye to the victim, falling back to the aim when the
        // victim stands at the eye (squared length under 1e-8).
        Vector3 toVictim = victim.transform.position - eye;
        Vector3 force = toVictim.sqrMagnitude < 1e-8f ? forward : toVictim.normalized;
        // Damage is applied through the victim's client RPC. The last argument is the health left
        // after the hit, floored at zero: health 100 and damage 20 give 80, and health 10 and
        // damage 20 give 0.
        victim.DamagePlayerFromOtherClientClientRpc(damage, force, (int)holder.playerClientId, Mathf.Max(0, victim.health - damage));
        BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXMelee] {_weapon.ConfigId} hit player={victim.actualClientId} damage={damage} holder={holder.actualClientId}");

        PlayHit(MeleeHitKind.Player, point, normal, -1, WeaponWorldImpactFamily.Default,
            WeaponWorldContactKind.Melee, Vector3.zero, null, holder, serial);
        // Player hits are published with the victim's actual client id as the target id.
        MeleeSwingNet.PublishHit(_weapon.NetworkObjectId, serial, MeleeHitKind.Player,
            victim.actualClientId, point, normal, -1, WeaponWorldImpactFamily.Default, Vector3.zero);
    }

    private void ServerHitWorld(PlayerControllerB holder, StartOfRound round, Vector3 eye, Vector3 forward,
        Quaternion view, MeleeSwingProfile profile, ushort serial)
    {
        // The world mask comes from the round, so without one there is no world strike.
        if (round == null)
        {
            return;
        }
        // A thin ray along the same reach, ignoring triggers, finds the world surface; the sphere
        // sweep is not reused for this.
        if (!Physics.Raycast(eye, forward, out RaycastHit hit, profile.ReachMetres,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        Collider collider = hit.collider;
        // Colliders that aren't impact surfaces produce neither effect nor sound nor message.
        if (!WeaponImpactEffects.IsImpactSurface(collider))
        {
            return;
        }

        int surfaceIndex = WeaponSurfaceClassifier.ResolveSurfaceIndex(collider);
        byte family = (byte)WeaponImpactEffects.WorldFamilyFor(surfaceIndex, collider);
        // The surface index is converted to the wire form that is both played here and published.
        short wireSurface = MeleeSwingNet.WireSurface(surfaceIndex);
        Vector3 point = hit.point;
        Vector3 normal = IsUsableNormal(hit.normal) ? hit.normal.normalized : -forward;

        // The strike direction is the profile's local strike turned into the server's copy of the view.
        MeleeMarkRules.StrikeLocal(profile.WorldContactKind,
            out float strikeX, out float strikeY, out float strikeZ);
        // Rotating the profile's local strike vector by the view gives the world-space strike
        // direction used for the mark.
        Vector3 strike = view * new Vector3(strikeX, strikeY, strikeZ);
        MeleeHitKind kind = MeleeHitKind.World;
        // Sanitizing may rewrite fields in place or reject the hit. A rejected hit is neither
        // shown nor published, and an accepted one is shown on the server exactly as peers receive
        // it.
        if (!MeleeSwingNet.SanitizeHit(ref kind, ref point.x, ref point.y, ref point.z,
                ref normal.x, ref normal.y, ref normal.z, ref wireSurface, ref family,
                ref strike.x, ref strike.y, ref strike.z))
        {
            return;
        }

        // The server always passes true for the draw-kind flag.
        WeaponWorldContactKind visual = MeleeSwingRules.HitDrawKind(true, profile.WorldContactKind);
        PlayHit(MeleeHitKind.World, point, normal, wireSurface, (WeaponWorldImpactFamily)family,
            visual, strike, collider, holder, serial);
        MeleeSwingNet.PublishHit(_weapon.NetworkObjectId, serial, MeleeHitKind.World, 0UL,
            point, normal, wireSurface, (WeaponWorldImpactFamily)family, strike);
    }

    /// <summary>Remote presentation of a swing the server accepted. Stale swing states and the local
    /// holder's own swing are skipped.</summary>
    internal void OnSwingStateReceived(ulong holderClientId, ushort serial, byte variant, float acceptedServerTime)
    {
        CyviMexBase weapon = _weapon;
        NetworkManager manager = NetworkManager.Singleton;
        // The holding client already played this swing locally, so its own echo is ignored.
        if (weapon == null || manager == null || holderClientId == manager.LocalClientId)
        {
            return;
        }
        MeleeSwingProfile profile = Profile;
        if (profile == null)
        {
            return;
        }
        // A spoofed or ancient time must not make a future-finishing cosmetic eternal.
        if (!MeleeSwingRules.IsFreshSwingState(acceptedServerTime, manager.ServerTime.TimeAsFloat, profile.SwingClipSeconds))
        {
            return;
        }
        // Prefers the weapon's current holder when the id matches, else searches the
        // player-controlled scripts.
        PlayerControllerB holder = ResolvePlayer(weapon.playerHeldBy, holderClientId);
        if (holder == null || holder == LocalPlayerLookup.Resolve())
        {
            return;
        }
        // The variant from the message goes through `SanitizeVariant` against the profile's
        // alternate clips before a trigger is chosen.
        PlayRemoteSwing(holder, profile, MeleeSwingRules.SanitizeVariant(variant, profile.AlternateClips), serial);
    }

    // ---------------------------------------------------------------- presentation

    /// <summary>Impact presentation on every recipient. No gameplay effect.</summary>
    internal void OnHitReceived(MeleeHitKind kind, ulong targetId, Vector3 point, Vector3 normal,
        short surfaceIndex, WeaponWorldImpactFamily family, Vector3 strike, bool isV2, ushort serial)
    {
        if (_weapon == null)
        {
            return;
        }
        // Only enemy hits look up a collider, through the spawned network object and its first
        // `EnemyAICollisionDetect`. World and player hits play with a null collider.
        Collider visualTarget = null;
        if (kind == MeleeHitKind.Enemy)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null
                && manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject net)
                && net != null)
            {
                EnemyAICollisionDetect detect = net.GetComponentInChildren<EnemyAICollisionDetect>();
                visualTarget = detect != null ? detect.GetComponent<Collider>() : null;
            }
        }

        MeleeSwingProfile profile = Profile;
        // Without a profile, receivers draw the Melee contact kind.
        WeaponWorldContactKind visual = MeleeSwingRules.HitDrawKind(isV2, profile != null
            ? profile.WorldContactKind : WeaponWorldContactKind.Melee);
        // The holder may be null here; `PlayHit` then takes the elevator state from the weapon.
        PlayHit(kind, point, normal, surfaceIndex, family, visual, strike, visualTarget,
            _weapon.playerHeldBy, serial);
    }

    /// <summary>Remote holder presentation: the third-person swing and its sound only.</summary>
    private void PlayRemoteSwing(PlayerControllerB holder, MeleeSwingProfile profile, byte variant, ushort serial)
    {
        // Only the third-person animation plays, because a remote holder's first-person view isn't
        // shown on this machine.
        try
        {
            WeaponThirdPersonAnimation.PlayMeleeSwing(_weapon, holder, MeleeSwingRules.ResolveTrigger(
                profile.TpSwingTrigger, profile.AlternateClips, variant));
            PlaySwingSound(serial);
        }
        catch (System.Exception e)
        {
            LogPresentationFailure(e);
        }
    }

    private void PlayHit(MeleeHitKind kind, Vector3 point, Vector3 normal, int surfaceIndex,
        WeaponWorldImpactFamily family, WeaponWorldContactKind worldKind, Vector3 strikeDirection,
        Collider collider, PlayerControllerB holder, ushort serial)
    {
        try
        {
            // Enemies get an impact effect only when a collider is known, plus the creature sound.
            // Players get the sound only. World hits get the surface mark and a surface-based
            // sound.
            switch (kind)
            {
                case MeleeHitKind.Enemy:
                    if (collider != null)
                    {
                        WeaponHostingApi.PlayImpact(point, normal, collider, _weapon.ConfigId);
                    }
                    PlayHitSound(Profile, serial);
                    break;
                case MeleeHitKind.Player:
                    PlayHitSound(Profile, serial);
                    break;
                case MeleeHitKind.World:
                    WeaponImpactEffects.PlayMeleeWorldImpact(point, normal, collider, surfaceIndex,
                        family, worldKind, strikeDirection);
                    PlayWorldHitSound(Profile, serial, point, surfaceIndex, family);
                    break;
            }
        }
        catch (System.Exception e)
        {
            LogPresentationFailure(e);
        }

        // Noise for every kind, audible to enemies.
        StartOfRound round = StartOfRound.Instance;
        // The noise counts as inside the ship only when the holder, or the weapon when no holder
        // is given, is in the elevator and the hangar doors are closed.
        bool inElevator = holder != null ? holder.isInElevator : _weapon.isInElevator;
        RoundManager.Instance?.PlayAudibleNoise(point, MeleeSwingRules.NoiseRange, MeleeSwingRules.NoiseLoudness, 0,
            inElevator && round != null && round.hangarDoorsClosed, 0);
    }

    // ---------------------------------------------------------------- audio

    // Clips resolve lazily on the first sound; a weapon without its own clip falls back to the
    // vanilla shovel's.
    private void PlaySwingSound(ushort serial)
    {
        if (_audio == null)
        {
            return;
        }
        // Lazily fills `_audioSet` and `_swingClips` on first use.
        ResolveAudio();
        MeleeAudioSet set = _audioSet;
        AudioClip[] clips = _swingClips;
        AudioClip clip = null;
        float pitch = 1f;
        if (set != null && clips != null)
        {
            ulong weaponId = _weapon.NetworkObjectId;
            // The clip index and pitch are seeded by the weapon's network id, the swing serial and
            // the sound class. Every peer with the same values therefore picks the same clip, and
            // -1 means no pick.
            int index = MeleeImpactAudioRules.Take(weaponId, serial, MeleeAudioClass.Swing, clips.Length);
            if (index >= 0)
            {
                clip = clips[index];
            }
            if (clip != null)
            {
                pitch = MeleeImpactAudioRules.Pitch(weaponId, serial, MeleeAudioClass.Swing,
                    set.SwingPitchMin, set.SwingPitchMax);
            }
        }
        // With no clip of its own the shovel swing plays, with pitch left at 1.
        if (clip == null)
        {
            ResolveShovelClips();
            clip = _shovelSwingClip;
        }
        if (clip == null)
        {
            return;
        }
        _audio.pitch = pitch;
        _audio.PlayOneShot(clip);
    }

    /// <summary>
    /// Same pick-then-fallback path as the swing sound, using creature clips on the hit source.
    /// </summary>
    private void PlayHitSound(MeleeSwingProfile profile, ushort serial)
    {
        if (_hitAudio == null)
        {
            return;
        }
        ResolveAudio();
        ulong weaponId = _weapon.NetworkObjectId;
        MeleeAudioSet set = _audioSet;
        AudioClip[] clips = _creatureClips;
        AudioClip clip = null;
        float pitch = 1f;
        if (set != null && clips != null)
        {
            int index = MeleeImpactAudioRules.Take(weaponId, serial, MeleeAudioClass.Creature, clips.Length);
            if (index >= 0)
            {
                clip = clips[index];
            }
            if (clip != null)
            {
                pitch = MeleeImpactAudioRules.Pitch(weaponId, serial, MeleeAudioClass.Creature,
                    set.CreaturePitchMin, set.CreaturePitchMax);
            }
        }
        if (clip == null)
        {
            ResolveShovelClips();
            AudioClip[] shovel = _shovelHitClips;
            // The shovel fallback uses the same seeded pick over the shovel's hit clips, so peers
            // still agree on which clip plays.
            int vanilla = shovel != null
                ? MeleeImpactAudioRules.Take(weaponId, serial, MeleeAudioClass.Creature, shovel.Length) : -1;
            if (vanilla >= 0)
            {
                clip = shovel[vanilla];
            }
        }
        if (clip == null)
        {
            return;
        }
        _hitAudio.pitch = pitch;
        // Volume is the profile's hit volume clamped by `HitVolume`.
        _hitAudio.PlayOneShot(clip, HitVolume(profile));
    }

    private void PlayWorldHitSound(MeleeSwingProfile profile, ushort serial, Vector3 point,
        int surfaceIndex, WeaponWorldImpactFamily family)
    {
        // Looks up the weapon's audio set on every call rather than through `ResolveAudio`; with
        // no set, the generic surface-hit sound plays.
        MeleeAudioSet set = MeleeImpactAudioRules.For(_weapon.ConfigId);
        if (set == null)
        {
            WeaponImpactAudio.PlaySurfaceHit(surfaceIndex, point);
            return;
        }
        ulong weaponId = _weapon.NetworkObjectId;
        WeaponImpactSoundFamily material =
            WeaponImpactAudioModel.FamilyForSurfaceTag(WeaponSurfaceClassifier.SurfaceTag(surfaceIndex));
        // The played family is chosen from the audio set, the impact family and the material
        // derived from the surface tag. The variant and pitch come from the same weapon-id and
        // serial seed.
        WeaponImpactSoundFamily chosen = MeleeImpactAudioRules.WorldFamily(set, family, material);
        int variant = MeleeImpactAudioRules.WorldVariant(weaponId, serial, chosen);
        float pitch = MeleeImpactAudioRules.Pitch(weaponId, serial, MeleeAudioClass.World,
            set.WorldPitchMin, set.WorldPitchMax);
        WeaponImpactAudio.PlayMeleeWorldHit(chosen, variant, surfaceIndex, point,
            profile != null ? profile.HitAudioVolume : MeleeSwingRules.DefaultHitAudioVolume, pitch);
    }

    /// <summary>
    /// A null profile yields the default volume; otherwise the profile value is clamped to the
    /// rules' minimum and maximum.
    /// </summary>
    private static float HitVolume(MeleeSwingProfile profile)
    {
        if (profile == null)
        {
            return MeleeSwingRules.DefaultHitAudioVolume;
        }
        return Mathf.Clamp(profile.HitAudioVolume, MeleeSwingRules.MinHitAudioVolume, MeleeSwingRules.MaxHitAudioVolume);
    }

    private void ResolveAudio()
    {
        // Does nothing once resolved or before `Initialize`.
        if (_audioResolved || _weapon == null)
        {
            return;
        }
        MeleeAudioSet set = MeleeImpactAudioRules.For(_weapon.ConfigId);
        _audioSet = set;
        // A weapon with no audio set is marked resolved with null clip arrays, so every sound uses
        // the shovel fallback.
        if (set == null)
        {
            _audioResolved = true;
            return;
        }
        // Knife clips are looked up first because both clip lists may reference them.
        bool knifeReady = ResolveKnifeClips();
        bool complete = true;
        _swingClips = ResolveRefs(set.Swing, _swingClips, knifeReady, ref complete);
        _creatureClips = ResolveRefs(set.Creature, _creatureClips, knifeReady, ref complete);
        // Left unresolved while any knife-backed slot is still empty, so the next sound tries
        // again.
        _audioResolved = complete;
    }

    /// <summary>Null entries keep their index: the seeded rule picks positions.</summary>
    private static AudioClip[] ResolveRefs(MeleeClipRef[] refs, AudioClip[] clips, bool knifeReady,
        ref bool complete)
    {
        // The previous array is reused when its length still matches, but every slot is rewritten.
        // For example, three refs reuse a cached array of three.
        int wanted = refs != null ? refs.Length : 0;
        if (clips == null || clips.Length != wanted)
        {
            clips = new AudioClip[wanted];
        }
        for (int i = 0; i < wanted; i++)
        {
            MeleeClipRef r = refs[i];
            switch (r.Source)
            {
                case MeleeClipSource.Impact:
                    clips[i] = WeaponImpactAudioRuntimeAssets.ClipFor(r.Family, r.Variant);
                    break;
                case MeleeClipSource.VanillaClip:
                case MeleeClipSource.ModdedCatalog:
                {
                    if (!knifeReady)
                    {
                        // The knife is not known yet: leave the slot empty and ask again next time.
                        clips[i] = null;
                        complete = false;
                        break;
                    }
                    // `ModdedCatalog` refs search the knife hit pool, and `VanillaClip` refs
                    // search the knife swing pool.
                    AudioClip[] pool = r.Source == MeleeClipSource.ModdedCatalog
                        ? _knifeHitClips : _knifeSwingClips;
                    clips[i] = FindKnifeClip(pool, r.VanillaName);
                    break;
                }
                // Unrecognised sources leave an empty slot at that position.
                default:
                    clips[i] = null;
                    break;
            }
        }
        return clips;
    }

    /// <summary>Resolves a knife clip by the clip's NAME, not its array slot. A missing name is
    /// logged once and yields null, so the shovel's sound plays instead.</summary>
    private static AudioClip FindKnifeClip(AudioClip[] clips, string name)
    {
        // Exact ordinal match on the clip name; the first match in the pool wins.
        if (clips != null && name != null)
        {
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip != null && string.Equals(clip.name, name, System.StringComparison.Ordinal))
                {
                    return clip;
                }
            }
        }
        if (!_knifeClipNameMissingLogged)
        {
            _knifeClipNameMissingLogged = true;
            BetterArmory.Plugin.Log?.LogWarning(
                $"[ZENRIRIXMelee] The vanilla knife has no clip named '{name}'; that melee sound plays the shovel's.");
        }
        return null;
    }

    /// <summary>Finds the vanilla KnifeItem prefab in the item list and takes its swing/hit pools.
    /// The driver's own AudioSources play these.</summary>
    private static bool ResolveKnifeClips()
    {
        // Once a knife has been found, the cached pools are reused for the rest of the run.
        if (_knifeClipsResolved)
        {
            return true;
        }
        AllItemsList list = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        if (list != null && list.itemsList != null)
        {
            // Takes the first item in the list whose spawn prefab carries a `KnifeItem`.
            for (int i = 0; i < list.itemsList.Count; i++)
            {
                Item candidate = list.itemsList[i];
                KnifeItem knife = candidate != null && candidate.spawnPrefab != null
                    ? candidate.spawnPrefab.GetComponent<KnifeItem>() : null;
                if (knife == null)
                {
                    continue;
                }
                _knifeSwingClips = knife.swingSFX;
                _knifeHitClips = knife.hitSFX;
                _knifeClipsResolved = true;
                return true;
            }
        }
        if (!_knifeMissingLogged)
        {
            _knifeMissingLogged = true;
            BetterArmory.Plugin.Log?.LogWarning(
                "[ZENRIRIXMelee] No vanilla knife prefab in allItemsList; a melee sound that uses a knife "
                + "clip plays the shovel's. Retrying on the next sound.");
        }
        // Not cached: a later call retries the lookup.
        return false;
    }

    /// <summary>Finds the vanilla Shovel prefab in the item list and takes its swing/hit clips.
    /// The driver's own AudioSources play these. A failed lookup is logged once and retried on the
    /// next sound.</summary>
    private static void ResolveShovelClips()
    {
        // Same search as the knife lookup, for the first prefab with a `Shovel` component.
        if (_shovelClipsResolved)
        {
            return;
        }
        AllItemsList list = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        if (list != null && list.itemsList != null)
        {
            for (int i = 0; i < list.itemsList.Count; i++)
            {
                Item candidate = list.itemsList[i];
                Shovel shovel = candidate != null && candidate.spawnPrefab != null
                    ? candidate.spawnPrefab.GetComponent<Shovel>() : null;
                if (shovel == null)
                {
                    continue;
                }
                _shovelSwingClip = shovel.swing;
                _shovelHitClips = shovel.hitSFX;
                _shovelClipsResolved = true;
                return;
            }
        }
        // The warning is logged once, but the search runs again on every later call until a shovel
        // is found.
        if (_shovelMissingLogged)
        {
            return;
        }
        _shovelMissingLogged = true;
        BetterArmory.Plugin.Log?.LogWarning(
            "[ZENRIRIXMelee] No vanilla Shovel prefab in allItemsList; a melee weapon without its own "
            + "clips is silent. Retrying on the next swing.");
    }

    // ---------------------------------------------------------------- helpers

    private void CancelPending(MeleeCancelReason reason)
    {
        // The serial is read before `Cancel`, which may clear it. The debug line is written only
        // when `Cancel` reports that something was cancelled.
        ushort serial = _server.PendingSerial;
        if (MeleeSwingRules.Cancel(_server, reason))
        {
            BetterArmory.Plugin.Log?.LogDebug($"[ZENRIRIXMelee] {_weapon.ConfigId} swing {serial} cancelled: {reason}");
        }
    }

    private bool HolderValid(PlayerControllerB holder)
    {
        return CyviMexBase.IsValidHolder(_weapon, holder);
    }

    private bool IsServerAuthority()
    {
        return CyviMexBase.IsServerAuthority(_weapon);
    }

    /// <summary>The gameplay camera's world pose, or the player's body pose raised to head height
    /// when there is no camera.</summary>
    private static void ResolveView(PlayerControllerB player, out Vector3 eye, out Vector3 forward, out Quaternion rotation)
    {
        // A player with no gameplay camera falls back to the body transform, raised 1.5 m on the
        // world up axis.
        Camera camera = player.gameplayCamera;
        if (camera != null)
        {
            Transform t = camera.transform;
            eye = t.position;
            forward = t.forward;
            rotation = t.rotation;
            return;
        }
        Transform fallback = player.transform;
        eye = fallback.position + Vector3.up * 1.5f;
        forward = fallback.forward;
        rotation = fallback.rotation;
    }

    /// <summary>
    /// The search skips players not currently player-controlled; returns null when no match or no
    /// round exists.
    /// </summary>
    private static PlayerControllerB ResolvePlayer(PlayerControllerB heldBy, ulong actualClientId)
    {
        if (heldBy != null && heldBy.actualClientId == actualClientId)
        {
            return heldBy;
        }
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB candidate = players[i];
            if (candidate != null && candidate.isPlayerControlled && candidate.actualClientId == actualClientId)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// A point exactly beside the eye (dot product zero) is not treated as behind.
    /// </summary>
    private static bool IsBehindEye(Vector3 eye, Vector3 forward, Vector3 point)
    {
        return Vector3.Dot((point - eye), forward) < 0f;
    }

    /// <summary>
    /// Rejects NaN or infinite components and vectors with squared length at or below 1e-8.
    /// </summary>
    private static bool IsUsableNormal(Vector3 normal)
    {
        return MeleeSwingRules.IsFinite(normal.x) && MeleeSwingRules.IsFinite(normal.y)
            && MeleeSwingRules.IsFinite(normal.z) && normal.sqrMagnitude > 1e-8f;
    }

    private static MeleeVec3 ToRules(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Uses unscaled time so the one-per-second limit holds whatever the game's time scale.
    /// </summary>
    private void LogRefusal(MeleeSwingVerdict verdict, ulong senderClientId, ushort serial)
    {
        if (Time.unscaledTime < _nextRefusalLog)
        {
            return;
        }
        _nextRefusalLog = Time.unscaledTime + 1f;
        BetterArmory.Plugin.Log?.LogDebug(
            $"[ZENRIRIXMelee] {(_weapon != null ? _weapon.ConfigId : "?")} refused swing {serial} from {senderClientId}: {verdict}");
    }

    /// <summary>
    /// Only the exception message is logged, at most every 30 seconds under one key shared by all
    /// drivers.
    /// </summary>
    private static void LogPresentationFailure(System.Exception e)
    {
        if (LogGate.Every("BetterArmory.Melee.presentation", 30.0))
        {
            BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXMelee] Swing presentation failed safely: {e.Message}");
        }
    }
}
