using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Attached to a weapon prefab alongside <see cref="ShotgunItem"/>. It keeps the weapon id and
/// exposes the vanilla component through <see cref="Shotgun"/> so the common item and network
/// abstractions never duplicate LGU's firing path.
/// </summary>
internal sealed class CyviMexItem : MonoBehaviour, IY4NGZFpWeapon
{
    /// <summary>The catalog id — the single source of the weapon's stats.</summary>
    public string ConfigId = "heavy_shotgun";

    /// <summary>
    /// A value of -1 is the initial state set here.
    /// </summary>
    internal int PendingShellsAfterReload = -1;

    private WeaponConfig _config;
    private ShotgunItem _shotgun;

    /// <summary>The definition of this weapon, resolved once.</summary>
    internal WeaponConfig Config => _config ?? (_config = WeaponCatalog.ById(ConfigId));

    /// <summary>The vanilla shotgun behaviour attached to this prefab.</summary>
    internal ShotgunItem Shotgun
    {
        get
        {
            // Unity's overloaded null check treats a destroyed cached ShotgunItem as null, so it
            // is looked up again.
            if (_shotgun != null)
                return _shotgun;
            // A destroyed component also compares equal to null, and calling GetComponent on it
            // would throw, so the getter returns null instead.
            if (this == null)
                return null;
            return _shotgun = GetComponent<ShotgunItem>();
        }
    }

    string IY4NGZFpWeapon.FpConfigId => ConfigId;
    GrabbableObject IY4NGZFpWeapon.FpGrabbable => Shotgun;
    ShotgunItem IY4NGZFpWeapon.FpLegacyShotgun => Shotgun;

    private void Awake()
    {
        _config = WeaponCatalog.ById(ConfigId);
        _shotgun = GetComponent<ShotgunItem>();
        // This only tops the loaded shells up to the configured magazine size and never lowers a
        // larger count.
        if (_shotgun != null && _config != null)
            _shotgun.shellsLoaded = Mathf.Max(_shotgun.shellsLoaded, _config.MagazineSize);
    }

    /// <summary>Applies an authoritative remote magazine snapshot without re-animating reloads.</summary>
    internal void ApplyAuthoritativeMagazine(int magazine, bool safetyOn)
    {
        ShotgunItem shotgun = Shotgun;
        WeaponConfig config = Config;
        // A reload in progress is not overwritten, and continuous-stream weapons ignore magazine
        // snapshots.
        if (shotgun == null || shotgun.isReloading ||
            (config != null && config.FireMode == WeaponFireMode.ContinuousStream))
            return;
        // Without a config the clamp only floors at zero. With MagazineSize 6, an incoming 8
        // becomes 6 and -3 becomes 0.
        int capacity = config != null ? config.MagazineSize : magazine;
        shotgun.shellsLoaded = Mathf.Clamp(magazine, 0, Mathf.Max(0, capacity));
        shotgun.safetyOn = safetyOn;
    }

    /// <summary>Adds the weapon's recoil after the vanilla shotgun body has fired.</summary>
    internal void OnFired(PlayerControllerB firedBy)
    {
        WeaponConfig config = Config;
        // Continuous-stream weapons get no kick or fire animation from this path.
        if (config == null || config.FireMode == WeaponFireMode.ContinuousStream)
            return;
        WeaponRecoil.ApplyKick(firedBy, config);
        WeaponFirstPersonAnimation.OnWeaponFired(this, firedBy, false);
    }
}
