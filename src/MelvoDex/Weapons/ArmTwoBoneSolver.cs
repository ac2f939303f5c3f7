namespace MelvoDex.Weapons {
    using UnityEngine;

    /// <summary>
    /// Analytic two-bone IK for a body arm: the elbow and hand positions are solved, each bone is
    /// pointed at its solved joint, and the result is applied as world rotation deltas on top of the
    /// current pose.
    /// </summary>
    internal static class ArmTwoBoneSolver {
        /// <summary>99.5% extension when out of reach, so the chain never locks fully straight.</summary>
        private const float ReachFraction = 0.995f;

        /// <summary>Near-zero guard for bone lengths, target distance, and perpendiculars; below it the bones are left untouched.</summary>
        private const float MinLength = 0.00001f;

        /// <summary>
        /// Solves one two-bone chain toward <paramref name="target"/>: the bend side follows the authored
        /// elbow's offset from the shoulder-hand line (falling back to the upper bone's up, then forward),
        /// and the reach is clamped to 99.5% of the arm's total length. Weight 1 applies the solved pose
        /// outright, 0 leaves the bones as they are, and values between slerp from the current pose.
        /// Returns false and leaves the bones untouched on any degenerate input (null bone, non-finite,
        /// near-zero length or distance, unrepresentable rotation).
        /// </summary>
        internal static bool Solve(Transform upper, Transform lower, Transform hand, Vector3 target, float weight) {
            if (upper == null || lower == null || hand == null) return false;
            if (!IsFinite(target) || float.IsNaN(weight) || float.IsInfinity(weight)) return false;
            Vector3 shoulder = upper.position;
            Vector3 elbow = lower.position;
            Vector3 handPosition = hand.position;
            if (!IsFinite(shoulder) || !IsFinite(elbow) || !IsFinite(handPosition)) return false;
            // Bone lengths come from the current pose, so the solve keeps whatever lengths the rig
            // has this frame.
            Vector3 upperBone = elbow - shoulder;
            Vector3 lowerBone = handPosition - elbow;
            float upperLength = upperBone.magnitude;
            float lowerLength = lowerBone.magnitude;
            Vector3 toTarget = target - shoulder;
            float targetDistance = toTarget.magnitude;
            if (upperLength < MinLength || lowerLength < MinLength || targetDistance < MinLength) return false;
            Vector3 targetAxis = toTarget / targetDistance;
            Vector3 shoulderToHand = handPosition - shoulder;
            float shoulderToHandLength = shoulderToHand.magnitude;
            Vector3 shoulderToHandAxis = shoulderToHandLength >= MinLength ? shoulderToHand / shoulderToHandLength : Vector3.zero;
            // This is the elbow's offset perpendicular to the current shoulder-to-hand line. Using
            // it keeps the bend on the same side as the incoming pose.
            Vector3 preferredCross = shoulderToHandLength >= MinLength ? upperBone - shoulderToHandAxis * Vector3.Dot(upperBone, shoulderToHandAxis) : Vector3.zero;
            if (!TryPerpendicular(preferredCross, targetAxis, out Vector3 perpendicularDirection) && !TryPerpendicular(upper.up, targetAxis, out perpendicularDirection) && !TryPerpendicular(upper.forward, targetAxis, out perpendicularDirection)) return false;
            float totalReach = upperLength + lowerLength;
            // The lower bound of |upper - lower| keeps a valid triangle. Example: upper 0.3, lower
            // 0.25: a target at 0.7 clamps to 0.55 * 0.995 = 0.54725, and a target at 0.01 clamps
            // to 0.05.
            float extendedDistance = Mathf.Clamp(targetDistance, Mathf.Max(Mathf.Abs(upperLength - lowerLength), MinLength), totalReach * ReachFraction);
            // Law of cosines for the angle at the shoulder between the target axis and the upper
            // bone. Example: 0.3, 0.25, distance 0.4 gives (0.09 + 0.16 - 0.0625) / 0.24 =
            // 0.78125.
            float cosShoulder = (upperLength * upperLength + extendedDistance * extendedDistance - lowerLength * lowerLength) / (2f * upperLength * extendedDistance);
            cosShoulder = Mathf.Clamp(cosShoulder, -1f, 1f);
            float sinShoulder = Mathf.Sqrt(Mathf.Max(0f, 1f - cosShoulder * cosShoulder));
            Vector3 solvedElbow = shoulder + targetAxis * (cosShoulder * upperLength) + perpendicularDirection * (sinShoulder * upperLength);
            Vector3 solvedHand = shoulder + targetAxis * extendedDistance;
            Quaternion upperRotation = upper.rotation;
            Quaternion lowerRotation = lower.rotation;
            // The deltas left-multiply the world rotations. The lower bone first inherits the
            // upper delta, then turns from the moved elbow toward the solved hand.
            Quaternion upperDelta = Quaternion.FromToRotation(upperBone, solvedElbow - shoulder);
            Quaternion lowerDelta = Quaternion.FromToRotation(upperDelta * lowerBone, solvedHand - solvedElbow);
            Quaternion solvedUpperWorld = upperDelta * upperRotation;
            Quaternion solvedLowerWorld = lowerDelta * (upperDelta * lowerRotation);
            if (!IsFinite(solvedUpperWorld) || !IsFinite(solvedLowerWorld)) return false;
            float blend = Mathf.Clamp01(weight);
            // Weight 0 still returns true, but only after every validity check has passed.
            if (blend <= 0f) return true;
            upper.rotation = blend >= 1f ? solvedUpperWorld : Quaternion.Slerp(upperRotation, solvedUpperWorld, blend);
            lower.rotation = blend >= 1f ? solvedLowerWorld : Quaternion.Slerp(lowerRotation, solvedLowerWorld, blend);
            return true;
        }

        private static bool TryPerpendicular(Vector3 v, Vector3 axis, out Vector3 perpendicular) {
            perpendicular = v - axis * Vector3.Dot(v, axis);
            float length = perpendicular.magnitude;
            // Written as !(length >= MinLength) so that a NaN length also fails.
            if (!(length >= MinLength) || float.IsInfinity(length)) {
                perpendicular = Vector3.zero;
                return false;
            }
            perpendicular /= length;
            return true;
        }

        private static bool IsFinite(Vector3 v) => ChainsawRules.IsFinite(v.x) && ChainsawRules.IsFinite(v.y) && ChainsawRules.IsFinite(v.z);

        private static bool IsFinite(Quaternion q) => ChainsawRules.IsFinite(q.x) && ChainsawRules.IsFinite(q.y) && ChainsawRules.IsFinite(q.z) && ChainsawRules.IsFinite(q.w);
    }
}
