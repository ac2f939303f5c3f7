using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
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
                CyviMexBase weapon = SpawnWeapon(NativeWeaponRegistry.PrefabFor(WeaponCatalog.ExtinguisherId), spawned).GetComponent<CyviMexBase>();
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

        [Fact]
        public void FlamethrowerStreamBurnsFuelEnemiesPlayersAndGroundAndReloadsFromReserve()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            var spawned = new List<GameObject>();
            try
            {
                var floor = new GameObject("TestFloor");
                spawned.Add(floor);
                floor.AddComponent<BoxCollider>().center = new Vector3(0f, -0.5f, 0f);
                floor.GetComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
                floor.AddComponent<MeshRenderer>();
                ShotgunItem gun = SpawnWeapon(WeaponRegistry.PrefabFor(WeaponCatalog.FlameThrowerId), spawned).GetComponent<ShotgunItem>();
                HoldInHands(local, gun);
                EnemyAI enemy = SpawnEnemy(local, 4f, spawned);
                var messages = NetworkManager.Singleton.CustomMessagingManager.SentMessages;
                messages.Clear();

                // Aimed at the enemy: fuel burns at 10 a second and the stream lands one point of damage (0.5/s).
                Look(local, enemy.transform.position + Vector3.up);
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(1f);
                _out.WriteLine($"fuel {gun.shellsLoaded} hp {enemy.enemyHP}");
                Assert.InRange(gun.shellsLoaded, 90, 91);
                Assert.Equal(99, enemy.enemyHP);
                Assert.Empty(gun.gunShootAudio.PlayedClips);

                // Turned onto another player: the burn goes to the victim's client.
                PlayerControllerB other = ConnectRemotePlayer(1, local, 0f);
                other.transform.position = local.transform.position + Vector3.right * 2f;
                Look(local, other.transform.position + Vector3.up * 0.9f);
                EngineHost.Run(0.6f);
                Assert.Contains(messages, m => m.Name == "ZENRIRIX_Molotov_Burn_v1" && m.TargetClientId == 1UL
                    && BitConverter.ToInt32(m.Bytes, 0) == FlamethrowerStreamDriver.PlayerDamage);

                // Down at the floor: the dwelling stream lights a patch and leaves a scorch mark.
                Vector3 spot = local.transform.position + new Vector3(-2.5f, 0f, 0f);
                Look(local, spot);
                EngineHost.Run(1.5f);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                Assert.True(FlamethrowerGroundFire.HasPatchNear(spot, 1f));
                Assert.Contains(messages, m => m.Name == "ZENRIRIX_Flamethrower_GroundFire");
                var scorch = Array.Find(UnityEngine.Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None),
                    d => d.name.StartsWith("BlastMark") && Vector3.Distance(d.transform.position, spot) < 1.5f);
                Assert.NotNull(scorch);

                // The patch burns an enemy that walks into it.
                EnemyAI walker = SpawnEnemy(local, 0f, spawned);
                walker.transform.position = spot;
                EngineHost.Run(0.6f);
                Assert.Equal(99, walker.enemyHP);

                // Reload draws the missing fuel from the reserve.
                int fuel = gun.shellsLoaded;
                AmmoReserve.Add(WeaponAmmoType.Fuel, 20);
                int reserve = AmmoReserve.Get(WeaponAmmoType.Fuel);
                Keyboard.current.Press(Key.R);
                EngineHost.Run(0.1f);
                Keyboard.current.Release(Key.R);
                EngineHost.Run(FlamethrowerStreamDriver.ReloadDuration + 0.3f);
                _out.WriteLine($"fuel {fuel} -> {gun.shellsLoaded}, reserve {reserve} -> {AmmoReserve.Get(WeaponAmmoType.Fuel)}");
                int added = Math.Min(100 - fuel, reserve);
                Assert.Equal(fuel + added, gun.shellsLoaded);
                Assert.Equal(reserve - added, AmmoReserve.Get(WeaponAmmoType.Fuel));
            }
            finally
            {
                Mouse.current.Release(Mouse.current.leftButton);
                Keyboard.current.Release(Key.R);
                Look(local, local.transform.position + Vector3.forward * 10f + Vector3.up * 1.6f);
                Cleanup(local, spawned);
                DisconnectRemotePlayer(1);
            }
        }

        // ---- host-part helpers ----

        private static GameObject SpawnWeapon(GameObject prefab, List<GameObject> spawned)
        {
            Assert.NotNull(prefab);
            GameObject instance = UnityEngine.Object.Instantiate(prefab);
            spawned.Add(instance);
            instance.SetActive(true);
            instance.GetComponent<NetworkObject>().Spawn();
            EngineHost.Run(0.1f);
            return instance;
        }

        // The player turns the body toward the point and tilts the view onto it.
        private static void Look(PlayerControllerB player, Vector3 point)
        {
            Vector3 flat = point - player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            Transform view = player.gameplayCamera.transform;
            Vector3 toPoint = point - view.position;
            float pitch = Mathf.Atan2(-toPoint.y, new Vector2(toPoint.x, toPoint.z).magnitude) * Mathf.Rad2Deg;
            view.localRotation = Quaternion.Euler(pitch, 0f, 0f);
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
