/*
 * Drives a first-person chainsaw's contact response from static state shared across frames.
 * Callers record swing ticks with NoteTick, then call Step each frame. Step consumes those flags
 * and probes along the bar from a point pulled back toward the eye, first with an overlap test and
 * then a sphere cast. It feeds the result through ChainsawContactRules to ease a block pull-back
 * and decay a kick value, returning a travel vector along the probe axis for the caller to apply.
 * Step also rotates the prop root for kick lift and queues a camera shake through WeaponRecoil,
 * while Clear resets every field.
 */
using System;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex.Weapons.Patches;

namespace MelvoDex.Weapons;

/// <summary>
/// First-person contact response for the chainsaw: block and kickback motion, kept apart
/// from the held-item pose transform.
/// </summary>
internal static class ChainsawFirstPersonContact
{
    /// <summary>
    /// Eased pull-back distance, moved toward the frame's target by StepBlock each Step.
    /// </summary>
    private static float _block;
    /// <summary>
    /// Kick strength, decayed by StepKick every Step and replaced by a new impulse only when that
    /// impulse is larger.
    /// </summary>
    private static float _kick;
    /// <summary>
    /// Negative infinity makes now minus this positive infinity, so the first kick spacing check
    /// always passes.
    /// </summary>
    private static float _lastKickAt = float.NegativeInfinity;
    private static float _lastHitAt = float.NegativeInfinity;
    private static bool _inContact;
    private static bool _tickPending;
    private static bool _creatureTickPending;
    /// <summary>
    /// Passed by ref to StepBlockLog, which decides when a block start is logged; Clear re-arms it.
    /// </summary>
    private static bool _blockLogArmed = true;
    /// <summary>
    /// Flipped on every shake so consecutive recoils alternate yaw direction.
    /// </summary>
    private static bool _yawPositive;
    private static Collider _probeCollider;
    /// <summary>
    /// Fixed buffer for the non-allocating overlap; only its first entry is read.
    /// </summary>
    private static readonly Collider[] OriginOverlap = new Collider[4];

    /// <summary>
    /// int.MinValue means no probe since Clear; it is set only when the bar segment is long enough
    /// to probe.
    /// </summary>
    internal static int LastProbeFrame { get; private set; } = int.MinValue;
    internal static bool InContact => _inContact;
    internal static Collider ProbeCollider => _probeCollider;

    internal static void NoteTick(bool creature)
    {
        // The flags latch until the next Step consumes them, so several ticks between Steps count
        // as one.
        _tickPending = true;
        if (creature)
        {
            _creatureTickPending = true;
        }
    }

    internal static void Clear()
    {
        _block = 0f;
        _kick = 0f;
        _inContact = false;
        _tickPending = false;
        _creatureTickPending = false;
        _lastKickAt = float.NegativeInfinity;
        _lastHitAt = float.NegativeInfinity;
        _blockLogArmed = true;
        _probeCollider = null;
        LastProbeFrame = int.MinValue;
    }

    /// <summary>
    /// Advances the shared block/kickback state and returns the current camera-local travel.
    /// Callers apply that constraint to their own first-person transform; the prop root is
    /// posed here for the kickback lift.
    /// </summary>
    internal static Vector3 Step(PlayerControllerB player, Transform propRoot, Transform view,
        bool hasBar, Vector3 barBase, Vector3 barTip, Vector3 biteShift,
        bool revving, float now, float deltaTime)
    {
        // Read and reset before probing so each noted tick affects at most one Step; a creature
        // tick also counts as a swing.
        bool creatureTick = _creatureTickPending;
        bool swing = _tickPending | creatureTick;
        _tickPending = false;
        _creatureTickPending = false;
        // Without a usable bar, the axis stays the view's forward and no contact is found, so the
        // block target becomes zero.
        Vector3 axis = view.forward;
        bool rawContact = false;
        bool embedded = false;
        Collider contacted = null;
        float penetration = 0f;

        if (hasBar)
        {
            Vector3 baseWorld = barBase + biteShift;
            Vector3 segment = barTip + biteShift - baseWorld;
            float length = segment.magnitude;
            // Segments of a millimetre or less are skipped so normalising never divides by a
            // near-zero length.
            if (length > 0.001f)
            {
                LastProbeFrame = Time.frameCount;
                axis = segment / length;
                Vector3 eye = view.position;
                float pull = ChainsawRules.PullBackToEyePlane(
                    baseWorld.x, baseWorld.y, baseWorld.z,
                    axis.x, axis.y, axis.z,
                    eye.x, eye.y, eye.z,
                    1f);
                // Route grows by the same pull, so the cast still reaches the tip; for example,
                // length 0.6 and pull 0.2 give a route of 0.8 from an origin 0.2 behind the base.
                Vector3 origin = baseWorld - axis * pull;
                float route = length + pull;

                int mask = ChainsawDriver.WorldContactLayerMask(StartOfRound.Instance);
                // A sphere cast does not report colliders already overlapping its start, so an
                // origin inside geometry is caught here and treated as penetrating the whole
                // route.
                int inside = Physics.OverlapSphereNonAlloc(
                    origin, ChainsawContactRules.BlockProbeRadiusMetres, OriginOverlap, mask, QueryTriggerInteraction.Ignore);
                if (inside > 0)
                {
                    rawContact = true;
                    embedded = true;
                    penetration = route;
                    contacted = OriginOverlap[0];
                    // Clears only the filled slots so the buffer keeps no collider references
                    // between frames.
                    Array.Clear(OriginOverlap, 0,
                        inside < OriginOverlap.Length ? inside : OriginOverlap.Length);
                }
                else if (Physics.SphereCast(origin, ChainsawContactRules.BlockProbeRadiusMetres, axis, out RaycastHit hitInfo,
                             route + 0.02f, mask, QueryTriggerInteraction.Ignore))
                {
                    rawContact = true;
                    // For example, a route of 0.8 hit at distance 0.5 gives a penetration of 0.3.
                    penetration = route - hitInfo.distance;
                    contacted = hitInfo.collider;
                }
            }
        }

        // Onset and held are judged against the previous hit time, so they must run before
        // _lastHitAt is updated below.
        bool onset = ChainsawContactRules.IsContactOnset(rawContact, now, _lastHitAt);
        _inContact = ChainsawContactRules.IsBlockContactHeld(rawContact, now, _lastHitAt);
        float target = rawContact
            ? ChainsawContactRules.BlockPullBackMetres(penetration)
            : 0f;
        bool logBlock = ChainsawContactRules.StepBlockLog(
            ref _blockLogArmed, rawContact, target, now, _lastHitAt);
        if (rawContact)
        {
            _lastHitAt = now;
            _probeCollider = contacted;
        }

        _block = ChainsawContactRules.StepBlock(_block, target, deltaTime);
        if (logBlock)
        {
            System.Globalization.CultureInfo invariant =
                System.Globalization.CultureInfo.InvariantCulture;
            Plugin.Log?.LogInfo(
                "[Chainsaw] block start penetration=" + penetration.ToString("F3", invariant) +
                " pull=" + target.ToString("F3", invariant) +
                " revving=" + (revving ? "true" : "false") +
                (embedded ? " origin=inside" : string.Empty));
        }

        _kick = ChainsawContactRules.StepKick(_kick, deltaTime);
        if (revving && (onset | swing) && now - _lastKickAt >= ChainsawContactRules.KickMinSpacingSeconds)
        {
            _lastKickAt = now;
            float impulse = ChainsawContactRules.KickImpulse(creatureTick, ChainsawContactFeel.Kick);
            if (impulse > _kick)
            {
                _kick = impulse;
            }
            AddCameraShake(player, creatureTick);
        }

        // Block and kick both push back along the probe axis, away from the tip.
        Vector3 travel = -axis * _block;
        if (_kick > 0f)
        {
            travel -= axis * ChainsawContactRules.KickBackTravelMetres(_kick);
            Transform parent = propRoot.parent;
            if (parent != null)
            {
                Quaternion parentRotation = parent.rotation;
                Quaternion worldLift = Quaternion.AngleAxis(
                    -ChainsawContactRules.KickLiftDegrees(_kick), view.right);
                // Conjugating by the parent rotation expresses the world-space tilt about
                // view.right in the parent's frame, so it rotates both the position and the
                // orientation of the prop.
                Quaternion localLift = Quaternion.Inverse(parentRotation)
                    * worldLift * parentRotation;
                propRoot.localPosition = localLift * propRoot.localPosition;
                propRoot.localRotation = localLift * propRoot.localRotation;
            }
        }

        return travel;
    }

    /// <summary>Small camera recoil, one per kickback window, alternating yaw direction.</summary>
    private static void AddCameraShake(PlayerControllerB player, bool creature)
    {
        ChainsawContactRules.ShakeKickDegrees(creature, ChainsawContactFeel.Shake,
            WeaponRecoil.FeelMultiplier(null), _yawPositive,
            out float pitch, out float yaw);
        // Toggled even when the shake is zero, so the alternation never stalls.
        _yawPositive = !_yawPositive;
        if (pitch == 0f && yaw == 0f)
        {
            return;
        }
        WeaponRecoil.EnsureDriver(player)?.AddKick(
            pitch, yaw, ChainsawContactRules.ShakeCameraRecoverySpeed, ChainsawContactRules.ShakeBloomRecoverySpeed, 0f, 1f);
    }
}
