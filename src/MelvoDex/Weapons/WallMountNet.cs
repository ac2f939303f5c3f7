/*
 * Carries wall-mount case traffic as Unity Netcode named messages. There are three kinds: state
 * from the server to clients as a fixed 27-byte block, an open request from a client to the server
 * carrying an 8-byte weapon id, and a snapshot request from a client carrying one marker byte.
 * RegisterHandlers registers the handlers only when the latch arms. On a client it marks a
 * snapshot as owed and sends that request once connected. Reset disarms the latch so a later
 * session registers again. Each handler checks the payload length and the sender's role before
 * forwarding to WallMountRuntime, and warnings are throttled to one per 2 seconds.
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using Unity.Collections;
using Unity.Netcode;

namespace MelvoDex.Weapons
{
    internal static class WallMountNet
    {
        private const string StateMessage = "ZENRIRIX_Armory_WallMountState_v1";
        private const string OpenMessage = "ZENRIRIX_Armory_WallMountOpen_v1";
        private const string SnapshotMessage = "ZENRIRIX_Armory_WallMountSnapshot_v1";
        private const string LogPrefix = "[WallMount] ";
        private const float LogIntervalSeconds = 2f;
        private const float SnapshotIntervalSeconds = 2f;
        /// <summary>
        /// The whole encoded state; both sending and reading copy exactly this many bytes.
        /// </summary>
        private const int StateWireBytes = 27;
        private const int OpenMessageWireBytes = 8;
        private const int SnapshotMessageWireBytes = 1;

        /// <summary>
        /// Handlers are registered only when TryArm returns true. Disarm, on failure or on Reset,
        /// lets a later call register again.
        /// </summary>
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();
        /// <summary>
        /// For each client, the unscaledTime before which another snapshot request from that client
        /// is refused.
        /// </summary>
        private static readonly Dictionary<ulong, float> NextSnapshotAt = new Dictionary<ulong, float>();

        /// <summary>
        /// One buffer reused for every encode and decode. It is not readonly because ReadBytesSafe
        /// takes it by ref.
        /// </summary>
        private static byte[] _stateBuffer = new byte[StateWireBytes];
        /// <summary>
        /// Set when a client registers, and cleared only once its snapshot request has actually
        /// been sent.
        /// </summary>
        private static bool _snapshotOwed;

        private static float _nextMalformedLog;
        private static float _nextRejectedLog;
        private static float _nextSnapshotRateLog;

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (messaging != null && manager != null && Latch.TryArm(messaging, manager.ShutdownInProgress))
            {
                try
                {
                    messaging.RegisterNamedMessageHandler(StateMessage, OnStateMessage);
                    messaging.RegisterNamedMessageHandler(OpenMessage, OnOpenMessage);
                    messaging.RegisterNamedMessageHandler(SnapshotMessage, OnSnapshotMessage);
                    // Only a client asks the host for a snapshot; the host never owes one.
                    _snapshotOwed = !manager.IsServer;
                }
                catch (Exception e)
                {
                    Latch.Disarm();
                    Plugin.Log?.LogWarning(LogPrefix + "message handler registration failed: " + e.Message);
                }
            }

            // Runs on every call, even when already armed. A client that was not yet connected at
            // registration therefore retries on a later call.
            TrySendSnapshotRequest(manager, messaging);
        }

        internal static void Reset()
        {
            Latch.Disarm();
            _snapshotOwed = false;
            NextSnapshotAt.Clear();
        }

        internal static void PublishState(in WallMountState state)
        {
            Send(clientId: null, state);
        }

        internal static void SendState(ulong clientId, in WallMountState state)
        {
            Send(clientId: clientId, state);
        }

        internal static void SendOpen(ulong weaponId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            // Only a connected client that is not the host sends open requests over the network.
            if (messaging == null || manager.IsServer || !manager.IsConnectedClient)
            {
                return;
            }

            // Eight bytes hold the single ulong weapon id.
            var writer = new FastBufferWriter(OpenMessageWireBytes, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(ref weaponId);
                messaging.SendNamedMessage(OpenMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(LogPrefix + "open request send failed: " + e.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void Send(ulong? clientId, in WallMountState state)
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            // Only the server sends, and it skips sending to itself. A null clientId never equals
            // LocalClientId, so a broadcast goes ahead.
            if (messaging == null || !manager.IsServer || clientId == manager.LocalClientId)
            {
                return;
            }

            // The state is encoded into the shared buffer first, then copied into the writer.
            WallMountRules.EncodeState(in state, _stateBuffer);
            var writer = new FastBufferWriter(StateWireBytes, Allocator.Temp);
            try
            {
                writer.WriteBytesSafe(_stateBuffer, StateWireBytes);
                if (clientId.HasValue)
                {
                    messaging.SendNamedMessage(StateMessage, clientId.Value, writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    messaging.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(LogPrefix + "state send failed: " + e.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The length is checked before the sender, so a short payload is logged as
                // malformed whoever sent it.
                int remaining = reader.Length - reader.Position;
                if (remaining < StateWireBytes)
                {
                    LogMalformed("state", senderClientId, remaining + " of " + StateWireBytes + " bytes");
                    return;
                }
                // Only the server may send state. Rejections are logged at most once per 2
                // seconds.
                if (senderClientId != NetworkManager.ServerClientId)
                {
                    if (UnityEngine.Time.unscaledTime >= _nextRejectedLog)
                    {
                        _nextRejectedLog = UnityEngine.Time.unscaledTime + LogIntervalSeconds;
                        Plugin.Log?.LogMessage(LogPrefix + "rejected state from non-server sender=" + senderClientId);
                    }
                    return;
                }

                NetworkManager manager = NetworkManager.Singleton;
                // The host does not apply state received as a message.
                if (manager == null || manager.IsServer)
                {
                    return;
                }

                reader.ReadBytesSafe(ref _stateBuffer, StateWireBytes);
                if (!WallMountRules.TryDecodeState(_stateBuffer, out WallMountState state))
                {
                    LogMalformed("state", senderClientId, "bad weapon id, flags, size, pose row or pose");
                    return;
                }

                WallMountRuntime.OnStateReceived(in state);
            }
            catch (Exception e)
            {
                LogMalformed("state", senderClientId, e.Message);
            }
        }

        private static void OnOpenMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                int remaining = reader.Length - reader.Position;
                if (remaining < OpenMessageWireBytes)
                {
                    LogMalformed("open", senderClientId, remaining + " of " + OpenMessageWireBytes + " bytes");
                    return;
                }

                NetworkManager manager = NetworkManager.Singleton;
                // Only the server acts on open requests, and it ignores messages from its own
                // client id.
                if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
                {
                    return;
                }

                ulong weaponId;
                reader.ReadValueSafe(out weaponId);
                // An id of 0 is refused before it reaches the runtime.
                if (weaponId == 0UL)
                {
                    LogMalformed("open", senderClientId, "weapon id 0");
                    return;
                }

                WallMountRuntime.HostRequestOpen(weaponId, senderClientId);
            }
            catch (Exception e)
            {
                LogMalformed("open", senderClientId, e.Message);
            }
        }

        private static void TrySendSnapshotRequest(NetworkManager manager, CustomMessagingManager messaging)
        {
            // The latch must be armed, so that the handler for the host's reply is registered.
            if (!_snapshotOwed || manager == null || messaging == null || manager.IsServer || !manager.IsConnectedClient || !Latch.IsArmed)
            {
                return;
            }

            var writer = new FastBufferWriter(SnapshotMessageWireBytes, Allocator.Temp);
            try
            {
                byte marker = 0;
                writer.WriteValueSafe(ref marker);
                messaging.SendNamedMessage(SnapshotMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                // Cleared only after a successful send. If the send throws, the request stays owed
                // for the next RegisterHandlers call.
                _snapshotOwed = false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(LogPrefix + "snapshot request send failed: " + e.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnSnapshotMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                int remaining = reader.Length - reader.Position;
                if (remaining < SnapshotMessageWireBytes)
                {
                    LogMalformed("snapshot request", senderClientId, remaining + " of " + SnapshotMessageWireBytes + " bytes");
                    return;
                }

                byte marker;
                // The marker is read to consume the payload; its value is never checked.
                reader.ReadValueSafe(out marker);

                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
                {
                    return;
                }

                float now = UnityEngine.Time.unscaledTime;
                // Example: a request accepted at 10.0 s sets the next allowed time to 12.0. A
                // request at 11.5 is refused and one at 12.0 is accepted. Refused requests do not
                // move the window.
                if (NextSnapshotAt.TryGetValue(senderClientId, out float nextAt) && now < nextAt)
                {
                    if (now >= _nextSnapshotRateLog)
                    {
                        _nextSnapshotRateLog = now + LogIntervalSeconds;
                        Plugin.Log?.LogMessage(LogPrefix + "rate-limited snapshot request from client " + senderClientId);
                    }
                    return;
                }

                NextSnapshotAt[senderClientId] = now + SnapshotIntervalSeconds;
                WallMountRuntime.HostOnSnapshotRequest(senderClientId);
            }
            catch (Exception e)
            {
                LogMalformed("snapshot request", senderClientId, e.Message);
            }
        }

        /// <summary>
        /// One throttle is shared by all message kinds and senders. Only the first warning in each
        /// 2-second window is written, and the rest are dropped.
        /// </summary>
        private static void LogMalformed(string message, ulong senderClientId, string detail)
        {
            if (UnityEngine.Time.unscaledTime < _nextMalformedLog)
            {
                return;
            }
            _nextMalformedLog = UnityEngine.Time.unscaledTime + LogIntervalSeconds;
            Plugin.Log?.LogWarning(LogPrefix + "malformed " + message + " message from " + senderClientId + ": " + detail);
        }
    }
}
