/*
 * Drives third-person weapon animations for players through the interaction animation API. Each
 * weapon profile names a pack, an interaction and the animator bools and triggers it uses. The
 * player update postfix calls TickThirdPersonPlayer, which resolves the held weapon's profile and
 * registers its pack on first use. It then starts one replica interaction per player and keeps it
 * in Sessions until the weapon, holder or foreign body owner changes. Native weapon hooks and
 * Harmony postfixes find the live session through TryGetActiveSession and write gestures,
 * continuous bools, chainsaw pose parameters and rest-pose lowering on its handle. Per-player
 * state lives in static dictionaries that StopAll clears at end of game or disconnect, while
 * throwable handles belong to their caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Harmony picks up each patch method below through its own attribute; all state is static, so
    /// one set of dictionaries serves every player on this client.
    /// </summary>
    [HarmonyPatch]
    internal static class WeaponThirdPersonAnimation
    {
        /// <summary>
        /// Stays false until a mode report reaches the change check, and again after StopAll, so
        /// that report is logged even if the mode matches the default.
        /// </summary>
        private static bool LocalThirdPersonModeKnown;
        /// <summary>
        /// Last camera mode logged for the local player; while it is true, switching to a
        /// non-native item still gets the return to first person logged.
        /// </summary>
        private static bool LocalThirdPersonModeActive;
        // Chainsaw pull misses are routine per-equip noise: only the first one is logged.
        private static bool ChainsawPullMissLogged;

        /// <summary>
        /// Registers a profile supplied from outside this class, keyed by ConfigId with ordinal
        /// comparison. Null profiles and empty ids are ignored. External entries are searched after
        /// the built-in Profiles in ProfileFor, so an external id equal to a built-in one never
        /// resolves.
        /// </summary>
        internal static void AddExternalProfile(TpWeaponProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.ConfigId)) return;
            for (int i = 0; i < ExternalProfiles.Count; i++)
            {
                if (string.Equals(ExternalProfiles[i].ConfigId, profile.ConfigId, StringComparison.Ordinal))
                {
                    // Replacing in place keeps list order and keeps one entry per id; the old
                    // instance stops counting for IsExternalProfile, which compares references.
                    ExternalProfiles[i] = profile;
                    return;
                }
            }

            ExternalProfiles.Add(profile);
        }

        /// <summary>
        /// Reference check, not an id check: only instances currently in ExternalProfiles count.
        /// </summary>
        private static bool IsExternalProfile(TpWeaponProfile profile)
        {
            for (int i = 0; i < ExternalProfiles.Count; i++)
            {
                if (ReferenceEquals(ExternalProfiles[i], profile)) return true;
            }

            return false;
        }

        /// <summary>
        /// Id-only lookup for ShouldUseLocalThirdPerson, which receives a config id rather than a
        /// profile.
        /// </summary>
        private static bool IsExternalConfigId(string configId)
        {
            for (int i = 0; i < ExternalProfiles.Count; i++)
            {
                if (string.Equals(ExternalProfiles[i].ConfigId, configId, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// Null-tolerant read of the flag; a null profile gives false. No built-in profile here
        /// sets the flag.
        /// </summary>
        private static bool TracksLocalSelfViewClock(TpWeaponProfile profile)
        {
            return profile != null && profile.TracksLocalSelfViewClock;
        }
        /// <summary>
        /// Unscaled seconds between start attempts for one player, so a failing registration or
        /// TryStartInteraction is retried at most twice a second rather than every frame.
        /// </summary>
        private const float StartRetrySeconds = 0.5f;

        /// <summary>
        /// With ReloadRoundsTriggerPrefix set and no ReloadEmptyTrigger, every reload, empty or
        /// not, fires the prefix plus a round count of 1 to 4.
        /// </summary>
        private static readonly TpWeaponProfile HeavyShotgunProfile = new TpWeaponProfile
        {
            ConfigId = "heavy_shotgun",
            PackId = "y4ngz.upgrades.heavyshotgun.thirdperson",
            InteractionId = "y4ngz.heavy_shotgun.thirdperson",
            ManifestFileName = "y4ngz-interactions-heavyshotgun-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ Heavy Shotgun Remote Third Person",
            ActiveBool = "Y4NGZ_HeavyShotgunTP_Active",
            LoweredBool = "Y4NGZ_HeavyShotgunTP_Lowered",
            FireTrigger = "Y4NGZ_HeavyShotgunTP_Fire",
            ReloadTrigger = "Y4NGZ_HeavyShotgunTP_Reload",
            ReloadRoundsTriggerPrefix = "Y4NGZ_HeavyShotgunTP_Reload"
        };
        /// <summary>
        /// Plain reload: no empty variant and no round prefix, so every reload fires ReloadTrigger.
        /// </summary>
        private static readonly TpWeaponProfile RevolverProfile = new TpWeaponProfile
        {
            ConfigId = "revolver",
            PackId = "y4ngz.upgrades.revolver.thirdperson",
            InteractionId = "y4ngz.revolver.thirdperson",
            ManifestFileName = "y4ngz-interactions-revolver-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ Revolver Remote Third Person",
            ActiveBool = "Y4NGZ_RevolverTP_Active",
            LoweredBool = "Y4NGZ_RevolverTP_Lowered",
            FireTrigger = "Y4NGZ_RevolverTP_Fire",
            ReloadTrigger = "Y4NGZ_RevolverTP_Reload"
        };
        /// <summary>
        /// Its ContinuousFiringBool puts it on the continuous path: firing and reload come from
        /// replicated state through ApplyContinuousState, and the shotgun reload RPC postfix skips
        /// it.
        /// </summary>
        private static readonly TpWeaponProfile FlamethrowerProfile = new TpWeaponProfile
        {
            ConfigId = "flame_thrower",
            PackId = "y4ngz.upgrades.flamethrower.thirdperson",
            InteractionId = "y4ngz.flamethrower.thirdperson",
            ManifestFileName = "y4ngz-interactions-flamethrower-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ Flamethrower Remote Third Person",
            ActiveBool = "Y4NGZ_FlamethrowerTP_Active",
            LoweredBool = "Y4NGZ_FlamethrowerTP_Lowered",
            // No FireTrigger: the stream is carried by the continuous firing bool.
            ReloadTrigger = "Y4NGZ_FlamethrowerTP_Reload",
            ContinuousFiringBool = "Y4NGZ_FlamethrowerTP_Firing"
        };
        /// <summary>
        /// No ReloadTrigger: empty reloads use ReloadEmptyTrigger and all others the numbered
        /// prefix, so the plain trigger field stays null.
        /// </summary>
        private static readonly TpWeaponProfile Kar98KProfile = new TpWeaponProfile
        {
            ConfigId = "kar98k",
            PackId = "y4ngz.upgrades.kar98k.thirdperson",
            InteractionId = "y4ngz.kar98k.thirdperson",
            ManifestFileName = "y4ngz-upgrades-kar98k-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ Kar98K Remote Third Person",
            ActiveBool = "Y4NGZ_Kar98KTP_Active",
            LoweredBool = "Y4NGZ_Kar98KTP_Lowered",
            FireTrigger = "Y4NGZ_Kar98KTP_Fire",
            ReloadEmptyTrigger = "Y4NGZ_Kar98KTP_ReloadEmpty",
            ReloadRoundsTriggerPrefix = "Y4NGZ_Kar98KTP_Reload"
        };

        /// <summary>
        /// Empty and partial reloads pick different triggers; there is no round prefix.
        /// </summary>
        private static readonly TpWeaponProfile X18Profile = new TpWeaponProfile
        {
            ConfigId = "x18",
            PackId = "y4ngz.upgrades.x18.thirdperson",
            InteractionId = "y4ngz.x18.thirdperson",
            ManifestFileName = "y4ngz-upgrades-x18-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ X18 Remote Third Person",
            ActiveBool = "Y4NGZ_X18TP_Active",
            LoweredBool = "Y4NGZ_X18TP_Lowered",
            FireTrigger = "Y4NGZ_X18TP_Fire",
            ReloadTrigger = "Y4NGZ_X18TP_Reload",
            ReloadEmptyTrigger = "Y4NGZ_X18TP_ReloadEmpty"
        };

        /// <summary>
        /// The only built-in profile with fire pacing: a shot inside 0.35 s of the last gesture
        /// marks activity but fires no new trigger.
        /// </summary>
        private static readonly TpWeaponProfile MX16A4Profile = new TpWeaponProfile
        {
            ConfigId = "mx16a4",
            PackId = "y4ngz.upgrades.mx16a4.thirdperson",
            InteractionId = "y4ngz.mx16a4.thirdperson",
            ManifestFileName = "y4ngz-upgrades-mx16a4-thirdperson.manifest.json",
            PackDisplayName = "Y4NGZ MX16A4 Remote Third Person",
            ActiveBool = "Y4NGZ_MX16A4TP_Active",
            LoweredBool = "Y4NGZ_MX16A4TP_Lowered",
            FireTrigger = "Y4NGZ_MX16A4TP_Fire",
            FireTriggerMinInterval = 0.35f,
            ReloadTrigger = "Y4NGZ_MX16A4TP_Reload",
            ReloadEmptyTrigger = "Y4NGZ_MX16A4TP_ReloadEmpty"
        };

        /// <summary>
        /// Reloads fire the same trigger whether or not the launcher was empty.
        /// </summary>
        private static readonly TpWeaponProfile Rpg7Profile = new TpWeaponProfile
        {
            ConfigId = "rpg7",
            PackId = "y4ngz.upgrades.rpg7.thirdperson",
            InteractionId = "y4ngz.rpg7.thirdperson",
            ManifestFileName = "ba-rpg7-tp.manifest.json",
            PackDisplayName = "Y4NGZ RPG-7 Remote Third Person",
            ActiveBool = "Y4NGZ_RPG7TP_Active",
            LoweredBool = "Y4NGZ_RPG7TP_Lowered",
            FireTrigger = "Y4NGZ_RPG7TP_Fire",
            ReloadTrigger = "Y4NGZ_RPG7TP_ReloadEmpty",
            ReloadEmptyTrigger = "Y4NGZ_RPG7TP_ReloadEmpty"
        };

        /// <summary>
        /// Revving rides the continuous bool and the pull is its reload trigger; it has no fire
        /// gesture. Its sessions also receive lift and contact parameters from TickChainsawPose,
        /// and its reload misses are logged once through LogReloadTriggerMiss.
        /// </summary>
        private static readonly TpWeaponProfile ChainsawProfile = new TpWeaponProfile
        {
            ConfigId = "chainsaw",
            PackId = "y4ngz.upgrades.chainsaw.tp",
            InteractionId = "y4ngz.chainsaw.thirdperson",
            ManifestFileName = "ba-chainsaw-tp.manifest.json",
            PackDisplayName = "Y4NGZ Chainsaw Remote Third Person",
            ActiveBool = "Y4NGZ_ChainsawTP_Active",
            LoweredBool = "Y4NGZ_ChainsawTP_Lowered",
            ContinuousFiringBool = "Y4NGZ_ChainsawTP_Revving",
            FireTrigger = string.Empty,
            ReloadTrigger = "Y4NGZ_ChainsawTP_Pull",
            ReloadEmptyTrigger = string.Empty
        };

        // Melee line: one gesture per swing or spray. No ReloadTrigger — melee weapons have no reload.
        private static readonly TpWeaponProfile FireAxeProfile = new TpWeaponProfile
        {
            ConfigId = "fireaxe",
            PackId = "y4ngz.upgrades.fireaxe.tp",
            InteractionId = "y4ngz.fireaxe.thirdperson",
            ManifestFileName = "ba-fireaxe-tp.manifest.json",
            PackDisplayName = "Y4NGZ Fire Axe Remote Third Person",
            ActiveBool = "Y4NGZ_FireAxeTP_Active",
            LoweredBool = "Y4NGZ_FireAxeTP_Lowered",
            FireTrigger = "Y4NGZ_FireAxeTP_Swing",
            ReloadTrigger = string.Empty,
            ReloadEmptyTrigger = string.Empty,
            ContinuousFiringBool = string.Empty,
        };

        /// <summary>
        /// No LoweredBool, so UpdateRestPose returns at once and the crowbar stays raised for the
        /// whole session.
        /// </summary>
        private static readonly TpWeaponProfile CrowbarProfile = new TpWeaponProfile
        {
            ConfigId = "crowbar",
            PackId = "y4ngz.upgrades.crowbar.tp",
            InteractionId = "y4ngz.crowbar.thirdperson",
            ManifestFileName = "ba-crowbar-tp.manifest.json",
            PackDisplayName = "Y4NGZ Crowbar Remote Third Person",
            ActiveBool = "Y4NGZ_CrowbarTP_Active",
            FireTrigger = "Y4NGZ_CrowbarTP_Swing",
            ReloadTrigger = string.Empty,
            ReloadEmptyTrigger = string.Empty,
            ContinuousFiringBool = string.Empty,
        };

        /// <summary>
        /// No triggers and no LoweredBool: the session only holds the active pose, and swings reach
        /// it through PlayMeleeSwing with a trigger name chosen by the caller.
        /// </summary>
        private static readonly TpWeaponProfile MacheteProfile = new TpWeaponProfile
        {
            ConfigId = "machete",
            PackId = "y4ngz.upgrades.machete.tp",
            InteractionId = "y4ngz.machete.thirdperson",
            ManifestFileName = "ba-machete-tp.manifest.json",
            PackDisplayName = "Y4NGZ Machete Remote Third Person",
            ActiveBool = "Y4NGZ_MacheteTP_Active",
            FireTrigger = string.Empty,
            ReloadTrigger = string.Empty,
            ReloadEmptyTrigger = string.Empty,
            ContinuousFiringBool = string.Empty,
        };

        /// <summary>
        /// Spraying is carried by the continuous bool, in the same way as the flamethrower stream.
        /// </summary>
        private static readonly TpWeaponProfile ExtinguisherProfile = new TpWeaponProfile
        {
            ConfigId = "extinguisher",
            PackId = "y4ngz.upgrades.extinguisher.tp",
            InteractionId = "y4ngz.extinguisher.thirdperson",
            ManifestFileName = "ba-extinguisher-tp.manifest.json",
            PackDisplayName = "Y4NGZ Extinguisher Remote Third Person",
            ActiveBool = "Y4NGZ_ExtinguisherTP_Active",
            LoweredBool = "Y4NGZ_ExtinguisherTP_Lowered",
            FireTrigger = string.Empty,
            ReloadTrigger = string.Empty,
            ReloadEmptyTrigger = string.Empty,
            ContinuousFiringBool = "Y4NGZ_ExtinguisherTP_Spraying",
        };

        /// <summary>
        /// Built-in profiles that ProfileFor searches in this order and PreloadPacks preloads
        /// first; throwables are kept apart so held-item resolution never matches them.
        /// </summary>
        private static readonly TpWeaponProfile[] Profiles =
        {
            HeavyShotgunProfile,
            RevolverProfile,
            FlamethrowerProfile,
            Kar98KProfile,
            X18Profile,
            MX16A4Profile,
            Rpg7Profile,
            ChainsawProfile,
            FireAxeProfile,
            CrowbarProfile,
            MacheteProfile,
            ExtinguisherProfile
        };

        /// <summary>
        /// Static description of one pack plus mutable per-profile flags. The flags live on the
        /// shared instance, so each once-only log fires once per profile across all players, not
        /// once per session.
        /// </summary>
        internal sealed class TpWeaponProfile
        {
            /// <summary>
            /// Matched ordinally against the weapon's ConfigId, and also used as the landmark
            /// catalog key for the visual carrier.
            /// </summary>
            public string ConfigId;
            /// <summary>
            /// Pack and interaction ids sent with registration, preload and start requests.
            /// </summary>
            public string PackId;
            public string InteractionId;
            /// <summary>
            /// File name only; EnsurePackRegistered joins it to AssetRoot or the host assembly
            /// directory.
            /// </summary>
            public string ManifestFileName;
            public string PackDisplayName;
            /// <summary>
            /// Set true when a session or throwable starts, and false before a mid-clip handover or
            /// a throwable stop.
            /// </summary>
            public string ActiveBool;
            /// <summary>
            /// Empty means no fire gesture: BeginAction still marks activity but returns false.
            /// </summary>
            public string FireTrigger = string.Empty;
            /// <summary>
            /// Plain reload trigger; left null on profiles that use only the empty or numbered
            /// variants.
            /// </summary>
            public string ReloadTrigger;
            /// <summary>
            /// Preferred over the other reload triggers when the reload started from an empty
            /// weapon.
            /// </summary>
            public string ReloadEmptyTrigger = string.Empty;
            /// <summary>
            /// When set, reloads that are not handled by ReloadEmptyTrigger fire this prefix
            /// followed by the round count clamped to 1..4.
            /// </summary>
            public string ReloadRoundsTriggerPrefix = string.Empty;
            // Minimum spacing between fire gestures; zero disables pacing.
            public float FireTriggerMinInterval;
            /// <summary>
            /// Non-empty makes HasContinuousState true: firing and reload edges then come through
            /// ApplyContinuousState, and replayed state is kept for the player.
            /// </summary>
            public string ContinuousFiringBool = string.Empty;
            /// <summary>
            /// Empty disables the rest pose: UpdateRestPose returns before any idle check.
            /// </summary>
            public string LoweredBool = string.Empty;
            /// <summary>
            /// Trigger names already reported as rejected; an accepted fire removes the name, so a
            /// later rejection is logged again.
            /// </summary>
            public readonly HashSet<string> RejectedTriggersLogged =
                new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Cached after a successful or already-registered result, so the manifest is read only
            /// once.
            /// </summary>
            public bool PackRegistered;
            /// <summary>
            /// Set when the manifest file is absent; registration is never tried again for this
            /// profile.
            /// </summary>
            public bool ManifestMissingPermanent;
            public bool MissingManifestLogged;
            // Null means the host assembly's directory.
            public string AssetRoot;
            public bool TracksLocalSelfViewClock;
            /// <summary>
            /// Log-once flags for registration and preload; both reset on success.
            /// </summary>
            public bool RegistrationFailureLogged;
            public bool PreloadFailureLogged;
            // Rest-pose bool missing from the pack: log once per game, keep raised.
            public bool RestPoseMissingLogged;
            /// <summary>
            /// Only the first successful rest lowering per profile is logged.
            /// </summary>
            public bool RestPoseAcceptedLogged;
            /// <summary>
            /// True while the last reload trigger was rejected; it suppresses repeat rejection logs
            /// until one is accepted.
            /// </summary>
            public bool ReloadRejectedLogged;
        }

        /// <summary>
        /// Profiles added through AddExternalProfile, searched after the built-ins and preloaded
        /// last.
        /// </summary>
        private static readonly List<TpWeaponProfile> ExternalProfiles = new List<TpWeaponProfile>();

        // Standalone throwables: one profile per throwable, driven by TryStartThrowable.
        private static readonly TpWeaponProfile[] ThrowableProfiles =
        {
            new TpWeaponProfile
            {
                // Throwable ids are matched by ThrowableProfileFor against the id that callers
                // pass to TryStartThrowable, FireThrowableRelease and StopThrowable.
                ConfigId = "grenade",
                PackId = "y4ngz.upgrades.grenade.tp",
                InteractionId = "y4ngz.grenade.thirdperson",
                ManifestFileName = "ba-grenade-tp.manifest.json",
                PackDisplayName = "Y4NGZ Grenade Remote Third Person",
                ActiveBool = "Y4NGZ_GrenadeTP_Active",
                FireTrigger = "Y4NGZ_GrenadeTP_Throw",
                ReloadTrigger = string.Empty,
                ReloadEmptyTrigger = string.Empty,
                ContinuousFiringBool = string.Empty,
            },
            new TpWeaponProfile
            {
                ConfigId = "molotov",
                PackId = "y4ngz.upgrades.molotov.tp",
                InteractionId = "y4ngz.molotov.thirdperson",
                ManifestFileName = "ba-molotov-tp.manifest.json",
                PackDisplayName = "Y4NGZ Molotov Remote Third Person",
                ActiveBool = "Y4NGZ_MolotovTP_Active",
                FireTrigger = "Y4NGZ_MolotovTP_Throw",
                ReloadTrigger = string.Empty,
                ReloadEmptyTrigger = string.Empty,
                ContinuousFiringBool = string.Empty,
            },
        };

        /// <summary>
        /// One live replica interaction for a player who holds a profiled weapon. It is kept in
        /// Sessions and dropped when its handle goes inactive or the weapon, holder or profile
        /// changes. The local player gets one too whenever ShouldPresentPlayer accepts them.
        /// </summary>
        private sealed class RemoteSession
        {
            public PlayerControllerB Player;
            /// <summary>
            /// The held CyviMexItem or CyviMexBase component, compared by reference to detect a
            /// weapon switch.
            /// </summary>
            public Component Weapon;
            public TpWeaponProfile Profile;
            /// <summary>
            /// Handle of the started interaction; every bool, float and trigger write goes through
            /// it.
            /// </summary>
            public InteractionAnimationHandle Handle;
            /// <summary>
            /// Carries the held item's visual with the body; every path that drops the session
            /// releases it.
            /// </summary>
            public WeaponThirdPersonVisualCarrier VisualCarrier;
            /// <summary>
            /// Last continuous bool written, so ApplyContinuousState writes only on edges.
            /// </summary>
            public bool ContinuousFiring;
            /// <summary>
            /// Set by native reload start and by replicated state. It keeps the rest pose raised,
            /// and it makes ApplyContinuousState fire the reload trigger only on a false-to-true
            /// edge.
            /// </summary>
            public bool Reloading;
            public bool ArmsTriggerRejectionLogged;
            // FireTriggerMinInterval pacing; 0 on sessions of triggerless profiles.
            public float NextFireTriggerAt;
            /// <summary>
            /// Tracks idle time and whether LoweredBool is currently set.
            /// </summary>
            public ThirdPersonRestPose RestPose;
            /// <summary>
            /// Last lift float written, so WriteChainsawPoseParameters can skip small changes.
            /// </summary>
            public float ChainsawLiftParameter;
            // Last Y4NGZ_ChainsawTP_Contact bool written to the pack animator.
            public bool ChainsawContactParameter;
        }

        /// <summary>
        /// At most one live session per player.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, RemoteSession> Sessions = new Dictionary<PlayerControllerB, RemoteSession>();
        /// <summary>
        /// Unscaled time before which no new start is attempted for a player.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, float> NextStartAttempt = new Dictionary<PlayerControllerB, float>();
        /// <summary>
        /// Last continuous firing and reload report per player, kept so that a session starting
        /// later for the same weapon can replay it.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, ReplicatedContinuousState> ContinuousStates = new Dictionary<PlayerControllerB, ReplicatedContinuousState>();
        /// <summary>
        /// Chainsaw lift and cut-contact state per player, fed by the native simulation reports and
        /// advanced from TickChainsawPose.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, ChainsawPoseState> ChainsawPoses = new Dictionary<PlayerControllerB, ChainsawPoseState>();
        /// <summary>
        /// Players whose session was stopped because another system owns their body;
        /// ForeignOwnerAllowsStart decides when a start may be tried again.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, ForeignYield> ForeignYields = new Dictionary<PlayerControllerB, ForeignYield>();
        /// <summary>
        /// A single clock for the local player's own view, so only one weapon is tracked at a time.
        /// </summary>
        private static readonly LocalSelfViewClock SelfViewClock = new LocalSelfViewClock();

        /// <summary>
        /// Extra fire-pacing delay after a gesture that raised a lowered weapon. Example: an MX16A4
        /// fired while lowered at time t accepts its next gesture at t + 0.35 + 0.45 = t + 0.8 s.
        /// </summary>
        private const float HoldToRestBlendSeconds = 0.45f;

        /// <summary>
        /// Snapshot of a continuous weapon's state; it is replayed only while Weapon still matches
        /// the new session's weapon.
        /// </summary>
        private sealed class ReplicatedContinuousState
        {
            public Component Weapon;
            public bool Firing;
            public bool Reloading;
        }

        /// <summary>
        /// Per-player chainsaw pose: LiftTarget comes from reports, LiftCurrent eases toward it
        /// once per frame, and the contact fields shape a pitch impulse after each cut.
        /// </summary>
        private sealed class ChainsawPoseState
        {
            public Component Weapon;
            /// <summary>
            /// Target and current lift are fractions from 0 to 1 of a 45-degree range.
            /// </summary>
            public float LiftTarget;
            public float LiftCurrent;
            /// <summary>
            /// -1 means no contact is pending; ReleaseChainsawContact restores it.
            /// </summary>
            public float ContactAt = -1f;
            public float ContactInterval;
            public float ContactScale;
            public float ContactEnvelope;
            public bool ContactHeld;
            /// <summary>
            /// Frame on which StepChainsawPose last ran, so repeat ticks within one frame do not
            /// advance the easing twice.
            /// </summary>
            public int SteppedFrame = -1;

            /// <summary>
            /// Clears all pose state and binds it to a new weapon.
            /// </summary>
            public void Reset(Component weapon)
            {
                Weapon = weapon;
                LiftTarget = 0f;
                LiftCurrent = 0f;
                ContactAt = -1f;
                ContactInterval = 0f;
                ContactScale = 0f;
                ContactEnvelope = 0f;
                ContactHeld = false;
                SteppedFrame = -1;
            }
        }

        // Chainsaw wall-pivot landing snap, degrees.
        private const float ChainsawLiftSnapDegrees = 0.01f;
        /// <summary>
        /// Lift writes are skipped while the change is at most this step, which is 1/64. Example:
        /// with 0.50 last written, 0.51 is skipped and 0.52 is written, while reaching exactly 0 or
        /// 1 is always written.
        /// </summary>
        private const float ChainsawLiftParameterStep = 0.015625f;

        /// <summary>
        /// Reason holds the foreign owner's id. ClearSince is the unscaled time the owner was first
        /// seen gone, or -1 while the owner is present or the clock has not started.
        /// </summary>
        private sealed class ForeignYield
        {
            public string Reason;
            public float ClearSince = -1f;
        }

        // Activity clock for the local player's own view of a tracked weapon, reset on every
        // local equip.
        private sealed class LocalSelfViewClock
        {
            /// <summary>
            /// The weapon this clock belongs to; null when the local player holds no tracked
            /// weapon.
            /// </summary>
            public GrabbableObject Weapon;
            public float EquippedAt;
            /// <summary>
            /// Activity time before the latest one, so readers can measure the gap between the last
            /// two events.
            /// </summary>
            public float PreviousActivity;
            public float LastActivity;
            /// <summary>
            /// Time of the last shot, or negative infinity if there has been no shot since equip.
            /// </summary>
            public float LastFire;
        }

        /// <summary>
        /// Fire hook from the native weapon simulation. A shot on a tracked weapon while the local
        /// player is not presented in third person advances the self-view clock. When the player is
        /// presented, the profile's fire trigger is sent, subject to FireTriggerMinInterval pacing.
        /// Exceptions are logged and swallowed, so a failed gesture does not propagate into the
        /// firing code.
        /// </summary>
        internal static void OnNativeWeaponFired(CyviMexBase weapon, PlayerControllerB player)
        {
            try
            {
                var profile = ProfileFor(weapon);
                if (TracksLocalSelfViewClock(profile) && IsLocalPlayer(player) && !ShouldPresentPlayer(player, profile))
                {
                    MarkLocalSelfViewShot(weapon);
                }

                // Only presented players continue: remote players, or the local player in debug
                // third person with a native profile.
                if (!IsNativeThirdPersonProfile(profile) || !ShouldPresentPlayer(player, profile)) return;
                if (TryGetActiveSession(player, weapon, out var session))
                {
                    float now = Time.time;
                    // Inside the pacing window the shot only refreshes activity, so the weapon
                    // stays raised without restarting the fire clip.
                    if (profile.FireTriggerMinInterval > 0f && now < session.NextFireTriggerAt)
                    {
                        // Gesture pacing: the dropped trigger still counts as activity.
                        MarkActivity(session);
                    }
                    else
                    {
                        // Read before BeginAction, because BeginAction marks activity and can
                        // raise the weapon.
                        bool wasLowered = session.RestPose.Lowered;
                        BeginAction(session, profile.FireTrigger);
                        if (profile.FireTriggerMinInterval > 0f)
                        {
                            // A lowered weapon gets extra time to blend back up before the next gesture.
                            session.NextFireTriggerAt = now + profile.FireTriggerMinInterval
                                + (wasLowered ? HoldToRestBlendSeconds : 0f);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native fire gesture failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Sends a swing trigger chosen by the caller instead of the profile's FireTrigger, with
        /// the same presentation and session checks as firing.
        /// </summary>
        internal static void PlayMeleeSwing(CyviMexBase weapon, PlayerControllerB holder, string trigger)
        {
            try
            {
                var profile = ProfileFor(weapon);
                if (!IsNativeThirdPersonProfile(profile) || !ShouldPresentPlayer(holder, profile)) return;
                if (TryGetActiveSession(holder, weapon, out var session))
                {
                    BeginAction(session, trigger);
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native melee swing gesture failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Picks a reload trigger and fires it on the player's session. It returns the playback
        /// speed applied to the interaction, or 1 when none was applied or anything failed. An
        /// empty reload uses ReloadEmptyTrigger when present; otherwise a ReloadRoundsTriggerPrefix
        /// gives the prefix plus the clamped round count; otherwise ReloadTrigger is used.
        /// </summary>
        internal static float OnNativeReloadStarted(CyviMexBase weapon, PlayerControllerB player, bool wasEmpty, int roundsDrawn, float playbackSpeed = 1f)
        {
            try
            {
                var profile = ProfileFor(weapon);
                if (!IsNativeThirdPersonProfile(profile) || !ShouldPresentPlayer(player, profile)) return 1f;
                string trigger;
                if (wasEmpty && !string.IsNullOrWhiteSpace(profile.ReloadEmptyTrigger))
                {
                    trigger = profile.ReloadEmptyTrigger;
                }
                else if (!string.IsNullOrWhiteSpace(profile.ReloadRoundsTriggerPrefix))
                {
                    // Example: roundsDrawn 6 gives the prefix plus "4", and roundsDrawn 0 gives
                    // the prefix plus "1".
                    trigger = profile.ReloadRoundsTriggerPrefix + Mathf.Clamp(roundsDrawn, 1, 4);
                }
                else
                {
                    trigger = profile.ReloadTrigger;
                }

                // Profiles with no reload trigger at all, such as the melee ones, produce no miss
                // or rejection logs.
                bool missReportable = !string.IsNullOrWhiteSpace(trigger);
                if (!TryGetActiveSession(player, weapon, out var session))
                {
                    if (missReportable)
                    {
                        LogReloadTriggerMiss(profile,
                            $"[CyviMexs.TP] {profile.ConfigId} reload trigger '{trigger}' not sent " +
                            $"for player {player.playerClientId}: no active third-person session.");
                    }
                    return 1f;
                }
                // Session-level reload flag, cleared by OnNativeReloadEnded.
                session.Reloading = true;
                // Reloading was already set and stays true even if this trigger is rejected, so
                // UpdateRestPose keeps the weapon raised for the whole reload.
                bool accepted = BeginAction(session, trigger);
                if (missReportable)
                {
                    // Report a rejection once, until a reload is accepted again.
                    if (accepted || !profile.ReloadRejectedLogged)
                    {
                        // Example: the first rejection logs and sets the flag, later rejections
                        // stay silent, and the next acceptance logs and clears it.
                        profile.ReloadRejectedLogged = !accepted;
                        BetterArmory.Plugin.Log?.LogMessage(
                            $"[CyviMexs.TP] {profile.ConfigId} reload trigger '{trigger}' " +
                            $"{(accepted ? "accepted" : "rejected")} by the third-person controller for " +
                            $"player {player.playerClientId} ({(IsLocalPlayer(player) ? "local" : "remote")})" +
                            $"{(accepted ? "." : "; further rejections are not logged until one is accepted.")}");
                    }
                }

                // Speed 1 needs no change. For any other speed the caller gets the requested value
                // back only if TrySet reports success, and otherwise receives 1.
                if (playbackSpeed != 1f && InteractionPlaybackSpeed.TrySet(session.Handle, playbackSpeed))
                {
                    return playbackSpeed;
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native reload gesture failed safely: {exception.Message}");
            }
            return 1f;
        }

        /// <summary>
        /// Misses for other profiles are logged every time; for the chainsaw only the first miss is
        /// logged, at debug level, because the static flag is never cleared here.
        /// </summary>
        private static void LogReloadTriggerMiss(TpWeaponProfile profile, string message)
        {
            if (!ReferenceEquals(profile, ChainsawProfile))
            {
                BetterArmory.Plugin.Log?.LogMessage(message);
                return;
            }

            if (ChainsawPullMissLogged) return;
            ChainsawPullMissLogged = true;
            BetterArmory.Plugin.Log?.LogDebug(message + " Further chainsaw pull misses are not logged.");
        }

        /// <summary>
        /// Clears Reloading on every session that holds this weapon, counts the end as activity,
        /// and restores playback speed 1 when the speed API is available.
        /// </summary>
        internal static void OnNativeReloadEnded(CyviMexBase weapon)
        {
            if (weapon == null) return;
            try
            {
                foreach (var kvp in Sessions)
                {
                    var session = kvp.Value;
                    if (session == null || !ReferenceEquals(session.Weapon, weapon)) continue;
                    session.Reloading = false;
                    MarkActivity(session);
                    if (InteractionPlaybackSpeed.Available)
                    {
                        InteractionPlaybackSpeed.TrySet(session.Handle, 1f);
                    }
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native reload speed restore failed safely: {exception.Message}");
            }
        }

        // Continuous-state carrier for local weapons whose simulation is not client-side:
        // same session and liveness checks as every trigger above.
        internal static void OnNativeContinuousState(CyviMexBase weapon, PlayerControllerB player, bool firing)
        {
            try
            {
                if (weapon == null || player == null) return;
                var profile = ProfileFor(weapon);
                // Only continuous profiles with a presented player are stored, so a local player
                // who is not presented leaves no replay state.
                if (!HasContinuousState(profile) || !IsNativeThirdPersonProfile(profile)
                    || !ShouldPresentPlayer(player, profile)) return;
                // Reloading stays false here; reload edges come from OnNativeReloadStarted/Ended.
                ContinuousStates[player] = new ReplicatedContinuousState
                {
                    Weapon = weapon,
                    Firing = firing,
                    Reloading = false
                };
                // Without a live session the stored state waits for TickThirdPersonPlayer to
                // replay it at start. The session's own Reloading is passed back, so no reload
                // edge fires from this path.
                if (TryGetActiveSession(player, weapon, out var session))
                {
                    ApplyContinuousState(session, firing, session.Reloading);
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native continuous gesture failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Stores the wall-lift target for the chainsaw pose. The fraction is clamped to 0..1, with
        /// negative and NaN values becoming 0: 1.7 gives 1 and -0.3 gives 0.
        /// </summary>
        internal static void OnNativeChainsawLift(CyviMexBase weapon, PlayerControllerB player, float fraction)
        {
            try
            {
                if (weapon == null || player == null
                    || !ReferenceEquals(ProfileFor(weapon), ChainsawProfile) || !ShouldPresentPlayer(player, ChainsawProfile)) return;
                float clamped = fraction > 0f ? Mathf.Min(fraction, 1f) : 0f;
                if (!ChainsawPoses.TryGetValue(player, out var pose) || !ReferenceEquals(pose.Weapon, weapon))
                {
                    // A new pose is created only for a positive lift by the current live holder,
                    // so a zero report for a player without a pose leaves nothing behind.
                    if (clamped <= 0f || !IsChainsawPoseHolder(player, weapon)) return;
                    pose = ChainsawPoseFor(player, weapon);
                }
                pose.LiftTarget = clamped;
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native chainsaw lift failed safely: {exception.Message}");
            }
        }

        // Cut-contact pitch impulse, mirrored on replicas from the same simulation reports.
        internal static void OnNativeChainsawContact(CyviMexBase weapon, PlayerControllerB player, float kindScale, float cutIntervalSeconds)
        {
            try
            {
                // Non-positive scales are ignored and leave the pose unchanged. Unlike the lift
                // report, a contact creates or resets a pose without the holder check.
                if (weapon == null || player == null || kindScale <= 0f
                    || !ReferenceEquals(ProfileFor(weapon), ChainsawProfile) || !ShouldPresentPlayer(player, ChainsawProfile)) return;
                // Each cut restarts the contact timer. If the previous contact was still held,
                // ChainsawContactRules merges the scale instead of replacing it.
                var pose = ChainsawPoseFor(player, weapon);
                float now = Time.time;
                bool heldOpen = ChainsawContactRules.IsContactPoseHeld(now, pose.ContactAt, pose.ContactInterval);
                pose.ContactScale = ChainsawContactRules.ContactPoseMergeScale(pose.ContactScale, heldOpen, kindScale);
                pose.ContactAt = now;
                pose.ContactInterval = cutIntervalSeconds;
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] native chainsaw contact failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Clears the contact time only on a pose bound to this weapon; a pose for another weapon
        /// is left alone.
        /// </summary>
        internal static void ReleaseChainsawContact(Component weapon, PlayerControllerB player)
        {
            if (weapon == null || player == null) return;
            if (ChainsawPoses.TryGetValue(player, out var pose) && ReferenceEquals(pose.Weapon, weapon))
            {
                pose.ContactAt = -1f;
            }
        }

        // Holder identity is re-checked against live state on every report instead of being
        // cached with the pose.
        private static bool IsChainsawPoseHolder(PlayerControllerB player, CyviMexBase weapon)
        {
            return player.isPlayerControlled && !player.isPlayerDead
                && ReferenceEquals(player.currentlyHeldObjectServer, weapon);
        }

        /// <summary>
        /// Returns the player's pose, creating it or resetting it when the weapon changed, so the
        /// result is always bound to this weapon.
        /// </summary>
        private static ChainsawPoseState ChainsawPoseFor(PlayerControllerB player, Component weapon)
        {
            if (!ChainsawPoses.TryGetValue(player, out var pose))
            {
                pose = new ChainsawPoseState();
                ChainsawPoses[player] = pose;
                pose.Reset(weapon);
            }
            else if (!ReferenceEquals(pose.Weapon, weapon))
            {
                // Equip switch: the retired weapon's target must never bleed into the new one.
                pose.Reset(weapon);
            }
            return pose;
        }

        /// <summary>
        /// Preloads every pack when the round object wakes, so manifests and assets are ready
        /// before the first equip.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRoundAwake_Postfix()
        {
            try
            {
                PreloadPacks();
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] weapon pack preload failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Runs the tick for the local player and for every player counted as remote; a failure is
        /// logged for that call only.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void PlayerUpdate_Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (!IsRemotePlayer(__instance) && !IsLocalPlayer(__instance)) return;
                TickThirdPersonPlayer(__instance);
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] third-person player update failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Fire gesture for shotgun-based items through the game's ShootGun. Unlike
        /// OnNativeWeaponFired it has no native-profile check and no fire pacing.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
        [HarmonyPostfix]
        private static void ShootGun_Postfix(ShotgunItem __instance)
        {
            try
            {
                // Only the item component resolves here; a weapon with no CyviMexItem gets no
                // profile and no gesture.
                var weapon = __instance != null ? __instance.GetComponent<CyviMexItem>() : null;
                var holder = __instance != null ? __instance.playerHeldBy : null;
                var profile = ProfileFor(weapon);
                if (profile == null || !ShouldPresentPlayer(holder, profile)) return;
                if (TryGetActiveSession(holder, weapon, out var session))
                {
                    BeginAction(session, profile.FireTrigger);
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] remote fire gesture failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Only the reload start edge sends a gesture. Continuous profiles are skipped because
        /// their reload comes through ApplyContinuousState.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ReloadGunEffectsClientRpc))]
        [HarmonyPostfix]
        private static void ReloadGunEffectsClientRpc_Postfix(ShotgunItem __instance, bool start)
        {
            try
            {
                if (!start) return;
                var weapon = __instance != null ? __instance.GetComponent<CyviMexItem>() : null;
                var holder = __instance != null ? __instance.playerHeldBy : null;
                var profile = ProfileFor(weapon);
                if (profile == null || HasContinuousState(profile) || !ShouldPresentPlayer(holder, profile)) return;
                if (TryGetActiveSession(holder, weapon, out var session))
                {
                    BeginAction(session, profile.ReloadTrigger);
                }
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] remote reload gesture failed safely: {exception.Message}");
            }
        }

        /// <summary>
        /// Turns replicated flamethrower state into the continuous bool: the stream counts as
        /// firing only with fuel left and no reload, so firing true with fuel 0 gives false. The
        /// state is stored first so that a session starting later can replay it.
        /// </summary>
        [HarmonyPatch(typeof(FlamethrowerStreamDriver), "ApplyReplicatedState")]
        [HarmonyPostfix]
        private static void FlamethrowerReplicatedState_Postfix(FlamethrowerStreamDriver __instance, bool firing, bool reloading, int fuel)
        {
            try
            {
                var item = __instance != null ? __instance.GetComponent<ShotgunItem>() : null;
                var weapon = __instance != null ? __instance.GetComponent<CyviMexItem>() : null;
                var holder = item != null ? item.playerHeldBy : null;
                if (!ReferenceEquals(ProfileFor(weapon), FlamethrowerProfile) || !ShouldPresentPlayer(holder, FlamethrowerProfile)) return;
                bool active = firing && fuel > 0 && !reloading;
                ContinuousStates[holder] = new ReplicatedContinuousState
                {
                    Weapon = weapon,
                    Firing = active,
                    Reloading = reloading
                };
                if (TryGetActiveSession(holder, weapon, out var session))
                {
                    ApplyContinuousState(session, active, reloading);
                }
            }
            catch (Exception exception) { BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] Flamethrower replicated gesture failed safely: {exception.Message}"); }
        }

        /// <summary>
        /// End of game and disconnect tear everything down, each with its own stop reason.
        /// </summary>
        internal static void OnEndOfGame()
        {
            StopAll(InteractionAnimationStopReason.EndOfGame);
        }

        internal static void OnDisconnected()
        {
            StopAll(InteractionAnimationStopReason.Disconnected);
        }

        /// <summary>
        /// Logs every known config id, then preloads built-ins, throwables and external profiles in
        /// that order. External profiles added later are registered by EnsurePackRegistered when
        /// they are first needed.
        /// </summary>
        internal static void PreloadPacks()
        {
            // Example: 12 built-in, 2 throwable and 1 external profile make an array of 15 ids.
            var profileKeys = new string[Profiles.Length + ThrowableProfiles.Length + ExternalProfiles.Count];
            for (int i = 0; i < Profiles.Length; i++) profileKeys[i] = Profiles[i].ConfigId;
            for (int i = 0; i < ThrowableProfiles.Length; i++) profileKeys[Profiles.Length + i] = ThrowableProfiles[i].ConfigId;
            for (int i = 0; i < ExternalProfiles.Count; i++) profileKeys[Profiles.Length + ThrowableProfiles.Length + i] = ExternalProfiles[i].ConfigId;
            BetterArmory.Plugin.Log?.LogMessage(
                $"[CyviMexs.TP] build knows {profileKeys.Length} third-person profiles: {string.Join(", ", profileKeys)}.");
            foreach (TpWeaponProfile profile in Profiles)
            {
                PreloadProfile(profile);
            }

            foreach (TpWeaponProfile profile in ThrowableProfiles)
            {
                PreloadProfile(profile);
            }

            foreach (TpWeaponProfile profile in ExternalProfiles)
            {
                PreloadProfile(profile);
            }
        }

        /// <summary>
        /// Registration must succeed first. A preload failure is logged once per profile, and the
        /// flag resets on success, so a failure after a success is logged again.
        /// </summary>
        private static void PreloadProfile(TpWeaponProfile profile)
        {
            if (!EnsurePackRegistered(profile)) return;
            if (LCInteractionAnimationAPI.TryPreloadInteractionAssets(profile.PackId, profile.InteractionId, out string reason))
            {
                profile.PreloadFailureLogged = false;
                return;
            }

            if (!profile.PreloadFailureLogged)
            {
                profile.PreloadFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] {profile.ConfigId} preload rejected: {reason}");
            }
        }

        /// <summary>
        /// Per-frame reconciliation for one player, also called from TryGetActiveSession so hooks
        /// see current state. It updates the self-view clock and the camera log, then drops replay
        /// and chainsaw state that no longer fits the held weapon. Next it keeps or tears down the
        /// existing session. If the player should still animate and nothing blocks it, it starts a
        /// new session, paced by StartRetrySeconds.
        /// </summary>
        private static void TickThirdPersonPlayer(PlayerControllerB player)
        {
            // Weapon and profile stay null unless the held object has a profiled component.
            ResolveHeldProfile(player, out Component weapon, out TpWeaponProfile profile);
            if (IsLocalPlayer(player))
            {
                TrackLocalSelfViewEquip(
                    TracksLocalSelfViewClock(profile) ? weapon as GrabbableObject : null);
            }
            ReportLocalThirdPersonMode(player, profile);
            // All conditions must hold; a profile is not enough when ShouldPresentPlayer rejects
            // the player.
            bool shouldAnimate = player.isPlayerControlled && !player.isPlayerDead && weapon != null && profile != null
                && ShouldPresentPlayer(player, profile);
            // Non-continuous weapons never read replay state, so any state left by an earlier
            // weapon is dropped.
            if (shouldAnimate && !HasContinuousState(profile)) ContinuousStates.Remove(player);
            // A pose for another weapon, or for a player who should not animate, is discarded; the
            // Count check skips the lookup when no chainsaw pose exists.
            if (ChainsawPoses.Count > 0 && ChainsawPoses.TryGetValue(player, out var chainsawPose)
                && (!shouldAnimate || !ReferenceEquals(chainsawPose.Weapon, weapon)))
            {
                ChainsawPoses.Remove(player);
            }

            if (Sessions.TryGetValue(player, out var session))
            {
                // The API can end an interaction by itself, so the handle's liveness is checked on
                // every tick.
                bool active = session.Handle.IsValid && LCInteractionAnimationAPI.IsInteractionActive(session.Handle);
                bool sameWeapon = shouldAnimate && ReferenceEquals(session.Player, player) && ReferenceEquals(session.Weapon, weapon) && ReferenceEquals(session.Profile, profile);
                // When another system owns the body, the session stops and a yield is recorded, so
                // this class does not compete for the animator.
                if (sameWeapon && ForeignBodyOwnership.TryGetOwner(player, out string foreignOwner))
                {
                    StopForForeignOwner(player, foreignOwner);
                    ForeignBodyOwnership.LogYield("tp", foreignOwner, active ? "tick" : "interactions-autostop", player);
                    return;
                }

                // Steady state with the same weapon still live: only the rest pose and the
                // chainsaw parameters need updating.
                if (active && sameWeapon)
                {
                    UpdateRestPose(session);
                    TickChainsawPose(session);
                    return;
                }
                if (active)
                {
                    // Holder or weapon changed mid-clip: close the old session's bools before
                    // stopping it; a fresh session starts below.
                    if (!string.IsNullOrWhiteSpace(session.Profile.ContinuousFiringBool))
                    {
                        LCInteractionAnimationAPI.TrySetInteractionBool(session.Handle, session.Profile.ContinuousFiringBool, false);
                    }
                    if (!string.IsNullOrWhiteSpace(session.Profile.LoweredBool))
                    {
                        LCInteractionAnimationAPI.TrySetInteractionBool(session.Handle, session.Profile.LoweredBool, false);
                    }
                    LCInteractionAnimationAPI.TrySetInteractionBool(session.Handle, session.Profile.ActiveBool, false);
                    LCInteractionAnimationAPI.TryStopInteraction(session.Handle, InteractionAnimationStopReason.Disconnected);
                }

                // Reached for an inactive handle or a changed weapon or holder; the session is
                // dropped either way, and a new one may start below in the same tick.
                session.VisualCarrier?.Release();
                Sessions.Remove(player);
            }

            if (!shouldAnimate)
            {
                // With nothing to present, retry and replay state are cleared. A pending yield is
                // dropped once the player is dead or uncontrolled, or ForeignOwnerAllowsStart
                // would now allow a start.
                NextStartAttempt.Remove(player);
                ContinuousStates.Remove(player);
                // A dead or uncontrolled player no longer holds a pending foreign yield.
                if (ForeignYields.TryGetValue(player, out _) && (player.isPlayerDead || !player.isPlayerControlled || ForeignOwnerAllowsStart(player)))
                {
                    ForeignYields.Remove(player);
                }
                return;
            }
            // A present foreign owner or a yield still settling defers the start.
            if (!ForeignOwnerAllowsStart(player))
            {
                return;
            }

            // An active replica interaction already running on this player blocks a new start
            // until it ends.
            if (LCInteractionAnimationAPI.TryGetActiveInteraction(
                    player,
                    InteractionAnimationPresentationKind.Replica,
                    out _))
            {
                return;
            }

            // The next attempt is booked before trying, so a failing registration or start waits
            // StartRetrySeconds of unscaled time. Example: a refusal at 10.0 s is retried no
            // earlier than 10.5 s.
            if (NextStartAttempt.TryGetValue(player, out float nextAttempt) && Time.unscaledTime < nextAttempt) return;
            NextStartAttempt[player] = Time.unscaledTime + StartRetrySeconds;

            if (!EnsurePackRegistered(profile)) return;
            var request = new InteractionAnimationRequest
            {
                Player = player,
                PackId = profile.PackId,
                InteractionId = profile.InteractionId
            };

            // Refusals are expected while the player is busy, so they are logged at debug level
            // only.
            if (!LCInteractionAnimationAPI.TryStartInteraction(request, out var handle, out string reason))
            {
                BetterArmory.Plugin.Log?.LogDebug($"[CyviMexs.TP] {profile.ConfigId} presentation deferred for player {player.playerClientId}: {reason}");
                return;
            }

            LCInteractionAnimationAPI.TrySetInteractionBool(handle, profile.ActiveBool, true);
            // Fresh session always starts raised.
            if (!string.IsNullOrWhiteSpace(profile.LoweredBool))
            {
                LCInteractionAnimationAPI.TrySetInteractionBool(handle, profile.LoweredBool, false);
            }
            // RestPose starts its idle clock now, so a fresh session lowers only after
            // RestDelaySeconds without activity.
            session = new RemoteSession
            {
                Player = player,
                Weapon = weapon,
                Profile = profile,
                Handle = handle,
                RestPose = new ThirdPersonRestPose(Time.time)
            };
            // The held item's visual is carried along with the third-person body.
            if (ReferenceEquals(profile, Kar98KProfile) || ReferenceEquals(profile, MX16A4Profile)
                || ReferenceEquals(profile, X18Profile) || ReferenceEquals(profile, Rpg7Profile)
                || ReferenceEquals(profile, ChainsawProfile) || ReferenceEquals(profile, HeavyShotgunProfile)
                || ReferenceEquals(profile, RevolverProfile) || ReferenceEquals(profile, FlamethrowerProfile)
                || ReferenceEquals(profile, FireAxeProfile) || ReferenceEquals(profile, CrowbarProfile)
                || ReferenceEquals(profile, MacheteProfile) || ReferenceEquals(profile, ExtinguisherProfile)
                || IsExternalProfile(profile))
            {
                // The profile list above covers all twelve built-ins plus the current external
                // profiles, which is every profile ProfileFor returns. The landmark entry is
                // looked up by ConfigId, and the whole held object is carried, not just the weapon
                // component.
                session.VisualCarrier = WeaponThirdPersonVisualCarrier.Attach(
                    player.currentlyHeldObjectServer,
                    player,
                    WeaponLandmarkCatalog.ById(profile.ConfigId));
            }
            Sessions[player] = session;
            // A successful start clears retry pacing and any pending yield, and logs the
            // reacquire.
            NextStartAttempt.Remove(player);
            if (ForeignYields.TryGetValue(player, out var clearedForeign))
            {
                ForeignYields.Remove(player);
                ForeignBodyOwnership.LogReacquire("tp", clearedForeign.Reason, player);
            }
            // The last continuous report is replayed only if it belongs to this same weapon.
            if (HasContinuousState(profile) && ContinuousStates.TryGetValue(player, out var continuous)
                && ReferenceEquals(continuous.Weapon, weapon))
            {
                ApplyContinuousState(session, continuous.Firing, continuous.Reloading);
            }
            // Writes the chainsaw lift and contact right away instead of waiting a tick; for other
            // profiles it returns at once.
            TickChainsawPose(session);
        }

        // ---- Standalone throwables -----------------------------------

        internal static bool TryStartThrowable(PlayerControllerB player, string throwableId,
            out InteractionAnimationHandle handle, out string reason)
        {
            // Starts a throwable interaction that the caller owns. It is not put in Sessions, so
            // ticks, the rest pose and StopAll never touch it, and the caller ends it with
            // StopThrowable. On failure the handle is Empty and reason says why.
            handle = InteractionAnimationHandle.Empty;
            var profile = ThrowableProfileFor(throwableId);
            if (profile == null || player == null)
            {
                reason = profile == null ? $"no third-person profile for '{throwableId}'" : "no player";
                return false;
            }

            if (!EnsurePackRegistered(profile))
            {
                reason = $"{profile.ManifestFileName} is not registered";
                return false;
            }

            var request = new InteractionAnimationRequest
            {
                Player = player,
                PackId = profile.PackId,
                InteractionId = profile.InteractionId
            };
            if (!LCInteractionAnimationAPI.TryStartInteraction(request, out handle, out reason))
            {
                // The handle is reset to Empty on failure, so callers always get a defined value.
                handle = InteractionAnimationHandle.Empty;
                return false;
            }

            LCInteractionAnimationAPI.TrySetInteractionBool(handle, profile.ActiveBool, true);
            reason = null;
            return true;
        }

        /// <summary>
        /// Fires the throw trigger on a caller-owned handle; returns false for an unknown id or a
        /// rejected trigger.
        /// </summary>
        internal static bool FireThrowableRelease(InteractionAnimationHandle handle, string throwableId)
        {
            var profile = ThrowableProfileFor(throwableId);
            return profile != null && LCInteractionAnimationAPI.TryFireInteractionTrigger(handle, profile.FireTrigger);
        }

        internal static void StopThrowable(InteractionAnimationHandle handle, string throwableId, bool natural)
        {
            // Inactive handles are ignored. A natural end stops with Finished, and anything else
            // with Disconnected.
            if (!LCInteractionAnimationAPI.IsInteractionActive(handle)) return;
            var profile = ThrowableProfileFor(throwableId);
            if (profile != null)
            {
                // Clear the pack's Active edge before stopping the interaction.
                LCInteractionAnimationAPI.TrySetInteractionBool(handle, profile.ActiveBool, false);
            }
            LCInteractionAnimationAPI.TryStopInteraction(
                handle, natural ? InteractionAnimationStopReason.Finished : InteractionAnimationStopReason.Disconnected);
        }

        /// <summary>
        /// Ordinal, case-sensitive lookup; returns null for unknown or null ids.
        /// </summary>
        private static TpWeaponProfile ThrowableProfileFor(string throwableId)
        {
            foreach (TpWeaponProfile profile in ThrowableProfiles)
            {
                if (string.Equals(profile.ConfigId, throwableId, StringComparison.Ordinal)) return profile;
            }
            return null;
        }

        /// <summary>
        /// Stowing stops the session at once; replay and chainsaw state are cleared only if a
        /// session existed.
        /// </summary>
        internal static void StopForHeldItemStow(PlayerControllerB player)
        {
            if (!TryStopSessionNow(player)) return;
            ContinuousStates.Remove(player);
            ChainsawPoses.Remove(player);
        }

        /// <summary>
        /// Returns false without recording a yield when the player had no session. Otherwise the
        /// yield keeps TickThirdPersonPlayer from restarting until the owner is gone and the settle
        /// wait has passed.
        /// </summary>
        internal static bool StopForForeignOwner(PlayerControllerB player, string reason)
        {
            if (!TryStopSessionNow(player)) return false;
            MarkForeignYield(player, reason);
            return true;
        }

        /// <summary>
        /// Stops with reason Disconnected, releases the carrier and removes the session and its
        /// retry pacing; returns whether a session existed.
        /// </summary>
        private static bool TryStopSessionNow(PlayerControllerB player)
        {
            if (player == null || !Sessions.TryGetValue(player, out var session)) return false;
            if (session.Handle.IsValid)
            {
                LCInteractionAnimationAPI.TryStopInteraction(
                    session.Handle,
                    InteractionAnimationStopReason.Disconnected);
            }

            session.VisualCarrier?.Release();
            Sessions.Remove(player);
            NextStartAttempt.Remove(player);
            return true;
        }

        /// <summary>
        /// Creates or updates a yield. ClearSince -1 restarts the settle wait, and retry pacing is
        /// cleared so a start is tried as soon as the yield allows it.
        /// </summary>
        private static void MarkForeignYield(PlayerControllerB player, string reason)
        {
            if (!ForeignYields.TryGetValue(player, out var yield))
            {
                yield = new ForeignYield();
                ForeignYields[player] = yield;
            }
            yield.Reason = reason;
            yield.ClearSince = -1f;
            NextStartAttempt.Remove(player);
        }

        /// <summary>
        /// Gate for starting while foreign ownership is tracked. With an owner present it records a
        /// yield (logging only when new), resets the settle clock and returns false. With no owner
        /// and no yield it returns true. Otherwise the first clear check starts the settle clock
        /// and later checks wait ForeignOwnerSettleSeconds; then it returns true only if the body
        /// animator's base layer is not in a transition.
        /// </summary>
        private static bool ForeignOwnerAllowsStart(PlayerControllerB player)
        {
            ForeignYields.TryGetValue(player, out var pendingYield);
            if (ForeignBodyOwnership.TryGetOwner(player, out string owner))
            {
                if (pendingYield == null)
                {
                    MarkForeignYield(player, owner);
                    ForeignBodyOwnership.LogYield("tp", owner, "start", player);
                }
                else pendingYield.ClearSince = -1f;
                return false;
            }
            if (pendingYield == null) return true;

            float now = Time.unscaledTime;
            if (pendingYield.ClearSince < 0f)
            {
                pendingYield.ClearSince = now;
                return false;
            }
            if (now - pendingYield.ClearSince < ForeignBodyOwnership.ForeignOwnerSettleSeconds) return false;
            var animator = player.playerBodyAnimator;
            // With no body animator there is no blend to wait for, so the start is allowed.
            return animator == null || !animator.IsInTransition(0);
        }

        /// <summary>
        /// Pushes the chainsaw pose to the animator and the visual carrier on each tick; without a
        /// matching pose, lift, contact and pitch fall to zero. LiftCurrent is scaled to degrees by
        /// 45, so 0.5 gives 22.5 degrees, which ChainsawRules.WallLiftFraction maps to the animator
        /// float.
        /// </summary>
        private static void TickChainsawPose(RemoteSession session)
        {
            if (!ReferenceEquals(session.Profile, ChainsawProfile)) return;
            float liftDegrees = 0f;
            float pitchMagnitude = 0f;
            bool contactHeld = false;
            if (ChainsawPoses.TryGetValue(session.Player, out var pose) && ReferenceEquals(pose.Weapon, session.Weapon))
            {
                StepChainsawPose(pose);
                liftDegrees = pose.LiftCurrent * 45f;
                contactHeld = pose.ContactHeld;
                // Pitch is the rule constant multiplied by the cut's scale and the current
                // envelope, so it is zero whenever either factor is zero.
                pitchMagnitude = ChainsawContactRules.ContactPosePitchDegrees * pose.ContactScale * pose.ContactEnvelope;
            }

            WriteChainsawPoseParameters(session, ChainsawRules.WallLiftFraction(liftDegrees), contactHeld);
            session.VisualCarrier?.SetPitchPose(liftDegrees, pitchMagnitude);
        }

        /// <summary>
        /// Advances a pose at most once per frame, because TickChainsawPose can run several times
        /// in one frame through TryGetActiveSession.
        /// </summary>
        private static void StepChainsawPose(ChainsawPoseState pose)
        {
            int frame = Time.frameCount;
            if (pose.SteppedFrame == frame) return;
            pose.SteppedFrame = frame;
            float delta = Time.deltaTime;
            float maxDegrees = 45f;
            float liftDegrees = ChainsawRules.StepWallLift(pose.LiftCurrent * maxDegrees, pose.LiftTarget * maxDegrees, delta, false);
            // When easing toward zero, any value under 0.01 degrees snaps to exactly 0, so the
            // fraction reaches 0 and triggers the endpoint write.
            if (pose.LiftTarget <= 0f && liftDegrees < ChainsawLiftSnapDegrees) liftDegrees = 0f;
            pose.LiftCurrent = liftDegrees / maxDegrees;
            // The contact hold uses the same Time.time clock that OnNativeChainsawContact stamps.
            pose.ContactHeld = ChainsawContactRules.IsContactPoseHeld(Time.time, pose.ContactAt, pose.ContactInterval);
            pose.ContactEnvelope = ChainsawContactRules.StepBiteEnvelope(pose.ContactEnvelope, delta, pose.ContactHeld);
        }

        private static void WriteChainsawPoseParameters(RemoteSession session, float liftFraction, bool contactHeld)
        {
            float previous = session.ChainsawLiftParameter;
            // Writes when the value reaches an endpoint it did not already hold, or moves more
            // than the step. Example: from 0.99 to 1 is written because it reaches an endpoint,
            // while 0.40 to 0.41 is not.
            if (liftFraction != previous && (liftFraction <= 0f || liftFraction >= 1f) || Mathf.Abs(liftFraction - previous) > ChainsawLiftParameterStep)
            {
                LCInteractionAnimationAPI.TrySetInteractionFloat(
                    session.Handle, "Y4NGZ_ChainsawTP_Lift", liftFraction);
                session.ChainsawLiftParameter = liftFraction;
            }
            // The contact bool is written only when it changes.
            if (contactHeld != session.ChainsawContactParameter)
            {
                LCInteractionAnimationAPI.TrySetInteractionBool(
                    session.Handle, "Y4NGZ_ChainsawTP_Contact", contactHeld);
                session.ChainsawContactParameter = contactHeld;
            }
        }

        /// <summary>
        /// Applies continuous firing and reload to a live continuous session. Firing writes the
        /// bool when it changes, and a false-to-true reload edge fires the reload trigger through
        /// FireArmsTrigger. Sessions that are not continuous, or whose handle is inactive, are
        /// ignored.
        /// </summary>
        private static void ApplyContinuousState(RemoteSession session, bool firing, bool reloading)
        {
            if (session == null || !HasContinuousState(session.Profile) || !session.Handle.IsValid ||
                !LCInteractionAnimationAPI.IsInteractionActive(session.Handle)) return;
            // Every edge below counts as presentation activity.
            if (firing || reloading || session.ContinuousFiring != firing || session.Reloading != reloading)
            {
                MarkActivity(session);
            }
            if (session.ContinuousFiring != firing)
            {
                LCInteractionAnimationAPI.TrySetInteractionBool(session.Handle, session.Profile.ContinuousFiringBool, firing);
                session.ContinuousFiring = firing;
            }
            if (reloading && !session.Reloading)
            {
                FireArmsTrigger(session, session.Profile.ReloadTrigger, "reload");
            }
            // Stored after the edge check, so the same reload does not fire twice.
            session.Reloading = reloading;
        }

        /// <summary>
        /// Logs a rejection once per session; unlike BeginAction, this flag never resets.
        /// </summary>
        private static void FireArmsTrigger(RemoteSession session, string triggerName, string action)
        {
            if (LCInteractionAnimationAPI.TryFireInteractionTrigger(session.Handle, triggerName)) return;
            if (session.ArmsTriggerRejectionLogged) return;
            session.ArmsTriggerRejectionLogged = true;
            BetterArmory.Plugin.Log?.LogWarning(
                $"[CyviMexs.TP] arms trigger rejected: {session.Profile.ConfigId} {triggerName} ({action}); session inactive or trigger missing");
        }

        private static bool HasContinuousState(TpWeaponProfile profile)
        {
            return profile != null && !string.IsNullOrWhiteSpace(profile.ContinuousFiringBool);
        }

        /// <summary>
        /// Marks activity first, even when the trigger is empty or rejected, so any gesture attempt
        /// raises a lowered weapon. Returns whether the trigger was accepted.
        /// </summary>
        private static bool BeginAction(RemoteSession session, string trigger)
        {
            MarkActivity(session);
            if (string.IsNullOrWhiteSpace(trigger)) return false;
            var profile = session.Profile;
            if (LCInteractionAnimationAPI.TryFireInteractionTrigger(session.Handle, trigger))
            {
                // The Count check skips the set lookup in the usual case where nothing has been
                // rejected.
                if (profile != null && profile.RejectedTriggersLogged.Count > 0) profile.RejectedTriggersLogged.Remove(trigger);
                return true;
            }
            // Packs may omit optional clips; log each rejected trigger once until it is accepted.
            if (profile != null && profile.RejectedTriggersLogged.Add(trigger))
            {
                BetterArmory.Plugin.Log?.LogDebug(
                    $"[CyviMexs.TP] {profile.ConfigId} third-person controller rejected trigger '{trigger}' (its pack lacks it, or the session is not live); further rejections are not logged until it is accepted.");
            }
            return false;
        }

        /// <summary>
        /// Called by every gesture path. Only the raising edge writes LoweredBool false, so steady
        /// firing does not rewrite the bool on each shot.
        /// </summary>
        private static void MarkActivity(RemoteSession session)
        {
            // Only clear the lowered bool when the rest pose reports that it rose.
            if (!session.RestPose.MarkActivity(Time.time)) return;
            LCInteractionAnimationAPI.TrySetInteractionBool(
                session.Handle, session.Profile.LoweredBool, false);
        }

        /// <summary>
        /// Also read from outside this class; UpdateRestPose reads it on every tick.
        /// </summary>
        internal static float RestDelaySeconds()
        {
            // Idle seconds before a weapon lowers to its rest pose.
            return 4f;
        }

        /// <summary>
        /// Lets outside code read the clock for a given weapon; any other weapon gets negative
        /// infinity in all three outputs and false.
        /// </summary>
        internal static bool TryReadLocalSelfViewClock(GrabbableObject weapon, out float previousActivity, out float lastActivity, out float lastFire)
        {
            if (weapon == null || !ReferenceEquals(SelfViewClock.Weapon, weapon))
            {
                previousActivity = float.NegativeInfinity;
                lastActivity = float.NegativeInfinity;
                lastFire = float.NegativeInfinity;
                return false;
            }
            previousActivity = SelfViewClock.PreviousActivity;
            lastActivity = SelfViewClock.LastActivity;
            lastFire = SelfViewClock.LastFire;
            return true;
        }

        /// <summary>
        /// Resets the clock when the tracked weapon changes: the equip counts as activity, with no
        /// earlier activity and no shot. Holding the same weapon across ticks leaves the clock
        /// untouched.
        /// </summary>
        private static void TrackLocalSelfViewEquip(GrabbableObject selfViewWeapon)
        {
            if (selfViewWeapon == null)
            {
                SelfViewClock.Weapon = null;
                return;
            }
            if (ReferenceEquals(SelfViewClock.Weapon, selfViewWeapon)) return;
            float now = Time.time;
            SelfViewClock.Weapon = selfViewWeapon;
            SelfViewClock.EquippedAt = now;
            SelfViewClock.LastActivity = now;
            SelfViewClock.PreviousActivity = float.NegativeInfinity;
            SelfViewClock.LastFire = float.NegativeInfinity;
        }

        /// <summary>
        /// Moves the last activity into PreviousActivity before recording the shot; shots from any
        /// other weapon are ignored.
        /// </summary>
        private static void MarkLocalSelfViewShot(GrabbableObject weapon)
        {
            if (weapon == null || !ReferenceEquals(SelfViewClock.Weapon, weapon)) return;
            float now = Time.time;
            SelfViewClock.PreviousActivity = SelfViewClock.LastActivity;
            SelfViewClock.LastActivity = now;
            SelfViewClock.LastFire = now;
        }

        /// <summary>
        /// Lowers the weapon after idle time on profiles that have a LoweredBool. An
        /// already-lowered weapon rises only through MarkActivity, or at once if the delay is zero
        /// or less. TryLower is given whether the carrier is calibrated, whether a reload is
        /// running (the session flag or the weapon's own IsReloading) and whether continuous firing
        /// is on.
        /// </summary>
        private static void UpdateRestPose(RemoteSession session)
        {
            var profile = session.Profile;
            if (string.IsNullOrWhiteSpace(profile.LoweredBool)) return;
            float delay = RestDelaySeconds();
            if (session.RestPose.Lowered)
            {
                if (delay <= 0f) MarkActivity(session);
                return;
            }
            // An active reload keeps the weapon raised.
            bool reloading = session.Reloading
                || (session.Weapon is CyviMexBase reloadWeapon && reloadWeapon.IsReloading);
            if (!session.RestPose.TryLower(Time.time, delay,
                    session.VisualCarrier != null && session.VisualCarrier.IsCalibrated,
                    reloading, session.ContinuousFiring)) return;
            bool accepted = LCInteractionAnimationAPI.TrySetInteractionBool(
                session.Handle, profile.LoweredBool, true);
            // Each outcome is logged once per profile: the first successful lowering, or the first
            // time the pack lacks the bool.
            if (!(accepted ? profile.RestPoseAcceptedLogged : profile.RestPoseMissingLogged))
            {
                if (accepted)
                {
                    profile.RestPoseAcceptedLogged = true;
                    BetterArmory.Plugin.Log?.LogMessage(
                        $"[CyviMexs.TP] {profile.ConfigId} lowered to its rest pose after " +
                        $"{(Time.time - session.RestPose.LastActivity):F1}s idle " +
                        "(first time this game; later lowerings are not logged).");
                }
                else
                {
                    profile.RestPoseMissingLogged = true;
                    BetterArmory.Plugin.Log?.LogMessage(
                        $"[CyviMexs.TP] {profile.ConfigId} rest pose requested but the third-person controller " +
                        $"has no '{profile.LoweredBool}' bool; the weapon stays raised until the pack ships a rest state.");
                }
            }
        }

        /// <summary>
        /// Returns the live session for this player and weapon, or false. It first runs a full
        /// tick, which may start a session, then drops a session whose handle the API has already
        /// ended.
        /// </summary>
        private static bool TryGetActiveSession(PlayerControllerB player, Component weapon, out RemoteSession session)
        {
            session = null;
            if (player == null || weapon == null) return false;
            // Reconcile the held weapon first, so a same-frame equip switch never reaches a
            // stopped handle of the previous weapon.
            TickThirdPersonPlayer(player);
            if (!Sessions.TryGetValue(player, out var found))
            {
                return false;
            }
            // A session held for another weapon is left in place; only this caller is refused.
            if (!ReferenceEquals(found.Player, player) || !ReferenceEquals(found.Weapon, weapon))
            {
                return false;
            }

            if (!found.Handle.IsValid ||
                !LCInteractionAnimationAPI.IsInteractionActive(found.Handle))
            {
                found.VisualCarrier?.Release();
                Sessions.Remove(player);
                return false;
            }

            session = found;
            return true;
        }

        /// <summary>
        /// Tries a profiled CyviMexItem first, then a CyviMexBase on the same held object; weapon
        /// stays null unless one of them resolves a profile.
        /// </summary>
        private static void ResolveHeldProfile(PlayerControllerB player, out Component weapon, out TpWeaponProfile profile)
        {
            weapon = null;
            profile = null;
            if (player?.currentlyHeldObjectServer == null) return;

            weapon = player.currentlyHeldObjectServer.GetComponent<CyviMexItem>();
            profile = ProfileFor(weapon);
            if (profile != null) return;

            weapon = player.currentlyHeldObjectServer.GetComponent<CyviMexBase>();
            profile = ProfileFor(weapon);
            if (profile == null) weapon = null;
        }

        /// <summary>
        /// Reads ConfigId from either component type; any other component gives a null id and no
        /// match. Built-ins take precedence over external profiles with the same id, and throwables
        /// are never returned.
        /// </summary>
        private static TpWeaponProfile ProfileFor(Component weapon)
        {
            string configId = null;
            if (weapon is CyviMexItem item) configId = item.ConfigId;
            else if (weapon is CyviMexBase simulation) configId = simulation.ConfigId;

            foreach (TpWeaponProfile profile in Profiles)
            {
                if (string.Equals(profile.ConfigId, configId, StringComparison.Ordinal)) return profile;
            }
            for (int i = 0; i < ExternalProfiles.Count; i++)
            {
                if (string.Equals(ExternalProfiles[i].ConfigId, configId, StringComparison.Ordinal))
                    return ExternalProfiles[i];
            }
            return null;
        }

        /// <summary>
        /// A player is remote when it is not the resolved local player and either a local player is
        /// known, or the player is not owned here, or it is not controlled. The local player is
        /// taken from the network manager first, then from the round.
        /// </summary>
        private static bool IsRemotePlayer(PlayerControllerB player)
        {
            if (player == null) return false;
            var round = StartOfRound.Instance;
            var network = GameNetworkManager.Instance;
            var local = (network != null ? network.localPlayerController : null) ??
                        (round != null ? round.localPlayerController : null);
            if (ReferenceEquals(player, local)) return false;
            return local != null || !player.IsOwner || !player.isPlayerControlled;
        }

        /// <summary>
        /// Uses the same local resolution as IsRemotePlayer; returns false while no local player is
        /// known.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player)
        {
            if (player == null) return false;
            var round = StartOfRound.Instance;
            var network = GameNetworkManager.Instance;
            var local = (network != null ? network.localPlayerController : null) ??
                        (round != null ? round.localPlayerController : null);
            return ReferenceEquals(player, local);
        }

        /// <summary>
        /// Local third person applies only to the listed ids or external ones, only for a living
        /// local player, and only while the debug third-person view is on.
        /// </summary>
        internal static bool ShouldUseLocalThirdPerson(PlayerControllerB player, string configId)
        {
            if (!(string.Equals(configId, "heavy_shotgun", StringComparison.Ordinal) ||
                string.Equals(configId, "kar98k", StringComparison.Ordinal) ||
                string.Equals(configId, "x18", StringComparison.Ordinal) ||
                string.Equals(configId, "rpg7", StringComparison.Ordinal) ||
                string.Equals(configId, "chainsaw", StringComparison.Ordinal) ||
                string.Equals(configId, "fireaxe", StringComparison.Ordinal) ||
                string.Equals(configId, "crowbar", StringComparison.Ordinal) ||
                string.Equals(configId, "machete", StringComparison.Ordinal) ||
                string.Equals(configId, "extinguisher", StringComparison.Ordinal) ||
                string.Equals(configId, "mx16a4", StringComparison.Ordinal) ||
                string.Equals(configId, "revolver", StringComparison.Ordinal) ||
                string.Equals(configId, "flame_thrower", StringComparison.Ordinal) ||
                IsExternalConfigId(configId)))
            {
                return false;
            }

            if (!IsLocalPlayer(player) || player.isPlayerDead) return false;
            return ArmVisibilityOwner.IsDebugThirdPersonActive();
        }

        /// <summary>
        /// Remote players are always presented; the local player only for native profiles while in
        /// local third person.
        /// </summary>
        private static bool ShouldPresentPlayer(PlayerControllerB player, TpWeaponProfile profile)
        {
            return IsRemotePlayer(player) || (IsNativeThirdPersonProfile(profile) && ShouldUseLocalThirdPerson(player, profile.ConfigId));
        }

        /// <summary>
        /// Identity check against every built-in profile plus the current external instances; null
        /// and throwable profiles give false.
        /// </summary>
        private static bool IsNativeThirdPersonProfile(TpWeaponProfile profile)
        {
            return ReferenceEquals(profile, HeavyShotgunProfile) ||
                ReferenceEquals(profile, Kar98KProfile) ||
                ReferenceEquals(profile, X18Profile) ||
                ReferenceEquals(profile, Rpg7Profile) ||
                ReferenceEquals(profile, ChainsawProfile) ||
                ReferenceEquals(profile, FireAxeProfile) ||
                ReferenceEquals(profile, CrowbarProfile) ||
                ReferenceEquals(profile, MacheteProfile) ||
                ReferenceEquals(profile, ExtinguisherProfile) ||
                ReferenceEquals(profile, MX16A4Profile) ||
                ReferenceEquals(profile, RevolverProfile) ||
                ReferenceEquals(profile, FlamethrowerProfile) ||
                IsExternalProfile(profile);
        }

        /// <summary>
        /// Logs the local camera mode only when it changes. A non-native held item is ignored while
        /// in first person, so for such items only leaving third person is reported. The camera
        /// position is measured in the player's local space for the log.
        /// </summary>
        private static void ReportLocalThirdPersonMode(PlayerControllerB player, TpWeaponProfile profile)
        {
            if (!IsLocalPlayer(player)) return;
            bool active = IsNativeThirdPersonProfile(profile) && ShouldUseLocalThirdPerson(player, profile.ConfigId);
            if (!IsNativeThirdPersonProfile(profile) && !LocalThirdPersonModeActive) return;
            if (LocalThirdPersonModeKnown && LocalThirdPersonModeActive == active) return;

            LocalThirdPersonModeKnown = true;
            LocalThirdPersonModeActive = active;
            Vector3 cameraLocal = Vector3.zero;
            try
            {
                if (player.gameplayCamera != null)
                {
                    cameraLocal = player.transform.InverseTransformPoint(player.gameplayCamera.transform.position);
                }
            }
            catch
            {
                // The log line is observational only; camera read failures must not
                // interrupt the presentation poll.
            }
            var log = BetterArmory.Plugin.Log;
            if (log == null) return;
            log.LogMessage(
                $"[CyviMexs.TP] local {profile?.ConfigId ?? "native weapon"} camera presentation changed: " +
                $"mode={(active ? "thirdperson" : "firstperson")} " +
                $"cameraLocal={cameraLocal} owner={(active ? "TP body/world" : "FP arms")}.");
        }

        /// <summary>
        /// Stops every session with the given reason, releases carriers, clears all per-player
        /// state and foreign ownership, and resets the mode flags so the next mode report is
        /// logged. Throwable handles are not in Sessions, so they are not stopped here.
        /// </summary>
        private static void StopAll(InteractionAnimationStopReason reason)
        {
            foreach (var session in Sessions.Values)
            {
                if (session != null && session.Handle.IsValid)
                {
                    LCInteractionAnimationAPI.TryStopInteraction(
                        session.Handle,
                        reason);
                }
                session?.VisualCarrier?.Release();
            }
            Sessions.Clear();
            NextStartAttempt.Clear();
            ContinuousStates.Clear();
            ChainsawPoses.Clear();
            ForeignYields.Clear();
            ForeignBodyOwnership.ClearAll();
            LocalThirdPersonModeKnown = false;
            LocalThirdPersonModeActive = false;
        }

        /// <summary>
        /// Registers the profile's pack once. A missing manifest is marked permanent and logged
        /// once. A read failure is logged on every call and retried on the next. A pack that is
        /// already registered counts as success.
        /// </summary>
        private static bool EnsurePackRegistered(TpWeaponProfile profile)
        {
            if (profile == null) return false;
            if (profile.PackRegistered) return true;
            if (profile.ManifestMissingPermanent) return false;

            // Packs ship in the host assembly's directory unless the profile names its own root.
            string assetRoot = profile.AssetRoot
                               ?? Path.GetDirectoryName(typeof(BetterArmory.Plugin).Assembly.Location)
                               ?? string.Empty;
            // If the assembly location has no directory the root is empty, so the path is the bare
            // file name, resolved against the working directory.
            string manifestPath = Path.Combine(assetRoot, profile.ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                profile.ManifestMissingPermanent = true;
                if (!profile.MissingManifestLogged)
                {
                    profile.MissingManifestLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] {profile.ConfigId} manifest not found: {manifestPath}");
                }
                return false;
            }

            string manifestJson;
            try
            {
                manifestJson = File.ReadAllText(manifestPath);
            }
            catch (Exception exception)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] {profile.ConfigId} manifest read failed: {exception.Message}");
                return false;
            }

            var pack = new InteractionAnimationPackDefinition
            {
                PackId = profile.PackId,
                Version = "1.1.2",
                AssetRootPath = assetRoot,
                Interactions = new[]
                {
                    new InteractionAnimationDefinition
                    {
                        InteractionId = profile.InteractionId,
                        PresentationKind = InteractionAnimationPresentationKind.Replica,
                        ManifestJson = manifestJson
                    }
                }
            };
            if (!LCInteractionAnimationAPI.TryRegisterInteractionPack(pack, out string reason))
            {
                // This pack id is already registered, so the profile is marked registered without
                // registering it again.
                if (string.Equals(reason, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
                {
                    profile.PackRegistered = true;
                    return true;
                }

                if (!profile.RegistrationFailureLogged)
                {
                    profile.RegistrationFailureLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.TP] {profile.ConfigId} pack registration failed: {reason}");
                }
                return false;
            }

            profile.PackRegistered = true;
            profile.RegistrationFailureLogged = false;
            BetterArmory.Plugin.Log?.LogInfo($"[CyviMexs.TP] registered {profile.PackDisplayName} pack.");
            return true;
        }
    }
}
