/*
 * Reads two optional external bool flags by reflection: a debug third-person toggle and a
 * first-person body-shown flag. It combines them with the local player's held state into
 * ArmVisibilityInputs and maps those through the pure ArmVisibilityRules.Decide. Each external
 * binding is probed lazily, at most once per session, on first use, and a read that throws drops
 * that binding so later reads return false. DecideFor is the hub: gameplay callers use it, and so
 * do the two Harmony prefixes installed on the body add-on, so every patched render call re-enters
 * DecideFor. A throw flag set through NotifyLocalThrow takes precedence over the weapon
 * presentation until it is cleared.
 */
namespace MelvoDex.Weapons {
    using System;
    using System.Reflection;
    using BetterArmory;
    using GameNetcodeStuff;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Decides who owns the current local player's hands: vanilla arms, the weapon's first-person
    /// presentation, the body arms, or nobody. When First-Person View is present, its vanilla
    /// first-person arm rendering is steered to follow that decision.
    /// </summary>
    internal static class ArmVisibilityOwner {
        /// <summary>
        /// Probes once, then reads the static bool through the cached field ref. With no binding,
        /// or after a failed read has nulled the ref, this reports false, and DecideFor falls back
        /// to the first-person view mode.
        /// </summary>
        internal static bool IsDebugThirdPersonActive() {
            if (!_debugToolsProbed) ProbeDebugTools();
            AccessTools.FieldRef<bool> getter = _debugThirdPersonCam;
            if (getter == null) return false;
            try {
                return getter();
            } catch (Exception ex) {
                // Nulling the ref makes every later call return false at the null check without
                // retrying the read. The warning is gated once per session by member key.
                _debugThirdPersonCam = null;
                WarnBridge(DebugToolsThirdPersonMember, $"{DebugToolsAssemblyName} {DebugToolsThirdPersonMember} read failed; local third-person presentation stays disabled. error='{ex.Message}'; check the {DebugToolsAssemblyName} version.");
                return false;
            }
        }

        /// <summary>
        /// Uses the same probe-once, read, drop-on-failure pattern as the debug toggle. A false
        /// result turns off SteerFirstPersonView in every decision, because Decide copies this flag
        /// straight into it.
        /// </summary>
        internal static bool IsFirstPersonViewBodyShown() {
            if (!_firstPersonViewProbed) ProbeFirstPersonView();
            AccessTools.FieldRef<bool> getter = _firstPersonViewBodyShown;
            if (getter == null) return false;
            try {
                return getter();
            } catch (Exception ex) {
                _firstPersonViewBodyShown = null;
                WarnBridge(FirstPersonViewBodyShownMember, $"First-Person View {FirstPersonViewBodyShownMember} read failed; it is treated as off. error='{ex.Message}'; check the First-Person View version.");
                return false;
            }
        }

        /// <summary>
        /// Starting a throw records only a local, living player. Ending a throw clears it when the
        /// ending player matches the recorded one or either of them is null, so an end reported for
        /// another player leaves an active throw in place.
        /// </summary>
        internal static void NotifyLocalThrow(PlayerControllerB player, bool active) {
            if (active) {
                if (!IsLocalPlayer(player) || player.isPlayerDead) return;
                _throwActive = true;
                _throwPlayer = player;
                return;
            }
            if (!_throwActive) return;
            if (player == null || player == _throwPlayer || _throwPlayer == null) ClearThrow();
        }

        /// <summary>
        /// Uses the server-held item. A null player passes a null item and gets NoneDecision from
        /// the overload below.
        /// </summary>
        internal static ArmVisibilityDecision DecideFor(PlayerControllerB player) => DecideFor(player, player != null ? player.currentlyHeldObjectServer : null);

        /// <summary>
        /// Non-local players always get NoneDecision (every owner Leave, no steer) without probing
        /// anything. For the local player, the first call attempts the steer install, then both
        /// external flags are read and the held state is worked out.
        /// </summary>
        internal static ArmVisibilityDecision DecideFor(PlayerControllerB player, GrabbableObject heldItem) {
            if (!IsLocalPlayer(player)) return NoneDecision;
            if (!_steerProbed) InstallFirstPersonViewSteer();
            ArmVisibilityInputs inputs = new ArmVisibilityInputs(IsDebugThirdPersonActive() ? ArmViewMode.DebugThirdPerson : ArmViewMode.FirstPerson, IsFirstPersonViewBodyShown(), HeldStateFor(player, heldItem));
            ArmVisibilityDecision decision = ArmVisibilityRules.Decide(inputs);
            // Logs only the first decision and each change from the last logged one, so a decision
            // that stays the same every frame writes a single line. The comparison relies on
            // ArmVisibilityDecision's field-by-field equality.
            if (!_decisionLogged || decision != _loggedDecision) {
                _decisionLogged = true;
                _loggedDecision = decision;
                Plugin.Log?.LogInfo(LogPrefix + ArmVisibilityRules.Describe(inputs, decision));
            }
            return decision;
        }

        /// <summary>
        /// First clears a stale throw: one recorded for a player that is now null or destroyed
        /// (Unity null), a different player, or a dead player. A dead player, or one whose body
        /// another add-on has claimed, yields None, and Decide then leaves every owner alone.
        /// </summary>
        private static ArmHeldState HeldStateFor(PlayerControllerB player, GrabbableObject heldItem) {
            if (_throwActive) {
                if (_throwPlayer == null || _throwPlayer != player || player.isPlayerDead) ClearThrow();
            }
            // The claim is checked before the throw flag, so a claimed body also suppresses a
            // throw, without clearing it.
            if (player.isPlayerDead || ForeignBodyOwnership.TryGetOwner(player, out _)) return ArmHeldState.None;
            if (_throwActive) return ArmHeldState.Throw;
            return WeaponFirstPersonAnimation.PresentsHeldWeapon(player, heldItem) ? ArmHeldState.Weapon : ArmHeldState.None;
        }

        private static void ClearThrow() {
            _throwActive = false;
            _throwPlayer = null;
        }

        /// <summary>
        /// Prefers the resolved local controller. Only when none resolves does it accept an
        /// instance that is owned and player-controlled.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player) {
            if (player == null) return false;
            PlayerControllerB local = LocalPlayerLookup.Resolve();
            return player == local || (local == null && player.IsOwner && player.isPlayerControlled);
        }

        /// <summary>
        /// The probed flag is set first, so an exception inside the scan never causes a retry.
        /// After a caught exception the trailing else branch can still run, but it reuses the same
        /// once-per-session key, so only the first warning appears.
        /// </summary>
        private static void ProbeDebugTools() {
            _debugToolsProbed = true;
            bool assemblyLoaded = false;
            try {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (string.Equals(assembly.GetName().Name, DebugToolsAssemblyName, StringComparison.Ordinal)) {
                        assemblyLoaded = true;
                        // The field may be public or non-public but must be static. A missing type
                        // or field leaves the binding null while assemblyLoaded stays true, which
                        // leads to the version warning.
                        FieldInfo field = assembly.GetType(DebugToolsGuiTypeName, false)?.GetField(DebugToolsThirdPersonFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (field != null) _debugThirdPersonCam = AccessTools.StaticFieldRefAccess<bool>(field);
                        break;
                    }
                }
            } catch (Exception ex) {
                _debugThirdPersonCam = null;
                WarnBridge(DebugToolsThirdPersonMember, $"{DebugToolsAssemblyName} {DebugToolsThirdPersonMember} could not be bound; local third-person presentation stays disabled. error='{ex.Message}'; check the {DebugToolsAssemblyName} version.");
            }
            if (_debugThirdPersonCam != null) Plugin.Log?.LogMessage($"{LogPrefix}debug-tools third-person toggle resolved; it is authoritative for local third person.");
            else if (!assemblyLoaded) Plugin.Log?.LogInfo($"{LogPrefix}debug-tools third-person toggle not present; local third-person presentation stays disabled.");
            else WarnBridge(DebugToolsThirdPersonMember, $"{DebugToolsAssemblyName} is loaded but {DebugToolsThirdPersonMember} was not found; local third-person presentation stays disabled; check the {DebugToolsAssemblyName} version.");
        }

        /// <summary>
        /// Unlike the debug probe, this checks that the field is a bool before binding it. A
        /// missing controller type is reported either as absence or as a version mismatch,
        /// depending on whether the add-on's assembly is loaded.
        /// </summary>
        private static void ProbeFirstPersonView() {
            _firstPersonViewProbed = true;
            try {
                Type controller = ResolveFirstPersonViewType(FirstPersonViewControllerTypeName);
                if (controller == null) {
                    ReportFirstPersonViewTypeMissing(FirstPersonViewControllerTypeName, "the arm decision treats its body as hidden");
                    return;
                }
                FieldInfo shown = controller.GetField(FirstPersonViewBodyShownFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (shown != null && shown.FieldType == typeof(bool)) _firstPersonViewBodyShown = AccessTools.StaticFieldRefAccess<bool>(shown);
                else WarnBridge(FirstPersonViewBodyShownMember, $"First-Person View is loaded but {FirstPersonViewControllerTypeName}.{FirstPersonViewBodyShownFieldName} is missing or not a bool; the arm decision treats its body as hidden and never steers it; check the First-Person View version.");
            } catch (Exception ex) {
                _firstPersonViewBodyShown = null;
                WarnBridge(FirstPersonViewBodyShownMember, $"First-Person View {FirstPersonViewBodyShownMember} could not be bound; the arm decision treats its body as hidden. error='{ex.Message}'; check the First-Person View version.");
            }
        }

        /// <summary>
        /// Runs once, from the first local DecideFor. Both targets must be found before either one
        /// is patched. _steerActive is set only after both patches succeed, so if the second Patch
        /// throws, the first prefix stays installed but does nothing.
        /// </summary>
        private static void InstallFirstPersonViewSteer() {
            _steerProbed = true;
            try {
                Type body = ResolveFirstPersonViewType(FirstPersonViewBodyTypeName);
                if (body == null) {
                    ReportFirstPersonViewTypeMissing(FirstPersonViewBodyTypeName, "the arm steer is not installed");
                    return;
                }
                MethodInfo applyBodyRendering = FindSteerTarget(body, ApplyBodyRenderingName, ApplyBodyRenderingParameterCount, ApplyBodyRenderingArmsParameter);
                MethodInfo hideHead = FindSteerTarget(body, HideHeadName, HideHeadParameterCount, HideHeadArmsParameter);
                if (applyBodyRendering == null || hideHead == null) {
                    // Names the first missing method; when both are missing, only
                    // ApplyBodyRendering is reported.
                    string missing = $"{FirstPersonViewBodyTypeName}.{(applyBodyRendering == null ? ApplyBodyRenderingName : HideHeadName)}";
                    WarnSteerDisabled(missing, $"{missing} has no matching signature (expected ApplyBodyRendering(state, showBody, useVanillaArms) and HideHead({HideHeadStateParameter}, {HideHeadArmsParameter})); check the First-Person View version");
                    return;
                }
                Harmony harmony = Plugin.HarmonyInstance;
                if (harmony == null) {
                    WarnSteerDisabled("steer.harmony", "Better Armory's Harmony instance is not available");
                    return;
                }
                // Harmony matches a prefix's parameters to the original's parameters by name. That
                // is why FindSteerTarget requires the exact last-parameter names that the ref
                // arguments in the prefixes use.
                harmony.Patch(applyBodyRendering, prefix: new HarmonyMethod(typeof(ArmVisibilityOwner), nameof(ApplyBodyRenderingPrefix)));
                harmony.Patch(hideHead, prefix: new HarmonyMethod(typeof(ArmVisibilityOwner), nameof(HideHeadPrefix)));
                _steerActive = true;
                Plugin.Log?.LogInfo($"{LogPrefix}First-Person View arm steer installed (FirstPersonBody.{ApplyBodyRenderingName}, {HideHeadName}).");
            } catch (Exception ex) {
                _steerActive = false;
                WarnSteerDisabled("steer.patch", $"patching failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds a steer target by name, parameter count, and a bool last parameter carrying the
        /// expected arms-parameter name.
        /// </summary>
        private static MethodInfo FindSteerTarget(Type type, string name, int parameterCount, string armsParameter) {
            // Considers only static methods declared on the type itself. The first match on name,
            // parameter count and last parameter wins, and the earlier parameters' types are not
            // checked.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)) {
                if (!string.Equals(method.Name, name, StringComparison.Ordinal)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != parameterCount) continue;
                ParameterInfo arms = parameters[parameterCount - 1];
                if (arms.ParameterType == typeof(bool) && string.Equals(arms.Name, armsParameter, StringComparison.Ordinal)) return method;
            }
            return null;
        }

        /// <summary>
        /// Resolves a First-Person View type by full name: first assembly-qualified with the plugin's
        /// assembly, then by searching every loaded assembly. Assemblies that throw on the lookup are
        /// skipped rather than aborting the search.
        /// </summary>
        private static Type ResolveFirstPersonViewType(string fullName) {
            // Appending the assembly suffix resolves only if an assembly with exactly that simple
            // name is loaded. Otherwise the loop searches every loaded assembly by full type name.
            Type type = Type.GetType(fullName + FirstPersonViewAssemblySuffix, false);
            if (type != null) return type;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++) {
                try {
                    type = assemblies[i].GetType(fullName, false);
                } catch {
                    type = null;
                }
                if (type != null) return type;
            }
            return null;
        }

        private static void WarnSteerDisabled(string member, string why) => WarnOnce(member, $"{LogPrefix}First-Person View arm steer disabled: {why}. First-Person View keeps deciding vanilla first-person arms on its own.");

        private static void WarnBridge(string member, string message) => WarnOnce(member, BridgeLogPrefix + message);

        /// <summary>
        /// Keys are the bridge key prefix plus the member string, with session scope, so each
        /// distinct member warns at most once per session however many paths reach it.
        /// </summary>
        private static void WarnOnce(string member, string line) {
            if (LogGate.Once(BridgeLogKeyPrefix + member, LogScope.Session)) Plugin.Log?.LogWarning(line);
        }

        /// <summary>
        /// Separates a version mismatch (assembly loaded, type not found) from plain absence.
        /// Absence is logged at info level under one key shared by both type lookups, so it appears
        /// only once.
        /// </summary>
        private static void ReportFirstPersonViewTypeMissing(string typeName, string effect) {
            if (IsFirstPersonViewLoaded()) WarnBridge(typeName, $"First-Person View is loaded but {typeName} was not found; {effect}; check the First-Person View version.");
            else if (LogGate.Once(BridgeLogKeyPrefix + FirstPersonViewAssemblyName + ".absent", LogScope.Session)) Plugin.Log?.LogInfo($"{BridgeLogPrefix}First-Person View is not present; the arm decision treats its body as hidden and installs no arm steer.");
        }

        private static bool IsFirstPersonViewLoaded() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (string.Equals(assembly.GetName().Name, FirstPersonViewAssemblyName, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The prefix returns void, so the original method always runs. It rewrites the arms
        /// argument only when the decision asks for a steer.
        /// </summary>
        private static void ApplyBodyRenderingPrefix(ref bool useVanillaArms) {
            if (TryGetSteeredVanillaArms(out bool showVanillaArms)) useVanillaArms = showVanillaArms;
        }

        /// <summary>
        /// Writes the same steered value that the ApplyBodyRendering prefix uses.
        /// </summary>
        private static void HideHeadPrefix(ref bool hideArms) {
            if (TryGetSteeredVanillaArms(out bool showVanillaArms)) hideArms = showVanillaArms;
        }

        /// <summary>
        /// If the resolved local player is null, DecideFor returns NoneDecision and the add-on
        /// keeps its own argument. The same happens for a Leave decision or a decision without
        /// steer. A throw disables the steer for the session, so a failing decision stops being
        /// evaluated inside the add-on's render path.
        /// </summary>
        private static bool TryGetSteeredVanillaArms(out bool showVanillaArms) {
            showVanillaArms = false;
            if (!_steerActive) return false;
            try {
                ArmVisibilityDecision decision = DecideFor(LocalPlayerLookup.Resolve());
                if (!decision.SteerFirstPersonView || decision.VanillaFirstPersonArms == ArmOverride.Leave) return false;
                showVanillaArms = decision.VanillaFirstPersonArms == ArmOverride.Show;
                return true;
            } catch (Exception ex) {
                _steerActive = false;
                WarnSteerDisabled("steer.decision", $"the decision threw: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// These are reflection names for the two optional assemblies. Every lookup compares them
        /// ordinally, so they must match the external members exactly.
        /// </summary>
        private const string DebugToolsAssemblyName = "ZENRIRIXDebugTools";
        private const string DebugToolsGuiTypeName = "ZENRIRIXDebugTools.DebugGUI";
        private const string DebugToolsThirdPersonFieldName = "ThirdPersonCam";
        private const string DebugToolsThirdPersonMember = DebugToolsGuiTypeName + "." + DebugToolsThirdPersonFieldName;
        private const string FirstPersonViewAssemblyName = "FirstPersonView";
        private const string FirstPersonViewAssemblySuffix = ", " + FirstPersonViewAssemblyName;
        private const string FirstPersonViewControllerTypeName = "FirstPersonView.LocalBodyViewController";
        private const string FirstPersonViewBodyShownFieldName = "LocalBodyShown";
        private const string FirstPersonViewBodyShownMember = FirstPersonViewControllerTypeName + "." + FirstPersonViewBodyShownFieldName;
        private const string FirstPersonViewBodyTypeName = "FirstPersonView.FirstPersonBody";
        private const string ApplyBodyRenderingName = "ApplyBodyRendering";
        private const string ApplyBodyRenderingArmsParameter = "useVanillaArms";
        private const int ApplyBodyRenderingParameterCount = 3;
        private const string HideHeadName = "HideHead";
        private const string HideHeadStateParameter = "state";
        private const string HideHeadArmsParameter = "hideArms";
        private const int HideHeadParameterCount = 2;
        private const string LogPrefix = "[CyviMexs.Arms] ";
        private const string BridgeLogPrefix = "[BetterArmory.Arms] ";
        private const string BridgeLogKeyPrefix = "BetterArmory.Arms.";
        /// <summary>
        /// The probe flags limit each binding attempt to once per session, and this class never
        /// resets them.
        /// </summary>
        private static bool _debugToolsProbed;
        private static AccessTools.FieldRef<bool> _debugThirdPersonCam;
        private static bool _firstPersonViewProbed;
        private static AccessTools.FieldRef<bool> _firstPersonViewBodyShown;
        private static bool _steerProbed;
        private static bool _steerActive;
        /// <summary>
        /// The throw state is changed only by NotifyLocalThrow and HeldStateFor. Keeping the player
        /// reference lets a destroyed or changed player clear it.
        /// </summary>
        private static bool _throwActive;
        private static PlayerControllerB _throwPlayer;
        /// <summary>
        /// Before the first log this holds the default struct, which is why _decisionLogged is
        /// tracked separately.
        /// </summary>
        private static bool _decisionLogged;
        private static ArmVisibilityDecision _loggedDecision;

        /// <summary>
        /// Declared before NoneDecision because static initializers run in textual order. With Held
        /// set to None, Decide returns every owner Leave, no presentation and no steer.
        /// </summary>
        private static readonly ArmVisibilityInputs NoneInputs = new ArmVisibilityInputs(ArmViewMode.FirstPerson, false, ArmHeldState.None);
        private static readonly ArmVisibilityDecision NoneDecision = ArmVisibilityRules.Decide(NoneInputs);
    }

    internal readonly struct ArmVisibilityInputs : IEquatable<ArmVisibilityInputs> {
        internal ArmVisibilityInputs(ArmViewMode view, bool fpvBodyShown, ArmHeldState held) {
            View = view;
            FpvBodyShown = fpvBodyShown;
            Held = held;
        }

        internal ArmViewMode View { get; }
        internal bool FpvBodyShown { get; }
        internal ArmHeldState Held { get; }

        public bool Equals(ArmVisibilityInputs other) => View == other.View && FpvBodyShown == other.FpvBodyShown && Held == other.Held;
        public override bool Equals(object obj) => obj is ArmVisibilityInputs other && Equals(other);
        /// <summary>
        /// Uses a 397 multiply-xor mix; equal inputs always hash equally, as the equality members
        /// require.
        /// </summary>
        public override int GetHashCode() => ((((int)View) * 397) ^ FpvBodyShown.GetHashCode()) * 397 ^ (int)Held;
        public static bool operator ==(ArmVisibilityInputs left, ArmVisibilityInputs right) => left.Equals(right);
        public static bool operator !=(ArmVisibilityInputs left, ArmVisibilityInputs right) => !left.Equals(right);
    }

    /// <summary>
    /// DecideFor compares decisions with != to log only changes, which relies on this
    /// field-by-field equality.
    /// </summary>
    internal readonly struct ArmVisibilityDecision : IEquatable<ArmVisibilityDecision> {
        internal ArmVisibilityDecision(ArmOverride vanillaFirstPersonArms, bool baFirstPersonPresentation, ArmOverride bodyArms, bool throwUsesBodyGesture, bool steerFirstPersonView) {
            VanillaFirstPersonArms = vanillaFirstPersonArms;
            BaFirstPersonPresentation = baFirstPersonPresentation;
            BodyArms = bodyArms;
            ThrowUsesBodyGesture = throwUsesBodyGesture;
            SteerFirstPersonView = steerFirstPersonView;
        }

        internal ArmOverride VanillaFirstPersonArms { get; }
        internal bool BaFirstPersonPresentation { get; }
        internal ArmOverride BodyArms { get; }
        internal bool ThrowUsesBodyGesture { get; }
        internal bool SteerFirstPersonView { get; }

        public bool Equals(ArmVisibilityDecision other) => VanillaFirstPersonArms == other.VanillaFirstPersonArms && BaFirstPersonPresentation == other.BaFirstPersonPresentation && BodyArms == other.BodyArms && ThrowUsesBodyGesture == other.ThrowUsesBodyGesture && SteerFirstPersonView == other.SteerFirstPersonView;
        public override bool Equals(object obj) => obj is ArmVisibilityDecision other && Equals(other);
        public override int GetHashCode() => ((((((int)VanillaFirstPersonArms) * 397) ^ BaFirstPersonPresentation.GetHashCode()) * 397 ^ (int)BodyArms) * 397 ^ ThrowUsesBodyGesture.GetHashCode()) * 397 ^ SteerFirstPersonView.GetHashCode();
        public static bool operator ==(ArmVisibilityDecision left, ArmVisibilityDecision right) => left.Equals(right);
        public static bool operator !=(ArmVisibilityDecision left, ArmVisibilityDecision right) => !left.Equals(right);
    }

    /// <summary>
    /// The pure hand-visibility decision. Nothing held decides nothing, so every owner is left alone.
    /// Debug third person hides vanilla first-person arms and shows the body arms, with throws using the
    /// body gesture; first person shows vanilla arms and the weapon presentation and hides the body arms.
    /// First-Person View is steered only while its body is shown.
    /// </summary>
    internal static class ArmVisibilityRules {
        /// <summary>
        /// Held None is checked first, so even in debug third person every owner is left alone when
        /// nothing is held. Example: DebugThirdPerson with the body shown and Throw gives vanilla
        /// Hide, presentation off, body Show, body gesture true and steer true. FirstPerson with
        /// the body hidden and Weapon gives Show, true, Hide, false, false.
        /// </summary>
        internal static ArmVisibilityDecision Decide(in ArmVisibilityInputs inputs) {
            if (inputs.Held == ArmHeldState.None) return new ArmVisibilityDecision(ArmOverride.Leave, false, ArmOverride.Leave, false, false);
            if (inputs.View == ArmViewMode.DebugThirdPerson) return new ArmVisibilityDecision(ArmOverride.Hide, false, ArmOverride.Show, inputs.Held == ArmHeldState.Throw, inputs.FpvBodyShown);
            return new ArmVisibilityDecision(ArmOverride.Show, true, ArmOverride.Hide, false, inputs.FpvBodyShown);
        }

        /// <summary>One-line breadcrumb of the inputs and the decision for the plugin log.</summary>
        internal static string Describe(in ArmVisibilityInputs inputs, in ArmVisibilityDecision decision) {
            // This is n/a unless a throw is held. In first person a throw reports fp-pack, because
            // ThrowUsesBodyGesture is set only in debug third person.
            string throwForm = inputs.Held != ArmHeldState.Throw ? "n/a" : (decision.ThrowUsesBodyGesture ? "body-gesture" : "fp-pack");
            return string.Format("view={0} fpv={1} held={2} -> vanillaArms={3} baFp={4} bodyArms={5} throw={6} steerFpv={7}", inputs.View, inputs.FpvBodyShown ? "shown" : "off", inputs.Held, decision.VanillaFirstPersonArms, decision.BaFirstPersonPresentation ? "on" : "off", decision.BodyArms, throwForm, decision.SteerFirstPersonView ? "yes" : "no");
        }
    }
}
