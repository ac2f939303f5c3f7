/*
 * Holds rocket tuning defaults as plain fields: 40 m/s travel under 2 m/s² of gravity for at most
 * 6 seconds, a 4 m kill range inside a 6 m damage range, and self-damage on.
 */
using UnityEngine;

namespace MelvoDex.Weapons;

internal sealed class RocketTuning
{
    public float SpeedMetersPerSecond = 40f;
    public float GravityMetersPerSecondSquared = 2f;
    public float MaxFlightSeconds = 6f;
    public float KillRangeMeters = 4f;
    public float DamageRangeMeters = 6f;
    public int PlayerDamage = 50;
    public int DirectHitEnemyDamage = 8;
    public bool SelfDamage = true;
    public float VisualScale = 1.5f;
    public float ExplosionEffectScale = 1.8f;
    public float BlastAudibleRangeMeters = 150f;
    public float BlastNoiseRangeMeters = 70f;
    public float BlastNoiseLoudness = 1f;
}
