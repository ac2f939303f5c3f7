// Stand-in for Unity Netcode: the network configuration's list of registered network prefabs.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => _prefabs;

        public void Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab?.Prefab == null)
            {
                throw new System.ArgumentException("A network prefab needs a prefab object.");
            }
            if (networkPrefab.Prefab.GetComponent<NetworkObject>() == null)
            {
                throw new System.ArgumentException($"Prefab '{networkPrefab.Prefab.name}' has no NetworkObject.");
            }
            if (!Contains(networkPrefab.Prefab))
            {
                _prefabs.Add(networkPrefab);
            }
        }

        public bool Contains(GameObject prefab)
        {
            foreach (NetworkPrefab entry in _prefabs)
            {
                if (entry.Prefab == prefab)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// This holds only the prefab, whereas the engine's entry also carries the override settings
    /// for replacing one prefab with another.
    /// </summary>
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }
}
