namespace MelvoDex.Weapons {
    using System;
    using BetterArmory;
    using GameNetcodeStuff;

    /// <summary>
    /// Public entry points for other add-ons: stop the weapon presentation when a held item is stowed,
    /// and claim or release a player's body so the armory leaves its arms alone.
    /// </summary>
    public static class ArmoryPresentationApi {
        /// <summary>
        /// A public const is compiled into callers, so a consumer sees the value it was built
        /// against.
        /// </summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// A null player is a no-op, and failures are logged rather than thrown back to the caller.
        /// Both stops share one try, so a throw from the first-person stop skips the third-person
        /// stop.
        /// </summary>
        public static void StopPresentationForHeldItemStow(PlayerControllerB player) {
            if (player == null) return;
            try {
                WeaponFirstPersonAnimation.StopForHeldItemStow(player);
                WeaponThirdPersonAnimation.StopForHeldItemStow(player);
            } catch (Exception ex) {
                Plugin.Log?.LogWarning("[ArmoryPresentationApi] stow presentation stop failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// A null or empty ownerId is ignored. While a body is claimed, ArmVisibilityOwner reports
        /// nothing held for it and leaves all its arms alone.
        /// </summary>
        public static void ClaimPlayerBody(PlayerControllerB player, string ownerId) {
            if (player == null || string.IsNullOrEmpty(ownerId)) return;
            try {
                ForeignBodyOwnership.Claim(player, ownerId);
            } catch (Exception ex) {
                Plugin.Log?.LogWarning("[ArmoryPresentationApi] body claim failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// Same null and empty guards as ClaimPlayerBody; the release passes the same ownerId on to
        /// ForeignBodyOwnership.
        /// </summary>
        public static void ReleasePlayerBody(PlayerControllerB player, string ownerId) {
            if (player == null || string.IsNullOrEmpty(ownerId)) return;
            try {
                ForeignBodyOwnership.Release(player, ownerId);
            } catch (Exception ex) {
                Plugin.Log?.LogWarning("[ArmoryPresentationApi] body release failed safely: " + ex.Message);
            }
        }
    }
}
