/*
 * Melee data: audio classes, cancel reasons, one scored hit candidate, hit kinds, and the chosen
 * enemy and player indices.
 */
namespace MelvoDex.Weapons;

internal enum MeleeAudioClass : byte
{
    Swing,
    Creature,
    World,
}

/// <summary>
/// There is no None member. Drop is zero, so an unassigned reason reads as Drop.
/// </summary>
internal enum MeleeCancelReason : byte
{
    Drop,
    Pocket,
    Death,
    Despawn,
    HolderInvalid,
    HolderChanged,
    RoundReset,
    ShipLeave,
    Disconnect,
    HolderRevoked,
    HostStop,
    Reload,
}

internal struct MeleeCandidate
{
    public MeleeHitKind Kind;
    public float Distance;
    public int TargetKey;
    public bool Eligible;
    public bool Occluded;
    public bool IsHolder;
}

internal enum MeleeHitKind : byte
{
    None,
    Enemy,
    Player,
    World,
}

internal struct MeleeSelection
{
    public int EnemyIndex;
    public int PlayerIndex;
}
