using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BetterArmory;
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Registers the custom weapons into the shop: clone the stock shotgun prefab inside an
/// inactive holder, swap in the mod's icon and identity, then register the clone as a
/// network prefab + shop item through DawnLib.
/// </summary>
internal static class WeaponRegistry
{
    /// <summary>Set once every catalog weapon has been registered.</summary>
    private static bool _registered;

    /// <summary>config id → instantiated network prefab.</summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    /// <summary>config id → shop Item.</summary>
    private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();

    /// <summary>The heavy shotgun's prefab, as the runtime registry knows it.</summary>
    internal static GameObject HeavyShotgunPrefab => WeaponRuntimeRegistry.PrefabFor("heavy_shotgun");

    /// <summary>The heavy shotgun's shop Item, as the runtime registry knows it.</summary>
    internal static Item HeavyShotgunItem => WeaponRuntimeRegistry.ItemFor("heavy_shotgun");

    /// <summary>The prefab registered for <paramref name="configId"/>, if registration has run.</summary>
    internal static GameObject PrefabFor(string configId)
        => Prefabs.TryGetValue(configId ?? string.Empty, out var prefab) ? prefab : null;

    /// <summary>The shop Item registered for <paramref name="configId"/>, if registration has run.</summary>
    internal static Item ItemFor(string configId)
        => Items.TryGetValue(configId ?? string.Empty, out var item) ? item : null;

    /// <summary>How many weapons have actually been registered this session.</summary>
    internal static int RegisteredCount => Prefabs.Count;

    /// <summary>
    /// One-shot registration of every catalog weapon. Returns false when the source shotgun
    /// is not found yet or registration throws, so a later call can retry.
    /// </summary>
    internal static bool TryRegisterAll()
    {
        // Later calls only re-apply sounds; nothing is cloned or registered twice.
        if (_registered)
        {
            WeaponSoundRegistry.TryApplyAll();
            return true;
        }

        // Returns false until the stock shotgun exists, so callers can retry later.
        var vanillaShotgun = FindVanillaShotgunItem();
        if (vanillaShotgun == null || vanillaShotgun.spawnPrefab == null)
            return false;

        try
        {
            var networkManager = NetworkManager.Singleton;
            foreach (var config in WeaponCatalog.All())
            {
                var interiorWeight = ArmoryContentConfig.WeaponInteriorWeight(config);
                BuildAndRegister(config, vanillaShotgun, interiorWeight,
                    storePrefab: prefab => Prefabs[config.Id] = prefab,
                    storeItem: item => Items[config.Id] = item);

                var registered = PrefabFor(config.Id);
                // The reported hash is 0 when the clone has no NetworkObject.
                var hash = registered != null && registered.GetComponent<NetworkObject>() != null
                    ? registered.GetComponent<NetworkObject>().GlobalObjectIdHash
                    : 0u;
                Plugin.Log?.LogInfo($"[CyviMexs] Registered {config.DisplayName} clone (hash={hash}, " +
                                    $"NetworkManager.IsListening={networkManager?.IsListening}): " +
                                    $"interior weight {interiorWeight} " +
                                    $"(Acquisition Mode {ArmoryContentConfig.Acquisition}). If IsListening=True the host " +
                                    $"already started — a runtime-registered network prefab may not replicate to clients.");
            }

            // Set only after every config has succeeded. It also guards the event subscription
            // below, so the subscription happens once.
            _registered = true;
            ArmoryContentConfig.WeaponApplied += OnWeaponApplied;
            WeaponSoundRegistry.TryApplyAll();
            WeaponAccuracy.LogCosmeticSpreadWeapons();
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"[CyviMexs] Weapon registration failed: {e}");
            return false;
        }
    }

    private static void BuildAndRegister(
        WeaponConfig config,
        Item vanillaShotgun,
        int interiorWeight,
        Action<GameObject> storePrefab,
        Action<Item> storeItem)
    {
        var clone = CloneInactive(vanillaShotgun.spawnPrefab, $"ZENRIRIX{config.Id}_Prefab");
        // The clone ships the stock hash; mod-owned content must not.
        AssignStableNetworkHash(clone.GetComponent<NetworkObject>(), config.Id);
        clone.AddComponent<CyviMexItem>().ConfigId = config.Id;

        var shotgunItem = clone.GetComponent<ShotgunItem>();
        // Our own item instance: the stock ScriptableObject is shared with the vanilla
        // shotgun, so the weapon gets a private copy carrying its identity.
        var item = UnityEngine.Object.Instantiate(vanillaShotgun);
        // Authored sprite override, when the model ships icon textures; otherwise the
        // vanilla item's own icon carries over.
        var icon = WeaponAssetLoader.LoadIconSprite(config.Id);
        if (icon != null)
            item.itemIcon = icon;
        item.name = $"ZENRIRIX{config.Id}_Item";
        item.itemName = config.DisplayName;
        NativeWeaponRegistry.CopyCatalogValues(
            config,
            item,
            prefab: null,
            carry: CarriesOwnWeight(config));
        item.isScrap = config.IsScrap;
        item.isConductiveMetal = false;
        item.spawnPrefab = clone;
        item.hideFlags = HideFlags.HideAndDontSave;
        // The item copy is hidden and kept across scene loads, like its prefab holder.
        UnityEngine.Object.DontDestroyOnLoad(item);

        if (shotgunItem != null)
        {
            // Pointing the clone at the copy keeps the stock shotgun's Item unchanged.
            shotgunItem.itemProperties = item;
            // The grab tooltip names the weapon rather than the reused "shotgun" verb.
            shotgunItem.customGrabTooltip = $"Pick up {config.DisplayName}";
        }

        ConfigureScanMetadata(clone, config);

        if (config.FireMode == WeaponFireMode.ContinuousStream)
        {
            // Held LMB drives the stream; the shotgun's single-shot gate and ammo must not
            // run alongside it.
            item.holdButtonUse = true;
            item.syncUseFunction = true;
            item.syncInteractLRFunction = true;
            item.saveItemVariable = true;
            item.toolTips = new[] { "Fire : [LMB]", WeaponReloadInput.Tooltip("Reload fuel") };
            shotgunItem.gunCompatibleAmmoID = -1;
            clone.AddComponent<FlamethrowerStreamDriver>();
            shotgunItem.safetyOn = true;
            shotgunItem.hasHitGroundWithSafetyOff = false;
            shotgunItem.useCooldown = 0f;
            shotgunItem.currentUseCooldown = 0f;
        }

        WeaponVisuals.Apply(config.Id, clone, shotgunItem);
        DawnLibCompat.FixMixerGroups(clone);
        DawnLibCompat.RegisterNetworkPrefab(clone);
        var weaponId = config.Id;
        DawnLibCompat.RegisterItem(
            weaponId,
            item,
            shopEnabled: () => ArmoryContentConfig.IsWeaponInShop(config),
            shopPrice: () => ArmoryContentConfig.WeaponShopPrice(weaponId, config.ShopPrice),
            shopDescription: config.ShopDescription,
            interiorWeight: interiorWeight);
        // Stored only after registration returns; a throw above leaves nothing stored for this id.
        storePrefab(clone);
        storeItem(item);
    }

    private static bool CarriesOwnWeight(WeaponConfig config)
        => config.FireMode == WeaponFireMode.ContinuousStream;

    /// <summary>
    /// A Weapons apply event means an authored catalog value changed; the registered Item
    /// follows it.
    /// </summary>
    private static void OnWeaponApplied(WeaponConfig config)
    {
        var item = ItemFor(config.Id);
        // Events that arrive before registration have no Item to update.
        if (item == null)
            return;

        try
        {
            NativeWeaponRegistry.FollowCatalog(
                config,
                item,
                prefab: null,
                carry: CarriesOwnWeight(config));
        }
        catch (Exception e)
        {
            // Caught so one weapon's failure does not escape into the event's invocation.
            Plugin.Log?.LogWarning($"[CyviMexs] {config.DisplayName}'s Item could not follow the settings in use: {e.Message}");
        }
    }

    /// <summary>
    /// Gives one weapon its scanned identity: each clone's ScanNodeProperties header reads
    /// the catalog name instead of the generic "Shotgun".
    /// </summary>
    private static void ConfigureScanMetadata(GameObject clone, WeaponConfig config)
    {
        if (clone == null || config == null)
            return;

        // Includes inactive children, which the clone holds until it spawns.
        foreach (var scanNode in clone.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            scanNode.headerText = config.DisplayName;
            if (config.FireMode == WeaponFireMode.ContinuousStream)
                scanNode.subText = "Fuel tank weapon";
        }
    }

    /// <summary>
    /// Instantiate <paramref name="source"/> under an inactive, persistent holder and name it.
    /// The holders are kept rooted for the rest of the session and never destroyed.
    /// </summary>
    private static GameObject CloneInactive(GameObject source, string name)
    {
        var holder = new GameObject(name + "_InactiveHolder") { hideFlags = HideFlags.HideAndDontSave };
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        // Under an inactive parent the clone stays inactive in the hierarchy, so the copied
        // components do not wake up here.
        var clone = UnityEngine.Object.Instantiate(source, holder.transform);
        clone.name = name;
        clone.hideFlags = HideFlags.None;
        // The clone's own active flag stays on, so copies made from it outside the holder start
        // active.
        clone.SetActive(true);
        // This list holds the only script reference to each holder.
        PrefabHolders.Add(holder);
        return clone;
    }

    /// <summary>The holders owning prefab clones — kept rooted forever, never destroyed.</summary>
    private static readonly List<GameObject> PrefabHolders = new List<GameObject>();

    /// <summary>
    /// The stock shotgun's shop Item, located without hardcoding an index:
    /// StartOfRound.allItemsList first, then a loaded ShotgunItem prefab asset that is not
    /// part of a scene.
    /// </summary>
    private static Item FindVanillaShotgunItem()
    {
        var startOfRound = StartOfRound.Instance;
        if (startOfRound != null && startOfRound.allItemsList != null && startOfRound.allItemsList.itemsList != null)
        {
            foreach (var entry in startOfRound.allItemsList.itemsList)
            {
                // The first list entry whose prefab carries a ShotgunItem wins.
                if (entry != null && entry.spawnPrefab != null && entry.spawnPrefab.GetComponent<ShotgunItem>() != null)
                    return entry;
            }
        }

        foreach (var loaded in Resources.FindObjectsOfTypeAll<ShotgunItem>())
        {
            if (loaded == null || loaded.itemProperties == null || loaded.itemProperties.spawnPrefab == null)
                continue;
            // Prefab assets have no valid scene; this skips shotgun instances living in a loaded
            // scene.
            if (loaded.gameObject.scene.IsValid())
                continue;

            return loaded.itemProperties;
        }

        return null;
    }

    /// <summary>
    /// Assign a stable 32-bit GlobalObjectIdHash derived from the weapon id, via reflection
    /// on the field or its backing field; skipped if neither can be found.
    /// </summary>
    private static void AssignStableNetworkHash(NetworkObject networkObject, string id)
    {
        if (networkObject == null)
            return;

        try
        {
            uint hash;
            using (var md5 = MD5.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes("com.brinotec.Weapon." + id);
                // The first 4 bytes of the MD5 digest depend only on the id, so every machine with
                // the same byte order derives the same hash without exchanging it.
                hash = BitConverter.ToUInt32(md5.ComputeHash(bytes), 0);
            }

            var field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            // If neither field is found, the clone keeps the hash it copied from the stock
            // shotgun.
            if (field != null)
                field.SetValue(networkObject, hash);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[CyviMexs] Failed to assign network hash for {id}: {e.Message}");
        }
    }
}
