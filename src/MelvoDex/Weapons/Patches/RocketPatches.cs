/*
 * Ties rocket state to the round lifecycle and blocks damage to the local player while rockets
 * request it. Round start, ship leave and end of game destroy active rockets, and disconnect
 * resets both network and session state. Each StartOfRound.Start begins loading the rocket
 * presentation.
 */
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons.Patches
{
    [HarmonyLib.HarmonyPatch]
    internal static class RocketPatches
    {
        internal static void OnRoundStarted()
        {
            RocketProjectile.DestroyAllActive();
        }

        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void Start_Postfix()
        {
            RocketPresentation.BeginLoad();
        }

        internal static void OnShipLeft()
        {
            RocketProjectile.DestroyAllActive();
        }

        internal static void OnEndOfGame()
        {
            RocketProjectile.DestroyAllActive();
        }

        internal static void OnDisconnected()
        {
            // Disconnect resets the rocket network state and the active session.
            RocketNet.Reset();
            RocketProjectile.ResetSession();
        }

        /// <summary>
        /// Returning false makes Harmony skip the original DamagePlayer. The KillPlayer prefix
        /// below works the same way.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
        [HarmonyLib.HarmonyPrefix]
        private static bool DamagePlayer_Prefix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            return !SuppressesLocalSelfDamage(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")]
        [HarmonyLib.HarmonyPrefix]
        private static bool KillPlayer_Prefix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            return !SuppressesLocalSelfDamage(__instance);
        }

        /// <summary>
        /// Suppression applies only while RocketProjectile's flag is set and only to this client's
        /// own player controller. Every other player, and any call made while the network manager
        /// is missing, is left to the original method.
        /// </summary>
        private static bool SuppressesLocalSelfDamage(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!RocketProjectile.LocalSelfDamageSuppressed || player == null)
            {
                return false;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager != null && player == manager.localPlayerController;
        }
    }
}
