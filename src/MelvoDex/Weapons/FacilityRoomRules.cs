using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace MelvoDex.Weapons
{
    // Classifies DunGen level tiles into room candidates. A tile is preferred as a
    // room only when it uses exactly one doorway and reads as a hall neither by its
    // name nor by a long, thin footprint. A "Room" name always overrides the hall tells.
    internal readonly struct RoomTileClass
    {
        // Used doorways of the tile: one door is a dead end.
        internal readonly int Doors;
        /// <summary>
        /// True exactly when Doors is 1, so a tile with zero used doorways is not a dead end.
        /// </summary>
        internal readonly bool DeadEnd;
        /// <summary>
        /// Never true when the name contains "Room", whatever the name or footprint says otherwise.
        /// </summary>
        internal readonly bool HallLike;
        // A dead end that is not hall-like.
        internal readonly bool Preferred;

        internal RoomTileClass(int doors, bool deadEnd, bool hallLike, bool preferred)
        {
            Doors = doors;
            DeadEnd = deadEnd;
            HallLike = hallLike;
            Preferred = preferred;
        }
    }

    /// <summary>
    /// Ranking keys for one candidate tile. Order is the last tie-break, so candidates with
    /// distinct orders always rank in a fixed sequence.
    /// </summary>
    internal readonly struct RoomCandidateScore
    {
        internal readonly float ClearRadius;
        internal readonly int PathDepth;
        internal readonly uint Hash;
        internal readonly int Order;
        internal readonly bool Preferred;

        internal RoomCandidateScore(float clearRadius, int pathDepth, uint hash, int order, bool preferred)
        {
            ClearRadius = clearRadius;
            PathDepth = pathDepth;
            Hash = hash;
            Order = order;
            Preferred = preferred;
        }
    }

    /// <summary>
    /// Pure room-gate rules, independent of any scene or navmesh.
    /// </summary>
    internal static class FacilityRoomRules
    {
        internal const float NavMeshSampleRadius = 1f;
        internal const float EntranceSampleRadius = 2f;
        internal const float ElevatorSampleRadius = 2f;
        internal const float DefaultMinimumEntranceDistance = 30f;
        /// <summary>
        /// The test is strictly above the limit. A 12 by 4 footprint has aspect 3 and reads as a
        /// hall, while 8 by 4 gives exactly 2 and does not.
        /// </summary>
        internal const float HallAspectLimit = 2f;

        // The main-path start tile and a tile holding the entrance are never candidates.
        internal static RoomTileVerdict EntryVerdict(bool isOnMainPath, int pathDepth, bool containsEntrance)
        {
            if (isOnMainPath && pathDepth == 0) return RoomTileVerdict.StartTile;
            if (containsEntrance) return RoomTileVerdict.EntranceTile;
            return RoomTileVerdict.Candidate;
        }

        // Name fragments that mark a tile as a hall, matched case-insensitively.
        internal static readonly IReadOnlyList<string> HallNameFragments = Array.AsReadOnly(new[]
        {
            "Hall", "Corridor", "Tunnel", "Passage", "Stair", "Catwalk", "Clover",
        });
        // Hall fragments matched case-sensitively, so lower-case substrings of other
        // words do not match.
        internal static readonly IReadOnlyList<string> HallNameWordFragments = Array.AsReadOnly(new[]
        {
            "Ramp",
        });

        internal static bool IsRoomName(string tileName)
            => !string.IsNullOrEmpty(tileName) && tileName.IndexOf("Room", StringComparison.OrdinalIgnoreCase) >= 0;

        internal static bool IsHallName(string tileName)
        {
            // A "Room" name is never a hall, even one that also holds a hall fragment such as
            // "RoomHall".
            if (string.IsNullOrEmpty(tileName) || IsRoomName(tileName))
            {
                return false;
            }

            for (int i = 0; i < HallNameFragments.Count; i++)
            {
                if (tileName.IndexOf(HallNameFragments[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            // For example, "Cramped" holds only lower-case "ramp" and does not match, while
            // "RampUp" does.
            for (int i = 0; i < HallNameWordFragments.Count; i++)
            {
                if (tileName.IndexOf(HallNameWordFragments[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ratio of the longer side to the shorter, with signs ignored. For example, 10 by -5 gives
        /// 2. The result is always at least 1 or +Infinity.
        /// </summary>
        internal static float BoundsAspect(float sizeX, float sizeZ)
        {
            float a = Math.Abs(sizeX);
            float b = Math.Abs(sizeZ);

            if (float.IsNaN(a) || float.IsInfinity(a) || float.IsNaN(b) || float.IsInfinity(b))
            {
                return float.PositiveInfinity;
            }

            float min = Math.Min(a, b);
            // A zero side would divide by zero. +Infinity instead keeps the footprint above the
            // hall limit, as it does for NaN or infinite sizes.
            if (min <= 0f)
            {
                return float.PositiveInfinity;
            }

            return Math.Max(a, b) / min;
        }

        // One used doorway makes a dead end. A tile is hall-like by name or by an aspect
        // above the limit, unless its name says it is a room.
        internal static RoomTileClass Classify(int usedDoorways, string tileName, float sizeX, float sizeZ)
        {
            bool deadEnd = usedDoorways == 1;
            // The outer room check matters for the aspect test: without it a long, thin "Room"
            // tile would read as a hall.
            bool hall = !IsRoomName(tileName) && (IsHallName(tileName) || BoundsAspect(sizeX, sizeZ) > HallAspectLimit);
            return new RoomTileClass(usedDoorways, deadEnd, hall, deadEnd && !hall);
        }

        // An invalid path length means no path; a path shorter than the minimum is too close.
        internal static RoomTileVerdict EntranceVerdict(float pathLength, float minimumDistance)
        {
            // NaN compares false with everything, so without this check a NaN length would pass
            // the minimum below as a Candidate.
            if (float.IsNaN(pathLength) || float.IsInfinity(pathLength) || pathLength < 0f)
            {
                return RoomTileVerdict.NoPath;
            }

            // A length exactly equal to the minimum is admitted.
            return pathLength < minimumDistance ? RoomTileVerdict.TooClose : RoomTileVerdict.Candidate;
        }

        // Walk the score-ranked candidates and take the first the entrance gate
        // admits, counting why the rest were refused. Without the gate the first
        // candidate wins.
        internal static int ChooseRanked(
            IReadOnlyList<RoomCandidateScore> ranked,
            bool entranceGate,
            float minimumDistance,
            Func<RoomCandidateScore, float> entranceDistance,
            ref RoomGateCounts counts,
            out float chosenDistance)
        {
            if (ranked == null) throw new ArgumentNullException(nameof(ranked));

            // Stays NaN unless a gated candidate is chosen, including on every ungated call.
            chosenDistance = float.NaN;
            if (!entranceGate)
            {
                // An empty list gives -1. The counts and the distance function are not touched.
                return ranked.Count > 0 ? 0 : -1;
            }

            // Checked only after the gate test, so ungated calls may pass a null distance
            // function.
            if (entranceDistance == null) throw new ArgumentNullException(nameof(entranceDistance));

            for (int i = 0; i < ranked.Count; i++)
            {
                float pathLength = entranceDistance(ranked[i]);
                switch (EntranceVerdict(pathLength, minimumDistance))
                {
                    case RoomTileVerdict.Candidate:
                        chosenDistance = pathLength;
                        return i;
                    case RoomTileVerdict.TooClose:
                        counts.TooClose++;
                        continue;
                    // Any verdict other than Candidate or TooClose counts as NoPath.
                    default:
                        counts.NoPath++;
                        continue;
                }
            }

            // Every candidate was refused, and each refusal added exactly one to the counts.
            return -1;
        }

        // The elevator anchor is retried only when nothing was chosen and every
        // candidate failed for lack of a path.
        internal static bool ElevatorRetryDue(int chosen, in RoomGateCounts counts, int rankedCount)
            => chosen < 0 && rankedCount > 0 && counts.TooClose == 0 && counts.NoPath == rankedCount;

        // Tries the entrance anchor first; when the elevator gate is on and the entrance
        // found no path for any candidate, the counts are reset and the elevator anchor
        // is tried instead.
        internal static int ChooseAnchored(
            IReadOnlyList<RoomCandidateScore> ranked,
            bool entranceGate,
            bool elevatorGate,
            float minimumDistance,
            Func<RoomCandidateScore, float> entranceDistance,
            Func<RoomCandidateScore, float> elevatorDistance,
            ref RoomGateCounts counts,
            out float chosenDistance,
            out RoomAnchor anchor)
        {
            if (ranked == null) throw new ArgumentNullException(nameof(ranked));

            // Ungated, the anchor is None and the result is the first candidate or -1. Neither
            // distance function is called.
            if (!entranceGate)
            {
                anchor = RoomAnchor.None;
                return ChooseRanked(ranked, false, minimumDistance, entranceDistance, ref counts, out chosenDistance);
            }

            // elevatorDistance is required only when the elevator retry can happen.
            if (elevatorGate && elevatorDistance == null) throw new ArgumentNullException(nameof(elevatorDistance));

            anchor = RoomAnchor.Entrance;
            int chosen = ChooseRanked(ranked, true, minimumDistance, entranceDistance, ref counts, out chosenDistance);
            if (!elevatorGate || !ElevatorRetryDue(chosen, in counts, ranked.Count))
            {
                return chosen;
            }

            // The entrance pass's refusals are dropped, so the counts returned describe only the
            // elevator pass.
            counts = default;
            anchor = RoomAnchor.Elevator;
            return ChooseRanked(ranked, true, minimumDistance, elevatorDistance, ref counts, out chosenDistance);
        }

        internal static string AnchorLabel(RoomAnchor anchor)
        {
            switch (anchor)
            {
                case RoomAnchor.Entrance:
                    return "entrance";
                case RoomAnchor.Elevator:
                    return "elevator";
                default:
                    return "none";
            }
        }

        // One fixed Fowler-Noll-Vo-1a algorithm for candidate tie-breaks, over the tile
        // name's character bytes and the level seed; no runtime string hash enters the rank.
        internal static uint StableHash(string tileName, int levelSeed)
        {
            // The 32-bit FNV offset basis and prime. uint multiplication wraps modulo 2^32 by
            // design.
            const uint offset = 2166136261u;
            const uint prime = 16777619u;
            uint hash = offset;

            if (tileName != null)
            {
                for (int i = 0; i < tileName.Length; i++)
                {
                    char value = tileName[i];
                    // Each UTF-16 char feeds its low byte and then its high byte. Chars that
                    // differ only above the low byte therefore still hash apart.
                    hash ^= (byte)value;
                    hash *= prime;
                    hash ^= (byte)(value >> 8);
                    hash *= prime;
                }
            }

            // The seed's four bytes are fed least significant first. A null name hashes the seed
            // alone.
            for (int shift = 0; shift < 32; shift += 8)
            {
                hash ^= (byte)(levelSeed >> shift);
                hash *= prime;
            }

            return hash;
        }

        // Preferred candidates sort first: interior evidence, then greater path depth,
        // greater clearance, a lower fixed hash, and a lower order.
        internal static int CompareScores(in RoomCandidateScore a, in RoomCandidateScore b)
        {
            // Comparing b to a reverses the order: true before false, and larger depth and
            // clearance before smaller.
            int compare = b.Preferred.CompareTo(a.Preferred);
            if (compare != 0) return compare;

            compare = b.PathDepth.CompareTo(a.PathDepth);
            if (compare != 0) return compare;

            // float.CompareTo ranks NaN below every number, so a NaN clearance sorts after finite
            // ones rather than breaking the sort.
            compare = b.ClearRadius.CompareTo(a.ClearRadius);
            if (compare != 0) return compare;

            // Hash and Order are compared ascending, the opposite way from the keys above.
            compare = a.Hash.CompareTo(b.Hash);
            if (compare != 0) return compare;

            return a.Order.CompareTo(b.Order);
        }

        internal static void Rank(List<RoomCandidateScore> scores)
        {
            if (scores == null) throw new ArgumentNullException(nameof(scores));
            // List.Sort is unstable. The result is deterministic only because CompareTo never
            // returns 0 for distinct Order values.
            scores.Sort((a, b) => CompareScores(a, b));
        }
    }
}
