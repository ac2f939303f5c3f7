namespace MelvoDex.Weapons
{
    /// <summary>Process-lifetime chainsaw contact-feel settings, clamped on write.</summary>
    internal static class ChainsawContactFeel
    {
        internal const float DefaultKick = 1f;

        internal const float MaxKick = 3f;

        internal const float DefaultShake = 1f;

        internal const float MaxShake = 3f;

        /// <summary>Default contact sound volume.</summary>
        internal const float DefaultContactVolume = 0.6f;

        internal const float MaxContactVolume = 1f;

        /// <summary>
        /// The setters clamp every write, so reads of these fields are always within their ranges.
        /// </summary>
        private static float _kick = DefaultKick;

        private static float _shake = DefaultShake;

        private static float _contactVolume = DefaultContactVolume;

        /// <summary>Block-kick strength multiplier, 0-3 (default 1). Writing a value clamps it.</summary>
        internal static float Kick
        {
            get { return _kick; }
            set { _kick = ClampKick(value); }
        }

        /// <summary>Camera-side exaggeration multiplier, 0-3 (default 1) — how hard the block reads into aim. Writing a value clamps it.</summary>
        internal static float Shake
        {
            get { return _shake; }
            set { _shake = ClampShake(value); }
        }

        /// <summary>Contact sound volume, 0-1 (default 0.6). Writing a value clamps it.</summary>
        internal static float ContactVolume
        {
            get { return _contactVolume; }
            set { _contactVolume = ClampContactVolume(value); }
        }

        /// <summary>
        /// Kick and shake both allow 0..3 and fall back to 1 on NaN.
        /// </summary>
        internal static float ClampKick(float value) => ClampRange(value, 0f, MaxKick, DefaultKick);

        internal static float ClampShake(float value) => ClampRange(value, 0f, MaxShake, DefaultShake);

        internal static float ClampContactVolume(float value)
        {
            return ClampRange(value, 0f, MaxContactVolume, DefaultContactVolume);
        }

        internal static float ClampRange(float value, float min, float max, float fallback)
        {
            // NaN compares false with both bounds, so it must be caught first or it would pass
            // through unchanged.
            if (float.IsNaN(value))
            {
                return fallback;
            }
            // Negative infinity clamps to min and positive infinity to max; only NaN falls back.
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }
    }
}
