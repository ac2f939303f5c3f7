namespace MelvoDex.Weapons {
    /// <summary>
    /// Pure decisions behind the decal behavior classes: the stacked-hole fan, the fade window,
    /// and the lifetime teardown. Kept Unity-free.
    /// </summary>
    internal static class BulletHoleDecalModel {
        /// <summary>0.002m - the closest a fan hole sits to the fitted surface.</summary>
        internal const float StackedMinOffset = 0.002f;
        /// <summary>0.02m - the clamp the whole fan saturates at.</summary>
        internal const float StackedMaxOffset = 0.02f;
        /// <summary>1mm fan spacing.</summary>
        internal const float StackedStepDistance = 0.001f;
        /// <summary>19 slots: 2 + 18 * 1mm lands exactly on 20mm.</summary>
        internal const int StackedSlotCount = 19;

        /// <summary>The along-normal offset for a stacked round's fan slot, wrapped over the slot count: the 2mm base plus the slot's 1mm steps, clamped to the 20mm ceiling.</summary>
        internal static float OffsetForStackSlot(int slot) {
            // C# % keeps the sign of a negative slot, so it is shifted into range. Example: slot
            // -1 becomes 18, giving 0.002 + 0.018 = 0.020; slot 19 becomes slot 0, giving 0.002.
            int wrapped = slot % StackedSlotCount;
            if (wrapped < 0) wrapped += StackedSlotCount;
            float offset = StackedMinOffset + (wrapped * StackedStepDistance);
            // The ceiling caps the offset at 20mm, even if float rounding of the last slot lands
            // slightly above it.
            return offset <= StackedMaxOffset ? offset : StackedMaxOffset;
        }

        /// <summary>
        /// Opacity for the remaining life against the fade window: 1.0 (opaque) while a decal has at least
        /// a full fade left or when fading is disabled (a zero or negative window), a straight ramp to 0.0
        /// (invisible) over the final window, and 0.0 at or past the end.
        /// </summary>
        internal static float OpacityForRemaining(float remainingSeconds, float fadeSeconds) {
            // Expired life is checked first, so it yields 0 even when fading is disabled.
            if (remainingSeconds <= 0f) return 0f;
            if (fadeSeconds <= 0f || remainingSeconds >= fadeSeconds) return 1f;
            // Example: 0.5s left of a 2s window gives 0.25.
            return remainingSeconds / fadeSeconds;
        }

        /// <summary>
        /// Whether a decal has outlived its surface: it is inactive in the hierarchy, or it is parented
        /// and its surface is gone or it was detached.
        /// </summary>
        internal static bool OutlivedSurface(bool parented, bool surfaceAlive, bool attached, bool activeInHierarchy) => !activeInHierarchy || (parented && (!surfaceAlive || !attached));
    }
}
