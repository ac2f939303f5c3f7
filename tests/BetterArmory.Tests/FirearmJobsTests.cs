/*
 * Drives the armory's firearms as a player would, inside the running engine host. Each test starts
 * the shared host, opens a Scene that the using declaration disposes at the end, and puts a
 * catalog weapon in the local or a remote player's hands. It then presses inputs, advances time
 * through EngineHost, and checks magazine, reserve, health and the named messages recorded by the
 * custom messaging manager. Message checks skip to a count taken just before the action, so only
 * messages sent by that action are counted. A test that edits host config saves the old values and
 * restores them in finally, re-applying the catalogs each time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static BetterArmory.Tests.Controls;

namespace BetterArmory.Tests
{
    // The firearm jobs (fire, reload, safety, magazine, RPG-7) driven as a player would: a registered weapon
    // spawned, grabbed into the local player's hands, the use button, R and Q pressed, frames run.
    public class FirearmJobsTests
    {
        /// <summary>
        /// Name of the shot message; the cone test reads a float at byte offset 36 of its payload.
        /// </summary>
        private const string ShotMessage = "ZENRIRIX_Weapon_Shot_v3";
        /// <summary>
        /// Name of the weapon state message; its payload holds the network object id at byte 0, the
        /// magazine as an int at byte 8 and an authoritative flag at byte 14.
        /// </summary>
        private const string StateMessage = "ZENRIRIX_Weapon_State_v2";

        [Fact]
        public void RevolverShotsSpendARoundAtItsCadenceHurtAndKillTheEnemyButNotThroughAWall()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            // The remote player is the target of the shot and state messages, which are checked
            // for TargetClientId 1.
            scene.ConnectRemotePlayer();
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            // 3 HP at 5 m, and the first shot leaves 1, so one revolver hit at this range removes
            // 2 HP; the second hit then kills.
            EnemyAI enemy = scene.SpawnEnemy(5f, 3);
            // Only messages past this index belong to the shots fired below.
            int sent = Messages.Count;

            Click();
            Assert.Equal(5, revolver.Magazine);
            Assert.Equal(1, enemy.enemyHP);
            Assert.Contains(Messages.Skip(sent), m => m.Name == ShotMessage && m.TargetClientId == 1);
            Assert.Contains(Messages.Skip(sent), m => m.Name == StateMessage && m.TargetClientId == 1);
            Click();                                    // inside the revolver's fire window: nothing
            Assert.Equal(5, revolver.Magazine);
            // 0.8 s clears the revolver's fire window, so the next click is not swallowed the way
            // the previous one was.
            EngineHost.Run(0.8f);
            Click();
            Assert.Equal(4, revolver.Magazine);
            Assert.True(enemy.isEnemyDead);
            // The first shot's echo, landing late after the second shot, is not applied again.
            byte[] firstShot = Messages.Skip(sent).First(m => m.Name == ShotMessage).Bytes;
            // Redelivering the first shot's recorded bytes to the local client acts as a late
            // echo; the magazine stays at 4, so a shot already applied is not counted again.
            NetworkManager.Singleton.CustomMessagingManager.DeliverNamedMessage(ShotMessage, NetworkManager.Singleton.LocalClientId, firstShot);
            Assert.Equal(4, revolver.Magazine);

            // A fresh 3 HP enemy at 5 m with a wall at 2 m between: the shot spends a round (4 to
            // 3) but the enemy keeps all 3 HP.
            EnemyAI behindWall = scene.SpawnEnemy(5f, 3);
            scene.SpawnWall(2f);
            EngineHost.Run(0.8f);
            Click();
            Assert.Equal(3, revolver.Magazine);
            Assert.Equal(3, behindWall.enemyHP);

            // Empty, with nothing in the reserve to reload from: the trigger clicks dry.
            revolver.Magazine = 0;
            // With magazine and reserve both at 0, the trigger has nothing to fire and nothing to
            // reload from.
            scene.SetReserve(WeaponAmmoType.SmallCaliberRounds, 0);
            // Waiting out the fire window keeps the click from being dropped by cadence instead of
            // reaching the dry-fire path.
            EngineHost.Run(0.8f);
            Click();
            Assert.NotNull(revolver.DryFireClip);
            // GetComponentsInChildren with true also searches inactive children, so the clip
            // counts whichever of the weapon's audio sources played it.
            Assert.Contains(revolver.DryFireClip, revolver.GetComponentsInChildren<AudioSource>(true).SelectMany(a => a.PlayedClips));
            Assert.False(revolver.IsReloading);
        }

        [Fact]
        public void HeavyShotgunPelletsLandAsOneCappedHitAndAnEmptyTriggerStartsAReload()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase shotgun = scene.SpawnHeld(WeaponCatalog.HeavyShotgunId);
            // A 20 HP enemy at 2 m, close enough for the near force cap to apply.
            EnemyAI enemy = scene.SpawnEnemy(2f, 20);

            Click();
            Assert.Equal(3, shotgun.Magazine);
            // Ten pellets of force 1 land; the near cap (5) lets one capped hit through.
            Assert.Equal(15, enemy.enemyHP);

            // Four shells in the reserve and an empty magazine: the trigger should start a reload
            // rather than fire.
            scene.SetReserve(WeaponAmmoType.ShotgunShells, 4);
            shotgun.Magazine = 0;
            // 1.2 s clears the shotgun's fire window so the next click is handled.
            EngineHost.Run(1.2f);
            Click();
            Assert.True(shotgun.IsReloading);
            // HP unchanged at 15 confirms the empty trigger fired nothing.
            Assert.Equal(15, enemy.enemyHP);
        }

        [Fact]
        public void AssaultRifleOnSafetyHoldsFireUntilQFlipsItThenFiresFullAutoAtItsCadence()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase rifle = scene.SpawnHeld(WeaponCatalog.MX16A4Id);
            // The MX16A4 spawns with its safety on.
            Assert.True(rifle.SafetyOn);

            // Holding the trigger for 0.3 s on safety spends nothing; the magazine stays at 30.
            Hold(0.3f);
            Assert.Equal(30, rifle.Magazine);

            Tap(Key.Q);
            Assert.False(rifle.SafetyOn);
            Hold(0.5f);                                  // 750 rpm: a round every 0.08 s
            // 0.5 s at 0.08 s a round is about 6.25 intervals, plus the round fired on the press;
            // the 6 to 8 range allows a frame of rounding either way.
            Assert.InRange(30 - rifle.Magazine, 6, 8);
            int afterRelease = rifle.Magazine;
            // With the button released, 0.3 s more of frames must spend no further round, so full
            // auto stops on release.
            EngineHost.Run(0.3f);
            Assert.Equal(afterRelease, rifle.Magazine);
        }

        [Fact]
        public void AShotFiredOnAnotherPlayersClientHurtsTheLocalPlayerOnItsOwnClient()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase pistol = scene.SpawnHeldByRemotePlayer(WeaponCatalog.X18Id, 5f);
            int health = Local.health;

            // RemoteFire stands for the shot arriving from the remote holder; the damage is
            // applied to the local player on this client.
            RemoteFire(pistol);

            Assert.Equal(16, pistol.Magazine);
            // The pistol's damage falls off between 22 close and 12 far, so the distance only has
            // to land somewhere in that band.
            Assert.InRange(Local.health, health - 22, health - 12);   // the pistol's 22 close, 12 far
        }

        [Fact]
        public void OnAFloorAStandingShotHasTheBareConeACrouchedOneNarrowerAndAWalkingOneWider()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            scene.ConnectRemotePlayer();
            // A 100 m by 100 m slab 1 m thick, centred at y = -0.5, puts its top at y = 0 so the
            // player stands on it and counts as grounded.
            GameObject floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            scene.Track(floor);
            scene.SpawnHeld(WeaponCatalog.Kar98KId);
            // Q takes the Kar98K off safety, as it does for the rifle above.
            Tap(Key.Q);
            // Fires one shot and returns the float at byte offset 36 of the shot message sent to
            // client 1, which the asserts read as the shot's cone.
            float Shot()
            {
                int sent = Messages.Count;
                Click();
                return System.BitConverter.ToSingle(Messages.Skip(sent).First(m => m.Name == ShotMessage && m.TargetClientId == 1).Bytes, 36);
            }

            // One second lets the bolt cycle and any earlier bloom settle before the standing
            // shot.
            EngineHost.Run(1f);
            Assert.Equal(0.65f, Shot(), 3);                 // grounded and still: no airborne or move bloom
            Local.isCrouching = true;
            // Two seconds between shots let the previous shot's bloom and bolt cycle pass, so only
            // the stance changes the cone.
            EngineHost.Run(2f);
            // Crouched halves the bare cone: 0.65 × 0.5 = 0.325.
            Assert.Equal(0.65f * 0.5f, Shot(), 3);
            Local.isCrouching = false;
            EngineHost.Run(2f);
            for (int i = 0; i < 30; i++)                    // walking pace, 4.6 m/s, for half a second
            {
                // 30 steps of 1/60 s is 0.5 s, each moving 4.6 / 60 ≈ 0.077 m, so 2.3 m in all at
                // 4.6 m/s.
                Local.transform.position += Vector3.right * (4.6f / 60f);
                EngineHost.Step(1f / 60f);
            }
            // Walking adds between 1 and 1.4 degrees on top of the bare 0.65.
            Assert.InRange(Shot(), 0.65f + 1f, 0.65f + 1.4f);
        }

        [Fact]
        public void ReloadKeyDrawsFromTheReserveRevolverReturnsItsRoundsShotgunLoadsShellByShell()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            // Four rounds loaded and ten in reserve set up the revolver's give-back-then-fill
            // plan.
            revolver.Magazine = 4;
            scene.SetReserve(WeaponAmmoType.SmallCaliberRounds, 10);
            Tap(Key.R);
            Assert.True(revolver.IsReloading);
            Assert.Equal(14, AmmoReserve.Get(WeaponAmmoType.SmallCaliberRounds));   // the 4 unspent went back first
            // After 9 s the reload has ended with the cylinder full at 6, and the reserve is 14 −
            // 6 = 8.
            EngineHost.Run(9f);
            Assert.False(revolver.IsReloading);
            Assert.Equal(6, revolver.Magazine);
            Assert.Equal(8, AmmoReserve.Get(WeaponAmmoType.SmallCaliberRounds));
            // Drop defaults to destroying the revolver, so the shotgun below is the only held
            // weapon.
            scene.Drop(revolver);

            CyviMexBase shotgun = scene.SpawnHeld(WeaponCatalog.HeavyShotgunId);
            // One shell loaded and no shells in reserve.
            shotgun.Magazine = 1;
            scene.SetReserve(WeaponAmmoType.ShotgunShells, 0);
            Tap(Key.R);                                  // an empty reserve loads nothing
            Assert.False(shotgun.IsReloading);
            Assert.Equal(1, shotgun.Magazine);

            // Ten shells are available again for the shell-by-shell reload below.
            scene.SetReserve(WeaponAmmoType.ShotgunShells, 10);
            EngineHost.Run(0.3f);                        // the reload key waits 0.2 s after its last press
            Tap(Key.R);
            EngineHost.Run(0.65f + 0.87f + 0.1f);        // start beat, then one shell a beat
            Assert.Equal(3, shotgun.Magazine);
            Click();                                     // the trigger cuts the reload; it fires nothing
            Assert.False(shotgun.IsReloading);
            // Three more seconds load nothing further, and the reserve is 10 − 2 = 8: only the two
            // shells that landed before the cut were drawn.
            EngineHost.Run(3f);
            Assert.Equal(3, shotgun.Magazine);
            Assert.Equal(8, AmmoReserve.Get(WeaponAmmoType.ShotgunShells));
        }

        // The ship's items are saved; the host quits and hosts the save again: the ship load brings each back loaded as
        // it was (the flamethrower clone keeps its fuel, and the vanilla shotgun its shells, in the loaded shells).
        [Fact]
        public void MagazineFuelAndShellsSurviveAShipSaveAndTheNextStartAndAGrabPublishesTheMagazine()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            // One shot leaves the revolver at 5, the value the save must bring back.
            Click();
            Assert.Equal(5, revolver.Magazine);
            // destroy: false leaves the revolver in the world so the save can include it.
            scene.Drop(revolver, destroy: false);
            scene.SpawnHeld(WeaponCatalog.FlameThrowerId);
            // The flamethrower clone is a ShotgunItem; its shellsLoaded carries the fuel.
            ShotgunItem flame = (ShotgunItem)Local.currentlyHeldObjectServer;
            Press();
            EngineHost.Run(0.5f);
            Release();
            // Half a second of holding the trigger burns some fuel, so the remaining amount lands
            // strictly between empty and full.
            int fuel = flame.shellsLoaded;
            Assert.InRange(fuel, 1, 99);
            scene.Drop(flame, destroy: false);
            // The vanilla shotgun is looked up by its item name in the game's item list,
            // instantiated in front of the player and spawned on the network before being grabbed.
            Item vanilla = StartOfRound.Instance.allItemsList.itemsList.Single(i => i.itemName == "Shotgun");
            ShotgunItem shotgun = Object.Instantiate(vanilla.spawnPrefab, Local.transform.position + Local.transform.forward, Quaternion.identity)
                .GetComponent<ShotgunItem>();
            shotgun.NetworkObject.Spawn();
            scene.Grab(shotgun);
            Tap(Key.Q);
            Click();
            // After Q and one click the vanilla shotgun has 1 shell loaded, the value checked
            // after the reload.
            Assert.Equal(1, shotgun.shellsLoaded);
            scene.Drop(shotgun, destroy: false);
            // All three items are marked as in the ship room before SaveGame writes the save.
            foreach (GrabbableObject item in new GrabbableObject[] { revolver, flame, shotgun }) item.isInShipRoom = true;
            GameNetworkManager.Instance.SaveGame();

            // HostAgain hosts from the save; every GrabbableObject then in the world is handed to
            // the scene through Track.
            ArmoryHost.HostAgain();
            GrabbableObject[] loaded = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            foreach (GrabbableObject item in loaded) scene.Track(item.gameObject);
            // Single requires exactly one revolver to come back from the save.
            CyviMexBase loadedRevolver = loaded.OfType<CyviMexBase>().Single(w => w.ConfigId == WeaponCatalog.RevolverId);
            Assert.Equal(5, loadedRevolver.Magazine);
            // The flamethrower is matched by its registered Item, since it is not a CyviMexBase.
            Assert.Equal(fuel, ((ShotgunItem)loaded.Single(i => i.itemProperties == WeaponRegistry.ItemFor(WeaponCatalog.FlameThrowerId))).shellsLoaded);
            Assert.Equal(1, ((ShotgunItem)loaded.Single(i => i.itemProperties == vanilla)).shellsLoaded);

            // The remote player connects only after the reload, so the grab's state message has a
            // target.
            scene.ConnectRemotePlayer();
            int sent = Messages.Count;
            scene.Grab(loadedRevolver);
            byte[] state = Messages.Skip(sent).First(m => m.Name == StateMessage && m.TargetClientId == 1).Bytes;
            // Checks the payload layout: bytes 0 to 7 carry the revolver's network object id,
            // bytes 8 to 11 its magazine of 5.
            Assert.Equal(loadedRevolver.NetworkObjectId, System.BitConverter.ToUInt64(state, 0));
            Assert.Equal(5, System.BitConverter.ToInt32(state, 8));
            Assert.Equal(1, state[14]);                  // authoritative
            scene.Drop(loadedRevolver, destroy: false);
            // The reloaded items are destroyed and the game saved again, so the save written above
            // no longer holds them afterwards.
            foreach (GrabbableObject item in loaded) Object.Destroy(item.gameObject);
            EngineHost.Run(0.1f);
            GameNetworkManager.Instance.SaveGame();
        }

        [Fact]
        public void Rpg7RocketFliesHitsAndBlastsTheEnemySparesItsShooterAndReloadsFromTheRocketReserve()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            CyviMexBase launcher = scene.SpawnHeld(WeaponCatalog.Rpg7Id);
            // Q takes the launcher off safety before it can fire.
            Tap(Key.Q);
            Assert.False(launcher.SafetyOn);
            // A 20 HP enemy 12 m away, far enough that the rocket is still in flight one frame
            // after the shot.
            EnemyAI enemy = scene.SpawnEnemy(12f, 20);
            int health = Local.health;

            Click();
            // The launcher holds one rocket, so a single shot empties it.
            Assert.Equal(0, launcher.Magazine);
            Assert.Equal(20, enemy.enemyHP);             // the rocket is still in flight
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && a.clip?.name == "ZENRIRIX_rpg7_rocket_flight_loop");
            EngineHost.Run(1f);
            // 20 − 8 − 6 = 6: 8 from the direct hit, then 6 from the blast.
            Assert.Equal(20 - 8 - 6, enemy.enemyHP);     // direct hit, then the blast
            // The shooter's health is unchanged after the blast.
            Assert.Equal(health, Local.health);

            // Two rockets in reserve, so a reload on the trigger could draw one; it must not.
            scene.SetReserve(WeaponAmmoType.Rockets, 2);
            Click();                                     // empty: the launcher clicks dry and does not reload on the trigger
            Assert.False(launcher.IsReloading);
            Assert.Equal(2, AmmoReserve.Get(WeaponAmmoType.Rockets));
            // After a second, R starts a reload; 6 s later one rocket is loaded and the reserve
            // has dropped from 2 to 1.
            EngineHost.Run(1f);
            Tap(Key.R);
            EngineHost.Run(6f);
            Assert.Equal(1, launcher.Magazine);
            Assert.Equal(1, AmmoReserve.Get(WeaponAmmoType.Rockets));

            // With the host's self damage off, a blast 3 m away neither kills nor hurts its shooter.
            // It hurts an enemy 2 m past it, until the host turns the blast's ranges down to 1 and 1.5 m.
            ConfigEntry<bool> selfDamage = ContentJobsTests.Entry<bool>("Weapon: RPG-7", "Self Damage");
            ConfigEntry<float> kill = ContentJobsTests.Entry<float>("Weapon: RPG-7", "Explosion Kill Range");
            ConfigEntry<float> range = ContentJobsTests.Entry<float>("Weapon: RPG-7", "Explosion Damage Range");
            (bool oldSelfDamage, float oldKill, float oldRange) = (selfDamage.Value, kill.Value, range.Value);
            try
            {
                selfDamage.Value = false;
                // Config edits only reach the weapon catalogs through ApplyToCatalogs, so it
                // follows each change.
                ArmoryContentConfig.ApplyToCatalogs();
                // The wall at 3 m stops the rocket; the enemy at 5 m sits 2 m past the blast.
                scene.SpawnWall(3f);
                EnemyAI pastTheWall = scene.SpawnEnemy(5f, 20);
                EngineHost.Run(1f);
                Click();
                Assert.Equal(0, launcher.Magazine);
                EngineHost.Run(1f);
                Assert.False(Local.isPlayerDead);
                Assert.Equal(health, Local.health);
                // 20 − 6 = 14: the enemy 2 m away took the blast damage and no direct hit.
                Assert.Equal(14, pastTheWall.enemyHP);

                (kill.Value, range.Value) = (1f, 1.5f);
                // With the kill range at 1 m and the damage range at 1.5 m, the same enemy 2 m
                // from the blast is out of both.
                ArmoryContentConfig.ApplyToCatalogs();
                Tap(Key.R);
                // R reloads the one rocket left in the reserve before the second shot.
                EngineHost.Run(6f);
                Click();
                EngineHost.Run(1f);
                Assert.Equal(0, launcher.Magazine);
                // Still 14: the second blast did not reach the enemy.
                Assert.Equal(14, pastTheWall.enemyHP);
            }
            finally
            {
                (selfDamage.Value, kill.Value, range.Value) = (oldSelfDamage, oldKill, oldRange);
                // Restoring the values alone is not enough; the catalogs must be re-applied so
                // later tests see the old ranges.
                ArmoryContentConfig.ApplyToCatalogs();
            }
        }

        [Fact]
        public void ARocketAnotherPlayerLaunchesIsSpawnedByTheHostAndItsBlastHurtsTheLocalPlayerInRange()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            // The launcher is held by a remote player set up with 10f.
            CyviMexBase launcher = scene.SpawnHeldByRemotePlayer(WeaponCatalog.Rpg7Id, 10f);
            // The rocket stops at the wall 5 m off, putting the local player inside the blast's
            // damage range but outside its kill range.
            scene.SpawnWall(5f);                          // the blast lands 5 m off: inside the damage range, outside the kill range
            int health = Local.health;

            // The launch comes from the remote holder; the magazine shows the rocket as spent.
            RemoteFire(launcher);
            Assert.Equal(0, launcher.Magazine);
            EngineHost.Run(1f);

            Assert.False(Local.isPlayerDead);
            // Health falls by exactly the rocket's PlayerDamage, and the player lives.
            Assert.Equal(health - WeaponCatalog.Rpg7.Rocket.PlayerDamage, Local.health);
        }

        // ------------------------------------------------------------------ host's part helpers

        private static List<CustomMessagingManager.SentMessage> Messages =>
            NetworkManager.Singleton.CustomMessagingManager.SentMessages;

        /// <summary>
        /// Presses the left button, runs for the given seconds, releases it, then steps one more
        /// frame so the release is handled before the caller's asserts.
        /// </summary>
        private static void Hold(float seconds)
        {
            Mouse.current.Press(Mouse.current.leftButton);
            EngineHost.Run(seconds);
            Mouse.current.Release(Mouse.current.leftButton);
            EngineHost.Step(1f / 60f);
        }
    }
}
