/*
 * Tests for the extinguisher and flamethrower stream weapons, at two levels. The first two tests
 * drive a running host. They spawn weapons and enemies through the private helpers at the bottom
 * and hold the mouse button for set spans of engine time. They inject the messages a remote client
 * would send and check the messages that go out through the messaging manager's SentMessages list.
 * Each keeps what it spawns in a local list and undoes it in a finally block. The remaining tests
 * call the rule types directly with chosen times and values and pin the edges, such as the exact
 * moment a window counts as expired.
 */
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

namespace BetterArmory.Tests
{
    public class StreamJobsTests
    {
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
                // The remote player stands 1.5 m ahead and the enemy 3 m ahead, both on the local
                // view line.
                PlayerControllerB other = ConnectRemotePlayer(1, local, 1.5f);
                EnemyAI enemy = SpawnEnemy(local, 3f, spawned);
                // A destination 100 m further along the view keeps the enemy walking for the whole
                // test, so WalkedOver measures its speed.
                enemy.agent.destination = enemy.transform.position + local.gameplayCamera.transform.forward * 100f;
                var messages = NetworkManager.Singleton.CustomMessagingManager.SentMessages;
                // Cleared so that every later message check sees only messages this test caused.
                messages.Clear();

                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(1f);
                Mouse.current.Release(Mouse.current.leftButton);
                // The douse windows are timed from this moment.
                float released = Time.time;
                Assert.InRange(weapon.Magazine, 900, 930); // 1000 units over 12 s: about 83 burned in 1 s
                Assert.True(ExtinguisherDouse.IsEnemyDoused(enemy));
                Assert.True(ExtinguisherDouse.IsPlayerDoused(other));
                Assert.Contains(messages, m => m.Name == ExtinguisherRules.BlindMessage && m.TargetClientId == 1UL);

                // It cannot be refilled.
                int charge = weapon.Magazine;
                // R is held for 0.2 s; the charge must come out unchanged and no reload may start.
                Keyboard.current.Press(Key.R);
                EngineHost.Run(0.2f);
                Keyboard.current.Release(Key.R);
                Assert.False(weapon.IsReloading);
                Assert.Equal(charge, weapon.Magazine);

                // The doused player does not burn in a flame stream until the douse runs out.
                ShotgunItem flamer = SpawnWeapon(WeaponRegistry.PrefabFor(WeaponCatalog.FlameThrowerId), spawned).GetComponent<ShotgunItem>();
                HoldInHands(local, flamer);
                // Aiming 0.9 m up hits the body's middle rather than its feet.
                Look(local, other.transform.position + Vector3.up * 0.9f);
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(0.4f);
                Mouse.current.Release(Mouse.current.leftButton);
                // No burn message may go out to anyone while the douse lasts.
                Assert.DoesNotContain(messages, m => m.Name == "ZENRIRIX_Molotov_Burn_v1");

                // 0.8 s at half of 4 m/s is 1.6 m, inside the range 1.5–1.7.
                float walked = WalkedOver(enemy, 0.8f);
                Assert.InRange(walked, 1.5f, 1.7f); // half of 4 m/s
                // Runs to 3.1 s after the release. About 2.0 s (0.2 + 0.1 + 0.5 + 0.4 + 0.8) have
                // already passed since then, so this adds roughly 1.1 s.
                EngineHost.Run(released + 3.1f - Time.time);
                Assert.False(ExtinguisherDouse.IsEnemyDoused(enemy));
                Assert.False(ExtinguisherDouse.IsPlayerDoused(other));
                walked = WalkedOver(enemy, 0.5f);
                // 0.5 s at 4 m/s is 2.0 m.
                Assert.InRange(walked, 1.9f, 2.1f); // full 4 m/s again
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(0.4f);
                Mouse.current.Release(Mouse.current.leftButton);
                Assert.Contains(messages, m => m.Name == "ZENRIRIX_Molotov_Burn_v1" && m.TargetClientId == 1UL);
                // Faces the view back along world +Z, so the next section starts from a fixed aim.
                Look(local, local.gameplayCamera.transform.position + Vector3.forward);

                // The joined player sprays this host's player: douse, then the veil and the status tip here.
                CyviMexBase remote = SpawnWeapon(NativeWeaponRegistry.PrefabFor(WeaponCatalog.ExtinguisherId), spawned).GetComponent<CyviMexBase>();
                GameSession.Grab(other, remote);
                EngineHost.Run(0.5f);
                Vector3 eye = other.gameplayCamera.transform.position;
                // Aimed from the remote eye at a point 1 m above the local player's feet.
                Vector3 aim = (local.transform.position + Vector3.up - eye).normalized;
                var net = NetworkManager.Singleton.CustomMessagingManager;
                // Flag 1 starts the spray, and the delivery must be accepted.
                Assert.True(net.DeliverNamedMessage(ExtinguisherRules.UseMessage, 1UL, SprayPayload(remote.NetworkObjectId, 1, eye, aim)));
                // Six aim updates 0.1 s apart keep the spray fed for 0.6 s, as a client streaming
                // its aim would.
                for (int i = 0; i < 6; i++)
                {
                    EngineHost.Run(0.1f);
                    net.DeliverNamedMessage(ExtinguisherRules.AimMessage, 1UL, SprayPayload(remote.NetworkObjectId, null, eye, aim));
                }
                Assert.True(ExtinguisherDouse.IsPlayerDoused(local));
                Assert.Contains(ExtinguisherRules.BlindStatusText, HUDManager.Instance.statusEffectsShown);
                Assert.True(HUDManager.Instance.increaseHelmetCondensation);
                Assert.True(VeilPlaying(local));
                // Flag 0 stops the spray; 3.1 s later the douse and the veil must both be over.
                net.DeliverNamedMessage(ExtinguisherRules.UseMessage, 1UL, SprayPayload(remote.NetworkObjectId, 0, eye, aim));
                EngineHost.Run(3.1f);
                Assert.False(ExtinguisherDouse.IsPlayerDoused(local));
                Assert.False(VeilPlaying(local));
            }
            finally
            {
                // Runs even after a failed assertion: it releases the inputs, points the view back
                // along +Z, despawns everything spawned here and drops client 1.
                Mouse.current.Release(Mouse.current.leftButton);
                Keyboard.current.Release(Key.R);
                Look(local, local.gameplayCamera.transform.position + Vector3.forward);
                Cleanup(spawned);
                DisconnectRemotePlayer(1);
            }
        }

        [Fact]
        public void FlamethrowerStreamBurnsFuelEnemiesPlayersAndGroundAndReloadsFromReserve()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            var spawned = new List<GameObject>();
            // Reserve fuel and health are saved up front because the test changes both and the
            // finally block puts them back.
            int fuelReserve = AmmoReserve.Get(WeaponAmmoType.Fuel);
            int health = local.health;
            try
            {
                var floor = new GameObject("TestFloor");
                spawned.Add(floor);
                // A 40 m × 40 m slab 1 m thick, centred 0.5 m down, so its top face lies at y = 0.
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
                // The button stays down from here until the ground-fire check, so each later Look
                // turns a stream that never stopped.
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(1f);
                Assert.InRange(gun.shellsLoaded, 90, 91);
                Assert.Equal(99, enemy.enemyHP);
                // The shotgun's own use (shot, safety click, dry click) stays off the clone.
                Assert.Empty(gun.gunShootAudio.PlayedClips);
                Assert.DoesNotContain(gun.gunAudio.PlayedClips, c => c == gun.gunSafetySFX || c == gun.noAmmoSFX);

                // Turned onto another player: the burn goes to the victim's client.
                PlayerControllerB other = ConnectRemotePlayer(1, local, 0f);
                // Connected at 0 m and then moved 2 m to the local player's right, so the stream
                // has to turn to reach it.
                other.transform.position = local.transform.position + Vector3.right * 2f;
                Look(local, other.transform.position + Vector3.up * 0.9f);
                EngineHost.Run(0.6f);
                // The burn must go to client 1, and its first four bytes, read as an Int32, must
                // equal PlayerDamage.
                Assert.Contains(messages, m => m.Name == "ZENRIRIX_Molotov_Burn_v1" && m.TargetClientId == 1UL
                    && BitConverter.ToInt32(m.Bytes, 0) == FlamethrowerStreamDriver.PlayerDamage);

                // That player's own flamethrower turned on this player: the burn lands on this player's health.
                ShotgunItem theirs = SpawnWeapon(WeaponRegistry.PrefabFor(WeaponCatalog.FlameThrowerId), spawned).GetComponent<ShotgunItem>();
                GameSession.Grab(other, theirs);
                EngineHost.Run(0.5f);
                Look(other, local.transform.position + Vector3.up * 0.9f);
                Vector3 eye = other.gameplayCamera.transform.position;
                Vector3 aim = other.gameplayCamera.transform.forward;
                var net = NetworkManager.Singleton.CustomMessagingManager;
                int before = local.health;
                // Flag 1, then 0.1 s, then flag 0: the window is short enough that health must
                // drop by exactly one PlayerDamage hit.
                Assert.True(net.DeliverNamedMessage("ZENRIRIX_Flamethrower_Use", 1UL, SprayPayload(theirs.NetworkObjectId, 1, eye, aim)));
                EngineHost.Run(0.1f);
                net.DeliverNamedMessage("ZENRIRIX_Flamethrower_Use", 1UL, SprayPayload(theirs.NetworkObjectId, 0, eye, aim));
                Assert.Equal(before - FlamethrowerStreamDriver.PlayerDamage, local.health);

                // Down at the floor: the dwelling stream lights a patch and leaves a scorch mark.
                Vector3 spot = local.transform.position + new Vector3(-2.5f, 0f, 0f);
                Look(local, spot);
                EngineHost.Run(1.5f);
                // The flame plays from the muzzle of the flamethrower's model.
                Assert.Contains(UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None),
                    p => p.isPlaying && p.transform.parent?.name == "ZENRIRIX_FlamethrowerMuzzle");
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                // Checked after the release plus 0.1 s, so the patch and the scorch mark must
                // outlast the stream.
                Assert.True(FlamethrowerGroundFire.HasPatchNear(spot, 1f));
                Assert.Contains(messages, m => m.Name == "ZENRIRIX_Flamethrower_GroundFire");
                var scorch = Array.Find(UnityEngine.Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None),
                    d => d.name.StartsWith("BlastMark") && Vector3.Distance(d.transform.position, spot) < 1.5f);
                Assert.NotNull(scorch);

                // The patch burns an enemy that walks into it.
                EnemyAI walker = SpawnEnemy(local, 0f, spawned);
                // Spawned at 0 m and then moved onto the lit patch with no stream running, so any
                // damage comes from the patch.
                walker.transform.position = spot;
                EngineHost.Run(0.6f);
                Assert.Equal(99, walker.enemyHP);

                // Reload draws the missing fuel from the reserve.
                int fuel = gun.shellsLoaded;
                // 20 fuel are added so the reserve can't be empty, and the reserve is read
                // afterwards as the baseline.
                AmmoReserve.Add(WeaponAmmoType.Fuel, 20);
                int reserve = AmmoReserve.Get(WeaponAmmoType.Fuel);
                Keyboard.current.Press(Key.R);
                EngineHost.Run(0.1f);
                Keyboard.current.Release(Key.R);
                EngineHost.Run(FlamethrowerStreamDriver.ReloadDuration + 0.3f);
                // Assumes a 100-unit tank: 70 loaded with 20 in reserve adds 20, leaving 90 and 0;
                // 90 loaded with 25 in reserve adds 10, leaving 100 and 15.
                int added = Math.Min(100 - fuel, reserve);
                Assert.Equal(fuel + added, gun.shellsLoaded);
                Assert.Equal(reserve - added, AmmoReserve.Get(WeaponAmmoType.Fuel));
            }
            finally
            {
                Mouse.current.Release(Mouse.current.leftButton);
                Keyboard.current.Release(Key.R);
                Look(local, local.transform.position + Vector3.forward * 10f + Vector3.up * 1.6f);
                Cleanup(spawned);
                local.health = health;
                // A positive surplus means the test left extra fuel, so it is consumed; otherwise
                // the shortfall is added back.
                int surplus = AmmoReserve.Get(WeaponAmmoType.Fuel) - fuelReserve;
                if (surplus > 0) AmmoReserve.TryConsume(WeaponAmmoType.Fuel, surplus);
                else AmmoReserve.Add(WeaponAmmoType.Fuel, -surplus);
                DisconnectRemotePlayer(1);
            }
        }

        // ---- rules the stream jobs rest on ----

        [Fact]
        public void ExtinguisherTankDrainsOverItsChargeAndReadsEmptyOnlyAtZero()
        {
            // 0.25 s of a 12 s, 1000-unit charge drains 1000 / 12 × 0.25 ≈ 20.83, leaving about
            // 979.17; NaN or negative time leaves the charge as it is, and a negative charge reads
            // 0.
            Assert.Equal(1000f - 1000f / 12f * 0.25f, ExtinguisherRules.Drain(1000f, 0.25f, 12f), 3);
            Assert.Equal(500f, ExtinguisherRules.Drain(500f, float.NaN, 12f));
            Assert.Equal(500f, ExtinguisherRules.Drain(500f, -1f, 12f));
            Assert.Equal(0f, ExtinguisherRules.Drain(10f, 1f, 0f)); // charge seconds clamp to 1: 1000 a second
            Assert.Equal(0f, ExtinguisherRules.Drain(-3f, 0.1f, 12f));
            // Any positive remainder rounds up to 1 unit, and the magazine caps at 1000.
            Assert.Equal(1, ExtinguisherRules.ToMagazine(0.01f));
            Assert.Equal(0, ExtinguisherRules.ToMagazine(0f));
            Assert.Equal(1000, ExtinguisherRules.ToMagazine(1200f));
            // Percent rounds up, so 1 reads 1 and 991 reads 100, and only an empty tank reads 0.
            Assert.Equal(1, ExtinguisherRules.Percent(1));
            Assert.Equal(99, ExtinguisherRules.Percent(990));
            Assert.Equal(100, ExtinguisherRules.Percent(991));
            Assert.Equal(0, ExtinguisherRules.Percent(0));
            Assert.Equal(0.5f, ExtinguisherRules.Fill01(500));
        }

        [Fact]
        public void FlameStrengthSetsTheHitCadenceAndEachPlayerBurnsOncePerInterval()
        {
            // The configured rate is static state shared with other tests, so it is restored in
            // finally.
            float configured = FlamethrowerStreamDriver.DamagePerSecond;
            try
            {
                FlamethrowerStreamDriver.SetDamagePerSecond(0.5f);
                // Interval and damage give the rate: 1 point every 2 s is 0.5/s and 3 every 0.1 s
                // is 30/s. At 0.05/s the interval stops at 10 s, and a negative rate deals 0.
                Assert.Equal((2f, 1), (FlamethrowerStreamDriver.DamageInterval, FlamethrowerStreamDriver.DirectDamage));
                FlamethrowerStreamDriver.SetDamagePerSecond(30f);
                Assert.Equal((0.1f, 3), (FlamethrowerStreamDriver.DamageInterval, FlamethrowerStreamDriver.DirectDamage));
                FlamethrowerStreamDriver.SetDamagePerSecond(0.05f);
                Assert.Equal((10f, 1), (FlamethrowerStreamDriver.DamageInterval, FlamethrowerStreamDriver.DirectDamage));
                FlamethrowerStreamDriver.SetDamagePerSecond(-1f);
                Assert.Equal(0, FlamethrowerStreamDriver.DirectDamage);
            }
            finally
            {
                FlamethrowerStreamDriver.SetDamagePerSecond(configured);
            }

            // Each client id has its own clock: client 1 burns at 0, is refused at 0.3 and burns
            // again at exactly 0.5, while client 2 is free at 0.3.
            var clock = new FlamethrowerPlayerBurnRules.PlayerBurnClock();
            Assert.True(clock.TryConsume(1, 0f, 0.5f));
            Assert.False(clock.TryConsume(1, 0.3f, 0.5f));
            Assert.True(clock.TryConsume(2, 0.3f, 0.5f));
            Assert.True(clock.TryConsume(1, 0.5f, 0.5f));
            Assert.True(FlamethrowerPlayerBurnRules.IsBurnable(false, true, false, false, 8));
            Assert.False(FlamethrowerPlayerBurnRules.IsBurnable(false, true, false, true, 8)); // doused
            Assert.False(FlamethrowerPlayerBurnRules.IsBurnable(true, true, false, false, 8)); // the holder
            // A NaN interval falls back to 0.5 s.
            Assert.Equal(0.5f, FlamethrowerPlayerBurnRules.ClampInterval(float.NaN));
        }

        [Fact]
        public void FlameStreamRefiresFromTheFadedLevelAndAZeroReleaseEndsAtOnce()
        {
            var envelope = new FlamethrowerStreamEnvelope();
            // Release before any Start reports false.
            Assert.False(envelope.Release(1f, 0.4f));
            envelope.Start();
            // A 0.125 s tick on a 0.25 s ramp lifts intensity to 0.5, and a further 1 s holds it
            // at 1.
            envelope.Tick(0.125f, 0.25f);
            Assert.Equal(0.5f, envelope.Intensity, 4);
            envelope.Tick(1f, 0.25f);
            Assert.Equal(1f, envelope.Intensity);
            envelope.Release(1f, 0.4f);
            envelope.Tick(0.5f, 0.25f);
            float faded = envelope.Intensity;
            Assert.InRange(faded, 0.01f, 0.99f);
            // Restarting mid-fade resumes emission from the faded level rather than from zero.
            envelope.Start();
            Assert.Equal(faded, envelope.Emission);
            // A NaN step leaves the intensity unchanged.
            envelope.Tick(float.NaN, 0.25f);
            Assert.Equal(faded, envelope.Intensity);
            Assert.True(envelope.Release(1f, 0.4f));                 // lasts the particle lifetime past its emission
            // At 0.7 s after the release, emission has stopped but the stream is still active; at
            // 1.0 s in total it is over, with 0 intensity.
            envelope.Tick(0.7f, 0.25f);
            Assert.True(envelope.Active);
            Assert.False(envelope.ShouldEmit);
            envelope.Tick(0.3f, 0.25f);
            Assert.False(envelope.Active);
            Assert.Equal(0f, envelope.Intensity);

            // Released the moment it starts, before any tick, the envelope ends at once.
            var cold = new FlamethrowerStreamEnvelope();
            cold.Start();
            Assert.True(cold.Release(1f, 0.4f));
            Assert.False(cold.Active);
            Assert.False(cold.ShouldEmit);
            // An infinite value with bounds 0 and 2 comes out as the upper bound, 2.
            Assert.Equal(2f, FlamethrowerStreamEnvelope.Bounded(float.PositiveInfinity, 3f, 0f, 2f));
        }

        [Fact]
        public void SprayConeWidensWithRangeAndAcceptsOnlyUncoveredTargetsAndPlausibleAims()
        {
            var origin = new ExtinguisherVec3(0f, 0f, 0f);
            var ahead = new ExtinguisherVec3(0f, 0f, 2f); // any length: normalised inside
            Assert.True(ExtinguisherRules.IsInsideCone(origin, ahead, new ExtinguisherVec3(0.5f, 0f, 4f), 8f));  // 0.55 m at 4 m
            Assert.False(ExtinguisherRules.IsInsideCone(origin, ahead, new ExtinguisherVec3(0.6f, 0f, 4f), 8f));
            Assert.False(ExtinguisherRules.IsInsideCone(origin, ahead, new ExtinguisherVec3(0f, 0f, -0.1f), 8f));
            Assert.False(ExtinguisherRules.IsInsideCone(origin, ahead, new ExtinguisherVec3(0f, 0f, 12.5f), 20f)); // range clamps to 12
            // A zero direction can't be normalised, so no point counts as inside.
            Assert.False(ExtinguisherRules.IsInsideCone(origin, new ExtinguisherVec3(0f, 0f, 0f), new ExtinguisherVec3(0f, 0f, 1f), 8f));
            Assert.Equal(0.45f, ExtinguisherRules.EndRadiusFor(4f), 4);
            // Only the second flag differs between these two calls: true rejects and false
            // accepts.
            Assert.False(ExtinguisherRules.AcceptsTarget(true, true, true));
            Assert.True(ExtinguisherRules.AcceptsTarget(true, false, true));

            var eye = new ExtinguisherVec3(0f, 1.6f, 0f);
            // An origin about 0.66 m from the eye with a unit direction passes; an origin 3 m
            // ahead of the eye fails, and so does a direction of length 1.3.
            Assert.True(ExtinguisherRules.ValidateAim(new ExtinguisherVec3(0.3f, 1.3f, 0.5f), new ExtinguisherVec3(0f, 0f, 1f), eye));
            Assert.False(ExtinguisherRules.ValidateAim(new ExtinguisherVec3(0f, 1.6f, 3f), new ExtinguisherVec3(0f, 0f, 1f), eye));
            Assert.False(ExtinguisherRules.ValidateAim(eye, new ExtinguisherVec3(0f, 0f, 1.3f), eye));
            Assert.Equal(ExtinguisherUseVerdict.Accepted, ExtinguisherRules.EvaluateUse(true, true, false, false, 0, 1f, 1f)); // a stop always passes
            Assert.Equal(ExtinguisherUseVerdict.Empty, ExtinguisherRules.EvaluateUse(true, true, true, true, 0, 1f, 0f));
            Assert.Equal(ExtinguisherUseVerdict.RateLimited, ExtinguisherRules.EvaluateUse(true, true, true, true, 5, 1f, 0.96f));
            Assert.Equal(ExtinguisherUseVerdict.NotHolder, ExtinguisherRules.EvaluateUse(false, false, false, true, 5, 1f, 0f));
            // A pending stop reason such as Drop is returned as given; with none pending, an empty
            // tank stops with Empty.
            Assert.Equal(ExtinguisherStopReason.Drop, ExtinguisherRules.ServerTickStop(true, 0, false, ExtinguisherStopReason.Drop, 1f, 1f));
            Assert.Equal(ExtinguisherStopReason.Empty, ExtinguisherRules.ServerTickStop(true, 0, true, ExtinguisherStopReason.None, 1f, 1f));
            // With the last argument at 1, a value of 1.25 keeps the spray running and 1.26 stops
            // it with AimTimeout.
            Assert.Equal(ExtinguisherStopReason.None, ExtinguisherRules.ServerTickStop(true, 5, true, ExtinguisherStopReason.None, 1.25f, 1f));
            Assert.Equal(ExtinguisherStopReason.AimTimeout, ExtinguisherRules.ServerTickStop(true, 5, true, ExtinguisherStopReason.None, 1.26f, 1f));
        }

        [Fact]
        public void SlowHoldsHalfSpeedUntilItsWindowEndsAndRestoresOnlyItsOwnWrite()
        {
            var host = new HostSlowTable();
            // Mark(7, 5, 3) opens a window that ends at 8, so a later mark ending at 7 is refused.
            Assert.True(host.Mark(7, 5f, 3f));
            Assert.False(host.Mark(7, 4f, 3f)); // never shortens
            Assert.Equal(HostSlowVerdict.Send, host.Evaluate(7, true, 0, 7.9f));
            // After MarkSent, the same owner gets Keep; a new owner id or a longer window gets
            // Send again.
            host.MarkSent(7, 0);
            Assert.Equal(HostSlowVerdict.Keep, host.Evaluate(7, true, 0, 7.9f));
            Assert.Equal(HostSlowVerdict.Send, host.Evaluate(7, true, 2, 7.9f)); // owner changed
            host.MarkSent(7, 2);
            Assert.True(host.Mark(7, 5.25f, 3f));
            Assert.Equal(HostSlowVerdict.Send, host.Evaluate(7, true, 2, 8f)); // window grew by 0.25 s
            // The window ending at 8.25 is removed at exactly 8.25, and a dead target is removed
            // whatever the time.
            Assert.Equal(HostSlowVerdict.RemoveExpired, host.Evaluate(7, true, 2, 8.25f));
            Assert.Equal(HostSlowVerdict.RemoveDead, host.Evaluate(7, false, 2, 6f));

            var owner = new OwnerSlowTable();
            // An expiry of 4 at time 4 is already over; an expiry of 8 is enforced up to 7.99 and
            // removed at 8.
            Assert.False(owner.Apply(7, 0.5f, 4f, 4f)); // already over
            Assert.True(owner.Apply(7, 0.5f, 8f, 5f));
            Assert.Equal(OwnerSlowVerdict.Enforce, owner.Evaluate(7, true, true, true, 7.99f));
            Assert.Equal(OwnerSlowVerdict.RemoveExpired, owner.Evaluate(7, true, true, true, 8f));
            Assert.Equal(OwnerSlowVerdict.RemoveNotOwner, owner.Evaluate(7, true, false, false, 6f));

            var speed = new SlowSpeedState();
            // A raw speed of 4 at 0.5 gives 2.
            Assert.Equal(2f, ExtinguisherRules.EnforceSpeed(ref speed, 4f, 0.5f));
            Assert.Equal(2f, ExtinguisherRules.EnforceSpeed(ref speed, 2f, 0.5f)); // our own write: raw stays 4
            Assert.Equal(4f, ExtinguisherRules.EnforceSpeed(ref speed, 8f, 0.5f)); // someone else set 8: rebased
            // Restore returns the rebased raw speed of 8 because the current speed still equals
            // the last write, 4.
            Assert.True(ExtinguisherRules.TryRestoreSpeed(ref speed, 4f, out float restored));
            Assert.Equal(8f, restored);
            speed = new SlowSpeedState();
            ExtinguisherRules.EnforceSpeed(ref speed, 4f, 0.5f);
            // Here the current 6 isn't the written 2, so nothing is restored and the outside value
            // stands.
            Assert.False(ExtinguisherRules.TryRestoreSpeed(ref speed, 6f, out restored));
            Assert.Equal(6f, restored);
            // A zero multiplier is raised to 0.1.
            Assert.Equal(0.1f, ExtinguisherRules.ClampSlowMultiplier(0f));
        }

        [Fact]
        public void DouseAndBlindWindowsOnlyExtendAndEndAtTheirExpiry()
        {
            var douse = new DouseTable();
            douse.Mark(3, 10f, 3f);
            douse.Mark(3, 9f, 3f); // an earlier end never shortens
            // A window ending at 13 covers 12.99 but not 13 itself.
            Assert.True(douse.IsDoused(3, 12.99f));
            Assert.False(douse.IsDoused(3, 13f));
            douse.Mark(4, 10f, 0f); // no window
            Assert.False(douse.IsDoused(4, 10f));
            douse.Mark(5, 10f, 3f);
            // The predicate says who is alive: id 5 returns false and is pruned before its window
            // ends, and pruning at 13 with no predicate clears the rest.
            douse.Prune(11f, id => id != 5); // a dead enemy goes at once
            douse.Prune(13f, null);
            Assert.Equal(0, douse.Count);

            var blindHost = new HostBlindTable();
            // The host blind ends at 10 + 1 = 11. A mark that extends it by 0.1 s isn't sent
            // again, while one that extends it by 0.3 s is, with expiry 11.3.
            Assert.True(blindHost.Mark(1, 10f, 1f, out float expiry));
            Assert.Equal(11f, expiry);
            Assert.False(blindHost.Mark(1, 10.1f, 1f, out _)); // grew 0.1 s: not resent
            Assert.True(blindHost.Mark(1, 10.3f, 1f, out expiry));
            Assert.Equal(11.3f, expiry, 4);

            var victim = new VictimBlindState();
            // An expiry that is already past is ignored, and an earlier expiry during a blind
            // refreshes it without shortening it.
            Assert.Equal(BlindApplyResult.IgnoredPast, victim.Apply(9f, 10f));
            Assert.Equal(BlindApplyResult.Started, victim.Apply(11f, 10f));
            Assert.Equal(BlindApplyResult.Refreshed, victim.Apply(10.5f, 10.2f));
            Assert.Equal(11f, victim.Expiry); // a refresh never shortens
            // Tick reports true once, at exactly the expiry, and false after that.
            Assert.False(victim.Tick(10.99f));
            Assert.True(victim.Tick(11f));
            Assert.False(victim.Tick(11.5f));
            // An expiry of 100 at time 20 is cut to 20 + 11 = 31.
            Assert.Equal(BlindApplyResult.Started, victim.Apply(100f, 20f));
            Assert.Equal(31f, victim.Expiry); // capped at the longest blind plus leeway
        }

        // ---- host-part helpers ----

        private static GameObject SpawnWeapon(GameObject prefab, List<GameObject> spawned)
        {
            // Fails at once on a missing prefab; the instance is activated before its network
            // spawn and then given 0.1 s of engine time.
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
            // Yaw comes from the level direction; a point within 1 cm horizontally (sqrMagnitude
            // 0.0001) leaves the body's turn unchanged.
            Vector3 flat = point - player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            Transform view = player.gameplayCamera.transform;
            Vector3 toPoint = point - view.position;
            // Pitch is measured from the camera after the body has turned. A point 1 m below the
            // eye and 1 m away gives atan2(1, 1) = 45°, and a positive X rotation in Unity tilts
            // the view down.
            float pitch = Mathf.Atan2(-toPoint.y, new Vector2(toPoint.x, toPoint.z).magnitude) * Mathf.Rad2Deg;
            view.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        private static void HoldInHands(PlayerControllerB player, GrabbableObject item)
        {
            GameSession.Grab(player, item);
            // The same check as Scene.Grab, but with 0.5 s for the grab.
            EngineHost.Run(0.5f);
            Assert.Same(item, player.currentlyHeldObjectServer);
        }

        private static EnemyAI SpawnEnemy(PlayerControllerB facing, float metres, List<GameObject> spawned)
        {
            Transform view = facing.gameplayCamera.transform;
            Vector3 at = view.position + view.forward * metres;
            var body = new GameObject("TestEnemy");
            spawned.Add(body);
            // Placed on the view line but at the facing player's foot height.
            body.transform.position = new Vector3(at.x, facing.transform.position.y, at.z);
            body.AddComponent<NetworkObject>();
            EnemyAI enemy = body.AddComponent<EnemyAI>();
            enemy.enemyHP = 100;
            enemy.agent = body.AddComponent<NavMeshAgent>();
            // The 4 m/s speed that the WalkedOver checks halve and then restore.
            enemy.agent.speed = 4f;
            var hitbox = new GameObject("Hitbox");
            hitbox.transform.SetParent(body.transform, false);
            // The child hitbox carries the collider on the Enemies layer; it is 0.8 m wide and
            // reaches from the feet to 2 m up.
            hitbox.layer = LayerMask.NameToLayer("Enemies");
            BoxCollider box = hitbox.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(0.8f, 2f, 0.8f);
            hitbox.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            enemy.overlapColliders = new Collider[] { box };
            body.GetComponent<NetworkObject>().Spawn();
            // Cleanup takes it out of this list again.
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        // The extinguisher's use (with a flag byte) or aim payload as a client writes it.
        private static byte[] SprayPayload(ulong weaponId, byte? useFlag, Vector3 origin, Vector3 direction)
        {
            // An 8-byte id, then the flag byte when present, then six 4-byte floats in the
            // platform's byte order: 33 bytes for a use and 32 for an aim update.
            var bytes = new List<byte>(BitConverter.GetBytes(weaponId));
            if (useFlag.HasValue) bytes.Add(useFlag.Value);
            foreach (float f in new[] { origin.x, origin.y, origin.z, direction.x, direction.y, direction.z }) bytes.AddRange(BitConverter.GetBytes(f));
            return bytes.ToArray();
        }

        // The blind veil the plug-in parents under the player's camera, emitting.
        private static bool VeilPlaying(PlayerControllerB player)
        {
            // Transform.Find matches a direct child by this name. The veil counts only while it is
            // active in the hierarchy with a particle system playing.
            Transform veil = player.gameplayCamera.transform.Find("Y4NGZ_ExtinguisherVeil");
            return veil != null && veil.gameObject.activeInHierarchy
                && Array.Exists(veil.GetComponentsInChildren<ParticleSystem>(), p => p.isPlaying);
        }

        private static float WalkedOver(EnemyAI enemy, float seconds)
        {
            Vector3 from = enemy.transform.position;
            EngineHost.Run(seconds);
            // Straight-line distance from start to end, not the length of the path walked.
            return Vector3.Distance(from, enemy.transform.position);
        }

        // A remote client joins and its player stands `metres` ahead of `facing`, in its line of sight.
        private static PlayerControllerB ConnectRemotePlayer(ulong clientId, PlayerControllerB facing, float metres)
        {
            NetworkManager.Singleton.ConnectClient(clientId);
            // Only a controlled player with that client id counts; the assertion fails if
            // ConnectClient gave it none.
            PlayerControllerB other = Array.Find(StartOfRound.Instance.allPlayerScripts, p => p.actualClientId == clientId && p.isPlayerControlled);
            Assert.NotNull(other);
            Transform view = facing.gameplayCamera.transform;
            Vector3 at = view.position + view.forward * metres;
            // Set to the facing player's foot height; metres 0 puts it at the view's own
            // horizontal spot.
            other.transform.position = new Vector3(at.x, facing.transform.position.y, at.z);
            return other;
        }

        private static void DisconnectRemotePlayer(ulong clientId)
        {
            PlayerControllerB other = Array.Find(StartOfRound.Instance.allPlayerScripts, p => p.actualClientId == clientId);
            // The player's pose is reset even when the client has already left, and the disconnect
            // runs only while the client is still connected.
            if (other != null)
            {
                other.transform.position = Vector3.zero;
                other.transform.rotation = Quaternion.identity;
                other.gameplayCamera.transform.localRotation = Quaternion.identity;
            }
            if (NetworkManager.Singleton.ConnectedClients.ContainsKey(clientId))
            {
                NetworkManager.Singleton.DisconnectClient(clientId);
            }
            EngineHost.Run(0.1f);
        }

        private static void Cleanup(List<GameObject> spawned)
        {
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                for (int i = 0; i < player.ItemSlots.Length; i++)
                {
                    // Items this test spawned are first removed from every player's slots through
                    // the game's synced destroy.
                    if (player.ItemSlots[i] != null && spawned.Contains(player.ItemSlots[i].gameObject))
                    {
                        player.DestroyItemInSlotAndSync(i);
                    }
                }
            }
            foreach (GameObject go in spawned)
            {
                EnemyAI enemy = go != null ? go.GetComponent<EnemyAI>() : null;
                // Test enemies are unregistered from the round manager before their objects go.
                if (enemy != null) RoundManager.Instance.SpawnedEnemies.Remove(enemy);
                if (go != null)
                {
                    NetworkObject net = go.GetComponent<NetworkObject>();
                    // Spawned network objects are despawned with destroy set to true; anything
                    // else is destroyed directly.
                    if (net != null && net.IsSpawned) net.Despawn(true);
                    else UnityEngine.Object.Destroy(go);
                }
            }
            EngineHost.Run(0.1f);
        }
    }
}
