/*
 * Computes the half-angle spread, in degrees, that the local player's weapon has right now, and
 * converts a half-angle into a radius on screen. Sample starts from the weapon's base spread. For
 * the local player only, it advances one shared static state at most once per frame. Shot bloom is
 * raised by OnShotFired and decays exponentially. Move bloom eases toward a target set by speed,
 * sprinting and being airborne. The active recoil driver's pending kick is added, and the sum is
 * scaled by crouching. The state belongs to one weapon id at a time and is wiped on a switch or
 * after a second without sampling.
 */
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class WeaponAccuracy
    {
        /// <summary>
        /// Horizontal speed that drives AimSteadiness to zero; at 2.3 units/s steadiness is 0.5,
        /// and at 4.6 or more it is 0.
        /// </summary>
        private const float WalkSpeedReference = 4.6f;
        /// <summary>
        /// Rate of the exponential ease in Advance; at 60 fps (dt ≈ 0.0167) each frame closes about
        /// 1 − e^-0.15 ≈ 14% of the gap to the target move bloom.
        /// </summary>
        private const float MoveBloomFollowSpeed = 9f;
        /// <summary>
        /// Time the body must stay genuinely off the ground, without a jump, before it counts as
        /// airborne.
        /// </summary>
        private const float AirborneDwellSeconds = 0.08f;
        /// <summary>
        /// A gap between samples longer than this resets all bloom in Advance.
        /// </summary>
        private const float StaleStateSeconds = 1f;

        private static string _trackedConfigId = string.Empty;
        /// <summary>
        /// -999 makes the first Advance see a gap far above StaleStateSeconds, so it starts from a
        /// reset.
        /// </summary>
        private static float _lastAdvanceTime = -999f;
        private static int _lastAdvanceFrame = -1;
        private static bool _cosmeticListLogged;

        private static float _shotBloom;
        private static float _moveBloom;
        private static float _airborneFor;
        /// <summary>
        /// Last result of Advance; Sample returns it unchanged when Advance skips a repeated frame.
        /// </summary>
        private static float _resolvedSpread;

        internal static float MoveBloomDegrees => _moveBloom;
        internal static float ShotBloomDegrees => _shotBloom;
        /// <summary>
        /// 1 when standing still, falling linearly to 0 at WalkSpeedReference horizontal speed.
        /// </summary>
        internal static float AimSteadiness { get; private set; } = 1f;

        internal static float BaseHalfAngleDegrees(WeaponConfig config)
        {
            if (config == null)
            {
                return 0f;
            }

            // A "continuous stream" weapon (flamethrower, pump sprayer) has no visible cone;
            // its reticle is its nozzle radius. Express that radius as a half-angle at a fixed stream
            // distance so it rides the SAME distance mapping as a spreading weapon.
            if (config.FireMode == WeaponFireMode.ContinuousStream)
            {
                // The angle whose tangent is end radius over range, i.e. the angle the stream's
                // end radius subtends at its maximum range.
                return Mathf.Atan2(FlamethrowerStreamDriver.EndRadius, FlamethrowerStreamDriver.MaxRange) * Mathf.Rad2Deg;
            }

            // Negative authored spread is read as "aim with no spread", not rejected.
            return Mathf.Max(0f, config.SpreadDegrees);
        }

        internal static float Sample(PlayerControllerB player, WeaponConfig config)
        {
            if (config == null)
            {
                return 0f;
            }

            float baseSpread = BaseHalfAngleDegrees(config);
            // A null or remote player gets the base spread only, and the shared state is left
            // untouched.
            if (player == null || player != GameNetworkManager.Instance?.localPlayerController)
            {
                // A remote player's reticle needs their state, which is not replicated.
                return baseSpread;
            }

            Advance(player, config, baseSpread);
            return _resolvedSpread;
        }

        internal static void OnShotFired(WeaponConfig config)
        {
            // Without both a positive per-shot step and a positive cap there is nothing to add,
            // and the tracked weapon id is not switched either.
            if (config == null || config.ShotBloomMaxDegrees <= 0f || config.ShotBloomPerShotDegrees <= 0f)
            {
                return;
            }

            if (config.Id != _trackedConfigId)
            {
                ResetFor(config.Id);
            }

            // Capped add: a per-shot step of 1.5 with a cap of 4 goes 0 → 1.5 → 3 → 4 → 4.
            _shotBloom = Mathf.Min(_shotBloom + config.ShotBloomPerShotDegrees, config.ShotBloomMaxDegrees);

            // The bloom was raised after this frame's draw, so the same-frame guard
            // below must not swallow the next advance — next frame must recover from it.
            _lastAdvanceFrame = -1;
        }

        internal static void LogCosmeticSpreadWeapons()
        {
            // Static flag, so the report is written at most once while the class is loaded.
            if (_cosmeticListLogged)
            {
                return;
            }

            _cosmeticListLogged = true;

            var names = new List<string>();
            // Both catalogues are scanned, and any weapon flagged cosmetic in either one is
            // listed.
            foreach (WeaponConfig config in WeaponCatalog.All())
            {
                if (config.SpreadIsCosmetic)
                {
                    names.Add($"{config.DisplayName} ({config.SpreadDegrees:0.##} deg)");
                }
            }

            foreach (WeaponConfig config in WeaponCatalog.AllNative())
            {
                if (config.SpreadIsCosmetic)
                {
                    names.Add($"{config.DisplayName} ({config.SpreadDegrees:0.##} deg)");
                }
            }

            if (names.Count == 0)
            {
                Plugin.Log?.LogInfo("[CyviMexs.accuracy] Every registered weapon consumes its own " +
                    "spread; no reticle is sized from a number nothing reads.");
                return;
            }

            // A missing config entry counts as enabled.
            bool sizingOnly = Plugin.CrosshairHonestSizingOnly == null || Plugin.CrosshairHonestSizingOnly.Value;
            Plugin.Log?.LogInfo($"[CyviMexs.accuracy] Spread is COSMETIC on {names.Count} weapon(s): " +
                string.Join(", ", names) + ". These fire through vanilla ShotgunItem.ShootGun, which applies " +
                $"no spread at all. 'Crosshair / Honest Sizing Only' = {sizingOnly}, so their reticles draw " +
                (sizingOnly
                    ? "a fixed per-family size instead of their authored cone."
                    : "their authored cone anyway — decorative, by config.") +
                " Each clears as it migrates to the native base (#117).");
        }

        private static void ResetFor(string configId)
        {
            _trackedConfigId = configId ?? string.Empty;
            _shotBloom = 0f;
            _moveBloom = 0f;
            _airborneFor = 0f;
            _resolvedSpread = 0f;
            AimSteadiness = 1f;
            _lastAdvanceFrame = -1;
        }

        private static void Advance(PlayerControllerB player, WeaponConfig config, float baseSpread)
        {
            float now = Time.time;
            // Clamped to [0, 0.25] s so one long pause cannot decay or ease everything in a single
            // step; after a stale gap dt is 0.25, but the reset below has already zeroed the state
            // it acts on.
            float dt = Mathf.Clamp(now - _lastAdvanceTime, 0f, 0.25f);

            // ResetFor also clears the frame marker, so a frame that resets still goes on to
            // compute a fresh value.
            if (config.Id != _trackedConfigId || now - _lastAdvanceTime > StaleStateSeconds)
            {
                ResetFor(config.Id);
            }

            // Repeated Samples within one frame reuse _resolvedSpread instead of decaying and
            // easing twice.
            if (Time.frameCount == _lastAdvanceFrame)
            {
                return;
            }

            _lastAdvanceTime = now;
            _lastAdvanceFrame = Time.frameCount;

            // Shot bloom decays at the weapon's own settle speed.
            float settleSpeed = Mathf.Max(0.5f, config.RecoilRecoverySpeed);
            // Frame-rate independent decay, with the speed floored at 0.5; e.g. bloom 4, speed 2
            // and dt 0.25 give 4 × e^-0.5 ≈ 2.43.
            _shotBloom *= Mathf.Exp(-settleSpeed * dt);
            // Snaps the tail to zero so the exponential leaves no tiny residue.
            if (_shotBloom < 0.001f)
            {
                _shotBloom = 0f;
            }

            CharacterController characterController = player.thisController;
            // A missing controller counts as neither grounded nor moving.
            bool grounded = characterController != null && characterController.isGrounded;

            Vector3 horizontalVelocity = characterController != null ? characterController.velocity : Vector3.zero;
            // Vertical velocity is dropped, so falling or jumping alone does not lower steadiness.
            horizontalVelocity.y = 0f;

            AimSteadiness = 1f - Mathf.Clamp01(horizontalVelocity.magnitude / WalkSpeedReference);

            // Being off the ground on a ladder, while sliding or during a special interact
            // animation does not count as airborne.
            bool genuinelyAirborne = !grounded &&
                !player.isClimbingLadder &&
                !player.isPlayerSliding &&
                !player.inSpecialInteractAnimation;

            // Accumulates time off the ground; any frame that is not genuinely airborne restarts
            // the count at zero.
            _airborneFor = genuinelyAirborne ? _airborneFor + dt : 0f;

            // A jump counts at once; otherwise the body must stay off the ground for a short dwell.
            bool airborne = player.isFallingFromJump || (genuinelyAirborne && _airborneFor >= AirborneDwellSeconds);

            // Example: max 3 with steadiness 0.5, sprinting with a sprint bloom of 2, grounded →
            // target 1.5 + 2 = 3.5.
            float targetMoveBloom = config.MoveBloomMaxDegrees * (1f - AimSteadiness)
                + (player.isSprinting ? config.SprintBloomDegrees : 0f)
                + (airborne ? config.AirborneBloomDegrees : 0f);

            // Eases toward the target by 1 − e^(−9·dt), so how fast it converges does not depend
            // on frame rate.
            _moveBloom = Mathf.Lerp(_moveBloom, targetMoveBloom, 1f - Mathf.Exp(-MoveBloomFollowSpeed * dt));

            // The pending recoil kick widens the cone on top of the shot bloom.
            float recoilKick = 0f;
            WeaponRecoilDriver activeDriver = WeaponRecoil.ActiveDriver;
            if (activeDriver != null)
            {
                // A negative scale clamps to zero, so recoil never narrows the cone.
                recoilKick = Mathf.Max(0f, config.RecoilBloomScale) * activeDriver.PendingKickDegrees;
            }

            // Crouching counts only on the ground; the multiplier is clamped to [0.05, 1] so it
            // can narrow the cone but never widen it or erase it.
            float crouch = grounded && player.isCrouching
                ? Mathf.Clamp(config.CrouchSpreadMultiplier, 0.05f, 1f)
                : 1f;
            // Example: base 2 + shot 1 + move 0.5 + kick 0.5 = 4, and crouch 0.5 gives 2 degrees;
            // the Max keeps the result non-negative.
            _resolvedSpread = Mathf.Max(0f, (baseSpread + _shotBloom + _moveBloom + recoilKick) * crouch);
        }

        // Radius the cone's spread occupies `viewHeightUnits` units ahead at the given FOV.
        internal static float HalfAngleToViewRadius(float halfAngleDeg, float viewHeightUnits, float verticalFovDeg)
        {
            // A non-positive angle or view height gives a zero radius.
            if (halfAngleDeg <= 0f || viewHeightUnits <= 0f)
            {
                return 0f;
            }

            // The FOV is clamped to 1–179 degrees so the tangent below stays finite and non-zero.
            float halfFov = Mathf.Clamp(verticalFovDeg, 1f, 179f) * 0.5f * Mathf.Deg2Rad;
            // Scales half the view height by tan(halfAngle)/tan(halfFov); e.g. 5° at a 60° FOV
            // over 1080 units gives 540 × 0.0875 / 0.577 ≈ 82.
            return 0.5f * viewHeightUnits * Mathf.Tan(halfAngleDeg * Mathf.Deg2Rad) / Mathf.Tan(halfFov);
        }
    }
}
