/*
 * Lets a shotgun item with a FlamethrowerStreamDriver on the same object act as a flamethrower by
 * intercepting ShotgunItem methods through Harmony prefixes. Each prefix looks up the driver, and
 * when none is found it returns true or does nothing, so ordinary shotguns run unchanged. For
 * flame items the driver takes the activate press state and the reload requests, while shooting
 * and the shotgun's own tips are suppressed. Pocketing or discarding stops the stream locally
 * before the base method runs.
 */
using HarmonyLib;

namespace MelvoDex.Weapons.Patches
{
    [HarmonyPatch]
    internal static class FlamethrowerPatches
    {
        [HarmonyPatch(typeof(ShotgunItem), "ItemActivate")]
        [HarmonyPrefix]
        private static bool ItemActivate_Prefix(ShotgunItem __instance, bool used, bool buttonDown)
        {
            try
            {
                var driver = __instance.GetComponent<FlamethrowerStreamDriver>();
                if (driver == null) return true; // not a flame gun - normal path

                // buttonDown is passed through unchanged, so the driver gets both the press (true)
                // and the release (false) whenever ItemActivate reports them.
                driver.SetLocalUse(buttonDown);
                return false; // skip base shotgun use handling
            }
            catch (System.Exception e)
            {
                BetterArmory.Plugin.Log?.LogError("[Flamethrower] ItemActivate failed: " + e);
                return false; // fail-safe: skip shotgun use path in flame mode
            }
        }

        /// <summary>
        /// Priority.First places this prefix ahead of other patches on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), "ItemInteractLeftRight")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ItemInteractLeftRight_Prefix(ShotgunItem __instance, bool right)
        {
            var driver = __instance.GetComponent<FlamethrowerStreamDriver>();
            if (driver == null) return true; // not a flame gun - normal path

            // Reload starts on a right interact when the caller is not the owner, or when the
            // owner's reload input gate allows it. An owner with AcceptRightInteractReload false
            // gets nothing, and left interacts are ignored either way, yet the base method is
            // still skipped.
            if (right && (!__instance.IsOwner || WeaponReloadInput.AcceptRightInteractReload))
            {
                driver.TryBeginReload();
            }

            return false; // replaces base shell load/eject entirely
        }

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ShootGun_Prefix(ShotgunItem __instance)
        {
            if (__instance.GetComponent<FlamethrowerStreamDriver>() == null) return true; // real guns unaffected
            return false; // flame gun: full replacement, no shell consumed
        }

        // Flame mode replaces the base shotgun control tips with the item's own tool tips.
        [HarmonyPatch(typeof(ShotgunItem), "SetControlTipsForItem")]
        [HarmonyPrefix]
        private static bool SetControlTipsForItem_Prefix(ShotgunItem __instance)
        {
            if (__instance.GetComponent<FlamethrowerStreamDriver>() == null) return true;

            // When the HUD or item properties are missing, no tips change, but the base method
            // stays suppressed.
            if (HUDManager.Instance != null && __instance.itemProperties != null)
                HUDManager.Instance.ChangeControlTipMultiple(__instance.itemProperties.toolTips, true, __instance.itemProperties);

            return false;
        }

        [HarmonyPatch(typeof(ShotgunItem), "SetSafetyControlTip")]
        [HarmonyPrefix]
        private static bool SetSafetyControlTip_Prefix(ShotgunItem __instance)
        {
            // Returning the null test runs the base safety tip only for ordinary shotguns, so
            // flame items never show it.
            return __instance.GetComponent<FlamethrowerStreamDriver>() == null;
        }

        [HarmonyPatch(typeof(ShotgunItem), "PocketItem")]
        [HarmonyPrefix]
        private static void PocketItem_Prefix(ShotgunItem __instance)
        {
            // A void prefix never blocks the original, so the pocket logic always runs after the
            // stream stops. The null-conditional call makes this a no-op for ordinary shotguns.
            __instance.GetComponent<FlamethrowerStreamDriver>()?.ForceLocalStop();
        }

        [HarmonyPatch(typeof(ShotgunItem), "DiscardItem")]
        [HarmonyPrefix]
        private static void DiscardItem_Prefix(ShotgunItem __instance)
        {
            // Stops the stream before the item is dropped; ordinary shotguns pass through
            // untouched.
            __instance.GetComponent<FlamethrowerStreamDriver>()?.ForceLocalStop();
        }
    }
}
