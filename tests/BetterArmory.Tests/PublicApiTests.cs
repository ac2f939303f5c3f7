/*
 * Drives the armory's public entry points the way another plug-in would, against the running
 * plug-in that ArmoryHost.EnsureStarted brings up once and shares across tests. Each test reads
 * catalogue data, builds or spawns objects through the APIs, checks the results and destroys what
 * it made, so the shared scene and reserve end close to where they began. The prize, reserve and
 * hosting checks cover lookups by id, with "nope" as the unknown id. The presentation and
 * wall-case tests advance the engine with EngineHost.Run so frame-driven work happens before
 * asserting. The last two tests call the pure rule helpers directly, with no engine.
 */
using System;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace BetterArmory.Tests
{
    // The public APIs as another plug-in calls them, against the plug-in as the chainloader loaded it.
    public class PublicApiTests
    {
        [Fact]
        public void PrizeApiHandsOutTheRegisteredContentAndLoadsAPrize()
        {
            // Starts the shared plug-in host if it is not running yet, so this test does not
            // depend on another test having run first.
            ArmoryHost.EnsureStarted();

            string[] weaponIds = ArmoryPrizeApi.GetWeaponPrizeIds();
            Assert.Contains("heavy_shotgun", weaponIds);
            // Every listed id must resolve to a prefab, so the id list and the prefab lookup have
            // to agree.
            Assert.All(weaponIds, id => Assert.NotNull(ArmoryPrizeApi.GetWeaponPrizePrefab(id)));
            Assert.Equal(7, ArmoryPrizeApi.GetAmmoPrizeIds().Length);
            Assert.Equal("Assault Rifle", ArmoryPrizeApi.GetWeaponDisplayName("mx16a4"));
            // The prize prefab is the item's own spawn prefab, the same object and not a copy, as
            // Assert.Same checks by reference.
            Assert.Same(ArmoryPrizeApi.GetWeaponItem("mx16a4").spawnPrefab, ArmoryPrizeApi.GetWeaponPrizePrefab("mx16a4"));
            Assert.Same(ArmoryPrizeApi.GetAmmoItem("grenade").spawnPrefab, ArmoryPrizeApi.GetAmmoPrizePrefab("grenade"));
            Assert.False(string.IsNullOrEmpty(ArmoryPrizeApi.GetAmmoDisplayName("grenade")));
            // An unknown id falls back to the id itself as its display name, while the prefab and
            // item lookups give null.
            Assert.Equal("nope", ArmoryPrizeApi.GetWeaponDisplayName("nope"));
            Assert.Null(ArmoryPrizeApi.GetWeaponPrizePrefab("nope"));
            Assert.Null(ArmoryPrizeApi.GetAmmoItem("nope"));

            GameObject prize = Object.Instantiate(ArmoryPrizeApi.GetWeaponPrizePrefab("heavy_shotgun"));
            // Emptying the magazine first proves that initialization refills it: if
            // InitializeWeaponPrize did nothing, the magazine would stay at 0 and the later check
            // would fail.
            prize.GetComponent<CyviMexBase>().Magazine = 0;
            ArmoryPrizeApi.InitializeWeaponPrize(prize, "heavy_shotgun");
            // A null prize must be ignored without throwing, because any exception here fails the
            // test.
            ArmoryPrizeApi.InitializeWeaponPrize(null, "heavy_shotgun");
            // The refill target is the catalogue's magazine size for the same id.
            Assert.Equal(WeaponCatalog.ById("heavy_shotgun").MagazineSize, prize.GetComponent<CyviMexBase>().Magazine);
            // Object.Destroy is deferred to the end of the frame, so the instance stays valid
            // until this test returns.
            Object.Destroy(prize);
        }

        [Fact]
        public void AmmoReserveApiFollowsTheLocalReserve()
        {
            ArmoryHost.EnsureStarted();
            string family = WeaponAmmoType.SmallCaliberRounds.ToString();
            // The starting reserve is captured because the reserve is shared state kept for the
            // whole session, and the test must hand it back unchanged.
            int before = ArmoryAmmoReserveApi.GetAmmoFamilyReserve(family);

            Assert.Equal(7, ArmoryAmmoReserveApi.GetAmmoFamilyIds().Length);
            Assert.Equal("SMALL CALIBER ROUNDS", ArmoryAmmoReserveApi.GetAmmoFamilyLabel(family));
            // The capacity the API reports must be the same bound that AmmoReserve enforces.
            Assert.Equal(AmmoReserve.MaximumFor(WeaponAmmoType.SmallCaliberRounds), ArmoryAmmoReserveApi.GetAmmoFamilyCapacity(family));
            Assert.Equal("nope", ArmoryAmmoReserveApi.GetAmmoFamilyLabel("nope"));
            // An unknown family reports zero rounds, not an error.
            Assert.Equal(0, ArmoryAmmoReserveApi.GetAmmoFamilyReserve("nope"));

            AmmoReserve.Add(WeaponAmmoType.SmallCaliberRounds, 6);
            int after = ArmoryAmmoReserveApi.GetAmmoFamilyReserve(family);
            // The rounds that were actually added are consumed again before any assertion, so the
            // shared reserve is restored even when a later check fails.
            AmmoReserve.TryConsume(WeaponAmmoType.SmallCaliberRounds, after - before);
            // Adding is clamped at capacity: with before = 3 and a capacity of at least 9, after
            // is 9. If before already sat at the capacity, after equals before and nothing is
            // consumed.
            Assert.Equal(System.Math.Min(before + 6, ArmoryAmmoReserveApi.GetAmmoFamilyCapacity(family)), after);
            Assert.Equal(before, ArmoryAmmoReserveApi.GetAmmoFamilyReserve(family));
        }

        [Fact]
        public void WeaponHostingApiHostsAStrippedModelWithItsEffects()
        {
            ArmoryHost.EnsureStarted();
            Assert.True(WeaponHostingApi.IsWeaponAvailable("mx16a4"));
            Assert.False(WeaponHostingApi.IsWeaponAvailable("nope"));
            Assert.Same(ArmoryPrizeApi.GetWeaponPrizePrefab("mx16a4"), WeaponHostingApi.GetItemPrefab("mx16a4"));

            // Layer 6 is set on the host so that the model's inherited layer can be told apart
            // from the default layer 0.
            var host = new GameObject("HostingItem") { layer = 6 };
            host.transform.position = new Vector3(3f, 40f, -2f);
            GameObject model = WeaponHostingApi.InstantiateWorldModel("mx16a4", host.transform);
            Assert.Same(host.transform, model.transform.parent);
            Assert.Equal(6, model.layer);
            // The hosted model is stripped of its physics and networking. Inactive children are
            // included in the search, so a disabled collider would still fail the check.
            Assert.Empty(model.GetComponentsInChildren<Collider>(true));
            Assert.Empty(model.GetComponentsInChildren<NetworkObject>(true));
            Assert.Null(WeaponHostingApi.InstantiateWorldModel("nope", host.transform));

            Assert.True(WeaponHostingApi.TryGetMuzzle("mx16a4", out Vector3 muzzle, out Vector3 forward));
            // The bounds check needs a positive depth, which rules out a zero-size default Bounds
            // value.
            Assert.True(WeaponHostingApi.TryGetModelBounds("mx16a4", out Bounds bounds) && bounds.size.z > 0f);
            Assert.False(WeaponHostingApi.TryGetMuzzle("nope", out _, out _) || WeaponHostingApi.TryGetModelBounds("nope", out _));
            WeaponHostingApi.PlayMuzzleFlash(model, "mx16a4", Vector3.forward, 1f);
            // The test expects PlayMuzzleFlash to attach the flash as the newest child of the
            // model, so it reads the last child.
            Transform flash = model.transform.GetChild(model.transform.childCount - 1);
            Assert.StartsWith("ZENRIRIX_MuzzleFlash_02", flash.name);
            // TryGetMuzzle gives a point in the model's local space. TransformPoint moves it into
            // world space so it can be compared with the flash within a tolerance of 0.001.
            Assert.True(Vector3.Distance(model.transform.TransformPoint(muzzle), flash.position) < 1e-3f);
            // A zero direction vector is expected to be refused, with false and no flash.
            Assert.False(WeaponHostingApi.PlayMuzzleFlashAt(host.transform, host.transform.position, Vector3.zero, 1f));

            Assert.Equal(4, WeaponHostingApi.GetFireClips("mx16a4").Length);
            Assert.Empty(WeaponHostingApi.GetFireClips("nope"));
            Assert.True(WeaponHostingApi.TryGetReloadClips("mx16a4", out AudioClip tactical, out AudioClip empty) && tactical != null && empty != null);

            var wall = new GameObject("ImpactWall");
            Collider wallCollider = wall.AddComponent<BoxCollider>();
            var point = new Vector3(-7f, 41f, 5f);
            WeaponHostingApi.PlayImpact(point, Vector3.up, wallCollider, "mx16a4");
            // The impact is searched for across the whole scene by name, within 0.05 of the hit
            // point, since PlayImpact returns nothing the test could hold.
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.Contains("HitImpact") && Vector3.Distance(t.position, point) < 0.05f);

            GameObject dropped = Object.Instantiate(WeaponHostingApi.GetItemPrefab("mx16a4"));
            // Initializing a dropped weapon sets both its magazine count and its safety state from
            // the arguments.
            Assert.True(WeaponHostingApi.InitializeDroppedWeapon(dropped, 7, false));
            Assert.Equal(7, dropped.GetComponent<CyviMexBase>().Magazine);
            Assert.False(dropped.GetComponent<CyviMexBase>().SafetyOn);
            // The wall has none of the weapon's components, so initialization is expected to
            // decline it and return false.
            Assert.False(WeaponHostingApi.InitializeDroppedWeapon(wall, 7, false));
            // While no firearm-resistance provider is available, incoming damage passes through
            // unchanged: 20 in gives 20 out.
            Assert.Equal(20, WeaponHostingApi.ResolveIncomingFirearmDamage(20));
            Assert.False(WeaponHostingApi.IsIncomingFirearmResistanceAvailable());

            Object.Destroy(dropped);
            Object.Destroy(wall);
            Object.Destroy(host);
        }

        [Fact]
        public void PresentationApiStopsForAStowAndLeavesAClaimedBodyAlone()
        {
            ArmoryHost.EnsureStarted();
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            GameObject weapon = Object.Instantiate(ArmoryPrizeApi.GetWeaponPrizePrefab("mx16a4"));
            // The weapon is network-spawned before the grab, since the grab hands a spawned
            // grabbable to the player.
            weapon.GetComponent<NetworkObject>().Spawn();
            GameSession.Grab(player, weapon.GetComponent<GrabbableObject>());
            // Half a second of frames lets the held-weapon presentation start before its state is
            // inspected.
            EngineHost.Run(0.5f);
            // While the armory presents the weapon, it asks for the vanilla first-person arms to
            // be shown.
            Assert.Equal(ArmOverride.Show, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(player, InteractionAnimationPresentationKind.Live, out _));

            ArmoryPresentationApi.StopPresentationForHeldItemStow(player);
            // Stowing the held item stops the presentation, so no interaction of any kind is left
            // active.
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(player, out _));
            ArmoryPresentationApi.ClaimPlayerBody(player, "other.plugin");
            EngineHost.Run(0.2f);
            // Once another plug-in claims the body, the armory leaves the arms to that owner
            // instead of forcing them on.
            Assert.Equal(ArmOverride.Leave, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);
            Assert.Contains("claim owner=other.plugin", ArmoryHost.Log);
            ArmoryPresentationApi.ReleasePlayerBody(player, "other.plugin");
            EngineHost.Run(0.2f);
            // Releasing the claim under the same owner name hands the arms back, and the decision
            // returns to Show.
            Assert.Equal(ArmOverride.Show, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);
            // No log line tagged by the presentation API may appear anywhere in this sequence.
            Assert.DoesNotContain("[ArmoryPresentationApi]", ArmoryHost.Log);

            // Despawning the held weapon and running a frame cleans up so later tests start with
            // empty hands.
            player.DespawnHeldObject();
            EngineHost.Run(0.1f);
        }

        [Fact]
        public void WallMountDebugApiBuildsListsAndRemovesCasesInTheFacility()
        {
            ArmoryHost.EnsureStarted();
            // Before any facility rooms exist, building is refused with the NoFacility reason,
            // given through the out string.
            Assert.False(WallMountDebugApi.TryBuild("Revolver", 0f, 0f, 0f, out string refused));
            Assert.Equal(WallMountDebugRules.NoFacility, refused);

            // Three rooms are generated 60 units below the origin. The build point at y -59 sits
            // inside that layout, and the long case lands in Room1.
            DunGen.DungeonHost.BuildRooms(RoundManager.Instance, new Vector3(0f, -60f, 0f), 3);
            try
            {
                // On failure, the out string is passed as the assertion message so the refusal
                // reason shows in the test output.
                Assert.True(WallMountDebugApi.TryBuild("Assault Rifle", 9f, -59f, 0f, out string built), built);
                Assert.Contains("case=Long room='Room1'", built);
                // The lower-case "revolver" still finds the weapon listed as 'Revolver', so name
                // matching ignores case. That weapon gets the short case.
                Assert.True(WallMountDebugApi.TryBuild("revolver", 9f, -59f, 0f, out built), built);
                Assert.True(WallMountDebugApi.TryList(out string list));
                // The listing has one line per case, so two built cases give two lines.
                Assert.Equal(2, list.Split('\n').Length);
                Assert.Contains("weapon='Revolver' case=Short", list);
                Assert.Contains("state=closed made=debug", list);
                Assert.Equal(2, Object.FindObjectsOfType<WallMountCase>().Length);
                // An unknown weapon name is refused and does not add a third case.
                Assert.False(WallMountDebugApi.TryBuild("nope", 9f, -59f, 0f, out built));
            }
            finally
            {
                // Removal runs in finally so debug cases and their weapons never leak into other
                // tests, even when an assertion above fails.
                Assert.True(WallMountDebugApi.TryRemove(out string removed));
                Assert.Equal("removed 2 debug case(s), despawned 2 weapon(s)", removed);
                DunGen.DungeonHost.Clear(RoundManager.Instance);
            }
            // A frame is run so the deferred destroys from the removal and the room clear have
            // taken effect before the listing is read.
            EngineHost.Run(0.1f);
            Assert.True(WallMountDebugApi.TryList(out string none));
            Assert.Equal("no wall cases on this peer", none);
        }

        [Fact]
        public void WallMountDebugRulesRefuseInOrderAndMatchAndOrderTheirTargets()
        {
            var at = System.Numerics.Vector3.Zero;
            // Refusal reasons are checked in a fixed order and the first failing check wins. This
            // call would also fail later checks, yet it reports HostOnly.
            Assert.Equal(WallMountDebugRules.HostOnly, WallMountDebugRules.BuildRefusal(false, false, true, true, false, at));
            Assert.Equal(WallMountDebugRules.ShipLeaving, WallMountDebugRules.BuildRefusal(true, true, true, true, false, at));
            // With the first four flags passing, a false fifth flag gives NoBundle, before the
            // point is even looked at.
            Assert.Equal(WallMountDebugRules.NoBundle, WallMountDebugRules.BuildRefusal(true, true, false, false, false, at));
            // A NaN in any coordinate is refused as not finite.
            Assert.Equal(WallMountDebugRules.PointNotFinite, WallMountDebugRules.BuildRefusal(true, true, false, false, true, new System.Numerics.Vector3(0f, float.NaN, 0f)));
            // A null refusal means building may go ahead.
            Assert.Null(WallMountDebugRules.BuildRefusal(true, true, false, false, true, at));

            var weapons = new List<(string Id, string DisplayName)> { ("fireaxe", "Fire Axe"), ("x18", "X18 Pistol"), ("mx16a4", "Assault Rifle") };
            // Surrounding whitespace is trimmed before matching, and the out index points into the
            // list, here at entry 1.
            Assert.Null(WallMountDebugRules.MatchWeapon(" x18 ", weapons, out int index));
            Assert.Equal(1, index);
            // "RIFLE" matches part of the display name "Assault Rifle" regardless of case, giving
            // index 2.
            Assert.Null(WallMountDebugRules.MatchWeapon("RIFLE", weapons, out index));
            Assert.Equal(2, index);
            // Every display name contains an "i", so three matches make the name ambiguous and the
            // index is set to -1.
            Assert.StartsWith("weapon name 'i' is ambiguous, it matches 3", WallMountDebugRules.MatchWeapon("i", weapons, out index));
            Assert.Equal(-1, index);
            // "mx16" is the start of the id "mx16a4", yet it matches nothing, so an id is not
            // matched by a partial string.
            Assert.StartsWith("no weapon matches 'mx16'", WallMountDebugRules.MatchWeapon("mx16", weapons, out _));
            Assert.StartsWith("no weapon was named", WallMountDebugRules.MatchWeapon("  ", weapons, out _));

            var far = new WallMountDebugTile(0, true, new System.Numerics.Vector3(10f, 0f, 0f), new System.Numerics.Vector3(12f, 2f, 2f));
            var gone = new WallMountDebugTile(1, false, at, at);
            var near = new WallMountDebugTile(2, true, new System.Numerics.Vector3(-1f, 0f, -1f), new System.Numerics.Vector3(1f, 2f, 1f));
            var twin = new WallMountDebugTile(3, true, new System.Numerics.Vector3(-1f, 0f, -1f), new System.Numerics.Vector3(1f, 2f, 1f));
            // The tile whose flag is false is dropped. The other tiles are ordered by distance
            // from the point, with ties broken by tile index: twin (3) is passed before near (2),
            // yet near comes first.
            Assert.Equal(new[] { 2, 3, 0 }, WallMountDebugRules.TileOrder(new[] { far, gone, twin, near }, at));
            Assert.True(WallMountDebugRules.Spaced(new System.Numerics.Vector3(2f, 0f, 0f), new[] { at }));
            // A distance of 2 counts as spaced while 1.9 does not, so the minimum spacing lies
            // above 1.9 and 2 passes.
            Assert.False(WallMountDebugRules.Spaced(new System.Numerics.Vector3(1.9f, 0f, 0f), new[] { at }));
        }

        [Fact]
        public void WallPatchRuleTakesAFlatWallAndRefusesABentOne()
        {
            // The probe's 3 x 3 grid: rows from the lowest height up, each row from one side to the other.
            var points = new System.Numerics.Vector3[9];
            // Each grid point has a normal facing +Z, a flat wall.
            var normals = new System.Numerics.Vector3[9];
            for (int i = 0; i < 9; i++)
            {
                // The column (i % 3) gives x at -0.75, 0 or 0.75, and the row (i / 3) gives
                // heights 1.35, 1.70 and 2.05. For example, i = 5 is at (0.75, 1.70).
                points[i] = new System.Numerics.Vector3(-0.75f + 0.75f * (i % 3), 1.35f + 0.35f * (i / 3), 0f);
                normals[i] = System.Numerics.Vector3.UnitZ;
            }
            Assert.True(WallMountRules.FlatPatch(points, normals));
            // Only eight points, with one row short, is refused, so the rule needs the full grid.
            Assert.False(WallMountRules.FlatPatch(points.AsSpan(0, 8), normals));
            // Tilting the top-right normal by roughly 17 degrees around the vertical axis is
            // enough to call the patch bent.
            normals[8] = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(0.3f, 0f, 1f));
            Assert.False(WallMountRules.FlatPatch(points, normals));
        }
    }
}
