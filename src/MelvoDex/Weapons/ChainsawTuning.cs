/*
 * Holds chainsaw tuning values as plain fields with defaults, such as four pulls to start and a
 * 0.75-second damage tick.
 */
using UnityEngine;

namespace MelvoDex.Weapons;

internal sealed class ChainsawTuning
{
    public float PullFailChance;
    public float RevBudgetSeconds = 8f;
    public float PullDurationSeconds = 1.4f;
    public int PullsToStart = 4;
    public float DamageTickInterval = 0.75f;
    public int EnemyDamagePerTick = 1;
    public int PlayerDamagePerTick = 10;
    public float TipPadMetres = 0.05f;
    public float BarCutRadiusMetres = 0.15f;
}
