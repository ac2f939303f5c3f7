/*
 * Runs melee weapons, the vanilla shovel's wall marks and the chainsaw in the live host, and
 * separately checks the pure rule functions they rest on. The job tests connect client 7 as a
 * second player to hit or to receive messages, put an item into the local player's hands through
 * SpawnIntoHands, then click, tap and run frames before checking enemy HP, player health, marks
 * left as children of a wall, and the sent messages. Each job test puts back positions, health,
 * config and the connection in finally, since the host is shared across tests. The rules tests
 * drive the swing, shovel mark and chainsaw state functions with literal numbers.
 */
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
            // Connecting client 7 gives a second player to swing at; it is found by its
            // actualClientId.
            network.ConnectClient(7);
            PlayerControllerB victim = StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == 7);
            // The victim's position is kept so finally can put it back.
            Vector3 victimHome = victim.transform.position;
            try
            {
                foreach (string id in new[] { WeaponCatalog.FireAxeId, WeaponCatalog.CrowbarId, WeaponCatalog.MacheteId })
                {
                    MeleeSwingProfile profile = WeaponCatalog.ById(id).MeleeSwing;
                    CyviMexBase weapon = SpawnIntoHands(player, id);
                    // Cleared per weapon so the counts at the end of each loop pass cover that
                    // weapon's three swings only.
                    network.CustomMessagingManager.SentMessages.Clear();

                    // An enemy in reach takes the weapon's force at the contact time, not before.
                    EnemyAI enemy = PlaceEnemy(player, profile.ReachMetres * 0.6f);
                    Click();
                    // Halfway to contact the enemy is untouched; the hit lands only at the contact
                    // time.
                    EngineHost.Run(profile.ContactSeconds * 0.5f);
                    Assert.Equal(10, enemy.enemyHP);
                    EngineHost.Run(profile.ContactSeconds);
                    // The cast to int drops the fraction of EnemyForce, as the fraction is not
                    // dealt on this first hit.
                    Assert.Equal(10 - (int)profile.EnemyForce, enemy.enemyHP);
                    enemy.NetworkObject.Despawn();

                    // A player in reach takes the profile's damage.
                    int health = victim.health;
                    // Half the reach ahead and 0.5 m below the eye line.
                    PlaceInFront(player, victim.transform, profile.ReachMetres * 0.5f, -0.5f);
                    // Waiting one effective cadence keeps the next click from being refused as too
                    // soon.
                    EngineHost.Run(MeleeSwingRules.EffectiveCadence(profile));
                    Click();
                    EngineHost.Run(profile.ContactSeconds + 0.1f);
                    Assert.Equal(health - profile.PlayerDamage, victim.health);
                    // Dropping the victim to y = -50 keeps it out of the wall swing below.
                    victim.transform.position = new Vector3(0f, -50f, 0f);

                    // A wall leaves a mark on the wall.
                    GameObject wall = PlaceWall(player, profile.ReachMetres * 0.7f);
                    EngineHost.Run(MeleeSwingRules.EffectiveCadence(profile));
                    Click();
                    EngineHost.Run(profile.ContactSeconds + 0.1f);
                    Assert.True(wall.transform.childCount > 0, id + " left no mark");
                    Object.Destroy(wall);

                    string[] sent = network.CustomMessagingManager.SentMessages.Select(m => m.Name).ToArray();
                    // Three swings per weapon: one swing state message and one hit message each.
                    Assert.Equal(3, sent.Count(n => n == MeleeSwingRules.SwingStateMessage));
                    Assert.Equal(3, sent.Count(n => n == MeleeSwingRules.HitMessage));
                    DropAndDestroy(player);
                }
            }
            finally
            {
                // Health and position are reset even after a failed assert, since the victim
                // player is shared with later tests.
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
            // The first item whose prefab carries a Shovel component.
            Item shovelItem = StartOfRound.Instance.allItemsList.itemsList.First(i => i.spawnPrefab.GetComponent<Shovel>() != null);
            network.ConnectClient(7);
            // The setting's value is kept for finally.
            bool marks = Plugin.WeaponsVanillaShovelMarks.Value;
            Vector3 home = player.transform.position;
            player.transform.position = home + new Vector3(30f, 0f, 30f);   // clear of the other players' bodies
            try
            {
                SpawnIntoHands(player, shovelItem.spawnPrefab);
                GameObject wall = PlaceWall(player, 1f);
                // The wall goes on RoomLayer, since the rules below mark only level geometry and
                // reject layer 0.
                wall.layer = ShovelMarkRules.RoomLayer;
                network.CustomMessagingManager.SentMessages.Clear();

                Plugin.WeaponsVanillaShovelMarks.Value = true;
                Click();
                // With the setting on, one swing leaves one mark and sends the shovel hit message
                // to client 7.
                Assert.Equal(1, wall.transform.childCount);
                Assert.Contains(network.CustomMessagingManager.SentMessages, m => m.Name == "Y4NGZ_Shovel_Hit_v1" && m.TargetClientId == 7);

                Object.Destroy(wall);
                wall = PlaceWall(player, 1f);
                wall.layer = ShovelMarkRules.RoomLayer;
                network.CustomMessagingManager.SentMessages.Clear();
                Plugin.WeaponsVanillaShovelMarks.Value = false;
                // A second passes so the next swing is a new one rather than part of the first.
                EngineHost.Run(1f);
                Click();
                Assert.Equal(0, wall.transform.childCount);
                // With the setting off there is no mark and no message of any kind.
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
            // Bind hands back the chainsaw section's existing Pull Fail Chance entry if one is
            // bound, or makes one defaulting to 0; its value is kept for finally.
            var failChance = Plugin.Instance.Config.Bind(ArmoryContentConfig.WeaponSection(WeaponCatalog.Chainsaw), "Pull Fail Chance", 0f, "");
            float ownFailChance = failChance.Value;
            Vector3 home = player.transform.position;
            // Moved away from the other players' bodies, as in the shovel test.
            player.transform.position = home + new Vector3(-30f, 0f, 30f);
            // Stays null once the enemy is despawned, so finally despawns it only when it is still
            // alive.
            EnemyAI enemy = null;
            try
            {
                CyviMexBase saw = SpawnIntoHands(player, WeaponCatalog.ChainsawId);
                ChainsawTuning tuning = saw.Config.Chainsaw;
                network.CustomMessagingManager.SentMessages.Clear();

                // With the fail chance set to its top, the pull fails and counts for nothing.
                SetPullFailChance(failChance, 0.95f);
                // A fixed seed makes the host's pull roll repeatable, so the 0.95 chance fails the
                // same way every run.
                Random.InitState(7);
                Tap(Key.R);
                Assert.True(saw.Chainsaw.TryGetHudReadout(out ChainsawHudReadout readout));
                Assert.Equal(ChainsawHudState.Pulling, readout.State);
                EngineHost.Run(tuning.PullDurationSeconds + 0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                // The failed pull left no pulls counted.
                Assert.Equal(0, readout.StartPulls);
                // With the chance back at 0 every remaining pull succeeds.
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
                // The rounds counter shows the pull count as done/needed, e.g. 2/3 when three
                // pulls start the saw.
                Assert.Equal("PULL [R]  " + (tuning.PullsToStart - 1) + "/" + tuning.PullsToStart, HudCounter("Rounds").GetComponent<TextMeshProUGUI>().text);
                Assert.True(HudCounter("RevBar").gameObject.activeSelf);
                Tap(Key.R);
                EngineHost.Run(tuning.PullDurationSeconds + 0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                // The final pull starts the engine with a full meter.
                Assert.Equal(ChainsawHudState.Running, readout.State);
                Assert.Equal(100, readout.Percent);

                // Revving with the bar against an enemy and another player cuts each once on each damage tick.
                Transform eye = player.gameplayCamera.transform;
                // Enemy 1.1 m ahead shifted 0.35 m left, victim 1.1 m ahead, 0.5 m low and 0.55 m
                // right, so both sit along the bar at once.
                enemy = PlaceEnemy(player, 1.1f);
                enemy.transform.position -= eye.right * 0.35f;
                int health = victim.health;
                PlaceInFront(player, victim.transform, 1.1f, -0.5f);
                victim.transform.position += eye.right * 0.55f;
                Mouse.current.Press(Mouse.current.leftButton);
                // Held for 2.5 tick intervals, ticks fall at 0, 1 and 2 intervals: three bites on
                // each target.
                EngineHost.Run(tuning.DamageTickInterval * 2.5f);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                Assert.Equal(10 - 3 * tuning.EnemyDamagePerTick, enemy.enemyHP);
                Assert.Equal(health - 3 * tuning.PlayerDamagePerTick, victim.health);
                saw.Chainsaw.TryGetHudReadout(out readout);
                // The rev drained the meter from 100 into the 70 to 80 band.
                Assert.InRange(readout.Percent, 70, 80);
                Assert.Equal(readout.Percent + "%", HudCounter("Rounds").GetComponent<TextMeshProUGUI>().text);
                // The bar follows the meter within a frame of drain.
                Assert.InRange(((RectTransform)HudCounter("RevBar").Find("Fill")).anchorMax.x, readout.Fill01 - 0.01f, readout.Fill01 + 0.01f);

                // Held past its budget the saw stalls and loses its start.
                enemy.NetworkObject.Despawn();
                enemy = null;
                Mouse.current.Press(Mouse.current.leftButton);
                // Held for the whole rev budget the meter runs out, which stalls the saw.
                EngineHost.Run(tuning.RevBudgetSeconds);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                saw.Chainsaw.TryGetHudReadout(out readout);
                Assert.Equal(ChainsawHudState.Empty, readout.State);
                Assert.Equal(0, readout.StartPulls);

                // Only messages sent to client 7 are checked, for the chainsaw state and contact
                // event names.
                string[] sent = network.CustomMessagingManager.SentMessages.Where(m => m.TargetClientId == 7).Select(m => m.Name).ToArray();
                Assert.Contains("ZENRIRIX_Chainsaw_State_v3", sent);
                Assert.Contains("ZENRIRIX_Chainsaw_ContactEvent_v1", sent);
            }
            finally
            {
                // Releasing the button here keeps a failed assert from leaving it held for later
                // tests.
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

        /// <summary>
        /// Casts the spawned grabbable, so it is only for ids that the native registry maps to a
        /// CyviMexBase prefab.
        /// </summary>
        private static CyviMexBase SpawnIntoHands(PlayerControllerB player, string id) =>
            (CyviMexBase)SpawnIntoHands(player, NativeWeaponRegistry.PrefabFor(id));

        /// <summary>
        /// Spawns the prefab on the network, lets it settle for 0.1 s, then grabs it and steps up
        /// to 120 frames (2 s) until the player holds it.
        /// </summary>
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

        /// <summary>
        /// Destroys the held slot's item and syncs it, then runs 0.1 s so the removal is processed.
        /// </summary>
        private static void DropAndDestroy(PlayerControllerB player)
        {
            player.DestroyItemInSlotAndSync(player.currentItemSlot);
            EngineHost.Run(0.1f);
        }

        /// <summary>
        /// Places the target along the eye's forward axis, with drop shifting it vertically.
        /// </summary>
        private static void PlaceInFront(PlayerControllerB player, Transform target, float distance, float drop = 0f)
        {
            Transform eye = player.gameplayCamera.transform;
            target.position = eye.position + eye.forward * distance + Vector3.up * drop;
        }

        /// <summary>
        /// Builds a bare 10 HP enemy on the Enemies layer with a 0.6 m box collider whose collision
        /// detector points at it, and places it before spawning it on the network.
        /// </summary>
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

        /// <summary>
        /// A 3 m by 3 m wall 0.2 m thick, turned to face along the eye's forward axis.
        /// </summary>
        private static GameObject PlaceWall(PlayerControllerB player, float distance)
        {
            GameObject wall = new GameObject("TestWall");
            Transform eye = player.gameplayCamera.transform;
            wall.transform.rotation = Quaternion.LookRotation(eye.forward);
            wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);
            // The centre goes 0.1 m past the distance, so with a half thickness of 0.1 m the near
            // face sits at exactly that distance.
            PlaceInFront(player, wall.transform, distance + 0.1f);
            return wall;
        }

        // The ammo counter's parts, as the plug-in builds them under the game's HUD canvas.
        private static Transform HudCounter(string part) =>
            Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "AmmoCounter").Find(part);

        /// <summary>
        /// Sets the chance and re-applies the catalogs so the saw picks it up.
        /// </summary>
        private static void SetPullFailChance(BepInEx.Configuration.ConfigEntry<float> setting, float chance)
        {
            setting.Value = chance;
            ArmoryContentConfig.ApplyToCatalogs();
        }

        /// <summary>
        /// Press and release each get a frame, so the key is seen down then up.
        /// </summary>
        private static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            EngineHost.Step(1f / 60f);
            Keyboard.current.Release(key);
            EngineHost.Step(1f / 60f);
        }

        /// <summary>
        /// The release gets no frame here; the caller's next run or step handles it.
        /// </summary>
        private static void Click()
        {
            Mouse.current.Press(Mouse.current.leftButton);
            EngineHost.Step(1f / 60f);
            Mouse.current.Release(Mouse.current.leftButton);
        }
    }

    // The rules the melee jobs rest on: swing timing and reach, cancel reasons, contact classification, and the
    // chainsaw's engine state machine and damage cadence.
    public class MeleeRulesTests
    {
        /// <summary>
        /// Contact at 0.4 s with a cadence of 0.3 s, so the effective cadence comes from the
        /// contact time.
        /// </summary>
        private static MeleeSwingProfile Profile() => new MeleeSwingProfile
        {
            SwingClipSeconds = 0.6f, ContactSeconds = 0.4f, CadenceSeconds = 0.3f, ReachMetres = 1.2f, RadiusMetres = 0.5f,
        };

        [Fact]
        public void SwingRequestIsJudgedInOrderAndItsHitFallsDueAtTheContactTime()
        {
            MeleeSwingProfile p = Profile();
            var s = new MeleeSwingServerState();
            // 0.4 + 0.05 = 0.45, longer than the authored 0.3.
            Assert.Equal(0.45f, MeleeSwingRules.EffectiveCadence(p), 4);   // never shorter than contact + 0.05
            // Checks run in order: holder first, then holder validity, then aim.
            Assert.Equal(MeleeSwingVerdict.NotHolder, MeleeSwingRules.EvaluateRequest(s, p, 0f, false, false, false));
            Assert.Equal(MeleeSwingVerdict.HolderInvalid, MeleeSwingRules.EvaluateRequest(s, p, 0f, true, false, false));
            Assert.Equal(MeleeSwingVerdict.BadAim, MeleeSwingRules.EvaluateRequest(s, p, 0f, true, true, false));
            Assert.Equal(MeleeSwingVerdict.Accepted, MeleeSwingRules.EvaluateRequest(s, p, 0f, true, true, true));

            // Accepted at t = 10, so the hit is due at 10 + 0.4 = 10.4.
            MeleeSwingRules.Accept(s, p, 10f, 5, 3, 2);
            Assert.Equal(MeleeSwingRules.VariantA, s.PendingVariant);      // no alternate clips: always A
            Assert.False(MeleeSwingRules.IsHitDue(s, 10.39f));
            Assert.True(MeleeSwingRules.IsHitDue(s, 10.4f));
            // A pending hit keeps the state busy whatever the time.
            Assert.Equal(MeleeSwingVerdict.Busy, MeleeSwingRules.EvaluateRequest(s, p, 20f, true, true, true));
            MeleeSwingRules.CompleteHit(s);
            Assert.False(MeleeSwingRules.IsHitDue(s, 20f));
            // The server forgives 0.1 s of early arrival; the owner keeps the full cadence.
            Assert.Equal(MeleeSwingVerdict.Cadence, MeleeSwingRules.EvaluateRequest(s, p, 10.34f, true, true, true));
            Assert.Equal(MeleeSwingVerdict.Accepted, MeleeSwingRules.EvaluateRequest(s, p, 10.36f, true, true, true));

            var owner = new MeleeSwingOwnerState();
            p.AlternateClips = 2;
            // The owner uses the full 0.45: 0.44 is refused, 0.46 starts; each start bumps the
            // sequence by one.
            Assert.True(MeleeSwingRules.OwnerTryStart(owner, p, 0f, out ushort first, out byte a));
            Assert.False(MeleeSwingRules.OwnerTryStart(owner, p, 0.44f, out _, out _));
            Assert.True(MeleeSwingRules.OwnerTryStart(owner, p, 0.46f, out ushort second, out byte b));
            Assert.Equal((ushort)(first + 1), second);
            Assert.Equal(MeleeSwingRules.VariantA, a);
            Assert.Equal(MeleeSwingRules.VariantB, b);                      // forehand then backhand
        }

        [Fact]
        public void SwingAimMustStartNearTheServersEyeAndTheProfileStaysInItsReachBounds()
        {
            var eye = new MeleeVec3(0f, 1.6f, 0f);
            var forward = new MeleeVec3(0f, 0f, 1f);
            // An origin 2.9 m ahead of the server's eye passes, 3.1 m does not.
            Assert.True(MeleeSwingRules.ValidateAim(eye, forward, new MeleeVec3(0f, 1.6f, 2.9f)));
            Assert.False(MeleeSwingRules.ValidateAim(eye, forward, new MeleeVec3(0f, 1.6f, 3.1f)));
            Assert.False(MeleeSwingRules.ValidateAim(eye, new MeleeVec3(0f, 0f, 0.5f), eye));
            // A NaN eye fails validation.
            Assert.False(MeleeSwingRules.ValidateAim(new MeleeVec3(float.NaN, 0f, 0f), forward, eye));

            var wild = new MeleeSwingProfile
            {
                ReachMetres = 9f, RadiusMetres = float.NaN, ContactSeconds = 2f, SwingClipSeconds = 1f,
                CadenceSeconds = 0f, EnemyForce = 7.3f, PlayerDamage = 250, AlternateClips = 1,
            };
            // Each field is pulled into bounds: reach to the maximum, a NaN radius to the minimum,
            // the clip up to the 2 s contact, cadence to its minimum, damage to its maximum.
            MeleeSwingRules.ClampProfile(wild);
            Assert.Equal(MeleeSwingRules.MaxReachMetres, wild.ReachMetres);
            Assert.Equal(MeleeSwingRules.MinRadiusMetres, wild.RadiusMetres);
            Assert.Equal(2f, wild.SwingClipSeconds);                        // the clip never ends before contact
            Assert.Equal(MeleeSwingRules.MinCadenceSeconds, wild.CadenceSeconds);
            // An enemy force of 7.3 comes out as 7.5.
            Assert.Equal(7.5f, wild.EnemyForce);
            Assert.Equal(MeleeSwingRules.MaxPlayerDamage, wild.PlayerDamage);
            // A single alternate clip is cleared to 0.
            Assert.Equal(0, wild.AlternateClips);
        }

        [Fact]
        public void CancelDropsThePendingHitAndOnlyAHandOverReasonClearsTheCadence()
        {
            MeleeSwingProfile p = Profile();
            // Only these reasons clear the accepted swing and the banked enemy force; the others
            // keep both.
            var clearing = new[] { MeleeCancelReason.Despawn, MeleeCancelReason.HolderRevoked, MeleeCancelReason.HostStop, MeleeCancelReason.Reload };
            foreach (MeleeCancelReason reason in System.Enum.GetValues<MeleeCancelReason>())
            {
                var s = new MeleeSwingServerState { EnemyForceCarry = 0.5f };
                MeleeSwingRules.Accept(s, p, 1f, 1, 0, 0);
                Assert.True(MeleeSwingRules.Cancel(s, reason));
                Assert.False(s.HitPending);
                Assert.False(MeleeSwingRules.Cancel(s, reason));            // nothing left to cancel
                bool clears = clearing.Contains(reason);
                Assert.Equal(!clears, s.HasAccepted);
                Assert.Equal(clears ? 0f : 0.5f, s.EnemyForceCarry);
                // A request 0.1 s after the accept at 1 s is inside the cadence unless a clearing
                // reason wiped it.
                Assert.Equal(clears ? MeleeSwingVerdict.Accepted : MeleeSwingVerdict.Cadence,
                    MeleeSwingRules.EvaluateRequest(s, p, 1.1f, true, true, true));
            }

            // A round reset frees the owner at once; equipping again only resets the variant.
            var owner = new MeleeSwingOwnerState();
            // Equipping does not free the owner's cadence, so a start 0.1 s later is still
            // refused; OwnerReset frees it at once.
            Assert.True(MeleeSwingRules.OwnerTryStart(owner, p, 0f, out _, out _));
            MeleeSwingRules.OwnerEquipped(owner);
            Assert.False(MeleeSwingRules.OwnerTryStart(owner, p, 0.1f, out _, out _));
            MeleeSwingRules.OwnerReset(owner);
            Assert.True(MeleeSwingRules.OwnerTryStart(owner, p, 0.1f, out _, out _));
        }

        [Fact]
        public void SwingContactTakesTheNearestClearEnemyAndPlayerButNeverTheHolder()
        {
            var c = new System.Collections.Generic.List<MeleeCandidate>
            {
                new MeleeCandidate { Kind = MeleeHitKind.Enemy, Distance = 1.0f, Eligible = true },
                new MeleeCandidate { Kind = MeleeHitKind.Enemy, Distance = 0.5f, Eligible = true, Occluded = true },
                new MeleeCandidate { Kind = MeleeHitKind.Enemy, Distance = 0.6f, Eligible = false },
                new MeleeCandidate { Kind = MeleeHitKind.Enemy, Distance = 1.0f, Eligible = true },      // a tie keeps the first
                new MeleeCandidate { Kind = MeleeHitKind.Player, Distance = 0.1f, Eligible = true, IsHolder = true },
                new MeleeCandidate { Kind = MeleeHitKind.Player, Distance = float.NaN, Eligible = true },
                new MeleeCandidate { Kind = MeleeHitKind.Player, Distance = 0.9f, Eligible = true },
                new MeleeCandidate { Kind = MeleeHitKind.World, Distance = 0.05f, Eligible = true },
            };
            // Enemy index 0: index 1 is closer but occluded, index 2 ineligible, and the tie at
            // index 3 loses to the first. Player index 6: the holder and the NaN distance are
            // skipped; the World entry is never picked.
            MeleeSelection both = MeleeSwingRules.SelectTargets(c, true);
            Assert.Equal(0, both.EnemyIndex);
            Assert.Equal(6, both.PlayerIndex);
            // With the flag false no player is picked.
            Assert.Equal(-1, MeleeSwingRules.SelectTargets(c, false).PlayerIndex);   // a profile without player damage
            // A null list yields no enemy.
            Assert.Equal(-1, MeleeSwingRules.SelectTargets(null, true).EnemyIndex);

            // A mark needs a static impact surface; bodies, props, hazards never take one.
            Assert.True(MeleeMarkRules.IsStaticWorldAnchor(MarkAnchorTraits.ImpactSurface));
            Assert.False(MeleeMarkRules.IsStaticWorldAnchor(MarkAnchorTraits.ImpactSurface | MarkAnchorTraits.Grabbable));
            Assert.False(MeleeMarkRules.IsStaticWorldAnchor(MarkAnchorTraits.None));
        }

        [Fact]
        public void ShovelMarksOnlyTheNearestRoomSurfaceAndNeverWhatVanillaWouldHit()
        {
            var hits = new[]
            {
                new ShovelHitCandidate { Layer = ShovelMarkRules.RoomLayer, Distance = 0f },              // cast started inside
                new ShovelHitCandidate { Layer = 0, Distance = 0.2f },                                      // not level geometry
                new ShovelHitCandidate { Layer = ShovelMarkRules.CollidersLayer, Distance = 0.3f, IsTrigger = true },
                new ShovelHitCandidate { Layer = ShovelMarkRules.CollidersLayer, Distance = 0.9f },
                new ShovelHitCandidate { Layer = ShovelMarkRules.RoomLayer, Distance = 0.6f },
            };
            // Index 4, the room hit at 0.6 m, beats the colliders hit at 0.9 m; index 0 at
            // distance 0, index 1 on layer 0 and trigger index 2 are all skipped.
            Assert.Equal(4, ShovelMarkRules.SelectNearest(hits, hits.Length));
            hits[4].Rejected = true;                                                                      // e.g. out of sight
            // Rejecting index 4 leaves index 3; a count of 3 only looks at the first three
            // entries, none of which qualify.
            Assert.Equal(3, ShovelMarkRules.SelectNearest(hits, hits.Length));
            Assert.Equal(-1, ShovelMarkRules.SelectNearest(hits, 3));

            Assert.False(ShovelMarkRules.IsLineOfSightBlocked(true, true, 0.1f, 2f));                    // its own collider
            // A hit 0.04 m short of the 2 m target does not block; one 0.06 m short does.
            Assert.False(ShovelMarkRules.IsLineOfSightBlocked(true, false, 1.96f, 2f));
            Assert.True(ShovelMarkRules.IsLineOfSightBlocked(true, false, 1.94f, 2f));

            Assert.True(ShovelMarkRules.IsVanillaHittable(19, true, false, false, false));              // an enemy in sight
            Assert.True(ShovelMarkRules.IsVanillaHittable(3, true, false, true, true));                 // overlapped at the start
            Assert.False(ShovelMarkRules.IsVanillaHittable(19, true, false, false, true));              // behind cover
            Assert.False(ShovelMarkRules.IsVanillaHittable(3, true, true, true, false));                 // the holder
            // Level geometry on RoomLayer is never vanilla-hittable, so it is left for the mark.
            Assert.False(ShovelMarkRules.IsVanillaHittable(ShovelMarkRules.RoomLayer, true, false, false, false));
            // The world is marked only when the second flag is false.
            Assert.True(ShovelMarkRules.ShouldMarkWorld(true, false));
            Assert.False(ShovelMarkRules.ShouldMarkWorld(true, true));
        }

        // ---------------------------------------------------------------- chainsaw

        private static ChainsawState Fresh(int pullsToStart = 3) => ChainsawRules.CreateUnstarted(8f, 1f, false, pullsToStart);

        // One host-side pull request, run to its end.
        private static ChainsawEvents Pull(ref ChainsawState s, ref ushort seq, float failChance = 0f, float roll = 1f)
        {
            // Each pull bumps seq, must be accepted, then is advanced 0.6 + 0.6 = 1.2 s, past the
            // 1 s pull duration; the events of both advances are OR-ed together.
            Assert.Equal(ChainsawVerdict.Accepted, ChainsawRules.ServerApplyPull(ref s, true, true, ++seq, 1f, failChance, roll, s.PullsToStart));
            return ChainsawRules.Advance(ref s, 0.6f, true) | ChainsawRules.Advance(ref s, 0.6f, true);
        }

        [Fact]
        public void EngineStartsOnTheLastOfTheSetPullsAndAFailedPullCountsForNothing()
        {
            ChainsawState s = Fresh();
            ushort seq = 0;
            Assert.Equal(ChainsawEvents.PullSucceeded, Pull(ref s, ref seq));
            // A roll of 0.4 under the 0.5 chance fails; the state records that a fail was possible
            // and keeps the single counted pull.
            Assert.Equal(ChainsawEvents.PullFailed, Pull(ref s, ref seq, 0.5f, 0.4f));                 // the host's roll under the chance
            Assert.True(s.FailPossible);
            Assert.Equal(1, s.StartPulls);
            Assert.Equal(ChainsawEvents.PullSucceeded, Pull(ref s, ref seq, 0.5f, 0.6f));
            Assert.Equal(ChainsawHudState.Starting, ChainsawRules.ResolveHud(in s, true).State);
            // The third good pull of three also starts the engine, filling the 8 s meter.
            Assert.Equal(ChainsawEvents.PullSucceeded | ChainsawEvents.EngineStarted, Pull(ref s, ref seq));
            Assert.Equal(8f, s.MeterSeconds);
            Assert.Equal(ChainsawHudState.Running, ChainsawRules.ResolveHud(in s, true).State);
            // A full running saw takes no pull; the pull is busy while it runs.
            Assert.Equal(ChainsawVerdict.NoChange, ChainsawRules.ServerApplyPull(ref s, true, true, ++seq, 1f, 0f, 1f, 3));
            ChainsawState busy = Fresh();
            ChainsawRules.ServerApplyPull(ref busy, true, true, 1, 1f, 0f, 1f, 3);
            // A second pull while the first is still pulling reports Pulling.
            Assert.Equal(ChainsawVerdict.Pulling, ChainsawRules.ServerApplyPull(ref busy, true, true, 2, 1f, 0f, 1f, 3));

            // A client cannot know the host's roll: it holds a possibly failing pull open for the snapshot.
            ChainsawState client = Fresh();
            client.FailPossible = true;
            ushort local = 0;
            // With FailPossible set the owner cannot finish the pull itself; even 2 s of advancing
            // leaves it pulling until the host's snapshot.
            Assert.Equal(ChainsawEvents.PullStarted, ChainsawRules.OwnerPredictPull(ref client, ref local));
            Assert.Equal(ChainsawEvents.None, ChainsawRules.Advance(ref client, 2f, false));
            Assert.True(client.Pulling);
            Assert.Equal(ChainsawHudState.Pulling, ChainsawRules.ResolveHud(in client, false).State);
        }

        [Fact]
        public void RevDrainsTheBudgetAndAnEmptyMeterStallsTheSawAndLosesItsStart()
        {
            ChainsawState s = Fresh(1);
            ushort seq = 0;
            // Revving before the engine has started reports Stalled.
            Assert.Equal(ChainsawVerdict.Stalled, ChainsawRules.ServerApplyRev(ref s, true, true, true, ++seq));   // not started
            Pull(ref s, ref seq);
            Assert.Equal(ChainsawVerdict.Accepted, ChainsawRules.ServerApplyRev(ref s, true, true, true, ++seq));
            Assert.Equal(ChainsawEvents.None, ChainsawRules.Advance(ref s, 5f, true));
            // 5 s of revving drains the 8 s meter to 3, and 3 / 8 = 37.5% shows as 38.
            Assert.Equal(3f, s.MeterSeconds, 4);
            Assert.Equal(38, ChainsawRules.ResolveHud(in s, true).Percent);
            // 3.5 s more overruns the remaining 3 s: the rev stops, the saw stalls, the meter is 0
            // and the start is lost.
            Assert.Equal(ChainsawEvents.RevStopped | ChainsawEvents.Stalled, ChainsawRules.Advance(ref s, 3.5f, true));
            Assert.False(s.Revving);
            Assert.Equal(0f, s.MeterSeconds);
            Assert.Equal(0, s.StartPulls);
            Assert.Equal(ChainsawHudState.Empty, ChainsawRules.ResolveHud(in s, true).State);
            Assert.Equal(ChainsawVerdict.Stalled, ChainsawRules.ServerApplyRev(ref s, true, true, true, ++seq));
            ushort local = seq;
            // A stalled saw predicts nothing for the owner either.
            Assert.Equal(ChainsawEvents.None, ChainsawRules.OwnerPredictRev(ref s, true, ref local));
        }

        [Fact]
        public void ChainsawCancelKeepsOrLosesTheStartAndThePullCountAsItsReasonSays()
        {
            // A running saw keeps its start and meter through a pocket, a drop or a death; a round end, ship
            // leave, despawn or disconnect loses both. A half-done pull count survives only a pocket or unequip.
            foreach (ChainsawCancelReason reason in System.Enum.GetValues<ChainsawCancelReason>())
            {
                bool losesStart = reason == ChainsawCancelReason.RoundReset || reason == ChainsawCancelReason.ShipLeave
                    || reason == ChainsawCancelReason.Despawn || reason == ChainsawCancelReason.Disconnect;
                bool losesCount = losesStart || reason == ChainsawCancelReason.Drop || reason == ChainsawCancelReason.Death;

                ChainsawState running = Fresh(1);
                ushort seq = 0;
                Pull(ref running, ref seq);
                // An idle running saw has something to cancel only when the reason loses its
                // start.
                Assert.Equal(losesStart, ChainsawRules.CancelChanges(in running, reason));       // an idle running saw
                ChainsawRules.ServerApplyRev(ref running, true, true, true, ++seq);
                Assert.Equal(ChainsawEvents.RevStopped, ChainsawRules.Cancel(ref running, reason));
                Assert.False(running.Revving);
                Assert.Equal(losesStart ? 0 : 1, running.StartPulls);
                Assert.Equal(losesStart ? 0f : 8f, running.MeterSeconds);

                // A saw one pull in, with a second pull still in progress when the cancel arrives.
                ChainsawState starting = Fresh();
                seq = 0;
                Pull(ref starting, ref seq);
                ChainsawRules.ServerApplyPull(ref starting, true, true, ++seq, 1f, 0f, 1f, 3);
                Assert.Equal(ChainsawEvents.PullInterrupted, ChainsawRules.Cancel(ref starting, reason));
                Assert.False(starting.Pulling);
                Assert.Equal(losesCount ? 0 : 1, starting.StartPulls);
            }

            ChainsawState idle = Fresh();
            // An idle unstarted saw has nothing to cancel.
            Assert.False(ChainsawRules.CancelChanges(in idle, ChainsawCancelReason.Drop));             // nothing to cancel, nothing to send
            Assert.Equal(ChainsawCancelReason.Drop, ChainsawRules.DiscardReason(false, false, false));
            Assert.Equal(ChainsawCancelReason.Death, ChainsawRules.DiscardReason(true, false, true));
            Assert.Equal(ChainsawCancelReason.Disconnect, ChainsawRules.DiscardReason(true, false, false));
            Assert.Equal(ChainsawCancelReason.Drop, ChainsawRules.DiscardReason(true, true, false));
        }

        [Fact]
        public void DamageTickIsRefusedInsideItsIntervalAfterABiteAndReprobesSoonAfterAMiss()
        {
            // The gate refuses a tick unless revving; after a bite it holds the full 0.75 s
            // interval and opens at exactly 0.75.
            var gate = new ChainsawDamageGate();
            Assert.False(ChainsawRules.TryBeginDamageTick(ref gate, 0f, false));                        // not revving
            Assert.True(ChainsawRules.TryBeginDamageTick(ref gate, 0f, true));
            ChainsawRules.EndDamageTick(ref gate, 0f, 0.75f, true);
            Assert.False(ChainsawRules.TryBeginDamageTick(ref gate, 0.74f, true));
            Assert.True(ChainsawRules.TryBeginDamageTick(ref gate, 0.75f, true));
            // After a miss the gate re-probes sooner: 0.77 is still refused, 0.8 is allowed.
            ChainsawRules.EndDamageTick(ref gate, 0.75f, 0.75f, false);                                 // bit nothing
            Assert.False(ChainsawRules.TryBeginDamageTick(ref gate, 0.77f, true));
            Assert.True(ChainsawRules.TryBeginDamageTick(ref gate, 0.8f, true));

            Assert.True(ChainsawRules.IsFirstContact(false, 0f, 5f, 0.75f));
            // A contact 0.5 s before, at 4.5 against a time of 5, falls within the 0.75 s interval
            // and is not a first contact; one at 1 is.
            Assert.False(ChainsawRules.IsFirstContact(true, 4.5f, 5f, 0.75f));
            Assert.True(ChainsawRules.IsFirstContact(true, 1f, 5f, 0.75f));
            Assert.Equal(ChainsawVerdict.Applied, ChainsawRules.ClassifyPlayer(true, false, true, false, false, false, false));
            Assert.Equal(ChainsawVerdict.NoChange, ChainsawRules.ClassifyPlayer(true, true, true, false, false, false, false));
            // An enemy already cut this tick is not cut again.
            Assert.Equal(ChainsawVerdict.NoChange, ChainsawRules.ClassifyEnemy(true, false, false, true, false));   // once per tick
        }

        [Fact]
        public void ServerRefusesAStaleSequenceAndTheOwnerKeepsItsPredictionUntilAcknowledged()
        {
            ChainsawState s = Fresh();
            // A request from a non-holder is refused outright.
            Assert.Equal(ChainsawVerdict.NotHolder, ChainsawRules.ServerApplyPull(ref s, false, true, 1, 1f, 0f, 1f, 3));
            Assert.Equal(ChainsawVerdict.Accepted, ChainsawRules.ServerApplyPull(ref s, true, true, 5, 1f, 0f, 1f, 3));
            // An accepted request records its sequence as the acknowledged one.
            Assert.Equal(5, s.AckSeq);
            ChainsawRules.Advance(ref s, 1f, true);
            // A repeat of 5 or an older 4 changes nothing, leaving the one counted pull.
            Assert.Equal(ChainsawVerdict.NoChange, ChainsawRules.ServerApplyPull(ref s, true, true, 5, 1f, 0f, 1f, 3));
            Assert.Equal(ChainsawVerdict.NoChange, ChainsawRules.ServerApplyRev(ref s, true, true, true, 4));
            Assert.Equal(1, s.StartPulls);
            // A HolderInvalid refusal still moves the acknowledged sequence on to 6.
            Assert.Equal(ChainsawVerdict.HolderInvalid, ChainsawRules.ServerApplyPull(ref s, true, false, 6, 1f, 0f, 1f, 3));
            Assert.Equal(6, s.AckSeq);

            // Wrap-around: 2 comes after 65534.
            s.AckSeq = 65534;
            // Sequences compare with wrap-around, so 2 counts as newer than 65534.
            Assert.Equal(ChainsawVerdict.Accepted, ChainsawRules.ServerApplyPull(ref s, true, true, 2, 1f, 0f, 1f, 3));

            // The owner ignores a server state acknowledging 6 while its own request is 7, unless
            // 1 s has passed and the prediction times out.
            Assert.False(ChainsawRules.OwnerAcceptsServer(7, 6, 0.5f));
            Assert.True(ChainsawRules.OwnerAcceptsServer(7, 7, 0.5f));
            Assert.True(ChainsawRules.OwnerAcceptsServer(7, 6, 1f));                                    // the prediction timed out
            ChainsawState owner = Fresh();
            owner.Pulling = true;
            var snapshot = new ChainsawState { PullsToStart = 4, AckSeq = 6, BudgetSeconds = 9f };
            // With the fourth flag false the owner keeps its predicted Pulling but takes the
            // snapshot's PullsToStart; with it true Pulling is cleared.
            ChainsawRules.ApplySnapshot(ref owner, in snapshot, true, false);
            Assert.True(owner.Pulling);
            Assert.Equal(4, owner.PullsToStart);
            ChainsawRules.ApplySnapshot(ref owner, in snapshot, true, true);
            Assert.False(owner.Pulling);
        }
    }
}
