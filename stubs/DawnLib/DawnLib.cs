// Stand-in for the DawnLib plug-in: network prefab and item registration kept for the game's terminal and scrap spawn.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Dawn
{
    public static class DawnLib
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("DawnLib");
        internal static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        internal static readonly Dictionary<NamespacedKey<DawnItemInfo>, DawnItemInfo> Items = new Dictionary<NamespacedKey<DawnItemInfo>, DawnItemInfo>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            EnsureHooks();
            if (!NetworkPrefabs.Contains(prefab))
            {
                NetworkPrefabs.Add(prefab);
            }
            GameHooks.AddNetworkPrefabs();
        }

        public static void FixMixerGroups(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            EnsureHooks();
            GameHooks.FixMixerGroups(prefab);
        }

        public static DawnItemInfo DefineItem(NamespacedKey<DawnItemInfo> key, Item item, Action<ItemInfoBuilder> callback)
        {
            if (key == null || item == null)
            {
                throw new ArgumentNullException(key == null ? nameof(key) : nameof(item));
            }
            EnsureHooks();
            var info = new DawnItemInfo(key, item);
            callback?.Invoke(new ItemInfoBuilder(info));
            Items[key] = info;
            GameHooks.AddItems();
            return info;
        }

        internal static void EnsureHooks() => GameHooks.Install();
    }
}
