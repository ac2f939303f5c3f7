using System;

namespace MelvoDex.Weapons;

// Pure mixing logic for the chainsaw's two engine loops and load roar.

internal static class ChainsawAudioRules
{
	internal const float StartFadeSeconds = 0.3f;
	internal const float StopFadeSeconds = 0.25f;
	internal const float StallFadeSeconds = 0.7f;
	internal const float LoadAttackSeconds = 0.06f;
	internal const float LoadReleaseRampSeconds = 0.4f;
	internal const float MinLoadReleaseSeconds = 0.35f;
	internal const float LoadReleaseJitterSeconds = 0.1f;
	internal const float PullCutSeconds = 0.08f;
	internal const float OneShotCutSeconds = 0.06f;

	// Slew time constants. The throttle rides a first-order lag rather than snapping.
	internal const float ThrottleRiseSeconds = 0.12f;
	internal const float ThrottleFallSeconds = 0.3f;
	// The held accelerate sample is cut the instant throttle falls: it can be a different length
	// than the idle loop, so letting it decay through the fall just glues a sliver of it onto the
	// next stop or punch-out.
	internal const float AccelCutOnRevDownSeconds = 0.08f;

	internal const float IdlePitchRise = 0.25f;
	internal const float RunningPitchFloor = 0.72f;
	internal const float BogDepth = 0.12f;

	internal const float LoadGainBoost = 0.1f;

	// Pitch-sag depth. The sound picks a depth from how it enters and leaves, because geared motors
	// don't all droop the same way: a stall lets it down slow and deep, a cold start is restrained
	// and soon over.
	internal const float StartPitchSag = 0.15f;
	internal const float StopPitchSag = 0.15f;
	internal const float StallPitchSag = 0.5f;

	// Below this an eased throttle is snapped to its target instead of chasing it forever.
	internal const float SnapEpsilon = 0.001f;

	// Level relationships. Running carries slightly less level than Idle on the same throttle curve.
	internal const float IdleLevel = 1f;
	internal const float RunningLevel = 0.9f;
	internal const float AccelLevel = 1f;
	internal const float PullLevel = 1f;

	/// <summary>
	/// Caps one step at 0.1 s, so a long frame hitch advances fades and slews by at most 0.1 s
	/// rather than jumping them; a 0.5 s hitch counts as 0.1 s.
	/// </summary>
	private const float MaxStepSeconds = .1f;
	private const double HalfPi = Math.PI / 2d;

	/// <summary>
	/// Maps a change of engine sound to one cue. An unchanged sound gives None. Leaving for any
	/// other sound is a Stall only out of Running while equipped with the meter at or below zero;
	/// otherwise it is a Stop.
	/// </summary>
	internal static ChainsawEngineCue ResolveEngineCue(
		ChainsawEngineSound previous,
		ChainsawEngineSound next,
		bool equipped,
		float meterSeconds)
	{
		if (previous == next)
			return ChainsawEngineCue.None;

		switch (next)
		{
			case ChainsawEngineSound.Idle:
				return previous == ChainsawEngineSound.None
					? ChainsawEngineCue.Start
					: ChainsawEngineCue.RevDown;

			case ChainsawEngineSound.Running:
				return previous == ChainsawEngineSound.None
					? ChainsawEngineCue.StartRevving
					: ChainsawEngineCue.RevUp;

			default:
				return previous == ChainsawEngineSound.Running && equipped && meterSeconds <= 0f
					? ChainsawEngineCue.Stall
					: ChainsawEngineCue.Stop;
		}
	}

	/// <summary>
	/// Hold window after the last contact. Interval 0.3 s gives 0.4 s, interval 0.2 s gives the
	/// 0.35 s floor, and a non-finite interval also gives 0.35 s.
	/// </summary>
	internal static float LoadReleaseSeconds(float cutIntervalSeconds)
	{
		if (!ChainsawRules.IsFinite(cutIntervalSeconds))
			return MinLoadReleaseSeconds;

		return Math.Max(MinLoadReleaseSeconds, cutIntervalSeconds + LoadReleaseJitterSeconds);
	}

	// Target-anchored slew: a gap within SnapEpsilon snaps instead of chasing forever.
	// A non-finite current lands flat on the target.
	internal static float StepThrottle(float throttle, float target, float deltaSeconds)
	{
		if (!ChainsawRules.IsFinite(throttle))
			return target;

		// First-order lag: each step covers 1 - e^(-dt/tau) of the gap. Rising with dt = 0.12 s
		// covers about 63% of it; zero, negative or non-finite dt leaves throttle where it is
		// before the snap check.
		if (deltaSeconds > 0f && ChainsawRules.IsFinite(deltaSeconds))
		{
			var tau = target > throttle ? ThrottleRiseSeconds : ThrottleFallSeconds;
			var progress = 1f - (float)Math.Exp(-deltaSeconds / tau);
			throttle += (target - throttle) * progress;
		}

		return Math.Abs(target - throttle) <= SnapEpsilon ? target : throttle;
	}

	// Linear gain fade toward target; true once a sounding loop has reached silence.
	internal static bool StepFade(
		ref float gain,
		float target,
		float ratePerSecond,
		float deltaSeconds)
	{
		if (!ChainsawRules.IsFinite(gain))
		{
			gain = target;
		}
		else if (deltaSeconds > 0f && ratePerSecond > 0f)
		{
			var step = ratePerSecond * deltaSeconds;
			var delta = target - gain;
			// The step is clamped so it never overshoots; landing exactly on the target is what
			// lets the silence test below see an exact 0.
			gain = Math.Abs(delta) <= step ? target : gain + (delta > 0f ? step : -step);
		}

		// True on every call while target and gain are both zero, not only on the call that
		// reaches silence; callers pair it with their own playing flags.
		return target == 0f && gain == 0f;
	}

	internal static ChainsawAudioCommands Step(
		ref ChainsawAudioMix mix,
		in ChainsawAudioInput input)
	{
		var commands = ChainsawAudioCommands.None;
		var dt = input.DeltaSeconds;
		// Written as !(dt > 0) so NaN also becomes 0.
		if (!(dt > 0f)) dt = 0f;
		else if (dt > MaxStepSeconds) dt = MaxStepSeconds;

		switch (ResolveEngineCue(mix.Engine, input.Engine, input.Equipped, input.MeterSeconds))
		{
			case ChainsawEngineCue.Start:
				commands |= ApplyStart(ref mix, revving: false);
				break;
			case ChainsawEngineCue.StartRevving:
				commands |= ApplyStart(ref mix, revving: true);
				commands |= PlayAccel(ref mix);
				break;
			case ChainsawEngineCue.RevUp:
				mix.ThrottleTarget = 1f;
				commands |= PlayAccel(ref mix);
				if (mix.EnvelopeTarget < 1f)
				{
					// Short flare back up: a punch-out every few beats should not read as the
					// gearbox cutting out between throttle squeezes.
					mix.EnvelopeTarget = 1f;
					mix.EnvelopeRate = 1f / StartFadeSeconds;
					mix.PitchSag = StartPitchSag;
				}
				break;
			case ChainsawEngineCue.RevDown:
				mix.ThrottleTarget = 0f;
				mix.AccelTarget = 0f;
				mix.AccelRate = 1f / AccelCutOnRevDownSeconds;
				break;
			case ChainsawEngineCue.Stall:
				mix.EnvelopeTarget = 0f;
				mix.EnvelopeRate = 1f / StallFadeSeconds;
				mix.PitchSag = StallPitchSag;
				// The body holds its last revs into the stall.
				mix.ThrottleTarget = mix.Throttle;
				mix.AccelTarget = 0f;
				mix.AccelRate = 1f / OneShotCutSeconds;
				break;
			case ChainsawEngineCue.Stop:
				mix.EnvelopeTarget = 0f;
				mix.EnvelopeRate = 1f / StopFadeSeconds;
				mix.PitchSag = StopPitchSag;
				mix.ThrottleTarget = mix.Throttle;
				mix.AccelTarget = 0f;
				mix.AccelRate = 1f / StopFadeSeconds;
				break;
		}

		// Stored only after the cue is resolved, so the next call compares against this frame's
		// sound.
		mix.Engine = input.Engine;
		mix.Throttle = StepThrottle(mix.Throttle, mix.ThrottleTarget, dt);

		var envelopeSilent = StepFade(ref mix.Envelope, mix.EnvelopeTarget, mix.EnvelopeRate, dt);
		var accelSilent = StepFade(ref mix.AccelGain, mix.AccelTarget, mix.AccelRate, dt);

		// Load rises only while Running with loops playing and a contact within the release
		// window; otherwise it ramps out over 0.4 s.
		var engaged = input.Engine == ChainsawEngineSound.Running &&
			mix.LoopsPlaying &&
			input.Now - input.LastContactAt <= input.ReleaseSeconds;
		StepFade(
			ref mix.Load,
			engaged ? 1f : 0f,
			engaged ? 1f / LoadAttackSeconds : 1f / LoadReleaseRampSeconds,
			dt);

		// Once the envelope reaches silence the loops are stopped and throttle and load zeroed, so
		// a later start begins from idle with no leftover bog.
		if (envelopeSilent && mix.LoopsPlaying)
		{
			commands |= ChainsawAudioCommands.StopLoops;
			mix.LoopsPlaying = false;
			mix.Throttle = 0f;
			mix.ThrottleTarget = 0f;
			mix.Load = 0f;
		}
		if (accelSilent && mix.AccelPlaying)
		{
			commands |= ChainsawAudioCommands.StopAccel;
			mix.AccelPlaying = false;
		}

		return commands;
	}

	internal static float IdleGain(in ChainsawAudioMix m)
	{
		// Quarter-sine crossfade: at throttle 0.5 both idle and running sit near 0.707, so the
		// summed power stays constant.
		var crossfade = (float)Math.Cos(m.Throttle * HalfPi);
		return m.Envelope * crossfade * IdleLevel;
	}

	internal static float RunningGain(in ChainsawAudioMix m)
	{
		var crossfade = (float)Math.Sin(m.Throttle * HalfPi);
		// Load adds up to 10% gain on top of the 0.9 running level.
		return m.Envelope * crossfade * RunningLevel * (1f + (LoadGainBoost * m.Load));
	}

	internal static float IdlePitch(in ChainsawAudioMix m) =>
		Sag(m) * (1f + (IdlePitchRise * m.Throttle));

	/// <summary>
	/// Running pitch goes from 0.72 at throttle 0 to 1.0 at full throttle, then drops by up to 12%
	/// at full load.
	/// </summary>
	internal static float RunningPitch(in ChainsawAudioMix m) =>
		Sag(m) * (RunningPitchFloor + ((1f - RunningPitchFloor) * m.Throttle)) * (1f - (BogDepth * m.Load));

	internal static float AccelGain(in ChainsawAudioMix m) => m.AccelGain * AccelLevel;

	/// <summary>
	/// No sag at full envelope. A stall at envelope 0 halves pitch (0.5); start and stop bottom out
	/// at 0.85.
	/// </summary>
	private static float Sag(in ChainsawAudioMix m) => 1f - (m.PitchSag * (1f - m.Envelope));

	private static ChainsawAudioCommands ApplyStart(ref ChainsawAudioMix mix, bool revving)
	{
		var commands = ChainsawAudioCommands.None;

		mix.EnvelopeTarget = 1f;
		mix.EnvelopeRate = 1f / StartFadeSeconds;
		mix.PitchSag = StartPitchSag;

		// Envelope and throttle are reset only when the loops were stopped; a start during a
		// fade-out carries on from the current envelope.
		if (!mix.LoopsPlaying)
		{
			commands = ChainsawAudioCommands.StartLoops;
			mix.LoopsPlaying = true;
			mix.Envelope = 0f;
			mix.Throttle = 0f;
		}

		mix.ThrottleTarget = revving ? 1f : 0f;
		return commands;
	}

	private static ChainsawAudioCommands PlayAccel(ref ChainsawAudioMix mix)
	{
		// The accelerate sample opens at full gain immediately, with no fade-in.
		mix.AccelGain = 1f;
		mix.AccelTarget = 1f;
		mix.AccelPlaying = true;
		return ChainsawAudioCommands.PlayAccel;
	}
}
