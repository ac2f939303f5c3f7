// Stand-in for the game: the game's own items that the plug-in looks up (the shotgun it clones and whose shells it
// banks, the shovel whose hits it marks), built once as plain prefab assets, as the game's data holds them. The host's
// part loads them with Load() before the plug-ins, as the game's data is loaded before BepInEx starts.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public static class VanillaItems
{
    private static readonly List<Item> Items = new List<Item>();

    public static void AddTo(AllItemsList list)
    {
        Load();
        list.itemsList.AddRange(Items);
    }

    public static void Load()
    {
        if (Items.Count > 0)
        {
            return;
        }
        ShotgunItem shotgun = Prefab<ShotgunItem>("Shotgun", 30, 90, true);
        shotgun.gunAudio = shotgun.gameObject.AddComponent<AudioSource>();
        shotgun.gunShootAudio = shotgun.gameObject.AddComponent<AudioSource>();
        shotgun.gunShootParticle = new GameObject("GunShootParticle").AddComponent<ParticleSystem>();
        shotgun.gunShootParticle.transform.SetParent(shotgun.transform, false);
        new GameObject("BulletParticleFlare").AddComponent<ParticleSystem>().transform.SetParent(shotgun.gunShootParticle.transform, false);
        shotgun.shotgunRayPoint = new GameObject("ShotgunRayPoint").transform;
        shotgun.shotgunRayPoint.SetParent(shotgun.transform, false);
        shotgun.shotgunRayPoint.localPosition = new Vector3(0f, 0.1f, 0.6f);
        shotgun.gunShootSFX = new[] { Clip("ShotgunBlast") };
        shotgun.gunReloadSFX = Clip("ShotgunReload");
        shotgun.noAmmoSFX = Clip("ShotgunNoAmmo");
        shotgun.gunSafetySFX = Clip("ShotgunSafety");
        shotgun.itemProperties.saveItemVariable = true;

        GunAmmo shells = Prefab<GunAmmo>("Ammo", 5, 20, true);
        shells.ammoType = shotgun.gunCompatibleAmmoID;

        Shovel shovel = Prefab<Shovel>("Shovel", 0, 0, false);
        shovel.shovelAudio = shovel.gameObject.AddComponent<AudioSource>();
        shovel.swing = Clip("ShovelSwing");
        shovel.hitSFX = new[] { Clip("ShovelHit") };
        shovel.itemProperties.creditsWorth = 30;
        shovel.itemProperties.isDefensiveWeapon = true;
    }

    private static T Prefab<T>(string name, int minValue, int maxValue, bool isScrap)
        where T : GrabbableObject
    {
        GameObject prefab = GameData.CreatePrefabAsset(name);
        // The game's grabbable props are tagged PhysicsProp on the Props layer (6).
        prefab.tag = "PhysicsProp";
        prefab.layer = 6;
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 1f);
        GameObject scanNode = new GameObject("ScanNode");
        scanNode.transform.SetParent(prefab.transform, false);
        scanNode.AddComponent<ScanNodeProperties>().headerText = name;

        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = name;
        item.spawnPrefab = prefab;
        item.minValue = minValue;
        item.maxValue = maxValue;
        item.isScrap = isScrap;
        item.grabSFX = Clip(name + "Grab");
        item.dropSFX = Clip(name + "Drop");
        item.pocketSFX = Clip(name + "Pocket");
        Items.Add(item);

        T component = prefab.AddComponent<T>();
        component.itemProperties = item;
        component.propColliders = prefab.GetComponents<Collider>();
        return component;
    }

    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
}
