/*
 * Adds a surface mark to the local player's own shovel swings after the shovel's hit routine runs.
 * It sweeps a sphere from the holder's camera into a shared hit buffer and records one candidate
 * per hit. It then keeps taking the nearest remaining candidate, rejecting it if the line from the
 * eye is blocked or the collider is not an impact surface. ShouldMarkWorld weighs that world
 * contact against whether any hit belonged to something hittable. A surviving hit becomes a point,
 * normal, strike direction, surface and family, which are sanitized, drawn here and sent to the
 * other clients.
 */
using HarmonyLib;
using UnityEngine;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Plants a world mark where the owner's shovel swing hits a surface.
    /// The postfix repeats the vanilla shovel sphere cast from the holder's
    /// eye, picks the nearest visible impact surface, draws the mark locally
    /// and publishes it for the other clients.
    /// </summary>
    [HarmonyPatch]
    internal static class ShovelImpactPatch
    {
        // Only the first failure is logged, so a failing swing cannot flood the log.
        private static bool _failureLogged;

        /// <summary>
        /// The triple-underscore parameters are Harmony field injections of the shovel's previous
        /// holder and its shovel mask. cancel is the original method's argument, and a cancelled
        /// swing marks nothing.
        /// </summary>
        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        [HarmonyPostfix]
        private static void HitShovel_Postfix(Shovel __instance, bool cancel, GameNetcodeStuff.PlayerControllerB ___previousPlayerHeldBy, int ___shovelMask)
        {
            try
            {
                if (cancel || __instance == null || BetterArmory.Plugin.WeaponsVanillaShovelMarks == null
                    || !BetterArmory.Plugin.WeaponsVanillaShovelMarks.Value || !__instance.IsOwner)
                {
                    return;
                }

                GameNetcodeStuff.PlayerControllerB holder = ___previousPlayerHeldBy;
                if (holder == null || holder != LocalPlayerLookup.Resolve())
                {
                    return; // only the wielder's own swings are marked
                }

                StartOfRound round = StartOfRound.Instance;
                Camera eyeCamera = holder.gameplayCamera;
                if (round == null || eyeCamera == null)
                {
                    return;
                }

                Transform eye = eyeCamera.transform;
                Vector3 eyePosition = eye.position;
                // The sweep starts from the eye shifted sideways by CastSideOffsetMetres, uses the
                // shovel's own mask and includes trigger colliders. The buffer holds at most
                // MaxCastHits results.
                int hitCount = Physics.SphereCastNonAlloc(
                    eyePosition + eye.right * ShovelMarkRules.CastSideOffsetMetres, ShovelMarkRules.CastRadiusMetres, eye.forward,
                    Hits, ShovelMarkRules.CastDistanceMetres, ___shovelMask, QueryTriggerInteraction.Collide);
                if (hitCount <= 0)
                {
                    return;
                }

                Transform holderTransform = holder.transform;
                int occluderMask = round.collidersAndRoomMaskAndDefault;
                for (int i = 0; i < hitCount; i++)
                {
                    Collider candidateCollider = Hits[i].collider;
                    Transform candidateTransform = Hits[i].transform;
                    // Candidates mirror Hits index for index. A missing transform gives layer -1,
                    // and a missing collider is rejected before selection begins.
                    Candidates[i] = new ShovelHitCandidate
                    {
                        Distance = Hits[i].distance,
                        Layer = candidateTransform != null ? candidateTransform.gameObject.layer : -1,
                        IsTrigger = candidateCollider != null && candidateCollider.isTrigger,
                        Rejected = candidateCollider == null,
                    };
                }

                // Each pass asks SelectNearest for a candidate, and a candidate that fails the
                // checks is marked Rejected before the next pass, so the loop tries at most
                // hitCount candidates. A negative pick ends the postfix with no mark, and index
                // stays -1 if every tried candidate fails.
                int index = -1;
                for (int i = 0; i < hitCount; i++)
                {
                    int chosen = ShovelMarkRules.SelectNearest(Candidates, hitCount);
                    if (chosen < 0)
                    {
                        return;
                    }

                    Vector3 contactPoint = Hits[chosen].point;
                    Collider candidateCollider = Hits[chosen].collider;
                    // The sight line runs from the unshifted eye position with triggers ignored.
                    // IsLineOfSightBlocked also receives whether the first blocker is the
                    // candidate itself, along with both distances.
                    bool occluded = Physics.Linecast(
                        eyePosition,
                        contactPoint,
                        out RaycastHit occluder,
                        occluderMask,
                        QueryTriggerInteraction.Ignore);
                    if (ShovelMarkRules.IsLineOfSightBlocked(
                        occluded,
                        occluded && occluder.collider == candidateCollider,
                        occluder.distance,
                        Vector3.Distance(eyePosition, contactPoint))
                        || !WeaponImpactEffects.IsImpactSurface(candidateCollider))
                    {
                        Candidates[chosen].Rejected = true;
                        continue;
                    }

                    index = chosen;
                    break;
                }

                // vanillaClaimed is computed only when a surface survived, so the extra linecasts
                // are spent only in that case.
                bool worldContact = index >= 0;
                bool vanillaClaimed = worldContact && AnyVanillaHittable(hitCount, eyePosition, holderTransform, occluderMask);
                if (!ShovelMarkRules.ShouldMarkWorld(worldContact, vanillaClaimed))
                {
                    return;
                }

                RaycastHit hit = Hits[index];
                Collider collider = hit.collider;

                int surfaceIndex = WeaponSurfaceClassifier.ResolveSurfaceIndex(collider);
                WeaponWorldImpactFamily family = WeaponImpactEffects.WorldFamilyFor(surfaceIndex, collider);

                // StrikeLocal gives a blunt strike direction in camera space, and the eye rotation
                // turns it into world space.
                MeleeMarkRules.StrikeLocal(WeaponWorldContactKind.MeleeBlunt,
                    out float localX, out float localY, out float localZ);
                Vector3 direction = eye.rotation
                    * new Vector3(localX, localY, localZ);
                // The components are unpacked into locals so Sanitize can change them by ref.
                float px = hit.point.x;
                float py = hit.point.y;
                float pz = hit.point.z;
                float nx = hit.normal.x;
                float ny = hit.normal.y;
                float nz = hit.normal.z;
                float dx = direction.x;
                float dy = direction.y;
                float dz = direction.z;
                // Every mark field passes the same sanitizer before it is
                // drawn or published.
                short wireSurface = ShovelMarkRules.ToWireSurface(surfaceIndex);
                byte wireFamily = (byte)family;
                // A missing footstep surface table passes a count of 0. A false result from
                // Sanitize drops the mark before anything is drawn or sent.
                int footstepCount = round.footstepSurfaces != null
                    ? round.footstepSurfaces.Length : 0;
                if (!ShovelMarkRules.Sanitize(ref px, ref py, ref pz, ref nx, ref ny, ref nz,
                    ref dx, ref dy, ref dz, ref wireSurface, ref wireFamily, footstepCount))
                {
                    return;
                }

                Vector3 point = new Vector3(px, py, pz);
                Vector3 normal = new Vector3(nx, ny, nz);
                Vector3 direction2 = new Vector3(dx, dy, dz);

                // The local draw gets the real collider, while the network message carries only
                // the shovel's NetworkObjectId and the sanitized values.
                ShovelNet.Draw(point, normal, direction2, wireSurface, wireFamily, collider);
                ShovelNet.Publish(__instance.NetworkObjectId, point, normal, direction2,
                    wireSurface, wireFamily);
            }
            catch (System.Exception exception)
            {
                // After the first logged exception, later ones are swallowed without a log entry.
                if (_failureLogged)
                {
                    return;
                }

                _failureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[ZENRIRIXMelee] Shovel mark postfix threw safely (logged once): {exception}");
            }
        }

        /// <summary>
        /// Returns true as soon as any hit, rejected ones included, passes IsVanillaHittable. The
        /// linecast runs only for an IHittable that is not the holder and has a non-zero point.
        /// Unity reports a zero point for colliders that already overlap the sphere at the start of
        /// the sweep.
        /// </summary>
        private static bool AnyVanillaHittable(int count, Vector3 eye, Transform holderTransform, int occluderMask)
        {
            for (int i = 0; i < count; i++)
            {
                Transform candidateTransform = Hits[i].transform;
                if (candidateTransform == null)
                {
                    continue;
                }

                Vector3 candidatePoint = Hits[i].point;
                bool hasHittable = candidateTransform.TryGetComponent(out IHittable _);
                bool isHolder = candidateTransform == holderTransform;
                bool zeroPoint = candidatePoint == Vector3.zero;
                bool losBlocked = false;
                if (hasHittable && !isHolder && !zeroPoint)
                {
                    losBlocked = Physics.Linecast(
                        eye,
                        candidatePoint,
                        out RaycastHit _,
                        occluderMask,
                        QueryTriggerInteraction.Ignore);
                }

                if (ShovelMarkRules.IsVanillaHittable(
                    candidateTransform.gameObject.layer,
                    hasHittable,
                    isHolder,
                    zeroPoint,
                    losBlocked))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These buffers are shared by every swing so the casts allocate nothing. Each call
        /// overwrites only the first hitCount entries, and Candidates must be at least as long as
        /// Hits because both are indexed by the same hit index.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[ShovelMarkRules.MaxCastHits];
        private static readonly ShovelHitCandidate[] Candidates = new ShovelHitCandidate[ShovelMarkRules.MaxCastHits];
    }
}
