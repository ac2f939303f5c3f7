// Stand-in for the Unity engine: keyed value lists behind materials, renderers and particle modules. Lists (not
// dictionaries) so that Instantiate gives a clone its own copy.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PropertyList
    {
        internal static bool TryGet<TKey>(List<KeyValuePair<TKey, object>> list, TKey key, out object value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (EqualityComparer<TKey>.Default.Equals(list[i].Key, key))
                {
                    value = list[i].Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        internal static void Set<TKey>(List<KeyValuePair<TKey, object>> list, TKey key, object value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (EqualityComparer<TKey>.Default.Equals(list[i].Key, key))
                {
                    list[i] = new KeyValuePair<TKey, object>(key, value);
                    return;
                }
            }
            list.Add(new KeyValuePair<TKey, object>(key, value));
        }
    }
}
