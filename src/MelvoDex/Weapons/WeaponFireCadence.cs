namespace MelvoDex.Weapons;

/// <summary>
/// The pure timing rule for a weapon's fire cadence. The next shot cannot land
/// before the fire interval, the mechanical fire cycle or any listed delay,
/// whichever is longer. No Unity references.
/// </summary>
internal static class WeaponFireCadence
{
    /// <summary>Mechanical bolt cycle of the Kar98k, in seconds.</summary>
    internal const float Kar98KBoltCycleSeconds = 58f / 60f;

    /// <summary>Length of the re-fire fade, in seconds.</summary>
    internal const float RefireFadeSeconds = 0.08f;

    /// <summary>
    /// Cycle seconds one shot advances a weapon's next-shot time by:
    /// max(fire interval, mechanical fire cycle, every mechanical delay).
    /// </summary>
    internal static float ResolveWindowSeconds(float fireIntervalSeconds, float fireCycleSeconds,
                                               float[] mechanicalDelaySeconds)
    {
        // The cycle floors at zero, so the window is never negative. For example, interval 0.1,
        // the Kar98k cycle of about 0.967 and delays {0.5} give 0.967.
        float window = System.Math.Max(fireIntervalSeconds, System.Math.Max(0.0f, fireCycleSeconds));
        if (mechanicalDelaySeconds != null)
        {
            for (int i = 0; i < mechanicalDelaySeconds.Length; i++)
            {
                // Delays can only lengthen the window. A null array adds nothing.
                window = System.Math.Max(window, mechanicalDelaySeconds[i]);
            }
        }

        return window;
    }

    /// <summary>
    /// The earliest time the next shot may fire once this shot has entered its
    /// cycle window.
    /// </summary>
    internal static float NextFireTime(float nextFireTime, float now, float windowSeconds)
    {
        // Never moves the next-shot time earlier. With next 10, now 9.5 and window 0.2, it stays
        // 10.
        return System.Math.Max(nextFireTime, now + System.Math.Max(0.0f, windowSeconds));
    }

    /// <summary>
    /// Whether the next-shot time has been reached.
    /// </summary>
    internal static bool CanFire(float now, float nextFireTime)
    {
        // Reaching the exact time counts as ready.
        return now >= nextFireTime;
    }

    /// <summary>
    /// The re-fire hold for a slot. A negative entry floors to zero, and a missing
    /// array or an out-of-range slot reads as none.
    /// </summary>
    internal static float RefireHoldSeconds(float[] holdSeconds, int slot)
    {
        if (holdSeconds == null || slot < 0 || slot >= holdSeconds.Length)
        {
            return 0.0f;
        }

        return System.Math.Max(0.0f, holdSeconds[slot]);
    }

    /// <summary>
    /// Seconds from the shot to the re-fire fade start, or 0 when the re-fire
    /// hold has already elapsed.
    /// </summary>
    internal static float RefireFadeDelaySeconds(float holdSeconds, float sinceShotSeconds)
    {
        // A hold of 0.3 with 0.1 s since the shot gives a delay of 0.2.
        return System.Math.Max(0.0f, holdSeconds - sinceShotSeconds);
    }

    /// <summary>
    /// Whether a re-fire lands before a pending cue's delay measured from the shot.
    /// </summary>
    internal static bool RefireCancelsPendingCue(float sinceShotSeconds, float cueDelaySeconds)
    {
        // Strict comparison: at exactly the cue delay, the cue is already due and is not
        // cancelled.
        return sinceShotSeconds < cueDelaySeconds;
    }

    /// <summary>
    /// Linear fade gain since the fade start: 1 at the start, reaching 0 after
    /// <see cref="RefireFadeSeconds"/>.
    /// </summary>
    internal static float RefireFadeGain(float sinceFadeStartSeconds)
    {
        // Zero or negative elapsed time holds full gain.
        if (sinceFadeStartSeconds <= 0.0f)
        {
            return 1.0f;
        }

        // Halfway through, at 0.04 s, the gain is 0.5.
        return sinceFadeStartSeconds >= RefireFadeSeconds
            ? 0.0f
            : 1.0f - sinceFadeStartSeconds / RefireFadeSeconds;
    }
}
