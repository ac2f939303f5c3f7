using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons;

// Pure rules for stock shotgun shells: where a picked-up shell goes, when the host accepts a pickup target,
// how a reload is decided, when a held shell converts to reserve ammo and when the stock shotgun HUD shows.
internal static class VanillaShellRules
{
    // vanilla shotgun shells are GunAmmo items with ammoType 1410 (the gun holds 2)
    internal const int VanillaShotgunAmmoId = 1410;
    internal const int VanillaShotgunCapacity = 2;
    // config id of the stock shotgun shell
    internal const string VanillaShellConfigId = "vanilla_shotgun_shell";

    // the reserve's synthetic slot index
    internal const int ReserveShellSlot = -2;

    // how many rounds one converted stock shell holds
    internal const int MinRoundsPerShell = 1;
    internal const int MaxRoundsPerShell = 10;
    internal const int DefaultRoundsPerShell = 1;

    internal static bool SharedPoolEnabled(bool sharesReserve, bool shellsBecomeReserve)
        => sharesReserve && shellsBecomeReserve;

    /// <summary>
    /// Out-of-range config is pulled into 1..10: 0 becomes 1 and 25 becomes 10.
    /// </summary>
    internal static int ClampRoundsPerShell(int configured)
        => Math.Max(MinRoundsPerShell, Math.Min(MaxRoundsPerShell, configured));

    internal static AmmoPickupRoute RoutePickup(bool hasArmoryMarker, bool isMatchingVanillaShell,
        bool sharedPool)
    {
        // The marker is checked first, so an armory item never takes a stock shell route even when
        // its ammo id matches.
        if (hasArmoryMarker) return AmmoPickupRoute.ArmoryPickup;
        if (!isMatchingVanillaShell || !sharedPool) return AmmoPickupRoute.Vanilla;
        return AmmoPickupRoute.VanillaShellToReserve;
    }

    // the host accepts armory pickups and matching stock shells
    internal static bool HostAcceptsTarget(bool hasArmoryMarker, bool isMatchingVanillaShell)
        => hasArmoryMarker || isMatchingVanillaShell;

    // only the owner loads from the reserve; other clients skip
    internal static VanillaShellReload DecideReload(bool sharedPool, bool ammoMatches, bool isOwner,
        int shellsLoaded, int reserve)
    {
        if (!sharedPool || !ammoMatches) return VanillaShellReload.RunVanilla;
        if (!isOwner) return VanillaShellReload.RemoteSkip;
        // LoadFromReserve needs fewer than 2 loaded shells and a non-empty reserve. A full gun or
        // an empty reserve is Dry.
        return shellsLoaded < VanillaShotgunCapacity && reserve > 0 ? VanillaShellReload.LoadFromReserve : VanillaShellReload.Dry;
    }

    // Where a ground shell that just touched the player ends up: the shared reserve, or the inventory.
    internal static bool ShouldConvertHeldShell(bool alreadyConverted, int reserveRoom,
        bool stockReloadInProgress, bool playerBusy)
        => !alreadyConverted && reserveRoom > 0 && !stockReloadInProgress && !playerBusy;

    // the stock shotgun HUD shows for an unmarked stock gun whose ammo joins the shared pool
    internal static bool StockShotgunHudVisible(bool sharedPool, bool armoryMarked, bool ammoMatches)
        => (sharedPool && !armoryMarked) && ammoMatches;
}

// Host-side set of the network object ids of stock shells already converted to reserve ammo, so each
// converts at most once.
internal sealed class ConvertedShellLedger
{
    readonly HashSet<ulong> _converted = new();

    /// <summary>
    /// False when the id was already claimed, so the same shell can't convert twice. Release makes
    /// it claimable again.
    /// </summary>
    internal bool TryClaim(ulong networkObjectId) => _converted.Add(networkObjectId);

    internal bool Contains(ulong id) => _converted.Contains(id);

    internal void Release(ulong id) => _converted.Remove(id);

    internal void Clear() => _converted.Clear();
}
