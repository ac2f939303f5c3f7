/*
 * Checks how weapons and ammo reach players, first through a live hosted game and then through the
 * plain rule types behind it. The integration tests call ArmoryHost.EnsureStarted before touching
 * game objects. They change shared plugin config entries, terminal credits, the player pose and
 * spawned objects, and put all of these back in finally blocks so later tests start from the
 * defaults. Unity's Object.Destroy only takes effect at the end of a frame, so cleanup ends with
 * an EngineHost.Step. The rule tests need no running game and pin exact boundary values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using MelvoDex.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BetterArmory.Tests
{
    // Content jobs: weapons and ammo in the shop and in the facility, per-weapon config, legacy ship saves.
    public class ContentJobsTests
    {
        [Fact]
        public void ShopSellsEnabledWeaponsAndAmmoAtTheScaledPriceAndDeliversThem()
        {
            // The host must be running before the terminal can be found.
            ArmoryHost.EnsureStarted();
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Each Entry call looks up a live plugin config entry by section and key, so assigning
            // .Value changes the running game's settings.
            ConfigEntry<float> multiplier = Entry<float>("Shop", "Shop Price Multiplier");
            ConfigEntry<AcquisitionMode> mode = Entry<AcquisitionMode>("Acquisition", "Mode");
            ConfigEntry<bool> heavyEnabled = Entry<bool>("Weapon: Heavy Shotgun", "Enabled");
            // The credits are kept so the finally block can undo the purchase.
            int credits = terminal.groupCredits;
            GrabbableObject bought = null;
            try
            {
                // Disabling the heavy shotgun must drop it from the listing even though Shop mode
                // would otherwise list it.
                multiplier.Value = 1.5f;
                mode.Value = AcquisitionMode.Shop;
                heavyEnabled.Value = false;
                string list = terminal.ListShopItems();
                Assert.Contains("* Revolver  //  Price: $120\n", list);       // 80 x 1.5
                Assert.Contains("* Shotgun Shells  //  Price: $30\n", list);  // 20 x 1.5
                Assert.DoesNotContain("Heavy Shotgun", list);
                // The info text is matched exactly, including its two trailing newlines.
                Assert.Equal("A cylinder, no magazine, nothing to jam. Deliberate work at short range; the reload is slow "
                    + "enough that you will want cover for it.\n\n", terminal.ItemInfo("revolver"));

                // 1000 credits minus the scaled revolver price of 120 should leave 880.
                terminal.groupCredits = 1000;
                bought = terminal.BuyItem(terminal.buyableItemsList.FindIndex(i => i.itemName == "Revolver"));
                // The bought object must carry the revolver's config id and land in the ship room.
                Assert.Equal("revolver", bought.GetComponent<CyviMexBase>().ConfigId);
                Assert.True(bought.isInShipRoom);
                Assert.Equal(880, terminal.groupCredits);

                // In Found mode weapons leave the shop.
                mode.Value = AcquisitionMode.Found;
                Assert.DoesNotContain("Revolver", terminal.ListShopItems());
                mode.Value = AcquisitionMode.Both;
                // While the client waits for the host's settings, both weapons and ammo are hidden
                // even in Both mode.
                ArmoryContentConfig.WaitingForHostSettings = true;
                string waiting = terminal.ListShopItems();
                Assert.DoesNotContain("Revolver", waiting);
                Assert.DoesNotContain("Shotgun Shells", waiting);
            }
            finally
            {
                // Restores every setting this test touched. The flag goes first so that the
                // closing listing is built from the defaults.
                ArmoryContentConfig.WaitingForHostSettings = false;
                multiplier.Value = 1f;
                mode.Value = AcquisitionMode.Both;
                heavyEnabled.Value = true;
                terminal.groupCredits = credits;
                if (bought != null) UnityEngine.Object.Destroy(bought.gameObject);
                // Lists the shop once more under the restored settings. The listing is what
                // follows config changes in this test.
                terminal.ListShopItems();
                // Lets the deferred Destroy of the bought revolver complete.
                EngineHost.Step(0.02f);
            }
        }

        [Fact]
        public void FacilityScrapPassSpawnsWeaponsAndAmmoWithTheirWeightsAndValues()
        {
            ArmoryHost.EnsureStarted();
            RoundManager round = RoundManager.Instance;
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            ConfigEntry<AcquisitionMode> mode = Entry<AcquisitionMode>("Acquisition", "Mode");
            try
            {
                // Found mode takes weapons out of the shop, and the scrap pass should then spawn
                // them in the facility.
                mode.Value = AcquisitionMode.Found;
                Assert.DoesNotContain("Revolver", UnityEngine.Object.FindObjectOfType<Terminal>().ListShopItems());
                // A fixed seed keeps the spawned scrap repeatable between runs.
                round.LoadNewLevel(1234, level);

                Item revolver = NativeWeaponRegistry.ItemFor("revolver");
                Item shells = AmmoPickupRegistry.ItemFor(AmmoPickupCatalog.ShotgunShellsBoxId);
                // The level's scrap table should carry the revolver with rarity 8 and the shell
                // box with rarity 18, for 19 entries in all.
                Assert.Equal(8, level.spawnableScrap.Single(e => e.spawnableItem == revolver).rarity);
                Assert.Equal(18, level.spawnableScrap.Single(e => e.spawnableItem == shells).rarity);
                Assert.Equal(19, level.spawnableScrap.Count);

                // The spawned count has to fall within the level's scrap bounds.
                Assert.InRange(round.spawnedScrap.Count, level.minScrap, level.maxScrap);
                GrabbableObject weapon = round.spawnedScrap.First(g => g.GetComponent<CyviMexBase>() != null);
                // A spawned weapon is worth exactly its catalog CreditsWorth, with no random
                // spread.
                Assert.Equal(WeaponCatalog.ById(weapon.GetComponent<CyviMexBase>().ConfigId).CreditsWorth, weapon.scrapValue);
                GrabbableObject ammo = round.spawnedScrap.First(g => g.GetComponent<AmmoPickupItem>() != null);
                // Ammo rolls its value within the item's min and max and is flagged as scrap.
                Assert.InRange(ammo.scrapValue, ammo.itemProperties.minValue, ammo.itemProperties.maxValue);
                Assert.True(ammo.itemProperties.isScrap);
            }
            finally
            {
                // Returns to Both mode, refreshes the listing, then despawns the round's props and
                // steps so the deferred destroys finish.
                mode.Value = AcquisitionMode.Both;
                UnityEngine.Object.FindObjectOfType<Terminal>().ListShopItems();
                round.DespawnPropsAtEndOfRound();
                EngineHost.Step(0.02f);
            }
        }

        [Fact]
        public void ChangedWeaponAndAmmoSectionsReachTheLiveItems()
        {
            ArmoryHost.EnsureStarted();
            // Holds the catalog entry and the registered Item so the test can check that both get
            // the new values.
            WeaponConfig revolver = WeaponCatalog.ById("revolver");
            Item item = NativeWeaponRegistry.ItemFor("revolver");
            // Records each touched entry with its value before the change, so the finally block
            // can restore them through BoxedValue without knowing each type.
            var changed = new List<(ConfigEntryBase Entry, object Old)>();
            void Set<T>(string section, string key, T value)
            {
                ConfigEntry<T> entry = Entry<T>(section, key);
                changed.Add((entry, entry.Value));
                entry.Value = value;
            }
            var applied = new List<string>();
            // Counts the weapon ids that ApplyToCatalogs reports as applied.
            Action<WeaponConfig> onApplied = w => applied.Add(w.Id);
            ArmoryContentConfig.WeaponApplied += onApplied;
            try
            {
                // The "Enemy Damage Near" key should feed the catalog's EnemyDamageClose.
                Set("Weapon: Revolver", "Enemy Damage Near", 7);
                Set("Weapon: Revolver", "Magazine Size", 9);
                Set("Weapon: Revolver", "Weight", 1.3f);
                Set("Weapon: Revolver", "Shop Price", 111);
                Set("Weapon: Revolver", "Scrap Value", 77);
                Set("Ammo: Shotgun Shells", "Rounds Per Box", 11);
                // Nothing is checked before this call, so the changed entries are expected to
                // reach the catalogs through it.
                ArmoryContentConfig.ApplyToCatalogs();

                Assert.Contains("revolver", applied);
                Assert.Equal(7, revolver.EnemyDamageClose);
                Assert.Equal(9, revolver.MagazineSize);
                // The magazine size must reach the spawn prefab too, not only the catalog.
                Assert.Equal(9, item.spawnPrefab.GetComponent<CyviMexBase>().Magazine);
                Assert.Equal(1.3f, item.weight);
                // A single scrap value of 77 sets both ends of the item's value range.
                Assert.Equal((77, 77), (item.minValue, item.maxValue));
                // The weapon's own shop price, 111, is listed as is under the default multiplier
                // of 1.
                Assert.Contains("* Revolver  //  Price: $111\n", UnityEngine.Object.FindObjectOfType<Terminal>().ListShopItems());
                Assert.Equal(11, AmmoPickupCatalog.ShotgunShellsBox.RoundsGranted);
            }
            finally
            {
                // Unsubscribes first so the handler doesn't collect ids from the restoring apply.
                // It then writes back the old values and applies again so the live items match the
                // defaults.
                ArmoryContentConfig.WeaponApplied -= onApplied;
                foreach (var (entry, old) in changed) entry.BoxedValue = old;
                ArmoryContentConfig.ApplyToCatalogs();
                UnityEngine.Object.FindObjectOfType<Terminal>().ListShopItems();
            }
        }

        // A second start on an old ship save, which holds the weapons as scrap: the host's ship load converts it.
        [Fact]
        public void LegacyShipSaveWithWeaponsSavedAsScrapLoadsEveryItemWithItsSavedValues()
        {
            ArmoryHost.EnsureStarted();
            // Save ids are indexes into this list, so the array built below refers to these items
            // by position.
            List<Item> all = StartOfRound.Instance.allItemsList.itemsList;
            Item revolver = NativeWeaponRegistry.ItemFor("revolver");
            Item heavy = NativeWeaponRegistry.ItemFor("heavy_shotgun");
            Item flame = WeaponRegistry.ItemFor("flame_thrower");
            Item shotgun = all.First(i => i.itemName == "Shotgun");
            string file = GameNetworkManager.Instance.currentSaveFileName;
            // An old save: the weapons were scrap then, so each has a scrap value in the list.
            int[] ids = { all.IndexOf(revolver), all.IndexOf(shotgun), all.IndexOf(heavy), all.IndexOf(flame) };
            // Writes the four ship save keys in parallel order: revolver, shotgun, heavy shotgun,
            // flamethrower.
            ES3.Save("shipGrabbableItemIDs", ids, file);
            ES3.Save("shipGrabbableItemPos", new[] { new Vector3(1f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(3f, 0f, 0f), new Vector3(4f, 0f, 0f) }, file);
            // The values 999, 998 and 997 belong to the weapons, and 47 belongs to the plain
            // shotgun.
            ES3.Save("shipScrapValues", new[] { 999, 47, 998, 997 }, file);
            // The revolver holds 3 and the heavy shotgun 2, which the load should turn back into
            // their magazine counts.
            ES3.Save("shipItemSaveData", new[] { 3, 1, 2, 5 }, file);
            try
            {
                // Hosting again is what makes the ship load read the save written above.
                ArmoryHost.HostAgain();

                // All four saved items should come back in the ship room.
                var loaded = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Where(g => g.isInShipRoom).ToList();
                Assert.Equal(4, loaded.Count);
                // The plain shotgun keeps its saved scrap value of 47.
                Assert.Equal(47, loaded.Single(g => g.itemProperties == shotgun).scrapValue);
                Assert.Equal(3, ((CyviMexBase)loaded.Single(g => g.itemProperties == revolver)).Magazine);
                Assert.Equal(2, ((CyviMexBase)loaded.Single(g => g.itemProperties == heavy)).Magazine);
                // The revolver should not take on the saved scrap value of 999.
                Assert.NotEqual(999, loaded.Single(g => g.itemProperties == revolver).scrapValue);
                // The weapon items stay non-scrap once the load is done, which matches the log
                // line saying the scrap treatment holds for this load only.
                Assert.False(revolver.isScrap);
                Assert.False(heavy.isScrap);
                Assert.Contains("Treating those weapons as scrap for this load only", ArmoryHost.Log);
            }
            finally
            {
                // Removes everything the load placed in the ship, steps so the destroys finish,
                // then saves so the file holds the emptied ship.
                foreach (GrabbableObject g in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                {
                    if (g.isInShipRoom) UnityEngine.Object.Destroy(g.gameObject);
                }
                EngineHost.Step(0.02f);
                GameNetworkManager.Instance.SaveGame();
            }
        }

        [Fact]
        public void HostScrapPassHangsAWeaponInACaseThatOpensOnHoldingInteract()
        {
            ArmoryHost.EnsureStarted();
            RoundManager round = RoundManager.Instance;
            GameNetcodeStuff.PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            // The player's position and camera rotation are kept so the finally block can put them
            // back.
            Vector3 home = player.transform.position;
            Quaternion view = player.gameplayCamera.transform.rotation;
            var messages = Unity.Netcode.NetworkManager.Singleton.CustomMessagingManager;
            // The belt bag is only used to check that a mounted weapon can't be bagged.
            var bag = new GameObject("BeltBag").AddComponent<BeltBagItem>();
            // Only log text written after this point is searched, so lines from earlier tests
            // can't satisfy the asserts.
            int logStart = ArmoryHost.Log.Length;
            // Five rooms in a row from the entrance room; only the far one is a dead end 30 m or more away.
            DunGen.DungeonHost.BuildRooms(round, new Vector3(0f, -40f, 0f), 5);
            try
            {
                // The rooms built above sit at a height of -40, and the player is moved there
                // further down.
                round.LoadNewLevel(12, StartOfRound.Instance.currentLevel);

                // The host's log should name the far dead end, Room4, as the chosen room.
                Assert.Contains("room='Room4'", ArmoryHost.Log.Substring(logStart));
                // Exactly one case should exist, and its WeaponId is the network id of the weapon
                // hung in it.
                WallMountCase mount = Assert.Single(UnityEngine.Object.FindObjectsOfType<WallMountCase>());
                GrabbableObject weapon = round.spawnedScrap.Single(g => g.NetworkObjectId == mount.WeaponId);
                Assert.Equal("crowbar", weapon.GetComponent<CyviMexBase>().ConfigId);   // a thin weapon, in a short case
                Assert.Equal("BA_WallMount_Short", mount.name);
                // A weapon in a closed case can't be grabbed, and the bag must refuse it as well.
                Assert.False(weapon.grabbable);
                bag.TryAddObjectToBag(weapon);
                Assert.Empty(bag.objectsInBag);

                // A joining client asks for the cases and gets this one, closed.
                messages.DeliverNamedMessage("ZENRIRIX_Armory_WallMountSnapshot_v1", 5, new byte[] { 0 });
                var sent = messages.SentMessages.Last(m => m.Name == "ZENRIRIX_Armory_WallMountState_v1" && m.TargetClientId == 5);
                Assert.True(WallMountRules.TryDecodeState(sent.Bytes, out WallMountState state));
                Assert.Equal(mount.WeaponId, state.WeaponNetworkId);
                // A snapshot reply for a closed, full case carries only the Snapshot flag.
                Assert.Equal(WallMountFlags.Snapshot, state.Flags);

                // Stand in front of the case, look at its lower part and hold interact.
                Vector3 centre = mount.transform.position + mount.transform.forward * 0.1f;
                // Puts the player 1.2 m out from the case along its facing, at the rooms' height.
                player.transform.position = new Vector3(centre.x, -40f, centre.z) + mount.transform.forward * 1.2f;
                Transform eye = player.gameplayCamera.transform;
                eye.rotation = Quaternion.LookRotation(centre - Vector3.up * 0.15f - eye.position); // the case below the weapon
                Keyboard.current.Press(Key.E);
                // E is held for 2.5 seconds and then released. The weapon should become grabbable
                // and the host should log the open with the weapon's id.
                EngineHost.Run(2.5f);
                Keyboard.current.Release(Key.E);
                EngineHost.Run(0.1f);
                Assert.True(weapon.grabbable);
                Assert.Contains("[WallMount] opened id=" + mount.WeaponId, ArmoryHost.Log.Substring(logStart));

                // Then aim at the weapon in the opened case and take it with E.
                eye.rotation = Quaternion.LookRotation(weapon.GetComponent<BoxCollider>().bounds.center - eye.position);
                EngineHost.Step(0.02f);
                Assert.StartsWith("Pick up ", player.cursorTip.text);
                Keyboard.current.Press(Key.E);
                // A single-step tap of E, then a second of running, should leave the weapon held
                // by this player.
                EngineHost.Step(0.02f);
                Keyboard.current.Release(Key.E);
                EngineHost.Run(1f);
                Assert.Same(weapon, player.currentlyHeldObjectServer);
                // A later snapshot for client 6 must report the case as opened and empty.
                messages.DeliverNamedMessage("ZENRIRIX_Armory_WallMountSnapshot_v1", 6, new byte[] { 0 });
                sent = messages.SentMessages.Last(m => m.Name == "ZENRIRIX_Armory_WallMountState_v1" && m.TargetClientId == 6);
                Assert.True(WallMountRules.TryDecodeState(sent.Bytes, out state));
                Assert.Equal(WallMountFlags.Snapshot | WallMountFlags.Opened | WallMountFlags.Empty, state.Flags);
            }
            finally
            {
                // Releases E first in case an assert failed while the key was held, then drops any
                // held object and restores the player's pose.
                Keyboard.current.Release(Key.E);
                if (player.currentlyHeldObjectServer != null) player.DiscardHeldObject();
                player.transform.position = home;
                player.gameplayCamera.transform.rotation = view;
                // Clears the wall-mount state before the props are despawned and the built rooms
                // are removed.
                MelvoDex.Weapons.Patches.WallMountPatches.OnShipLeft();
                round.DespawnPropsAtEndOfRound();
                DunGen.DungeonHost.Clear(round);
                UnityEngine.Object.Destroy(bag.gameObject);
                EngineHost.Step(0.02f);
            }
        }

        // ---- rules ----

        [Fact]
        public void AcquisitionModeDecidesShopInteriorWeightAndAmmoAvailability()
        {
            // One input with weight 8 is run through every mode. Only Shop and Both put it in the
            // shop, and only Found and Both give it an interior weight.
            var open = new WeaponAcquisitionInput(true, true, false, false, 8);
            Assert.True(WeaponAcquisition.InShop(AcquisitionMode.Shop, open));
            Assert.True(WeaponAcquisition.InShop(AcquisitionMode.Both, open));
            Assert.False(WeaponAcquisition.InShop(AcquisitionMode.Found, open));
            Assert.False(WeaponAcquisition.InShop(AcquisitionMode.Custom, open));
            Assert.Equal(0, WeaponAcquisition.InteriorWeight(AcquisitionMode.Shop, open));
            Assert.Equal(8, WeaponAcquisition.InteriorWeight(AcquisitionMode.Found, open));
            Assert.Equal(8, WeaponAcquisition.InteriorWeight(AcquisitionMode.Both, open));
            Assert.Equal(0, WeaponAcquisition.InteriorWeight(AcquisitionMode.Custom, open));
            // A weight of 0 gives no interior weight even in Found mode.
            Assert.Equal(0, WeaponAcquisition.InteriorWeight(AcquisitionMode.Found, new WeaponAcquisitionInput(true, true, true, true, 0)));

            var disabled = new WeaponAcquisitionInput(false, true, true, true, 8);
            var noBundle = new WeaponAcquisitionInput(true, false, true, true, 8);
            // A disabled weapon can't be obtained in Both mode, and one with the second flag off
            // can't be obtained in Custom mode.
            Assert.False(WeaponAcquisition.Obtainable(AcquisitionMode.Both, disabled));
            Assert.False(WeaponAcquisition.Obtainable(AcquisitionMode.Custom, noBundle));
            // In Custom mode the third flag alone puts the weapon in the shop.
            Assert.True(WeaponAcquisition.InShop(AcquisitionMode.Custom, new WeaponAcquisitionInput(true, true, true, false, 8)));

            var rifle = new List<WeaponConfig> { WeaponCatalog.ById("mx16a4") };
            Func<WeaponConfig, WeaponAcquisitionInput> off = w => disabled;
            Func<WeaponConfig, WeaponAcquisitionInput> on = w => open;
            WeaponAmmoType family = rifle[0].AmmoType;
            // The rifle's family is available while its only weapon is obtainable, and not once
            // that weapon is disabled.
            Assert.True(WeaponAcquisition.AmmoFamilyAvailable(family, false, AcquisitionMode.Found, rifle, on));
            Assert.False(WeaponAcquisition.AmmoFamilyAvailable(family, false, AcquisitionMode.Both, rifle, off));
            // Grenades stay available although the only listed weapon, the rifle, is disabled.
            Assert.True(WeaponAcquisition.AmmoFamilyAvailable(WeaponAmmoType.Grenades, false, AcquisitionMode.Both, rifle, off));
            // With no weapon list, the boolean alone decides availability for the shell family.
            Assert.True(WeaponAcquisition.AmmoFamilyAvailable(WeaponAmmoType.ShotgunShells, true, AcquisitionMode.Both, null, null));
            Assert.False(WeaponAcquisition.AmmoFamilyAvailable(WeaponAmmoType.ShotgunShells, false, AcquisitionMode.Both, null, null));
        }

        [Fact]
        public void ShopPriceIsScaledRoundedToEvenAndNeverNegative()
        {
            ArmoryHost.EnsureStarted();
            ConfigEntry<float> multiplier = Entry<float>("Shop", "Shop Price Multiplier");
            try
            {
                multiplier.Value = 1.25f;
                // An unknown id falls back to the given base price. 20 x 1.25 = 25.
                Assert.Equal(25, ArmoryContentConfig.WeaponShopPrice("no_such_weapon", 20));
                multiplier.Value = 0.75f;
                // 30 x 0.75 = 22.5, which rounds to the even 22.
                Assert.Equal(22, ArmoryContentConfig.WeaponShopPrice("no_such_weapon", 30));
                // A negative base of -30 scales to -22.5 and is clamped to 0.
                Assert.Equal(0, ArmoryContentConfig.WeaponShopPrice("no_such_weapon", -30));
                multiplier.Value = -2f;
                // A negative multiplier also clamps the ammo price to 0.
                Assert.Equal(0, ArmoryContentConfig.AmmoShopPrice(WeaponAmmoType.Rockets));
            }
            finally
            {
                multiplier.Value = 1f;
            }
        }

        [Fact]
        public void LegacySaveShimOnlyWhenTheLegacyWeaponsFillTheWholeGap()
        {
            // A Shim is expected only when the first count exceeds the second by exactly the
            // third: 5 - 3 = 2. A gap of 3 against 2, or a first count below the second, is a
            // Mismatch, and no gap gives None.
            Assert.Equal(LegacyScrapSaveDecision.None, LegacyScrapSaveCompat.Decide(3, 3, 2));
            Assert.Equal(LegacyScrapSaveDecision.Shim, LegacyScrapSaveCompat.Decide(5, 3, 2));
            Assert.Equal(LegacyScrapSaveDecision.Mismatch, LegacyScrapSaveCompat.Decide(6, 3, 2));
            Assert.Equal(LegacyScrapSaveDecision.Mismatch, LegacyScrapSaveCompat.Decide(2, 3, 0));

            // 0 scrap, 1 legacy, 2 plain; 9 is past the list and skipped; -1 ends the walk.
            LegacyScrapSaveEntry Classify(int id) => id == 0 ? LegacyScrapSaveEntry.Scrap
                : id == 1 ? LegacyScrapSaveEntry.LegacyWeapon
                : id == 3 ? LegacyScrapSaveEntry.Aborts : LegacyScrapSaveEntry.Plain;
            // Reads 7 entries against a list of 4. The 0 counts as scrap, 9 is skipped, the two 1s
            // count as legacy, 2 is plain, and -1 stops the walk before the last 0, giving (1, 2).
            LegacyScrapSaveCompat.CountEntries(new[] { 0, 9, 1, 2, 1, -1, 0 }, 7, 4, Classify, out int scrap, out int legacy);
            Assert.Equal((1, 2), (scrap, legacy));
            // The 3 classifies as Aborts, and the 1 after it is not counted, giving (1, 0).
            LegacyScrapSaveCompat.CountEntries(new[] { 0, 3, 1 }, 3, 4, Classify, out scrap, out legacy);
            Assert.Equal((1, 0), (scrap, legacy));
            // Only the first 2 of the three entries are read, so the legacy count is 2.
            LegacyScrapSaveCompat.CountEntries(new[] { 1, 1, 1 }, 2, 4, Classify, out scrap, out legacy);
            Assert.Equal((0, 2), (scrap, legacy));

            Assert.True(LegacyScrapSaveCompat.IsLegacyScrapWeapon("grenade_launcher"));
            // The lookup matches the lowercase id grenade_launcher but not the display-style
            // "Revolver", and null is not legacy.
            Assert.False(LegacyScrapSaveCompat.IsLegacyScrapWeapon("Revolver"));
            Assert.False(LegacyScrapSaveCompat.IsLegacyScrapWeapon(null));
        }

        [Fact]
        public void OnlyDeadEndRoomsAwayFromTheStartAndEntranceAreCandidates()
        {
            // The start or entrance flag marks a tile only at depth 0. With a depth of 3 the start
            // flag no longer stops the tile from being a candidate.
            Assert.Equal(RoomTileVerdict.StartTile, FacilityRoomRules.EntryVerdict(true, 0, false));
            Assert.Equal(RoomTileVerdict.EntranceTile, FacilityRoomRules.EntryVerdict(false, 0, true));
            Assert.Equal(RoomTileVerdict.Candidate, FacilityRoomRules.EntryVerdict(true, 3, false));

            // A tile with exactly one connection is a dead end and preferred, while 2 and 0 are
            // not dead ends.
            Assert.True(FacilityRoomRules.Classify(1, "StorageRoom", 8f, 8f).Preferred);
            Assert.False(FacilityRoomRules.Classify(2, "StorageRoom", 8f, 8f).DeadEnd);
            Assert.False(FacilityRoomRules.Classify(0, "StorageRoom", 8f, 8f).DeadEnd);
            Assert.True(FacilityRoomRules.Classify(1, "LongCorridor", 8f, 8f).HallLike);
            // A plain name turns hall-like at 12 x 4 but not at 8 x 4. The name "RoomHall" stays
            // non-hall-like even at 12 x 4.
            Assert.True(FacilityRoomRules.Classify(1, "Tile", 12f, 4f).HallLike);
            Assert.False(FacilityRoomRules.Classify(1, "Tile", 8f, 4f).HallLike);
            Assert.False(FacilityRoomRules.Classify(1, "RoomHall", 12f, 4f).HallLike);
            Assert.False(FacilityRoomRules.IsHallName("Cramped"));

            // NaN means no path was found. The 30 m minimum is inclusive, so 29.9 is too close and
            // 30 passes.
            Assert.Equal(RoomTileVerdict.NoPath, FacilityRoomRules.EntranceVerdict(float.NaN, 30f));
            Assert.Equal(RoomTileVerdict.TooClose, FacilityRoomRules.EntranceVerdict(29.9f, 30f));
            Assert.Equal(RoomTileVerdict.Candidate, FacilityRoomRules.EntranceVerdict(30f, 30f));
        }

        [Fact]
        public void RoomPassClaimsEachRoomOnceAndNamesWhyNoneWasFound()
        {
            var pass = new WallMountRoomPass();
            Func<RoomCandidateScore, bool> wall = r => true;
            // An empty pass reports why it found no room instead of returning null.
            Assert.Equal("no-dead-end", pass.Next(false, false, null, null, wall, out _, out _, out _));
            // The start tile at depth 0 is refused, while the other three tiles are taken in.
            Assert.False(pass.AddTile(0, 1, "Room0", 8f, 8f, true, 0, false, 1));
            Assert.True(pass.AddTile(1, 1, "Room1", 8f, 8f, false, 2, false, 1));
            Assert.True(pass.AddTile(2, 1, "Room2", 8f, 8f, false, 5, false, 1));
            Assert.True(pass.AddTile(3, 1, "Hall3", 8f, 8f, false, 9, false, 1));

            // Preferred rooms first, the deeper one ahead; a reserved room is never chosen.
            pass.Reserve(2);
            Assert.Null(pass.Next(false, false, null, null, wall, out RoomCandidateScore room, out RoomAnchor anchor, out _));
            Assert.Equal((1, RoomAnchor.None), (room.Order, anchor));
            // When the wall check rejects every room, the pass names the missing wall spot as the
            // reason.
            Assert.Equal("no-wall-spot", pass.Next(false, false, null, null, r => false, out _, out _, out _));
            // Once a pass has handed out its only room, the next call reports that rooms are used
            // up.
            Assert.Equal("rooms-used-up", OneRoomPass().Next(false, false, null, null, wall, out _, out _, out _));
            var gated = new WallMountRoomPass();
            gated.AddTile(5, 1, "Room5", 8f, 8f, false, 1, false, 1);
            // The true first argument turns on the entrance distance gate, and a path length of 29
            // m fails it.
            Assert.Equal("too-close", gated.Next(true, false, r => 29f, null, wall, out _, out _, out _));

            WallMountRoomPass OneRoomPass()
            {
                var one = new WallMountRoomPass();
                one.AddTile(5, 1, "Room5", 8f, 8f, false, 1, false, 1);
                one.Next(false, false, null, null, wall, out _, out _, out _);
                return one;
            }
        }

        [Fact]
        public void MountSpotKeepsClearOfDoorsAndVentsFacesTheDoorAndSitsOnAFlatWall()
        {
            var spot = new System.Numerics.Vector3(0f, 1.7f, 0f);
            // 1 m doorway and 0.8 m case need 0.5 + 0.4 + 0.75 = 1.65 m between centres, height ignored.
            Assert.True(WallMountRules.DoorwayClear(spot, new System.Numerics.Vector3(1.65f, 0f, 0f), 1f, 0.8f));
            Assert.False(WallMountRules.DoorwayClear(spot, new System.Numerics.Vector3(1.6f, 0f, 0f), 1f, 0.8f));
            // The vent far above passes, while one at the spot's height about 1.41 m away
            // horizontally is too close.
            Assert.True(WallMountRules.VentClear(spot, new System.Numerics.Vector3(0f, 9f, 1.5f)));
            Assert.False(WallMountRules.VentClear(spot, new System.Numerics.Vector3(1f, 1.7f, 1f)));

            var door = new System.Numerics.Vector3(0f, 0f, 10f);
            var spots = new List<WallMountSpot>
            {
                new WallMountSpot(new System.Numerics.Vector3(3f, 1.7f, 0f), new System.Numerics.Vector3(-1f, 0f, 0f), 0),
                new WallMountSpot(new System.Numerics.Vector3(0f, 1.7f, 2f), new System.Numerics.Vector3(0f, 0f, 1f), 1),
                new WallMountSpot(new System.Numerics.Vector3(0f, 1.7f, 0f), new System.Numerics.Vector3(0f, 0f, 1f), 2),
            };
            // Spot 0 faces sideways. Spots 1 and 2 both face the door at z = 10, and spot 2 at z =
            // 0 is 10 m away against 8 m for spot 1.
            Assert.Equal(2, WallMountRules.BestSpot(spots, door));   // faces the door squarely, farthest from it
            // An empty list gives -1.
            Assert.Equal(-1, WallMountRules.BestSpot(new List<WallMountSpot>(), door));

            // A 3 x 3 grid of points spanning x = -1 to 1 and y = 0 to 0.8, all with +Z normals,
            // is a flat patch.
            var points = new System.Numerics.Vector3[9];
            var normals = new System.Numerics.Vector3[9];
            for (int i = 0; i < 9; i++)
            {
                points[i] = new System.Numerics.Vector3(i % 3 - 1f, i / 3 * 0.4f, 0f);
                normals[i] = System.Numerics.Vector3.UnitZ;
            }
            Assert.True(WallMountRules.FlatPatch(points, normals));
            // Index 7 is the point at x = 0, y = 0.8, pushed 1 m back.
            points[7].Z = -1f;   // a recess behind the case, deeper than the patch is high
            Assert.False(WallMountRules.FlatPatch(points, normals));
            // Eight points are not enough for a patch.
            Assert.False(WallMountRules.FlatPatch(points.AsSpan(0, 8), normals));

            // The heavy shotgun's pose needs a long case and the crowbar's a short one, and
            // "Revolver" has no pose, so -1 comes back.
            Assert.Equal(WallMountSize.Long, WallMountRules.SizeFor(WallMountRules.Poses[WallMountRules.PoseIndexOf("heavy_shotgun")]));
            Assert.Equal(WallMountSize.Short, WallMountRules.SizeFor(WallMountRules.Poses[WallMountRules.PoseIndexOf("crowbar")]));
            Assert.Equal(-1, WallMountRules.PoseIndexOf("Revolver"));
        }

        [Fact]
        public void HostOpensOnlyAKnownClosedCaseWithinReachAndClientsFollowItsState()
        {
            // Being exactly at OpenReach still opens. A NaN distance counts as too far.
            Assert.Equal(WallMountOpenVerdict.Open, WallMountRules.DecideOpen(true, false, true, WallMountRules.OpenReach));
            Assert.Equal(WallMountOpenVerdict.TooFar, WallMountRules.DecideOpen(true, false, true, float.NaN));
            Assert.Equal(WallMountOpenVerdict.RequesterDead, WallMountRules.DecideOpen(true, false, false, 1f));
            Assert.Equal(WallMountOpenVerdict.AlreadyOpen, WallMountRules.DecideOpen(true, true, true, 1f));
            // An unknown mount wins over every other input.
            Assert.Equal(WallMountOpenVerdict.UnknownMount, WallMountRules.DecideOpen(false, true, false, 99f));

            // The third argument, with no flags, parks the weapon. Empty alone gives a closed,
            // empty case, and Opened gives a live open unless Snapshot asks for an instant one.
            Assert.Equal(WallMountApply.Park, WallMountRules.DecideApply(false, WallMountFlags.None, true));
            Assert.Equal(WallMountApply.ClosedEmpty, WallMountRules.DecideApply(false, WallMountFlags.Empty, false));
            Assert.Equal(WallMountApply.OpenLive, WallMountRules.DecideApply(false, WallMountFlags.Opened, false));
            Assert.Equal(WallMountApply.OpenInstant, WallMountRules.DecideApply(false, WallMountFlags.Opened | WallMountFlags.Snapshot, false));
            Assert.Equal(WallMountApply.OpenEmpty, WallMountRules.DecideApply(false, WallMountFlags.Opened | WallMountFlags.Empty, true));
            // A true first argument makes the client apply nothing.
            Assert.Equal(WallMountApply.None, WallMountRules.DecideApply(true, WallMountFlags.Opened, false));

            var state = new WallMountState(42UL, WallMountFlags.Opened, WallMountSize.Long, 1, new System.Numerics.Vector3(1f, 2f, 3f), -90f);
            var bytes = new byte[WallMountRules.StatePayloadBytes];
            WallMountRules.EncodeState(in state, bytes);
            Assert.True(WallMountRules.TryDecodeState(bytes, out WallMountState back));
            // The id, flags, pose index and yaw survive an encode and decode round trip.
            Assert.Equal((42UL, WallMountFlags.Opened, 1, -90f), (back.WeaponNetworkId, back.Flags, (int)back.PoseIndex, back.YawDegrees));
            // A 26-byte span is too short to decode.
            Assert.False(WallMountRules.TryDecodeState(bytes.AsSpan(0, 26), out _));
        }

        // ---- helpers ----

        internal static ConfigEntry<T> Entry<T>(string section, string key)
        {
            // Finds the entry by section and key. LINQ's First throws if no such entry exists, and
            // the cast throws if T doesn't match the entry's type.
            return (ConfigEntry<T>)Plugin.Instance.Config
                .First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;
        }
    }
}
