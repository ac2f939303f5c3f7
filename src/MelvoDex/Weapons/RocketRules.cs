using System;

namespace MelvoDex.Weapons
{
    // Pure rocket launcher rules. No Unity or game references: the trigger
    // decision table, the networking decisions and the ballistic equations
    // that drive the in-flight position.
    internal static class RocketRules
    {
        // Own-hitbox grace after spawn: the shooter's colliders are ignored
        // for this long.
        internal const float ShooterGraceSeconds = 0.1f;
        // Launch direction sanity: unit vector, +-20 % slack.
        internal const float MinLaunchDirectionSqrMagnitude = 0.64f;
        /// <summary>
        /// Squared so no root is taken: direction lengths 0.8 to 1.2 square to 0.64 to 1.44.
        /// </summary>
        internal const float MaxLaunchDirectionSqrMagnitude = 1.44f;
        // Largest accepted distance between the aim origin and the camera.
        internal const float MaxAimOriginDistanceMeters = 3f;
        // Launches closer together than this are refused.
        internal const float MinSecondsBetweenLaunches = 0.5f;
        // A predicted copy that never hears its launch times out after this.
        internal const float PredictedLaunchTimeoutSeconds = 1f;
        // Client copies are reaped this long past the flight clamp.
        internal const float ClientCleanupGraceSeconds = 2f;
        // The spawn anchor has to lie within this much of the aim origin.
        internal const float MaxSpawnAnchorDistanceFromAimMeters = 2.5f;
        internal const float FallbackSpawnForwardMeters = 0.75f;
        // Largest accepted aim deflection.
        internal const float MaxAimCorrectionDegrees = 10f;
        internal const float AimProbeRangeMeters = 200f;
        internal const float EnemyFuseRadiusMeters = 0.75f;
        // Distance from spawn before an enemy contact arms the fuse.
        internal const float LaunchArmMeters = 1.75f;
        // Stays strictly below 1 so the parked reload pose is never reported
        // as a finished clip.
        internal const float MaxReloadPoseNormalizedTime = 0.999f;
        // Cosmetic visual/effect scales.
        internal const float MinVisualScale = 1f;
        internal const float MaxVisualScale = 3f;
        internal const float MinEffectScale = 0.5f;
        internal const float MaxEffectScale = 3f;
        internal const float MinBlastAudibleRangeMeters = 30f;
        internal const float MaxBlastAudibleRangeMeters = 300f;
        internal const float MaxBlastNoiseRangeMeters = 200f;
        // Flight age before the exhaust is lit.
        internal const float ExhaustDelaySeconds = 0.06f;
        /// <summary>
        /// Floor on reload playback speed when seating, so a zero or negative speed still seats
        /// after at most 100 times seatSeconds.
        /// </summary>
        internal const float MinSeatPlaybackSpeed = 0.01f;

        // --- trigger -----------------------------------------------------

        internal static WeaponTriggerAction ResolveTrigger(
            int magazine,
            bool safetyOn,
            bool emptyTriggerStartsReload)
        {
            // An empty or negative magazine is checked before the safety, so with no rounds the
            // safety is never consulted.
            if (magazine <= 0)
                return emptyTriggerStartsReload
                    ? WeaponTriggerAction.StartReload
                    : WeaponTriggerAction.DryClick;
            // The safety only matters with rounds loaded.
            return safetyOn
                ? WeaponTriggerAction.DryClick
                : WeaponTriggerAction.Fire;
        }

        // Rounds pulled from the spare stock for one reload. Never more than
        // the hole, never more than what is in stock; -1 when the magazine
        // is already full.
        internal static int ResolveReloadDraw(
            int magazineSize,
            int magazine,
            bool fillsMagazine,
            int reserve)
        {
            // Example: size 4, magazine 1, reserve 2, filling gives min(3, 2) = 2. A non-filling
            // reload draws one round at a time.
            int hole = magazineSize - magazine;
            if (hole <= 0) return -1;
            int wanted = fillsMagazine ? hole : 1;
            // An empty or negative reserve with room in the magazine gives 0, not -1.
            return Math.Max(0, Math.Min(wanted, reserve));
        }

        // Reload finale as one decision over the authoritative state.
        // `ejected` is the rounds the caller gives back to spare ammunition;
        // the return value is the draw from what is then in stock, -1 when
        // there is nothing to reload at all.
        internal static int ResolveReloadPlan(
            int magazineSize,
            int magazine,
            bool fillsMagazine,
            bool ejectsUnspent,
            int reserve,
            out int ejected)
        {
            // Nothing is ejected on any path except the ejecting reload below.
            ejected = 0;
            if (!ejectsUnspent)
                return ResolveReloadDraw(
                    magazineSize, magazine, fillsMagazine, reserve);
            if (magazine >= magazineSize) return -1;
            // With no stock the loaded rounds stay in and nothing is ejected.
            if (reserve <= 0) return 0;
            // A negative magazine ejects nothing.
            ejected = Math.Max(0, magazine);
            // The draw counts the ejected rounds as already back in stock. Example: size 4,
            // magazine 1, reserve 2 ejects 1 and draws min(4, 3) = 3. The long sum cannot overflow
            // near int.MaxValue.
            return (int)Math.Min((long)magazineSize,
                                 (long)reserve + ejected);
        }

        // --- ballistics ----------------------------------------------------

        // closed-form ballistic flight. `t` is seconds since the server
        // spawned the rocket. The negative branch keeps the query defined for
        // a pose slightly before spawn (a late sync).
        internal static void PositionAt(
            float spawnX, float spawnY, float spawnZ,
            float dirX, float dirY, float dirZ,
            float speed, float gravity, float t,
            out float x, out float y, out float z)
        {
            // A negative age pins the rocket at the spawn point instead of extrapolating behind
            // it.
            if (t < 0f) t = 0f;
            float along = speed * t;
            x = spawnX + dirX * along;
            // Gravity is a downward magnitude on y. Example: speed 20, dir (0, 0, 1), gravity
            // 9.81, t 0.5 gives z + 10 and y - 1.226.
            y = spawnY + dirY * along - 0.5f * gravity * t * t;
            z = spawnZ + dirZ * along;
        }

        /// <summary>
        /// Time derivative of PositionAt, with the same clamp. Both have to change together.
        /// </summary>
        internal static void VelocityAt(
            float dirX, float dirY, float dirZ,
            float speed, float gravity, float t,
            out float x, out float y, out float z)
        {
            if (t < 0f) t = 0f;
            x = dirX * speed;
            y = dirY * speed - gravity * t;
            z = dirZ * speed;
        }

        internal static RocketFireRole ResolveFireRole(
            bool isServer,
            bool isOwner)
        {
            // Checked first, so a server that is also the owner takes only the authoritative role.
            if (isServer) return RocketFireRole.SpawnAuthoritativeAndBroadcast;
            // Other clients spawn nothing at fire time. They act on ResolveLaunch instead.
            return isOwner ? RocketFireRole.SpawnPredicted : RocketFireRole.None;
        }

        internal static RocketLaunchAction ResolveLaunch(
            bool isServer,
            bool hasPredictedCopy)
        {
            // The server already holds the authoritative rocket.
            if (isServer) return RocketLaunchAction.Ignore;
            // The owner's predicted copy is rebased onto the launch. Any other client spawns a
            // visual copy.
            return hasPredictedCopy
                ? RocketLaunchAction.Rebase
                : RocketLaunchAction.SpawnVisual;
        }

        internal static RocketDetonationPlan ResolveDetonation(
            bool isServer,
            bool alreadyDetonated,
            bool localIsShooter,
            bool shooterConnected,
            bool shooterDead,
            bool hasDirectHitEnemy,
            bool selfDamage)
        {
            RocketDetonationPlan plan = new RocketDetonationPlan();
            // A repeat detonation returns the all-false plan, so no second explosion or hit.
            if (alreadyDetonated) return plan;

            plan.SpawnExplosion = true;
            // Only the local shooter is spared, and only while self damage is off.
            plan.SuppressLocalSelfDamage = localIsShooter && !selfDamage;
            if (!hasDirectHitEnemy) return plan;

            // The shooter's own machine applies the hit while connected. isServer is read only
            // once the shooter is gone.
            if (shooterConnected)
            {
                plan.ApplyDirectHit = localIsShooter;
                // A dead shooter still applies the hit but is not credited as attacker.
                plan.DirectHitAttackerIsLocalPlayer =
                    localIsShooter && !shooterDead;
            }
            else
            {
                plan.ApplyDirectHit = isServer;
            }
            return plan;
        }

        // --- contact filter ------------------------------------------------

        // One candidate collider for the flight sweep / fuse. `belongsToShooter`
        // already answers "is this a collider of the shooter's own body" (the
        // caller walks the root chain); the rest is the flight's three
        // families plus the own-hitbox grace.
        internal static bool AcceptsCollider(
            bool fromEnemyQuery,
            bool isTrigger,
            bool isEnemyHitbox,
            bool enemyDead,
            bool belongsToWeapon,
            bool belongsToShooter,
            float ageSeconds)
        {
            // Order matters. Weapon colliders are always refused. The shooter is refused only
            // during the grace, after which the rocket can strike its own shooter.
            if (belongsToWeapon) return false;
            if (belongsToShooter && ageSeconds < ShooterGraceSeconds) return false;
            // Live enemy hitboxes pass even as triggers or from the enemy query.
            if (isEnemyHitbox) return !enemyDead;
            // Everything else must be solid and come from the world query.
            return !isTrigger && !fromEnemyQuery;
        }

        // Fuse distance along one straight flight segment: the sweep distance
        // capped at the segment length. Zero when the sweep reported no
        // positive distance.
        internal static float FuseContactDistance(
            float sweepDistance, float segmentLength)
        {
            // The negated form also maps NaN to zero.
            if (!(sweepDistance > 0f)) return 0f;
            return sweepDistance > segmentLength ? segmentLength
                                                 : sweepDistance;
        }

        // An enemy contact counts at launch when the origin is inside the
        // collider or the contact crosses the flight line; otherwise only
        // once the segment is past the shooter grace and the arming distance.
        internal static bool AcceptsEnemyContactAtLaunch(
            float segmentAge,
            float distanceFromSpawn,
            bool originInsideCollider,
            bool crossesFlightLine)
        {
            if (originInsideCollider | crossesFlightLine) return true;
            // Both thresholds are inclusive: age 0.1 s at 1.75 m arms.
            return segmentAge >= ShooterGraceSeconds
                && distanceFromSpawn >= LaunchArmMeters;
        }

        // An enemy contact beyond the world hit is behind it.
        internal static bool EnemyContactBehindWorldHit(
            float worldDistance,
            bool worldHit,
            float enemySurfaceAlong)
        {
            // A tie counts as behind, so the world surface wins. No world hit means never behind.
            return worldHit && worldDistance <= enemySurfaceAlong;
        }

        internal static RocketDetonateReason ResolveDetonateReason(
            bool struck,
            bool hasEnemy,
            bool hitPlayer)
        {
            // No strike is a timeout even when an enemy is known. Enemy outranks player.
            if (!struck) return RocketDetonateReason.Timeout;
            if (hasEnemy) return RocketDetonateReason.Enemy;
            if (!hitPlayer) return RocketDetonateReason.World;
            return RocketDetonateReason.Player;
        }

        internal static string DetonateReasonLabel(RocketDetonateReason reason)
        {
            switch (reason)
            {
                case RocketDetonateReason.Enemy: return "enemy";
                case RocketDetonateReason.Player: return "player";
                case RocketDetonateReason.World: return "world";
                // Any unlisted value reads as "timeout".
                default: return "timeout";
            }
        }

        // --- wire validation ------------------------------------------------

        internal static RocketLaunchVerdict ValidateLaunch(
            bool holderPresent,
            bool isHeld,
            bool isPocketed,
            bool holderDead,
            bool holderHoldsWeapon,
            bool holderIsWeaponOwner,
            float originX,
            float originY,
            float originZ,
            float dirX,
            float dirY,
            float dirZ,
            float originDistanceFromCamera,
            float secondsSincePreviousLaunch)
        {
            // Checks run in this order and the first failure is the verdict.
            if (!holderPresent || !isHeld || isPocketed || holderDead ||
                !holderHoldsWeapon || !holderIsWeaponOwner)
                return RocketLaunchVerdict.HolderInvalid;
            // Finiteness comes before the length test because NaN fails both range comparisons and
            // would otherwise pass.
            if (!IsFinite(originX) || !IsFinite(originY) ||
                !IsFinite(originZ) || !IsFinite(dirX) || !IsFinite(dirY) ||
                !IsFinite(dirZ))
                return RocketLaunchVerdict.AimInvalid;

            float sq = dirX * dirX + dirY * dirY + dirZ * dirZ;
            if (sq < MinLaunchDirectionSqrMagnitude ||
                sq > MaxLaunchDirectionSqrMagnitude)
                return RocketLaunchVerdict.AimInvalid;
            // The negated comparisons also reject a NaN distance or interval. Exactly 3 m or 0.5 s
            // passes.
            if (!(originDistanceFromCamera <= MaxAimOriginDistanceMeters))
                return RocketLaunchVerdict.OriginTooFar;
            if (!(secondsSincePreviousLaunch >= MinSecondsBetweenLaunches))
                return RocketLaunchVerdict.TooSoon;
            return RocketLaunchVerdict.Accept;
        }

        internal static bool ShouldExpire(
            float ageSeconds,
            float maxFlightSeconds)
        {
            // Inclusive: a rocket at exactly the clamp has expired.
            return ageSeconds >= maxFlightSeconds;
        }

        // A client copy gets the cleanup grace on top of the shared flight
        // clamp.
        internal static bool ClientCopyExpired(
            float ageSeconds,
            float maxFlightSeconds)
        {
            // Example: a 6 s clamp reaps client copies at 8 s.
            return ageSeconds >= maxFlightSeconds + ClientCleanupGraceSeconds;
        }

        internal static bool PredictedCopyExpired(
            bool launchReceived,
            float secondsSinceSpawn)
        {
            // Once the launch has been received, this never expires the copy.
            return !launchReceived &&
                   secondsSinceSpawn >= PredictedLaunchTimeoutSeconds;
        }

        internal static bool UsesSpawnAnchor(
            bool anchorFound,
            float anchorDistanceFromAimOrigin)
        {
            // Inclusive at 2.5 m. No anchor is never used, whatever the distance.
            return anchorFound &&
                   anchorDistanceFromAimOrigin <=
                       MaxSpawnAnchorDistanceFromAimMeters;
        }

        internal static RocketSpawnSource ResolveSpawnCandidate(
            bool seatUsable,
            bool muzzleUsable)
        {
            // Preference is seat, then muzzle, then the aim fallback.
            if (seatUsable) return RocketSpawnSource.Seat;
            return muzzleUsable
                ? RocketSpawnSource.Muzzle
                : RocketSpawnSource.AimFallback;
        }

        internal static RocketSpawnSource ResolveSpawnSource(
            RocketSpawnSource candidate,
            bool pathToCandidateBlocked)
        {
            // A blocked path gives AimOrigin, never AimFallback, whatever the candidate.
            return pathToCandidateBlocked
                ? RocketSpawnSource.AimOrigin
                : candidate;
        }

        // The aim may be deflected only this far.
        internal static bool AcceptsAimCorrection(float correctionDegrees)
        {
            // Inclusive. A NaN angle fails the comparison and is refused.
            return correctionDegrees <= MaxAimCorrectionDegrees;
        }

        // --- reload visibility ---------------------------------------------
        //
        // With an empty magazine the rocket counts as seated once the reload
        // has played for `seatSeconds` at its playback speed.
        internal static bool IsWorldRocketSeated(
            int magazine,
            bool reloading,
            float reloadStartedAt,
            float reloadSpeed,
            float now,
            float seatSeconds)
        {
            // A loaded magazine always counts as seated, reloading or not.
            if (magazine > 0) return true;
            // A negative or NaN start time counts as not started.
            if (!reloading || !(reloadStartedAt >= 0f)) return false;
            float speed = reloadSpeed > MinSeatPlaybackSpeed
                ? reloadSpeed : MinSeatPlaybackSpeed;
            // Example: seatSeconds 0.8 at speed 0.5 seats 1.6 s after the start.
            return (now - reloadStartedAt) * speed >= seatSeconds;
        }

        internal static RocketSeatPoseCorrection ResolveSeatPoseCorrection(
            bool seatVisible,
            bool propShowsRocketOut,
            bool propInTransition,
            bool reloading)
        {
            // No correction while the seat is hidden, the prop shows the rocket in, or a
            // transition is playing.
            if (!seatVisible || !propShowsRocketOut || propInTransition)
                return RocketSeatPoseCorrection.None;
            return reloading
                ? RocketSeatPoseCorrection.Reload
                : RocketSeatPoseCorrection.Hold;
        }

        // Clip-local seconds to the normalized time the parked clips are
        // played at, finite and below MaxReloadPoseNormalizedTime. Negative,
        // NaN and a non-positive clip length give 0.
        internal static float ReloadPoseNormalizedTime(
            float clipSeconds,
            float clipLength)
        {
            if (!(clipSeconds >= 0f)) return 0f;
            if (!(clipLength > 0f)) return 0f;
            float t = clipSeconds / clipLength;
            // Also catches NaN from an infinite length. Example: 1.5 s of a 2 s clip gives 0.75,
            // and 2 s gives 0.999.
            if (!(t > 0f)) return 0f;
            return t < MaxReloadPoseNormalizedTime
                ? t : MaxReloadPoseNormalizedTime;
        }

        internal static float ClampVisualScale(float value)
        {
            // Non-finite input, infinity included, falls to the minimum of 1.
            if (!IsFinite(value)) return MinVisualScale;
            return Math.Max(MinVisualScale,
                Math.Min(MaxVisualScale, value));
        }

        internal static float ClampEffectScale(float value)
        {
            // Non-finite input gives the neutral 1, not the minimum.
            if (!IsFinite(value)) return 1f;
            return Math.Max(MinEffectScale,
                Math.Min(MaxEffectScale, value));
        }

        internal static float ClampBlastAudibleRange(float meters)
        {
            // Non-finite input, infinity included, gives 150 m, not a bound.
            if (!IsFinite(meters)) return 150f;
            return Math.Max(MinBlastAudibleRangeMeters,
                Math.Min(MaxBlastAudibleRangeMeters, meters));
        }

        internal static bool ExhaustLit(float flightAgeSeconds)
        {
            // Inclusive at 0.06 s.
            return flightAgeSeconds >= ExhaustDelaySeconds;
        }

        // Blast play gain over a normalized distance curve:
        // distance / audible range through
        // { 0, 1 | 0.04, 1 | 0.15, 0.7 | 0.4, 0.42 | 0.7, 0.22 | 1, 0 }.
        internal static readonly float[] BlastRolloffTimes =
            new float[] { 0f, 0.04f, 0.15f, 0.4f, 0.7f, 1f };
        /// <summary>
        /// Must match BlastRolloffTimes in length. Times must ascend from 0 to 1, since the loop
        /// reads both by index.
        /// </summary>
        internal static readonly float[] BlastRolloffGains =
            new float[] { 1f, 1f, 0.7f, 0.42f, 0.22f, 0f };
        internal static float BlastGain(
            float distanceMeters,
            float audibleRangeMeters)
        {
            if (distanceMeters <= 0f) return 1f;
            // The divisor is clamped to at least 30 m, so never zero. Example: 27.5 m over 100 m
            // is 0.275, halfway from 0.15 to 0.4, giving 0.7 - 0.14 = 0.56.
            float time = distanceMeters /
                ClampBlastAudibleRange(audibleRangeMeters);
            if (time >= 1f) return 0f;
            for (int i = 1; i < BlastRolloffTimes.Length; i++)
            {
                if (time <= BlastRolloffTimes[i])
                {
                    float span = BlastRolloffTimes[i] -
                        BlastRolloffTimes[i - 1];
                    float u = (time - BlastRolloffTimes[i - 1]) / span;
                    return BlastRolloffGains[i - 1] +
                        u * (BlastRolloffGains[i] -
                             BlastRolloffGains[i - 1]);
                }
            }
            // Reached only by a NaN distance, which is silenced.
            return 0f;
        }

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
