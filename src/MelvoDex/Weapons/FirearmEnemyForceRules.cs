namespace MelvoDex.Weapons
{
    // Distance bands for the force a single shot may apply to an enemy: near,
    // mid and far caps, split at the band limits below.
    internal static class FirearmEnemyForceRules
    {
        internal const float NearBandMeters = 3.7f;
        internal const float MidBandMeters = 6.0f;

        internal static int ShotForceCap(float distance, int near, int mid, int far)
        {
            // Band limits belong to the farther band: 3.7 m gets the mid cap and 6.0 m gets the
            // far cap.
            if (distance < NearBandMeters)
            {
                return near;
            }

            return distance < MidBandMeters ? mid : far;
        }

        // Pellet-sum clamp then the distance cap over the round's nearest hit, floored at 0.
        // A NaN distance falls into the far band.
        internal static int CapShotForce(int pelletSum, float nearestDistance, int near, int mid, int far)
        {
            int cap = ShotForceCap(nearestDistance, near, mid, far);
            // For example, 9 pellets at 5 m with a mid cap of 6 gives 6. A negative sum, or a
            // negative cap, gives 0.
            int applied = pelletSum < cap ? pelletSum : cap;
            return applied > 0 ? applied : 0;
        }
    }
}
