/*
 * Decides whether something other than this mod's weapon animations owns a player's body, and
 * makes those animations yield to it. Owners come from two sources: explicit claims, kept per
 * player in the static Claims map as an ordered list keyed by owner id, and game state flags for
 * vehicle, enemy, ladder, special-interact and emote animations. Claim registers an owner and
 * immediately stops first- and third-person weapon animation through YieldNow. Release drops that
 * owner's entry, while ClearAll and RemovePlayer drop whole sets at round reset or disconnect. The
 * remaining methods write tagged log lines under one prefix.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class ForeignBodyOwnership
{
    const string LogPrefix = "[BA.BodyOwner]";
    internal const float ForeignOwnerSettleSeconds = 0.4f;
    internal const string KindFirstPerson = "fp";
    internal const string KindThirdPerson = "tp";
    internal const string ReasonVehicle = "vehicle";
    internal const string ReasonEnemy = "enemy";
    internal const string ReasonLadder = "ladder";
    internal const string ReasonSpecialInteract = "special-interact";
    internal const string ReasonEmote = "emote";

    /// <summary>
    /// One owner's hold on a player; Reason is the text TryGetOwner reports and YieldNow passes to
    /// the animation stop calls.
    /// </summary>
    sealed class ClaimEntry
    {
        public string OwnerId;
        public string Reason;
    }

    static readonly Dictionary<PlayerControllerB, List<ClaimEntry>> Claims = new();
    /// <summary>
    /// Reused buffer for keys to remove, because Claims cannot be modified while its keys are being
    /// enumerated.
    /// </summary>
    static readonly List<PlayerControllerB> PruneScratch = new();

    /// <summary>
    /// Explicit claims win over game flags, and among claims the earliest one still present (index
    /// 0) supplies the reason. Flags are checked in a fixed order (vehicle, enemy, ladder, special
    /// interact, emote), so the first match names the reason.
    /// </summary>
    internal static bool TryGetOwner(PlayerControllerB player, out string reason)
    {
        reason = null;
        if (player == null)
        {
            return false;
        }

        if (Claims.Count > 0 && Claims.TryGetValue(player, out List<ClaimEntry> stack) && stack.Count > 0)
        {
            reason = stack[0].Reason;
            return true;
        }

        if (player.inVehicleAnimation)
        {
            reason = ReasonVehicle;
            return true;
        }

        EnemyAI enemy = player.inAnimationWithEnemy;
        // Only a living enemy counts, and a MouthDogAI never does.
        if (enemy != null && !enemy.isEnemyDead && enemy is not MouthDogAI)
        {
            reason = ReasonEnemy;
            return true;
        }

        if (player.isClimbingLadder)
        {
            reason = ReasonLadder;
            return true;
        }

        if (player.inSpecialInteractAnimation)
        {
            reason = ReasonSpecialInteract;
            return true;
        }

        if (player.performingEmote)
        {
            reason = ReasonEmote;
            return true;
        }

        return false;
    }

    internal static void Claim(PlayerControllerB player, string ownerId)
    {
        if (player == null || string.IsNullOrEmpty(ownerId))
        {
            return;
        }

        // Owner ids are unique per player under ordinal comparison. Claiming again adds nothing,
        // but the yield still runs again.
        ClaimEntry existing = FindClaim(player, ownerId);
        if (existing == null)
        {
            // Pruning runs before a new entry is added, so destroyed players do not pile up in the
            // map.
            PruneDestroyedPlayers();
            if (!Claims.TryGetValue(player, out List<ClaimEntry> stack))
            {
                stack = new List<ClaimEntry>(1);
                Claims[player] = stack;
            }

            existing = new ClaimEntry { OwnerId = ownerId, Reason = "claim:" + ownerId };
            stack.Add(existing);
            Plugin.Log?.LogInfo(LogPrefix + " claim owner=" + ownerId + " player=" + Label(player));
        }

        YieldNow(player, existing.Reason, "claim");
    }

    internal static void Release(PlayerControllerB player, string ownerId)
    {
        if (player == null || string.IsNullOrEmpty(ownerId))
        {
            return;
        }

        if (!Claims.TryGetValue(player, out List<ClaimEntry> stack))
        {
            return;
        }

        // Only the first entry with a matching owner id is removed. An unknown owner changes
        // nothing except the prune that follows.
        for (int index = 0; index < stack.Count; index++)
        {
            if (!string.Equals(stack[index].OwnerId, ownerId, StringComparison.Ordinal))
            {
                continue;
            }

            stack.RemoveAt(index);
            if (stack.Count == 0)
            {
                // A key is kept only while it has claims, so ClearAll's player count and the Count
                // > 0 shortcut in TryGetOwner reflect live claims.
                Claims.Remove(player);
            }

            Plugin.Log?.LogInfo(LogPrefix + " release owner=" + ownerId + " player=" + Label(player));
            break;
        }

        PruneDestroyedPlayers();
    }

    internal static void ClearAll()
    {
        if (Claims.Count == 0)
        {
            return;
        }

        Plugin.Log?.LogInfo($"{LogPrefix} drop players={Claims.Count} cause=round-reset");
        Claims.Clear();
    }

    internal static void RemovePlayer(PlayerControllerB player)
    {
        if (player == null || !Claims.TryGetValue(player, out List<ClaimEntry> stack))
        {
            return;
        }

        Plugin.Log?.LogInfo($"{LogPrefix} drop claims={stack.Count} cause=disconnect player={Label(player)}");
        Claims.Remove(player);
    }

    /// <summary>
    /// Asks both animation systems to stop for the given reason and logs one yield line for each
    /// system that reports it stopped; source records what triggered the yield.
    /// </summary>
    internal static void YieldNow(PlayerControllerB player, string reason, string source)
    {
        if (player == null)
        {
            return;
        }

        if (WeaponFirstPersonAnimation.StopForForeignOwner(player, reason))
        {
            LogYield(KindFirstPerson, reason, source, player);
        }

        if (WeaponThirdPersonAnimation.StopForForeignOwner(player, reason))
        {
            LogYield(KindThirdPerson, reason, source, player);
        }
    }

    internal static void LogYield(string kind, string reason, string source, PlayerControllerB player)
    {
        Plugin.Log?.LogInfo(LogPrefix + " yield kind=" + kind + " reason=" + reason + " source=" + source + " player=" + Label(player));
    }

    internal static void LogReacquire(string kind, string after, PlayerControllerB player)
    {
        Plugin.Log?.LogInfo(LogPrefix + " reacquire kind=" + kind + " after=" + after + " player=" + Label(player));
    }

    /// <summary>
    /// For an enemy hold with an enemy still set, the line adds the enemy type and its dead flag so
    /// a long hold can be traced; seconds is printed rounded to a whole number.
    /// </summary>
    internal static void LogYieldHeld(string reason, float seconds, PlayerControllerB player)
    {
        EnemyAI enemy = player != null ? player.inAnimationWithEnemy : null;
        if (string.Equals(reason, ReasonEnemy, StringComparison.Ordinal) && enemy != null)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} yield held reason={reason} seconds={seconds:F0} player={Label(player)} " +
                $"enemy={enemy.GetType().Name} enemyDead={enemy.isEnemyDead}");
            return;
        }

        Plugin.Log?.LogWarning($"{LogPrefix} yield held reason={reason} seconds={seconds:F0} player={Label(player)}");
    }

    internal static void LogStaleEnemyFlagCleared(string enemy, PlayerControllerB player)
    {
        Plugin.Log?.LogInfo(LogPrefix + " cleared stale enemy animation flag enemy=" + enemy + " player=" + Label(player));
    }

    static ClaimEntry FindClaim(PlayerControllerB player, string ownerId)
    {
        if (!Claims.TryGetValue(player, out List<ClaimEntry> stack))
        {
            return null;
        }

        for (int index = 0; index < stack.Count; index++)
        {
            if (string.Equals(stack[index].OwnerId, ownerId, StringComparison.Ordinal))
            {
                return stack[index];
            }
        }

        return null;
    }

    /// <summary>
    /// A destroyed Unity player compares equal to null through Unity's operator, so such keys are
    /// collected first and removed after the enumeration ends.
    /// </summary>
    static void PruneDestroyedPlayers()
    {
        if (Claims.Count == 0)
        {
            return;
        }

        foreach (PlayerControllerB candidate in Claims.Keys)
        {
            if (candidate == null)
            {
                PruneScratch.Add(candidate);
            }
        }

        for (int index = 0; index < PruneScratch.Count; index++)
        {
            Claims.Remove(PruneScratch[index]);
        }

        PruneScratch.Clear();
    }

    static string Label(PlayerControllerB player)
    {
        return player != null ? player.playerUsername + "#" + player.playerClientId : "<none>";
    }
}
