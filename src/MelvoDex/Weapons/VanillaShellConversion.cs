using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Converts vanilla shotgun shells in the local player's inventory into reserve ammo
/// while the shared shell pool is on.
/// </summary>
internal static class VanillaShellConversion
{
    /// <summary>How often the inventory is checked, in seconds.</summary>
    private const float IntervalSeconds = 0.5f;

    /// <summary>The index that stands for the player's item-only slot.</summary>
    private const int ItemOnlySlotIndex = 50;

    private static bool _failureLogged;

    /// <summary>
    /// Network ids of shells this client has claimed for conversion.
    /// </summary>
    private static readonly ConvertedShellLedger Ledger = new ConvertedShellLedger();

    /// <summary>
    /// Negative infinity lets the first call run.
    /// </summary>
    private static float _nextTickAt = float.NegativeInfinity;

    /// <summary>
    /// Converts at most one vanilla shell of the local owner's inventory into reserve,
    /// once per interval. A failure is logged once and otherwise ignored.
    /// </summary>
    internal static void Tick(PlayerControllerB local)
    {
        float now = Time.unscaledTime;
        if (now < _nextTickAt)
        {
            return;
        }
        // The cursor moves before any check, so an early return or a failure still waits a full
        // interval.
        _nextTickAt = now + IntervalSeconds;
        try
        {
            if (!VanillaShotgunShells.SharedPool)
            {
                return;
            }
            if (local == null || !local.IsOwner)
            {
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || network.ShutdownInProgress)
            {
                return;
            }
            int room = AmmoReserve.RoomFor(WeaponAmmoType.ShotgunShells);
            bool stockReloadInProgress = local.currentlyHeldObjectServer is ShotgunItem held && held.isReloading;
            bool playerBusy = local.isGrabbingObjectAnimation || local.inSpecialInteractAnimation
                || local.activatingItem || local.throwingObject
                || local.isPlayerDead || !local.isPlayerControlled;
            GrabbableObject[] slots = local.ItemSlots;
            if (slots != null)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    // Stops at the first attempt, so at most one shell is converted per tick.
                    if (TryConvert(local, i, slots[i], room, stockReloadInProgress, playerBusy))
                    {
                        return;
                    }
                }
            }
            // The item-only slot.
            TryConvert(local, ItemOnlySlotIndex, local.ItemOnlySlot, room, stockReloadInProgress, playerBusy);
        }
        catch (System.Exception failure)
        {
            // Logged once per process; Reset does not clear this flag.
            if (!_failureLogged)
            {
                _failureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXAmmo] Held vanilla shell conversion failed safely: {failure}");
            }
        }
    }

    /// <summary>
    /// Clears the ledger and the tick cursor.
    /// </summary>
    internal static void Reset()
    {
        Ledger.Clear();
        _nextTickAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Converts the shell in one slot; true when a conversion was attempted.
    /// </summary>
    private static bool TryConvert(
        PlayerControllerB local,
        int slot,
        GrabbableObject item,
        int room,
        bool stockReloadInProgress,
        bool playerBusy)
    {
        if (item == null || !VanillaShotgunShells.IsMatchingShell(item))
        {
            return false;
        }
        NetworkObject network = item.NetworkObject;
        if (network == null || !network.IsSpawned)
        {
            return false;
        }
        // While the player holds something, the current slot and the item-only slot are left alone.
        if (local.isHoldingObject)
        {
            // The slot in hand and the item-only slot are skipped while the player holds
            // something.
            if (slot == local.currentItemSlot || slot == ItemOnlySlotIndex)
            {
                return false;
            }
        }
        ulong identity = network.NetworkObjectId;
        bool convert = VanillaShellRules.ShouldConvertHeldShell(
            Ledger.Contains(identity), room, stockReloadInProgress, playerBusy);
        // The shell is claimed before it is destroyed, so a later tick cannot convert the same
        // network id twice.
        if (!convert || !Ledger.TryClaim(identity))
        {
            return false;
        }
        local.DestroyItemInSlotAndSync(slot);
        // The slot is read back to see whether the destroy happened. If the item is still there
        // the claim is kept and nothing is banked.
        if (SlotItem(local, slot) != null)
        {
            BetterArmory.Plugin.Log?.LogWarning(
                $"[ZENRIRIXAmmo] The vanilla shotgun shell in slot {slot} was not destroyed; nothing banked.");
            return true;
        }
        // After a successful destroy the claim is released, the icon hidden and one shell banked,
        // in that order.
        Ledger.Release(identity);
        ClearSlotIcon(slot);
        BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXAmmo] Converted the vanilla shotgun shell in slot {slot} into reserve.");
        AmmoPickupNet.BankVanillaShell();
        return true;
    }

    /// <summary>
    /// Hides the slot's inventory icon at once.
    /// </summary>
    internal static void ClearSlotIcon(int slot)
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }
        if (slot == ItemOnlySlotIndex)
        {
            if (hud.itemOnlySlotIcon != null)
            {
                hud.itemOnlySlotIcon.enabled = false;
            }
        }
        else if (hud.itemSlotIcons != null && slot < hud.itemSlotIcons.Length
                 && hud.itemSlotIcons[slot] != null)
        {
            hud.itemSlotIcons[slot].enabled = false;
        }
    }

    /// <summary>
    /// The item the conversion just tried to destroy, if anything.
    /// </summary>
    private static GrabbableObject SlotItem(PlayerControllerB local, int slot)
    {
        // The index comes from the loop over ItemSlots, so it is in range.
        return slot == ItemOnlySlotIndex ? local.ItemOnlySlot : local.ItemSlots[slot];
    }

}
