using System;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // The extinguisher's single server->victim message: the host tells a remote victim's
    // client when its blind ends, carrying [targetClientId][expirySeconds]. Every client
    // validates the target matches its own id before applying. No client->server path
    // exists on this channel.
    internal static class ExtinguisherBlindNet
    {
        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            Channel.Register(messaging, "blind message handler registration failed: ", m =>
            {
                // This name must match the one used in Send, or no client receives the blind.
                m.RegisterNamedMessageHandler("ZENRIRIX_Extinguisher_Blind_v1", OnBlindMessage);
                BetterArmory.Plugin.Log?.LogInfo(LogPrefix + "blind named-message handler registered.");
            });
        }

        internal static void Reset()
        {
            Channel.Reset();
        }

        // Server-side: tell one remote victim's client when its blind ends. A manager-less
        // or non-server sender drops the call.
        internal static void Send(ulong victimClientId, float expiryServerTime)
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            if (messaging == null || !network.IsServer) return;
            // A host victim is applied directly in HostMark, never over the wire.
            if (victimClientId == network.LocalClientId) return;                    // host applies locally
            if (!network.ConnectedClients.ContainsKey(victimClientId)) return;       // not a connected client

            // Encode and hand over a fixed-size block, and skip the send when its length
            // ever drifts from it — a short payload would only be rejected by the receiver.
            if (!ExtinguisherRules.EncodeBlindPayload(SendBlock, victimClientId, expiryServerTime)) return;

            // 12 bytes: an 8-byte ulong target id plus a 4-byte float expiry.
            FastBufferWriter writer = new FastBufferWriter(ExtinguisherRules.BlindPayloadBytes, Allocator.Temp);
            try
            {
                writer.WriteBytesSafe(SendBlock, ExtinguisherRules.BlindPayloadBytes);
                if (!Channel.HasExpectedSize(writer, ExtinguisherRules.BlindPayloadBytes, "blind")) return;
                // ReliableSequenced keeps messages to one client in order, so an older expiry
                // cannot overtake a newer one.
                messaging.SendNamedMessage("ZENRIRIX_Extinguisher_Blind_v1", victimClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                // Send failures log at most once every 30 s under this key.
                if (LogGate.Every("BetterArmory.ExtinguisherBlindNet.send", 30d))
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "blind to client " + victimClientId + " failed: " + e.Message);
            }
            finally
            {
                // An Allocator.Temp writer must be disposed on every path, including the early
                // return.
                writer.Dispose();
            }
        }

        // ---- receive: validate everything here ----
        // Bad input is dropped: nothing is applied and the malformed message is logged.

        private static void OnBlindMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (Channel.RejectsSender(senderClientId, "blind")) return;
                NetworkManager network = NetworkManager.Singleton;
                // The host never acts on this message; it applies its own blind locally.
                if (network == null || network.IsServer) return;                    // only clients process these

                int remaining = reader.Length - reader.Position;
                // The length must be exactly 12. Short or padded payloads are both dropped.
                if (remaining != ExtinguisherRules.BlindPayloadBytes)
                {
                    Channel.LogMalformed("blind", senderClientId, "payload is " + remaining + " bytes, expected " + ExtinguisherRules.BlindPayloadBytes);
                    return;
                }

                byte[] payload = ReceiveBlock;
                // ReceiveBlock is reused by every message, so payload stays the same 12-byte
                // array.
                reader.ReadBytesSafe(ref payload, remaining);
                if (!ExtinguisherRules.TryDecodeBlindPayload(payload, remaining, out ulong victimClientId, out float expirySeconds))
                {
                    Channel.LogMalformed("blind", senderClientId, "non-finite expiry");
                    return;
                }

                // A message meant for another victim can only land here if the host addressed
                // it wrong or the wire was tampered with; either way it is not ours.
                if (victimClientId != network.LocalClientId)
                {
                    Channel.LogMalformed("blind", senderClientId, "victim " + victimClientId + " is not this client " + network.LocalClientId);
                    return;
                }

                ExtinguisherBlind.VictimApply(expirySeconds);
            }
            catch (Exception e)
            {
                Channel.LogMalformed("blind", senderClientId, e.Message);
            }
        }

        private const string LogPrefix = "[Extinguisher] ";

        private static readonly WeaponMessageChannel Channel = new WeaponMessageChannel(
            "BetterArmory.ExtinguisherBlindNet", LogPrefix, "malformed {0} message");

        // One block per direction so the send and receive paths never share a buffer.
        private static readonly byte[] SendBlock = new byte[ExtinguisherRules.BlindPayloadBytes];
        private static readonly byte[] ReceiveBlock = new byte[ExtinguisherRules.BlindPayloadBytes];
    }
}
