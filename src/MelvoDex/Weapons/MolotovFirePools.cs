/*
 * Manages the burning pools left by shattered molotovs. On the host, HostBurst snaps the impact
 * point to the floor, stores a record in HostRegistry, builds the ground-fire visual with its
 * shatter sound, and publishes the pool through MolotovNet. TickServer then prunes expired records
 * and sends burn damage to living players standing inside a pool, gated by MolotovRules, douse
 * state and a per-player tick. Clients receive pools live through OnFirePool or from a join
 * snapshot through OnSnapshotPool. They keep them in ClientRegistry, which filters duplicates
 * before any visual is built, and ClearAll tears all of this down together.
 */
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Shattered-molotov pools: host-side records, burn damage and the ground-fire visuals. The host owns the records and ticks
    /// them; clients hold a mirror registry for pruning and de-duplication.
    /// </summary>
    internal static class MolotovFirePools
    {
        /// <summary>
        /// The impact point is lifted 0.1 along its normal before casting down, so a point lying on
        /// or just inside the floor still hits it; the ray then reaches 3.1 below the lifted point.
        /// </summary>
        private const float SnapLift = 0.1f;
        private const float SnapDistance = 3.1f;
        /// <summary>
        /// Lifetime in seconds of a freshly shattered pool on the host; remote pools use the
        /// remaining time they are sent instead.
        /// </summary>
        private const float PoolDuration = 14f;
        private const float PoolRadius = 3f;
        /// <summary>
        /// Damage per burn tick; how often a tick is allowed is decided by
        /// HostRegistry.TryConsumePlayerTick.
        /// </summary>
        private const int BurnDamage = 8;
        private const float ShatterVolume = 0.9f;
        private const float ShatterMinDistance = 2f;
        private const float ShatterMaxDistance = 35f;
        private const string LogPrefix = "[Molotov] ";

        private static readonly MolotovPoolRegistry HostRegistry = new MolotovPoolRegistry();
        private static readonly MolotovPoolRegistry ClientRegistry = new MolotovPoolRegistry();
        /// <summary>
        /// Built visuals, kept so ClearAll can destroy them; entries that Unity has destroyed
        /// compare as null and are dropped by PruneVisuals.
        /// </summary>
        private static readonly List<FlamethrowerGroundFirePatch> Visuals = new List<FlamethrowerGroundFirePatch>();
        /// <summary>
        /// Reused by ServeSnapshot and cleared after each send, so no list is allocated per joining
        /// client.
        /// </summary>
        private static readonly List<MolotovPoolRecord> SnapshotBuffer = new List<MolotovPoolRecord>();
        /// <summary>
        /// Pool ids whose shatter cue has already played on this client; only ClearAll empties it,
        /// so a pool that arrives again does not replay the sound.
        /// </summary>
        private static readonly HashSet<uint> HeardRemotePools = new HashSet<uint>();
        private static bool _localBurnFailureLogged;

        /// <summary>Host, called once per shatter: registry record, the local pool, then the pool event to the clients.</summary>
        internal static void HostBurst(ulong throwerNetworkObjectId, uint throwId, Vector3 point, Vector3 normal)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // With no NetworkManager at all this still runs; only a connected non-server peer
            // returns early.
            if (manager != null && !manager.IsServer) return;
            // Non-finite coordinates are rejected before the raycast, the registry or the network
            // see them.
            if (!IsFinite(point) || !IsFinite(normal)) return;
            SnapToFloor(ref point, ref normal);

            float now = Time.time;
            // Random.Range with int bounds excludes the maximum, so the seed lies in 1 to
            // int.MaxValue - 1; it later sets the pool's yaw.
            int seed = Random.Range(1, int.MaxValue);
            // The registry assigns the pool id; the record below copies the same values for the
            // visual and the network message.
            uint poolId = HostRegistry.Add(throwerNetworkObjectId, throwId, point.x, point.y, point.z,
                normal.x, normal.y, normal.z, seed, now, PoolDuration);

            MolotovPoolRecord record = new MolotovPoolRecord
            {
                Id = poolId,
                ThrowerNetworkObjectId = throwerNetworkObjectId,
                ThrowId = throwId,
                X = point.x,
                Y = point.y,
                Z = point.z,
                NormalX = normal.x,
                NormalY = normal.y,
                NormalZ = normal.z,
                Seed = seed,
                StartTime = now,
                Duration = PoolDuration
            };

            // The host's own visual plays the shatter; BuildPool's result is ignored here, so a
            // pool whose visual failed still burns through its registry record.
            BuildPool(in record, PoolDuration, playShatter: true);
            MolotovNet.PublishFirePool(in record, PoolDuration);
        }

        internal static void OnFirePool(in MolotovPoolRecord record, float remaining)
        {
            // The in-flight bottle for this throw is burst first, then the pool is added with the
            // shatter cue.
            MolotovProjectile.BurstSynced(record.ThrowerNetworkObjectId, record.ThrowId);
            AddRemotePool(in record, remaining, playShatter: true);
        }

        internal static void OnSnapshotPool(in MolotovPoolRecord record, float remaining)
        {
            // Pools from a join snapshot shattered before this client arrived, so no shatter cue
            // plays.
            AddRemotePool(in record, remaining, playShatter: false);
        }

        /// <summary>Sends the live pools to a joining client. The host keeps its own records untouched.</summary>
        internal static void ServeSnapshot(ulong clientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            float now = Time.time;
            // Expired pools are pruned before the snapshot so none of them are sent.
            HostRegistry.Prune(now);
            HostRegistry.Snapshot(now, SnapshotBuffer);
            MolotovNet.SendSnapshot(clientId, SnapshotBuffer);
            SnapshotBuffer.Clear();
        }

        internal static void TickServer()
        {
            // Cheap exit before NetworkManager or players are looked at.
            if (HostRegistry.Count == 0) return;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && !manager.IsServer) return;
            float now = Time.time;
            HostRegistry.Prune(now);
            // Pruning may have removed the last pool.
            if (HostRegistry.Count == 0) return;

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null) return;

            IReadOnlyList<MolotovPoolRecord> active = HostRegistry.Active;
            for (int i = 0; i < active.Count; i++)
            {
                MolotovPoolRecord record = active[i];
                float age = now - record.StartTime;
                for (int playerIndex = 0; playerIndex < players.Length; playerIndex++)
                {
                    PlayerControllerB player = players[playerIndex];
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                    Vector3 position = player.transform.position;
                    // Offsets are taken from the record's floor-snapped point, not from the visual
                    // origin used by BuildPool.
                    if (!MolotovRules.IsInsidePool(position.x - record.X, position.y - record.Y, position.z - record.Z)) continue;
                    // Whether the player is the thrower and the pool's age decide, through
                    // MolotovRules, whether this player can be burned yet.
                    if (!MolotovRules.IsPlayerDamageable(player.NetworkObjectId == record.ThrowerNetworkObjectId, age)) continue;
                    if (ExtinguisherDouse.IsPlayerDoused(player)) continue;
                    // The tick gate is keyed by player id and time only, not by pool.
                    if (!HostRegistry.TryConsumePlayerTick(player.NetworkObjectId, now)) continue;
                    // A failing send is caught, so the remaining players and pools are still
                    // processed; the warning appears once.
                    try
                    {
                        MolotovNet.SendBurn(player, BurnDamage);
                    }
                    catch (System.Exception error)
                    {
                        if (!_localBurnFailureLogged)
                        {
                            _localBurnFailureLogged = true;
                            Plugin.Log?.LogWarning(LogPrefix + "pool burn threw (logged once): " + error);
                        }
                    }
                }
            }
        }

        /// <summary>Puts every pool out immediately: records, visuals and in-flight bottles are dropped.</summary>
        internal static void ClearAll(string reason)
        {
            // Counted before the registries are cleared, for the log line.
            int registered = HostRegistry.Count + ClientRegistry.Count;
            int destroyed = 0;
            // Destroyed visuals compare as null and are skipped, so only live ones are counted.
            for (int i = Visuals.Count - 1; i >= 0; i--)
            {
                FlamethrowerGroundFirePatch visual = Visuals[i];
                if (visual == null) continue;
                destroyed++;
                visual.DestroySilently();
            }
            Visuals.Clear();
            HeardRemotePools.Clear();
            HostRegistry.Clear();
            ClientRegistry.Clear();
            SnapshotBuffer.Clear();
            MolotovProjectile.DestroyAllActive();
            // Burn cues of cleared pools must not keep sounding.
            PlayerBurnAudio.StopAll();
            if (registered > 0 || destroyed > 0)
            {
                Plugin.Log?.LogInfo(LogPrefix + "cleared " + registered + " pool(s), " + destroyed + " visual(s) (" + reason + ").");
            }
        }

        private static void AddRemotePool(in MolotovPoolRecord record, float remaining, bool playShatter)
        {
            float now = Time.time;
            // After pruning, an unchanged count below means AddWithId did not add the record, as
            // with a duplicate, and nothing more is done.
            ClientRegistry.Prune(now);
            int before = ClientRegistry.Count;
            ClientRegistry.AddWithId(in record);
            if (ClientRegistry.Count == before) return;

            // Play the shatter cue for a pool heard once; visuals are built for every first-seen pool.
            bool heard = HeardRemotePools.Add(record.Id);
            // If no visual could be built, the record is removed so a later copy of the same pool
            // can try again.
            if (!BuildPool(in record, remaining, playShatter && heard))
            {
                ClientRegistry.Remove(record.Id);
            }
        }

        private static bool BuildPool(in MolotovPoolRecord record, float remaining, bool playShatter)
        {
            (float originX, float originY, float originZ) = MolotovRules.PoolVisualOrigin(in record);
            Vector3 point = new Vector3(originX, originY, originZ);

            if (playShatter)
            {
                PlayShatter(point);
            }

            GameNetcodeStuff.PlayerControllerB thrower = FindPlayer(record.ThrowerNetworkObjectId);
            FlamethrowerGroundFirePatch patch = FlamethrowerGroundFire.SpawnStandalone(point, PoolRadius, remaining, thrower);
            // A null patch makes the caller drop its client record; the host ignores the result.
            if (patch == null) return false;

            // Yaw from the record's seed, so every lane turns the pool the same way.
            patch.transform.rotation = Quaternion.Euler(0f, (record.Seed & int.MaxValue) % 360, 0f);
            PruneVisuals();
            Visuals.Add(patch);
            return true;
        }

        /// <summary>Lifts the impact point along its normal and raycasts down to the floor. No hit leaves the point as it is.</summary>
        private static void SnapToFloor(ref Vector3 point, ref Vector3 normal)
        {
            // A normal with almost zero length falls back to world up for the lift.
            Vector3 lift = normal.sqrMagnitude > 0.0001f ? normal.normalized * SnapLift : Vector3.up * SnapLift;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : unchecked((int)0xFFFFFFFB);
            // Trigger colliders are ignored, so only solid geometry can become the floor.
            if (!Physics.Raycast(point + lift, Vector3.down, out RaycastHit hit, SnapDistance,
                mask, QueryTriggerInteraction.Ignore))
            {
                return;
            }
            point = hit.point;
            normal = hit.normal;
        }

        private static void PlayShatter(Vector3 position)
        {
            AudioClip clip = MolotovContentAssets.LoadShatterSound();
            if (clip == null) return;

            // A temporary object at the pool origin carries the one-shot sound and is destroyed
            // 0.25 s after the clip's length.
            GameObject source = new GameObject("ZENRIRIX_MolotovShatter");
            source.transform.position = position;
            AudioSource audio = source.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = false;
            // Fully 3D with no doppler; volume falls off linearly between 2 and 35 units.
            audio.spatialBlend = 1f;
            audio.dopplerLevel = 0f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = ShatterMinDistance;
            audio.maxDistance = ShatterMaxDistance;
            WeaponSoundRegistry.ApplyFoleyBusGroup(audio);
            audio.PlayOneShot(clip, ShatterVolume);
            UnityEngine.Object.Destroy(source, clip.length + 0.25f);
        }

        private static void PruneVisuals()
        {
            for (int i = Visuals.Count - 1; i >= 0; i--)
            {
                if (Visuals[i] == null) Visuals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Linear search over all player scripts; returns null when no player has that network
        /// object id.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB FindPlayer(ulong networkObjectId)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null) return null;
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null && players[i].NetworkObjectId == networkObjectId) return players[i];
            }
            return null;
        }

        private static bool IsFinite(Vector3 value)
        {
            // A vector is finite only when all three components are.
            return RocketRules.IsFinite(value.x) && RocketRules.IsFinite(value.y) && RocketRules.IsFinite(value.z);
        }
    }
}
