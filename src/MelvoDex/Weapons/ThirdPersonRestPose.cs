// Idle tracking for the third-person rest pose: the pose lowers once after the configured
// delay without activity and lifts again on the next activity.

using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// The constructor counts as activity, so the first lower needs a full delay after creation.
/// </summary>
internal sealed class ThirdPersonRestPose
{
    internal const float DefaultDelaySeconds = 4f;

    internal ThirdPersonRestPose(float now) => LastActivity = now;

    internal float LastActivity { get; private set; }

    internal bool Lowered { get; private set; }

    // Returns true only when this call is what lifts the pose.
    internal bool MarkActivity(float now)
    {
        LastActivity = now;
        if (!Lowered)
            return false;
        Lowered = false;
        return true;
    }

    // Lowers at most once per idle stretch; the gate decides what counts as activity.
    internal bool TryLower(float now, float delaySeconds, bool calibrated, bool reloading, bool continuousFiring)
    {
        // Once lowered, the pose stays lowered until MarkActivity, and further calls return false.
        if (Lowered
            || !ShouldLower(now, LastActivity, delaySeconds, calibrated, reloading, continuousFiring))
        {
            return false;
        }

        Lowered = true;
        return true;
    }

    internal static bool ShouldLower(
        float now,
        float lastActivity,
        float delaySeconds,
        bool calibrated,
        bool reloading,
        bool continuousFiring)
    {
        // A delay of zero or less disables lowering. Example: with delay 4 and last activity at
        // 10, the pose lowers once now ≥ 14.
        if (delaySeconds <= 0f || !calibrated || reloading || continuousFiring)
            return false;
        return now - lastActivity >= delaySeconds;
    }
}
