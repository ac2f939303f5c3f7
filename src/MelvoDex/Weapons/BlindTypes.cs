/*
 * Lists the results of applying a blind effect and the reasons a target is accepted or refused.
 */
namespace MelvoDex.Weapons;

internal enum BlindApplyResult
{
    Started,
    Refreshed,
    IgnoredPast,
    IgnoredNonFinite,
}

internal enum BlindTargetVerdict
{
    Accept,
    Disabled,
    Holder,
    NotControlled,
    Dead,
}
