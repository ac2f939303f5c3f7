using System;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Routes an existing config id to the allocation registry for its kind.
    /// </summary>
    internal static class WeaponRuntimeRegistry
    {
        /// <summary>
        /// Runs the registration pass of both registries; each returns at once when already done.
        /// </summary>
        internal static void TryRegisterAll()
        {
            WeaponRegistry.TryRegisterAll();
            NativeWeaponRegistry.TryRegisterAll();
        }

        internal static UnityEngine.GameObject PrefabFor(string configId)
        {
            WeaponConfig config = ExactConfig(configId);
            if (config == null) return null;
            // Native configs resolve through their own registry; both registries are keyed by
            // config.Id.
            return config.Native
                ? NativeWeaponRegistry.PrefabFor(config.Id)
                : WeaponRegistry.PrefabFor(config.Id);
        }

        internal static Item ItemFor(string configId)
        {
            WeaponConfig config = ExactConfig(configId);
            if (config == null) return null;
            return config.Native
                ? NativeWeaponRegistry.ItemFor(config.Id)
                : WeaponRegistry.ItemFor(config.Id);
        }

        private static WeaponConfig ExactConfig(string configId)
        {
            if (string.IsNullOrEmpty(configId)) return null;
            WeaponConfig config = WeaponCatalog.ById(configId);
            // The catalog result must carry exactly the requested id under ordinal comparison,
            // otherwise nothing is returned rather than another weapon's prefab or item.
            if (config == null || !string.Equals(config.Id, configId, StringComparison.Ordinal))
                return null;
            return config;
        }
    }
}
