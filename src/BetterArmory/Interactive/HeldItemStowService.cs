/*
 * Finds MelvoDex' HeldItemStowApi by reflection on first use and forwards throw-stow requests for
 * a given player to it. Begin returns a handle that carries the player and a non-zero token;
 * IsTokenLive and Release act on that token, while End and IsStowed act on the player alone. Each
 * member resolves on its own, so an absent member turns only its own wrapper into a no-op that
 * returns false or default, and call failures are logged once per session.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using MelvoDex;

namespace BetterArmory.Interactive;

/// <summary>
/// Optional bridge to MelvoDex' general held-item stow service. Better Armory never moves
/// inventory state; it only asks MelvoDex to put the held slot away for a real throw.
/// Every failure falls back to Better Armory's existing item-action suppression.
/// </summary>
internal static class HeldItemStowService {
    private const string TypeName = "MelvoDex.HeldItemStowApi";

    /// <summary>
    /// Set before the lookup so resolution runs once; it is never cleared, so a MelvoDex loaded
    /// later is not picked up.
    /// </summary>
    private static bool _resolved;
    private static MethodInfo _beginToken;
    /// <summary>
    /// Filled by HeldItemStowSeam.FindBeginStowToken together with _beginToken; Begin passes it on
    /// to choose which argument list to build.
    /// </summary>
    private static bool _beginAcceptsSilent;
    private static MethodInfo _isTokenLive;
    private static MethodInfo _releaseToken;
    private static MethodInfo _endStow;
    private static MethodInfo _isStowed;

    // True when the installed MelvoDex build accepts the silent opt-in flag of its HeldItemStow:
    // a silent stow owns the throw hand without its holster pocket sound. Older builds already
    // stowed throws but always announced them.
    internal static bool SilentStowSupported {
        get { Resolve(); return _beginToken is not null && _beginAcceptsSilent; }
    }

    internal static HeldItemStowHandle Begin(PlayerControllerB player, string reason, float timeoutSeconds, bool disableItemActions = false, bool force = false, bool silent = false) {
        // Unity's == treats a destroyed player as null, which gives an empty handle without any
        // reflection work.
        if (player == null) return default;
        Resolve();
        if (_beginToken is null) return default;

        // Asking for a silent stow on a build without it still stows, and only the silent opt-in
        // is lost; the note is logged once per session.
        if (silent && !_beginAcceptsSilent && MelvoDex.LogGate.Once("BetterArmory.HeldItemStow.silentUnsupported", MelvoDex.LogScope.Session)) {
            Plugin.Log?.LogInfo("[BetterArmory] The installed MelvoDex predates the silent held-item stow (#608); throws still put the held item away, with its pocket sound.");
        }

        try {
            object raw = _beginToken.Invoke(null, HeldItemStowSeam.BeginStowTokenArguments(_beginAcceptsSilent, player, reason, timeoutSeconds, disableItemActions, force, silent));
            // A zero token or any non-long result means no stow was taken and gives the default
            // handle. Example: a returned 42L gives a handle for that player with token 42.
            return raw is long token && token != 0 ? new HeldItemStowHandle(player, token) : default;
        } catch (Exception ex) {
            Warn("BeginStowToken", ex);
            return default;
        }
    }

    internal static bool IsTokenLive(PlayerControllerB player, long token) {
        Resolve();
        if (_isTokenLive is null || player == null) return false;
        try {
            // Unboxing a null or non-bool result throws, and the catch turns that into false.
            return (bool)_isTokenLive.Invoke(null, [player, token]);
        } catch (Exception ex) {
            Warn("IsStowTokenLive", ex);
            return false;
        }
    }

    internal static void Release(PlayerControllerB player, long token) {
        Resolve();
        if (_releaseToken is null || player == null) return;
        try {
            _releaseToken.Invoke(null, [player, token]);
        } catch (Exception ex) {
            Warn("ReleaseStowToken", ex);
        }
    }

    internal static void End(PlayerControllerB player, string reason) {
        Resolve();
        if (_endStow is null || player == null) return;
        try {
            _endStow.Invoke(null, [player, reason]);
        } catch (Exception ex) {
            Warn("EndStow", ex);
        }
    }

    internal static bool IsStowed(PlayerControllerB player) {
        Resolve();
        if (_isStowed is null || player == null) return false;
        try {
            return (bool)_isStowed.Invoke(null, [player]);
        } catch (Exception ex) {
            Warn("IsStowed", ex);
            return false;
        }
    }

    private static void Resolve() {
        if (_resolved) return;
        _resolved = true;

        var type = FindType(TypeName);
        if (type is null) {
            // Warning when MelvoDex is present, since that points to mismatched releases;
            // info when it is simply absent.
            if (UpgradesBridge.IsUpgradesPresent) {
                Plugin.Log?.LogWarning("[BetterArmory] MelvoDex is loaded but its HeldItemStowApi was not found. Grenade throws will suppress item input locally instead of stowing the held item; check that MelvoDex and Better Armory are the same release.");
            } else {
                Plugin.Log?.LogInfo("[BetterArmory] MelvoDex' HeldItemStowApi is not present. Grenade throws will suppress item input locally instead of stowing the held item.");
            }
            return;
        }

        // Each member is stored independently, so a missing EndStow disables only End while Begin
        // still works.
        _beginToken = HeldItemStowSeam.FindBeginStowToken(type, typeof(PlayerControllerB), out _beginAcceptsSilent);
        _isTokenLive = type.GetMethod("IsStowTokenLive", BindingFlags.Public | BindingFlags.Static, null, [typeof(PlayerControllerB), typeof(long)], null);
        _releaseToken = type.GetMethod("ReleaseStowToken", BindingFlags.Public | BindingFlags.Static, null, [typeof(PlayerControllerB), typeof(long)], null);
        _endStow = type.GetMethod("EndStow", BindingFlags.Public | BindingFlags.Static, null, [typeof(PlayerControllerB), typeof(string)], null);
        _isStowed = type.GetMethod("IsStowed", BindingFlags.Public | BindingFlags.Static, null, [typeof(PlayerControllerB)], null);

        string missing = null;
        if (_beginToken is null) missing = "BeginStowToken";
        if (_isTokenLive is null) missing = missing is null ? "IsStowTokenLive" : missing + ", IsStowTokenLive";
        if (_releaseToken is null) missing = missing is null ? "ReleaseStowToken" : missing + ", ReleaseStowToken";
        if (_endStow is null) missing = missing is null ? "EndStow" : missing + ", EndStow";
        if (_isStowed is null) missing = missing is null ? "IsStowed" : missing + ", IsStowed";
        // Names are appended in lookup order; for example, "IsStowTokenLive, EndStow" when only
        // those two are absent.
        if (missing is not null) {
            Plugin.Log?.LogWarning($"[BetterArmory] HeldItemStowApi is present but these members did not resolve: {missing}. Grenade throws fall back to local item-input suppression where the stow token is unavailable.");
        }
    }

    private static void Warn(string member, Exception ex) {
        // One key covers every member, so only the first failing call of the session is logged,
        // whichever member it was, and later failures stay silent.
        if (!MelvoDex.LogGate.Once("BetterArmory.HeldItemStow.call", MelvoDex.LogScope.Session))
            return;
        // Only the message is logged, without the stack.
        Plugin.Log?.LogWarning($"[BetterArmory] HeldItemStowApi.{member} failed safely: {ex.Message}");
    }

    private static Type FindType(string fullName) {
        // Returns the first match in load order and passes over any assembly that throws when
        // queried.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            try {
                var type = assembly.GetType(fullName, throwOnError: false);
                if (type is not null)
                    return type;
            } catch {
                // Skip malformed assemblies during late reflection; caller falls back below.
            }
        }
        // Null sends Resolve down its logging path and leaves every method field null.
        return null;
    }
}
