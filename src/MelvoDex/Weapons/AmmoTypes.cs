/*
 * Defines the values used around ammo: how ammo is acquired, the facts gathered for a collect or
 * load request, and the start, verdict and ground-click outcomes. It also defines how a pickup is
 * routed.
 */
namespace MelvoDex.Weapons;

internal enum AcquisitionMode
{
    Shop,
    Found,
    Both,
    Custom,
}

internal enum AmmoCollectBegin
{
    Started,
    Debounced,
    Busy,
}

internal struct AmmoCollectFacts
{
    internal bool PickupFound;
    internal bool SenderFound;
    internal bool SenderAlive;
    internal bool SenderControlled;
    internal bool Held;
    internal bool ClaimedOnServer;
    internal float Distance;
    internal float GrabDistance;
}

/// <summary>
/// Numbering starts at 1, so a zero byte is not a named verdict. PickupMissing is 2, and each later
/// member counts up from there.
/// </summary>
internal enum AmmoCollectVerdict : byte
{
    Accepted = 1,
    PickupMissing,
    SenderUnknown,
    SenderNotPlaying,
    AlreadyTaken,
    OutOfReach,
    NotHolder,
}

internal enum AmmoGroundClick : byte
{
    PassOn,
    Load,
    Swallow,
    SwallowWithSafetyClick,
}

internal struct AmmoLoadFacts
{
    internal bool PickupFound;
    internal bool SenderFound;
    internal bool SenderAlive;
    internal bool SenderControlled;
    internal bool Consumed;
    internal bool InSenderSlots;
}

internal enum AmmoPickupRoute
{
    Vanilla,
    ArmoryPickup,
    VanillaShellToReserve,
}
