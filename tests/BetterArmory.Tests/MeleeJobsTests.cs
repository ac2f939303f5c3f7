using System.Linq;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using TMPro;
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
            Vector3 victimHome = victim.transform.position;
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
                victim.transform.position = victimHome;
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

        [Fact]
        public void ChainsawPullStartsRevsOnItsBudgetAndCutsTheEnemyOnEachTick()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB player = LocalPlayer();
            NetworkManager network = NetworkManager.Singleton;
            network.ConnectClient(7);
            PlayerControllerB victim = StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == 7);
            Vector3 victimHome = victim.transform.position;
            var failChance = Plugin.Instance.Config.Bind(ArmoryContentConfig.WeaponSection(WeaponCatalog.Chainsaw), "Pull Fail Chance", 0f, "");
            float ownFailChance = failChance.Value;
            Vector3 home = player.transform.position;
            player.transform.position = home + new Vector3(-30f, 0f, 30f);
            EnemyAI enemy = null;
            try
            {
                CyviMexBase saw = SpawnIntoHands(player, WeaponCatalog.ChainsawId);
                ChainsawTuning tuning = saw.Config.Chainsaw;
                network.CustomMessagingManager.SentMessages.Clear();

                // With the fail chance set to its top, the pull fails and counts for nothing.
                SetPullFailChance(failChance, 0.95f);
                Random.InitState(7);
                Tap(Key.R);
                Assert.True(saw.Chainsaw.TryGetHudReadout(out ChainsawHudReadout readout));
                Assert.Equal(ChainsawHudState.Pulling, readout.State);
                EngineHost.Run(tuning.PullDurationSeconds + 0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.Equal(0, readout.StartPulls);
                SetPullFailChance(failChance, 0f);

                // Each pull lands after its duration; the engine starts on the last one with a full meter.
                for (int pull = 1; pull < tuning.PullsToStart; pull++)
                {
                    Tap(Key.R);
                    EngineHost.Run(tuning.PullDurationSeconds + 0.1f);
                }
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.Equal(ChainsawHudState.Starting, readout.State);
                Assert.Equal(tuning.PullsToStart - 1, readout.StartPulls);
                Assert.Equal("REV", HudCounter("Header").GetComponent<TextMeshProUGUI>().text);
                Assert.EndsWith("  " + (tuning.PullsToStart - 1) + "/" + tuning.PullsToStart, HudCounter("Rounds").GetComponent<TextMeshProUGUI>().text);
                Assert.True(HudCounter("RevBar").gameObject.activeSelf);
                Tap(Key.R);
                EngineHost.Run(tuning.PullDurationSeconds + 0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.Equal(ChainsawHudState.Running, readout.State);
                Assert.Equal(100, readout.Percent);

                // Revving with the bar against an enemy and another player cuts each once on each damage tick.
                Transform eye = player.gameplayCamera.transform;
                enemy = PlaceEnemy(player, 1.1f);
                enemy.transform.position -= eye.right * 0.35f;
                int health = victim.health;
                PlaceInFront(player, victim.transform, 1.1f, -0.5f);
                victim.transform.position += eye.right * 0.55f;
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(tuning.DamageTickInterval * 2.5f);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                Assert.Equal(10 - 3 * tuning.EnemyDamagePerTick, enemy.enemyHP);
                Assert.Equal(health - 3 * tuning.PlayerDamagePerTick, victim.health);
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.InRange(readout.Percent, 70, 80);
                Assert.Equal(readout.Percent + "%", HudCounter("Rounds").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(readout.Fill01, ((RectTransform)HudCounter("RevBar").Find("Fill")).anchorMax.x, 3);

                // Held past its budget the saw stalls and loses its start.
                enemy.NetworkObject.Despawn();
                enemy = null;
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(tuning.RevBudgetSeconds);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.Equal(ChainsawHudState.Empty, readout.State);
                Assert.Equal(0, readout.StartPulls);

                string[] sent = network.CustomMessagingManager.SentMessages.Where(m => m.TargetClientId == 7).Select(m => m.Name).ToArray();
                Assert.Contains("ZENRIRIX_Chainsaw_State_v3", sent);
                Assert.Contains("ZENRIRIX_Chainsaw_ContactEvent_v1", sent);
            }
            finally
            {
                Mouse.current.Release(Mouse.current.leftButton);
                SetPullFailChance(failChance, ownFailChance);
                if (enemy != null) enemy.NetworkObject.Despawn();
                victim.health = 100;
                victim.transform.position = victimHome;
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
            for (int frame = 0; frame < 120 && player.currentlyHeldObjectServer != grabbable; frame++) EngineHost.Step(1f / 60f);
            Assert.Same(grabbable, player.currentlyHeldObjectServer);
            EngineHost.Run(0.3f);                                   // past the slot-switch guard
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

        // The ammo counter's parts, as the plug-in builds them under the game's HUD canvas.
        private static Transform HudCounter(string part) =>
            Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "AmmoCounter").Find(part);

        private static void SetPullFailChance(BepInEx.Configuration.ConfigEntry<float> setting, float chance)
        {
            setting.Value = chance;
            ArmoryContentConfig.ApplyToCatalogs();
        }

        private static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            EngineHost.Step(1f / 60f);
            Keyboard.current.Release(key);
            EngineHost.Step(1f / 60f);
        }

        private static void Click()
        {
            Mouse.current.Press(Mouse.current.leftButton);
            EngineHost.Step(1f / 60f);
            Mouse.current.Release(Mouse.current.leftButton);
        }
    }
}
