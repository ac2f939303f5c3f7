// Stand-in for the game's dungeon generator (DunGen) and its room culler. DungeonHost is a host-part hook (no game
// API): it builds a plain facility of box rooms in place of a generated dungeon.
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

    /// <summary>
    /// Nothing here generates a dungeon: the class has no Start, and Generator.CurrentDungeon stays
    /// null until DungeonHost.BuildRooms sets it. DunGen's own RuntimeDungeon builds one itself, on
    /// Start when GenerateOnStart is set.
    /// </summary>
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    // Host-part hook: a row of `rooms` box rooms (8 x 3 x 8 inside, floor at origin.y) along +x from origin, each a
    // Tile with floor, ceiling and four walls (box colliders with renderers); neighbours are joined by a 1 m wide
    // doorway gap in both walls, with a Doorway at the gap on each side. The round's dungeon is then generated.
    public static class DungeonHost
    {
        private const float Width = 8f, Height = 3f, Wall = 0.2f, Gap = 1f;

        public static RuntimeDungeon BuildRooms(RoundManager round, Vector3 origin, int rooms)
        {
            RuntimeDungeon runtime = new GameObject("Dungeon").AddComponent<RuntimeDungeon>();
            runtime.transform.position = origin;
            Dungeon dungeon = runtime.gameObject.AddComponent<Dungeon>();
            for (int i = 0; i < rooms; i++)
            {
                Vector3 centre = origin + new Vector3(i * (Width + 2f * Wall), Height * 0.5f, 0f);
                Tile tile = new GameObject("Room" + i).AddComponent<Tile>();
                tile.transform.SetParent(runtime.transform, false);
                tile.transform.position = centre;
                tile.Bounds = new Bounds(centre, new Vector3(Width, Height, Width));
                tile.Placement.IsOnMainPath = true;
                tile.Placement.PathDepth = i;
                float h = Width * 0.5f + Wall * 0.5f, v = Height * 0.5f + Wall * 0.5f;
                Box(tile, new Vector3(0f, -v, 0f), new Vector3(Width + 2f * Wall, Wall, Width + 2f * Wall));
                Box(tile, new Vector3(0f, v, 0f), new Vector3(Width + 2f * Wall, Wall, Width + 2f * Wall));
                Box(tile, new Vector3(0f, 0f, h), new Vector3(Width + 2f * Wall, Height, Wall));
                Box(tile, new Vector3(0f, 0f, -h), new Vector3(Width + 2f * Wall, Height, Wall));
                for (int side = -1; side <= 1; side += 2)
                {
                    bool door = side < 0 ? i > 0 : i < rooms - 1;
                    if (!door)
                    {
                        Box(tile, new Vector3(side * h, 0f, 0f), new Vector3(Wall, Height, Width + 2f * Wall));
                        continue;
                    }
                    float half = (Width * 0.5f + Wall - Gap * 0.5f) * 0.5f;
                    Box(tile, new Vector3(side * h, 0f, Gap * 0.5f + half), new Vector3(Wall, Height, 2f * half));
                    Box(tile, new Vector3(side * h, 0f, -Gap * 0.5f - half), new Vector3(Wall, Height, 2f * half));
                    Doorway doorway = new GameObject("Doorway").AddComponent<Doorway>();
                    doorway.transform.SetParent(tile.transform, false);
                    doorway.transform.localPosition = new Vector3(side * Width * 0.5f, -Height * 0.5f, 0f);
                    doorway.Socket = ScriptableObject.CreateInstance<DoorwaySocket>();
                    tile.AllDoorways.Add(doorway);
                    tile.UsedDoorways.Add(doorway);
                }
                dungeon.AllTiles.Add(tile);
            }
            runtime.Generator.CurrentDungeon = dungeon;
            round.dungeonGenerator = runtime;
            round.dungeonFinishedGeneratingForAllPlayers = true;
            return runtime;
        }

        // Takes the facility down again.
        public static void Clear(RoundManager round)
        {
            if (round.dungeonGenerator != null) Object.Destroy(round.dungeonGenerator.gameObject);
            round.dungeonGenerator = null;
            round.dungeonFinishedGeneratingForAllPlayers = false;
        }

        private static void Box(Tile tile, Vector3 localCentre, Vector3 size)
        {
            GameObject part = new GameObject("Wall");
            part.transform.SetParent(tile.transform, false);
            part.transform.localPosition = localCentre;
            part.AddComponent<BoxCollider>().size = size;
            part.AddComponent<MeshRenderer>();
        }
    }
}

public class AdjacentRoomCullingModified : MonoBehaviour
{
    public Dictionary<Tile, List<Renderer>> tileRenderers = new Dictionary<Tile, List<Renderer>>();
}
