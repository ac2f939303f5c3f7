using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex;

namespace BetterArmory.Effects;

/// <summary>
/// Reflection bridge to the burning status of MelvoDex. When it cannot be resolved, calls are
/// no-ops and fire deals only its direct damage. Resolved once per AppDomain.
/// </summary>
internal static class EnemyStatusEffects
{
    private const string TypeName = "MelvoDex.Effects.EnemyStatusEffects";
    /// <summary>
    /// Set before the lookup, so a failed lookup is never retried, even if the mod loads later.
    /// </summary>
    private static bool _resolved;
    private static MethodInfo _applyBurning;

    internal static void ApplyBurning(EnemyAI enemy, PlayerControllerB sourcePlayer, float duration, int damagePerTick, float tickInterval)
    {
        if (enemy == null) return;
        Resolve();
        if (_applyBurning == null)
        {
            // Reported once per session; direct damage still applies without the burning status.
            if (LogGate.Once("BetterArmory.EnemyStatusEffects.unresolved", LogScope.Session))
            {
                // A missing method with MelvoDex installed is a warning; MelvoDex being absent is
                // only informational.
                if (UpgradesBridge.IsUpgradesPresent)
                    Plugin.Log?.LogWarning("[BetterArmory] Burning status is unavailable: MelvoDex' "
                        + "EnemyStatusEffects.ApplyBurning could not be resolved. Flamethrower and ground fire will deal "
                        + "their direct damage without setting enemies alight.");
                else
                    Plugin.Log?.LogInfo("[BetterArmory.EnemyStatusEffects] MelvoDex is not installed; "
                        + "flamethrower and ground fire deal their direct damage without setting enemies alight.");
            }
            return;
        }

        try
        {
            // Reflection wraps the callee's exception, so the log reports its base exception.
            _applyBurning.Invoke(null, new object[] { enemy, sourcePlayer, duration, damagePerTick, tickInterval });
        }
        catch (Exception e)
        {
            // Gated per round so a throwing bridge is not reported on every damage tick.
            if (LogGate.Once("BetterArmory.EnemyStatusEffects.call", LogScope.Round))
            {
                Plugin.Log?.LogWarning("[BetterArmory] ApplyBurning bridge threw: " + e.GetBaseException().Message);
                Plugin.Log?.LogDebug(e.ToString());
            }
        }
    }

    private static void Resolve()
    {
        if (_resolved) return;
        _resolved = true;

        Type t = null;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // An assembly whose lookup throws is skipped; the first assembly holding the type
            // wins.
            try { t = asm.GetType(TypeName, throwOnError: false); }
            catch { continue; }
            if (t != null) break;
        }
        if (t == null) return;

        // All five parameter types must match exactly; any mismatch leaves burning unavailable for
        // the rest of the process.
        _applyBurning = t.GetMethod("ApplyBurning", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
            new[] { typeof(EnemyAI), typeof(PlayerControllerB), typeof(float), typeof(int), typeof(float) }, null);
    }
}
