/*
 * Loads Texture2D assets by name from one asset bundle stored beside the plugin assembly, opening
 * the bundle lazily on the first request. Every lookup result is cached by name, including null
 * results. Failures are logged as warnings and become null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using BepInEx;
using DunGen;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using MelvoDex;

namespace MelvoDex.Weapons
{
    internal static class WeaponTextureAssets
    {
        internal const string BundleFileName = "zenririx-upgrades-textures.armorybundle";
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before the try so that a missing or broken bundle is attempted only once; after
        /// that, _bundle stays null and each uncached name resolves to null.
        /// </summary>
        private static bool _attempted;

        internal static Texture2D Load(string fileName)
        {
            // Null or empty names return null without reaching the cache or the bundle.
            if (string.IsNullOrEmpty(fileName)) return null;
            // A cached null also returns here, so a name that failed once is not looked up again.
            if (Cache.TryGetValue(fileName, out var c)) return c;
            if (!_attempted)
            {
                _attempted = true;
                try
                {
                    // The bundle sits next to the plugin DLL.
                    string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string bundlePath = Path.Combine(dir, BundleFileName);
                    if (File.Exists(bundlePath)) _bundle = AssetBundle.LoadFromFile(bundlePath);
                    if (_bundle == null)
                        BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Compressed texture bundle unavailable; using loose PNG fallback.");
                }
                catch (Exception e) { BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Texture bundle could not load: " + e.Message); }
            }
            Texture2D tex = null;
            if (_bundle != null)
            {
                try { tex = _bundle.LoadAsset<Texture2D>(fileName); if (tex == null) BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Bundled texture missing: " + fileName); }
                catch (Exception e) { BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Bundled texture failed: " + fileName + ": " + e.Message); }
            }
            // Null is stored as well, whether the bundle was unavailable or the asset was missing
            // or threw.
            Cache[fileName] = tex; return tex;
        }

        /// <summary>
        /// With ordinal case-insensitive keys, "Icon" and "icon" share one cache entry.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    }
}
