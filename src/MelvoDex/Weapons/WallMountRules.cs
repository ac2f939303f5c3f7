/*
 * Unity-independent rules for wall-mounted weapon cases, built on System.Numerics types. The pose
 * table maps a weapon id to a turn, a box and an offset; SizeFor and ItemPose derive a case's size
 * class and item placement from it. The spot helpers screen and rank the wall hits found by
 * WallMountProbe. DecideOpen gives the host's verdict and DecideApply a client's. EncodeState and
 * TryDecodeState carry a case's state in a fixed 27-byte little-endian layout.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MelvoDex.Weapons
{
    // One row of the pose table: a weapon, the turn applied to it, its box
    // and its origin offset.
    internal readonly struct WallMountPoseRow
    {
        internal readonly string WeaponId;
        internal readonly Quaternion Turn;
        internal readonly Vector3 Box;
        internal readonly Vector3 OriginOffset;

        internal WallMountPoseRow(string weaponId, Quaternion turn, Vector3 box,
                                  Vector3 originOffset)
        {
            WeaponId = weaponId;
            Turn = turn;
            Box = box;
            OriginOffset = originOffset;
        }
    }

    // Where one case stands in a level and how it points.
    internal readonly struct WallMountSpot
    {
        /// <summary>
        /// Position and Normal are in level space; spots made by WallMountProbe have a horizontal,
        /// normalized Normal.
        /// </summary>
        internal readonly Vector3 Position;
        internal readonly Vector3 Normal;
        /// <summary>
        /// The search's ray serial, the last tie-breaker in CompareSpots.
        /// </summary>
        internal readonly int Order;

        internal WallMountSpot(Vector3 position, Vector3 normal, int order)
        {
            Position = position;
            Normal = normal;
            Order = order;
        }
    }

    // What a client needs to put a case on the wall for itself: the weapon's
    // network id, its flags, its size, its pose index, a position and a yaw.
    internal readonly struct WallMountState
    {
        /// <summary>
        /// A zero id is refused on decode.
        /// </summary>
        internal readonly ulong WeaponNetworkId;
        internal readonly WallMountFlags Flags;
        internal readonly WallMountSize Size;
        /// <summary>
        /// Index into Poses; decoding rejects any index past the end of the table.
        /// </summary>
        internal readonly byte PoseIndex;
        internal readonly Vector3 Position;
        internal readonly float YawDegrees;

        internal WallMountState(ulong weaponNetworkId, WallMountFlags flags,
                                WallMountSize size, byte poseIndex, Vector3 position,
                                float yawDegrees)
        {
            WeaponNetworkId = weaponNetworkId;
            Flags = flags;
            Size = size;
            PoseIndex = poseIndex;
            Position = position;
            YawDegrees = yawDegrees;
        }
    }

    // Rules of the room-mounted weapon cases, free of Unity.
    internal static class WallMountRules
    {
        // Box length above which a case is long.
        internal const float LongThreshold = 0.72f;

        internal const float CaseCentreHeight = 1.7f;

        internal const float HoldSeconds = 2f;
        internal const float DoorOpenSeconds = 0.5f;

        internal const float DoorOpenDegrees = 180f;

        /// <summary>
        /// Gap between the socket plane and the back of the item box in ItemPose.
        /// </summary>
        internal const float BackGap = 0.015f;

        // Farthest a player may stand from a case to open it.
        internal const float OpenReach = 6f;

        // Horizontal clearance to doorways and vents.
        internal const float DoorwayMargin = 0.75f;
        /// <summary>
        /// Compared squared, so a vent within 1.5 horizontally (2.25 squared) blocks a spot.
        /// </summary>
        internal const float VentClearance = 1.5f;

        // The patch: nine rays where the footprint ends cross the wall.
        internal const int PatchSamples = 9;
        /// <summary>
        /// How far a sample may sit behind the centre plane beyond the patch depth.
        /// </summary>
        internal const float PatchDepthTolerance = 0.03f;
        internal const float PatchNormalDegrees = 8f;
        /// <summary>
        /// Computed from PatchNormalDegrees: cos 8 degrees is about 0.990.
        /// </summary>
        private static readonly float PatchNormalMinDot =
            (float)Math.Cos(PatchNormalDegrees * Math.PI / 180.0);

        // Payload sizes in bytes.
        internal const int StatePayloadBytes = 8 + 1 + 1 + 1 + 12 + 4;
        internal const int OpenPayloadBytes = 8;
        internal const int SnapshotPayloadBytes = 1;

        // Flags this build understands.
        internal const WallMountFlags KnownFlags = WallMountFlags.Opened
            | WallMountFlags.Snapshot | WallMountFlags.Empty | WallMountFlags.Removed;

        private const float DegreesToRadians = (float)(Math.PI / 180.0);

        /// <summary>
        /// Takes degrees and maps x to pitch, y to yaw and z to roll.
        /// </summary>
        private static Quaternion UnityEuler(float x, float y, float z)
        {
            return Quaternion.CreateFromYawPitchRoll(y * DegreesToRadians,
                x * DegreesToRadians, z * DegreesToRadians);
        }

        /// <summary>
        /// A turn of -90 degrees about the vertical axis.
        /// </summary>
        private static readonly Quaternion SideOn = UnityEuler(0, -90, 0);

        /// <summary>
        /// A state sends a row's index, so both ends pick the same row only when their tables match
        /// in order.
        /// </summary>
        internal static readonly IReadOnlyList<WallMountPoseRow> Poses =
            Array.AsReadOnly(new[]
            {
                new WallMountPoseRow("heavy_shotgun",
                    SideOn * Quaternion.Inverse(UnityEuler(12.888f, 179.373f, 302.417f)),
                    new Vector3(1.374f, 0.3511f, 0.0981f),
                    new Vector3(0.7354f, -0.08f, 0.0423f)),
                new WallMountPoseRow("revolver",
                    SideOn * Quaternion.Inverse(UnityEuler(8.747f, 185.104f, 303.844f)),
                    new Vector3(0.5496f, 0.303f, 0.0724f),
                    new Vector3(0.3186f, -0.051f, 0.0463f)),
                new WallMountPoseRow("mx16a4", SideOn,
                    new Vector3(1.023f, 0.2562f, 0.0632f),
                    new Vector3(0.0848f, 0.0716f, -0.0008f)),
                new WallMountPoseRow("kar98k", SideOn,
                    new Vector3(1.1263f, 0.3487f, 0.0613f),
                    new Vector3(0.1495f, -0.001f, -0.0078f)),
                new WallMountPoseRow("x18", SideOn,
                    new Vector3(0.2042f, 0.1434f, 0.0359f),
                    new Vector3(0.0134f, 0.0568f, 0f)),
                new WallMountPoseRow("rpg7", SideOn,
                    new Vector3(1.6443f, 0.3332f, 0.1644f),
                    new Vector3(0.0337f, 0.0486f, -0.0001f)),
                new WallMountPoseRow("chainsaw", SideOn,
                    new Vector3(0.8422f, 0.3499f, 0.2433f),
                    new Vector3(0.3344f, -0.1102f, 0.0236f)),
                new WallMountPoseRow("fireaxe", SideOn,
                    new Vector3(0.8912f, 0.2858f, 0.0239f),
                    new Vector3(0.4456f, -0.0125f, 0f)),
                new WallMountPoseRow("extinguisher", Quaternion.Identity,
                    new Vector3(0.3754f, 0.5378f, 0.2324f),
                    new Vector3(0.1122f, -0.2689f, 0.0078f)),
                new WallMountPoseRow("crowbar", SideOn,
                    new Vector3(0.69f, 0.1568f, 0.0457f),
                    new Vector3(0.345f, -0.0429f, 0f)),
                new WallMountPoseRow("machete", SideOn,
                    new Vector3(0.5792f, 0.0642f, 0.0165f),
                    new Vector3(0.2896f, -0.0147f, 0f)),
                new WallMountPoseRow("flame_thrower", SideOn,
                    new Vector3(1.3739f, 0.3178f, 0.2318f),
                    new Vector3(0.2784f, -0.0572f, -0.0507f)),
            });

        // Index into Poses by weapon id; -1 when there is none.
        internal static int PoseIndexOf(string weaponId)
        {
            // Exact, case-sensitive match; the first matching row wins.
            for (int i = 0; i < Poses.Count; i++)
            {
                if (string.Equals(Poses[i].WeaponId, weaponId, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Long when the box is longer than 0.72 along x: the crowbar at 0.69 is short, and the
        /// heavy shotgun at 1.374 is long.
        /// </summary>
        internal static WallMountSize SizeFor(in WallMountPoseRow row)
        {
            return row.Box.X > LongThreshold ? WallMountSize.Long : WallMountSize.Short;
        }

        // Position and rotation of the item on its socket.
        internal static void ItemPose(Vector3 socketPosition, Quaternion socketRotation,
                                      in WallMountPoseRow row, out Vector3 position,
                                      out Quaternion rotation)
        {
            // Box centre in socket space, with the box bottom at socket height and its back 0.015
            // in front. The crowbar box (0.69, 0.1568, 0.0457) gives (0, 0.0784, 0.03785), and its
            // offset moves that to (0.345, 0.0355, 0.03785) before the socket rotation and
            // position apply.
            Vector3 centre = new Vector3(0f, row.Box.Y * 0.5f, BackGap + row.Box.Z * 0.5f);
            position = socketPosition + Vector3.Transform(centre + row.OriginOffset,
                socketRotation);
            // The row's turn is applied in the socket's frame.
            rotation = socketRotation * row.Turn;
        }

        // Whether a wall is drawn: it needs a renderer that is enabled or on
        // a culler's list.
        internal static bool WallRendered(bool hasRenderer, bool enabled, bool onCullerList)
        {
            return hasRenderer && (enabled || onCullerList);
        }

        // True when `spot` stands clear of a doorway: the centres are at least
        // half the two widths plus a margin apart.
        internal static bool DoorwayClear(Vector3 spot, Vector3 doorway,
                                          float doorwayWidth, float caseWidth)
        {
            // A 4.25 doorway and a 1.0 case need centres 3.375 apart; squares are compared so no
            // square root is taken.
            float needed = doorwayWidth * 0.5f + caseWidth * 0.5f + DoorwayMargin;
            return HorizontalDistanceSquared(spot, doorway) >= needed * needed;
        }

        internal static bool VentClear(Vector3 spot, Vector3 vent)
        {
            return HorizontalDistanceSquared(spot, vent)
                >= VentClearance * VentClearance;
        }

        // Whether the nine patch rays found one flat wall. Shorter buffers
        // read as a failed patch.
        internal static bool FlatPatch(ReadOnlySpan<Vector3> points,
                                       ReadOnlySpan<Vector3> normals)
        {
            if (points.Length < PatchSamples || normals.Length < PatchSamples)
            {
                return false;
            }
            // Depth is the average rise from bottom to top sample in the two outer columns (0 to 6
            // and 2 to 8); a 0.6 height span on a vertical wall gives 0.6. A NaN or non-positive
            // depth fails.
            float depth = (points[6].Y - points[0].Y + points[8].Y - points[2].Y) * 0.5f;
            if (!(depth > 0f))
            {
                return false;
            }
            // No sample may sit farther behind the centre sample, measured along the centre
            // normal, than the depth plus 0.03; a depth of 0.6 allows 0.63.
            for (int i = 0; i < PatchSamples; i++)
            {
                if (Vector3.Dot(points[i], normals[4])
                    < Vector3.Dot(points[4], normals[4]) - depth - PatchDepthTolerance)
                {
                    return false;
                }
            }
            // The two opposite corner normals must be within 8 degrees of the centre normal.
            if (Vector3.Dot(normals[0], normals[4]) < PatchNormalMinDot
                || Vector3.Dot(normals[8], normals[4]) < PatchNormalMinDot)
            {
                return false;
            }

            float wall = depth * 0.5f;
            float step = Vector3.Cross(Vector3.UnitY, normals[4]).X;
            float side = step >= 0f ? 1f : -1f;
            // The outer samples form a ring: up one column, up the other, then back to the start.
            // Each neighbouring pair may differ along the centre normal by at most half the depth
            // in position and by at most the depth in normal, in either direction.
            int[] columns = { 0, 3, 6, 2, 5, 8 };
            for (int i = 0; i < 6; i++)
            {
                float over = Vector3.Dot(points[columns[i]] - points[columns[(i + 1) % 6]],
                    normals[4]);
                float toward = Vector3.Dot(normals[columns[i]] - normals[columns[(i + 1) % 6]],
                    normals[4]);
                float[] signs = { 1f, -1f };
                bool diagonal = false;
                for (int j = 0; j < 2; j++)
                {
                    if (over * signs[j] > wall)
                    {
                        diagonal = true;
                    }
                    if (toward * signs[j] > depth)
                    {
                        diagonal = true;
                    }
                }
                if (diagonal)
                {
                    return false;
                }
            }
            return true;
        }

        // Spots facing the doorway most squarely come first, then the farthest
        // from it, then the lowest serial.
        internal static int CompareSpots(in WallMountSpot a, in WallMountSpot b,
                                         Vector3 doorway)
        {
            // Each step compares b against a, so the larger facing or distance gives a negative
            // result, which puts a first.
            int closerOnAxis = Facing(in b, doorway).CompareTo(Facing(in a, doorway));
            if (closerOnAxis != 0)
            {
                return closerOnAxis;
            }
            int nearer = HorizontalDistanceSquared(b.Position, doorway)
                .CompareTo(HorizontalDistanceSquared(a.Position, doorway));
            return nearer != 0 ? nearer : a.Order.CompareTo(b.Order);
        }

        /// <summary>
        /// Returns -1 for an empty list. A spot replaces the best only when it sorts strictly
        /// earlier, so among exact ties the lowest index stays.
        /// </summary>
        internal static int BestSpot(IReadOnlyList<WallMountSpot> spots, Vector3 doorway)
        {
            if (spots == null) throw new ArgumentNullException("spots");

            int best = -1;
            for (int i = 0; i < spots.Count; i++)
            {
                if (best >= 0 && CompareSpots(spots[i], spots[best], doorway) >= 0)
                {
                    continue;
                }
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Cosine between the flattened normal and the horizontal direction to the doorway: 1 when
        /// facing it squarely, -1 when facing away. It is also -1 when the spot sits on the doorway
        /// or the normal is vertical.
        /// </summary>
        private static float Facing(in WallMountSpot spot, Vector3 doorway)
        {
            float dx = doorway.X - spot.Position.X;
            float dz = doorway.Z - spot.Position.Z;
            float length = (float)Math.Sqrt(
                (double)((dx * dx + dz * dz) * (spot.Normal.X * spot.Normal.X
                + spot.Normal.Z * spot.Normal.Z)));
            return length > 0f ? (spot.Normal.X * dx + spot.Normal.Z * dz) / length : -1f;
        }

        private static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        // The host's verdict on an open request.
        internal static WallMountOpenVerdict DecideOpen(bool known, bool opened,
                                                        bool requesterAlive,
                                                        float distance)
        {
            // Checks run in this order, so an unknown mount reports UnknownMount even when it is
            // also open or out of reach. A distance of exactly 6 opens, and NaN gives TooFar.
            if (!known) return WallMountOpenVerdict.UnknownMount;
            if (opened) return WallMountOpenVerdict.AlreadyOpen;
            if (!requesterAlive) return WallMountOpenVerdict.RequesterDead;
            return distance <= OpenReach ? WallMountOpenVerdict.Open
                : WallMountOpenVerdict.TooFar;
        }

        // A client's reaction to an incoming state, over the state it holds.
        internal static WallMountApply DecideApply(bool alreadyOpened, WallMountFlags incoming,
                                                   bool deferred)
        {
            // A case this client has already opened ignores further states.
            if (alreadyOpened) return WallMountApply.None;
            bool empty = (incoming & WallMountFlags.Empty) != 0;
            if ((incoming & WallMountFlags.Opened) == 0)
            {
                // A closed state maps to ClosedEmpty when the Empty flag is set, otherwise to
                // Park.
                return empty ? WallMountApply.ClosedEmpty : WallMountApply.Park;
            }
            if (empty) return WallMountApply.OpenEmpty;
            // An open state plays live only when it is neither deferred nor a snapshot; otherwise
            // it opens instantly.
            return !deferred && (incoming & WallMountFlags.Snapshot) == 0
                ? WallMountApply.OpenLive : WallMountApply.OpenInstant;
        }

        /// <summary>
        /// Writes the float's bits little-endian, so the byte order does not depend on the machine.
        /// </summary>
        private static void WriteSingle(Span<byte> destination, float value)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(destination,
                BitConverter.SingleToInt32Bits(value));
        }

        private static float ReadSingle(ReadOnlySpan<byte> source)
        {
            return BitConverter.Int32BitsToSingle(
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(source));
        }

        /// <summary>
        /// Writes the first 27 bytes: id in 0 to 7; flags, size and pose in 8, 9 and 10; position
        /// x, y, z at 11, 15 and 19; yaw at 23. A shorter buffer throws, and bytes past 27 are left
        /// alone.
        /// </summary>
        internal static void EncodeState(in WallMountState state, Span<byte> destination)
        {
            if (destination.Length < StatePayloadBytes)
            {
                throw new ArgumentException("A state needs " + StatePayloadBytes
                    + " bytes.", "destination");
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(destination,
                state.WeaponNetworkId);
            destination[8] = (byte)state.Flags;
            destination[9] = (byte)state.Size;
            destination[10] = state.PoseIndex;
            WriteSingle(destination.Slice(11), state.Position.X);
            WriteSingle(destination.Slice(15), state.Position.Y);
            WriteSingle(destination.Slice(19), state.Position.Z);
            WriteSingle(destination.Slice(23), state.YawDegrees);
        }

        /// <summary>
        /// Uses the same layout as EncodeState; on false, state stays default.
        /// </summary>
        internal static bool TryDecodeState(ReadOnlySpan<byte> source, out WallMountState state)
        {
            state = default(WallMountState);
            if (source.Length < StatePayloadBytes)
            {
                return false;
            }
            // Every field is read before any is checked, and bytes past 27 are ignored.
            ulong id = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(source);
            var flags = (WallMountFlags)source[8];
            byte size = source[9];
            byte pose = source[10];
            Vector3 position = new Vector3(ReadSingle(source.Slice(11)),
                ReadSingle(source.Slice(15)), ReadSingle(source.Slice(19)));
            float yaw = ReadSingle(source.Slice(23));

            // Rejects a zero id, unknown flag bits, an unknown size or pose,
            // and any non-finite float.
            if (id == 0 || ((int)flags & 0xF0) != 0 || size > (byte)WallMountSize.Long
                || pose >= Poses.Count || !Single.IsFinite(position.X)
                || !Single.IsFinite(position.Y) || !Single.IsFinite(position.Z)
                || !Single.IsFinite(yaw))
            {
                return false;
            }
            state = new WallMountState(id, flags, (WallMountSize)size, pose, position, yaw);
            return true;
        }
    }
}
