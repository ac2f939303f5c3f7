/*
 * Loads the chainsaw's four cut audio clips on demand from one asset bundle beside the plugin
 * assembly, and caches each clip and the bundle once found. Get returns a cached clip right away.
 * Otherwise it tries again at most once per five seconds of unscaled time for each cue: it asks
 * GetOrLoadBundle for the bundle, which has its own five-second gate, then loads the clip by name.
 * Failures are logged once for the bundle and once per clip, and retries continue without further
 * logs. Prewarm runs Get for every cue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Lazy owner for the chainsaw's four cut loops. One bundle file plus four
    // named assets; clips load once, with a retry delay between searches.
    internal static class ChainsawCutAudioAssets
    {
        internal const string BundleFileName = "ba-chainsaw-cut-audio.armorybundle";
        private const float RetrySeconds = 5f;

        private sealed class ClipSlot
        {
            internal AudioClip Clip;
            internal float NextSearchAt;
            internal bool Warned;
        }

        /// <summary>
        /// A fixed set of cues: Get returns null for any null or unlisted name and never touches
        /// the bundle for it.
        /// </summary>
        private static readonly Dictionary<string, ClipSlot> Clips = new Dictionary<string, ClipSlot>(StringComparer.Ordinal)
        {
            { "Chainsaw_CutWood", new ClipSlot() },
            { "Chainsaw_CutMetal", new ClipSlot() },
            { "Chainsaw_CutConcrete", new ClipSlot() },
            { "Chainsaw_CutFlesh", new ClipSlot() },
        };

        private static AssetBundle _bundle;
        private static float _nextBundleSearchAt;
        private static bool _bundleMissingLogged;

        // Loads every clip and its audio data ahead of the first cut.
        // Returns the clips found.
        internal static int Prewarm()
        {
            int found = 0;
            foreach (KeyValuePair<string, ClipSlot> entry in Clips)
            {
                AudioClip clip = Get(entry.Key);
                if (clip == null)
                {
                    continue;
                }

                if (clip.loadState != AudioDataLoadState.Loaded)
                {
                    // Pulls the sample data into memory now, so the first cut does not wait for
                    // it; a clip that is already loaded is left as is.
                    clip.LoadAudioData();
                }

                found++;
            }

            return found;
        }

        internal static AudioClip Get(string cue)
        {
            if (cue == null || !Clips.TryGetValue(cue, out ClipSlot slot))
            {
                return null;
            }

            if (slot.Clip != null)
            {
                return slot.Clip;
            }

            if (Time.unscaledTime < slot.NextSearchAt)
            {
                return null;
            }

            // The next search time is set before loading, so any failure waits out the delay. For
            // example, a miss at t=2.0 blocks further tries until t=7.0.
            slot.NextSearchAt = Time.unscaledTime + RetrySeconds;
            AssetBundle bundle = GetOrLoadBundle();
            if (bundle == null)
            {
                return null;
            }

            try
            {
                slot.Clip = bundle.LoadAsset<AudioClip>(cue);
                if (slot.Clip == null)
                {
                    WarnClipOnce(slot, cue, "is missing");
                }
            }
            catch (Exception ex)
            {
                WarnClipOnce(slot, cue, "load threw: " + ex.Message);
            }

            return slot.Clip;
        }

        private static AssetBundle GetOrLoadBundle()
        {
            if (_bundle != null)
            {
                return _bundle;
            }

            if (Time.unscaledTime < _nextBundleSearchAt)
            {
                return null;
            }

            _nextBundleSearchAt = Time.unscaledTime + RetrySeconds;

            try
            {
                string pluginDir = Path.GetDirectoryName(typeof(BetterArmory.Plugin).Assembly.Location) ?? string.Empty;
                string path = Path.Combine(pluginDir, BundleFileName);
                // FindOrLoad fills _bundle through its out parameter. Only NoFile and OpenFailed
                // are warned about; any other source is returned as found.
                BundleSource source = BundleFiles.FindOrLoad(path, out _bundle);

                if (source == BundleSource.NoFile)
                {
                    WarnBundleOnce("not found: " + path);
                }
                else if (source == BundleSource.OpenFailed)
                {
                    WarnBundleOnce("failed to load: " + path);
                }
            }
            catch (Exception ex)
            {
                // Cleared so a throw leaves no bundle cached, and the next search after the delay
                // starts over.
                _bundle = null;
                WarnBundleOnce("load threw: " + ex.Message);
            }

            return _bundle;
        }

        private static void WarnBundleOnce(string detail)
        {
            // One flag covers every bundle failure, so only the first reason is ever logged.
            if (_bundleMissingLogged)
            {
                return;
            }

            _bundleMissingLogged = true;
            BetterArmory.Plugin.Log?.LogWarning("[ChainsawCutAudio] bundle " + detail + "; cut audio unavailable, retrying.");
        }

        private static void WarnClipOnce(ClipSlot slot, string cue, string detail)
        {
            // The flag is per cue, so each missing clip logs once even though later calls keep
            // retrying it.
            if (slot.Warned)
            {
                return;
            }

            slot.Warned = true;
            BetterArmory.Plugin.Log?.LogWarning("[ChainsawCutAudio] '" + cue + "' " + detail + "; retrying.");
        }
    }
}
