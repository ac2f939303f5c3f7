/*
 * Reads another assembly's slide state by finding a static IsActive(PlayerControllerB) that
 * returns bool on the type named by TypeName. It binds that method once to a delegate and forwards
 * player queries to it. Lookup happens lazily on the first query. A null player, a missing type or
 * method, or an exception from the call all yield false.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace BetterArmory.Effects;

/// <summary>
/// Reads the slide-animation state of MelvoDex across assemblies. When it cannot be resolved,
/// the player is reported as not sliding. Resolved once per AppDomain.
/// </summary>
internal static class SlideAnimationBridge
{
    private const string TypeName = "MelvoDex.Effects.SlideAnimationBridge";
    private static bool _resolved;
    private static Func<PlayerControllerB, bool> _isActive;

    internal static bool IsActive(PlayerControllerB player)
    {
        if (player == null) return false;
        Resolve();
        if (_isActive == null) return false;
        try { return _isActive(player); }
        catch { return false; }
    }

    private static void Resolve()
    {
        if (_resolved) return;
        // The flag is set before the search, so a failed lookup is not retried, and assemblies
        // loaded afterwards are never searched.
        _resolved = true;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type t = asm.GetType(TypeName, throwOnError: false);
                if (t == null) continue;

                var m = t.GetMethod("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                    new[] { typeof(PlayerControllerB) }, null);
                if (m != null && m.ReturnType == typeof(bool))
                    _isActive = (Func<PlayerControllerB, bool>)Delegate.CreateDelegate(typeof(Func<PlayerControllerB, bool>), m);
            }
            catch { continue; }
            // Stops at the first assembly that defines the type, even when it has no matching
            // method. An assembly whose lookup threw is skipped by the continue.
            break;
        }
    }
}
