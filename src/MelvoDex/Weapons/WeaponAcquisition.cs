using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    // The facts that decide whether ONE weapon can be obtained at all. Captured by the caller and
    // passed in, so the decisions below stay a pure function with no game types.
    internal readonly struct WeaponAcquisitionInput
    {
        /// <summary>
        /// Plain value capture. Nothing here is validated; the rules below read the fields as
        /// given.
        /// </summary>
        internal WeaponAcquisitionInput(
            bool enabled,
            bool bundlePresent,
            bool purchasableInShop,
            bool spawnsInInteriors,
            int interiorSpawnRarity)
        {
            Enabled = enabled;
            BundlePresent = bundlePresent;
            PurchasableInShop = purchasableInShop;
            SpawnsInInteriors = spawnsInInteriors;
            InteriorSpawnRarity = interiorSpawnRarity;
        }

        internal bool Enabled { get; }
        internal bool BundlePresent { get; }
        internal bool PurchasableInShop { get; }
        internal bool SpawnsInInteriors { get; }
        internal int InteriorSpawnRarity { get; }
    }

    // The shared rules for which gates an acquisition mode opens.
    internal static class WeaponAcquisition
    {
        // A mode with no shop panel is not inconsistent — its weapons never enter the retail STORE pass.
        internal static bool InShop(AcquisitionMode mode, in WeaponAcquisitionInput w)
        {
            // A disabled weapon, or one whose bundle is absent, is closed in every mode.
            if (!w.Enabled || !w.BundlePresent)
            {
                return false;
            }

            switch (mode)
            {
                case AcquisitionMode.Shop:
                case AcquisitionMode.Both:
                    return true;
                case AcquisitionMode.Custom:
                    return w.PurchasableInShop;
                // Found, and any other mode, never reaches the store.
                default:
                    return false;
            }
        }

        // Whether interior placement is even an option for this weapon/mode.
        internal static bool FindsAllowed(AcquisitionMode mode, in WeaponAcquisitionInput w)
        {
            if (!w.Enabled || !w.BundlePresent)
            {
                return false;
            }

            switch (mode)
            {
                case AcquisitionMode.Found:
                case AcquisitionMode.Both:
                    return true;

                // Custom owns BOTH gates; interiors follow their own flag, not the store flag.
                case AcquisitionMode.Custom:
                    return w.SpawnsInInteriors;

                default:
                    return false;
            }
        }

        // The resolved answer for THIS weapon under THIS mode — not a count of open switches.
        internal static bool FoundInInteriors(AcquisitionMode mode, in WeaponAcquisitionInput w)
        {
            // Allowed but with rarity zero or negative still means it never spawns.
            return FindsAllowed(mode, in w) && w.InteriorSpawnRarity > 0;
        }

        // "Is there ANY way to get this" — bought in the shop or found in interiors.
        internal static bool Obtainable(AcquisitionMode mode, in WeaponAcquisitionInput w)
        {
            return InShop(mode, in w) || FoundInInteriors(mode, in w);
        }

        // Weight handed to the interior spawner. Zero is "not in the pool".
        internal static int InteriorWeight(AcquisitionMode mode, in WeaponAcquisitionInput w)
        {
            if (!FoundInInteriors(mode, in w))
            {
                return 0;
            }

            // Always positive here, because FoundInInteriors required rarity > 0.
            return w.InteriorSpawnRarity;
        }

        // Ammo is not a weapon, and it is gone only when every weapon that could use it is unobtainable.
        // Shotgun shells are the exception when the weapons share the vanilla shotgun reserve, which the
        // store always stocks. The caller names its catalogue and how to read one weapon's facts, so this stays pure.
        internal static bool AmmoFamilyAvailable(
            WeaponAmmoType family,
            bool sharesVanillaShotgunReserve,
            AcquisitionMode mode,
            IReadOnlyList<WeaponConfig> weapons,
            Func<WeaponConfig, WeaponAcquisitionInput> facts)
        {
            // Grenades and molotovs are always available.
            if (family == WeaponAmmoType.Grenades || family == WeaponAmmoType.Molotovs)
            {
                return true;
            }

            // Shells under a shared reserve skip the weapon scan entirely.
            if (family == WeaponAmmoType.ShotgunShells && sharesVanillaShotgunReserve)
            {
                return true;
            }

            // With no catalogue or no reader, every non-exempt family reads as unavailable.
            if (weapons == null || facts == null)
            {
                return false;
            }

            for (int i = 0; i < weapons.Count; i++)
            {
                WeaponConfig w = weapons[i];
                // Null entries are skipped. The scan stops at the first obtainable weapon, so
                // facts runs at most once per matching weapon.
                if (w == null || w.AmmoType != family)
                {
                    continue;
                }

                if (Obtainable(mode, facts(w)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
