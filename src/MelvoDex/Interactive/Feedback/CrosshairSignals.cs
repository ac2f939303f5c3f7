/*
 * Holds the time of the latest local shot and whether a continuous stream is firing, as static
 * state that fire code writes and the reticle overlay reads each frame for its pulse and stream
 * gap.
 */
using UnityEngine;

namespace MelvoDex.Interactive.Feedback
{
    /// <summary>
    /// Lightweight local-session memory that presentation-only systems can share
    /// without referencing the complete world-feedback pipeline.
    /// </summary>
    internal static class CrosshairSignals
    {
        /// <summary>
        /// -999 keeps the elapsed time since the last shot huge, so no fire pulse shows until a
        /// shot is recorded.
        /// </summary>
        private const float NoShotTime = -999f;

        private static float _latestCommittedLocalShotTime = NoShotTime;
        private static bool _continuousStreamActive;

        internal static float LatestCommittedLocalShotTime
        {
            get { return _latestCommittedLocalShotTime; }
        }

        internal static bool ContinuousStreamActive
        {
            get { return _continuousStreamActive; }
        }

        internal static void RecordCommittedLocalShot()
        {
            _latestCommittedLocalShotTime = Time.unscaledTime;
        }

        internal static void SetContinuousStream(bool active)
        {
            _continuousStreamActive = active;
            if (active)
            {
                // Each call with true also counts as a shot, restarting the reticle's fire pulse.
                RecordCommittedLocalShot();
            }
        }

        internal static void Reset()
        {
            _latestCommittedLocalShotTime = NoShotTime;
            _continuousStreamActive = false;
        }
    }
}
