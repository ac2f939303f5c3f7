// Stand-in for the DawnLib plug-in: the hooks that put registered prefabs and items into the game's lists.
using UnityEngine;

namespace Dawn
{
    internal static class GameHooks
    {
        internal static void Install()
        {
        }

        internal static void AddNetworkPrefabs()
        {
        }

        internal static void AddItems()
        {
        }

        internal static void FixMixerGroups(GameObject prefab)
        {
        }
    }
}
