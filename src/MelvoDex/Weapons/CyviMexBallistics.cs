/*
 * Resolves one firearm shot into a list of impacts and applies its damage. Each pellet gets a
 * seeded spread direction and is traced through world geometry, possibly bent through redirect
 * crossings, and a sphere sweep along each straight segment picks the nearest valid enemy hitbox.
 * The pellet's first enemy or world impact becomes a WeaponHit in a static list that is returned
 * to the caller. Enemy damage is applied only on the host. Capped weapons collect pellet force per
 * creature and apply it once after all pellets, and fractional-force weapons carry remainders per
 * creature between hits. The local player is then tested separately against the unspread forward
 * ray, and when the legacy flag is set, one older whole-shot sweep replaces the per-pellet enemy
 * pass.
 */
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class CyviMexBallistics
    {
        /// <summary>
        /// Layer mask with only bit 19 set; every enemy sweep and tube overlap in this class uses
        /// it, while world traces use WorldMask.
        /// </summary>
        private const int EnemyMask = 1 << 19;
        /// <summary>
        /// Applies only to the first segment: a world hit closer than this does not stop the pellet
        /// there, so no world impact is recorded and the enemy sweep gets the full remaining range.
        /// Hits after a crossing count at any distance.
        /// </summary>
        private const float MinimumImpactDistance = 0.05f;
        /// <summary>
        /// The enemy cast starts this far behind the segment origin and reaches this much further,
        /// so its centre line still ends at the segment's end.
        /// </summary>
        private const float EnemyCastBackoffMeters = 1f;

        /// <summary>
        /// When true, the per-pellet enemy sweep is skipped entirely and ResolveEnemyDamageLegacy
        /// runs once on the host after all pellets.
        /// </summary>
        internal static bool LegacyEnemySpherecast;

        /// <summary>
        /// Shared hit buffer for both enemy sweeps; at most 16 hits are reported per cast, and its
        /// indices line up with EnemyCandidates and EnemyCandidateTargets.
        /// </summary>
        private static readonly RaycastHit[] EnemyHits = new RaycastHit[16];
        /// <summary>
        /// The list ResolveShot returns; it is cleared at the start of every call, so a caller that
        /// keeps hits past the next shot must copy them.
        /// </summary>
        private static readonly List<WeaponHit> HitsThisShot = new List<WeaponHit>(16);
        /// <summary>
        /// Parallel to EnemyHits: entry i describes hit i, and EnemyHitSelection.Choose reads only
        /// these.
        /// </summary>
        private static readonly EnemyHitSelection.Candidate[] EnemyCandidates = new EnemyHitSelection.Candidate[16];
        /// <summary>
        /// Also parallel to EnemyHits; only the chosen index is read back.
        /// </summary>
        private static readonly EnemyCandidateTarget[] EnemyCandidateTargets = new EnemyCandidateTarget[16];
        /// <summary>
        /// Capsule overlap results used to judge start-inside hits; a full buffer is treated as
        /// saturated because colliders past 16 cannot be seen.
        /// </summary>
        private static readonly Collider[] EnemyTubeHits = new Collider[16];

        // Creatures already damaged by this pellet. A creature's separate hitboxes all
        // report the same main script, so without a dedupe one pellet could land twice.
        private static readonly List<EnemyAI> HitEnemiesThisPellet = new List<EnemyAI>(8);

        // Creatures already silver-killed during this shot, so adjacent pellets of one
        // shot do not send the kill twice for the same creature.
        private static readonly List<EnemyAI> SilverKillsThisShot = new List<EnemyAI>(2);

        /// <summary>
        /// Fractional enemy force carried between hits, keyed per creature.
        /// </summary>
        private static readonly EnemyForceCarry<Object> FractionalForceCarry = new EnemyForceCarry<Object>();

        /// <summary>
        /// Cached once so every Prune call reuses one delegate instead of converting the method
        /// group each time.
        /// </summary>
        private static readonly System.Predicate<Object> EnemyGoneCheck = IsEnemyGone;

        // Capped force (FirearmEnemyForceRules), flushed per creature when the shot ends.
        private static readonly List<ShotForceEntry> ShotForceThisShot = new List<ShotForceEntry>(8);

        /// <summary>
        /// Falls back to -1, every layer, when there is no StartOfRound instance.
        /// </summary>
        private static int WorldMask =>
            StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        /// <summary>
        /// Every pellet, the capped-force flush, the redirect report and the local player check run
        /// in this order within one call. The same seed gives the same pellet directions.
        /// </summary>
        internal static List<WeaponHit> ResolveShot(
            CyviMexBase weapon,
            WeaponConfig config,
            Vector3 origin,
            Vector3 forward,
            uint seed,
            float effectiveSpreadDegrees,
            PlayerControllerB firedBy,
            LguShotModifiers lgu
        )
        {
            // Per-shot state is cleared before the null check, so even an empty result leaves no
            // hits, silver kills or pending force from an earlier shot.
            HitsThisShot.Clear();
            SilverKillsThisShot.Clear();
            ShotForceThisShot.Clear();
            if (config == null)
            {
                return HitsThisShot;
            }

            // Floors keep the loop and falloff sane: PelletCount 0 still fires one pellet, and a
            // MaxRangeMeters of 0 traces 1 m.
            int pelletCount = Mathf.Max(1, config.PelletCount);
            float range = Mathf.Max(1f, config.MaxRangeMeters);
            float shotRange = LguFirearmMath.ScaleRange(range, lgu.RangeMultiplier);
            int worldMask = WorldMask;
            // With no NetworkManager the game counts as host, so damage still applies offline.
            bool host = NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer;

            // Host-side corrections. Damage is host-authoritative, so these only ever
            // matter on the host's pass.
            float hostDamageMultiplier = 1f;
            bool hostConfirmSilver = false;
            // World traces always use the scaled shotRange, but enemy reach and falloff use this
            // value. For example, range 40 with RangeMultiplier 1.5 traces 60 m, yet when the host
            // does not apply the long barrel, enemies are only reached and scaled over 40 m.
            float hostCombinedRange = shotRange;
            if (host)
            {
                // The damage multiplier stays 1 unless the bridge reports the host applies it, so
                // the modifier is not counted when the host does not apply it.
                if (lgu.DamageMultiplier != 1f && LguFirearmBridge.HostAppliesHollowPoint)
                {
                    hostDamageMultiplier = lgu.DamageMultiplier;
                }
                if (lgu.RangeMultiplier != 1f && !LguFirearmBridge.HostAppliesLongBarrel)
                {
                    hostCombinedRange = range;
                }
                // Silver kills require both the shot modifier and the host bridge to allow them.
                hostConfirmSilver = lgu.SilverBullets && LguFirearmBridge.HostAppliesSilverBullets();
            }
            // A negative spread is clamped to zero, which makes every pellet fly straight along
            // forward.
            float effectiveCone = Mathf.Max(0f, effectiveSpreadDegrees);
            IShotRedirectProvider redirects = ExternalWeapons.LiveShotRedirect;
            ShotRedirect firstShotRedirect = default;
            bool hasFirstShotRedirect = false;
            // The largest segment count any pellet used; a value above 1 means some crossing
            // happened and the shot is reported to the redirect provider.
            int maxSegments = 1;

            for (int p = 0; p < pelletCount; p++)
            {
                // Spread depends only on forward, cone, seed and pellet index, so any caller with
                // the same inputs gets the same pellet directions.
                Vector3 pelletDirection = ApplySpread(forward, effectiveCone, seed, p);
                Vector3 segmentOrigin = origin;
                Vector3 direction = pelletDirection;
                float travelled = 0f;
                // remaining shrinks by each crossing's consumed length, while travelled grows by
                // the same amount, so their sum stays shotRange.
                float remaining = shotRange;
                int crossings = 0;

                // One iteration per straight segment; the loop ends on an enemy hit, on a world
                // hit or on running out of range, none of which crosses.
                while (true)
                {
                    // Triggers are ignored, so only solid geometry can stop the pellet.
                    bool worldHit = Physics.Raycast(
                        segmentOrigin,
                        direction,
                        out RaycastHit hit,
                        remaining,
                        worldMask,
                        QueryTriggerInteraction.Ignore
                    );
                    bool validWorld = worldHit && (crossings > 0 || hit.distance >= MinimumImpactDistance);

                    ShotRedirect redirect = default;
                    // The provider is asked even when nothing was hit, and it receives the world
                    // hit details so it can decide whether this segment crosses. Once MaxRedirects
                    // crossings are used, the pellet travels straight until it stops.
                    bool crossed = redirects != null
                        && crossings < redirects.MaxRedirects
                        && redirects.TryRedirect(
                            segmentOrigin,
                            direction,
                            remaining,
                            worldHit,
                            hit.point,
                            hit.distance,
                            out redirect
                        );

                    // The segment's length: the provider's consumed length on a crossing, else the
                    // distance to a valid wall, else everything left.
                    float consumed = crossed
                        ? redirect.Consumed
                        : (validWorld ? hit.distance : remaining);
                    // Range modifiers own the cap: a portal crossing never buys past them.
                    float segmentReach = Mathf.Min(consumed, hostCombinedRange - travelled);

                    if (WeaponHitResolutionDiagnostics.Enabled)
                    {
                        WeaponHitResolutionDiagnostics.Segment(
                            config.Id,
                            seed,
                            p,
                            crossings,
                            host,
                            firedBy,
                            segmentOrigin,
                            direction,
                            worldHit,
                            validWorld,
                            hit,
                            consumed,
                            segmentReach
                        );
                    }

                    // Clients run this too, with host false, so they find the same impact point
                    // without applying damage.
                    EnemyPelletHit enemy = segmentReach > 0f
                        && !LegacyEnemySpherecast
                            ? ResolvePelletEnemies(
                                weapon,
                                config,
                                segmentOrigin,
                                direction,
                                segmentReach,
                                travelled,
                                host,
                                firedBy,
                                hostCombinedRange,
                                hostDamageMultiplier,
                                hostConfirmSilver,
                                seed,
                                p
                            )
                            : default;

                    if (WeaponHitResolutionDiagnostics.Enabled)
                    {
                        WeaponHitResolutionDiagnostics.FlushInventories();
                    }

                    // An enemy closer than the segment's end wins over both the wall and the
                    // crossing, and ends the pellet.
                    if (enemy.Hit)
                    {
                        // SurfaceIndex -1 marks an enemy impact; world impacts get a classified
                        // surface.
                        HitsThisShot.Add(new WeaponHit
                        {
                            Point = enemy.Point,
                            Normal = enemy.Normal,
                            Collider = enemy.Collider,
                            Distance = enemy.Distance,
                            HitEnemy = true,
                            SurfaceIndex = -1,
                        });
                        // Only one impact per pellet is ever recorded.
                        break;
                    }

                    // Without a crossing the pellet stops here; if the world hit was too close on
                    // the first segment, nothing is recorded at all.
                    if (!crossed)
                    {
                        if (validWorld)
                        {
                            HitsThisShot.Add(new WeaponHit
                            {
                                Point = hit.point,
                                Normal = hit.normal,
                                Collider = hit.collider,
                                Distance = travelled + hit.distance,
                                HitEnemy = false,
                                SurfaceIndex = WeaponSurfaceClassifier.ResolveSurfaceIndex(hit.collider),
                            });
                        }
                        break;
                    }

                    // Only the first crossing of the whole shot is kept, and it is what
                    // ReportShotThrough receives.
                    if (!hasFirstShotRedirect)
                    {
                        firstShotRedirect = redirect;
                        hasFirstShotRedirect = true;
                    }
                    travelled += redirect.Consumed;
                    remaining -= redirect.Consumed;
                    // The next segment starts at the exit with the exit direction, and its world
                    // raycast uses the reduced remaining range.
                    segmentOrigin = redirect.ExitOrigin;
                    direction = redirect.ExitDirection;
                    crossings++;
                }

                // Segments for this pellet are crossings plus one; e.g. two crossings make three
                // segments.
                if (crossings + 1 > maxSegments)
                {
                    maxSegments = crossings + 1;
                }
            }

            // Capped damage: one application per creature, summed over the pellets that
            // landed on it, capped by how far the nearest one went.
            if (ShotForceThisShot.Count > 0)
            {
                // Runs after every pellet has been recorded, so each capped creature takes one
                // combined hit per shot.
                FlushShotForce(config, firedBy, hostDamageMultiplier, hostConfirmSilver, seed);
            }

            if (maxSegments > 1)
            {
                // redirects is non-null here, because a crossing can only be counted when a
                // provider exists.
                redirects.ReportShotThrough(in firstShotRedirect, config.Id, maxSegments);
            }

            // Runs on every machine and uses the unspread forward ray with the scaled shotRange,
            // separate from the pellet traces above.
            ResolveLocalPlayerDamage(config, origin, forward, firedBy, redirects, shotRange);

            // The legacy pass deals damage, so it runs on the host only.
            if (LegacyEnemySpherecast && host)
            {
                ResolveEnemyDamageLegacy(
                    weapon,
                    config,
                    origin,
                    forward,
                    hostCombinedRange,
                    firedBy,
                    hostDamageMultiplier,
                    hostConfirmSilver,
                    seed
                );
            }

            return HitsThisShot;
        }

        /// <summary>
        /// Picks a direction inside a cone of spreadDegrees around forward. Taking the square root
        /// of u2 spreads pellets evenly over the cone's area rather than bunching them at the
        /// centre. Example: spread 10° with u2 = 0.25 gives a deviation of 5°.
        /// </summary>
        private static Vector3 ApplySpread(Vector3 forward, float spreadDegrees, uint seed, int pelletIndex)
        {
            if (spreadDegrees <= 0f)
            {
                return forward.normalized;
            }

            uint h = Hash(seed, (uint)pelletIndex);
            // The hash's low 16 bits give the rotation around the axis, and its high 16 bits give
            // the distance from the axis; both fall in 0 to 1.
            float u1 = (h & 0xFFFF) / 65535f;
            float u2 = ((h >> 16) & 0xFFFF) / 65535f;
            float angle = u1 * Mathf.PI * 2f;
            float deviation = Mathf.Sqrt(u2) * spreadDegrees;
            Vector3 axis = forward.normalized;
            Vector3 side =
                Vector3.Normalize(Vector3.Cross(Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up, axis));
            Vector3 side2 = Vector3.Cross(axis, side);
            Vector3 spreadAxis = side * Mathf.Cos(angle) + side2 * Mathf.Sin(angle);
            // Rotating about an axis perpendicular to forward tilts it by exactly deviation
            // degrees, in the direction chosen by angle.
            return Quaternion.AngleAxis(deviation, spreadAxis) * axis;
        }

        /// <summary>
        /// Deterministic integer mixing of seed and pellet index; equal inputs always give equal
        /// output, so every machine derives the same spread.
        /// </summary>
        private static uint Hash(uint a, uint b)
        {
            uint x = a ^ (b * 2654435769u);
            x = (x ^ (x >> 15)) * 739982445u;
            x = (x ^ (x >> 12)) * 695872825u;
            return x ^ (x >> 15);
        }

        /// <summary>
        /// Sweeps one segment for enemy hitboxes, filters the candidates, lets
        /// EnemyHitSelection.Choose pick one, and applies damage when applyDamage is set. It
        /// returns no hit when nothing is chosen.
        /// </summary>
        private static EnemyPelletHit ResolvePelletEnemies(
            CyviMexBase weapon,
            WeaponConfig config,
            Vector3 origin,
            Vector3 direction,
            float reach,
            float travelled,
            bool applyDamage,
            PlayerControllerB firedBy,
            float falloffRange,
            float damageMultiplier,
            bool silverBullets,
            uint seed,
            int pelletIndex
        )
        {
            var noHit = new EnemyPelletHit();
            HitEnemiesThisPellet.Clear();
            // The radius is floored at 0.01 so a zero or negative config value still sweeps a thin
            // sphere.
            float radius = Mathf.Max(0.01f, config.EnemyCastRadiusMeters);
            // Step back by the backoff distance and sweep forward past the segment by the
            // same amount, so a creature the segment starts inside is still swept.
            Ray castRay = new Ray(origin - direction * EnemyCastBackoffMeters, direction);
            // Example: a reach of 4 casts from 1 m behind the origin over 5 m.
            float castReachPast = reach + EnemyCastBackoffMeters;
            int hitCount = Physics.SphereCastNonAlloc(
                castRay,
                radius,
                EnemyHits,
                castReachPast,
                EnemyMask,
                QueryTriggerInteraction.Collide
            );
            bool diagnose = WeaponHitResolutionDiagnostics.Enabled;
            if (diagnose)
            {
                WeaponHitResolutionDiagnostics.CastHeader(
                    castRay.origin,
                    direction,
                    radius,
                    castReachPast,
                    hitCount,
                    EnemyHits.Length
                );
            }
            int worldMask = WorldMask;
            // A probe point one radius ahead, but never past the segment's end; e.g. a radius of
            // 0.3 with a reach of 0.1 puts it 0.1 ahead. It is used for closest points and as the
            // tube's start.
            Vector3 sphereCenter = origin + direction * Mathf.Min(radius, reach);
            // -1 means the tube overlap has not run yet; it runs at most once per call and only if
            // some hit started inside.
            int tubeCount = -1;

            for (int i = 0; i < hitCount; i++)
            {
                // Invalidate stale entries from a previous pellet; Choose skips them.
                EnemyCandidates[i] = default;
                Transform hitTransform = EnemyHits[i].transform;
                if (hitTransform == null)
                {
                    if (diagnose)
                        WeaponHitResolutionDiagnostics.Candidate(
                            i,
                            EnemyHits[i],
                            origin,
                            worldMask,
                            "skip:noTransform"
                        );
                    continue;
                }
                // Hits without an EnemyAICollisionDetect on their own transform are skipped; the
                // IHittable is fetched alongside for classification.
                EnemyAICollisionDetect detect = ResolveEnemyHitbox(hitTransform, out IHittable hittable);
                if (detect == null)
                {
                    if (diagnose)
                        WeaponHitResolutionDiagnostics.Candidate(
                            i,
                            EnemyHits[i],
                            origin,
                            worldMask,
                            "skip:noDetect"
                        );
                    continue;
                }

                if (
                    weapon != null
                    && weapon.HeldByEnemy != null
                    && weapon.HeldByEnemy == detect.mainScript
                )
                {
                    // An enemy holding the weapon must not hit its own body.
                    if (diagnose)
                        WeaponHitResolutionDiagnostics.Candidate(
                            i,
                            EnemyHits[i],
                            origin,
                            worldMask,
                            "skip:holder"
                        );
                    continue;
                }

                Vector3 candidatePoint = EnemyHits[i].point;
                Vector3 candidateNormal = EnemyHits[i].normal;
                // A distance of exactly 0 marks a collider the cast started inside of.
                bool startingInside = EnemyHits[i].distance == 0f;
                string containment = "no";
                if (startingInside)
                {
                    // A start-inside overlap reports distance 0 at an undefined depth, so
                    // the point is rebuilt from the collider and accepted only in front.
                    Collider overlapCollider = EnemyHits[i].collider;
                    if (tubeCount < 0)
                    {
                        // The capsule runs from the probe to the segment's end, so it catches
                        // colliders the segment really passes through.
                        tubeCount = Physics.OverlapCapsuleNonAlloc(
                            sphereCenter,
                            origin + direction * reach,
                            radius,
                            EnemyTubeHits,
                            EnemyMask,
                            QueryTriggerInteraction.Collide
                        );
                    }
                    bool knowsPoint = TryClosestPointOn(
                        overlapCollider,
                        sphereCenter,
                        out candidatePoint
                    );
                    // An overlap gives no usable normal, so the impact faces straight back along
                    // the shot.
                    candidateNormal = -direction;
                    // This is positive when the rebuilt point lies ahead of the segment origin
                    // along the shot.
                    float frontPlane = Vector3.Dot(candidatePoint - origin, direction);
                    bool tubeHit = InEnemyTube(overlapCollider, tubeCount);
                    // With the buffer full, a collider missing from it may simply have been cut
                    // off, so tubeHit alone cannot rule it out.
                    bool saturated = tubeCount == EnemyTubeHits.Length;
                    // The accept rule is left entirely to EnemyHitSelection; this only gathers its
                    // inputs.
                    bool front = EnemyHitSelection.AcceptStartInside(
                        knowsPoint,
                        frontPlane,
                        tubeHit,
                        saturated,
                        (candidatePoint - sphereCenter).sqrMagnitude,
                        radius * radius
                    );
                    if (diagnose)
                    {
                        bool ambiguous = saturated && !tubeHit;
                        containment = !knowsPoint
                            ? "unsupported"
                            : front
                                ? (ambiguous ? "front(saturated)" : "front")
                                : (ambiguous ? "behind(saturated)" : "behind");
                    }
                    if (!front)
                    {
                        if (diagnose)
                            WeaponHitResolutionDiagnostics.Candidate(
                                i,
                                EnemyHits[i],
                                origin,
                                worldMask,
                                knowsPoint ? "skip:startInsideBehind" : "skip:startInsideUnsupported",
                                containment,
                                knowsPoint ? candidatePoint : (Vector3?)null
                            );
                        continue;
                    }
                }
                // The line runs from the segment origin, not the cast's backed-off start, so only
                // geometry on the real path blocks.
                if (
                    Physics.Linecast(
                        origin,
                        candidatePoint,
                        worldMask,
                        QueryTriggerInteraction.Ignore
                    )
                )
                {
                    // Geometry in between: a real blocker, not sphere fatness.
                    if (diagnose)
                        WeaponHitResolutionDiagnostics.Candidate(
                            i,
                            EnemyHits[i],
                            origin,
                            worldMask,
                            "skip:blocked",
                            containment,
                            candidatePoint
                        );
                    continue;
                }
                // A hittable that does not classify as None still becomes a valid candidate, just
                // marked as not damageable.
                EnemyHitCosmeticReason receptivity = ClassifyHittable(hittable);
                EnemyCandidates[i] = new EnemyHitSelection.Candidate
                {
                    Valid = true,
                    Damageable = receptivity == EnemyHitCosmeticReason.None,
                    Distance = Vector3.Distance(origin, candidatePoint),
                };
                EnemyCandidateTargets[i] = new EnemyCandidateTarget
                {
                    Point = candidatePoint,
                    Normal = candidateNormal,
                    Detect = detect,
                    Hittable = hittable,
                };
                if (diagnose)
                    WeaponHitResolutionDiagnostics.Candidate(
                        i,
                        EnemyHits[i],
                        origin,
                        worldMask,
                        "valid",
                        containment,
                        candidatePoint,
                        receptivity
                    );
            }

            if (diagnose)
                WeaponHitResolutionDiagnostics.Overlaps(
                    castRay.origin,
                    origin,
                    radius,
                    EnemyMask
                );

            // Only the first hitCount entries are considered, and a negative result means no
            // candidate qualified.
            int chosen = EnemyHitSelection.Choose(EnemyCandidates, hitCount);
            if (chosen < 0)
            {
                if (diagnose)
                    WeaponHitResolutionDiagnostics.Result(-1, default, false, 0f, 0f, 0, null);
                return noHit;
            }
            bool damageable = EnemyCandidates[chosen].Damageable;
            float chosenDistance = EnemyCandidates[chosen].Distance;

            EnemyCandidateTarget target = EnemyCandidateTargets[chosen];
            EnemyAICollisionDetect detectToHit = target.Detect;
            var hit = new EnemyPelletHit
            {
                Hit = true,
                Point = target.Point,
                Normal = target.Normal,
                Collider = EnemyHits[chosen].collider,
                Distance = travelled + chosenDistance,
            };

            // Damage is applied only when asked to and only to a damageable target.
            bool enemyDamageApplied = false;
            string enemyDamageOutcome = null;
            int enemyForceValue = 0;
            bool alreadyHit = false;
            // Clients pass applyDamage false and cosmetic targets are not damageable, so both
            // still return an impact point with no damage.
            if (applyDamage && damageable)
            {
                alreadyHit =
                    detectToHit.mainScript != null && HitEnemiesThisPellet.Contains(detectToHit.mainScript);
                if (!alreadyHit)
                {
                    // A fixed EnemyForce takes precedence; caps apply only when there is no fixed
                    // force and at least one cap band is positive.
                    bool enemyCapped = config.EnemyForce == null && IsShotCapped(config);
                    if (enemyCapped)
                    {
                        // Capped weapons record the pellet and apply once per creature at
                        // the end of the shot, capped by the summed force of its landed
                        // pellets and the range of the nearest.
                        int pelletForce = ForceAtDistance(config, hit.Distance, falloffRange);
                        RecordShotForce(detectToHit, target.Hittable, direction, pelletForce, hit.Distance);
                        if (detectToHit.mainScript != null)
                        {
                            HitEnemiesThisPellet.Add(detectToHit.mainScript);
                        }
                        if (diagnose)
                        {
                            enemyDamageOutcome = "deferred(cap)";
                            enemyForceValue = pelletForce;
                        }
                    }
                    else
                    {
                        float previousRemainder = 0f;
                        // A fixed EnemyForce goes through the per-creature fractional carry.
                        // Otherwise the distance falloff is dithered to an integer using the seed
                        // and pellet index.
                        int force = config.EnemyForce != null
                            ? ConsumeFractionalForce(config.EnemyForce.Value, damageMultiplier,
                                detectToHit, out previousRemainder)
                            : LguFirearmMath.DitherForce(ForceAtDistance(config, hit.Distance, falloffRange), damageMultiplier, seed, pelletIndex);
                        // A fractional force calls Hit even at force 0, so a failed hit
                        // can hand its remainder back.
                        enemyDamageApplied = force > 0 | (config.EnemyForce != null)
                            && target.Hittable.Hit(force, direction, firedBy, true);
                        if (config.EnemyForce != null)
                        {
                            // A rejected hit puts back the remainder held before this pellet, so
                            // the carried fraction is not lost.
                            if (!enemyDamageApplied)
                            {
                                FractionalForceCarry.Restore(
                                    EnemyForceKey(detectToHit),
                                    previousRemainder
                                );
                            }
                            // Drops the carry of a creature that this hit killed.
                            ForgetIfDead(detectToHit);
                        }
                        if (diagnose)
                        {
                            enemyForceValue = force;
                            enemyDamageOutcome = force <= 0 && config.EnemyForce == null
                                ? "force0"
                                : (enemyDamageApplied ? "Hit=true" : "Hit=false");
                        }
                        if (enemyDamageApplied)
                        {
                            // Counted once, only when an enemy is actually damaged.
                            HitConfirmNet.ServerConfirmRemoteShooter(
                                firedBy,
                                HitConfirmKind.Gun,
                                force
                            );
                            if (detectToHit.mainScript != null)
                            {
                                HitEnemiesThisPellet.Add(detectToHit.mainScript);
                            }
                            // A silver kill is tried only after real damage landed.
                            if (silverBullets)
                            {
                                KillWithSilverBullets(detectToHit.mainScript);
                            }
                        }
                    }
                }
            }

            // Overrides the diagnostic label for the three cases that never reached a Hit call.
            if (diagnose && (!applyDamage || !damageable || alreadyHit))
            {
                enemyDamageOutcome = !applyDamage
                    ? "notCalled(client)"
                    : !damageable
                        ? "notCalled(cosmetic)"
                        : "notCalled(dedupe)";
            }

            if (diagnose)
                WeaponHitResolutionDiagnostics.Result(
                    chosen,
                    EnemyHits[chosen],
                    damageable,
                    chosenDistance,
                    hit.Distance,
                    enemyForceValue,
                    enemyDamageOutcome
                );

            return hit;
        }

        // Returns the hit transform's EnemyAICollisionDetect and, when there is one, its
        // IHittable so the caller can classify it without resolving it again.
        private static EnemyAICollisionDetect ResolveEnemyHitbox(Transform hitTransform, out IHittable hittable)
        {
            hittable = null;
            EnemyAICollisionDetect detect = hitTransform.GetComponent<EnemyAICollisionDetect>();
            if (detect != null)
            {
                // hittable stays null when the same transform has no IHittable.
                hitTransform.TryGetComponent(out hittable);
            }
            return detect;
        }

        private static EnemyHitCosmeticReason ClassifyHittable(IHittable hittable)
        {
            // Non-detect hittables pass only whether they exist; a detect also reports its
            // grounded-only, always-hit and main-script flags.
            EnemyAICollisionDetect detect = hittable as EnemyAICollisionDetect;
            if (detect == null)
            {
                return EnemyHitSelection.Classify(hittable != null, false, false, false, false);
            }
            return EnemyHitSelection.Classify(
                true,
                true,
                detect.onlyCollideWhenGrounded,
                detect.alwaysAllowHitting,
                detect.mainScript != null);
        }

        private static bool InEnemyTube(Collider collider, int tubeCount)
        {
            for (int i = 0; i < tubeCount; i++)
            {
                // Casting to object makes this a plain reference comparison.
                if (EnemyTubeHits[i] == (object)collider)
                {
                    return true;
                }
            }
            return false;
        }

        // Supported only for box, sphere, capsule and convex mesh colliders.
        private static bool TryClosestPointOn(Collider collider, Vector3 probe, out Vector3 point)
        {
            bool supported = collider is BoxCollider ||
                collider is SphereCollider ||
                collider is CapsuleCollider ||
                (collider is MeshCollider mesh && mesh.convex);
            // Unsupported shapes return false with a default point, which reaches
            // AcceptStartInside as knowsPoint false.
            point = supported ? collider.ClosestPoint(probe) : default;
            return supported;
        }

        private static void KillWithSilverBullets(EnemyAI enemy)
        {
            // Only the Dress Girl is instakilled, once per shot.
            if (
                enemy is not DressGirlAI
                || enemy.isEnemyDead
                || enemy.enemyType == null
                || enemy.NetworkObject == null
                || !enemy.NetworkObject.IsSpawned
            )
            {
                return;
            }

            // The list is cleared at the start of each ResolveShot, so one creature gets at most
            // one kill per shot.
            if (SilverKillsThisShot.Contains(enemy))
            {
                return;
            }
            SilverKillsThisShot.Add(enemy);

            // KillEnemy runs with destruction allowed, turning the flag on when the enemy type has
            // it off.
            if (!enemy.enemyType.canBeDestroyed)
            {
                enemy.enemyType.canBeDestroyed = true;
            }
            enemy.KillEnemy(true);
        }

        private static bool IsShotCapped(WeaponConfig config)
        {
            // True when any band has a positive cap.
            return config.EnemyShotForceCapNear > 0
                || config.EnemyShotForceCapMid > 0
                || config.EnemyShotForceCapFar > 0;
        }

        private static int CapOrUncapped(int cap)
        {
            // A cap of zero or below means that band is unlimited; e.g. 0 becomes int.MaxValue.
            return cap <= 0 ? int.MaxValue : cap;
        }

        // The enemy's main script, so every hittable on one creature shares a latch.
        // No mainScript: fall back to the detect object, its own latch.
        private static Object EnemyForceKey(EnemyAICollisionDetect detect)
        {
            return detect.mainScript != null ? detect.mainScript : detect;
        }

        private static bool IsEnemyGone(Object key)
        {
            // Object here is UnityEngine.Object, so == null is also true for a destroyed creature,
            // and dead EnemyAI keys count as gone too.
            return key == null || (key is EnemyAI enemyAI && enemyAI.isEnemyDead);
        }

        /// <summary>
        /// Adds this enemy's exact (un-dithered) force into its latch and applies the
        /// whole units. Prunes the latch first, so a creature that has died since the
        /// latch was touched no longer pins a carry.
        /// </summary>
        private static int ConsumeFractionalForce(
            float enemyForce,
            float damageMultiplier,
            EnemyAICollisionDetect detect,
            out float previous
        )
        {
            FractionalForceCarry.Prune(EnemyGoneCheck);
            // The creature's own latch receives the multiplied exact force, e.g. 0.4 × 1.5 = 0.6,
            // and previous receives the remainder held before, for Restore on a failed hit.
            return FractionalForceCarry.Consume(
                EnemyForceKey(detect),
                enemyForce * damageMultiplier,
                out previous
            );
        }

        private static void ForgetIfDead(EnemyAICollisionDetect detect)
        {
            // Only main scripts are forgotten here; detect-keyed carries are removed later by
            // Prune once that object is destroyed.
            EnemyAI main = detect.mainScript;
            if (main != null && main.isEnemyDead)
            {
                FractionalForceCarry.Forget(main);
            }
        }

        /// <summary>
        /// Clears every carried fractional enemy force.
        /// </summary>
        internal static void ResetEnemyForceCarry()
        {
            FractionalForceCarry.Clear();
        }

        /// <summary>
        /// Hit-point data kept beside each candidate and read back only for the chosen index.
        /// </summary>
        private struct EnemyCandidateTarget
        {
            public Vector3 Point;
            public Vector3 Normal;
            public EnemyAICollisionDetect Detect;
            public IHittable Hittable;
        }

        /// <summary>
        /// One segment's enemy result; the default value, with Hit false, means no enemy was hit.
        /// </summary>
        private struct EnemyPelletHit
        {
            public bool Hit;
            public Vector3 Point;
            public Vector3 Normal;
            public Collider Collider;
            public float Distance;
        }

        /// <summary>
        /// Per-creature totals for one capped shot; Detect, Hittable and Direction come from the
        /// first pellet that landed.
        /// </summary>
        private struct ShotForceEntry
        {
            public Object Key;
            public EnemyAICollisionDetect Detect;
            public IHittable Hittable;
            public Vector3 Direction;
            public int Sum;
            public float Nearest;
        }

        // Each pellet that lands on a capped enemy adds its force; the summed force and
        // the range of the nearest pellet are applied once per creature at the end of
        // the shot (FlushShotForce).
        private static void RecordShotForce(
            EnemyAICollisionDetect detect,
            IHittable hittable,
            Vector3 direction,
            int pelletForce,
            float distance
        )
        {
            // A linear search keyed by creature; a shot touches few creatures, so the list stays
            // short.
            Object key = EnemyForceKey(detect);
            for (int i = 0; i < ShotForceThisShot.Count; i++)
            {
                ShotForceEntry entry = ShotForceThisShot[i];
                if (entry.Key != key)
                {
                    continue;
                }
                // Sum adds every landed pellet's force, and Nearest keeps the smallest path
                // distance.
                entry.Sum += pelletForce;
                if (distance < entry.Nearest)
                {
                    entry.Nearest = distance;
                }
                // The entry is a struct copy, so it must be written back or the update is lost.
                ShotForceThisShot[i] = entry;
                return;
            }
            ShotForceThisShot.Add(new ShotForceEntry
            {
                Key = key,
                Detect = detect,
                Hittable = hittable,
                Direction = direction,
                Sum = pelletForce,
                Nearest = distance,
            });
        }

        /// <summary>
        /// Applies one hit per recorded creature, with its summed force capped by the band for its
        /// nearest pellet, then empties the list.
        /// </summary>
        private static void FlushShotForce(
            WeaponConfig config,
            PlayerControllerB firedBy,
            float damageMultiplier,
            bool silverBullets,
            uint seed
        )
        {
            int near = CapOrUncapped(config.EnemyShotForceCapNear);
            int mid = CapOrUncapped(config.EnemyShotForceCapMid);
            int far = CapOrUncapped(config.EnemyShotForceCapFar);
            bool diagnose = WeaponHitResolutionDiagnostics.Enabled;
            for (int i = 0; i < ShotForceThisShot.Count; i++)
            {
                ShotForceEntry entry = ShotForceThisShot[i];
                // The capping rule itself lives in FirearmEnemyForceRules; this passes the three
                // band limits with zero already turned into no limit.
                int capped = FirearmEnemyForceRules.CapShotForce(entry.Sum, entry.Nearest, near, mid, far);
                // The dither index is the creature's entry position, not a pellet index.
                int force = LguFirearmMath.DitherForce(
                    capped,
                    damageMultiplier,
                    seed,
                    i
                );
                // A force of 0 after dithering skips Hit, and that creature gets no confirm or
                // silver kill.
                bool applied = force > 0 && entry.Hittable.Hit(force, entry.Direction, firedBy, true);
                if (diagnose)
                {
                    BetterArmory.Plugin.Log?.LogMessage($"[Y4NGZHitRes] FLUSH weapon={config.Id} seed={seed} creature={i} "
                        + $"pelletSum={entry.Sum} nearest={entry.Nearest:F3} cap={capped} force={force} "
                        + "hit=" + (force <= 0 ? "force0" : (applied ? "Hit=true" : "Hit=false")));
                }
                if (applied)
                {
                    // One count per creature per shot.
                    HitConfirmNet.ServerConfirmRemoteShooter(firedBy, HitConfirmKind.Gun, force);
                }
                if (applied && silverBullets)
                {
                    KillWithSilverBullets(entry.Detect.mainScript);
                }
            }
            // Emptied here so a later ResolveShot cannot flush stale entries.
            ShotForceThisShot.Clear();
        }

        // The older single-spherecast enemy pass, used when LegacyEnemySpherecast is set.
        private static void ResolveEnemyDamageLegacy(
            CyviMexBase weapon,
            WeaponConfig config,
            Vector3 origin,
            Vector3 forward,
            float range,
            PlayerControllerB firedBy,
            float damageMultiplier,
            bool silverBullets,
            uint seed
        )
        {
            // Here the dedupe list spans the whole sweep, so each creature takes at most one hit
            // from this pass.
            HitEnemiesThisPellet.Clear();
            int hitCount = Physics.SphereCastNonAlloc(
                new Ray(origin - forward * 10f, forward),
                5f,
                EnemyHits,
                Mathf.Min(range, 25f),
                EnemyMask,
                QueryTriggerInteraction.Collide
            );
            int worldMask = WorldMask;
            for (int i = 0; i < hitCount; i++)
            {
                Transform hitTransform = EnemyHits[i].transform;
                if (hitTransform == null)
                {
                    continue;
                }
                EnemyAICollisionDetect detect = hitTransform.GetComponent<EnemyAICollisionDetect>();
                if (detect == null)
                {
                    continue;
                }
                if (
                    weapon != null
                    && weapon.HeldByEnemy != null
                    && weapon.HeldByEnemy == detect.mainScript
                )
                {
                    continue;
                }

                // Start-inside hits are simply dropped here instead of being rebuilt.
                if (EnemyHits[i].distance == 0f)
                {
                    continue;
                }
                if (
                    Physics.Linecast(
                        origin,
                        EnemyHits[i].point,
                        worldMask,
                        QueryTriggerInteraction.Ignore
                    )
                )
                {
                    continue;
                }
                // Unlike the per-pellet pass, a hitbox with no IHittable is skipped here before
                // classification.
                if (!hitTransform.TryGetComponent(out IHittable hittable))
                {
                    continue;
                }

                if (detect.mainScript != null && HitEnemiesThisPellet.Contains(detect.mainScript))
                {
                    continue;
                }

                float hitDistance = Vector3.Distance(origin, EnemyHits[i].point);
                // The cosmetic filter applies only to fixed-force weapons; falloff weapons hit any
                // hittable that got this far.
                if (config.EnemyForce != null && ClassifyHittable(hittable) != EnemyHitCosmeticReason.None)
                {
                    continue;
                }
                float previousRemainder = 0f;
                int force = config.EnemyForce != null
                    ? ConsumeFractionalForce(config.EnemyForce.Value, damageMultiplier,
                        detect, out previousRemainder)
                    : LguFirearmMath.DitherForce(ForceAtDistance(config, hitDistance, range), damageMultiplier, seed, i);
                // Same precedence as the per-pellet pass: fixed-force hits always call Hit, while
                // falloff hits need positive force.
                bool applied = force > 0 | (config.EnemyForce != null)
                    && hittable.Hit(force, forward, firedBy, true);
                if (config.EnemyForce != null)
                {
                    if (!applied)
                    {
                        FractionalForceCarry.Restore(
                            EnemyForceKey(detect),
                            previousRemainder
                        );
                    }
                    ForgetIfDead(detect);
                }
                if (applied)
                {
                    HitConfirmNet.ServerConfirmRemoteShooter(firedBy, HitConfirmKind.Gun, force);
                    if (detect.mainScript != null)
                    {
                        HitEnemiesThisPellet.Add(detect.mainScript);
                    }
                    if (silverBullets)
                    {
                        KillWithSilverBullets(detect.mainScript);
                    }
                }
            }
        }

        private static int DamageAtDistance(WeaponConfig config, float distance)
        {
            // Player damage falls off over the weapon's own max range. Example: close 50, far 10,
            // max 40 and distance 10 give t 0.25 and damage 40.
            float t = Mathf.Clamp01(distance / Mathf.Max(1f, config.MaxRangeMeters));
            return Mathf.RoundToInt(Mathf.Lerp(config.PlayerDamageClose, config.PlayerDamageFar, t));
        }

        // Unlike player damage, enemy force falls off over the given range rather than
        // the weapon's own max range.
        private static int ForceAtDistance(WeaponConfig config, float distance, float falloffRange)
        {
            // Example: close 3, far 1, falloff range 30 and distance 15 give 2; a negative result
            // is raised to 0.
            float t = Mathf.Clamp01(distance / Mathf.Max(1f, falloffRange));
            return Mathf.Max(0, Mathf.RoundToInt(Mathf.Lerp(config.EnemyDamageClose, config.EnemyDamageFar, t)));
        }

        /// <summary>
        /// Tests only the local player, on the machine that runs it. The first test is from the
        /// muzzle, and each following test is from a crossing's exit, stopping at the first test
        /// that damages.
        /// </summary>
        private static void ResolveLocalPlayerDamage(
            WeaponConfig config,
            Vector3 origin,
            Vector3 forward,
            PlayerControllerB firedBy,
            IShotRedirectProvider redirects,
            float range
        )
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.isPlayerDead || localPlayer.playerCollider == null)
            {
                return;
            }
            // Shooters never damage themselves.
            if (firedBy != null && firedBy == localPlayer)
            {
                return;
            }

            if (TryDamageLocalPlayer(config, localPlayer, origin, forward, 0f))
            {
                return;
            }

            int worldMask = WorldMask;
            Vector3 segmentOrigin = origin;
            Vector3 direction = forward;
            float travelled = 0f;
            float remaining = range;
            int crossings = 0;

            // Follows the bare forward ray through crossings only; a plain wall hit ends the
            // search with no further player test.
            while (redirects != null && crossings < redirects.MaxRedirects)
            {
                bool worldHit = Physics.Raycast(
                    segmentOrigin,
                    direction,
                    out RaycastHit wall,
                    remaining,
                    worldMask,
                    QueryTriggerInteraction.Ignore
                );
                if (
                    !redirects.TryRedirect(
                        segmentOrigin,
                        direction,
                        remaining,
                        worldHit,
                        wall.point,
                        wall.distance,
                        out ShotRedirect redirect
                    )
                )
                {
                    break;
                }

                travelled += redirect.Consumed;
                remaining -= redirect.Consumed;
                segmentOrigin = redirect.ExitOrigin;
                direction = redirect.ExitDirection;
                crossings++;

                // Passing travelled makes the range check count the distance already flown.
                if (TryDamageLocalPlayer(config, localPlayer, segmentOrigin, direction, travelled))
                {
                    return;
                }
            }
        }

        private static bool TryDamageLocalPlayer(
            WeaponConfig config,
            PlayerControllerB localPlayer,
            Vector3 origin,
            Vector3 direction,
            float travelled
        )
        {
            // Uses the player collider's nearest point to the origin instead of tracing a ray, so
            // the checks below decide if the shot counts.
            Vector3 closest = localPlayer.playerCollider.ClosestPoint(origin);
            Vector3 toPlayer = closest - origin;
            float impactDistance = travelled + toPlayer.magnitude;
            // This cap is the unscaled MaxRangeMeters, even when range modifiers lengthened the
            // trace.
            if (impactDistance > config.MaxRangeMeters)
            {
                return false;
            }
            // A player within 30° of the shot direction counts as hit; pellet spread plays no part
            // here.
            if (Vector3.Angle(direction, toPlayer) > 30f)
            {
                return false;
            }
            if (
                Physics.Linecast(
                    origin,
                    closest,
                    WorldMask,
                    QueryTriggerInteraction.Ignore
                )
            )
            {
                return false;
            }

            // A falloff of 0 or less counts as no hit, so no feedback is given either.
            int damage = DamageAtDistance(config, impactDistance);
            if (damage <= 0)
            {
                return false;
            }
            // The bridge may lower the damage; a result of 0 still counts as a hit and still plays
            // feedback.
            int netDamage = BetterArmory.LguFirearmBridge.ResolveIncomingFirearmDamage(damage);
            if (netDamage > 0)
            {
                localPlayer.DamagePlayer(netDamage, true, true, CauseOfDeath.Gunshots,
                    0, false, direction * 30f);
            }
            // Feedback follows every counted hit, even one fully absorbed by the bridge.
            ApplyShotFeedback(impactDistance);
            return true;
        }

        private static void ApplyShotFeedback(float distance)
        {
            if (HUDManager.Instance != null)
            {
                // Hits closer than 15 m give a small shake, and farther ones a big shake.
                HUDManager.Instance.ShakeCamera(
                    distance < 15f
                        ? ScreenShakeType.Small
                        : ScreenShakeType.Big
                );
            }

            // Ears ring only for close shots.
            const float EarsRingingImmuneAfterSeconds = 16f;
            if (
                distance < 5f
                && SoundManager.Instance != null
                && SoundManager.Instance.timeSinceEarsStartedRinging
                    > EarsRingingImmuneAfterSeconds
            )
            {
                // Set only when at least 16 seconds have passed since the last ringing started, so
                // repeated close hits do not keep restarting it.
                SoundManager.Instance.earsRingingTimer = 0.8f;
            }
        }
    }
}
