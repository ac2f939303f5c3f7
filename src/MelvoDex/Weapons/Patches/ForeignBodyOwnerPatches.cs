/*
 * Hooks game methods with Harmony and forwards player events to ForeignBodyOwnership: two prefixes
 * yield ownership before an interact or ladder animation starts, and one postfix drops a
 * disconnected player's claim by slot index. Every hook is wrapped in try/catch, so an exception
 * never escapes into the game method. Because prefixes return void and postfixes run after the
 * original, the original always runs in full. Each hook has its own static flag, so only its first
 * failure is logged as a warning and later ones are swallowed silently.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Yields foreign body ownership at the special-interact and ladder animation
    /// entry points, drops a disconnected player's claim, and clears a stale enemy
    /// animation flag after the dog's kill animation stops.
    /// </summary>
    [HarmonyPatch]
    internal static class ForeignBodyOwnerPatches
    {
        /// <summary>
        /// Each flag is set on its hook's first exception and is never reset in this class, so
        /// later failures of that hook stay unlogged for the rest of the process.
        /// </summary>
        private static bool _specialInteractFailureLogged;
        private static bool _ladderFailureLogged;
        private static bool _playerDisconnectFailureLogged;
        private static bool _stopKillAnimationFailureLogged;

        [HarmonyPatch(typeof(InteractTrigger), "specialInteractAnimation")]
        [HarmonyPrefix]
        private static void SpecialInteractAnimation_Prefix(
            InteractTrigger __instance,
            PlayerControllerB playerController)
        {
            try
            {
                // Null arguments return without yielding. setVehicleAnimation picks the label
                // "vehicle" or "special-interact", which is passed along with a string naming this
                // prefix.
                if (__instance == null || playerController == null) return;

                // This is also the vehicle seated pose path.
                ForeignBodyOwnership.YieldNow(
                    playerController,
                    __instance.setVehicleAnimation ? "vehicle" : "special-interact",
                    "prefix:specialInteractAnimation");
            }
            catch (Exception e)
            {
                // Swallowing the exception lets specialInteractAnimation run normally even when
                // the yield throws.
                if (_specialInteractFailureLogged) return;
                _specialInteractFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning("[BA.BodyOwner] special-interact yield failed safely: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(InteractTrigger), "ladderClimbAnimation")]
        [HarmonyPrefix]
        private static void LadderClimbAnimation_Prefix(PlayerControllerB playerController)
        {
            try
            {
                if (playerController == null) return;
                // Yields under the "ladder" label before the climb animation begins. It is guarded
                // and logged like the other hooks.
                ForeignBodyOwnership.YieldNow(playerController, "ladder", "prefix:ladderClimbAnimation");
            }
            catch (Exception e)
            {
                if (_ladderFailureLogged) return;
                _ladderFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning("[BA.BodyOwner] ladder yield failed safely: " + e.Message);
            }
        }

        // Drop the disconnected player's claim so the player object can be reused
        // without inheriting a stale claim.
        [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
        [HarmonyPostfix]
        private static void OnPlayerDC_Postfix(StartOfRound __instance, int playerObjectNumber)
        {
            try
            {
                // playerObjectNumber is used as an index into allPlayerScripts. With four slots,
                // values of 4 or -1 return without removing any claim.
                var players = __instance != null ? __instance.allPlayerScripts : null;
                if (players == null || playerObjectNumber < 0 || playerObjectNumber >= players.Length) return;
                ForeignBodyOwnership.RemovePlayer(players[playerObjectNumber]);
            }
            catch (Exception e)
            {
                if (_playerDisconnectFailureLogged) return;
                _playerDisconnectFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning("[BA.BodyOwner] player-disconnect claim drop failed safely: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(MouthDogAI), "StopKillAnimation")]
        [HarmonyPostfix]
        private static void MouthDogStopKillAnimation_Postfix(MouthDogAI __instance)
        {
            try
            {
                // The round comes from StartOfRound.Instance because __instance here is the dog. A
                // missing round or player array leaves nothing to scan.
                var round = StartOfRound.Instance;
                var players = round != null ? round.allPlayerScripts : null;
                if (__instance == null || players == null) return;

                for (var i = 0; i < players.Length; i++)
                {
                    PlayerControllerB player = players[i];
                    // Only living players whose inAnimationWithEnemy points at this exact dog are
                    // touched. Players tied to a different enemy keep their flag.
                    if (player == null || player.isPlayerDead || player.inAnimationWithEnemy != __instance) continue;

                    // Each player cleared here is reported through LogStaleEnemyFlagCleared under
                    // the "MouthDogAI" label.
                    player.inAnimationWithEnemy = null;
                    ForeignBodyOwnership.LogStaleEnemyFlagCleared("MouthDogAI", player);
                }
            }
            catch (Exception e)
            {
                if (_stopKillAnimationFailureLogged) return;
                _stopKillAnimationFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning("[BA.BodyOwner] dog kill-interrupt flag clear failed safely: " + e.Message);
            }
        }
    }
}
