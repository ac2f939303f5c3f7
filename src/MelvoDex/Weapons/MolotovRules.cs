using System;

namespace MelvoDex.Weapons
{
    internal static class MolotovRules
    {
        // Pool geometry and timing. The radius is measured in the floor plane. Players keep
        // ordinary body reach, with a small feet tolerance and a 2.5 m upper ceiling.
        internal const float PoolRadius = 3f;
        internal const float PoolDurationSeconds = 14f;
        internal const float PoolFadeSeconds = 2f;
        internal const float ThrowerGraceSeconds = 1f;
        internal const float PlayerTickSeconds = 0.5f;
        internal const int PlayerDamagePerTick = 8;
        internal const float VerticalReach = 2.5f;

        internal const float MaxFlightSeconds = 8f;

        internal const float DefaultReleaseSeconds = 1.325f;
        internal const float MinReleaseSeconds = 0.2f;
        internal const float MaxReleaseSeconds = 3.2f;

        internal const float FloorSnapDistance = 3f;

        internal const int DefaultRoundsPerPickup = 2;
        internal const int DefaultShopPrice = 60;
        internal const int DefaultMaxReserve = 4;
        internal const string ThrowTrigger = "ZENRIRIX_Molotov_Throw";
        internal const float IgniteSeconds = 0.7f;

        private const float BelowReach = 0.5f;

        internal enum FlightVerdict { Fly, Burst, Despawn }

        // Contact always burns; only an unresolved object may disappear.
        internal static FlightVerdict JudgeFlight(bool contacted, bool alreadyBurst, float ageSeconds)
        {
            // Here Fly means no action, so a burst bottle is never burst or despawned a second
            // time.
            if (alreadyBurst) return FlightVerdict.Fly;
            if (contacted) return FlightVerdict.Burst;
            // An uncontacted bottle despawns at 8 s of age.
            return ageSeconds < MaxFlightSeconds ? FlightVerdict.Fly : FlightVerdict.Despawn;
        }

        // Unset, non-positive or NaN timing falls back to the default; out-of-range durations
        // saturate inside the min/max bounds.
        internal static float ClampReleaseSeconds(float manifestSeconds)
        {
            // NaN is tested first because every comparison with NaN is false. Examples: -1 gives
            // 1.325, 0.1 gives 0.2, 5 gives 3.2.
            if (float.IsNaN(manifestSeconds) || manifestSeconds <= 0f) return DefaultReleaseSeconds;
            if (manifestSeconds < MinReleaseSeconds) return MinReleaseSeconds;
            return manifestSeconds > MaxReleaseSeconds ? MaxReleaseSeconds : manifestSeconds;
        }

        // Horizontal distance defines a cylinder around the pool center; vertical bounds limit the
        // area to the floor right at the bottle and body height.
        internal static bool IsInsidePool(float dx, float dy, float dz)
        {
            // The negated test counts NaN offsets as outside. dx = dz = 2 gives 8 <= 9, inside; dx
            // = dz = 2.2 gives 9.68, outside.
            if (!(dx * dx + dz * dz <= PoolRadius * PoolRadius)) return false;
            // dy is measured from the pool center: from 0.5 m below it to 2.5 m above it.
            return dy >= -BelowReach && dy <= VerticalReach;
        }

        internal static bool IsPlayerDamageable(bool isThrower, float poolAgeSeconds)
        {
            // The thrower is spared for the pool's first second; everyone else is hit at once.
            return !isThrower || poolAgeSeconds >= ThrowerGraceSeconds;
        }

        internal static float Remaining(float startTime, float duration, float now)
        {
            // Negated tests send NaN to 0. A start of 10, duration 14 and now of 20 leave 4; a now
            // before the start is clamped to the full duration.
            if (!(duration > 0f)) return 0f;
            float left = startTime + duration - now;
            if (!(left > 0f)) return 0f;
            return left > duration ? duration : left;
        }

        internal static (float x, float y, float z) PoolVisualOrigin(in MolotovPoolRecord record)
        {
            return (record.X, record.Y, record.Z);
        }

        internal static class SustainedFire
        {
            internal const float VanillaEmitterRadius = 1.6f;
            internal const float VanillaDurationSeconds = 0.3f;
            internal const float VanillaLifetimeSeconds = 4f;
            internal const float VanillaStartSize = 3f;
            internal const float VanillaStartSpeed = 3f;
            internal const float VanillaGravityModifier = 0.5f;
            internal const float LoopSeconds = 1f;
            internal const float StartLifetimeSeconds = 1f;
            internal const float StartSpeed = 0.5f;
            internal const float GravityModifier = -0.1f;
            internal const float ShapeRotationX = 90f;

            // Scales particle counts by the area ratio to the vanilla emitter.
            internal static float AreaScale(float radius)
            {
                // A radius of 3 gives 9 / 2.56 = 3.515625.
                return radius * radius / (VanillaEmitterRadius * VanillaEmitterRadius);
            }

            internal static int ScaleBurstCount(int count, float radius)
            {
                // A count of 10 at a radius of 3 gives 35.16, which rounds to 35.
                return (int)Math.Round(count * AreaScale(radius), MidpointRounding.AwayFromZero);
            }

            internal static float Fade(float secondsSinceExpiry)
            {
                // 0.5 s after expiry gives 0.75; 2 s or more gives 0.
                return Math.Clamp(1f - secondsSinceExpiry / PoolFadeSeconds, 0f, 1f);
            }

            internal static float TailLifetime(float secondsSinceExpiry)
            {
                // 1.5 s after expiry gives 0.5; at 0.5 s the value is capped at 1.
                return Math.Clamp(PoolFadeSeconds - secondsSinceExpiry, 0f, StartLifetimeSeconds);
            }
        }
    }
}
