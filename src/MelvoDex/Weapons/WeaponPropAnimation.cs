using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Drives a spawned weapon prop's animator: fire, reload and rest plays, an optional slide lock after
/// the shot, and trigger-driven rigs whose clips do their own timing.
/// </summary>
internal sealed class WeaponPropAnimation : MonoBehaviour
{
    /// <summary>
    /// Only Rest, Fire, FireLocked and ReloadEmpty are checked, and only on layer 0; Attach records
    /// whether each exists.
    /// </summary>
    private static readonly int RestHash = Animator.StringToHash("Rest");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    private static readonly int LockedHash = Animator.StringToHash("FireLocked");
    private static readonly int ReloadEmptyHash = Animator.StringToHash("ReloadEmpty");
    /// <summary>Index = drawn-round stage (1-4); 0 slot unused.</summary>
    private static readonly int[] ReloadRoundHashes =
    {
        0,
        Animator.StringToHash("Reload1"),
        Animator.StringToHash("Reload2"),
        Animator.StringToHash("Reload3"),
        Animator.StringToHash("Reload4")
    };
    private const string RestState = "Rest";
    private const string FireState = "Fire";
    private const string LockedState = "FireLocked";
    private const string ReloadEmptyState = "ReloadEmpty";

    /// <summary>Trigger wiring for world-prop rigs that are driven by triggers instead of state plays.</summary>
    private const string FireOutTrigger = "FireOut";
    private const string FireTrigger = "Fire";
    private const string ReloadTrigger = "Reload";
    private static readonly int FireOutTriggerHash = Animator.StringToHash("FireOut");
    private static readonly int FireTriggerHash = Animator.StringToHash("Fire");
    private static readonly int ReloadTriggerHash = Animator.StringToHash("Reload");

    /// <summary>Rocket-launcher seat: the child whose renderers show the loaded rocket. A prop without
    /// one is looked up again after this backoff.</summary>
    internal const string RocketSeatName = "RocketSeat";
    private const float RocketSeatRetrySeconds = 0.5f;

    /// <summary>Rocket-launcher states (<see cref="WeaponPropFireMode.FireOutTrigger"/> rigs only).</summary>
    private const string LauncherHoldState = "Hold";
    private const string LauncherReloadState = "Reload";
    private const string LauncherFireOutState = "FireOut";
    private static readonly int LauncherHoldHash = Animator.StringToHash("Hold");
    private static readonly int LauncherReloadHash = Animator.StringToHash("Reload");
    private static readonly int LauncherFireOutHash = Animator.StringToHash("FireOut");

    private Animator _animator;
    /// <summary>
    /// Fallback wait before the slide lock when the controller has no clip whose name ends in
    /// _Fire.
    /// </summary>
    private float _fireLength = 0.05f;
    private bool _hasLocked, _hasReloadEmpty, _hasRest;
    private readonly bool[] _hasReloadRounds = new bool[5]; // index 1-4
    private bool _hasFireOutTrigger, _hasReloadTrigger;
    private WeaponPropFireMode _fireMode;
    private Renderer[] _rocketSeatRenderers;
    private float _rocketSeatRetryAt;
    /// <summary>Last visibility commanded by <see cref="SetRocketSeatVisible"/>.</summary>
    private bool _rocketSeatWantedVisible;
    private Transform _rocketSeatTransform; // cached seat transform for debug diagnostics
    /// <summary>Launcher states are resolved once per instance.</summary>
    private bool _launcherStatesResolved;
    private bool _hasLauncherStates;
    /// <summary>Length of the launcher's reload clip, used to place the reload pose's playhead.</summary>
    private float _launcherReloadClipLength;
    /// <summary>Set once the current fire-out pose has been corrected; cleared when it leaves that pose.</summary>
    private bool _launcherSeatCorrected;
    private Coroutine _lockRoutine;
    /// <summary>Hash of the state this script last played for a reload (0 = none), the frame it was played
    /// on and the playback speed it was played at.</summary>
    private int _reloadClockState, _reloadClockFrame = -1;
    private float _reloadPlaybackSpeed = 1f;

    // Cached per-name animator parameter hashes for SetBool/SetTrigger.
    // MissingParameter marks a name the controller does not have.
    private const int MissingParameter = 0;
    private Dictionary<string, int> _boolParameters;
    private Dictionary<string, int> _triggerParameters;

    /// <summary>
    /// Returns null when there is no weapon or no animator, inactive children included. The
    /// component goes on the weapon's own GameObject even when the animator sits on a child.
    /// </summary>
    internal static WeaponPropAnimation Attach(CyviMexBase weapon)
    {
        if (weapon == null) return null;
        Animator animator = weapon.GetComponentInChildren<Animator>(true);
        if (animator == null) return null;

        var propAnimation = weapon.gameObject.AddComponent<WeaponPropAnimation>();
        propAnimation._animator = animator;
        // Keep animating even when the prop's renderers are culled.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        // Actual Fire clip length so the slide lock lands after the shot.
        var controller = animator.runtimeAnimatorController;
        if (controller != null)
        {
            foreach (AnimationClip clip in controller.animationClips)
            {
                // The first clip with an ordinal _Fire suffix wins. The 0.01 s floor keeps a
                // zero-length clip from locking in the same frame as the shot.
                if (clip != null && clip.name.EndsWith("_Fire", System.StringComparison.Ordinal))
                {
                    propAnimation._fireLength = Mathf.Max(0.01f, clip.length);
                    break;
                }
            }
        }

        propAnimation._hasRest = animator.HasState(0, RestHash);
        propAnimation._hasLocked = animator.HasState(0, LockedHash);
        propAnimation._hasReloadEmpty = animator.HasState(0, ReloadEmptyHash);
        for (int i = 1; i <= 4; i++) propAnimation._hasReloadRounds[i] = animator.HasState(0, ReloadRoundHashes[i]);
        WeaponModelAssetSet assets = WeaponModelRuntimeAssets.ById(weapon.ConfigId);
        // An unknown ConfigId counts as a non-trigger prop, so it falls back to state plays.
        bool worldPropUsesTriggers = assets != null && assets.WorldPropUsesTriggers;
        bool hasFireTrigger = false;
        // The trigger flags stay false on non-trigger props, so PlayReload and PlayRest treat
        // those as state-play rigs even if the controller has Reload or FireOut triggers.
        if (worldPropUsesTriggers)
        {
            // Only trigger parameters with the known names count.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Trigger) continue;
                // Fire shares its hash with the Fire state name, so only a Trigger-typed parameter
                // may set hasFireTrigger.
                if (parameter.nameHash == FireOutTriggerHash) propAnimation._hasFireOutTrigger = true;
                else if (parameter.nameHash == ReloadTriggerHash) propAnimation._hasReloadTrigger = true;
                else if (parameter.nameHash == FireTriggerHash) hasFireTrigger = true;
            }
        }
        propAnimation._fireMode = WeaponPropFireModeRules.Choose(
            worldPropUsesTriggers, propAnimation._hasFireOutTrigger, hasFireTrigger);

        return propAnimation;
    }

    /// <summary>Shows or hides the rocket seat's renderers. The seat is looked up lazily; when none is
    /// found the lookup is retried after <see cref="RocketSeatRetrySeconds"/>.</summary>
    internal void SetRocketSeatVisible(bool visible)
    {
        bool forceApply = false;
        if (_rocketSeatRenderers == null)
        {
            float now = Time.unscaledTime;
            // The backoff uses unscaled time, so a zero timescale does not stall it. A request
            // arriving during the backoff is dropped, not queued. For example, a failed lookup at
            // 3.2 s allows the next try at 3.7 s.
            if (now < _rocketSeatRetryAt) return;
            _rocketSeatRenderers = FindRocketSeatRenderers(this.transform);
            if (_rocketSeatRenderers == null)
            {
                _rocketSeatRetryAt = now + RocketSeatRetrySeconds;
                return;
            }
            // A freshly found seat is always written once.
            forceApply = true;
        }
        if (forceApply || visible != _rocketSeatWantedVisible)
        {
            _rocketSeatWantedVisible = visible;
            ApplyRocketSeatVisible(_rocketSeatRenderers, visible);
        }
        else if (!visible)
        {
            // Keep re-applying the hide while it is wanted.
            ApplyRocketSeatVisible(_rocketSeatRenderers, false);
        }
    }

    /// <summary>Finds the <c>RocketSeat</c> child (exact name) and returns its subtree's renderers; null
    /// when there are none.</summary>
    internal static Renderer[] FindRocketSeatRenderers(Transform root)
    {
        Transform seat = FindDescendantByExactName(root, RocketSeatName);
        if (seat == null) return null;
        Renderer[] renderers = seat.GetComponentsInChildren<Renderer>(true);
        // An empty seat returns null, so SetRocketSeatVisible keeps retrying instead of caching an
        // empty array.
        return renderers.Length > 0 ? renderers : null;
    }

    internal static void ApplyRocketSeatVisible(Renderer[] renderers, bool visible)
    {
        // Hiding uses forceRenderingOff and leaves renderer.enabled as is; DescribeRocketSeat
        // reports both.
        bool forcedOff = !visible;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            // Only write when the value changes.
            if (renderer != null && renderer.forceRenderingOff != forcedOff)
                renderer.forceRenderingOff = forcedOff;
        }
    }

    /// <summary>While a launcher rig sits in its fire-out pose, moves it once to the reload or hold pose
    /// as decided by <see cref="RocketRules.ResolveSeatPoseCorrection"/>. Returns true when a pose was
    /// played.</summary>
    internal bool EnsureLauncherRocketSeated(bool seatVisible, bool reloading, float reloadClipSeconds)
    {
        // Both triggers must exist and the animator must be initialized before its state can be
        // read. Clearing the latch here lets the correction run once these conditions hold again.
        if (!_hasFireOutTrigger || !_hasReloadTrigger || _animator == null
            || !_animator.isActiveAndEnabled || !_animator.isInitialized
            || !ResolveLauncherStates())
        {
            _launcherSeatCorrected = false;
            return false;
        }
        bool inFireOut = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == LauncherFireOutHash;
        // This is a once-per-pose latch: it is set by a correction and cleared when the rig leaves
        // FireOut or PlayFire sends a new fire-out.
        if (!inFireOut) _launcherSeatCorrected = false;
        if (_launcherSeatCorrected) return false;
        switch (RocketRules.ResolveSeatPoseCorrection(
            seatVisible, inFireOut, _animator.IsInTransition(0), reloading))
        {
            case RocketSeatPoseCorrection.Reload:
                // Clear any pending Reload pulse so it cannot start a transition out of the pose
                // played here.
                _animator.ResetTrigger(ReloadTriggerHash);
                // The clip length is 0 when the controller has no _Reload clip; it is passed on as
                // is.
                _animator.Play(LauncherReloadHash, 0,
                    RocketRules.ReloadPoseNormalizedTime(reloadClipSeconds, _launcherReloadClipLength));
                _launcherSeatCorrected = true;
                return true;
            case RocketSeatPoseCorrection.Hold:
                _animator.ResetTrigger(ReloadTriggerHash);
                _animator.Play(LauncherHoldHash, 0, 0f);
                _launcherSeatCorrected = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Launcher-specific states; false means this controller has none and the correction stays
    /// off for good.</summary>
    private bool ResolveLauncherStates()
    {
        if (_launcherStatesResolved) return _hasLauncherStates;
        _launcherStatesResolved = true;
        // All three launcher states must exist on layer 0. The result is cached even when false.
        _hasLauncherStates = _animator.HasState(0, LauncherHoldHash)
            && _animator.HasState(0, LauncherReloadHash)
            && _animator.HasState(0, LauncherFireOutHash);
        // Length of the first clip whose name ends in _Reload.
        _launcherReloadClipLength = 0f;
        RuntimeAnimatorController controller = _animator.runtimeAnimatorController;
        if (controller != null)
        {
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip != null && clip.name.EndsWith("_Reload", System.StringComparison.Ordinal))
                {
                    _launcherReloadClipLength = clip.length;
                    break;
                }
            }
        }
        return _hasLauncherStates;
    }

    /// <summary>Debug line: launcher state, renderer count, renderer flags and the local position of the
    /// seat's parent.</summary>
    internal string DescribeRocketSeat()
    {
        string state = "other";
        bool inTransition = false;
        if (_animator != null && _animator.isActiveAndEnabled && _animator.isInitialized)
        {
            int hash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (hash == LauncherHoldHash) state = LauncherHoldState;
            else if (hash == LauncherReloadHash) state = LauncherReloadState;
            else if (hash == LauncherFireOutHash) state = LauncherFireOutState;
            inTransition = _animator.IsInTransition(0);
        }
        // A non-null array is never empty, because FindRocketSeatRenderers returns null instead.
        // Only a destroyed first renderer gives "-".
        Renderer firstRenderer = _rocketSeatRenderers != null ? _rocketSeatRenderers[0] : null;
        string renderers = _rocketSeatRenderers != null ? _rocketSeatRenderers.Length.ToString() : "none";
        string forcedOff = firstRenderer != null ? firstRenderer.forceRenderingOff.ToString() : "-";
        string enabled = firstRenderer != null ? firstRenderer.enabled.ToString() : "-";
        // This lookup is separate from the renderer lookup, so the seat can be described before
        // SetRocketSeatVisible has found it.
        if (_rocketSeatTransform == null)
            _rocketSeatTransform = FindDescendantByExactName(this.transform, RocketSeatName);
        Transform seatParent = _rocketSeatTransform != null ? _rocketSeatTransform.parent : null;
        string local = seatParent != null
            ? seatParent.localPosition.ToString("F3") : "none";
        return $"state={state} inTransition={inTransition} renderers={renderers} "
            + $"forcedOff={forcedOff} enabled={enabled} rocketLocal={local}";
    }

    /// <summary>Depth-first search by exact case-sensitive name; null when not found.</summary>
    internal static Transform FindDescendantByExactName(Transform root, string name)
    {
        if (root == null) return null;
        // The root itself is never matched. Each child is tested before its own subtree, so the
        // first match in sibling order wins.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, name, System.StringComparison.Ordinal)) return child;
            Transform found = FindDescendantByExactName(child, name);
            if (found != null) return found;
        }
        return null;
    }

    internal void PlayFire(bool lockSlideBack)
    {
        if (_animator == null) return;
        // A lock still pending from an earlier shot would otherwise override this fire.
        CancelPendingLock();
        // Any fire invalidates the reload clock.
        _reloadClockState = 0;
        // PlayReload may have changed the speed; every other play restores 1.
        _animator.speed = 1f;
        if (_fireMode == WeaponPropFireMode.FireOutTrigger)
        {
            if (_hasReloadTrigger) _animator.ResetTrigger(ReloadTriggerHash);
            _animator.SetTrigger(FireOutTriggerHash);
            _launcherSeatCorrected = false; // a new fire-out pose may be corrected again
            // Trigger rigs never get the slide lock; their clips do their own timing.
            return;
        }
        else if (_fireMode == WeaponPropFireMode.FireTrigger)
            _animator.SetTrigger(FireTriggerHash);
        else
        {
            _animator.Play(FireHash, 0, 0f);
            // The lock is only scheduled when a FireLocked state exists.
            if (lockSlideBack && _hasLocked) _lockRoutine = StartCoroutine(LockAfterFire());
        }
    }

    /// <summary>
    /// Plays the reload: trigger rigs get the Reload trigger; others play ReloadEmpty when the weapon was
    /// empty, otherwise the state for the drawn round count (capped at 4).
    /// </summary>
    internal void PlayReload(bool wasEmpty, int roundsDrawn, float playbackSpeed)
    {
        if (_animator == null) return;
        CancelPendingLock();
        _reloadClockState = 0;
        _reloadPlaybackSpeed = playbackSpeed;
        // TryGetReloadClipSeconds refuses to read on this frame, because the animator's state info
        // still shows the previous state until its next update.
        _reloadClockFrame = Time.frameCount;
        // This speed applies to the whole animator until the next fire or rest.
        _animator.speed = playbackSpeed;
        if (_hasReloadTrigger)
        {
            // Drop a stale unconsumed FireOut pulse first.
            if (_hasFireOutTrigger) _animator.ResetTrigger(FireOutTriggerHash);
            _animator.SetTrigger(ReloadTriggerHash);
            // Trigger rigs never set a reload clock, so TryGetReloadClipSeconds returns false for
            // them.
            return;
        }
        if (wasEmpty && _hasReloadEmpty)
        {
            _animator.Play(ReloadEmptyHash, 0, 0f);
            _reloadClockState = ReloadEmptyHash;
        }
        else
        {
            // Counts below 1 play Reload1 and counts above 4 play Reload4. If the chosen state is
            // missing, nothing is played.
            int index = Mathf.Clamp(roundsDrawn, 1, 4);
            if (_hasReloadRounds[index])
            {
                _animator.Play(ReloadRoundHashes[index], 0, 0f);
                // The clock only runs when the state matches the real count. For example, 6 rounds
                // plays Reload4 but leaves the clock off.
                if (index == roundsDrawn) _reloadClockState = ReloadRoundHashes[index];
            }
        }
    }

    /// <summary>Seconds into the reload clip this script last played; false unless that clip is still
    /// current, a frame has passed and it runs at the expected playback speed.</summary>
    internal bool TryGetReloadClipSeconds(float expectedPlaybackSpeed, out float seconds)
    {
        seconds = 0f;
        if (_reloadClockState == 0 || _animator == null || !_animator.isActiveAndEnabled
            || Time.frameCount == _reloadClockFrame) return false;
        // The speed must match within 0.01, or the clip seconds would be measured on a different
        // timeline.
        if (Mathf.Abs(_reloadPlaybackSpeed - expectedPlaybackSpeed) > 0.01f) return false;
        AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
        if (state.shortNameHash != _reloadClockState) return false;
        // Example: normalizedTime 0.5 on a 2.0 s state gives 1.0 s.
        seconds = state.normalizedTime * state.length;
        return true;
    }

    internal void PlayRest()
    {
        if (_animator == null) return;
        CancelPendingLock();
        _reloadClockState = 0;
        _animator.speed = 1f;
        // Trigger rigs without a Rest state are left alone.
        if (_hasReloadTrigger && !_hasRest) return;
        _animator.Play(RestHash, 0, 0f);
    }

    /// <summary>Sets a bool parameter on the rig. False means the prop has no such parameter.</summary>
    internal bool SetBool(string name, bool value)
    {
        if (!TryResolveParameter(ref _boolParameters, name, AnimatorControllerParameterType.Bool, out int hash)) return false;
        _animator.SetBool(hash, value);
        return true;
    }

    /// <summary>
    /// Sets a trigger parameter on the rig. False means the prop has no such parameter.
    /// </summary>
    internal bool SetTrigger(string name)
    {
        if (!TryResolveParameter(ref _triggerParameters, name, AnimatorControllerParameterType.Trigger, out int hash)) return false;
        _animator.SetTrigger(hash);
        return true;
    }

    /// <summary>
    /// Resolves a parameter name of the given type to its hash and caches the result per name, also when
    /// the parameter is missing. Nothing is cached before the animator is initialized.
    /// </summary>
    private bool TryResolveParameter(ref Dictionary<string, int> cache, string name, AnimatorControllerParameterType type, out int hash)
    {
        hash = MissingParameter;
        if (_animator == null || string.IsNullOrEmpty(name)) return false;
        // Built lazily with ordinal keys, so names are case-sensitive.
        cache ??= new Dictionary<string, int>(System.StringComparer.Ordinal);
        if (!cache.TryGetValue(name, out hash))
        {
            // Nothing is cached before initialization, so a later call retries the lookup.
            if (!_animator.isInitialized) return false;
            hash = MissingParameter;
            int candidate = Animator.StringToHash(name);
            foreach (AnimatorControllerParameter parameter in _animator.parameters)
            {
                // A name that exists with a different parameter type counts as missing.
                if (parameter.type != type || parameter.nameHash != candidate) continue;
                hash = candidate;
                break;
            }
            // Misses are cached too, so an unknown name is scanned only once.
            cache[name] = hash;
        }
        return hash != MissingParameter;
    }

    private IEnumerator LockAfterFire()
    {
        yield return new WaitForSeconds(_fireLength);
        // The handle is cleared before the play, so CancelPendingLock never stops a finished
        // routine.
        _lockRoutine = null;
        if (_animator != null) _animator.Play(LockedHash, 0, 0f);
    }

    private void CancelPendingLock()
    {
        if (_lockRoutine == null) return;
        StopCoroutine(_lockRoutine);
        _lockRoutine = null;
    }
}
