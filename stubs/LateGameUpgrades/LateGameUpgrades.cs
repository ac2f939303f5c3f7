// Stand-in for the Late Game Upgrades plug-in: the upgrade bus, the firearm and player upgrades and their terminal text.
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.Misc.Upgrades;
using MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Enemies;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.Shotgun;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player;

namespace MoreShipUpgrades
{
    // The upgrade levels come from this plug-in's config file (the host's part writes them, as a bought upgrade would).
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "LateGameUpgrades", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            BaseUpgrade.Levels[HollowPoint.UpgradeName] = Config.Bind("Levels", HollowPoint.UpgradeName, 0, "Bought level").Value;
            BaseUpgrade.Levels[LongBarrel.UpgradeName] = Config.Bind("Levels", LongBarrel.UpgradeName, 0, "Bought level").Value;
            BaseUpgrade.Levels[SleightOfHand.UpgradeName] = Config.Bind("Levels", SleightOfHand.UpgradeName, 0, "Bought level").Value;
            BaseUpgrade.Levels[SilverBullets.UpgradeName] = Config.Bind("Levels", SilverBullets.UpgradeName, 0, "Bought level").Value;
            BaseUpgrade.Levels[BulletResistance.UpgradeName] = Config.Bind("Levels", BulletResistance.UpgradeName, 0, "Bought level").Value;
            var configuration = new LategameConfiguration();
            configuration.SilverBulletsConfiguration.Enabled = Config.Bind(SilverBullets.UpgradeName, "Enabled", true, "Enable the upgrade");
            UpgradeBus.Instance = gameObject.AddComponent<UpgradeBus>();
            UpgradeBus.Instance.PluginConfiguration = configuration;
        }

        // The terminal's upgrade store lists each upgrade with its info text.
        private void Start()
        {
            var prices = new[] { 300, 400, 500 };
            Logger.LogInfo("Store: " + new HollowPoint().GetDisplayInfo(500, 3, prices));
            Logger.LogInfo("Store: " + new LongBarrel().GetDisplayInfo(400, 3, prices));
            Logger.LogInfo("Store: " + new SleightOfHand().GetDisplayInfo(300, 3, prices));
            Logger.LogInfo("Store: " + new SilverBullets().GetDisplayInfo(600));
        }
    }

    public class LategameConfiguration
    {
        public UpgradeToggle SilverBulletsConfiguration { get; } = new UpgradeToggle();
    }

    public class UpgradeToggle
    {
        public ConfigEntry<bool> Enabled { get; set; }
    }
}

namespace MoreShipUpgrades.Managers
{
    public class UpgradeBus : MonoBehaviour
    {
        public static UpgradeBus Instance { get; internal set; }

        public LategameConfiguration PluginConfiguration { get; internal set; }
    }
}

namespace MoreShipUpgrades.Misc.Upgrades
{
    public abstract class BaseUpgrade
    {
        internal static readonly System.Collections.Generic.Dictionary<string, int> Levels = new System.Collections.Generic.Dictionary<string, int>();

        public static bool GetActiveUpgrade(string upgradeName) => Level(upgradeName) > 0;

        internal static int Level(string upgradeName) => Levels.TryGetValue(upgradeName, out int level) ? level : 0;

        internal static string TierText(string effect, int initialPrice, int maxLevels, int[] incrementalPrices, Func<int, string> gain)
        {
            string text = "";
            for (int level = 0; level <= maxLevels && level <= incrementalPrices.Length; level++)
            {
                int price = level == 0 ? initialPrice : incrementalPrices[level - 1];
                text += "LVL " + (level + 1) + " - $" + price + ": " + effect + " " + gain(level + 1) + "\n";
            }
            return text;
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.Shotgun
{
    public class HollowPoint : BaseUpgrade
    {
        public const string UpgradeName = "Hollow Point";
        private const int ForcePerLevel = 2;

        // The boosted force of a shot of the given force.
        public static int GetHollowPointDamageBoost(int force) => force + ForcePerLevel * Level(UpgradeName);

        public string GetDisplayInfo(int initialPrice, int maxLevels, int[] incrementalPrices) =>
            TierText("Damage dealt by the shotgun is increased by", initialPrice, maxLevels, incrementalPrices, level => (ForcePerLevel * level).ToString());
    }

    public class LongBarrel : BaseUpgrade
    {
        public const string UpgradeName = "Long Barrel";
        private const float RangePerLevel = 0.25f;

        public static float GetLongBarrelRangeBoost(float range) => range * (1f + RangePerLevel * Level(UpgradeName));

        public string GetDisplayInfo(int initialPrice, int maxLevels, int[] incrementalPrices) =>
            TierText("Shotgun's range and its effective damage ranges are increased by", initialPrice, maxLevels, incrementalPrices, level => (25 * level) + "%");
    }

    public class SleightOfHand : BaseUpgrade
    {
        public const string UpgradeName = "Sleight of Hand";
        private const float SpeedPerLevel = 0.15f;

        // The reload duration scale: each level takes its share off the given duration.
        public static float GetSleightOfHandSpeedBoost(float duration) => duration * (1f - SpeedPerLevel * Level(UpgradeName));

        public string GetDisplayInfo(int initialPrice, int maxLevels, int[] incrementalPrices) =>
            TierText("The reload speed of weaponry is increased by", initialPrice, maxLevels, incrementalPrices, level => (15 * level) + "%");
    }
}

namespace MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Enemies
{
    public class SilverBullets : BaseUpgrade
    {
        public const string UpgradeName = "Silver Bullets";

        public string GetDisplayInfo(int price) =>
            "$" + price + " - The pellets in the shotgun are replaced with silver, able to hurt ghosts.\n";
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player
{
    public class BulletResistance : BaseUpgrade
    {
        public const string UpgradeName = "Bullet Resistance";
        private const float ResistancePerLevel = 0.15f;

        public static int GetBulletDamageResistance(int damage) =>
            (int)Math.Round(damage * (1f - ResistancePerLevel * Level(UpgradeName)));
    }
}
