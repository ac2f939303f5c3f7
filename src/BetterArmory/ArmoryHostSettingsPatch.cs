using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace BetterArmory
{
    /// <summary>
    /// Hooks the host-settings handshake into the game: handlers are registered once
    /// the local player is connected to its player object, and the handshake is
    /// polled from StartOfRound's Update.
    /// </summary>
    [HarmonyPatch]
    internal static class ArmoryHostSettingsPatch
    {
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
        [HarmonyPostfix]
        // Runs after the game's own ConnectClientToPlayerObject, when the network
        // session is in place; ArmoryHostSettingsNet.Tick retries until a handler is
        // actually registered.
        private static void AfterConnectClientToPlayerObject()
        {
            // Exceptions are caught here so they never reach the game's
            // ConnectClientToPlayerObject.
            try { ArmoryHostSettingsNet.RegisterHandlers(); }
            catch (Exception error)
            {
                Plugin.Log?.LogError($"[BetterArmory] Host settings AfterConnectClientToPlayerObject: {error}");
            }
        }

        /// <summary>
        /// The handshake is polled only while StartOfRound updates. Alarm due times still use
        /// Time.unscaledTime, so an alarm whose time passed during a gap fires on the first Tick
        /// afterwards.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPostfix]
        private static void AfterStartOfRoundUpdate() => ArmoryHostSettingsNet.Tick();
    }
}
