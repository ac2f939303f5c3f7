/*
 * Holds the presentation fields and the lifecycle that binds the driver to its weapon. Initialize
 * creates the state and registers the driver in Live. Each frame, Update hands a
 * ChainsawPresentationFrame to PresentationApply, which steps every visual in a fixed order.
 * OnEquipped, OnHolderLost, OnDespawned and CancelAll reset state, contacts, bar pose and lift at
 * holder and round boundaries, and the host broadcasts after its cancels. The Presentation*
 * contact methods turn contact results into blood, impact effects and contact audio ticks, while
 * PresentationStop and PresentationEndContact undo them.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// ChainsawDriver render half. It owns Unity objects, audio sources and blood/VFX visuals.
internal sealed partial class ChainsawDriver
{
    private const string _fxRevvingBool = "Revving";
    private const string _fxPullTrigger = "Pull";
    private const float _fxFpReassertSeconds = 0.5f;
    private const float _fxMaxDistance = 30f;
    private const float _fxMinPullDuration = 0.05f;
    /// <summary>
    /// A pull that ends up to 0.25 s before its duration counts as complete, and its sound is not
    /// faded.
    /// </summary>
    private const float _fxPullCompleteSlackSeconds = 0.25f;
    private const float _fxPullFadeRate = 12.5f;
    private const float _fxPullAnimationSeconds = 1.4f;
    /// <summary>
    /// Cadence passed to WeaponCreatureBlood.BeginSpray when a spray stream opens.
    /// </summary>
    private const float _fxSprayCadenceSeconds = 0.7f;
    private const string _fxBloodChannel = "chainsaw";

    private static bool _fxClipsResolved;
    private static AudioClip _fxIdleLoopClip;
    private static AudioClip _fxRunningLoopClip;
    private static AudioClip _fxRevClip;
    private static AudioClip _fxPullCatchClip;
    private static AudioClip _fxPullFailClip;

    private CyviMexBase _fxWeapon;
    private AudioSource _fxIdleSource;
    private AudioSource _fxRunningSource;
    private AudioSource _fxAccelSource;
    private AudioSource _fxPullSource;
    private ChainsawAudioMix _fxMix;
    private float _fxLastContactAt = float.NegativeInfinity;
    private bool _fxPullFading;
    private bool _fxLoopsStopPending;
    private bool _fxAccelStopPending;
    private bool _fxPullStopPending;

    private const string _fxContactChildName = "ZENRIRIX_ChainsawContact";
    private ChainsawContactSaw _fxContact;
    private AudioSource[] _fxContactSources;
    private bool[] _fxContactStopPending;
    /// <summary>
    /// Per-material "no clip" log flags, static and therefore shared by every driver.
    /// </summary>
    private static readonly bool[] _fxContactMissingLogged = new bool[5];
    /// <summary>
    /// Index, 0 or 1, of the contact source acting as the current voice. The other source carries
    /// the tail.
    /// </summary>
    private int _fxContactVoice;
    private PlayerControllerB _fxContactHolder;
    private Collider _fxProbeCollider0;
    private Collider _fxProbeCollider1;
    private ChainsawContactMaterial _fxProbeMaterial0;
    private ChainsawContactMaterial _fxProbeMaterial1;
    private int _fxProbeNextSlot;
    private GameObject _fxContactChild;
    private int _fxContactSwitches;
    private ChainsawContactVfx _fxContactVfx;
    /// <summary>
    /// Static, so a world-contact effect failure is logged only once across all drivers.
    /// </summary>
    private static bool _fxWorldContactFailureLogged;

    private bool _fxStarted;

    // 3P mirror.
    private WeaponPropAnimation _fxProp;
    private bool _fxPropRevving;
    private PlayerControllerB _fxTpHolder;
    private bool _fxTpRevving;
    private bool _fxTpSent;
    // 1P mirror: owner's own copy of own state.
    private PlayerControllerB _fxFpHolder;
    private bool _fxFpRevving;
    private float _fxNextFpAssertAt;

    private bool _fxPulling;
    private float _fxPullElapsed;
    private float _fxPullDuration;
    private ChainsawPullPresentation _fxPull;
    private bool _fxTpPullActive;
    // Third-person lift mirror.
    private PlayerControllerB _fxLiftHolder;
    private byte _fxLiftSent;
    private float _fxLiftRefreshAt;

    private const float _fxBloodAvailableRecheckSeconds = 1f;
    private const float _fxBarRootRetrySeconds = 0.5f;

    private ChainsawSprayPose _fxSprayPose;
    private int _fxSprayKey;
    private EnemyAI _fxSprayEnemy;
    private PlayerControllerB _fxSprayHolder;
    private Vector3 _fxSprayContact;
    private Vector3 _fxSprayDirection;
    private bool _fxSprayOwnerPose;
    private Transform _fxSprayOwnerBone;
    private Vector3 _fxSprayOwnerLocalOrigin;
    private float _fxSprayInterval;
    private bool _fxSprayRevSeen;
    private int _fxSprayPolledFrame = -1;
    private float _fxSprayContactAt = -1f;

    private int _fxWoundKey;
    private EnemyAI _fxWoundEnemy;
    private PlayerControllerB _fxWoundHolder;
    private Transform _fxWoundAnchor;
    private Vector3 _fxWoundLocalPoint;
    private float _fxWoundInterval;
    private float _fxWoundAt = -1f;
    private bool _fxWoundRevSeen;

    // Bar blood: tint and decal share the same amount.
    private float _fxBloodTint;
    private bool _fxBloodAvailable;
    private float _fxBloodAvailableAt = float.NegativeInfinity;
    private int _fxBarBloodSerial;
    private float _fxBarBloodRoll;
    private _fxBarBloodVisual _fxBarWorld;
    private _fxBarBloodVisual _fxBarFp;
    private float _fxBarRootSearchAt = float.NegativeInfinity;

    private void PresentationInit(CyviMexBase weapon)
    {
        _fxWeapon = weapon;
        // A null weapon leaves everything unbound, and PresentationApply then returns early.
        if (weapon == null)
            return;
        _fxResolveClips();
        GameObject host = weapon.gameObject;
        // Sources are created only when missing, so a repeated call reuses them. Clearing
        // _fxStarted makes the next frame take a fresh pull baseline.
        if (_fxIdleSource == null)
            _fxIdleSource = _fxCreateSource(host, true);
        if (_fxRunningSource == null)
            _fxRunningSource = _fxCreateSource(host, true);
        if (_fxAccelSource == null)
            _fxAccelSource = _fxCreateSource(host, false);
        if (_fxPullSource == null)
            _fxPullSource = _fxCreateSource(host, false);
        _fxStarted = false;
    }

    private void PresentationApply(ChainsawPresentationFrame frame)
    {
        if (_fxWeapon == null)
            return;
        ChainsawState state = frame.State;
        PlayerControllerB holder = frame.Holder;
        bool equipped = frame.Equipped;
        // revving is forced false while not equipped, even if the replicated state says otherwise.
        bool revving = equipped && state.Revving;
        if (!_fxStarted)
        {
            // First frame for this holder: adopt the current pull state as the baseline.
            _fxStarted = true;
            _fxPulling = state.Pulling;
            // The pull presentation tracker starts from default along with the baseline.
            _fxPull = default;
        }
        // Audio goes first, because it runs the pending stops from the previous frame.
        _fxApplyAudio(in state, equipped, frame.HostCutIntervalSeconds);
        // The contact loop may sound only while the engine sound resolves to Running.
        _fxApplyContact(in frame, ChainsawRules.ResolveEngineSound(in state, equipped) == ChainsawEngineSound.Running);
        _fxContactVfx?.Tick(Time.time, equipped, revving, frame.HostCutIntervalSeconds);
        _fxApplyWorldProp(revving);
        _fxApplyThirdPerson(holder, revving);
        // An unequipped saw shows a lift of 0.
        _fxApplyTpLift(holder, equipped ? frame.Lift : (byte)0);
        _fxApplyFirstPerson(frame.IsLocalHolder ? holder : null, equipped, revving);
        _fxApplyPull(in state, holder, frame.IsLocalHolder, frame.OwnerPending, frame.StateKnown);
        _fxStepSpray(holder, equipped, revving, frame.HostCutIntervalSeconds);
        _fxStepWound(holder, equipped, revving);
        _fxApplyBarBlood(frame.BarBloody, frame.IsLocalHolder);
    }

    private void PresentationStop()
    {
        // Full teardown for despawn: sources stop at once, contact, spray, wound and bar blood
        // end, each animation mirror is told to stop, and the mirror caches are cleared so a reuse
        // starts fresh.
        _fxStopVoice(_fxIdleSource);
        _fxStopVoice(_fxRunningSource);
        _fxStopVoice(_fxAccelSource);
        _fxStopVoice(_fxPullSource);
        _fxMix = default;
        _fxLastContactAt = float.NegativeInfinity;
        _fxPullFading = false;
        _fxLoopsStopPending = false;
        _fxAccelStopPending = false;
        _fxPullStopPending = false;
        _fxResetContact("despawn");
        _fxContactVfx?.Teardown(ChainsawContactVfxLifecycle.Despawned);
        _fxEndSpray("despawn");
        _fxEndWound("despawn");
        _fxResetBarBlood();

        if (_fxWeapon != null)
        {
            WeaponFirstPersonAnimation.ReleaseChainsawCreatureContact(_fxWeapon);
            WeaponPropAnimation p = _fxWeapon.PropAnimation;
            if (p != null)
                p.SetBool(_fxRevvingBool, false);
            if (_fxTpHolder != null && _fxTpSent)
                WeaponThirdPersonAnimation.OnNativeContinuousState(_fxWeapon, _fxTpHolder, false);
            if (_fxLiftHolder != null && _fxLiftSent != 0)
                WeaponThirdPersonAnimation.OnNativeChainsawLift(_fxWeapon, _fxLiftHolder, 0f);
            if (_fxFpHolder != null)
            {
                WeaponFirstPersonAnimation.SetContinuousFiring(_fxWeapon, _fxFpHolder, false);
                WeaponFirstPersonAnimation.SetChainsawRevving(_fxWeapon, _fxFpHolder, false);
            }
            if (_fxPulling)
                WeaponFirstPersonAnimation.OnWeaponReloadEnded(_fxWeapon);
            _fxEndTpPull();
        }
        _fxProp = null;
        _fxPropRevving = false;
        _fxTpHolder = null;
        _fxTpRevving = false;
        _fxTpSent = false;
        _fxTpPullActive = false;
        _fxLiftHolder = null;
        _fxLiftSent = 0;
        _fxLiftRefreshAt = 0f;
        _fxFpHolder = null;
        _fxFpRevving = false;
        _fxPulling = false;
        _fxPull = default;
        _fxStarted = false;
    }

    private void PresentationContact()
    {
        // _fxLastContactAt feeds the engine mix's contact input. Only the local holder also gets
        // the first-person contact tick.
        _fxLastContactAt = Time.time;
        if (_fxWeapon == null)
            return;
        PlayerControllerB holder = _fxWeapon.playerHeldBy;
        if (holder != null && holder == LocalPlayerLookup.Resolve())
            WeaponFirstPersonAnimation.NoteChainsawContactTick(_fxWeapon, holder);
    }

    private void PresentationCreatureContact(EnemyAI enemy, Collider collider, Transform bone, Vector3 localPoint,
        Vector3 point, Vector3 normal, ImpactMaterial material, Color tint, float cutIntervalSeconds)
    {
        // Creature blood plays only when the material bleeds, blood is available and PlayAt
        // succeeds. Otherwise the generic creature impact plays, so non-bleeding materials still
        // get an effect.
        bool bleeds = ImpactMaterialCatalog.Bleeds(material);
        ChainsawContactRules.BloodSprayDirection(normal.x, normal.y, normal.z, out float sdx, out float sdy, out float sdz);
        Vector3 sprayDir = new(sdx, sdy, sdz);

        if (!(bleeds && WeaponCreatureBlood.IsAvailable && WeaponCreatureBlood.PlayAt(enemy, material, tint, _fxBloodPoint(point, true), sprayDir)))
            WeaponHostingApi.PlayCreatureImpact(point, normal, collider, _fxBloodChannel);

        if (_fxWeapon == null)
            return;
        _fxContact.NoteCreatureTick(Time.time, ChainsawContactAudioRules.CreatureMaterial(_fxCreatureSurface(material)));
        PlayerControllerB holder = _fxWeapon.playerHeldBy;
        if (bleeds && enemy != null)
        {
            // The route selects a continuous spray stream, an anchored wound, or neither, in which
            // case the missing streams are recorded.
            ChainsawBloodRoute route = ChainsawWoundRules.ResolveBloodRoute(bleeds, WeaponCreatureBlood.WoundsAvailable, WeaponCreatureBlood.StreamsAvailable);
            if (route == ChainsawBloodRoute.Stream) _fxSprayTick(enemy, bone, holder, localPoint, point, normal, sprayDir, tint, cutIntervalSeconds);
            else
            {
                if (route == ChainsawBloodRoute.Wound) _fxWoundTick(enemy, bone, holder, localPoint, point, normal, tint, cutIntervalSeconds);
                else WeaponCreatureBlood.NoteStreamsUnavailable(_fxBloodChannel);
            }
        }
    }

    private void PresentationContactPose(in ChainsawContactEvent contact, bool fromHost)
    {
        if (_fxWeapon == null)
            return;
        PlayerControllerB holder = _fxWeapon.playerHeldBy;
        if (holder == null)
            return;
        // Host events use the host's own tuning interval, and received events use the interval the
        // host last reported.
        float interval = ChainsawRules.ResolveHostCutInterval(fromHost, Tuning.DamageTickInterval, _hostCutIntervalSeconds);
        // The first-person pose goes only to the local holder and only when a point resolves. The
        // third-person pose gets the kind's scale on every call.
        if (holder == LocalPlayerLookup.Resolve() && _fxContactPosePoint(in contact, out Vector3 point))
            WeaponFirstPersonAnimation.NoteChainsawContactPose(_fxWeapon, holder, contact.Kind, point, interval);
        WeaponThirdPersonAnimation.OnNativeChainsawContact(_fxWeapon, holder, ChainsawContactRules.ContactPoseKindScale(contact.Kind), interval);
    }

    private void PresentationWorldContact(WeaponWorldImpactFamily family, int surfaceIndex, Vector3 point,
        Vector3 normal, Vector3 strike, WeaponWorldContactKind kind)
    {
        // World marks and debris are decorations: a failure must not skip the contact sound below.
        try
        {
            WeaponImpactEffects.PlayChainsawWorldContact(point, normal, family, kind, strike);
            if (_fxWeapon != null)
                (_fxContactVfx ??= new ChainsawContactVfx()).OnWorldContact(Time.time, family, point, normal, strike);
        }
        catch (Exception e)
        {
            if (!_fxWorldContactFailureLogged)
            {
                _fxWorldContactFailureLogged = true;
                BetterArmory.Plugin.Log?.LogWarning($"[Chainsaw] World contact effect failed (logged once): {e}");
            }
        }
        if (_fxWeapon == null)
            return;
        _fxContact.NoteWorldTick(Time.time, WorldContactMaterial(family, surfaceIndex));
    }

    private void PresentationEndContact(string reason)
    {
        _fxEndSpray(reason);
        _fxEndWound(reason);
        _fxResetContact(reason);
        // Reason strings map to lifecycles: "round" and "destroyed" have their own, and anything
        // else counts as holder lost.
        _fxContactVfx?.Teardown(reason == "round" ? ChainsawContactVfxLifecycle.RoundReset : reason == "destroyed" ? ChainsawContactVfxLifecycle.Destroyed : ChainsawContactVfxLifecycle.HolderLost);
        if (_fxWeapon == null)
            return;
        WeaponFirstPersonAnimation.ReleaseChainsawCreatureContact(_fxWeapon);
        PlayerControllerB holder = _fxWeapon.playerHeldBy;
        WeaponThirdPersonAnimation.ReleaseChainsawContact(_fxWeapon, holder);
        // A previous third-person holder that differs from the current one also gets its contact
        // released.
        if (_fxTpHolder != null && _fxTpHolder != holder)
            WeaponThirdPersonAnimation.ReleaseChainsawContact(_fxWeapon, _fxTpHolder);
    }

    private void PresentationPlayerContact(ulong victimClientId, Vector3 point, Vector3 normal)
    {
        // Player slashes need wounds to be available. The slash key comes from the weapon and
        // victim ids, and the plane follows the visible bar when one is found.
        if (_fxWeapon == null || !WeaponCreatureBlood.WoundsAvailable)
            return;
        WeaponCreatureBlood.PlaySlash(
            ChainsawWoundRules.PlayerSlashKey(_fxWeapon.NetworkObjectId, victimClientId),
            point, _fxWoundDirection(normal, true), Color.clear, 1f);
    }

    private void PresentationReleaseBarBlood() => _fxResetBarBlood();

    private ChainsawTuning Tuning
    {
        get
        {
            // Falls back to the static default tuning when the weapon or its chainsaw config is
            // missing.
            WeaponConfig config = _weapon != null ? _weapon.Config : null;
            if (config == null || config.Chainsaw == null)
                return FallbackTuning;
            return config.Chainsaw;
        }
    }

    internal void Initialize(CyviMexBase weapon)
    {
        // A null weapon, or a second call once bound, is ignored.
        if (weapon == null || _weapon != null)
            return;
        _weapon = weapon;
        // State is created only when no snapshot arrived first, because OnStateReceived can fill
        // _state before the weapon is bound.
        if (!_hasState)
        {
            ChainsawTuning t = Tuning;
            // The third argument is whether the tuning allows a pull to fail at all.
            _state = ChainsawRules.CreateUnstarted(t.RevBudgetSeconds, t.PullDurationSeconds, t.PullFailChance > 0f, t.PullsToStart);
            _hasState = true;
        }
        if (!Live.Contains(this))
            Live.Add(this);
        PresentationInit(weapon);
    }

    internal void OnEquipped()
    {
        // Every equip forgets the previous bar pose and lift. For the local holder, the sequence
        // catches up to the host's ack and the next bar pose may go out at once.
        ForgetBarPose();
        ResetLift(IsServerAuthority());
        if (_weapon == null || !IsLocalHolder())
            return;
        // The short cast makes the comparison wrap-safe. For example, AckSeq 2 and _localSeq 65534
        // give 4, so the local sequence jumps forward.
        if ((short)(_state.AckSeq - _localSeq) > 0)
            _localSeq = _state.AckSeq;
        _predictedAt = float.NegativeInfinity;
        _nextBarPoseSendAt = 0f;
    }

    internal void OnHolderLost(ChainsawCancelReason reason)
    {
        if (_weapon == null)
            return;
        bool server = IsServerAuthority();
        CancelState(reason, server);
        ForgetBarPose();
        ResetLift(server);
        PresentationEndContact("holder-lost");
        // The host broadcasts at once, so clients see the cancel without waiting for a heartbeat.
        if (server)
            ServerBroadcast(Time.time);
    }

    internal void OnDespawned()
    {
        PresentationStop();
        ChainsawRules.Cancel(ref _state, ChainsawCancelReason.Despawn);
        NetworkManager nm = NetworkManager.Singleton;
        // Only non-host peers note a local cancel on the bar blood gate.
        if (nm == null || !nm.IsServer)
        {
            ChainsawContactRules.NoteLocalCancel(ref _barBloodGate, Time.time);
        }
        Live.Remove(this);
        ForgetContacts();
        ForgetBarPose();
        ResetLift(false);
        // BoneCache is static, so this drops cached bones for every driver.
        BoneCache.Clear();
        _worldNoise = default;
        _lastWorldMarkPoint = NoWorldMark;
        _hostCutIntervalSeconds = 2f;
    }

    internal static void CancelAll(ChainsawCancelReason reason)
    {
        BoneCache.Clear();
        // Walks Live backward so destroyed entries, which compare equal to null, can be removed in
        // place.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            ChainsawDriver d = Live[i];
            if (d == null)
            {
                Live.RemoveAt(i);
                continue;
            }
            d.CancelForRound(reason);
        }
    }

    private void CancelForRound(ChainsawCancelReason reason)
    {
        // Does everything OnHolderLost does, and also forgets contacts, noise and the world mark
        // point.
        if (_weapon == null)
            return;
        bool server = IsServerAuthority();
        CancelState(reason, server);
        ForgetContacts();
        ForgetBarPose();
        ResetLift(server);
        _worldNoise = default;
        _lastWorldMarkPoint = NoWorldMark;
        PresentationEndContact("round");
        if (server)
            ServerBroadcast(Time.time);
    }
}
