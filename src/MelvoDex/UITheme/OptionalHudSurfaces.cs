using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelvoDex.UITheme;

/*
 * Optional seams into ZENRIRIXCore's HUD-theme contract that BetterArmory's HUD views speak through.
 * Nothing here names a Core type at compile time.
 *
 * CreateSlot hands back a handle that follows one HUD view's life. A handle owns a HudSurfaceSlot,
 * binds it to the view's root, and is synced again whenever HudThemePackages.Changed fires.
 *
 * Every type and member of the contract is resolved once; if any is missing, the views keep their
 * stock look.
 */
internal static class OptionalHudSurfaces
{
    // Surface members this mod binds; a handle checks its surface's presence when it first binds.
    internal const int TokenStrip = 18;
    internal const int Minimap = 19;
    internal const int AmmoRow = 20;
    internal const int PlayerMenu = 21;
    internal const int PerkStatus = 26;

    // HudMotionCue members.
    internal const int CueShow = 0;
    internal const int CueHide = 1;
    internal const int CueIntro = 2;

    /// <summary>
    /// Type names are assembly-qualified, so "ZENRIRIXCompany.Experience.UITheme.HudSurface,
    /// ZENRIRIXCore" is looked up only in that assembly.
    /// </summary>
    private const string CoreTypePrefix = "ZENRIRIXCompany.Experience.UITheme.";
    private const string CoreAssemblySuffix = ", ZENRIRIXCore";

    /// <summary>
    /// throwOnError: false makes a missing type come back as null, which Resolve turns into a named
    /// missing member instead of an exception.
    /// </summary>
    private static readonly Func<string, Type> DefaultTypeResolver =
        static typeName => Type.GetType(typeName, throwOnError: false);

    /// <summary>
    /// Handles stay listed for the process lifetime. Shutdown releases them but keeps them, and
    /// only ResetForTests empties the list.
    /// </summary>
    private static readonly List<OptionalHudSurfaceSlot> Handles = [];

    // Swappable for tests; resolution reads through it.
    internal static Func<string, Type> TypeResolver = DefaultTypeResolver;

    // Notes the caller routes; both default to swallowing.
    internal static Action<string>? Info;
    internal static Action<string>? Warn;

    /// <summary>
    /// Reading this runs the one-time resolve, including following Changed.
    /// </summary>
    internal static bool Available => ResolveApi() != null;

    // Null until ResolveApi has succeeded; a handle checks it before opening any seam.
    internal static CoreSlotApi? CurrentApi => _api;

    internal static OptionalHudSurfaceSlot CreateSlot(int surface)
    {
        OptionalHudSurfaceSlot handle = new(surface);
        Handles.Add(handle);
        return handle;
    }

    internal static void Shutdown()
    {
        // Handles are released before _api is cleared, because Release reads CurrentApi to unbind
        // its slot.
        foreach (OptionalHudSurfaceSlot handle in Handles)
            handle.Release();

        CoreSlotApi? api = _api;
        if (api != null && _changedHandler != null)
        {
            // The binding held from resolve is this one; a later resolve follows the event again.
            try
            {
                // The event is static, so the target is null.
                api.Changed.RemoveEventHandler(null, _changedHandler);
            }
            catch (Exception ex)
            {
                Warn?.Invoke(
                    $"{Tag}HudThemePackages.Changed could not be unfollowed at shutdown ({Describe(ex)}); Core may keep calling this plugin's handler; check the ZENRIRIXCore version."
                );
            }
        }
        _changedHandler = null;
        _api = null;
        // Clearing _resolved lets the next ResolveApi try again and follow Changed afresh.
        _resolved = false;
    }

    internal static void ResetForTests()
    {
        Shutdown();
        Handles.Clear();
        TypeResolver = DefaultTypeResolver;
        Info = null;
        Warn = null;
    }

    internal static CoreSlotApi? ResolveApi()
    {
        if (_resolved)
            return _api;
        // Set before the attempt, so a failed resolve is not retried and its note is logged once,
        // until Shutdown clears it.
        _resolved = true;

        // A test may null TypeResolver, so the default stands in.
        CoreSlotApi? api = CoreSlotApi.Resolve(TypeResolver ?? DefaultTypeResolver, out string? missing);
        if (api == null)
        {
            if (missing != null)
                Warn?.Invoke($"ZENRIRIXCore has no {missing}; HUD themes need Core 1.0.12+, so these views keep their stock look.");
            else
                Info?.Invoke(
                    $"{Tag}ZENRIRIXCore not found (HudSurfaceSlot unresolved); HUD themes are off and these views keep their stock look; install ZENRIRIXCore 1.0.12+ to theme them."
                );
            return null;
        }

        // Kept in _changedHandler after a successful add, so Shutdown removes the same delegate it
        // added.
        Action handler = OnPackagesChanged;
        try
        {
            api.Changed.AddEventHandler(null, handler);
        }
        catch (Exception ex)
        {
            Warn?.Invoke($"HudThemePackages.Changed could not be followed ({Describe(ex)}); these views keep their stock look.");
            // _api stays null while _resolved is true, so every view keeps its stock look until
            // Shutdown.
            return null;
        }

        _changedHandler = handler;
        _api = api;
        return api;
    }

    // Syncs every handle once so any install, switch, or clear takes effect immediately.
    private static void OnPackagesChanged()
    {
        // An index loop tolerates a handle being added during the sync, where foreach over the
        // list would throw.
        for (int i = 0; i < Handles.Count; i++)
            Handles[i].SyncIfChanged();
    }

    internal static string Describe(Exception ex)
    {
        // Reflection Invoke wraps Core's own exception, so the inner one is reported, for example
        // "InvalidOperationException: ..." rather than the wrapper.
        Exception fault = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        return fault.GetType().Name + ": " + fault.Message;
    }

    internal static string Tag => "[" + typeof(OptionalHudSurfaces).Assembly.GetName().Name + ".HudSurfaces] ";

    // Core itself, as distinct from Core exporting no HUD contract.
    internal static bool CoreIsPresent(Func<string, Type> resolve) =>
        resolve($"{CoreTypePrefix}UiThemeState{CoreAssemblySuffix}") != null;

    private static CoreSlotApi? _api;
    private static Action? _changedHandler;
    private static bool _resolved;

    // Reflection handles captured once off HudSurfaceSlot, HudSurface, HudMotionCue, HudSurfaceAttachment,
    // and HudThemePackages.Changed; cue arguments are cached per member.
    internal sealed class CoreSlotApi
    {
        // Cue arguments are cached for members below this bound.
        private const int CueCapacity = 16;

        private readonly Type _surfaceType;
        private readonly Type _cueType;
        private readonly ConstructorInfo _constructor;
        private readonly MethodInfo _bind;
        private readonly MethodInfo _syncIfChanged;
        private readonly MethodInfo _refresh;
        private readonly MethodInfo _unbind;
        private readonly MethodInfo? _isThemed;
        private readonly MethodInfo? _attachment;
        private readonly MethodInfo? _play;
        /// <summary>
        /// Indexed by cue member and filled lazily, so each played cue reuses one argument array.
        /// </summary>
        private readonly object[][] _cueArguments = new object[CueCapacity][];

        internal readonly EventInfo Changed;

        private CoreSlotApi(
            Type surfaceType,
            Type cueType,
            ConstructorInfo constructor,
            MethodInfo bind,
            MethodInfo syncIfChanged,
            MethodInfo refresh,
            MethodInfo unbind,
            MethodInfo? isThemed,
            MethodInfo? attachment,
            MethodInfo? play,
            EventInfo changed
        )
        {
            _surfaceType = surfaceType;
            _cueType = cueType;
            _constructor = constructor;
            _bind = bind;
            _syncIfChanged = syncIfChanged;
            _refresh = refresh;
            _unbind = unbind;
            _isThemed = isThemed;
            _attachment = attachment;
            _play = play;
            Changed = changed;
        }

        // Every type and member of the contract is required; the first one missing comes back by name
        // in missing. An absent Core leaves missing null, while a present Core (one exporting
        // UiThemeState) without HudSurfaceSlot gets its own named line.
        internal static CoreSlotApi? Resolve(Func<string, Type> resolve, out string? missing)
        {
            missing = null;
            Type? slotType = resolve($"{CoreTypePrefix}HudSurfaceSlot{CoreAssemblySuffix}");
            if (slotType == null)
            {
                // Tells an absent Core (missing stays null, logged as info) from a Core that lacks
                // the slot type (named, logged as a warning).
                if (CoreIsPresent(resolve))
                    missing = "HudSurfaceSlot";
                return null;
            }
            Type? surfaceType = resolve($"{CoreTypePrefix}HudSurface{CoreAssemblySuffix}");
            Type? cueType = resolve($"{CoreTypePrefix}HudMotionCue{CoreAssemblySuffix}");
            Type? packagesType = resolve($"{CoreTypePrefix}HudThemePackages{CoreAssemblySuffix}");
            Type? attachmentType = resolve($"{CoreTypePrefix}HudSurfaceAttachment{CoreAssemblySuffix}");
            // The pattern rejects both a null type and a non-enum one.
            if (surfaceType is not { IsEnum: true })
                missing = "HudSurface";
            else if (cueType is not { IsEnum: true })
                missing = "HudMotionCue";
            else if (packagesType == null)
                missing = "HudThemePackages";
            else if (attachmentType == null)
                missing = "HudSurfaceAttachment";
            else
            {
                ConstructorInfo? constructor = slotType.GetConstructor([surfaceType]);
                // The parameter type is not checked here; any object root is passed through
                // Invoke.
                MethodInfo? bind = FindSingleParameterMethod(slotType, "Bind");
                // Parameterless and public by contract.
                MethodInfo? syncIfChanged = slotType.GetMethod(
                    "SyncIfChanged",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    Type.EmptyTypes,
                    null
                );
                MethodInfo? refresh = slotType.GetMethod(
                    "Refresh",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    Type.EmptyTypes,
                    null
                );
                MethodInfo? unbind = slotType.GetMethod(
                    "Unbind",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    Type.EmptyTypes,
                    null
                );
                // Each getter counts only when its property has the expected type.
                PropertyInfo? isThemed = slotType.GetProperty("IsThemed", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo? attachmentProperty = slotType.GetProperty(
                    "Attachment",
                    BindingFlags.Public | BindingFlags.Instance
                );
                MethodInfo? isThemedGetter =
                    isThemed?.PropertyType == typeof(bool) ? isThemed.GetGetMethod() : null;
                // The property may be typed as HudSurfaceAttachment or a subtype, since Play is
                // looked up on HudSurfaceAttachment.
                MethodInfo? attachmentGetter =
                    attachmentProperty?.PropertyType is { } attachmentGetterType
                    && attachmentType.IsAssignableFrom(attachmentGetterType)
                        ? attachmentProperty.GetGetMethod()
                        : null;
                MethodInfo? play = attachmentType.GetMethod(
                    "Play",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    [cueType],
                    null
                );
                EventInfo? changed = packagesType.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static);
                // Every lookup runs first. These checks then name only the first missing member,
                // in this order.
                if (constructor == null)
                    missing = "HudSurfaceSlot(HudSurface)";
                else if (bind == null)
                    missing = "HudSurfaceSlot.Bind";
                else if (syncIfChanged == null)
                    missing = "HudSurfaceSlot.SyncIfChanged";
                else if (refresh == null)
                    missing = "HudSurfaceSlot.Refresh";
                else if (unbind == null)
                    missing = "HudSurfaceSlot.Unbind";
                else if (isThemedGetter == null)
                    missing = "HudSurfaceSlot.IsThemed";
                else if (attachmentGetter == null)
                    missing = "HudSurfaceSlot.Attachment";
                else if (play is not { ReturnType: { } returnType } || returnType != typeof(float))
                    missing = "HudSurfaceAttachment.Play(HudMotionCue)";
                else if (changed is not { EventHandlerType: { } eventHandlerType } || eventHandlerType != typeof(Action))
                    missing = "HudThemePackages.Changed";
                if (missing != null)
                    return null;
                return new CoreSlotApi(
                    surfaceType,
                    cueType,
                    constructor,
                    bind,
                    syncIfChanged,
                    refresh,
                    unbind,
                    isThemedGetter,
                    attachmentGetter,
                    play,
                    changed
                );
            }
            // Reached when one of the four types failed its check.
            return null;
        }

        /// <summary>
        /// No range check here. Handles call DefinesSurface before their first NewSlot.
        /// </summary>
        internal object NewSlot(int surface) => _constructor.Invoke([Enum.ToObject(_surfaceType, surface)]);

        // A handle asks this once, before creating its slot.
        internal bool DefinesSurface(int surface) => Enum.IsDefined(_surfaceType, Enum.ToObject(_surfaceType, surface));

        internal void Bind(object slot, object[] rootArgument) => _bind.Invoke(slot, rootArgument);

        internal void SyncIfChanged(object slot) => _syncIfChanged.Invoke(slot, null);

        internal void Refresh(object slot) => _refresh.Invoke(slot, null);

        internal void Unbind(object slot) => _unbind.Invoke(slot, null);

        // Resolved only when HudSurfaceSlot.IsThemed resolved to its exact shape at Resolve.
        internal bool IsThemed(object slot) => (bool)_isThemed!.Invoke(slot, null)!;

        // 0 for a null attachment or a cue member this Core does not define.
        internal float Play(object slot, int cue)
        {
            // A slot with no attachment plays nothing and reports a span of 0.
            if (_attachment!.Invoke(slot, null) is not { } attachment)
                return 0f;
            object[]? argument = CueArgument(cue);
            return argument == null ? 0f : (float)_play!.Invoke(attachment, argument)!;
        }

        private object[]? CueArgument(int cue)
        {
            // Out-of-range cues (negative, or 16 and up) are never indexed. Play returns 0 for
            // them.
            if (cue < 0 || cue >= CueCapacity)
                return null;
            object[]? cached = _cueArguments[cue];
            if (cached != null)
                return cached;
            object value = Enum.ToObject(_cueType, cue);
            // Undefined members are not cached, so they are checked again on every call.
            if (!Enum.IsDefined(_cueType, value))
                return null;
            cached = [value];
            _cueArguments[cue] = cached;
            return cached;
        }

        private static MethodInfo? FindSingleParameterMethod(Type type, string name)
        {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
                if (
                    methods[i].Name == name
                    && methods[i].GetParameters().Length == 1
                )
                    return methods[i];
            return null;
        }
    }
}
