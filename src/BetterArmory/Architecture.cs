using System;
using System.Linq;
using UnityEngine;
using BetterArmory.Interactive;
using BetterArmory.Ui;

namespace BetterArmory
{
    /// Bridge over the optional Upgrades mod's public APIs.
    /// Resolution is lazy so Better Armory still runs on its own; every API is optional
    /// and degrades to the base behavior when the value is missing or malformed.
    internal static class UpgradesBridge
    {
        private const string UpgradesPluginGuid = "com.zenririx.upgrades";

        private static bool _presenceResolved;
        private static bool _present;

        internal static bool IsUpgradesPresent
        {
            get
            {
                if (_presenceResolved)
                    return _present;
                // Cached on first read, and the flag is set before the lookup, so the answer
                // reflects the plugins loaded at that moment and is not checked again. == true
                // counts a null PluginInfos as absent.
                _presenceResolved = true;
                _present = BepInEx.Bootstrap.Chainloader.PluginInfos?.ContainsKey(UpgradesPluginGuid) == true;
                return _present;
            }
        }

        private static bool _reservedKeysResolved;
        private static System.Reflection.MethodInfo _getReservedKeyNames;

        /// MelvoDex' reserved key display names. Empty when the mod is absent.
        internal static string[] GetReservedKeyNames()
        {
            if (!_reservedKeysResolved)
            {
                // Set before the lookup, so a missing API is searched for and warned about once
                // per session, not on every call.
                _reservedKeysResolved = true;
                _getReservedKeyNames = ResolveMethod(
                    "MelvoDex.KeybindReservationApi",
                    "GetReservedKeyNames",
                    Type.EmptyTypes);
                if (_getReservedKeyNames == null && IsUpgradesPresent)
                    Plugin.Log?.LogWarning(
                        "[BetterArmory] MelvoDex' KeybindReservationApi was not found. The grenade key will not be resolved against its ability keys this session.");
            }

            if (_getReservedKeyNames == null)
                return Array.Empty<string>();
            try
            {
                // Any result that is not a string[], including null, becomes an empty array.
                return _getReservedKeyNames.Invoke(null, null) as string[] ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                WarnFailed("MelvoDex.KeybindReservationApi.GetReservedKeyNames", "threw",
                    "the grenade key is not resolved against MelvoDex' ability keys", ex);
                return Array.Empty<string>();
            }
        }

        private const string AmmoMember = "MelvoDex.ProgressionApi.GetScavengerAmmoMultiplier";
        private const string AmmoEffect = "Scavenger ammo pickups use the base amount";
        private static bool _scavengerResolved;
        private static Func<float> _getAmmoMultiplier;

        internal static float GetAmmoMultiplier()
        {
            if (!_scavengerResolved)
            {
                _scavengerResolved = true;
                var method = ResolveMethod("MelvoDex.ProgressionApi", "GetScavengerAmmoMultiplier", Type.EmptyTypes);
                // Checking the return type first routes a changed signature to WarnMissing instead
                // of a CreateDelegate exception.
                if (method != null && method.ReturnType == typeof(float))
                {
                    try
                    {
                        _getAmmoMultiplier = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);
                    }
                    catch (Exception ex)
                    {
                        WarnFailed(AmmoMember, "could not be bound", AmmoEffect, ex);
                    }
                }
                else
                {
                    WarnMissing("MelvoDex.ProgressionApi", "GetScavengerAmmoMultiplier", AmmoEffect);
                }
            }

            // 1 is the neutral multiplier, so pickups keep the base amount whenever the API is
            // missing, unbound or throws.
            if (_getAmmoMultiplier == null)
                return 1f;
            try
            {
                return _getAmmoMultiplier();
            }
            catch (Exception ex)
            {
                WarnFailed(AmmoMember, "threw", AmmoEffect, ex);
                return 1f;
            }
        }

        private const string MantleMember = "MelvoDex.Patches.LedgeMantlePatch.IsDebugThirdPersonCamActive";
        private const string MantleEffect = "weapon code reads the ZENRIRIXDebugTools camera as not active";
        private static bool _mantleResolved;
        private static Func<bool> _isDebugThirdPersonCamActive;

        /// The ZENRIRIXDebugTools camera flag, read from the Upgrades patch. When it does not resolve
        /// as a `bool` method, weapon code treats the debug camera as not active.
        internal static bool IsDebugThirdPersonCamActive()
        {
            if (!_mantleResolved)
            {
                _mantleResolved = true;
                var method = ResolveMethod(
                    "MelvoDex.Patches.LedgeMantlePatch",
                    "IsDebugThirdPersonCamActive",
                    Type.EmptyTypes);
                if (method != null && method.ReturnType == typeof(bool))
                {
                    try
                    {
                        _isDebugThirdPersonCamActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
                    }
                    catch (Exception ex)
                    {
                        WarnFailed(MantleMember, "could not be bound", MantleEffect, ex);
                    }
                }
                else
                {
                    WarnMissing("MelvoDex.Patches.LedgeMantlePatch", "IsDebugThirdPersonCamActive", MantleEffect);
                }
            }

            if (_isDebugThirdPersonCamActive == null)
                return false;
            try
            {
                return _isDebugThirdPersonCamActive();
            }
            catch (Exception ex)
            {
                WarnFailed(MantleMember, "threw", MantleEffect, ex);
                return false;
            }
        }

        private const string BudgetType = "MelvoDex.Effects.BurningFireLightBudget";
        private const string BudgetEffect = "burning enemies and ground fire no longer share one realtime fire-light budget";
        private static bool _budgetResolved;
        private static Action<Light> _budgetRegister;
        private static Action<Light> _budgetUnregister;
        private static Action _budgetTick;
        /// <summary>
        /// -1 never equals a frame count, so the first call always ticks.
        /// </summary>
        private static int _budgetTickFrame = -1;

        internal static void RegisterFireLight(Light light)
        {
            ResolveBudget();
            Invoke(_budgetRegister, "Register", light);
        }

        internal static void UnregisterFireLight(Light light)
        {
            ResolveBudget();
            Invoke(_budgetUnregister, "Unregister", light);
        }

        internal static void TickFireLightBudget()
        {
            // Several callers may tick in one frame, and only the first per Time.frameCount
            // reaches Tick. The frame is stamped before resolving, so a Tick that is missing or
            // throws still uses up that frame.
            if (_budgetTickFrame == Time.frameCount)
                return;
            _budgetTickFrame = Time.frameCount;
            ResolveBudget();
            if (_budgetTick == null)
                return;
            try
            {
                _budgetTick();
            }
            catch (Exception ex)
            {
                WarnFailed(BudgetType + ".Tick", "threw", BudgetEffect, ex);
            }
        }

        /// The three reflection lookups are fixed for the session, so resolve them once and reuse
        /// the delegates.
        private static void ResolveBudget()
        {
            if (_budgetResolved)
                return;
            _budgetResolved = true;
            // Each bind resolves and warns on its own, so one missing method leaves the other two
            // working.
            _budgetRegister = BindAction<Action<Light>>(BudgetType, "Register", new[] { typeof(Light) }, BudgetEffect);
            _budgetUnregister = BindAction<Action<Light>>(BudgetType, "Unregister", new[] { typeof(Light) }, BudgetEffect);
            _budgetTick = BindAction<Action>(BudgetType, "Tick", Type.EmptyTypes, BudgetEffect);
        }

        private static TDelegate BindAction<TDelegate>(string typeName, string methodName, Type[] parameters, string effect)
            where TDelegate : Delegate
        {
            var method = ResolveMethod(typeName, methodName, parameters);
            // Action and Action<Light> need a void return; any other return type is reported as a
            // missing member.
            if (method == null || method.ReturnType != typeof(void))
            {
                WarnMissing(typeName, methodName, effect);
                return null;
            }
            try
            {
                return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), method);
            }
            catch (Exception ex)
            {
                WarnFailed(typeName + "." + methodName, "could not be bound", effect, ex);
                return null;
            }
        }

        /// Direct calls through the cached delegate.
        private static void Invoke(Action<Light> method, string name, Light light)
        {
            // A null light never reaches the budget, and nothing is called when the method did not
            // bind.
            if (method == null || light == null)
                return;
            try
            {
                method(light);
            }
            catch (Exception ex)
            {
                WarnFailed(BudgetType + "." + name, "threw", BudgetEffect, ex);
            }
        }

        /// Warnings are rate-limited, so a stale or differently shaped API costs a line
        /// per session instead of one on every call.
        private static bool FirstTime(string key)
            => MelvoDex.LogGate.Once("BetterArmory.Upgrades." + key, MelvoDex.LogScope.Session);

        private static void WarnMissing(string typeName, string methodName, string effect)
        {
            // Silent when MelvoDex is not installed, so running without it logs nothing.
            // Otherwise each member warns once per session.
            if (!IsUpgradesPresent || !FirstTime("missing:" + typeName + "." + methodName))
                return;
            Plugin.Log?.LogWarning(
                "[BetterArmory.UpgradesBridge] " + typeName + "." + methodName +
                " was not found or has another signature in the installed MelvoDex; " + effect +
                "; check that MelvoDex and Better Armory are the same release.");
        }

        private static void WarnFailed(string member, string what, string effect, Exception exception)
        {
            // The key includes what, so "threw" and "could not be bound" for the same member each
            // log once.
            if (!FirstTime(what + ":" + member))
                return;
            Plugin.Log?.LogWarning(
                "[BetterArmory.UpgradesBridge] " + member + " " + what + ": " +
                exception.GetBaseException().Message + "; " + effect +
                "; the stack is in the Debug log.");
            Plugin.Log?.LogDebug(exception.ToString());
        }

        private static System.Reflection.MethodInfo ResolveMethod(string typeName, string methodName, Type[] parameters)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = assembly.GetType(typeName, throwOnError: false);
                    if (type == null)
                        continue;
                    // The first assembly that defines the type decides. If it has no static method
                    // with exactly these parameters, null is returned and later assemblies are not
                    // searched.
                    return type.GetMethod(methodName,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static, null, parameters, null);
                }
                catch
                {
                    // Assembly may be unreadable or partially loaded; ignore and continue.
                }
            }
            return null;
        }
    }
}

namespace BetterArmory.Ui
{
    /// The weapon HUD's theme seam.
    ///
    /// Every value resolves lazily through Y4NGZUI's `UiTheme` the first time it is read, and
    /// the slot property is read again on every access, so runtime palette changes show on the
    /// next frame. A second namespace for the same type name
    /// (`ZENRIRIXCompany.Experience.UITheme.UiTheme`) is also tried.
    ///
    /// When the theme is absent, or a single slot does not come back as a `Color`, that slot
    /// uses the vanilla table below. When the theme is found but lacks Backplate or Border,
    /// they are derived from its Panel and Accent channels (Backplate at alpha 0.82, Border at 0.60).
    ///
    /// `GlobalUiOverhaulEnabled` is read the same way to switch the weapon HUD to the stock look,
    /// and `GameplayUiVisibility.IsVisible` gates the HUD.
    internal static class ArmoryUiStyle
    {
        private enum Slot
        {
            Accent,
            Dim,
            Faint,
            Panel,
            Backplate,
            Border,
            White,
            Muted,
            Warning,
            Danger
        }

        /// <summary>
        /// Index-parallel to Slot and VanillaTable. Read indexes all three with (int)slot, so
        /// adding or reordering a slot means changing all three in the same order.
        /// </summary>
        private static readonly string[] SlotNames =
            { "Accent", "Dim", "Faint", "Panel", "Backplate", "Border", "White", "Muted", "Warning", "Danger" };

        /// Vanilla values, index-parallel to `Slot`.
        private static readonly Color[] VanillaTable =
        {
            Rgba(0xFF7600FF), //Accent
            Rgba(0xF36400E0), //Dim
            Rgba(0x8A40003D), //Faint
            Rgba(0x2A0A00E0), //Panel
            Rgba(0x2A0A00D1), //Backplate
            Rgba(0xFF760099), //Border
            Rgba(0xFFFFFFFF), //White
            Rgba(0x959595D9), //Muted
            Rgba(0xFFD000FF), //Warning
            Rgba(0xDB211AFF), //Danger
        };

        /// Alphas for Backplate and Border when a theme publishes Panel and Accent but not those two slots.
        private const float DerivedBackplateAlpha = 0.82f;
        private const float DerivedBorderAlpha = 0.6f;

        private static readonly string[] UiThemeTypeNames =
        {
            "Y4NGZUI.UiTheme",
            "ZENRIRIXCompany.Experience.UITheme.UiTheme",
        };

        /// `Y4NGZUI.GameplayUiVisibility` / its twin in ZENRIRIXCompany.Experience.UITheme.
        private static readonly string[] VisibilityTypeNames =
        {
            "Y4NGZUI.GameplayUiVisibility",
            "ZENRIRIXCompany.Experience.UITheme.GameplayUiVisibility",
        };

        private static readonly string[] HudMotionTypeNames =
        {
            "Y4NGZUI.GameplayHudMotion",
            "ZENRIRIXCompany.Experience.UITheme.GameplayHudMotion",
        };

        private const string ZenririxUiGuid = "com.zenririx.ui";
        private const string ZenririxUiAssemblyName = "Y4NGZUI";

        private static bool _resolved;
        private static bool _themeFound;
        private static readonly System.Reflection.PropertyInfo[] SlotProperties = new System.Reflection.PropertyInfo[SlotNames.Length];
        private static System.Reflection.PropertyInfo _overhaulProperty;
        private static System.Reflection.PropertyInfo _visibilityProperty;

        internal static Color CurrentAccentColor => Read(Slot.Accent);
        internal static Color DimColor => Read(Slot.Dim);
        internal static Color FaintColor => Read(Slot.Faint);
        internal static Color PanelColor => Read(Slot.Panel);
        internal static Color BackplateColor => Read(Slot.Backplate);
        internal static Color BorderColor => Read(Slot.Border);
        internal static Color WhiteColor => Read(Slot.White);
        internal static Color MutedColor => Read(Slot.Muted);
        internal static Color WarningColor => Read(Slot.Warning);
        internal static Color DangerColor => Read(Slot.Danger);

        /// True when the global UI overhaul is off, or when the flag cannot be read.
        internal static bool VanillaHudTheme
        {
            get
            {
                Resolve();
                if (_overhaulProperty == null)
                    return true;
                // The cast throws when the value is not a bool. That is caught, logged once, and
                // counts as the stock look.
                try { return !(bool)_overhaulProperty.GetValue(null); }
                catch (Exception ex)
                {
                    Failed("UiTheme.GlobalUiOverhaulEnabled", "the weapon HUD draws the stock look", ex);
                    return true;
                }
            }
        }

        /// True when the shared visibility gate is open, or when it is absent (fail-open).
        internal static bool GameplayUiVisible
        {
            get
            {
                Resolve();
                if (_visibilityProperty != null)
                {
                    // A non-bool or throwing getter is logged once and the HUD stays visible
                    // (fail-open).
                    try { return (bool)_visibilityProperty.GetValue(null); }
                    catch (Exception ex)
                    {
                        Failed("GameplayUiVisibility.IsVisible", "the weapon HUD stays visible", ex);
                        return true;
                    }
                }
                return true;
            }
        }

        /// The latest parallax offset published by `GameplayHudMotion` (zero when it is absent).
        internal static Vector2 HudMotionOffset { get; private set; }

        /// Adds `listener` (if any) to the `MotionSampled` subscribers and calls it once with the
        /// current offset.
        internal static void SubscribeHudMotion(Action<Vector2> listener)
        {
            if (listener == null)
                return;
            // The listener joins before the event is bound and is then called at once with the
            // last known offset, so it does not wait for the next sample. Adding the same listener
            // twice calls it twice per sample.
            _motionListeners += listener;
            EnsureMotionSubscription();
            listener(HudMotionOffset);
        }

        private static Action<Vector2> _motionListeners;
        private static bool _motionSubscribed;

        /// Bound once per process; when the event is not found, HUD parallax stays at zero.
        private static void EnsureMotionSubscription()
        {
            if (_motionSubscribed)
                return;
            // Set before binding, so a missing event or a failed bind is attempted only once, and
            // the catch below logs at most once.
            _motionSubscribed = true;
            try
            {
                var type = FindFirstType(HudMotionTypeNames);
                var motionEvent = type?.GetEvent("MotionSampled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (motionEvent == null)
                {
                    if (ZenririxUiLoaded())
                        Missing(type == null ? "GameplayHudMotion" : "GameplayHudMotion.MotionSampled",
                            "HUD parallax stays at zero");
                    return;
                }
                // Found by name, so the method must keep the signature of MotionSampled's handler
                // type, or CreateDelegate throws into the catch.
                var handler = typeof(ArmoryUiStyle).GetMethod(nameof(OnHudMotionSampled),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                motionEvent.AddEventHandler(null, Delegate.CreateDelegate(motionEvent.EventHandlerType, handler));
                var currentOffset = type.GetProperty("CurrentOffset", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Read once after binding, so the offset is not zero until the first event. A
                // non-Vector2 value leaves it unchanged.
                if (currentOffset != null && currentOffset.GetValue(null) is Vector2 offset)
                    HudMotionOffset = offset;
                if (currentOffset == null && ZenririxUiLoaded())
                    Missing("GameplayHudMotion.CurrentOffset", "HUD parallax starts at zero");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "[BetterArmory] HUD parallax is unavailable: " + ex.Message +
                    ". Weapon HUD elements sit at their authored anchors.");
            }
        }

        private static void OnHudMotionSampled(Vector2 offset)
        {
            // Stored before the listeners run, so a throwing listener cannot leave the offset
            // stale. Each listener is called on its own, so one that throws does not stop the
            // listeners after it.
            HudMotionOffset = offset;
            var listeners = _motionListeners;
            if (listeners == null)
                return;
            foreach (Action<Vector2> listener in listeners.GetInvocationList())
            {
                // A listener whose Unity object has been destroyed is dropped.
                if (listener.Target is UnityEngine.Object owner && owner == null)
                {
                    _motionListeners -= listener;
                    continue;
                }
                // A listener that throws is logged once per session.
                try { listener(offset); }
                catch (Exception ex)
                {
                    Failed("HUD motion listener", "that HUD element misses this parallax sample", ex);
                }
            }
        }

        private static Color Read(Slot slot)
        {
            Resolve();
            if (TryReadProvider(slot, out var color))
                return color;
            // A theme without the Backplate/Border slots still repaints them,
            // derived from the two channels it does publish.
            if (_themeFound && SlotProperties[(int)slot] == null)
            {
                // Derivation happens only when the theme lacks the slot property. A slot that
                // exists but throws or returns a non-Color falls through to the Vanilla table.
                // Example: Panel (0.2, 0.1, 0.0, 0.9) gives Backplate (0.2, 0.1, 0.0, 0.82).
                if (slot == Slot.Backplate && TryReadProvider(Slot.Panel, out var panel))
                    return WithAlpha(panel, DerivedBackplateAlpha);
                if (slot == Slot.Border && TryReadProvider(Slot.Accent, out var accent))
                    return WithAlpha(accent, DerivedBorderAlpha);
            }
            return VanillaTable[(int)slot];
        }

        /// One slot's published color, or false when the slot is unpublished or malformed.
        private static bool TryReadProvider(Slot slot, out Color color)
        {
            var property = SlotProperties[(int)slot];
            if (property != null)
            {
                try
                {
                    if (property.GetValue(null) is Color provided)
                    {
                        color = provided;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Failed("UiTheme." + SlotNames[(int)slot], "that palette slot uses the built-in Vanilla table", ex);
                }
            }
            color = default;
            return false;
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            // Color is a struct, so only the caller's copy changes.
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// The top byte becomes red and the lowest byte alpha. Color32 maps each byte from 0–255 to
        /// 0–1 when converted to Color.
        /// </summary>
        private static Color Rgba(uint rgba) => new Color32(
            (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;

            // The Y4NGZUI name is tried first. The second name is used only when no loaded
            // assembly defines the first.
            var theme = FindFirstType(UiThemeTypeNames);
            if (theme != null)
            {
                _themeFound = true;
                for (var i = 0; i < SlotNames.Length; i++)
                {
                    var property = theme.GetProperty(SlotNames[i],
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    // Only a property of exactly type Color is kept. Any other type leaves the
                    // slot null, so Read derives or falls back.
                    SlotProperties[i] = property != null && property.PropertyType == typeof(Color) ? property : null;
                }
                _overhaulProperty = theme.GetProperty("GlobalUiOverhaulEnabled",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Only a theme from the Y4NGZUI assembly reports missing slots; Backplate, Border
                // and White may legitimately be absent there.
                var carriesFullTheme = theme.Assembly.GetName().Name == ZenririxUiAssemblyName;
                if (carriesFullTheme)
                {
                    for (var i = 0; i < SlotNames.Length; i++)
                    {
                        // Backplate and Border can be derived from Panel and Accent, and White is
                        // also exempt. Every other missing slot warns once.
                        var optional = i == (int)Slot.Backplate || i == (int)Slot.Border || i == (int)Slot.White;
                        if (SlotProperties[i] == null && !optional)
                            Missing("UiTheme." + SlotNames[i], "that palette slot uses the built-in Vanilla table");
                    }
                    if (_overhaulProperty == null)
                        Missing("UiTheme.GlobalUiOverhaulEnabled", "the weapon HUD draws the stock look");
                }
            }
            else if (ZenririxUiLoaded())
            {
                // Warns only when the UI plugin is loaded, so running without it stays silent.
                Missing("UiTheme", "the weapon HUD uses the built-in Vanilla palette");
            }

            var visibility = FindFirstType(VisibilityTypeNames);
            if (visibility != null)
                _visibilityProperty = visibility.GetProperty("IsVisible",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (_visibilityProperty == null && ZenririxUiLoaded())
                Missing("GameplayUiVisibility.IsVisible", "the weapon HUD ignores the shared visibility gate");
        }

        private static bool ZenririxUiLoaded()
            => BepInEx.Bootstrap.Chainloader.PluginInfos?.ContainsKey(ZenririxUiGuid) == true;

        /// Rate-limited: a drifted build logs once per session.
        private static void Missing(string member, string effect)
        {
            // The key carries a prefix that differs from Failed, so one member can log both a
            // missing and a failed warning, each once per session.
            if (!MelvoDex.LogGate.Once("BetterArmory.UiStyle.missing:" + member, MelvoDex.LogScope.Session))
                return;
            Plugin.Log?.LogWarning(
                "[BetterArmory.UiStyle] Y4NGZUI has no " + member + " (or it has another shape); " + effect +
                "; check that Y4NGZUI and Better Armory are the same release.");
        }

        private static void Failed(string member, string effect, Exception ex)
        {
            if (!MelvoDex.LogGate.Once("BetterArmory.UiStyle.failed:" + member, MelvoDex.LogScope.Session))
                return;
            Plugin.Log?.LogWarning(
                "[BetterArmory.UiStyle] " + member + " failed (" + MelvoDex.UITheme.OptionalHudSurfaces.Describe(ex) +
                "); " + effect + "; check that Y4NGZUI and Better Armory are the same release.");
            Plugin.Log?.LogDebug(ex.ToString());
        }

        private static Type FindFirstType(string[] fullNames)
        {
            foreach (var fullName in fullNames)
            {
                var type = FindType(fullName);
                if (type != null)
                    return type;
            }
            return null;
        }

        private static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = assembly.GetType(fullName, throwOnError: false);
                    if (type != null)
                        return type;
                }
                catch
                {
                    // Assembly may be unreadable or partially loaded; ignore and continue.
                }
            }
            return null;
        }
    }

    /// RGBA quadruple of a palette entry.
    internal readonly struct HudRgba : IEquatable<HudRgba>
    {
        internal readonly float R;
        internal readonly float G;
        internal readonly float B;
        internal readonly float A;
        internal HudRgba(float r, float g, float b, float a)
        { R = r; G = g; B = b; A = a; }

        internal HudRgba WithAlpha(float a) => new HudRgba(R, G, B, a);
        /// <summary>
        /// float.Equals is used rather than ==, so two NaN channels still count as equal and the
        /// type behaves as a dictionary key.
        /// </summary>
        public bool Equals(HudRgba other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
        public override bool Equals(object obj) => obj is HudRgba o && Equals(o);
        public override int GetHashCode() => unchecked((((17 * 31 + HashOf(R)) * 31 + HashOf(G)) * 31 + HashOf(B)) * 31 + HashOf(A));
        /// <summary>
        /// Values that Equals treats as equal must hash equally. +0 and -0 compare equal, and
        /// float.Equals treats every NaN as equal, so both map to 0 rather than to bit patterns
        /// that can differ.
        /// </summary>
        private static int HashOf(float value) => value == 0f || float.IsNaN(value) ? 0 : value.GetHashCode();
        public static bool operator ==(HudRgba left, HudRgba right) => left.Equals(right);
        public static bool operator !=(HudRgba left, HudRgba right) => !left.Equals(right);
    }

    /// Conversions between Unity's `Color` and `HudRgba`.
    internal static class HudRgbaColorExtensions
    {
        internal static UnityEngine.Color ToColor(this HudRgba c) => new UnityEngine.Color(c.R, c.G, c.B, c.A);
        internal static HudRgba ToRgba(this UnityEngine.Color c) => new HudRgba(c.r, c.g, c.b, c.a);
    }
}

namespace BetterArmory.Interactive
{
    /// Reflection helpers for a transient held-item stow API (`BeginStowToken`, optionally with
    /// a `silent` flag).
    internal static class HeldItemStowSeam
    {
        internal const string BeginStowTokenName = "BeginStowToken";

        /// The 6-arg overload with `silent` is preferred; the 5-arg shape is the fallback.
        internal static System.Reflection.MethodInfo FindBeginStowToken(Type api, Type playerType, out bool acceptsSilent)
        {
            // Reset first so a null return never leaves acceptsSilent true.
            acceptsSilent = false;
            if (api == null || playerType == null)
                return null;
            // Parameter types must match exactly and in this order. The 6-arg form ends with the
            // silent bool.
            var silent = api.GetMethod(BeginStowTokenName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                new[] { playerType, typeof(string), typeof(float), typeof(bool), typeof(bool), typeof(bool) }, null);
            if (silent != null)
            {
                acceptsSilent = true;
                return silent;
            }
            return api.GetMethod(BeginStowTokenName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                new[] { playerType, typeof(string), typeof(float), typeof(bool), typeof(bool) }, null);
        }

        /// Shared boxed booleans, so building the argument array does not box fresh values per call.
        private static readonly object True = true, False = false;

        /// The argument array for whichever 5- or 6-arg method resolved; the six-arg shape
        /// appends `silent`.
        internal static object[] BeginStowTokenArguments(
            bool acceptsSilent, object player, string reason, float safetyTimeoutSeconds, bool disableItemActions, bool force, bool silent)
        {
            // The array length must equal the resolved method's parameter count or the reflective
            // call throws. acceptsSilent therefore has to be the value FindBeginStowToken reported
            // for that method. silent is dropped for the 5-arg shape.
            var arguments = new object[acceptsSilent ? 6 : 5];
            arguments[0] = player;
            arguments[1] = reason;
            arguments[2] = safetyTimeoutSeconds;
            // The shared boxed values keep this array from allocating a new box per bool.
            arguments[3] = disableItemActions ? True : False;
            arguments[4] = force ? True : False;
            if (acceptsSilent)
                arguments[5] = silent ? True : False;
            return arguments;
        }
    }

    /// Owner of one transient stow ticket; disposing it releases that exact ticket.
    internal readonly struct HeldItemStowHandle : IDisposable
    {
        private readonly GameNetcodeStuff.PlayerControllerB _player;
        /// <summary>
        /// 0 means no ticket. That is also what default(HeldItemStowHandle) holds, so a default
        /// handle is inactive and disposing it does nothing.
        /// </summary>
        private readonly long _token;

        internal HeldItemStowHandle(GameNetcodeStuff.PlayerControllerB player, long token)
        {
            _player = player;
            _token = token;
        }

        /// True while the ticket this handle owns is still live.
        internal bool IsActive => _token != 0 && HeldItemStowService.IsTokenLive(_player, _token);

        /// Releases the owned ticket; a handle with no ticket releases nothing.
        public void Dispose()
        {
            // Only a handle that holds a ticket calls Release.
            if (_token != 0)
                HeldItemStowService.Release(_player, _token);
        }
    }
}
