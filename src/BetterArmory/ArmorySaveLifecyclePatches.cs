/*
 * Keeps BetterArmory's standalone store in step with the game's save deletion, saved-value reset
 * and SaveGame, using Harmony prefixes and postfixes. Every hook does nothing unless
 * ArmorySaveBridge.IsStandalone is true. For deletion and reset, the prefix reads what it needs
 * before the game method runs and passes it through Harmony's __state to the postfix, which cleans
 * up afterwards. Exceptions from the ArmorySaveLifecycle calls are caught and logged as warnings,
 * so they do not propagate into the game method. After SaveGame, ArmorySaveIdentity is told to
 * forget its slot checks.
 */
using HarmonyLib;

namespace BetterArmory;

internal static class ArmorySaveLifecyclePatches
{
    [HarmonyPatch(typeof(DeleteFileButton), nameof(DeleteFileButton.DeleteFile))]
    internal static class SaveDeletionPatch
    {
        [HarmonyPrefix]
        private static void Prefix(DeleteFileButton __instance, out DeleteState __state)
        {
            // __state is an out parameter, so it must be assigned on every path. Null tells the
            // postfix there is nothing to clean up.
            __state = null;
            if (!ArmorySaveBridge.IsStandalone || __instance == null) return;

            try
            {
                // The file name and key are captured before DeleteFile runs. If capture returns
                // false or throws, __state stays null and the postfix skips cleanup.
                if (ArmorySaveLifecycle.TryCaptureDeletedSave(__instance.fileToDelete, out string saveFileName, out string saveKey))
                    __state = new DeleteState(saveFileName, saveKey);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("[BetterArmory] Save deletion capture failed: " + e.Message);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(DeleteState __state)
        {
            if (!ArmorySaveBridge.IsStandalone || __state == null) return;
            try { ArmorySaveLifecycle.AfterSaveFileDeleted(__state.SaveFileName, __state.SaveKey); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[BetterArmory] Reserve cleanup after save deletion failed: " + e.Message); }
        }

        /// <summary>
        /// Carries the captured file name and key from Prefix to Postfix of one DeleteFile call.
        /// The properties are get-only, so the values cannot change between the two.
        /// </summary>
        private sealed class DeleteState
        {
            internal string SaveFileName { get; }
            internal string SaveKey { get; }
            internal DeleteState(string saveFileName, string saveKey)
            {
                SaveFileName = saveFileName;
                SaveKey = saveKey;
            }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    internal static class SavedValuesResetPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GameNetworkManager __instance, out string __state)
        {
            __state = null;
            if (!ArmorySaveBridge.IsStandalone || __instance == null) return;
            // isHostingGame is read before ResetSavedGameValues runs. The returned string is
            // passed to the postfix unchanged, even when it is null.
            try { __state = ArmorySaveLifecycle.CaptureSavedValuesReset(__instance.isHostingGame); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[BetterArmory] Save reset capture failed: " + e.Message); }
        }

        [HarmonyPostfix]
        private static void Postfix(string __state, bool __runOriginal)
        {
            // __runOriginal is false when another prefix skipped ResetSavedGameValues, and then no
            // cleanup runs. Unlike the deletion postfix, a null __state still reaches
            // AfterSavedValuesReset.
            if (!ArmorySaveBridge.IsStandalone || !__runOriginal) return;
            try { ArmorySaveLifecycle.AfterSavedValuesReset(__state); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[BetterArmory] Reserve cleanup after save reset failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
    internal static class SaveGamePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after each SaveGame call, but only in standalone mode.
            if (ArmorySaveBridge.IsStandalone) ArmorySaveIdentity.ForgetSlotChecks();
        }
    }
}
