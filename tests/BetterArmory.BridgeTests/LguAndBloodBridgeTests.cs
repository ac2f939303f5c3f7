using GameNetcodeStuff;
using MelvoDex.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZENRIRIXCompany.Experience.BloodFX;
using static BetterArmory.Tests.Controls;

namespace BetterArmory.Tests
{
    // The optional plug-in bridges in play with those plug-ins there: the bought LGU levels (PresentPlugins) on the local player's
    // firearms and on another player's shot at the local player, and creature blood through BloodFX.
    public class LguAndBloodBridgeTests
    {
        [Fact]
        public void HollowPointAndLongBarrelRaiseAHitAndItsReachUntilTheHostSwitchesFirearmUpgradesOff()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            EnemyAI far = scene.SpawnEnemy(75f, 10);     // past the revolver's 60 m, inside Long Barrel 2's 90 m
            far.GetComponent<BoxCollider>().size = new Vector3(8f, 8f, 1f);   // wider than the revolver's 2 degree spread
            Click();
            // Starting from 10 HP, a hit of 2.8 dithers to 2 or 3 damage, which leaves 8 or 7.
            Assert.InRange(far.enemyHP, 7, 8);           // 2 x 1.4, dithered
            scene.Drop(Local.currentlyHeldObjectServer);

            scene.SpawnHeld(WeaponCatalog.HeavyShotgunId);
            EnemyAI near = scene.SpawnEnemy(2f, 20);
            Click();
            // The spawn gave 20 HP, and a capped 5 scaled by 1.4 is 7, so 20 - 7 = 13 is left.
            Assert.Equal(13, near.enemyHP);              // the capped 5 x 1.4
            try
            {
                Plugin.LguApplyFirearmUpgrades.Entry.Value = false;
                EngineHost.Run(1.2f);
                Click();
                // With upgrades off, the same shot does the plain 5, so 13 - 5 = 8.
                Assert.Equal(8, near.enemyHP);
            }
            finally
            {
                // Turning the setting back on here keeps a failed assertion from leaving upgrades
                // off for later tests.
                Plugin.LguApplyFirearmUpgrades.Entry.Value = true;
            }
        }

        [Fact]
        public void SleightOfHandShortensTheReload()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            CyviMexBase rifle = scene.SpawnHeld(WeaponCatalog.MX16A4Id);
            rifle.Magazine = 10;
            scene.SetReserve(WeaponAmmoType.HeavyCaliberRounds, 30);
            EngineHost.Run(0.2f);                        // the rifle's grab animation still counts as a slot switch
            Tap(Key.R);
            EngineHost.Run(2.2f);
            // The reload began after the first 0.2 s, so 2.2 s into it is still short of the
            // scaled 2.3 s.
            Assert.True(rifle.IsReloading);
            EngineHost.Run(0.15f);                       // 2.7 s x 0.85 = 2.3 s
            // After 2.35 s the reload must be over; without the upgrade it would still run until
            // 2.7 s.
            Assert.False(rifle.IsReloading);
            Assert.Equal(30, rifle.Magazine);
        }

        [Fact]
        public void SilverBulletsKillAGhostOnAHit()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            DressGirlAI ghost = scene.SpawnEnemy<DressGirlAI>(5f, 20);
            ghost.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            Click();
            // From the first test, a revolver hit does about 2.8, far below the ghost's 20 HP, so
            // a dead ghost shows the upgrade's kill and not ordinary damage.
            Assert.True(ghost.isEnemyDead);
        }

        [Fact]
        public void BulletResistanceLowersAnotherPlayersShotOnTheLocalPlayer()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            CyviMexBase pistol = scene.SpawnHeldByRemotePlayer(WeaponCatalog.X18Id, 5f);
            int health = Local.health;
            try
            {
                Plugin.LguApplyFirearmUpgrades.Entry.Value = false;
                // This first shot is taken with the upgrade off and gives the full damage that the
                // second shot is measured against.
                RemoteFire(pistol);
            }
            finally
            {
                Plugin.LguApplyFirearmUpgrades.Entry.Value = true;
            }
            int full = health - Local.health;
            // Health is read again so that the next difference counts only the second shot.
            health = Local.health;
            EngineHost.Run(0.5f);
            RemoteFire(pistol);
            // Math.Round rounds halves to even, so a full hit of 10 gives 8.5, which must come out
            // as 8.
            Assert.Equal((int)System.Math.Round(full * 0.85f), health - Local.health);
            // Rounding hides the 15% cut for hits of 3 or less (3 x 0.85 = 2.55 rounds to 3), so
            // this check needs a full hit of at least 4.
            Assert.True(full > health - Local.health);
        }

        [Fact]
        public void AFirearmHitOnAFleshCreatureBleedsThroughBloodFx()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            EnemyAI crawler = scene.SpawnEnemy(5f, 10);
            crawler.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            crawler.enemyType.enemyName = "CrawlerAI";
            Click();
            // The entry is matched by the crawler's instance ID, and the one click must give
            // exactly one contact.
            Assert.Contains(BloodFXCreatureBlood.Bleeds, b => b.Victim == crawler.GetInstanceID() && b.Contacts == 1);
        }
    }
}
