// Stand-in for the game's dungeon generator (DunGen) and its room culler.
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace DunGen
{
    public class TilePlacementData
    {
        public bool IsOnMainPath;
        public int PathDepth;
    }

    public class DoorwaySocket : ScriptableObject
    {
        public Vector2 Size = new Vector2(1f, 2f);
    }

    public class Doorway : MonoBehaviour
    {
        public DoorwaySocket Socket;
    }

    public class Tile : MonoBehaviour
    {
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public TilePlacementData Placement = new TilePlacementData();
        public Bounds Bounds;
        public bool HasValidBounds => Bounds.size.x > 0f && Bounds.size.z > 0f;
    }

    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}

public class AdjacentRoomCullingModified : MonoBehaviour
{
    public Dictionary<Tile, List<Renderer>> tileRenderers = new Dictionary<Tile, List<Renderer>>();
}
