/*
 * Binds a reflected blood-effects plugin's static facade on first use and exposes null-tolerant
 * wrappers for its one-shot bleed, stream, wound, body-mark and prewarm calls. Every entry point
 * first calls Resolve, which runs once: it finds the facade type among loaded assemblies, then
 * binds four member groups (bleed, wounds, streams, prewarm), each in its own method that stores
 * only what that group's rules accept. Bleed, wound and prewarm calls go through typed delegates.
 * Stream calls go through stored MethodInfo and Invoke, because their pose parameter is a delegate
 * type known only at runtime. Each wrapper returns false, null or nothing when its group is
 * unbound or the call throws, and reports the fault through LogFault.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BetterArmory.Effects;

/// <summary>
/// Optional bridge to the BloodFX plugin (ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood),
/// resolved late by reflection so it can load after Better Armory. The chainsaw cut drives BloodFX's
/// creature-blood spray directly: a one-shot spray at a creature-blood cut, and a continuous stream
/// held during the cut. Two builds are live:
///
///   1.0.1   PlayCreatureBleed + the stream quartet (BeginCreatureStream / PulseCreatureStream /
///           EndCreatureStream + the BloodFXWoundPose delegate), with no tint argument.
///   1.1.0+  additions, all optional and reflected past: an optional trailing Color tint on
///           BeginCreatureStream, the creature-wound family (parented wounds, slashes and body
///           marks), and PrewarmCreatureBlood/IsCreatureBloodPrewarmed.
///
/// Each addition is a separate member group resolved independently: an older BloodFX keeps every
/// shape it had, and a missing addition falls back (stream tint is dropped, wounds skip, the
/// prewarm calls report false). Every entry swallows failures (TargetInvocationException
/// unwrapped to the cause); every missing member is named once in the log.
/// </summary>
internal static class BloodFxBridge {
    /// <summary>
    /// Full name looked up in each loaded assembly; if it is not found, every group stays unbound,
    /// and this is logged only when the plugin assembly itself is loaded.
    /// </summary>
    private const string TypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood";
    /// <summary>
    /// Set before any binding work, so Resolve does its lookups at most once per session even if a
    /// later step throws; nothing clears it, so a plugin loaded after the first call is never seen.
    /// </summary>
    private static bool _resolved;
    private static Func<bool> _isAvailable;
    /// <summary>
    /// Null unless the facade has PlayCreatureBleed with exactly these six parameter types and a
    /// bool return.
    /// </summary>
    private static Func<int, Vector3, Vector3, Color, int, float, bool> _playCreatureBleed;
    /// <summary>
    /// Holds whatever BindWounds produced, complete or not; the wound wrappers reach it only
    /// through BoundWoundApi, which hides an incomplete group.
    /// </summary>
    private static BloodFxWoundApi _woundApi;
    /// <summary>
    /// Set together with _isCreatureBloodPrewarmed, or neither is set, by ResolvePrewarm.
    /// </summary>
    private static Func<bool> _prewarmCreatureBlood;
    private static Func<bool> _isCreatureBloodPrewarmed;

    internal static bool IsAvailable {
        get {
            Resolve();
            var available = _isAvailable;
            // Both the probe and the bleed call must be bound, so a facade that answers
            // IsAvailable but cannot bleed still reads as unavailable.
            if (available is null || _playCreatureBleed is null) return false;
            try {
                // Once both are bound, the plugin's own answer decides; a throw here is logged
                // under the creature-blood area and read as unavailable.
                return available();
            } catch (Exception ex) {
                LogFault("creature-blood", "IsAvailable", ex);
                return false;
            }
        }
    }

    internal static bool PlayCreatureBleed(int victimInstanceId, Vector3 point, Vector3 travel, Color tint, int contacts, float scale) {
        Resolve();
        var play = _playCreatureBleed;
        // An unbound bleed returns false without calling anything, so callers see the same false
        // for an absent member, a refused spray and a thrown call.
        if (play is null) return false;
        try {
            return play(victimInstanceId, point, travel, tint, contacts, scale);
        } catch (Exception ex) {
            LogFault("creature-blood", "bleed", ex);
            return false;
        }
    }

    private const string WoundPoseTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXWoundPose";
    /// <summary>
    /// Interval handed to LogGate.Every in LogFault for each fault-area key.
    /// </summary>
    private const float FaultLogIntervalSeconds = 30f;
    /// <summary>
    /// Simple assembly name used only to tell an absent plugin apart from a loaded plugin whose
    /// facade type could not be found.
    /// </summary>
    private const string PluginAssemblyName = "ZENRIRIXBloodFX";
    /// <summary>
    /// The stream fields below are stored only when the whole stream group resolves; otherwise they
    /// stay null and _streamsMissing names what was absent.
    /// </summary>
    private static Type _woundPoseType;
    private static MethodInfo _beginCreatureStream;
    /// <summary>
    /// Optional overload with a trailing Color; it may be null even when the stream group is
    /// complete.
    /// </summary>
    private static MethodInfo _beginTintedCreatureStream;
    private static MethodInfo _pulseCreatureStream;
    private static MethodInfo _endCreatureStream;
    private static string _streamsMissing;

    private static void Resolve() {
        if (_resolved) return;
        _resolved = true;

        Type type = null;
        bool pluginLoaded = false;
        // Scans in load order and stops at the first assembly that defines the facade type; when
        // none does, every assembly has been visited, so pluginLoaded is exact on the only path
        // that reads it.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            try {
                pluginLoaded |= assembly.GetName().Name == PluginAssemblyName;
                type = assembly.GetType(TypeName, throwOnError: false);
                if (type is not null) break;
            } catch {
                // Skip assemblies that cannot be queried this late in startup.
            }
        }
        // Without a facade type, every bound field stays null and every wrapper returns its empty
        // result.
        if (type is null) {
            if (pluginLoaded) Plugin.Log?.LogWarning($"[BetterArmory.BloodFx] {TypeName} was not found although the {PluginAssemblyName} assembly is loaded; creature blood draws nothing; check that ZENRIRIXBloodFX and Better Armory are compatible releases.");
            return;
        }

        // The bool result is discarded because the out parameters land directly in the fields, and
        // each field is checked below to name exactly which member is missing.
        _ = BindBleed(type, out _isAvailable, out _playCreatureBleed);
        var missing = _isAvailable is null ? "IsAvailable" : null;
        // Example: a facade with IsAvailable but no matching PlayCreatureBleed gives missing =
        // "PlayCreatureBleed"; with neither member it gives "IsAvailable, PlayCreatureBleed".
        if (_playCreatureBleed is null) missing = AppendMissing(missing, "PlayCreatureBleed");
        if (missing is not null) Plugin.Log?.LogWarning($"[BetterArmory.BloodFx] {TypeName} lacks {missing} or has another signature; creature blood draws nothing this session; check that ZENRIRIXBloodFX and Better Armory are compatible releases.");

        // The three later groups bind independently of the bleed result and of each other, so a
        // facade without a usable bleed can still stream or wound.
        ResolveWounds(type);
        ResolveStreams(type);
        ResolvePrewarm(type);
    }

    private static void ResolveStreams(Type type) {
        string missing = null;

        // The pose delegate type is looked up in the facade's own assembly; a type of that name
        // that is not a delegate is treated as absent.
        var pose = type.Assembly.GetType(WoundPoseTypeName, throwOnError: false);
        if (pose is null || !typeof(Delegate).IsAssignableFrom(pose)) {
            pose = null;
            missing = "BloodFXWoundPose";
        }

        MethodInfo begin = null;
        MethodInfo beginTinted = null;
        // Both begin overloads take the pose type as a parameter, so they are searched for only
        // when it resolved; without it, BeginCreatureStream is never looked up and so is not
        // listed as missing.
        if (pose is not null) {
            begin = type.GetMethod("BeginCreatureStream", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(Transform), pose, typeof(float), typeof(string) }, null);
            // An overload with the right parameters but a non-bool return counts as missing,
            // because BeginCreatureStream reads a boxed bool from the call.
            if (begin is null || begin.ReturnType != typeof(bool)) {
                begin = null;
                missing = AppendMissing(missing, "BeginCreatureStream");
            }
            // 1.1.0+ only: a tinted begin/restyle. Absent (null) on 1.0.1, where the tinted call
            // falls back to the plain one and drops the tint.
            beginTinted = type.GetMethod("BeginCreatureStream", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(Transform), pose, typeof(float), typeof(string), typeof(Color) }, null);
            // A wrong return type discards only the tinted overload; the plain one still serves.
            if (beginTinted is not null && beginTinted.ReturnType != typeof(bool)) beginTinted = null;
        }
        // Pulse and end are matched by parameters only, because their callers ignore any return
        // value.
        var pulse = type.GetMethod("PulseCreatureStream", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(float) }, null);
        if (pulse is null) missing = AppendMissing(missing, "PulseCreatureStream");
        var end = type.GetMethod("EndCreatureStream", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(string) }, null);
        if (end is null) missing = AppendMissing(missing, "EndCreatureStream");

        // All or nothing: any absence leaves every stream field null, so StreamsAvailable, pulse
        // and end all stay off together.
        if (missing is not null) {
            _streamsMissing = missing;
            Plugin.Log?.LogDebug($"[BetterArmory] BloodFX creature streams unavailable (missing: {missing}); the chainsaw uses the contact burst only. Expected on BloodFX 1.0.1.");
            return;
        }

        _woundPoseType = pose;
        _beginCreatureStream = begin;
        _beginTintedCreatureStream = beginTinted;
        _pulseCreatureStream = pulse;
        _endCreatureStream = end;
    }

    /// <summary>
    /// Builds a comma-separated list: AppendMissing("A", "B") gives "A, B", and a null start gives
    /// just the name.
    /// </summary>
    private static string AppendMissing(string missing, string name) => missing is null ? name : missing + ", " + name;

    /// <summary>
    /// Binds the availability probe and the bleed call separately, so a caller can see which half
    /// bound, and returns true only when both did; a null facade leaves both outs null.
    /// </summary>
    internal static bool BindBleed(Type facade, out Func<bool> isAvailable, out Func<int, Vector3, Vector3, Color, int, float, bool> bleed) {
        isAvailable = null;
        bleed = null;
        if (facade is null) return false;

        try {
            var property = facade.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static);
            var getter = property is not null ? property.GetGetMethod() : null;
            // CreateDelegate with throwOnBindFailure false gives null instead of throwing when the
            // getter does not fit Func<bool>; the catch covers lookup errors such as an ambiguous
            // match.
            if (getter is not null) isAvailable = Delegate.CreateDelegate(typeof(Func<bool>), getter, false) as Func<bool>;
        } catch (Exception ex) {
            isAvailable = null;
            LogBindFault("IsAvailable", ex);
        }
        bleed = BindStatic<Func<int, Vector3, Vector3, Color, int, float, bool>>(facade, "PlayCreatureBleed", new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(int), typeof(float) });
        return isAvailable is not null && bleed is not null;
    }

    /// <summary>
    /// Binds all five wound members independently and lists each absent one, in this order, in
    /// Missing; a partly bound group is still returned. Example: with only the begin and slash
    /// members present, Missing is "PulseCreatureWound, EndCreatureWound, PlaceCreatureBodyMark".
    /// </summary>
    internal static BloodFxWoundApi BindWounds(Type facade) {
        var begin = BindStatic<Func<int, Transform, Vector3, Vector3, Color, float, string, bool>>(facade, "BeginCreatureWound", new[] { typeof(int), typeof(Transform), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(float), typeof(string) });
        var pulse = BindStatic<Action<int, float, Vector3>>(facade, "PulseCreatureWound", new[] { typeof(int), typeof(float), typeof(Vector3) });
        var slash = BindStatic<Func<int, Vector3, Vector3, Color, float, bool>>(facade, "PlayCreatureSlash", new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(float) });
        var end = BindStatic<Action<int, string>>(facade, "EndCreatureWound", new[] { typeof(int), typeof(string) });
        var mark = BindStatic<Func<int, Transform, Vector3, Vector3, Color, float, string, GameObject>>(facade, "PlaceCreatureBodyMark", new[] { typeof(int), typeof(Transform), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(float), typeof(string) });

        string missing = null;
        if (begin is null) missing = AppendMissing(missing, "BeginCreatureWound");
        if (pulse is null) missing = AppendMissing(missing, "PulseCreatureWound");
        if (slash is null) missing = AppendMissing(missing, "PlayCreatureSlash");
        if (end is null) missing = AppendMissing(missing, "EndCreatureWound");
        if (mark is null) missing = AppendMissing(missing, "PlaceCreatureBodyMark");
        return new BloodFxWoundApi(begin, pulse, slash, end, mark, missing ?? string.Empty);
    }

    /// <summary>
    /// Returns true only when both members bound; the outs still carry whichever half did bind,
    /// which ResolvePrewarm uses only to name the missing one.
    /// </summary>
    internal static bool BindPrewarm(Type facade, out Func<bool> prewarm, out Func<bool> isPrewarmed) {
        prewarm = BindStatic<Func<bool>>(facade, "PrewarmCreatureBlood", Type.EmptyTypes);
        isPrewarmed = BindStatic<Func<bool>>(facade, "IsCreatureBloodPrewarmed", Type.EmptyTypes);
        return prewarm is not null && isPrewarmed is not null;
    }

    /// <summary>
    /// Finds a public static method by exact parameter types and wraps it in TDelegate. A return
    /// type that does not fit gives null instead of an exception; a lookup that throws is logged
    /// once per member name and also gives null.
    /// </summary>
    private static TDelegate BindStatic<TDelegate>(Type facade, string name, Type[] parameters) where TDelegate : Delegate {
        if (facade is null) return null;
        try {
            var method = facade.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
            return method is not null ? Delegate.CreateDelegate(typeof(TDelegate), method, false) as TDelegate : null;
        } catch (Exception ex) {
            LogBindFault(name, ex);
            return null;
        }
    }

    // One expected debug line per addition the installed BloodFX lacks; an older BloodFX keeps
    // every shape it had, and the wound and prewarm families resolve independently.
    private static void ResolveWounds(Type type) {
        var woundApi = BindWounds(type);
        // Stored even when incomplete, so WoundApiMissing can report which members are absent.
        _woundApi = woundApi;
        if (!woundApi.Complete)
            Plugin.Log?.LogDebug($"[BetterArmory] BloodFX creature wounds unavailable (missing: {woundApi.Missing}); the chainsaw falls back to the creature stream. Expected before BloodVFX 1.1.5.");
    }

    private static void ResolvePrewarm(Type type) {
        // Only a complete pair is stored; a lone PrewarmCreatureBlood is dropped, so
        // HasCreatureBloodPrewarm stays false and both prewarm calls return false.
        if (BindPrewarm(type, out var prewarm, out var isPrewarmed)) {
            _prewarmCreatureBlood = prewarm;
            _isCreatureBloodPrewarmed = isPrewarmed;
        } else {
            var missing = prewarm is null ? "PrewarmCreatureBlood" : null;
            if (isPrewarmed is null) missing = AppendMissing(missing, "IsCreatureBloodPrewarmed");
            Plugin.Log?.LogDebug($"[BetterArmory] BloodFX creature-blood prewarm unavailable (missing: {missing}); the first creature cut warms BloodFX's blood. Expected before BloodVFX 1.1.6.");
        }
    }

    internal static bool StreamsAvailable {
        get {
            Resolve();
            // True only when the whole stream group resolved, because the begin field is assigned
            // only in that case.
            return _beginCreatureStream is not null;
        }
    }

    internal static string StreamsMissing {
        get {
            Resolve();
            // Null both when the streams bound and when no facade type was found; it is set only
            // when a facade was found but its stream group was incomplete.
            return _streamsMissing;
        }
    }

    internal static bool StreamTintAvailable {
        get {
            Resolve();
            // Checks the plain overload too, because the tinted one is stored only as part of a
            // complete group.
            return _beginCreatureStream is not null && _beginTintedCreatureStream is not null;
        }
    }

    /// <summary>
    /// Adapts the local pose callback into the plugin's pose delegate type and starts a stream
    /// under key, preferring the tinted overload; when only the plain overload exists, the tint is
    /// dropped. A destroyed sourceRoot counts as null under Unity's ==.
    /// </summary>
    internal static bool BeginCreatureStream(int key, Transform sourceRoot, MelvoDex.Weapons.ChainsawSprayPose pose, float scale, string label, Color tint) {
        Resolve();
        var begin = _beginCreatureStream;
        if (begin is null || sourceRoot == null || pose is null) return false;
        try {
            // Binds PoseAdapter.Invoke to a fresh adapter as the delegate's target; if the
            // plugin's pose signature is not bool(out Vector3, out Vector3), CreateDelegate throws
            // and the catch returns false.
            var adapted = Delegate.CreateDelegate(_woundPoseType, new PoseAdapter(pose), PoseAdapterInvoke);
            var result = _beginTintedCreatureStream is not null
                ? _beginTintedCreatureStream.Invoke(null, new object[] { key, sourceRoot, adapted, scale, label, tint })
                : begin.Invoke(null, new object[] { key, sourceRoot, adapted, scale, label });
            // A null or non-bool result reads as not started.
            return result is bool started && started;
        } catch (Exception ex) {
            LogFault("creature-stream", "begin", ex);
            return false;
        }
    }

    internal static void PulseCreatureStream(int key, float intensity) {
        Resolve();
        var pulse = _pulseCreatureStream;
        // Also requires the begin method, which is non-null only when the whole stream group
        // bound, so pulse and end are never sent for streams that could not have started.
        if (pulse is null || _beginCreatureStream is null) return;
        try {
            pulse.Invoke(null, new object[] { key, intensity });
        } catch (Exception ex) {
            LogFault("creature-stream", "pulse", ex);
        }
    }

    internal static void EndCreatureStream(int key, string reason) {
        Resolve();
        var end = _endCreatureStream;
        // Same whole-group guard as PulseCreatureStream.
        if (end is null || _beginCreatureStream is null) return;
        try {
            end.Invoke(null, new object[] { key, reason });
        } catch (Exception ex) {
            LogFault("creature-stream", "end", ex);
        }
    }

    /// <summary>
    /// Resolved once when the class is initialised; BeginCreatureStream binds this method to each
    /// new PoseAdapter.
    /// </summary>
    private static readonly MethodInfo PoseAdapterInvoke = typeof(PoseAdapter).GetMethod(nameof(PoseAdapter.Invoke), BindingFlags.Public | BindingFlags.Instance);

    /// <summary>
    /// Holder object that lets a local ChainsawSprayPose serve as the target of the plugin's pose
    /// delegate, whose type is known only through reflection.
    /// </summary>
    private sealed class PoseAdapter {
        private readonly MelvoDex.Weapons.ChainsawSprayPose _pose;

        internal PoseAdapter(MelvoDex.Weapons.ChainsawSprayPose pose) {
            _pose = pose;
        }

        /// <summary>
        /// Must keep this exact shape, a bool return with two out Vector3 parameters, to bind to
        /// the plugin's pose type; a null inner pose gives false with zero vectors.
        /// </summary>
        public bool Invoke(out Vector3 origin, out Vector3 direction) {
            if (_pose is null) {
                origin = default;
                direction = default;
                return false;
            }
            return _pose(out origin, out direction);
        }
    }

    private static void LogFault(string area, string call, Exception exception) {
        // The key holds the area but not the call, so begin, pulse and end faults of one area
        // share a single gate.
        if (!MelvoDex.LogGate.Every("BetterArmory.BloodFx.fault:" + area, FaultLogIntervalSeconds)) return;
        // Reflection Invoke wraps the plugin's exception, so the inner exception is logged when
        // there is one; faults from direct delegate calls arrive unwrapped and are logged as they
        // are.
        var effective = exception is TargetInvocationException && exception.InnerException is not null ? exception.InnerException : exception;
        Plugin.Log?.LogWarning($"[BetterArmory] {area} bridge ({call}) threw: {effective.GetType().Name}: {effective.Message}");
        // The full stack goes to debug output while the warning stays on one line.
        Plugin.Log?.LogDebug(effective.ToString());
    }

    // One warning per member per session: no timer, no spam.
    private static void LogBindFault(string member, Exception exception) {
        // Keyed by member name, so each member that fails to bind is reported separately.
        if (!MelvoDex.LogGate.Once("BetterArmory.BloodFx.bind:" + member, MelvoDex.LogScope.Session)) return;
        Plugin.Log?.LogWarning($"[BetterArmory.BloodFx] Binding BloodFXCreatureBlood.{member} threw {exception.GetType().Name}: {exception.Message}; that creature-blood call is unavailable this session; check that ZENRIRIXBloodFX and Better Armory are compatible releases.");
        Plugin.Log?.LogDebug(exception.ToString());
    }

    // ---- creature wounds (BloodVFX 1.1.0+) ----

    private static BloodFxWoundApi BoundWoundApi() {
        Resolve();
        var api = _woundApi;
        // An incomplete group is hidden entirely, so the wound wrappers never call a partly bound
        // set of delegates.
        return api is not null && api.Complete ? api : null;
    }

    internal static bool HasWoundApi => BoundWoundApi() is not null;

    internal static string WoundApiMissing {
        get {
            Resolve();
            var api = _woundApi;
            // Null when the group is complete, and also when no facade was found, because
            // _woundApi is then never assigned.
            return api is not null && !api.Complete ? api.Missing : null;
        }
    }

    // Opens a parented wound under the anchor.

    internal static bool BeginCreatureWound(int key, Transform anchor, Vector3 localPoint, Vector3 localDirection, Color tint, float scale, string label) {
        var api = BoundWoundApi();
        // A null or destroyed anchor returns false before the plugin is called.
        if (api is null || anchor == null) return false;
        try {
            return api.Begin(key, anchor, localPoint, localDirection, tint, scale, label);
        } catch (Exception ex) {
            LogFault("creature-wound", "begin", ex);
            return false;
        }
    }

    // Re-cuts an existing wound along the given cut direction.

    internal static void PulseCreatureWound(int key, float intensity, Vector3 cutDirection) {
        var api = BoundWoundApi();
        if (api is null) return;
        try {
            api.Pulse(key, intensity, cutDirection);
        } catch (Exception ex) {
            LogFault("creature-wound", "pulse", ex);
        }
    }

    internal static bool PlayCreatureSlash(int key, Vector3 point, Vector3 direction, Color tint, float scale) {
        var api = BoundWoundApi();
        // Takes no anchor, so only a bound group is required.
        if (api is null) return false;
        try {
            return api.Slash(key, point, direction, tint, scale);
        } catch (Exception ex) {
            LogFault("creature-wound", "slash", ex);
            return false;
        }
    }

    internal static void EndCreatureWound(int key, string reason) {
        var api = BoundWoundApi();
        if (api is null) return;
        try {
            api.End(key, reason);
        } catch (Exception ex) {
            LogFault("creature-wound", "end", ex);
        }
    }

    // A static surface mark parented under an anchor: none for a missing anchor or on an older
    // BloodFX (no call this session).

    internal static GameObject PlaceCreatureBodyMark(int key, Transform anchor, Vector3 worldSurface, Vector3 worldDirection, Color tint, float scale, string label) {
        var api = BoundWoundApi();
        // Null covers nothing placed, a missing group, a missing anchor and a thrown call alike;
        // otherwise the plugin's object passes through unchanged.
        if (api is null || anchor == null) return null;
        try {
            return api.Mark(key, anchor, worldSurface, worldDirection, tint, scale, label);
        } catch (Exception ex) {
            LogFault("creature-wound", "mark", ex);
            return null;
        }
    }

    // ---- creature-blood prewarm (BloodFX 1.1.6+) ----

    internal static bool HasCreatureBloodPrewarm {
        get {
            Resolve();
            // The two prewarm fields are stored together, so this one check also covers
            // IsCreatureBloodPrewarmed.
            return _prewarmCreatureBlood is not null;
        }
    }

    internal static bool PrewarmCreatureBlood() {
        Resolve();
        // An unbound prewarm returns false, the same as a prewarm that reports false.
        return CallPrewarm(_prewarmCreatureBlood, "prewarm");
    }

    internal static bool IsCreatureBloodPrewarmed() {
        Resolve();
        return CallPrewarm(_isCreatureBloodPrewarmed, "is-prewarmed");
    }

    // Null-tolerant, fault-sunk invocation of a bound prewarm delegate.
    internal static bool CallPrewarm(Func<bool> call, string label) {
        // Takes the delegate as a parameter so either prewarm member can use it; label only names
        // the call in the fault log.
        if (call is null) return false;
        try {
            return call();
        } catch (Exception ex) {
            LogFault("creature-blood prewarm", label, ex);
            return false;
        }
    }
}

/// <summary>
/// One bound member group of BloodFXCreatureBlood's creature-wound family (BloodVFX 1.1.0+).
/// Complete is all-or-nothing: any missing member is named in the Missing string and the family
/// does not bind. Signatures:
///   BeginCreatureWound(int, Transform, Vector3, Vector3, Color, float, string) : bool
///   PulseCreatureWound(int, float, Vector3) : void
///   PlayCreatureSlash(int, Vector3, Vector3, Color, float) : bool
///   EndCreatureWound(int, string) : void
///   PlaceCreatureBodyMark(int, Transform, Vector3, Vector3, Color, float, string) : GameObject
/// </summary>
internal sealed class BloodFxWoundApi {
    internal readonly Func<int, Transform, Vector3, Vector3, Color, float, string, bool> Begin;
    internal readonly Action<int, float, Vector3> Pulse;
    internal readonly Func<int, Vector3, Vector3, Color, float, bool> Slash;
    internal readonly Action<int, string> End;
    internal readonly Func<int, Transform, Vector3, Vector3, Color, float, string, GameObject> Mark;
    /// <summary>
    /// Comma-separated names of absent members, empty when none are absent. Complete reads only
    /// this string, so any caller of the constructor must name every null delegate here, as
    /// BindWounds does.
    /// </summary>
    internal readonly string Missing;

    internal BloodFxWoundApi(Func<int, Transform, Vector3, Vector3, Color, float, string, bool> begin, Action<int, float, Vector3> pulse, Func<int, Vector3, Vector3, Color, float, bool> slash, Action<int, string> end, Func<int, Transform, Vector3, Vector3, Color, float, string, GameObject> mark, string missing) {
        Begin = begin;
        Pulse = pulse;
        Slash = slash;
        End = end;
        Mark = mark;
        // Null becomes empty, which counts as complete.
        Missing = missing ?? string.Empty;
    }

    internal bool Complete => Missing.Length == 0;
}
