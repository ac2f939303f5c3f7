/*
 * Hooks the host's scrap spawning to place wall-mounted weapons and keeps mounted weapons out of
 * belt bags. On the server, the scrap prefix clears the last round and opens a pass. Every
 * NetworkObject.Spawn during the open pass is shown to WallMountRuntime first, the postfix mounts
 * once spawning is done, and the finalizer closes the pass. Ship leave, end of game and disconnect
 * clear the round state. Each hook catches and logs its own exceptions so the game code keeps
 * running.
 */
using HarmonyLib;
using UnityEngine;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Wall-mounted ship weapons: host hooks around the level's scrap pass,
    /// the belt bag exclusion for mounted weapons, and round-lifecycle resets
    /// delegated from the shared round boundaries.
    /// </summary>
    [HarmonyPatch]
    internal static class WallMountPatches
    {
        /// <summary>
        /// This prefix sees every network spawn in the game, so the pass flag is read first and any
        /// spawn outside a scrap pass returns at once.
        /// </summary>
        [HarmonyPatch(typeof(Unity.Netcode.NetworkObject), nameof(Unity.Netcode.NetworkObject.Spawn))]
        [HarmonyPrefix]
        private static void NetworkObjectSpawn_Prefix(Unity.Netcode.NetworkObject __instance)
        {
            if (!WallMountRuntime.InPass)
            {
                return;
            }
            try
            {
                WallMountRuntime.HostBeforeScrapSpawn(__instance);
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] pre-spawn failed safely: {exception}");
            }
        }

        // Only the host opens the pass; the previous round's state is cleared first.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        private static void SpawnScrapInLevel_Prefix(RoundManager __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsServer)
                {
                    return;
                }
                WallMountRuntime.ClearRound("scrap-pass");
                WallMountRuntime.BeginPass();
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] scrap pass open failed safely: {exception}");
            }
        }

        // Mounts wait for the whole host pass.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPostfix]
        private static void SpawnScrapInLevel_Postfix(RoundManager __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsServer)
                {
                    return;
                }
                WallMountRuntime.HostAfterPass();
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] scrap pass mounts failed safely: {exception}");
            }
        }

        // Finalizer closes the pass on every path.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyFinalizer]
        private static void SpawnScrapInLevel_Finalizer()
        {
            try
            {
                // The finalizer has no server check, so EndPass also runs on clients, where no
                // pass was opened.
                WallMountRuntime.EndPass();
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] scrap pass close failed safely: {exception}");
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the vanilla add, so a closed mount weapon stays out
        /// of the bag. If the check throws, returning true lets the add go ahead.
        /// </summary>
        [HarmonyPatch(typeof(BeltBagItem), "TryAddObjectToBag")]
        [HarmonyPrefix]
        private static bool BeltBagTryAddObjectToBag_Prefix(GrabbableObject gObject)
        {
            try
            {
                return !WallMountRuntime.IsClosedMountWeapon(gObject);
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] belt bag check failed safely: {exception}");
                return true;
            }
        }

        /// <summary>
        /// Each lifecycle hook clears through the same wrapper and passes its reason, which becomes
        /// the label in the warning log.
        /// </summary>
        internal static void OnShipLeft() => ClearRound("ship-leave");
        internal static void OnEndOfGame() => ClearRound("end-of-game");
        internal static void OnDisconnected() => ClearRound("disconnect");

        private static void ClearRound(string reason)
        {
            try
            {
                WallMountRuntime.ClearRound(reason);
            }
            catch (System.Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[WallMount] {reason} clear failed safely: {exception}");
            }
        }
    }
}
