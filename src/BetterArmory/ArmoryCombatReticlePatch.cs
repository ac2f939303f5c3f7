/*
 * Harmony postfixes that drive a visual combat reticle for the local player. A postfix on enemy
 * hits pulses the reticle. A postfix on the player's LateUpdate captures interaction state on
 * every frame and samples weapon state at most once per `FeedbackSampleInterval`. Both share
 * `_nextFeedbackSampleTime`. Round start and end of game clear that timer along with the
 * classifier cache, crosshair signals and reticle presentation. `Shutdown` tears the bridge down
 * instead.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using MelvoDex.Interactive.Feedback;

namespace BetterArmory
{
    /// <summary>
    /// Visual-only combat reticle: pulses on local weapon hits and samples the local player's weapon state
    /// at a fixed interval. It changes no damage, spread, recoil, cooldown, audio or animation.
    /// </summary>
    [HarmonyPatch]
    internal static class ArmoryCombatReticlePatch
    {
        /// <summary>
        /// Seconds between weapon-state samples, so at most about 20 samples per second.
        /// </summary>
        private const float FeedbackSampleInterval = 0.05f;

        /// <summary>
        /// Unscaled time at which the next weapon-state sample may run; zero lets the next local
        /// LateUpdate sample at once.
        /// </summary>
        private static float _nextFeedbackSampleTime;

        [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
        [HarmonyPostfix]
        private static void PostHitEnemyOnLocalClient(EnemyAI __instance, int force,
            PlayerControllerB playerWhoHit)
        {
            // A zero-force hit is not treated as a weapon hit and never pulses.
            if (__instance == null || force == 0)
            {
                return;
            }

            if (!Plugin.CombatFeedbackEnabled.Value)
            {
                return;
            }

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
            {
                return;
            }

            // A pulse happens when either test passes: the classifier says the local player landed
            // an aimed weapon hit, or the hitter is the local player.
            if (!CombatItemClassifier.IsLikelyLocalAimedWeaponHit(playerWhoHit)
                && playerWhoHit != localPlayer)
            {
                return;
            }

            CombatReticleHostBridge.PulseHit();
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void PostPlayerLateUpdate(PlayerControllerB __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Only the local player's controller feeds the reticle; every remote player's
            // LateUpdate returns here.
            if (__instance != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            // Interaction state is captured on every frame, before the throttle, so it never lags
            // by up to one interval.
            CombatReticleHostBridge.CaptureInteractionState(__instance);

            // Unscaled time keeps the throttle running when the time scale is changed. Example:
            // after a sample at 10.00 the next is allowed at 10.05, so a frame at 10.03 returns
            // and one at 10.06 samples.
            var now = Time.unscaledTime;
            if (now < _nextFeedbackSampleTime)
            {
                return;
            }

            _nextFeedbackSampleTime = now + FeedbackSampleInterval;
            CombatReticleHostBridge.UpdateWeaponState(__instance);
        }

        internal static void OnRoundStarted()
        {
            Reset();
        }

        internal static void OnEndOfGame()
        {
            Reset();
        }

        private static void Reset()
        {
            _nextFeedbackSampleTime = 0f;
            CombatItemClassifier.ClearCache();
            CrosshairSignals.Reset();
            CombatReticleHostBridge.ResetPresentation();
        }

        /// <summary>
        /// Unlike Reset, this leaves `_nextFeedbackSampleTime` as it is and shuts the bridge down
        /// rather than resetting its presentation.
        /// </summary>
        internal static void Shutdown()
        {
            CombatReticleHostBridge.Shutdown();
            CombatItemClassifier.ClearCache();
            CrosshairSignals.Reset();
        }
    }
}
