/*
 * Chooses dead-end rooms one at a time for case mounts, and remembers which rooms have been
 * claimed. AddTile collects eligible tiles as candidates and Reserve withholds rooms. Each Next
 * call ranks the candidates once and filters out taken, reserved and known spot-less rooms. It
 * then lets FacilityRoomRules choose by entrance and elevator walk, and confirms that choice with
 * the caller's wall-spot test, retrying until one passes. Walk distances are cached per room
 * order, and Clear resets all state.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    internal sealed class WallMountRoomPass
    {
        /// <summary>
        /// Candidates, in rank order once sorted; _open is each call's working list of rooms still
        /// worth trying.
        /// </summary>
        private readonly List<RoomCandidateScore> _ranked = new List<RoomCandidateScore>();
        private readonly List<RoomCandidateScore> _open = new List<RoomCandidateScore>();
        private readonly HashSet<int> _taken = new HashSet<int>();
        private readonly HashSet<int> _reserved = new HashSet<int>();
        /// <summary>
        /// Rooms that failed the wall-spot test; they are not offered again until Clear.
        /// </summary>
        private readonly HashSet<int> _noWallSpot = new HashSet<int>();
        /// <summary>
        /// Cached per room order and kept across Next calls until Clear, so each room is measured
        /// once even if a later call passes a different measure.
        /// </summary>
        private readonly Dictionary<int, float> _entranceWalks = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _elevatorWalks = new Dictionary<int, float>();

        // Delegate fields bound once: creating them at the call site would
        // allocate two closures every attempt.
        private readonly Func<RoomCandidateScore, float> _entranceWalk;
        private readonly Func<RoomCandidateScore, float> _elevatorWalk;
        /// <summary>
        /// Set by each Next call, before choosing, for the walk delegates to read.
        /// </summary>
        private Func<RoomCandidateScore, float> _entranceMeasure;
        private Func<RoomCandidateScore, float> _elevatorMeasure;
        private bool _sorted;

        internal WallMountRoomPass()
        {
            _entranceWalk = score => Walk(_entranceWalks, _entranceMeasure, score);
            _elevatorWalk = score => Walk(_elevatorWalks, _elevatorMeasure, score);
        }

        internal int Candidates { get { return _ranked.Count; } }

        internal void Clear()
        {
            _ranked.Clear();
            _open.Clear();
            _taken.Clear();
            _reserved.Clear();
            _noWallSpot.Clear();
            _entranceWalks.Clear();
            _elevatorWalks.Clear();
            _entranceMeasure = null;
            _elevatorMeasure = null;
            _sorted = false;
        }

        // False when the tile is not an eligible dead end.
        internal bool AddTile(int order, int usedDoorways, string tileName,
                              float sizeX, float sizeZ, bool isOnMainPath,
                              int pathDepth, bool containsEntrance, int levelSeed)
        {
            // Only tiles that the entry verdict calls Candidate and the classifier calls a dead
            // end are kept. Each one is stored with its path depth, a hash of its name and the
            // level seed, its order and the classifier's preference.
            if (FacilityRoomRules.EntryVerdict(isOnMainPath, pathDepth, containsEntrance)
                != RoomTileVerdict.Candidate)
            {
                return false;
            }
            RoomTileClass kind = FacilityRoomRules.Classify(usedDoorways, tileName, sizeX, sizeZ);
            if (!kind.DeadEnd)
            {
                return false;
            }
            _ranked.Add(new RoomCandidateScore(0f, pathDepth,
                FacilityRoomRules.StableHash(tileName, levelSeed), order, kind.Preferred));
            // Any addition forces a re-rank on the next call.
            _sorted = false;
            return true;
        }

        // Rooms no pass may choose.
        internal void Reserve(int order)
        {
            _reserved.Add(order);
        }

        // The room to mount in next, claimed for the rest; null on success,
        // otherwise the reason none was found.
        internal string Next(bool entranceGate, bool elevatorGate,
                             Func<RoomCandidateScore, float> entranceDistance,
                             Func<RoomCandidateScore, float> elevatorDistance,
                             Func<RoomCandidateScore, bool> hasWallSpot,
                             out RoomCandidateScore room, out RoomAnchor anchor,
                             out float distance)
        {
            if (hasWallSpot == null) throw new ArgumentNullException("hasWallSpot");
            room = default(RoomCandidateScore);
            anchor = RoomAnchor.None;
            distance = float.NaN;
            // On failure the result is "no-dead-end", "rooms-used-up", "too-close", "unreachable"
            // or "no-wall-spot".
            if (_ranked.Count == 0)
            {
                return "no-dead-end";
            }
            if (!_sorted)
            {
                FacilityRoomRules.Rank(_ranked);
                _sorted = true;
            }
            _open.Clear();
            bool available = false;
            // available separates rooms-used-up, where every candidate is taken or reserved, from
            // no-wall-spot. In the latter, free rooms remain but each has already failed the spot
            // test, so the loop below never runs.
            for (int i = 0; i < _ranked.Count; i++)
            {
                RoomCandidateScore score = _ranked[i];
                if (_taken.Contains(score.Order) || _reserved.Contains(score.Order))
                {
                    continue;
                }
                available = true;
                if (!_noWallSpot.Contains(score.Order))
                {
                    _open.Add(score);
                }
            }
            if (!available)
            {
                return "rooms-used-up";
            }
            // Must be set before ChooseAnchored calls the walk delegates.
            _entranceMeasure = entranceDistance;
            _elevatorMeasure = elevatorDistance;
            while (_open.Count > 0)
            {
                // Counts are reset each attempt, so the too-close verdict reflects only the last
                // choice.
                RoomGateCounts counts = default(RoomGateCounts);
                int pick = FacilityRoomRules.ChooseAnchored(_open, entranceGate, elevatorGate,
                    FacilityRoomRules.DefaultMinimumEntranceDistance,
                    entranceDistance != null ? _entranceWalk : null,
                    elevatorDistance != null ? _elevatorWalk : null,
                    ref counts, out distance, out anchor);
                if (pick < 0)
                {
                    if (counts.TooClose > 0)
                    {
                        return "too-close";
                    }
                    return "unreachable";
                }
                RoomCandidateScore chosen = _open[pick];
                // A failing room is remembered and dropped, and the choice is repeated over the
                // rest.
                if (hasWallSpot(chosen))
                {
                    _taken.Add(chosen.Order);
                    room = chosen;
                    return null;
                }
                _noWallSpot.Add(chosen.Order);
                _open.RemoveAt(pick);
            }
            // Discards the distance left by the last attempt.
            distance = float.NaN;
            return "no-wall-spot";
        }

        /// <summary>
        /// Calls measure once per room and dictionary, then returns the stored value.
        /// </summary>
        private static float Walk(Dictionary<int, float> walks,
                                  Func<RoomCandidateScore, float> measure,
                                  RoomCandidateScore score)
        {
            float value;
            if (!walks.TryGetValue(score.Order, out value))
            {
                value = measure(score);
                walks[score.Order] = value;
            }
            return value;
        }
    }
}
