/*
 * Chooses the reticle's inner radius in screen units from the HUD's player view height. A negative
 * result means "no radius", and the geometry then treats it as 0. Depending on settings and weapon
 * config, it either returns a fixed fraction of the view height or projects the weapon's sampled
 * accuracy half-angle onto the view through the camera's field of view. Each crosshair family's
 * FamilySizing supplies its fixed fraction and the clamp bounds.
 */
namespace MelvoDex.Interactive.Feedback
{
    using GameNetcodeStuff;
    using UnityEngine;
    using MelvoDex.Weapons;

    internal static class ReticleSizing
    {
        /// <summary>
        /// Used when no player camera is available.
        /// </summary>
        private const float DefaultVerticalFov = 66f;
        internal const float ShotgunFixedFraction = 0.05f;

        internal static float ResolveViewRadius(
            PlayerControllerB player,
            WeaponConfig config,
            ReticleShape shape)
        {
            if (HUDManager.Instance == null || HUDManager.Instance.playerScreenTexture == null)
            {
                return -1f;
            }

            RectTransform transform = HUDManager.Instance.playerScreenTexture.rectTransform;
            float viewSize = transform != null ? transform.rect.height : 0f;
            if (viewSize <= 0f)
            {
                return -1f;
            }

            // Without a config, only the shotgun shape gets a radius, a fixed 5% of view height;
            // for example, height 520 gives 26.
            if (config == null)
            {
                return shape == ReticleShape.Shotgun ? viewSize * ShotgunFixedFraction : -1f;
            }

            FamilySizing sizing = SizingFor(config.CrosshairFamily);
            // Only an explicit false turns accuracy sizing off; a missing setting counts as on.
            if (BetterArmory.Plugin.CrosshairAccuracySizingEnabled?.Value == false)
            {
                return config.CrosshairFamily == WeaponCrosshairFamily.ShotgunBracket
                    ? viewSize * ShotgunFixedFraction
                    : -1f;
            }

            // A missing setting counts as true, so cosmetic spread uses the fixed family fraction
            // by default.
            bool honestOnly = BetterArmory.Plugin.CrosshairHonestSizingOnly?.Value ?? true;
            if (config.SpreadIsCosmetic && honestOnly)
            {
                return viewSize * sizing.CosmeticFraction;
            }

            Camera camera = player != null ? player.gameplayCamera : null;
            float verticalFov = camera != null ? camera.fieldOfView : DefaultVerticalFov;
            float halfAngle = WeaponAccuracy.Sample(player, config);
            float projectedRadius = WeaponAccuracy.HalfAngleToViewRadius(halfAngle, viewSize, verticalFov);
            // The projected radius is scaled, then clamped to fractions of view height. For
            // example, a shotgun projecting 100 on a 520-high view gives 33, within the range 7.8
            // to 52.
            return Mathf.Clamp(
                projectedRadius * sizing.ConeScale,
                viewSize * sizing.MinFraction,
                viewSize * sizing.MaxFraction);
        }

        private static FamilySizing SizingFor(WeaponCrosshairFamily family)
        {
            switch (family)
            {
                case WeaponCrosshairFamily.Marksman:
                    return new FamilySizing(0.0056f, 0.100f, 0.012f);
                case WeaponCrosshairFamily.Pistol:
                    return new FamilySizing(0.0056f, 0.120f, 0.017f);
                case WeaponCrosshairFamily.ShotgunBracket:
                    return new FamilySizing(0.0150f, 0.100f, ShotgunFixedFraction, 0.33f);
                case WeaponCrosshairFamily.Stream:
                    return new FamilySizing(0.0200f, 0.340f, 0.060f);
                case WeaponCrosshairFamily.Projectile:
                    return new FamilySizing(0.0056f, 0.120f, 0.018f);
                default:
                    return new FamilySizing(0.0056f, 0.140f, 0.027f);
            }
        }

        /// <summary>
        /// Each fraction is a share of the view height; ConeScale multiplies the projected accuracy
        /// radius before clamping.
        /// </summary>
        private readonly struct FamilySizing
        {
            internal readonly float MinFraction;
            internal readonly float MaxFraction;
            internal readonly float CosmeticFraction;
            internal readonly float ConeScale;

            internal FamilySizing(
                float minFraction,
                float maxFraction,
                float cosmeticFraction,
                float coneScale = 1f)
            {
                MinFraction = minFraction;
                MaxFraction = maxFraction;
                CosmeticFraction = cosmeticFraction;
                ConeScale = coneScale;
            }
        }
    }
}
