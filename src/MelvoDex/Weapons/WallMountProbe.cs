/*
 * Searches a generated level's tiles for a wall spot to hang a weapon case on, using physics
 * raycasts and navmesh sampling. Begin stores the tile list, layer mask and case footprint, and it
 * has to run before any lookup; Clear drops every cached result. TryGetNavPoint and TryGetSpot
 * probe a tile lazily by its order. FloorOf casts rays down to find standing points, and FindSpot
 * fans rays out from each of those points. Every wall hit then goes through doorway, vent,
 * flatness, clearance and reachability tests, and WallMountRules picks the best hit that survives.
 * Per-tile results are cached in Probes, and each entry indexes a slice of one shared list of
 * standing points.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace MelvoDex.Weapons
{
    internal static class WallMountProbe
    {
        /// <summary>
        /// A floor hit needs a normal within 20 degrees of straight up, so its y must be at least
        /// cos 20°, about 0.940; steeper slopes are not stood on.
        /// </summary>
        private static readonly float FloorMinNormalY = Mathf.Cos(20f * Mathf.Deg2Rad);

        // Less than 6 degrees off vertical.
        private static readonly float WallMaxNormalY = Mathf.Sin(6f * Mathf.Deg2Rad);

        /// <summary>
        /// Added to the tile's half height, so a ray cast down from the bounds centre reaches half
        /// a unit below the bounds' floor; a half height of 3 gives a reach of 3.5.
        /// </summary>
        private const float FloorRayMargin = 0.5f;
        private const float FloorProbeOffset = 0.25f;
        private const int FanRays = 16;
        /// <summary>
        /// Grown on each side of the tile bounds before wall hits are tested against them;
        /// Bounds.Expand takes the total growth, hence the doubling in FindSpot.
        /// </summary>
        private const float BoundsSlack = 0.1f;

        private const float PatchMargin = 0.1f;        // over the footprint edge
        private const float PatchStandOff = 0.6f;      // ray start, off the wall
        /// <summary>
        /// Added to PatchStandOff, a patch ray runs 0.9 from its start and so probes 0.3 behind the
        /// wall plane.
        /// </summary>
        private const float PatchReach = 0.3f;

        private const float ClearBottom = 0.3f;         // above the floor plane
        private const float ClearTop = 2.1f;            // up the wall plane
        private const float ClearDepth = 1.2f;          // away from the wall
        private const float ClearWallGap = 0.05f;       // the back gap

        /// <summary>
        /// The checker stands 0.8 out from the wall, needs navmesh within 0.3 of that floor point,
        /// and looks from 2.36 above it.
        /// </summary>
        private const float ReachDistance = 0.8f;
        private const float ReachFloorTolerance = 0.3f;
        private const float EyeHeight = 2.36f;
        private const float DefaultDoorwayWidth = 4.25f;

        /// <summary>
        /// Set by Begin and read by every probe; they are null after Clear, so lookups made before
        /// Begin fail on them.
        /// </summary>
        private static IReadOnlyList<Tile> _tiles;
        private static int _mask;
        private static Vector3 _footprintMin;
        private static Vector3 _footprintMax;

        /// <summary>
        /// Cached result for one tile; Probes holds a copy, so any change must be written back to
        /// the dictionary.
        /// </summary>
        private struct TileProbe
        {
            /// <summary>
            /// Range into the shared Standing list holding this tile's floor hits.
            /// </summary>
            public int StandingStart;
            public int StandingCount;
            public Vector3 NavPoint;
            /// <summary>
            /// SpotProbed records that FindSpot has run, so a tile without a spot is not searched
            /// again.
            /// </summary>
            public bool SpotProbed;
            public bool HasSpot;
            public WallMountSpot Spot;
        }

        private static readonly Dictionary<int, TileProbe> Probes = new Dictionary<int, TileProbe>();
        private static readonly List<Vector3> Standing = new List<Vector3>();
        private static readonly List<WallMountSpot> Spots = new List<WallMountSpot>();
        private static readonly List<Vector3> Vents = new List<Vector3>();
        /// <summary>
        /// Reused buffers for the nine patch hits, filled row by row from the bottom row.
        /// </summary>
        private static readonly System.Numerics.Vector3[] PatchPoints = new System.Numerics.Vector3[WallMountRules.PatchSamples];
        private static readonly System.Numerics.Vector3[] PatchNormals = new System.Numerics.Vector3[WallMountRules.PatchSamples];
        /// <summary>
        /// Vents are gathered on the first spot search after Begin and reused for every tile until
        /// Clear.
        /// </summary>
        private static bool _ventsFound;

        internal static void Clear()
        {
            Probes.Clear();
            Standing.Clear();
            Spots.Clear();
            Vents.Clear();
            _tiles = null;
            _cullers = null;
            _ventsFound = false;
        }

        /// <summary>
        /// True when at least one floor ray found navmesh; navPoint is then the navmesh position of
        /// the first such hit, otherwise default.
        /// </summary>
        internal static bool TryGetNavPoint(int order, out Vector3 navPoint)
        {
            TileProbe probe = FloorOf(order);
            navPoint = probe.NavPoint;
            return probe.StandingCount > 0;
        }

        /// <summary>
        /// Runs the spot search at most once per tile and caches the outcome, failure included.
        /// </summary>
        internal static bool TryGetSpot(int order, out WallMountSpot spot)
        {
            TileProbe probe = FloorOf(order);
            if (!probe.SpotProbed)
            {
                probe.SpotProbed = true;
                probe.HasSpot = FindSpot(_tiles[order], probe, out probe.Spot);
                // TileProbe is a struct, so the updated copy must be stored back.
                Probes[order] = probe;
            }
            spot = probe.Spot;
            return probe.HasSpot;
        }

        /// <summary>
        /// Returns the cached probe, or else casts five downward rays (centre, then plus and minus
        /// x, then plus and minus z) and caches what they find, including an empty result.
        /// </summary>
        private static TileProbe FloorOf(int order)
        {
            TileProbe probe;
            if (Probes.TryGetValue(order, out probe))
            {
                return probe;
            }
            probe.StandingStart = Standing.Count;
            Bounds bounds = _tiles[order].Bounds;
            Vector3 centre = bounds.center;
            Vector3 extents = bounds.extents;
            float reach = extents.y + FloorRayMargin;
            for (int i = 0; i < 5; i++)
            {
                Vector3 origin = centre;
                if (i == 1)
                {
                    origin.x += extents.x * FloorProbeOffset;
                }
                else if (i == 2)
                {
                    origin.x -= extents.x * FloorProbeOffset;
                }
                else if (i == 3)
                {
                    origin.z += extents.z * FloorProbeOffset;
                }
                else if (i == 4)
                {
                    origin.z -= extents.z * FloorProbeOffset;
                }
                RaycastHit hit;
                // Skips misses and hits too steep to stand on.
                if (!Physics.Raycast(origin, Vector3.down, out hit, reach, _mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < FloorMinNormalY)
                {
                    continue;
                }
                NavMeshHit navHit;
                // A hit counts only when navmesh lies within 1 unit of it.
                if (!NavMesh.SamplePosition(hit.point, out navHit, 1f, NavMesh.AllAreas))
                {
                    continue;
                }
                if (probe.StandingCount == 0)
                {
                    probe.NavPoint = navHit.position;
                }
                // The raw floor hit is kept rather than the navmesh position; its y becomes the
                // floor height for the later checks.
                Standing.Add(hit.point);
                probe.StandingCount++;
            }
            Probes[order] = probe;
            return probe;
        }

        /// <summary>
        /// False when there are no standing points or no wall hit passes every test; otherwise best
        /// is the spot WallMountRules.BestSpot ranks first.
        /// </summary>
        private static bool FindSpot(Tile tile, TileProbe probe, out WallMountSpot best)
        {
            best = default(WallMountSpot);
            if (probe.StandingCount == 0)
            {
                return false;
            }
            if (!_ventsFound)
            {
                _ventsFound = true;
                EnemyVent[] found = UnityEngine.Object.FindObjectsOfType<EnemyVent>();
                for (int i = 0; i < found.Length; i++)
                {
                    Vents.Add(found[i].transform.position);
                }
            }
            Bounds bounds = tile.Bounds;
            bounds.Expand(BoundsSlack * 2f);
            Vector3 size = bounds.size;
            // Ray length is the horizontal diagonal of the grown bounds, so a ray can cross the
            // whole tile; 10 by 8 after growth gives about 12.8.
            float range = Mathf.Sqrt(size.x * size.x + size.z * size.z);
            Spots.Clear();
            int serial = 0;
            for (int s = 0; s < probe.StandingCount; s++)
            {
                Vector3 standing = Standing[probe.StandingStart + s];
                Vector3 eye = standing + Vector3.up * 1.7f;
                // Sixteen rays 22.5 degrees apart. serial counts every ray, hit or not, so the
                // third standing point's first ray gets serial 32.
                for (int i = 0; i < FanRays; i++, serial++)
                {
                    float angle = i * (360f / FanRays * Mathf.Deg2Rad);
                    Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    RaycastHit hit;
                    // A hit counts as wall only if its normal is within 6 degrees of horizontal,
                    // it lies inside the grown bounds, and its collider is drawn.
                    if (!Physics.Raycast(eye, direction, out hit, range, _mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(hit.normal.y) > WallMaxNormalY
                        || !bounds.Contains(hit.point)
                        || !Drawn(tile, hit.collider))
                    {
                        continue;
                    }
                    Vector3 point = hit.point;
                    Vector3 normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    // The cheap distance tests run before the raycast-heavy ones; the first
                    // failure rejects the hit.
                    if (!DoorwaysClear(tile, point)
                        || !VentsClear(point)
                        || !FlatPatch(point, normal)
                        || !SpaceClear(point, normal, standing.y)
                        || !Reachable(point, normal, standing.y))
                    {
                        continue;
                    }
                    Spots.Add(new WallMountSpot(WallMountRuntime.ToNumerics(point),
                        WallMountRuntime.ToNumerics(normal), serial));
                }
            }
            // Spots are ranked against the first used doorway, or against the tile centre when
            // there is none.
            List<Doorway> doorways = tile.UsedDoorways;
            Doorway exit = doorways != null && doorways.Count > 0 ? doorways[0] : null;
            Vector3 doorway = exit != null ? exit.transform.position : tile.Bounds.center;
            int index = WallMountRules.BestSpot(Spots, WallMountRuntime.ToNumerics(doorway));
            if (index < 0)
            {
                return false;
            }
            best = Spots[index];
            return true;
        }

        /// <summary>
        /// A collider counts as drawn when it carries an enabled renderer, or a disabled one that a
        /// culler lists for this tile.
        /// </summary>
        private static bool Drawn(Tile tile, Collider collider)
        {
            Renderer renderer;
            bool hasRenderer = collider.TryGetComponent(out renderer);
            bool enabled = hasRenderer && renderer.enabled;
            return WallMountRules.WallRendered(hasRenderer, enabled,
                hasRenderer && !enabled && OnCullerList(tile, renderer));
        }

        private static AdjacentRoomCullingModified[] _cullers;

        internal static int CullerCount
        {
            get
            {
                return _cullers == null ? 0 : _cullers.Length;
            }
        }

        /// <summary>
        /// Clears old results first. The footprint is in the case's own axes: x runs along the
        /// wall, y up, and z out from it. Cullers are collected with inactive ones included.
        /// </summary>
        internal static void Begin(IReadOnlyList<Tile> tiles, int mask,
                                   Vector3 footprintMin, Vector3 footprintMax)
        {
            Clear();
            _tiles = tiles;
            _mask = mask;
            _footprintMin = footprintMin;
            _footprintMax = footprintMax;
            _cullers = UnityEngine.Object.FindObjectsByType<AdjacentRoomCullingModified>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
        }

        /// <summary>
        /// Null cullers are skipped.
        /// </summary>
        private static bool OnCullerList(Tile tile, Renderer renderer)
        {
            for (int i = 0; i < _cullers.Length; i++)
            {
                AdjacentRoomCullingModified culler = _cullers[i];
                List<Renderer> list;
                if (culler != null && culler.tileRenderers.TryGetValue(tile, out list)
                    && list.Contains(renderer))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DoorwaysClear(Tile tile, Vector3 point)
        {
            List<Doorway> all = tile.AllDoorways;
            if (all == null)
            {
                return true;
            }
            System.Numerics.Vector3 spot = WallMountRuntime.ToNumerics(point);
            float caseWidth = _footprintMax.x - _footprintMin.x;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null)
                {
                    continue;
                }
                DoorwaySocket socket = all[i].Socket;
                // A doorway without a socket is taken as 4.25 wide; with a case 1.0 wide, the
                // centres must then be 3.375 apart.
                float width = socket != null ? socket.Size.x : DefaultDoorwayWidth;
                if (!WallMountRules.DoorwayClear(spot, WallMountRuntime.ToNumerics(all[i].transform.position),
                    width, caseWidth))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each vent must lie at least 1.5 away horizontally.
        /// </summary>
        private static bool VentsClear(Vector3 point)
        {
            System.Numerics.Vector3 spot = WallMountRuntime.ToNumerics(point);
            for (int i = 0; i < Vents.Count; i++)
            {
                if (!WallMountRules.VentClear(spot, WallMountRuntime.ToNumerics(Vents[i])))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Casts a 3 by 3 grid of rays back at the wall over the footprint grown by 0.1. Any miss
        /// fails at once, before WallMountRules.FlatPatch judges the hits.
        /// </summary>
        private static bool FlatPatch(Vector3 point, Vector3 normal)
        {
            Vector3 across = Vector3.Cross(Vector3.up, normal);
            float reach = PatchStandOff + PatchReach;
            int i = 0;
            float[] heights = { _footprintMin.y - PatchMargin,
                                (_footprintMin.y + _footprintMax.y) * 0.5f,
                                _footprintMax.y + PatchMargin };
            float[] lines = { _footprintMin.x - PatchMargin,
                              (_footprintMin.x + _footprintMax.x) * 0.5f,
                              _footprintMax.x + PatchMargin };
            for (int h = 0; h < 3; h++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Each ray starts 0.6 out from the wall at a grid point offset along and up
                    // the wall; the index h*3+c puts the centre sample at 4.
                    Vector3 start = point + across * lines[c] + Vector3.up * heights[h]
                        + normal * PatchStandOff;
                    RaycastHit hit;
                    if (!Physics.Raycast(start, -normal, out hit, reach, _mask, QueryTriggerInteraction.Ignore))
                    {
                        return false;
                    }
                    PatchPoints[i] = WallMountRuntime.ToNumerics(hit.point);
                    PatchNormals[i] = WallMountRuntime.ToNumerics(hit.normal);
                    i++;
                }
            }
            return WallMountRules.FlatPatch(PatchPoints, PatchNormals);
        }

        /// <summary>
        /// Passes when a box in front of the wall, spanning the footprint width and 0.3 to 2.1
        /// above the standing floor, overlaps no collider on the mask.
        /// </summary>
        private static bool SpaceClear(Vector3 point, Vector3 normal, float floorY)
        {
            Vector3 across = Vector3.Cross(Vector3.up, normal);
            // The box is 1.15 deep and starts 0.05 off the wall so the wall itself does not count;
            // its centre lies 0.625 out and 1.2 above the floor.
            float depth = ClearDepth - ClearWallGap;
            Vector3 centre = new Vector3(point.x, floorY + (ClearBottom + ClearTop) * 0.5f, point.z)
                + across * ((_footprintMin.x + _footprintMax.x) * 0.5f)
                + normal * (ClearWallGap + depth * 0.5f);
            Vector3 half = new Vector3((_footprintMax.x - _footprintMin.x) * 0.5f,
                (ClearTop - ClearBottom) * 0.5f, depth * 0.5f);
            // LookRotation maps the box's z onto the wall normal and its x onto the along-wall
            // direction.
            Quaternion pose = Quaternion.LookRotation(normal, Vector3.up);
            return !Physics.CheckBox(centre, half, pose, _mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Reachable when navmesh lies within 0.3 of a floor point 0.8 out from the wall, and a
        /// line from 2.36 above that point to the case centre is unobstructed.
        /// </summary>
        private static bool Reachable(Vector3 point, Vector3 normal, float floorY)
        {
            Vector3 standing = new Vector3(point.x, floorY, point.z) + normal * ReachDistance;
            NavMeshHit onNav;
            if (!NavMesh.SamplePosition(standing, out onNav, ReachFloorTolerance,
                NavMesh.AllAreas))
            {
                return false;
            }
            Vector3 eyes = new Vector3(standing.x, floorY + EyeHeight, standing.z);
            Vector3 caseCentre = point + normal * ((_footprintMin.z + _footprintMax.z) * 0.5f)
                + Vector3.up * ((_footprintMin.y + _footprintMax.y) * 0.5f);
            return !Physics.Linecast(eyes, caseCentre, _mask, QueryTriggerInteraction.Ignore);
        }
    }
}
