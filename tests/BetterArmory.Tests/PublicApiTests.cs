using System.Linq;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BetterArmory.Tests
{
    // The public APIs as another plug-in calls them, against the plug-in as the chainloader loaded it.
    public class PublicApiTests
    {
        [Fact]
        public void PrizeApiHandsOutTheRegisteredContentAndLoadsAPrize()
        {
            ArmoryHost.EnsureStarted();

            string[] weaponIds = ArmoryPrizeApi.GetWeaponPrizeIds();
            Assert.Contains("heavy_shotgun", weaponIds);
            Assert.All(weaponIds, id => Assert.NotNull(ArmoryPrizeApi.GetWeaponPrizePrefab(id)));
            Assert.Equal(7, ArmoryPrizeApi.GetAmmoPrizeIds().Length);
            Assert.Equal("Assault Rifle", ArmoryPrizeApi.GetWeaponDisplayName("mx16a4"));
            Assert.Same(ArmoryPrizeApi.GetWeaponItem("mx16a4").spawnPrefab, ArmoryPrizeApi.GetWeaponPrizePrefab("mx16a4"));
            Assert.Same(ArmoryPrizeApi.GetAmmoItem("grenade").spawnPrefab, ArmoryPrizeApi.GetAmmoPrizePrefab("grenade"));
            Assert.False(string.IsNullOrEmpty(ArmoryPrizeApi.GetAmmoDisplayName("grenade")));
            Assert.Equal("nope", ArmoryPrizeApi.GetWeaponDisplayName("nope"));
            Assert.Null(ArmoryPrizeApi.GetWeaponPrizePrefab("nope"));
            Assert.Null(ArmoryPrizeApi.GetAmmoItem("nope"));

            GameObject prize = Object.Instantiate(ArmoryPrizeApi.GetWeaponPrizePrefab("heavy_shotgun"));
            prize.GetComponent<CyviMexBase>().Magazine = 0;
            ArmoryPrizeApi.InitializeWeaponPrize(prize, "heavy_shotgun");
            ArmoryPrizeApi.InitializeWeaponPrize(null, "heavy_shotgun");
            Assert.Equal(WeaponCatalog.ById("heavy_shotgun").MagazineSize, prize.GetComponent<CyviMexBase>().Magazine);
            Object.Destroy(prize);
        }

        [Fact]
        public void AmmoReserveApiFollowsTheLocalReserve()
        {
            ArmoryHost.EnsureStarted();
            string family = WeaponAmmoType.SmallCaliberRounds.ToString();
            int before = ArmoryAmmoReserveApi.GetAmmoFamilyReserve(family);

            Assert.Equal(7, ArmoryAmmoReserveApi.GetAmmoFamilyIds().Length);
            Assert.Equal("SMALL CALIBER ROUNDS", ArmoryAmmoReserveApi.GetAmmoFamilyLabel(family));
            Assert.Equal(AmmoReserve.MaximumFor(WeaponAmmoType.SmallCaliberRounds), ArmoryAmmoReserveApi.GetAmmoFamilyCapacity(family));
            Assert.Equal("nope", ArmoryAmmoReserveApi.GetAmmoFamilyLabel("nope"));
            Assert.Equal(0, ArmoryAmmoReserveApi.GetAmmoFamilyReserve("nope"));

            AmmoReserve.Add(WeaponAmmoType.SmallCaliberRounds, 6);
            int after = ArmoryAmmoReserveApi.GetAmmoFamilyReserve(family);
            AmmoReserve.TryConsume(WeaponAmmoType.SmallCaliberRounds, after - before);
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

            var host = new GameObject("HostingItem") { layer = 6 };
            host.transform.position = new Vector3(3f, 40f, -2f);
            GameObject model = WeaponHostingApi.InstantiateWorldModel("mx16a4", host.transform);
            Assert.Same(host.transform, model.transform.parent);
            Assert.Equal(6, model.layer);
            Assert.Empty(model.GetComponentsInChildren<Collider>(true));
            Assert.Empty(model.GetComponentsInChildren<NetworkObject>(true));
            Assert.Null(WeaponHostingApi.InstantiateWorldModel("nope", host.transform));

            Assert.True(WeaponHostingApi.TryGetMuzzle("mx16a4", out Vector3 muzzle, out Vector3 forward));
            Assert.True(WeaponHostingApi.TryGetModelBounds("mx16a4", out Bounds bounds) && bounds.size.z > 0f);
            Assert.False(WeaponHostingApi.TryGetMuzzle("nope", out _, out _) || WeaponHostingApi.TryGetModelBounds("nope", out _));
            WeaponHostingApi.PlayMuzzleFlash(model, "mx16a4", Vector3.forward, 1f);
            Transform flash = model.transform.GetChild(model.transform.childCount - 1);
            Assert.StartsWith("ZENRIRIX_MuzzleFlash_02", flash.name);
            Assert.True(Vector3.Distance(model.transform.TransformPoint(muzzle), flash.position) < 1e-3f);
            Assert.False(WeaponHostingApi.PlayMuzzleFlashAt(host.transform, host.transform.position, Vector3.zero, 1f));

            Assert.Equal(4, WeaponHostingApi.GetFireClips("mx16a4").Length);
            Assert.Empty(WeaponHostingApi.GetFireClips("nope"));
            Assert.True(WeaponHostingApi.TryGetReloadClips("mx16a4", out AudioClip tactical, out AudioClip empty) && tactical != null && empty != null);

            var wall = new GameObject("ImpactWall");
            Collider wallCollider = wall.AddComponent<BoxCollider>();
            var point = new Vector3(-7f, 41f, 5f);
            WeaponHostingApi.PlayImpact(point, Vector3.up, wallCollider, "mx16a4");
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.Contains("HitImpact") && Vector3.Distance(t.position, point) < 0.05f);

            GameObject dropped = Object.Instantiate(WeaponHostingApi.GetItemPrefab("mx16a4"));
            Assert.True(WeaponHostingApi.InitializeDroppedWeapon(dropped, 7, false));
            Assert.Equal(7, dropped.GetComponent<CyviMexBase>().Magazine);
            Assert.False(dropped.GetComponent<CyviMexBase>().SafetyOn);
            Assert.False(WeaponHostingApi.InitializeDroppedWeapon(wall, 7, false));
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
            weapon.GetComponent<NetworkObject>().Spawn();
            GameSession.Grab(player, weapon.GetComponent<GrabbableObject>());
            EngineHost.Run(0.5f);
            Assert.Equal(ArmOverride.Show, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);

            ArmoryPresentationApi.StopPresentationForHeldItemStow(player);
            ArmoryPresentationApi.ClaimPlayerBody(player, "other.plugin");
            EngineHost.Run(0.2f);
            Assert.Equal(ArmOverride.Leave, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);
            Assert.Contains("claim owner=other.plugin", ArmoryHost.Log);
            ArmoryPresentationApi.ReleasePlayerBody(player, "other.plugin");
            EngineHost.Run(0.2f);
            Assert.Equal(ArmOverride.Show, ArmVisibilityOwner.DecideFor(player).VanillaFirstPersonArms);
            Assert.DoesNotContain("[ArmoryPresentationApi]", ArmoryHost.Log);

            player.DespawnHeldObject();
            EngineHost.Run(0.1f);
        }

        [Fact]
        public void WallMountDebugApiBuildsListsAndRemovesCasesInTheFacility()
        {
            ArmoryHost.EnsureStarted();
            Assert.False(WallMountDebugApi.TryBuild("Revolver", 0f, 0f, 0f, out string refused));
            Assert.Equal(WallMountDebugRules.NoFacility, refused);

            DunGen.DungeonHost.BuildRooms(RoundManager.Instance, new Vector3(0f, -60f, 0f), 3);
            try
            {
                Assert.True(WallMountDebugApi.TryBuild("Assault Rifle", 9f, -59f, 0f, out string built), built);
                Assert.Contains("case=Long room='Room1'", built);
                Assert.True(WallMountDebugApi.TryBuild("revolver", 9f, -59f, 0f, out built), built);
                Assert.True(WallMountDebugApi.TryList(out string list));
                Assert.Equal(2, list.Split('\n').Length);
                Assert.Contains("weapon='Revolver' case=Short", list);
                Assert.Contains("state=closed made=debug", list);
                Assert.Equal(2, Object.FindObjectsOfType<WallMountCase>().Length);
                Assert.False(WallMountDebugApi.TryBuild("nope", 9f, -59f, 0f, out built));
            }
            finally
            {
                Assert.True(WallMountDebugApi.TryRemove(out string removed));
                Assert.Equal("removed 2 debug case(s), despawned 2 weapon(s)", removed);
                DunGen.DungeonHost.Clear(RoundManager.Instance);
            }
            EngineHost.Run(0.1f);
            Assert.True(WallMountDebugApi.TryList(out string none));
            Assert.Equal("no wall cases on this peer", none);
        }
    }
}
