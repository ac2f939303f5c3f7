/*
 * Binds, on first use, a delegate to a public static LCInteractionAnimationAPI method named
 * TrySetInteractionPlaybackSpeed that takes a handle and a float and returns bool, and routes
 * speed changes through it. Both Available and TrySet run Resolve first. A missing or mismatched
 * method leaves the delegate null, so Available is false and TrySet returns false.
 */
using System;
using System.Reflection;
using BetterArmory;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Optional access to the interaction library's playback-speed setter. Looked up once by
    /// reflection, so builds of the library without it leave the feature off instead of failing.
    /// </summary>
    internal static class InteractionPlaybackSpeed
    {
        private const string MethodName = "TrySetInteractionPlaybackSpeed";

        /// <summary>
        /// Set before the lookup runs, so a failed lookup is never retried.
        /// </summary>
        private static bool _resolved;
        private static Func<InteractionAnimationHandle, float, bool> _setSpeed;

        internal static bool Available
        {
            get
            {
                Resolve();
                return _setSpeed != null;
            }
        }

        internal static bool TrySet(InteractionAnimationHandle handle, float speed)
        {
            Resolve();
            // An invalid handle returns false without calling into the library.
            if (_setSpeed == null || !handle.IsValid)
            {
                return false;
            }

            try
            {
                // An exception from the library becomes a warning and a false result.
                return _setSpeed(handle, speed);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[JalreDor] interaction playback speed failed safely: " + ex.Message);
                return false;
            }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            try
            {
                // Matches the exact parameter types, so overloads with any other signature are
                // ignored.
                MethodInfo method = typeof(LCInteractionAnimationAPI).GetMethod(
                    MethodName,
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(InteractionAnimationHandle), typeof(float) },
                    null);
                if (method == null || method.ReturnType != typeof(bool))
                {
                    return;
                }

                // With throwOnBindFailure false, a binding mismatch yields null instead of an
                // exception.
                _setSpeed = (Func<InteractionAnimationHandle, float, bool>)Delegate.CreateDelegate(
                    typeof(Func<InteractionAnimationHandle, float, bool>), method, false);
            }
            catch
            {
                _setSpeed = null;
            }
        }
    }
}
