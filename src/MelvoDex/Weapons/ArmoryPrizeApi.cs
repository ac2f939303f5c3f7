/*
 * Exposes the registered weapons and ammo pickups as prizes, by string id, for outside callers.
 * Each getter first calls the relevant TryRegisterAll so registry lookups see registered content.
 * It then reads configs from the catalogs and items and prefabs from the runtime registries. Every
 * public entry point catches its own exceptions, logs them through Warn and returns a neutral
 * value: an empty array, null, or the id passed in.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using BetterArmory;

namespace MelvoDex.Weapons
{
    public static class ArmoryPrizeApi
    {
        public const int ProtocolVersion = 1;
        /// <summary>
        /// This shared empty array is returned on any enumeration failure, so callers get an empty
        /// list rather than null.
        /// </summary>
        private static readonly string[] NoIds = Array.Empty<string>();

        public static string[] GetWeaponPrizeIds()
        {
            try
            {
                WeaponRuntimeRegistry.TryRegisterAll();
                List<string> ids = new List<string>();
                foreach (WeaponConfig cfg in WeaponCatalog.AllRegistered())
                {
                    // A weapon is offered only when its config has both a registered item and a
                    // prefab and its asset bundle is not hidden as missing. A config lacking
                    // either is skipped silently.
                    if (cfg == null || WeaponRuntimeRegistry.ItemFor(cfg.Id) == null || WeaponRuntimeRegistry.PrefabFor(cfg.Id) == null || NativeWeaponRegistry.IsHiddenForMissingBundle(cfg)) continue;
                    ids.Add(cfg.Id);
                }
                return ids.ToArray();
            }
            catch (Exception ex) { Warn("weapon prize enumeration", ex); return NoIds; }
        }

        public static string GetWeaponDisplayName(string weaponId)
        {
            // ById can return a config whose Id differs from the one asked for, so the id is
            // compared again. If the ids differ, or the display name is blank, the raw id is
            // returned.
            try { WeaponConfig cfg = WeaponCatalog.ById(weaponId); return cfg != null && cfg.Id == weaponId && !string.IsNullOrWhiteSpace(cfg.DisplayName) ? cfg.DisplayName : weaponId; }
            catch (Exception ex) { Warn("weapon display name", ex); return weaponId; }
        }

        public static GameObject GetWeaponPrizePrefab(string weaponId)
        {
            try { WeaponRuntimeRegistry.TryRegisterAll(); return WeaponRuntimeRegistry.PrefabFor(weaponId); }
            catch (Exception ex) { Warn("weapon prize prefab", ex); return null; }
        }

        public static Item GetWeaponItem(string weaponId)
        {
            try { WeaponRuntimeRegistry.TryRegisterAll(); return WeaponRuntimeRegistry.ItemFor(weaponId); }
            catch (Exception ex) { Warn("weapon item", ex); return null; }
        }

        /// <summary>
        /// Fills a freshly spawned prize instance to a full magazine. A shotgun gets shellsLoaded
        /// set, and a weapon with a CyviMexBase component gets Magazine set. An instance with both
        /// gets both. Unknown or mismatched ids leave the instance untouched.
        /// </summary>
        public static void InitializeWeaponPrize(GameObject instance, string weaponId)
        {
            if (instance == null) return;
            try
            {
                WeaponConfig cfg = WeaponCatalog.ById(weaponId);
                if (cfg == null || cfg.Id != weaponId) return;
                ShotgunItem shotgun = instance.GetComponent<ShotgunItem>();
                if (shotgun != null) shotgun.shellsLoaded = cfg.MagazineSize;
                CyviMexBase weapon = instance.GetComponent<CyviMexBase>();
                if (weapon != null) weapon.Magazine = cfg.MagazineSize;
            }
            catch (Exception ex) { Warn("weapon prize initialisation", ex); }
        }

        /// <summary>
        /// Emits three tokens per non-null config, in catalog order, for example "id", "item",
        /// "no-prefab". Unlike the other getters it does not call TryRegisterAll, so the tokens
        /// reflect whatever is registered at the time of the call.
        /// </summary>
        public static string[] GetWeaponFingerprintTokens()
        {
            try
            {
                List<string> tokens = new List<string>();
                foreach (WeaponConfig cfg in WeaponCatalog.AllRegistered())
                {
                    if (cfg == null) continue;
                    tokens.Add(cfg.Id);
                    tokens.Add(WeaponRuntimeRegistry.ItemFor(cfg.Id) != null ? "item" : "no-item");
                    tokens.Add(WeaponRuntimeRegistry.PrefabFor(cfg.Id) != null ? "prefab" : "no-prefab");
                }
                return tokens.ToArray();
            }
            catch (Exception ex) { Warn("weapon fingerprint", ex); return NoIds; }
        }

        /// <summary>
        /// Mirrors GetWeaponPrizeIds for ammo. Here the hidden check is made per ammo family
        /// (cfg.AmmoType) rather than per config.
        /// </summary>
        public static string[] GetAmmoPrizeIds()
        {
            try
            {
                AmmoPickupRegistry.TryRegisterAll();
                List<string> ids = new List<string>();
                foreach (AmmoPickupConfig cfg in AmmoPickupCatalog.All())
                {
                    if (cfg == null || AmmoPickupRegistry.ItemFor(cfg.Id) == null || AmmoPickupRegistry.PrefabFor(cfg.Id) == null || NativeWeaponRegistry.IsAmmoFamilyHiddenForMissingBundle(cfg.AmmoType)) continue;
                    ids.Add(cfg.Id);
                }
                return ids.ToArray();
            }
            catch (Exception ex) { Warn("ammo prize enumeration", ex); return NoIds; }
        }

        public static string GetAmmoDisplayName(string pickupId)
        {
            // Uses the same id re-check and blank-name fallback as GetWeaponDisplayName.
            try { AmmoPickupConfig cfg = AmmoPickupCatalog.ById(pickupId); return cfg != null && cfg.Id == pickupId && !string.IsNullOrWhiteSpace(cfg.DisplayName) ? cfg.DisplayName : pickupId; }
            catch (Exception ex) { Warn("ammo display name", ex); return pickupId; }
        }

        public static GameObject GetAmmoPrizePrefab(string pickupId)
        {
            try { AmmoPickupRegistry.TryRegisterAll(); return AmmoPickupRegistry.PrefabFor(pickupId); }
            catch (Exception ex) { Warn("ammo prize prefab", ex); return null; }
        }

        public static Item GetAmmoItem(string pickupId)
        {
            try { AmmoPickupRegistry.TryRegisterAll(); return AmmoPickupRegistry.ItemFor(pickupId); }
            catch (Exception ex) { Warn("ammo item", ex); return null; }
        }

        /// <summary>
        /// Logs only ex.Message, so the stack trace of the swallowed exception is not kept.
        /// </summary>
        private static void Warn(string what, Exception ex)
        {
            BetterArmory.Plugin.Log?.LogWarning($"[ArmoryPrizeApi] {what} failed safely: {ex.Message}");
        }
    }
}
