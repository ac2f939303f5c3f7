/*
 * Carries the host-settings handshake over Netcode named messages. RegisterHandlers is retried
 * from the per-frame Tick until the latch arms. On the server it registers the request handler; on
 * a client it registers the snapshot handler. It then restores this player's own settings and
 * starts the client's wait. A joiner asks through SendRequest, which is handed to
 * ArmoryHostSettingsClient as its send callback. On the host, OnRequest passes each request
 * through the audit's per-peer limit, encodes the settings and replies with a 4-byte length
 * followed by the bytes. On the client, OnSnapshot checks and applies them and tells the client
 * whether they arrived or could not be read. On the host, connect and disconnect callbacks feed
 * the audit, whose due alarms are logged as silent clients; Reset clears all of this after a lobby
 * is left.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace BetterArmory
{
    /// <summary>
    /// The wire side of the host settings handshake: a joiner sends an empty request to
    /// the server, and the host answers with a length-prefixed snapshot of its settings.
    /// Keep protocol decisions in ArmoryHostSettingsClient and ArmoryHostSettingsAudit;
    /// this class is only the glue to the named-message transport.
    /// </summary>
    internal static class ArmoryHostSettingsNet
    {
        /// <summary>
        /// Named messages are matched by these exact strings. Peers built with different names
        /// never reach each other's handlers, so changing one means older peers stop exchanging
        /// these messages.
        /// </summary>
        internal const string RequestMessage = "BetterArmory_HostSettings_Request_v1";
        internal const string SnapshotMessage = "BetterArmory_HostSettings_Snapshot_v1";

        /// <summary>
        /// The cap is applied on both sides: OnRequest refuses to send a larger encoding, and
        /// TryReadPayload rejects any declared length above it.
        /// </summary>
        private const int MaxPayloadBytes = 65536;

        /// <summary>
        /// Gates RegisterHandlers on each pass. It is disarmed again by a failed registration and
        /// by Reset, so a new session registers again.
        /// </summary>
        private static readonly MelvoDex.NamedMessageLatch Latch = new MelvoDex.NamedMessageLatch();

        /// <summary>
        /// Both objects read Time.unscaledTime, so the game's time scale does not stretch their
        /// timings. The client gets SendRequest to ask the host, and FallBack to report why the
        /// host's settings were not used.
        /// </summary>
        private static readonly ArmoryHostSettingsClient Client =
            new ArmoryHostSettingsClient(
                () => Time.unscaledTime,
                SendRequest,
                error => FallBack(error));

        /// <summary>
        /// Passing NetworkManager.ServerClientId as the host id means the host's own connection
        /// never queues a grace alarm.
        /// </summary>
        private static readonly ArmoryHostSettingsAudit Audit =
            new ArmoryHostSettingsAudit(
                () => Time.unscaledTime,
                hostClientId: NetworkManager.ServerClientId,
                reportSilent: ReportSilentClient);

        internal static void RegisterHandlers()
        {
            NetworkManager network = NetworkManager.Singleton;
            // Not here yet; harmless, because Tick polls for exactly this.
            if (network == null) return;

            CustomMessagingManager manager = network.CustomMessagingManager;
            // Arms only on a messaging object that is not shutting down; anything else
            // is transitional — the next connect or Tick retries.
            if (manager == null || !Latch.TryArm(manager, network.ShutdownInProgress))
                return;

            // Read once so the handler choice and the later role-specific setup agree.
            bool server = network.IsServer;
            try
            {
                // Each side registers only the one message it receives: the server takes requests
                // and a client takes snapshots.
                if (server)
                    manager.RegisterNamedMessageHandler(RequestMessage, OnRequest);
                else
                    manager.RegisterNamedMessageHandler(SnapshotMessage, OnSnapshot);
            }
            catch (Exception error)
            {
                // Leave the latch open so the next Tick can try again instead of
                // joining a session that has no handler.
                Latch.Disarm();
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings handler registration failed: {error.Message}");
                return;
            }

            Plugin.Log?.LogInfo(server
                ? "[BetterArmory] Hosting: this lobby plays with this player's Better Armory settings."
                : "[BetterArmory] Joined a lobby: waiting for the host's Better Armory settings.");

            try
            {
                // Runs only after a successful registration. The audit forgets the previous
                // session's peers, and this player's own settings apply until a snapshot arrives.
                // The host subscribes to connect callbacks, while a client drops any subscription
                // left from hosting before.
                Audit.Clear();
                ArmoryHostSettings.UseOwnSettings();
                Client.StartLobby(server);
                if (server) WatchClients(network);
                else UnwatchClients();
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Starting the lobby's Better Armory settings failed: {error.Message}");
            }

            // Published even when starting threw, so the UI flag matches whatever state the client
            // is now in.
            PublishWait();
        }

        /// <summary>
        /// Polled every frame: registers the handlers once a session allows it, advances
        /// the wait for the host's settings and fires due silent-client reports.
        /// </summary>
        internal static void Tick()
        {
            // Called every frame, so a session that was not ready at connect time, or whose
            // registration threw and disarmed the latch, still gets its handler.
            RegisterHandlers();

            // The wait is advanced only while it runs. Its state is republished each frame so the
            // UI flag drops in the same frame the wait ends.
            if (Client.Waiting)
            {
                try
                {
                    Client.Tick();
                }
                catch (Exception error)
                {
                    Plugin.Log?.LogWarning($"[BetterArmory] Host settings wait failed: {error.Message}");
                }

                PublishWait();
            }

            // On a client nothing is ever queued, because only the host subscribes to connect
            // callbacks.
            if (Audit.PendingCount == 0) return;
            try
            {
                Audit.Tick();
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings audit failed: {error.Message}");
            }
        }

        /// <summary>
        /// Returns to this player's own settings and forgets the per-session state, called
        /// after a lobby is left: a stale snapshot must not survive into the next lobby.
        ///
        /// Also disarms the handler latch, so the next session registers its handlers
        /// again.
        /// </summary>
        internal static void Reset()
        {
            // Disarming first lets the next session's RegisterHandlers run again. Client.Leave
            // comes before PublishWait so the UI flag is cleared. The last two steps each have
            // their own try, so a failure restoring settings still lets the callbacks be removed.
            Latch.Disarm();
            Client.Leave();
            PublishWait();
            Audit.Clear();

            try { ArmoryHostSettings.UseOwnSettings(); }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Returning to this player's Better Armory settings failed: {error.Message}");
            }

            try { UnwatchClients(); }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings audit unsubscribe failed: {error.Message}");
            }
        }

        /// <summary>
        /// Mirrors the wait onto ArmoryContentConfig, so the armory UI can hold back
        /// while the host's settings are awaited.
        /// </summary>
        private static void PublishWait() =>
            MelvoDex.Weapons.ArmoryContentConfig.WaitingForHostSettings = Client.Waiting;

        private static void SendRequest()
        {
            NetworkManager network = NetworkManager.Singleton;
            // No request is sent from the host, before the connection is complete, or without a
            // messaging object.
            if (network == null || network.IsServer || !network.IsConnectedClient) return;
            CustomMessagingManager manager = network.CustomMessagingManager;
            if (manager == null) return;

            try
            {
                // The request has no payload: a zero-size writer whose Temp allocation is released
                // when the using block ends.
                using (FastBufferWriter writer = new FastBufferWriter(0, Allocator.Temp, -1))
                    manager.SendNamedMessage(
                        RequestMessage,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings request failed: {error.Message}");
            }
        }

        // Server side: the sender id is the requesting client's id.
        private static void OnRequest(ulong senderId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Requests are also ignored while the server shuts down.
            if (network == null || !network.IsServer || network.ShutdownInProgress) return;
            CustomMessagingManager manager = network.CustomMessagingManager;
            if (manager == null) return;

            // A request settles the peer's grace alarm; a peer answered moments ago is
            // not answered again.
            if (!Audit.TryAnswer(senderId)) return;

            // TryAnswer has already cleared this peer's grace alarm. With requests at 10.0, 10.4
            // and 11.2 s, the first is answered, the second refused (0.4 < 1) and the third
            // answered (1.2 ≥ 1). Encoding happens only after this check, so refused requests cost
            // no encode.
            byte[] data;
            try
            {
                data = ArmoryHostSettings.Encode();
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Encoding the host's Better Armory settings failed: {error.Message}");
                return;
            }

            // An oversized encoding gets no reply at all; the requester is left to whatever its
            // client does when no snapshot comes.
            if (data.Length > MaxPayloadBytes)
            {
                Plugin.Log?.LogWarning(
                    $"[BetterArmory] This host's Better Armory settings encode to {data.Length} bytes, over the " +
                    $"{MaxPayloadBytes}-byte limit; client {senderId} plays with its own settings.");
                return;
            }

            // Length-prefixed, so the client can check the size before reading.
            try
            {
                // Capacity is the 4-byte int prefix plus the data, so 1000 encoded bytes need a
                // 1004-byte buffer.
                using (FastBufferWriter writer = new FastBufferWriter(4 + data.Length, Allocator.Temp, -1))
                {
                    int length = data.Length;
                    writer.WriteValueSafe(in length);
                    writer.WriteBytesSafe(data);
                    manager.SendNamedMessage(
                        SnapshotMessage,
                        senderId,
                        writer,
                        NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Sending the host's Better Armory settings failed: {error.Message}");
            }
        }

        // Client side: a snapshot is accepted only from the server.
        private static void OnSnapshot(ulong senderId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            // A host ignores snapshots, and so does a client that is shutting down.
            if (network == null || network.IsServer || network.ShutdownInProgress) return;
            if (senderId != NetworkManager.ServerClientId) return;

            try
            {
                // Captured before applying so the log below can tell whether TryApplySnapshot
                // changed the settings.
                int held = ArmoryHostSettings.Revision;
                // Both failure paths share problem. TryReadPayload fills it from the length check
                // or a caught exception, and TryApplySnapshot fills it through its own out
                // parameter. Either way the client is told the snapshot was unreadable.
                if (!TryReadPayload(reader, out byte[] data, out string problem)
                    || !ArmoryHostSettings.TryApplySnapshot(data, out problem))
                {
                    Client.SnapshotUnreadable(
                        "the host's Better Armory settings could not be read (" + problem + ")");
                }
                else
                {
                    Client.SnapshotArrived();
                    // Log only when the snapshot actually replaced this player's settings.
                    if (ArmoryHostSettings.Revision != held)
                        Plugin.Log?.LogInfo(
                            $"[BetterArmory] Using the host's Better Armory settings in this lobby " +
                            $"({ArmoryHostSettings.SnapshotKeyCount} keys, {ArmoryHostSettings.SnapshotSkippedCount} skipped).");
                }
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Applying the host's Better Armory settings failed: {error.Message}");
            }

            // Published after every snapshot, even one that failed or threw, since the calls above
            // can end the client's wait.
            PublishWait();
        }

        private static bool TryReadPayload(FastBufferReader reader, out byte[] data, out string problem)
        {
            data = null;
            problem = null;
            try
            {
                reader.ReadValueSafe(out int length);
                // The declared length must be positive, within the cap, and no more than the bytes
                // left after the prefix. In a 104-byte message the prefix leaves Position at 4, so
                // a declared 100 is read and 101 is rejected.
                if (length <= 0 || length > MaxPayloadBytes || length > reader.Length - reader.Position)
                {
                    problem = $"the message declares {length} bytes";
                    return false;
                }
                data = new byte[length];
                reader.ReadBytesSafe(ref data, length);
                return true;
            }
            catch (Exception error)
            {
                // Any read failure becomes a problem string, not an exception, so OnSnapshot
                // reports it the same way as a bad length.
                problem = error.Message;
                return false;
            }
        }

        /// <summary>
        /// Always logs the reason. The on-screen tip is shown only when a HUD exists; otherwise the
        /// log is all that remains.
        /// </summary>
        private static void FallBack(string reason)
        {
            Plugin.Log?.LogWarning($"[BetterArmory] This lobby plays with this player's own Better Armory settings: {reason}.");
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
                hud.DisplayTip("BETTER ARMORY", "The host's settings did not arrive; yours apply in this lobby.", true, false, "LC_Tip1");
        }

        /// <summary>
        /// Called by Audit.Tick once per due alarm. The grace is formatted without decimals, so the
        /// message reads "60 s".
        /// </summary>
        private static void ReportSilentClient(ulong clientId)
        {
            Plugin.Log?.LogWarning(
                $"[BetterArmory] {PlayerName(clientId)} (client {clientId}) has not asked for this host's Better Armory " +
                $"settings {ArmoryHostSettingsAudit.NoRequestGraceSeconds:0} s after joining; it probably runs an older " +
                $"Better Armory and plays with its own settings.");
        }

        /// <summary>
        /// Matches players by actualClientId among StartOfRound's player scripts. It falls back to
        /// "A player" when there is no round, no match, or only an empty username.
        /// </summary>
        private static string PlayerName(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null) return "A player";

            for (int index = 0; index < players.Length; index++)
            {
                PlayerControllerB player = players[index];
                if (player != null && player.actualClientId == clientId && !string.IsNullOrEmpty(player.playerUsername))
                    return player.playerUsername;
            }
            return "A player";
        }

        /// <summary>
        /// Remembers which NetworkManager holds the subscriptions, so UnwatchClients removes them
        /// from that same instance.
        /// </summary>
        private static NetworkManager _callbackManager;

        // Only ever watched on a lobby's host.
        private static void WatchClients(NetworkManager network)
        {
            // Unsubscribing first keeps a repeated host registration from adding the handlers
            // twice.
            UnwatchClients();
            network.OnClientConnectedCallback += OnClientConnected;
            network.OnClientDisconnectCallback += OnClientDisconnected;
            _callbackManager = network;
        }

        private static void UnwatchClients()
        {
            if (_callbackManager == null) return;
            _callbackManager.OnClientConnectedCallback -= OnClientConnected;
            _callbackManager.OnClientDisconnectCallback -= OnClientDisconnected;
            _callbackManager = null;
        }

        private static void OnClientConnected(ulong clientId)
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                // The role is checked when the callback fires, so a connect arriving during
                // shutdown queues no alarm.
                if (network != null && network.IsServer && !network.ShutdownInProgress)
                    Audit.ClientConnected(clientId);
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings audit (connect) failed: {error.Message}");
            }
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            // No role check is needed: when nothing is pending or answered for this id, nothing is
            // removed.
            try { Audit.ClientDisconnected(clientId); }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Host settings audit (disconnect) failed: {error.Message}");
            }
        }
    }
}
