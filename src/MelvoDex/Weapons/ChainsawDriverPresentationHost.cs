/*
 * Turns contact events into lasting visuals: contact-pose points, release handling, a continuous
 * blood spray stream, anchored wounds and blood on the bar. Spray and wound each track at most one
 * target, keyed by a value built from the weapon's and the enemy's network ids. A contact tick
 * keeps, replaces or opens that target, and per-frame step methods end it when the enemy, holder,
 * equip or rev state no longer fits or the contact is no longer held. The spray origin is pulled
 * by the blood system through the _fxPollSprayPose delegate. Bar blood is stepped once per frame
 * and fed to a world copy and a first-person copy of the bar visual.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MelvoDex.Weapons;

// ChainsawDriver host-result presentation: contact poses, releases, blood spray, wounds and bar blood.
internal sealed partial class ChainsawDriver
{
    private bool _fxContactPosePoint(in ChainsawContactEvent contact, out Vector3 point) {
        // Non-creature events carry a world point. Creature events carry a bone-local point, so
        // the bone path is resolved, and the visible bar's tip is used when that fails.
        if (contact.Kind != ChainsawContactKind.Creature) {
            point = new Vector3(contact.PointX, contact.PointY, contact.PointZ);
            return true;
        }
        return TryResolveCreatureTarget(in contact, out EnemyAI _, out Transform _, out Collider _, out point, out Vector3 _)
            || TryResolveVisibleBar(false, out Vector3 _, out point);
    }

    private void PresentContactRelease(in ChainsawContactEvent contact)
    {
        // A world release only releases the world contact VFX.
        if (contact.Kind == ChainsawContactKind.World)
        {
            _fxContactVfx?.Release(Time.time);
            return;
        }
        if (contact.Kind != ChainsawContactKind.Creature)
            return;
        // Only the release for the creature this wound or spray rides ends it.
        if (_fxWoundKey != 0 && ChainsawContactRules.ReleaseEnds(
                contact.Kind, contact.TargetId, ChainsawContactKind.Creature, _fxEnemyNetworkId(_fxWoundEnemy)))
            _fxEndWound(ChainsawWoundRules.EndReason(ChainsawWoundEnd.Released));
        if (_fxSprayKey != 0 && ChainsawContactRules.ReleaseEnds(
                contact.Kind, contact.TargetId, ChainsawContactKind.Creature, _fxEnemyNetworkId(_fxSprayEnemy)))
            _fxEndSpray("host-released");
    }

    private static ulong _fxEnemyNetworkId(EnemyAI enemy)
    {
        // Returns 0 for a null enemy or one without a NetworkObject.
        if (enemy == null)
            return 0;
        NetworkObject no = enemy.NetworkObject;
        return no != null ? no.NetworkObjectId : 0;
    }

    private Vector3 _fxBloodPoint(Vector3 contact, bool search)
    {
        // ResolveBloodPoint gets whether a bar was found, the bar ends and the contact point.
        // search lets the world bar lookup search for its transforms by name.
        ChainsawContactRules.ResolveBloodPoint(
            TryResolveVisibleBar(search, out Vector3 bb, out Vector3 bt),
            bb.x, bb.y, bb.z, bt.x, bt.y, bt.z,
            contact.x, contact.y, contact.z,
            out float bx, out float by, out float bz);
        return new Vector3(bx, by, bz);
    }

    // ------------------------------------------------------------------
    // Blood spray stream
    // ------------------------------------------------------------------
    private void _fxSprayTick(EnemyAI enemy, Transform bone, PlayerControllerB holder, Vector3 localPoint, Vector3 point, Vector3 normal, Vector3 direction, Color tint, float cutIntervalSeconds)
    {
        float now = Time.time;
        // An open stream whose last poll frame counts as stale is ended before the verdict.
        if (_fxSprayKey != 0 && ChainsawContactRules.IsSprayStreamStale(Time.frameCount, _fxSprayPolledFrame))
            _fxEndSpray("evicted");
        bool held = _fxSprayEnemy != null && ChainsawContactRules.IsContactHeld(now, _fxSprayContactAt, _fxSprayInterval);
        // Keep leaves the stream untouched. Replace verdicts end the old stream here, and the code
        // below opens a new one.
        ChainsawSprayTick verdict = ChainsawContactRules.ResolveSprayTick(
            _fxSprayKey, enemy == _fxSprayEnemy, holder == _fxSprayHolder, held);
        if (verdict == ChainsawSprayTick.Keep)
            return;
        if (verdict == ChainsawSprayTick.ReplaceEnemy) _fxEndSpray("enemy-changed");
        else if (verdict == ChainsawSprayTick.ReplaceHolder) _fxEndSpray("holder-changed");
        if (holder == null)
            return;
        // Point, direction and time are refreshed on every tick that is not Keep. For the local
        // holder, the origin is re-anchored to the bone so it follows the animated body.
        _fxSprayContact = point;
        _fxSprayDirection = direction;
        _fxSprayOwnerPose = holder == LocalPlayerLookup.Resolve();
        if (_fxSprayOwnerPose)
            _fxAnchorOwnerWound(bone, localPoint, point, normal);
        _fxSprayContactAt = now;
        _fxSprayInterval = cutIntervalSeconds;
        if (_fxSprayKey == 0)
        {
            if (_fxSprayPose == null)
                _fxSprayPose = new ChainsawSprayPose(_fxPollSprayPose);
            NetworkObject idSource = enemy.NetworkObject;
            int key = ChainsawContactRules.SprayStreamKey(
                _fxWeapon.NetworkObjectId,
                idSource != null ? idSource.NetworkObjectId : 0);
            _fxSprayKey = key;
            _fxSprayEnemy = enemy;
            _fxSprayHolder = holder;
            _fxSprayPolledFrame = Time.frameCount;
            // A failed BeginSpray drops only the local claim, with no EndSpray call.
            if (!WeaponCreatureBlood.BeginSpray(key, enemy.transform, _fxSprayPose, _fxSprayCadenceSeconds, _fxBloodChannel, tint))
            {
                _fxForgetSpray();
                return;
            }
            // If _fxSprayKey changed during BeginSpray, no pulse is sent.
            if (_fxSprayKey != key)
                return;
        }
        WeaponCreatureBlood.PulseSpray(_fxSprayKey, 1f);
    }

    private void _fxAnchorOwnerWound(Transform bone, Vector3 localPoint, Vector3 point, Vector3 normal)
    {
        // When ResolveOwnerSprayPose picks the bar basis, the host's bone-local point is kept.
        // Otherwise the resolved origin is converted into bone space. The direction is overwritten
        // in both cases.
        Vector3 mark = _fxBloodPoint(point, false);
        bool barBasis = ChainsawContactRules.ResolveOwnerSprayPose(true,
            point.x, point.y, point.z, normal.x, normal.y, normal.z,
            mark.x, mark.y, mark.z, normal.x, normal.y, normal.z,
            out float wox, out float woy, out float woz,
            out float wdx, out float wdy, out float wdz);
        _fxSprayOwnerBone = bone;
        _fxSprayOwnerLocalOrigin = barBasis ? localPoint : bone.InverseTransformPoint(new Vector3(wox, woy, woz));
        _fxSprayDirection = new Vector3(wdx, wdy, wdz);
    }

    // Delegate target only. Every false removes this object's claim on the stream.
    private bool _fxPollSprayPose(out Vector3 origin, out Vector3 direction)
    {
        origin = Vector3.zero;
        direction = Vector3.up;
        // this == null catches a destroyed component that the delegate still references.
        if (this == null)
            return false;
        CyviMexBase weapon = _fxWeapon;
        PlayerControllerB holder = weapon != null ? weapon.playerHeldBy : null;
        // The stream ends when there is no stream or enemy, the holder changed or is missing, the
        // saw is not held, is pocketed, the holder is dead, or the contact is no longer held.
        if (_fxSprayKey == 0 || _fxSprayEnemy == null || holder == null || holder != _fxSprayHolder ||
            !weapon.isHeld || weapon.isPocketed || holder.isPlayerDead ||
            !ChainsawContactRules.IsContactHeld(Time.time, _fxSprayContactAt, _fxSprayInterval))
        {
            _fxForgetSpray();
            return false;
        }
        // The owner's origin follows the bone. Others re-resolve the blood point against the bar
        // on each poll.
        origin = _fxSprayOwnerPose && _fxSprayOwnerBone != null
            ? _fxSprayOwnerBone.TransformPoint(_fxSprayOwnerLocalOrigin)
            : _fxBloodPoint(_fxSprayContact, false);
        direction = _fxSprayDirection;
        // Recording the poll frame keeps IsSprayStreamStale from evicting the stream on the next
        // tick.
        _fxSprayPolledFrame = Time.frameCount;
        return true;
    }

    private void _fxStepSpray(PlayerControllerB holder, bool equipped, bool revving, float cutIntervalSeconds)
    {
        if (_fxSprayKey == 0)
            return;
        bool revReleased;
        // revReleased is read before _fxSprayRevSeen is updated. A stream opened while not revving
        // is only ended for a rev release after revving was seen and then stopped.
        revReleased = _fxSprayRevSeen && !revving;
        _fxSprayRevSeen |= revving;
        switch (ChainsawContactRules.ResolveSprayEnd((_fxSprayEnemy != null), holder == _fxSprayHolder, equipped,
            revReleased,
            ChainsawContactRules.IsContactHeld(Time.time, _fxSprayContactAt, cutIntervalSeconds)))
        {
            case ChainsawSprayEnd.EnemyGone: _fxEndSpray("enemy-gone"); break;
            case ChainsawSprayEnd.HolderChanged: _fxEndSpray("holder-changed"); break;
            case ChainsawSprayEnd.Unequipped: _fxEndSpray("unequipped"); break;
            case ChainsawSprayEnd.Stopped: _fxEndSpray("stopped"); break;
            case ChainsawSprayEnd.Released: _fxEndSpray("released"); break;
        }
    }

    private void _fxEndSpray(string reason)
    {
        // Local state is cleared first. The blood system is told to end the stream only if one was
        // open.
        int key = _fxSprayKey;
        _fxForgetSpray();
        if (key != 0)
            WeaponCreatureBlood.EndSpray(key, reason);
    }

    private void _fxForgetSpray()
    {
        _fxSprayKey = 0;
        _fxSprayEnemy = null;
        _fxSprayHolder = null;
        _fxSprayContactAt = -1f;
        _fxSprayPolledFrame = -1;
        _fxSprayRevSeen = false;
        _fxSprayOwnerPose = false;
        _fxSprayOwnerBone = null;
    }

    private void _fxWoundTick(EnemyAI enemy, Transform bone, PlayerControllerB holder, Vector3 localPoint, Vector3 point, Vector3 normal, Color tint, float cutIntervalSeconds)
    {
        // A missing holder skips the tick entirely.
        if (holder == null)
            return;
        float now = Time.time;
        // A missing bone falls back to the enemy's own transform.
        Transform anchor = bone != null ? bone : enemy.transform;
        bool held = _fxWoundEnemy != null && ChainsawContactRules.IsContactHeld(now, _fxWoundAt, _fxWoundInterval);
        // Distance from the wound's anchored point, in its current world position, to the new
        // contact. It is infinite when no wound is anchored.
        float gap = _fxWoundAnchor != null ? Vector3.Distance(_fxWoundAnchor.TransformPoint(_fxWoundLocalPoint), point) : float.PositiveInfinity;
        // The flags passed in are: a wound is open, enemy death, same enemy, same holder, contact
        // held, same anchor, and the gap. PlanWoundEvent turns them into an optional end reason
        // and pulse, slash-only or open flags.
        ChainsawWoundStep step = ChainsawWoundRules.PlanWoundEvent(ChainsawWoundRules.ResolveWoundTick(
            _fxWoundKey != 0, enemy.isEnemyDead, enemy == _fxWoundEnemy, holder == _fxWoundHolder, held,
            anchor == _fxWoundAnchor, gap));
        if (step.EndReason != null)
            _fxEndWound(step.EndReason);
        if (!step.Pulse && !step.SlashOnly && !step.Open)
            return;
        Vector3 planeNormal = _fxWoundDirection(normal, false);
        if (step.Pulse)
        {
            // A pulse refreshes the held timing for the open wound.
            WeaponCreatureBlood.PulseWound(_fxWoundKey, 1f, planeNormal);
            _fxWoundAt = now;
            _fxWoundInterval = cutIntervalSeconds;
        }
        if (!step.SlashOnly && !step.Open)
            return;
        int key = _fxWoundKeyOf(enemy);
        if (step.SlashOnly)
            WeaponCreatureBlood.PlaySlash(key, point, planeNormal, tint, 1f);
        if (!step.Open)
            return;
        // With a bone, the host's bone-local point is used directly. Otherwise the world point is
        // converted into the enemy transform's space.
        Vector3 local = bone != null ? localPoint : anchor.InverseTransformPoint(point);
        // If BeginWound fails, a one-off slash plays instead and no wound is stored.
        if (!WeaponCreatureBlood.BeginWound(key, anchor, local, anchor.InverseTransformDirection(planeNormal), tint, 1f, _fxBloodChannel))
        {
            WeaponCreatureBlood.PlaySlash(key, point, planeNormal, tint, 1f);
            return;
        }
        _fxWoundKey = key;
        _fxWoundEnemy = enemy;
        _fxWoundHolder = holder;
        _fxWoundAnchor = anchor;
        _fxWoundLocalPoint = local;
        _fxWoundAt = now;
        _fxWoundInterval = cutIntervalSeconds;
        _fxWoundRevSeen = false;
        // The body mark is projected along the inverted contact normal.
        WeaponCreatureBlood.PlaceBodyMark(enemy.GetInstanceID(), anchor, point, -normal, tint, 1f, _fxBloodChannel);
    }

    private int _fxWoundKeyOf(EnemyAI enemy)
    {
        NetworkObject net = enemy.NetworkObject;
        return ChainsawWoundRules.WoundKey(_fxWeapon.NetworkObjectId, net != null ? net.NetworkObjectId : 0);
    }

    // The wound's plane follows the visible bar when one is available.
    private Vector3 _fxWoundDirection(Vector3 normal, bool search)
    {
        Vector3 barDir;
        if (TryResolveVisibleBar(search, out Vector3 bb, out Vector3 bt))
            barDir = bt - bb;
        else
            barDir = Vector3.zero;
        // A zero bar direction is passed when no bar is visible.
        ChainsawWoundRules.WoundDirection(barDir.x, barDir.y, barDir.z, normal.x, normal.y, normal.z, out float wx, out float wy, out float wz);
        return new Vector3(wx, wy, wz);
    }

    private void _fxStepWound(PlayerControllerB holder, bool equipped, bool revving)
    {
        if (_fxWoundKey == 0)
            return;
        bool revReleased;
        // revReleased is read before _fxWoundRevSeen is updated, the same way as for the spray.
        revReleased = _fxWoundRevSeen && !revving;
        _fxWoundRevSeen |= revving;
        // enemyAlive here means the NetworkObject is still spawned. isEnemyDead is only read in
        // that case.
        EnemyAI enemy = _fxWoundEnemy;
        NetworkObject net = enemy != null ? enemy.NetworkObject : null;
        bool enemyAlive = net != null && net.IsSpawned;
        ChainsawWoundEnd end = ChainsawWoundRules.ResolveWoundEnd(enemyAlive, _fxWoundAnchor != null, enemyAlive && enemy.isEnemyDead,
            holder == _fxWoundHolder, equipped, revReleased, Time.time, _fxWoundAt, _fxWoundInterval);
        if (end != ChainsawWoundEnd.None)
            _fxEndWound(ChainsawWoundRules.EndReason(end));
    }

    private void _fxEndWound(string reason)
    {
        int key = _fxWoundKey;
        _fxWoundKey = 0;
        _fxWoundEnemy = null;
        _fxWoundHolder = null;
        _fxWoundAnchor = null;
        _fxWoundAt = -1f;
        _fxWoundRevSeen = false;
        if (key != 0)
            WeaponCreatureBlood.EndWound(key, reason);
    }

    // Feed world and held-local bar blood from the consumed snapshot.
    private void _fxApplyBarBlood(bool barBloody, bool isLocalHolder)
    {
        float now = Time.time;
        // Blood availability is rechecked at most once per second and only while the bar should be
        // bloody.
        if (barBloody && now >= _fxBloodAvailableAt) { _fxBloodAvailable = WeaponCreatureBlood.IsAvailable; _fxBloodAvailableAt = now + _fxBloodAvailableRecheckSeconds; }
        float before = _fxBloodTint;
        // The amount is stepped from last frame's value toward a target that is on only when the
        // bar is bloody and blood is available.
        float k = ChainsawContactRules.StepBloodTint(before, Time.deltaTime, barBloody && _fxBloodAvailable);
        _fxBloodTint = k;
        bool decalWanted = k > 0f;
        // Each rise from 0 starts a new serial, and the decal roll angle is derived from the
        // weapon id and that serial.
        if (decalWanted && before <= 0f)
        {
            _fxBarBloodSerial++;
            _fxBarBloodRoll = ChainsawContactRules.BarDecalRollDegrees(_fxWeapon.NetworkObjectId, _fxBarBloodSerial);
        }
        // The visuals are created on the first frame that wants blood and kept afterwards.
        if (_fxBarWorld == null)
        {
            if (!decalWanted)
                return;
            _fxBarWorld = new _fxBarBloodVisual(false);
            _fxBarFp = new _fxBarBloodVisual(true);
        }
        Transform fpRoot = null;
        bool fpLandmarkFrame = false;
        // Only the local holder has a first-person prop root and landmark frame.
        if (isLocalHolder)
            WeaponFirstPersonAnimation.TryGetFirstPersonChainsawProp(_fxWeapon, out fpRoot, out fpLandmarkFrame);
        // The root search runs only while blood is wanted, and waits 0.5 s after a failed search.
        bool resolve = decalWanted && now >= _fxBarRootSearchAt;
        Transform root = ResolveWorldModelRoot(resolve);
        if (resolve && root == null)
            _fxBarRootSearchAt = now + _fxBarRootRetrySeconds;
        _fxBarWorld.Bind(root, true, decalWanted, now);
        _fxBarFp.Bind(fpRoot, fpLandmarkFrame, decalWanted, now);
        // The world decal is hidden while the first-person copy shows or the saw is pocketed.
        bool worldDecalShown = fpRoot == null && !_fxWeapon.isPocketed;
        _fxBarWorld.Apply(k, worldDecalShown, _fxBarBloodSerial, _fxBarBloodRoll);
        // The first-person copy always allows its decal. With no first-person root it has nothing
        // bound, and its Apply returns early.
        _fxBarFp.Apply(k, true, _fxBarBloodSerial, _fxBarBloodRoll);
    }

    private void _fxResetBarBlood()
    {
        _fxBloodTint = 0f;
        // Clearing the recheck times makes the next bloody frame query availability and the root
        // again at once.
        _fxBloodAvailableAt = float.NegativeInfinity;
        _fxBarRootSearchAt = float.NegativeInfinity;
        if (_fxBarWorld != null)
        {
            _fxBarWorld.Reset();
            _fxBarFp.Reset();
        }
    }

    // Bloody-bar visual: a tint on the blades plus, where HDRP decals can reach the model, a decal projector.
    private sealed class _fxBarBloodVisual
    {
        /// <summary>
        /// The object name, the keyword that opts a material out of decals, and the reason string
        /// that selects the decal path.
        /// </summary>
        private const string DecalObjectName = "ZENRIRIX_ChainsawBarBlood";
        private const string DisableDecalsKeyword = "_DISABLE_DECALS";
        private const string ReasonOk = "ok";

        private static readonly Quaternion DecalRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
        private static readonly List<Renderer> Scratch = new(16);
        private static readonly List<uint> MasksBefore = new(4);
        private static readonly List<uint> MasksAfter = new(4);

        /// <summary>
        /// Session cache: the prefab lookup result and the one-time log flags, re-resolved whenever
        /// StartOfRound.Instance changes.
        /// </summary>
        private static bool _sessionKnown;
        private static StartOfRound _session;
        private static DecalProjector _source;
        private static string _sourceReason;
        private static bool _loggedWorld;
        private static bool _loggedFp;
        private static bool _loggedFpMask;

        private readonly bool _firstPerson;
        private Transform _root;
        private bool _chosen;
        private bool _useDecal;
        private GameObject _decalObject;
        private DecalProjector _decal;
        private bool _decalActive;
        private float _decalFade;
        private readonly _fxTintTargets _tint = new();
        /// <summary>
        /// int.MinValue means no serial has been applied yet, so the first decal Apply always sets
        /// its rotation.
        /// </summary>
        private int _decalSerial = int.MinValue;

        internal _fxBarBloodVisual(bool firstPerson)
        {
            _firstPerson = firstPerson;
        }

        internal void Bind(Transform root, bool landmarkFrame, bool choose, float now)
        {
            // A new root resets everything, including destroying the decal. The decal-or-tint path
            // is chosen once per root, on the first frame that wants blood.
            if (root != _root)
            {
                Reset();
                _root = root;
            }
            if (_root == null)
                return;
            if (!_chosen)
            {
                if (!choose)
                    return;
                Choose(landmarkFrame);
            }
            _tint.Bind(_root, now);
        }

        internal void Apply(float k, bool decalShown, int serial, float rollDegrees)
        {
            // The tint follows k on every call. The decal is hidden when k is not positive or
            // decalShown is false, and fadeFactor is written only when k changes.
            if (!_chosen || _root == null)
                return;
            if (k > 0f)
                _tint.Apply(k);
            else
                _tint.Clear();
            if (!_useDecal)
                return;
            if (!(k > 0f) || !decalShown)
            {
                if (_decalActive && _decalObject != null)
                    _decalObject.SetActive(false);
                _decalActive = false;
                return;
            }
            if (_decalObject == null && !CreateDecal())
                return;
            if (serial != _decalSerial)
            {
                _decalSerial = serial;
                // The roll is applied about the projector's forward axis on top of the base
                // rotation.
                _decalObject.transform.localRotation = DecalRotation * Quaternion.AngleAxis(rollDegrees, Vector3.forward);
            }
            if (!_decalActive)
            {
                _decalObject.SetActive(true);
                _decalActive = true;
            }
            if (k != _decalFade)
            {
                _decal.fadeFactor = k;
                _decalFade = k;
            }
        }

        internal void Reset()
        {
            if (_decalObject != null)
                UnityEngine.Object.Destroy(_decalObject);
            _decalObject = null;
            _decal = null;
            _decalActive = false;
            _decalFade = 0f;
            _decalSerial = int.MinValue;
            _tint.Reset();
            _root = null;
            _chosen = false;
            _useDecal = false;
        }

        private void Choose(bool landmarkFrame)
        {
            // The first-person renderers are widened first, so ResolvePath sees the widened layer
            // masks.
            if (_firstPerson)
                WidenFirstPersonDecalLayers(_root);
            string reason = ResolvePath(_root, landmarkFrame);
            _chosen = true;
            _useDecal = string.Equals(reason, ReasonOk, StringComparison.Ordinal);
            // The path is logged once per view kind per session.
            if (_firstPerson ? _loggedFp : _loggedWorld)
                return;
            if (_firstPerson)
                _loggedFp = true;
            else
                _loggedWorld = true;
            BetterArmory.Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] bloody bar: visual=" + (_firstPerson ? "fp" : "world") +
                " path=" + (_useDecal ? "decal+tint" : "teeth-tint") + " reason=" + reason);
        }

        private bool CreateDecal()
        {
            // A missing source material turns the decal off for this root, leaving only the tint.
            // The projector starts inactive at fade 0, with a fixed offset, size and pivot in the
            // root's local space.
            DecalProjector source = _source;
            Material material = source != null ? source.material : null;
            if (material == null)
            {
                _useDecal = false;
                return false;
            }
            GameObject go = new GameObject(DecalObjectName);
            go.SetActive(false);
            // The decal object takes the root's layer.
            go.layer = _root.gameObject.layer;
            Transform t = go.transform;
            t.SetParent(_root, false);
            t.localPosition = new Vector3(0.0948f, 0.05f, 0.585f);
            t.localRotation = DecalRotation;
            t.localScale = Vector3.one;
            DecalProjector decal = go.AddComponent<DecalProjector>();
            decal.material = material;
            decal.decalLayerMask = source.decalLayerMask;
            decal.size = new Vector3(0.32f, 0.17f, 0.05f);
            decal.pivot = new Vector3(0f, 0f, 0.025f);
            decal.scaleMode = DecalScaleMode.InheritFromHierarchy;
            decal.fadeFactor = 0f;
            _decalObject = go;
            _decal = decal;
            _decalActive = false;
            _decalFade = 0f;
            _decalSerial = int.MinValue;
            return true;
        }

        private static string ResolvePath(Transform root, bool landmarkFrame)
        {
            // Checks run in this order: source, HDRP present, decals supported, landmark frame, a
            // renderer that receives decals, and a receiving renderer whose layer mask the decal
            // reaches. Only "ok" selects the decal.
            string reason = ResolveSource();
            if (!string.Equals(reason, ReasonOk, StringComparison.Ordinal))
                return reason;
            HDRenderPipelineAsset hdrp = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (hdrp == null)
                return "decals-off";
            RenderPipelineSettings settings = hdrp.currentPlatformRenderPipelineSettings;
            if (!settings.supportDecals)
                return "decals-off";
            if (!landmarkFrame)
                return "no-landmark-frame";
            bool decalLayers = settings.supportDecalLayers;
            uint decalMask = (uint)_source.decalLayerMask;
            bool receives = false;
            bool reaches = false;
            // The loop stops at the first receiving renderer whose mask the decal reaches.
            root.GetComponentsInChildren(true, Scratch);
            for (int i = 0; i < Scratch.Count && !reaches; i++)
            {
                Renderer renderer = Scratch[i];
                if (renderer == null || !ReceivesDecals(renderer))
                    continue;
                receives = true;
                reaches = ChainsawContactRules.DecalLayersReach(decalLayers, decalMask, renderer.renderingLayerMask);
            }
            Scratch.Clear();
            if (!receives)
                return "no-receive";
            if (!reaches)
                return "decal-layers-mismatch";
            return ReasonOk;
        }

        private static bool ReceivesDecals(Renderer renderer)
        {
            // A renderer receives decals when any of its non-null materials lacks the
            // _DISABLE_DECALS keyword.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && !material.IsKeywordEnabled(DisableDecalsKeyword))
                    return true;
            }
            return false;
        }

        // The blood decal's material and layer mask come from the game's player blood prefab, resolved once per session.
        private static string ResolveSource()
        {
            // The cached result is reused while StartOfRound.Instance is the same object. A new
            // instance resolves again and re-arms the one-time logs.
            StartOfRound round = StartOfRound.Instance;
            if (_sessionKnown && ReferenceEquals(round, _session))
                return _sourceReason;
            _sessionKnown = true;
            _session = round;
            _source = null;
            _loggedWorld = false;
            _loggedFp = false;
            _loggedFpMask = false;
            GameObject prefab = round != null ? round.playerBloodPrefab : null;
            if (prefab == null)
                return _sourceReason = "no-prefab";
            DecalProjector projector = prefab.GetComponentInChildren<DecalProjector>(true);
            if (projector == null || projector.material == null)
                return _sourceReason = "no-material";
            _source = projector;
            return _sourceReason = ReasonOk;
        }

        private static void WidenFirstPersonDecalLayers(Transform root)
        {
            // Adds the decal's layers to every renderer under the root and writes only masks that
            // change. The first call per session also logs the distinct masks before and after.
            if (root == null || !string.Equals(ResolveSource(), ReasonOk, StringComparison.Ordinal))
                return;
            uint decalMask = (uint)_source.decalLayerMask;
            bool log = !_loggedFpMask;
            int count = 0;
            root.GetComponentsInChildren(true, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Renderer renderer = Scratch[i];
                if (renderer == null)
                    continue;
                count++;
                uint before = renderer.renderingLayerMask;
                uint after = ChainsawContactRules.WithDecalLayers(before, decalMask);
                if (after != before)
                    renderer.renderingLayerMask = after;
                if (log)
                {
                    AddDistinct(MasksBefore, before);
                    AddDistinct(MasksAfter, after);
                }
            }
            Scratch.Clear();
            if (!log)
                return;
            _loggedFpMask = true;
            BetterArmory.Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] fp prop decal mask: renderers=" + count.ToString(CultureInfo.InvariantCulture) +
                " before=" + FormatMasks(MasksBefore) + " after=" + FormatMasks(MasksAfter));
            MasksBefore.Clear();
            MasksAfter.Clear();
        }

        private static void AddDistinct(List<uint> masks, uint mask)
        {
            if (!masks.Contains(mask))
                masks.Add(mask);
        }

        /// <summary>
        /// For example, masks 1 and 257 format as "0x1,0x101".
        /// </summary>
        private static string FormatMasks(List<uint> masks)
        {
            if (masks.Count == 0)
                return "none";
            string text = "0x" + masks[0].ToString("X", CultureInfo.InvariantCulture);
            for (int i = 1; i < masks.Count; i++)
                text += ",0x" + masks[i].ToString("X", CultureInfo.InvariantCulture);
            return text;
        }
    }

    // Tints the "Blades" renderers under a root through property blocks.
    private sealed class _fxTintTargets
    {
        private const string BladesName = "Blades";
        private const float RetrySeconds = 0.5f;

        private static readonly List<Renderer> Scratch = new(16);
        private static int _baseColorId = -1;

        private readonly List<Renderer> _renderers = new(2);
        private readonly List<MaterialPropertyBlock> _blocks = new(2);
        private readonly List<Color> _baseColors = new(2);
        private Transform _root;
        private bool _resolved;
        private float _retryAt;
        private bool _applied;
        private float _appliedK;

        /// <summary>
        /// Resolves again when the root changes, when a cached renderer was destroyed, or when the
        /// last search found no Blades renderer and 0.5 s have passed.
        /// </summary>
        internal void Bind(Transform root, float now)
        {
            if (root != _root)
            {
                Reset();
                _root = root;
            }
            if (_root == null || (_resolved && AllAlive() && (_renderers.Count > 0 || now < _retryAt)))
                return;
            Forget();
            Resolve(now);
        }

        internal void Apply(float k)
        {
            // Multiplies each renderer's base colour by the tint factors and keeps alpha. It is
            // skipped when k equals the value already applied.
            if (_renderers.Count == 0 || (_applied && k == _appliedK))
                return;
            ChainsawContactRules.ResolveBloodTint(k, out float r, out float g, out float b);
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer == null)
                    continue;
                Color baseColor = _baseColors[i];
                MaterialPropertyBlock block = _blocks[i];
                block.SetColor(_baseColorId, new Color(baseColor.r * r, baseColor.g * g, baseColor.b * b, baseColor.a));
                renderer.SetPropertyBlock(block);
            }
            _applied = true;
            _appliedK = k;
        }

        internal void Clear()
        {
            // Passing null to SetPropertyBlock removes the override, so the material's own colour
            // shows again.
            if (!_applied)
                return;
            _applied = false;
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer != null)
                    renderer.SetPropertyBlock(null);
            }
        }

        internal void Reset()
        {
            Forget();
            _root = null;
        }

        private void Forget()
        {
            Clear();
            _renderers.Clear();
            _blocks.Clear();
            _baseColors.Clear();
            _resolved = false;
        }

        private bool AllAlive()
        {
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] == null)
                    return false;
            }
            return true;
        }

        private void Resolve(float now)
        {
            _resolved = true;
            _retryAt = now + RetrySeconds;
            if (_baseColorId < 0)
                _baseColorId = Shader.PropertyToID("_BaseColor");
            _root.GetComponentsInChildren(true, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Renderer renderer = Scratch[i];
                if (renderer == null || !string.Equals(renderer.name, BladesName, StringComparison.Ordinal))
                    continue;
                Material material = renderer.sharedMaterial;
                _renderers.Add(renderer);
                _blocks.Add(new MaterialPropertyBlock());
                // The base colour comes from the shared material's _BaseColor, or white when the
                // material lacks it.
                _baseColors.Add(material != null && material.HasProperty(_baseColorId) ? material.GetColor(_baseColorId) : Color.white);
            }
            Scratch.Clear();
        }
    }
}
