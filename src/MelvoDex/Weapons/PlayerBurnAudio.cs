/*
 * Plays a looping burn sound on the local player while repeated Refresh calls keep extending a
 * short lease. When the lease lapses, it swaps to a one-shot extinguish hiss and destroys itself
 * afterwards. One static driver, on a child object of the player, is shared by every call.
 * LateUpdate handles the timed phases and destroys the driver once its player stops being the live
 * local player. Teardown goes through StopAndDestroy, which only runs once, while OnDestroy clears
 * the static reference.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Local-player burn audio: a looping burn sound while exposure pulses keep
    // the lease alive, then a one-shot extinguish hiss before cleanup.
    internal sealed class PlayerBurnAudio : MonoBehaviour
    {
        /// <summary>
        /// ExposureSeconds is how long one Refresh keeps the loop alive. CleanupSlackSeconds is
        /// extra time added after the hiss clip's length.
        /// </summary>
        private const float ExposureSeconds = 0.75f,
                            CleanupSlackSeconds = 0.25f;

        /// <summary>
        /// The single shared driver; StopAll and Release clear it.
        /// </summary>
        private static PlayerBurnAudio _active;
        private PlayerControllerB _local;
        private AudioSource _audio;
        private float _leaseEndTime;
        private float _hissEndTime;
        /// <summary>
        /// _loopStarted stops the loop from replaying, _ending marks the hiss phase, and _stopping
        /// makes teardown run once.
        /// </summary>
        private bool _loopStarted, _ending, _stopping;

        internal static void Refresh(PlayerControllerB local)
        {
            // A non-live caller only tears down a driver whose own player is
            // no longer live.
            if (!IsLiveLocal(local))
            {
                if (_active != null && !IsLiveLocal(_active._local)) StopAll();
                return;
            }
            // A driver tied to another player, or one that has been disabled, is replaced rather
            // than reused.
            if (_active != null && (_active._local != local ||
                                    !_active.isActiveAndEnabled))
                StopAll();

            if (_active == null)
            {
                GameObject host = new GameObject("Y4NGZ_PlayerBurnAudio");
                // Passing false keeps local coordinates, and spatialBlend 0 below makes the sound
                // non-positional.
                host.transform.SetParent(local.transform, false);
                PlayerBurnAudio driver = host.AddComponent<PlayerBurnAudio>();
                driver._local = local;
                driver._audio = host.AddComponent<AudioSource>();
                driver._audio.playOnAwake = false;
                driver._audio.spatialBlend = 0f;
                WeaponSoundRegistry.ApplyFoleyBusGroup(driver._audio);
                _active = driver;
            }

            // Each pulse pushes the deadline, so a Refresh at 10.0 keeps the loop until 10.75.
            _active._leaseEndTime = Time.time + ExposureSeconds;
            if (_active._ending)
            {
                // Re-entry stops the extinguish hiss and restarts the loop.
                _active.StopAudio();
                _active._ending = false;
            }
            _active.TryStartLoop();
        }

        internal static void StopAll()
        {
            // The static is cleared first, so a Refresh in the same frame builds a new driver
            // while Destroy is still deferred.
            PlayerBurnAudio driver = _active;
            _active = null;
            if (driver != null) driver.StopAndDestroy();
        }

        private static bool IsLiveLocal(PlayerControllerB player)
        {
            if (player == null || !player.isActiveAndEnabled ||
                !player.isPlayerControlled || player.isPlayerDead) return false;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            NetworkManager network = NetworkManager.Singleton;
            return gnm != null && gnm.localPlayerController == player &&
                   network != null && network.IsListening &&
                   !network.ShutdownInProgress;
        }

        private void TryStartLoop()
        {
            if (_loopStarted || _audio == null) return;
            AudioClip clip = FireAudioAssets.Get("burn_player_loop");
            if (clip == null) return;
            _audio.clip = clip;
            _audio.loop = true;
            _audio.Play();
            _loopStarted = true;
        }

        private void LateUpdate()
        {
            if (_stopping) return;
            // A replaced driver, or one whose player is no longer live, removes itself.
            if (_active != this || !IsLiveLocal(_local))
            {
                StopAndDestroy();
                return;
            }
            if (_ending)
            {
                // The hiss uses unscaled time, so its cleanup does not depend on timeScale.
                if (Time.unscaledTime >= _hissEndTime) StopAndDestroy();
                return;
            }
            if (Time.time >= _leaseEndTime)
            {
                _ending = true;
                StopAudio();
                AudioClip clip = FireAudioAssets.Get("extinguish_hiss");
                if (_audio == null || clip == null) { StopAndDestroy(); return; }
                _audio.clip = clip;
                _audio.loop = false;
                _audio.Play();
                // For a 1.2 s clip starting at unscaled 20.0, cleanup happens at 21.45.
                _hissEndTime = Time.unscaledTime + clip.length + CleanupSlackSeconds;
                return;
            }
            TryStartLoop();   // retry while the loop clip is not yet available
        }

        private void StopAudio()
        {
            // Clearing the flag lets TryStartLoop play the loop again after Refresh re-enters
            // during the hiss.
            _loopStarted = false;
            _hissEndTime = 0f;
            if (_audio == null) return;
            _audio.Stop();
            _audio.clip = null;
        }

        private void Release()
        {
            // The check keeps a replaced driver from nulling out its successor.
            if (_active == this) _active = null;
            _local = null;
            StopAudio();
        }

        private void StopAndDestroy()
        {
            // The guard is needed because Destroy triggers OnDisable, which calls back into this
            // method.
            if (_stopping) return;
            _stopping = true;
            Release();
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDisable() { StopAndDestroy(); }
        private void OnDestroy() { Release(); }
    }
}
