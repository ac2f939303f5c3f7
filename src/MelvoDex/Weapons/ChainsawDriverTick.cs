/*
 * Builds the cut geometry for each tick and provides the geometry helpers, layer masks and HUD
 * readout. ResolveCutAxis tries the local first-person bar, then a remote holder's accepted owner
 * pose, then the world model's bar transforms. SelectCutAxisSource picks among them, with Eye
 * meaning a segment projected along the view. It also records whether the owner's sent eye
 * replaces the host's. Rejected poses and eye fallbacks are logged with per-holder, per-reason
 * throttles. PruneContacts drops first-contact timestamps that would already count as new.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// ChainsawDriver tick and cut-geometry half.
internal sealed partial class ChainsawDriver
{
    private void ResolveCutAxis(PlayerControllerB holder, bool holderIsLocal, float tipPad, float interval, float now, out CutAxis axis)
    {
        Camera cam = holder.gameplayCamera;
        // Without a gameplay camera the holder's body transform is the view and BodyView is set.
        bool body = cam == null;
        Transform view = body ? holder.transform : cam.transform;
        Vector3 eye = view.position;
        Vector3 forward = view.forward;
        Vector3 barBase = eye;
        Vector3 barTip = eye;
        // Each successful capsule attempt overwrites barBase and barTip. The world bar is tried
        // only when neither the first-person bar nor the owner pose resolved.
        bool fpBarVerified = holderIsLocal &&
                        WeaponFirstPersonAnimation.TryGetFirstPersonChainsawBar(_weapon, out Vector3 fpBase, out Vector3 fpTip) &&
                        TryBarCutCapsule(fpBase, fpTip, tipPad, out barBase, out barTip);
        bool ownerPoseAccepted = !holderIsLocal &&
                          JudgeOwnerBarPose(holder, !body, eye, now) == ChainsawBarPoseVerdict.Accepted &&
                          TryBarCutCapsule(_barPoseBase, _barPoseTip, tipPad, out barBase, out barTip);
        bool worldBarFound = false;
        bool worldbarResolved = false;
        ChainsawCutAxisSource source;
        ChainsawBarPoseEyeVerdict eyeVerdict;
        bool ownerEye;
        if (!fpBarVerified && !ownerPoseAccepted)
        {
            bool probeDue = now >= _nextWorldBarSearchAt;
            worldBarFound = TryResolveWorldBar(probeDue, out Vector3 worldBase, out Vector3 worldTip);
            // A failed search waits one tick interval, at least 0.05 s, before searching again.
            if (probeDue && !worldBarFound)
                _nextWorldBarSearchAt = now + Mathf.Max(interval, _fxMinPullDuration);
            worldbarResolved = worldBarFound && TryBarCutCapsule(worldBase, worldTip, tipPad, out barBase, out barTip);
        }
        source = ChainsawCutAxisRules.SelectCutAxisSource(holderIsLocal, fpBarVerified, ownerPoseAccepted, worldbarResolved);
        // The owner's eye is judged only for the OwnerPose source.
        eyeVerdict = source == ChainsawCutAxisSource.OwnerPose ? JudgeOwnerEye(holder, !body, eye, forward, now) : ChainsawBarPoseEyeVerdict.BarRefused;
        ownerEye = ChainsawCutAxisRules.UsesOwnerEye(source, eyeVerdict);
        if (source == ChainsawCutAxisSource.Eye)
        {
            ChainsawRules.ResolveEyeFallbackBar(eye.x, eye.y, eye.z, forward.x, forward.y, forward.z, tipPad,
                out float sbx, out float sby, out float sbz, out float stx, out float sty, out float stz);
            barBase = new Vector3(sbx, sby, sbz);
            barTip = new Vector3(stx, sty, stz);
            NoteEyeFallback(holder, holderIsLocal, worldBarFound, now);
        }
        else
        {
            // Leaving the eye fallback re-arms its log for the same holder, still subject to the
            // five-second throttle.
            _eyeFallbackLoggedFor = null;
        }
        axis = new CutAxis
        {
            Source = source,
            BodyView = body,
            OwnerEye = ownerEye,
            Eye = ownerEye ? _barPoseEye : eye,
            Forward = ownerEye ? _barPoseForward.normalized : forward,
            Start = barBase,
            End = barTip,
        };
    }

    private static bool TryBarCutCapsule(Vector3 barBase, Vector3 barTip, float tipPad,
        out Vector3 start, out Vector3 end)
    {
        bool found = ChainsawRules.TryResolveBarCutCapsule(barBase.x, barBase.y, barBase.z, barTip.x, barTip.y, barTip.z, tipPad,
            out float sx, out float sy, out float sz, out float ex, out float ey, out float ez);
        start = new Vector3(sx, sy, sz);
        end = new Vector3(ex, ey, ez);
        return found;
    }

    private ChainsawBarPoseVerdict JudgeOwnerBarPose(PlayerControllerB holder, bool hasEye, Vector3 eye, float now)
    {
        // Without a host camera the base is the origin, and an accepted verdict becomes
        // FarFromEye, so a body-view holder never uses the owner pose.
        Vector3 origin = hasEye ? eye : _barPoseBase;
        ChainsawBarPoseVerdict verdict = ChainsawCutAxisRules.JudgeBarPose(
            _hasBarPose, _barPoseSender == holder.actualClientId, now - _barPoseReceivedAt,
            _barPoseBase.x, _barPoseBase.y, _barPoseBase.z, _barPoseTip.x, _barPoseTip.y, _barPoseTip.z,
            origin.x, origin.y, origin.z);
        if (!hasEye && verdict == ChainsawBarPoseVerdict.Accepted)
            verdict = ChainsawBarPoseVerdict.FarFromEye;
        // Missing and Stale verdicts are not logged.
        if (verdict != ChainsawBarPoseVerdict.Accepted && verdict != ChainsawBarPoseVerdict.Missing && verdict != ChainsawBarPoseVerdict.Stale)
            NoteBarPoseRejection(holder, verdict, now, hasEye, eye);
        return verdict;
    }

    // One line per rejection reason, throttled per reason. A new holder starts a fresh budget.
    private void NoteBarPoseRejection(PlayerControllerB holder, ChainsawBarPoseVerdict verdict, float now, bool hasEye, Vector3 eye)
    {
        ulong id = holder.playerClientId;
        if (id != _barPoseLogHolder)
        {
            _barPoseLogHolder = id;
            Array.Clear(_barPoseLogAt, 0, _barPoseLogAt.Length);
        }
        int bit = (byte)verdict;
        // The verdict's byte value indexes the throttle array, and a value of 7 or more is never
        // logged.
        if ((uint)bit >= (uint)_barPoseLogAt.Length || now < _barPoseLogAt[bit])
            return;
        _barPoseLogAt[bit] = now + BarPoseRejectionLogSeconds;
        CultureInfo c = CultureInfo.InvariantCulture;
        float barLength = Vector3.Distance(_barPoseBase, _barPoseTip);
        // The eye distance is NaN when the host has no camera.
        float eyeMiss = hasEye ? Vector3.Distance(_barPoseBase, eye) : float.NaN;
        BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] owner bar pose rejected holder=" + id.ToString(c) +
            " reason=" + ChainsawCutAxisRules.BarPoseVerdictLogName(verdict) +
            " length=" + barLength.ToString("F3", c) + " eye=" + eyeMiss.ToString("F3", c));
    }

    private ChainsawBarPoseEyeVerdict JudgeOwnerEye(PlayerControllerB holder, bool hasHostEye, Vector3 hostEye, Vector3 hostForward, float now)
    {
        ChainsawBarPoseEyeVerdict verdict = ChainsawCutAxisRules.JudgeBarPoseEye(
            ChainsawBarPoseVerdict.Accepted, hasHostEye, _barPoseEyeVisible,
            _barPoseEye.x, _barPoseEye.y, _barPoseEye.z, _barPoseForward.x, _barPoseForward.y, _barPoseForward.z,
            hostEye.x, hostEye.y, hostEye.z, hostForward.x, hostForward.y, hostForward.z,
            _barPoseBase.x, _barPoseBase.y, _barPoseBase.z);
        if (verdict != ChainsawBarPoseEyeVerdict.Accepted && verdict != ChainsawBarPoseEyeVerdict.BarRefused && verdict != ChainsawBarPoseEyeVerdict.NoHostEye)
            NoteBarPoseEyeRejection(holder, verdict, now, hostEye, hostForward);
        return verdict;
    }

    // Same shape as the bar throttle: fresh budget per holder, max one line per reason per five seconds.
    private void NoteBarPoseEyeRejection(PlayerControllerB holder, ChainsawBarPoseEyeVerdict verdict, float now, Vector3 hostEye, Vector3 hostForward)
    {
        ulong id = holder.playerClientId;
        if (id != _barPoseEyeLogHolder)
        {
            _barPoseEyeLogHolder = id;
            Array.Clear(_barPoseEyeLogAt, 0, _barPoseEyeLogAt.Length);
        }
        int bit = (byte)verdict;
        if ((uint)bit >= (uint)_barPoseEyeLogAt.Length || now < _barPoseEyeLogAt[bit])
            return;
        _barPoseEyeLogAt[bit] = now + BarPoseRejectionLogSeconds;
        CultureInfo c = CultureInfo.InvariantCulture;
        float offset = Vector3.Distance(_barPoseEye, hostEye);
        float reach = Vector3.Distance(_barPoseBase, _barPoseEye);
        float dot = Vector3.Dot(_barPoseForward.normalized, hostForward.normalized);
        BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] owner eye rejected holder=" + id.ToString(c) +
            " reason=" + ChainsawCutAxisRules.BarPoseEyeVerdictLogName(verdict) +
            " eye=" + offset.ToString("F3", c) + " bar=" + reach.ToString("F3", c) + " dot=" + dot.ToString("F3", c));
    }

    private void NoteEyeFallback(PlayerControllerB holder, bool holderIsLocal, bool worldBarFound, float now)
    {
        // Logs once per stretch of fallback per holder, and not more than every five seconds for
        // the same holder even across stretches. The reason says which bar sources failed.
        if (_eyeFallbackLoggedFor == holder)
            return;
        ulong id = holder.playerClientId;
        if (_eyeFallbackLogHolder == holder && now < _eyeFallbackNextLogAt)
            return;
        _eyeFallbackLoggedFor = holder;
        _eyeFallbackLogHolder = holder;
        _eyeFallbackNextLogAt = now + BarPoseRejectionLogSeconds;
        string reason = holderIsLocal
            ? (worldBarFound ? "fp-missing,world-bar-degenerate" : "fp-missing,world-bar-missing")
            : (worldBarFound ? "world-bar-degenerate" : "world-bar-missing");
        BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXChainsaw] cut axis fallback=eye holder={id.ToString(CultureInfo.InvariantCulture)} reason={reason}");
    }

    // Depth along the view is directional (along Forward), not spherical distance from Eye.
    private static float DepthAlongView(in CutAxis axis, Vector3 point) => ChainsawContactRules.DepthAlongView(
        axis.Eye.x, axis.Eye.y, axis.Eye.z, axis.Forward.x, axis.Forward.y, axis.Forward.z, point.x, point.y, point.z);

    private static UnityEngine.Quaternion HolderViewRotation(PlayerControllerB holder)
    {
        Camera cam = holder.gameplayCamera;
        // Uses the camera rotation, or the body rotation when there is no camera.
        return cam != null ? cam.transform.rotation : holder.transform.rotation;
    }

    private bool TryResolveWorldBar(bool search, out Vector3 barBase, out Vector3 barTip)
    {
        // Name lookups run only when search is true. Found transforms stay cached until destroyed.
        if (search && _weapon != null)
        {
            if (_barBase == null)
                _barBase = WeaponPropAnimation.FindDescendantByExactName(_weapon.transform, BarBaseName);
            if (_barTip == null)
                _barTip = WeaponPropAnimation.FindDescendantByExactName(_weapon.transform, BarTipName);
        }
        if (_barBase == null || _barTip == null)
        {
            barBase = Vector3.zero;
            barTip = Vector3.zero;
            return false;
        }
        barBase = _barBase.position;
        barTip = _barTip.position;
        return true;
    }

    // Pulls the probe's start back toward the eye plane so the world probe also covers the bar's near end.
    private static void ResolveWorldProbeSegment(in CutAxis axis, out Vector3 start, out Vector3 end)
    {
        start = axis.Start;
        end = axis.End;
        Vector3 delta = end - start;
        float length = delta.magnitude;
        // Skipped for body view or a near-zero bar. Otherwise the start moves back along the bar
        // by PullBackToEyePlane's amount, with 1 as its last argument.
        if (axis.BodyView || !(length > WorldSurfaceEpsilon))
            return;
        Vector3 dir = delta / length;
        Vector3 eye = axis.Eye;
        float pullBack = ChainsawRules.PullBackToEyePlane(start.x, start.y, start.z, dir.x, dir.y, dir.z, eye.x, eye.y, eye.z, 1f);
        start -= dir * pullBack;
    }

    private bool TryResolveVisibleBar(bool search, out Vector3 barBase, out Vector3 barTip)
    {
        barBase = Vector3.zero;
        barTip = Vector3.zero;
        CyviMexBase w = _weapon;
        PlayerControllerB holder = w != null ? w.playerHeldBy : null;
        if (holder == null)
            return false;
        // The local holder uses the first-person bar. Everyone else uses the world bar.
        if (holder == LocalPlayerLookup.Resolve() && WeaponFirstPersonAnimation.TryGetFirstPersonChainsawBar(w, out barBase, out barTip))
            return true;
        return TryResolveWorldBar(search, out barBase, out barTip);
    }

    private Transform ResolveWorldModelRoot(bool search)
    {
        // The world model root is the parent of BarBase.
        if (_barBase == null && search && _weapon != null)
            _barBase = WeaponPropAnimation.FindDescendantByExactName(_weapon.transform, BarBaseName);
        return _barBase != null ? _barBase.parent : null;
    }

    private void PruneContacts(float now, float interval)
    {
        // An entry is removed once IsFirstContact would already call a contact new at this time,
        // since keeping it changes nothing. Destroyed enemy keys are removed too.
        if (_contactTimes.Count > 0)
        {
            ContactPruneScratch.Clear();
            foreach (KeyValuePair<EnemyAI, float> entry in _contactTimes)
            {
                if (entry.Key == null || ChainsawRules.IsFirstContact(true, entry.Value, now, interval))
                    ContactPruneScratch.Add(entry.Key);
            }
            for (int i = 0; i < ContactPruneScratch.Count; i++)
                _contactTimes.Remove(ContactPruneScratch[i]);
            ContactPruneScratch.Clear();
        }
        if (_playerContactTimes.Count > 0)
        {
            PlayerPruneScratch.Clear();
            foreach (KeyValuePair<ulong, float> entry in _playerContactTimes)
            {
                if (ChainsawRules.IsFirstContact(true, entry.Value, now, interval))
                    PlayerPruneScratch.Add(entry.Key);
            }
            for (int i = 0; i < PlayerPruneScratch.Count; i++)
                _playerContactTimes.Remove(PlayerPruneScratch[i]);
            PlayerPruneScratch.Clear();
        }
        if (_hittableContactTimes.Count > 0)
        {
            HittablePruneScratch.Clear();
            foreach (KeyValuePair<int, float> entry in _hittableContactTimes)
            {
                if (ChainsawRules.IsFirstContact(true, entry.Value, now, interval))
                    HittablePruneScratch.Add(entry.Key);
            }
            for (int i = 0; i < HittablePruneScratch.Count; i++)
                _hittableContactTimes.Remove(HittablePruneScratch[i]);
            HittablePruneScratch.Clear();
        }
    }

    private static Vector3 ClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 point)
    {
        ChainsawRules.ClosestPointOnSegment(a.x, a.y, a.z, b.x, b.y, b.z, point.x, point.y, point.z,
            out float cx, out float cy, out float cz, out float _);
        return new Vector3(cx, cy, cz);
    }

    private static int EnemiesLayerMask()
    {
        // 0 doubles as "not resolved". If GetMask returns 0, a fixed layer bit is used, which also
        // stops repeated lookups.
        if (_enemiesLayerMask == 0)
        {
            _enemiesLayerMask = LayerMask.GetMask("Enemies");
            if (_enemiesLayerMask == 0)
                _enemiesLayerMask = 1 << 19;
        }
        return _enemiesLayerMask;
    }

    private static int MapHazardsLayerMask()
    {
        if (_mapHazardsLayerMask == 0)
        {
            _mapHazardsLayerMask = LayerMask.GetMask("MapHazards");
            if (_mapHazardsLayerMask == 0)
                _mapHazardsLayerMask = 1 << 21;
        }
        return _mapHazardsLayerMask;
    }

    internal static int WorldContactLayerMask(StartOfRound round)
    {
        // Layer names are resolved once; a missing name gives -1.
        if (!_contactLayersResolved)
        {
            _roomLayer = LayerMask.NameToLayer("Room");
            _collidersLayer = LayerMask.NameToLayer("Colliders");
            _contactLayersResolved = true;
        }
        return ChainsawRules.WorldContactLayerMask(round != null ? round.collidersAndRoomMaskAndDefault : 0, _roomLayer, _collidersLayer);
    }

    public bool TryGetHudReadout(out ChainsawHudReadout readout)
    {
        CyviMexBase w = _weapon;
        PlayerControllerB holder = w != null ? w.playerHeldBy : null;
        // Only the equipped, living local holder gets a readout.
        if (holder == null || holder != LocalPlayerLookup.Resolve() || !w.isHeld || w.isPocketed || holder.isPlayerDead)
        {
            readout = default;
            return false;
        }
        NetworkManager nm = NetworkManager.Singleton;
        // predicted is true on a client when a pull can fail and OwnerAcceptsServer does not yet
        // accept the host's ack. ResolveHud then receives false as its second argument.
        bool predicted = !(nm != null && nm.IsServer)
            && _state.FailPossible
            && !ChainsawRules.OwnerAcceptsServer(_localSeq, _state.AckSeq, Time.time - _predictedAt);
        readout = ChainsawRules.ResolveHud(in _state, !predicted);
        return true;
    }

    private bool HolderValid(PlayerControllerB holder)
    {
        return CyviMexBase.IsValidHolder(_weapon, holder);
    }

    private bool IsLocalHolder()
    {
        PlayerControllerB holder = _weapon != null ? _weapon.playerHeldBy : null;
        PlayerControllerB local = LocalPlayerLookup.Resolve();
        return holder != null && local != null && holder == local;
    }

    private bool IsServerAuthority()
    {
        return CyviMexBase.IsServerAuthority(_weapon);
    }
}
