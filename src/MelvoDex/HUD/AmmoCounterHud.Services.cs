using System.Collections.Generic;
using System.Globalization;
using BetterArmory;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelvoDex.HUD
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class AmmoCounterHudTickPatch
    {
        /// The post-player stage is the counter's sole clock: the HUD then reflects the fire,
        /// reload, or swap the player simulation just produced.
        [HarmonyPostfix]
        private static void PostPlayerUpdate(PlayerControllerB __instance)
        {
            // Only the local player's Update drives the counter, so it ticks once per frame
            // however many players exist.
            if (__instance == null
                || __instance != GameNetworkManager.Instance?.localPlayerController)
                return;
            AmmoCounterHud.Tick();
        }
    }
}
