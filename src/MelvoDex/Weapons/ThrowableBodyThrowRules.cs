using BepInEx.Configuration;

namespace MelvoDex.Weapons;

// Pure release-time decisions for the body throw animation.
internal static class ThrowableBodyThrowRules
{
    internal const float FrameRate = 30f;
    internal const int ReleaseFrame = 2;
    internal const int ThrowLastFrame = 20;
    // The frames up to the release, during which the throwable stays visible after release.
    internal const float ReleaseHideSeconds = ReleaseFrame / FrameRate;
    /// <summary>
    /// 20 / 30 ≈ 0.667 s.
    /// </summary>
    internal const float ThrowClipSeconds = ThrowLastFrame / FrameRate;
    internal const float RemoteStartWindowSeconds = 0.8f;

    // A live pack owns the release; otherwise vanilla does.
    internal static ThrowableBodyRelease ReleasePath(bool packLive) =>
        packLive ? ThrowableBodyRelease.Pack : ThrowableBodyRelease.Vanilla;

    // The pack path restores after the throw clip; the vanilla path uses the configured duration.
    internal static float RestoreSeconds(ThrowableBodyRelease path, float vanillaRestoreSeconds) =>
        path == ThrowableBodyRelease.Vanilla ? vanillaRestoreSeconds : ThrowClipSeconds;

    /// <summary>
    /// Before release this is always true. After release it is true only for under about 0.0667 s:
    /// 0.05 shows, 0.07 hides.
    /// </summary>
    internal static bool ShowsThrowable(bool released, float secondsSinceRelease) =>
        !released || secondsSinceRelease < ReleaseHideSeconds;

    /// <summary>
    /// This includes exactly 0.8 s.
    /// </summary>
    internal static bool GivesUpStart(float secondsSinceStow) =>
        secondsSinceStow >= RemoteStartWindowSeconds;

    // While vanilla's first-person arms are not hidden, the release goes through them.
    internal static ThrowReleaseHand ReleaseHandFor(in ArmVisibilityDecision decision) =>
        decision.VanillaFirstPersonArms != ArmOverride.Hide
            ? ThrowReleaseHand.FirstPersonArms
            : ThrowReleaseHand.Body;

    // True while releasing once the clip is within the hide window of the release time.
    internal static bool FiresThrowAhead(ThrowHoldPhase phase, float clipTime, float releaseTime)
    {
        // A clip already past the release time gives a negative difference and still fires.
        // Example: release 0.5 and clip 0.44 give 0.06 ≤ 0.0667, so it fires.
        return phase == ThrowHoldPhase.Releasing
            && releaseTime - clipTime <= ReleaseHideSeconds;
    }
}
