using System.Linq;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BetterArmory.Tests
{
    public class MeleeJobsTests
    {
        [Fact]
        public void FireAxeCrowbarAndMacheteSwingIntoEnemiesPlayersAndWalls()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB player = LocalPlayer();
            NetworkManager network = NetworkManager.Singleton;
            network.ConnectClient(7);
            PlayerControllerB victim = StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == 7);
            try
            {
                foreach (string id in new[] { WeaponCatalog.FireAxeId, WeaponCatalog.CrowbarId, WeaponCatalog.MacheteId })
                {
                    MeleeSwingProfile profile = WeaponCatalog.ById(id).MeleeSwing;
                    CyviMexBase weapon = SpawnIntoHands(player, id);
                    network.CustomMessagingManager.SentMessages.Clear();

                    // An enemy in reach takes the weapon's force at the contact time, not before.
                    EnemyAI enemy = PlaceEnemy(player, profile.ReachMetres * 0.6f);
                    Click();
                    EngineHost.Run(profile.ContactSeconds * 0.5f);
                    Assert.Equal(10, enemy.enemyHP);
                    EngineHost.Run(profile.ContactSeconds);
                    Assert.Equal(10 - (int)profile.EnemyForce, enemy.enemyHP);
                    enemy.NetworkObject.Despawn();

                    // A player in reach takes the profile's damage.
                    int health = victim.health;
                    PlaceInFront(player, victim.transform, profile.ReachMetres * 0.5f, -0.5f);
                    EngineHost.Run(MeleeSwingRules.EffectiveCadence(profile));
                    Click();
                    EngineHost.Run(profile.ContactSeconds + 0.1f);
                    Assert.Equal(health - profile.PlayerDamage, victim.health);
                    victim.transform.position = new Vector3(0f, -50f, 0f);

                    // A wall leaves a mark on the wall.
                    GameObject wall = PlaceWall(player, profile.ReachMetres * 0.7f);
                    EngineHost.Run(MeleeSwingRules.EffectiveCadence(profile));
                    Click();
                    EngineHost.Run(profile.ContactSeconds + 0.1f);
                    Assert.True(wall.transform.childCount > 0, id + " left no mark");
                    Object.Destroy(wall);

                    string[] sent = network.CustomMessagingManager.SentMessages.Select(m => m.Name).ToArray();
                    Assert.Equal(3, sent.Count(n => n == MeleeSwingRules.SwingStateMessage));
                    Assert.Equal(3, sent.Count(n => n == MeleeSwingRules.HitMessage));
                    DropAndDestroy(player);
                }
            }
            finally
            {
                victim.health = 100;
                network.DisconnectClient(7);
                EngineHost.Run(0.1f);
            }
        }

        [Fact]
        public void VanillaShovelMarksTheWallItHitsOnlyWhileTheSettingIsOn()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB player = LocalPlayer();
            NetworkManager network = NetworkManager.Singleton;
            Item shovelItem = StartOfRound.Instance.allItemsList.itemsList.First(i => i.spawnPrefab.GetComponent<Shovel>() != null);
            network.ConnectClient(7);
            bool marks = Plugin.WeaponsVanillaShovelMarks.Value;
            Vector3 home = player.transform.position;
            player.transform.position = home + new Vector3(30f, 0f, 30f);   // clear of the other players' bodies
            try
            {
                SpawnIntoHands(player, shovelItem.spawnPrefab);
                GameObject wall = PlaceWall(player, 1f);
                wall.layer = ShovelMarkRules.RoomLayer;
                network.CustomMessagingManager.SentMessages.Clear();

                Plugin.WeaponsVanillaShovelMarks.Value = true;
                Click();
                Assert.Equal(1, wall.transform.childCount);
                Assert.Contains(network.CustomMessagingManager.SentMessages, m => m.Name == "Y4NGZ_Shovel_Hit_v1" && m.TargetClientId == 7);

                Object.Destroy(wall);
                wall = PlaceWall(player, 1f);
                wall.layer = ShovelMarkRules.RoomLayer;
                network.CustomMessagingManager.SentMessages.Clear();
                Plugin.WeaponsVanillaShovelMarks.Value = false;
                EngineHost.Run(1f);
                Click();
                Assert.Equal(0, wall.transform.childCount);
                Assert.Empty(network.CustomMessagingManager.SentMessages);
                Object.Destroy(wall);
            }
            finally
            {
                Plugin.WeaponsVanillaShovelMarks.Value = marks;
                DropAndDestroy(player);
                player.transform.position = home;
                network.DisconnectClient(7);
                EngineHost.Run(0.1f);
            }
        }

        // ---------------------------------------------------------------- host's part

        private static PlayerControllerB LocalPlayer() => GameNetworkManager.Instance.localPlayerController;

        private static CyviMexBase SpawnIntoHands(PlayerControllerB player, string id) =>
            (CyviMexBase)SpawnIntoHands(player, NativeWeaponRegistry.PrefabFor(id));

        private static GrabbableObject SpawnIntoHands(PlayerControllerB player, GameObject prefab)
        {
            GameObject item = Object.Instantiate(prefab);
            item.GetComponent<NetworkObject>().Spawn();
            GrabbableObject grabbable = item.GetComponent<GrabbableObject>();
            EngineHost.Run(0.1f);
            GameSession.Grab(player, grabbable);
            EngineHost.Run(0.5f);
            Assert.Same(grabbable, player.currentlyHeldObjectServer);
            return grabbable;
        }

        private static void DropAndDestroy(PlayerControllerB player)
        {
            player.DestroyItemInSlotAndSync(player.currentItemSlot);
            EngineHost.Run(0.1f);
        }

        private static void PlaceInFront(PlayerControllerB player, Transform target, float distance, float drop = 0f)
        {
            Transform eye = player.gameplayCamera.transform;
            target.position = eye.position + eye.forward * distance + Vector3.up * drop;
        }

        private static EnemyAI PlaceEnemy(PlayerControllerB player, float distance)
        {
            GameObject body = new GameObject("TestEnemy");
            body.layer = LayerMask.NameToLayer("Enemies");
            NetworkObject net = body.AddComponent<NetworkObject>();
            EnemyAI enemy = body.AddComponent<EnemyAI>();
            enemy.enemyHP = 10;
            body.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            body.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            PlaceInFront(player, body.transform, distance);
            net.Spawn();
            return enemy;
        }

        private static GameObject PlaceWall(PlayerControllerB player, float distance)
        {
            GameObject wall = new GameObject("TestWall");
            Transform eye = player.gameplayCamera.transform;
            wall.transform.rotation = Quaternion.LookRotation(eye.forward);
            wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);
            PlaceInFront(player, wall.transform, distance + 0.1f);
            return wall;
        }

        private static void Click()
        {
            Mouse.current.Press(Mouse.current.leftButton);
            EngineHost.Step(1f / 60f);
            Mouse.current.Release(Mouse.current.leftButton);
        }
    }
}
