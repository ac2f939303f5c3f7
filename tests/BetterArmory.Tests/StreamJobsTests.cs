using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace BetterArmory.Tests
{
    public class StreamJobsTests
    {
        private readonly ITestOutputHelper _out;

        public StreamJobsTests(ITestOutputHelper output) => _out = output;

        [Fact]
        public void ExtinguisherSpraySlowsDousesAndBlinds()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            var spawned = new List<GameObject>();
            try
            {
                CyviMexBase weapon = SpawnWeapon(WeaponCatalog.ExtinguisherId, spawned);
                HoldInHands(local, weapon);
                PlayerControllerB other = ConnectRemotePlayer(1, local, 1.5f);
                EnemyAI enemy = SpawnEnemy(local, 3f, spawned);
                enemy.agent.destination = enemy.transform.position + local.gameplayCamera.transform.forward * 100f;
                var messages = NetworkManager.Singleton.CustomMessagingManager.SentMessages;
                messages.Clear();

                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(1f);
                Mouse.current.Release(Mouse.current.leftButton);
                float released = Time.time;
                _out.WriteLine($"charge {weapon.Magazine} enemy at {enemy.transform.position}");
                Assert.InRange(weapon.Magazine, 900, 930); // 1000 units over 12 s: about 83 burned in 1 s
                Assert.True(ExtinguisherDouse.IsEnemyDoused(enemy));
                Assert.True(ExtinguisherDouse.IsPlayerDoused(other));
                Assert.Contains(messages, m => m.Name == ExtinguisherRules.BlindMessage && m.TargetClientId == 1UL);

                EngineHost.Run(1f);
                float walked = WalkedOver(enemy, 1f);
                _out.WriteLine($"slowed walk {walked}");
                Assert.InRange(walked, 1.9f, 2.1f); // half of 4 m/s
                EngineHost.Run(released + 3.1f - Time.time);
                Assert.False(ExtinguisherDouse.IsEnemyDoused(enemy));
                Assert.False(ExtinguisherDouse.IsPlayerDoused(other));
                walked = WalkedOver(enemy, 0.5f);
                _out.WriteLine($"free walk {walked}");
                Assert.InRange(walked, 1.9f, 2.1f); // full 4 m/s again

                int charge = weapon.Magazine;
                Keyboard.current.Press(Key.R);
                EngineHost.Run(0.2f);
                Keyboard.current.Release(Key.R);
                EngineHost.Run(2f);
                Assert.Equal(charge, weapon.Magazine);
                Assert.False(weapon.IsReloading);
            }
            finally
            {
                Mouse.current.Release(Mouse.current.leftButton);
                Keyboard.current.Release(Key.R);
                Cleanup(local, spawned);
                DisconnectRemotePlayer(1);
            }
        }

        // ---- host-part helpers ----

        private static CyviMexBase SpawnWeapon(string configId, List<GameObject> spawned)
        {
            GameObject prefab = NativeWeaponRegistry.PrefabFor(configId);
            Assert.NotNull(prefab);
            GameObject instance = UnityEngine.Object.Instantiate(prefab);
            spawned.Add(instance);
            instance.SetActive(true);
            instance.GetComponent<NetworkObject>().Spawn();
            EngineHost.Run(0.1f);
            return instance.GetComponent<CyviMexBase>();
        }

        private static void HoldInHands(PlayerControllerB player, GrabbableObject item)
        {
            GameSession.Grab(player, item);
            EngineHost.Run(0.5f);
            Assert.Same(item, player.currentlyHeldObjectServer);
        }

        private static EnemyAI SpawnEnemy(PlayerControllerB facing, float metres, List<GameObject> spawned)
        {
            Transform view = facing.gameplayCamera.transform;
            Vector3 at = view.position + view.forward * metres;
            var body = new GameObject("TestEnemy");
            spawned.Add(body);
            body.transform.position = new Vector3(at.x, facing.transform.position.y, at.z);
            body.AddComponent<NetworkObject>();
            EnemyAI enemy = body.AddComponent<EnemyAI>();
            enemy.enemyHP = 100;
            enemy.agent = body.AddComponent<NavMeshAgent>();
            enemy.agent.speed = 4f;
            var hitbox = new GameObject("Hitbox");
            hitbox.transform.SetParent(body.transform, false);
            hitbox.layer = LayerMask.NameToLayer("Enemies");
            BoxCollider box = hitbox.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(0.8f, 2f, 0.8f);
            hitbox.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            enemy.overlapColliders = new Collider[] { box };
            body.GetComponent<NetworkObject>().Spawn();
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        private static float WalkedOver(EnemyAI enemy, float seconds)
        {
            Vector3 from = enemy.transform.position;
            EngineHost.Run(seconds);
            return Vector3.Distance(from, enemy.transform.position);
        }

        // A remote client joins and its player stands `metres` ahead of `facing`, in its line of sight.
        private static PlayerControllerB ConnectRemotePlayer(ulong clientId, PlayerControllerB facing, float metres)
        {
            NetworkManager.Singleton.ConnectClient(clientId);
            PlayerControllerB other = Array.Find(StartOfRound.Instance.allPlayerScripts, p => p.actualClientId == clientId && p.isPlayerControlled);
            Assert.NotNull(other);
            Transform view = facing.gameplayCamera.transform;
            Vector3 at = view.position + view.forward * metres;
            other.transform.position = new Vector3(at.x, facing.transform.position.y, at.z);
            return other;
        }

        private static void DisconnectRemotePlayer(ulong clientId)
        {
            if (NetworkManager.Singleton.ConnectedClients.ContainsKey(clientId))
            {
                NetworkManager.Singleton.DisconnectClient(clientId);
            }
            EngineHost.Run(0.1f);
        }

        private static void Cleanup(PlayerControllerB local, List<GameObject> spawned)
        {
            for (int i = 0; i < local.ItemSlots.Length; i++)
            {
                if (local.ItemSlots[i] != null && spawned.Contains(local.ItemSlots[i].gameObject))
                {
                    local.DestroyItemInSlotAndSync(i);
                }
            }
            foreach (GameObject go in spawned)
            {
                EnemyAI enemy = go != null ? go.GetComponent<EnemyAI>() : null;
                if (enemy != null) RoundManager.Instance.SpawnedEnemies.Remove(enemy);
                if (go != null)
                {
                    NetworkObject net = go.GetComponent<NetworkObject>();
                    if (net != null && net.IsSpawned) net.Despawn(true);
                    else UnityEngine.Object.Destroy(go);
                }
            }
            EngineHost.Run(0.1f);
        }
    }
}
