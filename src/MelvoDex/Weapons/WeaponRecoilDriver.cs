using System;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// The visible recoil response. It lives on the player's gameplay camera and, each
/// LateUpdate, applies the spring's look delta to the player's own camera state: the
/// owner's <c>cameraUp</c> bookkeeping and the camera transform's <c>localEulerAngles.x</c>.
/// It also heals stray yaw/roll left on the camera transform once no recoil is active.
/// </summary>
internal sealed class WeaponRecoilDriver : MonoBehaviour
{
    private const float ResidueEpsilonDegrees = 0.05f;
    private const float ResidueIndividualLogThresholdDegrees = 1f;
    private const float ResidueSafetyCapDegrees = 10f;
    private const float BeyondSafetyCapLogAfterSeconds = 1f;
    private const float ResidueHealingSpeed = 8f;
    private const float ParkourCooldownSeconds = 0.75f;
    private const float SpecialInteractCooldownSeconds = 0.75f;
    private const float DebugCameraCooldownSeconds = 0.75f;

    private readonly WeaponRecoilSpring _spring = new();
    private JanitorState _janitorState = JanitorState.Unknown;
    private bool _currentHealLogged;
    private float _parkourCooldownUntil;
    private float _debugCameraCooldownUntil;
    private float _specialInteractCooldownUntil;
    private float _beyondSafetyCapSince;
    private bool _beyondSafetyCapLogged;

    private enum JanitorState
    {
        Unknown,
        ConfigDisabled,
        CameraUnavailable,
        KickActive,
        SessionActive,
        ParkourActive,
        DebugCameraActive,
        DebugCameraCooldown,
        ParkourCooldown,
        SpecialInteractActive,
        SpecialInteractCooldown,
        WithinEpsilon,
        BeyondSafetyCap,
        Healing
    }
    /// <summary>Bloom still pending in the spring, in degrees.</summary>
    internal float PendingKickDegrees => _spring.PendingBloomDegrees;
    /// <summary>Permanent climb still sitting in the spring.</summary>
    internal float AccumulatedClimbDegrees => _spring.AccumulatedClimbDegrees;

    /// <summary>
    /// A shot's impulse and bloom over the spring. Pitch up is positive, matching
    /// <c>cameraUp</c>; yaw is the optional per-weapon kick direction.
    /// <paramref name="feelMultiplier"/> scales the finished impulses, and 0 applies none.
    /// </summary>
    internal bool AddKick(float pitchDegrees, float yawDegrees, float cameraRecoverySpeed, float bloomRecoverySpeed, float permanentFraction, float feelMultiplier)
    {
        if (LookOwner() == null)
            return false;

        _spring.Kick(pitchDegrees, yawDegrees, cameraRecoverySpeed, bloomRecoverySpeed,
            permanentFraction, feelMultiplier);
        return true;
    }

    private void LateUpdate()
    {
        // Runs before the spring steps so a ladder or special interaction snaps the debt away in
        // the same frame instead of letting one more recovery step move the camera.
        var settling = UpdateSpecialInteractSettle();
        // Bloom decays every frame, even while settling or when this camera is not the local
        // player's.
        _spring.StepBloom(Time.deltaTime);
        // Owning the camera angle during a special interaction would fight the interaction
        // animation's own pose, so the spring just waits out the cinematic.
        if (!settling && _spring.Active
            && LookOwner() is { } player)
        {
            _spring.Step(Time.deltaTime, out var pitchDelta, out var yawDelta);
            ApplyLookDelta(player, pitchDelta, yawDelta);
        }

        // Runs after the spring step, so a spring that just finished this frame lets the janitor
        // start on the same frame.
        TickResidueJanitor();
    }

    private bool UpdateSpecialInteractSettle()
    {
        if (LookOwner() is not { } player)
            return false;

        if (!player.isClimbingLadder && !player.inSpecialInteractAnimation)
            return false;

        // Refreshed on every climbing or interaction frame, so the 0.75 s cooldown counts from the
        // last such frame. Unscaled time keeps it independent of time scale.
        _specialInteractCooldownUntil = Time.unscaledTime + SpecialInteractCooldownSeconds;
        if (_spring.Active)
        {
            // Only the remaining debt is snapped back. Climb that already arrived stays in the
            // view. Ramp that has not arrived never moved the view, so dropping it needs no
            // correction.
            _spring.Settle(out var snapPitch, out var snapYaw);
            ApplyLookDelta(player, snapPitch, snapYaw);
        }
        return true;
    }

    /// <summary>The local player whose camera this driver sits on, or null when it does not.</summary>
    private PlayerControllerB LookOwner()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || player.gameplayCamera == null
            || player.gameplayCamera.transform != this.transform)
            return null;

        return player;
    }

    /// <summary>
    /// Add a pitch/yaw look delta to the player's camera state: <c>cameraUp</c> is kept
    /// (vertical clamp) and the camera transform's local X is set from it. Yaw turns the
    /// player body.
    /// </summary>
    private void ApplyLookDelta(PlayerControllerB player, float pitchDelta, float yawDelta)
    {
        // Step returns exact zeros once idle, so idle frames never rewrite the camera transform.
        if (pitchDelta == 0f && yawDelta == 0f)
            return;

        // A delta that would pass ±80 is cut at the limit. For example, cameraUp 75 plus a 10
        // degree kick lands at 80, and the later -10 return ends at 70.
        var pitch = Mathf.Clamp(player.cameraUp + pitchDelta, -80f, 80f);
        player.cameraUp = pitch;
        var euler = transform.localEulerAngles;
        // Only X is written, from cameraUp. Yaw and roll on the camera are left for the janitor.
        euler.x = pitch;
        transform.localEulerAngles = euler;

        if (!Mathf.Approximately(yawDelta, 0f))
        {
            // Falls back to the player's own transform when no body transform is set.
            var body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            // Turned about world Y, so body tilt does not skew the yaw.
            body.Rotate(0f, yawDelta, 0f, Space.World);
        }
    }

    private void TickResidueJanitor()
    {
        // A missing config entry counts as enabled.
        if (!(Plugin.WeaponsCameraResidueJanitor?.Value ?? true))
        {
            EnterJanitorState(JanitorState.ConfigDisabled);
            return;
        }

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null
            || player.gameplayCamera == null
            || player.gameplayCamera.transform != transform)
        {
            EnterJanitorState(JanitorState.CameraUnavailable);
            return;
        }

        // Sets the same cooldown as the settle path, so both paths agree.
        if (player.isClimbingLadder || player.inSpecialInteractAnimation)
        {
            _specialInteractCooldownUntil = Time.unscaledTime + SpecialInteractCooldownSeconds;
            EnterJanitorState(JanitorState.SpecialInteractActive);
            return;
        }

        if (Time.unscaledTime < _specialInteractCooldownUntil)
        {
            EnterJanitorState(JanitorState.SpecialInteractCooldown);
            return;
        }

        if (BetterArmory.Effects.SlideAnimationBridge.IsActive(player))
        {
            _parkourCooldownUntil = Time.unscaledTime + ParkourCooldownSeconds;
            EnterJanitorState(JanitorState.ParkourActive);
            return;
        }

        if (Time.unscaledTime < _parkourCooldownUntil)
        {
            EnterJanitorState(JanitorState.ParkourCooldown);
            return;
        }

        if (_spring.Active)
        {
            EnterJanitorState(JanitorState.KickActive);
            return;
        }

        // Euler angles come back in 0..360 and are wrapped to signed values. For example, 359.5
        // becomes -0.5 degrees of residue.
        var localEuler = transform.localEulerAngles;
        var localYaw = SignedAngle(localEuler.y);
        var localRoll = SignedAngle(localEuler.z);
        var residue = Mathf.Max(Mathf.Abs(localYaw), Mathf.Abs(localRoll));
        // Outside a heal, near-zero residue is left untouched. During a heal it falls through so
        // the heal can finish by zeroing and logging.
        if (residue <= ResidueEpsilonDegrees && _janitorState != JanitorState.Healing)
        {
            EnterJanitorState(JanitorState.WithinEpsilon);
            return;
        }

        // Checked only after the epsilon test, so the bridge is queried only when there is
        // residue.
        if (BetterArmory.UpgradesBridge.IsDebugThirdPersonCamActive())
        {
            _debugCameraCooldownUntil = Time.unscaledTime + DebugCameraCooldownSeconds;
            EnterJanitorState(JanitorState.DebugCameraActive);
            return;
        }

        if (Time.unscaledTime < _debugCameraCooldownUntil)
        {
            EnterJanitorState(JanitorState.DebugCameraCooldown);
            return;
        }

        var activeInteraction = default(ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationHandle);
        if (ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI.TryGetActiveInteraction(
                player,
                ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationPresentationKind.Presented,
                out activeInteraction)
            || ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI.TryGetActiveInteraction(
                player,
                ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationPresentationKind.InPlay,
                out activeInteraction))
        {
            EnterJanitorState(JanitorState.SessionActive);
            return;
        }

        // Reached only while Healing, because otherwise the epsilon test above already returned.
        // The log runs before the state changes because it reads the heal's log flag.
        if (residue <= ResidueEpsilonDegrees)
        {
            transform.localEulerAngles = new Vector3(localEuler.x, 0f, 0f);
            LogCurrentHealComplete(localYaw, localRoll);
            _janitorState = JanitorState.WithinEpsilon;
            return;
        }

        // Residue of 10 degrees or more is never healed here; it is only reported.
        if (residue >= ResidueSafetyCapDegrees)
        {
            EnterJanitorState(JanitorState.BeyondSafetyCap);
            // Warns once per stay in BeyondSafetyCap, after 1 s. Leaving and re-entering restarts
            // the timer.
            if (!_beyondSafetyCapLogged && Time.unscaledTime - _beyondSafetyCapSince >= BeyondSafetyCapLogAfterSeconds)
            {
                _beyondSafetyCapLogged = true;
                Plugin.Log?.LogWarning(
                    $"[CyviMexs.recoil] camera residue janitor declining a residue beyond " +
                    $"the {ResidueSafetyCapDegrees:0} deg safety cap for over " +
                    $"{BeyondSafetyCapLogAfterSeconds:0.#} s: localY={localYaw:0.0000} " +
                    $"localZ={localRoll:0.0000}");
            }
            return;
        }

        if (_janitorState != JanitorState.Healing)
        {
            // Only heals that start above 1 degree log their start and completion.
            _currentHealLogged = residue > ResidueIndividualLogThresholdDegrees;
            if (_currentHealLogged)
            {
                Plugin.Log?.LogInfo(
                    $"[CyviMexs.recoil] camera residue janitor healing started " +
                    $"localY={localYaw:0.0000} localZ={localRoll:0.0000}");
            }
            _janitorState = JanitorState.Healing;
        }

        // Frame-rate independent easing. At 60 fps the alpha is about 0.125 per frame. 2 degrees
        // of residue falls under 0.05 in about ln(40)/8 ≈ 0.46 s.
        var healAlpha = 1f - Mathf.Exp(-ResidueHealingSpeed * Time.deltaTime);
        var healedYaw = Mathf.Lerp(localYaw, 0f, healAlpha);
        var healedRoll = Mathf.Lerp(localRoll, 0f, healAlpha);
        // Ends on exact zeros, so no float tail keeps the heal running.
        if (Mathf.Max(Mathf.Abs(healedYaw), Mathf.Abs(healedRoll)) <= ResidueEpsilonDegrees)
        {
            transform.localEulerAngles = new Vector3(localEuler.x, 0f, 0f);
            LogCurrentHealComplete(healedYaw, healedRoll);
            _janitorState = JanitorState.WithinEpsilon;
            return;
        }

        transform.localEulerAngles = new Vector3(localEuler.x, healedYaw, healedRoll);
    }

    private void LogCurrentHealComplete(float yaw, float roll)
    {
        if (_currentHealLogged)
        {
            Plugin.Log?.LogInfo(
                $"[CyviMexs.recoil] camera residue janitor healing complete " +
                $"gate=within_epsilon localY={yaw:0.0000} localZ={roll:0.0000}");
        }
        _currentHealLogged = false;
    }

    private void EnterJanitorState(JanitorState state)
    {
        // Repeated per-frame calls must not restart the safety-cap timer or clear the heal's log
        // flag.
        if (_janitorState == state)
            return;
        if (state == JanitorState.BeyondSafetyCap)
        {
            _beyondSafetyCapSince = Time.unscaledTime;
            _beyondSafetyCapLogged = false;
        }
        // Any real state change cancels the pending completion log, so an interrupted heal never
        // reports completion.
        _currentHealLogged = false;
        _janitorState = state;
    }

    /// <summary>
    /// Maps to -180..180; for example, 350 becomes -10.
    /// </summary>
    private static float SignedAngle(float degrees) => Mathf.DeltaAngle(0f, degrees);

    private void OnDisable()
    {
        // Settle any pending recoil so the view is restored before the driver goes away.
        if (_spring.Active)
        {
            _spring.Settle(out var snapPitch, out var snapYaw);
            if (LookOwner() is { } owner)
                ApplyLookDelta(owner, snapPitch, snapYaw);
        }

        // Unknown ensures the next frame's first state counts as a transition.
        _janitorState = JanitorState.Unknown;
        _currentHealLogged = false;
        // Zero timestamps make every cooldown already expired after re-enable.
        _parkourCooldownUntil = 0f;
        _debugCameraCooldownUntil = 0f;
        _specialInteractCooldownUntil = 0f;
        _beyondSafetyCapSince = 0f;
        _beyondSafetyCapLogged = false;
    }
}

/// <summary>
/// The shot recoil spring. A shot's impulse is laid out over a short ramp, then drains as
/// an exponential return in proportion to what remains; bloom decays on its own.
///
/// Pure state, no Unity behaviours apart from the time step passed to
/// <see cref="Step"/>; the driver owns the camera.
/// </summary>
internal sealed class WeaponRecoilSpring
{
    /// <summary>The ramp's length in seconds.</summary>
    public const float RampSeconds = 0.05f;

    /// <summary>Degrees below which the debt is treated as fully recovered.</summary>
    internal const float CompleteEpsilonDegrees = 0.01f;

    /// <summary>Floor on the recovery speed so a low authored value can never stall the spring.</summary>
    internal const float MinRecoverySpeed = 0.5f;

    // Residual ramp below which the arrival step takes the remainder and ends it.
    private const float RampEndToleranceSeconds = 0.00001f;

    /// <summary>
    /// Impulse laid out but not yet moved into the view.
    /// </summary>
    private float _rampPitch;
    private float _rampYaw;
    private float _rampClimb;
    private float _rampSecondsLeft;

    /// <summary>
    /// Arrived, non-permanent impulse still to be returned to the view.
    /// </summary>
    private float _debtPitch;
    private float _debtYaw;

    /// <summary>
    /// Bloom never moves the view; it is only read through PendingBloomDegrees.
    /// </summary>
    private float _bloomPitch;
    private float _bloomYaw;

    // Total climb of all arrived kicks; cleared once the debt fully recovers or on settle.
    private float _accumulatedClimb;

    // Recovery speeds in use until the first kick sets them.
    private float _cameraRecoverySpeed = 8f;
    /// <summary>
    /// Each kick overwrites both speeds, so the latest shot's speeds drive all pending debt.
    /// </summary>
    private float _bloomRecoverySpeed = 8f;

    /// <summary>True while the ramp still has time left.</summary>
    internal bool RampActive => _rampSecondsLeft > 0f;
    /// <summary>True while the ramp, any debt or any bloom remains.</summary>
    internal bool Active => RampActive || _debtPitch != 0f || _debtYaw != 0f || _bloomPitch != 0f || _bloomYaw != 0f;

    /// <summary>Total degrees of bloom still reserved in the spring.</summary>
    internal float PendingBloomDegrees => MathF.Sqrt(_bloomPitch * _bloomPitch + _bloomYaw * _bloomYaw);

    /// <summary>Total climb of every arrived kick since the spring last recovered.</summary>
    internal float AccumulatedClimbDegrees => _accumulatedClimb;

    /// <summary>
    /// Blend a shot's impulse into the spring.
    /// </summary>
    /// <remarks>
    /// <paramref name="permanentFraction"/> of the pitch becomes climb that moves the view but
    /// is never returned; the rest passes through the ramp and eases into the return debt.
    /// <paramref name="feelMultiplier"/> scales what reaches the ramp, so a tuned-off weapon
    /// contributes no visible kick while its recovery speeds still apply.
    /// </remarks>
    internal void Kick(float pitchDegrees, float yawDegrees,
        float cameraRecoverySpeed, float bloomRecoverySpeed,
        float permanentFraction, float feelMultiplier)
    {
        // A negative or NaN fraction becomes 0, and anything above 1 becomes 1. A negative or NaN
        // feel likewise becomes 0.
        var permanent = Clamp01(permanentFraction);
        var feel = feelMultiplier > 0f ? feelMultiplier : 0f;

        // For pitch 4, permanent 0.25 and feel 0.5: the ramp gets 1.5, climb gets 0.5, and bloom
        // gets 3.
        var scaledPitch = pitchDegrees * (1f - permanent);
        var pitch = scaledPitch * feel;
        var yaw = yawDegrees * feel;
        var permanentPitch = pitchDegrees * permanent * feel;

        var hasRamp = pitch != 0f || yaw != 0f || permanentPitch != 0f;
        // Uses unscaled values, so a zero-feel shot still adds bloom and updates the recovery
        // speeds.
        var hasDebt = scaledPitch != 0f || yawDegrees != 0f;
        if (!hasRamp && !hasDebt)
            return;

        if (hasRamp)
        {
            _rampPitch += pitch;
            _rampYaw += yaw;
            _rampClimb += permanentPitch;
            // A new kick restarts the full ramp for everything still queued, including leftovers
            // from earlier kicks.
            _rampSecondsLeft = RampSeconds;
        }

        // Bloom takes the unscaled, non-permanent impulse, so it builds even at zero feel.
        _bloomPitch += scaledPitch;
        _bloomYaw += yawDegrees;

        _cameraRecoverySpeed = AtLeast(cameraRecoverySpeed, MinRecoverySpeed);
        _bloomRecoverySpeed = AtLeast(bloomRecoverySpeed, MinRecoverySpeed);
    }

    /// <summary>
    /// Advance the spring by <paramref name="deltaSeconds"/> and return how much the view
    /// should move this frame; both deltas are exactly zero once there is nothing to apply.
    /// </summary>
    internal void Step(float deltaSeconds, out float pitchDelta, out float yawDelta)
    {
        var dt = deltaSeconds > 0f ? deltaSeconds : 0f;

        pitchDelta = 0f;
        yawDelta = 0f;

        if (_rampSecondsLeft > 0f)
        {
            // Each frame moves part of the remaining ramp into the debt; the last step takes
            // whatever is left.
            var secondsLeft = _rampSecondsLeft - dt;
            // What remains on the ramp is (timeLeft/0.05)² of the impulse, so arrival starts fast
            // and eases out. At 60 fps the frames deliver about 55.6%, 33.3% and 11.1%.
            var fraction = secondsLeft > RampEndToleranceSeconds
                ? secondsLeft / _rampSecondsLeft
                : 0f;
            var spent = 1f - (fraction * fraction);
            var arrivedPitch = fraction > 0f ? _rampPitch * spent : _rampPitch;
            var arrivedYaw = fraction > 0f ? _rampYaw * spent : _rampYaw;
            var arrivedClimb = fraction > 0f ? _rampClimb * spent : _rampClimb;
            _rampPitch -= arrivedPitch;
            _rampYaw -= arrivedYaw;
            _rampClimb -= arrivedClimb;
            _rampSecondsLeft = fraction > 0f ? secondsLeft : 0f;
            if (_rampSecondsLeft == 0f)
            {
                // The arrival steps differ a hair in float error; pin the spent remainder.
                _rampPitch = 0f;
                _rampYaw = 0f;
                _rampClimb = 0f;
            }

            _debtPitch += arrivedPitch;
            _debtYaw += arrivedYaw;
            // Stored as a magnitude, so downward kicks also add to the total.
            _accumulatedClimb += Math.Abs(arrivedClimb);
            // Climb moves the view but never enters the debt, so it is never returned.
            pitchDelta += arrivedPitch + arrivedClimb;
            yawDelta += arrivedYaw;
        }

        if (_debtPitch != 0f || _debtYaw != 0f)
        {
            // Arrival is added to the debt before decay, so part of this frame's arrival already
            // starts returning. At speed 8, one second leaves about 0.03% of the debt.
            var decay = MathF.Exp(-_cameraRecoverySpeed * dt);
            var remainingPitch = _debtPitch * decay;
            var remainingYaw = _debtYaw * decay;
            pitchDelta += remainingPitch - _debtPitch;
            yawDelta += remainingYaw - _debtYaw;
            _debtPitch = remainingPitch;
            _debtYaw = remainingYaw;

            // Squared length under 0.0001 means under 0.01 degrees. Debt is never zeroed while the
            // ramp can still add to it.
            if (!RampActive && (_debtPitch * _debtPitch) + (_debtYaw * _debtYaw) < 0.0001f)
            {
                pitchDelta -= _debtPitch;
                yawDelta -= _debtYaw;
                _debtPitch = 0f;
                _debtYaw = 0f;
                // The climb counter resets when recovery completes, though the climbed view stays.
                _accumulatedClimb = 0f;
            }
        }

    }

    internal void StepBloom(float deltaSeconds)
    {
        if (_bloomPitch == 0f && _bloomYaw == 0f)
            return;

        var dt = deltaSeconds > 0f ? deltaSeconds : 0f;
        var decay = MathF.Exp(-_bloomRecoverySpeed * dt);
        _bloomPitch *= decay;
        _bloomYaw *= decay;
        // Same 0.01 degree cutoff as the debt, ending on exact zeros so Active can turn false.
        if ((_bloomPitch * _bloomPitch) + (_bloomYaw * _bloomYaw) < 0.0001f)
        {
            _bloomPitch = 0f;
            _bloomYaw = 0f;
        }
    }

    /// <summary>
    /// Drop the remaining debt without animating it and report the view correction that
    /// snaps it away: applying the deltas restores the unrecoiled view.
    /// </summary>
    internal void Settle(out float pitchDelta, out float yawDelta)
    {
        pitchDelta = -_debtPitch;
        yawDelta = -_debtYaw;
        _rampPitch = 0f;
        _rampYaw = 0f;
        _rampClimb = 0f;
        _rampSecondsLeft = 0f;
        _debtPitch = 0f;
        _debtYaw = 0f;
        _bloomPitch = 0f;
        _bloomYaw = 0f;
        _accumulatedClimb = 0f;
    }

    private static float Clamp01(float value) => value > 0f ? (value < 1f ? value : 1f) : 0f;

    private static float AtLeast(float value, float floor) => value > floor ? value : floor;
}
