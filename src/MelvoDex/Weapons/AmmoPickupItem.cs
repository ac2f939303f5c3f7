using System;
using System.Collections.Generic;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// The ammo box's runtime component: the config it carries, whether its consumption has started,
/// and the labels registered for the box prefab.
/// </summary>
internal sealed class AmmoPickupItem : MonoBehaviour
{
    /// <summary>
    /// A public field, so Unity serializes it; it defaults to the shotgun box.
    /// </summary>
    public string ConfigId = AmmoPickupCatalog.ShotgunShellsBoxId;
    internal AmmoPickupConfig Config
    {
        get
        {
            // Cached after the first read, so a later change to ConfigId is not picked up.
            if (_config != null)
                return _config;
            try
            {
                _config = AmmoPickupCatalog.ById(ConfigId);
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[ZENRIRIXAmmo] Could not resolve pickup config '{ConfigId}': {ex.Message}"
                );
                _config = AmmoPickupCatalog.ShotgunShellsBox;
            }
            return _config;
        }
    }

    /// <summary>
    /// NonSerialized keeps this out of Unity's serialized copy, so an Instantiate clone starts
    /// false.
    /// </summary>
    [NonSerialized]
    internal bool ConsumptionStarted;
    [NonSerialized]
    private AmmoPickupConfig? _config;

    /// <summary>Labels registered for the ammo-box prefab.</summary>
    private static readonly HashSet<string> PrefabLabels = new(StringComparer.Ordinal);

    // Registers one prefab label; empty labels are ignored.
    internal static void RegisterPrefabLabel(string label)
    {
        // Ordinal set, so labels differing only in case stay distinct; duplicates are ignored.
        if (!string.IsNullOrEmpty(label))
            PrefabLabels.Add(label);
    }

    /// <summary>
    /// A null text reads as no label.
    /// </summary>
    internal static bool IsPrefabLabel(string text) => text != null && PrefabLabels.Contains(text);
}
