using System;
using System.Reflection;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static BetterArmory.Tests.Controls;
using Upgrades = global::MelvoDex;

namespace BetterArmory.Tests
{
    // The Upgrades plug-in's APIs in play, its stand-in loaded beside the plug-in (grenade key M: it reserves B).
    public class UpgradesBridgeTests
    {
        [Fact]
        public void ScavengerLevelScalesTheRoundsAnAmmoBoxGrants()
        {
            PresentPlugins.Start();
            float level = Upgrades.ProgressionApi.ScavengerAmmoMultiplier;
            using var scene = new Scene();
            // The box starts unspawned, and it is spawned only after the multiplier and the empty
            // reserve are in place.
            GameObject box = UnityEngine.Object.Instantiate(AmmoPickupRegistry.PrefabFor(AmmoPickupCatalog.HeavyRoundsBoxId), new Vector3(0f, 0.12f, 1.2f), Quaternion.identity);
            try
            {
                Upgrades.ProgressionApi.ScavengerAmmoMultiplier = 1.5f;
                scene.SetReserve(WeaponAmmoType.HeavyCaliberRounds, 0);
                box.GetComponent<NetworkObject>().Spawn();
                Transform view = Local.gameplayCamera.transform;
                // The camera is turned onto the box so that the cursor tip names it.
                view.rotation = Quaternion.LookRotation(box.transform.position - view.position, Vector3.up);
                EngineHost.Run(0.3f);
                // The box's 10 rounds scaled by 1.5 give the 15 in the tip.
                Assert.StartsWith("Grab Rifle Rounds (15) : [E]", Local.cursorTip.text);
                Click();
                EngineHost.Run(0.3f);
                // The reserve was 0 before the grab, so it now holds exactly the scaled 15.
                Assert.Equal(15, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            }
            finally
            {
                Upgrades.ProgressionApi.ScavengerAmmoMultiplier = level;
                if (box != null) UnityEngine.Object.Destroy(box);
            }
        }

        // The Upgrades plug-in holds item input back for the throw, so the plug-in leaves the item actions on.
        [Fact]
        public void AGrenadeThrowStowsTheHeldItemThroughTheUpgradesPluginUntilTheThrowEnds()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            scene.SetReserve(WeaponAmmoType.Grenades, 1);
            // With one grenade and no molotovs, M throws a grenade.
            scene.SetReserve(WeaponAmmoType.Molotovs, 0);
            StartOfRound.Instance.inShipPhase = false;
            try
            {
                // The key stays held through the wait, so the throw is still in progress when the
                // stow is checked.
                Keyboard.current.Press(Key.M);
                EngineHost.Run(0.5f);
                Assert.True(Upgrades.HeldItemStowApi.IsStowed(Local));
                // The item action stays enabled because the Upgrades plug-in, not the armory,
                // holds item input back.
                Assert.True(IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem").enabled);
                Assert.Contains("input suppression: silent held-item stow.", ArmoryHost.Log);
                Keyboard.current.Release(Key.M);
                EngineHost.Run(2.5f);
                Assert.False(Upgrades.HeldItemStowApi.IsStowed(Local));
                // After the throw ends, the same revolver must be back in hand and not a new item.
                Assert.Same(revolver, Local.currentlyHeldObjectServer);
            }
            finally
            {
                Keyboard.current.Release(Key.M);
                // Grenades left from the throw are destroyed so that they cannot reach later
                // tests.
                HandGrenadeProjectile.DestroyAllActive();
                StartOfRound.Instance.inShipPhase = true;
            }
        }

        // The Upgrades config allows one realtime fire light at once.
        [Fact]
        public void MolotovPoolsSetAnEnemyAlightThroughTheUpgradesPluginAndShareItsFireLightBudget()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SetReserve(WeaponAmmoType.Grenades, 0);
            scene.SetReserve(WeaponAmmoType.Molotovs, 2);
            GameObject floor = new GameObject("UpgradesTestFloor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            // The 1 m tall box centred at y = -0.5 has its top at y = 0, which the pools land on.
            floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            EnemyAI enemy = scene.SpawnEnemy(30f, 20);
            // The enemy is added to the spawned list that the finally block takes it out of.
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            StartOfRound.Instance.inShipPhase = false;
            try
            {
                EngineHost.Run(0.3f);
                // Two throws pitched 50 degrees down, one 40 degrees left and one 40 degrees
                // right, each given 3.5 s, leave two separate pools.
                foreach (float yaw in new[] { -40f, 40f })
                {
                    Local.gameplayCamera.transform.localRotation = Quaternion.Euler(50f, yaw, 0f);
                    Tap(Key.M);
                    EngineHost.Run(3.5f);
                }
                Light[] lights = Array.ConvertAll(UnityEngine.Object.FindObjectsByType<FlamethrowerGroundFirePatch>(FindObjectsSortMode.None),
                    pool => pool.GetComponentInChildren<Light>(true));
                Assert.Equal(2, lights.Length);
                // Under the budget of one light, one pool's light must be on and the other off.
                Light lit = Array.Find(lights, light => light.enabled), dark = Array.Find(lights, light => !light.enabled);
                Assert.NotNull(lit);
                Assert.NotNull(dark);
                UnityEngine.Object.Destroy(lit.GetComponentInParent<FlamethrowerGroundFirePatch>().gameObject);
                EngineHost.Run(0.1f);
                // Destroying the lit pool frees the budget, and the dark pool's light must come on
                // within 0.1 s.
                Assert.True(dark.enabled);

                enemy.transform.position = dark.GetComponentInParent<FlamethrowerGroundFirePatch>().transform.position;
                EngineHost.Run(0.5f);
                // Standing in the pool, the enemy burns with the local player, who threw it, as
                // the source.
                Assert.Same(Local, Upgrades.Effects.EnemyStatusEffects.BurningSource(enemy));
                enemy.transform.position = new Vector3(30f, 0f, 30f);
                EngineHost.Run(3.2f);
                // Once out of the fire for 3.2 s, the enemy's burn must have ended.
                Assert.Null(Upgrades.Effects.EnemyStatusEffects.BurningSource(enemy));
            }
            finally
            {
                // Clearing all pools keeps live fire from reaching other tests.
                MolotovFirePools.ClearAll("test");
                RoundManager.Instance.SpawnedEnemies.Remove(enemy);
                StartOfRound.Instance.inShipPhase = true;
                UnityEngine.Object.Destroy(floor);
            }
        }

        // Yaw left on the camera is eased out, but not while the player slides or the debug camera is on, nor 0.75 s after.
        [Fact]
        public void CameraResidueIsHealedOnlyWhenThePlayerIsNotSlidingAndTheDebugCameraIsOff()
        {
            PresentPlugins.Start();
            // The debug camera flag is static, so its value is saved for the finally block.
            bool debugCam = ZENRIRIXDebugTools.DebugGUI.ThirdPersonCam;
            using var scene = new Scene();
            Transform view = Local.gameplayCamera.transform;
            try
            {
                ZENRIRIXDebugTools.DebugGUI.ThirdPersonCam = true;
                view.localRotation = Quaternion.Euler(0f, 3f, 0f);
                EngineHost.Run(1f);
                // With the debug camera on, the 3 degree yaw must survive a full second.
                Assert.Equal(3f, view.localEulerAngles.y, 3);
                ZENRIRIXDebugTools.DebugGUI.ThirdPersonCam = false;
                Upgrades.Effects.SlideAnimationBridge.Sliding.Add(Local);
                EngineHost.Run(1.5f);
                Assert.Equal(3f, view.localEulerAngles.y, 3);
                Upgrades.Effects.SlideAnimationBridge.Sliding.Remove(Local);
                EngineHost.Run(0.6f);
                // 0.6 s after the slide ends is still inside the 0.75 s hold, so the yaw stays.
                Assert.Equal(3f, view.localEulerAngles.y, 3);
                EngineHost.Run(1f);
                // By 1.6 s after the slide, the yaw must be fully eased back to 0.
                Assert.Equal(0f, view.localEulerAngles.y);
                Assert.Contains("camera residue janitor healing complete", ArmoryHost.Log);
            }
            finally
            {
                ZENRIRIXDebugTools.DebugGUI.ThirdPersonCam = debugCam;
                Upgrades.Effects.SlideAnimationBridge.Sliding.Remove(Local);
            }
        }

        [Fact]
        public void KeyConflictsResolveInOrderReloadUpgradesSwitchThrowableThenGrenade()
        {
            PresentPlugins.Start();
            string[] reserved = Upgrades.KeybindReservationApi.Reserved;
            InputAction switchThrowable = Plugin.Keybinds.SwitchThrowable;
            InputAction reload = Plugin.Keybinds.ReloadWeapon;
            try
            {
                // A grenade on Switch Throwable's N moves to its fallback B, and the config says so.
                Upgrades.KeybindReservationApi.Reserved = Array.Empty<string>();
                Resolve("n");
                Assert.Equal(Key.B, Plugin.GetGrenadeKey());
                Assert.Equal("b", Plugin.GrenadeKeybind.Value);

                // Upgrades' N pushes Switch Throwable to H; the grenade's own free key stays.
                Upgrades.KeybindReservationApi.Reserved = new[] { "N", "NotAKey" };
                Resolve("g");
                Assert.Equal("<Keyboard>/h", switchThrowable.bindings[0].effectivePath);
                Assert.Equal(Key.G, Plugin.GetGrenadeKey());

                // Reload rebound to B takes B first, so the default grenade key moves to M.
                switchThrowable.ApplyBindingOverride(0, null);
                Upgrades.KeybindReservationApi.Reserved = Array.Empty<string>();
                reload.ApplyBindingOverride(0, "<Keyboard>/b");
                Resolve("b");
                Assert.Equal(Key.M, Plugin.GetGrenadeKey());
                reload.ApplyBindingOverride(0, null);

                // Both fallbacks taken: disabled, and the config text is left as it was.
                Upgrades.KeybindReservationApi.Reserved = new[] { "B", "M" };
                Resolve("r");
                Assert.Null(Plugin.GetGrenadeKey());
                Assert.Equal("r", Plugin.GrenadeKeybind.Value);

                // Unparseable: disabled.
                Upgrades.KeybindReservationApi.Reserved = Array.Empty<string>();
                Resolve("not a key");
                Assert.Null(Plugin.GetGrenadeKey());
                Resolve("caps");
                // The name "caps" must parse to CapsLock.
                Assert.Equal(Key.CapsLock, Plugin.GetGrenadeKey());
                // A single digit is the top-row digit key.
                Resolve("5");
                Assert.Equal(Key.Digit5, Plugin.GetGrenadeKey());
            }
            finally
            {
                Upgrades.KeybindReservationApi.Reserved = reserved;
                switchThrowable.ApplyBindingOverride(0, null);
                reload.ApplyBindingOverride(0, null);
                Resolve("b");
            }
            Assert.Equal(Key.M, Plugin.GetGrenadeKey());
        }


        /// <summary>
        /// The static method is looked up by name. If it is not found, GetMethod gives null and the
        /// Invoke call throws a NullReferenceException.
        /// </summary>
        private static void Resolve(string grenadeKey)
        {
            Plugin.GrenadeKeybind.Value = grenadeKey;
            // The null target and null argument list suit a static method that takes no
            // parameters.
            typeof(Plugin).GetMethod("ResolveKeybindConflicts", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
    }
}
