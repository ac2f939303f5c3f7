using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BetterArmory.Tests
{
    // The optional plug-in bridges. The in-process host runs without the optional plug-ins (absent case);
    // one child run of the example with every optional stand-in beside the plug-in serves the present case.
    public class BridgeJobsTests
    {
        /// <summary>
        /// Lazy, so the costly copy and child start happen at most once, on first use, and every
        /// test reading PresentLog.Value sees the same text; null writes no own config, so the
        /// plug-in's defaults hold in that run.
        /// </summary>
        private static readonly Lazy<string> PresentLog = new Lazy<string>(() => RunWithOptionalPlugins(null));

        [Fact]
        public void LguFirearmBridgeTurnsOnWithLguAndRenamesItsTerminalText()
        {
            // EnsureStarted returns at once after its first call in the process, so the log
            // searched here may have been written by an earlier test's start; the checks look only
            // for lines, never their order.
            ArmoryHost.EnsureStarted();
            Assert.Contains("Late Game Upgrades is not installed; the firearm upgrade bridge is off.", ArmoryHost.Log);

            string log = PresentLog.Value;
            Assert.Contains("Late Game Upgrades firearm bridge active.", log);
            Assert.DoesNotContain("[BetterArmory] LGU ", log);
            // Hollow Point adds 2 force per level: +2 on a vanilla hit of 5 is 40%.
            Assert.Contains("LVL 1 - $500: Firearm damage is increased by 40% (+2 per vanilla shotgun hit)", log);
            Assert.Contains("LVL 2 - $300: Firearm range and effective damage ranges are increased by 50%", log);
            Assert.Contains("Firearm reload speed is increased by 15%", log);
            Assert.Contains("Rounds from your firearms are replaced with silver", log);
            // With renaming on, none of the stock wording is left in the terminal text.
            Assert.DoesNotContain("shotgun is increased", log);

            // With the host's 'Rename Terminal Text' off, LGU's own wording stays.
            string kept = RunWithOptionalPlugins("[Late Game Upgrades]\nRename Terminal Text = false\n");
            // This run is not cached in PresentLog, because its config differs; it costs a second
            // folder copy and process start.
            Assert.Contains("Late Game Upgrades firearm bridge active.", kept);
            Assert.Contains("LVL 1 - $500: Damage dealt by the shotgun is increased by 2", kept);
            Assert.DoesNotContain("Firearm damage is increased", kept);
        }

        [Fact]
        public void WithoutLguFirearmValuesStayNeutralAndEachUpgradeIsGatedByItsHostSetting()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            // Without the optional plug-in, every resolver returns a neutral value: neutral shot
            // modifiers, a reload scale of 1, and incoming damage passed through unchanged (10 in,
            // 10 out).
            Assert.Equal(LguShotModifiers.Neutral, LguFirearmBridge.ResolveShotModifiers(local, false));
            Assert.Equal(1f, LguFirearmBridge.ResolveReloadDurationScale(local, false));
            Assert.Equal(10, LguFirearmBridge.ResolveIncomingFirearmDamage(10));

            Assert.True(LguFirearmBridge.HostAppliesHollowPoint);
            try
            {
                // Turning off one host entry turns off only that upgrade; the Long Barrel gate in
                // the next lines stays on.
                Plugin.LguHollowPoint.Entry.Value = false;
                Assert.False(LguFirearmBridge.HostAppliesHollowPoint);
                Assert.True(LguFirearmBridge.HostAppliesLongBarrel);
            }
            finally
            {
                // Restored in finally because plug-in state is static and shared by every test in
                // this process.
                Plugin.LguHollowPoint.Entry.Value = true;
            }
        }

        [Fact]
        public void LguModifiersStayWithinTheirBoundsAndNeverRaiseIncomingDamage()
        {
            // Needs no host. For these inputs, 7 gives 1.4, 3 is raised to 1, and 25 is held at 4.
            Assert.Equal(1.4f, LguFirearmMath.HollowPointMultiplier(7), 4);
            Assert.Equal(1f, LguFirearmMath.HollowPointMultiplier(3));
            Assert.Equal(4f, LguFirearmMath.HollowPointMultiplier(25));
            // An infinite multiplier falls back to 1, and a range of 20 scaled by 1.5 gives 30.
            Assert.Equal(1f, LguFirearmMath.SanitizeMultiplier(float.PositiveInfinity));
            Assert.Equal(30f, LguFirearmMath.ScaleRange(20f, 1.5f));
            // A duration scale of 0.05 is raised to 0.2, and NaN falls back to 1; a scale of 0.5
            // plays the reload at speed 2.
            Assert.Equal(0.2f, LguFirearmMath.SanitizeDurationScale(0.05f));
            Assert.Equal(1f, LguFirearmMath.SanitizeDurationScale(float.NaN));
            Assert.Equal(2f, LguFirearmMath.ReloadPlaybackSpeed(0.5f), 4);
            // Incoming damage is never raised: 10 with 14 stays 10, a negative 3 gives 0, and a
            // negative input of -2 is passed through as it is.
            Assert.Equal(10, LguFirearmMath.BoundIncomingDamage(10, 14));
            Assert.Equal(0, LguFirearmMath.BoundIncomingDamage(10, -3));
            Assert.Equal(-2, LguFirearmMath.BoundIncomingDamage(-2, 5));
            // A force of 0 stays 0 under a multiplier of 2, while 5 gives 10.
            Assert.Equal(0, LguFirearmMath.DitherForce(0, 2f, 1, 0));
            Assert.Equal(10, LguFirearmMath.DitherForce(5, 2f, 1, 0));
        }

        [Fact]
        public void UpgradesSaveIdentityAndReservedKeysAreUsedOnlyWhenTheUpgradesPluginIsThere()
        {
            ArmoryHost.EnsureStarted();
            Assert.Contains("MelvoDex is not installed; Better Armory keeps its own save identity", ArmoryHost.Log);
            // With the optional plug-in absent, the ammo multiplier is 1 and the debug
            // third-person camera reads as off.
            Assert.Equal(1f, UpgradesBridge.GetAmmoMultiplier());
            Assert.False(UpgradesBridge.IsDebugThirdPersonCamActive());

            string log = PresentLog.Value;
            Assert.Contains("MelvoDex found; the ammo reserve is saved under its save identity.", log);
            Assert.DoesNotContain("MelvoDex is not installed", log);
        }

        [Fact]
        public void Y4ngzuiHostsTheReticleAndHotbarProvidersAndPollsThem()
        {
            ArmoryHost.EnsureStarted();
            Assert.Contains("Y4NGZUI is not installed; the standalone reticle renderer is used.", ArmoryHost.Log);
            Assert.Contains("Y4NGZUI's hotbar ammo feed is not loaded", ArmoryHost.Log);

            // The hotbar shows the bound keys (the Upgrades plug-in's B moves the grenade key to M).
            Assert.Contains("Hotbar keys: reload [R], throw [M]", PresentLog.Value);
        }

        [Fact]
        public void AmmoReadoutAndHudSurfaceSlotAreBoundToZenririxCoreWhenItIsThere()
        {
            ArmoryHost.EnsureStarted();
            Assert.Contains("ZENRIRIXCore not found; the ammo and throwable rows keep their stock layout", ArmoryHost.Log);
            // Holding a firearm shows the ammo counter, whose row asks Core for its HUD surface slot.
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            // A revolver is spawned just in front of the local player and grabbed, and half a
            // second of frames lets the ammo row ask for its HUD slot and log the result.
            GameObject go = UnityEngine.Object.Instantiate(NativeWeaponRegistry.PrefabFor(WeaponCatalog.RevolverId),
                local.transform.position + local.transform.forward, Quaternion.identity);
            try
            {
                go.GetComponent<NetworkObject>().Spawn();
                GameSession.Grab(local, go.GetComponent<CyviMexBase>());
                EngineHost.Run(0.5f);
                Assert.Contains("ZENRIRIXCore not found (HudSurfaceSlot unresolved); HUD themes are off", ArmoryHost.Log);
            }
            finally
            {
                // The item is dropped and destroyed, and one frame is stepped so that Unity's
                // deferred Destroy takes effect before the next test uses the host.
                local.DropHeldItem(go.GetComponent<CyviMexBase>());
                UnityEngine.Object.Destroy(go);
                EngineHost.Step(1f / 60f);
            }
        }

        [Fact]
        public void CreatureHitsBleedThroughBloodFxOnlyWhenItIsThere()
        {
            ArmoryHost.EnsureStarted();
            var body = new GameObject("BleedTarget");
            try
            {
                EnemyAI enemy = body.AddComponent<EnemyAI>();
                // PlayAt returns false when the blood plug-in is absent; the call gives it a flesh
                // impact and a dark red colour.
                Assert.False(WeaponCreatureBlood.PlayAt(enemy, ImpactMaterial.Flesh, new Color(0.5f, 0f, 0f, 1f), Vector3.zero, Vector3.forward));
                Assert.Contains("ZENRIRIXBloodFX (com.zenririx.bloodfx) is not installed; flesh and insect creatures draw no blood", ArmoryHost.Log);
            }
            finally
            {
                UnityEngine.Object.Destroy(body);
            }

            // BloodFX is asked to warm its creature blood at round start, and is warm.
            Assert.Contains("BloodVFX creature-blood prewarm requested and bound, warm", PresentLog.Value);
        }

        [Fact]
        public void ArmDecisionFollowsFirstPersonViewAndTheDebugCameraWhenTheyAreThere()
        {
            ArmoryHost.EnsureStarted();
            Assert.Contains("debug-tools third-person toggle not present; local third-person presentation stays disabled.", ArmoryHost.Log);
            Assert.Contains("view=FirstPerson fpv=off", ArmoryHost.Log);

            string log = PresentLog.Value;
            Assert.Contains("debug-tools third-person toggle resolved; it is authoritative for local third person.", log);
            Assert.Contains("First-Person View arm steer installed (FirstPersonBody.ApplyBodyRendering, HideHead).", log);
            Assert.DoesNotContain("[BetterArmory.Arms]", log);
            // The debug camera is on and First-Person View draws the body: the decision reads both.
            Assert.Contains("view=DebugThirdPerson fpv=shown held=None", log);
        }

        // Copies the test output (the example, the plug-in and its hard dependencies) and the optional stand-ins to a
        // private folder, writes the optional plug-ins' configs (as the bridge tests' start does), and runs the example there.
        private static string RunWithOptionalPlugins(string armoryConfig)
        {
            // A new GUID per call, so the two child runs of this class never share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "BetterArmory-bridges-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(folder, "config");
            Directory.CreateDirectory(config);
            try
            {
                // GetFiles is not recursive, so only the top-level output files are copied and the
                // optional subfolder is left out here.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*"))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "optional")))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                foreach (System.Collections.Generic.KeyValuePair<string, string> cfg in PresentPlugins.Configs)
                {
                    File.WriteAllText(Path.Combine(config, cfg.Key), cfg.Value);
                }
                if (armoryConfig != null)
                {
                    // Written after the optional configs, so it is the plug-in's own cfg for that
                    // run.
                    File.WriteAllText(Path.Combine(config, "com.zenririx.betterarmory.cfg"), armoryConfig);
                }

                // RunExample asserts a zero exit code and returns stdout followed by stderr.
                return ArmoryHost.RunExample(folder, config);
            }
            finally
            {
                // Deleted even when the run fails an assertion; the returned text has already been
                // read.
                Directory.Delete(folder, true);
            }
        }
    }
}
