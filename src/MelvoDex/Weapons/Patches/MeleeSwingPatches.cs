using UnityEngine;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Round-lifecycle invalidation for melee swings: a swing cannot survive
    /// its round, so every round boundary cancels all active swings.
    /// </summary>
    internal static class MeleeSwingPatches
    {
        /// <summary>
        /// Round start and end of game share RoundReset, while leaving the ship cancels with its
        /// own reason.
        /// </summary>
        internal static void OnRoundStarted()
        {
            MeleeSwingDriver.CancelAll(MeleeCancelReason.RoundReset);
        }

        internal static void OnShipLeft()
        {
            MeleeSwingDriver.CancelAll(MeleeCancelReason.ShipLeave);
        }

        internal static void OnEndOfGame()
        {
            MeleeSwingDriver.CancelAll(MeleeCancelReason.RoundReset);
        }
    }
}
