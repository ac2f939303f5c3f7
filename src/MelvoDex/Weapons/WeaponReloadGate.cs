using System;

namespace MelvoDex.Weapons;

/// <summary>
/// Gates for the weapon reload paths. Every path answers the caller's single
/// <c>canReload</c> predicate, so a session that must not reload is refused consistently.
/// </summary>
internal static class WeaponReloadGate
{
    internal static bool AllowsReloadKey(bool canReload)
        => canReload;

    internal static bool AllowsInteractReload(bool canReload)
        => canReload;

    internal static bool EmptyTriggerStartsReload(bool canReload, bool configEmptyTriggerStartsReload)
        => canReload && configEmptyTriggerStartsReload;

    internal static bool AllowsBeginReload(bool canReload)
        => canReload;

    /// <summary>
    /// A refused reload commits no rounds.
    /// </summary>
    internal static int CommitCount(bool canReload, int count)
        => canReload ? count : 0;

    internal static bool HostAcceptsReloadMessage(bool canReload)
        => canReload;

    /// <summary>
    /// When refused, the incoming value can only lower the magazine. For example, current 2 with
    /// incoming 6 stays 2, and incoming 1 gives 1.
    /// </summary>
    internal static int AcceptIncomingMagazine(bool canReload, int current, int incoming)
        => canReload ? incoming : Math.Min(current, incoming);
}
