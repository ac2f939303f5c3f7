using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace MelvoDex.Weapons
{
    // Scene-bound reads for the pure rules in FacilityRoomRules.
    internal static class FacilityRoomScene
    {
        // DunGen level tiles of the current generated dungeon, or null when there is none.
        internal static IReadOnlyList<Tile> CurrentTiles(RoundManager roundManager)
        {
            // Any missing link in the chain yields null instead of throwing.
            RuntimeDungeon runtime = roundManager != null ? roundManager.dungeonGenerator : null;
            DungeonGenerator generator = runtime != null ? runtime.Generator : null;
            Dungeon dungeon = generator?.CurrentDungeon;
            return dungeon == null ? null : dungeon.AllTiles;
        }

        // Samples the entrance onto the navmesh (required) and the mineshaft elevator's
        // bottom point (optional; elevatorKnown stays false when it cannot be resolved).
        internal static bool TrySampleAnchors(
            RoundManager roundManager,
            Vector3 entrance,
            bool entranceKnown,
            out Vector3 entranceNav,
            out bool elevatorKnown,
            out Vector3 elevatorNav)
        {
            entranceNav = default;
            elevatorKnown = false;
            elevatorNav = default;

            // Area mask -1 accepts every navmesh area. An unknown or off-mesh entrance returns
            // false without sampling the elevator.
            if (!entranceKnown || !NavMesh.SamplePosition(entrance, out NavMeshHit hit, FacilityRoomRules.EntranceSampleRadius, -1))
            {
                return false;
            }

            entranceNav = hit.position;

            // roundManager must be non-null once the entrance sample succeeds, because it is
            // dereferenced here.
            var elevator = roundManager.currentMineshaftElevator;
            Transform bottom = elevator != null ? elevator.elevatorBottomPoint : null;
            if (bottom != null && NavMesh.SamplePosition(bottom.position, out hit, FacilityRoomRules.ElevatorSampleRadius, -1))
            {
                elevatorKnown = true;
                elevatorNav = hit.position;
            }

            return true;
        }
    }
}
