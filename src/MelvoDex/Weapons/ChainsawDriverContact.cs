/*
 * Host-side world contact for the chainsaw bar. ServerWorldContact runs FindWorldContact over a
 * capsule around the bar, and on a hit ServerApplyWorldContact classifies the surface, builds a
 * world contact event, raises it and throttles marks and noise. Candidates come from the shared
 * WorldColliders buffer and are pruned by a bounds lower bound. Only impact surfaces that are not
 * the holder's or the weapon's own colliders are kept. Each kept candidate is measured with either
 * a convex closest-point solve or a ring of ray probes for concave meshes. Exceptions are caught
 * and logged through a 30-second log gate.
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

// ChainsawDriver world contact: finds the surface the bar touches, raises the world event and makes noise.
internal sealed partial class ChainsawDriver
{
    private void ServerWorldContact(PlayerControllerB holder, in CutAxis axis, float interval, float now)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return;
        try
        {
            // _revTicks and _revNearest feed the rev-end log in TrackRevDiagnostics. The nearest
            // distance is recorded even when no contact is chosen.
            _revTicks++;
            bool found = FindWorldContact(holder, round, in axis, out Collider collider, out Vector3 point, out Vector3 normal, out float nearest);
            if (nearest < _revNearest)
                _revNearest = nearest;
            if (found)
                ServerApplyWorldContact(holder, round, collider, point, normal, in axis, interval, now);
        }
        catch (Exception e)
        {
            if (LogGate.Every("BetterArmory.Chainsaw.world", 30d))
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXChainsaw] World contact failed: {e}");
        }
    }

    /// <summary>
    /// Returns true only when a pick exists and passes IsWorldContactPick. nearest is set for any
    /// pick, so a near miss still reaches the diagnostics.
    /// </summary>
    private bool FindWorldContact(PlayerControllerB holder, StartOfRound round, in CutAxis axis, out Collider collider,
        out Vector3 point, out Vector3 normal, out float nearest)
    {
        collider = null;
        point = Vector3.zero;
        normal = Vector3.up;
        nearest = float.PositiveInfinity;
        int count = 0;
        try
        {
            ResolveWorldProbeSegment(in axis, out Vector3 probeStart, out Vector3 probeEnd);
            // Capsule radius of 0.1 m around the probe segment. The same value is passed to the
            // ray probes as their extra reach.
            const float reach = 0.1f;
            count = Physics.OverlapCapsuleNonAlloc(probeStart, probeEnd, reach, WorldColliders,
                WorldContactLayerMask(round), QueryTriggerInteraction.Ignore);
            ChainsawWorldPick pick = ChainsawRules.NoWorldPick();
            Vector3 contact = Vector3.zero;
            Vector3 contactNormal = Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Collider candidate = WorldColliders[i];
                if (candidate == null)
                    continue;
                Bounds b = candidate.bounds;
                Vector3 min = b.min;
                Vector3 max = b.max;
                // A lower bound on the distance from the segment to the collider's bounds lets a
                // candidate that cannot beat the current pick skip the costlier surface query.
                float lowerBound = ChainsawRules.SegmentBoxDistanceLowerBound(
                    probeStart.x, probeStart.y, probeStart.z, probeEnd.x, probeEnd.y, probeEnd.z,
                    min.x, min.y, min.z, max.x, max.y, max.z);
                if (!ChainsawRules.WorldCandidateCanWin(in pick, lowerBound))
                    continue;
                // Own-body colliders never count as surfaces, and only colliders that
                // WeaponImpactEffects accepts as impact surfaces get a surface query.
                bool body = IsOwnCollider(candidate, holder);
                bool surface = !body && WeaponImpactEffects.IsImpactSurface(candidate);
                Vector3 candidateContact = Vector3.zero;
                Vector3 candidateNormal = Vector3.up;
                float candidateDistance = float.PositiveInfinity;
                bool impact = surface && TryWorldSurfacePoint(candidate, probeStart, probeEnd, reach,
                    out candidateContact, out candidateNormal, out candidateDistance);
                // contact and contactNormal change only when ConsiderWorldCandidate reports it
                // took the candidate, so they always belong to pick.Index. A final pick ends the
                // scan early.
                if (ChainsawRules.ConsiderWorldCandidate(ref pick, i,
                    ChainsawRules.PassesWorldFilter(body, surface, impact), candidateDistance))
                {
                    contact = candidateContact;
                    contactNormal = candidateNormal;
                    if (ChainsawRules.IsFinalWorldPick(in pick))
                        break;
                }
            }
            if (pick.Index < 0)
                return false;
            nearest = pick.Distance;
            if (!ChainsawRules.IsWorldContactPick(in pick))
                return false;
            collider = WorldColliders[pick.Index];
            point = contact;
            normal = contactNormal;
            return true;
        }
        finally
        {
            // Clears the entries this call filled even when an exception escapes, leaving the
            // shared buffer empty for the next caller.
            if (count > 0)
                Array.Clear(WorldColliders, 0, Mathf.Min(count, WorldColliders.Length));
        }
    }

    /// <summary>
    /// surfaceIndex is negative when the classifier finds no surface. ResolveWorldFamily also
    /// receives whether the collider sits under the elevator transform and whether it is a metal
    /// hazard. TouchDamageable and _fxProbeMaterialOf reuse this method.
    /// </summary>
    internal static WeaponWorldImpactFamily ClassifyWorldSurface(Collider collider, StartOfRound round, out int surfaceIndex,
        out string surfaceTag, out bool surfaceKnown)
    {
        surfaceIndex = WeaponSurfaceClassifier.ResolveSurfaceIndex(collider);
        surfaceKnown = surfaceIndex >= 0;
        surfaceTag = WeaponSurfaceClassifier.SurfaceTag(surfaceIndex);
        Transform elevator = round != null ? round.elevatorTransform : null;
        return ChainsawRules.ResolveWorldFamily(WeaponWorldImpactFamilies.ForSurfaceTag(surfaceTag), surfaceKnown,
            elevator != null && collider.transform.IsChildOf(elevator), ImpactMaterialCatalog.IsMetalHazard(collider));
    }

    private void ServerApplyWorldContact(PlayerControllerB holder, StartOfRound round, Collider collider, Vector3 point,
        Vector3 normal, in CutAxis axis, float interval, float now)
    {
        WeaponWorldImpactFamily family = ClassifyWorldSurface(collider, round, out int surfaceIndex, out string surfaceTag, out bool surfaceKnown);
        // The melee-chop strike vector is local to the view. It is rotated into world space by the
        // holder's camera rotation, or by the body rotation when there is no camera.
        MeleeMarkRules.StrikeLocal(WeaponWorldContactKind.MeleeChop, out float sx, out float sy, out float sz);
        Vector3 strike = HolderViewRotation(holder) * new Vector3(sx, sy, sz);
        int colliderId = collider.GetInstanceID();
        // Both tests compare against the last world collider and contact time. A mark also depends
        // on the squared distance from _lastWorldMarkPoint, which is infinite after a reset.
        bool newContact = ChainsawRules.IsNewWorldContact(colliderId, _lastWorldContactColliderId, now, _lastWorldContactTime);
        bool leaveMark = ChainsawRules.ShouldLeaveWorldMark(
            ChainsawRules.IsNewWorldMarkContact(colliderId, _lastWorldContactColliderId, now, _lastWorldContactTime, interval),
            (point - _lastWorldMarkPoint).sqrMagnitude);
        ChainsawContactEvent contactEvent = NewContactEvent(ChainsawContactKind.World, holder, 0, point, normal, newContact);
        contactEvent.StrikeX = strike.x;
        contactEvent.StrikeY = strike.y;
        contactEvent.StrikeZ = strike.z;
        contactEvent.SurfaceIndex = ToWireSurface(surfaceIndex);
        contactEvent.Family = (byte)family;
        if (leaveMark)
            contactEvent.Flags |= ContactFlagWorldMark;
        // The mark point and the open contact record are updated only when the event serialized
        // and read back. The last collider and time below are updated either way.
        if (RaiseContactEvent(in contactEvent))
        {
            if (leaveMark)
                _lastWorldMarkPoint = point;
            NoteContactOpen(ChainsawContactKind.World, 0, colliderId, contactEvent.HolderId, now);
        }
        if (newContact)
            LogWorldContact(collider, surfaceTag, family, surfaceKnown, point, in axis);
        _lastWorldContactColliderId = colliderId;
        _lastWorldContactTime = now;
        _revContacts++;
        // _worldNoise carries the throttle state between ticks, and cancels reset it to default.
        if (ChainsawRules.ShouldMakeWorldNoise(ref _worldNoise, now, interval))
            RoundManager.Instance?.PlayAudibleNoise(point, 17f, 0.8f, 0, holder.isInElevator && round.hangarDoorsClosed, 9531);
    }

    private static void LogWorldContact(Collider collider, string surfaceTag, WeaponWorldImpactFamily family, bool surfaceKnown,
        Vector3 point, in CutAxis axis)
    {
        // Falls back to the collider's Unity tag, then to "untagged", so the log line never has an
        // empty surface.
        string tag = !string.IsNullOrEmpty(surfaceTag) ? surfaceTag : collider.tag;
        if (string.IsNullOrEmpty(tag))
            tag = "untagged";
        CultureInfo c = CultureInfo.InvariantCulture;
        BetterArmory.Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] world contact surface=" + tag +
            " family=" + ChainsawRules.WorldFamilyLogName(family, surfaceKnown) +
            " pos=(" + point.x.ToString("F2", c) + ", " + point.y.ToString("F2", c) + ", " + point.z.ToString("F2", c) + ")" +
            " depth=" + DepthAlongView(in axis, point).ToString("F2", c) +
            " collider=" + collider.name +
            " layer=" + LayerMask.LayerToName(collider.gameObject.layer) +
            " axis=" + ChainsawCutAxisRules.LogName(axis.Source, axis.BodyView));
    }

    /// <summary>
    /// Any collider under the holder's transform or the weapon's transform counts as the holder's
    /// own.
    /// </summary>
    private bool IsOwnCollider(Collider collider, PlayerControllerB holder)
    {
        Transform t = collider.transform;
        return t.IsChildOf(holder.transform) || (_weapon != null && t.IsChildOf(_weapon.transform));
    }

    /// <summary>
    /// Box, sphere, capsule and convex mesh colliders can answer ClosestPoint, so they take the
    /// convex solve. Other colliders take the ray probes.
    /// </summary>
    private static bool TryWorldSurfacePoint(Collider collider, Vector3 a, Vector3 b, float probeReach,
        out Vector3 point, out Vector3 normal, out float distance)
    {
        return ClosestPointWorks(collider)
            ? TryConvexSurfacePoint(collider, a, b, out point, out normal, out distance)
            : TryProbeSurfacePoint(collider, a, b, probeReach, out point, out normal, out distance);
    }

    private static bool ClosestPointWorks(Collider collider)
    {
        if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider)
            return true;
        return collider is MeshCollider mesh && mesh.convex;
    }

    /// <summary>
    /// A ray along the bar is tried first, and a hit means the bar crosses the surface at distance
    /// 0. Otherwise ConvexBarGap returns the nearest bar point, the nearest surface point and the
    /// gap between them.
    /// </summary>
    private static bool TryConvexSurfacePoint(Collider collider, Vector3 a, Vector3 b, out Vector3 point, out Vector3 normal, out float distance)
    {
        if (TryRayOnto(collider, a, b, out point, out normal))
        {
            distance = 0f;
            return true;
        }
        ColliderShape shape = new ColliderShape { Collider = collider };
        ChainsawConvexGap gap = ChainsawRules.ConvexBarGap(ref shape, a.x, a.y, a.z, b.x, b.y, b.z);
        float g = gap.Gap;
        // Written as !(g < infinity) so that a NaN gap is also rejected.
        if (!(g < float.PositiveInfinity))
        {
            point = Vector3.zero;
            normal = Vector3.up;
            distance = float.PositiveInfinity;
            return false;
        }
        Vector3 barPoint = new Vector3(gap.BarX, gap.BarY, gap.BarZ);
        Vector3 surfacePoint = new Vector3(gap.SurfaceX, gap.SurfaceY, gap.SurfaceZ);
        // A gap of at most 0.0001 m means the bar already touches or enters the collider, so the
        // entry point is searched instead.
        if (g <= WorldSurfaceEpsilon)
            return TryEntryPoint(collider, a, b, barPoint, out point, out normal, out distance);
        // Unit direction from the surface to the bar. The ray from the bar point back along it is
        // 0.02 m longer than the gap; for example, g = 0.05 casts 0.07 m. If it misses, the
        // closest point and this direction are used.
        Vector3 towardBar = (barPoint - surfacePoint) / g;
        distance = g;
        if (collider.Raycast(new Ray(barPoint, -towardBar), out RaycastHit hit, g + WorldProbeMarginMetres))
        {
            point = hit.point;
            normal = FacingBar(hit.normal, towardBar);
            return true;
        }
        point = surfacePoint;
        normal = towardBar;
        return true;
    }

    // The bar is already inside the collider: cast back onto it from the bar ends, then from outside its bounds.
    private static bool TryEntryPoint(Collider collider, Vector3 a, Vector3 b, Vector3 inside, out Vector3 point, out Vector3 normal, out float distance)
    {
        // Distance is 0 in every outcome. The method returns false only when all three casts miss,
        // giving the inside point and the outward direction.
        distance = 0f;
        if (TryRayOnto(collider, a, inside, out point, out normal) || TryRayOnto(collider, b, inside, out point, out normal))
            return true;
        Bounds bounds = collider.bounds;
        Vector3 outward = inside - bounds.center;
        // span is twice the bounds' half-diagonal plus 1 m, so the ray starts outside the bounds
        // and is long enough to reach the inside point. For example, an extents magnitude of 0.5
        // gives span 2.
        outward = outward.sqrMagnitude > 1e-8f ? outward.normalized : Vector3.up;
        float span = bounds.extents.magnitude * 2f + 1f;
        if (collider.Raycast(new Ray(inside + outward * span, -outward), out RaycastHit hit, span))
        {
            point = hit.point;
            normal = FacingBar(hit.normal, outward);
            return true;
        }
        point = inside;
        normal = outward;
        return false;
    }

    private static bool TryRayOnto(Collider collider, Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal)
    {
        // On a hit, the normal is made to face the ray origin. On a miss, or a segment shorter
        // than the epsilon, the method returns the target point and up.
        Vector3 delta = to - from;
        float length = delta.magnitude;
        if (length > WorldSurfaceEpsilon && collider.Raycast(new Ray(from, delta / length), out RaycastHit hit, length))
        {
            point = hit.point;
            normal = FacingBar(hit.normal, -delta / length);
            return true;
        }
        point = to;
        normal = Vector3.up;
        return false;
    }

    // Concave colliders: one ray along the bar plus a ring of radial rays at its start, middle and end.
    private static bool TryProbeSurfacePoint(Collider collider, Vector3 a, Vector3 b, float probeReach,
        out Vector3 point, out Vector3 normal, out float distance)
    {
        // Each hit's distance is measured to the closest point on the bar segment, not along the
        // ray. Any single hit makes the result true.
        point = Vector3.zero;
        normal = Vector3.up;
        distance = float.PositiveInfinity;
        bool found = false;
        Vector3 delta = b - a;
        float length = delta.magnitude;
        Vector3 dir = length > WorldSurfaceEpsilon ? delta / length : Vector3.forward;
        RaycastHit hit;
        if (length > WorldSurfaceEpsilon && collider.Raycast(new Ray(a, dir), out hit, length + probeReach))
            KeepNearest(hit, a, b, ref found, ref point, ref normal, ref distance);
        // side and up span the plane across the bar. Vector3.right replaces up when the bar is
        // nearly vertical, because a cross product with a near-parallel vector would be near zero.
        Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
        Vector3 up = Vector3.Cross(dir, side);
        float radialReach = probeReach + WorldProbeMarginMetres;
        // Steps 0, 1 and 2 place the ring at the segment's start, midpoint and end. Radial rays
        // reach the probe radius plus 0.02 m.
        for (int step = 0; step <= 2; step++)
        {
            Vector3 origin = a + delta * (step * 0.5f);
            for (int i = 0; i < RadialProbes.Length; i++)
            {
                Vector3 radial = side * RadialProbes[i].x + up * RadialProbes[i].y;
                if (collider.Raycast(new Ray(origin, radial), out hit, radialReach))
                    KeepNearest(hit, a, b, ref found, ref point, ref normal, ref distance);
            }
        }
        return found;
    }

    private static void KeepNearest(RaycastHit hit, Vector3 a, Vector3 b, ref bool found, ref Vector3 point, ref Vector3 normal, ref float distance)
    {
        // The first hit is always kept, and after that only a strictly nearer one. A NaN distance
        // never replaces a kept hit.
        float d = (ClosestPointOnSegment(a, b, hit.point) - hit.point).magnitude;
        if (found && !(d < distance))
            return;
        found = true;
        point = hit.point;
        normal = hit.normal;
        distance = d;
    }

    private static Vector3 FacingBar(Vector3 normal, Vector3 towardBar)
    {
        // A normal that points away from the bar is replaced by the direction toward the bar.
        return Vector3.Dot(normal, towardBar) > 0f ? normal : towardBar;
    }
}
