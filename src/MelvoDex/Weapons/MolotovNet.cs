/*
 * Carries molotov fire pools and burn damage over Netcode named messages, and receivers accept
 * them only from the server id. The host broadcasts each new pool to all clients and answers a
 * client's snapshot request with up to 24 current pools. For burns, it damages its own player
 * directly or sends a four-byte damage value to the victim's client. Each receiving handler reads
 * its payload first, then drops messages from any non-server sender and any message arriving on
 * the server itself. Pools travel as fixed 48-byte blocks built by MolotovPoolWire, and one shared
 * scratch array serves both writing and reading.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Host authority for persistent pools and player burn. Receivers never become a second damage
    // source, whether a message is accidental, stale, or manually addressed by a client.
    internal static class MolotovNet
    {
        /// <summary>
        /// Message names are fixed strings that both sides must use identically; a handler
        /// registered under a different name never receives the message.
        /// </summary>
        private const string FirePoolMessage = "ZENRIRIX_Molotov_FirePool_v1";
        private const string SnapshotRequestMessage = "ZENRIRIX_Molotov_PoolSnapshotRequest_v1";
        private const string SnapshotMessage = "ZENRIRIX_Molotov_PoolSnapshot_v1";
        private const string BurnMessage = "ZENRIRIX_Molotov_Burn_v1";
        private const int PoolPayloadBytes = MolotovPoolWire.PoolBytes;
        /// <summary>
        /// The sender truncates to this cap and the receiver rejects a count above it; at the cap
        /// the payload is 2 + 24 × 48 = 1154 bytes.
        /// </summary>
        private const int MaxSnapshotPools = 24;
        private const int BurnPayloadBytes = 4;
        private const int DeathAnimationBurning = 6;
        private const string LogPrefix = "[Molotov] ";
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();
        /// <summary>
        /// WritePool and TryReadPool share this one scratch block, and each call overwrites it, so
        /// its contents hold only until the next pool is written or read.
        /// </summary>
        private static readonly byte[] PoolBlock = new byte[PoolPayloadBytes];
        /// <summary>
        /// This is the unscaled time before which further sender rejections are not logged, which
        /// limits that log line to one every two seconds.
        /// </summary>
        private static float _nextSenderRejectionLog;

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            NetworkManager network = NetworkManager.Singleton;
            // A missing NetworkManager counts as shutting down, and that flag goes to the latch
            // along with the messaging manager; registration proceeds only when the latch arms.
            bool shuttingDown = network == null || network.ShutdownInProgress;
            if (messaging == null || !Latch.TryArm(messaging, shuttingDown)) return;
            try
            {
                messaging.RegisterNamedMessageHandler(FirePoolMessage, OnFirePoolMessage);
                messaging.RegisterNamedMessageHandler(SnapshotRequestMessage, OnSnapshotRequestMessage);
                messaging.RegisterNamedMessageHandler(SnapshotMessage, OnSnapshotMessage);
                messaging.RegisterNamedMessageHandler(BurnMessage, OnBurnMessage);
                BetterArmory.Plugin.Log?.LogInfo(LogPrefix + "named-message handlers registered.");
            }
            catch (System.Exception ex)
            {
                // If any registration throws, the latch is disarmed here, but handlers that
                // registered before the throw are not unregistered.
                Latch.Disarm();
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "message handler registration failed: " + ex.Message);
            }
        }

        internal static void Reset() => Latch.Disarm();

        internal static void PublishFirePool(in MolotovPoolRecord record, float remaining)
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            // Only the server publishes; on a client, or when there is no messaging manager, the
            // call does nothing.
            if (messaging == null || !network.IsServer) return;

            FastBufferWriter writer = new FastBufferWriter(PoolPayloadBytes, Allocator.Temp);
            using (writer)
            {
                try
                {
                    WritePool(ref writer, record, remaining);
                    // ReliableSequenced delivers pool messages reliably and in send order.
                    messaging.SendNamedMessageToAll(FirePoolMessage, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "fire pool publish failed: " + ex.Message);
                }
            }
        }

        private static void OnFirePoolMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The pool is read before the sender and server checks, so a truncated payload
                // throws and is logged as malformed even when the message would have been
                // rejected.
                bool ok = TryReadPool(ref reader, out MolotovPoolRecord record, out float remaining);
                // A server-sent message also stops here on the host, which holds the authoritative
                // pools, so the host never applies its own broadcast a second time.
                if (RejectsSender(senderClientId, "fire pool") || IsServer() || !ok) return;
                MolotovFirePools.OnFirePool(record, remaining);
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "malformed fire pool message from " + senderClientId + ": " + ex.Message);
            }
        }

        internal static void RequestSnapshotFromHost()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.IsServer || !network.IsListening || network.CustomMessagingManager == null) return;
            FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp);
            using (writer)
            {
                try
                {
                    // The request carries a single placeholder byte, and the host handler never
                    // reads it.
                    byte token = 0;
                    writer.WriteValueSafe(in token);
                    network.CustomMessagingManager.SendNamedMessage(SnapshotRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "pool snapshot request failed: " + ex.Message);
                }
            }
        }

        private static void OnSnapshotRequestMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Only the server answers, and it ignores a request carrying its own id; the reply
            // goes only to the client that asked.
            if (!IsServer() || senderClientId == NetworkManager.ServerClientId) return;
            MolotovFirePools.ServeSnapshot(senderClientId);
        }

        internal static void SendSnapshot(ulong clientId, System.Collections.Generic.List<MolotovPoolRecord> pools)
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            if (messaging == null || !network.IsServer || pools == null || pools.Count == 0) return;
            // Pools past the cap are dropped from the end of the list, so 30 pools send only the
            // first 24.
            int count = System.Math.Min(pools.Count, MaxSnapshotPools);
            FastBufferWriter writer = new FastBufferWriter(sizeof(ushort) + PoolPayloadBytes * count, Allocator.Temp);
            using (writer)
            {
                try
                {
                    ushort batchCount = (ushort)count;
                    writer.WriteValueSafe(in batchCount);
                    for (int i = 0; i < count; i++)
                    {
                        MolotovPoolRecord record = pools[i];
                        // Duration is sent as the remaining time. Records from
                        // MolotovPoolRegistry.Snapshot match this shape, because that method
                        // rebases StartTime to now and sets Duration to the time left.
                        WritePool(ref writer, record, record.Duration);
                    }
                    messaging.SendNamedMessage(SnapshotMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "pool snapshot to client " + clientId + " failed: " + ex.Message);
                }
            }
        }

        private static void OnSnapshotMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The count is read first, and a count over the cap rejects the whole snapshot
                // instead of reading part of it.
                reader.ReadValueSafe(out ushort count);
                if (RejectsSender(senderClientId, "pool snapshot") || IsServer()) return;
                if (count > MaxSnapshotPools)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "pool snapshot with " + count + " pools rejected.");
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    // A block that fails validation is skipped, and the loop moves on to the next
                    // block at its fixed 48-byte offset.
                    if (TryReadPool(ref reader, out MolotovPoolRecord record, out float remaining))
                        MolotovFirePools.OnSnapshotPool(record, remaining);
                }
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "malformed pool snapshot from " + senderClientId + ": " + ex.Message);
            }
        }

        internal static void SendBurn(GameNetcodeStuff.PlayerControllerB victim, int damage)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Clients never send burns. With no NetworkManager the check passes, but only a local
            // victim can then be burned, because no messaging manager is found further down.
            if (victim == null || damage <= 0 || (network != null && !network.IsServer)) return;
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gameManager != null ? gameManager.localPlayerController : null;
            // The host's own player is damaged in place, since the send path below refuses the
            // local client id.
            if (local != null && victim == local)
            {
                ApplyLocalBurn(damage);
                return;
            }

            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            if (messaging == null) return;
            ulong clientId = victim.actualClientId;
            // A victim whose client is not in ConnectedClients gets no message.
            if (clientId == network.LocalClientId || !network.ConnectedClients.ContainsKey(clientId)) return;
            FastBufferWriter writer = new FastBufferWriter(BurnPayloadBytes, Allocator.Temp);
            using (writer)
            {
                try
                {
                    writer.WriteValueSafe(in damage);
                    messaging.SendNamedMessage(BurnMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
                catch (System.Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "burn to client " + clientId + " failed: " + ex.Message);
                }
            }
        }

        private static void OnBurnMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The damage value is read before the sender check, so a payload shorter than four
                // bytes is logged as malformed.
                reader.ReadValueSafe(out int damage);
                if (RejectsSender(senderClientId, "burn") || IsServer()) return;
                ApplyLocalBurn(damage);
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "malformed burn message from " + senderClientId + ": " + ex.Message);
            }
        }

        private static void ApplyLocalBurn(int damage)
        {
            // Zero or negative damage from either path is ignored before the player is looked up.
            if (damage <= 0) return;
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB player = gameManager != null ? gameManager.localPlayerController : null;
            // Only a living player under control takes burn damage.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;
            player.DamagePlayer(damage, true, true, CauseOfDeath.Burning, DeathAnimationBurning);
            // Burn audio is refreshed after each burn that is applied.
            PlayerBurnAudio.Refresh(player);
        }

        private static void WritePool(ref FastBufferWriter writer, in MolotovPoolRecord record, float remaining)
        {
            MolotovPoolWire.Write(PoolBlock, 0, in record, remaining);
            // The whole 48-byte block is appended, so every pool takes the same space on the wire.
            writer.WriteBytesSafe(PoolBlock);
        }

        private static bool TryReadPool(ref FastBufferReader reader, out MolotovPoolRecord record, out float remaining)
        {
            byte[] block = PoolBlock;
            reader.ReadBytesSafe(ref block, PoolPayloadBytes);
            // Time.time becomes the record's StartTime, so on this client the pool ends the given
            // number of remaining seconds after it arrives.
            return MolotovPoolWire.TryRead(block, 0, Time.time, out record, out remaining);
        }

        private static bool RejectsSender(ulong senderClientId, string message)
        {
            // Messages from the server id pass; every other sender is rejected whether or not the
            // log is currently throttled.
            if (senderClientId == NetworkManager.ServerClientId) return false;
            if (Time.unscaledTime >= _nextSenderRejectionLog)
            {
                // A rejection at 10 s logs and mutes further logs until 12 s, while later
                // rejections still return true.
                _nextSenderRejectionLog = Time.unscaledTime + 2f;
                BetterArmory.Plugin.Log?.LogMessage(LogPrefix + "rejected " + message + " from non-server sender=" + senderClientId);
            }
            return true;
        }

        private static bool IsServer()
        {
            NetworkManager network = NetworkManager.Singleton;
            return network != null && network.IsServer;
        }
    }
}
