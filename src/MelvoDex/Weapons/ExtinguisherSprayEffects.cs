using System;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // All cosmetic spray state for one extinguisher holder - the VFX cloud, the
    // throttle that drives it up and down, and the looping spray sound.
    internal sealed class ExtinguisherSprayEffects
    {
        private const string HissCue = "extinguish_hiss";
        private const float BaseAudioVolume = 1f;
        private const float MinSizeScale = 0.6f;
        // Upper bound for the tail that lets already-emitted particles finish.
        private const float TailCapSeconds = 2f;

        private readonly MonoBehaviour _host;
        private readonly float _rangeMetres;
        private readonly float _endRadiusMetres;
        private readonly float _sprayDensity;

        private FlamethrowerStreamEnvelope _envelope;

        private GameObject _cloud;
        private float _tailSeconds;
        private bool _emitting;
        private bool _disposed;
        private AudioSource _audio;

        // Cached per-particle-system so intensity is one write each, not a
        // GetComponentsInChildren walk every frame. Size scales off the ORIGINAL
        // authored range (captured at build), so re-scaling never compounds.
        private CloudParticle[] _particles = Array.Empty<CloudParticle>();
        // NaN until the first apply so the first frame always writes.
        private float _appliedEmissionScale = float.NaN;
        private float _appliedSizeScale = float.NaN;
        private float _appliedVolume = float.NaN;

        internal ExtinguisherSprayEffects(MonoBehaviour host, float rangeMetres,
            float endRadiusMetres, float sprayDensity)
        {
            _host = host;
            _rangeMetres = rangeMetres;
            _endRadiusMetres = endRadiusMetres;
            // Density is clamped once here, so every cloud rebuild uses the same valid value.
            _sprayDensity = ExtinguisherRules.ClampSprayDensity(sprayDensity);
        }

        internal bool IsActive { get { return _envelope.Active; } }

        internal void SetSpraying(bool spraying)
        {
            if (_disposed) return;
            if (spraying) StartSpray();
            else ReleaseSpray();
        }

        // === HELD-POINT REPARENTING + POSE REFRESH ===

        // While spraying, the cloud is parented to the nozzle anchor and placed
        // at the muzzle, aimed along the spray direction.
        internal void UpdatePose(Transform nozzleAnchor, Vector3 nozzleWorld, Vector3 direction)
        {
            if (_disposed || !_envelope.Firing || _cloud == null) return;
            var cloudTransform = _cloud.transform;
            // The world pose is kept while reparenting, and then overwritten below anyway.
            if (nozzleAnchor != null && cloudTransform.parent != nozzleAnchor)
                cloudTransform.SetParent(nozzleAnchor, worldPositionStays: true);
            // A near-zero direction cannot form a look rotation, so only the position moves and
            // the rotation is left as it was.
            if (direction.sqrMagnitude < 1e-4f)
            {
                cloudTransform.position = nozzleWorld;
                return;
            }
            // With no anchor, world up stops the cloud rolling around the spray axis.
            var up = nozzleAnchor != null ? nozzleAnchor.up : Vector3.up;
            cloudTransform.SetPositionAndRotation(nozzleWorld,
                Quaternion.LookRotation(direction.normalized, up));
        }

        // === ENVELOPE ===

        internal void Tick(float deltaTime)
        {
            if (_disposed) return;
            if (_envelope.Firing) EnsureAudio();
            // Idle holders skip all work: not firing, not emitting, and no visible cloud.
            if (!_envelope.Active && !_emitting && (_cloud == null || !_cloud.activeSelf)) return;

            // This runs before any particle access so a scene-destroyed cloud is not touched.
            ForgetDestroyedCloud();
            _envelope.Tick(deltaTime, FlamethrowerStreamEnvelope.DefaultAttackSeconds);

            ApplyIntensity();

            if (_emitting && !_envelope.ShouldEmit)
            {
                // Stop emitting but let already-emitted particles live out
                // their lifetime.
                for (var i = 0; i < _particles.Length; i++)
                    if (_particles[i].System != null)
                        _particles[i].System.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                _emitting = false;
            }

            // The cloud is hidden only once the envelope is fully inactive, after the tail.
            if (!_envelope.Active && _cloud != null && _cloud.activeSelf)
                _cloud.SetActive(false);
        }

        // Drops both the cloud and the sound at once; nothing is torn down,
        // so a later SetSpraying can still resume.
        internal void StopImmediate()
        {
            if (_disposed) return;
            _envelope.Stop();
            _emitting = false;
            if (_cloud != null)
            {
                var systems = _cloud.GetComponentsInChildren<ParticleSystem>(true);
                for (var i = 0; i < systems.Length; i++)
                    systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _cloud.SetActive(false);
            }
            StopAudio();
        }

        internal void Dispose()
        {
            // Safe to call more than once; later calls do nothing.
            if (_disposed) return;
            _disposed = true;
            _envelope.Stop();
            _emitting = false;
            // Destroy is deferred to the end of the frame, so the fields are cleared now to stop
            // further use.
            if (_cloud != null) UnityEngine.Object.Destroy(_cloud);
            _cloud = null;
            _particles = Array.Empty<CloudParticle>();
            if (_audio != null)
            {
                _audio.Stop();
                UnityEngine.Object.Destroy(_audio);
            }
            _audio = null;
        }

        // === CLIP REQUEST ===

        private void StartSpray()
        {
            // A spray re-asserted while already firing does not restart the envelope.
            if (!_envelope.Firing) _envelope.Start();

            ForgetDestroyedCloud();
            if (_cloud == null) BuildCloud();
            // The emitting flag keeps a held trigger from calling Play on the systems every frame.
            if (_cloud != null && !_emitting)
            {
                // Reactivate an inactive cloud before its systems play again.
                if (!_cloud.activeSelf)
                {
                    _cloud.SetActive(false);
                    _cloud.SetActive(true);
                }
                ApplyIntensity();
                for (var i = 0; i < _particles.Length; i++)
                    if (_particles[i].System != null) _particles[i].System.Play(false);
                _emitting = true;
            }

            EnsureAudio();
        }

        // === CLIP RELEASE ===

        private void ReleaseSpray()
        {
            // The cloud is only detached if the envelope accepted the release. Once detached, it
            // stays in the world and no longer follows the held nozzle.
            if (!_envelope.Release(FlamethrowerStreamEnvelope.DefaultReleaseSeconds, _tailSeconds)) return;
            if (_cloud != null) _cloud.transform.SetParent(null, true);
        }

        private void BuildCloud()
        {
            var anchor = _host != null ? _host.transform : null;
            _cloud = ExtinguisherContentAssets.CreateCloudObject(anchor, _rangeMetres,
                _endRadiusMetres, _sprayDensity);
            // A NEW cloud caches NEW authored sizes, so the "already written"
            // guard from the cloud this rebuild replaces is stale; NaN forces
            // the first apply to write the fresh cloud concrete values.
            _appliedEmissionScale = float.NaN;
            _appliedSizeScale = float.NaN;

            // The tail is the longest maximum start lifetime across all systems, capped. For
            // example, lifetimes of 0.8 s and 3.5 s give a tail of 2 s.
            _tailSeconds = 0f;
            if (_cloud == null)
            {
                _particles = Array.Empty<CloudParticle>();
                return;
            }

            // Inactive children are included so that every system is scaled, not just the ones
            // currently shown.
            var systems = _cloud.GetComponentsInChildren<ParticleSystem>(true);
            _particles = new CloudParticle[systems.Length];
            for (var i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                var size = main.startSize;
                _particles[i] = new CloudParticle
                {
                    System = systems[i],
                    BaseRate = systems[i].emission.rateOverTimeMultiplier,
                    BaseSizeMin = size.constantMin,
                    BaseSizeMax = size.constantMax,
                };
                _tailSeconds = Mathf.Max(_tailSeconds, main.startLifetime.constantMax);
            }
            _tailSeconds = Mathf.Min(_tailSeconds, TailCapSeconds);
        }

        // A cloud the scene destroyed must not leave stale particle state behind.
        private void ForgetDestroyedCloud()
        {
            // A destroyed Unity object compares equal to null. Only a cloud that had cached
            // particles is treated as lost.
            if (_cloud != null || _particles.Length == 0) return;
            _cloud = null;
            _particles = Array.Empty<CloudParticle>();
            _emitting = false;
        }

        // === INTENSITY APPLY ===

        // Writes emission/size/volume for the CURRENT throttle, gated on a
        // CHANGE: the particle writes copy their modules, so re-writing an
        // unchanged value every frame is wasted work.
        private void ApplyIntensity()
        {
            var intensity = _envelope.Intensity;
            var emission = _envelope.Emission;
            // Size shrinks with throttle: intensity 0 gives 0.6, 0.5 gives 0.8, and 1 gives full
            // size.
            var sizeScale = Mathf.Lerp(MinSizeScale, 1f, intensity);

            // While the cloud is inactive the guard is left unchanged, so the values are written
            // once it is visible again.
            if (_cloud != null && _cloud.activeSelf)
            {
                if (emission != _appliedEmissionScale || sizeScale != _appliedSizeScale)
                {
                    _appliedEmissionScale = emission;
                    _appliedSizeScale = sizeScale;
                    for (var i = 0; i < _particles.Length; i++)
                    {
                        var system = _particles[i].System;
                        if (system == null) continue;
                        var emissionModule = system.emission;
                        // Rates are scaled from the build-time base, so a base of 40 at emission
                        // 0.5 gives 20 and never compounds.
                        emissionModule.rateOverTimeMultiplier = _particles[i].BaseRate * emission;
                        var main = system.main;
                        main.startSize = new ParticleSystem.MinMaxCurve(
                            _particles[i].BaseSizeMin * sizeScale,
                            _particles[i].BaseSizeMax * sizeScale);
                    }
                }
            }

            if (_audio != null)
            {
                var volume = BaseAudioVolume * intensity;
                if (volume != _appliedVolume)
                {
                    _appliedVolume = volume;
                    _audio.volume = volume;
                }
                // The sound stops at zero intensity; EnsureAudio only restarts it while firing.
                if (intensity <= 0f && _audio.isPlaying) _audio.Stop();
            }
        }

        // === AUDIO ATTACH ===

        // The hiss loops for the whole spray.
        private void EnsureAudio()
        {
            var clip = _audio != null ? _audio.clip : null;
            if (clip == null)
            {
                clip = FireAudioAssets.Get(HissCue);
                // Without a clip or a host there is nothing to attach, and this call is retried on
                // the next firing tick.
                if (clip == null || _host == null) return;
            }
            if (_audio == null)
            {
                // The source lives on the host object, and Dispose destroys it.
                _audio = _host.gameObject.AddComponent<AudioSource>();
                _audio.loop = true;
                _audio.playOnAwake = false;
                // The sound is fully 3D and fades linearly from 1 m to silence at 25 m.
                _audio.spatialBlend = 1f;
                _audio.minDistance = 1f;
                _audio.maxDistance = 25f;
                _audio.rolloffMode = AudioRolloffMode.Linear;
                WeaponSoundRegistry.ApplyFoleyBusGroup(_audio);
                // Starting from the current intensity keeps a new source from playing at the
                // default full volume for its first frame.
                _audio.volume = BaseAudioVolume * _envelope.Intensity;
                _appliedVolume = _audio.volume;
            }
            if (_audio.clip == null) _audio.clip = clip;
            if (!_audio.isPlaying && _envelope.Firing) _audio.Play();
        }

        private void StopAudio()
        {
            if (_audio == null) return;
            _audio.volume = 0f;
            // A revived source must re-write its volume, not trust a guard
            // that last wrote zero.
            _appliedVolume = 0f;
            if (_audio.isPlaying) _audio.Stop();
        }

        private struct CloudParticle
        {
            internal ParticleSystem System;
            internal float BaseRate;
            internal float BaseSizeMin;
            internal float BaseSizeMax;
        }
    }
}
