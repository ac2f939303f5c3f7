/*
 * Loads the grenade's asset bundle on demand and hands out its prop and world prefabs, its pin and
 * throw sounds, and decorative instances of the prefabs. Each loader caches its result in a static
 * field. GetOrLoadBundle first reuses a bundle already loaded under the internal name, and only
 * then reads the file that sits beside the plugin assembly. A null result is not cached, so a
 * missing file or asset is looked up again on the next call.
 */
using System;
using System.IO;
using System.Reflection;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class GrenadeContentAssets
{
    internal const string BundleFileName = "zenririx-upgrades-grenade-playeranimations.animationbundle";
    internal const string BundleInternalName = "melvodex-grenade-playeranimations";
    internal const string PropPrefabName = "ZENRIRIX_Grenade_Prop";
    internal const string WorldPrefabName = "BA_Grenade_World";

    static AssetBundle _bundle;
    static GameObject _propPrefab;
    static GameObject _worldPrefab;
    static AudioClip _pinSound;
    static AudioClip _throwSound;

    internal static GameObject LoadPropPrefab()
    {
        if (_propPrefab != null)
        {
            return _propPrefab;
        }

        AssetBundle bundle = GetOrLoadBundle();
        if (bundle == null)
        {
            return null;
        }

        _propPrefab = bundle.LoadAsset<GameObject>(PropPrefabName);
        return _propPrefab;
    }

    internal static GameObject LoadWorldPrefab()
    {
        if (_worldPrefab == null)
        {
            _worldPrefab = GetOrLoadBundle()?.LoadAsset<GameObject>(WorldPrefabName);
        }

        return _worldPrefab;
    }

    internal static AudioClip LoadPinSound()
    {
        if (_pinSound == null)
        {
            _pinSound = GetOrLoadBundle()?.LoadAsset<AudioClip>("S_Grenade_Pull_Pin");
        }

        return _pinSound;
    }

    internal static AudioClip LoadThrowSound()
    {
        if (_throwSound == null)
        {
            _throwSound = GetOrLoadBundle()?.LoadAsset<AudioClip>("S_Grenade_Throw");
        }

        return _throwSound;
    }

    internal static GameObject CreateVisual(Transform parent)
    {
        return InstantiateVisual(LoadPropPrefab(), parent, "ZENRIRIX_GrenadeVisual");
    }

    internal static GameObject CreateWorldVisual(Transform parent)
    {
        return InstantiateVisual(LoadWorldPrefab(), parent, "ZENRIRIX_GrenadeWorldVisual");
    }

    /// <summary>
    /// Returns null without a prefab or a parent. Otherwise the copy keeps the prefab's local pose
    /// under parent, and its colliders, rigidbodies and audio sources are removed so it only
    /// renders and cannot collide or play sound.
    /// </summary>
    static GameObject InstantiateVisual(GameObject prefab, Transform parent, string name)
    {
        if (prefab == null || parent == null)
        {
            return null;
        }

        GameObject visual = UnityEngine.Object.Instantiate(prefab, parent, false);
        visual.name = name;
        visual.SetActive(true);
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
        {
            // Destroy takes effect at the end of the frame, so these components remain until then.
            UnityEngine.Object.Destroy(collider);
        }
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.Destroy(body);
        }
        foreach (AudioSource source in visual.GetComponentsInChildren<AudioSource>(true))
        {
            UnityEngine.Object.Destroy(source);
        }
        // Copies the parent's layer onto every child so the visual is drawn and culled like the
        // object holding it.
        SetLayerRecursive(visual.transform, parent.gameObject.layer);

        return visual;
    }

    static AssetBundle GetOrLoadBundle()
    {
        if (_bundle != null)
        {
            return _bundle;
        }

        // The search is by internal name, ignoring case, so a bundle loaded elsewhere is reused
        // rather than the same file being loaded a second time.
        foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (loaded != null && string.Equals(loaded.name, BundleInternalName, StringComparison.OrdinalIgnoreCase))
            {
                _bundle = loaded;
                return _bundle;
            }
        }

        string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string bundlePath = string.IsNullOrEmpty(assemblyDirectory)
            ? null
            : Path.Combine(assemblyDirectory, BundleFileName);
        // With no file present, nothing is logged and null returns, leaving the next call to try
        // again.
        if (string.IsNullOrEmpty(bundlePath) || !File.Exists(bundlePath))
        {
            return null;
        }

        _bundle = AssetBundle.LoadFromFile(bundlePath);
        if (_bundle == null)
        {
            // A failed load leaves _bundle null, so later calls retry the file.
            Plugin.Log?.LogError("[Grenade] failed to load content bundle: " + bundlePath);
        }

        return _bundle;
    }

    static void SetLayerRecursive(Transform root, int layer)
    {
        if (root == null)
        {
            return;
        }

        root.gameObject.layer = layer;
        for (int index = 0; index < root.childCount; index++)
        {
            SetLayerRecursive(root.GetChild(index), layer);
        }
    }
}
