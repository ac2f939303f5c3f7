/*
 * Exchanges the host's save identity over Netcode named messages. On the host, RegisterHandlers
 * listens for identity requests and answers each one with the GUID taken from the current save
 * key; on a client it listens for replies and passes valid ones to
 * ArmoryHostSaveIdentity.ApplyIdentity. Two request/reply pairs are used: this class's own names,
 * tagged BetterArmory, and a second pair tagged Upgrades. A standalone client asks on both and
 * accepts either. Harmony postfixes send requests on connecting to a player object and on a run
 * reset, then from StartOfRound.Update while the identity is pending; disconnecting disarms the
 * latch.
 */
using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using MelvoDex;
using MelvoDex.Weapons;

namespace BetterArmory
{
    internal static class ArmoryHostSaveIdentityNet
    {
        /// <summary>
        /// These names are the wire contract: both sides must use the same strings, or requests and
        /// replies go unheard.
        /// </summary>
        internal const string RequestMessage =
            "BetterArmory_SaveIdentity_Request_v1";
        internal const string ReplyMessage =
            "BetterArmory_SaveIdentity_Reply_v1";

        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();

        internal static void RegisterHandlers()
        {
            ArmorySaveMode mode = ArmorySaveBridge.Mode;
            // Until the save mode is settled nothing registers. SendRequest calls this again on
            // every request, so registration catches up once the mode settles.
            if (mode == ArmorySaveMode.NotSettled) return;

            NetworkManager manager = NetworkManager.Singleton;
            var messaging = manager != null ? manager.CustomMessagingManager : null;
            if (messaging == null) return;

            bool isHost = manager.IsServer;
            bool isStandalone = mode == ArmorySaveMode.Standalone;
            // A host registers the request handler in any settled mode; a client registers reply
            // handlers only in standalone mode.
            if (!isHost && !isStandalone) return;

            // Registration goes ahead only when the latch accepts this messaging manager and its
            // shutdown state.
            if (!Latch.TryArm(messaging, manager.ShutdownInProgress)) return;
            try
            {
                if (isHost)
                {
                    messaging.RegisterNamedMessageHandler(
                        RequestMessage, OnRequestMessage);
                    // The second request name is answered only by a host that is itself
                    // standalone.
                    if (isStandalone)
                    {
                        messaging.RegisterNamedMessageHandler(
                            "ZENRIRIXHostSave.RequestServerRpc",
                            OnHostSaveRequestMessage);
                    }
                }
                else
                {
                    messaging.RegisterNamedMessageHandler(
                        ReplyMessage, OnReplyMessage);
                    messaging.RegisterNamedMessageHandler(
                        "ZENRIRIXHostSave.IdentityClientRpc",
                        OnHostSaveIdentityMessage);
                }
                Plugin.Log?.LogInfo("[BetterArmory] Save identity named-message handlers registered.");
            }
            catch (Exception exception)
            {
                // Disarming after a failure lets a later call, from SendRequest or a hook, try
                // registration again.
                Latch.Disarm();
                Plugin.Log?.LogWarning("[BetterArmory] Save identity handler registration failed: " +
                    exception.Message);
            }
        }

        internal static void RequestIdentityFromHost()
        {
            if (!ArmorySaveBridge.IsStandalone ||
                !ArmoryHostSaveIdentity.IsJoinedRemoteClient())
            {
                return;
            }
            SendRequest();
        }

        internal static void Tick()
        {
            // Resolve runs here every frame for a standalone client, which also drives its leave
            // cleanup and its no-reply warning.
            if (!ArmorySaveBridge.IsStandalone ||
                ArmoryHostSaveIdentity.Resolve(out _) != ArmoryHostSaveScope.Pending ||
                !ArmoryHostSaveIdentity.IsRequestDue())
            {
                return;
            }
            SendRequest();
        }

        internal static void DisarmLatch() => Latch.Disarm();

        private static void SendRequest()
        {
            // Marked first, before any early return, so a request that cannot go out still moves
            // the back-off and is not retried on every frame.
            ArmoryHostSaveIdentity.MarkRequestSent();
            RegisterHandlers();
            NetworkManager manager = NetworkManager.Singleton;
            var messaging = manager != null ? manager.CustomMessagingManager : null;
            // A client that is listening but not yet connected skips the send; the back-off has
            // already advanced.
            if (messaging == null || manager.IsServer ||
                !manager.IsConnectedClient || manager.ShutdownInProgress)
            {
                return;
            }

            // Both requests go out each time. If both replies carry the same identity,
            // ApplyIdentity ignores the second.
            SendEmptyRequest(messaging, RequestMessage);
            SendEmptyRequest(
                messaging,
                "ZENRIRIXHostSave.RequestServerRpc");
        }

        private static void SendEmptyRequest(
            CustomMessagingManager messaging,
            string messageName)
        {

            try
            {
                // Nothing is written to the buffer; the message name alone carries the request.
                using var writer = new FastBufferWriter(1,
                    Unity.Collections.Allocator.Temp);
                messaging.SendNamedMessage(
                    messageName,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "[BetterArmory] Save identity request failed (" + messageName + "): " +
                    exception.Message);
            }
        }

        private static void OnRequestMessage(ulong senderId, FastBufferReader reader)
        {
            AnswerRequest(senderId, ReplyMessage);
        }

        private static void OnHostSaveRequestMessage(
            ulong senderId,
            FastBufferReader reader)
        {
            AnswerRequest(
                senderId,
                "ZENRIRIXHostSave.IdentityClientRpc");
        }

        /// <summary>
        /// Replies to the sender under the name that matches the request. When no identity can be
        /// found it sends an empty string, which the client drops while its retries continue.
        /// </summary>
        private static void AnswerRequest(
            ulong senderId,
            string replyMessage)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Only a running server answers.
            if (manager == null || !manager.IsServer || manager.ShutdownInProgress)
                return;
            try
            {
                string reply =
                    TryGetReplyIdentity(out string identity)
                        ? identity
                        : string.Empty;
                using var writer = new FastBufferWriter(
                    FastBufferWriter.GetWriteSize(reply),
                    Unity.Collections.Allocator.Temp);
                // A 32-character identity, or the empty fallback, fits the fixed string.
                var identityBytes = new FixedString64Bytes(reply);
                writer.WriteValueSafe(
                    ref identityBytes,
                    new FastBufferWriter.ForFixedStrings());
                manager.CustomMessagingManager.SendNamedMessage(
                    replyMessage,
                    senderId,
                    writer,
                    NetworkDelivery.Reliable);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError("[BetterArmory] Save identity request handler failed (" +
                    replyMessage + "): " + exception);
            }
        }

        private static void OnReplyMessage(ulong senderId, FastBufferReader reader)
        {
            HandleReply(
                senderId,
                reader,
                ArmoryHostIdentityChannel.BetterArmory);
        }

        private static void OnHostSaveIdentityMessage(
            ulong senderId,
            FastBufferReader reader)
        {
            HandleReply(
                senderId,
                reader,
                ArmoryHostIdentityChannel.Upgrades);
        }

        private static void HandleReply(
            ulong senderId,
            FastBufferReader reader,
            ArmoryHostIdentityChannel channel)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // A reply is accepted only on a client that is not shutting down, and only from the
            // server's client id; anything else is dropped silently.
            if (manager == null || manager.IsServer ||
                manager.ShutdownInProgress ||
                senderId != NetworkManager.ServerClientId) return;

            try
            {
                reader.ReadValueSafe(out FixedString64Bytes identity,
                    new FastBufferWriter.ForFixedStrings());
                string value = identity.ToString()?.Trim();
                // An empty answer leaves the identity pending, so Tick asks again on the next
                // back-off step.
                if (string.IsNullOrEmpty(value))
                {
                    Plugin.Log?.LogDebug("[BetterArmory.SaveIdentity] Host (client " + senderId +
                        ") answered with an empty save identity on " + channel + "; asking again.");
                    return;
                }

                if (!ArmoryHostSaveIdentity.IsValidIdentity(value))
                {
                    // The warning is gated per channel and sender for the round, so a host that
                    // keeps sending bad text logs once.
                    if (LogGate.Once(
                        "BetterArmory.SaveIdentity.malformed:" + channel +
                            ":" + senderId,
                        LogScope.Round))
                    {
                        Plugin.Log?.LogWarning("[BetterArmory] Ignoring malformed host save identity '" +
                            value + "'" +
                            (channel == ArmoryHostIdentityChannel.Upgrades
                                ? " on ZENRIRIXHostSave.IdentityClientRpc."
                                : "."));
                    }
                    return;
                }

                // The result is not needed here; ApplyIdentity logs a conflict or a change itself.
                ArmoryHostSaveIdentity.ApplyIdentity(value, channel);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError("[BetterArmory] Save identity reply handler failed: " + exception);
            }
        }

        private static bool TryGetReplyIdentity(out string identity)
        {
            identity = null;
            string key;
            // Api mode takes the bridge's current key and Standalone the current-or-slot key; any
            // other mode gives no identity. The key must end in '#' plus a 32-hex GUID, or the
            // reply is empty.
            switch (ArmorySaveBridge.Mode)
            {
                case ArmorySaveMode.Api:
                    if (!ArmorySaveBridge.TryGetCurrentKey(out key)) return false;
                    break;
                case ArmorySaveMode.Standalone:
                    if (!ArmorySaveIdentity.TryGetCurrentOrSlot(out key)) return false;
                    break;
                default:
                    return false;
            }
            return ArmoryHostSaveIdentity.TryExtractIdentity(key, out identity);
        }
    }

    [HarmonyPatch]
    internal static class ArmoryHostSaveIdentityPatch
    {
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject")]
        [HarmonyPostfix]
        private static void AfterConnectClientToPlayerObject()
        {
            // Handlers are registered before the request goes out, so a reply handler exists when
            // the answer comes back. Catching here keeps an exception out of the patched game
            // method.
            try { ArmoryHostSaveIdentityNet.RegisterHandlers(); ArmoryHostSaveIdentityNet.RequestIdentityFromHost(); }
            catch (Exception exception) { Plugin.Log?.LogError(string.Format("[BetterArmory] Save identity AfterConnectClientToPlayerObject: {0}", exception)); }
        }

        internal static void OnRunReset()
        {
            // Does the same as the connect hook, for a run reset.
            try { ArmoryHostSaveIdentityNet.RegisterHandlers(); ArmoryHostSaveIdentityNet.RequestIdentityFromHost(); }
            catch (Exception exception) { Plugin.Log?.LogError(string.Format("[BetterArmory] Save identity AfterResetShip: {0}", exception)); }
        }

        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPostfix]
        private static void AfterStartOfRoundUpdate() => ArmoryHostSaveIdentityNet.Tick();

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void AfterStartOfRoundAwake()
        {
            // Host-settings state is reset on each new StartOfRound before the save session
            // starts.
            ArmoryHostSettingsNet.Reset();
            try 
            { 
                ArmorySaveLifecycle.OnSessionStart(
                    ArmorySaveBridge.IsStandalone); 
            }
            catch (Exception exception) 
            { 
                Plugin.Log?.LogError(string.Format("[BetterArmory] Save identity AfterStartOfRoundAwake: {0}", exception)); 
            }
        }

        internal static void OnDisconnected()
        {
            ArmoryHostSettingsNet.Reset();
            // Disarming lets the next connection register its handlers again.
            ArmoryHostSaveIdentityNet.DisarmLatch();
            ArmorySaveLifecycle.AfterDisconnect(
                ArmorySaveBridge.IsStandalone);
        }
    }
}
