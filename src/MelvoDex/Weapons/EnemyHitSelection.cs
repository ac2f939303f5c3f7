namespace MelvoDex.Weapons
{
    /// <summary>
    /// Weapon-cosmetic body selection for detect-style hit boxes:
    /// - <see cref="Classify"/> says why a hit box is not a direct damageable
    ///   hit (no hittable, grounded-only, no main script), or None.
    /// - <see cref="AcceptStartInside"/> accepts only exact START|INSIDE points
    ///   in front of the ray that lie inside the tube, or inside the probe
    ///   radius while the tube is saturated.
    /// - <see cref="Choose"/> prefers the nearest damageable candidate over any
    ///   non-damageable one.
    /// </summary>
    internal static class EnemyHitSelection
    {
        /// <summary>
        /// Classify a hit BOX. No hittable -> NoHittable; a non-detect hittable
        /// -> None; a grounded-only detect that is not always allowed to be hit
        /// -> GroundedOnly; a detect without a main script -> NoMainScript;
        /// otherwise None.
        /// </summary>
        internal static EnemyHitCosmeticReason Classify(
            bool hasHittable,
            bool hittableIsDetect,
            bool onlyCollideWhenGrounded,
            bool alwaysAllowHitting,
            bool hasMainScript)
        {
            // Order decides the reason. No hittable comes first, and a non-detect hittable counts
            // as direct damage before the grounded and script checks apply.
            if (!hasHittable)
            {
                return EnemyHitCosmeticReason.NoHittable;
            }

            if (!hittableIsDetect)
            {
                return EnemyHitCosmeticReason.None;
            }

            if (onlyCollideWhenGrounded && !alwaysAllowHitting)
            {
                return EnemyHitCosmeticReason.GroundedOnly;
            }

            if (!hasMainScript)
            {
                return EnemyHitCosmeticReason.NoMainScript;
            }

            return EnemyHitCosmeticReason.None;
        }

        /// <summary>
        /// True ONLY for an exact START|INSIDE point with a non-negative (and
        /// non-NaN) forward projection that is either inside the tube, or, when
        /// the tube is saturated, within the probe radius.
        /// </summary>
        internal static bool AcceptStartInside(
            bool exactPoint,
            float forwardProjection,
            bool inTube,
            bool tubeSaturated,
            float pointToProbeSqr,
            float radiusSqr)
        {
            if (!exactPoint)
            {
                return false;
            }

            // Written as !(>= 0) so that a NaN projection is rejected as well; points behind the
            // ray origin are refused.
            if (!(forwardProjection >= 0f))
            {
                return false;
            }

            if (inTube)
            {
                return true;
            }

            // Both sides are squared distances, so no square root is taken. Outside the tube, a
            // point can still be accepted only while the tube is saturated.
            return tubeSaturated && pointToProbeSqr <= radiusSqr;
        }

        /// <summary>
        /// Damageable-first over a candidate vector: keep the nearest
        /// damageable body if any, otherwise the nearest at all (ties keep the
        /// earlier index). Returns -1 when no candidate is valid.
        /// </summary>
        internal static int Choose(Candidate[] items, int count)
        {
            int best = -1;
            bool bestDamageable = false;
            float bestDistance = 0f;
            // count must not exceed items.Length. Example: invalid, non-damageable at 1 m,
            // damageable at 5 m returns index 2.
            for (int i = 0; i < count; i++)
            {
                if (!items[i].Valid)
                {
                    continue;
                }

                bool damageable = items[i].Damageable;
                float distance = items[i].Distance;
                // A damageable best is never displaced by a non-damageable candidate. Strict <
                // keeps the earlier index on ties.
                if (best < 0 || (!bestDamageable && damageable) || (bestDamageable == damageable && distance < bestDistance))
                {
                    best = i;
                    bestDamageable = damageable;
                    bestDistance = distance;
                }
            }

            return best;
        }

        internal struct Candidate
        {
            public bool Valid;
            public bool Damageable;
            public float Distance;
        }
    }
}
