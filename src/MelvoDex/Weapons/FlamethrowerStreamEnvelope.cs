/*
 * Models a flamethrower stream's strength. Start begins firing, Tick ramps Intensity toward 1
 * while firing and fades it after Release, and Stop or the end of the fade resets all state to
 * default. During release, Emission fades over a shorter window than Intensity, so emitted flame
 * can finish its lifetime before Intensity reaches zero.
 */
using System;

namespace MelvoDex.Weapons;

internal struct FlamethrowerStreamEnvelope
{
    internal const float DefaultAttackSeconds = 0.25f;
    internal const float DefaultReleaseSeconds = 1f;
    internal const float DefaultLightLumens = 900f;
    internal const float DefaultFlameSeconds = 0.4f;

    bool _releasing;
    float _elapsed;
    float _releaseSeconds;
    float _emissionSeconds;
    float _releaseIntensity;

    internal bool Firing { readonly get; private set; }
    internal bool Active => Firing || _releasing;
    internal bool ShouldEmit => Firing || (_releasing && _elapsed < _emissionSeconds);
    internal float Intensity { readonly get; private set; }
    internal float Emission { readonly get; private set; }

    internal void Start()
    {
        Firing = true;
        _releasing = false;
        // Intensity is not reset here, so restarting mid-release ramps up from the current value
        // rather than from zero.
        Emission = Intensity;
    }

    internal bool Release(float seconds, float particleLifetime)
    {
        if (!Firing)
        {
            return false;
        }

        Firing = false;
        _releaseIntensity = Intensity;
        _elapsed = 0f;
        float flameSeconds = Bounded(particleLifetime, DefaultFlameSeconds, 0f, 2f);
        // Example: seconds 1 and particleLifetime 0.4 give a 1 s fade with emission ending at 0.6
        // s; a particle lifetime longer than the release time stretches the fade to match it and
        // leaves no emission window.
        _releaseSeconds = Math.Max(flameSeconds, Bounded(seconds, DefaultReleaseSeconds, 0.05f, 5f));
        _emissionSeconds = Math.Max(0f, _releaseSeconds - flameSeconds);
        // With zero intensity there is nothing to fade, so the envelope becomes inactive at once.
        _releasing = _releaseIntensity > 0f;
        Emission = ShouldEmit ? _releaseIntensity : 0f;
        return true;
    }

    internal void Tick(float deltaSeconds, float attackSeconds)
    {
        float delta = Bounded(deltaSeconds, 0f, 0f, float.MaxValue);
        if (Firing)
        {
            Intensity = Math.Min(1f, Intensity + (delta / Bounded(attackSeconds, DefaultAttackSeconds, 0.01f, 5f)));
            Emission = Intensity;
            return;
        }

        if (_releasing)
        {
            _elapsed = Math.Min(_releaseSeconds, _elapsed + delta);
            Intensity = _releaseIntensity * EaseOut(_elapsed / _releaseSeconds);
            // ShouldEmit is false whenever _emissionSeconds is 0, so this division only runs with
            // a positive window.
            Emission = ShouldEmit ? _releaseIntensity * EaseOut(_elapsed / _emissionSeconds) : 0f;
            if (_elapsed >= _releaseSeconds)
            {
                Stop();
            }
        }
    }

    internal void Stop()
    {
        this = default;
    }

    static float EaseOut(float t)
    {
        // One minus smoothstep: t 0 gives 1, t 0.5 gives 0.5, t 1 gives 0.
        return 1f - (t * t * (3f - (2f * t)));
    }

    internal static float Bounded(float value, float fallback, float minimum, float maximum)
    {
        // NaN or infinity takes the fallback before clamping; Tick passes fallback 0, so a bad
        // delta adds nothing.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            value = fallback;
        }

        return Math.Max(minimum, Math.Min(maximum, value));
    }
}
