/*
 * Drives the chainsaw's per-frame presentation: engine audio mixing, a two-voice contact-cut loop,
 * animator mirrors for the world prop and the third- and first-person views, third-person lift,
 * and the pull animation and sound. A stop command only zeroes volume and sets a pending flag. The
 * Stop call happens the next frame, when _fxApplyAudio first runs _fxRunPendingStops. Each mirror
 * remembers the holder it last wrote to and the value it sent, writes only on a change or a
 * periodic reassert, and clears the old holder's animation when the holder changes. Every audio
 * source it uses sits on the weapon object or on a child of it.
 */
using System.Globalization;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

// Presentation only: engine audio, contact audio, animation mirrors and pull feedback.
internal sealed partial class ChainsawDriver
{
    private void _fxApplyAudio(in ChainsawState state, bool equipped, float cutIntervalSeconds)
    {
        // Last frame's stops run before this frame's commands, so a StartLoops issued here plays
        // on a stopped source and is not cancelled by an older stop.
        _fxRunPendingStops();
        ChainsawAudioInput input = new ChainsawAudioInput
        {
            Engine = ChainsawRules.ResolveEngineSound(in state, equipped),
            Equipped = equipped,
            MeterSeconds = state.MeterSeconds,
            Now = Time.time,
            DeltaSeconds = Time.deltaTime,
            LastContactAt = _fxLastContactAt,
            ReleaseSeconds = ChainsawAudioRules.LoadReleaseSeconds(cutIntervalSeconds),
        };
        // Step updates _fxMix in place and returns the command flags to carry out this frame.
        ChainsawAudioCommands commands = ChainsawAudioRules.Step(ref _fxMix, in input);
        if (commands != ChainsawAudioCommands.None)
            _fxRunAudioCommands(commands);

        // While a stop is pending, the loops are held at zero volume instead of their mixed gain.
        // The accel source is handled the same way, and its pending stop ends the method.
        if (_fxLoopsStopPending)
        {
            _fxSetVolume(_fxIdleSource, 0f);
            _fxSetVolume(_fxRunningSource, 0f);
        }
        else if (_fxMix.LoopsPlaying)
        {
            _fxSetVoice(_fxIdleSource, ChainsawAudioRules.IdleGain(in _fxMix), ChainsawAudioRules.IdlePitch(in _fxMix));
            _fxSetVoice(_fxRunningSource, ChainsawAudioRules.RunningGain(in _fxMix), ChainsawAudioRules.RunningPitch(in _fxMix));
        }
        if (_fxAccelStopPending)
        {
            _fxSetVolume(_fxAccelSource, 0f);
            return;
        }
        if (_fxMix.AccelPlaying)
            _fxSetVolume(_fxAccelSource, ChainsawAudioRules.AccelGain(in _fxMix));
    }

    private void _fxRunAudioCommands(ChainsawAudioCommands commands)
    {
        // A start clears the matching pending stop before playing. A stop in the same command set
        // is checked afterwards and wins.
        if ((commands & ChainsawAudioCommands.StartLoops) != 0)
        {
            _fxLoopsStopPending = false;
            _fxStartLoop(_fxIdleSource, _fxIdleLoopClip);
            _fxStartLoop(_fxRunningSource, _fxRunningLoopClip);
        }
        if ((commands & ChainsawAudioCommands.PlayAccel) != 0)
        {
            _fxAccelStopPending = false;
            if (_fxAccelSource != null && _fxRevClip != null)
                _fxAccelSource.PlayOneShot(_fxRevClip);
        }
        if ((commands & ChainsawAudioCommands.StopLoops) != 0)
            _fxLoopsStopPending = true;
        if ((commands & ChainsawAudioCommands.StopAccel) != 0)
            _fxAccelStopPending = true;
    }

    // Stops requested last frame are carried out here, after their volume was already dropped to zero.
    private void _fxRunPendingStops()
    {
        // Each pending flag is cleared before its source is stopped. The contact sources are
        // handled last, through their own per-slot flags.
        if (_fxLoopsStopPending)
        {
            _fxLoopsStopPending = false;
            _fxStopVoice(_fxIdleSource);
            _fxStopVoice(_fxRunningSource);
        }
        if (_fxAccelStopPending)
        {
            _fxAccelStopPending = false;
            _fxStopVoice(_fxAccelSource);
        }
        if (_fxPullStopPending)
        {
            _fxPullStopPending = false;
            _fxStopVoice(_fxPullSource);
        }
        _fxRunContactStops();
    }

    private void _fxApplyContact(in ChainsawPresentationFrame frame, bool running)
    {
        // A zero contact volume resets the loop and skips everything. A new holder also resets the
        // loop before being stored, so the old holder's loop does not carry over.
        float volume = ChainsawContactFeel.ContactVolume;
        if (volume <= 0f) { _fxResetContact("volume"); return; }
        if (frame.Holder != _fxContactHolder) { _fxResetContact("holder"); _fxContactHolder = frame.Holder; }
        bool latched = false;
        bool probed = false;
        Collider probeHit = null;
        // Only the local holder, while equipped, reads the first-person probe. Other peers pass
        // latched as false, and a probed hit without a collider maps to Concrete in
        // _fxProbeMaterialOf.
        if (frame.IsLocalHolder && frame.Equipped)
            latched = WeaponFirstPersonAnimation.TryGetChainsawProbe(_fxWeapon, out probed, out probeHit);
        float now = Time.time;
        // Material lookup is requested only when NeedsProbeMaterial asks for it at this time and
        // interval.
        ChainsawContactMaterial probeMaterial = latched && probed && _fxContact.NeedsProbeMaterial(now, frame.HostCutIntervalSeconds)
            ? _fxProbeMaterialOf(probeHit) : ChainsawContactMaterial.None;
        // Kept so a switch log can name the material being replaced.
        ChainsawContactMaterial before = _fxContact.Loop.Voice;
        ChainsawContactLoopEvents events = _fxContact.Update(running, latched, probed, probeMaterial,
            now, frame.HostCutIntervalSeconds, Time.deltaTime);
        if ((events & (ChainsawContactLoopEvents.Started | ChainsawContactLoopEvents.Switched)) != 0)
            _fxStartContactVoice(events, before, volume);
        if ((events & ChainsawContactLoopEvents.Stopped) != 0)
        {
            BetterArmory.Plugin.Log?.LogInfo($"[Chainsaw] contact loop stop reason=release switches={_fxContactSwitches}");
            _fxContactSwitches = 0;
        }

        ChainsawContactLoopState loop = _fxContact.Loop;
        // The current voice slot gets the loop's voice material and gain, and the other slot (1
        // minus the index, since it is 0 or 1) gets the fading tail.
        _fxWriteContactSource(_fxContactVoice, loop.Voice, loop.VoiceGain, volume);
        _fxWriteContactSource(1 - _fxContactVoice, loop.Tail, loop.TailGain, volume);
    }

    // A new voice starts at a random point of its loop.
    private void _fxStartContactVoice(ChainsawContactLoopEvents events, ChainsawContactMaterial before, float volume)
    {
        // On a switch the slots swap roles: the old voice becomes the tail, and the new material
        // starts on the other source. Only the first switch in a run is logged, and a plain start
        // resets the switch count.
        if (!_fxEnsureContactSources())
            return;
        if ((events & ChainsawContactLoopEvents.Switched) != 0)
            _fxContactVoice = 1 - _fxContactVoice;
        ChainsawContactMaterial material = _fxContact.Loop.Voice;
        AudioSource voice = _fxContactSources[_fxContactVoice];
        _fxContactStopPending[_fxContactVoice] = false;
        AudioClip clip = _fxContactClip(material);
        if (clip == null)
        {
            _fxStopVoice(voice);
            // The missing-clip log fires once per material value for all drivers, because the flag
            // array is static.
            if (!_fxContactMissingLogged[(int)material])
            {
                _fxContactMissingLogged[(int)material] = true;
                BetterArmory.Plugin.Log?.LogInfo($"[Chainsaw] contact loop has no clip for material={material}; it stays silent");
            }
        }
        else
        {
            voice.clip = clip;
            voice.volume = 0f;
            // The start point is capped 0.01 s before the clip end. For example, a 2 s clip with a
            // random value of 0.999 gives min(1.998, 1.99) = 1.99.
            voice.time = Mathf.Min(UnityEngine.Random.value * clip.length, Mathf.Max(0f, clip.length - 0.01f));
            voice.Play();
        }
        if ((events & ChainsawContactLoopEvents.Switched) != 0)
        {
            int n = ++_fxContactSwitches;
            if (n == 1)
                BetterArmory.Plugin.Log?.LogInfo($"[Chainsaw] contact loop switch {before}->{material}");
            return;
        }
        _fxContactSwitches = 0;
        BetterArmory.Plugin.Log?.LogInfo($"[Chainsaw] contact loop start material={material} volume={volume.ToString("F2", CultureInfo.InvariantCulture)}");
    }

    private void _fxWriteContactSource(int index, ChainsawContactMaterial material, float gain, float volume)
    {
        // With a material, the source takes the combined output volume. With None, a playing or
        // already pending source is muted and marked to stop next frame, not stopped at once.
        if (_fxContactSources == null)
            return;
        AudioSource source = _fxContactSources[index];
        if (source == null)
            return;
        if (material != ChainsawContactMaterial.None)
        {
            source.volume = ChainsawContactAudioRules.OutputVolume(gain, volume);
            return;
        }
        if (source.isPlaying || _fxContactStopPending[index])
        {
            source.volume = 0f;
            _fxContactStopPending[index] = true;
        }
    }

    // Two looping sources on a child object of the weapon, destroyed with it.
    private bool _fxEnsureContactSources()
    {
        // Both sources are rebuilt when either was destroyed. The previous child object is
        // destroyed first so its old sources do not remain.
        if (_fxContactSources != null && _fxContactSources[0] != null && _fxContactSources[1] != null)
            return true;
        if (_fxWeapon == null)
            return false;
        if (_fxContactChild != null)
            UnityEngine.Object.Destroy(_fxContactChild);
        _fxContactChild = new GameObject(_fxContactChildName);
        _fxContactChild.transform.SetParent(_fxWeapon.gameObject.transform, false);
        _fxContactSources = new[] { _fxCreateSource(_fxContactChild, true), _fxCreateSource(_fxContactChild, true) };
        _fxContactStopPending = new bool[2];
        return true;
    }

    private void _fxRunContactStops()
    {
        if (_fxContactSources == null)
            return;
        for (int i = 0; i < _fxContactSources.Length; i++)
        {
            if (_fxContactStopPending[i])
            {
                _fxContactStopPending[i] = false;
                _fxStopVoice(_fxContactSources[i]);
            }
        }
    }

    private void _fxResetContact(string reason)
    {
        // Unlike the pending path, this stops both contact sources immediately. It also clears the
        // two-slot probe material cache.
        bool wasSounding = _fxContact.Loop.IsSounding;
        _fxContact.Reset();
        _fxProbeCollider0 = null;
        _fxProbeCollider1 = null;
        _fxProbeMaterial0 = ChainsawContactMaterial.None;
        _fxProbeMaterial1 = ChainsawContactMaterial.None;
        _fxProbeNextSlot = 0;
        if (_fxContactSources != null)
        {
            for (int i = 0; i < _fxContactSources.Length; i++)
            {
                _fxContactStopPending[i] = false;
                _fxStopVoice(_fxContactSources[i]);
            }
        }
        if (wasSounding)
            BetterArmory.Plugin.Log?.LogInfo($"[Chainsaw] contact loop stop reason=reset:{reason} switches={_fxContactSwitches}");
        _fxContactSwitches = 0;
    }

    // Two-entry cache of the last probed colliders and their materials.
    private ChainsawContactMaterial _fxProbeMaterialOf(Collider collider)
    {
        // Slots are overwritten in turn, so the two most recently looked-up colliders stay cached.
        // A null collider maps to Concrete without caching.
        if (collider == null)
            return ChainsawContactMaterial.Concrete;
        if (collider == _fxProbeCollider0)
            return _fxProbeMaterial0;
        if (collider == _fxProbeCollider1)
            return _fxProbeMaterial1;

        ChainsawContactMaterial material = WorldContactMaterial(
            ClassifyWorldSurface(collider, StartOfRound.Instance, out int surfaceIndex, out string _, out bool _),
            surfaceIndex);
        if (_fxProbeNextSlot == 0) { _fxProbeCollider0 = collider; _fxProbeMaterial0 = material; }
        else { _fxProbeCollider1 = collider; _fxProbeMaterial1 = material; }
        _fxProbeNextSlot = 1 - _fxProbeNextSlot;
        return material;
    }

    /// <summary>
    /// A negative surface index passes a null audio family, leaving only the impact family to
    /// decide the material.
    /// </summary>
    internal static ChainsawContactMaterial WorldContactMaterial(WeaponWorldImpactFamily family, int surfaceIndex)
        => ChainsawContactAudioRules.WorldMaterial(family, surfaceIndex < 0
            ? null
            : WeaponImpactAudioModel.FamilyForSurfaceTag(WeaponSurfaceClassifier.SurfaceTag(surfaceIndex)));

    private static AudioClip _fxContactClip(ChainsawContactMaterial material)
    {
        switch (material)
        {
            case ChainsawContactMaterial.Wood: return ChainsawCutAudioAssets.Get("Chainsaw_CutWood");
            case ChainsawContactMaterial.Metal: return ChainsawCutAudioAssets.Get("Chainsaw_CutMetal");
            case ChainsawContactMaterial.Concrete: return ChainsawCutAudioAssets.Get("Chainsaw_CutConcrete");
            case ChainsawContactMaterial.Flesh: return ChainsawCutAudioAssets.Get("Chainsaw_CutFlesh");
            default: return null;
        }
    }

    private static ChainsawCreatureSurface _fxCreatureSurface(ImpactMaterial material)
    {
        switch (material)
        {
            case ImpactMaterial.Flesh: return ChainsawCreatureSurface.Flesh;
            case ImpactMaterial.Insect: return ChainsawCreatureSurface.Insect;
            case ImpactMaterial.Metal: return ChainsawCreatureSurface.Metal;
            case ImpactMaterial.Ethereal: return ChainsawCreatureSurface.Ethereal;
            case ImpactMaterial.Inert: return ChainsawCreatureSurface.Inert;
            default: return ChainsawCreatureSurface.Neutral;
        }
    }

    private static void _fxStartLoop(AudioSource source, AudioClip clip)
    {
        if (source == null || clip == null)
            return;
        source.clip = clip;
        source.volume = 0f;
        source.Play();
    }

    private static void _fxStopVoice(AudioSource source)
    {
        if (source != null)
            source.Stop();
    }

    private static void _fxSetVoice(AudioSource source, float volume, float pitch)
    {
        if (source == null)
            return;
        source.volume = volume;
        source.pitch = pitch;
    }

    private static void _fxSetVolume(AudioSource source, float volume)
    {
        if (source != null)
            source.volume = volume;
    }

    private static AudioSource _fxCreateSource(GameObject host, bool loop)
    {
        AudioSource source = host.AddComponent<AudioSource>();
        source.loop = loop;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.minDistance = 1f;
        source.maxDistance = _fxMaxDistance;
        source.rolloffMode = AudioRolloffMode.Linear;
        WeaponSoundRegistry.ApplyFoleyBusGroup(source);
        return source;
    }

    private static void _fxResolveClips()
    {
        // Runs once for all drivers because the flag is static. The flag is set before loading, so
        // a missing asset set is not retried and the clips stay null.
        if (_fxClipsResolved)
            return;
        _fxClipsResolved = true;
        WeaponModelAssetSet assets = WeaponModelRuntimeAssets.ById("chainsaw");
        if (assets == null)
            return;
        _fxIdleLoopClip = WeaponModelRuntimeAssets.LoadClip(assets, "Chainsaw_IdleLoop");
        _fxRunningLoopClip = WeaponModelRuntimeAssets.LoadClip(assets, "Chainsaw_RunningLoop");
        _fxRevClip = WeaponModelRuntimeAssets.LoadClip(assets, "Chainsaw_Rev");
        _fxPullCatchClip = WeaponModelRuntimeAssets.LoadClip(assets, "Chainsaw_PullCatch");
        _fxPullFailClip = WeaponModelRuntimeAssets.LoadClip(assets, "Chainsaw_PullFail");
    }

    // ------------------------------------------------------------------
    // Animation mirrors: world prop, third-person holder and first-person owner.
    // ------------------------------------------------------------------

    private void _fxApplyWorldProp(bool revving)
    {
        // The cache is updated only when SetBool reports success, so a failed write is retried
        // next frame. Comparing p with _fxProp forces a write after the prop animation object
        // changes.
        WeaponPropAnimation p = _fxWeapon.PropAnimation;
        if (p == null || (p == _fxProp && revving == _fxPropRevving))
            return;
        if (!p.SetBool(_fxRevvingBool, revving))
            return;
        _fxProp = p;
        _fxPropRevving = revving;
    }

    private void _fxApplyThirdPerson(PlayerControllerB holder, bool revving)
    {
        // On a holder change, the old holder's rev overlay is turned off only if it was last sent
        // as on. The new holder then gets a first write below.
        if (holder != _fxTpHolder)
        {
            if (_fxTpHolder != null && _fxTpSent && _fxTpRevving)
                WeaponThirdPersonAnimation.OnNativeContinuousState(_fxWeapon, _fxTpHolder, false);
            _fxTpHolder = holder;
            _fxTpSent = false;
            _fxTpRevving = false;
        }
        if (holder == null || (_fxTpSent && revving == _fxTpRevving))
            return;
        WeaponThirdPersonAnimation.OnNativeContinuousState(_fxWeapon, holder, revving);
        _fxTpSent = true;
        _fxTpRevving = revving;
    }

    // Repeats are deduplicated, but a held lift is re-sent every second.
    private void _fxApplyTpLift(PlayerControllerB holder, byte lift)
    {
        // A departing holder whose last sent lift was non-zero receives a lift of 0 before the new
        // holder is stored.
        if (holder != _fxLiftHolder)
        {
            if (_fxLiftHolder != null && _fxLiftSent != 0)
                WeaponThirdPersonAnimation.OnNativeChainsawLift(_fxWeapon, _fxLiftHolder, 0f);
            _fxLiftHolder = holder;
            _fxLiftSent = 0;
        }
        if (holder == null)
            return;
        float now = Time.time;
        // Zero is sent once and never refreshed, while a non-zero value is resent when the refresh
        // time passes. For example, lift 128 held from t=0 goes out at t=0 and again at t=1.
        if (lift == _fxLiftSent && (lift == 0 || now < _fxLiftRefreshAt))
            return;
        WeaponThirdPersonAnimation.OnNativeChainsawLift(_fxWeapon, holder, ChainsawRules.DequantizeLift(lift));
        _fxLiftSent = lift;
        _fxLiftRefreshAt = now + LiftHeartbeatSeconds;
    }

    private void _fxApplyFirstPerson(PlayerControllerB localHolder, bool equipped, bool revving)
    {
        // While equipped, an unchanged value is reasserted every 0.5 s. While unequipped, nothing
        // is written unless revving changes.
        if (localHolder != _fxFpHolder)
        {
            if (_fxFpHolder != null && _fxFpRevving)
            {
                WeaponFirstPersonAnimation.SetContinuousFiring(_fxWeapon, _fxFpHolder, false);
                WeaponFirstPersonAnimation.SetChainsawRevving(_fxWeapon, _fxFpHolder, false);
            }
            _fxFpHolder = localHolder;
            _fxFpRevving = !revving; // force first write onto the new holder
        }
        if (localHolder == null)
            return;
        float now = Time.time;
        if (revving == _fxFpRevving && (!equipped || now < _fxNextFpAssertAt))
            return;
        WeaponFirstPersonAnimation.SetContinuousFiring(_fxWeapon, localHolder, revving);
        WeaponFirstPersonAnimation.SetChainsawRevving(_fxWeapon, localHolder, revving);
        _fxFpRevving = revving;
        _fxNextFpAssertAt = now + _fxFpReassertSeconds;
    }

    // ------------------------------------------------------------------
    // Pull animation
    // ------------------------------------------------------------------

    // Driven off the replicated pulling bit, so a denied pull animates nothing.
    private void _fxApplyPull(in ChainsawState state, PlayerControllerB holder, bool isLocalHolder, bool ownerPending, bool stateKnown)
    {
        // When StepPullPresentation returns true, the pull animation starts. _fxPulling is the
        // previous frame's replicated pulling bit.
        if (ChainsawRules.StepPullPresentation(ref _fxPull, stateKnown, isLocalHolder, ownerPending, _fxPulling, state.Pulling, state.PullSerial))
            _fxOnPullStarted(in state, holder, isLocalHolder);
        // The sound needs the presentation baseline, and the serial latch below plays it at most
        // once per pull serial.
        if (_fxPull.Baseline && ChainsawRules.ShouldPlayPullSound(state.Pulling, state.PullSerial, _fxPull.SoundSerial, ownerPending, state.FailPossible))
        {
            _fxPull.SoundSerial = state.PullSerial; // latched whether or not the file resolved, so a missing asset is not retried per frame
            // PullWillFail selects the fail clip. Volume is reset to 1 because an earlier fade may
            // have left the source lower.
            AudioClip clip = state.PullWillFail ? _fxPullFailClip : _fxPullCatchClip;
            if (clip != null && _fxPullSource != null)
            {
                _fxPullFading = false;
                _fxPullStopPending = false;
                _fxPullSource.volume = 1f;
                _fxPullSource.PlayOneShot(clip);
            }
        }
        // On the falling edge of Pulling, the first-person reload ends and the third-person pull
        // is closed.
        if (_fxPulling && !state.Pulling)
        {
            WeaponFirstPersonAnimation.OnWeaponReloadEnded(_fxWeapon);
            _fxEndTpPull();
            // A pull that ended before its animation completed fades its sound out.
            if (_fxPullElapsed + _fxPullCompleteSlackSeconds < _fxPullDuration)
                _fxPullFading = true;
        }
        _fxPulling = state.Pulling;
        // Elapsed and duration are sampled only while pulling, so at the falling edge they still
        // hold the last pulling frame's values used above.
        if (state.Pulling)
        {
            _fxPullElapsed = state.PullElapsed;
            _fxPullDuration = state.PullDuration;
        }
        _fxStepPullFade();
    }

    private void _fxStepPullFade()
    {
        // Volume is stepped toward 0 each frame with rate 12.5 and the frame delta. When StepFade
        // reports done, the Stop is left to the next frame's pending stops.
        if (!_fxPullFading)
            return;
        if (_fxPullSource == null)
        {
            _fxPullFading = false;
            return;
        }
        float volume = _fxPullSource.volume;
        bool done = ChainsawAudioRules.StepFade(ref volume, 0f, _fxPullFadeRate, Time.deltaTime);
        _fxPullSource.volume = volume;
        if (!done)
            return;
        _fxPullStopPending = true;
        _fxPullFading = false;
    }

    private void _fxOnPullStarted(in ChainsawState state, PlayerControllerB holder, bool isLocalHolder)
    {
        // The authored pull animation lasts 1.4s; it is sped up to match the network pull duration.
        float modelSpeed = _fxPullAnimationSeconds / Mathf.Max(state.PullDuration, _fxMinPullDuration);
        if (holder != null)
        {
            if (isLocalHolder)
                WeaponFirstPersonAnimation.OnWeaponReloadStarted(_fxWeapon, holder, false, 1, modelSpeed);
            _fxDropTpRevving(holder);
            WeaponThirdPersonAnimation.OnNativeReloadStarted(_fxWeapon, holder, false, 0, modelSpeed);
            // Records that _fxEndTpPull still owes the third-person reload-ended call.
            _fxTpPullActive = true;
        }
        WeaponPropAnimation p = _fxWeapon.PropAnimation;
        if (p != null)
            p.SetTrigger(_fxPullTrigger);
    }

    // Drop the continuous rev overlay before the pull clip plays.
    private void _fxDropTpRevving(PlayerControllerB holder)
    {
        // Skips the call only when this holder is already cached as sent with revving off. For a
        // holder other than the cached one, the call is made without touching the cache.
        if (holder == _fxTpHolder && _fxTpSent && !_fxTpRevving)
            return;
        WeaponThirdPersonAnimation.OnNativeContinuousState(_fxWeapon, holder, false);
        if (holder == _fxTpHolder)
        {
            _fxTpSent = true;
            _fxTpRevving = false;
        }
    }

    private void _fxEndTpPull()
    {
        if (!_fxTpPullActive)
            return;
        _fxTpPullActive = false;
        WeaponThirdPersonAnimation.OnNativeReloadEnded(_fxWeapon);
    }
}
