/*
 * Runs the first-person presentation of held weapons for the local player: it starts an arms
 * animation session through the interaction animation API, hides the weapon's normal held
 * renderers, and drives a separate prop model found under the arms. Equip, pocket and discard
 * postfixes start and end sessions. TickLocalPlayer watches for sessions the library ended,
 * foreign body owners and self-heal restarts with an escalating back-off. The LateUpdate postfix
 * applies prop tuning, chainsaw wall lift and bite, left-hand anchoring and finger poses. All
 * state is static and describes at most one session (_activeHandle, _activeWeapon,
 * _activeProfile), which ClearInteractionState resets as a unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Drives the first-person arm and prop animations of held weapons through the interaction animation API.
    /// Interaction manifests and finger pose files are read from beside the consumer assembly.
    /// </summary>
    [HarmonyPatch]
    public static class WeaponFirstPersonAnimation
    {
        /// <summary>
        /// Rig paths for the two IK targets and the arm and hand bones. FindRigTransform tries each
        /// full path, then shorter forms of it, then the bare name passed alongside, so a rig whose
        /// hierarchy differs still resolves as long as the names match.
        /// </summary>
        private const string LeftArmTargetPath = "metarig/spine.003/RigArms/LeftArm/ArmsLeftArm_target";
        private const string RightArmTargetPath = "metarig/spine.003/RigArms/RightArm/ArmsRightArm_target";
        private const string LeftArmUpperPath = "metarig/spine.003/shoulder.L/arm.L_upper";
        private const string LeftArmLowerPath = "metarig/spine.003/shoulder.L/arm.L_upper/arm.L_lower";
        private const string LeftHandPath = "metarig/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L";
        private const string RightHandPath = "metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";
        /// <summary>
        /// Minimum spacing between throttled diagnostic lines, shared by the finger-curl-live and
        /// lh-diag logs. With 2 seconds, at most one line of each kind is written per two seconds
        /// of scaled game time.
        /// </summary>
        private const float LeftHandGunAnchorDiagIntervalSeconds = 2f;
        // Diagnostics switch: gates the finger-curl-live, finger-skin-diag and lh-diag lines.
        internal static bool FingerCurlDiagnostics = false;
        // How far the left-hand target is pulled toward the pump; 0 = no pull.
        private const float LeftHandPumpPullMeters = 0f;
        /// <summary>
        /// Per-axis tolerance used when comparing the prop's measured local bounds with the
        /// landmark model bounds. 0.005 m is 5 mm: a measured width of 0.103 against an expected
        /// 0.100 passes, while 0.106 fails, and a failure turns off every landmark-based
        /// computation (bar, bore, wall-lift probe).
        /// </summary>
        private const float PropLandmarkFrameToleranceMeters = 0.005f;
        /// <summary>
        /// Game object whose renderers are currently cached in _heldVisualRenderers; setting it to
        /// null forces HideHeldVisuals to collect them again.
        /// </summary>
        private static GameObject _heldVisualsOwner;
        /// <summary>
        /// Limits the "start rejected" warning to one until a start succeeds, which clears it.
        /// </summary>
        private static bool _startFailureLogged;
        /// <summary>
        /// Limits arms trigger rejection warnings to one per session; cleared on each successful
        /// start.
        /// </summary>
        private static bool _armsTriggerRejectionLogged;
        /// <summary>
        /// True from a graceful exit the library accepted until ClearInteractionState. While set,
        /// weapon events are ignored and the tick keeps tuning the prop but no longer hides visuals
        /// or checks the held item.
        /// </summary>
        private static bool _exitRequested;
        /// <summary>
        /// One profile per weapon. ConfigId is matched against the weapon's FpConfigId; PackId,
        /// InteractionId and ManifestFileName feed registration and start; Arms names go to the
        /// arms animation through the API and Prop names go to the prop's own Animator. This
        /// profile is also the fallback that ProfileFor returns for an unknown id, and it is the
        /// only built-in one with a LeftHandAnchorChildName, which enables the left-hand gun
        /// anchor.
        /// </summary>
        private static readonly FpWeaponProfile HeavyShotgunFpProfile = new FpWeaponProfile {
            ConfigId = "heavy_shotgun",
            PackId = "y4ngz.upgrades.heavyshotgun.fp",
            InteractionId = "y4ngz.heavy_shotgun.livebody",
            ManifestFileName = "y4ngz-interactions-heavyshotgun-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Heavy Shotgun First Person",
            ArmsFireTrigger = "Y4NGZ_HeavyShotgun_Fire",
            ArmsReloadTrigger = "Y4NGZ_HeavyShotgun_Reload",
            ArmsReloadRoundsTriggerPrefix = "Y4NGZ_HeavyShotgun_Reload",
            PropNameSubstring = "Y4NGZ_FPSHeavyShotgunProp",
            PropFireTrigger = "Y4NGZ_HeavyShotgunProp_Fire",
            PropReloadTrigger = "Y4NGZ_HeavyShotgunProp_Reload",
            PropReloadRoundsTriggerPrefix = "Y4NGZ_HeavyShotgunProp_Reload",
            LeftHandAnchorChildName = "pump",
            FingerPosesFileName = "y4ngz-heavyshotgun-fp-finger-poses.json",
            PropMaterial = WeaponVisuals.GetHeavyShotgunMaterial
        };
        /// <summary>
        /// The only built-in profile with draw triggers; TryPlayEquipDraw fires both right after a
        /// session starts.
        /// </summary>
        private static readonly FpWeaponProfile RevolverFpProfile = new FpWeaponProfile {
            ConfigId = "revolver",
            PackId = "y4ngz.upgrades.revolver.fp",
            InteractionId = "y4ngz.revolver.livebody",
            ManifestFileName = "y4ngz-interactions-revolver-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Revolver First Person",
            ArmsFireTrigger = "Y4NGZ_Revolver_Fire",
            ArmsReloadTrigger = "Y4NGZ_Revolver_Reload",
            ArmsDrawTrigger = "Y4NGZ_Revolver_Draw",
            PropNameSubstring = "Y4NGZ_FPSRevolverProp",
            PropFireTrigger = "Y4NGZ_RevolverProp_Fire",
            PropReloadTrigger = "Y4NGZ_RevolverProp_Reload",
            PropDrawTrigger = "Y4NGZ_RevolverProp_Draw",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "y4ngz-revolver-fp-finger-poses.json",
            PropMaterial = () => WeaponVisuals.GetMaterial("revolver")
        };
        /// <summary>
        /// No fire triggers: firing is driven by the two bool parameters through
        /// SetContinuousFiring. It supplies a single material, which InitializeResolvedProp uses
        /// because PropMaterials is unset.
        /// </summary>
        private static readonly FpWeaponProfile FlamethrowerFpProfile = new FpWeaponProfile {
            ConfigId = "flame_thrower",
            PackId = "y4ngz.upgrades.flamethrower.fp",
            InteractionId = "y4ngz.flamethrower.livebody",
            ManifestFileName = "y4ngz-interactions-flamethrower-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Flamethrower First Person",
            ArmsReloadTrigger = "Y4NGZ_Flamethrower_Reload",
            ArmsFiringBool = "Y4NGZ_Flamethrower_Firing",
            PropNameSubstring = "Y4NGZ_FPSFlamethrowerProp",
            PropReloadTrigger = "Y4NGZ_FlamethrowerProp_Reload",
            PropFiringBool = "Y4NGZ_FlamethrowerProp_Firing",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "y4ngz-flamethrower-fp-finger-poses.json",
            PropMaterial = FlamethrowerContentAssets.LoadRuntimeWeaponMaterial
        };
        /// <summary>
        /// From here on profiles supply PropMaterials, which InitializeResolvedProp prefers over
        /// PropMaterial. The empty-reload triggers are used when a reload starts with wasEmpty set.
        /// </summary>
        private static readonly FpWeaponProfile MX16A4FpProfile = new FpWeaponProfile {
            ConfigId = "mx16a4",
            PackId = "y4ngz.upgrades.mx16a4.fp",
            InteractionId = "y4ngz.mx16a4.livebody",
            ManifestFileName = "y4ngz-upgrades-mx16a4-livebody.manifest.json",
            PackDisplayName = "Y4NGZ MX16A4 First Person",
            ArmsFireTrigger = "Y4NGZ_MX16A4_Fire",
            ArmsReloadTrigger = "Y4NGZ_MX16A4_Reload",
            ArmsReloadEmptyTrigger = "Y4NGZ_MX16A4_ReloadEmpty",
            PropNameSubstring = "Y4NGZ_FPSMX16A4Prop",
            PropFireTrigger = "Y4NGZ_MX16A4Prop_Fire",
            PropReloadTrigger = "Y4NGZ_MX16A4Prop_Reload",
            PropReloadEmptyTrigger = "Y4NGZ_MX16A4Prop_ReloadEmpty",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "y4ngz-mx16a4-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("mx16a4")
        };
        /// <summary>
        /// Has both an empty reload and a rounds prefix. A non-empty reload with roundsDrawn 3
        /// sends the prefix plus "3" to arms and prop, overriding the plain reload triggers; an
        /// empty reload uses the empty triggers and skips the prefix.
        /// </summary>
        private static readonly FpWeaponProfile Kar98KFpProfile = new FpWeaponProfile {
            ConfigId = "kar98k",
            PackId = "y4ngz.upgrades.kar98k.fp",
            InteractionId = "y4ngz.kar98k.livebody",
            ManifestFileName = "y4ngz-upgrades-kar98k-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Kar98K First Person",
            ArmsFireTrigger = "Y4NGZ_Kar98K_Fire",
            ArmsReloadTrigger = "Y4NGZ_Kar98K_Reload1",
            ArmsReloadEmptyTrigger = "Y4NGZ_Kar98K_ReloadEmpty",
            ArmsReloadRoundsTriggerPrefix = "Y4NGZ_Kar98K_Reload",
            PropNameSubstring = "Y4NGZ_FPSKar98KProp",
            PropFireTrigger = "Y4NGZ_Kar98KProp_Fire",
            PropReloadTrigger = "Y4NGZ_Kar98KProp_Reload1",
            PropReloadEmptyTrigger = "Y4NGZ_Kar98KProp_ReloadEmpty",
            PropReloadRoundsTriggerPrefix = "Y4NGZ_Kar98KProp_Reload",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "y4ngz-kar98k-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("kar98k")
        };
        /// <summary>
        /// Defines a separate prop fire-empty trigger, so OnWeaponFired with magazineNowEmpty sends
        /// it to the prop while the arms still get the plain fire trigger.
        /// </summary>
        private static readonly FpWeaponProfile X18FpProfile = new FpWeaponProfile {
            ConfigId = "x18",
            PackId = "y4ngz.upgrades.x18.fp",
            InteractionId = "y4ngz.x18.livebody",
            ManifestFileName = "y4ngz-upgrades-x18-livebody.manifest.json",
            PackDisplayName = "Y4NGZ X18 First Person",
            ArmsFireTrigger = "Y4NGZ_X18_Fire",
            ArmsReloadTrigger = "Y4NGZ_X18_Reload",
            ArmsReloadEmptyTrigger = "Y4NGZ_X18_ReloadEmpty",
            PropNameSubstring = "Y4NGZ_FPSX18Prop",
            PropFireTrigger = "Y4NGZ_X18Prop_Fire",
            PropFireEmptyTrigger = "Y4NGZ_X18Prop_FireEmpty",
            PropReloadTrigger = "Y4NGZ_X18Prop_Reload",
            PropReloadEmptyTrigger = "Y4NGZ_X18Prop_ReloadEmpty",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "y4ngz-x18-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("x18")
        };
        /// <summary>
        /// With an empty arms reload trigger, a non-empty reload sends nothing to the arms (blank
        /// names are skipped) while the prop still gets its reload trigger; both fire variants map
        /// to the same prop trigger.
        /// </summary>
        private static readonly FpWeaponProfile Rpg7FpProfile = new FpWeaponProfile {
            ConfigId = "rpg7",
            PackId = "y4ngz.upgrades.rpg7.fp",
            InteractionId = "y4ngz.rpg7.livebody",
            ManifestFileName = "ba-rpg7-livebody.manifest.json",
            PackDisplayName = "Y4NGZ RPG-7 First Person",
            ArmsFireTrigger = "Y4NGZ_RPG7_Fire",
            ArmsReloadTrigger = string.Empty,
            ArmsReloadEmptyTrigger = "Y4NGZ_RPG7_ReloadEmpty",
            PropNameSubstring = "Y4NGZ_FPSRPG7Prop",
            PropFireTrigger = "FireOut",
            PropFireEmptyTrigger = "FireOut",
            PropReloadTrigger = "Reload",
            PropReloadEmptyTrigger = "Reload",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-rpg7-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("rpg7")
        };
        /// <summary>
        /// The only profile with WallLift set, which turns on wall lift, bite, left-hand
        /// re-anchoring and the chainsaw animator parameters in the LateUpdate tick.
        /// TickLocalPlayerLateUpdate also caches the bar segment for this profile by reference.
        /// </summary>
        private static readonly FpWeaponProfile ChainsawFpProfile = new FpWeaponProfile {
            ConfigId = "chainsaw",
            PackId = "y4ngz.upgrades.chainsaw.fp",
            InteractionId = "y4ngz.chainsaw.livebody",
            ManifestFileName = "ba-chainsaw-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Chainsaw First Person",
            ArmsFireTrigger = string.Empty,
            ArmsReloadTrigger = "Y4NGZ_Chainsaw_Pull",
            ArmsFiringBool = "Y4NGZ_Chainsaw_Revving",
            PropNameSubstring = "Y4NGZ_FPSChainsawProp",
            PropFireTrigger = string.Empty,
            PropReloadTrigger = "Pull",
            PropFiringBool = "Revving",
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-chainsaw-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("chainsaw"),
            WallLift = true
        };
        /// <summary>
        /// Melee profile: OnWeaponFired would send the swing trigger to the arms, while all prop
        /// names are empty, so the prop animator receives nothing.
        /// </summary>
        private static readonly FpWeaponProfile FireAxeFpProfile = new FpWeaponProfile {
            ConfigId = "fireaxe",
            PackId = "y4ngz.upgrades.fireaxe.fp",
            InteractionId = "y4ngz.fireaxe.livebody",
            ManifestFileName = "ba-fireaxe-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Fire Axe First Person",
            ArmsFireTrigger = "Y4NGZ_FireAxeFP_Swing",
            ArmsReloadTrigger = string.Empty,
            ArmsFiringBool = string.Empty,
            PropNameSubstring = "Y4NGZ_FPSFireAxeProp",
            PropFireTrigger = string.Empty,
            PropReloadTrigger = string.Empty,
            PropFiringBool = string.Empty,
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-fireaxe-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("fireaxe"),
            WallLift = false
        };
        /// <summary>
        /// Same layout as the fire axe: an arms swing trigger only, and no prop animation
        /// parameters.
        /// </summary>
        private static readonly FpWeaponProfile CrowbarFpProfile = new FpWeaponProfile {
            ConfigId = "crowbar",
            PackId = "y4ngz.upgrades.crowbar.fp",
            InteractionId = "y4ngz.crowbar.livebody",
            ManifestFileName = "ba-crowbar-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Crowbar First Person",
            ArmsFireTrigger = "Y4NGZ_CrowbarFP_Swing",
            ArmsReloadTrigger = string.Empty,
            ArmsFiringBool = string.Empty,
            PropNameSubstring = "Y4NGZ_FPSCrowbarProp",
            PropFireTrigger = string.Empty,
            PropReloadTrigger = string.Empty,
            PropFiringBool = string.Empty,
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-crowbar-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("crowbar"),
            WallLift = false
        };
        /// <summary>
        /// No arms trigger of any kind, so a swing can reach the arms only through PlayMeleeSwing
        /// with a trigger name supplied by the caller.
        /// </summary>
        private static readonly FpWeaponProfile MacheteFpProfile = new FpWeaponProfile {
            ConfigId = "machete",
            PackId = "y4ngz.upgrades.machete.fp",
            InteractionId = "y4ngz.machete.livebody",
            ManifestFileName = "ba-machete-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Machete First Person",
            ArmsFireTrigger = string.Empty,
            ArmsReloadTrigger = string.Empty,
            ArmsFiringBool = string.Empty,
            PropNameSubstring = "Y4NGZ_FPSMacheteProp",
            PropFireTrigger = string.Empty,
            PropReloadTrigger = string.Empty,
            PropFiringBool = string.Empty,
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-machete-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("machete"),
            WallLift = false
        };
        /// <summary>
        /// Only the arms firing bool is set; the prop bool is empty, so SetContinuousFiring leaves
        /// the prop animator alone.
        /// </summary>
        private static readonly FpWeaponProfile ExtinguisherFpProfile = new FpWeaponProfile {
            ConfigId = "extinguisher",
            PackId = "y4ngz.upgrades.extinguisher.fp",
            InteractionId = "y4ngz.extinguisher.livebody",
            ManifestFileName = "ba-extinguisher-livebody.manifest.json",
            PackDisplayName = "Y4NGZ Extinguisher First Person",
            ArmsFireTrigger = string.Empty,
            ArmsReloadTrigger = string.Empty,
            ArmsFiringBool = "Y4NGZ_ExtinguisherFP_Spraying",
            PropNameSubstring = "Y4NGZ_FPSExtinguisherProp",
            PropFireTrigger = string.Empty,
            PropReloadTrigger = string.Empty,
            PropFiringBool = string.Empty,
            LeftHandAnchorChildName = null,
            FingerPosesFileName = "ba-extinguisher-fp-finger-poses.json",
            PropMaterials = () => WeaponModelRuntimeAssets.LoadWeaponMaterials("extinguisher"),
            WallLift = false
        };
        /// <summary>
        /// Built-in profiles, searched before _externalProfiles by ProfileFor, so a built-in
        /// ConfigId always wins over an extender using the same id. PreloadPacks and OnDisconnected
        /// walk this list and then the extender list.
        /// </summary>
        private static readonly FpWeaponProfile[] FpProfiles = {
            HeavyShotgunFpProfile,
            RevolverFpProfile,
            FlamethrowerFpProfile,
            MX16A4FpProfile,
            Kar98KFpProfile,
            X18FpProfile,
            Rpg7FpProfile,
            ChainsawFpProfile,
            FireAxeFpProfile,
            CrowbarFpProfile,
            MacheteFpProfile,
            ExtinguisherFpProfile
        };

        /// <summary>
        /// Profile of the current or most recent session. It starts non-null so code reading it
        /// before any session still works. EnsurePackRegistered, EnsureFingerPosesLoaded and
        /// ResolvePropRoot read it implicitly, which is why PreloadProfile swaps it temporarily.
        /// </summary>
        private static FpWeaponProfile _activeProfile = HeavyShotgunFpProfile;
        /// <summary>
        /// Handle of the single live session; Empty means none. Most entry points check IsValid
        /// first and then ask the API whether the session is still active, because the library can
        /// end it on its own.
        /// </summary>
        private static InteractionAnimationHandle _activeHandle = InteractionAnimationHandle.Empty;
        /// <summary>
        /// Weapon the session was started for; compared through SameWeapon, never by reference.
        /// </summary>
        private static IY4NGZFpWeapon _activeWeapon;
        /// <summary>
        /// Set before subscribing, so the InteractionEnded handler is attached at most once, and a
        /// failed subscription is not retried.
        /// </summary>
        private static bool _interactionEndedHooked;
        /// <summary>
        /// True while this class stops the session itself. OnInteractionEnded ignores any event
        /// that arrives for that stop, so own stops never count toward the self-heal back-off.
        /// </summary>
        private static bool _internalStopInProgress;

        // ── FP self-heal back-off ──
        // A session that dies after presenting for under a second is treated as external pressure.
        // Instead of re-presenting right away, record the short stop and hold off re-presenting
        // for an escalating cooldown, so repeated stops cannot flip the presentation every few frames.
        private const float SelfHealBaseCooldownSeconds = 1f;
        /// <summary>
        /// Cap for the doubling cooldown: 1, 2, 4, 8 seconds, then it stays at 8.
        /// </summary>
        private const float SelfHealMaxCooldownSeconds = 8f;
        // Sessions presenting for less than this count as short stops.
        private const float SelfHealShortSessionSeconds = 1f;
        // This many short stops in a row stops self-heal until the item is re-equipped.
        private const int SelfHealMaxConsecutiveShortStops = 3;

        /// <summary>
        /// Unscaled time at which the current session started. NoteExternalStop subtracts it to
        /// measure the session length, so pause and time scale do not change what counts as short.
        /// </summary>
        private static float _sessionStartedUnscaledTime;
        /// <summary>
        /// Self-heal starts are deferred while Time.unscaledTime is below this value.
        /// </summary>
        private static float _selfHealBlockedUntilUnscaledTime;
        /// <summary>
        /// Cooldown added to the current time on each external stop; doubled by repeated short
        /// stops.
        /// </summary>
        private static float _selfHealCooldownSeconds = SelfHealBaseCooldownSeconds;
        /// <summary>
        /// Number of short-lived sessions in a row; any session lasting at least
        /// SelfHealShortSessionSeconds resets it to zero.
        /// </summary>
        private static int _selfHealConsecutiveShortStops;
        /// <summary>
        /// Set on the third short stop in a row; cleared only by ResetSelfHealState (equip, held
        /// item change, own stop or exit, foreign owner released).
        /// </summary>
        private static bool _selfHealDisabledUntilReequip;
        /// <summary>
        /// Ensures one "self_heal_deferred" line per cooldown window; NoteExternalStop clears it
        /// when a new window starts.
        /// </summary>
        private static bool _selfHealDeferralLoggedThisWindow;
        /// <summary>
        /// Handle whose stop was already handled, so a stop is not counted twice when both
        /// InteractionEnded and the tick's auto-stop detection see it.
        /// </summary>
        private static InteractionAnimationHandle _selfHealNotedStopHandle = InteractionAnimationHandle.Empty;
        /// <summary>
        /// Last held object seen by TrackSelfHealHold; a different object resets the back-off.
        /// </summary>
        private static GrabbableObject _selfHealTrackedGrabbable;
        /// <summary>
        /// Resolves the profile in a fixed order: built-ins, then extenders, then the heavy shotgun
        /// fallback. A dead weapon yields a null id, which matches no profile (extender ids are
        /// never null or empty), so it also gets the fallback.
        /// </summary>
        private static FpWeaponProfile ProfileFor(IY4NGZFpWeapon weapon)
        {
            string configId = IsAlive(weapon) ? weapon.FpConfigId : null;
            foreach (FpWeaponProfile profile in FpProfiles)
                if (string.Equals(profile.ConfigId, configId, StringComparison.Ordinal))
                    return profile;
            for (int i = 0; i < _externalProfiles.Count; i++)
                if (string.Equals(_externalProfiles[i].ConfigId, configId, StringComparison.Ordinal))
                    return _externalProfiles[i];
            return HeavyShotgunFpProfile;
        }

        // ── Extender profile registry ──

        private static readonly List<FpWeaponProfile> _externalProfiles = new List<FpWeaponProfile>();

        /// <summary>Register (or replace) an extender weapon profile, one entry per FpConfigId.</summary>
        internal static void AddExternalProfile(FpWeaponProfile profile)
        {
            // Null or id-less profiles are dropped silently. An entry with the same id is replaced
            // in place, keeping one entry per id; the new object carries its own PackRegistered
            // flag, so its pack is registered again on next use.
            if (profile == null || string.IsNullOrEmpty(profile.ConfigId)) return;
            for (int i = 0; i < _externalProfiles.Count; i++)
            {
                if (!string.Equals(_externalProfiles[i].ConfigId, profile.ConfigId, StringComparison.Ordinal))
                    continue;
                _externalProfiles[i] = profile;
                return;
            }
            _externalProfiles.Add(profile);
        }

        /// <summary>
        /// Linear scan of the extender list; used only by ShouldSelfHealFirstPersonSession.
        /// </summary>
        private static bool IsExternalProfile(string configId)
        {
            for (int i = 0; i < _externalProfiles.Count; i++)
                if (string.Equals(_externalProfiles[i].ConfigId, configId, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// True when the API reports any active interaction for the player, whether started here or
        /// by another consumer; a null player gives false.
        /// </summary>
        internal static bool ApiOwnsPlayerBody(PlayerControllerB player)
        {
            return player != null && ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI.TryGetActiveInteraction(player, out _);
        }

        /// <summary>
        /// A weapon counts as alive while its grabbable compares unequal to null; with Unity's
        /// equality a destroyed grabbable also fails this check.
        /// </summary>
        private static bool IsAlive(IY4NGZFpWeapon weapon)
        {
            return weapon != null && weapon.FpGrabbable != null;
        }

        /// <summary>
        /// Compares the underlying grabbables, so two references to the same weapon match. A dead
        /// side always gives false, so a null _activeWeapon never matches anything.
        /// </summary>
        private static bool SameWeapon(IY4NGZFpWeapon a, IY4NGZFpWeapon b)
        {
            if (!IsAlive(a) || !IsAlive(b))
                return false;
            return a.FpGrabbable == b.FpGrabbable;
        }

        internal static void PreloadPacks()
        {
            // Each PreloadProfile call overwrites _activeProfile; the finally block puts back the
            // profile of any running session even if a preload throws.
            FpWeaponProfile previous = _activeProfile;
            try
            {
                foreach (FpWeaponProfile profile in FpProfiles)
                    PreloadProfile(profile);
                for (int i = 0; i < _externalProfiles.Count; i++)
                    PreloadProfile(_externalProfiles[i]);
            }
            finally
            {
                _activeProfile = previous;
            }
        }

        private static void PreloadProfile(FpWeaponProfile profile)
        {
            // EnsurePackRegistered takes no argument and reads _activeProfile, so the profile is
            // installed here first. A missing manifest stops the preload and marks the profile so
            // later starts skip disk checks.
            _activeProfile = profile;
            if (!EnsurePackRegistered())
                return;

            // Preload failures are logged on every call, unlike registration failures, which are
            // logged once per profile.
            if (!LCInteractionAnimationAPI.TryPreloadInteractionAssets(profile.PackId, profile.InteractionId, out string error))
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] preload failed ({profile.ConfigId}): {error}");
        }

        /// <summary>
        /// Live tuning: while PropTuningLiveOverride is true, GetEffectivePropTuning returns these
        /// three values instead of the config ones; PersistLiveTuningToConfig copies them into the
        /// config.
        /// </summary>
        public static bool PropTuningLiveOverride { get; set; }
        public static Vector3 PropPosDeltaLive { get; set; } = Vector3.zero;
        public static Vector3 PropRotDeltaLive { get; set; } = Vector3.zero;
        public static float PropScaleMultLive { get; set; } = 1f;
        /// <summary>
        /// Prop animator, found together with the prop root and cleared with the rest of the prop
        /// state.
        /// </summary>
        private static Animator _propAnimator;
        private static Transform _propRoot;
        /// <summary>
        /// Prop root local pose captured once when the prop is first resolved, before tuning.
        /// Tuning, lift and bite are always applied on top of these base values, so repeated frames
        /// never accumulate offsets.
        /// </summary>
        private static Vector3 _propBaseLocalPosition;
        private static Quaternion _propBaseLocalRotation = Quaternion.identity;
        private static Vector3 _propBaseLocalScale = Vector3.one;
        /// <summary>
        /// Muzzle point in prop-root space estimated from the prop bounds; valid only when
        /// _hasPropMuzzleLocal is true.
        /// </summary>
        private static Vector3 _propMuzzleLocal;
        private static bool _hasPropMuzzleLocal;
        /// <summary>
        /// True only when the prop's measured bounds match the landmark model bounds within
        /// tolerance; the bar constants, bore and wall-lift probe are used only in that case.
        /// </summary>
        private static bool _propRootIsLandmarkFrame;

        // Chainsaw wall lift: the first-person prop is tilted up around its parent when the bar
        // would run into the world, and the left hand is re-anchored onto the lifted prop.
        private static float _chainsawWallLift;
        /// <summary>
        /// Revving flag written by SetChainsawRevving and read by the wall lift and bite each
        /// LateUpdate.
        /// </summary>
        private static bool _chainsawRevving;
        /// <summary>
        /// Left hand pose relative to the unlifted prop, captured by ApplyChainsawWallLift each
        /// frame and consumed once by ReanchorChainsawLeftHand.
        /// </summary>
        private static Vector3 _chainsawLeftHandRestLocal;
        private static Quaternion _chainsawLeftHandRestLocalRotation = Quaternion.identity;
        private static bool _chainsawLeftHandRestValid;

        // Bite: an additive overlay on the tuned prop and arms poses, applied after the
        // wall lift and undone at the start of the next LateUpdate.
        private static float _chainsawBiteContactAt = -1f;
        /// <summary>
        /// World contact point of the latest contact; the time field above is -1 when no contact is
        /// recorded.
        /// </summary>
        private static Vector3 _chainsawBiteContact;
        /// <summary>
        /// Cut interval passed with the contact; IsContactPoseHeld combines it with the contact
        /// time to decide whether the pose is still held.
        /// </summary>
        private static float _chainsawBiteInterval;
        /// <summary>
        /// Set by each contact note and cleared by the next ApplyChainsawBite, so every contact
        /// recomputes the push target exactly once.
        /// </summary>
        private static bool _chainsawBiteNewTick;
        // Strength of the current held contact.
        private static float _chainsawContactScale;
        /// <summary>
        /// Kind of the latest contact, kept for the bite-start log line.
        /// </summary>
        private static ChainsawContactKind _chainsawContactKind;
        /// <summary>
        /// Envelope, pulse and push are stepped by ApplyChainsawBite through ChainsawContactRules
        /// and combined into the bite offset.
        /// </summary>
        private static float _chainsawBiteEnvelope;
        private static float _chainsawBitePulse;
        private static float _chainsawBitePush;
        /// <summary>
        /// Held state from the previous bite step; a false-to-true change marks a bite start, and
        /// the value is also what the contact bool parameter reports.
        /// </summary>
        private static bool _chainsawBiteHeld;
        /// <summary>
        /// Pitch of the current bite offset, reset to zero at the start of every bite step; a
        /// non-zero value makes the left hand re-anchor even without wall lift.
        /// </summary>
        private static float _chainsawContactPitch;
        // What the animator last received; both are resent only on change.
        private static bool _chainsawFpContactSent;
        /// <summary>
        /// False until the first send, so the contact bool is sent once even when its first value
        /// is false.
        /// </summary>
        private static bool _chainsawFpContactSentValid;
        /// <summary>
        /// NaN makes the first comparison fail, so the lift float is always sent once per prop.
        /// </summary>
        private static float _chainsawFpLiftSent = float.NaN;
        // Arms remembered across the bite shift so it can be undone exactly.
        private static Transform _chainsawBiteArms;
        /// <summary>
        /// Arms local position before and after the bite shift; the restore applies only if the
        /// arms still sit at the shifted value, so a pose changed in between is not overwritten.
        /// </summary>
        private static Vector3 _chainsawBiteArmsBaseLocal;
        private static Vector3 _chainsawBiteArmsShiftedLocal;

        // Bar segment cached relative to the camera in the last LateUpdate.
        private static GrabbableObject _chainsawBarCacheItem;
        /// <summary>
        /// Camera the cached bar points are stored relative to; a null camera disables the cache.
        /// </summary>
        private static Transform _chainsawBarCacheView;
        /// <summary>
        /// Bar base and tip in camera space, refreshed at the end of each chainsaw LateUpdate.
        /// </summary>
        private static Vector3 _chainsawBarCacheBaseLocal;
        private static Vector3 _chainsawBarCacheTipLocal;
        /// <summary>
        /// Frame the cache was written; compared with Time.frameCount to reject stale entries.
        /// </summary>
        private static int _chainsawBarCacheFrame;
        /// <summary>
        /// Cache age limit in frames: written at frame 100, it serves frames 100 to 102, and frame
        /// 103 falls back to reading the prop.
        /// </summary>
        private const int ChainsawBarCacheMaxFrames = 2;
        /// <summary>
        /// Bar base and tip in landmark-frame prop coordinates. The bar vector is (0, 0.0208,
        /// 0.3711), about 0.372 m long and almost along local +z; these points are used only when
        /// _propRootIsLandmarkFrame is true.
        /// </summary>
        private static readonly Vector3 ChainsawBarBaseLocal = new Vector3(0.0698f, 0.0416f, 0.3843f);
        private static readonly Vector3 ChainsawBarTipLocal = new Vector3(0.0698f, 0.0624f, 0.7554f);
        /// <summary>
        /// Shared non-allocating hit buffer for all three lift probes; hits beyond eight are
        /// dropped. The two parallel arrays hold the bar probe's colliders and lift angles until
        /// the down probe consumes them.
        /// </summary>
        private static readonly RaycastHit[] ChainsawWallLiftHits = new RaycastHit[8];
        private static readonly Collider[] ChainsawWallLiftBarColliders = new Collider[8];
        private static readonly float[] ChainsawWallLiftBarDegrees = new float[8];

        /// <summary>
        /// The shotgun particle transform that UpdateMuzzleParticlePose moves, with its original
        /// local pose so it can be restored at session end or when another particle takes its
        /// place.
        /// </summary>
        private static Transform _muzzleParticleTransform;
        private static Vector3 _muzzleParticleOriginalLocalPosition;
        private static Quaternion _muzzleParticleOriginalLocalRotation = Quaternion.identity;
        private static bool _muzzleParticleOriginalCaptured;

        /// <summary>
        /// Prop root the rig cache was resolved for; a different prop root triggers a new resolve.
        /// </summary>
        private static Transform _leftHandGunAnchorCachedPropRoot;
        /// <summary>
        /// IK targets and arm bones found under the arms root; all must be present for the cache to
        /// count as resolved.
        /// </summary>
        private static Transform _leftArmIkTarget;
        private static Transform _rightArmIkTarget;
        private static Transform _leftArmUpperBone;
        private static Transform _leftArmLowerBone;
        private static Transform _leftHandBone;
        private static Transform _rightHandBone;
        /// <summary>
        /// Child of the prop named by LeftHandAnchorChildName, looked up only when the profile sets
        /// one.
        /// </summary>
        private static Transform _pumpTransform;
        /// <summary>
        /// Resolve state for the current prop root, so the rig search runs once per attach rather
        /// than every frame.
        /// </summary>
        private static bool _leftHandGunAnchorResolveAttempted;
        private static bool _leftHandGunAnchorResolved;
        /// <summary>
        /// Each of these two flags limits its warning to one per reset of the anchor state.
        /// </summary>
        private static bool _leftHandGunAnchorMissingLogged;
        private static bool _leftHandGunAnchorTickFailureLogged;
        /// <summary>
        /// Scaled time of the next allowed lh-diag line.
        /// </summary>
        private static float _nextLeftHandGunAnchorDiagTime;

        /// <summary>
        /// Rocket seat cache: renderers found once per prop root, the last visibility applied so
        /// redundant writes are skipped, and a retry time that throttles prop lookups while no prop
        /// is found.
        /// </summary>
        private static Transform _rocketSeatPropRoot;
        private static Renderer[] _rocketSeatPropRenderers;
        private static bool _rocketSeatPropVisibleKnown;
        private static bool _rocketSeatPropVisible;
        private static float _rocketSeatPropRetryAt;
        /// <summary>
        /// With 0.5 s, a missing prop is searched for at most twice per second of unscaled time.
        /// </summary>
        private const float RocketSeatPropRetrySeconds = 0.5f;

        /// <summary>
        /// Original enabled state of each renderer HideHeldVisuals turned off. Only the first state
        /// seen is recorded, so hiding again does not overwrite true with false; RestoreHeldVisuals
        /// applies and clears it.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> HiddenRendererStates = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Renderers of _heldVisualsOwner; empty means they must be collected again.
        /// </summary>
        private static Renderer[] _heldVisualRenderers = Array.Empty<Renderer>();

        internal static void OnWeaponFired(IY4NGZFpWeapon weapon, PlayerControllerB firedBy, bool magazineNowEmpty = false)
        {
            // Events are ignored for remote players, dead weapons or when the feature is off.
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(firedBy))
                return;

            // HasActiveInteractionFor also runs the session-lost path when the library has already
            // ended the session, so a fire event can be what notices a dead session.
            if (!HasActiveInteractionFor(weapon, firedBy))
                return;

            if (!string.IsNullOrWhiteSpace(_activeProfile.ArmsFireTrigger))
                FireArmsTrigger(_activeProfile.ArmsFireTrigger, "fire");

            // The empty variant is used only when the magazine is now empty and the profile
            // defines one; otherwise the plain fire trigger, which may be empty and is then
            // dropped by FirePropTrigger.
            string propTrigger = magazineNowEmpty && !string.IsNullOrWhiteSpace(_activeProfile.PropFireEmptyTrigger)
                ? _activeProfile.PropFireEmptyTrigger
                : _activeProfile.PropFireTrigger;
            FirePropTrigger(firedBy, propTrigger);
        }

        internal static void PlayMeleeSwing(IY4NGZFpWeapon weapon, PlayerControllerB holder, string armsTrigger)
        {
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(holder))
                return;

            if (!HasActiveInteractionFor(weapon, holder))
                return;

            // The caller picks the arms trigger instead of the profile; the prop animator is not
            // touched.
            if (!string.IsNullOrWhiteSpace(armsTrigger))
                FireArmsTrigger(armsTrigger, "melee");
        }

        internal static void OnWeaponReloadStarted(
            IY4NGZFpWeapon weapon,
            PlayerControllerB reloadedBy,
            bool wasEmpty = false,
            int roundsDrawn = 1,
            float playbackSpeed = 1f)
        {
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(reloadedBy))
                return;

            if (!HasActiveInteractionFor(weapon, reloadedBy))
                return;

            // An empty reload needs both wasEmpty and an arms empty trigger; the prop then uses
            // its own empty trigger if defined, else the plain reload. A revolver reload with
            // wasEmpty has no arms empty trigger, so both sides use the plain reload.
            bool emptyReload = wasEmpty && !string.IsNullOrWhiteSpace(_activeProfile.ArmsReloadEmptyTrigger);
            string armsTrigger = emptyReload ? _activeProfile.ArmsReloadEmptyTrigger : _activeProfile.ArmsReloadTrigger;
            string propTrigger = emptyReload && !string.IsNullOrWhiteSpace(_activeProfile.PropReloadEmptyTrigger)
                ? _activeProfile.PropReloadEmptyTrigger
                : _activeProfile.PropReloadTrigger;

            if (!emptyReload && !string.IsNullOrWhiteSpace(_activeProfile.ArmsReloadRoundsTriggerPrefix))
            {
                // Rounds are clamped to 1 through 4, so roundsDrawn 0 becomes 1 and 6 becomes 4,
                // and trigger names always end in a digit from 1 to 4.
                int rounds = Mathf.Clamp(roundsDrawn, 1, 4);
                armsTrigger = _activeProfile.ArmsReloadRoundsTriggerPrefix + rounds.ToString();
            }
            if (!emptyReload && !string.IsNullOrWhiteSpace(_activeProfile.PropReloadRoundsTriggerPrefix))
            {
                int rounds = Mathf.Clamp(roundsDrawn, 1, 4);
                propTrigger = _activeProfile.PropReloadRoundsTriggerPrefix + rounds.ToString();
            }

            // A blank arms trigger is skipped entirely, while the prop call runs regardless and
            // drops blank names itself.
            if (!string.IsNullOrWhiteSpace(armsTrigger))
                FireArmsTrigger(armsTrigger, "reload");
            FirePropTrigger(reloadedBy, propTrigger);

            // The API speed is set first; the prop animator copies it only if the API accepted it
            // and is set to 1 otherwise, so arms and prop stay in step. For 1.5: accepted gives
            // prop 1.5, rejected gives prop 1.
            if (playbackSpeed != 1f)
            {
                bool applied = InteractionPlaybackSpeed.TrySet(_activeHandle, playbackSpeed);
                if (_propAnimator != null)
                    _propAnimator.speed = applied ? playbackSpeed : 1f;
            }
        }

        internal static void OnWeaponReloadEnded(IY4NGZFpWeapon weapon)
        {
            // No enabled or local-player check here, only a live handle for the same weapon, so
            // speeds are reset even if the feature was switched off mid-reload.
            if (!_activeHandle.IsValid || !SameWeapon(_activeWeapon, weapon))
                return;

            InteractionPlaybackSpeed.TrySet(_activeHandle, 1f);
            if (_propAnimator != null)
                _propAnimator.speed = 1f;
        }

        internal static void SetContinuousFiring(IY4NGZFpWeapon weapon, PlayerControllerB firedBy, bool firing)
        {
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(firedBy))
                return;

            if (!HasActiveInteractionFor(weapon, firedBy))
                return;

            // The arms bool goes through the session handle; a blank name means the profile has no
            // arms firing state.
            if (!string.IsNullOrWhiteSpace(_activeProfile.ArmsFiringBool))
                LCInteractionAnimationAPI.TrySetInteractionBool(_activeHandle, _activeProfile.ArmsFiringBool, firing);

            if (!string.IsNullOrWhiteSpace(_activeProfile.PropFiringBool))
            {
                // The prop animator is resolved here as well, so a firing bool can be set even
                // before the LateUpdate tick has found the prop.
                Animator animator = ResolvePropAnimator(firedBy);
                if (animator != null)
                    animator.SetBool(_activeProfile.PropFiringBool, firing);
            }
        }

        internal static void SetChainsawRevving(IY4NGZFpWeapon weapon, PlayerControllerB holder, bool revving)
        {
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(holder))
                return;

            if (!HasActiveInteractionFor(weapon, holder))
                return;

            // Only stores the flag; the wall lift and bite read it in LateUpdate, and
            // ResetChainsawPose clears it.
            _chainsawRevving = revving;
        }

        internal static void NoteChainsawContactPose(
            Component weapon,
            PlayerControllerB holder,
            ChainsawContactKind kind,
            Vector3 contactPoint,
            float cutIntervalSeconds)
        {
            // The caller passes a Component; anything that is not a first-person weapon fails the
            // alive check and is ignored.
            IY4NGZFpWeapon fpWeapon = weapon as IY4NGZFpWeapon;
            if (!IsEnabled() || !IsAlive(fpWeapon) || !IsLocalPlayer(holder))
                return;

            if (!HasActiveInteractionFor(fpWeapon, holder))
                return;

            float kindScale = ChainsawContactRules.ContactPoseKindScale(kind);
            // Negated comparison so a zero, negative or NaN kind scale is rejected.
            if (!(kindScale > 0f))
                return;

            // Scaled Time.time, matching the clock ApplyChainsawBite uses to decide whether the
            // pose is still held.
            float now = Time.time;
            bool alreadyHeld = ChainsawContactRules.IsContactPoseHeld(now, _chainsawBiteContactAt, _chainsawBiteInterval);
            // The contact scale is merged with the previous one depending on whether the previous
            // contact is still held.
            _chainsawContactScale = ChainsawContactRules.ContactPoseMergeScale(_chainsawContactScale, alreadyHeld, kindScale);
            _chainsawContactKind = kind;
            _chainsawBiteContact = contactPoint;
            _chainsawBiteContactAt = now;
            _chainsawBiteInterval = cutIntervalSeconds;
            // Marks a fresh tick for the next ApplyChainsawBite, which recomputes the push target
            // and clears the flag.
            _chainsawBiteNewTick = true;
            ChainsawFirstPersonContact.NoteTick(kind == ChainsawContactKind.Creature);
        }

        internal static bool TryGetChainsawLiftFraction(Component weapon, out float fraction)
        {
            fraction = 0f;
            GrabbableObject item = weapon as GrabbableObject;
            // Fails unless the item is the local player's active chainsaw session with a visible
            // prop.
            if (item is null || !TryGetFirstPersonChainsawProp(item, out _, out _))
                return false;

            // Zero when the lift is at or below 0.01 degrees, else the rules' fraction of the
            // current lift.
            fraction = ChainsawLiftFraction();
            return true;
        }

        internal static void NoteChainsawContactTick(IY4NGZFpWeapon weapon, PlayerControllerB holder)
        {
            if (!IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(holder))
                return;

            if (!HasActiveInteractionFor(weapon, holder))
                return;

            // Records a non-creature tick without touching the bite pose fields.
            ChainsawFirstPersonContact.NoteTick(false);
        }

        internal static bool TryGetChainsawProbe(IY4NGZFpWeapon weapon, out bool contact, out Collider collider)
        {
            contact = false;
            collider = null;
            // Gives no probe for another weapon, after a graceful exit or without a session.
            if (!_activeHandle.IsValid || _exitRequested || !SameWeapon(_activeWeapon, weapon))
                return false;

            // A probe result older than IsProbeLive allows is treated as absent, and the out
            // values stay false and null.
            if (!ChainsawContactAudioRules.IsProbeLive(ChainsawFirstPersonContact.LastProbeFrame, Time.frameCount))
                return false;

            contact = ChainsawFirstPersonContact.InContact;
            collider = ChainsawFirstPersonContact.ProbeCollider;
            return true;
        }

        internal static void ReleaseChainsawCreatureContact(IY4NGZFpWeapon weapon)
        {
            if (!_activeHandle.IsValid || !SameWeapon(_activeWeapon, weapon))
                return;

            // Clearing the contact time and pending tick makes the pose count as not held on the
            // next bite step, so the envelope then decays; push and scale are left for that decay
            // to clear.
            _chainsawBiteContactAt = -1f;
            _chainsawBiteNewTick = false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void PostPlayerLateUpdate(PlayerControllerB __instance)
        {
            // Postfix on every player's LateUpdate; only the local player continues. Exceptions
            // are logged once and swallowed, and the once flag resets with the anchor state, so a
            // new session can log again.
            try
            {
                if (!IsLocalPlayer(__instance))
                    return;

                TickLocalPlayerLateUpdate(__instance);
            }
            catch (Exception ex)
            {
                if (_leftHandGunAnchorTickFailureLogged)
                    return;
                _leftHandGunAnchorTickFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] left-hand gun anchor tick failed: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
        [HarmonyPostfix]
        private static void EquipItem_Postfix(GrabbableObject __instance)
        {
            try
            {
                // Only grabbables carrying a live first-person weapon component are handled.
                if (!TryGetWeapon(__instance, out IY4NGZFpWeapon weapon))
                    return;

                PlayerControllerB player = __instance.playerHeldBy;
                if (!IsLocalPlayer(player))
                    return;

                // When arm visibility hands the local body to third person, no session is started
                // at equip.
                var localDecision = ArmVisibilityOwner.DecideFor(player, __instance);
                if (HandsToLocalThirdPerson(localDecision))
                    return;

                // A fresh equip clears all back-off, including the disabled-until-re-equip state,
                // before the start attempt.
                ResetSelfHealState("equip");
                TryStartInteraction(weapon, player);
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogError(
                    $"[CyviMexs.FP] EquipItem postfix threw: {ex}");
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.PocketItem))]
        [HarmonyPostfix]
        private static void PocketItem_Postfix(GrabbableObject __instance)
        {
            try
            {
                if (!TryGetWeapon(__instance, out IY4NGZFpWeapon weapon))
                    return;

                // Also proceeds when the pocketed item is the active weapon even if its holder no
                // longer reads as local, so the session still ends.
                if (!IsLocalPlayer(__instance.playerHeldBy) && !SameWeapon(weapon, _activeWeapon))
                    return;

                // Graceful exit first, then the back-off is reset; BeginInteractionExit also
                // resets it internally.
                BeginInteractionExit(weapon);
                ResetSelfHealState("pocket");
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogError(
                    $"[CyviMexs.FP] PocketItem postfix threw: {ex}");
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.DiscardItem))]
        [HarmonyPostfix]
        private static void DiscardItem_Postfix(GrabbableObject __instance)
        {
            try
            {
                // Same filtering as pocketing: local holder or the active weapon.
                if (!TryGetWeapon(__instance, out IY4NGZFpWeapon weapon))
                    return;

                if (!IsLocalPlayer(__instance.playerHeldBy) && !SameWeapon(weapon, _activeWeapon))
                    return;

                // The weapon is already leaving the hands, so a graceful
                // exit clip would animate nothing — stop the interaction immediately.
                StopForDiscard(weapon);
                ResetSelfHealState("discard");
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogError(
                    $"[CyviMexs.FP] DiscardItem postfix threw: {ex}");
            }
        }

        internal static void OnDisconnected()
        {
            // The stop resets the session, yield and back-off; then every pack flag is cleared.
            // ManifestMissingPermanent and FingerPosesLoadAttempted are left as they are.
            StopInteractionImmediate(InteractionAnimationStopReason.Requested);
            // Packs are registered again on the next session.
            foreach (FpWeaponProfile profile in FpProfiles)
                profile.PackRegistered = false;
            for (int i = 0; i < _externalProfiles.Count; i++)
                _externalProfiles[i].PackRegistered = false;
        }

        internal static void OnEndOfGame()
        {
            // Ends the session only; packs stay registered.
            StopInteractionImmediate(InteractionAnimationStopReason.Requested);
        }

        /// <summary>
        /// Per-call state machine for the local player: third-person yield first, then with no
        /// session either foreign-yield handling or a self-heal start, and with a session auto-stop
        /// detection, disable or death, lost weapon, weapon no longer held, foreign owner, and
        /// finally prop tuning and hiding the held visuals.
        /// </summary>
        internal static void TickLocalPlayer(PlayerControllerB player)
        {
            if (!IsLocalPlayer(player))
                return;

            IY4NGZFpWeapon heldFpWeapon = null;
            // currentlyHeldObjectServer is the item the checks below compare against the active
            // weapon.
            GrabbableObject heldObject = player != null ? player.currentlyHeldObjectServer : null;
            if (heldObject != null)
                TryGetWeapon(heldObject, out heldFpWeapon);
            // Runs before any early return, so a change of held item (including to nothing) always
            // resets the back-off.
            TrackSelfHealHold(heldObject);

            var arms = ArmVisibilityOwner.DecideFor(player);
            // Holding a weapon while arms are on the local third-person body stops any session at
            // once and starts nothing.
            if (IsAlive(heldFpWeapon)
                && HandsToLocalThirdPerson(arms))
            {
                // Arms are back on the local body (third-person debug view):
                // the first person presentation yields instantly.
                if (_activeHandle.IsValid)
                {
                    BetterArmory.Plugin.Log?.LogMessage(
                        $"[CyviMexs.FP] yielding {heldFpWeapon.FpConfigId} body ownership to local third-person presentation.");
                    StopInteractionImmediate(InteractionAnimationStopReason.Interrupted);
                }
                return;
            }

            // Without a session: a foreign owner of the body while holding an unpocketed weapon
            // records a yield, and while a yield is pending only the reacquire path runs.
            if (!_activeHandle.IsValid)
            {
                // A foreign owner already holds the body while we hold a weapon: record the yield.
                if (!_foreignYieldPending
                    && IsEnabled()
                    && IsAlive(heldFpWeapon)
                    && heldObject != null
                    && !heldObject.isPocketed
                    && heldObject.playerHeldBy == player
                    && !player.isPlayerDead
                    && ForeignBodyOwnership.TryGetOwner(player, out string idleOwner))
                {
                    // Marks and logs only when no yield is pending yet, so the yield start time
                    // and log are not repeated each call.
                    MarkForeignYield(idleOwner);
                    ForeignBodyOwnership.LogYield("fp", idleOwner, "tick", player);
                }

                if (_foreignYieldPending)
                {
                    // Self-heal is skipped while yielding; TickForeignReacquire decides when to
                    // start again.
                    TickForeignReacquire(player, heldObject, heldFpWeapon);
                    return;
                }

                // No session: try to start presenting the held weapon again.
                if (IsAlive(heldFpWeapon)
                    && arms.BaFirstPersonPresentation
                    && ShouldSelfHealFirstPersonSession(heldFpWeapon.FpConfigId)
                    && heldObject != null
                    && !heldObject.isPocketed
                    && !ForeignBodyOwnership.TryGetOwner(player, out _)
                    && !BetterArmory.UpgradesBridge.IsDebugThirdPersonCamActive()
                    && IsSelfHealAllowedNow(heldFpWeapon))
                {
                    // Every other condition is checked first because && stops early and
                    // IsSelfHealAllowedNow writes a deferral log, so that log appears only when
                    // the cooldown alone blocks the start.
                    TryStartInteraction(heldFpWeapon, player);
                }
                return;
            }

            // Detect the animation library's own auto-stop and restore the held visuals
            // without calling TryStopInteraction back.
            if (!LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
            {
                // The library ended the session itself: visuals are restored without calling its
                // stop method again, and the loss is counted as external or turned into a yield.
                OnFirstPersonSessionLost(player);
                return;
            }

            if (!IsEnabled()
                || player == null
                || player.isPlayerDead)
            {
                // Feature off, no player or a dead player stops at once; this own stop also resets
                // the back-off.
                StopInteractionImmediate(InteractionAnimationStopReason.Requested);
                return;
            }

            if (!IsAlive(_activeWeapon))
            {
                // The weapon was destroyed; stop instead of exiting gracefully, since nothing is
                // left to animate.
                StopInteractionImmediate(InteractionAnimationStopReason.Requested);
                return;
            }

            if (!_exitRequested)
            {
                // Once an exit is requested these checks are skipped, so the exit animation plays
                // out without being requested again.
                GrabbableObject grabbable = _activeWeapon.FpGrabbable;
                if (grabbable == null
                    || grabbable.playerHeldBy != player
                    || grabbable.isPocketed
                    || player.currentlyHeldObjectServer != grabbable)
                {
                    // Weapon dropped, pocketed, switched or taken by someone else: a graceful exit
                    // starts, and the next call sees _exitRequested set.
                    BeginInteractionExit(_activeWeapon);
                    return;
                }
            }

            // A foreign owner claimed the local body: stop our session instead of
            // writing into the claimed rig every frame.
            if (ForeignBodyOwnership.TryGetOwner(player, out string fpForeignOwner))
            {
                // StopForForeignOwner marks the yield, so the next call takes the reacquire path.
                StopForForeignOwner(player, fpForeignOwner);
                ForeignBodyOwnership.LogYield("fp", fpForeignOwner, "tick", player);
                return;
            }

            Transform propRoot = ResolvePropRoot(player);
            if (propRoot != null)
            {
                // Tuning runs on every call, including during an exit, so the prop keeps its tuned
                // pose until the session ends.
                ApplyPropTuning(propRoot);
                UpdateMuzzleParticlePose(propRoot);
            }

            if (_exitRequested || !arms.BaFirstPersonPresentation)
                return;

            // Reapplied every call, so a renderer that was enabled again in the meantime is
            // disabled again.
            HideHeldVisuals(_activeWeapon);
        }

        private static bool HandsToLocalThirdPerson(ArmVisibilityDecision arms)
        {
            // True only when first-person presentation is off and the debug third-person view is
            // active.
            return !arms.BaFirstPersonPresentation
                && ArmVisibilityOwner.IsDebugThirdPersonActive();
        }

        private static bool ShouldSelfHealFirstPersonSession(string configId)
        {
            // Covers every built-in id plus registered extenders; an id outside these, which
            // ProfileFor maps to the fallback profile, is never restarted by self-heal.
            return string.Equals(configId, HeavyShotgunFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, Kar98KFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, X18FpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, Rpg7FpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, ChainsawFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, FireAxeFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, CrowbarFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, MacheteFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, ExtinguisherFpProfile.ConfigId, StringComparison.Ordinal)
                || IsExternalProfile(configId)
                || string.Equals(configId, MX16A4FpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, RevolverFpProfile.ConfigId, StringComparison.Ordinal)
                || string.Equals(configId, FlamethrowerFpProfile.ConfigId, StringComparison.Ordinal);
        }

        private static void EnsureInteractionEndedHook()
        {
            if (_interactionEndedHooked)
                return;

            _interactionEndedHooked = true;
            try
            {
                // Subscribing to a static event of the API; the handler filters to this class's
                // own handle.
                ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI.InteractionEnded += OnInteractionEnded;
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[CyviMexs.FP] interaction-ended hook failed: {ex.Message}");
            }
        }

        private static void OnInteractionEnded(object sender, InteractionAnimationEndedEventArgs e)
        {
            try
            {
                // Events for other handles, or arriving after this class cleared its handle, are
                // ignored.
                if (e == null || !_activeHandle.IsValid || !e.Handle.Equals(_activeHandle))
                    return;

                // Own stops and graceful exits never count as external pressure.
                if (_internalStopInProgress || _exitRequested)
                    return;

                // A stop caused by a foreign body owner is not self-heal pressure.
                if (ForeignBodyOwnership.TryGetOwner(e.Player, out _))
                {
                    // A stop caused by a foreign owner is marked as handled so
                    // NoteSessionLostIfExternal does not count it either.
                    _selfHealNotedStopHandle = _activeHandle;
                    return;
                }

                // Uses the library's own stop reason in the log.
                NoteExternalStop(e.StopReason.ToString());
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[CyviMexs.FP] interaction-ended handler threw: {ex.Message}");
            }
        }

        private static void NoteSessionLostIfExternal()
        {
            // Nothing to count during a graceful exit or without a handle.
            if (_exitRequested || !_activeHandle.IsValid)
                return;

            if (_activeHandle.Equals(_selfHealNotedStopHandle))
                return; // already counted through InteractionEnded with its real reason

            // The tick found the session dead without an InteractionEnded event for it.
            NoteExternalStop("unobserved");
        }

        private static void NoteExternalStop(string stopReason)
        {
            // Marked before counting so a later path for the same stop does not count it twice.
            _selfHealNotedStopHandle = _activeHandle;

            float now = Time.unscaledTime;
            // Worked example with a 1 s threshold: three stops each after 0.5 s give count 1 with
            // cooldown 1, count 2 with cooldown 2, then count 3 with cooldown 4 and self-heal
            // disabled until re-equip. Doubling starts only from the second short stop.
            float sessionSeconds = Mathf.Max(0f, now - _sessionStartedUnscaledTime);
            bool shortSession = sessionSeconds < SelfHealShortSessionSeconds;
            if (shortSession)
            {
                _selfHealConsecutiveShortStops++;
                if (_selfHealConsecutiveShortStops > 1
                    && _selfHealCooldownSeconds < SelfHealMaxCooldownSeconds)
                {
                    _selfHealCooldownSeconds = Mathf.Min(
                        _selfHealCooldownSeconds * 2f,
                        SelfHealMaxCooldownSeconds);
                    BetterArmory.Plugin.Log?.LogWarning(
                        $"[CyviMexs.FP] self_heal_backoff_escalated: frame={Time.frameCount} " +
                        $"stop_reason={stopReason} session_seconds={sessionSeconds:0.###} " +
                        $"consecutive_short_stops={_selfHealConsecutiveShortStops} " +
                        $"cooldown_seconds={_selfHealCooldownSeconds:0.###}");
                }
            }
            else
            {
                // A session that lasted at least a second clears the streak and cooldown, but the
                // next start still waits the base second.
                _selfHealConsecutiveShortStops = 0;
                _selfHealCooldownSeconds = SelfHealBaseCooldownSeconds;
            }
            // The new window starts from this stop and re-arms the deferral log.
            _selfHealBlockedUntilUnscaledTime = now + _selfHealCooldownSeconds;
            _selfHealDeferralLoggedThisWindow = false;

            // The disable warning is written once, on the stop that reaches the limit; later stops
            // log the info line instead.
            if (!_selfHealDisabledUntilReequip
                && _selfHealConsecutiveShortStops >= SelfHealMaxConsecutiveShortStops)
            {
                _selfHealDisabledUntilReequip = true;
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[CyviMexs.FP] self_heal_disabled_pending_reequip: frame={Time.frameCount} " +
                    $"stop_reason={stopReason} consecutive_short_stops={_selfHealConsecutiveShortStops} " +
                    $"session_seconds={sessionSeconds:0.###} " +
                    "detail='external stops keep killing short-lived sessions; waiting for a fresh equip'");
            }
            else
            {
                BetterArmory.Plugin.Log?.LogInfo(
                    $"[CyviMexs.FP] self_heal_external_stop: frame={Time.frameCount} " +
                    $"stop_reason={stopReason} session_seconds={sessionSeconds:0.###} " +
                    $"short_lived={shortSession} consecutive_short_stops={_selfHealConsecutiveShortStops} " +
                    $"cooldown_seconds={_selfHealCooldownSeconds:0.###}");
            }
        }

        private static bool IsSelfHealAllowedNow(IY4NGZFpWeapon weapon)
        {
            // Disabled until re-equip overrides the cooldown completely.
            if (_selfHealDisabledUntilReequip)
                return false;

            float now = Time.unscaledTime;
            // Inclusive: at exactly the block time a start is allowed; a reset block time of 0
            // always allows it.
            if (now >= _selfHealBlockedUntilUnscaledTime)
                return true;

            // One deferral line per window, with the time left, e.g. 2.75 seconds when blocked
            // until 12.75 and called at 10.0.
            if (!_selfHealDeferralLoggedThisWindow)
            {
                _selfHealDeferralLoggedThisWindow = true;
                BetterArmory.Plugin.Log?.LogInfo(
                    $"[CyviMexs.FP] self_heal_deferred: frame={Time.frameCount} " +
                    $"weapon={weapon?.FpConfigId} " +
                    $"remaining_seconds={_selfHealBlockedUntilUnscaledTime - now:0.###} " +
                    $"cooldown_seconds={_selfHealCooldownSeconds:0.###} " +
                    $"consecutive_short_stops={_selfHealConsecutiveShortStops}");
            }
            return false;
        }

        private static void TrackSelfHealHold(GrabbableObject heldObject)
        {
            // Reference comparison; holding the same object keeps the back-off, so repeated stops
            // of one item keep escalating.
            if (_selfHealTrackedGrabbable == heldObject)
                return;

            _selfHealTrackedGrabbable = heldObject;
            ResetSelfHealState("held_item_changed");
        }

        private static void ResetSelfHealState(string cause)
        {
            // Computed before clearing only to decide whether the reset is worth a log line.
            bool hadState = _selfHealDisabledUntilReequip
                || _selfHealConsecutiveShortStops > 0
                || Time.unscaledTime < _selfHealBlockedUntilUnscaledTime;
            _selfHealBlockedUntilUnscaledTime = 0f;
            _selfHealCooldownSeconds = SelfHealBaseCooldownSeconds;
            _selfHealConsecutiveShortStops = 0;
            _selfHealDisabledUntilReequip = false;
            _selfHealDeferralLoggedThisWindow = false;
            // Forgetting the handled handle lets the next session's stop be counted.
            _selfHealNotedStopHandle = InteractionAnimationHandle.Empty;
            if (hadState)
                BetterArmory.Plugin.Log?.LogInfo(
                    $"[CyviMexs.FP] self_heal_state_reset: frame={Time.frameCount} " +
                    $"cause={cause} cooldown_seconds={SelfHealBaseCooldownSeconds:0.###}");
        }

        // A foreign owner claimed the body: that is an owner, not a dead session,
        // so self-heal must not start its own presentation on the same rig.
        private static bool _foreignYieldPending;
        /// <summary>
        /// Owner reason kept for the reacquire log line.
        /// </summary>
        private static string _foreignYieldReason;
        // Dwell telemetry only: a long yield gets one heartbeat line.
        private const float ForeignYieldHeldLogSeconds = 10f;
        /// <summary>
        /// Ensures the heartbeat line is written once per yield.
        /// </summary>
        private static bool _foreignYieldHeldLogged;
        /// <summary>
        /// Unscaled time the yield began; -1 when no yield is active.
        /// </summary>
        private static float _foreignYieldSinceUnscaledTime = -1f;

        private static void MarkForeignYield(string reason)
        {
            _foreignYieldPending = true;
            _foreignYieldReason = reason;
            // The settle window is restarted so it is measured from when this owner clears, not an
            // earlier one.
            _foreignOwnerClearSinceUnscaledTime = -1f;
            _foreignYieldSinceUnscaledTime = Time.unscaledTime;
            _foreignYieldHeldLogged = false;
        }

        private static void ClearForeignYield()
        {
            // Leaves no yield, no settle window and no heartbeat state.
            _foreignYieldPending = false;
            _foreignYieldReason = null;
            _foreignOwnerClearSinceUnscaledTime = -1f;
            _foreignYieldSinceUnscaledTime = -1f;
            _foreignYieldHeldLogged = false;
        }

        // One place for "our session stopped while it should not have": a foreign owner
        // turns the loss into a yield, anything else counts as an external stop.
        private static void OnFirstPersonSessionLost(PlayerControllerB player)
        {
            // Not treated as a loss during a graceful exit. With a foreign owner the state is
            // cleared first (restoring visuals) and the yield marked, so no back-off is counted.
            if (!_exitRequested && IsLocalPlayer(player)
                && ForeignBodyOwnership.TryGetOwner(player, out string ownerLoss))
            {
                ClearInteractionState();
                MarkForeignYield(ownerLoss);
                ForeignBodyOwnership.LogYield("fp", ownerLoss, "interactions-autostop", player);
                return;
            }

            // Must run before ClearInteractionState, which empties the handle and exit flag this
            // check reads.
            NoteSessionLostIfExternal();
            ClearInteractionState();
        }

        // After the owner clears, a yield resumes only once the owner has been clear for
        // this long and the body animator is out of transition.
        private const float ForeignReacquireSettleSeconds = 0.4f;
        private static float _foreignOwnerClearSinceUnscaledTime = -1f;

        private static bool ForeignSettleHoldsStart(PlayerControllerB player)
        {
            // Without a pending yield nothing is held back.
            if (!_foreignYieldPending)
                return false;

            float now = Time.unscaledTime;
            // First call after the owner clears starts the window and blocks. Example: clear seen
            // at 10.0, calls until 10.4 block, and later calls block only while the body
            // animator's base layer is in a transition.
            if (_foreignOwnerClearSinceUnscaledTime < 0f)
            {
                _foreignOwnerClearSinceUnscaledTime = now;
                return true;
            }
            if (now - _foreignOwnerClearSinceUnscaledTime < ForeignReacquireSettleSeconds)
                return true;

            Animator body = player.playerBodyAnimator;
            return body != null && body.IsInTransition(layerIndex: 0);
        }

        private static void TickForeignReacquire(
            PlayerControllerB player,
            GrabbableObject heldObject,
            IY4NGZFpWeapon heldWeapon)
        {
            // While the owner still holds the body, the settle window is kept unstarted.
            if (ForeignBodyOwnership.TryGetOwner(player, out string ownerNow))
            {
                // Owner still holds the body: nothing to reacquire. Long
                // dwell gets one heartbeat line.
                _foreignOwnerClearSinceUnscaledTime = -1f;
                // Heartbeat: after 10 seconds of yielding while still holding an unpocketed
                // weapon, one line with the elapsed time.
                if (!_foreignYieldHeldLogged
                    && _foreignYieldSinceUnscaledTime >= 0f
                    && Time.unscaledTime - _foreignYieldSinceUnscaledTime
                        >= ForeignYieldHeldLogSeconds
                    && IsAlive(heldWeapon)
                    && heldObject != null
                    && !heldObject.isPocketed)
                {
                    _foreignYieldHeldLogged = true;
                    ForeignBodyOwnership.LogYieldHeld(
                        ownerNow,
                        Time.unscaledTime - _foreignYieldSinceUnscaledTime,
                        player);
                }
                return;
            }

            // A dead player ends the yield without reacquiring.
            if (player.isPlayerDead)
            {
                ClearForeignYield();
                return;
            }

            // Waits out the settle window before touching the weapon checks.
            if (ForeignSettleHoldsStart(player))
                return;

            // The weapon is no longer held: nothing left to reacquire.
            if (!IsAlive(heldWeapon) || heldObject == null || heldObject.isPocketed
                || heldObject.playerHeldBy != player)
            {
                // Nothing to reacquire once the weapon is gone, pocketed or held by someone else.
                ClearForeignYield();
                return;
            }

            // Keeps the yield pending while the debug third-person camera is on, so reacquire
            // resumes when it turns off.
            if (BetterArmory.UpgradesBridge.IsDebugThirdPersonCamActive())
                return;

            // Owner cleared: resume the presentation exactly like a fresh equip would.
            ResetSelfHealState("foreign-owner-released");
            // Starts like a fresh equip; a successful start clears the yield inside
            // TryStartInteraction.
            TryStartInteraction(heldWeapon, player);
            // On failure the settle window restarts below, so attempts are spaced by at least the
            // settle time.
            if (_activeHandle.IsValid)
                return;

            // Start failed: restart the settle window before the next attempt.
            _foreignOwnerClearSinceUnscaledTime = Time.unscaledTime;
        }

        /// <summary>
        /// Order matters: the bite's arm shift is undone first, even when the feature is off or no
        /// session runs, so a shift never outlives one frame. The chainsaw steps follow, then the
        /// gun anchor, finger poses, and last the bar cache so it sees the final prop pose.
        /// </summary>
        private static void TickLocalPlayerLateUpdate(PlayerControllerB player)
        {
            // Undo the bite's transient arm shift first so this frame starts from the animated pose.
            RestoreChainsawBiteArms();

            if (!IsEnabled())
                return;

            // Runs only with a live session the library still reports active.
            if (!_activeHandle.IsValid || !LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
                return;

            if (player == null || player.isPlayerDead)
                return;

            Transform propRoot = ResolvePropRoot(player);
            // Without a prop none of the pose steps can run.
            if (propRoot == null)
                return;

            if (_activeProfile.WallLift)
            {
                // The lift rewrites the prop pose from its tuned base; the bite adds on top; the
                // re-anchor needs the rest pose the lift captured; the animator parameters read
                // the resulting lift and held state.
                ApplyChainsawWallLift(player, propRoot);
                ApplyChainsawBite(player, propRoot);
                ReanchorChainsawLeftHand(propRoot);
                SetChainsawFpAnimatorParams();
            }

            if (IsLeftHandGunAnchorEnabled()
                && !string.IsNullOrEmpty(_activeProfile.LeftHandAnchorChildName))
            {
                // Anchor needs the config switch on and a profile with an anchor child name.
                ApplyLeftHandGunAnchor(player, propRoot);
            }

            // Finger poses run for every profile, after the arms have been adjusted.
            ApplyStaticFingerPoses(player, propRoot);

            // Reference comparison with the built-in chainsaw profile; the cache stores the pose
            // including lift and bite tilt.
            if ((object)_activeProfile == ChainsawFpProfile)
                CacheChainsawBar(player, propRoot);
        }

        /// <summary>
        /// Bar segment of the local first-person chainsaw prop in world space. Prefers the
        /// segment cached against the camera in the last LateUpdate; otherwise reads it from the prop.
        /// </summary>
        internal static bool TryGetFirstPersonChainsawBar(
            GrabbableObject item,
            out Vector3 barBase,
            out Vector3 barTip)
        {
            barBase = Vector3.zero;
            barTip = Vector3.zero;

            Transform propRoot;
            bool landmarkFrame;
            // Landmark coordinates are needed for the bar, so a prop outside the landmark frame
            // gives no segment.
            if (!TryGetFirstPersonChainsawProp(item, out propRoot, out landmarkFrame) || !landmarkFrame)
                return false;

            Transform probeView = _chainsawBarCacheView;
            int probeAge = Time.frameCount - _chainsawBarCacheFrame;
            // The cache must belong to this item, have a live camera and be at most two frames
            // old; a negative age, from a frame counter lower than the cached one, is rejected.
            if (_chainsawBarCacheItem == item
                && probeView != null
                && probeAge >= 0
                && probeAge <= ChainsawBarCacheMaxFrames)
            {
                // Cached points are stored relative to the camera, so they follow the camera's
                // current transform.
                barBase = probeView.TransformPoint(_chainsawBarCacheBaseLocal);
                barTip = probeView.TransformPoint(_chainsawBarCacheTipLocal);
                return true;
            }

            // Fallback reads the prop directly, including whatever lift or bite is applied to it
            // now.
            barBase = propRoot.TransformPoint(ChainsawBarBaseLocal);
            barTip = propRoot.TransformPoint(ChainsawBarTipLocal);
            return true;
        }

        internal static bool TryGetFirstPersonChainsawProp(GrabbableObject item, out Transform propRoot, out bool landmarkFrame)
        {
            propRoot = null;
            landmarkFrame = false;
            // Only the chainsaw profile with the feature on and no graceful exit in progress
            // qualifies.
            if (item == null || !IsEnabled() || _exitRequested || _activeProfile != ChainsawFpProfile)
                return false;
            if (!_activeHandle.IsValid || !LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
                return false;
            // The item must be the active weapon and held by the local player.
            if (!IsAlive(_activeWeapon) || _activeWeapon.FpGrabbable != item || !IsLocalPlayer(item.playerHeldBy))
                return false;
            Transform root = _propRoot;
            // An inactive prop hierarchy counts as no prop.
            if (root == null || !root.gameObject.activeInHierarchy)
                return false;
            propRoot = root;
            landmarkFrame = _propRootIsLandmarkFrame;
            return true;
        }

        /// <summary>
        /// One binding per matched finger bone; rebuilt when the resolved hand bones change.
        /// </summary>
        private static readonly List<FingerBinding> _fingerPoseBindings = new List<FingerBinding>();
        /// <summary>
        /// Parallel to the bindings: rotations computed in LateUpdate and written again just before
        /// rendering.
        /// </summary>
        private static readonly List<Quaternion> _fingerPoseFinal = new List<Quaternion>();
        /// <summary>
        /// Hand bones the bindings were built for; compared by reference to detect a rebuilt rig.
        /// </summary>
        private static Transform _fingerPoseCachedLeftHand;
        private static Transform _fingerPoseCachedRightHand;
        private static float _nextFingerDiagTime;
        /// <summary>
        /// Hooks onBeforeRender once for the process; the handler returns early whenever there is
        /// no live session.
        /// </summary>
        private static bool _onBeforeRenderHooked;
        /// <summary>
        /// Logs once that the render hook fired, with the binding count.
        /// </summary>
        private static bool _onBeforeRenderFireLogged;

        // Live curl amounts (around curlAxis, in degrees).
        public static float FingerCurlDeltaLeftLive { get; set; }
        public static float FingerTipCurlDeltaLeftLive { get; set; }
        public static float ThumbCurlDeltaLeftLive { get; set; }
        public static float FingerCurlDeltaRightLive { get; set; }
        public static float FingerTipCurlDeltaRightLive { get; set; }
        public static float ThumbCurlDeltaRightLive { get; set; }

        private static Quaternion LiveCurlDelta(in FingerBinding binding)
        {
            // An axis with squared length below 0.5 counts as absent, so the default zero axis
            // gives no live curl.
            Vector3 curlAxis = binding.CurlAxis;
            if (curlAxis.sqrMagnitude < 0.5f)
                return Quaternion.identity;

            // Thumb deltas win over tip deltas, which win over base deltas, each chosen per hand.
            // A left tip bone with a tip delta of 15 turns 15 degrees about its curl axis.
            float curl = binding.IsThumb
                ? (binding.IsLeft ? ThumbCurlDeltaLeftLive : ThumbCurlDeltaRightLive)
                : (binding.IsTip
                    ? (binding.IsLeft ? FingerTipCurlDeltaLeftLive : FingerTipCurlDeltaRightLive)
                    : (binding.IsLeft ? FingerCurlDeltaLeftLive : FingerCurlDeltaRightLive));
            if (curl != 0f)
                return Quaternion.AngleAxis(curl, binding.CurlAxis);
            return Quaternion.identity;
        }

        // Absolute mode: stored pose × live curl. Additive mode: the bone's current
        // local rotation × live curl.
        private static Quaternion ResolveEnforcedRotation(in FingerBinding binding)
        {
            // Absolute mode uses the stored file rotation; additive mode reads the bone's current
            // local rotation. The curl is multiplied on the right, so it turns in the bone's own
            // local frame.
            if (!_activeProfile.FingerPosesAdditive)
                return binding.LocalRotation * LiveCurlDelta(in binding);
            return binding.Bone.localRotation * LiveCurlDelta(in binding);
        }

        private static void OnBeforeRenderEnforceFingerPoses()
        {
            // No session, or no bindings, means nothing is enforced.
            if (!_activeHandle.IsValid || !LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
                return;
            if (_fingerPoseBindings.Count == 0)
                return;

            if (!_onBeforeRenderFireLogged)
            {
                _onBeforeRenderFireLogged = true;
                BetterArmory.Plugin.Log?.LogInfo(
                    $"[CyviMexs.FP] onBeforeRender finger enforcement IS firing (bindings={_fingerPoseBindings.Count}).");
            }

            // Writes the stored results rather than recomputing, so an additive curl is not
            // applied a second time in the same frame; both counts bound the loop.
            for (int i = 0; i < _fingerPoseBindings.Count && i < _fingerPoseFinal.Count; i++)
            {
                FingerBinding binding = _fingerPoseBindings[i];
                if (binding.Bone != null)
                    binding.Bone.localRotation = _fingerPoseFinal[i];
            }
        }

        private static void ApplyStaticFingerPoses(PlayerControllerB player, Transform propRoot)
        {
            // Needs the resolved hand bones even for profiles without a gun anchor; an unresolved
            // rig skips finger poses for this attach.
            if (!TryEnsureLeftHandGunAnchorCache(player, propRoot))
                return;

            // Loaded lazily the first time a profile's session reaches this point.
            EnsureFingerPosesLoaded();
            StaticFingerPose[] poses = _activeProfile.FingerPoses;
            if (poses == null || poses.Length == 0)
                return;

            // Rebuild only when the resolved hand bones change.
            if (_fingerPoseCachedLeftHand != _leftHandBone
                || _fingerPoseCachedRightHand != _rightHandBone)
            {
                // Bindings are built from the arms' current bones, so they change only when the
                // resolved hand bones change.
                RebuildFingerPoseBindings(player);
                if (FingerCurlDiagnostics)
                    LogFingerSkinningDiagnostics(player);
            }

            // The computed poses are written again right before rendering.
            if (!_onBeforeRenderHooked)
            {
                // Re-writing the poses just before rendering keeps them in place if something else
                // changes the bones after LateUpdate.
                _onBeforeRenderHooked = true;
                Application.onBeforeRender += OnBeforeRenderEnforceFingerPoses;
            }

            // Throttled diagnostics share the two-second interval and run only with the
            // diagnostics switch on.
            bool fingerLog = FingerCurlDiagnostics && Time.time >= _nextFingerDiagTime;
            if (fingerLog)
                _nextFingerDiagTime = Time.time + LeftHandGunAnchorDiagIntervalSeconds;
            if (fingerLog)
                BetterArmory.Plugin.Log?.LogInfo(
                    "[CyviMexs.FP] finger-curl-live: "
                    + $"L curl={FingerCurlDeltaLeftLive:0.#} tip={FingerTipCurlDeltaLeftLive:0.#} "
                    + $"thumb={ThumbCurlDeltaLeftLive:0.#} | "
                    + $"R curl={FingerCurlDeltaRightLive:0.#} tip={FingerTipCurlDeltaRightLive:0.#} "
                    + $"thumb={ThumbCurlDeltaRightLive:0.#}");

            // Grows the result list to match; RebuildFingerPoseBindings clears both lists
            // together, so indexes stay aligned.
            while (_fingerPoseFinal.Count < _fingerPoseBindings.Count)
                _fingerPoseFinal.Add(Quaternion.identity);

            for (int i = 0; i < _fingerPoseBindings.Count; i++)
            {
                FingerBinding binding = _fingerPoseBindings[i];
                if (binding.Bone == null)
                    continue;

                // Written now so the pose is correct for this frame's later LateUpdate code, and
                // cached for the render hook.
                Quaternion finalRotation = ResolveEnforcedRotation(in binding);
                _fingerPoseFinal[i] = finalRotation;
                binding.Bone.localRotation = finalRotation;
            }
        }

        private static void EnsureFingerPosesLoaded()
        {
            FpWeaponProfile profile = _activeProfile;
            // One attempt per profile per process: the flag is never cleared, so a failed or
            // missing file is not read again.
            if (profile.FingerPosesLoadAttempted)
                return;

            profile.FingerPosesLoadAttempted = true;
            if (string.IsNullOrEmpty(profile.FingerPosesFileName))
                return;

            try
            {
                // Relative to the profile's AssetRoot, or the plugin's own directory when none is
                // set.
                string path = Path.Combine(profile.AssetRoot ?? GetConsumerAssetRoot(), profile.FingerPosesFileName);
                if (!File.Exists(path))
                {
                    // A missing file leaves FingerPoses null, which turns off pose enforcement for
                    // this profile.
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] finger poses file not found (grip enforcement disabled): {path}");
                    return;
                }

                // JsonUtility fills only the serializable fields; a missing mode leaves the empty
                // default, which means absolute.
                StaticFingerPoseFile file = JsonUtility.FromJson<StaticFingerPoseFile>(File.ReadAllText(path));
                profile.FingerPoses = file?.poses;
                // Only "additive" in any letter case selects additive mode; every other value is
                // absolute.
                profile.FingerPosesAdditive = string.Equals(file?.mode, "additive", StringComparison.OrdinalIgnoreCase);
                BetterArmory.Plugin.Log?.LogInfo(
                    $"[CyviMexs.FP] finger poses loaded ({profile.ConfigId}): {profile.FingerPoses?.Length ?? 0} " +
                    $"mode={(profile.FingerPosesAdditive ? "additive" : "absolute")}");
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] finger poses load failed: {ex.Message}");
                // A parse or read error also leaves the profile without poses.
                profile.FingerPoses = null;
            }
        }

        private static void RebuildFingerPoseBindings(PlayerControllerB player)
        {
            // Both lists and the cached hand references are reset together to keep them
            // consistent.
            _fingerPoseBindings.Clear();
            _fingerPoseFinal.Clear();
            _fingerPoseCachedLeftHand = _leftHandBone;
            _fingerPoseCachedRightHand = _rightHandBone;

            // Only bones of the local arms renderer are searched, so the third-person body's
            // fingers are never bound.
            Transform[] bones = player != null && player.thisPlayerModelArms != null
                ? player.thisPlayerModelArms.bones
                : Array.Empty<Transform>();

            foreach (StaticFingerPose pose in _activeProfile.FingerPoses)
            {
                if (pose == null || string.IsNullOrEmpty(pose.relativePath))
                    continue;

                // Matching uses only the last path segment, so one pose can bind several bones
                // sharing that name.
                int slash = pose.relativePath.LastIndexOf('/');
                string boneName = slash >= 0 ? pose.relativePath.Substring(slash + 1) : pose.relativePath;
                foreach (Transform bone in bones)
                {
                    if (bone == null || !string.Equals(bone.name, boneName, StringComparison.Ordinal))
                        continue;

                    // IsLeft requires a hand field of exactly "hand.L"; a bone name ending in
                    // ".001" is a tip, and a path starting with "finger1" is a thumb. A path
                    // ending "finger2.R.001" gives a right-hand tip binding.
                    _fingerPoseBindings.Add(new FingerBinding
                    {
                        Bone = bone,
                        LocalRotation = pose.localRotation,
                        CurlAxis = pose.curlAxis,
                        IsLeft = string.Equals(pose.hand, "hand.L", StringComparison.Ordinal),
                        IsTip = boneName.EndsWith(".001", StringComparison.Ordinal),
                        IsThumb = pose.relativePath.StartsWith("finger1", StringComparison.Ordinal)
                    });
                }
            }

            BetterArmory.Plugin.Log?.LogInfo(
                $"[CyviMexs.FP] finger pose bindings resolved: {_fingerPoseBindings.Count} transforms " +
                $"from {_activeProfile.FingerPoses.Length} poses (local FP renderer bones only).");
        }

        /// <summary>
        /// Diagnostics only: lists every skinned renderer under the player whose bones include one
        /// named finger2.R, with instance ids, then the instance the bindings enforce, so the two
        /// can be compared.
        /// </summary>
        private static void LogFingerSkinningDiagnostics(PlayerControllerB player)
        {
            if (player == null)
                return;
            try
            {
                foreach (SkinnedMeshRenderer smr in player.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Transform[] bones = smr.bones;
                    if (bones == null)
                        continue;
                    for (int b = 0; b < bones.Length; b++)
                    {
                        Transform t = bones[b];
                        if (t == null || !string.Equals(t.name, "finger2.R", StringComparison.Ordinal))
                            continue;
                        BetterArmory.Plugin.Log?.LogInfo(
                            $"[CyviMexs.FP] finger-skin-diag: smr={BuildPathUnder(player.transform, smr.transform)} " +
                            $"enabled={smr.enabled} boneInstance={t.GetInstanceID()} bonePath={BuildPathUnder(player.transform, t)}");
                    }
                }

                foreach (FingerBinding binding in _fingerPoseBindings)
                {
                    if (binding.Bone == null || !string.Equals(binding.Bone.name, "finger2.R", StringComparison.Ordinal))
                        continue;
                    BetterArmory.Plugin.Log?.LogInfo(
                        $"[CyviMexs.FP] finger-skin-diag: ENFORCING instance={binding.Bone.GetInstanceID()} " +
                        $"path={BuildPathUnder(player.transform, binding.Bone)}");
                }
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] finger-skin-diag failed: {ex.Message}");
            }
        }

        private static string BuildPathUnder(Transform root, Transform node)
        {
            // A null node reads as "(null)" in the log line.
            if (node == null)
                return "(null)";

            var names = new List<string>();
            // Walks up to, but not including, the root; a node outside the root yields its full
            // path up to the scene root.
            for (Transform current = node; current != null && current != root; current = current.parent)
                names.Add(current.name);
            names.Reverse();
            return string.Join("/", names);
        }

        private static bool HasActiveInteractionFor(IY4NGZFpWeapon weapon, PlayerControllerB player)
        {
            // Without a handle there is no interaction to check.
            if (!_activeHandle.IsValid)
                return false;

            // A session ended by the library is handled here the same way the tick would handle
            // it.
            if (!LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
            {
                OnFirstPersonSessionLost(player);
                return false;
            }

            // True only for the same weapon, the local player and no exit in progress.
            return !_exitRequested && SameWeapon(_activeWeapon, weapon) && IsLocalPlayer(player);
        }

        private static void TryStartInteraction(IY4NGZFpWeapon weapon, PlayerControllerB player)
        {
            // Starting needs the feature on, a live weapon and a living player.
            if (!IsEnabled() || !IsAlive(weapon) || player == null || player.isPlayerDead)
                return;

            // A foreign owner blocks the start and leads to a yield instead.
            if (ForeignBodyOwnership.TryGetOwner(player, out string ownerReason))
            {
                // A foreign owner holds the body: yield instead of starting.
                if (StopForForeignOwner(player, ownerReason)
                    || !_foreignYieldPending)
                {
                    // Marks the yield when a session was just stopped or none is pending; an
                    // already pending yield keeps its start time, so the heartbeat measures the
                    // whole wait.
                    MarkForeignYield(ownerReason);
                    ForeignBodyOwnership.LogYield("fp", ownerReason, "start", player);
                }
                return;
            }

            // A yield that just ended waits for the settle window before restarting.
            if (ForeignSettleHoldsStart(player))
                return;

            // An existing handle for the same weapon is kept and its visuals re-hidden; a live
            // session for another weapon is stopped as interrupted (resetting back-off and yield);
            // a dead one is just cleared.
            if (_activeHandle.IsValid)
            {
                if (LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
                {
                    if (!_exitRequested && SameWeapon(_activeWeapon, weapon))
                    {
                        BetterArmory.Plugin.Log?.LogDebug(
                            $"[CyviMexs.FP] equip skipped ({weapon.FpConfigId}): same weapon session already active");
                        HideHeldVisuals(weapon);
                        return;
                    }

                    StopInteractionImmediate(InteractionAnimationStopReason.Interrupted);
                }
                else
                {
                    ClearInteractionState();
                }
            }

            // The profile must be set before registration, since EnsurePackRegistered reads it.
            _activeProfile = ProfileFor(weapon);
            if (!EnsurePackRegistered())
                return;

            // The end handler is attached before the first session so its end events are seen.
            EnsureInteractionEndedHook();
            InteractionAnimationHandle handle;
            if (!LCInteractionAnimationAPI.TryStartInteraction(
                    new InteractionAnimationRequest
                    {
                        Player = player,
                        PackId = _activeProfile.PackId,
                        InteractionId = _activeProfile.InteractionId
                    },
                    out handle,
                    out string error))
            {
                if (!_startFailureLogged)
                {
                    _startFailureLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] start rejected: {error}");
                }
                return;
            }

            // Reloads the tuning config before the prop is first resolved, so the first tuning
            // uses current values.
            BetterArmory.Plugin.ReloadWeaponFpPropConfig();

            _activeHandle = handle;
            // A successful start ends any pending yield and logs the reacquire with the stored
            // reason.
            if (_foreignYieldPending)
            {
                ForeignBodyOwnership.LogReacquire("fp", _foreignYieldReason, player);
                ClearForeignYield();
            }

            _activeWeapon = weapon;
            // Start of the short-session measurement used by NoteExternalStop.
            _sessionStartedUnscaledTime = Time.unscaledTime;

            // Per-session caches are reset so the prop, muzzle particle and rig are found fresh
            // for this weapon.
            RestoreMuzzleParticleTransform();
            ResetPropAttachState();
            ResetLeftHandGunAnchorState();

            _startFailureLogged = false;
            _armsTriggerRejectionLogged = false;
            HideHeldVisuals(weapon);
            // The draw runs only after the session exists, since it fires through the new handle.
            TryPlayEquipDraw(player);
        }

        private static void TryPlayEquipDraw(PlayerControllerB player)
        {
            FpWeaponProfile profile = _activeProfile;
            // Only profiles with an arms draw trigger play a draw.
            if (profile == null || string.IsNullOrWhiteSpace(profile.ArmsDrawTrigger))
                return;

            BetterArmory.Plugin.Log?.LogDebug($"[CyviMexs.FP] equip draw ({profile.ConfigId})");
            // warnOnce is false, so every rejected draw logs a warning.
            FireArmsTrigger(profile.ArmsDrawTrigger, "equip draw", warnOnce: false);
            if (!string.IsNullOrWhiteSpace(profile.PropDrawTrigger))
                FirePropTrigger(player, profile.PropDrawTrigger);
        }

        private static void FireArmsTrigger(string triggerName, string action, bool warnOnce = true)
        {
            // A rejected trigger means the session is inactive or the trigger does not exist in
            // its animator.
            if (LCInteractionAnimationAPI.TryFireInteractionTrigger(_activeHandle, triggerName))
                return;

            // With warnOnce, only the first rejection per session is logged.
            if (warnOnce)
            {
                if (_armsTriggerRejectionLogged)
                    return;
                _armsTriggerRejectionLogged = true;
            }
            BetterArmory.Plugin.Log?.LogWarning(
                $"[CyviMexs.FP] arms trigger rejected: {_activeProfile.ConfigId} {triggerName} ({action}); session inactive or trigger missing");
        }

        private static void BeginInteractionExit(IY4NGZFpWeapon weapon)
        {
            // Only the active weapon's live session can be exited.
            if (!SameWeapon(weapon, _activeWeapon) || !_activeHandle.IsValid)
                return;

            // A second request while exiting does nothing.
            if (_exitRequested)
                return;

            // The library already ended the session; the state is just cleared.
            if (!LCInteractionAnimationAPI.IsInteractionActive(_activeHandle))
            {
                ClearInteractionState();
                return;
            }

            if (!LCInteractionAnimationAPI.TryBeginInteractionExit(_activeHandle, out string error))
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] graceful exit rejected: {error}");
                // The previous flag value is restored rather than forced to false, so a stop
                // nested inside another internal stop keeps the outer value.
                bool previous = _internalStopInProgress;
                _internalStopInProgress = true;
                try
                {
                    LCInteractionAnimationAPI.TryStopInteraction(_activeHandle, InteractionAnimationStopReason.Requested);
                    ClearInteractionState();
                }
                finally
                {
                    _internalStopInProgress = previous;
                }
            }
            else
            {
                // The session stays live while the exit animation plays; the end is later seen as
                // an auto-stop.
                _exitRequested = true;
            }

            // An exit we started ourselves is never a reason to back off self-healing.
            ResetSelfHealState("betterarmory_exit");
        }

        private static void StopForDiscard(IY4NGZFpWeapon weapon)
        {
            // Only the active weapon's session is stopped.
            if (!SameWeapon(weapon, _activeWeapon) || !_activeHandle.IsValid)
                return;

            string configId = weapon.FpConfigId;
            // forceVisible restores every hidden renderer to its saved state even if the item
            // already reads as pocketed.
            StopInteractionImmediate(InteractionAnimationStopReason.Interrupted, forceVisible: true);
            BetterArmory.Plugin.Log?.LogInfo(
                $"[CyviMexs.FP] discard_exit_stopped: frame={Time.frameCount} " +
                $"weapon={configId} immediate=true");
        }

        internal static void StopForHeldItemStow(PlayerControllerB player)
        {
            // Stops without a graceful exit whenever the local player's session is live.
            if (!_activeHandle.IsValid || !IsLocalPlayer(player))
                return;
            StopInteractionImmediate(InteractionAnimationStopReason.Interrupted);
        }

        // A foreign owner claims the body: stop immediately and remember the yield
        // so the presentation is reacquired once the owner clears.
        internal static bool StopForForeignOwner(PlayerControllerB player, string reason)
        {
            // Returns false when there was no local session to stop.
            if (!_activeHandle.IsValid || !IsLocalPlayer(player))
                return false;

            bool wasExiting = _exitRequested;
            // The stop clears any yield, so the yield is marked afterwards; a session that was
            // already exiting is stopped without a yield and therefore is not reacquired.
            StopInteractionImmediate(InteractionAnimationStopReason.Interrupted);
            if (!wasExiting)
                MarkForeignYield(reason);
            return true;
        }

        private static void StopInteractionImmediate(
            InteractionAnimationStopReason reason,
            bool forceVisible = false)
        {
            // The flag keeps OnInteractionEnded from counting this stop as external.
            bool previous = _internalStopInProgress;
            _internalStopInProgress = true;
            try
            {
                if (_activeHandle.IsValid)
                    LCInteractionAnimationAPI.TryStopInteraction(_activeHandle, reason);
                ClearInteractionState(forceVisible);
            }
            finally
            {
                _internalStopInProgress = previous;
            }
            // Runs after the state is cleared; callers that want a yield must mark it after this
            // returns.
            ClearForeignYield();
            // Every stop we initiate resets the back-off.
            ResetSelfHealState("betterarmory_stop");
        }

        private static void ClearInteractionState(bool forceVisible = false)
        {
            try
            {
                // The finally block guarantees the handle, weapon and caches are reset even if
                // restoring visuals throws.
                RestoreHeldVisuals(forceVisible);
                RestoreMuzzleParticleTransform();
            }
            finally
            {
                _activeHandle = InteractionAnimationHandle.Empty;
                _activeWeapon = null;
                ResetPropAttachState();
                ResetLeftHandGunAnchorState();
                _exitRequested = false;
            }
        }

        private static bool EnsurePackRegistered()
        {
            // Registration state lives on each profile, so each pack registers once per session.
            FpWeaponProfile profile = _activeProfile;
            if (profile.PackRegistered)
                return true;

            // A manifest once found missing is never looked for again.
            if (profile.ManifestMissingPermanent)
                return false;

            string root = profile.AssetRoot ?? GetConsumerAssetRoot();
            string manifestPath = Path.Combine(root, profile.ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                // Missing manifests are remembered permanently, and the warning is logged once.
                profile.ManifestMissingPermanent = true;
                if (!profile.MissingManifestLogged)
                {
                    profile.MissingManifestLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] manifest not found: {manifestPath}");
                }
                return false;
            }

            string manifestJson;
            try
            {
                manifestJson = File.ReadAllText(manifestPath);
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] manifest read failed: {ex.Message}");
                // A read error is not permanent, so the next call tries again.
                return false;
            }

            // One pack per profile with a single live interaction built from the manifest text;
            // the asset root is the same directory the manifest came from.
            var definition = new InteractionAnimationPackDefinition
            {
                PackId = profile.PackId,
                Version = "1.1.2",
                AssetRootPath = root,
                Interactions = new[]
                {
                    new InteractionAnimationDefinition
                    {
                        InteractionId = profile.InteractionId,
                        PresentationKind = InteractionAnimationPresentationKind.Live,
                        ManifestJson = manifestJson
                    }
                }
            };
            if (!LCInteractionAnimationAPI.TryRegisterInteractionPack(definition, out string error))
            {
                // A pack registered by another consumer counts as registered.
                if (string.Equals(error, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
                {
                    // Another consumer already registered the pack.
                    profile.PackRegistered = true;
                    return true;
                }
                // Registration failures log once per profile until a later registration succeeds.
                if (!profile.RegistrationFailureLogged)
                {
                    profile.RegistrationFailureLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning($"[CyviMexs.FP] pack registration failed: {error}");
                }
                return false;
            }

            profile.PackRegistered = true;
            profile.RegistrationFailureLogged = false;
            BetterArmory.Plugin.Log?.LogInfo($"[CyviMexs.FP] registered {profile.PackDisplayName} animation pack.");
            return true;
        }

        private static string GetConsumerAssetRoot()
        {
            // Directory of the plugin assembly, or an empty string when it has none.
            return Path.GetDirectoryName(typeof(BetterArmory.Plugin).Assembly.Location) ?? string.Empty;
        }

        private static void FirePropTrigger(PlayerControllerB player, string triggerName)
        {
            Animator animator = ResolvePropAnimator(player);
            // A missing prop or blank trigger name does nothing.
            if (animator == null || string.IsNullOrWhiteSpace(triggerName))
                return;

            animator.SetTrigger(triggerName);
        }

        // Shows or hides the rocket seated in the first-person prop.
        internal static void SetPropRocketSeatVisible(CyviMexBase weapon, bool visible)
        {
            // Only while the active session for this weapon is live and not exiting.
            if (!_activeHandle.IsValid || _exitRequested || !SameWeapon(_activeWeapon, weapon))
                return;

            PlayerControllerB player = weapon.playerHeldBy;
            if (!IsLocalPlayer(player))
                return;

            Transform propRoot = _propRoot;
            // Without a cached prop, lookups are throttled to every half second until one
            // succeeds.
            if (propRoot == null)
            {
                float now = Time.unscaledTime;
                if (now < _rocketSeatPropRetryAt)
                    return;

                propRoot = ResolvePropRoot(player);
                if (propRoot == null)
                {
                    _rocketSeatPropRetryAt = now + RocketSeatPropRetrySeconds;
                    return;
                }
            }

            // A new prop root gets its seat renderers found again and its visibility treated as
            // unknown, so the next call always applies it.
            if (propRoot != _rocketSeatPropRoot)
            {
                _rocketSeatPropRoot = propRoot;
                _rocketSeatPropRenderers = WeaponPropAnimation.FindRocketSeatRenderers(propRoot);
                _rocketSeatPropVisibleKnown = false;
            }

            // The visibility is applied only when it differs from the last value applied.
            if (_rocketSeatPropRenderers == null || (_rocketSeatPropVisibleKnown && _rocketSeatPropVisible == visible))
                return;

            WeaponPropAnimation.ApplyRocketSeatVisible(_rocketSeatPropRenderers, visible);
            _rocketSeatPropVisible = visible;
            _rocketSeatPropVisibleKnown = true;
        }

        private static Animator ResolvePropAnimator(PlayerControllerB player)
        {
            Transform propRoot = ResolvePropRoot(player);
            if (propRoot == null)
                return null;

            // A cached animator is reused; otherwise the first Animator under the prop, including
            // inactive children.
            if (_propAnimator == null)
                _propAnimator = propRoot.GetComponentInChildren<Animator>(true);
            return _propAnimator;
        }

        public static string GetPropTuningSummary()
        {
            // Reports the tuning currently in effect, live or from config.
            GetEffectivePropTuning(out Vector3 posDelta, out Vector3 rotDelta, out float scaleMult);
            return "pos=" + WeaponFirstPersonAnimationLogFormat.Vector(posDelta)
                + " rot=" + WeaponFirstPersonAnimationLogFormat.Vector(rotDelta)
                + " scale=" + WeaponFirstPersonAnimationLogFormat.Float(scaleMult);
        }

        public static void PersistLiveTuningToConfig()
        {
            // Each config entry is written only if it exists; absent entries are skipped.
            if (BetterArmory.Plugin.WeaponsFpPropPosDelta != null)
                BetterArmory.Plugin.WeaponsFpPropPosDelta.Value = WeaponFirstPersonAnimationLogFormat.VectorCsv(PropPosDeltaLive);
            if (BetterArmory.Plugin.WeaponsFpPropRotDelta != null)
                BetterArmory.Plugin.WeaponsFpPropRotDelta.Value = WeaponFirstPersonAnimationLogFormat.VectorCsv(PropRotDeltaLive);
            if (BetterArmory.Plugin.WeaponsFpPropScaleMult != null)
                BetterArmory.Plugin.WeaponsFpPropScaleMult.Value = PropScaleMultLive;

            // Reloads the plugin's parsed tuning values after writing.
            BetterArmory.Plugin.ReloadWeaponFpPropConfig();

            // "Persisted" only when a dev config was loaded and its file exists; otherwise the log
            // says the values live in memory only.
            bool persisted = BetterArmory.Plugin.DevConfig != null && File.Exists(BetterArmory.Plugin.DevConfig.ConfigFilePath);
            BetterArmory.Plugin.Log?.LogInfo(
                (persisted
                    ? "[CyviMexs.FP] persisted live prop tuning to BetterArmory.dev.cfg: pos="
                    : "[CyviMexs.FP] kept live prop tuning in memory for this session (no BetterArmory.dev.cfg loaded): pos=")
                + WeaponFirstPersonAnimationLogFormat.Vector(PropPosDeltaLive)
                + " rot=" + WeaponFirstPersonAnimationLogFormat.Vector(PropRotDeltaLive)
                + " scale=" + WeaponFirstPersonAnimationLogFormat.Float(PropScaleMultLive));
        }

        private static void GetEffectivePropTuning(out Vector3 posDelta, out Vector3 rotDelta, out float scaleMult)
        {
            // Live values replace all three config values together.
            if (PropTuningLiveOverride)
            {
                posDelta = PropPosDeltaLive;
                rotDelta = PropRotDeltaLive;
                scaleMult = PropScaleMultLive;
                return;
            }

            posDelta = BetterArmory.Plugin.WeaponsFpPropPosDeltaValue;
            rotDelta = BetterArmory.Plugin.WeaponsFpPropRotDeltaValue;
            scaleMult = BetterArmory.Plugin.WeaponsFpPropScaleMultValue;
        }

        private static void ApplyPropTuning(Transform propRoot)
        {
            if (propRoot == null)
                return;

            // Writes the tuned pose directly; for the chainsaw, the LateUpdate tick rewrites it
            // again with lift and bite.
            ComputeTunedPropPose(out Vector3 localPosition, out Quaternion localRotation, out Vector3 localScale);
            propRoot.localPosition = localPosition;
            propRoot.localRotation = localRotation;
            propRoot.localScale = localScale;
        }

        private static void ComputeTunedPropPose(
            out Vector3 localPosition,
            out Quaternion localRotation,
            out Vector3 localScale)
        {
            // Example: base (0, 0, 0.3) plus delta (0, -0.02, 0) gives (0, -0.02, 0.3). The
            // rotation delta is applied after the base rotation, in the prop's local frame, and
            // the scale multiplier is uniform, so 1.2 turns (1, 1, 1) into 1.2 on each axis.
            GetEffectivePropTuning(out Vector3 posDelta, out Vector3 rotDelta, out float scaleMult);
            localPosition = _propBaseLocalPosition + posDelta;
            localRotation = _propBaseLocalRotation * Quaternion.Euler(rotDelta);
            localScale = _propBaseLocalScale * scaleMult;
        }

        // ── Wall lift (chainsaw) ───────────────────────────────────────────────────

        private static void ApplyChainsawWallLift(PlayerControllerB player, Transform propRoot)
        {
            // Starting from the tuned pose every frame keeps lift and bite from compounding across
            // frames.
            ComputeTunedPropPose(out Vector3 tunedPosition, out Quaternion tunedRotation, out Vector3 tunedScale);
            propRoot.localPosition = tunedPosition;
            propRoot.localRotation = tunedRotation;
            propRoot.localScale = tunedScale;
            // The rest capture is invalidated each frame and made valid only if the rig resolves
            // below.
            _chainsawLeftHandRestValid = false;

            Camera camera = player.gameplayCamera;
            Transform pivot = propRoot.parent;
            if (camera == null || pivot == null)
            {
                // Without a camera or a parent to pivot on, the lift is reset, not held.
                _chainsawWallLift = 0f;
                return;
            }

            // Remember where the left hand sits on the unlifted prop.
            if (TryEnsureLeftHandGunAnchorCache(player, propRoot))
            {
                Transform leftHand = _leftHandBone;
                // Captured on the unlifted prop so the re-anchor can put the hand back onto the
                // same point of the lifted prop.
                _chainsawLeftHandRestLocal = propRoot.InverseTransformPoint(leftHand.position);
                _chainsawLeftHandRestLocalRotation = Quaternion.Inverse(propRoot.rotation) * leftHand.rotation;
                _chainsawLeftHandRestValid = true;
            }

            Transform view = camera.transform;
            bool revving = _chainsawRevving;
            // Without a landmark frame the bar constants do not apply, so the target is zero.
            float targetLift = _propRootIsLandmarkFrame
                ? ProbeChainsawWallLiftTarget(player, propRoot, pivot.position, view, revving)
                : 0f;
            // Advanced from the previous lift given the target, frame time and revving; at or
            // below 0.01 degrees the tuned pose is kept as is.
            _chainsawWallLift = ChainsawRules.StepWallLift(_chainsawWallLift, targetLift, Time.deltaTime, revving);
            if (_chainsawWallLift <= 0.01f)
                return;

            Quaternion pivotRotation = pivot.rotation;
            // A negative angle about the view's right axis raises the bar. The world rotation is
            // converted into the pivot's frame and applied to both local position and rotation, so
            // the prop turns around the pivot's origin.
            Quaternion worldLift = Quaternion.AngleAxis(-_chainsawWallLift, view.right);
            Quaternion localLift = Quaternion.Inverse(pivotRotation) * worldLift * pivotRotation;
            propRoot.localPosition = localLift * tunedPosition;
            propRoot.localRotation = localLift * tunedRotation;
        }

        private static float ProbeChainsawWallLiftTarget(
            PlayerControllerB player,
            Transform propRoot,
            Vector3 pivot,
            Transform view,
            bool revving)
        {
            // Bar endpoints in world space on the unlifted prop.
            Vector3 barBase = propRoot.TransformPoint(ChainsawBarBaseLocal);
            Vector3 restTip = propRoot.TransformPoint(ChainsawBarTipLocal);
            Vector3 bar = restTip - barBase;
            float barLength = bar.magnitude;
            // A near-zero bar length, NaN included, gives no lift.
            if (!(barLength > 0.001f))
                return 0f;

            Vector3 barDirection = bar / barLength;
            Vector3 viewForward = view.forward;
            Vector3 eye = view.position;
            Vector3 liftAxis = -view.right;
            // Whether the prop is already lifted changes the probe reach and clearance used below.
            bool lifted = ChainsawRules.IsWallLifted(_chainsawWallLift);
            float reach = ChainsawRules.WallLiftProbeReachMetres(barLength, lifted);
            float clearance = ChainsawRules.WallLiftClearanceFor(lifted);
            float cap = ChainsawRules.WallLiftCapDegrees(revving);
            // Only world-contact layers are probed; trigger colliders are ignored.
            int layerMask = ChainsawDriver.WorldContactLayerMask(StartOfRound.Instance);
            Transform self = player.transform;
            // Hits on the player's own hierarchy or the held item are discarded.
            Transform held = IsAlive(_activeWeapon) ? _activeWeapon.FpGrabbable.transform : null;

            // Along the bar.
            float barPullBack = ChainsawRules.PullBackToEyePlane(
                barBase.x, barBase.y, barBase.z,
                barDirection.x, barDirection.y, barDirection.z,
                eye.x, eye.y, eye.z,
                1f);
            // The sphere cast starts pulled back toward the eye plane along the bar, so geometry
            // between the eye and the bar base is found; its length is that pull-back plus the
            // reach.
            int barHits = RecordChainsawWallLiftBarHits(
                Physics.SphereCastNonAlloc(
                    barBase - barDirection * barPullBack,
                    ChainsawRules.WallLiftProbeRadiusMetres,
                    barDirection,
                    ChainsawWallLiftHits,
                    barPullBack + reach,
                    layerMask,
                    QueryTriggerInteraction.Ignore),
                self, held, pivot, restTip, liftAxis, clearance, cap);

            // Down onto the tip.
            float downHeight = 0.35f;
            // A straight-down ray from 0.35 m above the tip with length 0.35 plus clearance, so it
            // reaches exactly the clearance below the tip; with a clearance of 0.05 the ray is
            // 0.40 m.
            float downLift = SolveChainsawWallLiftDownHits(
                Physics.RaycastNonAlloc(
                    restTip + Vector3.up * downHeight,
                    Vector3.down,
                    ChainsawWallLiftHits,
                    downHeight + clearance,
                    layerMask,
                    QueryTriggerInteraction.Ignore),
                barHits, self, held, pivot, restTip, liftAxis, clearance, cap);

            // Along the view.
            float viewPullBack = ChainsawRules.PullBackToEyePlane(
                barBase.x, barBase.y, barBase.z,
                viewForward.x, viewForward.y, viewForward.z,
                eye.x, eye.y, eye.z,
                1f);
            // Along the view direction; the down-probe result is the floor, so the final target is
            // the largest lift any probe asks for.
            return SolveChainsawWallLiftHits(
                Physics.RaycastNonAlloc(
                    barBase - viewForward * viewPullBack,
                    viewForward,
                    ChainsawWallLiftHits,
                    viewPullBack + reach,
                    layerMask,
                    QueryTriggerInteraction.Ignore),
                self, held, pivot, restTip, liftAxis, clearance, cap, downLift);
        }

        private static float SolveChainsawWallLiftHits(
            int count,
            Transform self,
            Transform held,
            Vector3 pivot,
            Vector3 restTip,
            Vector3 axis,
            float clearance,
            float cap,
            float floor)
        {
            // Starts at the floor and keeps the largest lift any usable hit needs.
            float lift = floor;
            // The count is clamped to the buffer size of eight.
            int hitCount = count < ChainsawWallLiftHits.Length ? count : ChainsawWallLiftHits.Length;
            for (int i = 0; i < hitCount; i++)
            {
                if (!TryUseChainsawWallLiftHit(i, self, held, out _))
                    continue;
                float degrees = SolveChainsawWallLiftHit(i, pivot, restTip, axis, clearance, cap);
                if (degrees > lift)
                    lift = degrees;
            }
            return lift;
        }

        private static int RecordChainsawWallLiftBarHits(
            int count,
            Transform self,
            Transform held,
            Vector3 pivot,
            Vector3 restTip,
            Vector3 axis,
            float clearance,
            float cap)
        {
            // Records each usable bar hit's collider and required lift for the down probe; returns
            // how many were recorded.
            int hitCount = count < ChainsawWallLiftHits.Length ? count : ChainsawWallLiftHits.Length;
            int recorded = 0;
            for (int i = 0; i < hitCount; i++)
            {
                if (!TryUseChainsawWallLiftHit(i, self, held, out Collider collider))
                    continue;
                ChainsawWallLiftBarColliders[recorded] = collider;
                ChainsawWallLiftBarDegrees[recorded] = SolveChainsawWallLiftHit(i, pivot, restTip, axis, clearance, cap);
                recorded++;
            }
            return recorded;
        }

        private static float SolveChainsawWallLiftDownHits(
            int count,
            int barHits,
            Transform self,
            Transform held,
            Vector3 pivot,
            Vector3 restTip,
            Vector3 axis,
            float clearance,
            float cap)
        {
            // Tip height divides down-ray hits into surfaces below the tip, which always count,
            // and above it, which count only if the bar probe hit the same collider.
            float tipHeight = restTip.y;
            float lift = 0f;
            int hitCount = count < ChainsawWallLiftHits.Length ? count : ChainsawWallLiftHits.Length;
            for (int i = 0; i < hitCount; i++)
            {
                if (!TryUseChainsawWallLiftHit(i, self, held, out Collider collider))
                    continue;

                // Surfaces above the tip count only when the bar probe touched them too.
                bool counts = !(ChainsawWallLiftHits[i].point.y > tipHeight);
                // Stops scanning as soon as a match is found.
                for (int b = 0; b < barHits && !counts; b++)
                    counts = ChainsawWallLiftBarColliders[b] == collider;
                if (!counts)
                    continue;

                // A collider the down ray handled is removed from the bar list so its bar lift is
                // not added again.
                for (int b = 0; b < barHits; b++)
                {
                    if (ChainsawWallLiftBarColliders[b] == collider)
                        ChainsawWallLiftBarColliders[b] = null;
                }
                float degrees = SolveChainsawWallLiftHit(i, pivot, restTip, axis, clearance, cap);
                if (degrees > lift)
                    lift = degrees;
            }

            // Bar hits the down ray did not handle add their own lift, and every entry is cleared
            // so no stale collider carries into the next frame.
            for (int b = 0; b < barHits; b++)
            {
                if (ChainsawWallLiftBarColliders[b] == null)
                    continue;
                if (ChainsawWallLiftBarDegrees[b] > lift)
                    lift = ChainsawWallLiftBarDegrees[b];
                ChainsawWallLiftBarColliders[b] = null;
            }
            return lift;
        }

        private static bool TryUseChainsawWallLiftHit(int index, Transform self, Transform held, out Collider collider)
        {
            RaycastHit hit = ChainsawWallLiftHits[index];
            collider = hit.collider;
            // Hits with zero distance, such as a cast that starts inside a collider, are not used.
            if (collider == null || !(hit.distance > 0f))
                return false;

            Transform hitTransform = collider.transform;
            // Colliders under the player or the held item are rejected.
            return (self == null || !hitTransform.IsChildOf(self))
                && (held == null || !hitTransform.IsChildOf(held));
        }

        private static float SolveChainsawWallLiftHit(
            int index,
            Vector3 pivot,
            Vector3 restTip,
            Vector3 axis,
            float clearance,
            float cap)
        {
            RaycastHit hit = ChainsawWallLiftHits[index];
            Vector3 point = hit.point;
            Vector3 normal = hit.normal;
            // Solved from pivot, rest tip, lift axis, hit point and normal, with the clearance and
            // cap.
            return ChainsawRules.SolveLiftDegrees(
                pivot.x, pivot.y, pivot.z,
                restTip.x, restTip.y, restTip.z,
                axis.x, axis.y, axis.z,
                point.x, point.y, point.z,
                normal.x, normal.y, normal.z,
                clearance,
                cap);
        }

        // ── Bite (chainsaw) ────────────────────────────────────────────────────────

        private static void ApplyChainsawBite(PlayerControllerB player, Transform propRoot)
        {
            // The bite uses scaled time, like the contact notes.
            float now = Time.time;
            float deltaTime = Time.deltaTime;
            // No bite is held during an exit, so the pose fades out.
            bool held = !_exitRequested
                && ChainsawContactRules.IsContactPoseHeld(now, _chainsawBiteContactAt, _chainsawBiteInterval);
            // The tick flag is consumed here, so each contact note affects one frame.
            bool newTick = _chainsawBiteNewTick;
            _chainsawBiteNewTick = false;
            bool biteStarted = held && !_chainsawBiteHeld;
            _chainsawBiteHeld = held;
            _chainsawBiteEnvelope = ChainsawContactRules.StepBiteEnvelope(_chainsawBiteEnvelope, deltaTime, held);
            _chainsawBitePulse = ChainsawContactRules.StepBitePulse(_chainsawBitePulse, deltaTime, newTick);
            // The contact scale drops to zero only when not held and the envelope has fully
            // decayed.
            if (!held && !(_chainsawBiteEnvelope > 0f))
                _chainsawContactScale = 0f;
            // Pitch is reset each frame and set again from this frame's offset below.
            _chainsawContactPitch = 0f;

            Camera camera = player.gameplayCamera;
            Transform pivot = propRoot.parent;
            // Without a camera or pivot the envelope and pulse still advance, but no pose change
            // is made.
            if (camera == null || pivot == null)
                return;

            Transform view = camera.transform;
            Vector3 viewPosition = view.position;
            Vector3 viewForward = view.forward;
            bool landmarkFrame = _propRootIsLandmarkFrame;
            // Without a landmark frame the bar is assumed to point along the view.
            Vector3 barDirection = viewForward;
            Vector3 tip = Vector3.zero;
            if (landmarkFrame)
            {
                tip = propRoot.TransformPoint(ChainsawBarTipLocal);
                Vector3 bar = tip - propRoot.TransformPoint(ChainsawBarBaseLocal);
                float barLength = bar.magnitude;
                if (barLength > 0.001f)
                    barDirection = bar / barLength;
            }

            // The push target is recomputed only on a new contact tick or at bite start; depths
            // are measured from the view position along the bar direction.
            if (held && (newTick || biteStarted))
            {
                Vector3 contact = _chainsawBiteContact;
                float contactDepth = ChainsawContactRules.DepthAlongView(
                    viewPosition.x, viewPosition.y, viewPosition.z,
                    barDirection.x, barDirection.y, barDirection.z,
                    contact.x, contact.y, contact.z);
                // NaN tip depth tells the rules no tip position is available.
                float tipDepth = landmarkFrame
                    ? ChainsawContactRules.DepthAlongView(
                        viewPosition.x, viewPosition.y, viewPosition.z,
                        barDirection.x, barDirection.y, barDirection.z,
                        tip.x, tip.y, tip.z)
                    : float.NaN;
                _chainsawBitePush = ChainsawContactRules.ContactPosePushTargetMetres(contactDepth, tipDepth, _chainsawContactScale);
                // Logged once per bite start with the values in invariant culture.
                if (biteStarted)
                {
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    BetterArmory.Plugin.Log?.LogInfo(
                        "[Y4NGZChainsaw] fp bite start: tip depth=" + tipDepth.ToString("F3", inv)
                        + " contact depth=" + contactDepth.ToString("F3", inv)
                        + " push=" + _chainsawBitePush.ToString("F3", inv)
                        + " revving=" + (_chainsawRevving ? "true" : "false")
                        + " wall lift=" + _chainsawWallLift.ToString("F1", inv)
                        + " kind=" + ChainsawContactPoseKindName(_chainsawContactKind)
                        + " scale=" + _chainsawContactScale.ToString("F2", inv));
                }
            }

            ChainsawBiteOffset offset = ChainsawContactRules.ResolveContactPoseOffset(
                _chainsawBiteEnvelope, _chainsawBitePulse, _chainsawBitePush, now, _chainsawContactScale);
            _chainsawContactPitch = offset.PitchDegrees;
            Vector3 viewRight = view.right;
            Vector3 shift = Vector3.zero;
            // The tilt and shift are built only when some offset component is non-zero.
            if (offset.PushMetres != 0f
                || offset.PitchDegrees != 0f
                || offset.ShakeRightMetres != 0f
                || offset.ShakeUpMetres != 0f
                || offset.ShakeRollDegrees != 0f)
            {
                // Tilt about the pivot like the wall lift: roll about the view's forward axis
                // combined with pitch about its right axis, converted into the pivot's frame.
                Quaternion pivotRotation = pivot.rotation;
                Quaternion worldTilt = Quaternion.AngleAxis(offset.ShakeRollDegrees, viewForward)
                    * Quaternion.AngleAxis(offset.PitchDegrees, viewRight);
                Quaternion localTilt = Quaternion.Inverse(pivotRotation) * worldTilt * pivotRotation;
                propRoot.localPosition = localTilt * propRoot.localPosition;
                propRoot.localRotation = localTilt * propRoot.localRotation;
                // The push runs along the bar; the shake moves in the view plane.
                shift = barDirection * offset.PushMetres
                    + viewRight * offset.ShakeRightMetres
                    + view.up * offset.ShakeUpMetres;
            }

            Vector3 barBase = landmarkFrame ? propRoot.TransformPoint(ChainsawBarBaseLocal) : Vector3.zero;
            Vector3 barTip = landmarkFrame ? propRoot.TransformPoint(ChainsawBarTipLocal) : Vector3.zero;
            // The first-person contact step adds its own arm shift on top of the bite shift.
            Vector3 armsShift = shift + ChainsawFirstPersonContact.Step(
                player, propRoot, view, landmarkFrame, barBase, barTip, shift, _chainsawRevving, now, deltaTime);
            // The arms move only for a non-zero shift; the next LateUpdate undoes it.
            if (armsShift.sqrMagnitude > 0f)
                ShiftChainsawBiteArms(player, propRoot, armsShift);
        }

        private static string ChainsawContactPoseKindName(ChainsawContactKind kind)
        {
            // Log names only; any other kind is reported as "world".
            switch (kind)
            {
                case ChainsawContactKind.Creature:
                    return "creature";
                case ChainsawContactKind.Player:
                    return "player";
                case ChainsawContactKind.Damageable:
                    return "damageable";
                default:
                    return "world";
            }
        }

        private static void ReanchorChainsawLeftHand(Transform propRoot)
        {
            // The rest pose captured this frame is consumed here, so a stale one is never reused.
            if (!_chainsawLeftHandRestValid)
                return;

            _chainsawLeftHandRestValid = false;
            // No re-anchor when neither lifted nor pitched, since the hand still matches the prop.
            if (!(_chainsawWallLift > 0.01f) && _chainsawContactPitch == 0f)
                return;

            Transform upper = _leftArmUpperBone;
            Transform lower = _leftArmLowerBone;
            Transform hand = _leftHandBone;
            if (upper == null || lower == null || hand == null)
                return;

            Vector3 target = propRoot.TransformPoint(_chainsawLeftHandRestLocal);
            // Two-bone solve to the rest point on the moved prop; the hand rotation is set from
            // the prop only when the solve succeeds.
            if (ArmTwoBoneSolver.Solve(upper, lower, hand, target, 1f))
                hand.rotation = propRoot.rotation * _chainsawLeftHandRestLocalRotation;
        }

        private static void SetChainsawFpAnimatorParams()
        {
            // The lift float is resent when it moved by more than 1/64 (0.015625), or when it
            // becomes exactly 0 or 1. Sent 0.50: 0.51 is skipped, 0.52 is sent, and a change from
            // 0.99 to 1 is sent so the end value is exact.
            float lift = ChainsawLiftFraction();
            float sent = _chainsawFpLiftSent;
            if (float.IsNaN(sent)
                || Mathf.Abs(lift - sent) > 0.015625f
                || (lift != sent && (lift == 0f || lift == 1f)))
            {
                LCInteractionAnimationAPI.TrySetInteractionFloat(_activeHandle, "Y4NGZ_Chainsaw_Lift", lift);
                _chainsawFpLiftSent = lift;
            }

            bool contact = _chainsawBiteHeld;
            // The contact bool is sent only when it changes, after an unconditional first send.
            if (!_chainsawFpContactSentValid || contact != _chainsawFpContactSent)
            {
                LCInteractionAnimationAPI.TrySetInteractionBool(_activeHandle, "Y4NGZ_Chainsaw_Contact", contact);
                _chainsawFpContactSent = contact;
                _chainsawFpContactSentValid = true;
            }
        }

        private static float ChainsawLiftFraction()
        {
            // A lift at or below 0.01 degrees counts as none, matching the checks in the lift and
            // re-anchor.
            if (!(_chainsawWallLift > 0.01f))
                return 0f;
            return ChainsawRules.WallLiftFraction(_chainsawWallLift);
        }

        private static void ShiftChainsawBiteArms(PlayerControllerB player, Transform propRoot, Vector3 shift)
        {
            Transform arms = player.localArmsTransform;
            // Only shifts when the prop sits under the local arms, since the whole arms transform
            // moves.
            if (arms == null || !propRoot.IsChildOf(arms))
                return;

            _chainsawBiteArms = arms;
            _chainsawBiteArmsBaseLocal = arms.localPosition;
            // The shift is in world space; both local positions are recorded so the restore can
            // match them exactly.
            arms.position += shift;
            _chainsawBiteArmsShiftedLocal = arms.localPosition;
        }

        private static void RestoreChainsawBiteArms()
        {
            Transform arms = _chainsawBiteArms;
            // The reference is cleared first, so each shift is restored at most once.
            _chainsawBiteArms = null;
            if (arms != null && arms.localPosition.Equals(_chainsawBiteArmsShiftedLocal))
                arms.localPosition = _chainsawBiteArmsBaseLocal;
        }

        private static void ClearChainsawBite()
        {
            // Undoes any arm shift before the bite state is zeroed.
            RestoreChainsawBiteArms();
            _chainsawBiteContact = Vector3.zero;
            _chainsawBiteContactAt = -1f;
            _chainsawBiteInterval = 0f;
            _chainsawBiteNewTick = false;
            _chainsawContactScale = 0f;
            _chainsawContactKind = ChainsawContactKind.World;
            _chainsawBiteEnvelope = 0f;
            _chainsawBitePulse = 0f;
            _chainsawBitePush = 0f;
            _chainsawBiteHeld = false;
            _chainsawContactPitch = 0f;
            ChainsawFirstPersonContact.Clear();
        }

        private static void ResetChainsawPose()
        {
            // Resets every chainsaw field, including the cached parameter values, so a new prop
            // sends fresh animator values.
            _chainsawWallLift = 0f;
            _chainsawRevving = false;
            _chainsawLeftHandRestValid = false;
            _chainsawFpLiftSent = float.NaN;
            _chainsawFpContactSent = false;
            _chainsawFpContactSentValid = false;
            _chainsawBarCacheItem = null;
            _chainsawBarCacheView = null;
            ClearChainsawBite();
        }

        private static void CacheChainsawBar(PlayerControllerB player, Transform propRoot)
        {
            // Cleared first so an early return invalidates the cache.
            _chainsawBarCacheItem = null;
            Camera camera = player.gameplayCamera;
            if (!_propRootIsLandmarkFrame || camera == null || !IsAlive(_activeWeapon))
                return;

            Transform view = camera.transform;
            // Stored relative to the camera so readers can rebuild world points from the camera's
            // later transform.
            _chainsawBarCacheBaseLocal = view.InverseTransformPoint(propRoot.TransformPoint(ChainsawBarBaseLocal));
            _chainsawBarCacheTipLocal = view.InverseTransformPoint(propRoot.TransformPoint(ChainsawBarTipLocal));
            _chainsawBarCacheView = view;
            _chainsawBarCacheFrame = Time.frameCount;
            _chainsawBarCacheItem = _activeWeapon.FpGrabbable;
        }

        // ── Prop ───────────────────────────────────────────────────────────────────

        private static Transform ResolvePropRoot(PlayerControllerB player)
        {
            // The cached root is reused until ResetPropAttachState clears it.
            if (_propRoot != null)
                return _propRoot;

            // Searches the local arms first, then the whole player hierarchy; the match is a
            // case-insensitive substring, depth-first, first found.
            Transform propRoot = FindChildByNameSubstring(
                player != null ? player.localArmsTransform : null,
                _activeProfile.PropNameSubstring);
            if (propRoot == null && player != null)
                propRoot = FindChildByNameSubstring(player.transform, _activeProfile.PropNameSubstring);
            if (propRoot == null)
                return null;

            _propRoot = propRoot;
            // The animator is refreshed whenever a new root is found.
            _propAnimator = propRoot.GetComponentInChildren<Animator>(true);
            InitializeResolvedProp(propRoot);
            return _propRoot;
        }

        private static void InitializeResolvedProp(Transform propRoot)
        {
            if (propRoot == null)
                return;

            // Base pose captured before tuning is applied; tuning is always relative to it.
            _propBaseLocalPosition = propRoot.localPosition;
            _propBaseLocalRotation = propRoot.localRotation;
            _propBaseLocalScale = propRoot.localScale;
            // A newly found prop starts with no lift, bite or cached chainsaw values.
            ResetChainsawPose();
            // The muzzle falls back to the prop origin when no bounds are available.
            _hasPropMuzzleLocal = TryComputeMuzzleLocal(propRoot, out _propMuzzleLocal);
            if (!_hasPropMuzzleLocal)
                _propMuzzleLocal = Vector3.zero;

            // Needs _activeWeapon for the landmark lookup, which TryStartInteraction sets before
            // any prop is resolved.
            _propRootIsLandmarkFrame = PropRootMatchesLandmarkFrame(propRoot, out Vector3 measuredSize, out Vector3 expectedSize);
            ApplyPropTuning(propRoot);
            GetEffectivePropTuning(out Vector3 posDelta, out Vector3 rotDelta, out float scaleMult);

            // A non-empty material array wins; the single material is used otherwise; with neither
            // the prop keeps its own materials.
            Material[] materials = _activeProfile.PropMaterials?.Invoke();
            if (materials != null && materials.Length != 0)
            {
                ApplyMaterialsToPropRenderers(propRoot, materials);
            }
            else
            {
                Material material = _activeProfile.PropMaterial?.Invoke();
                if (material != null)
                    ApplyMaterialToPropRenderers(propRoot, material);
            }

            BetterArmory.Plugin.Log?.LogInfo(
                "[CyviMexs.FP] prop tuned: posDelta=" + WeaponFirstPersonAnimationLogFormat.Vector(posDelta)
                + " rotDelta=" + WeaponFirstPersonAnimationLogFormat.Vector(rotDelta)
                + " scaleMult=" + WeaponFirstPersonAnimationLogFormat.Float(scaleMult)
                + " muzzleLocal=" + WeaponFirstPersonAnimationLogFormat.Vector(_propMuzzleLocal)
                + $" landmarkFrame={_propRootIsLandmarkFrame} "
                + "measuredSize=" + WeaponFirstPersonAnimationLogFormat.Vector(measuredSize)
                + " expectedSize=" + WeaponFirstPersonAnimationLogFormat.Vector(expectedSize)
                + " sizeResidualMm=" + FormatMillimetres(measuredSize - expectedSize)
                + " frameToleranceMm=" + (PropLandmarkFrameToleranceMeters * 1000f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static string FormatMillimetres(Vector3 metres)
        {
            // Example: (0.0012, -0.003, 0) m prints as "(1.2,-3,0)".
            Vector3 mm = metres * 1000f;
            return "(" + mm.x.ToString("0.##", CultureInfo.InvariantCulture)
                + "," + mm.y.ToString("0.##", CultureInfo.InvariantCulture)
                + "," + mm.z.ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }

        private static bool PropRootMatchesLandmarkFrame(Transform propRoot, out Vector3 measuredSize, out Vector3 expectedSize)
        {
            measuredSize = Vector3.zero;
            expectedSize = Vector3.zero;
            // No landmarks for the weapon, or no prop, means not in the landmark frame.
            WeaponLandmarks landmarks = ActiveLandmarks();
            if (landmarks == null || propRoot == null)
                return false;

            expectedSize = landmarks.ModelBounds.size;
            // A prop without any measurable renderer bounds also fails.
            if (!TryComputePropLocalBounds(propRoot, out Bounds bounds))
                return false;

            measuredSize = bounds.size;
            // Each axis must be within 5 mm of the expected size.
            return Mathf.Abs(measuredSize.x - expectedSize.x) <= PropLandmarkFrameToleranceMeters
                && Mathf.Abs(measuredSize.y - expectedSize.y) <= PropLandmarkFrameToleranceMeters
                && Mathf.Abs(measuredSize.z - expectedSize.z) <= PropLandmarkFrameToleranceMeters;
        }

        private static WeaponLandmarks ActiveLandmarks()
        {
            // Landmarks are looked up by the active weapon's config id.
            if (!IsAlive(_activeWeapon))
                return null;
            return WeaponLandmarkCatalog.ById(_activeWeapon.FpConfigId);
        }

        internal static bool TryGetFirstPersonBore(
            IY4NGZFpWeapon weapon,
            PlayerControllerB heldBy,
            WeaponLandmarks landmarks,
            out Vector3 origin,
            out Vector3 direction,
            out Transform host)
        {
            origin = Vector3.zero;
            direction = Vector3.forward;
            host = null;
            // No bore without landmarks, the feature, a live weapon and the local holder.
            if (landmarks == null || !IsEnabled() || !IsAlive(weapon) || !IsLocalPlayer(heldBy))
                return false;

            // Also detects a session the library already ended.
            if (!HasActiveInteractionFor(weapon, heldBy))
                return false;

            Transform propRoot = _propRoot;
            // Landmark coordinates are used only when the prop is in the landmark frame.
            if (propRoot == null || !_propRootIsLandmarkFrame)
                return false;

            origin = propRoot.TransformPoint(landmarks.MuzzlePosition);
            Vector3 muzzleForward = landmarks.MuzzleForward;
            // A near-zero muzzle direction falls back to the prop's forward, and so does a
            // degenerate transformed direction.
            Vector3 worldForward = muzzleForward.sqrMagnitude < 1e-08f
                ? propRoot.forward
                : propRoot.TransformDirection(muzzleForward.normalized);
            direction = worldForward.sqrMagnitude < 1e-08f ? propRoot.forward : worldForward.normalized;
            host = propRoot;
            return true;
        }

        private static void ApplyMaterialToPropRenderers(Transform propRoot, Material material)
        {
            if (propRoot == null || material == null)
                return;

            // Mesh and skinned renderers alike get the single material in every slot.
            foreach (MeshRenderer renderer in propRoot.GetComponentsInChildren<MeshRenderer>(true))
                AssignSharedMaterial(renderer, material);
            foreach (SkinnedMeshRenderer renderer in propRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                AssignSharedMaterial(renderer, material);
        }

        private static void ApplyMaterialsToPropRenderers(Transform propRoot, Material[] materials)
        {
            if (propRoot == null || materials == null || materials.Length == 0)
                return;

            foreach (Renderer renderer in propRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;
                // Other renderer types under the prop, such as particles, are left alone.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;

                Material[] shared = renderer.sharedMaterials;
                // A renderer with no material slots gets the first material.
                if (shared == null || shared.Length == 0)
                {
                    renderer.sharedMaterial = materials[0];
                    continue;
                }

                // Slot-wise replacement: a renderer with 3 slots and 2 materials gets slots 0 and
                // 1 replaced and keeps slot 2; null entries keep the existing material.
                int count = Mathf.Min(shared.Length, materials.Length);
                for (int i = 0; i < count; i++)
                {
                    if (materials[i] != null)
                        shared[i] = materials[i];
                }
                renderer.sharedMaterials = shared;
            }
        }

        private static void AssignSharedMaterial(Renderer renderer, Material material)
        {
            if (renderer == null || material == null)
                return;

            Material[] shared = renderer.sharedMaterials;
            // Every slot is replaced, keeping the slot count.
            if (shared != null && shared.Length != 0)
            {
                for (int i = 0; i < shared.Length; i++)
                    shared[i] = material;
                renderer.sharedMaterials = shared;
                return;
            }

            renderer.sharedMaterial = material;
        }

        private static bool TryComputeMuzzleLocal(Transform propRoot, out Vector3 muzzleLocal)
        {
            muzzleLocal = Vector3.zero;
            if (!TryComputePropLocalBounds(propRoot, out Bounds bounds))
                return false;

            // Front-face estimate: bounds centre in x and y, and the far end in z. Bounds centred
            // on (0, 0.05, 0.3) with max z 0.75 give (0, 0.05, 0.75).
            muzzleLocal = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
            return true;
        }

        private static bool TryComputePropLocalBounds(Transform propRoot, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (propRoot == null)
                return false;

            // Mesh and skinned renderers, including inactive ones, are merged into one box in
            // prop-root space; false when none has a mesh.
            bool hasBounds = false;
            foreach (MeshRenderer renderer in propRoot.GetComponentsInChildren<MeshRenderer>(true))
                EncapsulateRendererBounds(propRoot, renderer, ref bounds, ref hasBounds);
            foreach (SkinnedMeshRenderer renderer in propRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                EncapsulateRendererBounds(propRoot, renderer, ref bounds, ref hasBounds);
            return hasBounds;
        }

        private static void EncapsulateRendererBounds(Transform propRoot, Renderer renderer, ref Bounds bounds, ref bool hasBounds)
        {
            if (propRoot == null || renderer == null)
                return;

            if (!TryGetRendererLocalBounds(renderer, out Bounds local))
                return;

            Vector3 min = local.min;
            Vector3 max = local.max;
            // All eight corners are moved from renderer space into prop-root space, so a rotated
            // child enlarges the box rather than being clipped.
            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y < 2; y++)
                {
                    for (int z = 0; z < 2; z++)
                    {
                        Vector3 corner = new Vector3(
                            x == 0 ? min.x : max.x,
                            y == 0 ? min.y : max.y,
                            z == 0 ? min.z : max.z);
                        Vector3 point = propRoot.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                        // The first corner seeds the box; every later one extends it.
                        if (!hasBounds)
                        {
                            bounds = new Bounds(point, Vector3.zero);
                            hasBounds = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
            }
        }

        private static bool TryGetRendererLocalBounds(Renderer renderer, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (renderer == null)
                return false;

            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null && skinned.sharedMesh != null)
            {
                // Skinned renderers use the shared mesh's bounds, not the current animated pose.
                bounds = skinned.sharedMesh.bounds;
                return true;
            }

            // Plain mesh renderers need a MeshFilter with a mesh.
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                bounds = filter.sharedMesh.bounds;
                return true;
            }
            return false;
        }

        private static void UpdateMuzzleParticlePose(Transform propRoot)
        {
            // Only when a muzzle estimate exists and the weapon is alive.
            if (propRoot == null || !_hasPropMuzzleLocal || !IsAlive(_activeWeapon))
                return;

            // Only a weapon exposing a legacy shotgun particle is moved.
            ShotgunItem shotgun = _activeWeapon.FpLegacyShotgun;
            ParticleSystem particle = shotgun != null ? shotgun.gunShootParticle : null;
            Transform particleTransform = particle != null ? particle.transform : null;
            if (particleTransform == null)
                return;

            // The original pose is captured once per particle transform; a different particle
            // first restores the previous one.
            if (!_muzzleParticleOriginalCaptured || _muzzleParticleTransform != particleTransform)
            {
                if (_muzzleParticleOriginalCaptured)
                    RestoreMuzzleParticleTransform();
                _muzzleParticleTransform = particleTransform;
                _muzzleParticleOriginalLocalPosition = particleTransform.localPosition;
                _muzzleParticleOriginalLocalRotation = particleTransform.localRotation;
                _muzzleParticleOriginalCaptured = true;
            }

            // The particle follows the prop's muzzle point and rotation every tick.
            particleTransform.position = propRoot.TransformPoint(_propMuzzleLocal);
            particleTransform.rotation = propRoot.rotation;
        }

        private static void RestoreMuzzleParticleTransform()
        {
            // Restored only if captured and still present; the capture is then cleared either way.
            if (_muzzleParticleOriginalCaptured && _muzzleParticleTransform != null)
            {
                _muzzleParticleTransform.localPosition = _muzzleParticleOriginalLocalPosition;
                _muzzleParticleTransform.localRotation = _muzzleParticleOriginalLocalRotation;
            }
            _muzzleParticleTransform = null;
            _muzzleParticleOriginalLocalPosition = Vector3.zero;
            _muzzleParticleOriginalLocalRotation = Quaternion.identity;
            _muzzleParticleOriginalCaptured = false;
        }

        private static void ResetPropAttachState()
        {
            // Clearing the root makes ResolvePropRoot search again and capture a new base pose.
            _propAnimator = null;
            _propRoot = null;
            _propBaseLocalPosition = Vector3.zero;
            _propBaseLocalRotation = Quaternion.identity;
            _propBaseLocalScale = Vector3.one;
            _propMuzzleLocal = Vector3.zero;
            _hasPropMuzzleLocal = false;
            _propRootIsLandmarkFrame = false;
            ResetChainsawPose();
            _rocketSeatPropRoot = null;
            _rocketSeatPropRenderers = null;
            _rocketSeatPropVisibleKnown = false;
            // Zero allows an immediate prop lookup for the rocket seat.
            _rocketSeatPropRetryAt = 0f;
        }

        // ── Left-hand gun anchor ───────────────────────────────────────────────────

        private static void ApplyLeftHandGunAnchor(PlayerControllerB player, Transform propRoot)
        {
            // Runs only with a resolved rig for this prop.
            if (player == null || propRoot == null || !TryEnsureLeftHandGunAnchorCache(player, propRoot))
                return;

            // The animated left target is expressed relative to where the prop would rest under
            // the right-hand target, then carried onto the actual prop, so the left hand follows
            // tuning, lift and prop animation.
            Vector3 animatedTarget = _leftArmIkTarget.position;
            Quaternion animatedTargetRotation = _leftArmIkTarget.rotation;
            // The rest prop position assumes the prop's base local pose is relative to the right
            // IK target.
            Vector3 restPropPosition = _rightArmIkTarget.position + _rightArmIkTarget.rotation * _propBaseLocalPosition;
            Quaternion toRestPropSpace = Quaternion.Inverse(_rightArmIkTarget.rotation * _propBaseLocalRotation);
            Vector3 targetInProp = toRestPropSpace * (animatedTarget - restPropPosition);
            Quaternion rotationInProp = toRestPropSpace * animatedTargetRotation;
            Vector3 target = propRoot.position + propRoot.rotation * targetInProp;
            Quaternion targetRotation = propRoot.rotation * rotationInProp;

            // Pulls the target toward the pump by at most LeftHandPumpPullMeters; a pump closer
            // than 0.1 mm is skipped to avoid dividing by zero.
            if (_pumpTransform != null)
            {
                Vector3 toPump = _pumpTransform.position - target;
                float pumpDistance = toPump.magnitude;
                if (pumpDistance > 0.0001f)
                    target += toPump / pumpDistance * Mathf.Min(LeftHandPumpPullMeters, pumpDistance);
            }

            // Caps the target at 97% of the arm chain. Upper 0.30 m and lower 0.28 m give 0.5626
            // m, so a target 0.7 m from the shoulder is moved to 0.5626 m along the same
            // direction.
            Vector3 shoulder = _leftArmUpperBone.position;
            float reach = (Vector3.Distance(_leftArmUpperBone.position, _leftArmLowerBone.position)
                + Vector3.Distance(_leftArmLowerBone.position, _leftHandBone.position)) * 0.97f;
            Vector3 fromShoulder = target - shoulder;
            if (reach > 0.0001f && fromShoulder.magnitude > reach)
                target = shoulder + fromShoulder.normalized * reach;

            // Distance between the animated and final target, used only in diagnostics.
            float correction = (target - animatedTarget).magnitude;
            _leftArmIkTarget.position = target;
            _leftArmIkTarget.rotation = targetRotation;
            LogLeftHandGunAnchorDiagnostics(player, target, correction);
        }

        private static bool TryEnsureLeftHandGunAnchorCache(PlayerControllerB player, Transform propRoot)
        {
            // Same prop and already tried: the cached result is returned without searching.
            if (_leftHandGunAnchorCachedPropRoot == propRoot && _leftHandGunAnchorResolveAttempted)
                return _leftHandGunAnchorResolved;

            // The reset also clears the finger bindings, so they are rebuilt for the newly
            // resolved bones.
            ResetLeftHandGunAnchorState();
            _leftHandGunAnchorCachedPropRoot = propRoot;
            _leftHandGunAnchorResolveAttempted = true;
            // Allows the first diagnostics line right away.
            _nextLeftHandGunAnchorDiagTime = Time.time;

            Transform armsRoot = ResolveArmsRigSearchRoot(player);
            _leftArmIkTarget = FindRigTransform(armsRoot, LeftArmTargetPath, "ArmsLeftArm_target");
            _rightArmIkTarget = FindRigTransform(armsRoot, RightArmTargetPath, "ArmsRightArm_target");
            _leftArmUpperBone = FindRigTransform(armsRoot, LeftArmUpperPath, "arm.L_upper");
            _leftArmLowerBone = FindRigTransform(armsRoot, LeftArmLowerPath, "arm.L_lower");
            _leftHandBone = FindRigTransform(armsRoot, LeftHandPath, "hand.L");
            _rightHandBone = FindRigTransform(armsRoot, RightHandPath, "hand.R");
            // The pump is required only by profiles with an anchor child name.
            bool needsPump = !string.IsNullOrEmpty(_activeProfile.LeftHandAnchorChildName);
            _pumpTransform = needsPump ? FindChildByExactName(propRoot, _activeProfile.LeftHandAnchorChildName) : null;

            _leftHandGunAnchorResolved = armsRoot != null
                && _leftArmIkTarget != null
                && _rightArmIkTarget != null
                && _leftArmUpperBone != null
                && _leftArmLowerBone != null
                && _leftHandBone != null
                && _rightHandBone != null
                && (!needsPump || _pumpTransform != null);

            // Warns once per attach, listing which pieces were found.
            if (!_leftHandGunAnchorResolved && !_leftHandGunAnchorMissingLogged)
            {
                _leftHandGunAnchorMissingLogged = true;
                BetterArmory.Plugin.Log?.LogWarning(
                    "[CyviMexs.FP] left-hand gun anchor disabled for this attach; missing rig piece(s): "
                    + $"armsRoot={armsRoot != null} "
                    + $"leftTarget={_leftArmIkTarget != null} rightTarget={_rightArmIkTarget != null} "
                    + $"leftUpper={_leftArmUpperBone != null} leftLower={_leftArmLowerBone != null} "
                    + $"leftHand={_leftHandBone != null} rightHand={_rightHandBone != null} "
                    + $"pump={_pumpTransform != null}.");
            }

            return _leftHandGunAnchorResolved;
        }

        /// <summary>
        /// Local arms first, then the arms metarig; null when neither exists.
        /// </summary>
        private static Transform ResolveArmsRigSearchRoot(PlayerControllerB player)
        {
            if (player == null)
                return null;
            if (player.localArmsTransform != null)
                return player.localArmsTransform;
            if (player.playerModelArmsMetarig != null)
                return player.playerModelArmsMetarig;
            return null;
        }

        private static Transform FindRigTransform(Transform root, string relativePath, string fallbackName)
        {
            // Full path, then without "metarig/", then without "metarig/spine.003/", then the bare
            // name anywhere below the root.
            Transform found = FindChildByRelativePath(root, relativePath);
            if (found != null)
                return found;

            if (!string.IsNullOrEmpty(relativePath) && relativePath.StartsWith("metarig/", StringComparison.Ordinal))
            {
                found = FindChildByRelativePath(root, relativePath.Substring("metarig/".Length));
                if (found != null)
                    return found;
            }

            if (!string.IsNullOrEmpty(relativePath) && relativePath.StartsWith("metarig/spine.003/", StringComparison.Ordinal))
            {
                found = FindChildByRelativePath(root, relativePath.Substring("metarig/spine.003/".Length));
                if (found != null)
                    return found;
            }

            return FindChildByExactName(root, fallbackName);
        }

        private static Transform FindChildByRelativePath(Transform root, string relativePath)
        {
            if (root == null || string.IsNullOrWhiteSpace(relativePath))
                return null;

            string[] parts = relativePath.Split('/');
            Transform current = root;
            // A first segment equal to the root's own name is skipped, so paths may start either
            // at the root or below it.
            int start = parts.Length == 0 || !string.Equals(current.name, parts[0], StringComparison.Ordinal) ? 0 : 1;
            for (int i = start; i < parts.Length; i++)
            {
                string part = parts[i];
                // An empty segment, such as from a double slash, fails the whole path.
                if (string.IsNullOrEmpty(part))
                    return null;
                current = FindDirectChildByExactName(current, part);
                if (current == null)
                    return null;
            }
            return current;
        }

        private static Transform FindDirectChildByExactName(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
                return null;

            // Direct children only, first match.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child != null && string.Equals(child.name, childName, StringComparison.Ordinal))
                    return child;
            }
            return null;
        }

        private static Transform FindChildByExactName(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
                return null;

            // Depth-first search that includes the root itself.
            if (string.Equals(root.name, childName, StringComparison.Ordinal))
                return root;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByExactName(root.GetChild(i), childName);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static void LogLeftHandGunAnchorDiagnostics(PlayerControllerB player, Vector3 targetWorldPosition, float correctionMagnitude)
        {
            // Runs only with the diagnostics switch on, at most once per interval.
            if (!FingerCurlDiagnostics || Time.time < _nextLeftHandGunAnchorDiagTime)
                return;

            _nextLeftHandGunAnchorDiagTime = Time.time + LeftHandGunAnchorDiagIntervalSeconds;
            Camera camera = player != null ? player.gameplayCamera : null;
            Transform view = camera != null ? camera.transform : null;
            // Needs the pump, so it logs only for profiles with an anchor child.
            if (view == null
                || _leftArmUpperBone == null
                || _leftArmLowerBone == null
                || _leftHandBone == null
                || _pumpTransform == null)
                return;

            // Positions are logged in camera space.
            Vector3 targetLocal = view.InverseTransformPoint(targetWorldPosition);
            Vector3 wristLocal = view.InverseTransformPoint(_leftHandBone.position);
            Vector3 pumpLocal = view.InverseTransformPoint(_pumpTransform.position);
            float targetDistance = Vector3.Distance(_leftArmUpperBone.position, targetWorldPosition);
            float chainLength = Vector3.Distance(_leftArmUpperBone.position, _leftArmLowerBone.position)
                + Vector3.Distance(_leftArmLowerBone.position, _leftHandBone.position);
            BetterArmory.Plugin.Log?.LogInfo(
                "[CyviMexs.FP] lh-diag: target=" + WeaponFirstPersonAnimationLogFormat.Vector(targetLocal)
                + " solvedWrist=" + WeaponFirstPersonAnimationLogFormat.Vector(wristLocal)
                + " pump=" + WeaponFirstPersonAnimationLogFormat.Vector(pumpLocal)
                + " targetDist=" + WeaponFirstPersonAnimationLogFormat.Float(targetDistance)
                + " chainLen=" + WeaponFirstPersonAnimationLogFormat.Float(chainLength)
                + " corr=" + WeaponFirstPersonAnimationLogFormat.Float(correctionMagnitude));
        }

        private static void ResetLeftHandGunAnchorState()
        {
            // Finger bindings depend on the hand bones resolved here, so they are cleared
            // together.
            _fingerPoseBindings.Clear();
            _fingerPoseFinal.Clear();
            _fingerPoseCachedLeftHand = null;
            _fingerPoseCachedRightHand = null;
            _leftHandGunAnchorCachedPropRoot = null;
            _leftArmIkTarget = null;
            _rightArmIkTarget = null;
            _leftArmUpperBone = null;
            _leftArmLowerBone = null;
            _leftHandBone = null;
            _rightHandBone = null;
            _pumpTransform = null;
            _leftHandGunAnchorResolveAttempted = false;
            _leftHandGunAnchorResolved = false;
            _leftHandGunAnchorMissingLogged = false;
            // Re-enables the one-time tick failure warning for the next attach.
            _leftHandGunAnchorTickFailureLogged = false;
            _nextLeftHandGunAnchorDiagTime = 0f;
        }

        private static Transform FindChildByNameSubstring(Transform root, string substring)
        {
            if (root == null || string.IsNullOrEmpty(substring))
                return null;

            // Case-insensitive substring match, depth-first, including the root.
            if (root.name != null && root.name.IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0)
                return root;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByNameSubstring(root.GetChild(i), substring);
                if (found != null)
                    return found;
            }
            return null;
        }

        // ── Held visuals ───────────────────────────────────────────────────────────

        private static void HideHeldVisuals(IY4NGZFpWeapon weapon)
        {
            // A dead weapon has nothing to hide.
            if (!IsAlive(weapon))
                return;

            GameObject owner = weapon.FpGrabbable.gameObject;
            // Renderers are collected again when the owner changes or the cached list is empty.
            if (owner != _heldVisualsOwner || _heldVisualRenderers.Length == 0)
            {
                _heldVisualsOwner = owner;
                _heldVisualRenderers = WeaponVisuals.GetVisualRenderers(owner);
            }

            foreach (Renderer renderer in _heldVisualRenderers)
            {
                // A destroyed renderer forces a new collection on the next call.
                if (renderer == null)
                {
                    // Force a refresh of the renderer list next time.
                    _heldVisualsOwner = null;
                    continue;
                }

                // Only the first enabled state seen is saved, so hiding twice keeps the original.
                if (!HiddenRendererStates.ContainsKey(renderer))
                    HiddenRendererStates[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
        }

        internal static void InvalidateHeldVisuals()
        {
            // The next HideHeldVisuals collects the renderers again.
            _heldVisualsOwner = null;
        }

        private static void RestoreHeldVisuals(bool forceVisible = false)
        {
            // Read before ClearInteractionState nulls _activeWeapon.
            GrabbableObject grabbable = IsAlive(_activeWeapon) ? _activeWeapon.FpGrabbable : null;
            // A pocketed item stays hidden unless forceVisible is set.
            bool keepHidden = !forceVisible && grabbable != null && grabbable.isPocketed;
            foreach (KeyValuePair<Renderer, bool> entry in HiddenRendererStates)
            {
                if (entry.Key != null)
                    entry.Key.enabled = !keepHidden && entry.Value;
            }
            // The saved states and the cached list are dropped, so the next hide starts clean.
            HiddenRendererStates.Clear();
            _heldVisualsOwner = null;
            _heldVisualRenderers = Array.Empty<Renderer>();
        }

        private static bool TryGetWeapon(GrabbableObject grabbable, out IY4NGZFpWeapon weapon)
        {
            // GetComponent on the grabbable; false for null or a weapon without a live grabbable.
            weapon = grabbable != null ? grabbable.GetComponent<IY4NGZFpWeapon>() : null;
            return IsAlive(weapon);
        }

        internal static bool PresentsHeldWeapon(PlayerControllerB player, GrabbableObject item)
        {
            // True for an unpocketed item held by the given player that carries a first-person
            // weapon, with the feature on.
            return IsEnabled()
                && player != null
                && item != null
                && !item.isPocketed
                && item.playerHeldBy == player
                && TryGetWeapon(item, out _);
        }

        private static bool IsEnabled()
        {
            // One config entry gates every profile; a missing entry counts as enabled.
            return BetterArmory.Plugin.WeaponsHeavyShotgunFpAnimation == null
                || BetterArmory.Plugin.WeaponsHeavyShotgunFpAnimation.Value;
        }

        private static bool IsLeftHandGunAnchorEnabled()
        {
            // A missing entry counts as enabled.
            return BetterArmory.Plugin.WeaponsFpLeftHandGunAnchor == null
                || BetterArmory.Plugin.WeaponsFpLeftHandGunAnchor.Value;
        }

        /// <summary>
        /// Compares with the resolved local player; only when that lookup yields nothing does an
        /// owned, player-controlled controller count as local.
        /// </summary>
        private static bool IsLocalPlayer (PlayerControllerB player) {
            if (player == null)
                return false;

            PlayerControllerB localPlayer = LocalPlayerLookup.Resolve();
            return player == localPlayer
                || (localPlayer == null && player.IsOwner && player.isPlayerControlled);
        }

        /// <summary>
        /// Mixes fixed settings with per-process flags (PackRegistered, ManifestMissingPermanent,
        /// the logged flags and loaded finger poses). Fields left unset are null or empty, and the
        /// blank-name checks treat both as "none".
        /// </summary>
        internal sealed class FpWeaponProfile
        {
            public string ConfigId;
            public string PackId;
            public string InteractionId;
            public string ManifestFileName;
            public string PackDisplayName;
            public string ArmsFireTrigger;
            public string ArmsReloadTrigger;
            public string ArmsDrawTrigger;
            public string PropNameSubstring;
            public string PropFireTrigger;
            public string PropReloadTrigger;
            public string PropDrawTrigger;
            public string LeftHandAnchorChildName;
            public string FingerPosesFileName;
            /// <summary>
            /// Directory for the manifest and finger pose file; null means the plugin's own
            /// directory.
            /// </summary>
            public string AssetRoot;
            public Func<Material> PropMaterial;
            public Func<Material[]> PropMaterials;
            public bool WallLift;
            public bool PackRegistered;
            public bool ManifestMissingPermanent;
            public bool MissingManifestLogged;
            public bool RegistrationFailureLogged;
            public bool FingerPosesLoadAttempted;
            public StaticFingerPose[] FingerPoses;
            public bool FingerPosesAdditive;
            public string ArmsReloadEmptyTrigger = string.Empty;
            public string ArmsReloadRoundsTriggerPrefix = string.Empty;
            public string ArmsFiringBool = string.Empty;
            public string PropFireEmptyTrigger = string.Empty;
            public string PropReloadEmptyTrigger = string.Empty;
            public string PropReloadRoundsTriggerPrefix = string.Empty;
            public string PropFiringBool = string.Empty;
        }

        /// <summary>
        /// JSON field names must match these lowercase names for JsonUtility; unset fields keep
        /// these defaults.
        /// </summary>
        [Serializable]
        internal sealed class StaticFingerPose
        {
            public string hand = string.Empty;
            public string relativePath = string.Empty;
            public Quaternion localRotation = Quaternion.identity;
            public Vector3 curlAxis = Vector3.zero;
        }

        /// <summary>
        /// Root of a finger pose file: the pose array and the mode string.
        /// </summary>
        [Serializable]
        private sealed class StaticFingerPoseFile
        {
            public StaticFingerPose[] poses;
            public string mode = string.Empty;
        }

        /// <summary>
        /// Resolved link between one bone and its pose; flags choose which live curl delta applies.
        /// </summary>
        private struct FingerBinding
        {
            public Transform Bone;
            public Quaternion LocalRotation;
            public Vector3 CurlAxis;
            public bool IsLeft;
            public bool IsTip;
            public bool IsThumb;
        }
    }
}
