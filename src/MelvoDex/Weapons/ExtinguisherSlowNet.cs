/*
 * Sends an enemy id, a slow multiplier and a server-time expiry from the server to one connected
 * remote client as a fixed-size named message, and applies it on that client through
 * ExtinguisherSlow.OwnerApply. Send packs the three values, and the handler that RegisterHandlers
 * installs checks the sender, role, length and finiteness before applying them.
 */
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace MelvoDex.Weapons
{
    // Carries the cosmetic-only "extinguished" movement slow from the server
    // to the client that owns the enemy.
    internal static class ExtinguisherSlowNet
    {
        private const string LogPrefix = "[Extinguisher] ";
        private const string SlowChannel = "Y4NGZ_Extinguisher_Slow_v1";
        private static readonly WeaponMessageChannel Channel = new WeaponMessageChannel(
            "BetterArmory.ExtinguisherSlowNet", LogPrefix, "malformed {0} message");

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            Channel.Register(messaging, "slow message handler registration failed: ", a =>
            {
                a.RegisterNamedMessageHandler(SlowChannel, OnSlowMessage);
                BetterArmory.Plugin.Log?.LogInfo(LogPrefix + "slow named-message handler registered.");
            });
        }

        internal static void Reset() { Channel.Reset(); }

        internal static void Send(ulong clientId, ulong enemyId, float multiplier,
            float expiryServerTime)
        {
            var manager = NetworkManager.Singleton;
            var messaging = manager != null ? manager.CustomMessagingManager : null;
            // A null manager leaves messaging null, so this one test also covers a missing
            // manager; only the server sends.
            if (messaging == null || !manager.IsServer) return;
            // Never send to our own client.
            if (clientId == manager.LocalClientId ||
                !manager.ConnectedClients.ContainsKey(clientId)) return;

            var writer = new FastBufferWriter(ExtinguisherRules.SlowPayloadBytes, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(ref enemyId);
                writer.WriteValueSafe(ref multiplier);
                writer.WriteValueSafe(ref expiryServerTime);
                // If the size check fails, nothing is sent, so what is sent matches the layout the
                // handler expects.
                if (!Channel.HasExpectedSize(writer, ExtinguisherRules.SlowPayloadBytes, "slow")) return;

                // With unreliable delivery, a dropped slow message is not resent.
                messaging.SendNamedMessage(SlowChannel, clientId,
                    writer, NetworkDelivery.Unreliable);
            }
            catch (Exception exception)
            {
                // Failures are logged through LogGate, so repeated failures do not flood the log.
                if (LogGate.Every("BetterArmory.ExtinguisherSlowNet.send", 30.0))
                    BetterArmory.Plugin.Log?.LogWarning(
                        LogPrefix + "slow to client " + clientId + " failed: " + exception.Message);
            }
            finally { writer.Dispose(); }
        }

        private static void OnSlowMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (Channel.RejectsSender(senderClientId, "slow")) return;

                var manager = NetworkManager.Singleton;
                // A server ignores this message; only non-server peers apply the slow.
                if (manager == null || manager.IsServer) return;
                // TryBeginRead reserves the whole payload up front, so the ReadValue calls below
                // stay in bounds; a short payload is logged and dropped.
                if (!reader.TryBeginRead(ExtinguisherRules.SlowPayloadBytes))
                {
                    Channel.LogMalformed("slow", senderClientId,
                        "payload shorter than " + ExtinguisherRules.SlowPayloadBytes + " bytes");
                    return;
                }

                ulong enemyId;
                float multiplier;
                float expiryServerTime;
                // The read order must match Send's write order: enemy id, multiplier, expiry.
                reader.ReadValue(out enemyId);
                reader.ReadValue(out multiplier);
                reader.ReadValue(out expiryServerTime);
                // NaN or infinite values are logged and dropped before they reach OwnerApply.
                if (!ExtinguisherRules.IsFinite(multiplier) ||
                    !ExtinguisherRules.IsFinite(expiryServerTime))
                {
                    Channel.LogMalformed("slow", senderClientId, "non-finite value");
                    return;
                }

                ExtinguisherSlow.OwnerApply(enemyId, multiplier, expiryServerTime);
            }
            catch (Exception exception)
            {
                // Any exception is logged as malformed instead of leaving the handler.
                Channel.LogMalformed("slow", senderClientId, exception.Message);
            }
        }
    }
}
