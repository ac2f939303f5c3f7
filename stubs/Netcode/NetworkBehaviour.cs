// Stand-in for Unity Netcode: NetworkBehaviour, a MonoBehaviour that answers network questions through the
// NetworkObject above it and the session's NetworkManager.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);

        /// <summary>
        /// This is always the singleton, whereas the engine takes the manager of the behaviour's
        /// NetworkObject when it has one.
        /// </summary>
        public NetworkManager NetworkManager => Unity.Netcode.NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        public bool IsOwner => NetworkObject != null && NetworkManager != null && NetworkManager.IsListening
            && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }
    }
}
