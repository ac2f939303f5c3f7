/*
 * Keeps weapon holder state consistent by running WeaponHolderReconciliation after a slot switch,
 * ahead of each player Update, after a drop and on disconnect.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Reconciles weapon holder state after an item slot switch, before each
    /// player update, and when an item is dropped.
    /// </summary>
    [HarmonyPatch]
    internal static class WeaponHolderPatches
    {
        /// <summary>
        /// Priority.Last runs this after the other postfixes on the switch, with equipping set to
        /// true.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot",
            new System.Type[] { typeof(int), typeof(GrabbableObject) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SwitchToItemSlot_Postfix(PlayerControllerB __instance)
        {
            Repair(__instance, equipping: true);
        }

        /// <summary>
        /// 800 is Harmony's Priority.First value, so reconciliation runs ahead of other Update
        /// prefixes every frame, with equipping set to false.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static void Update_Prefix(PlayerControllerB __instance)
        {
            Repair(__instance, equipping: false);
        }

        /// <summary>
        /// Failures go to the reconciliation's own logger instead of escaping into the patched game
        /// method.
        /// </summary>
        private static void Repair(PlayerControllerB player, bool equipping)
        {
            try
            {
                WeaponHolderReconciliation.Reconcile(player, equipping);
            }
            catch (System.Exception exception)
            {
                WeaponHolderReconciliation.LogRepairFailure(exception);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DropHeldItem")]
        [HarmonyPostfix]
        private static void DropHeldItem_Postfix(GrabbableObject dropItem)
        {
            WeaponHolderReconciliation.ClearDroppedHolder(dropItem);
        }

        internal static void OnDisconnected() => WeaponHolderReconciliation.Reset();
    }
}
