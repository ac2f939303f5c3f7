/*
 * Holds the host-setting entries that ArmoryContentConfig binds: one WeaponContentSettings per
 * weapon id and one AmmoFamilySettings per ammo type, with no logic of their own. A field stays
 * null when the weapon's kind or the family does not bind it, and the readers in
 * ArmoryContentConfig check for null before each use.
 */
using BepInEx.Configuration;
using UnityEngine;
using BetterArmory;

namespace MelvoDex.Weapons
{
    // Per-save weapon values the host brings down.
    internal sealed class WeaponContentSettings
    {
        /// <summary>
        /// Null until bound. IsWeaponEnabled reads a null entry as enabled.
        /// </summary>
        internal HostSetting<bool> Enabled;
        internal HostSetting<bool> PurchasableInShop;
        internal HostSetting<int> ShopPrice;
        internal HostSetting<bool> SpawnsInInteriors;
        internal HostSetting<int> InteriorSpawnRarity;
        internal HostSetting<int> ScrapValue;
        internal HostSetting<int> EnemyDamageNear;
        internal HostSetting<int> EnemyDamageFar;
        /// <summary>
        /// Bound instead of the Near/Far pair, for a weapon that has an authored flat force.
        /// </summary>
        internal HostSetting<float> EnemyForce;
        // Enemy force caps per distance band.
        internal HostSetting<int> EnemyForceCapNear;
        internal HostSetting<int> EnemyForceCapMid;
        internal HostSetting<int> EnemyForceCapFar;
        internal HostSetting<int> PlayerDamageNear;
        internal HostSetting<int> PlayerDamageFar;
        /// <summary>
        /// Bound only for native weapons whose fire mode takes shot timing.
        /// </summary>
        internal HostSetting<int> MagazineSize;
        internal HostSetting<float> FireCadenceMultiplier;
        internal HostSetting<float> SpreadMultiplier;
        /// <summary>
        /// Weight and TwoHanded are bound for every weapon and default to its authored values.
        /// </summary>
        internal HostSetting<float> Weight;
        internal HostSetting<bool> TwoHanded;
        // --- Flame ---
        internal HostSetting<float> FlameEnemyDamagePerSecond;
        internal HostSetting<int> FlamePlayerDamage;
        internal HostSetting<float> FlamePlayerDamageIntervalSeconds;
        // --- Explosion / rockets ---
        internal HostSetting<float> ExplosionKillRange;
        internal HostSetting<float> ExplosionDamageRange;
        internal HostSetting<int> ExplosionPlayerDamage;
        internal HostSetting<int> DirectHitEnemyDamage;
        internal HostSetting<bool> RocketSelfDamage;
        internal HostSetting<float> ExplosionNoiseRange;
        internal HostSetting<float> ExplosionNoiseLoudness;
        // --- Rev and pull-start ---
        internal HostSetting<float> RevBudgetSeconds;
        internal HostSetting<float> PullDurationSeconds;
        internal HostSetting<float> DamageTickInterval;
        internal HostSetting<int> EnemyDamagePerTick;
        internal HostSetting<int> PlayerDamagePerTick;
        internal HostSetting<float> PullFailChance;
        internal HostSetting<int> PullsToStart;
        // --- Melee ---
        internal HostSetting<float> MeleeEnemyForce;
        internal HostSetting<float> MeleeSwingCadenceSeconds;
        internal HostSetting<int> MeleePlayerDamage;
        // --- Extinguisher ---
        internal HostSetting<float> ExtinguisherChargeSeconds;
        internal HostSetting<float> ExtinguisherRangeMetres;
        internal HostSetting<float> ExtinguisherSlowMultiplier;
        internal HostSetting<float> ExtinguisherSlowSeconds;
        internal HostSetting<bool> ExtinguisherBlindEnabled;
        internal HostSetting<float> ExtinguisherBlindSeconds;
    }

    // Per-save values of one storable ammo family.
    internal sealed class AmmoFamilySettings
    {
        /// <summary>
        /// Null for an unbound family, in which case IsAmmoInShop keeps that family out of the
        /// shop.
        /// </summary>
        internal HostSetting<bool> PurchasableInShop;
        internal HostSetting<int> ShopPrice;
        internal HostSetting<int> RoundsPerBox;
        internal HostSetting<bool> SpawnsInInteriors;
        internal HostSetting<int> InteriorSpawnRarity;
        // Per-save reserve ceiling.
        internal HostSetting<int> MaxReservePerPlayer;
        // Granted the first time a save's reserve loads; nothing is granted again.
        internal HostSetting<int> StartingReserve;
        // Policy toggles redirecting vanilla ammo into this storable reserve family.
        internal HostSetting<bool> VanillaShotgunSharesReserve;
        /// <summary>
        /// Bound only on the shotgun-shell family's object. The getters read a null entry as on.
        /// </summary>
        internal HostSetting<bool> VanillaShellsBecomeReserve;
        // How many reserve units one vanilla shell is worth under the policies above.
        internal HostSetting<int> RoundsPerVanillaShell;
    }
}
