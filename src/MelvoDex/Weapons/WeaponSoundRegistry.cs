/*
 * Keeps one sound set of loose .ogg file names per weapon config id, decodes those files with a
 * single background coroutine, and writes the decoded clips onto registered templates, prefabs and
 * live weapon instances. TryApplyAll first applies whatever is already decoded and then starts or
 * resumes the load. LoadAllSounds walks Sets from a shared cursor, and each LoadClip call fills a
 * slot through a callback and bumps _decodedRevision. When the load settles it reapplies
 * everything. AddExternal appends sets and reopens the load. Audio sources taken from the vanilla
 * shotgun supply the mixer routing copied onto the plugin's own sources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BetterArmory;
using UnityEngine;
using UnityEngine.Networking;

namespace MelvoDex.Weapons
{
    /// Applies the loose .ogg sound slots declared for each weapon. Decoded
    /// clips replace the current sound; omitted or undecoded slots keep it.
    ///
    /// Clips are loaded from the WeaponAssets directory by one background
    /// coroutine on the plugin's persistent runner: the Drop pool, then the
    /// Holster pool, then each weapon's set in order.
    internal static class WeaponSoundRegistry
    {
        /// Drop clip per foley family.
        private static readonly string[] FoleyFiles =
        {
            "firearm_drop_ufx_1.ogg",
            "firearm_drop_ufx_5.ogg"
        };

        /// <summary>
        /// Indexed by (int)FoleyFamily in parallel with FoleyFiles; entries stay null until their
        /// file decodes, and the array length always matches FoleyFiles.
        /// </summary>
        private static readonly AudioClip[] FoleyClips = new AudioClip[FoleyFiles.Length];

        /// Holster clip per foley family, used for grab and pocket.
        private static readonly string[] HolsterFiles =
        {
            "firearm_holster_longgun.ogg",
            "firearm_holster_pistol.ogg"
        };

        /// <summary>
        /// Parallel to HolsterFiles in the same way; ResolvePocketClip reads it for both grab and
        /// pocket.
        /// </summary>
        private static readonly AudioClip[] HolsterClips = new AudioClip[HolsterFiles.Length];

        /// <summary>
        /// One weapon's declaration: the file-name fields are inputs written once at registration,
        /// and the clip fields are outputs written only by LoadAllSounds callbacks.
        /// </summary>
        private sealed class WeaponSoundSet
        {
            /// <summary>
            /// Matched case-insensitively by SetFor; AddExternal refuses an id already present, so
            /// each id maps to at most one set.
            /// </summary>
            public string ConfigId;
            public string Label;
            /// <summary>
            /// Index into the drop and holster pools; null means the weapon gets no pool fallback
            /// for grab, pocket or drop.
            /// </summary>
            public FoleyFamily? Foley;
            /// <summary>
            /// Used only for the grab, pocket and drop override files; null makes those overrides
            /// load from the shared WeaponAssets directory.
            /// </summary>
            public string AssetDirectory;
            /// <summary>
            /// A present override claims its event: ApplyFoley plays the silent clip until the file
            /// decodes, and a blank FileName never loads, so that event stays silent.
            /// </summary>
            public FoleyOverride? GrabFoley;
            public FoleyOverride? PocketFoley;
            public FoleyOverride? DropFoley;
            /// <summary>
            /// Defaults to empty arrays so the loader's foreach and length checks need no null
            /// guard.
            /// </summary>
            public string[] FireFiles = Array.Empty<string>();
            public string[] FireMechanicalFiles = Array.Empty<string>();
            /// <summary>
            /// Index-aligned with FireMechanicalFiles and copied unchanged to the weapon, e.g. the
            /// heavy shotgun's one racking clip plays 0.456667 s after the shot.
            /// </summary>
            public float[] FireMechanicalDelaySeconds;
            public string FireFollowThroughFile;
            /// <summary>
            /// Copied to the weapon only when FireFollowThroughClip decoded; otherwise the weapon's
            /// own delay is left alone.
            /// </summary>
            public float FireFollowThroughDelaySeconds;
            public string NoAmmoFile;
            public string ReloadStartFile;
            public string ReloadFinishFile;
            public string ReloadStageLoopFile;
            public string ReloadSpinFile;
            public string ReloadEjectFile;

            // Filled by the loader. Null leaves the slot unapplied.
            public AudioClip[] FireClips;
            /// <summary>
            /// Keeps null entries for files that failed so slot i still matches delay i; it stays
            /// null when no mechanical file decoded.
            /// </summary>
            public AudioClip[] FireMechanicalClips;
            public AudioClip FireFollowThroughClip;
            public AudioClip GrabClip;
            public AudioClip PocketClip;
            public AudioClip DropClip;
            public AudioClip NoAmmoClip;
            public AudioClip ReloadStartClip;
            public AudioClip ReloadFinishClip;
            public AudioClip ReloadStageLoopClip;
            public AudioClip ReloadSpinClip;
            public AudioClip ReloadEjectClip;

            // A foley family alone counts once its pool clips are decoded or
            // the load has settled.
            public bool HasAnyClip => (FireClips != null && FireClips.Length > 0)
                || (FireMechanicalClips != null)
                || FireFollowThroughClip != null
                || NoAmmoClip != null || ReloadStartClip != null || ReloadFinishClip != null
                || ReloadStageLoopClip != null || ReloadSpinClip != null || ReloadEjectClip != null
                || GrabFoley.HasValue || PocketFoley.HasValue || DropFoley.HasValue
                || (Foley.HasValue && (_loadSettled
                    || FoleyClip(Foley.Value) != null
                    || HolsterClip(Foley.Value) != null));
        }

        /// <summary>
        /// Load order is list order: _nextSetToLoad indexes this list, so sets are only ever
        /// appended (AddExternal) and never removed or reordered.
        /// </summary>
        private static readonly List<WeaponSoundSet> Sets = new List<WeaponSoundSet>
        {
            new WeaponSoundSet
            {
                // The racking file is both a mechanical fire clip and the reload finish clip;
                // ClipCache is keyed by full path, so the second request reuses the first decode.
                ConfigId = "heavy_shotgun",
                Label = "Heavy Shotgun",
                Foley = FoleyFamily.LongGun,
                FireFiles = new[] { "shotgun_fire_ufx_1.ogg", "shotgun_fire_ufx_2.ogg" },
                FireMechanicalFiles = new[] { "shotgun_racking_ufx_3.ogg" },
                FireMechanicalDelaySeconds = new[] { 0.456667f },
                NoAmmoFile = "shotgun_no_ammo.ogg",
                // No reload start clip; the racking clip plays on reload completion.
                ReloadStartFile = null,
                ReloadFinishFile = "shotgun_racking_ufx_3.ogg",
                ReloadStageLoopFile = "shotgun_reloading_slug_in_ufx_2.ogg"
            },
            new WeaponSoundSet
            {
                ConfigId = "revolver",
                Label = "Revolver",
                Foley = FoleyFamily.Pistol,
                FireFiles = new[] { "revolver_fire_ufx_1.ogg" },
                NoAmmoFile = "pistol_universal_empty_barrel_ufx_1.ogg",
                ReloadStartFile = "revolver_reload_barrel_out.ogg",
                ReloadFinishFile = "revolver_reload_barrel_in.ogg",
                ReloadStageLoopFile = "revolver_reload_round_in.ogg",
                ReloadSpinFile = "revolver_cylinder_spin.ogg",
                ReloadEjectFile = "revolver_reload_ejector_rod.ogg"
            },
            new WeaponSoundSet
            {
                ConfigId = "mx16a4",
                Label = "MX16A4",
                Foley = FoleyFamily.LongGun
            },
            new WeaponSoundSet
            {
                ConfigId = "kar98k",
                Label = "Kar98K",
                Foley = FoleyFamily.LongGun,
                FireFollowThroughFile = "kar98k_bolt_settle.ogg",
                FireFollowThroughDelaySeconds = 1.3f
            },
            new WeaponSoundSet
            {
                ConfigId = "x18",
                Label = "X18",
                Foley = FoleyFamily.Pistol
            },
            new WeaponSoundSet
            {
                ConfigId = "rpg7",
                Label = "RPG-7",
                Foley = FoleyFamily.LongGun
            },
            new WeaponSoundSet { ConfigId = "chainsaw", Label = "Chainsaw", Foley = FoleyFamily.LongGun },
            new WeaponSoundSet { ConfigId = "fireaxe", Label = "Fire Axe", Foley = FoleyFamily.LongGun },
            new WeaponSoundSet { ConfigId = "extinguisher", Label = "Extinguisher", Foley = FoleyFamily.LongGun },
            new WeaponSoundSet { ConfigId = "crowbar", Label = "Crowbar", Foley = FoleyFamily.LongGun },
            new WeaponSoundSet { ConfigId = "machete", Label = "Machete", Foley = FoleyFamily.LongGun },
            new WeaponSoundSet
            {
                ConfigId = "flame_thrower",
                Label = "Flamethrower",
                Foley = FoleyFamily.LongGun,
                ReloadStartFile = "flamethrower_reload_tank_swap.ogg"
            },
        };

        /// <summary>
        /// Silently ignores a blank id, an id already registered (any casing), or a foley family
        /// outside either pool array; e.g. with two pool entries, family 2 or -1 is rejected before
        /// it could index out of range later.
        /// </summary>
        internal static void AddExternal(ExternalWeapon weapon)
        {
            string configId = weapon.Definition.Id;
            FoleyFamily? foley = weapon.Foley;
            if (string.IsNullOrWhiteSpace(configId)
                || SetFor(configId) != null
                || (foley.HasValue && (
                    (int)foley.Value < 0 || (int)foley.Value >= FoleyFiles.Length
                    || (int)foley.Value >= HolsterFiles.Length)))
            {
                return;
            }

            // The new set starts with no clips; it is loaded when TryBeginLoad next runs, because
            // the cursor is now below Sets.Count.
            Sets.Add(new WeaponSoundSet
            {
                ConfigId = configId,
                Label = string.IsNullOrEmpty(weapon.Definition.DisplayName)
                    ? configId : weapon.Definition.DisplayName,
                Foley = foley,
                AssetDirectory = weapon.AssetDirectory,
                GrabFoley = weapon.GrabFoley,
                PocketFoley = weapon.PocketFoley,
                DropFoley = weapon.DropFoley
            });
            // Bumping the revision forces the next ApplyToRegisteredItems to sweep live instances
            // again, and clearing _loadSettled puts HasAnyClip, ResolvePocketClip and LogFoley
            // back into their mid-load behaviour until the new set is loaded.
            _decodedRevision++;
            _loadSettled = false;
        }

        /// <summary>
        /// Applying before starting the load lets clips decoded by earlier runs reach newly
        /// registered items at once; any exception is logged and swallowed.
        /// </summary>
        internal static void TryApplyAll()
        {
            try
            {
                ApplyToRegisteredItems();
                TryBeginLoad();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[CyviMexs] Weapon sound apply failed safely; unapplied slots keep their current audio: " + ex.Message);
            }
        }

        /// <summary>
        /// Holds only successful decodes, keyed by normalized full path ignoring case, and persists
        /// across loads so repeated or shared files decode once.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> ClipCache =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full paths already warned about as missing; see WarnMissingOnce.
        /// </summary>
        private static readonly HashSet<string> MissingWarned =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set on the first load attempt and never cleared, so the drop and holster pools are
        /// attempted only by that first load.
        /// </summary>
        private static bool _loadStarted;
        private static bool _loadRunning;
        /// <summary>
        /// Index of the next set LoadAllSounds will decode; SettleFailedLoad jumps it to Sets.Count
        /// so nothing retries until a set is added.
        /// </summary>
        private static int _nextSetToLoad;
        /// <summary>
        /// Created lazily by SilentFoleyClip and reused for every silent foley slot.
        /// </summary>
        private static AudioClip _silentFoleyClip;

        /// <summary>
        /// True once the load has finished or failed; cleared while a load
        /// runs and when an external weapon adds a new set.
        /// </summary>
        private static bool _loadSettled;

        // ---- Sound-bus parity ------------------------------------------------
        // The vanilla shotgun's gun and shot sources supply the mixer group and
        // spatial settings copied onto the plugin's own audio sources.
        private static AudioSource _vanillaFoleyBus;
        private static AudioSource _vanillaShotBus;
        /// <summary>
        /// Set after the first capture attempt; it limits the missing-source warning to that
        /// attempt and gates LogFoley.
        /// </summary>
        private static bool _busLookedUp;

        /// Per-weapon last-logged Foley state, so only changes are logged.
        private static readonly Dictionary<string, string> FoleyLogged =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Each call overwrites both buses, and a null source clears them; the warning fires only
        /// on the first call that finds either source missing.
        /// </summary>
        internal static void CaptureVanillaGunBus(ShotgunItem source)
        {
            _vanillaFoleyBus = source != null ? source.gunAudio : null;
            _vanillaShotBus = source != null ? source.gunShootAudio : null;
            if (!_busLookedUp && (_vanillaFoleyBus == null || _vanillaShotBus == null))
            {
                Plugin.Log?.LogWarning(
                    "[CyviMexs] The vanilla shotgun's gunAudio/gunShootAudio could not be found; "
                    + "Better Armory sources keep their built-in routing (no mixer group).");
            }

            _busLookedUp = true;
        }

        /// <summary>
        /// Copies the vanilla gun source's mixer group and spatial settings
        /// onto a Foley source.
        /// </summary>
        internal static void ApplyFoleyBus(AudioSource target)
        {
            // No effect until CaptureVanillaGunBus has found the gun source, because CopyBus
            // returns early on a null source.
            CopyBus(_vanillaFoleyBus, target);
        }

        /// <summary>
        /// Copies only the vanilla gun source's mixer group, leaving the
        /// target's own spatial settings in place.
        /// </summary>
        internal static void ApplyFoleyBusGroup(AudioSource target)
        {
            // Only the mixer group is copied, so spatial blend, rolloff and distances set by the
            // caller survive.
            if (target != null && _vanillaFoleyBus != null)
            {
                target.outputAudioMixerGroup = _vanillaFoleyBus.outputAudioMixerGroup;
            }
        }

        /// <summary>
        /// Creates one secondary shot source routed like the vanilla fire
        /// source.
        /// </summary>
        internal static AudioSource AddShotSource(GameObject host)
        {
            // Defaults go in first: without a captured shot bus the source is fully 3D, linear
            // rolloff to 60 units, no doppler; with one, CopyBus overwrites blend, rolloff and
            // both distances, while playOnAwake and doppler stay as set here.
            if (host == null) return null;
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.maxDistance = 60f;
            CopyBus(_vanillaShotBus, source);
            return source;
        }

        /// <summary>
        /// Copies mixer group, spatial blend, rolloff and distances from one
        /// source to another.
        /// </summary>
        private static void CopyBus(AudioSource from, AudioSource to)
        {
            // Either side missing makes this a no-op, leaving the target's settings as they were.
            if (from == null || to == null) return;

            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
            to.spatialBlend = from.spatialBlend;
            to.rolloffMode = from.rolloffMode;
            // The rolloff curve is copied only in Custom mode, the only mode where Unity uses it.
            if (from.rolloffMode == AudioRolloffMode.Custom)
            {
                to.SetCustomCurve(
                    AudioSourceCurveType.CustomRolloff,
                    from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            to.minDistance = from.minDistance;
            to.maxDistance = from.maxDistance;
        }

        /// <summary>
        /// Logs an item's grab/drop/pocket clips and mixer group, only when
        /// they changed since the last log for that weapon.
        /// </summary>
        internal static void LogFoley(string prefix, string label, Item item, AudioSource source)
        {
            // Nothing is logged mid-load or before the bus lookup, so only settled states appear;
            // the dedupe key is the label, not the config id.
            if (!_loadSettled || !_busLookedUp || item == null) return;
            string bus = source != null && source.outputAudioMixerGroup != null
                ? source.outputAudioMixerGroup.name
                : "<none>";
            string state = prefix + " " + label + " foley: grab=" + ClipName(item.grabSFX)
                + " drop=" + ClipName(item.dropSFX) + " pocket=" + ClipName(item.pocketSFX) + " bus=" + bus + ".";
            // An unchanged state string returns here, so each weapon logs again only when a clip
            // name or the bus changes.
            if (FoleyLogged.TryGetValue(label, out string previous) && previous == state) return;
            FoleyLogged[label] = state;
            Plugin.Log?.LogInfo(state);
        }

        private static string ClipName(AudioClip clip) =>
            clip == null ? "NULL" : "'" + clip.name + "'";

        private static AudioClip SilentFoleyClip()
        {
            if (_silentFoleyClip == null)
            {
                // A one-sample, single-channel, 44100 Hz, non-streamed clip with no data written;
                // HideAndDontSave keeps it hidden and out of scene unloads.
                _silentFoleyClip = AudioClip.Create("ZENRIRIX_SilentFoley", 1, 1, 44100, false);
                _silentFoleyClip.hideFlags = HideFlags.HideAndDontSave;
            }

            return _silentFoleyClip;
        }

        /// <summary>
        /// Applies explicit grab, pocket and drop overrides (silent until
        /// decoded) and falls back to the family's pool clips for the rest.
        /// </summary>
        private static void ApplyFoley(Item item, WeaponSoundSet set)
        {
            if (item == null) return;
            // Either pool clip can be null mid-load; ResolvePocketClip swaps a missing holster
            // clip for the silent clip once the load has settled.
            AudioClip poolDropClip = set.Foley.HasValue ? FoleyClip(set.Foley.Value) : null;
            AudioClip poolHolsterClip = set.Foley.HasValue ? ResolvePocketClip(set.Foley.Value) : null;
            // Precedence per event is override, then pool, then the item's existing clip; e.g. the
            // revolver declares no overrides, so grab and pocket both take its family's holster
            // clip and drop takes its drop clip.
            if (set.GrabFoley.HasValue)
            {
                item.grabSFX = set.GrabClip != null ? set.GrabClip : SilentFoleyClip();
            }
            else if (poolHolsterClip != null)
            {
                item.grabSFX = poolHolsterClip;
            }
            if (set.PocketFoley.HasValue)
            {
                item.pocketSFX = set.PocketClip != null ? set.PocketClip : SilentFoleyClip();
            }
            else if (poolHolsterClip != null)
            {
                item.pocketSFX = poolHolsterClip;
            }
            if (set.DropFoley.HasValue)
            {
                item.dropSFX = set.DropClip != null ? set.DropClip : SilentFoleyClip();
            }
            else if (poolDropClip != null)
            {
                item.dropSFX = poolDropClip;
            }
        }

        /// <summary>
        /// Linear case-insensitive scan returning the first match; a blank id returns null without
        /// scanning.
        /// </summary>
        private static WeaponSoundSet SetFor(string configId)
        {
            if (string.IsNullOrWhiteSpace(configId)) return null;
            for (int i = 0; i < Sets.Count; i++)
            {
                if (string.Equals(Sets[i].ConfigId, configId, StringComparison.OrdinalIgnoreCase))
                {
                    return Sets[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Bumped by every assign in LoadClip, cached or fresh, and by AddExternal; _sweptRevision
        /// starts at -1 so the first call always sweeps.
        /// </summary>
        private static int _decodedRevision;
        private static int _sweptRevision = -1;

        /// <summary>
        /// Runs two passes: templates and prefabs on every call, then a sweep of all loaded
        /// instances only when something decoded since the last successful sweep.
        /// </summary>
        private static void ApplyToRegisteredItems()
        {
            for (int i = 0; i < Sets.Count; i++)
            {
                WeaponSoundSet set = Sets[i];
                // Each set has its own try so one failing template does not stop the others.
                try
                {
                    Item item = WeaponRuntimeRegistry.ItemFor(set.ConfigId);
                    GameObject prefab = WeaponRuntimeRegistry.PrefabFor(set.ConfigId);
                    // Sets with nothing applicable leave the template untouched, but the foley
                    // state is still logged below.
                    if (set.HasAnyClip)
                    {
                        ApplyFoley(item, set);
                        if (prefab != null)
                        {
                            // A prefab may carry either component type; ApplyClips ignores the one
                            // that is absent.
                            ApplyClips(prefab.GetComponent<ShotgunItem>(), set);
                            ApplyClips(prefab.GetComponent<CyviMexBase>(), set);
                        }
                    }

                    LogFoley("[CyviMexs]", set.Label, item,
                        prefab != null ? prefab.GetComponent<AudioSource>() : null);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning(
                        "[CyviMexs] " + set.Label + " sound apply to the registered template failed: " + ex.Message);
                }
            }

            // Apply decoded clips to every live ShotgunItem / CyviMexBase,
            // once per new decode.
            if (_sweptRevision == _decodedRevision) return;
            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets.
            // _sweptRevision is recorded only after both loops finish, so an exception leaves it
            // stale and the next call sweeps again.
            try
            {
                // Shotguns marked by CyviMexItem take their config id from that marker and receive
                // clips through its Shotgun reference.
                CyviMexItem[] baselines = Resources.FindObjectsOfTypeAll<CyviMexItem>();
                for (int i = 0; i < baselines.Length; i++)
                {
                    CyviMexItem baseline = baselines[i];
                    if (baseline == null) continue;
                    WeaponSoundSet set = SetFor(baseline.ConfigId);
                    if (set == null || !set.HasAnyClip) continue;
                    ApplyClips(baseline.Shotgun, set);
                    ApplyFoley(baseline.Shotgun != null ? baseline.Shotgun.itemProperties : null, set);
                }

                CyviMexBase[] externals = Resources.FindObjectsOfTypeAll<CyviMexBase>();
                for (int i = 0; i < externals.Length; i++)
                {
                    CyviMexBase external = externals[i];
                    if (external == null) continue;
                    WeaponSoundSet set = SetFor(external.ConfigId);
                    if (set == null || !set.HasAnyClip) continue;
                    ApplyClips(external, set);
                    ApplyFoley(external.itemProperties, set);
                }

                // Recording the revision here skips further sweeps until another decode or
                // AddExternal changes it.
                _sweptRevision = _decodedRevision;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[CyviMexs] Weapon sound sweep over spawned instances failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// Only shotguns that carry CyviMexItem are changed.
        /// </summary>
        internal static void ApplyToInstance(ShotgunItem shotgun)
        {
            // Shotguns without a CyviMexItem, such as the vanilla shotgun, return untouched.
            try
            {
                if (shotgun == null) return;
                CyviMexItem baseline = shotgun.GetComponent<CyviMexItem>();
                if (baseline == null) return;
                WeaponSoundSet set = SetFor(baseline.ConfigId);
                if (set == null || !set.HasAnyClip) return;
                ApplyClips(shotgun, set);
                ApplyFoley(shotgun.itemProperties, set);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[CyviMexs] Weapon sound instance apply failed safely: " + ex.Message);
            }
        }

        internal static void ApplyToInstance(CyviMexBase weapon)
        {
            try
            {
                if (weapon == null) return;
                // The bus is applied even when the weapon declares no clips.
                ApplyFoleyBus(weapon.GetComponent<AudioSource>());

                // Unknown ids and sets with nothing decoded stop here after the bus has already
                // been copied.
                WeaponSoundSet set = SetFor(weapon.ConfigId);
                if (set == null || !set.HasAnyClip) return;
                ApplyClips(weapon, set);
                ApplyFoley(weapon.itemProperties, set);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[CyviMexs] Native weapon sound instance apply failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces a shotgun's fire, dry-fire and reload clips with the
        /// decoded ones; undecoded slots are left as they are.
        /// </summary>
        private static void ApplyClips(ShotgunItem shotgun, WeaponSoundSet set)
        {
            // ShotgunItem exposes no mechanical, follow-through, staged, spin or eject slots, so
            // those clips reach only CyviMexBase weapons; the reload start clip goes into
            // gunReloadSFX.
            if (shotgun == null || set == null) return;
            if (set.FireClips != null && set.FireClips.Length > 0)
                shotgun.gunShootSFX = set.FireClips;
            if (set.NoAmmoClip != null) shotgun.noAmmoSFX = set.NoAmmoClip;
            if (set.ReloadStartClip != null) shotgun.gunReloadSFX = set.ReloadStartClip;
            if (set.ReloadFinishClip != null) shotgun.gunReloadFinishSFX = set.ReloadFinishClip;
        }

        /// <summary>
        /// Replaces a native weapon's fire and reload clips with the decoded
        /// ones and turns off authored gain for the replaced groups.
        /// </summary>
        private static void ApplyClips(CyviMexBase weapon, WeaponSoundSet set)
        {
            // Each authored-gain flag is turned off only together with the replacement of its
            // group, so groups that are not replaced keep their gain.
            if (weapon == null || set == null) return;
            if (set.FireClips != null && set.FireClips.Length > 0)
            {
                weapon.FireClips = set.FireClips;
                weapon.ApplyAuthoredGainToFireClips = false;
            }
            if (set.FireMechanicalClips != null)
            {
                weapon.FireMechanicalClips = set.FireMechanicalClips;
                // Delays are copied with the clips so slot i of each array still pairs up.
                weapon.FireMechanicalClipDelaySeconds = set.FireMechanicalDelaySeconds;
                weapon.ApplyAuthoredGainToFireMechanicalClips = false;
            }
            if (set.FireFollowThroughClip != null)
            {
                weapon.FireFollowThroughClip = set.FireFollowThroughClip;
                weapon.FireFollowThroughDelaySeconds = set.FireFollowThroughDelaySeconds;
            }
            if (set.NoAmmoClip != null) weapon.DryFireClip = set.NoAmmoClip;
            if (set.ReloadStartClip != null) weapon.ReloadStartClip = set.ReloadStartClip;
            if (set.ReloadFinishClip != null) weapon.ReloadFinishClip = set.ReloadFinishClip;
            if (set.ReloadSpinClip != null) weapon.ReloadSpinClip = set.ReloadSpinClip;
            if (set.ReloadEjectClip != null) weapon.ReloadEjectClip = set.ReloadEjectClip;
            // Any decoded reload clip turns off authored gain for the whole reload group.
            if (set.ReloadStartClip != null || set.ReloadFinishClip != null
                || set.ReloadStageLoopClip != null || set.ReloadSpinClip != null
                || set.ReloadEjectClip != null)
            {
                weapon.ApplyAuthoredGainToReloadClips = false;
            }

            // Staged reload clips are set only when a staged clip was decoded.
            if (set.ReloadStageLoopClip != null || set.ReloadSpinClip != null
                || set.ReloadEjectClip != null)
            {
                // Start and end may be null here. The heavy shotgun has no start file, so its
                // stage start is null, the loop is the slug-in clip and the end is racking. The
                // revolver gets barrel out, round in, barrel in.
                weapon.ReloadStageStartClip = set.ReloadStartClip;
                weapon.ReloadStageLoopClip = set.ReloadStageLoopClip;
                weapon.ReloadStageEndClip = set.ReloadFinishClip;
            }
        }

        /// <summary>
        /// Starts the background load on the plugin's persistent runner.
        /// No-op while a load is still running, and re-runnable after one
        /// settles only when new sets were added.
        /// </summary>
        private static void TryBeginLoad()
        {
            // Returns while a load runs, or after one has reached the end of Sets; e.g. once all
            // 12 built-in sets load the cursor is 12, and an AddExternal makes Count 13 so the
            // next call proceeds.
            if (_loadRunning || (_loadStarted && _nextSetToLoad >= Sets.Count))
            {
                return;
            }

            try
            {
                string directory = WeaponAssetLoader.AssetDirectory();
                // Pool files are attempted only by the first load; later loads decode just the
                // newly appended sets.
                bool loadPool = !_loadStarted;
                _loadStarted = true;
                _loadRunning = true;
                _loadSettled = false;
                // A blank directory makes LoadClip skip every built-in slot, but overrides from a
                // set's own AssetDirectory still load.
                if (loadPool && string.IsNullOrWhiteSpace(directory))
                {
                    Plugin.Log?.LogWarning(
                        "[CyviMexs] WeaponAssets directory is unavailable; built-in loose audio cannot load.");
                }
                // A null result from the runner means the coroutine did not start; the
                // _loadRunning check keeps a load that already cleared the flag from being
                // reported as failed.
                if (BetterArmory.ArmoryPersistentRunner.Run(LoadAllSounds(directory, loadPool)) == null && _loadRunning)
                {
                    SettleFailedLoad("Could not start the weapon sound load.");
                }
            }
            catch (Exception ex)
            {
                SettleFailedLoad("Weapon sound load could not start: " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the load settled with the cursor at the end. HasAnyClip then counts foley-family
        /// sets, and ResolvePocketClip hands out the silent clip for missing holster clips.
        /// </summary>
        private static void SettleFailedLoad(string reason)
        {
            _loadStarted = true;
            _loadRunning = false;
            _loadSettled = true;
            _nextSetToLoad = Sets.Count;
            Plugin.Log?.LogWarning(
                "[CyviMexs] " + reason + " Unloaded slots keep their current audio.");
        }

        /// <summary>
        /// Loads one file at a time: each LoadClip is yielded to completion before the next request
        /// starts.
        /// </summary>
        private static IEnumerator LoadAllSounds(string directory, bool loadPool)
        {
            if (loadPool)
            {
                for (int i = 0; i < FoleyFiles.Length; i++)
                {
                    int slot = i; // independent capture per loop iteration
                    yield return LoadClip(directory, FoleyFiles[slot], "Drop pool",
                        clip => FoleyClips[slot] = clip);
                }

                for (int i = 0; i < HolsterFiles.Length; i++)
                {
                    int slot = i; // independent capture per loop iteration
                    yield return LoadClip(directory, HolsterFiles[slot], "Holster pool",
                        clip => HolsterClips[slot] = clip);
                }
            }

            // Sets.Count is read on every pass, so sets appended while this load is running are
            // picked up by the same run.
            while (_nextSetToLoad < Sets.Count)
            {
                WeaponSoundSet set = Sets[_nextSetToLoad];
                // This directory is used only for the grab, pocket and drop override files below.
                string assetDirectory = set.AssetDirectory ?? directory;
                // Fire clips are published together once all have been tried.
                List<AudioClip> fireClips = new List<AudioClip>();
                // Failed fire files are dropped rather than kept as nulls, so FireClips can be
                // shorter than FireFiles; e.g. if one of the heavy shotgun's two files fails,
                // FireClips has one clip.
                foreach (string fileName in set.FireFiles)
                {
                    yield return LoadClip(directory, fileName, set.Label, clip =>
                    {
                        if (clip != null) fireClips.Add(clip);
                    });
                }

                // When nothing decodes, FireClips keeps its earlier value, which is null on a
                // first load.
                if (fireClips.Count > 0) set.FireClips = fireClips.ToArray();
                // With no mechanical files the array is empty, mechanicalDecoded stays 0 and
                // FireMechanicalClips stays null.
                AudioClip[] mechanical = new AudioClip[set.FireMechanicalFiles.Length];
                int mechanicalDecoded = 0;
                for (int m = 0; m < mechanical.Length; m++)
                {
                    int mechanicalSlot = m;
                    yield return LoadClip(directory, set.FireMechanicalFiles[mechanicalSlot], set.Label,
                        clip =>
                        {
                            mechanical[mechanicalSlot] = clip;
                            if (clip != null) mechanicalDecoded++;
                        });
                }
                // Mechanical clips keep their slots so they stay aligned by
                // index with their delays.
                if (mechanicalDecoded > 0) set.FireMechanicalClips = mechanical;
                // A null file name makes LoadClip return without calling assign, so undeclared
                // slots keep whatever value they already had.
                yield return LoadClip(directory, set.FireFollowThroughFile, set.Label,
                    clip => set.FireFollowThroughClip = clip);
                yield return LoadClip(directory, set.NoAmmoFile, set.Label,
                    clip => set.NoAmmoClip = clip);
                yield return LoadClip(directory, set.ReloadStartFile, set.Label,
                    clip => set.ReloadStartClip = clip);
                yield return LoadClip(directory, set.ReloadFinishFile, set.Label,
                    clip => set.ReloadFinishClip = clip);
                yield return LoadClip(directory, set.ReloadStageLoopFile, set.Label,
                    clip => set.ReloadStageLoopClip = clip);
                yield return LoadClip(directory, set.ReloadSpinFile, set.Label,
                    clip => set.ReloadSpinClip = clip);
                yield return LoadClip(directory, set.ReloadEjectFile, set.Label,
                    clip => set.ReloadEjectClip = clip);
                // Overrides are loaded only when declared; a blank FileName never calls assign, so
                // that event stays silent.
                if (set.GrabFoley.HasValue)
                {
                    yield return LoadClip(assetDirectory, set.GrabFoley.Value.FileName, set.Label,
                        clip => set.GrabClip = clip);
                }

                if (set.PocketFoley.HasValue)
                {
                    yield return LoadClip(assetDirectory, set.PocketFoley.Value.FileName, set.Label,
                        clip => set.PocketClip = clip);
                }

                if (set.DropFoley.HasValue)
                {
                    yield return LoadClip(assetDirectory, set.DropFoley.Value.FileName, set.Label,
                        clip => set.DropClip = clip);
                }

                // Logged before the cursor moves so DescribeAuthoredSlots reports this set's final
                // counts.
                Plugin.Log?.LogInfo(
                    $"[CyviMexs] {set.Label} audio: fire={(set.FireClips?.Length ?? 0)}, " +
                    $"fireMechanical={mechanicalDecoded}, " +
                    $"fireFollowThrough={(set.FireFollowThroughClip != null ? 1 : 0)}, " +
                    $"dryFire={(set.NoAmmoClip != null ? 1 : 0)}, reloadStart={(set.ReloadStartClip != null ? 1 : 0)}, " +
                    $"reloadFinish={(set.ReloadFinishClip != null ? 1 : 0)}, " +
                    $"reloadPerRound={(set.ReloadStageLoopClip != null ? 1 : 0)}, " +
                    $"reloadSpin={(set.ReloadSpinClip != null ? 1 : 0)}, " +
                    $"reloadEject={(set.ReloadEjectClip != null ? 1 : 0)}, " +
                    $"slots={DescribeAuthoredSlots(set.ConfigId)}. " +
                    "Unloaded fire/reload slots keep their existing clips; external Foley overrides stay silent until decoded.");
                _nextSetToLoad++;
            }

            // Settling first lets HasAnyClip, ResolvePocketClip and LogFoley use their settled
            // behaviour during the reapply; ammo pickup sounds are reapplied after the weapon
            // sounds.
            _loadRunning = false;
            _loadSettled = true;
            ApplyToRegisteredItems();
            AmmoPickupRegistry.ApplySoundsToRegisteredItems();
        }

        /// <summary>
        /// Describes declared and decoded playback slots rather than just
        /// file counts.
        /// </summary>
        internal static string DescribeAuthoredSlots(string configId)
        {
            // Returns null for an unknown id and, below, when the set declares no slot at all.
            WeaponSoundSet set = SetFor(configId);
            if (set == null)
            {
                return null;
            }

            int declared = 0;
            int decoded = 0;
            var slots = new List<string>();
            // Fire counts every declared file and every decoded clip, so two files with one
            // decoded reads as 1 of 2.
            if (set.FireFiles != null && set.FireFiles.Length > 0)
            {
                declared += set.FireFiles.Length;
                decoded += set.FireClips?.Length ?? 0;
                slots.Add($"fire x{set.FireFiles.Length}");
            }
            if (set.FireMechanicalFiles != null && set.FireMechanicalFiles.Length > 0)
            {
                declared += set.FireMechanicalFiles.Length;
                if (set.FireMechanicalClips != null)
                {
                    foreach (AudioClip clip in set.FireMechanicalClips)
                    {
                        decoded += clip != null ? 1 : 0;
                    }
                }
                slots.Add($"fireMechanical x{set.FireMechanicalFiles.Length}");
            }
            if (set.FireFollowThroughFile != null)
            {
                declared++;
                decoded += set.FireFollowThroughClip != null ? 1 : 0;
                slots.Add("fireFollowThrough");
            }
            if (set.NoAmmoFile != null)
            {
                declared++;
                decoded += set.NoAmmoClip != null ? 1 : 0;
                slots.Add("dryFire");
            }
            if (set.ReloadStartFile != null)
            {
                declared++;
                decoded += set.ReloadStartClip != null ? 1 : 0;
                slots.Add("reloadStart");
            }
            if (set.ReloadStageLoopFile != null)
            {
                declared++;
                decoded += set.ReloadStageLoopClip != null ? 1 : 0;
                slots.Add("reloadPerRound");
            }
            if (set.ReloadFinishFile != null)
            {
                declared++;
                decoded += set.ReloadFinishClip != null ? 1 : 0;
                slots.Add("reloadFinish");
            }
            if (set.ReloadSpinFile != null)
            {
                declared++;
                decoded += set.ReloadSpinClip != null ? 1 : 0;
                slots.Add("reloadSpin");
            }
            if (set.ReloadEjectFile != null)
            {
                declared++;
                decoded += set.ReloadEjectClip != null ? 1 : 0;
                slots.Add("reloadEject");
            }
            // The two pool files count only while at least one of grab, pocket or drop is
            // unclaimed by an override, since only then can the pool be heard.
            if (set.Foley.HasValue
                && (!set.GrabFoley.HasValue || !set.PocketFoley.HasValue
                    || !set.DropFoley.HasValue))
            {
                // Lists the unclaimed events, e.g. only GrabFoley declared gives "pocket/drop",
                // and Grab plus Drop gives "pocket".
                string unclaimed = !set.GrabFoley.HasValue && !set.PocketFoley.HasValue
                    && !set.DropFoley.HasValue
                    ? "grab/pocket/drop"
                    : !set.GrabFoley.HasValue && !set.PocketFoley.HasValue
                        ? "grab/pocket"
                        : !set.GrabFoley.HasValue && !set.DropFoley.HasValue
                            ? "grab/drop"
                            : !set.GrabFoley.HasValue ? "grab"
                            : !set.PocketFoley.HasValue && !set.DropFoley.HasValue
                                ? "pocket/drop"
                                : !set.PocketFoley.HasValue ? "pocket" : "drop";
                declared += 2;
                decoded += FoleyClip(set.Foley.Value) != null ? 1 : 0;
                decoded += HolsterClip(set.Foley.Value) != null ? 1 : 0;
                // The revolver reports loose=9 (fire x1, dryFire, reloadStart, reloadPerRound,
                // reloadFinish, reloadSpin, reloadEject, the foley pair with "grab/pocket/drop";
                // decoded n/9).
                slots.Add($"foley drop {FoleyFiles[(int)set.Foley.Value]}, holster {HolsterFiles[(int)set.Foley.Value]} ({unclaimed})");
            }
            DescribeFoleyOverride(slots, "grab", set.GrabFoley, set.GrabClip, ref declared, ref decoded);
            DescribeFoleyOverride(slots, "pocket", set.PocketFoley, set.PocketClip, ref declared, ref decoded);
            DescribeFoleyOverride(slots, "drop", set.DropFoley, set.DropClip, ref declared, ref decoded);
            return slots.Count == 0
                ? null
                : $"loose={declared} ({string.Join(", ", slots.ToArray())}; decoded {decoded}/{declared})";
        }

        /// <summary>
        /// Adds one description entry per declared override; a blank file name is listed as silent
        /// and adds nothing to either count.
        /// </summary>
        private static void DescribeFoleyOverride(
            List<string> slots,
            string eventName,
            FoleyOverride? value,
            AudioClip clip,
            ref int declared,
            ref int decoded)
        {
            if (!value.HasValue)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(value.Value.FileName))
            {
                slots.Add(eventName + " silent");
                return;
            }
            declared++;
            decoded += clip != null ? 1 : 0;
            slots.Add(eventName + " " + value.Value.FileName
                + " (silent until decoded)");
        }

        /// <summary>
        /// True when fire files are declared, whether or not any decoded.
        /// </summary>
        internal static bool DeclaresFireClips(string configId)
        {
            WeaponSoundSet set = SetFor(configId);
            return set != null && set.FireFiles != null && set.FireFiles.Length > 0;
        }

        /// <summary>
        /// Reports the declaration only; the clip may still be null.
        /// </summary>
        internal static bool DeclaresDryFireClip(string configId)
            => SetFor(configId)?.NoAmmoFile != null;

        /// <summary>
        /// Null for an unknown id or while the clip is undecoded.
        /// </summary>
        internal static AudioClip GetReloadStartClip(string configId)
            => SetFor(configId)?.ReloadStartClip;

        /// <summary>
        /// Indexes the pool directly; AddExternal's range check keeps external family values within
        /// the array.
        /// </summary>
        internal static AudioClip FoleyClip(FoleyFamily family) =>
            FoleyClips[(int)family];

        internal static AudioClip HolsterClip(FoleyFamily family) =>
            HolsterClips[(int)family];

        /// <summary>
        /// Mid-load this returns null so callers keep the item's current clip; once settled, a
        /// holster clip that never decoded becomes the silent clip.
        /// </summary>
        internal static AudioClip ResolvePocketClip(FoleyFamily family) =>
            HolsterClips[(int)family] != null
                ? HolsterClips[(int)family]
                : (_loadSettled ? SilentFoleyClip() : null);

        /// <summary>
        /// Lets other code start the same load early; it obeys the same running and cursor guards.
        /// </summary>
        internal static void TryBeginFoleyLoad() => TryBeginLoad();

        /// <summary>
        /// Warns at most once per missing path: ClipCache only caches
        /// successes, so a missing file is checked again on every load.
        /// </summary>
        private static void WarnMissingOnce(string label, string fileName, string path)
        {
            // HashSet.Add returns false for a path already present, so the warning is skipped.
            if (!MissingWarned.Add(path)) return;

            Plugin.Log?.LogWarning(
                $"[CyviMexs] {label} sound '{fileName}' is missing ({path}); that slot is not applied.");
        }

        /// <summary>
        /// Calls assign only when a clip is available. On any failure it logs and ends without
        /// calling it, so the slot keeps its earlier value. It never throws to the caller.
        /// </summary>
        private static IEnumerator LoadClip(string directory, string fileName, string label, Action<AudioClip> assign)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            {
                yield break;
            }

            string path;
            try
            {
                // GetFullPath normalizes the path so different spellings share one cache entry and
                // one missing-file warning; invalid characters throw and are logged.
                path = Path.GetFullPath(Path.Combine(directory, fileName));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"[CyviMexs] {label} sound '{fileName}' path is invalid; that slot is not applied: {ex.Message}");
                yield break;
            }

            // A cached clip that Unity has destroyed compares equal to null and falls through to a
            // fresh decode.
            if (ClipCache.TryGetValue(path, out AudioClip cached) && cached != null)
            {
                assign(cached);
                // The revision is bumped even on a cache hit, so the next apply sweeps instances
                // that lack this clip.
                _decodedRevision++;
                yield break;
            }

            if (!File.Exists(path))
            {
                WarnMissingOnce(label, fileName, path);
                yield break;
            }

            UnityWebRequest request = null;
            UnityWebRequestAsyncOperation operation = null;
            try
            {
                // The absolute path is turned into a file URI and decoded as Ogg Vorbis.
                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                operation = request.SendWebRequest();
            }
            catch (Exception ex)
            {
                request?.Dispose();
                Plugin.Log?.LogWarning(
                    $"[CyviMexs] {label} sound '{fileName}' request failed to start; that slot is not applied: {ex.Message}");
                yield break;
            }

            // Suspends this coroutine until the request completes.
            yield return operation;
            try
            {
                // yield break inside this try still runs the finally, so the request is disposed
                // on every path.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log?.LogWarning(
                        $"[CyviMexs] {label} sound '{fileName}' failed to load; that slot is not applied: {request.error}");
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Plugin.Log?.LogWarning(
                        $"[CyviMexs] {label} sound '{fileName}' decoded as null; that slot is not applied.");
                    yield break;
                }

                // Renamed from its file and hidden; HideAndDontSave keeps the clip out of scene
                // unloads so the cache entry stays valid.
                clip.name = "ZENRIRIX_" + Path.GetFileNameWithoutExtension(fileName);
                clip.hideFlags = HideFlags.HideAndDontSave;
                // The clip is cached and the revision bumped before assign, so a throwing callback
                // still leaves the decode reusable.
                ClipCache[path] = clip;
                _decodedRevision++;
                assign(clip);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"[CyviMexs] {label} sound '{fileName}' processing failed; that slot is not applied: {ex.Message}");
            }
            finally
            {
                // Disposes the request in every outcome after it has started.
                request?.Dispose();
            }
        }
    }
}
