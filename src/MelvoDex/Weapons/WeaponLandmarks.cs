/*
 * Holds one weapon's landmark data: visual placement offsets, muzzle and ejection port geometry,
 * grip points, aim point, carry settings and names of nodes inside the visual model. All fields
 * are plain public values, with defaults of zero vectors, identity rotation, unit scales and empty
 * name arrays. PositionFor and Has provide lookup by WeaponLandmarkKind.
 */
using System;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal sealed class WeaponLandmarks
    {
        public string ConfigId;
        public Vector3 VisualLocalPosition = Vector3.zero;
        public Vector3 VisualLocalEuler = Vector3.zero;
        public float VisualLocalScale = 1f;

        public Vector3 MuzzlePosition = Vector3.zero;
        public Vector3 MuzzleForward = Vector3.forward;
        public Vector3 EjectionPortPosition = Vector3.zero;
        public Vector3 EjectionPortNormal = Vector3.right;
        public Vector3 EjectionVelocityDirection = Vector3.right;
        public Vector2 EjectionPortSize = Vector2.zero;
        public Vector3 AimPointPosition = Vector3.zero;
        public Vector3 DominantGripPosition = Vector3.zero;
        public Vector3 DominantGripAxis = Vector3.down;

        public float DominantGripRakeDegrees;
        public Vector3 SupportGripPosition = Vector3.zero;
        public bool HasSupportGrip;
        public float MinimumGripSeparation = 0.12f;

        public float FixedVisualScale = 1f;
        public bool UsesFixedVisualScale;

        public bool DominantHandCarries;
        public Quaternion OneHandAnchorRotation = Quaternion.identity;
        public bool OneHandedCarry;
        public Vector3 ThirdPersonOffsetPosition = Vector3.zero;
        public Vector3 ThirdPersonOffsetEuler = Vector3.zero;
        public Vector3 TriggerFacePosition = Vector3.zero;
        public bool HasTriggerFace;

        /// <summary>
        /// True only with a visual root name and either a support grip, or a one-handed carry that
        /// also uses a fixed visual scale.
        /// </summary>
        internal bool CanSeatThirdPersonCarrier =>
            (HasSupportGrip || (OneHandedCarry && UsesFixedVisualScale)) &&
            !string.IsNullOrWhiteSpace(VisualRootName);

        public string VisualRootName;
        public string PropAnimationRoot;
        public string PropMeshNode;
        public Bounds ModelBounds;
        public string[] ArticulatedDescendants = Array.Empty<string>();
        public string[] ThirdPersonHiddenDescendants = Array.Empty<string>();

        public bool HasAimPoint;

        /// <summary>
        /// Kinds without a case here return the zero vector.
        /// </summary>
        internal Vector3 PositionFor(WeaponLandmarkKind kind)
        {
            switch (kind)
            {
                case WeaponLandmarkKind.Muzzle: return MuzzlePosition;
                case WeaponLandmarkKind.EjectionPort: return EjectionPortPosition;
                case WeaponLandmarkKind.AimPoint: return AimPointPosition;
                case WeaponLandmarkKind.DominantGrip: return DominantGripPosition;
                case WeaponLandmarkKind.SupportGrip: return SupportGripPosition;
                default: return Vector3.zero;
            }
        }

        /// <summary>
        /// Only AimPoint and SupportGrip carry presence flags. Every other kind reports true, so
        /// Muzzle counts as present even when MuzzlePosition is still its zero default.
        /// </summary>
        internal bool Has(WeaponLandmarkKind kind)
        {
            switch (kind)
            {
                case WeaponLandmarkKind.AimPoint: return HasAimPoint;
                case WeaponLandmarkKind.SupportGrip: return HasSupportGrip;
                default: return true;
            }
        }
    }
}
