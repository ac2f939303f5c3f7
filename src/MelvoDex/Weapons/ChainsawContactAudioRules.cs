/*
 * Decides which material a running chainsaw should be heard grinding against and drives one
 * looping voice plus one fading tail toward it. ChainsawContactSaw records the latest world and
 * creature ticks and, on each Update, passes them with the local probe result to ResolveTarget.
 * The chosen material goes into Step, which ramps the gains and reports Started, Switched and
 * Stopped events for the caller to act on. The hold window for ticks comes from
 * ChainsawAudioRules.LoadReleaseSeconds, so it is never shorter than 0.35 seconds.
 */
using UnityEngine;

namespace MelvoDex.Weapons;

// A held chain-saw touch reads as continuous. One voice loops for that material; a material
// change becomes a short crossfade rather than a hard cut or a restart.

internal struct ChainsawContactLoopState
{
	/// <summary>
	/// Voice is the material being faded in or held. Tail is the previous voice, fading out after a
	/// switch. Step clamps both gains to 0..1 before using them.
	/// </summary>
	public ChainsawContactMaterial Voice;
	public float VoiceGain;
	public ChainsawContactMaterial Tail;
	public float TailGain;

	/// <summary>
	/// Step compares this before and after a step, and raises Stopped once it turns false.
	/// </summary>
	internal bool IsSounding => Voice != ChainsawContactMaterial.None || Tail != ChainsawContactMaterial.None;
}

internal static class ChainsawContactAudioRules
{
	internal const float AttackSeconds = .05f;
	internal const float CrossfadeSeconds = .12f;
	internal const float ReleaseSeconds = .25f;

	private const float MaxStepSeconds = .1f;

	/// <summary>
	/// The physics family decides first for Metal and Wood. The optional audio family is consulted
	/// only after that, with Tinplate folded into Metal. Anything else, including a null audio
	/// family, ends as Concrete.
	/// </summary>
	internal static ChainsawContactMaterial WorldMaterial(
		WeaponWorldImpactFamily family,
		WeaponImpactSoundFamily? audioFamily)
	{
		switch (family)
		{
			case WeaponWorldImpactFamily.Metal:
				return ChainsawContactMaterial.Metal;
			case WeaponWorldImpactFamily.Wood:
				return ChainsawContactMaterial.Wood;
		}
		if (audioFamily is WeaponImpactSoundFamily af)
		{
			switch (af)
			{
				case WeaponImpactSoundFamily.Metal:
				case WeaponImpactSoundFamily.Tinplate:
					return ChainsawContactMaterial.Metal;
				case WeaponImpactSoundFamily.Wood:
					return ChainsawContactMaterial.Wood;
			}
		}
		return ChainsawContactMaterial.Concrete;
	}

	/// <summary>
	/// Ethereal maps to None, and ResolveTarget ignores a None creature material, so such a body
	/// never drives a voice. Any surface not listed sounds as Flesh.
	/// </summary>
	internal static ChainsawContactMaterial CreatureMaterial(ChainsawCreatureSurface surface) => surface switch
	{
		ChainsawCreatureSurface.Metal => ChainsawContactMaterial.Metal,
		ChainsawCreatureSurface.Ethereal => ChainsawContactMaterial.None,
		ChainsawCreatureSurface.Inert => ChainsawContactMaterial.Concrete,
		_ => ChainsawContactMaterial.Flesh
	};

	/// <summary>
	/// Both inputs are clamped to 0..1, and NaN fails the &gt; 0 test and becomes 0. Example: gain
	/// 1.4 and volume 0.5 give 1 × 0.5 = 0.5.
	/// </summary>
	internal static float OutputVolume(float gain, float volume)
	{
		var g = gain > 0f ? gain < 1f ? gain : 1f : 0f;
		var v = volume > 0f ? volume < 1f ? volume : 1f : 0f;
		return g * v;
	}

	// Host ticks are the authority when owner probing is suppressed. They may supply a contact the
	// local probe misses, but they never override a live local miss.
	internal static ChainsawContactMaterial ResolveTarget(
		bool running,
		bool ownerProbeLive,
		bool probeContact,
		ChainsawContactMaterial probeMaterial,
		float now,
		float lastWorldTickAt,
		ChainsawContactMaterial worldTickMaterial,
		float lastCreatureTickAt,
		ChainsawContactMaterial creatureMaterial,
		float holdSeconds)
	{
		// Returning None here makes Step release the voice over ReleaseSeconds.
		if (!running)
			return ChainsawContactMaterial.None;

		// A live creature hit wins over a concurrent world bump: the absorbing body is what the
		// player is striking.
		if (creatureMaterial != ChainsawContactMaterial.None && WithinHold(now, lastCreatureTickAt, holdSeconds))
			return creatureMaterial;

		// Update passes negative infinity when no tick was recorded. now minus that is +infinity,
		// which always exceeds the hold, so a missing tick never counts as held.
		var worldHeld = worldTickMaterial != ChainsawContactMaterial.None &&
			WithinHold(now, lastWorldTickAt, holdSeconds);

		// With a live owner probe, a probe miss returns None even while a world tick is still
		// held. On a probe hit, a held world tick's material overrides the probe's own.
		if (ownerProbeLive)
		{
			if (!probeContact) return ChainsawContactMaterial.None;
			return worldHeld ? worldTickMaterial : probeMaterial;
		}

		return worldHeld ? worldTickMaterial : ChainsawContactMaterial.None;
	}

	/// <summary>
	/// Example: now 10.2, tick at 10.0, hold 0.35 gives 0.2 ≤ 0.35, so the tick is held.
	/// </summary>
	private static bool WithinHold(float now, float tickAt, float holdSeconds) =>
		now - tickAt <= holdSeconds;

	internal static ChainsawContactLoopEvents Step(
		ref ChainsawContactLoopState s,
		ChainsawContactMaterial target,
		float dt)
	{
		// A zero, negative or NaN dt becomes 0, so that step only reassigns slots. dt above 0.1 is
		// capped, so a long hitch cannot finish a ramp in one step.
		if (!(dt > 0f)) dt = 0f;
		else if (dt > MaxStepSeconds) dt = MaxStepSeconds;

		s.VoiceGain = Clamp01(s.VoiceGain);
		s.TailGain = Clamp01(s.TailGain);

		var soundingBefore = s.IsSounding;
		var events = ChainsawContactLoopEvents.None;

		if (target != ChainsawContactMaterial.None)
		{
			// A fresh voice always starts at zero gain and raises Started, even while an older
			// tail is still audible.
			if (s.Voice == ChainsawContactMaterial.None)
			{
				// A release tail still decaying stays audible while the fresh voice opens.
				s.Voice = target;
				s.VoiceGain = 0f;
				events |= ChainsawContactLoopEvents.Started;
			}
			else if (s.Voice != target)
			{
				// Demote the old voice to a fading tail and promote the target to fade in: never
				// two full-gain voices at once.
				s.Tail = s.Voice;
				// Any tail already fading is replaced outright by the demoted voice.
				s.TailGain = s.VoiceGain;
				s.Voice = target;
				s.VoiceGain = 0f;
				events |= ChainsawContactLoopEvents.Switched;
			}
		}

		if (s.Voice != ChainsawContactMaterial.None)
		{
			if (target == ChainsawContactMaterial.None)
			{
				// Release runs from full gain to silence in 0.25 s. Example: gain 1 with dt 0.1
				// drops to 0.6. At zero the slot is cleared.
				s.VoiceGain = Clamp01(s.VoiceGain - (dt / ReleaseSeconds));
				if (s.VoiceGain <= 0f) s.Voice = ChainsawContactMaterial.None;
			}
			else
			{
				// While a tail exists the voice rises over the 0.12 s crossfade, otherwise over
				// the 0.05 s attack. Example: attack with dt 0.02 adds 0.4 per step.
				var rate = s.Tail != ChainsawContactMaterial.None ? CrossfadeSeconds : AttackSeconds;
				s.VoiceGain = Clamp01(s.VoiceGain + (dt / rate));
			}
		}

		if (s.Tail != ChainsawContactMaterial.None)
		{
			// The tail fades at the crossfade rate whether or not a target is present.
			s.TailGain = Clamp01(s.TailGain - (dt / CrossfadeSeconds));
			if (s.TailGain <= 0f) s.Tail = ChainsawContactMaterial.None;
		}

		if (soundingBefore && !s.IsSounding)
			events |= ChainsawContactLoopEvents.Stopped;

		return events;
	}

	/// <summary>
	/// NaN fails the &gt; 0 test and returns 0.
	/// </summary>
	private static float Clamp01(float v) => v > 0f ? v < 1f ? v : 1f : 0f;

	// One frame of tolerance: a single skipped render frame must not drop an otherwise
	// continuous touch.
	internal static bool IsProbeLive(int lastProbeFrame, int frame) => lastProbeFrame >= frame - 1;
}

/// <summary>
/// Holds the contact state for one saw. The Note methods record ticks, and Update turns them into
/// loop events each frame.
/// </summary>
internal struct ChainsawContactSaw
{
	public ChainsawContactLoopState Loop;

	private bool _hasWorldTick;
	private float _worldTickAt;
	private ChainsawContactMaterial _worldTickMaterial;

	private bool _hasCreatureTick;
	private float _creatureTickAt;
	private ChainsawContactMaterial _creatureMaterial;

	public void NoteWorldTick(float now, ChainsawContactMaterial material)
	{
		// A None tick is dropped, so the previous tick and its time stay in force.
		if (material == ChainsawContactMaterial.None) return;
		_hasWorldTick = true;
		_worldTickAt = now;
		_worldTickMaterial = material;
	}

	public void NoteCreatureTick(float now, ChainsawContactMaterial material)
	{
		if (material == ChainsawContactMaterial.None) return;
		_hasCreatureTick = true;
		_creatureTickAt = now;
		_creatureMaterial = material;
	}

	public static float HoldSeconds(float hostCutIntervalSeconds) =>
		ChainsawAudioRules.LoadReleaseSeconds(hostCutIntervalSeconds);

	/// <summary>
	/// True only when neither a world tick nor a creature tick falls within the hold window.
	/// </summary>
	public bool NeedsProbeMaterial(float now, float hostCutIntervalSeconds)
	{
		var hold = HoldSeconds(hostCutIntervalSeconds);
		var worldLive = _hasWorldTick && now - _worldTickAt <= hold;
		var creatureLive = _hasCreatureTick && now - _creatureTickAt <= hold;
		return !worldLive && !creatureLive;
	}

	public ChainsawContactLoopEvents Update(
		bool running,
		bool ownerProbeLive,
		bool probeContact,
		ChainsawContactMaterial probeMaterial,
		float now,
		float hostCutIntervalSeconds,
		float dt)
	{
		// Stopping clears both tick flags, so a tick from before the stop cannot restart contact
		// when the saw runs again. The stored materials stay, but Update then passes
		// negative-infinity times for them.
		if (!running)
		{
			_hasWorldTick = false;
			_hasCreatureTick = false;
		}

		var target = ChainsawContactAudioRules.ResolveTarget(
			running,
			ownerProbeLive,
			probeContact,
			probeMaterial,
			now,
			_hasWorldTick ? _worldTickAt : float.NegativeInfinity,
			_worldTickMaterial,
			_hasCreatureTick ? _creatureTickAt : float.NegativeInfinity,
			_creatureMaterial,
			HoldSeconds(hostCutIntervalSeconds));

		return ChainsawContactAudioRules.Step(ref Loop, target, dt);
	}

	/// <summary>
	/// Returns the loop state and every tick field to their default values.
	/// </summary>
	public void Reset() => this = default;
}
