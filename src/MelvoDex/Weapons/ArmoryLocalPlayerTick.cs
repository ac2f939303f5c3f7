/*
 * Hooks the player Update with a Harmony postfix and, only for the local player, calls each entry
 * of a fixed tick array in order every frame.
 */
namespace MelvoDex.Weapons {
    using System;
    using BetterArmory;
    using GameNetcodeStuff;
    using HarmonyLib;
    using MelvoDex.HUD;
    using MelvoDex.Weapons.Patches;

    /// <summary>
    /// Runs the armory's per-frame ticks for the local player after its Update. A tick that throws is
    /// logged once per session and does not stop the others.
    /// </summary>
    [HarmonyPatch]
    internal static class ArmoryLocalPlayerTick {
        /// <summary>
        /// Created on the first failure and sized to Ticks, with one flag per tick index, so only
        /// each tick's first exception is logged.
        /// </summary>
        private static bool[] _reported;

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void PostPlayerUpdate(PlayerControllerB __instance) {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Accepts the local controller of either manager. The owner-and-controlled fallback
            // applies only when the network manager has none.
            bool isLocal = __instance == local || __instance == StartOfRound.Instance?.localPlayerController || (local == null && __instance.IsOwner && __instance.isPlayerControlled);
            if (!isLocal) return;
            Action<PlayerControllerB>[] ticks = Ticks;
            // Each tick gets its own try, so a failure leaves the later ticks running that frame.
            for (int i = 0; i < ticks.Length; i++) {
                try {
                    ticks[i](__instance);
                } catch (Exception ex) {
                    ReportOnce(i, ex);
                }
            }
        }

        private static void ReportOnce(int index, Exception ex) {
            if (_reported == null) _reported = new bool[Ticks.Length];
            if (_reported[index]) return;
            _reported[index] = true;
            Delegate tick = Ticks[index];
            Plugin.Log?.LogError($"[BetterArmory.LocalTick] {tick.Method.DeclaringType?.Name}.{tick.Method.Name} threw; the other local ticks still ran and its later throws are not logged this session; check its exception: {ex}");
        }

        /// <summary>
        /// The array order is the call order. ReportOnce indexes into this array, so a tick's
        /// position also picks its log flag.
        /// </summary>
        private static readonly Action<PlayerControllerB>[] Ticks = {
            WeaponFirstPersonAnimation.TickLocalPlayer,
            AmmoPickupPatches.TickLocalPlayer,
            GrenadeThrowPatches.TickLocalPlayer,
        };
    }
}
