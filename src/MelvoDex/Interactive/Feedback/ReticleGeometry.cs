/*
 * Turns a reticle shape into a small set of ReticleSegment values written into a caller-supplied
 * array, returning how many were written. BuildWeapon draws weapon reticles around an inner
 * radius, and BuildTarget draws a target marker scaled to fit inside that radius. Both check that
 * the array has room for the shape's largest segment count before the private writers fill
 * consecutive slots from startIndex. The reserveCentreForTarget flag drops a weapon's own centre
 * mark, so a target marker built afterwards can use the centre instead.
 */
namespace MelvoDex.Interactive.Feedback
{
    using System;

    internal static class ReticleGeometry
    {
        internal const int PoolSize = 16;
        internal const int MaximumCombinedSegments = 10;
        /// <summary>
        /// Gap kept between the inner radius and a target marker; the projectile's lower tick also
        /// uses it as extra drop.
        /// </summary>
        internal const float TargetClearance = 2f;
        internal const float MinimumTargetHalfSize = 2.5f;
        internal const float MaximumTargetHalfSize = 6f;
        /// <summary>
        /// Passing this as BuildTarget's innerRadius gives innerRadius minus clearance well above
        /// MaximumTargetHalfSize, so the target gets the full 6 half size.
        /// </summary>
        internal const float UnboundedInnerRadius = 1000f;

        private const float WeaponThickness = 2f;
        private const float FineThickness = 1.5f;
        /// <summary>
        /// Equals cos 45° / 2, half of a 45°-rotated segment's horizontal or vertical extent, used
        /// to offset the stream chevron wings.
        /// </summary>
        private const float DiagonalHalfProjection = 0.35355339f;
        private const float DiamondVertexOverhang = 0.75f;

        /// <summary>
        /// Returns the number of segments written, or 0 for shapes it does not draw, such as target
        /// shapes, without checking the array. Capacity is checked for the full count even when
        /// reserving the centre leaves a slot unused.
        /// </summary>
        internal static int BuildWeapon(
            ReticleShape shape,
            float innerRadius,
            ReticleSegment[] destination,
            int startIndex,
            bool reserveCentreForTarget = false)
        {
            // A negative radius is treated as 0, so ticks start at the centre rather than crossing
            // it.
            float radius = innerRadius > 0f ? innerRadius : 0f;
            switch (shape)
            {
                case ReticleShape.Pistol:
                    RequireCapacity(destination, startIndex, 5);
                    WriteCardinalTicks(destination, startIndex, radius, 8f, WeaponThickness, true);
                    if (reserveCentreForTarget)
                    {
                        return 4;
                    }

                    // Centre dot, 3 by 3 at the origin, after the four ticks in slots 0 to 3.
                    destination[startIndex + 4] = new ReticleSegment(0f, 0f, 3f, 3f);
                    return 5;
                case ReticleShape.Rifle:
                    RequireCapacity(destination, startIndex, 4);
                    // Ticks start 3 units farther out and are 13 long, leaving a wider gap than
                    // the pistol's 8-long ticks.
                    WriteCardinalTicks(destination, startIndex, radius + 3f, 13f, WeaponThickness, true);
                    return 4;
                case ReticleShape.Marksman:
                    RequireCapacity(destination, startIndex, 4);
                    // Writes left, right and lower ticks only, with no top tick, into slots 0 to
                    // 2.
                    WriteThreeWayTicks(destination, startIndex, radius, 6f, FineThickness);
                    if (reserveCentreForTarget)
                    {
                        return 3;
                    }

                    destination[startIndex + 3] = new ReticleSegment(
                        0f,
                        0f,
                        MinimumTargetHalfSize,
                        MinimumTargetHalfSize);
                    return 4;
                case ReticleShape.Shotgun:
                    RequireCapacity(destination, startIndex, 6);
                    WriteShotgunBrackets(destination, startIndex, radius);
                    return 6;
                case ReticleShape.Stream:
                    RequireCapacity(destination, startIndex, 4);
                    WriteStreamChevrons(destination, startIndex, radius);
                    return 4;
                case ReticleShape.Projectile:
                    RequireCapacity(destination, startIndex, 5);
                    // The pip writer returns 1 or 5 itself, depending on whether the centre is
                    // reserved.
                    return WriteProjectilePip(
                        destination,
                        startIndex,
                        radius,
                        reserveCentreForTarget);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the number of segments written, or 0 for shapes that are not targets. The
        /// marker's half size is capped by innerRadius minus TargetClearance, held between 2.5 and
        /// 6.
        /// </summary>
        internal static int BuildTarget(
            ReticleShape shape,
            float scale,
            float innerRadius,
            ReticleSegment[] destination,
            int startIndex)
        {
            // Zero or negative scale falls back to 1.
            float sizeScale = scale > 0f ? scale : 1f;
            // For example, innerRadius 5 gives 3, innerRadius 1000 gives 6, and innerRadius 0 or
            // below gives 2.5.
            float maximumHalfSize = Clamp(
                innerRadius - TargetClearance,
                MinimumTargetHalfSize,
                MaximumTargetHalfSize);
            switch (shape)
            {
                case ReticleShape.Pickup:
                    RequireCapacity(destination, startIndex, 4);
                    // With scale 1 and an unbounded radius, the result is min(4.5, 6 − 0.75) =
                    // 4.5. The overhang is taken off the cap before comparing.
                    float halfSize = Min(4.5f * sizeScale, maximumHalfSize - DiamondVertexOverhang);
                    WritePickupDiamond(destination, startIndex, halfSize);
                    return 4;
                case ReticleShape.Interactable:
                    RequireCapacity(destination, startIndex, 1);
                    // Half size is capped, then doubled to a full square size; for example, scale
                    // 1 gives 2.25 × 2 = 4.5.
                    float interactableSize = Min(2.25f * sizeScale, maximumHalfSize) * 2f;
                    destination[startIndex] = new ReticleSegment(
                        0f,
                        0f,
                        interactableSize,
                        interactableSize);
                    return 1;
                case ReticleShape.DisabledInteractable:
                    RequireCapacity(destination, startIndex, 1);
                    // The dot ignores scale and is at most 3 wide, smaller only when the cap drops
                    // below 1.5.
                    float dotSize = Min(FineThickness, maximumHalfSize) * 2f;
                    destination[startIndex] = new ReticleSegment(0f, 0f, dotSize, dotSize);
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes three or four ticks in top, bottom, left, right order. The offset is radius plus
        /// half the length; for example, radius 20 and length 8 give 24. Vertical ticks pass
        /// thickness before length and horizontal ticks pass length before thickness.
        /// </summary>
        private static void WriteCardinalTicks(
            ReticleSegment[] destination,
            int startIndex,
            float radius,
            float length,
            float thickness,
            bool includeTop)
        {
            float offset = radius + length * 0.5f;
            int write = startIndex;
            if (includeTop)
            {
                destination[write++] = new ReticleSegment(0f, offset, thickness, length);
            }

            destination[write++] = new ReticleSegment(0f, -offset, thickness, length);
            destination[write++] = new ReticleSegment(-offset, 0f, length, thickness);
            // No post-increment here because this is the last slot written.
            destination[write] = new ReticleSegment(offset, 0f, length, thickness);
        }

        private static void WriteThreeWayTicks(
            ReticleSegment[] destination,
            int startIndex,
            float radius,
            float length,
            float thickness)
        {
            float offset = radius + length * 0.5f;
            destination[startIndex] = new ReticleSegment(-offset, 0f, length, thickness);
            destination[startIndex + 1] = new ReticleSegment(offset, 0f, length, thickness);
            destination[startIndex + 2] = new ReticleSegment(0f, -offset, thickness, length);
        }

        /// <summary>
        /// Two vertical sides, each with caps above and below, in left then right order across
        /// slots 0 to 5. For radius 30: arm = 6, length = 24, sideX = 35, capX = 33 and capY = 11.
        /// For radius 0, the clamps give arm 5 and length 14.
        /// </summary>
        private static void WriteShotgunBrackets(
            ReticleSegment[] destination,
            int startIndex,
            float radius)
        {
            float arm = Clamp(radius * 0.2f, 5f, 11f);
            float length = Clamp(radius * 0.8f, 14f, 44f);
            float sideX = radius + arm - 1f;
            float capX = radius + arm * 0.5f;
            float capY = length * 0.5f - 1f;
            destination[startIndex] = new ReticleSegment(-sideX, 0f, WeaponThickness, length);
            destination[startIndex + 1] = new ReticleSegment(-capX, capY, arm, WeaponThickness);
            destination[startIndex + 2] = new ReticleSegment(-capX, -capY, arm, WeaponThickness);
            destination[startIndex + 3] = new ReticleSegment(sideX, 0f, WeaponThickness, length);
            destination[startIndex + 4] = new ReticleSegment(capX, capY, arm, WeaponThickness);
            destination[startIndex + 5] = new ReticleSegment(capX, -capY, arm, WeaponThickness);
        }

        private static void WriteStreamChevrons(
            ReticleSegment[] destination,
            int startIndex,
            float radius)
        {
            // For radius 20, the wing is 9 and half is about 3.18; clamps keep the wing between 8
            // and 22 for any radius.
            float wingLength = Clamp(radius * 0.45f, 8f, 22f);
            float half = wingLength * DiagonalHalfProjection;
            // Upper-left and lower-left wings use opposite angles to form a chevron on the left,
            // and the right pair mirrors them.
            destination[startIndex] = new ReticleSegment(
                -radius - half,
                half,
                wingLength,
                WeaponThickness,
                -45f);
            destination[startIndex + 1] = new ReticleSegment(
                -radius - half,
                -half,
                wingLength,
                WeaponThickness,
                45f);
            destination[startIndex + 2] = new ReticleSegment(
                radius + half,
                half,
                wingLength,
                WeaponThickness,
                45f);
            destination[startIndex + 3] = new ReticleSegment(
                radius + half,
                -half,
                wingLength,
                WeaponThickness,
                -45f);
        }

        private static int WriteProjectilePip(
            ReticleSegment[] destination,
            int startIndex,
            float radius,
            bool reserveCentreForTarget)
        {
            // The lower tick sits at least 6.5 + 2 = 8.5 below the centre, even at radius 0, so it
            // clears a centre target marker.
            float downDistance = Max(radius, 6.5f) + TargetClearance;
            var straightTick = new ReticleSegment(
                0f,
                -downDistance,
                7f,
                FineThickness);
            if (reserveCentreForTarget)
            {
                destination[startIndex] = straightTick;
                return 1;
            }

            // A small plus made of four 7-long segments offset ±3.5 from the centre, followed by
            // the lower tick in slot 4.
            destination[startIndex] = new ReticleSegment(0f, 3.5f, 7f, FineThickness);
            destination[startIndex + 1] = new ReticleSegment(0f, -3.5f, 7f, FineThickness);
            destination[startIndex + 2] = new ReticleSegment(-3.5f, 0f, FineThickness, 7f);
            destination[startIndex + 3] = new ReticleSegment(3.5f, 0f, FineThickness, 7f);
            destination[startIndex + 4] = straightTick;
            return 5;
        }

        /// <summary>
        /// Builds a diamond with vertices at ±halfSize on each axis. Each edge is centred at
        /// (±halfSize/2, ±halfSize/2), has length halfSize × √2 and is rotated ±45°. For example,
        /// halfSize 4.5 gives edges about 6.36 long centred 2.25 from each axis.
        /// </summary>
        private static void WritePickupDiamond(
            ReticleSegment[] destination,
            int startIndex,
            float halfSize)
        {
            const float sqrtTwo = 1.41421356f;
            float edge = halfSize * sqrtTwo;
            float arm = halfSize * 0.5f;
            destination[startIndex] = new ReticleSegment(-arm, arm, edge, FineThickness, 45f);
            destination[startIndex + 1] = new ReticleSegment(arm, arm, edge, FineThickness, -45f);
            destination[startIndex + 2] = new ReticleSegment(-arm, -arm, edge, FineThickness, -45f);
            destination[startIndex + 3] = new ReticleSegment(arm, -arm, edge, FineThickness, 45f);
        }

        private static void RequireCapacity(
            ReticleSegment[] destination,
            int startIndex,
            int required)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            // The last usable start is Length minus required; for example, a 16-slot array needing
            // 5 accepts startIndex 0 to 11.
            if (startIndex < 0 || startIndex > destination.Length - required)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
        }

        private static float Max(float left, float right)
        {
            return left > right ? left : right;
        }

        private static float Min(float left, float right)
        {
            return left < right ? left : right;
        }

        /// <summary>
        /// The minimum is checked first, so it wins if it is ever above the maximum.
        /// </summary>
        private static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            return value > maximum ? maximum : value;
        }
    }
}
