/*
 * Loads authored weapon impact audio clips from an asset bundle and picks one clip per impact
 * family, avoiding back-to-back repeats. EnsureBundleLoaded searches only once per session: first
 * among already-loaded bundles for one holding the Concrete variant 0 address, then for a bundle
 * file beside the executing assembly. VariantsFor builds a per-family array indexed by authored
 * variant, with null where an asset is missing. FamilyFor compacts that into the non-null clips.
 * Both arrays are cached for the session. TrySelectClip draws from the compacted list and records
 * the last index per family, while Prewarm counts the available clips against RequiredClipCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal static class WeaponImpactAudioRuntimeAssets
    {
        internal const string BundleName = "zenririx-upgrades-impactaudio.armorybundle";
        /// <summary>
        /// Expected total of available clips across WeaponImpactAudioModel.Families; Prewarm uses
        /// it only to choose between an info log and a warning.
        /// </summary>
        internal const int RequiredClipCount = 47;

        /// <summary>
        /// Stays null when the bundle is neither found loaded nor loadable from disk, and every
        /// clip lookup then yields nothing.
        /// </summary>
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before the search runs, so a failed search is never retried; later calls only report
        /// whether _bundle was set.
        /// </summary>
        private static bool _loadAttempted;
        /// <summary>
        /// Label used only in Prewarm's log lines, recording whether the bundle was found already
        /// loaded or read from file.
        /// </summary>
        private static string _bundleSource;
        /// <summary>
        /// Compacted arrays holding only non-null clips; the indices stored in LastVariant refer to
        /// positions in these arrays.
        /// </summary>
        private static readonly Dictionary<WeaponImpactSoundFamily, AudioClip[]> FamilyCache =
            new Dictionary<WeaponImpactSoundFamily, AudioClip[]>();

        /// <summary>
        /// Positional arrays of length VariantCount(family), where slot i is authored variant i or
        /// null if that asset was missing; ClipFor relies on this layout.
        /// </summary>
        private static readonly Dictionary<WeaponImpactSoundFamily, AudioClip[]> VariantCache =
            new Dictionary<WeaponImpactSoundFamily, AudioClip[]>();

        // Session memory only: one RNG draw conditionally rejects a repeat.
        private static readonly Dictionary<WeaponImpactSoundFamily, int> LastVariant =
            new Dictionary<WeaponImpactSoundFamily, int>();

        /// <summary>
        /// Going through FamilyFor loads every clip and calls LoadAudioData on it, so calling this
        /// early moves that cost ahead of the first impact; an unavailable bundle returns silently
        /// because EnsureBundleLoaded has already logged why.
        /// </summary>
        internal static void Prewarm()
        {
            if (!EnsureBundleLoaded())
            {
                return;
            }

            var clipCount = 0;
            foreach (var family in WeaponImpactAudioModel.Families)
            {
                // Length counts only clips that were found, so each missing asset lowers clipCount
                // and triggers the warning branch.
                clipCount += FamilyFor(family).Length;
            }
            if (clipCount == RequiredClipCount)
            {
                BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXImpactAudio] Prewarmed {clipCount}/{RequiredClipCount} authored clips " +
                                $"from {_bundleSource ?? _bundle.name}.");
            }
            else
            {
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXImpactAudio] Prewarmed only {clipCount}/{RequiredClipCount} authored clips " +
                                  $"from {_bundleSource ?? _bundle.name}; missing families will use vanilla/general fallback.");
            }
        }

        /// <summary>
        /// Returns false when the family has no available clips, when the model yields a negative
        /// index, or when the chosen clip has since been destroyed. The index is a position in the
        /// compacted array: with three authored variants and variant 1 missing, index 1 selects
        /// authored variant 2.
        /// </summary>
        internal static bool TrySelectClip(WeaponImpactSoundFamily family, out AudioClip clip)
        {
            clip = null;
            var variants = FamilyFor(family);
            if (variants.Length == 0)
            {
                return false;
            }

            // -1 stands for "no earlier pick" for this family, including after ResetSelections.
            var previous = LastVariant.TryGetValue(family, out var remembered) ? remembered : -1;
            // Unity's integer Range excludes its maximum, so the draw lies in 0..int.MaxValue-1;
            // ChooseNonRepeatingIndex turns it into an index.
            var candidate = UnityEngine.Random.Range(0, int.MaxValue);
            var index = WeaponImpactAudioModel.ChooseNonRepeatingIndex(variants.Length, previous, candidate);
            if (index < 0)
            {
                return false;
            }

            LastVariant[family] = index;
            clip = variants[index];
            // Unity's overloaded == treats a destroyed clip as null, so a clip unloaded after
            // caching reports false here.
            return clip != null;
        }

        /// <summary>
        /// Looks up by authored variant number rather than compacted position and does not touch
        /// LastVariant. Returns null for an out-of-range variant, an unavailable bundle, or a slot
        /// whose asset was missing.
        /// </summary>
        internal static AudioClip ClipFor(WeaponImpactSoundFamily family, int zeroBasedVariant)
        {
            if (zeroBasedVariant < 0 || zeroBasedVariant >= WeaponImpactAudioModel.VariantCount(family))
            {
                return null;
            }
            var variants = VariantsFor(family);
            return variants == null ? null : variants[zeroBasedVariant];
        }

        /// <summary>
        /// Clears only the repeat memory; the bundle and both clip caches stay loaded.
        /// </summary>
        internal static void ResetSelections()
        {
            LastVariant.Clear();
        }

        /// <summary>
        /// When the bundle is unavailable, the empty result is not cached, so each later call
        /// checks the bundle again through VariantsFor.
        /// </summary>
        private static AudioClip[] FamilyFor(WeaponImpactSoundFamily family)
        {
            if (FamilyCache.TryGetValue(family, out var cached))
            {
                return cached;
            }

            var variants = VariantsFor(family);
            if (variants == null)
            {
                return Array.Empty<AudioClip>();
            }

            var available = new List<AudioClip>(variants.Length);
            for (var index = 0; index < variants.Length; index++)
            {
                if (variants[index] != null)
                {
                    available.Add(variants[index]);
                }
            }

            var result = available.ToArray();
            FamilyCache[family] = result;
            return result;
        }

        /// <summary>
        /// Cached even when it has gaps, so each missing address is warned about once per session
        /// rather than on every impact.
        /// </summary>
        private static AudioClip[] VariantsFor(WeaponImpactSoundFamily family)
        {
            if (VariantCache.TryGetValue(family, out var cached))
            {
                return cached;
            }

            if (!EnsureBundleLoaded())
            {
                return null;
            }

            var count = WeaponImpactAudioModel.VariantCount(family);
            var result = new AudioClip[count];
            for (var index = 0; index < count; index++)
            {
                var address = WeaponImpactAudioModel.AddressFor(family, index);
                var clip = _bundle.LoadAsset<AudioClip>(address);
                if (clip == null)
                {
                    BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXImpactAudio] Authored clip '{address}' is missing from {BundleName}.");
                    // The slot stays null, keeping later variants at their authored positions.
                    continue;
                }
                // Requests the clip's audio data up front instead of on first play.
                clip.LoadAudioData();
                result[index] = clip;
            }

            VariantCache[family] = result;
            return result;
        }

        private static bool EnsureBundleLoaded()
        {
            if (_loadAttempted)
            {
                return _bundle != null;
            }
            _loadAttempted = true;

            // Marker asset that identifies the bundle among loaded ones. A loaded bundle lacking
            // this one clip is not recognised, and the file path is tried instead.
            var identity = WeaponImpactAudioModel.AddressFor(WeaponImpactSoundFamily.Concrete, 0);
            foreach (var candidate in AssetBundle.GetAllLoadedAssetBundles())
            {
                // Streamed scene bundles cannot have assets loaded from them, so they are skipped
                // before LoadAsset is tried.
                if (candidate == null || candidate.isStreamedSceneAssetBundle)
                {
                    continue;
                }
                AudioClip marker;
                // A bundle whose lookup throws is skipped rather than aborting the whole search.
                try
                {
                    marker = candidate.LoadAsset<AudioClip>(identity);
                }
                catch (Exception)
                {
                    continue;
                }
                if (marker != null)
                {
                    _bundle = candidate;
                    _bundleSource = "already-loaded:" + candidate.name;
                    break;
                }
            }

            if (_bundle == null)
            {
                // If the assembly directory cannot be resolved, the empty base turns path into
                // just the bundle name, relative to the working directory.
                var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                var path = Path.Combine(baseDirectory, BundleName);
                if (File.Exists(path))
                {
                    // LoadFromFile returns null on failure, which leads to the warning below and a
                    // permanent fallback for this session.
                    _bundle = AssetBundle.LoadFromFile(path);
                    if (_bundle != null)
                    {
                        _bundleSource = "LoadFromFile:" + _bundle.name;
                    }
                    else
                    {
                        BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXImpactAudio] Failed to load {path}; using vanilla impact clips.");
                    }
                }
                else
                {
                    BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXImpactAudio] Bundle not found at {path}; using vanilla impact clips.");
                }
            }
            return _bundle != null;
        }
    }
}
