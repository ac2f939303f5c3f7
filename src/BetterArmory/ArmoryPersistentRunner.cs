using System.Collections;
using UnityEngine;

namespace BetterArmory
{
    /// <summary>
    /// A hidden, DontDestroyOnLoad runner for the plugin's process-scoped polls and
    /// coroutines, so they survive scene changes.
    /// </summary>
    internal static class ArmoryPersistentRunner
    {
        private static ArmoryPersistentRunnerBehaviour _runner;

        private sealed class ArmoryPersistentRunnerBehaviour : MonoBehaviour
        {
            private const float VisibilitySampleInterval = 0.25f;

            private float _nextVisibilitySampleAt;
            /// <summary>
            /// This starts true, so nothing is pushed to the HUD until gameplay UI is first seen
            /// hidden.
            /// </summary>
            private bool _lastVisible = true;

            private void Update()
            {
                // These run every frame for the whole process, whether or not a StartOfRound
                // exists.
                MelvoDex.Weapons.Patches.GrenadeThrowPatches.TickLocalThrowJanitor();
                MelvoDex.Weapons.MolotovFirePools.TickServer();
                SampleGameplayUiVisibility();
            }

            /// <summary>
            /// Samples whether gameplay UI is visible a few times a second and passes
            /// only changes on to the HUD pieces.
            /// </summary>
            private void SampleGameplayUiVisibility()
            {
                if (Time.unscaledTime < _nextVisibilitySampleAt) return;
                // The next sample time is counted from now. For example, a sample at 10.3
                // schedules the next one for 10.55.
                _nextVisibilitySampleAt = Time.unscaledTime + VisibilitySampleInterval;

                bool visible = BetterArmory.Ui.ArmoryUiStyle.GameplayUiVisible;
                if (visible == _lastVisible) return;
                _lastVisible = visible;

                MelvoDex.HUD.AmmoCounterHud.SetPresentationVisible(visible);
                CombatReticleHostBridge.SetPresentationVisible(visible);
            }
        }

        internal static GameObject Host
        {
            get
            {
                Ensure();
                return _runner != null ? _runner.gameObject : null;
            }
        }

        /// <summary>Create the runner now rather than at the first coroutine.</summary>
        internal static void Ensure()
        {
            // A destroyed runner compares equal to null under Unity's == overload, so a new one is
            // created in its place.
            if (_runner != null) return;
            GameObject host = new GameObject("BetterArmoryPersistentRunner");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // DontDestroyOnLoad keeps the object across scene loads. HideAndDontSave keeps it out
            // of the hierarchy and out of saved scenes.
            host.hideFlags = HideFlags.HideAndDontSave;
            _runner = host.AddComponent<ArmoryPersistentRunnerBehaviour>();
        }

        internal static Coroutine Run(IEnumerator routine)
        {
            if (routine == null) return null;
            Ensure();
            // Coroutines run on the runner, so they stop when the runner is destroyed.
            return _runner != null ? _runner.StartCoroutine(routine) : null;
        }

        internal static void Stop(Coroutine routine)
        {
            if (routine == null || _runner == null) return;
            _runner.StopCoroutine(routine);
        }
    }
}
