using System;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Per-shot modifiers one firearms upgrade grants while that firearm is held: range, damage
    /// and silver rounds, carried as one value so every place that needs them reads the same truth.
    ///
    /// Value type rather than a class: no per-shot allocation, compared by value in tests.
    /// <see cref="Neutral"/> means vanilla behavior; <see cref="Sanitized"/> clamps loaded values
    /// into bounds.
    /// </summary>
    internal struct LguShotModifiers
    {
        /// <summary>Silver Bullets bit in <see cref="Flags"/>.</summary>
        internal const byte SilverBulletsFlag = 1 << 0;

        /// <summary>Range multiplier, clamped to 1..4.</summary>
        public float RangeMultiplier;

        /// <summary>Damage multiplier, same clamp.</summary>
        public float DamageMultiplier;

        /// <summary>Modifier bits; only <see cref="SilverBulletsFlag"/> survives sanitizing.</summary>
        public byte Flags;

        /// <summary>
        /// Each read builds a new value, so changing one copy never changes Neutral.
        /// </summary>
        internal static LguShotModifiers Neutral => new LguShotModifiers
        {
            RangeMultiplier = 1f,
            DamageMultiplier = 1f,
            Flags = 0
        };

        internal bool SilverBullets => (Flags & SilverBulletsFlag) != 0;

        /// <summary>
        /// Returns a sanitized copy and leaves this value unchanged. Flag bits other than silver
        /// bullets are dropped.
        /// </summary>
        internal LguShotModifiers Sanitized()
        {
            return new LguShotModifiers
            {
                RangeMultiplier = LguFirearmMath.SanitizeMultiplier(RangeMultiplier),
                DamageMultiplier = LguFirearmMath.SanitizeMultiplier(DamageMultiplier),
                Flags = (byte)(Flags & SilverBulletsFlag)
            };
        }
    }

    /// <summary>
    /// The pure rules behind the firearms upgrades: no Unity, no Harmony, no game state, so every
    /// formula can be tested on its own.
    /// </summary>
    internal static class LguFirearmMath
    {
        /// <summary>Bounds for range and damage multipliers.</summary>
        internal const float MinimumMultiplier = 1f;
        internal const float MaximumMultiplier = 4f;

        /// <summary>Shortest reload duration scale.</summary>
        internal const float MinimumDurationScale = 0.2f;

        /// <summary>Duration never exceeds the vanilla values.</summary>
        internal const float MaximumDurationScale = 1f;

        /// <summary>Force of one vanilla shotgun hit; a boosted force is measured against it.</summary>
        internal const int HollowPointReferenceForce = 5;

        /// <summary>Salt mixed into the seed for the damage dither.</summary>
        private const uint DitherSalt = 0xA511E9B3u;

        /// <summary>
        /// Non-finite or below-minimum lands on the neutral 1.0, so an edited config can neither
        /// weaken a firearm nor push it past the maximum.
        /// </summary>
        internal static float SanitizeMultiplier(float value)
        {
            // Positive infinity also gives 1.0, not the maximum.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return MinimumMultiplier;
            }

            if (value < MinimumMultiplier)
            {
                return MinimumMultiplier;
            }

            // Examples: 0.5 gives 1.0, 2.5 stays 2.5, and 6 gives 4.0.
            return value > MaximumMultiplier ? MaximumMultiplier : value;
        }

        /// <summary>Non-finite or above-maximum lands on vanilla 1.0; never below 0.2.</summary>
        internal static float SanitizeDurationScale(float value)
        {
            // A non-finite value means vanilla timing, not the fastest reload.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return MaximumDurationScale;
            }

            if (value < MinimumDurationScale)
            {
                return MinimumDurationScale;
            }

            // Examples: 0.1 gives 0.2, 0.6 stays 0.6, and 1.5 gives 1.0.
            return value > MaximumDurationScale ? MaximumDurationScale : value;
        }

        /// <summary>Damage multiplier of a boosted force over the vanilla reference force, clamped.</summary>
        internal static float HollowPointMultiplier(int boostedReferenceForce)
        {
            // Examples: force 10 gives 2.0, force 3 gives 0.6 and then 1.0, and force 25 gives 5.0
            // and then 4.0.
            return SanitizeMultiplier(boostedReferenceForce / (float)HollowPointReferenceForce);
        }

        /// <summary>Scales a firing range by the sanitized multiplier.</summary>
        internal static float ScaleRange(float baseRange, float multiplier)
        {
            return baseRange * SanitizeMultiplier(multiplier);
        }

        /// <summary>
        /// Integer hit points from force times the multiplier. The fractional part rounds up with
        /// that probability, drawn deterministically from the seed and the pellet index.
        /// </summary>
        internal static int DitherForce(int force, float multiplier, uint seed, int pellet)
        {
            // Zero or negative force deals nothing, whatever the multiplier.
            if (force <= 0)
            {
                return 0;
            }

            // Rounding to five decimals removes float noise. For example, 5 × 1.3f is 6.4999998
            // before rounding and 6.5 after, so it gives 6 or 7 about half the time each.
            double scaled = Math.Round((double)force * SanitizeMultiplier(multiplier), 5);
            double floor = Math.Floor(scaled);
            double fraction = scaled - floor;
            int rounded = (int)floor;
            // Unit is never 1, so a fraction of 0 never rounds up. The same seed and pellet always
            // give the same result.
            if (fraction > 0d && Unit(seed ^ DitherSalt, (uint)pellet) < fraction)
            {
                rounded++;
            }

            return rounded;
        }

        /// <summary>One beat of the vanilla reload rhythm, stretched or squeezed. No per-beat rounding:
        /// the aggregate is what the finish line must land on.</summary>
        internal static float ScaleReloadBeat(float seconds, float durationScale)
        {
            return seconds * SanitizeDurationScale(durationScale);
        }

        /// <summary>Playback speed that matches a scaled reload duration.</summary>
        internal static float ReloadPlaybackSpeed(float durationScale)
        {
            // Examples: scale 0.5 plays at 2x and scale 0.2 at 5x. The sanitized scale is at least
            // 0.2, so this never divides by zero.
            return 1f / SanitizeDurationScale(durationScale);
        }

        /// <summary>
        /// Caps a resolved damage at the raw damage. A non-positive raw value passes through
        /// unchanged; a negative resolved value gives 0.
        /// </summary>
        internal static int BoundIncomingDamage(int raw, int resolved)
        {
            // Zero or negative raw damage is returned as-is, whatever the resolved value.
            if (raw <= 0)
            {
                return raw;
            }

            if (resolved < 0)
            {
                return 0;
            }

            // Example: raw 10 and resolved 14 give 10.
            return resolved <= raw ? resolved : raw;
        }

        /// <summary>Deterministic hash of two values into [0, 1).</summary>
        private static double Unit(uint a, uint b)
        {
            // 0x9E3779B9 is the 32-bit golden-ratio constant. uint multiplication wraps, so none
            // of these steps overflow.
            uint h = a ^ (b * 0x9E3779B9u);
            uint x = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            x = (x ^ (x >> 12)) * 0x297A2D39u;
            // Dividing by 2^32 maps the full uint range into [0, 1). Even the largest hash stays
            // below 1.
            return (x ^ (x >> 15)) / 4294967296.0;
        }
    }
}
