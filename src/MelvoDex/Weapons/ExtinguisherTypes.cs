/*
 * Holds an extinguisher snapshot of charge, spraying flag, origin and direction. It also lists the
 * reasons spraying stops and the verdicts for a use request.
 */
namespace MelvoDex.Weapons;

internal struct ExtinguisherSnapshot
{
    public int ChargeUnits;
    public bool Spraying;
    public ExtinguisherVec3 Origin;
    public ExtinguisherVec3 Direction;
}

internal enum ExtinguisherStopReason
{
    None,
    Release,
    Empty,
    AimTimeout,
    Drop,
    Pocket,
    Death,
    Disconnect,
    HolderInvalid,
    RoundReset,
    Despawn,
}

internal enum ExtinguisherUseVerdict
{
    Accepted,
    NotHolder,
    HolderInvalid,
    BadAim,
    Empty,
    RateLimited,
}
