/*
 * Looks up an optional store type by its assembly-qualified name and checks its integer protocol
 * version. It then turns each expected public static method into a typed delegate kept in a static
 * field. The fields are set only when all eight methods bind, and Register is then called. Each
 * public wrapper calls its delegate inside a try, so a store that throws goes through Fail, which
 * clears every delegate, calls the saved Unregister and logs one warning. Once the delegates are
 * cleared every wrapper becomes a no-op, and TypeResolver with ResetForTests lets tests replace
 * the type lookup.
 */
using System;
using System.Globalization;
using System.Reflection;
using MelvoDex.UITheme;

namespace MelvoDex.HUD
{
    /// <summary>
    /// The plugin's side of the optional ZENRIRIXCore ammo-readout contract, bound by reflection.
    /// A missing store stays silent apart from one message; a store that breaks mid-session is
    /// logged once and unbound, so the stock rows show again.
    /// </summary>
    internal static class AmmoReadoutBridge
    {
        private const string Tag = "[BetterArmory.AmmoReadout] ";
        private const string CoreTypeName = "ZENRIRIXCompany.Experience.UITheme.HudAmmoReadout, ZENRIRIXCore";
        private const string StockEffect =
            "the ammo and throwable rows keep their stock layout under every HUD theme";
        internal const int SupportedProtocolVersion = 1;
        // The weapon kinds the core's readout understands.
        internal const int KindMagazine = 1;
        internal const int KindRev = 2;
        internal const int KindTank = 3;

        private static Action<string> _warn;
        private static Action _register;
        private static Action _unregister;
        private static Action<int, int, int, int> _publishMagazine;
        private static Action<int, int, int, float, string, bool> _publishMeter;
        private static Action _clearAmmo;
        private static Action<bool> _publishThrowable;
        private static Action _clear;
        private static Func<bool> _isCompactRequested;

        /// <summary>
        /// Binds the core contract and registers with it. Once bound, calling it again is a no-op.
        /// </summary>
        internal static void Initialize(Action<string> info, Action<string> warn)
        {
            // _register acts as the bound flag: it is set only after all eight methods bind, and
            // Forget clears it, so after a failure or Shutdown another Initialize call will try to
            // bind again.
            if (_register != null)
                return;
            // The warn callback is stored before any bind attempt so that Fail and Shutdown can
            // still log later through it.
            _warn = warn;
            try
            {
                // A null TypeResolver falls back to Type.GetType with throwOnError false, so an
                // absent assembly gives a null type rather than an exception.
                var resolve = TypeResolver ?? DefaultTypeResolver;
                var store = resolve(CoreTypeName);
                if (store == null)
                {
                    // Separates two cases: a core assembly that lacks the type gets a warning with
                    // an update hint, and no core at all gets only an info line.
                    if (OptionalHudSurfaces.CoreIsPresent(resolve))
                        warn?.Invoke(Tag + "ZENRIRIXCore has no HudAmmoReadout; " + StockEffect +
                                     "; update ZENRIRIXCore.");
                    else
                        info?.Invoke(Tag + "ZENRIRIXCore not found; " + StockEffect + ".");
                    return;
                }

                var version = store.GetField("ProtocolVersion", BindingFlags.Public | BindingFlags.Static);
                // A const field is read from metadata with GetRawConstantValue and a static field
                // with GetValue(null); a missing field leaves raw null.
                var raw = version == null ? null : version.IsLiteral ? version.GetRawConstantValue() : version.GetValue(null);
                // Only a boxed int equal to SupportedProtocolVersion passes. A field holding 2
                // fails as a mismatch, and so does a long or string 1, because it is not an int.
                if (!(raw is int protocol) || protocol != SupportedProtocolVersion)
                {
                    var found = raw is int value
                        ? value.ToString(CultureInfo.InvariantCulture)
                        : raw == null ? "<none>" : Convert.ToString(raw, CultureInfo.InvariantCulture);
                    warn?.Invoke(Tag + "ZENRIRIXCore's HudAmmoReadout speaks protocol " + found +
                                 ", this plugin expects " + SupportedProtocolVersion.ToString() + "; " +
                                 StockEffect + "; update ZENRIRIXCore or Better Armory.");
                    return;
                }

                // Bind matches exact parameter types and returns null when no such method exists,
                // so the checks below decide what is missing.
                var register = Bind<Action>(store, "Register", Type.EmptyTypes);
                var unregister = Bind<Action>(store, "Unregister", Type.EmptyTypes);
                var publishMagazine = Bind<Action<int, int, int, int>>(store, "PublishMagazine", MagazineParameters);
                var publishMeter = Bind<Action<int, int, int, float, string, bool>>(store, "PublishMeter", MeterParameters);
                var clearAmmo = Bind<Action>(store, "ClearAmmo", Type.EmptyTypes);
                var publishThrowable = Bind<Action<bool>>(store, "PublishThrowable", ThrowableParameters);
                var clear = Bind<Action>(store, "Clear", Type.EmptyTypes);
                var isCompactRequested = Bind<Func<bool>>(store, "IsCompactRequested", Type.EmptyTypes);
                // The chain names only the first missing member in this order. If both
                // PublishMeter and Clear are absent, only PublishMeter is reported.
                var missing =
                    register == null ? "void Register()" :
                    unregister == null ? "void Unregister()" :
                    publishMagazine == null ? "void PublishMagazine(int, int, int, int)" :
                    publishMeter == null ? "void PublishMeter(int, int, int, float, string, bool)" :
                    clearAmmo == null ? "void ClearAmmo()" :
                    publishThrowable == null ? "void PublishThrowable(bool)" :
                    clear == null ? "void Clear()" :
                    isCompactRequested == null ? "bool IsCompactRequested()" :
                    null;
                if (missing != null)
                {
                    warn?.Invoke(Tag + "ZENRIRIXCore's HudAmmoReadout has no public static " + missing + "; " +
                                 StockEffect + "; update ZENRIRIXCore or Better Armory.");
                    return;
                }

                // These are assigned only after every delegate is known to be non-null, so the
                // wrappers never see a partly bound store.
                _register = register;
                _unregister = unregister;
                _publishMagazine = publishMagazine;
                _publishMeter = publishMeter;
                _clearAmmo = clearAmmo;
                _publishThrowable = publishThrowable;
                _clear = clear;
                _isCompactRequested = isCompactRequested;
            }
            catch (Exception ex)
            {
                // Any exception during lookup or binding ends with nothing bound, and the warning
                // includes the described exception.
                Forget();
                warn?.Invoke(Tag + "ZENRIRIXCore's HudAmmoReadout could not be bound (" + OptionalHudSurfaces.Describe(ex) + "); " + StockEffect + "; check the ZENRIRIXCore version.");
                return;
            }
            // Register runs outside the binding try, so its failure goes through Fail, which also
            // calls Unregister and clears the binding.
            try
            {
                _register();
            }
            catch (Exception ex)
            {
                Fail("Register", ex);
            }
        }

        /// <summary>
        /// Asks the core whether the compact form is requested. Unbound or failing means no.
        /// </summary>
        internal static bool IsCompactRequested()
        {
            // The field is read once into a local, so the null check and the call use the same
            // delegate.
            Func<bool> method = _isCompactRequested;
            if (method == null)
                return false;
            try
            {
                return method();
            }
            catch (Exception ex)
            {
                // A throwing query unbinds the whole bridge, and later calls then return false
                // without calling the store.
                Fail("IsCompactRequested", ex);
                return false;
            }
        }

        /// <summary>Publish a magazine-style readout.</summary>
        internal static void PublishMagazine(int weapon, int magazine, int size, int reserve)
        {
            Action<int, int, int, int> call = _publishMagazine;
            if (call == null)
                return;
            try
            {
                call(weapon, magazine, size, reserve);
            }
            catch (Exception ex)
            {
                Fail("PublishMagazine", ex);
            }
        }

        /// <summary>Publish a rev/charge meter readout.</summary>
        internal static void PublishMeter(int weapon, int kind, int percent, float fill, string prompt, bool promptDanger)
        {
            Action<int, int, int, float, string, bool> call = _publishMeter;
            if (call == null)
                return;
            try
            {
                call(weapon, kind, percent, fill, prompt, promptDanger);
            }
            catch (Exception ex)
            {
                Fail("PublishMeter", ex);
            }
        }

        /// <summary>Clear the published ammo counter.</summary>
        internal static void ClearAmmo()
        {
            Call(_clearAmmo, "ClearAmmo");
        }

        /// <summary>Publish whether the throwable readout is shown.</summary>
        internal static void PublishThrowable(bool shown)
        {
            Action<bool> call = _publishThrowable;
            if (call == null)
                return;
            try
            {
                call(shown);
            }
            catch (Exception ex)
            {
                Fail("PublishThrowable", ex);
            }
        }

        /// <summary>Drop the published readout.</summary>
        internal static void Clear()
        {
            Call(_clear, "Clear");
        }

        /// <summary>Release the core's claim at mod shutdown. Failure is logged, never thrown.</summary>
        internal static void Shutdown()
        {
            // Unregister is captured before Forget so it can still be called once every field is
            // cleared. Forget runs first, so nothing stays bound even when Unregister throws.
            Action unregister = _unregister;
            Forget();
            if (unregister == null)
                return;
            try
            {
                unregister();
            }
            catch (Exception ex)
            {
                _warn?.Invoke(Tag + "HudAmmoReadout.Unregister failed at shutdown (" + OptionalHudSurfaces.Describe(ex) + "); a HUD theme may keep the last ammo readout until the game closes; check the ZENRIRIXCore version.");
            }
        }

        /// <summary>
        /// Returns the bridge to its startup state: nothing bound, the default type lookup restored
        /// and no logger.
        /// </summary>
        internal static void ResetForTests()
        {
            Forget();
            TypeResolver = DefaultTypeResolver;
            _warn = null;
        }

        private static T Bind<T>(Type store, string name, Type[] parameters) where T : Delegate
        {
            MethodInfo method = store.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null,
                parameters, null);
            // With throwOnBindFailure false, CreateDelegate returns null when the signature does
            // not fit the delegate type. A method with the right parameters but another return
            // type is then reported as missing.
            return method == null ? null : (T)Delegate.CreateDelegate(typeof(T), method, false);
        }

        private static void Call(Action call, string member)
        {
            if (call == null)
                return;
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Fail(member, ex);
            }
        }

        private static void Fail(string member, Exception ex)
        {
            // Unregister is saved before Forget clears the fields, so the store's registration can
            // still be released.
            Action unregister = _unregister;
            Forget();
            string cleanup = string.Empty;
            try
            {
                if (unregister != null)
                    unregister();
            }
            catch (Exception cleanupFailure)
            {
                // A cleanup failure is added to the same warning, so each failure produces exactly
                // one log line.
                cleanup = "; Unregister failed too (" + OptionalHudSurfaces.Describe(cleanupFailure) + ")";
            }
            _warn?.Invoke(Tag + "HudAmmoReadout." + member + " failed (" + OptionalHudSurfaces.Describe(ex) + ")" + cleanup + "; the ammo readout is off and " + StockEffect + " until restart; check the ZENRIRIXCore version.");
        }

        private static void Forget()
        {
            _register = null;
            _unregister = null;
            _publishMagazine = null;
            _publishMeter = null;
            _clearAmmo = null;
            _publishThrowable = null;
            _clear = null;
            _isCompactRequested = null;
        }

        /// <summary>
        /// Type.GetType with throwOnError false returns null for an unknown type or assembly
        /// instead of throwing.
        /// </summary>
        private static readonly Func<string, Type> DefaultTypeResolver =
            delegate (string typeName) { return Type.GetType(typeName, false); };
        /// <summary>
        /// The exact parameter lists that Bind passes to GetMethod. They must match the delegate
        /// types declared in the fields above.
        /// </summary>
        private static readonly Type[] MagazineParameters = { typeof(int), typeof(int), typeof(int), typeof(int) };
        private static readonly Type[] MeterParameters =
            { typeof(int), typeof(int), typeof(int), typeof(float), typeof(string), typeof(bool) };
        private static readonly Type[] ThrowableParameters = { typeof(bool) };

        /// <summary>
        /// Replaceable type probe, so tests can drive the bridge without ZENRIRIXCore present.
        /// </summary>
        internal static Func<string, Type> TypeResolver = DefaultTypeResolver;
    }
}
