/*
 * Runs the authoritative side of the chainsaw and the per-frame Update for every peer. Update
 * works out the equip and local-holder status, calls ServerUpdate on the host or ClientUpdate
 * elsewhere, then always sends a presentation frame to PresentationApply. On the host, a local
 * holder's rev input is applied directly and state advances through ChainsawRules. Damage and
 * world ticks sweep the cut axis for enemies, players and other hittables, contact records are
 * probed and released, lift is published, and state is broadcast on a change or a heartbeat.
 * Clients predict their own rev, send requests, bar pose and lift, and merge snapshots in
 * OnStateReceived. Every contact event is serialized, read back, published and presented locally
 * from the read-back copy.
 */
using System;
using System.Globalization;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// ChainsawDriver server-authority half. The host advances lease state, contact cadence, probes and releases.
internal sealed partial class ChainsawDriver
{
    internal void ServerOnRequest(ulong senderClientId, byte kind, bool on, ushort seq)
    {
        CyviMexBase w = _weapon;
        if (w == null || !w.IsSpawned)
            return;
        PlayerControllerB holder = w.playerHeldBy;
        bool fromHolder = holder != null && holder.actualClientId == senderClientId;
        bool valid = HolderValid(holder);
        ChainsawVerdict verdict;
        if (kind == RequestKindPull)
        {
            ChainsawTuning t = Tuning;
            verdict = ChainsawRules.ServerApplyPull(ref _state, fromHolder, valid, seq,
                t.PullDurationSeconds, t.PullFailChance, UnityEngine.Random.value, t.PullsToStart);
        }
        else
        {
            verdict = ChainsawRules.ServerApplyRev(ref _state, fromHolder, valid, on, seq);
        }
        // Every verdict except NotHolder marks state dirty, so a broadcast follows even when the
        // request was not applied.
        if (verdict != ChainsawVerdict.NotHolder)
            _stateDirty = true;
    }

    internal void ServerOnBarPose(ulong senderClientId, Vector3 barBase, Vector3 barTip, Vector3 eye, Vector3 forward)
    {
        CyviMexBase w = _weapon;
        if (w == null || !w.IsSpawned)
            return;
        PlayerControllerB holder = w.playerHeldBy;
        // Only the current valid holder's pose is stored. Eye visibility is judged on arrival, and
        // the receive time later decides staleness in JudgeOwnerBarPose.
        if (holder == null || holder.actualClientId != senderClientId || !HolderValid(holder))
            return;
        _hasBarPose = true;
        _barPoseBase = barBase;
        _barPoseTip = barTip;
        _barPoseEye = eye;
        _barPoseForward = forward;
        _barPoseEyeVisible = IsSentEyeVisible(holder, eye);
        _barPoseSender = senderClientId;
        _barPoseReceivedAt = Time.time;
    }

    // The sent eye must lie near the holder's camera and be visible from it.
    private static bool IsSentEyeVisible(PlayerControllerB holder, Vector3 sentEye)
    {
        Camera cam = holder.gameplayCamera;
        if (cam == null)
            return false;
        Vector3 eye = cam.transform.position;
        // 2.25 is 1.5 squared, so the sent eye must lie within 1.5 m of the holder's camera on the
        // host. A NaN component fails the negated comparison.
        const double nearbyDistanceSq = 2.25;
        double dx = (double)sentEye.x - eye.x;
        double dy = (double)sentEye.y - eye.y;
        double dz = (double)sentEye.z - eye.z;
        if (!(dx * dx + dy * dy + dz * dz <= nearbyDistanceSq))
            return false;
        return !FlamethrowerStreamDriver.IsWorldOccluded(eye, sentEye, null);
    }

    internal void ServerOnLift(ulong senderClientId, byte holderSlot, byte lift)
    {
        CyviMexBase w = _weapon;
        if (w == null || !w.IsSpawned)
            return;
        PlayerControllerB holder = w.playerHeldBy;
        if (holder == null || holder.actualClientId != senderClientId || !HolderValid(holder))
            return;
        // The holder slot in the message must match the byte for the sender's player.
        if (holderSlot != ChainsawContactWire.HolderByte(holder.playerClientId))
            return;
        _liftByte = lift;
    }

    internal void OnLiftReceived(byte holderSlot, byte lift)
    {
        CyviMexBase w = _weapon;
        if (w == null)
            return;
        PlayerControllerB holder = w.playerHeldBy;
        // Client side of the host's publish: it is ignored unless the slot names the current
        // holder, and ignored by the holder itself, which samples its own lift.
        if (!ChainsawContactWire.IsCurrentHolder(holderSlot, holder != null && w.isHeld, holder != null ? holder.playerClientId : 0))
            return;
        if (holder == LocalPlayerLookup.Resolve())
            return;
        _liftByte = lift;
    }

    // ------------------------------------------------------------------
    // Update
    // ------------------------------------------------------------------

    private void Update()
    {
        CyviMexBase w = _weapon;
        if (w == null || !w.IsSpawned)
            return;
        float now = Time.time;
        float dt = Time.deltaTime;
        PlayerControllerB holder = w.playerHeldBy;
        // Equipped means held, not pocketed, and the holder alive.
        bool equipped = holder != null && w.isHeld && !w.isPocketed && !holder.isPlayerDead;
        PlayerControllerB local = LocalPlayerLookup.Resolve();
        bool isLocalHolder = holder != null && local != null && holder == local;
        bool holderValid = HolderValid(holder);
        NetworkManager nm = NetworkManager.Singleton;
        bool server = nm != null && nm.IsServer;
        if (server)
            ServerUpdate(holder, holderValid, isLocalHolder, now, dt);
        else
            ClientUpdate(holder, holderValid, isLocalHolder, now, dt);
        // OwnerPending is set on a client holder when OwnerAcceptsServer does not accept the
        // host's ack for the local sequence. StateKnown is false on a client until its first
        // snapshot.
        PresentationApply(new ChainsawPresentationFrame
        {
            State = _state,
            Equipped = equipped,
            Holder = holder,
            IsLocalHolder = isLocalHolder,
            OwnerPending = !server && isLocalHolder && !ChainsawRules.OwnerAcceptsServer(_localSeq, _state.AckSeq, now - _predictedAt),
            StateKnown = server || _hasServerState,
            HostCutIntervalSeconds = ChainsawRules.ResolveHostCutInterval(server, Tuning.DamageTickInterval, _hostCutIntervalSeconds),
            BarBloody = ChainsawContactRules.IsBarBloodVisible(in _barBloodGate, _state.Bloody, now),
            Lift = _liftByte
        });
    }

    private void ServerUpdate(PlayerControllerB holder, bool holderValid, bool isLocalHolder, float now, float dt)
    {
        ChainsawEvents events = ChainsawEvents.None;
        if (!holderValid)
        {
            ChainsawCancelReason why = HolderLostReason(holder);
            // The cancel runs only when it would change the state, so a lasting invalid holder
            // does not mark state dirty every frame.
            if (ChainsawRules.CancelChanges(in _state, why))
            {
                events |= CancelState(why, true);
                ForgetBarPose();
                _stateDirty = true;
            }
        }
        // A host that holds the saw reads its own input here. Remote holders arrive through
        // ServerOnRequest.
        if (isLocalHolder && holderValid)
            HostRevInput(holder);
        events |= ChainsawRules.Advance(ref _state, dt, true);
        TrackRevDiagnostics();
        // Forced releases run before this frame's ticks and probes.
        ServerForceContactReleases(holder, holderValid);

        // Two timers: the damage gate drives the target sweep, and the world timer drives the
        // world probe. Either can fire alone, and ServerDamageTick is told which.
        bool tick = ChainsawRules.TryBeginDamageTick(ref _damageGate, now, _state.Revving);
        bool worldTick = ChainsawRules.TryConsumeWorldTick(ref _nextWorldTickTime, now, Tuning.DamageTickInterval, _state.Revving);
        if (tick || worldTick)
            ServerDamageTick(holder, isLocalHolder, now, tick, worldTick);
        if (ChainsawRules.TryConsumeContactProbe(ref _nextContactProbeAt, _contactRecords, now, _state.Revving))
            ServerProbeContacts(holder, isLocalHolder, now);

        ServerTrackLift(holder, holderValid, isLocalHolder, now);

        // A broadcast goes out on any cancel or advance event, on dirty state, or when the
        // heartbeat is due.
        if (events != ChainsawEvents.None || _stateDirty || now >= _nextHeartbeatAt)
            ServerBroadcast(now);
    }

    // Holder-local: a remote holder's intent arrives as a request instead.
    private void HostRevInput(PlayerControllerB holder)
    {
        bool up = ChainsawInput.IsRevHeld() && ChainsawInput.CanRevNow(holder);
        // Prediction runs on a copy only to detect a change and advance the sequence. The real
        // state changes through ServerApplyRev as the holder.
        ChainsawState s = _state;
        ushort seq = _localSeq;
        if (ChainsawRules.OwnerPredictRev(ref s, up, ref seq) == ChainsawEvents.None)
            return;
        _localSeq = seq;
        ChainsawRules.ServerApplyRev(ref _state, true, true, up, _localSeq);
        _stateDirty = true;
    }

    private void ClientUpdate(PlayerControllerB holder, bool holderValid, bool isLocalHolder, float now, float dt)
    {
        if (isLocalHolder)
        {
            // want is forced false for an invalid holder, so prediction stops the rev.
            bool want = holderValid && ChainsawInput.IsRevHeld() && ChainsawInput.CanRevNow(holder);
            ChainsawEvents changed = ChainsawRules.OwnerPredictRev(ref _state, want, ref _localSeq);
            if ((changed & (ChainsawEvents.RevStarted | ChainsawEvents.RevStopped)) != 0)
            {
                // On a rev start the bar pose is sent before the request.
                if ((changed & ChainsawEvents.RevStarted) != 0)
                    SendOwnerBarPose(holder, now);
                ChainsawNet.SendRequest(_weapon.NetworkObjectId, RequestKindRev, want, _localSeq);
                // Stamps the prediction time that OwnerAcceptsServer later measures from.
                _predictedAt = now;
            }
        }
        ChainsawRules.Advance(ref _state, dt, false);
        // Repeats the bar pose on the schedule set by NextBarPoseSendAt while the valid local
        // holder revs.
        if (ChainsawCutAxisRules.ShouldSendBarPose(false, isLocalHolder && holderValid, _state.Revving, now, _nextBarPoseSendAt))
            SendOwnerBarPose(holder, now);

        if (isLocalHolder)
            OwnerSendLift(holder, holderValid, now);
    }

    private void SendOwnerBarPose(PlayerControllerB holder, float now)
    {
        // The next send is rescheduled even when no camera or first-person bar is available.
        _nextBarPoseSendAt = ChainsawCutAxisRules.NextBarPoseSendAt(now);
        Camera cam = holder != null ? holder.gameplayCamera : null;
        if (cam == null)
            return;
        if (WeaponFirstPersonAnimation.TryGetFirstPersonChainsawBar(_weapon, out Vector3 barBase, out Vector3 barTip))
        {
            Transform camT = cam.transform;
            ChainsawNet.SendBarPose(_weapon.NetworkObjectId, barBase, barTip, camT.position, camT.forward);
        }
    }

    private void OwnerSendLift(PlayerControllerB holder, bool holderValid, float now)
    {
        // An invalid holder sends a lift of 0.
        _liftByte = holderValid ? SampleOwnerLift() : (byte)0;
        // An unchanged lift is refreshed too, so a dropped unreliable update does not strand the last value.
        bool refresh = _liftSent != 0 && now >= _liftSendHeartbeatAt && now >= _nextLiftSendAt;
        if (!refresh && !ChainsawRules.ShouldSendLift(_liftByte, _liftSent, now, _nextLiftSendAt))
            return;
        ChainsawNet.SendLift(_weapon.NetworkObjectId, ChainsawContactWire.HolderByte(holder.playerClientId), _liftByte);
        _liftSent = _liftByte;
        _nextLiftSendAt = now + LiftSendIntervalSeconds;
        _liftSendHeartbeatAt = now + LiftHeartbeatSeconds;
    }

    private byte SampleOwnerLift()
    {
        // Quantizes the first-person lift fraction, using 0 when none is available.
        return ChainsawRules.QuantizeLift(WeaponFirstPersonAnimation.TryGetChainsawLiftFraction(_weapon, out float fraction) ? fraction : 0f);
    }

    private void ServerTrackLift(PlayerControllerB holder, bool holderValid, bool isLocalHolder, float now)
    {
        // A remote holder's lift comes from ServerOnLift, a host holder samples its own, and an
        // invalid holder forces 0. The same rate limit and non-zero heartbeat apply as on the
        // owner side.
        if (!holderValid)
            _liftByte = 0;
        else if (isLocalHolder)
            _liftByte = SampleOwnerLift();
        if (!(_liftBroadcast != 0 && now >= _liftHeartbeatAt) && !ChainsawRules.ShouldSendLift(_liftByte, _liftBroadcast, now, _nextLiftBroadcastAt))
            return;
        PublishLift(holder, now);
    }

    private void PublishLift(PlayerControllerB holder, float now)
    {
        // With no holder the slot is NoHolderSlot, which OnLiftReceived should not match to any
        // holder.
        byte slot = holder != null ? ChainsawContactWire.HolderByte(holder.playerClientId) : NoHolderSlot;
        ChainsawNet.PublishLift(_weapon.NetworkObjectId, slot, _liftByte);
        _liftBroadcast = _liftByte;
        _nextLiftBroadcastAt = now + LiftSendIntervalSeconds;
        _liftHeartbeatAt = now + LiftHeartbeatSeconds;
    }

    internal void OnStateReceived(in ChainsawState snapshot, float hostCutIntervalSeconds)
    {
        // Any snapshot marks state as known and updates the host interval and the bar blood gate
        // before it is applied.
        _hasServerState = true;
        _hostCutIntervalSeconds = hostCutIntervalSeconds;
        ChainsawContactRules.NoteSnapshot(ref _barBloodGate, snapshot.Bloody);
        // Before a weapon is bound the snapshot replaces the state whole. Afterwards ApplySnapshot
        // merges it, given whether this peer holds the weapon and whether the owner accepts the
        // host's ack.
        if (_weapon == null)
        {
            _state = snapshot;
            _hasState = true;
            return;
        }
        bool local = IsLocalHolder();
        bool ownerAccepts = ChainsawRules.OwnerAcceptsServer(_localSeq, snapshot.AckSeq, Time.time - _predictedAt);
        ChainsawRules.ApplySnapshot(ref _state, in snapshot, local, ownerAccepts);
        _hasState = true;
    }

    private void ServerBroadcast(float now)
    {
        _stateDirty = false;
        // For example, while revving the next heartbeat is 0.2 s away, and when idle 1 s.
        _nextHeartbeatAt = now + (_state.Revving || _state.Pulling ? HeartbeatBusySeconds : HeartbeatIdleSeconds);
        ChainsawNet.PublishState(_weapon.NetworkObjectId, in _state, Tuning.DamageTickInterval);
    }

    private void TrackRevDiagnostics()
    {
        bool revving = _state.Revving;
        // Edge-triggered: a rev start zeroes the counters, and a rev stop logs them if at least
        // one world tick ran.
        if (revving == _diagRevving)
            return;
        _diagRevving = revving;
        if (revving)
        {
            _revTicks = 0;
            _revContacts = 0;
            _revNearest = float.PositiveInfinity;
            _revCuts = 0;
            _revAxisName = "none";
            _revCutStartDepth = 0f;
            _revCutEndDepth = 0f;
            return;
        }
        if (_revTicks > 0)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            string nearest = _revNearest < float.PositiveInfinity ? _revNearest.ToString("F2", c) : "none";
            BetterArmory.Plugin.Log?.LogInfo(
                $"[ZENRIRIXChainsaw] rev end ticks={_revTicks} contacts={_revContacts} nearest={nearest} axis={_revAxisName}" +
                $" | cut start={_revCutStartDepth.ToString("F2", c)} end={_revCutEndDepth.ToString("F2", c)} contacts={_revCuts.ToString(c)}");
        }
    }

    private void ServerDamageTick(PlayerControllerB holder, bool isLocalHolder, float now, bool probeDamage, bool worldTick)
    {
        if (holder == null)
            return;
        ChainsawTuning t = Tuning;
        // A non-positive configured radius is raised to 0.01 m.
        float radius = Mathf.Max(0.01f, t.BarCutRadiusMetres);
        // Every damage or world tick with a holder advances the contact tick stamp.
        _contactTick++;
        int hitCount = 0;
        bool swept = false;
        bool bodyBitten = false;
        CutAxis axis = default;
        try
        {
            ResolveCutAxis(holder, isLocalHolder, t.TipPadMetres, t.DamageTickInterval, now, out axis);
            swept = true;
            _revAxisName = axis.OwnerEye ? "owner-eye" : ChainsawCutAxisRules.LogName(axis.Source, axis.BodyView);
            _revCutStartDepth = DepthAlongView(in axis, axis.Start);
            _revCutEndDepth = DepthAlongView(in axis, axis.End);
            int enemyLayers = EnemiesLayerMask();
            int playerLayers = StartOfRound.Instance != null ? StartOfRound.Instance.playersMask : 0;
            if (probeDamage)
                hitCount = Physics.OverlapCapsuleNonAlloc(axis.Start, axis.End, radius, SweepColliders, enemyLayers | playerLayers | MapHazardsLayerMask(), QueryTriggerInteraction.Collide);
            TickEnemies.Clear();
            TickPlayers.Clear();
            _tickHittableCount = 0;
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = SweepColliders[i];
                // Each slot is cleared as it is read.
                SweepColliders[i] = null;
                if (col == null)
                    continue;
                int layer = 1 << col.gameObject.layer;
                if ((enemyLayers & layer) != 0)
                {
                    EnemyAI enemy = FlamethrowerStreamDriver.ResolveEnemyFromCollider(col);
                    if (enemy != null)
                    {
                        if (t.EnemyDamagePerTick > 0 && CutEnemy(col, enemy, holder, in axis, t.EnemyDamagePerTick, t.DamageTickInterval, now))
                        {
                            _revCuts++;
                            bodyBitten = true;
                        }
                        // An enemy-layer collider with a resolved enemy never falls through to
                        // TouchDamageable, whether or not the cut landed. An unresolved one does,
                        // and the same applies to players.
                        continue;
                    }
                }
                else if ((playerLayers & layer) != 0)
                {
                    PlayerControllerB player = ResolvePlayer(col);
                    if (player != null)
                    {
                        if (t.PlayerDamagePerTick > 0 && CutPlayer(col, player, holder, in axis, t.PlayerDamagePerTick, t.DamageTickInterval, now))
                        {
                            _revCuts++;
                            bodyBitten = true;
                        }
                        continue;
                    }
                }
                if (TouchDamageable(col, holder, in axis, t.DamageTickInterval, now))
                    bodyBitten = true;
            }
            // Contact timestamps are pruned only on ticks that swept targets.
            if (probeDamage)
                PruneContacts(now, t.DamageTickInterval);
        }
        catch (Exception e)
        {
            // An exception is reported to EndDamageTick as a bite.
            bodyBitten = true;
            if (LogGate.Every("BetterArmory.Chainsaw.tick", 30d))
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXChainsaw] Damage tick failed: {e}");
        }
        finally
        {
            if (hitCount > 0)
                Array.Clear(SweepColliders, 0, Mathf.Min(hitCount, SweepColliders.Length));
            TickEnemies.Clear();
            TickPlayers.Clear();
            _tickHittableCount = 0;
            if (probeDamage)
                ChainsawRules.EndDamageTick(ref _damageGate, now, t.DamageTickInterval, bodyBitten);
        }
        // The world probe runs after the sweep's cleanup, and only when the axis resolved.
        if (worldTick && swept)
            ServerWorldContact(holder, in axis, t.DamageTickInterval, now);
    }

    private bool CutEnemy(Collider collider, EnemyAI enemy, PlayerControllerB holder, in CutAxis axis, int damage,
        float interval, float now)
    {
        // Checks run in order: classification, contact ahead of the eye, and a clear line from the
        // eye. Only then is the enemy recorded for this tick, so a hidden collider does not block
        // another collider of the same enemy.
        bool dead = enemy.isEnemyDead;
        EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
        bool groundedOnlyHitbox = detect != null && detect.onlyCollideWhenGrounded && !detect.alwaysAllowHitting;
        bool alreadyHit = TickEnemies.Contains(enemy);
        if (ChainsawRules.ClassifyEnemy(true, dead, groundedOnlyHitbox, alreadyHit, false) != ChainsawVerdict.Applied)
            return false;
        Vector3 eye = axis.Eye;
        Vector3 contact = CutContact(collider, false, in axis, out Vector3 barPoint);
        if (!IsAheadOfEye(in axis, contact))
            return false;
        if (FlamethrowerStreamDriver.IsWorldOccluded(eye, contact, enemy))
            return false;
        TickEnemies.Add(enemy);
        ImpactMaterial material = ImpactMaterialCatalog.Resolve(enemy);
        bool bleeds = ImpactMaterialCatalog.Bleeds(material);
        if (ChainsawContactRules.MarkBloody(ref _state, bleeds))
            _stateDirty = true;
        // The first-contact test reads the previous time before it is overwritten with now.
        bool first = ChainsawRules.IsFirstContact(_contactTimes.TryGetValue(enemy, out float prev), prev, now, interval);
        _contactTimes[enemy] = now;
        // Damage is applied on the host with HitEnemy, and HitEnemyClientRpc is called too. The
        // local player's client id, or -1, is passed as the override.
        enemy.HitEnemy(damage, holder, first, ChainsawHitId);
        PlayerControllerB local = LocalPlayerLookup.Resolve();
        int clientOverride = local != null ? (int)local.playerClientId : -1;
        enemy.HitEnemyClientRpc(damage, clientOverride, first, ChainsawHitId);
        HitConfirmNet.ServerConfirm(holder, HitConfirmKind.Chainsaw, damage);
        NetworkObject netObj = enemy.NetworkObject;
        if (netObj != null && netObj.IsSpawned)
        {
            ChainsawContactEvent contact_ = NewContactEvent(ChainsawContactKind.Creature, holder, netObj.NetworkObjectId, contact,
                ContactNormal(contact, barPoint, eye), first);
            contact_.Material = (byte)material;
            Color tint = ImpactMaterialCatalog.BloodTint(material);
            contact_.TintRgba = ChainsawContactWire.PackTint(tint.r, tint.g, tint.b, tint.a);
            // Bone encoding writes the bone path into the event, and SetBoneLocalContact then
            // converts point and normal into that bone's space. The wire therefore carries
            // bone-local coordinates for creatures.
            Transform bone = EncodeCreatureBone(netObj.transform, enemy, collider, contact, ref contact_);
            SetBoneLocalContact(bone, ref contact_);

            if (RaiseContactEvent(in contact_))
                NoteContactOpen(ChainsawContactKind.Creature, contact_.TargetId, enemy.GetInstanceID(), contact_.HolderId, now);
        }
        return true;
    }

    private bool CutPlayer(Collider collider, PlayerControllerB player, PlayerControllerB holder, in CutAxis axis, int damage, float interval,
        float now)
    {
        bool isHolder = player == holder;
        bool controlled = player.isPlayerControlled;
        bool dead = player.isPlayerDead;
        bool inAnimation = player.inAnimationWithEnemy != null;
        bool alreadyHit = TickPlayers.Contains(player);
        if (ChainsawRules.ClassifyPlayer(true, isHolder, controlled, dead, inAnimation, alreadyHit, false) != ChainsawVerdict.Applied)
            return false;
        Vector3 eye = axis.Eye;
        Vector3 contact = CutContact(collider, true, in axis, out Vector3 barPoint);
        if (!IsAheadOfEye(in axis, contact))
            return false;
        if (FlamethrowerStreamDriver.IsWorldOccluded(eye, contact, null))
            return false;
        TickPlayers.Add(player);
        // Damage uses the direction from the eye to the victim, or the holder's forward when they
        // coincide. The remaining health passed along is clamped at 0.
        Vector3 dir = player.transform.position - eye;
        dir = dir.sqrMagnitude < 1e-8f ? holder.transform.forward : dir.normalized;
        player.DamagePlayerFromOtherClientClientRpc(damage, dir, (int)holder.playerClientId, Mathf.Max(0, player.health - damage));
        ulong victim = player.playerClientId;
        bool first = ChainsawRules.IsFirstContact(_playerContactTimes.TryGetValue(victim, out float prev), prev, now, interval);
        _playerContactTimes[victim] = now;
        ChainsawContactEvent contact_ = NewContactEvent(ChainsawContactKind.Player, holder, victim, contact,
            ContactNormal(contact, barPoint, eye), first);
        if (RaiseContactEvent(in contact_))
            NoteContactOpen(ChainsawContactKind.Player, victim, player.GetInstanceID(), contact_.HolderId, now);
        return true;
    }

    // Touches any other hittable owner the bar overlaps; enemies, players and the holder's own colliders are excluded.
    private bool TouchDamageable(Collider collider, PlayerControllerB holder, in CutAxis axis, float interval, float now)
    {
        // other means a hittable that is neither an enemy hitbox nor a player. The parent-enemy,
        // parent-player and own-collider checks are computed only in that case.
        IHittable hittable = collider.GetComponentInParent<IHittable>();
        Component comp = hittable as Component;
        bool hasHittable = comp != null;
        bool hittableIsEnemyHitbox = hittable is EnemyAICollisionDetect;
        bool hittableIsPlayer = hittable is PlayerControllerB;
        bool other = hasHittable && !hittableIsEnemyHitbox && !hittableIsPlayer;
        if (!ChainsawContactWire.IsDamageableCandidate(hasHittable, hittableIsEnemyHitbox, hittableIsPlayer, other && collider.GetComponentInParent<EnemyAI>() != null,
                other && collider.GetComponentInParent<PlayerControllerB>() != null, other && IsOwnCollider(collider, holder)))
            return false;
        int id = comp.GetInstanceID();
        // Linear dedupe by instance id. Once the array is full, further hittables in this tick are
        // skipped.
        for (int i = 0; i < _tickHittableCount; i++)
        {
            if (TickHittables[i] == id)
                return false;
        }
        if (_tickHittableCount >= TickHittables.Length)
            return false;

        Vector3 eye = axis.Eye;
        Vector3 contact = CutContact(collider, false, in axis, out Vector3 barPoint);
        if (!IsAheadOfEye(in axis, contact))
            return false;
        NetworkObject owner = comp.GetComponentInParent<NetworkObject>();
        // The occlusion ray ignores hits on the owner's own hierarchy.
        if (IsOccludedExcept(eye, contact, owner != null ? owner.transform : comp.transform))
            return false;
        TickHittables[_tickHittableCount++] = id;

        bool first = ChainsawRules.IsFirstContact(_hittableContactTimes.TryGetValue(id, out float prev), prev, now, interval);
        _hittableContactTimes[id] = now;
        WeaponWorldImpactFamily family = ClassifyWorldSurface(collider, StartOfRound.Instance, out int surfaceIndex, out string _, out bool _);
        // targetId is 0 when the owner has no spawned network object. The local instance id still
        // keys the contact record.
        ulong targetId = owner != null && owner.IsSpawned ? owner.NetworkObjectId : 0;
        ChainsawContactEvent event_ = NewContactEvent(ChainsawContactKind.Damageable, holder, targetId, contact,
            ContactNormal(contact, barPoint, eye), first);
        event_.SurfaceIndex = ToWireSurface(surfaceIndex);
        event_.Family = (byte)family;
        if (RaiseContactEvent(in event_))
            NoteContactOpen(ChainsawContactKind.Damageable, targetId, id, event_.HolderId, now);
        return true;
    }

    private static PlayerControllerB ResolvePlayer(Collider collider)
    {
        PlayerControllerB player = collider.GetComponent<PlayerControllerB>();
        return player != null ? player : collider.GetComponentInParent<PlayerControllerB>();
    }

    private static bool IsOccludedExcept(Vector3 eye, Vector3 contact, Transform body)
    {
        // Contacts within 0.05 m of the eye are never occluded. The ray stops 0.05 m short of the
        // contact, and a hit on body or its children does not count.
        Vector3 delta = contact - eye;
        float distance = delta.magnitude;
        if (distance <= _fxMinPullDuration)
            return false;
        StartOfRound round = StartOfRound.Instance;
        int mask = round != null ? round.collidersAndRoomMaskAndDefault : -5;
        return Physics.Raycast(eye, delta / distance, out RaycastHit hit, distance - _fxMinPullDuration, mask, QueryTriggerInteraction.Ignore) &&
               hit.transform != body && !hit.transform.IsChildOf(body);
    }

    private static Vector3 ContactNormal(Vector3 contact, Vector3 axisPoint, Vector3 eye)
    {
        // The normal points from the contact toward the bar point, else toward the eye when they
        // coincide, else up.
        Vector3 n = axisPoint - contact;
        if (n.sqrMagnitude < 1e-8f)
            n = eye - contact;
        return n.sqrMagnitude >= 1e-8f ? n.normalized : Vector3.up;
    }

    /// <summary>
    /// Indices that are negative or do not fit in a short go on the wire as -1.
    /// </summary>
    private static short ToWireSurface(int surfaceIndex) =>
        surfaceIndex < 0 || surfaceIndex > short.MaxValue ? (short)-1 : (short)surfaceIndex;

    private ChainsawContactEvent NewContactEvent(ChainsawContactKind kind, PlayerControllerB holder, ulong targetId,
        Vector3 point, Vector3 normal, bool newContact)
    {
        return new ChainsawContactEvent
        {
            WeaponId = _weapon.NetworkObjectId,
            Tick = _contactTick,
            HolderId = ChainsawContactWire.HolderByte(holder.playerClientId),
            Kind = kind,
            TargetId = targetId,
            PointX = point.x,
            PointY = point.y,
            PointZ = point.z,
            NormalX = normal.x,
            NormalY = normal.y,
            NormalZ = normal.z,
            SurfaceIndex = -1,
            Family = 0,
            Flags = newContact ? ContactFlagNew : (byte)0,
        };
    }

    private bool RaiseContactEvent(in ChainsawContactEvent contact)
    {
        // Returns false when Write produces no bytes or TryRead rejects them for the current
        // footstep surface count. Callers open contact records only on true. The read-back copy,
        // not the input, is presented locally.
        int length = ChainsawContactWire.Write(ContactEventBuffer, in contact);
        StartOfRound round = StartOfRound.Instance;
        int surfaceCount = round != null && round.footstepSurfaces != null ? round.footstepSurfaces.Length : 0;
        if (length == 0 || !ChainsawContactWire.TryRead(ContactEventBuffer, length, surfaceCount, out ChainsawContactEvent wire))
            return false;

        ChainsawNet.PublishContactEvent(ContactEventBuffer, length);
        PresentContactEvent(in wire, true);
        return true;
    }

    private void NoteContactOpen(ChainsawContactKind kind, ulong targetId, int localId, byte holderId, float now)
    {
        // When NoteContactRecord hands back an open record, a release is published for it.
        ChainsawRules.NoteContactRecord(_contactRecords, kind, targetId, localId, holderId, now, out ChainsawContactRecord record);
        if (record.Open)
            PublishContactRelease(in record);
    }

    private void PublishContactRelease(in ChainsawContactRecord contactRecord)
    {
        try
        {
            // Release failures are caught and logged through a 30-second log gate.
            ChainsawContactEvent release = ChainsawContactWire.ReleaseEvent(_weapon.NetworkObjectId, _contactTick,
                contactRecord.HolderId, contactRecord.Kind, contactRecord.TargetId);
            RaiseContactEvent(in release);
        }
        catch (Exception e)
        {
            if (LogGate.Every("BetterArmory.Chainsaw.contactRelease", 30d))
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXChainsaw] Contact release failed: {e}");
        }
    }

    private void ServerForceContactReleases(PlayerControllerB holder, bool holderValid)
    {
        byte slot = holderValid ? ChainsawContactWire.HolderByte(holder.playerClientId) : NoHolderSlot;
        bool revving = _state.Revving;
        for (int i = 0; i < _contactRecords.Length; i++)
        {
            // Each record that ShouldForceContactRelease flags is closed first, then its release
            // is published.
            if (!ChainsawRules.ShouldForceContactRelease(in _contactRecords[i], revving, slot))
                continue;
            ChainsawRules.CloseContactRecord(ref _contactRecords[i]);
            PublishContactRelease(in _contactRecords[i]);
        }
    }

    // Slot 0 is the world contact; the remaining slots hold creature, player and damageable contacts.
    private void ServerProbeContacts(PlayerControllerB holder, bool isLocalHolder, float now)
    {
        // Present flags start false. A slot whose probe is skipped or fails stays false, and
        // NoteContactProbe decides whether that absence releases it.
        Array.Clear(ContactProbePresent, 0, ContactProbePresent.Length);
        bool worldOpen = _contactRecords[0].Open;
        bool targetsOpen = false;
        for (int i = 1; i < _contactRecords.Length; i++)
            targetsOpen |= _contactRecords[i].Open;
        ChainsawTuning t = Tuning;
        CutAxis axis = default;
        bool haveAxis = false;
        if (holder != null)
        {
            try
            {
                ResolveCutAxis(holder, isLocalHolder, t.TipPadMetres, t.DamageTickInterval, now, out axis);
                haveAxis = true;
            }
            catch (Exception e)
            {
                LogContactProbeFailure(e);
            }
        }
        StartOfRound round = StartOfRound.Instance;
        if (haveAxis && worldOpen && round != null)
        {
            try
            {
                // The world slot reuses the full FindWorldContact search.
                ContactProbePresent[0] = FindWorldContact(holder, round, in axis, out Collider _, out Vector3 _, out Vector3 _, out float _);
            }
            catch (Exception e)
            {
                ContactProbePresent[0] = false;
                LogContactProbeFailure(e);
            }
        }
        if (haveAxis && targetsOpen)
        {
            try
            {
                ProbeContactTargets(in axis, Mathf.Max(0.01f, t.BarCutRadiusMetres));
            }
            catch (Exception e)
            {
                for (int i = 1; i < ContactProbePresent.Length; i++)
                    ContactProbePresent[i] = false;
                LogContactProbeFailure(e);
            }
        }
        for (int i = 0; i < _contactRecords.Length; i++)
        {
            if (ChainsawRules.NoteContactProbe(ref _contactRecords[i], ContactProbePresent[i], now))
                PublishContactRelease(in _contactRecords[i]);
        }
    }

    private static void LogContactProbeFailure(Exception e)
    {
        if (LogGate.Every("BetterArmory.Chainsaw.contactProbe", 30d))
            BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXChainsaw] Contact probe failed: {e}");
    }

    private void ProbeContactTargets(in CutAxis axis, float radius)
    {
        // A lighter form of the damage sweep that deals no damage. It only marks open records
        // whose kind and instance id are still overlapped by a live spawned enemy, a living player
        // or a hittable. Hittables are looked up only when a damageable record is open.
        bool damageableOpen = false;
        for (int i = 1; i < _contactRecords.Length; i++)
            damageableOpen |= _contactRecords[i].Open && _contactRecords[i].Kind == ChainsawContactKind.Damageable;
        int enemyLayers = EnemiesLayerMask();
        int playerLayers = StartOfRound.Instance != null ? StartOfRound.Instance.playersMask : 0;
        int count = 0;
        try
        {
            count = Physics.OverlapCapsuleNonAlloc(axis.Start, axis.End, radius, SweepColliders, enemyLayers | playerLayers | MapHazardsLayerMask(), QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider col = SweepColliders[i];
                if (col == null)
                    continue;
                int layer = 1 << col.gameObject.layer;
                if ((enemyLayers & layer) != 0)
                {
                    EnemyAI enemy = FlamethrowerStreamDriver.ResolveEnemyFromCollider(col);
                    if (enemy != null)
                    {
                        NetworkObject net = enemy.NetworkObject;
                        if (!enemy.isEnemyDead && net != null && net.IsSpawned)
                            MarkContactPresent(ChainsawContactKind.Creature, enemy.GetInstanceID());
                        continue;
                    }
                }
                else if ((playerLayers & layer) != 0)
                {
                    PlayerControllerB player = ResolvePlayer(col);
                    if (player != null)
                    {
                        if (!player.isPlayerDead)
                            MarkContactPresent(ChainsawContactKind.Player, player.GetInstanceID());
                        continue;
                    }
                }
                if (damageableOpen)
                {
                    Component hittable = col.GetComponentInParent<IHittable>() as Component;
                    if (hittable != null)
                        MarkContactPresent(ChainsawContactKind.Damageable, hittable.GetInstanceID());
                }
            }
        }
        finally
        {
            if (count > 0)
                Array.Clear(SweepColliders, 0, Mathf.Min(count, SweepColliders.Length));
        }
    }

    private void MarkContactPresent(ChainsawContactKind kind, int localId)
    {
        // Starts at 1 because slot 0 belongs to the world contact.
        for (int i = 1; i < _contactRecords.Length; i++)
        {
            if (_contactRecords[i].Open && _contactRecords[i].Kind == kind && _contactRecords[i].LocalId == localId)
                ContactProbePresent[i] = true;
        }
    }

    // Encodes the path from the creature root to the bone nearest the cut; returns the deepest bone the wire could carry.
    private static Transform EncodeCreatureBone(Transform root, EnemyAI enemy, Collider collider, Vector3 point, ref ChainsawContactEvent contact)
    {
        // Uses the nearest skinned bone to the cut, or the hit collider when the enemy has none.
        Transform bone = NearestBone(root, enemy, point);
        if (bone == null)
            bone = collider.transform;
        int depth = 0;
        Transform walk = bone;
        while (walk != null && walk != root)
        {
            depth++;
            walk = walk.parent;
        }
        // A bone outside the root's hierarchy falls back to the root with depth 0.
        if (walk == null)
        {
            depth = 0;
            bone = root;
        }
        walk = bone;
        // Sibling indices are written root-first. Levels past the scratch length are skipped.
        for (int level = depth - 1; level >= 0; level--)
        {
            if (level < BonePathScratch.Length)
                BonePathScratch[level] = walk.GetSiblingIndex();
            walk = walk.parent;
        }
        int encoded = ChainsawContactWire.EncodeBonePath(BonePathScratch, Mathf.Min(depth, BonePathScratch.Length), ref contact);
        // Climbs back up by the levels the wire could not carry. For example, depth 5 with 3
        // encoded climbs 2 parents, so the returned bone is the one the receiver's path reaches.
        for (int level = depth; level > encoded; level--)
            bone = bone.parent;
        return bone;
    }

    private static void SetBoneLocalContact(Transform bone, ref ChainsawContactEvent contact)
    {
        Vector3 local = bone.InverseTransformPoint(new Vector3(contact.PointX, contact.PointY, contact.PointZ));
        Vector3 localNormal = bone.InverseTransformDirection(new Vector3(contact.NormalX, contact.NormalY, contact.NormalZ)).normalized;
        contact.PointX = local.x;
        contact.PointY = local.y;
        contact.PointZ = local.z;
        contact.NormalX = localNormal.x;
        contact.NormalY = localNormal.y;
        contact.NormalZ = localNormal.z;
    }

    private static Transform NearestBone(Transform root, EnemyAI enemy, Vector3 point)
    {
        // Squared distance to each cached bone. Destroyed bones are skipped, and null is returned
        // when none remain.
        int id = enemy.GetInstanceID();
        if (!BoneCache.TryGetValue(id, out Transform[] bones))
        {
            if (BoneCache.Count >= MaxBoneCacheEntries)
                BoneCache.Clear();
            bones = CollectBones(root);
            BoneCache[id] = bones;
        }
        Transform best = null;
        float bestSq = float.PositiveInfinity;
        for (int i = 0; i < bones.Length; i++)
        {
            Transform bone = bones[i];
            if (bone == null)
                continue;
            float sq = (bone.position - point).sqrMagnitude;
            if (sq < bestSq)
            {
                bestSq = sq;
                best = bone;
            }
        }
        return best;
    }

    private static Transform[] CollectBones(Transform root)
    {
        // Collects the distinct bones of all skinned meshes under the root, including inactive
        // ones, limited to the root's hierarchy.
        BoneScratch.Clear();
        foreach (SkinnedMeshRenderer skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Transform[] bones = skin.bones;
            if (bones == null)
                continue;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone != null && bone.IsChildOf(root) && !BoneScratch.Contains(bone))
                    BoneScratch.Add(bone);
            }
        }
        Transform[] result = BoneScratch.ToArray();
        BoneScratch.Clear();
        return result;
    }

    private static Vector3 CutContact(Collider collider, bool playerBody, in CutAxis axis, out Vector3 axisPoint)
    {
        // The first-touch solve gives the bar point and the surface point directly. Otherwise the
        // search starts from the bounds centre and alternates closest points between segment and
        // collider two more times.
        if (TryFirstTouch(collider, playerBody, axis.Start, axis.End, out axisPoint, out Vector3 contact))
            return contact;
        axisPoint = ClosestPointOnSegment(axis.Start, axis.End, collider.bounds.center);
        Vector3 surface = ClosestPointOnCandidate(collider, playerBody, axisPoint);
        for (int i = 0; i < BarContactRefinements; i++)
        {
            axisPoint = ClosestPointOnSegment(axis.Start, axis.End, surface);
            surface = ClosestPointOnCandidate(collider, playerBody, axisPoint);
        }
        return surface;
    }

    private static bool IsAheadOfEye(in CutAxis axis, Vector3 point) => ChainsawRules.IsAheadOfEye(
        axis.Eye.x, axis.Eye.y, axis.Eye.z, axis.Forward.x, axis.Forward.y, axis.Forward.z, point.x, point.y, point.z);

    // Player bodies and concave meshes use their bounds; convex shapes use their own closest point.
    private static bool TryFirstTouch(Collider collider, bool playerBody, Vector3 a, Vector3 b, out Vector3 barPoint, out Vector3 contact)
    {
        ChainsawConvexGap gap;
        bool useBounds = playerBody || (collider is MeshCollider mesh && !mesh.convex);
        if (useBounds)
        {
            BoundsShape shape = new BoundsShape { Bounds = collider.bounds };
            gap = ChainsawRules.ConvexBarFirstTouch(ref shape, a.x, a.y, a.z, b.x, b.y, b.z);
        }
        else if (ClosestPointWorks(collider))
        {
            ColliderShape shape = new ColliderShape { Collider = collider };
            gap = ChainsawRules.ConvexBarFirstTouch(ref shape, a.x, a.y, a.z, b.x, b.y, b.z);
        }
        else
        {
            barPoint = Vector3.zero;
            contact = Vector3.zero;
            return false;
        }
        barPoint = new Vector3(gap.BarX, gap.BarY, gap.BarZ);
        contact = new Vector3(gap.SurfaceX, gap.SurfaceY, gap.SurfaceZ);
        // Succeeds only when the gap is finite.
        return gap.Gap < float.PositiveInfinity;
    }

    private static Vector3 ClosestPointOnCandidate(Collider collider, bool playerBody, Vector3 point)
    {
        // Player bodies use their bounds box. Other colliders go through
        // FlamethrowerStreamDriver.ClosestPointOnCollider.
        return playerBody ? collider.bounds.ClosestPoint(point) : FlamethrowerStreamDriver.ClosestPointOnCollider(collider, point);
    }

    internal void PresentContactEvent(in ChainsawContactEvent contact, bool fromHost)
    {
        CyviMexBase w = _weapon;
        PlayerControllerB holder = w != null ? w.playerHeldBy : null;
        // Used for both host-raised and received events. Releases are handled whatever the holder,
        // and other events are dropped unless their holder byte matches the current holder.
        if (ChainsawContactWire.IsRelease(contact.Flags))
        {
            PresentContactRelease(in contact);
            return;
        }
        if (!ChainsawContactWire.IsCurrentHolder(contact.HolderId, holder != null && w.isHeld, holder != null ? holder.playerClientId : 0))
            return;
        if (contact.Kind == ChainsawContactKind.Creature || contact.Kind == ChainsawContactKind.Player || contact.Kind == ChainsawContactKind.Damageable)
            PresentationContactPose(in contact, fromHost);
        bool newContact = (contact.Flags & ContactFlagNew) != 0;
        // Creature events log inside PresentCreatureEvent, after resolving, so the log can include
        // the world point.
        if (contact.Kind == ChainsawContactKind.Creature)
        {
            PresentCreatureEvent(in contact, fromHost, newContact);
            return;
        }
        if (newContact)
            LogContactEvent(in contact, fromHost, false, Vector3.zero);
        if (contact.Kind == ChainsawContactKind.World)
        {
            PresentWorldEvent(in contact);
            return;
        }
        if (contact.Kind == ChainsawContactKind.Player)
        {
            PresentationPlayerContact(contact.TargetId,
                new Vector3(contact.PointX, contact.PointY, contact.PointZ),
                new Vector3(contact.NormalX, contact.NormalY, contact.NormalZ));
        }
    }

    private void PresentCreatureEvent(in ChainsawContactEvent contact, bool fromHost, bool newContact)
    {
        bool resolved = TryResolveCreatureTarget(in contact, out EnemyAI enemy, out Transform bone, out Collider collider,
            out Vector3 point, out Vector3 normal);
        if (newContact)
            LogContactEvent(in contact, fromHost, resolved, point);
        if (!resolved)
            return;
        ImpactMaterial material = ImpactMaterialCatalog.FromWire(contact.Material);
        if (newContact)
            LogCreatureContact(fromHost ? "host" : "client", enemy, material);
        ChainsawContactWire.UnpackTint(contact.TintRgba, out float r, out float g, out float b, out float a);
        PresentationContact();
        PresentationCreatureContact(enemy, collider, bone, new Vector3(contact.PointX, contact.PointY, contact.PointZ),
            point, normal, material, new Color(r, g, b, a),
            ChainsawRules.ResolveHostCutInterval(fromHost, Tuning.DamageTickInterval, _hostCutIntervalSeconds));
    }

    private void PresentWorldEvent(in ChainsawContactEvent contact)
    {
        PresentationWorldContact((WeaponWorldImpactFamily)contact.Family, contact.SurfaceIndex,
            new Vector3(contact.PointX, contact.PointY, contact.PointZ),
            new Vector3(contact.NormalX, contact.NormalY, contact.NormalZ),
            new Vector3(contact.StrikeX, contact.StrikeY, contact.StrikeZ),
            ChainsawRules.WorldContactDrawKind(contact.Flags));
        PresentationContact();
    }

    internal static bool TryResolveCreatureTarget(in ChainsawContactEvent contact, out EnemyAI enemy, out Transform bone,
        out Collider collider, out Vector3 point, out Vector3 normal)
    {
        enemy = null;
        bone = null;
        collider = null;
        point = Vector3.zero;
        normal = Vector3.up;
        NetworkManager nm = NetworkManager.Singleton;
        // Fails when the target is not a spawned network object or has no EnemyAI on it or its
        // children.
        if (nm == null || nm.SpawnManager == null ||
            !nm.SpawnManager.SpawnedObjects.TryGetValue(contact.TargetId, out NetworkObject netObj) || netObj == null)
            return false;
        enemy = netObj.GetComponent<EnemyAI>();
        if (enemy == null)
            enemy = netObj.GetComponentInChildren<EnemyAI>();
        if (enemy == null)
            return false;
        bone = netObj.transform;
        ChainsawContactEvent path = contact;
        // Walks the encoded sibling path from the network object. An index past a child count
        // fails the whole resolve, giving false instead of a wrong bone.
        for (int i = 0; i < contact.BoneDepth; i++)
        {
            int child = path.GetBone(i);
            if (child >= bone.childCount)
                return false;
            bone = bone.GetChild(child);
        }
        point = bone.TransformPoint(new Vector3(contact.PointX, contact.PointY, contact.PointZ));
        normal = bone.TransformDirection(new Vector3(contact.NormalX, contact.NormalY, contact.NormalZ)).normalized;
        collider = bone.GetComponent<Collider>();
        // A bone collider is kept only if it sits under an EnemyAICollisionDetect. Otherwise the
        // first hitbox's collider is used, then any collider under the object.
        if (collider != null && collider.GetComponentInParent<EnemyAICollisionDetect>() == null)
            collider = null;
        if (collider == null)
        {
            EnemyAICollisionDetect detect = netObj.GetComponentInChildren<EnemyAICollisionDetect>();
            if (detect != null)
                collider = detect.GetComponent<Collider>();
        }
        if (collider == null)
            collider = netObj.GetComponentInChildren<Collider>();
        return true;
    }

    private static void LogContactEvent(in ChainsawContactEvent contact, bool fromHost, bool resolved, Vector3 world)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // The world-point text is added only for creature events.
        string worldText = contact.Kind != ChainsawContactKind.Creature
            ? string.Empty
            : !resolved
                ? " world=none"
                : " world=(" + world.x.ToString("F3", c) + ", " + world.y.ToString("F3", c) + ", " + world.z.ToString("F3", c) + ")";
        BetterArmory.Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] contact " + (fromHost ? "host" : "client") +
            " kind=" + ChainsawContactWire.KindLogName(contact.Kind) +
            " tick=" + contact.Tick.ToString(c) +
            " holder=" + contact.HolderId.ToString(c) +
            " target=" + contact.TargetId.ToString(c) +
            " pos=(" + contact.PointX.ToString("F3", c) + ", " + contact.PointY.ToString("F3", c) + ", " + contact.PointZ.ToString("F3", c) + ")" +
            " bone=" + contact.BoneDepth.ToString(c) + worldText);
    }

    private static void LogCreatureContact(string side, EnemyAI enemy, ImpactMaterial material)
    {
        string name = enemy.enemyType != null && !string.IsNullOrEmpty(enemy.enemyType.enemyName) ? enemy.enemyType.enemyName : enemy.name;
        BetterArmory.Plugin.Log?.LogDebug(
            $"[ZENRIRIXChainsaw] Creature contact ({side}): enemy='{name}' material={material} bleeds={(ImpactMaterialCatalog.Bleeds(material) ? "yes" : "no")}");
    }
}
