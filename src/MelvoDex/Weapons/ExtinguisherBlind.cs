using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Host-authoritative extinguisher blindness. The host owns the victim/expiry table;
    // the victim's client runs the visual until the server-stamped expiry.
    internal static class ExtinguisherBlind
    {
        /// <summary>
        /// Host only. Non-server, non-listening or null-victim calls return without marking, and
        /// the holder never blinds themself.
        /// </summary>
        internal static void HostMark(PlayerControllerB victim, PlayerControllerB holder)
        {
            if (victim == null) return;

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || !network.IsListening) return;

            ExtinguisherTuning tuning = WeaponCatalog.Extinguisher.Extinguisher;
            // With no tuning loaded, blindness stays enabled and NaN is handed to
            // ClampBlindSeconds, which picks the duration.
            bool enabled = tuning == null || tuning.BlindEnabled;
            bool victimIsHolder = holder != null && victim == holder;
            if (ExtinguisherRules.EvaluateBlindTarget(enabled, victimIsHolder,
                victim.isPlayerControlled, victim.isPlayerDead) != BlindTargetVerdict.Accept) return;

            float seconds = ExtinguisherRules.ClampBlindSeconds(tuning != null ? tuning.BlindSeconds : float.NaN);
            ulong victimId = victim.actualClientId;

            // The runner must exist before a row enters the table, or nothing would prune it.
            EnsureRunner();
            // The expiry is stamped in host server time, so both the host table and the victim's
            // client compare it against ServerTime. When Mark returns false, nothing is applied or
            // sent.
            if (!HostTable.Mark(victimId, network.ServerTime.TimeAsFloat, seconds, out float expiry)) return;

            // Apply locally when the host is the victim; otherwise tell the victim's client.
            if (victimId == network.LocalClientId) VictimApply(expiry);
            else ExtinguisherBlindNet.Send(victimId, expiry);
        }

        // Runs on the victim's client: start the effect only if this client is a living,
        // controlled player — a dead or controllerless player simply ignores it.
        internal static void VictimApply(float expiryServerTime)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;

            PlayerControllerB local = LocalPlayer();
            if (!CanBeBlinded(local)) return;

            BlindApplyResult result = Victim.Apply(expiryServerTime, network.ServerTime.TimeAsFloat);
            // Only Started or Refreshed brings up the veil; any other result leaves the current
            // effect as it is.
            if (result != BlindApplyResult.Started && result != BlindApplyResult.Refreshed) return;

            EnsureRunner();
            ShowVeil(local);
        }

        internal static void ResetAll()
        {
            HostTable.Clear();
            Victim.Stop();
            DestroyVeil();
        }

        private static void EnsureRunner()
        {
            if (_runner != null) return;

            GameObject go = new GameObject("BetterArmoryExtinguisherBlindRunner");
            // The runner survives scene loads, and HideAndDontSave keeps it out of the hierarchy
            // and scene saving.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _runner = go.AddComponent<ExtinguisherBlindRunner>();
        }

        private static void Tick()
        {
            // Idle frames return here, so the runner costs nothing when no blind is active.
            if (HostTable.Count == 0 && !Victim.Engaged && !_veilVisible) return;

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                // Every local drop — session end, disconnect, host loss — clears the
                // table and every effect immediately.
                HostTable.Clear();
                // The veil is cleared only when a blind was still engaged. A veil already fading
                // after release is left for HideReleasedVeil.
                if (Victim.Stop()) ClearVeil();
                HideReleasedVeil();
                return;
            }

            float now = network.ServerTime.TimeAsFloat;
            // Only the host keeps the blind table; an instance that no longer serves drops it.
            if (HostTable.Count > 0)
            {
                if (network.IsServer) HostTable.Prune(now);
                else HostTable.Clear();
            }
            if (Victim.Engaged) VictimStep(now);
            HideReleasedVeil();
        }

        private static void VictimStep(float now)
        {
            // True means the expiry has passed. The veil fades out with a tail instead of
            // vanishing.
            if (Victim.Tick(now))
            {
                ReleaseVeil();
                return;
            }

            PlayerControllerB local = LocalPlayer();
            if (!CanBeBlinded(local))
            {
                // Dead or no controller: the blind is moot, so clean it up
                // outright instead of fading a veil no one should be seeing.
                Victim.Stop();
                ClearVeil();
                return;
            }

            // This runs every frame while blinded. It re-seats the veil after a camera change and
            // does nothing else once the veil is emitting.
            ShowVeil(local);

            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                // Keep the HUD condensation and status warning up while blinded.
                hud.increaseHelmetCondensation = true;
                hud.DisplayStatusEffect("VISIBILITY LOW!\n\nExtinguisher spray");
            }
        }

        private static PlayerControllerB LocalPlayer()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null ? round.localPlayerController : null;
        }

        private static bool CanBeBlinded(PlayerControllerB local)
        {
            return local != null && local.isPlayerControlled && !local.isPlayerDead;
        }

        // The overlay is parented to the current local gameplay camera, so a camera change
        // re-attaches it instead of leaving it on a stale one.
        private static void ShowVeil(PlayerControllerB local)
        {
            Camera camera = local.gameplayCamera;
            if (camera == null) return;
            Transform cam = camera.transform;

            if (_veil == null)
            {
                // A destroyed Unity object compares equal to null. This drops the stale particle
                // array and flags before any rebuild.
                ForgetVeil();
                // Debounce rebuilds so a broken/missing asset cannot retry spawning objects
                // every frame while a sustained spray is active.
                if (Time.unscaledTime < _nextVeilBuildAt) return;
                BuildVeil(cam);
                if (_veil == null) return;
            }
            else if (_veil.transform.parent != cam)
            {
                // Camera changed: re-seat at the camera origin.
                Transform t = _veil.transform;
                t.SetParent(cam, false);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
            }

            // Play runs once per emission run, so repeated frames never restart the particles.
            if (_veilEmitting) return;
            if (!_veil.activeSelf) _veil.SetActive(true);
            for (int i = 0; i < _veilSystems.Length; i++)
            {
                if (_veilSystems[i] != null) _veilSystems[i].Play(false);
            }
            _veilEmitting = true;
            _veilVisible = true;
        }

        // Builds the veil under the camera with the configured spray density and caches its
        // particle systems and the longest particle lifetime for the release tail.
        private static void BuildVeil(Transform parent)
        {
            ExtinguisherTuning tuning = WeaponCatalog.Extinguisher.Extinguisher;
            float density = ExtinguisherRules.ClampSprayDensity(tuning != null ? tuning.SprayDensity : float.NaN);
            _veil = ExtinguisherContentAssets.CreateVeilObject(parent, density);
            if (_veil == null)
            {
                // A failed build blocks rebuilds for 2 s of unscaled time.
                _nextVeilBuildAt = Time.unscaledTime + VeilRetrySeconds;
                return;
            }

            _veilSystems = _veil.GetComponentsInChildren<ParticleSystem>(true);
            _veilTailSeconds = 0f;
            for (int i = 0; i < _veilSystems.Length; i++)
            {
                // Example: lifetimes of 1.5 s and 4 s give a 4 s tail, which the 3 s cap cuts to 3
                // s.
                _veilTailSeconds = Mathf.Max(_veilTailSeconds, _veilSystems[i].main.startLifetime.constantMax);
            }
            _veilTailSeconds = Mathf.Min(_veilTailSeconds, VeilTailCapSeconds);
        }

        // Host expiry released this client: stop the emission and let the already-emitted
        // particles age out on their own lifetimes for a short local tail, then hide.
        private static void ReleaseVeil()
        {
            if (!_veilEmitting) return;
            for (int i = 0; i < _veilSystems.Length; i++)
            {
                if (_veilSystems[i] != null) _veilSystems[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            _veilEmitting = false;
            // With a 3 s tail the veil hides 3.1 s after release, measured in scaled Time.time.
            _veilHideAt = Time.time + _veilTailSeconds + VeilHideMarginSeconds;
        }

        // Stops and clears the veil immediately, without a tail.
        private static void ClearVeil()
        {
            _veilEmitting = false;
            _veilVisible = false;
            if (_veil == null) return;
            for (int i = 0; i < _veilSystems.Length; i++)
            {
                if (_veilSystems[i] != null) _veilSystems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            // The veil is deactivated, not destroyed, so the next blind reuses it without a
            // rebuild.
            _veil.SetActive(false);
        }

        private static void HideReleasedVeil()
        {
            if (!_veilVisible || _veilEmitting || Time.time < _veilHideAt) return;
            _veilVisible = false;
            if (_veil != null && _veil.activeSelf) _veil.SetActive(false);
        }

        private static void DestroyVeil()
        {
            // Destroy is deferred to the end of the frame. The reference and cached state are
            // dropped now.
            if (_veil != null) UnityEngine.Object.Destroy(_veil);
            ForgetVeil();
        }

        private static void ForgetVeil()
        {
            _veil = null;
            _veilSystems = Array.Empty<ParticleSystem>();
            _veilEmitting = false;
            _veilVisible = false;
        }

        private static void LogError(Exception e)
        {
            // Warnings are rate-limited to at most one every 2 s, however often Tick throws.
            if (Time.unscaledTime < _nextErrorLogAt) return;
            _nextErrorLogAt = Time.unscaledTime + ErrorLogIntervalSeconds;
            BetterArmory.Plugin.Log?.LogWarning(LogPrefix + "blind tick failed: " + e.Message);
        }

        private static readonly HostBlindTable HostTable = new HostBlindTable();
        private static readonly VictimBlindState Victim = new VictimBlindState();

        private static ExtinguisherBlindRunner _runner;

        // The per-client veil and its particle systems.
        private static GameObject _veil;
        private static ParticleSystem[] _veilSystems = Array.Empty<ParticleSystem>();
        private static float _veilTailSeconds;
        private static bool _veilEmitting;
        private static bool _veilVisible;
        private static float _veilHideAt;

        // Debounce a missing or invalid asset so steady spray does not retry every frame.
        private static float _nextVeilBuildAt;
        private static float _nextErrorLogAt;

        private const string LogPrefix = "[Extinguisher] ";
        private const float ErrorLogIntervalSeconds = 2f;
        private const float VeilRetrySeconds = 2f;
        private const float VeilHideMarginSeconds = 0.1f;
        private const float VeilTailCapSeconds = 3f;

        private sealed class ExtinguisherBlindRunner : MonoBehaviour
        {
            private void Update()
            {
                // A throwing Tick stops the local blind and destroys the veil. The next ShowVeil
                // rebuilds it.
                try { Tick(); }
                catch (Exception e)
                {
                    LogError(e);
                    Victim.Stop();
                    DestroyVeil();
                }
            }
        }
    }
}
