using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Clones a vanilla object so that nothing on the clone runs before the caller has configured
    /// it: the copy is made under an inactive staging holder, switched off and only then moved
    /// under its parent (keeping the template's local pose). The caller activates it.
    /// </summary>
    internal static class VanillaCloneStaging
    {
        internal static GameObject CloneInactive(GameObject template, Transform parent, string name)
        {
            if (template == null) return null;
            var staging = new GameObject("ZENRIRIX_CloneStaging");
            staging.SetActive(false);
            try
            {
                GameObject clone = Object.Instantiate(template, staging.transform, false);
                clone.name = name;
                clone.SetActive(false);
                clone.transform.SetParent(parent, false);
                return clone;
            }
            finally
            {
                Object.Destroy(staging);
            }
        }
    }
}
