/*
 * Resets and cancellation shared by the host and client paths, plus the local pull request.
 * ForgetContacts, ForgetBarPose and ResetLift clear per-lease memory. CancelState cancels the
 * replicated state and, on the host, refills the pull count. LocalRequestPull either applies a
 * pull straight to the host's state or predicts it and sends a request.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// ChainsawDriver state and network half.
internal sealed partial class ChainsawDriver
{
    private void ForgetContacts()
    {
        _contactTimes.Clear();
        _playerContactTimes.Clear();
        _hittableContactTimes.Clear();
        ChainsawRules.ResetContactRecords(_contactRecords, ref _nextContactProbeAt);
    }

    // Out of game, round boundary, drop or equip starts a new lease. A packet from the previous one must not cut a fresh run.
    private void ForgetBarPose()
    {
        _hasBarPose = false;
        _barPoseEye = Vector3.zero;
        _barPoseForward = Vector3.zero;
        _barPoseEyeVisible = false;
        _barPoseSender = 0;
        _barPoseReceivedAt = float.NegativeInfinity;
    }

    private void ResetLift(bool broadcast)
    {
        // When broadcasting, the host publishes once before clearing _liftBroadcast. _liftByte is
        // already 0, so clients receive 0.
        _liftByte = 0;
        _liftSent = 0;
        _nextLiftSendAt = 0f;
        _liftSendHeartbeatAt = 0f;
        if (broadcast && _liftBroadcast != 0 && _weapon != null)
            PublishLift(_weapon.playerHeldBy, Time.time);
        _liftBroadcast = 0;
    }

    private ChainsawEvents CancelState(ChainsawCancelReason reason, bool server)
    {
        // ClearsStart is read before Cancel changes the state. On the host, a cancel that clears
        // the start restores PullsToStart from tuning.
        bool clears = ChainsawRules.ClearsStart(in _state, reason);
        ChainsawEvents events = ChainsawRules.Cancel(ref _state, reason);
        if (server && clears)
            _state.PullsToStart = ChainsawRules.ClampPullsToStart(Tuning.PullsToStart);
        if (!server)
        {
            ChainsawContactRules.NoteLocalCancel(ref _barBloodGate, Time.time);
        }
        return events;
    }

    private static ChainsawCancelReason HolderLostReason(PlayerControllerB holder)
    {
        // Reasons are checked in order: no holder, dead, not controlled, then anything else.
        if (holder == null)
            return ChainsawCancelReason.Drop;
        if (holder.isPlayerDead)
            return ChainsawCancelReason.Death;
        if (!holder.isPlayerControlled)
            return ChainsawCancelReason.Disconnect;
        return ChainsawCancelReason.HolderInvalid;
    }

    private void OnDestroy()
    {
        Live.Remove(this);
        PresentationEndContact("destroyed");
        PresentationReleaseBarBlood();
    }

    // ------------------------------------------------------------------
    // Network
    // ------------------------------------------------------------------

    internal void LocalRequestPull()
    {
        CyviMexBase w = _weapon;
        if (w == null || !w.IsSpawned || !IsLocalHolder())
            return;
        PlayerControllerB holder = w.playerHeldBy;
        if (!HolderValid(holder))
            return;
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null && nm.IsServer)
        {
            // Host holding its own saw: mutate the authority directly.
            ChainsawState s = _state;
            ushort seq = _localSeq;
            if (ChainsawRules.OwnerPredictPull(ref s, ref seq) == ChainsawEvents.None)
                return;
            _localSeq = seq;
            ChainsawTuning t = Tuning;
            ChainsawRules.ServerApplyPull(ref _state, true, true, _localSeq, t.PullDurationSeconds, t.PullFailChance, UnityEngine.Random.value, t.PullsToStart);
            _stateDirty = true;
            return;
        }
        if (ChainsawRules.OwnerPredictPull(ref _state, ref _localSeq) == ChainsawEvents.None)
            return;
        ChainsawNet.SendRequest(w.NetworkObjectId, RequestKindPull, true, _localSeq);
        _predictedAt = Time.time;
    }
}
