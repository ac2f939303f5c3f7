/*
 * Supplies combat reticle state to a renderer through the singleton Instance. ResolveWeaponShape
 * picks a shape from config and the held item, and caches that shape with its weapon config.
 * ResolveWeaponRadius reuses that cache, so for the same player the radius call must follow the
 * shape call. The other properties read plugin config entries and crosshair signals live on each
 * access.
 */
using GameNetcodeStuff;
using MelvoDex.Interactive.Feedback;

namespace BetterArmory
{
    internal sealed class ArmoryCombatReticleProvider
    {
        internal static ArmoryCombatReticleProvider Instance { get; } = new ArmoryCombatReticleProvider();

        private MelvoDex.Weapons.WeaponConfig _weaponConfig;
        private ReticleShape _weaponShape = ReticleShape.None;

        public int ResolveWeaponShape(PlayerControllerB player)
        {
            // Cleared first so that an early return for a null player or disabled feedback leaves
            // no stale config or shape for ResolveWeaponRadius.
            _weaponConfig = null;
            _weaponShape = ReticleShape.None;
            if (player == null ||
                Plugin.CombatFeedbackEnabled?.Value != true ||
                Plugin.CombatFeedbackWeaponCrosshairEnabled?.Value != true)
            {
                return (int)ReticleShape.None;
            }

            // An active local grenade throw reticle overrides the held item and leaves
            // _weaponConfig null.
            _weaponShape = MelvoDex.Weapons.Patches.GrenadeThrowPatches.LocalThrowReticleActive
                ? ReticleShape.Projectile
                : CombatItemClassifier.ResolveReticleShape(player.currentlyHeldObjectServer, out _weaponConfig);
            return (int)_weaponShape;
        }

        public float ResolveWeaponRadius(PlayerControllerB player)
        {
            return ReticleSizing.ResolveViewRadius(player, _weaponConfig, _weaponShape);
        }

        public float LatestCommittedLocalShotTime => CrosshairSignals.LatestCommittedLocalShotTime;
        public bool ContinuousStreamActive => CrosshairSignals.ContinuousStreamActive;
        public bool FirePulseEnabled => Plugin.CombatFeedbackWeaponFirePulseEnabled?.Value ?? false;
        /// <summary>
        /// All three conditions must hold, and a null config entry counts as off.
        /// </summary>
        public bool InteractionReticleEnabled =>
            Plugin.WorldFeedbackEnabled?.Value == true &&
            Plugin.WorldFeedbackInteractionReticleEnabled?.Value == true &&
            HeldItemPresentsWeaponReticle();

        private static bool HeldItemPresentsWeaponReticle()
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            return player != null && CombatItemClassifier.PresentsWeaponReticle(player.currentlyHeldObjectServer);
        }

        /// <summary>
        /// Returns 0 when the config entry is absent, and otherwise the entry's value cast to int.
        /// </summary>
        public int VanillaCursorIconMode => Plugin.CrosshairVanillaCursorIcon is { } entry ? (int)entry.Value : 0;

        public bool HitMarkerEnabled =>
            Plugin.CombatFeedbackEnabled?.Value == true &&
            Plugin.CombatFeedbackHitMarkerEnabled?.Value == true;

        public bool HitSoundEnabled => Plugin.CombatFeedbackHitSoundEnabled?.Value ?? false;

        internal void Reset()
        {
            _weaponConfig = null;
            _weaponShape = ReticleShape.None;
        }
    }
}
