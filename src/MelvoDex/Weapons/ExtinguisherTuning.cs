/*
 * Holds fire extinguisher tuning defaults as plain fields, such as a 12-second charge, an 8-metre
 * range and a 0.5 slow multiplier lasting 3 seconds.
 */
using UnityEngine;

namespace MelvoDex.Weapons;

internal sealed class ExtinguisherTuning
{
    public float ChargeSeconds = 12f;
    public float RangeMetres = 8f;
    public float SlowMultiplier = 0.5f;
    public float SlowSeconds = 3f;
    public float SprayDensity = 1f;
    public float SprayFollowsNozzle = 0.25f;
    public bool BlindEnabled = true;
    public float BlindSeconds = 1f;
}
