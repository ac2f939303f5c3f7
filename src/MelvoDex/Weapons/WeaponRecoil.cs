/*
 * Applies a procedural recoil kick to the local player's camera on each shot, and logs each
 * distinct kick outcome once per weapon id. ApplyKick checks that the player is local, gets or
 * creates the camera's WeaponRecoilDriver through EnsureDriver, then hands the driver pitch, a
 * random yaw, the recovery speeds, a clamped climb fraction and the strength multiplier. The
 * driver and its camera are cached statically, so a new gameplay camera causes a fresh lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameNetcodeStuff;

namespace MelvoDex.Weapons;

/// <summary>
/// The local player's procedural recoil: a <see cref="WeaponRecoilDriver"/> on the gameplay camera
/// receives a kick per shot, scaled by the configured recoil strength.
/// </summary>
internal static class WeaponRecoil
{
    /// <summary>Outcomes already logged per weapon id, so each outcome is logged once.</summary>
    private static readonly Dictionary<string, KickOutcome> KickOutcomesLogged =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Camera the cached driver belongs to; EnsureDriver compares it by identity to notice a
    /// replaced camera.
    /// </summary>
    private static Camera _driverCamera;
    private static WeaponRecoilDriver _driver;

    /// <summary>
    /// Unity's overloaded null check turns a destroyed driver into a plain null for callers.
    /// </summary>
    internal static WeaponRecoilDriver ActiveDriver => _driver != null ? _driver : null;

    internal static void ApplyKick(PlayerControllerB player, WeaponConfig config)
    {
        if (player == null || config == null) return;
        // Only the local player gets a kick.
        if (player != GameNetworkManager.Instance?.localPlayerController) return;

        // Pitch is never positive, whatever the configured sign: 2.5 and -2.5 both give -2.5.
        float pitchKick = -Mathf.Abs(config.RecoilPitchDegrees);
        float feelMultiplier = FeelMultiplier(config);
        WeaponRecoilDriver driver = EnsureDriver(player);
        if (driver == null)
        {
            LogKick(config, pitchKick, 0f, feelMultiplier, KickOutcome.NoCamera);
            return;
        }

        // Yaw is a uniform random share of the configured maximum in either direction: 3 gives a
        // kick between -3 and 3.
        float yawKick = UnityEngine.Random.Range(-1f, 1f) * config.RecoilYawDegrees;
        bool applied = driver.AddKick(
            pitchKick,
            yawKick,
            config.RecoilCameraRecoverySpeed,
            config.RecoilRecoverySpeed,
            Mathf.Clamp01(config.RecoilPermanentClimbFraction),
            feelMultiplier);

        LogKick(config, pitchKick, yawKick, feelMultiplier,
            applied ? KickOutcome.Applied : KickOutcome.CameraMismatch);
    }

    internal static float FeelMultiplier(WeaponConfig config)
    {
        float strength = BetterArmory.Plugin.WeaponsRecoilStrength?.Value ?? 1f;
        // A missing setting counts as full strength; values are held to 0..3, so 5 gives 3 and -1
        // gives 0.
        return Mathf.Clamp(strength, 0f, 3f);
    }

    private static void LogKick(WeaponConfig config, float pitch, float yaw, float feel, KickOutcome outcome)
    {
        if (BetterArmory.Plugin.Log == null) return;
        string label = config.Id ?? "unknown";
        KickOutcomesLogged.TryGetValue(label, out KickOutcome logged);
        // Outcomes are flags, so one mask test tells whether this outcome was already logged for
        // the weapon.
        if ((logged & outcome) != 0) return;
        bool debugCam = BetterArmory.UpgradesBridge.IsDebugThirdPersonCamActive();
        // A kick applied while the debug third-person camera is active gets its own flag, so it is
        // logged once, apart from normal applied kicks.
        KickOutcome recorded = outcome == KickOutcome.Applied && debugCam
            ? KickOutcome.AppliedUnderDebugCamera
            : outcome;
        if ((logged & recorded) != 0) return;

        KickOutcomesLogged[label] = logged | recorded;
        bool applied = outcome == KickOutcome.Applied;
        BetterArmory.Plugin.Log.LogMessage(
            $"[CyviMexs.recoil] kick weapon={label} pitch={pitch:F2} yaw={yaw:F2} "
            + $"applied={(applied ? "true" : "false")} debugCam={(debugCam ? "true" : "false")}"
            + $" mult={feel:F2} ramp={50f:F0}ms"
            + (applied ? string.Empty : $" reason={KickFailureReason(outcome)}"));
    }

    private static string KickFailureReason(KickOutcome outcome)
    {
        return outcome switch
        {
            KickOutcome.NoCamera => "no_camera",
            KickOutcome.CameraMismatch => "camera_mismatch",
            _ => "unknown",
        };
    }

    /// <summary>Returns the recoil driver on the player's gameplay camera, adding it when missing; null
    /// when the player has no gameplay camera.</summary>
    internal static WeaponRecoilDriver EnsureDriver(PlayerControllerB player)
    {
        Camera gameplayCamera = player?.gameplayCamera;
        if (gameplayCamera == null) return null;
        // The cache is reused only while the driver is alive and belongs to this same camera.
        if (_driver != null && _driverCamera == gameplayCamera) return _driver;

        _driverCamera = gameplayCamera;
        _driver = gameplayCamera.GetComponent<WeaponRecoilDriver>();
        // A driver already on the camera is reused, so the camera never gets a second one from
        // here.
        if (_driver == null) _driver = gameplayCamera.gameObject.AddComponent<WeaponRecoilDriver>();
        return _driver;
    }

    [Flags]
    private enum KickOutcome
    {
        None = 0,
        Applied = 1 << 0,
        AppliedUnderDebugCamera = 1 << 1,
        NoCamera = 1 << 2,
        CameraMismatch = 1 << 3,
    }
}
