/*
 * Builds one-line key=value log records that trace how a weapon shot was resolved: the world ray
 * per segment, the sweep cast, each candidate hit, overlap probes and the final pick. Segment
 * stores the weapon id, seed, pellet and segment number, and Begin stamps them onto every record
 * until the next Segment call, so Segment has to run first for each segment or later records carry
 * stale context. Enemies seen on world hits, candidates or overlaps are queued by RegisterOwner.
 * FlushInventories later writes each queued enemy's state and colliders, once per instance ID. All
 * records share one StringBuilder and a few reused buffers, so each record is built and emitted
 * between Begin and End.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class WeaponHitResolutionDiagnostics
{
    /// <summary>
    /// Written first on every record by Begin, which makes these lines easy to filter out of the
    /// shared log.
    /// </summary>
    internal const string LogPrefix = "[ZENRIRIXHitRes]";

    internal static bool Enabled;

    /// <summary>
    /// Context for the current shot, written only by Segment and read by Begin.
    /// </summary>
    private static uint _seed;
    private static int _pellet;
    private static int _segment;

    /// <summary>
    /// Stays "?" until Segment runs, and returns to "?" whenever Segment is given a null id.
    /// </summary>
    private static string _weaponId = "?";

    /// <summary>
    /// Begin clears this builder and End emits it, so only one record can be under construction at
    /// a time.
    /// </summary>
    private static readonly StringBuilder Builder = new StringBuilder(1024);
    /// <summary>
    /// Overlap queries return at most 32 colliders. When the count equals this length, the record
    /// is marked TRUNCATED because more colliders may have been dropped.
    /// </summary>
    private static readonly Collider[] OverlapBuffer = new Collider[32];
    /// <summary>
    /// Receives the collider list in LogInventory and is cleared after every enemy.
    /// </summary>
    private static readonly List<Collider> ColliderScratch = new List<Collider>(32);
    /// <summary>
    /// Holds instance IDs of enemies already inventoried, so an enemy is written out at most once
    /// while its ID stays in this set.
    /// </summary>
    private static readonly HashSet<int> InventoriedEnemies = new HashSet<int>();
    /// <summary>
    /// Enemies queued by RegisterOwner and waiting for FlushInventories. RegisterOwner's checks
    /// keep entries unique.
    /// </summary>
    private static readonly List<EnemyAI> PendingInventories = new List<EnemyAI>(4);

    /// <summary>
    /// Writes the SEG record for one ray segment and first replaces the shared context. The world=
    /// token comes from two flags: no ray hit gives none, a hit with hitWorld gives hit, and a hit
    /// without hitWorld gives passthrough.
    /// </summary>
    internal static void Segment(string weaponId, uint seed, int pellet, int segment, bool applyEnemyDamage,
        PlayerControllerB firedBy, Vector3 origin, Vector3 direction,
        bool rayHit, bool hitWorld, RaycastHit hit, float segmentEnd, float reach)
    {
        _weaponId = weaponId ?? "?";
        _seed = seed;
        _pellet = pellet;
        _segment = segment;
        Begin("SEG");
        Builder.Append(" server=").Append(applyEnemyDamage);
        Builder.Append(" firedBy=");
        if (firedBy != null)
        {
            // When there is no GameNetworkManager instance, local stays null and local= prints
            // False.
            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            Builder.Append(firedBy.playerUsername).Append('#').Append(firedBy.actualClientId)
                .Append(" local=").Append(firedBy == local);
        }
        else
        {
            Builder.Append("<null> local=False");
        }
        Builder.Append(" origin=").Append(origin.ToString("F3"));
        Builder.Append(" dir=").Append(direction.ToString("F3"));
        Builder.Append(" world=")
            .Append(!rayHit ? "none" : hitWorld ? "hit" : "passthrough");

        // The hit struct is only meaningful when rayHit is true, so its collider is ignored
        // otherwise.
        var worldCollider = rayHit ? hit.collider : null;
        Builder.Append(" worldCollider=");
        if (worldCollider != null)
        {
            AppendPath(worldCollider.transform);
            Builder.Append(" layer=")
                .Append(worldCollider.gameObject.layer);
            Builder.Append(" worldDist=")
                .Append(F3(hit.distance));
        }
        else
        {
            // Dashes keep the same keys present on every SEG line, so lines line up for parsing.
            Builder.Append("- layer=- worldDist=-");
        }
        Builder.Append(" worldEnemy=");
        // The search includes inactive ancestors, so the owner is found even while parts of the
        // enemy hierarchy are disabled.
        var worldEnemy = worldCollider != null
            ? worldCollider.GetComponentInParent<EnemyAI>(includeInactive: true)
            : null;
        AppendEnemy(worldEnemy);
        RegisterOwner(worldEnemy);

        Builder.Append(" segEnd=")
            .Append(F3(segmentEnd));
        Builder.Append(" reach=")
            .Append(F3(reach));
        End();
    }

    /// <summary>
    /// Writes the CAST record for a sweep. count and bufferLength come from the caller, and a full
    /// buffer is flagged TRUNCATED.
    /// </summary>
    internal static void CastHeader(Vector3 castStart, Vector3 direction, float radius, float castLength,
        int count, int bufferLength)
    {
        Begin("CAST");
        Builder.Append(" start=").Append(castStart.ToString("F3"));
        Builder.Append(" dir=")
            .Append(direction.ToString("F3"));
        Builder.Append(" radius=")
            .Append(F3(radius));
        Builder.Append(" length=")
            .Append(F3(castLength));
        Builder.Append(" count=")
            .Append(count).Append('/').Append(bufferLength);
        if (count == bufferLength)
        {
            Builder.Append(" TRUNCATED");
        }
        End();
    }

    /// <summary>
    /// Writes one CAND record per cast hit. When point is given it replaces hit.point in every
    /// point-based field, and startInside, when given, replaces the derived start-inside text.
    /// </summary>
    internal static void Candidate(int index, RaycastHit hit, Vector3 origin, int worldMask, string verdict,
        string startInside = null, Vector3? point = null,
        EnemyHitCosmeticReason? cosmetic = null)
    {
        var target = hit.transform;
        var collider = hit.collider;
        var reported = point ?? hit.point;
        Begin("CAND");
        Builder.Append(" i=")
            .Append(index);
        Builder.Append(" path=");
        if (target != null)
        {
            AppendPath(target);
        }
        else
        {
            Builder.Append("<noTransform>");
        }
        if (collider != null)
        {
            // colliderAt is printed only when the collider sits on a different transform from the
            // one the hit reports.
            if (collider.transform != target)
            {
                Builder.Append(" colliderAt=");
                AppendPath(collider.transform);
            }
            Builder.Append(' ');
            AppendDescribe(collider);
        }
        else
        {
            Builder.Append(" collider=<null>");
        }

        // Sweep casts report distance zero, and a zero point, for colliders already overlapping
        // the start, so zero distance is read as start-inside.
        var isStartInside = hit.distance == 0f;
        Builder.Append(" dist=")
            .Append(F3(hit.distance));
        // The caller's text takes priority. Otherwise a zero distance prints "untested" and
        // anything else prints "no".
        Builder.Append(" startInside=").Append(startInside ?? (isStartInside ? "untested" : "no"));
        Builder.Append(" point=")
            .Append(reported.ToString("F3"));
        Builder.Append(" originDist=")
            .Append(F3(Vector3.Distance(origin, reported)));

        if (target != null)
        {
            AppendDetect(target);
            Builder.Append(" ihittable=").Append(HittableKind(target));
        }

        Builder.Append(" blocked=");
        if (target == null)
        {
            Builder.Append("n/a");
        }
        else if (isStartInside && point == null)
        {
            // A start-inside hit without a caller-supplied point has no usable point, so no line
            // of sight is tested.
            Builder.Append("n/a(startInside)");
        }
        else if (Physics.Linecast(origin, reported, out var occluder, worldMask, QueryTriggerInteraction.Ignore))
        {
            // The linecast runs from origin to the reported point against worldMask and ignores
            // triggers. The first world collider in the way is printed with its layer.
            AppendPath(occluder.collider.transform);
            Builder.Append(" layer=")
                .Append(occluder.collider.gameObject.layer);
        }
        else
        {
            Builder.Append("none");
        }

        // closest is printed only for start-inside hits, as the nearest surface point on the
        // collider to origin.
        if (isStartInside && collider != null)
        {
            Builder.Append(" closest=");
            if (TryClosestPoint(collider, origin, out var closest))
            {
                Builder.Append(closest.ToString("F3")).Append(" closestDist=")
                    .Append(F3(Vector3.Distance(origin, closest)));
            }
            else
            {
                Builder.Append("n/a");
            }
        }

        // damageable is true only when the reason is None. Any other reason marks the hit
        // cosmetic.
        if (cosmetic is { } decided)
        {
            Builder.Append(" damageable=").Append(decided == EnemyHitCosmeticReason.None);
            Builder.Append(" cosmetic=").Append(CosmeticName(decided));
        }
        Builder.Append(" verdict=")
            .Append(verdict);
        // The collider's owning enemy is queued for the inventory, even when the collider is a
        // child part.
        RegisterOwner(collider != null
            ? collider.GetComponentInParent<EnemyAI>(includeInactive: true)
            : null);
        End();
    }

    /// <summary>
    /// Maps each reason to a short token: "-" for None and "?" for any value not listed.
    /// </summary>
    private static string CosmeticName(EnemyHitCosmeticReason reason)
    {
        switch (reason)
        {
            case EnemyHitCosmeticReason.None:
                return "-";
            case EnemyHitCosmeticReason.NoHittable:
                return "noHittable";
            case EnemyHitCosmeticReason.GroundedOnly:
                return "groundedOnly";
            case EnemyHitCosmeticReason.NoMainScript:
                return "noMainScript";
            default:
                return "?";
        }
    }

    /// <summary>
    /// Writes two OVERLAP records, castStart first and then origin, using the same radius and mask.
    /// </summary>
    internal static void Overlaps(Vector3 castStart, Vector3 origin, float radius, int enemyMask)
    {
        LogOverlap("castStart", castStart, radius, enemyMask);
        LogOverlap("origin", origin, radius, enemyMask);
    }

    private static void LogOverlap(string label, Vector3 at, float radius, int enemyMask)
    {
        // Trigger colliders are included, unlike the linecast in Candidate.
        var count = Physics.OverlapSphereNonAlloc(at, radius, OverlapBuffer, enemyMask,
            QueryTriggerInteraction.Collide);
        Begin("OVERLAP");
        Builder.Append(" at=").Append(label).Append(' ').Append(at.ToString("F3"));
        Builder.Append(" count=")
            .Append(count).Append('/').Append(OverlapBuffer.Length);
        if (count == OverlapBuffer.Length)
        {
            Builder.Append(" TRUNCATED");
        }
        for (var i = 0; i < count; i++)
        {
            var overlapCollider = OverlapBuffer[i];
            Builder.Append(" | ");
            if (overlapCollider == null)
            {
                Builder.Append("<null>");
                continue;
            }
            AppendPath(overlapCollider.transform);
            Builder.Append(' ');
            AppendDescribe(overlapCollider);
            RegisterOwner(overlapCollider.GetComponentInParent<EnemyAI>(includeInactive: true));
            // Clears the slot so the shared buffer keeps no reference to the collider once this
            // record is written.
            OverlapBuffer[i] = null;
        }
        End();
    }

    /// <summary>
    /// A negative chosenIndex means nothing was picked, and the record stops after chosen=none
    /// rank=none. Otherwise ihittable is true when HittableKind finds one on the transform or an
    /// ancestor.
    /// </summary>
    internal static void Result(int chosenIndex, RaycastHit chosen, bool damageable, float distanceFromOrigin,
        float totalDistance, int force, string outcome)
    {
        Begin("RESULT");
        if (chosenIndex < 0)
        {
            Builder.Append(" chosen=none rank=none");
            End();
            return;
        }
        Builder.Append(" chosen=")
            .Append(chosenIndex);
        Builder.Append(" rank=")
            .Append(damageable ? "damageable" : "cosmetic");
        Builder.Append(" path=");
        AppendPath(chosen.transform);
        Builder.Append(" dist=")
            .Append(F3(distanceFromOrigin));
        Builder.Append(" totalDist=")
            .Append(F3(totalDistance));
        Builder.Append(" ihittable=")
            .Append(HittableKind(chosen.transform) != "none");
        Builder.Append(" force=")
            .Append(force);
        Builder.Append(" hit=")
            .Append(outcome);
        End();
    }

    /// <summary>
    /// Checks only the transform itself, whereas HittableKind also searches ancestors.
    /// </summary>
    internal static bool HasHittable(Transform transform)
    {
        return transform != null && transform.TryGetComponent(out IHittable _);
    }

    /// <summary>
    /// Drains the queue. Destroyed enemies compare equal to null and are skipped, and HashSet.Add
    /// returns false for an ID already logged, so each enemy is inventoried once. The queue is
    /// cleared even when every entry was skipped.
    /// </summary>
    internal static void FlushInventories()
    {
        for (var i = 0; i < PendingInventories.Count; i++)
        {
            var pendingEnemy = PendingInventories[i];
            if (pendingEnemy == null)
            {
                continue;
            }
            if (!InventoriedEnemies.Add(pendingEnemy.GetInstanceID()))
            {
                continue;
            }
            LogInventory(pendingEnemy);
        }
        PendingInventories.Clear();
    }

    /// <summary>
    /// Writes one ENEMY line with state and health, then one ENEMYCOL line per collider under the
    /// enemy, numbered from zero.
    /// </summary>
    private static void LogInventory(EnemyAI enemy)
    {
        var transform = enemy.transform;
        Begin("ENEMY");
        Builder.Append(' ');
        AppendEnemy(enemy);
        Builder.Append(" name='")
            .Append(enemy.gameObject.name).Append('\'');
        // Invariant culture: a comma decimal separator would tear the key=value stream apart.
        Builder.Append(" pos=")
            .Append(transform.position.ToString("F2"));
        Builder.Append(" yaw=")
            .Append(
                transform.eulerAngles.y.ToString("F1", CultureInfo.InvariantCulture));
        Builder.Append(" dead=")
            .Append(enemy.isEnemyDead);
        Builder.Append(" hp=")
            .Append(enemy.enemyHP);
        End();

        // includeInactive is true, so colliders on disabled children are listed too.
        enemy.GetComponentsInChildren(true, ColliderScratch);
        for (var i = 0; i < ColliderScratch.Count; i++)
        {
            var collider = ColliderScratch[i];
            Begin("ENEMYCOL");
            Builder.Append(' ');
            AppendEnemy(enemy);
            Builder.Append(" i=")
                .Append(i);
            Builder.Append(" path=");
            AppendPath(collider.transform);
            Builder.Append(' ');
            AppendDescribe(collider);
            var bounds = collider.bounds;
            Builder.Append(" center=")
                .Append(bounds.center.ToString("F2"));
            Builder.Append(" extents=")
                .Append(bounds.extents.ToString("F2"));
            // Only the collider's own transform is checked here, whereas AppendDetect also
            // searches parents and children.
            var detect = collider.transform.GetComponent<EnemyAICollisionDetect>();
            if (detect != null)
            {
                Builder.Append(" detect=self");
                AppendDetectFlags(detect);
            }
            else
            {
                Builder.Append(" detect=none");
            }
            Builder.Append(" ihittable=")
                .Append(HasHittable(collider.transform));
            End();
        }
        ColliderScratch.Clear();
    }

    /// <summary>
    /// Writes the path starting at the owning enemy's root, or at the scene root when no EnemyAI is
    /// found above the transform.
    /// </summary>
    internal static void AppendPath(Transform transform)
    {
        if (transform == null)
        {
            Builder.Append("<null>");
            return;
        }
        var owner = transform.GetComponentInParent<EnemyAI>(includeInactive: true);
        AppendPathFrom(transform, owner != null ? owner.transform : null);
    }

    /// <summary>
    /// Recursing before appending prints ancestors first. For Head under Body under Enemy, with
    /// Enemy as stop, the output is "Enemy/Body/Head". The stop's own name is included, and a null
    /// stop runs to the root.
    /// </summary>
    private static void AppendPathFrom(Transform transform, Transform stop)
    {
        if (transform != stop && transform.parent != null)
        {
            AppendPathFrom(transform.parent, stop);
            Builder.Append('/');
        }
        Builder.Append(transform.name);
    }

    /// <summary>
    /// Writes the collider's concrete type name followed by its trigger flag, layer and enabled
    /// state in parentheses.
    /// </summary>
    internal static void AppendDescribe(Collider collider)
    {
        if (collider == null)
        {
            Builder.Append("collider=<null>");
            return;
        }
        Builder.Append(collider.GetType().Name)
            .Append("(trigger=").Append(collider.isTrigger)
            .Append(" layer=").Append(collider.gameObject.layer)
            .Append(" enabled=").Append(collider.enabled)
            .Append(')');
    }

    /// <summary>
    /// Searches the transform first, then its ancestors, then its children, and labels the result
    /// self, parent or child by where it was found.
    /// </summary>
    private static void AppendDetect(Transform transform)
    {
        var detect = transform.GetComponent<EnemyAICollisionDetect>();
        var relation = "self";
        if (detect == null)
        {
            // The search starts at the parent because GetComponentInParent also checks the
            // transform itself, which has already been checked.
            detect = transform.parent != null
                ? transform.parent.GetComponentInParent<EnemyAICollisionDetect>(includeInactive: true)
                : null;
            relation = "parent";
        }
        if (detect == null)
        {
            detect = transform.GetComponentInChildren<EnemyAICollisionDetect>(includeInactive: true);
            relation = "child";
        }
        if (detect == null)
        {
            Builder.Append(" detect=none");
            return;
        }
        Builder.Append(" detect=").Append(relation);
        AppendDetectFlags(detect);
    }

    private static void AppendDetectFlags(EnemyAICollisionDetect detect)
    {
        Builder.Append(" mainScript=");
        AppendEnemy(detect.mainScript);
        // dead is printed as False when the detector has no mainScript.
        Builder.Append(" dead=").Append(detect.mainScript != null && detect.mainScript.isEnemyDead);
        Builder.Append(" onlyGrounded=").Append(detect.onlyCollideWhenGrounded);
        Builder.Append(" alwaysAllow=").Append(detect.alwaysAllowHitting);
        Builder.Append(" canCollideEnemies=").Append(detect.canCollideWithEnemies);
    }

    /// <summary>
    /// Returns "self" for a component on the transform, "parent" for one on any ancestor, and
    /// "none" otherwise. Children are never searched.
    /// </summary>
    private static string HittableKind(Transform transform)
    {
        if (transform == null)
        {
            return "none";
        }
        if (transform.TryGetComponent(out IHittable _))
        {
            return "self";
        }
        if (transform.parent != null &&
            transform.parent.GetComponentInParent<IHittable>(includeInactive: true) != null)
        {
            return "parent";
        }
        return "none";
    }

    /// <summary>
    /// Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders, and
    /// disabled or inactive colliders are rejected first. Every other case returns false with
    /// closest left at default.
    /// </summary>
    private static bool TryClosestPoint(Collider c, Vector3 point, out Vector3 closest)
    {
        closest = default;
        if (!c.enabled || !c.gameObject.activeInHierarchy)
        {
            return false;
        }
        if (c is not BoxCollider && c is not SphereCollider && c is not CapsuleCollider
            && c is not MeshCollider { convex: true })
        {
            return false;
        }
        closest = c.ClosestPoint(point);
        return true;
    }

    /// <summary>
    /// Writes the enemy's runtime type name and network object id, or a single dash for null.
    /// </summary>
    private static void AppendEnemy(EnemyAI enemy)
    {
        if (enemy == null)
        {
            Builder.Append('-');
            return;
        }
        Builder.Append(enemy.GetType().Name).Append('#').Append(enemy.NetworkObjectId);
    }

    /// <summary>
    /// Queues the enemy unless it is null, already inventoried, or already pending. The Contains
    /// check is linear, but the list stays small.
    /// </summary>
    private static void RegisterOwner(EnemyAI enemy)
    {
        if (enemy == null || InventoriedEnemies.Contains(enemy.GetInstanceID()) ||
            PendingInventories.Contains(enemy))
        {
            return;
        }
        PendingInventories.Add(enemy);
    }

    /// <summary>
    /// Clears the shared builder and writes the prefix, record kind and current shot context, so
    /// every record starts with the same fields.
    /// </summary>
    private static void Begin(string kind)
    {
        Builder.Length = 0;
        Builder.Append(LogPrefix).Append(' ').Append(kind)
            .Append(" id=").Append(_weaponId)
            .Append(" seed=").Append(_seed)
            .Append(" p=")
            .Append(_pellet)
            .Append(" n=")
            .Append(_segment);
    }

    /// <summary>
    /// When Plugin.Log is null the record is dropped. The builder is not cleared here; the next
    /// Begin clears it.
    /// </summary>
    private static void End()
    {
        Plugin.Log?.LogMessage(Builder.ToString());
    }

    /// <summary>
    /// Always uses a '.' decimal point and three places, so 1.23456 prints "1.235".
    /// </summary>
    private static string F3(float value)
    {
        return value.ToString("F3", CultureInfo.InvariantCulture);
    }
}
