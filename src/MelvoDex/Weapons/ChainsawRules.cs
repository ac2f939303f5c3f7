using System;

namespace MelvoDex.Weapons
{
    // Pure chainsaw rules: the engine state machine (start pulls, rev meter, prediction and
    // verdicts), the damage and contact cadence, the cut geometry and the first-person wall lift.
    // Plain floats only, no engine types.
    internal static class ChainsawRules
    {
        /// <summary>Bar length in world metres of the first-person prop's landmark segment.</summary>
        internal const float FpBarWorldLengthMetres = 0.3717f;
        internal const float WallLiftProbeRadiusMetres = 0.03f;
        private const float MaxWallLiftDegrees = 45f;
        private const int MaxPullsToStart = 10;
        // An owner prediction the host has not acknowledged within this time gives way to snapshots.
        private const float PredictionTimeoutSeconds = 1f;
        private const float DefaultHostCutIntervalSeconds = 2f;
        private const float MinCutIntervalSeconds = 0.05f;
        private const float MaxCutIntervalSeconds = 2f;
        // A damage tick that bit nothing probes again this soon instead of waiting a whole interval.
        private const float DamageReprobeSeconds = 0.05f;
        private const float ContactProbeSeconds = 0.1f;
        // Consecutive absent probes that close a contact record.
        private const byte ContactReleaseMisses = 2;
        private const float WorldContactGapMetres = 0.05f;
        private const float WorldContactForgetSeconds = 2.5f;
        private const float WorldMarkSpacingMetres = 0.15f;
        private const float WorldNoiseSeconds = 1f;
        private const float TouchEpsilonMetres = 0.0001f;
        private const int GapSearchSteps = 24;
        private const int TouchSearchSteps = 16;
        private const float WallLiftRiseDegreesPerSecond = 300f;
        private const float WallLiftFallDegreesPerSecond = 90f;
        private const float WallLiftRevFallDegreesPerSecond = 180f;
        private const float WallLiftRevCapDegrees = 15f;
        private const float LiftedThresholdDegrees = 0.01f;
        private static readonly ChainsawTuning Defaults = new ChainsawTuning();

        internal static bool IsFinite(float value) => float.IsFinite(value);

        // ---- Engine state ------------------------------------------------

        internal static ChainsawState CreateUnstarted(float budgetSeconds, float pullDurationSeconds, bool failPossible, int pullsToStart)
        {
            return new ChainsawState
            {
                BudgetSeconds = Positive(budgetSeconds, Defaults.RevBudgetSeconds),
                PullDuration = Positive(pullDurationSeconds, Defaults.PullDurationSeconds),
                FailPossible = failPossible,
                PullsToStart = ClampPullsToStart(pullsToStart),
            };
        }

        internal static byte ClampPullsToStart(int pulls) => (byte)Math.Clamp(pulls, 1, MaxPullsToStart);

        private static bool IsStarted(in ChainsawState s) => s.PullsToStart > 0 && s.StartPulls >= s.PullsToStart;

        // A pull starts a stalled or fresh saw, or tops up a running one whose meter is not full.
        private static bool CanPull(in ChainsawState s) =>
            !s.Pulling && !s.Revving && (!IsStarted(in s) || s.MeterSeconds < s.BudgetSeconds);

        private static bool CanRev(in ChainsawState s) => IsStarted(in s) && !s.Pulling && s.MeterSeconds > 0f;

        // Wrap-aware: a sequence at or behind the last acknowledged one is stale.
        private static bool IsStale(ushort seq, ushort ackSeq) => (short)(seq - ackSeq) <= 0;

        internal static ChainsawEvents OwnerPredictPull(ref ChainsawState s, ref ushort seq)
        {
            if (!CanPull(in s))
                return ChainsawEvents.None;
            BeginPull(ref s, s.PullDuration, false);
            seq++;
            return ChainsawEvents.PullStarted;
        }

        internal static ChainsawEvents OwnerPredictRev(ref ChainsawState s, bool want, ref ushort seq)
        {
            if (want == s.Revving || (want && !CanRev(in s)))
                return ChainsawEvents.None;
            s.Revving = want;
            seq++;
            return want ? ChainsawEvents.RevStarted : ChainsawEvents.RevStopped;
        }

        /// <summary>
        /// The fail roll is made here, when the pull starts, so every peer knows the outcome (and
        /// which sound to play) from the first snapshot of the pull.
        /// </summary>
        internal static ChainsawVerdict ServerApplyPull(ref ChainsawState s, bool fromHolder, bool valid, ushort seq,
            float pullDurationSeconds, float failChance, float roll, int pullsToStart)
        {
            if (!fromHolder)
                return ChainsawVerdict.NotHolder;
            if (IsStale(seq, s.AckSeq))
                return ChainsawVerdict.NoChange;
            s.AckSeq = seq;
            if (!valid)
                return ChainsawVerdict.HolderInvalid;
            if (s.Pulling)
                return ChainsawVerdict.Pulling;
            if (s.Revving)
                return ChainsawVerdict.Running;
            if (!CanPull(in s))
                return ChainsawVerdict.NoChange;
            float chance = IsFinite(failChance) ? Math.Clamp(failChance, 0f, 0.95f) : 0f;
            s.FailPossible = chance > 0f;
            // A fresh start sequence takes the current tuning's pull count.
            if (s.StartPulls == 0)
                s.PullsToStart = ClampPullsToStart(pullsToStart);
            BeginPull(ref s, Positive(pullDurationSeconds, Defaults.PullDurationSeconds), roll < chance);
            return ChainsawVerdict.Accepted;
        }

        internal static ChainsawVerdict ServerApplyRev(ref ChainsawState s, bool fromHolder, bool valid, bool on, ushort seq)
        {
            if (!fromHolder)
                return ChainsawVerdict.NotHolder;
            if (IsStale(seq, s.AckSeq))
                return ChainsawVerdict.NoChange;
            s.AckSeq = seq;
            if (!valid)
                return ChainsawVerdict.HolderInvalid;
            if (on == s.Revving)
                return ChainsawVerdict.NoChange;
            if (on && s.Pulling)
                return ChainsawVerdict.Pulling;
            if (on && !CanRev(in s))
                return ChainsawVerdict.Stalled;
            s.Revving = on;
            return ChainsawVerdict.Accepted;
        }

        private static void BeginPull(ref ChainsawState s, float duration, bool willFail)
        {
            s.Pulling = true;
            s.PullElapsed = 0f;
            s.PullDuration = duration;
            s.PullWillFail = willFail;
            s.PullSerial++;
        }

        /// <summary>
        /// Drains the meter while revving (an empty meter stalls the saw and loses its start) and
        /// runs the pull clock. A finished pull lands on the host; a client lands it only when no
        /// fail is possible, otherwise it holds the pull open until a snapshot brings the outcome.
        /// </summary>
        internal static ChainsawEvents Advance(ref ChainsawState s, float deltaSeconds, bool authoritative)
        {
            if (!(deltaSeconds > 0f) || !IsFinite(deltaSeconds))
                return ChainsawEvents.None;
            ChainsawEvents events = ChainsawEvents.None;
            if (s.Revving)
            {
                s.MeterSeconds = Math.Max(0f, s.MeterSeconds - deltaSeconds);
                if (s.MeterSeconds <= 0f)
                {
                    s.Revving = false;
                    s.StartPulls = 0;
                    events |= ChainsawEvents.RevStopped | ChainsawEvents.Stalled;
                }
            }
            if (!s.Pulling)
                return events;
            s.PullElapsed = Math.Min(s.PullDuration, s.PullElapsed + deltaSeconds);
            if (s.PullElapsed < s.PullDuration || (!authoritative && s.FailPossible))
                return events;
            bool failed = s.PullWillFail;
            s.Pulling = false;
            s.PullWillFail = false;
            s.PullElapsed = 0f;
            if (failed)
                return events | ChainsawEvents.PullFailed;
            events |= ChainsawEvents.PullSucceeded;
            if (IsStarted(in s))
            {
                s.MeterSeconds = Math.Min(s.BudgetSeconds, s.MeterSeconds + s.BudgetSeconds / s.PullsToStart);
                return events;
            }
            s.StartPulls++;
            if (!IsStarted(in s))
                return events;
            s.MeterSeconds = s.BudgetSeconds;
            return events | ChainsawEvents.EngineStarted;
        }

        // Round end, ship leave, despawn and disconnect lose the start and the meter.
        private static bool LosesStart(ChainsawCancelReason reason) =>
            reason == ChainsawCancelReason.RoundReset || reason == ChainsawCancelReason.ShipLeave ||
            reason == ChainsawCancelReason.Despawn || reason == ChainsawCancelReason.Disconnect;

        // A drop or death loses a half-done pull count; a pocket, unequip or otherwise invalid holder
        // (a pocketed saw reads as one) keeps it.
        private static bool LosesPullCount(ChainsawCancelReason reason) =>
            reason == ChainsawCancelReason.Drop || reason == ChainsawCancelReason.Death;

        internal static bool ClearsStart(in ChainsawState s, ChainsawCancelReason reason) =>
            LosesStart(reason) || (LosesPullCount(reason) && !IsStarted(in s));

        internal static bool CancelChanges(in ChainsawState s, ChainsawCancelReason reason) =>
            s.Revving || s.Pulling || (ClearsStart(in s, reason) && s.StartPulls != 0) ||
            (LosesStart(reason) && (s.MeterSeconds != 0f || s.Bloody));

        internal static ChainsawEvents Cancel(ref ChainsawState s, ChainsawCancelReason reason)
        {
            ChainsawEvents events = ChainsawEvents.None;
            bool clears = ClearsStart(in s, reason);
            if (s.Revving)
                events |= ChainsawEvents.RevStopped;
            if (s.Pulling)
                events |= ChainsawEvents.PullInterrupted;
            s.Revving = false;
            s.Pulling = false;
            s.PullWillFail = false;
            s.PullElapsed = 0f;
            if (clears)
                s.StartPulls = 0;
            if (LosesStart(reason))
            {
                s.MeterSeconds = 0f;
                s.Bloody = false;
            }
            return events;
        }

        internal static ChainsawCancelReason DiscardReason(bool hasHolder, bool controlled, bool dead)
        {
            if (!hasHolder)
                return ChainsawCancelReason.Drop;
            if (dead)
                return ChainsawCancelReason.Death;
            return controlled ? ChainsawCancelReason.Drop : ChainsawCancelReason.Disconnect;
        }

        // ---- Prediction and snapshots ------------------------------------

        internal static bool OwnerAcceptsServer(ushort localSeq, ushort ackSeq, float predictionAgeSeconds) =>
            (short)(ackSeq - localSeq) >= 0 || !(predictionAgeSeconds < PredictionTimeoutSeconds);

        /// <summary>
        /// An owner whose request is still in flight keeps its predicted controls and counts and
        /// takes only what it cannot predict from the snapshot.
        /// </summary>
        internal static void ApplySnapshot(ref ChainsawState s, in ChainsawState snapshot, bool localHolder, bool ownerAccepts)
        {
            if (!localHolder || ownerAccepts)
            {
                s = snapshot;
                return;
            }
            s.BudgetSeconds = snapshot.BudgetSeconds;
            s.FailPossible = snapshot.FailPossible;
            s.Bloody = snapshot.Bloody;
            s.PullsToStart = snapshot.PullsToStart;
            s.AckSeq = snapshot.AckSeq;
        }

        internal static ChainsawStateFlags PackFlags(in ChainsawState s)
        {
            ChainsawStateFlags flags = ChainsawStateFlags.None;
            if (s.Revving)
                flags |= ChainsawStateFlags.Revving;
            if (s.Pulling)
                flags |= ChainsawStateFlags.Pulling;
            if (s.PullWillFail)
                flags |= ChainsawStateFlags.PullWillFail;
            if (s.FailPossible)
                flags |= ChainsawStateFlags.FailPossible;
            if (s.Bloody)
                flags |= ChainsawStateFlags.Bloody;
            return flags;
        }

        internal static void UnpackFlags(ChainsawStateFlags flags, ref ChainsawState s)
        {
            s.Revving = (flags & ChainsawStateFlags.Revving) != 0;
            s.Pulling = (flags & ChainsawStateFlags.Pulling) != 0;
            s.PullWillFail = (flags & ChainsawStateFlags.PullWillFail) != 0;
            s.FailPossible = (flags & ChainsawStateFlags.FailPossible) != 0;
            s.Bloody = (flags & ChainsawStateFlags.Bloody) != 0;
        }

        internal static void UnpackStart(byte startPulls, byte pullsToStart, ref ChainsawState s)
        {
            s.PullsToStart = ClampPullsToStart(pullsToStart);
            s.StartPulls = Math.Min(startPulls, s.PullsToStart);
        }

        internal static float SanitizeHostCutInterval(float seconds) => IsFinite(seconds) && seconds > 0f
            ? Math.Clamp(seconds, MinCutIntervalSeconds, MaxCutIntervalSeconds)
            : DefaultHostCutIntervalSeconds;

        internal static float ResolveHostCutInterval(bool fromHost, float tuningSeconds, float hostSeconds) =>
            fromHost ? tuningSeconds : hostSeconds;

        // ---- HUD and sound -----------------------------------------------

        /// <summary>
        /// A pull in progress reads as pulling; so does an unstarted saw while an owner prediction
        /// is unconfirmed, since the host's fail roll is not known yet.
        /// </summary>
        internal static ChainsawHudReadout ResolveHud(in ChainsawState s, bool confirmed)
        {
            float meter = s.BudgetSeconds > 0f ? Clamp01(s.MeterSeconds / s.BudgetSeconds) : 0f;
            ChainsawHudReadout r = new ChainsawHudReadout
            {
                MeterPercent = (int)MathF.Ceiling(meter * 100f),
                StartPulls = s.StartPulls,
                PullsToStart = s.PullsToStart,
            };
            if (s.Pulling || (!confirmed && !IsStarted(in s)))
            {
                r.State = ChainsawHudState.Pulling;
                r.Fill01 = s.Pulling && s.PullDuration > 0f ? Clamp01(s.PullElapsed / s.PullDuration) : 1f;
            }
            else if (IsStarted(in s))
            {
                r.State = ChainsawHudState.Running;
                r.Fill01 = meter;
            }
            else
            {
                r.State = s.StartPulls > 0 ? ChainsawHudState.Starting : ChainsawHudState.Empty;
                r.Fill01 = s.PullsToStart > 0 ? Clamp01((float)s.StartPulls / s.PullsToStart) : 0f;
            }
            r.Percent = r.State == ChainsawHudState.Running ? r.MeterPercent : (int)MathF.Round(r.Fill01 * 100f);
            return r;
        }

        // Any meter readout (the extinguisher's gauge sets only Percent) shows as rounds out of 100.
        internal static bool TryHotbarMeter(in ChainsawHudReadout meter, out int rounds, out int capacity)
        {
            rounds = meter.State == ChainsawHudState.Running ? meter.Percent : meter.MeterPercent;
            capacity = 100;
            return meter.State == ChainsawHudState.Running || meter.MeterPercent > 0;
        }

        internal static bool TryHotbarPull(in ChainsawHudReadout meter, out int landed, out int needed)
        {
            landed = meter.StartPulls;
            needed = meter.PullsToStart;
            return meter.State != ChainsawHudState.Running && needed > 0 && landed < needed;
        }

        internal static ChainsawEngineSound ResolveEngineSound(in ChainsawState s, bool equipped)
        {
            if (!equipped || !IsStarted(in s))
                return ChainsawEngineSound.None;
            return s.Revving ? ChainsawEngineSound.Running : ChainsawEngineSound.Idle;
        }

        /// <summary>
        /// True when the pull animation should start. The first known state is only a baseline. An
        /// owner's predicted pull starts at once and is kept when the host's serial for it differs.
        /// </summary>
        internal static bool StepPullPresentation(ref ChainsawPullPresentation p, bool stateKnown, bool isLocalHolder,
            bool ownerPending, bool wasPulling, bool pulling, ushort pullSerial)
        {
            if (!stateKnown)
                return false;
            if (!p.Baseline)
            {
                p = new ChainsawPullPresentation { Baseline = true, StartSerial = pullSerial, SoundSerial = pullSerial };
                return false;
            }
            bool provisional = isLocalHolder && ownerPending;
            if (!pulling || pullSerial == p.StartSerial)
            {
                p.Provisional &= provisional;
                return false;
            }
            bool adopt = p.Provisional && wasPulling;
            if (adopt && p.SoundSerial == p.StartSerial)
                p.SoundSerial = pullSerial;
            p.StartSerial = pullSerial;
            p.Provisional = provisional;
            return !adopt;
        }

        // While a fail is possible the owner waits for the host's roll to pick the catch or fail sound.
        internal static bool ShouldPlayPullSound(bool pulling, ushort pullSerial, ushort soundSerial, bool ownerPending, bool failPossible) =>
            pulling && pullSerial != soundSerial && !(ownerPending && failPossible);

        // ---- Damage and contact cadence ----------------------------------

        internal static ChainsawVerdict ClassifyEnemy(bool hasTarget, bool dead, bool groundedOnlyHitbox, bool alreadyHit, bool occluded) =>
            hasTarget && !dead && !groundedOnlyHitbox && !alreadyHit && !occluded ? ChainsawVerdict.Applied : ChainsawVerdict.NoChange;

        // The holder never cuts themself.
        internal static ChainsawVerdict ClassifyPlayer(bool hasTarget, bool isHolder, bool controlled, bool dead, bool inEnemyAnimation,
            bool alreadyHit, bool occluded) =>
            hasTarget && !isHolder && controlled && !dead && !inEnemyAnimation && !alreadyHit && !occluded
                ? ChainsawVerdict.Applied
                : ChainsawVerdict.NoChange;

        // A contact is first when no timer exists or the last one is older than a cut interval plus grace.
        internal static bool IsFirstContact(bool hasPrevious, float previousAt, float now, float interval) =>
            !hasPrevious || !(now - previousAt <= ChainsawContactRules.ContactPoseHoldSeconds(interval));

        private static float SafeInterval(float seconds) =>
            IsFinite(seconds) && seconds > MinCutIntervalSeconds ? seconds : MinCutIntervalSeconds;

        internal static bool TryBeginDamageTick(ref ChainsawDamageGate gate, float now, bool revving) =>
            revving && !(now < gate.NextTickTime) && !(now < gate.NextProbeTime);

        /// <summary>A tick that bit a body holds the next one off for the interval; an empty one re-probes soon.</summary>
        internal static void EndDamageTick(ref ChainsawDamageGate gate, float now, float interval, bool bodyBitten)
        {
            gate.NextProbeTime = now + DamageReprobeSeconds;
            if (bodyBitten)
                gate.NextTickTime = now + SafeInterval(interval);
        }

        internal static bool TryConsumeWorldTick(ref float nextTickAt, float now, float interval, bool revving)
        {
            if (!revving || now < nextTickAt)
                return false;
            nextTickAt = now + SafeInterval(interval);
            return true;
        }

        internal static bool TryConsumeContactProbe(ref float nextProbeAt, ChainsawContactRecord[] records, float now, bool revving)
        {
            if (!revving || now < nextProbeAt || Array.FindIndex(records, r => r.Open) < 0)
                return false;
            nextProbeAt = now + ContactProbeSeconds;
            return true;
        }

        internal static void ResetContactRecords(ChainsawContactRecord[] records, ref float nextProbeAt)
        {
            Array.Clear(records, 0, records.Length);
            nextProbeAt = 0f;
        }

        /// <summary>
        /// Slot 0 keeps the world contact, slots 1 on the other kinds, matched by kind and local id.
        /// A full table evicts the stalest target, which comes back open so its release is sent.
        /// </summary>
        internal static void NoteContactRecord(ChainsawContactRecord[] records, ChainsawContactKind kind, ulong targetId, int localId,
            byte holderId, float now, out ChainsawContactRecord evicted)
        {
            evicted = default;
            int slot = 0;
            if (kind != ChainsawContactKind.World)
            {
                int match = -1, free = -1, stalest = 1;
                for (int i = 1; i < records.Length; i++)
                {
                    if (!records[i].Open)
                        free = free < 0 ? i : free;
                    else if (records[i].Kind == kind && records[i].LocalId == localId)
                        match = i;
                    if (records[i].LastSeenAt < records[stalest].LastSeenAt)
                        stalest = i;
                }
                slot = match >= 0 ? match : free >= 0 ? free : stalest;
                if (match < 0 && free < 0)
                    evicted = records[slot];
            }
            records[slot] = new ChainsawContactRecord
            {
                Open = true,
                Kind = kind,
                TargetId = targetId,
                LocalId = localId,
                HolderId = holderId,
                LastSeenAt = now,
            };
        }

        internal static bool ShouldForceContactRelease(in ChainsawContactRecord record, bool revving, byte holderSlot) =>
            record.Open && (!revving || record.HolderId != holderSlot);

        internal static void CloseContactRecord(ref ChainsawContactRecord record)
        {
            record.Open = false;
            record.Misses = 0;
        }

        /// <summary>True when the probe closes the record and its release must be sent.</summary>
        internal static bool NoteContactProbe(ref ChainsawContactRecord record, bool present, float now)
        {
            if (!record.Open)
                return false;
            if (present)
            {
                record.LastSeenAt = now;
                record.Misses = 0;
                return false;
            }
            record.Misses++;
            if (record.Misses < ContactReleaseMisses)
                return false;
            CloseContactRecord(ref record);
            return true;
        }

        // ---- World contact -------------------------------------------------

        internal static ChainsawWorldPick NoWorldPick() => new ChainsawWorldPick { Index = -1, Distance = float.PositiveInfinity };

        internal static bool WorldCandidateCanWin(in ChainsawWorldPick pick, float lowerBound) => !(lowerBound >= pick.Distance);

        internal static bool PassesWorldFilter(bool ownBody, bool impactSurface, bool surfacePointFound) =>
            !ownBody && impactSurface && surfacePointFound;

        // On a tie the earlier candidate stays.
        internal static bool ConsiderWorldCandidate(ref ChainsawWorldPick pick, int index, bool passes, float distance)
        {
            if (!passes || !(distance < pick.Distance))
                return false;
            pick.Index = index;
            pick.Distance = distance;
            return true;
        }

        internal static bool IsFinalWorldPick(in ChainsawWorldPick pick) => pick.Index >= 0 && pick.Distance <= 0f;

        internal static bool IsWorldContactPick(in ChainsawWorldPick pick) => pick.Index >= 0 && pick.Distance <= WorldContactGapMetres;

        internal static int WorldContactLayerMask(int roundMask, int roomLayer, int collidersLayer)
        {
            int mask = roundMask | LayerBit(roomLayer) | LayerBit(collidersLayer);
            return mask != 0 ? mask : 1;
        }

        private static int LayerBit(int layer) => layer >= 0 && layer < 32 ? 1 << layer : 0;

        internal static bool IsWorldFamily(byte family) => Enum.IsDefined((WeaponWorldImpactFamily)family);

        // Metal hazards and the ship's elevator are metal whatever their tag says.
        internal static WeaponWorldImpactFamily ResolveWorldFamily(WeaponWorldImpactFamily tagFamily, bool surfaceKnown, bool inElevator,
            bool metalHazard)
        {
            if (metalHazard || inElevator)
                return WeaponWorldImpactFamily.Metal;
            return surfaceKnown ? tagFamily : WeaponWorldImpactFamily.Default;
        }

        internal static string WorldFamilyLogName(WeaponWorldImpactFamily family, bool surfaceKnown)
        {
            string name = family switch
            {
                WeaponWorldImpactFamily.Metal => "metal",
                WeaponWorldImpactFamily.Wood => "wood",
                _ => "default",
            };
            return surfaceKnown ? name : name + "(unknown-surface)";
        }

        internal static WeaponWorldContactKind WorldContactDrawKind(byte flags) =>
            (flags & ChainsawContactWire.FlagMark) != 0 ? ChainsawContactRules.WorldContactKind : WeaponWorldContactKind.Melee;

        internal static bool IsNewWorldContact(int colliderId, int lastColliderId, float now, float lastContactAt) =>
            colliderId != lastColliderId || !(now - lastContactAt <= WorldContactForgetSeconds);

        // Each world tick on the same collider may mark again; contacts closer together than most of an interval may not.
        internal static bool IsNewWorldMarkContact(int colliderId, int lastColliderId, float now, float lastContactAt, float interval) =>
            colliderId != lastColliderId || !(now - lastContactAt < SafeInterval(interval) * 0.9f);

        internal static bool ShouldLeaveWorldMark(bool newMarkContact, float sqrDistanceFromLastMark) =>
            newMarkContact && !(sqrDistanceFromLastMark < WorldMarkSpacingMetres * WorldMarkSpacingMetres);

        // Noise on first touch, then at most once a second while the bar keeps grinding.
        internal static bool ShouldMakeWorldNoise(ref ChainsawWorldNoise noise, float now, float interval)
        {
            bool fresh = !noise.Touching || !(now - noise.LastContactAt <= ChainsawContactRules.ContactPoseHoldSeconds(interval));
            noise.Touching = true;
            noise.LastContactAt = now;
            if (!fresh && now < noise.NextNoiseAt)
                return false;
            noise.NextNoiseAt = now + WorldNoiseSeconds;
            return true;
        }

        // ---- Geometry ------------------------------------------------------

        private static bool Finite3(float x, float y, float z) => IsFinite(x) && IsFinite(y) && IsFinite(z);

        private static float Length(float x, float y, float z) => (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);

        internal static bool IsAheadOfEye(float ex, float ey, float ez, float fx, float fy, float fz, float px, float py, float pz)
        {
            float depth = ChainsawContactRules.DepthAlongView(ex, ey, ez, fx, fy, fz, px, py, pz);
            return depth > 0f && IsFinite(depth);
        }

        /// <summary>
        /// How far to move a start point back along its unit direction to reach the plane through
        /// the eye across that direction, between 0 and maxPull.
        /// </summary>
        internal static float PullBackToEyePlane(float sx, float sy, float sz, float dx, float dy, float dz, float ex, float ey, float ez,
            float maxPull)
        {
            float ahead = (sx - ex) * dx + (sy - ey) * dy + (sz - ez) * dz;
            return IsFinite(ahead) && ahead > 0f ? Math.Min(ahead, Math.Max(0f, maxPull)) : 0f;
        }

        internal static void ClosestPointOnSegment(float ax, float ay, float az, float bx, float by, float bz, float px, float py, float pz,
            out float cx, out float cy, out float cz, out float t)
        {
            float abx = bx - ax, aby = by - ay, abz = bz - az;
            float lengthSq = abx * abx + aby * aby + abz * abz;
            t = lengthSq > 1e-12f ? ((px - ax) * abx + (py - ay) * aby + (pz - az) * abz) / lengthSq : 0f;
            t = IsFinite(t) ? Clamp01(t) : 0f;
            cx = ax + abx * t;
            cy = ay + aby * t;
            cz = az + abz * t;
        }

        /// <summary>
        /// Distance between the box and the segment's own bounding box, which never exceeds the true
        /// segment-to-box distance. Zero when any input is not finite, so nothing is skipped.
        /// </summary>
        internal static float SegmentBoxDistanceLowerBound(float ax, float ay, float az, float bx, float by, float bz,
            float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            float dx = AxisGap(ax, bx, minX, maxX);
            float dy = AxisGap(ay, by, minY, maxY);
            float dz = AxisGap(az, bz, minZ, maxZ);
            float d = Length(dx, dy, dz);
            return IsFinite(d) ? d : 0f;
        }

        private static float AxisGap(float a, float b, float min, float max) =>
            Math.Max(0f, Math.Max(min - Math.Max(a, b), Math.Min(a, b) - max));

        /// <summary>The capsule runs from the bar base to the tip extended by the pad.</summary>
        internal static bool TryResolveBarCutCapsule(float bx, float by, float bz, float tx, float ty, float tz, float tipPad,
            out float sx, out float sy, out float sz, out float ex, out float ey, out float ez)
        {
            sx = bx; sy = by; sz = bz;
            ex = tx; ey = ty; ez = tz;
            float length = Length(tx - bx, ty - by, tz - bz);
            if (!Finite3(bx, by, bz) || !Finite3(tx, ty, tz) || !(length > 1e-4f) || !IsFinite(length))
                return false;
            float pad = IsFinite(tipPad) && tipPad > 0f ? tipPad / length : 0f;
            ex = tx + (tx - bx) * pad;
            ey = ty + (ty - by) * pad;
            ez = tz + (tz - bz) * pad;
            return true;
        }

        /// <summary>A bar of the first-person length along the view, its tip at the revving tip depth plus the pad.</summary>
        internal static void ResolveEyeFallbackBar(float ex, float ey, float ez, float fx, float fy, float fz, float tipPad,
            out float bx, out float by, out float bz, out float tx, out float ty, out float tz)
        {
            float length = Length(fx, fy, fz);
            if (!(length > 1e-6f) || !IsFinite(length))
            {
                fx = 0f; fy = 0f; fz = 1f; length = 1f;
            }
            fx /= length; fy /= length; fz /= length;
            float tipDepth = ChainsawContactRules.FpBarTipDepthRevMetres;
            float baseDepth = tipDepth - FpBarWorldLengthMetres;
            tipDepth += IsFinite(tipPad) && tipPad > 0f ? tipPad : 0f;
            bx = ex + fx * baseDepth; by = ey + fy * baseDepth; bz = ez + fz * baseDepth;
            tx = ex + fx * tipDepth; ty = ey + fy * tipDepth; tz = ez + fz * tipDepth;
        }

        /// <summary>
        /// Closest pair between the bar and a convex shape. The distance from a point sliding along
        /// the bar to a convex shape is convex in the slide, so a golden-section search finds it.
        /// An unusable input or shape answer gives an infinite gap.
        /// </summary>
        internal static ChainsawConvexGap ConvexBarGap<TShape>(ref TShape shape, float ax, float ay, float az, float bx, float by, float bz)
            where TShape : struct, IChainsawConvexShape
        {
            if (!Finite3(ax, ay, az) || !Finite3(bx, by, bz))
                return new ChainsawConvexGap { Gap = float.PositiveInfinity };
            const float ratio = 0.618034f;
            float lo = 0f, hi = 1f;
            float c = hi - ratio, d = ratio;
            ChainsawConvexGap best = GapAt(ref shape, ax, ay, az, bx, by, bz, 0f);
            ChainsawConvexGap end = GapAt(ref shape, ax, ay, az, bx, by, bz, 1f);
            ChainsawConvexGap gc = GapAt(ref shape, ax, ay, az, bx, by, bz, c);
            ChainsawConvexGap gd = GapAt(ref shape, ax, ay, az, bx, by, bz, d);
            best = Nearer(Nearer(best, end), Nearer(gc, gd));
            for (int i = 0; i < GapSearchSteps && best.Gap > 0f; i++)
            {
                if (gc.Gap <= gd.Gap)
                {
                    hi = d; d = c; gd = gc;
                    c = hi - ratio * (hi - lo);
                    gc = GapAt(ref shape, ax, ay, az, bx, by, bz, c);
                    best = Nearer(best, gc);
                }
                else
                {
                    lo = c; c = d; gc = gd;
                    d = lo + ratio * (hi - lo);
                    gd = GapAt(ref shape, ax, ay, az, bx, by, bz, d);
                    best = Nearer(best, gd);
                }
            }
            return best;
        }

        /// <summary>
        /// Where the bar, followed from its base, first touches the shape. The gap is infinite when
        /// the bar never touches it.
        /// </summary>
        internal static ChainsawConvexGap ConvexBarFirstTouch<TShape>(ref TShape shape, float ax, float ay, float az, float bx, float by, float bz)
            where TShape : struct, IChainsawConvexShape
        {
            ChainsawConvexGap touch = ConvexBarGap(ref shape, ax, ay, az, bx, by, bz);
            if (!(touch.Gap <= TouchEpsilonMetres))
            {
                touch.Gap = float.PositiveInfinity;
                return touch;
            }
            // Before the touch found the distance only falls, so halving finds where it first reaches zero.
            float lo = 0f, hi = touch.T;
            for (int i = 0; i < TouchSearchSteps && hi - lo > 1e-6f; i++)
            {
                float mid = (lo + hi) * 0.5f;
                ChainsawConvexGap m = GapAt(ref shape, ax, ay, az, bx, by, bz, mid);
                if (m.Gap <= TouchEpsilonMetres)
                {
                    hi = mid;
                    touch = m;
                }
                else
                {
                    lo = mid;
                }
            }
            return touch;
        }

        private static ChainsawConvexGap GapAt<TShape>(ref TShape shape, float ax, float ay, float az, float bx, float by, float bz, float t)
            where TShape : struct, IChainsawConvexShape
        {
            float px = ax + (bx - ax) * t, py = ay + (by - ay) * t, pz = az + (bz - az) * t;
            shape.ClosestPoint(px, py, pz, out float cx, out float cy, out float cz);
            float gap = Length(px - cx, py - cy, pz - cz);
            return new ChainsawConvexGap
            {
                BarX = px, BarY = py, BarZ = pz,
                SurfaceX = cx, SurfaceY = cy, SurfaceZ = cz,
                Gap = IsFinite(gap) ? gap : float.PositiveInfinity,
                T = t,
            };
        }

        private static ChainsawConvexGap Nearer(ChainsawConvexGap a, ChainsawConvexGap b) => b.Gap < a.Gap ? b : a;

        // ---- Wall lift (degrees) -------------------------------------------

        /// <summary>Rises fast, falls slower, and falls faster while revving so the bar comes back down to cut.</summary>
        internal static float StepWallLift(float current, float target, float deltaTime, bool revving)
        {
            current = IsFinite(current) ? Math.Clamp(current, 0f, MaxWallLiftDegrees) : 0f;
            target = IsFinite(target) ? Math.Clamp(target, 0f, MaxWallLiftDegrees) : 0f;
            if (!(deltaTime > 0f) || !IsFinite(deltaTime))
                return current;
            if (target >= current)
                return Math.Min(target, current + WallLiftRiseDegreesPerSecond * deltaTime);
            float fall = revving ? WallLiftRevFallDegreesPerSecond : WallLiftFallDegreesPerSecond;
            return Math.Max(target, current - fall * deltaTime);
        }

        internal static bool IsWallLifted(float liftDegrees) => liftDegrees > LiftedThresholdDegrees;

        // A lifted bar probes further and wants more clearance, so it does not drop back onto the edge it just cleared.
        internal static float WallLiftProbeReachMetres(float barLength, bool lifted) => barLength + (lifted ? 0.08f : 0.04f);

        internal static float WallLiftClearanceFor(bool lifted) => lifted ? 0.05f : 0.03f;

        internal static float WallLiftCapDegrees(bool revving) => revving ? WallLiftRevCapDegrees : MaxWallLiftDegrees;

        internal static float WallLiftFraction(float liftDegrees) => IsFinite(liftDegrees) ? Clamp01(liftDegrees / MaxWallLiftDegrees) : 0f;

        internal static byte QuantizeLift(float fraction) =>
            IsFinite(fraction) ? (byte)MathF.Round(Clamp01(fraction) * 255f, MidpointRounding.AwayFromZero) : (byte)0;

        internal static float DequantizeLift(byte lift) => lift / 255f;

        internal static bool ShouldSendLift(byte lift, byte lastSent, float now, float nextSendAt) => lift != lastSent && !(now < nextSendAt);

        /// <summary>
        /// Smallest rotation about the axis through the pivot that lifts the resting tip to the
        /// clearance in front of the surface plane (point, normal), capped. The rotated tip's height
        /// over the plane is A cos(angle) + B sin(angle) + C, solved for the first angle above zero.
        /// </summary>
        internal static float SolveLiftDegrees(float px, float py, float pz, float tx, float ty, float tz, float ax, float ay, float az,
            float hx, float hy, float hz, float nx, float ny, float nz, float clearance, float cap)
        {
            cap = IsFinite(cap) ? Math.Clamp(cap, 0f, MaxWallLiftDegrees) : 0f;
            double axisLength = Length(ax, ay, az), normalLength = Length(nx, ny, nz);
            if (!(axisLength > 1e-6) || !(normalLength > 1e-6) || !IsFinite(clearance) || !Finite3(px, py, pz) || !Finite3(tx, ty, tz) ||
                !Finite3(hx, hy, hz) || double.IsInfinity(axisLength) || double.IsInfinity(normalLength))
                return 0f;
            double kx = ax / axisLength, ky = ay / axisLength, kz = az / axisLength;
            double qx = nx / normalLength, qy = ny / normalLength, qz = nz / normalLength;
            double vx = tx - px, vy = ty - py, vz = tz - pz;
            double along = vx * kx + vy * ky + vz * kz;
            double rx = vx - along * kx, ry = vy - along * ky, rz = vz - along * kz;
            double wx = ky * vz - kz * vy, wy = kz * vx - kx * vz, wz = kx * vy - ky * vx;
            double a = rx * qx + ry * qy + rz * qz;
            double b = wx * qx + wy * qy + wz * qz;
            double c = ((double)px - hx) * qx + ((double)py - hy) * qy + ((double)pz - hz) * qz + along * (kx * qx + ky * qy + kz * qz) - clearance;
            if (a + c >= 0d)
                return 0f;
            double radius = Math.Sqrt(a * a + b * b);
            if (radius < 1e-9 || -c / radius > 1d)
                return cap;
            double angle = Math.Atan2(b, a) - Math.Acos(-c / radius);
            angle %= 2d * Math.PI;
            if (angle < 0d)
                angle += 2d * Math.PI;
            double degrees = angle * (180d / Math.PI);
            return degrees < cap ? (float)degrees : cap;
        }

        // ---- Helpers -------------------------------------------------------

        private static float Clamp01(float value) => value > 0f ? (value < 1f ? value : 1f) : 0f;

        private static float Positive(float value, float fallback) => IsFinite(value) && value > 0f ? value : fallback;
    }
}
