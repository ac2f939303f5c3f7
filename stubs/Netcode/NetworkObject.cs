// Stand-in for Unity Netcode: NetworkObject, the network identity of a GameObject. The server spawns it (a unique id,
// listed in the spawn manager, OnNetworkSpawn on its behaviours), gives its ownership away and despawns it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        // Derived from the prefab by its maker; the plug-in sets it through reflection.
        public uint GlobalObjectIdHash;

        public bool SynchronizeTransform = true;
        public bool SceneMigrationSynchronization = true;
        public bool SpawnWithObservers = true;
        public bool DontDestroyWithOwner;
        public bool AutoObjectParentSync = true;

        public ulong NetworkObjectId { get; private set; }

        public ulong OwnerClientId { get; private set; }

        public bool IsSpawned { get; private set; }

        // Not inlined, so that a patch on Spawn sees every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(bool destroyWithScene = false)
        {
            BeginSpawn(ServerManager("spawn"), NetworkManager.ServerClientId);
        }

        internal void BeginSpawn(NetworkManager manager, ulong ownerClientId)
        {
            if (IsSpawned)
            {
                throw new InvalidOperationException($"'{name}' is already spawned.");
            }
            NetworkObjectId = manager.SpawnManager.NextNetworkObjectId++;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in OwnBehaviours())
            {
                behaviour.OnNetworkSpawn();
            }
        }

        public void Despawn(bool destroy = true)
        {
            ServerManager("despawn");
            if (!IsSpawned)
            {
                throw new InvalidOperationException($"'{name}' is not spawned.");
            }
            EndSpawn();
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            NetworkManager manager = ServerManager("change the ownership of");
            if (!IsSpawned)
            {
                throw new InvalidOperationException($"'{name}' is not spawned.");
            }
            if (!manager.ConnectedClients.ContainsKey(newOwnerClientId))
            {
                throw new InvalidOperationException($"Client {newOwnerClientId} is not connected.");
            }
            OwnerClientId = newOwnerClientId;
        }

        // Destroying a spawned object despawns it, as the session forgets it.
        private void OnDestroy()
        {
            if (IsSpawned)
            {
                EndSpawn();
            }
        }

        internal void EndSpawn()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.SpawnManager != null)
            {
                manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            }
            IsSpawned = false;
            foreach (NetworkBehaviour behaviour in OwnBehaviours())
            {
                behaviour.OnNetworkDespawn();
            }
        }

        private static NetworkManager ServerManager(string action)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                throw new InvalidOperationException($"Cannot {action} a NetworkObject without a running session.");
            }
            if (!manager.IsServer)
            {
                throw new InvalidOperationException($"Only the server can {action} a NetworkObject.");
            }
            return manager;
        }

        // The behaviours on this object and its children that are not under a nested NetworkObject.
        private List<NetworkBehaviour> OwnBehaviours()
        {
            var own = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject == this)
                {
                    own.Add(behaviour);
                }
            }
            return own;
        }
    }
}
