/*
 * Repairs the recorded holder and network ownership of a selected armory weapon when they disagree
 * with the player who is actually holding it. Reconcile passes through a chain of guards:
 * networking must be active, the player alive and controlled, the selected item the one held, and
 * the item spawned. Only then does it set playerHeldBy and, on the server, transfer ownership,
 * unless OwnerStillCarries finds the weapon in the current owner's slots. Three timestamps
 * throttle the repair, rejection and failure messages, and Reset clears them so the next message
 * of each kind is written immediately.
 */
using System;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;

namespace MelvoDex.Weapons;

internal static class WeaponHolderReconciliation
{
    /// <summary>
    /// SelectedItem reads this slot number as the ItemOnlySlot instead of an index into ItemSlots.
    /// </summary>
    private const int ItemOnlySlotIndex = 50;

    /// <summary>
    /// Each field holds the next unscaled time at which a message of its kind may be written.
    /// </summary>
    private static float _nextRepairLog;
    private static float _nextRejectionLog;
    private static float _nextFailureLog;

    /// <summary>
    /// Returns null for a null player or an out-of-range slot. For example, slot 50 gives
    /// ItemOnlySlot, slot 2 with four slots gives ItemSlots[2], and slot -1 gives null.
    /// </summary>
    internal static GrabbableObject SelectedItem(PlayerControllerB player)
    {
        if (player == null)
        {
            return null;
        }
        var slot = player.currentItemSlot;
        if (slot == ItemOnlySlotIndex)
        {
            return player.ItemOnlySlot;
        }
        if (player.ItemSlots == null || slot < 0 || slot >= player.ItemSlots.Length)
        {
            return null;
        }
        return player.ItemSlots[slot];
    }

    /// <summary>
    /// True for items deriving from CyviMexBase or carrying a CyviMexItem component.
    /// </summary>
    internal static bool IsArmoryWeapon(GrabbableObject item)
    {
        return item != null &&
            (item is CyviMexBase || item.GetComponent<CyviMexItem>() != null);
    }

    internal static void Reconcile(PlayerControllerB player, bool equipping = false)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening ||
            player == null || !player.IsSpawned || player.isPlayerDead || !player.isPlayerControlled ||
            !player.isHoldingObject)
        {
            return;
        }
        var item = SelectedItem(player);
        // When equipping is true the isHeld and isPocketed checks are skipped. Otherwise an unheld
        // or pocketed item is left untouched.
        if (item == null || player.currentlyHeldObjectServer != item || !item.IsSpawned ||
            (!equipping && (!item.isHeld || item.isPocketed)))
        {
            return;
        }
        var networkObject = item.NetworkObject;
        if (networkObject == null)
        {
            return;
        }
        var clientId = player.actualClientId;
        var holderChanged = item.playerHeldBy != player;
        var ownerChanged = networkObject.OwnerClientId != clientId;
        if (!holderChanged && !ownerChanged)
        {
            return;
        }
        // Only armory weapons are repaired, so any other mismatch is left as it is.
        if (!IsArmoryWeapon(item))
        {
            return;
        }

        // An ownership change goes ahead only on the server, only when the new client is
        // connected, and only when the old owner no longer carries the item. If any of these
        // fails, the holder is not updated either.
        if (ownerChanged &&
            (!manager.IsServer || !manager.ConnectedClients.ContainsKey(clientId) ||
             OwnerStillCarries(item, networkObject.OwnerClientId)))
        {
            return;
        }

        var previousHolder = item.playerHeldBy;
        var previousOwner = networkObject.OwnerClientId;
        if (ownerChanged)
        {
            // Reached only on the server because of the guard above, and Netcode allows ownership
            // changes only from the server.
            networkObject.ChangeOwnership(clientId);
        }
        // A client can reach this point when only the holder differs, so a holder-only repair also
        // happens locally.
        item.playerHeldBy = player;
        // At most one repair message every two seconds. Repairs made while the message is
        // suppressed still take effect.
        if (UnityEngine.Time.unscaledTime >= _nextRepairLog)
        {
            _nextRepairLog = UnityEngine.Time.unscaledTime + 2f;
            Plugin.Log?.LogMessage(
                "[ArmoryOwnership] repaired " +
                (manager.IsServer ? "server" : "client") + " " +
                $"weapon={item.NetworkObjectId} holder={ClientId(previousHolder)}->{clientId} " +
                $"owner={previousOwner}->{networkObject.OwnerClientId} " +
                $"slot={player.currentItemSlot} " +
                $"source={(equipping ? "equip" : "update")}");
        }
    }

    /// <summary>
    /// Returns true, which blocks a transfer, when the player list is unavailable. Players with a
    /// matching id who are dead or not controlled are ignored, and the item is looked for in
    /// ItemOnlySlot and in every ItemSlots entry.
    /// </summary>
    private static bool OwnerStillCarries(GrabbableObject item, ulong ownerId)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return true;
        }
        foreach (var owner in players)
        {
            if (owner == null || owner.actualClientId != ownerId ||
                owner.isPlayerDead || !owner.isPlayerControlled)
            {
                continue;
            }
            if (owner.ItemOnlySlot == item)
            {
                return true;
            }
            if (owner.ItemSlots != null)
            {
                foreach (var candidate in owner.ItemSlots)
                {
                    if (candidate == item)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Clears the holder only for armory weapons that are neither held nor pocketed.
    /// </summary>
    internal static void ClearDroppedHolder(GrabbableObject item)
    {
        if (IsArmoryWeapon(item) && !item.isHeld && !item.isPocketed)
        {
            item.playerHeldBy = null;
        }
    }

    /// <summary>
    /// Writes at most one rejection message every two seconds. Every item-dependent field falls
    /// back to "none", False or blank when the item or holder is null.
    /// </summary>
    internal static void LogRejectedUse(GrabbableObject item, ulong senderId, string reason)
    {
        if (UnityEngine.Time.unscaledTime < _nextRejectionLog)
        {
            return;
        }
        _nextRejectionLog = UnityEngine.Time.unscaledTime + 2f;
        var holder = item != null ? item.playerHeldBy : null;
        Plugin.Log?.LogMessage(
            $"[ArmoryOwnership] rejected fire reason={reason} sender={senderId} " +
            $"weapon={(item != null && item.IsSpawned ? item.NetworkObjectId.ToString() : "none")} " +
            $"owner={(item != null && item.NetworkObject != null ? item.NetworkObject.OwnerClientId.ToString() : "none")} " +
            $"holder={ClientId(holder)} " +
            $"slot={(holder != null ? holder.playerClientId.ToString() : "none")} " +
            $"held={item?.isHeld} pocketed={item?.isPocketed} dead={holder?.isPlayerDead} " +
            $"selected={holder != null && SelectedItem(holder) == item} " +
            $"current={holder != null && holder.currentlyHeldObjectServer == item}");
    }

    private static string ClientId(PlayerControllerB player)
    {
        return player != null ? player.actualClientId.ToString() : "none";
    }

    /// <summary>
    /// Failures are throttled to one warning every five seconds, and only the exception message is
    /// logged.
    /// </summary>
    internal static void LogRepairFailure(Exception exception)
    {
        if (UnityEngine.Time.unscaledTime < _nextFailureLog)
        {
            return;
        }
        _nextFailureLog = UnityEngine.Time.unscaledTime + 5f;
        Plugin.Log?.LogWarning($"[ArmoryOwnership] holder repair failed: {exception.Message}");
    }

    /// <summary>
    /// Setting the times to zero lets the next message of each kind pass the throttle.
    /// </summary>
    internal static void Reset()
    {
        _nextRepairLog = 0f;
        _nextRejectionLog = 0f;
        _nextFailureLog = 0f;
    }
}
