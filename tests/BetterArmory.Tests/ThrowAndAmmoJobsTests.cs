/*
 * End-to-end tests drive the plug-in through a live host world: the grenade key and throwable
 * switch, ammo boxes, and the vanilla shotgun with its shared shell reserve. After those come pure
 * checks of the rule types that decide those flows. Each end-to-end test opens a World, which
 * lands the ship, places the player and records the reserve counts and state it changes. It drives
 * time by running the engine for set spans and presses keys and buttons between spans. It undoes
 * all of this on Dispose, because the host's world outlives each test and the next test starts
 * from what this one leaves behind.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BetterArmory.Tests
{
    // Grenade and molotov thrown with the grenade key, the throwable switch and its widget, ammo
    // pickups, and the vanilla shotgun's shared shell reserve; then the rules those rest on.
    public class ThrowAndAmmoJobsTests
    {
        [Fact]
        public void GrenadeKeyThrowsAGrenadeThatExplodesAfterItsFuseAndAnEmptyOrAbortedThrowCostsNothing()
        {
            // The wall sits just beyond the enemy and spans the floor's width.
            using var world = new World();
            PlayerControllerB player = world.Player;
            world.Wall(6.5f);
            EnemyAI enemy = world.Enemy(new Vector3(0f, 0f, 5f));
            // A weapon with a first-person presentation in hand: the throw runs beside it.
            GrabbableObject revolver = world.SpawnWeapon(WeaponCatalog.RevolverId, new Vector3(0f, 0.12f, 1.2f));
            GameSession.Grab(player, revolver);
            // Half a second lets the grab finish before the revolver is expected in hand.
            EngineHost.Run(0.5f);
            Assert.Same(revolver, player.currentlyHeldObjectServer);
            world.SetReserve(WeaponAmmoType.Grenades, 1);
            world.SetReserve(WeaponAmmoType.Molotovs, 0);
            // The item-use action is looked up once here so its enabled state can be checked
            // before, during and after the throw.
            InputAction use = IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem");

            // The reserve is taken when the key goes down, not on release. While the throw is
            // wound up, item use is off, so the held weapon can't fire during the throw.
            Keyboard.current.Press(Key.B);
            EngineHost.Run(0.5f);
            Assert.Equal(0, AmmoReserve.Get(WeaponAmmoType.Grenades));
            Assert.False(use.enabled);
            Keyboard.current.Release(Key.B);
            // Once the key is let go, 2.5 seconds ends the throw. Item use returns, the revolver
            // is still in hand, and one projectile is in flight. The enemy is still untouched
            // because the fuse hasn't run out.
            EngineHost.Run(2.5f);
            Assert.True(use.enabled);
            Assert.Same(revolver, player.currentlyHeldObjectServer);
            Assert.Single(UnityEngine.Object.FindObjectsByType<HandGrenadeProjectile>(FindObjectsSortMode.None));
            Assert.Equal(20, enemy.enemyHP);

            // Three more seconds pass the fuse. The projectile is gone, and the blast has taken
            // the enemy from 20 to 14 and the player from 100 to 40.
            EngineHost.Run(3f);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<HandGrenadeProjectile>(FindObjectsSortMode.None));
            Assert.Equal(14, enemy.enemyHP);
            Assert.Equal(40, player.health);

            // With the reserve at zero, the key spawns nothing and the count doesn't go below
            // zero.
            world.Tap(Key.B);
            EngineHost.Run(2f);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<HandGrenadeProjectile>(FindObjectsSortMode.None));
            Assert.Equal(0, AmmoReserve.Get(WeaponAmmoType.Grenades));

            // This is the aborted throw. The grenade is spent on wind-up. The round then goes back
            // to ship phase while the key is still held, so on release the grenade is refunded to
            // 1, nothing is thrown and item use comes back.
            world.SetReserve(WeaponAmmoType.Grenades, 1);
            Keyboard.current.Press(Key.B);
            EngineHost.Run(0.5f);
            Assert.Equal(0, AmmoReserve.Get(WeaponAmmoType.Grenades));
            StartOfRound.Instance.inShipPhase = true;
            EngineHost.Run(0.2f);
            Keyboard.current.Release(Key.B);
            EngineHost.Run(3f);
            Assert.Equal(1, AmmoReserve.Get(WeaponAmmoType.Grenades));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<HandGrenadeProjectile>(FindObjectsSortMode.None));
            Assert.True(use.enabled);
        }

        [Fact]
        public void SwitchThrowableCyclesTheLoadedKindsAndAMolotovLeavesABurningPoolForItsTime()
        {
            using var world = new World();
            PlayerControllerB player = world.Player;
            world.SetReserve(WeaponAmmoType.Grenades, 1);
            world.SetReserve(WeaponAmmoType.Molotovs, 2);
            EngineHost.Run(0.3f);
            // Which kind starts as active isn't fixed by this test. One tap must change it, and
            // the second tap, taken only if needed, makes sure Molotov is reached from either
            // start.
            ThrowableKind first = ThrowableSelector.Active;
            world.Tap(Key.N);
            Assert.NotEqual(first, ThrowableSelector.Active);
            if (ThrowableSelector.Active != ThrowableKind.Molotov) world.Tap(Key.N);
            Assert.Equal(ThrowableKind.Molotov, ThrowableSelector.Active);
            Assert.Equal(("MOLOTOV", "x2"), WidgetTexts());
            world.Tap(Key.N);
            Assert.Equal(ThrowableKind.Grenade, ThrowableSelector.Active);
            Assert.Equal(("GRENADE", "x1"), WidgetTexts());
            // Emptying the grenade reserve moves the selection to the only loaded kind. With one
            // kind loaded, the switch key then has nowhere to go.
            world.SetReserve(WeaponAmmoType.Grenades, 0);
            EngineHost.Run(0.3f);
            Assert.Equal(ThrowableKind.Molotov, ThrowableSelector.Active);
            world.Tap(Key.N);
            Assert.Equal(ThrowableKind.Molotov, ThrowableSelector.Active);

            EnemyAI enemy = world.Enemy(new Vector3(0f, 0f, 2.5f));
            // A weapon goes into hand before this throw as well.
            GameSession.Grab(player, world.SpawnWeapon(WeaponCatalog.X18Id, new Vector3(0f, 0.12f, 1.2f)));
            EngineHost.Run(0.5f);
            // The view is pitched down 50 degrees so the molotov lands near the enemy at 2.5
            // units.
            player.gameplayCamera.transform.localRotation = Quaternion.Euler(50f, 0f, 0f);
            world.Tap(Key.B);
            EngineHost.Run(2.5f);
            Assert.Equal(1, AmmoReserve.Get(WeaponAmmoType.Molotovs));
            Assert.Equal(("MOLOTOV", "x1"), WidgetTexts());
            Assert.Equal(1, FirePools());
            // The pool burns with the fire loop from the fire-audio bundle.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<FlamethrowerGroundFirePatch>(FindObjectsSortMode.None),
                pool => pool.GetComponent<AudioSource>() is AudioSource sound && sound.isPlaying && sound.clip.name == "fire_pool_loop");
            // No log line may contain this text.
            Assert.DoesNotContain("[FireAudio] bundle", ArmoryHost.Log);
            // After 1.5 seconds in the pool, both player and enemy have lost health and are still
            // alive.
            EngineHost.Run(1.5f);
            Assert.InRange(player.health, 1, 99);
            Assert.InRange(enemy.enemyHP, 1, 19);
            // Without the Upgrades plug-in the pool deals its direct damage and sets nothing alight.
            Assert.Contains("[BetterArmory.EnemyStatusEffects] MelvoDex is not installed; flamethrower and ground fire deal", ArmoryHost.Log);

            // Moving the player 10 units off takes them out of the pool while the enemy stays in
            // it. The one-second run lets the player's last hit land before health is read.
            player.transform.position = new Vector3(10f, 0f, 0f);
            EngineHost.Run(1f);
            int health = player.health;
            int enemyHp = enemy.enemyHP;
            // For 14 more seconds the player, now out of the fire, keeps the same health while the
            // enemy keeps losing it, and by the end the pool has gone out.
            EngineHost.Run(14f, 0.1f);
            Assert.Equal(health, player.health);
            Assert.True(enemy.enemyHP < enemyHp);
            Assert.Equal(0, FirePools());
            // Standing back at the origin for 2 seconds hurts neither, which shows the pool's
            // damage ended with it.
            player.transform.position = Vector3.zero;
            enemyHp = enemy.enemyHP;
            EngineHost.Run(2f);
            Assert.Equal(health, player.health);
            Assert.Equal(enemyHp, enemy.enemyHP);
        }

        [Fact]
        public void AmmoBoxesClickedOrUsedInHandFillTheirReserveUpToItsMaximumAndAFullReserveLeavesTheBox()
        {
            using var world = new World();
            PlayerControllerB player = world.Player;
            // The maximum is read from the reserve itself, so the top-up steps below work whatever
            // the configured cap is.
            int max = AmmoReserve.MaximumFor(WeaponAmmoType.HeavyCaliberRounds);
            world.SetReserve(WeaponAmmoType.HeavyCaliberRounds, 0);

            GrabbableObject clicked = world.SpawnBox(AmmoPickupCatalog.HeavyRoundsBoxId, new Vector3(0f, 0.12f, 1.2f));
            world.LookAt(clicked);
            // The prompt only has to start with this text while the reserve has room. At a full
            // reserve the test expects exactly this text.
            Assert.StartsWith("Grab Rifle Rounds (10) : [E]", player.cursorTip.text);
            // A click on a box lying on the ground banks its 10 rounds without picking it up. The
            // box's object is destroyed, which Unity's overloaded null check sees as equal to
            // null.
            world.Click();
            Assert.Equal(10, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            Assert.True(clicked == null);

            GrabbableObject grabbed = world.SpawnBox(AmmoPickupCatalog.HeavyRoundsBoxId, new Vector3(0f, 0.12f, 1.2f));
            world.LookAt(grabbed);
            // Grabbing with E puts the box in hand, plays the pickup sound and doesn't yet change
            // the reserve. Using it in hand banks the next 10, for 20 in all, and leaves the hands
            // empty.
            world.Tap(Key.E);
            EngineHost.Run(0.4f);
            Assert.Same(grabbed, player.currentlyHeldObjectServer);
            Assert.Equal("ZENRIRIX_AmmoPickup", grabbed.itemProperties.grabSFX.name);
            Assert.Equal(10, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            world.Click();
            Assert.Equal(20, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            Assert.True(grabbed == null);
            Assert.Null(player.currentlyHeldObjectServer);

            // Three short of the cap, a box of 10 adds only 3, and the box is still used up.
            world.SetReserve(WeaponAmmoType.HeavyCaliberRounds, max - 3);
            GrabbableObject topUp = world.SpawnBox(AmmoPickupCatalog.HeavyRoundsBoxId, new Vector3(0f, 0.12f, 1.2f));
            world.LookAt(topUp);
            world.Click();
            Assert.Equal(max, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            Assert.True(topUp == null);

            // With the reserve at its maximum, a click takes nothing and the box stays on the
            // floor, not held and still network-spawned.
            GrabbableObject left = world.SpawnBox(AmmoPickupCatalog.HeavyRoundsBoxId, new Vector3(0f, 0.12f, 1.2f));
            world.LookAt(left);
            Assert.Equal("Grab Rifle Rounds (10) : [E]", player.cursorTip.text);
            world.Click();
            Assert.Equal(max, AmmoReserve.Get(WeaponAmmoType.HeavyCaliberRounds));
            Assert.True(left != null && !left.isHeld && left.NetworkObject.IsSpawned);
        }

        [Fact]
        public void VanillaShotgunReloadsFromTheSharedShellReserveAndVanillaShellsAreBankedIntoIt()
        {
            using var world = new World();
            PlayerControllerB player = world.Player;
            world.SetReserve(WeaponAmmoType.ShotgunShells, 0);
            // This shell is grabbed before the shotgun. Once the shotgun is in hand, the shell has
            // been destroyed, no ammo item is left in any slot and the reserve holds 1.
            GrabbableObject pocketed = world.SpawnVanilla("Ammo", new Vector3(2f, 0f, 2f));
            GameSession.Grab(player, pocketed);
            EngineHost.Run(0.5f);
            ShotgunItem shotgun = (ShotgunItem)world.SpawnVanilla("Shotgun", new Vector3(-2f, 0f, 2f));
            GameSession.Grab(player, shotgun);
            EngineHost.Run(1f);
            Assert.Same(shotgun, player.currentlyHeldObjectServer);
            Assert.True(pocketed == null);
            Assert.DoesNotContain(player.ItemSlots, item => item is GunAmmo);
            Assert.Equal(1, AmmoReserve.Get(WeaponAmmoType.ShotgunShells));

            // A shell picked up from the floor with E goes straight into the reserve and never
            // takes a slot.
            GrabbableObject lying = world.SpawnVanilla("Ammo", new Vector3(0f, 0f, 1.2f));
            world.LookAt(lying);
            world.Tap(Key.E);
            EngineHost.Run(0.3f);
            Assert.True(lying == null);
            Assert.Equal(2, AmmoReserve.Get(WeaponAmmoType.ShotgunShells));
            Assert.DoesNotContain(player.ItemSlots, item => item is GunAmmo);

            // The view is pitched up 60 degrees before the shots. Q and two clicks then leave no
            // shells loaded.
            player.gameplayCamera.transform.localRotation = Quaternion.Euler(-60f, 0f, 0f);
            world.Tap(Key.Q);
            world.Click();
            world.Click();
            Assert.Equal(0, shotgun.shellsLoaded);
            // Each reload moves one shell from the reserve into the gun: one press gives (1
            // loaded, 1 in reserve), and two more give (2, 0).
            world.Tap(Key.E);
            EngineHost.Run(1.2f);
            Assert.Equal((1, 1), (shotgun.shellsLoaded, AmmoReserve.Get(WeaponAmmoType.ShotgunShells)));
            world.Tap(Key.E);
            EngineHost.Run(1.2f);
            world.Tap(Key.E);
            EngineHost.Run(1.2f);
            Assert.Equal((2, 0), (shotgun.shellsLoaded, AmmoReserve.Get(WeaponAmmoType.ShotgunShells)));
            // After one shot, a reload with the reserve at zero loads nothing and leaves (1, 0).
            world.Click();
            world.Tap(Key.E);
            EngineHost.Run(1.2f);
            Assert.Equal((1, 0), (shotgun.shellsLoaded, AmmoReserve.Get(WeaponAmmoType.ShotgunShells)));
        }

        [Fact]
        public void ThrowHoldMachineStowsWindsUpHoldsWhileTheKeyIsDownAndReleasesOnce()
        {
            // The default timing has the ready point (1.275 s) just before the release point
            // (1.325 s). Both are checked to three decimals.
            ThrowTiming t = ThrowHoldRules.DefaultTiming();
            Assert.Equal(1.325f, t.Release, 3);
            Assert.Equal(1.275f, t.Ready, 3);

            ThrowHoldMachine held = ThrowHoldMachine.Start();
            // After 0.2 s nothing happens. By 0.3 s the throw clip has started. 1.3 s later, with
            // the key still down, the clip has passed its ready point and the machine enters the
            // hold, where it stays quietly for the next second.
            Assert.Equal(ThrowHoldEvents.None, held.Tick(0.2f, true, t));
            Assert.Equal(ThrowHoldEvents.ClipStart, held.Tick(0.1f, true, t));
            Assert.Equal(ThrowHoldEvents.EnterHold, held.Tick(1.3f, true, t));
            Assert.Equal(ThrowHoldEvents.None, held.Tick(1f, true, t));
            // Letting go leaves the hold first and releases on the next tick, so these are two
            // events. A cancel after the release returns false. The exit and finish arrive
            // together, and after that every tick is quiet.
            Assert.Equal(ThrowHoldEvents.ExitHold, held.Tick(0.01f, false, t));
            Assert.False(held.ReleasedByCap);
            Assert.Equal(ThrowHoldEvents.Release, held.Tick(0.05f, false, t));
            Assert.False(held.Cancel());
            Assert.Equal(ThrowHoldEvents.BeginExit | ThrowHoldEvents.Finish, held.Tick(1f, false, t));
            Assert.Equal(ThrowHoldEvents.None, held.Tick(1f, false, t));

            ThrowHoldMachine tapped = ThrowHoldMachine.Start();
            // The key is up during the wind-up, so the throw goes straight to Release with no
            // hold. This holds even though the key reads down on the later tick.
            tapped.Tick(0.3f, false, t);
            Assert.Equal(ThrowHoldEvents.Release, tapped.Tick(1.4f, true, t));

            ThrowHoldMachine capped = ThrowHoldMachine.Start();
            capped.Tick(0.3f, true, t);
            capped.Tick(1.3f, true, t);
            // Holding past MaxHoldSeconds forces the exit from the hold, and ReleasedByCap records
            // that the cap ended it.
            Assert.Equal(ThrowHoldEvents.ExitHold, capped.Tick(ThrowHoldRules.MaxHoldSeconds, true, t));
            Assert.True(capped.ReleasedByCap);

            ThrowHoldMachine cancelled = ThrowHoldMachine.Start();
            cancelled.Tick(0.3f, true, t);
            cancelled.Tick(1.3f, true, t);
            // A cancel during the hold succeeds. After that, ticks emit nothing and the phase
            // shows no reticle.
            Assert.True(cancelled.Cancel());
            Assert.Equal(ThrowHoldEvents.None, cancelled.Tick(5f, false, t));
            Assert.False(ThrowHoldRules.ShowsReticle(cancelled.Phase));
        }

        [Fact]
        public void ThrowableSelectorSkipsEmptyKindsAndKeepsTheSelectionWhenNothingIsLoaded()
        {
            // Each lookup returns the given grenade and molotov counts and 0 for any other kind.
            Func<ThrowableKind, int> both = Reserve(1, 2), molotovsOnly = Reserve(0, 3), grenadesOnly = Reserve(2, 0), none = Reserve(0, 0);
            // Normalize moves an empty selection to a loaded kind, keeps it when nothing is
            // loaded, and maps an undefined value such as 7 to a loaded kind.
            Assert.Equal(ThrowableKind.Molotov, ThrowableSelectorModel.Normalize(ThrowableKind.Grenade, molotovsOnly));
            Assert.Equal(ThrowableKind.Grenade, ThrowableSelectorModel.Normalize(ThrowableKind.Grenade, none));
            Assert.Equal(ThrowableKind.Molotov, ThrowableSelectorModel.Normalize((ThrowableKind)7, molotovsOnly));
            // Next steps to the other loaded kind and stays put when only the current kind is
            // loaded.
            Assert.Equal(ThrowableKind.Grenade, ThrowableSelectorModel.Next(ThrowableKind.Molotov, both));
            Assert.Equal(ThrowableKind.Grenade, ThrowableSelectorModel.Next(ThrowableKind.Grenade, grenadesOnly));

            // With both kinds loaded, a true flag moves Grenade to Molotov and reports manual.
            // When grenades are empty, the same call still lands on Molotov but reports it as not
            // manual.
            ThrowableSelectorModel.Resolve(ThrowableKind.Grenade, true, both, out ThrowableKind active, out bool manual);
            Assert.Equal((ThrowableKind.Molotov, true), (active, manual));
            ThrowableSelectorModel.Resolve(ThrowableKind.Grenade, true, molotovsOnly, out active, out manual);
            Assert.Equal((ThrowableKind.Molotov, false), (active, manual));
            ThrowableSelectorModel.Resolve(ThrowableKind.Molotov, false, both, out active, out manual);
            Assert.Equal((ThrowableKind.Molotov, false), (active, manual));

            // An undefined stored value such as 9 decodes to Grenade.
            Assert.Equal(ThrowableKind.Grenade, ThrowableSelectorModel.Decode(9));
            // The widget count is 3 for (true, 2, 7) and the last argument, 7, when the flag is
            // false.
            Assert.Equal(3, ThrowableSelectorModel.WidgetCount(true, 2, 7));
            Assert.Equal(7, ThrowableSelectorModel.WidgetCount(false, 2, 7));
            Assert.False(ThrowableSelectorModel.WidgetShouldRun(true, false, false));
            Assert.True(ThrowableSelectorModel.WidgetShouldRun(true, false, true));
            // A blank binding is shown as "[Unbound]".
            Assert.Equal("[Unbound]", ThrowableSelectorModel.FormatKeyBadge(" "));
        }

        [Fact]
        public void AmmoGrantsScaleOnlyForNonThrowablesAndNeverPassTheRoomLeft()
        {
            // RoundsThatFit returns the smaller of the two values: 12 against 5 gives 5, and 4
            // against 0 gives 0.
            Assert.Equal(5, AmmoPickupCollectModel.RoundsThatFit(12, 5));
            Assert.Equal(0, AmmoPickupCollectModel.RoundsThatFit(4, 0));
            // The multiplier's product is cut down to a whole count: 10 × 1.25 = 12.5 banks 12,
            // and 6 × 1.5 banks 9. A multiplier below 1 (0.5) or NaN leaves the base unchanged,
            // and zero stays zero.
            Assert.Equal(12, AmmoPickupCollectModel.RoundsToBank(10, 1.25f));
            Assert.Equal(9, AmmoPickupCollectModel.RoundsToBank(6, 1.5f));
            Assert.Equal(4, AmmoPickupCollectModel.RoundsToBank(4, 0.5f));
            Assert.Equal(4, AmmoPickupCollectModel.RoundsToBank(4, float.NaN));
            Assert.Equal(0, AmmoPickupCollectModel.RoundsToBank(0, 2f));
            // A box of 10 doubles to 20 only when neither flag is set. With either one set, a
            // grant of 1 stays 1 under the same ×2.
            Assert.Equal(20, AmmoPickupCollectModel.BoxGrant(10, AmmoPickupCollectModel.ScalesWithUpgrade(false, false), 2f));
            Assert.Equal(1, AmmoPickupCollectModel.BoxGrant(1, AmmoPickupCollectModel.ScalesWithUpgrade(true, false), 2f));
            Assert.Equal(1, AmmoPickupCollectModel.BoxGrant(1, AmmoPickupCollectModel.ScalesWithUpgrade(false, true), 2f));

            // A ground click loads when there is room. At zero room it is swallowed, with the
            // safety click only if the last flag asks for it, and with the second flag false it
            // passes on.
            Assert.Equal(AmmoGroundClick.Load, AmmoPickupCollectModel.GroundClick(true, true, 5, false));
            Assert.Equal(AmmoGroundClick.SwallowWithSafetyClick, AmmoPickupCollectModel.GroundClick(true, true, 0, true));
            Assert.Equal(AmmoGroundClick.Swallow, AmmoPickupCollectModel.GroundClick(true, true, 0, false));
            Assert.Equal(AmmoGroundClick.PassOn, AmmoPickupCollectModel.GroundClick(true, false, 5, false));
            Assert.Equal("Reserve full", AmmoPickupCollectModel.HeldTip(0, "LMB"));
            Assert.Equal("Grab Grenade : [E]", AmmoPickupCollectModel.HoverPrompt(false, false, "Grenade", 1, false, 0, "E", "LMB"));

            // Reach: with a grab distance of 3, a distance of 9 is accepted and 9.5 is out of
            // reach.
            var facts = new AmmoCollectFacts { PickupFound = true, SenderFound = true, SenderAlive = true, SenderControlled = true, Distance = 9f, GrabDistance = 3f };
            Assert.Equal(AmmoCollectVerdict.Accepted, AmmoPickupCollectModel.Judge(facts));
            facts.Distance = 9.5f;
            Assert.Equal(AmmoCollectVerdict.OutOfReach, AmmoPickupCollectModel.Judge(facts));
            // The checks have a set precedence. A held pickup reports AlreadyTaken even while out
            // of reach, and a sender who isn't alive outranks both.
            facts.Held = true;
            Assert.Equal(AmmoCollectVerdict.AlreadyTaken, AmmoPickupCollectModel.Judge(facts));
            facts.SenderAlive = false;
            Assert.Equal(AmmoCollectVerdict.SenderNotPlaying, AmmoPickupCollectModel.Judge(facts));
        }

        [Fact]
        public void VanillaShellsGoToTheSharedReserveOnlyWhenPooledAndConvertOnceWhenThereIsRoom()
        {
            // Only with the first flag off and both others on is a vanilla shell routed to the
            // reserve. Turning off either of the other two keeps vanilla handling.
            Assert.Equal(AmmoPickupRoute.ArmoryPickup, VanillaShellRules.RoutePickup(true, true, true));
            Assert.Equal(AmmoPickupRoute.VanillaShellToReserve, VanillaShellRules.RoutePickup(false, true, true));
            Assert.Equal(AmmoPickupRoute.Vanilla, VanillaShellRules.RoutePickup(false, true, false));
            Assert.Equal(AmmoPickupRoute.Vanilla, VanillaShellRules.RoutePickup(false, false, true));
            Assert.False(VanillaShellRules.SharedPoolEnabled(true, false));

            // A held shell converts only in the first case. Flipping any one of the four inputs
            // from that case blocks it, and a count of zero blocks it too.
            Assert.True(VanillaShellRules.ShouldConvertHeldShell(false, 3, false, false));
            Assert.False(VanillaShellRules.ShouldConvertHeldShell(true, 3, false, false));
            Assert.False(VanillaShellRules.ShouldConvertHeldShell(false, 0, false, false));
            Assert.False(VanillaShellRules.ShouldConvertHeldShell(false, 3, true, false));
            Assert.False(VanillaShellRules.ShouldConvertHeldShell(false, 3, false, true));
            // The ledger lets each id be claimed once, so the same shell can't be converted twice.
            var ledger = new ConvertedShellLedger();
            Assert.True(ledger.TryClaim(7));
            Assert.False(ledger.TryClaim(7));

            // With one shell loaded and 5 in reserve, a reload loads from the reserve. With two
            // loaded, or with an empty reserve, it is dry. When the third flag is off the reload
            // is skipped as remote, and when the first flag is off vanilla runs.
            Assert.Equal(VanillaShellReload.LoadFromReserve, VanillaShellRules.DecideReload(true, true, true, 1, 5));
            Assert.Equal(VanillaShellReload.Dry, VanillaShellRules.DecideReload(true, true, true, 2, 5));
            Assert.Equal(VanillaShellReload.Dry, VanillaShellRules.DecideReload(true, true, true, 0, 0));
            Assert.Equal(VanillaShellReload.RemoteSkip, VanillaShellRules.DecideReload(true, true, false, 0, 5));
            Assert.Equal(VanillaShellReload.RunVanilla, VanillaShellRules.DecideReload(false, true, true, 0, 5));
            // Rounds per shell is clamped into 1 to 10.
            Assert.Equal(1, VanillaShellRules.ClampRoundsPerShell(0));
            Assert.Equal(10, VanillaShellRules.ClampRoundsPerShell(25));
        }

        /// <summary>
        /// Only ground-fire patches with the molotov pool's name are counted, so other ground fire
        /// doesn't change the result.
        /// </summary>
        private static int FirePools() =>
            Array.FindAll(UnityEngine.Object.FindObjectsByType<FlamethrowerGroundFirePatch>(FindObjectsSortMode.None),
                pool => pool.name == "ZENRIRIX_MolotovFirePool").Length;

        /// <summary>
        /// Any kind other than Grenade or Molotov reads as 0.
        /// </summary>
        private static Func<ThrowableKind, int> Reserve(int grenades, int molotovs) =>
            kind => kind == ThrowableKind.Grenade ? grenades : kind == ThrowableKind.Molotov ? molotovs : 0;

        // The throwable widget's label (kind) and count chip, as drawn.
        private static (string, string) WidgetTexts()
        {
            // Inactive texts are included so a hidden widget still reports its texts. A part that
            // isn't found stays null.
            string label = null, count = null;
            foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Only texts that are direct children of the widget are read, and texts elsewhere
                // are skipped.
                if (text.transform.parent == null || text.transform.parent.name != "ThrowableWidget") continue;
                if (text.name == "Label") label = text.text;
                if (text.name == "Count") count = text.text;
            }
            return (label, count);
        }

        // The host's part around one test: the ship has landed on a floor, the local player stands at the origin
        // looking ahead; everything spawned, the reserve counts set and the player's state are put back after.
        private sealed class World : IDisposable
        {
            /// <summary>
            /// These objects are destroyed on Dispose. Player slots holding them are cleared first.
            /// </summary>
            private readonly List<GameObject> _spawned = new List<GameObject>();
            /// <summary>
            /// Holds the value each type had before its first SetReserve in this world, which
            /// Dispose writes back.
            /// </summary>
            private readonly Dictionary<WeaponAmmoType, int> _reserve = new Dictionary<WeaponAmmoType, int>();
            /// <summary>
            /// The game's started flag as found on entry, so Dispose can restore it after forcing
            /// it on.
            /// </summary>
            private readonly bool _gameHadStarted;
            internal readonly PlayerControllerB Player;

            internal World()
            {
                // The constructor puts the player at the origin with a level view and full health.
                // It leaves ship phase and marks the game as started.
                ArmoryHost.EnsureStarted();
                Player = GameNetworkManager.Instance.localPlayerController;
                Player.transform.position = Vector3.zero;
                Player.gameplayCamera.transform.localRotation = Quaternion.identity;
                Player.health = 100;
                StartOfRound.Instance.inShipPhase = false;
                _gameHadStarted = GameNetworkManager.Instance.gameHasStarted;
                GameNetworkManager.Instance.gameHasStarted = true;
                // The floor is 100 × 1 × 100 and centred half a unit down, so its top face is at y
                // = 0.
                GameObject floor = new GameObject("Floor");
                floor.transform.position = new Vector3(0f, -0.5f, 0f);
                floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
                _spawned.Add(floor);
                // A short run lets the new state take effect before the test acts.
                EngineHost.Run(0.2f);
            }

            internal void Wall(float z)
            {
                // The wall is 100 wide, 4 tall and 1 deep, centred at height 1 on the given z.
                GameObject wall = new GameObject("Wall");
                wall.transform.position = new Vector3(0f, 1f, z);
                wall.AddComponent<BoxCollider>().size = new Vector3(100f, 4f, 1f);
                _spawned.Add(wall);
            }

            internal EnemyAI Enemy(Vector3 at)
            {
                GameObject body = new GameObject("Enemy");
                body.transform.position = at;
                // The enemy is added to the round's spawned-enemy list, which Dispose later
                // prunes. It starts at 20 HP, the figure the damage checks count down from.
                EnemyAI enemy = body.AddComponent<EnemyAI>();
                enemy.enemyHP = 20;
                RoundManager.Instance.SpawnedEnemies.Add(enemy);
                _spawned.Add(body);
                return enemy;
            }

            internal GrabbableObject SpawnBox(string configId, Vector3 at) => Spawn(AmmoPickupRegistry.PrefabFor(configId), at);

            internal GrabbableObject SpawnWeapon(string weaponId, Vector3 at) => Spawn(NativeWeaponRegistry.PrefabFor(weaponId), at);

            /// <summary>
            /// The vanilla prefab is found by its item name in the round's item list. A name that
            /// isn't there makes Find return null and the spawn throw.
            /// </summary>
            internal GrabbableObject SpawnVanilla(string itemName, Vector3 at) =>
                Spawn(StartOfRound.Instance.allItemsList.itemsList.Find(candidate => candidate.itemName == itemName).spawnPrefab, at);

            private GrabbableObject Spawn(GameObject prefab, Vector3 at)
            {
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                // Each spawn is network-spawned and then given half a second to settle before its
                // item is returned.
                spawned.GetComponent<NetworkObject>().Spawn();
                _spawned.Add(spawned);
                EngineHost.Run(0.5f);
                return spawned.GetComponent<GrabbableObject>();
            }

            internal void SetReserve(WeaponAmmoType type, int count)
            {
                // Only the first call per type records the original, so several sets in one test
                // still restore the value from before the test.
                if (!_reserve.ContainsKey(type)) _reserve[type] = AmmoReserve.Get(type);
                AmmoReserve.Local.Set(type, count);
            }

            internal void LookAt(Component target)
            {
                Transform view = Player.gameplayCamera.transform;
                // This sets the camera's world rotation to face the target's position. A short run
                // then lets the cursor tip update.
                view.rotation = Quaternion.LookRotation(target.transform.position - view.position, Vector3.up);
                EngineHost.Run(0.1f);
            }

            internal void Tap(Key key)
            {
                // The key is held for 0.1 s and followed by 0.2 s of time after release, so the
                // action has run before the next step.
                Keyboard.current.Press(key);
                EngineHost.Run(0.1f);
                Keyboard.current.Release(key);
                EngineHost.Run(0.2f);
            }

            internal void Click()
            {
                Mouse.current.Press(Mouse.current.leftButton);
                EngineHost.Run(0.1f);
                Mouse.current.Release(Mouse.current.leftButton);
                EngineHost.Run(0.3f);
            }

            /// <summary>
            /// Keys and the mouse button are released first, so input held at a test's end can't
            /// carry into the next test. The round returns to ship phase, and half a second runs
            /// before anything is destroyed.
            /// </summary>
            public void Dispose()
            {
                Keyboard.current.Release(Key.B);
                Keyboard.current.Release(Key.N);
                Keyboard.current.Release(Key.E);
                Mouse.current.Release(Mouse.current.leftButton);
                StartOfRound.Instance.inShipPhase = true;
                GameNetworkManager.Instance.gameHasStarted = _gameHadStarted;
                EngineHost.Run(0.5f);
                for (int i = 0; i < Player.ItemSlots.Length; i++)
                {
                    // Held or pocketed items the test spawned are removed through the player's
                    // slot, so the slot is emptied along with the object.
                    if (Player.ItemSlots[i] != null && _spawned.Contains(Player.ItemSlots[i].gameObject)) Player.DestroyItemInSlotAndSync(i);
                }
                foreach (GameObject spawned in _spawned)
                {
                    if (spawned != null) UnityEngine.Object.Destroy(spawned);
                }
                // The enemy list is pruned of entries already destroyed and of enemies this world
                // added.
                RoundManager.Instance.SpawnedEnemies.RemoveAll(enemy => enemy == null || _spawned.Contains(enemy.gameObject));
                // Reserve counts go back to their pre-test values, and then the player is reset to
                // the origin, level view and full health.
                foreach (KeyValuePair<WeaponAmmoType, int> count in _reserve) AmmoReserve.Local.Set(count.Key, count.Value);
                Player.transform.position = Vector3.zero;
                Player.gameplayCamera.transform.localRotation = Quaternion.identity;
                Player.health = 100;
                EngineHost.Run(0.1f);
            }
        }
    }
}
