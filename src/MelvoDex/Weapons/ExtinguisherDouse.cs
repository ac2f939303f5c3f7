using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Server-side "doused" state: a short window during which an enemy or
    // player counts as hit by the Extinguisher stream. Enemies are keyed by
    // networkObjectId, players by clientId.
    internal static class ExtinguisherDouse
    {
        /// <summary>
        /// A mark that comes again inside the window moves the end to now plus three seconds, and
        /// never earlier.
        /// </summary>
        private const float DouseSeconds = 3f;
        private static readonly DouseTable Enemies = new DouseTable();
        private static readonly DouseTable Players = new DouseTable();
        /// <summary>
        /// Converting the method group once means each Prune passes the same delegate instead of
        /// making a new one per call.
        /// </summary>
        private static readonly Func<ulong, bool> EnemyAlive = IsEnemyAlive;

        internal static bool HasEntries
        {
            get { return Enemies.Count > 0 || Players.Count > 0; }
        }

        // Host-only. Extends the douse window on a living, spawned enemy.
        internal static void HostMarkEnemy(EnemyAI enemy)
        {
            // Dead or unspawned enemies, and any call on a non-server peer, leave the table
            // untouched.
            if (enemy == null || enemy.isEnemyDead || !enemy.IsSpawned || !IsServer())
            {
                return;
            }
            Enemies.Mark(enemy.NetworkObjectId, Time.time, DouseSeconds);
            ExtinguisherSlow.EnsureRunner();
        }

        // Host-only. Extends the douse window on a player.
        internal static void HostMarkPlayer(PlayerControllerB player)
        {
            if (player == null || !IsServer())
            {
                return;
            }
            Players.Mark(player.actualClientId, Time.time, DouseSeconds);
            ExtinguisherSlow.EnsureRunner();
        }

        // Host-only. Live windows expire against Time.time; a despawned enemy
        // is no longer doused.
        internal static bool IsEnemyDoused(EnemyAI enemy)
        {
            // The empty-table check comes first, so the common case skips the Unity and network
            // lookups.
            if (Enemies.Count == 0 || enemy == null || !enemy.IsSpawned || !IsServer())
            {
                return false;
            }
            return Enemies.IsDoused(enemy.NetworkObjectId, Time.time);
        }

        internal static bool IsPlayerDoused(PlayerControllerB player)
        {
            if (Players.Count == 0 || player == null || !IsServer())
            {
                return false;
            }
            return Players.IsDoused(player.actualClientId, Time.time);
        }

        // Host-only. Drops expired rows and entries for enemies that died or
        // despawned.
        internal static void Prune()
        {
            if (!HasEntries)
            {
                return;
            }
            float now = Time.time;
            // Enemy rows also go when the id no longer resolves to a living enemy. Player rows
            // pass null and only expire by time.
            Enemies.Prune(now, EnemyAlive);
            Players.Prune(now, null);
        }

        internal static void Clear()
        {
            Enemies.Clear();
            Players.Clear();
        }

        private static bool IsEnemyAlive(ulong networkObjectId)
        {
            return ExtinguisherSlow.IsAlive(
                ExtinguisherSlow.ResolveEnemy(NetworkManager.Singleton, networkObjectId));
        }

        private static bool IsServer()
        {
            NetworkManager net = NetworkManager.Singleton;
            return net != null && net.IsServer;
        }
    }
}
