/*
 * Carries rocket launches and detonations from the server to peers as two named messages with
 * fixed binary layouts. Each publisher writes the fields in one order and its handler must read
 * them in exactly that order. Handlers read the whole payload, drop anything not sent by the
 * server, check floats for finiteness and pass the values to RocketProjectile. A detonation is
 * applied on the server before it is broadcast, so the server ignores its own copy. Handler
 * registration is guarded by a NamedMessageLatch, and Reset disarms it so registration can run
 * again.
 */
using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Server-authored rocket delivery over named messages.
    internal static class RocketNet
    {
        /// <summary>
        /// Peers match handlers by these exact strings, so renaming one breaks the exchange with
        /// peers still using the old name.
        /// </summary>
        private const string LaunchMessage = "Y4NGZ_Rocket_Launch_v1";
        private const string DetonateMessage = "Y4NGZ_Rocket_Detonate_v1";

        // u64 weapon id + u32 shot id + u32 rocket id + nine floats
        // + u64 shooter client id.
        private const int LaunchPayloadBytes = 60;

        // u64 weapon id + u32 rocket id + six floats + byte + two u64 ids
        // + two floats + two ints + byte.
        private const int DetonatePayloadBytes = 70;

        /// <summary>
        /// Records whether handlers are registered for the current messaging manager, and
        /// _nextSenderRejectionLog throttles logs about rejected senders.
        /// </summary>
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();
        private static float _nextSenderRejectionLog;

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            // The current manager could not be captured; do not latch, so the
            // next attempt retries.
            if (messaging == null || !Latch.TryArm(
                    messaging, NetworkManager.Singleton?.ShutdownInProgress ?? true))
                return;
            try
            {
                messaging.RegisterNamedMessageHandler(LaunchMessage, OnLaunchMessage);
                messaging.RegisterNamedMessageHandler(DetonateMessage, OnDetonateMessage);
                BetterArmory.Plugin.Log?.LogInfo(
                    "[Y4NGZRocket] Rocket named-message handlers registered.");
            }
            catch (System.Exception ex)
            {
                // Disarming after a partial failure, for example the second registration throwing,
                // lets both registrations be retried.
                Latch.Disarm();
                BetterArmory.Plugin.Log?.LogWarning(
                    "[Y4NGZRocket] Rocket message handler registration failed: " +
                    ex.Message);
            }
        }

        // Allows the handlers to be registered again.
        internal static void Reset() { Latch.Disarm(); }

        internal static void PublishLaunch(ulong weaponNetworkObjectId,
                                           uint shotId, uint rocketId,
                                           Vector3 spawn, Vector3 direction,
                                           float speed, float gravity,
                                           float maxFlight, ulong shooterClientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null
                ? manager.CustomMessagingManager : null;
            // The null check on messaging also covers a null manager, so IsServer is only read on
            // a real manager. Clients and offline sessions return without sending.
            if (messaging == null || !manager.IsServer) return;

            // The 60-byte capacity is 8 + 4 + 4 + 9×4 + 8. Adding a field without raising the
            // constant makes a write throw, which the catch logs as a failed publish.
            using (FastBufferWriter writer = new FastBufferWriter(
                       LaunchPayloadBytes, Unity.Collections.Allocator.Temp))
            {
                try
                {
                    // This write order is the wire layout and must match the read order in
                    // OnLaunchMessage.
                    writer.WriteValueSafe(weaponNetworkObjectId);
                    writer.WriteValueSafe(shotId);
                    writer.WriteValueSafe(rocketId);
                    writer.WriteValueSafe(spawn.x);
                    writer.WriteValueSafe(spawn.y);
                    writer.WriteValueSafe(spawn.z);
                    writer.WriteValueSafe(direction.x);
                    writer.WriteValueSafe(direction.y);
                    writer.WriteValueSafe(direction.z);
                    writer.WriteValueSafe(speed);
                    writer.WriteValueSafe(gravity);
                    writer.WriteValueSafe(maxFlight);
                    writer.WriteValueSafe(shooterClientId);
                    messaging.SendNamedMessageToAll(
                        LaunchMessage, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(
                        "[Y4NGZRocket] Launch publish failed: " + ex.Message);
                }
            }
        }

        // Launch receiver accepts only server-sent messages and validates
        // finite values and a non-zero direction.
        private static void OnLaunchMessage(ulong senderClientId,
                                            FastBufferReader reader)
        {
            try
            {
                // A truncated payload throws on one of these reads and is logged by the catch as
                // malformed.
                reader.ReadValueSafe(out ulong weaponId);
                reader.ReadValueSafe(out uint shotId);
                reader.ReadValueSafe(out uint rocketId);
                reader.ReadValueSafe(out float sx);
                reader.ReadValueSafe(out float sy);
                reader.ReadValueSafe(out float sz);
                reader.ReadValueSafe(out float dx);
                reader.ReadValueSafe(out float dy);
                reader.ReadValueSafe(out float dz);
                reader.ReadValueSafe(out float speed);
                reader.ReadValueSafe(out float gravity);
                reader.ReadValueSafe(out float maxFlight);
                reader.ReadValueSafe(out ulong shooterClientId);
                if (RejectsSender(senderClientId, "launch")) return;

                Vector3 direction = new Vector3(dx, dy, dz);
                // Direction is rejected when its length is under 0.001; for example, (0.0005, 0,
                // 0) has a squared length of 2.5e-7. Speed, gravity and maxFlight are only checked
                // for finiteness, not for sign or range.
                if (!AllFinite(sx, sy, sz, dx, dy, dz) ||
                    !AllFinite(speed, gravity, maxFlight) ||
                    direction.sqrMagnitude < 1e-6f) return;

                // Normalising here means the length of the sent direction has no effect on flight.
                RocketProjectile.OnLaunchReceived(weaponId, shotId, rocketId,
                    new Vector3(sx, sy, sz), direction.normalized,
                    speed, gravity, maxFlight, shooterClientId);
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[Y4NGZRocket] Malformed launch message from {senderClientId}: " +
                    ex.Message);
            }
        }

        // Server applies the detonation locally and publishes it once;
        // clients only apply received detonations.
        internal static void PublishDetonation(ulong weaponNetworkObjectId,
                                               uint rocketId,
                                               Vector3 position, Vector3 direction,
                                               bool hasDirectHitEnemy,
                                               ulong enemyNetworkObjectId,
                                               ulong shooterClientId,
                                               float killRange, float damageRange,
                                               int playerDamage,
                                               int directHitDamage,
                                               bool selfDamage)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // With no NetworkManager at all, the detonation is still applied locally, and the null
            // messaging check below then skips the broadcast.
            if (manager != null && !manager.IsServer)
            {
                // Defensive: clients never originate detonation.
                return;
            }

            // The server applies the detonation first, so it happens even if the broadcast fails.
            RocketProjectile.ApplyDetonation(weaponNetworkObjectId, rocketId,
                position, direction, hasDirectHitEnemy, enemyNetworkObjectId,
                shooterClientId, killRange, damageRange, playerDamage,
                directHitDamage, selfDamage);

            CustomMessagingManager messaging = manager != null
                ? manager.CustomMessagingManager : null;
            if (messaging == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(
                       DetonatePayloadBytes, Unity.Collections.Allocator.Temp))
            {
                try
                {
                    // This write order must match the reads in OnDetonateMessage. The 70-byte
                    // capacity is 8 + 4 + 6×4 + 1 + 2×8 + 2×4 + 2×4 + 1.
                    writer.WriteValueSafe(weaponNetworkObjectId);
                    writer.WriteValueSafe(rocketId);
                    writer.WriteValueSafe(position.x);
                    writer.WriteValueSafe(position.y);
                    writer.WriteValueSafe(position.z);
                    writer.WriteValueSafe(direction.x);
                    writer.WriteValueSafe(direction.y);
                    writer.WriteValueSafe(direction.z);
                    // Booleans go on the wire as 0 or 1, and the receiver treats any non-zero byte
                    // as true.
                    byte hasDirect = (byte)(hasDirectHitEnemy ? 1 : 0);
                    writer.WriteValueSafe(hasDirect);
                    writer.WriteValueSafe(enemyNetworkObjectId);
                    writer.WriteValueSafe(shooterClientId);
                    writer.WriteValueSafe(killRange);
                    writer.WriteValueSafe(damageRange);
                    writer.WriteValueSafe(playerDamage);
                    writer.WriteValueSafe(directHitDamage);
                    byte selfDamageByte = (byte)(selfDamage ? 1 : 0);
                    writer.WriteValueSafe(selfDamageByte);
                    messaging.SendNamedMessageToAll(
                        DetonateMessage, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(
                        "[Y4NGZRocket] Detonate publish failed: " + ex.Message);
                }
            }
        }

        // Clients accept detonations only from the server and validate finite
        // values; the server ignores the message since it already applied it.
        private static void OnDetonateMessage(ulong senderClientId,
                                              FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong weaponId);
                reader.ReadValueSafe(out uint rocketId);
                reader.ReadValueSafe(out float px);
                reader.ReadValueSafe(out float py);
                reader.ReadValueSafe(out float pz);
                reader.ReadValueSafe(out float dx);
                reader.ReadValueSafe(out float dy);
                reader.ReadValueSafe(out float dz);
                reader.ReadValueSafe(out byte hasDirect);
                reader.ReadValueSafe(out ulong enemyId);
                reader.ReadValueSafe(out ulong shooterClientId);
                reader.ReadValueSafe(out float killRange);
                reader.ReadValueSafe(out float damageRange);
                reader.ReadValueSafe(out int playerDamage);
                reader.ReadValueSafe(out int directHitDamage);
                reader.ReadValueSafe(out byte selfDamage);
                if (RejectsSender(senderClientId, "detonate")) return;

                NetworkManager manager = NetworkManager.Singleton;
                // The server already applied this detonation in PublishDetonation, so applying it
                // again here would double the damage.
                if (manager != null && manager.IsServer) return;
                // Only the position, direction and ranges are checked; damage values and ids are
                // passed on as received.
                if (!AllFinite(px, py, pz, dx, dy, dz) ||
                    !RocketRules.IsFinite(killRange) ||
                    !RocketRules.IsFinite(damageRange)) return;

                RocketProjectile.ApplyDetonation(weaponId, rocketId,
                    new Vector3(px, py, pz), new Vector3(dx, dy, dz),
                    hasDirect != 0, enemyId, shooterClientId, killRange,
                    damageRange, playerDamage, directHitDamage,
                    selfDamage != 0);
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[Y4NGZRocket] Malformed detonate message from {senderClientId}: " +
                    ex.Message);
            }
        }

        private static bool RejectsSender(ulong senderClientId, string message)
        {
            // Only the server's reserved client id is accepted.
            if (senderClientId == NetworkManager.ServerClientId) return false;
            // Across both message types, a rejection is logged at most once every 2 unscaled
            // seconds.
            if (Time.unscaledTime >= _nextSenderRejectionLog)
            {
                _nextSenderRejectionLog = Time.unscaledTime + 2f;
                BetterArmory.Plugin.Log?.LogMessage(
                    $"[Y4NGZRocket] rejected {message} from non-server " +
                    $"sender={senderClientId}");
            }
            return true;
        }

        /// <summary>
        /// Delegates to RocketRules.IsFinite for each value.
        /// </summary>
        private static bool AllFinite(float a, float b, float c) =>
            RocketRules.IsFinite(a) && RocketRules.IsFinite(b) && RocketRules.IsFinite(c);

        private static bool AllFinite(float a, float b, float c, float d, float e, float f) =>
            AllFinite(a, b, c) && AllFinite(d, e, f);
    }
}
