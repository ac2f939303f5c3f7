/*
 * Hands out fire-audio clips by cue name, loading each one lazily from a single asset bundle in
 * the plugin assembly's directory and caching it in that cue's slot. Get checks the slot first. At
 * most once per backoff window it asks GetOrLoadBundle for the shared bundle and loads the asset
 * named after the cue. Clip and bundle searches each keep their own next-search time on the
 * unscaled clock, so pauses or time scaling do not stretch the wait. Warnings are logged once per
 * slot and once for the bundle, however many retries follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelvoDex.Weapons
{
    // Fire-audio clips, loaded once per named cue from the bundle beside the plugin.
    internal static class FireAudioAssets
    {
        internal const string BundleFileName = "ba-fire-audio.armorybundle";

        // A missed bundle or clip is searched for again after this backoff.
        private const float RetrySeconds = 5f;

        private sealed class ClipSlot
        {
            internal AudioClip Clip;
            internal float NextSearchAt;
            internal bool Warned;
        }

        // The known cues. An unknown or missing cue degrades to silence.
        private static readonly Dictionary<string, ClipSlot> Clips = new Dictionary<string, ClipSlot>(StringComparer.Ordinal)
        {
            ["molotov_lighter"] = new ClipSlot(),
            ["molotov_rag_ignite"] = new ClipSlot(),
            ["molotov_throw"] = new ClipSlot(),
            ["molotov_shatter"] = new ClipSlot(),
            ["fire_pool_loop"] = new ClipSlot(),
            ["fire_pool_dieout"] = new ClipSlot(),
            ["flamethrower_ignite"] = new ClipSlot(),
            ["flamethrower_loop"] = new ClipSlot(),
            ["flamethrower_end"] = new ClipSlot(),
            ["burn_player_loop"] = new ClipSlot(),
            ["extinguish_hiss"] = new ClipSlot(),
        };

        /// <summary>
        /// Shared by all cues: a bundle miss delays every cue that reaches the bundle lookup. The
        /// missing-bundle warning is logged at most once for the life of the class.
        /// </summary>
        private static AssetBundle _bundle;
        private static float _nextBundleSearchAt;
        private static bool _bundleMissingLogged;

        internal static AudioClip Get(string cue)
        {
            // Null and unknown cues return null without touching any slot or logging.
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

            // The slot's backoff is armed before the bundle lookup, so a missing bundle also holds
            // this cue off. A miss at unscaled time 10 sets both this slot and the bundle search
            // to 15, and a call at 12 returns null early.
            slot.NextSearchAt = Time.unscaledTime + RetrySeconds;
            AssetBundle bundle = GetOrLoadBundle();
            if (bundle == null)
            {
                return null;
            }

            try
            {
                // If the load throws, Clip stays null, since it was null on entry. Both failure
                // paths retry after the backoff but warn only the first time.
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
                // A null directory becomes empty, so the bundle is then looked for by its bare
                // file name.
                string dir = Path.GetDirectoryName(typeof(BetterArmory.Plugin).Assembly.Location) ?? string.Empty;
                string path = Path.Combine(dir, BundleFileName);
                // The out argument writes the cached field directly. Only the NoFile and
                // OpenFailed results produce a warning. Any other result returns whatever the call
                // stored.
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
                // Clears the field the out argument may have written, so a throw leaves nothing
                // cached and the search after the backoff starts over.
                _bundle = null;
                WarnBundleOnce("load threw: " + ex.Message);
            }

            return _bundle;
        }

        private static void WarnBundleOnce(string detail)
        {
            if (_bundleMissingLogged)
            {
                return;
            }

            _bundleMissingLogged = true;
            BetterArmory.Plugin.Log?.LogWarning("[FireAudio] bundle " + detail + "; fire audio unavailable, retrying.");
        }

        private static void WarnClipOnce(ClipSlot slot, string cue, string detail)
        {
            if (slot.Warned)
            {
                return;
            }

            slot.Warned = true;
            BetterArmory.Plugin.Log?.LogWarning("[FireAudio] '" + cue + "' " + detail + "; retrying.");
        }
    }
}
