/*
 * Lists held-item arm states, per-item arm overrides and the arm view mode.
 */
namespace MelvoDex.Weapons;

internal enum ArmHeldState
{
    None,
    Weapon,
    Throw,
}

internal enum ArmOverride
{
    Leave,
    Show,
    Hide,
}

internal enum ArmViewMode
{
    FirstPerson,
    DebugThirdPerson,
}
