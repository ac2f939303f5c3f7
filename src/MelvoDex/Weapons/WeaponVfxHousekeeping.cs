using UnityEngine;
namespace MelvoDex.Weapons;

/// <summary>
/// Per-frame housekeeping for the weapon's own transient VFX.
///
/// <para>The driver object is a scene-less
/// <c>HideFlags.HideAndDontSave</c> singleton created once.</para>
/// </summary>
internal static class WeaponVfxHousekeeping
{
    private sealed class WeaponVfxHousekeepingBehaviour : MonoBehaviour
    {
        private void Update()
        {
            WeaponMuzzleFlash.RetireExpiredExternal();
            WeaponImpactEffects.RetireExpiredExternal();
            WeaponBulletHoleDecals.UpdateExternal();
        }
    }


    private static WeaponVfxHousekeepingBehaviour _driver;

    /// <summary>
    /// Repeated calls do nothing while the driver lives. A destroyed driver is recreated.
    /// </summary>
    internal static void EnsureDriver()
    {
        if (_driver != null)
        {
            return;
        }

        GameObject go = new GameObject("CyviMexVfxHousekeeping");
        // Survives scene loads, is hidden from the hierarchy, and is never saved.
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        _driver = go.AddComponent<WeaponVfxHousekeepingBehaviour>();
    }
}
