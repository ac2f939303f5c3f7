// Stand-in for Unity Netcode: NetworkManager. One process is one peer: it starts as host (server and local client 0)
// or as a client with the id the host's part set; the host's part connects and disconnects remote client ids.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> _connectedIds = new List<ulong>();
        private readonly Dictionary<ulong, NetworkClient> _connectedClients = new Dictionary<ulong, NetworkClient>();
        private ulong _clientIdOnStart = 1;
        private float _sessionStartTime;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;

        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }

        public bool IsClient { get; private set; }

        public bool IsListening { get; private set; }

        public bool IsConnectedClient { get; private set; }

        public bool ShutdownInProgress { get; private set; }

        public ulong LocalClientId { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; private set; }

        /// <summary>
        /// In the engine a client may not read ConnectedClients; here a client can read both lists,
        /// which hold the host (0) and this peer.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedIds;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _connectedClients;

        // Seconds since the session started, on the engine's frame clock (one clock for the whole process).
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.time - _sessionStartTime : 0f);

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening)
            {
                Shutdown();
            }
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public bool StartHost()
        {
            if (IsListening)
            {
                return false;
            }
            Begin(ServerClientId, server: true);
            return true;
        }

        /// <summary>
        /// The client is connected at once under the id from SetClientId, and its connect callback
        /// fires before this returns; the engine only connects and calls back once the host has
        /// approved the client.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening)
            {
                return false;
            }
            Begin(_clientIdOnStart, server: false);
            return true;
        }

        /// <summary>
        /// Everything is torn down before this returns, and each spawned object is despawned; the
        /// engine only sets ShutdownInProgress here and finishes the shutdown on a later frame.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }
            ShutdownInProgress = true;
            try
            {
                foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                {
                    networkObject.EndSpawn();
                }
            }
            finally
            {
                SpawnManager = null;
                CustomMessagingManager = null;
                _connectedIds.Clear();
                _connectedClients.Clear();
                IsServer = false;
                IsClient = false;
                IsListening = false;
                IsConnectedClient = false;
                ShutdownInProgress = false;
            }
        }

        // Host's part: the client id this peer takes at its next StartClient.
        public void SetClientId(ulong clientId)
        {
            if (clientId == ServerClientId)
            {
                throw new ArgumentException("Client id 0 is the host's.", nameof(clientId));
            }
            _clientIdOnStart = clientId;
        }

        // Host's part: a remote peer joins the session; the connect callbacks fire.
        public void ConnectClient(ulong clientId)
        {
            if (!IsListening)
            {
                throw new InvalidOperationException("No session is running.");
            }
            if (_connectedClients.ContainsKey(clientId))
            {
                throw new InvalidOperationException($"Client {clientId} is already connected.");
            }
            AddClient(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        // Host's part: a remote peer leaves the session; the disconnect callbacks fire.
        public void DisconnectClient(ulong clientId)
        {
            if (clientId == LocalClientId || !_connectedClients.Remove(clientId))
            {
                throw new InvalidOperationException($"Client {clientId} is not a connected remote client.");
            }
            _connectedIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        private void Begin(ulong localClientId, bool server)
        {
            Singleton = this;
            LocalClientId = localClientId;
            IsServer = server;
            IsClient = true;
            IsListening = true;
            _sessionStartTime = Time.time;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            if (!server)
            {
                AddClient(ServerClientId);
            }
            AddClient(localClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(localClientId);
        }

        private void AddClient(ulong clientId)
        {
            _connectedIds.Add(clientId);
            _connectedClients.Add(clientId, new NetworkClient { ClientId = clientId });
        }
    }

    /// <summary>
    /// This holds only the id, whereas the engine's client also holds its player object and owned
    /// objects.
    /// </summary>
    public class NetworkClient
    {
        public ulong ClientId;
    }

    /// <summary>
    /// This holds seconds only, whereas the engine's NetworkTime also carries a tick and a tick
    /// rate.
    /// </summary>
    public struct NetworkTime
    {
        private readonly double _time;

        public NetworkTime(double time)
        {
            _time = time;
        }

        public float TimeAsFloat => (float)_time;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal ulong NextNetworkObjectId = 1;
    }
}
