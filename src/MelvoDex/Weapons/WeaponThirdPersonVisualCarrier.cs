/*
 * Moves a held weapon's third-person visual root off its ordinary held-item pose and onto a pose
 * fitted to the holder's hand bones, and keeps it there until the weapon is dropped or changes
 * owner. Attach checks its inputs and adds or reuses the component. Bind resolves the visual root
 * and both hand bones and records the root's original local transform. LateUpdate then waits out
 * the delay and retries TryCalibrate until TrySolveSeat succeeds. After that it rewrites the
 * stored hand-relative pose every frame. Release, a second Bind or OnDestroy puts back the
 * recorded transform and the scales of any hidden parts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Seats a weapon's third-person world model at its authored dominant grip,
/// with the grip-to-grip axis aimed at its support grip.
///
/// The hands' palm seats (<see cref="ComputePalmSeat"/>: the hand joint moved
/// along the fingers and along the palm normal) are measured once, a short
/// delay after binding. The model is scaled by
/// <c>clamp(|H_d − H_s| / |S − D|, 0.78, 1.22)</c> (or a fixed scale), its
/// grip axis is turned parallel to the hand axis with the up-vector held to
/// the player's up, and the third-person offset is applied about the dominant
/// grip. The solved pose is then kept relative to the carrier hand and
/// rewritten every frame; a pitch pose rotates it about the dominant palm
/// seat and, when the weapon has a support grip, re-anchors the left arm.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class WeaponThirdPersonVisualCarrier : MonoBehaviour
{
    /// <summary>
    /// Wait after Bind before the first calibration attempt. It is measured in unscaled time, so
    /// time scaling does not stretch it.
    /// </summary>
    private const float CalibrationDelaySeconds = 0.14f;
    /// <summary>
    /// Counted from the first attempt time, not from Bind. Once it has passed without a successful
    /// calibration, one warning is logged per bind.
    /// </summary>
    private const float CalibrationWarningSeconds = 2.0f;
    /// <summary>
    /// Distance in world units that the palm seat moves from the hand joint toward the midpoint of
    /// the index and little finger bases.
    /// </summary>
    private const float PalmSeatAlongFingers = 0.04f;
    /// <summary>
    /// The negative sign moves the seat against the palm normal that ComputePalmSeat derives.
    /// </summary>
    private const float PalmSeatIntoPalm = -0.01f;
    // Uniform +/-22%.
    private const float MinimumScale = 0.78f;
    /// <summary>
    /// Example: a hand span of 0.50 against a model span of 0.40 gives a ratio of 1.25, which is
    /// clamped to 1.22.
    /// </summary>
    private const float MaximumScale = 1.22f;

    /// <summary>
    /// Paths are resolved with Transform.Find under the body animator's transform. If either path
    /// fails, Bind gives up and destroys the component.
    /// </summary>
    private const string LeftBodyHandPath = "spine/spine.001/spine.002/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L";
    private const string RightBodyHandPath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";


    private GrabbableObject _weapon;
    private PlayerControllerB _player;
    private WeaponLandmarks _landmarks;
    private Transform _visualRoot;
    private Transform _leftHand;
    private Transform _rightHand;
    /// <summary>
    /// Snapshot of the visual root's local transform taken at Bind, before any change.
    /// RestoreVisualRoot writes it back.
    /// </summary>
    private Vector3 _originalLocalPosition;
    private Quaternion _originalLocalRotation;
    private Vector3 _originalLocalScale;
    private Transform _carrierHand;
    /// <summary>
    /// Pose of the visual root in the carrier hand's space, captured once by TryCalibrate.
    /// LateUpdate re-expresses it in world space every frame.
    /// </summary>
    private Vector3 _carrierAnchorPosition;
    private Quaternion _carrierAnchorRotation;
    private Vector3 _carrierLocalScale;
    /// <summary>
    /// Earliest unscaled time for the next calibration attempt. A failed attempt pushes it 0.1 s
    /// further out.
    /// </summary>
    private float _calibrateAt;
    private float _calibrationDeadline;
    private bool _calibrationWarned;
    private bool _bound;
    private bool _calibrated;
    /// <summary>
    /// Set by Release or by a failed Bind. It stops LateUpdate and tells OnDestroy that restoring
    /// has already been done.
    /// </summary>
    private bool _released;

    private Transform _leftLowerArm;
    private Transform _leftUpperArm;
    private bool _reanchorsLeftArm;
    /// <summary>
    /// Dominant palm seat in the root's rotated frame, unscaled. Adding the root position and
    /// rotating by the root rotation gives the world pivot for the pitch pose.
    /// </summary>
    private Vector3 _palmSeatInRoot;
    private float _poseLiftDegrees;
    private float _poseContactPitchDegrees;
    /// <summary>
    /// Left-arm local rotations recorded after the last successful two-bone solve. A mismatch shows
    /// the animator has written the arm since then.
    /// </summary>
    private bool _armPosed;
    private Quaternion _armPosedUpperLocal;
    private Quaternion _armPosedLowerLocal;
    /// <summary>
    /// Parallel arrays: index i of the scales array holds the original local scale of the transform
    /// at index i.
    /// </summary>
    private Transform[] _hiddenDescendants = Array.Empty<Transform>();
    private Vector3[] _hiddenOriginalScales = Array.Empty<Vector3>();

    /// <summary>
    /// False before the first successful TryCalibrate, after release, and after any failed Bind.
    /// </summary>
    internal bool IsCalibrated => _bound && !_released && _calibrated;

    /// <summary>
    /// Returns null and changes nothing when it declines. An existing component on the weapon is
    /// reused, and its Bind restores the old pose before taking a new snapshot.
    /// </summary>
    internal static WeaponThirdPersonVisualCarrier Attach(GrabbableObject weapon, PlayerControllerB player, WeaponLandmarks landmarks)
    {
        if (weapon == null || player == null || landmarks == null || !landmarks.CanSeatThirdPersonCarrier)
        {
            BetterArmory.Plugin.Log?.LogWarning(
                "[CyviMexs.TP] visual carrier declined: "
                + $"weapon={weapon != null} player={player != null} "
                + $"landmarks={landmarks != null} "
                + $"hasSupportGrip={landmarks != null && landmarks.HasSupportGrip} "
                + $"oneHandedCarry={landmarks != null && landmarks.OneHandedCarry} "
                + "visualRoot='" + (landmarks != null ? landmarks.VisualRootName : null)
                + "'. The world model will be left on the ordinary held-item hierarchy.");
            return null;
        }

        WeaponThirdPersonVisualCarrier carrier = weapon.GetComponent<WeaponThirdPersonVisualCarrier>();
        if (carrier == null)
        {
            carrier = weapon.gameObject.AddComponent<WeaponThirdPersonVisualCarrier>();
        }

        carrier.Bind(weapon, player, landmarks);
        return carrier;
    }

    /// <summary>
    /// Non-finite angles become 0. LateUpdate pitches by lift minus contact, so two equal values
    /// switch the pose off.
    /// </summary>
    internal void SetPitchPose(float liftDegrees, float contactPitchDegrees)
    {
        _poseLiftDegrees = ChainsawRules.IsFinite(liftDegrees) ? liftDegrees : 0f;
        _poseContactPitchDegrees = ChainsawRules.IsFinite(contactPitchDegrees) ? contactPitchDegrees : 0f;
    }

    /// <summary>
    /// Idempotent. The root is restored before Destroy, and OnDestroy then skips restoring because
    /// _released is already set.
    /// </summary>
    internal void Release()
    {
        if (_released)
        {
            return;
        }

        _released = true;
        RestoreVisualRoot();
        Destroy(this);
    }

    /// <summary>
    /// A failed lookup leaves the component released and destroyed. A successful one resets the
    /// calibration state and starts the delay again.
    /// </summary>
    private void Bind(GrabbableObject weapon, PlayerControllerB player, WeaponLandmarks landmarks)
    {
        if (_bound)
        {
            // Restoring first keeps the new snapshot from recording the pose this carrier applied
            // itself.
            RestoreVisualRoot();
        }

        _weapon = weapon;
        _player = player;
        _landmarks = landmarks;
        _visualRoot = FindDeep(weapon.transform, landmarks.VisualRootName);

        // Without a body animator, the hand paths are searched from the player's own transform.
        Transform bodyRoot = player.playerBodyAnimator != null ? player.playerBodyAnimator.transform : player.transform;
        _leftHand = bodyRoot.Find(LeftBodyHandPath);
        _rightHand = bodyRoot.Find(RightBodyHandPath);

        if (_visualRoot == null || _leftHand == null || _rightHand == null)
        {
            BetterArmory.Plugin.Log?.LogWarning(
                "[CyviMexs.TP] Kar98K visual carrier could not resolve "
                + $"visual={_visualRoot != null} left={_leftHand != null} "
                + $"right={_rightHand != null}.");
            _bound = false;
            _released = true;
            Destroy(this);
            return;
        }

        // The carrier hand is the parent frame for the anchor. The seat itself is still solved
        // from the right hand as dominant.
        _carrierHand = landmarks.DominantHandCarries ? _rightHand : _leftHand;
        _leftLowerArm = _leftHand.parent;
        _leftUpperArm = _leftLowerArm != null ? _leftLowerArm.parent : null;
        // Re-anchoring only happens when the right hand carries, the weapon has a support grip,
        // and the carry is two-handed.
        _reanchorsLeftArm = landmarks.DominantHandCarries && landmarks.HasSupportGrip && !landmarks.OneHandedCarry;
        _poseLiftDegrees = 0f;
        _poseContactPitchDegrees = 0f;
        _armPosed = false;

        // Needs _landmarks and _visualRoot, so it runs after both are assigned.
        BindHiddenDescendants();

        _originalLocalPosition = _visualRoot.localPosition;
        _originalLocalRotation = _visualRoot.localRotation;
        _originalLocalScale = _visualRoot.localScale;
        // Example: a Bind at t=10.00 gives a first attempt at 10.14 and a warning from 12.14
        // onward.
        _calibrateAt = Time.unscaledTime + CalibrationDelaySeconds;
        _calibrationDeadline = _calibrateAt + CalibrationWarningSeconds;
        _calibrationWarned = false;
        _calibrated = false;
        _released = false;
        _bound = true;
    }

    private void LateUpdate()
    {
        if (!_bound || _released)
        {
            return;
        }

        // The carrier releases when the weapon is destroyed, dropped, or held by another player.
        if (_weapon == null || _player == null || _visualRoot == null || !_weapon.isHeld || _weapon.playerHeldBy != _player)
        {
            Release();
            return;
        }

        // Runs before the calibration gate, so listed parts stay hidden during the delay and while
        // retries fail.
        SuppressHiddenDescendants();

        if (!_calibrated)
        {
            if (Time.unscaledTime < _calibrateAt)
            {
                return;
            }

            // A failure returns without placing the root, so the model stays on its ordinary held
            // pose until a solve succeeds.
            if (!TryCalibrate())
            {
                if (!_calibrationWarned && Time.unscaledTime >= _calibrationDeadline)
                {
                    _calibrationWarned = true;
                    ManualLogSource log = BetterArmory.Plugin.Log;
                    log?.LogWarning(
                        "[CyviMexs.TP] visual carrier bound but has not calibrated after "
                        + $"{CalibrationWarningSeconds:F1}s — grip separations are still under "
                        + $"{_landmarks.MinimumGripSeparation:F3}m. The world model is unplaced.");
                }

                return;
            }
        }

        // Rewritten every frame because the hand moves with the animation. Scale is reapplied
        // along with position and rotation.
        _visualRoot.localScale = _carrierLocalScale;
        _visualRoot.SetPositionAndRotation(
            _carrierHand.TransformPoint(_carrierAnchorPosition),
            _carrierHand.rotation * _carrierAnchorRotation);

        // Example: a lift of 20 and a contact pitch of 5 give a pitch of 15 degrees about the
        // dominant palm seat.
        float pitchDegrees = _poseLiftDegrees - _poseContactPitchDegrees;
        if (pitchDegrees != 0f)
        {
            ApplyPitchPose(pitchDegrees);
            return;
        }

        // Clearing the flag makes the next pitched frame solve the arm again.
        _armPosed = false;
    }

    private void ApplyPitchPose(float pitchDegrees)
    {
        // The pivot is rebuilt from the root pose that was just applied, so it matches the
        // dominant seat found at calibration.
        Vector3 pivot = _visualRoot.position + _visualRoot.rotation * _palmSeatInRoot;
        Quaternion pitch = Quaternion.AngleAxis(pitchDegrees, -_player.transform.right);

        // The arm is only re-anchored when the animator has rewritten it since
        // the last pose; otherwise the previous solve is still in place.
        bool reanchor = _reanchorsLeftArm
            && _leftUpperArm != null
            && _leftLowerArm != null
            && !(_armPosed
                && _leftUpperArm.localRotation.Equals(_armPosedUpperLocal)
                && _leftLowerArm.localRotation.Equals(_armPosedLowerLocal));

        // The animated hand pose is captured before the root turns. It is later rotated about the
        // same pivot, so the left hand follows the support grip.
        Vector3 handPosition = reanchor ? _leftHand.position : Vector3.zero;
        Quaternion handRotation = reanchor ? _leftHand.rotation : Quaternion.identity;

        _visualRoot.SetPositionAndRotation(pivot + pitch * (_visualRoot.position - pivot), pitch * _visualRoot.rotation);

        if (!reanchor)
        {
            return;
        }

        // The target is the hand's animated position pitched about the pivot. If the solve fails,
        // the arm keeps its animated pose and the flag is cleared so the next frame tries again.
        if (!ArmTwoBoneSolver.Solve(_leftUpperArm, _leftLowerArm, _leftHand, pivot + pitch * (handPosition - pivot), 1f))
        {
            _armPosed = false;
            return;
        }

        // The hand's animated orientation is set after the solve and turned by the same pitch.
        _leftHand.rotation = pitch * handRotation;
        // Recorded so the next frame can skip the solve if the animator has not touched the arm
        // since.
        _armPosedUpperLocal = _leftUpperArm.localRotation;
        _armPosedLowerLocal = _leftLowerArm.localRotation;
        _armPosed = true;
    }

    /// <summary>
    /// Resolves each configured name under the prop root. Names that cannot be found are logged and
    /// skipped, so the arrays may be shorter than the name list.
    /// </summary>
    private void BindHiddenDescendants()
    {
        _hiddenDescendants = Array.Empty<Transform>();
        _hiddenOriginalScales = Array.Empty<Vector3>();

        string[] names = _landmarks?.ThirdPersonHiddenDescendants;
        if (names == null || names.Length == 0)
        {
            return;
        }

        // An empty prop-root name makes the visual root itself the search root.
        Transform propRoot = string.IsNullOrEmpty(_landmarks.PropAnimationRoot)
            ? _visualRoot
            : FindDeep(_visualRoot, _landmarks.PropAnimationRoot);
        if (propRoot == null)
        {
            BetterArmory.Plugin.Log?.LogWarning(
                "[CyviMexs.TP] visual carrier could not resolve prop root '"
                + _landmarks.PropAnimationRoot + "'; third-person part suppression is off.");
            return;
        }

        List<Transform> descendants = new List<Transform>(names.Length);
        List<Vector3> scales = new List<Vector3>(names.Length);
        foreach (string name in names)
        {
            Transform descendant = FindDeep(propRoot, name);
            if (descendant == null)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[CyviMexs.TP] visual carrier could not resolve '" + name + "' under '"
                    + propRoot.name + "'; it will stay visible in third person.");
                continue;
            }

            descendants.Add(descendant);
            // Captured at bind, before SuppressHiddenDescendants zeroes the scale.
            scales.Add(descendant.localScale);
        }

        _hiddenDescendants = descendants.ToArray();
        _hiddenOriginalScales = scales.ToArray();
    }

    private void SuppressHiddenDescendants()
    {
        for (int i = 0; i < _hiddenDescendants.Length; i++)
        {
            Transform descendant = _hiddenDescendants[i];
            if (descendant != null)
            {
                // A zero scale hides the part and anything under it without disabling its
                // GameObject.
                descendant.localScale = Vector3.zero;
            }
        }
    }

    private void RestoreHiddenDescendants()
    {
        // Bounded by both arrays. Destroyed entries are skipped.
        for (int i = 0; i < _hiddenDescendants.Length && i < _hiddenOriginalScales.Length; i++)
        {
            Transform descendant = _hiddenDescendants[i];
            if (descendant != null)
            {
                descendant.localScale = _hiddenOriginalScales[i];
            }
        }

        // Cleared so a later restore or suppress touches nothing.
        _hiddenDescendants = Array.Empty<Transform>();
        _hiddenOriginalScales = Array.Empty<Vector3>();
    }

    private bool TryCalibrate()
    {
        // The right hand is passed as the dominant hand. On failure, the retry is pushed 0.1 s
        // out, and the warning deadline set in Bind is left unchanged.
        if (!TrySolveSeat(_rightHand, _leftHand, _player.transform.up, _landmarks, _originalLocalScale, out CarrierSeat seat))
        {
            _calibrateAt = Time.unscaledTime + 0.1f;
            return false;
        }

        _visualRoot.localScale = seat.LocalScale;
        _visualRoot.SetPositionAndRotation(seat.Position, seat.Rotation);
        // Records the solved pose relative to the carrier hand at this frame. From now on the
        // model follows that hand rigidly.
        _carrierAnchorPosition = _carrierHand.InverseTransformPoint(_visualRoot.position);
        _carrierAnchorRotation = Quaternion.Inverse(_carrierHand.rotation) * _visualRoot.rotation;
        _carrierLocalScale = _visualRoot.localScale;
        _palmSeatInRoot = Quaternion.Inverse(seat.Rotation) * (seat.DominantSeat - seat.Position);
        _calibrated = true;

        GameNetworkManager networkManager = GameNetworkManager.Instance;
        PlayerControllerB localPlayer = networkManager != null ? networkManager.localPlayerController : null;
        // Only used in the log. It is 0 in the one-handed case, where ModelSpan stays 0.
        float rawScale = seat.ModelSpan > 0f ? seat.HandSpan / seat.ModelSpan : 0f;

        BetterArmory.Plugin.Log?.LogMessage(
            $"[CyviMexs.TP] player={_player.playerUsername}#{_player.playerClientId} "
            + $"local={_player == localPlayer} "
            + _landmarks.ConfigId + " world visual calibrated to authored "
            + $"grips: handSpan={seat.HandSpan:F3}m modelSpan={seat.ModelSpan:F3}m "
            + $"minSpan={seat.MinimumSpan:F3}m "
            + $"scale={seat.Scale:F3} "
            + $"rawScale={rawScale:F3} "
            + $"oneHandedCarry={_landmarks.OneHandedCarry} "
            + $"fixedScale={_landmarks.UsesFixedVisualScale} "
            + $"supportResidual={seat.SupportResidual:F4}m "
            + $"dominantResidual={seat.DominantResidual:F4}m "
            + $"solveSupportResidual={seat.SolveSupportResidual:F4}m "
            + "solveResidualLandmark=" + seat.SolveResidualLandmark.ToString("F6")
            + " offset=" + _landmarks.ThirdPersonOffsetPosition.ToString("F6")
            + " offsetEuler=" + _landmarks.ThirdPersonOffsetEuler.ToString("F1")
            + " rot=" + seat.Rotation.eulerAngles.ToString("F1")
            + " carrier=" + (_landmarks.DominantHandCarries ? "hand.R" : "hand.L") + ".");
        return true;
    }

    /// <summary>
    /// Two-handed example: grips 0.40 apart on the model and palm seats 0.44 apart give a scale of
    /// 1.1. The model's grip axis is turned onto the hand axis, with its up taken from the player's
    /// up. Returns false without setting the pose when either span is under the minimum.
    /// </summary>
    internal static bool TrySolveSeat(Transform rightHand, Transform leftHand, Vector3 playerUp, WeaponLandmarks landmarks, Vector3 originalLocalScale, out CarrierSeat seat)
    {
        seat = default;

        Vector3 dominantSeat = ComputePalmSeat(rightHand, false);
        seat.DominantSeat = dominantSeat;

        // One-handed carry takes its rotation from the right hand times the authored anchor and
        // uses the fixed scale. It skips the span check and places the dominant grip on the seat.
        if (landmarks.OneHandedCarry)
        {
            seat.Rotation = rightHand.rotation * landmarks.OneHandAnchorRotation;
            seat.Scale = landmarks.FixedVisualScale;
            seat.LocalScale = Vector3.one * seat.Scale;
            seat.Position = dominantSeat - seat.Rotation * (landmarks.DominantGripPosition * seat.Scale);
            return true;
        }

        Vector3 supportSeat = ComputePalmSeat(leftHand, true);
        Vector3 modelAxis = landmarks.SupportGripPosition - landmarks.DominantGripPosition;
        Vector3 handAxis = supportSeat - dominantSeat;
        float modelSpan = modelAxis.magnitude;
        float handSpan = handAxis.magnitude;
        // Separations under 0.005 are always rejected, whatever the configured minimum.
        float minimumSpan = Mathf.Max(landmarks.MinimumGripSeparation, 0.005f);

        seat.HandSpan = handSpan;
        seat.ModelSpan = modelSpan;
        seat.MinimumSpan = minimumSpan;

        if (modelSpan < minimumSpan || handSpan < minimumSpan)
        {
            return false;
        }

        Vector3 modelDirection = modelAxis / modelSpan;
        Vector3 handDirection = handAxis / handSpan;
        // The model's up is world up projected off the grip axis, falling back to the model's
        // right. The hand's up uses the player's up, falling back to the left hand's up.
        Vector3 modelUp = SafeProjectedUp(Vector3.up, modelDirection, Vector3.right);
        Vector3 handUp = SafeProjectedUp(playerUp, handDirection, leftHand.up);
        Quaternion modelFrame = Quaternion.LookRotation(modelDirection, modelUp);
        // Maps the model's grip frame onto the hand frame: a model grip direction rotated by this
        // lands on the hand direction.
        Quaternion alignment = Quaternion.LookRotation(handDirection, handUp) * Quaternion.Inverse(modelFrame);

        float scale = landmarks.UsesFixedVisualScale
            ? landmarks.FixedVisualScale
            : Mathf.Clamp(handSpan / modelSpan, MinimumScale, MaximumScale);
        // This config keeps its original local scale. The clamped or fixed scale still drives the
        // seat and residual math.
        bool keepsOriginalScale = string.Equals(landmarks.ConfigId, "flame_thrower", StringComparison.Ordinal);
        seat.LocalScale = keepsOriginalScale ? originalLocalScale : Vector3.one * scale;

        // Where the support grip would sit with no third-person offset. The residual is put back
        // into model space and divided by scale.
        Vector3 solvedSupport = dominantSeat + alignment * ((landmarks.SupportGripPosition - landmarks.DominantGripPosition) * scale);
        Vector3 solveResidual = Quaternion.Inverse(alignment) * (supportSeat - solvedSupport) / scale;

        Quaternion rotation = alignment * Quaternion.Euler(landmarks.ThirdPersonOffsetEuler);
        // With a zero offset position and rotation, the dominant grip lands exactly on the
        // dominant seat. The offset rotates the model about that point and moves it in scaled
        // model units.
        Vector3 position = dominantSeat + rotation * ((landmarks.ThirdPersonOffsetPosition - landmarks.DominantGripPosition) * scale);

        seat.Position = position;
        seat.Rotation = rotation;
        seat.Scale = scale;
        // Distances in world units from each posed grip to its palm seat, reported in the
        // calibration log.
        seat.SupportResidual = Vector3.Distance(position + rotation * (landmarks.SupportGripPosition * scale), supportSeat);
        seat.DominantResidual = Vector3.Distance(position + rotation * (landmarks.DominantGripPosition * scale), dominantSeat);
        seat.SolveSupportResidual = Vector3.Distance(solvedSupport, supportSeat);
        seat.SolveResidualLandmark = solveResidual;
        return true;
    }

    /// <summary>
    /// Returns the world origin for a missing hand, and the bare joint position when either finger
    /// bone is missing.
    /// </summary>
    private static Vector3 ComputePalmSeat(Transform hand, bool leftHand)
    {
        if (hand == null)
        {
            return Vector3.zero;
        }

        string suffix = leftHand ? ".L" : ".R";
        Transform indexFinger = FindDeep(hand, "finger1" + suffix);
        Transform littleFinger = FindDeep(hand, "finger5" + suffix);
        if (indexFinger == null || littleFinger == null)
        {
            return hand.position;
        }

        // Points from the joint toward the midpoint of the index and little finger bases, falling
        // back to the hand's forward axis.
        Vector3 alongFingers = SafeDirection((indexFinger.position + littleFinger.position) * 0.5f - hand.position, hand.forward);
        Vector3 acrossPalm = SafeDirection(littleFinger.position - indexFinger.position, hand.right);
        // The cross order is swapped for the left hand so both normals come out mirrored alike.
        Vector3 palmNormal = leftHand
            ? Vector3.Cross(acrossPalm, alongFingers).normalized
            : Vector3.Cross(alongFingers, acrossPalm).normalized;
        // Parallel or degenerate finger directions make the cross product near zero, so the hand's
        // up is used instead.
        if (palmNormal.sqrMagnitude < 0.5f)
        {
            palmNormal = hand.up;
        }

        return hand.position + alongFingers * PalmSeatAlongFingers + palmNormal * PalmSeatIntoPalm;
    }

    /// <summary>
    /// Does nothing when unbound, so calling it twice is harmless. Hidden parts are restored even
    /// when the visual root has been destroyed.
    /// </summary>
    private void RestoreVisualRoot()
    {
        if (!_bound)
        {
            return;
        }

        RestoreHiddenDescendants();

        if (_visualRoot == null)
        {
            _bound = false;
            _calibrated = false;
            return;
        }

        _visualRoot.localPosition = _originalLocalPosition;
        _visualRoot.localRotation = _originalLocalRotation;
        _visualRoot.localScale = _originalLocalScale;
        _bound = false;
        _calibrated = false;
    }

    /// <summary>
    /// Covers the component being destroyed without Release being called, for example along with
    /// its weapon.
    /// </summary>
    private void OnDestroy()
    {
        if (!_released)
        {
            RestoreVisualRoot();
        }
    }

    /// <summary>
    /// Depth-first and pre-order, including the root itself. Name matching is exact and ordinal,
    /// and the first match wins.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (string.Equals(root.name, name, StringComparison.Ordinal))
        {
            return root;
        }

        foreach (Transform child in root)
        {
            Transform found = FindDeep(child, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Falls back in turn to the fallback vector and then to forward crossed with world right. Each
    /// candidate counts as usable once its squared length reaches 1e-6.
    /// </summary>
    private static Vector3 SafeProjectedUp(Vector3 preferred, Vector3 forward, Vector3 fallback)
    {
        Vector3 up = Vector3.ProjectOnPlane(preferred, forward);
        if (up.sqrMagnitude < 1e-06f)
        {
            up = Vector3.ProjectOnPlane(fallback, forward);
        }

        if (up.sqrMagnitude < 1e-06f)
        {
            // The last fallback used when both projected vectors are too short.
            up = Vector3.Cross(forward, Vector3.right);
        }

        return up.normalized;
    }

    /// <summary>
    /// Example: a zero preferred vector with a nonzero fallback returns the fallback normalized. If
    /// both are near zero, it returns world forward.
    /// </summary>
    private static Vector3 SafeDirection(Vector3 preferred, Vector3 fallback)
    {
        if (preferred.sqrMagnitude > 1e-06f)
        {
            return preferred.normalized;
        }

        if (fallback.sqrMagnitude > 1e-06f)
        {
            return fallback.normalized;
        }

        return Vector3.forward;
    }

    /// <summary>
    /// Result of TrySolveSeat. Position, Rotation and LocalScale pose the root, DominantSeat gives
    /// the pitch pivot, and the span and residual fields are diagnostics for the calibration log.
    /// </summary>
    internal struct CarrierSeat
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 LocalScale;
        internal float Scale;
        internal float HandSpan;
        internal float ModelSpan;
        internal float MinimumSpan;
        internal float SupportResidual;
        internal float DominantResidual;
        internal float SolveSupportResidual;
        internal Vector3 SolveResidualLandmark;
        internal Vector3 DominantSeat;
    }
}
