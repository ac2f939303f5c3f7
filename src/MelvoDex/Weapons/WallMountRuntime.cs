/*
 * Moves the mod's own floor weapons into wall cases during the host's scrap pass and keeps those
 * cases in step on every peer. On the host, BeginPass opens a pass and HostBeforeScrapSpawn moves
 * each eligible weapon onto a wall spot, noting a Placement. HostAfterPass turns each spawned
 * placement into a Record with a built case and publishes its state, and EndPass releases whatever
 * is left. Clients rebuild the same Records from published states in OnStateReceived. A hidden
 * driver runs Tick each LateUpdate, pinning closed weapons to their pose and marking records taken
 * once anyone picks the weapon up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using BepInEx.Logging;
using BetterArmory;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;

namespace MelvoDex.Weapons
{
    // Lifecycle of every location-matched wall case: install items over the
    // case, lock them into their wall spot while the case is closed, open the
    // case on the host's say-so, retire it the moment its weapon is collected.
    internal sealed class WallMountRuntime : MonoBehaviour
    {
        /// <summary>
        /// Prefix for the formatted log lines; the other messages write the same text inline.
        /// </summary>
        private const string LogPrefix = "[WallMount] ";
        // How long a client keeps retrying a weapon the host spawned but that
        // has not reached this peer yet.
        private const float ResolveSeconds = 30f;

        /// <summary>
        /// Every live case on this peer, in creation order; Tick walks it each frame. AddRecord and
        /// Retire keep it in step with RecordsById.
        /// </summary>
        private static readonly List<Record> Records = new List<Record>();
        /// <summary>
        /// Lookup by the weapon's network object id. AddRecord overwrites an existing entry for the
        /// same id, so callers retire the old record first when they rebuild.
        /// </summary>
        private static readonly Dictionary<ulong, Record> RecordsById = new Dictionary<ulong, Record>();
        // Host-side log of every scrap placement while a pass is open.
        private static readonly List<Placement> Placements = new List<Placement>();
        // Room geometry and reservations, rebuilt on every scrap pass.
        private static readonly WallMountRoomPass Rooms = new WallMountRoomPass();
        /// <summary>
        /// Room features that each claim one tile, keyed by label; BuildRooms calls each delegate
        /// once per pass to learn its tile order.
        /// </summary>
        private static readonly List<(string Label, System.Func<int> TileOrder)> Reservers = new List<(string, System.Func<int>)>();
        /// <summary>
        /// These delegates are built once and read _entranceNav and _elevatorNav when called, so
        /// they always use the anchors sampled by the latest BuildRooms.
        /// </summary>
        private static readonly System.Func<RoomCandidateScore, float> EntranceWalkOf = score => Walk(_entranceNav, score);
        private static readonly System.Func<RoomCandidateScore, float> ElevatorWalkOf = score => Walk(_elevatorNav, score);
        /// <summary>
        /// Lets the room pass skip candidate rooms whose tile has no wall spot the probe accepts.
        /// </summary>
        private static readonly System.Func<RoomCandidateScore, bool> HasWallSpotOf = score =>
        {
            WallMountSpot spot;
            return WallMountProbe.TryGetSpot(score.Order, out spot);
        };
        /// <summary>
        /// Reused by Walk for every path query, so path scoring allocates nothing after the first
        /// call.
        /// </summary>
        private static NavMeshPath _path;
        /// <summary>
        /// Corner buffer for GetCornersNonAlloc; Walk doubles it whenever a path fills it, so it
        /// only grows.
        /// </summary>
        private static Vector3[] _corners = new Vector3[InitialCornerCapacity];
        private const int InitialCornerCapacity = 64;
        /// <summary>
        /// Set by EnsureDriver; its LateUpdate drives Tick for all records.
        /// </summary>
        private static WallMountRuntime _driver;
        private static bool _inPass;
        /// <summary>
        /// Snapshot of the wall-mount config taken at BeginPass, so a config change mid-pass does
        /// not switch placement on or off halfway.
        /// </summary>
        private static bool _passEnabled;
        /// <summary>
        /// Set as BuildRooms starts, so a failed build is not retried within the same pass; _tiles
        /// stays null in that case.
        /// </summary>
        private static bool _roomsBuilt;
        private static IReadOnlyList<Tile> _tiles;
        // Whether each navigation target was sampled onto the mesh when the
        // rooms were built.
        private static bool _entranceGate;
        private static bool _elevatorGate;
        private static Vector3 _entranceNav;
        private static Vector3 _elevatorNav;
        /// <summary>
        /// Earliest unscaled time at which LateUpdate may log another Tick failure.
        /// </summary>
        private static float _nextUpdateFailureLog;

        // True while a scrap pass is open.
        internal static bool InPass { get { return _inPass; } }

        // Registered by every room feature; the targets are resolved later,
        // against a generated dungeon.
        internal static void RegisterRoomReserver(string label, System.Func<int> reservedTileOrder)
        {
            // A blank label or a null delegate is ignored without a warning.
            if (string.IsNullOrEmpty(label) || reservedTileOrder == null) return;
            for (var i = 0; i < Reservers.Count; i++)
            {
                // Registering a label that is already present replaces its delegate rather than
                // adding a second entry, so each label reserves at most one room.
                if (Reservers[i].Label == label)
                {
                    Reservers[i] = (label, reservedTileOrder);
                    return;
                }
            }
            Reservers.Add((label, reservedTileOrder));
        }

        internal static void BeginPass()
        {
            // ClearPass resets anything an earlier pass left behind before the new one is marked
            // open.
            ClearPass();
            _inPass = true;
            _passEnabled = ArmoryContentConfig.WallMounts;
            // The rooms are built lazily by the first placement.
        }

        // Called for every scrap spawn while a pass is open. On the host, one
        // of our own floor weapons is moved onto a wall spot; its case is
        // built once the pass has spawned it.
        internal static void HostBeforeScrapSpawn(NetworkObject networkObject)
        {
            // Only unspawned objects are handled: the item's position and grab flags must be set
            // before it spawns, so every peer receives it already on the wall.
            if (!_passEnabled || networkObject == null || networkObject.IsSpawned) return;
            var manager = NetworkManager.Singleton;
            GrabbableObject item;
            string weaponId;
            // Only the server places weapons, and only weapons this mod defines with a matching
            // catalog entry.
            if (manager == null || !manager.IsServer || !TryGetOwnWeapon(networkObject, out item, out weaponId)) return;

            // The original pose and grab flags are saved so the catch block can put the item back
            // exactly if Place throws partway through its edits.
            var itemTransform = item.transform;
            var originalPosition = itemTransform.position;
            var originalRotation = itemTransform.rotation;
            var originalStart = item.startFallingPosition;
            var originalTarget = item.targetFloorPosition;
            var originalGrabbable = item.grabbable;
            var originalEnemyGrabbable = item.grabbableToEnemies;
            try
            {
                // A non-null reason means the weapon stays a normal floor item; it is logged once
                // here, not in Place.
                var reason = Place(item, weaponId, originalGrabbable, originalEnemyGrabbable);
                if (reason != null)
                    Plugin.Log?.LogInfo("[WallMount] floor weapon=" + weaponId + " reason=" + reason);
            }
            catch (Exception exc)
            {
                itemTransform.SetPositionAndRotation(originalPosition, originalRotation);
                item.startFallingPosition = originalStart;
                item.targetFloorPosition = originalTarget;
                item.grabbable = originalGrabbable;
                item.grabbableToEnemies = originalEnemyGrabbable;
                Plugin.Log?.LogWarning("[WallMount] floor weapon=" + weaponId + " reason=error " + exc);
            }
        }

        // Runs once the scrap pass has spawned every item.
        internal static void HostAfterPass()
        {
            // Placements were noted before spawning; only now does each item have the network id
            // that keys its Record.
            for (var i = 0; i < Placements.Count; i++)
            {
                var placement = Placements[i];
                var item = placement.Item;
                // Done stops a placement being mounted twice, and an item that never spawned is
                // left for EndPass to release.
                if (placement.Done || item == null || !item.IsSpawned) continue;
                placement.Done = true;
                var weaponId = item.NetworkObjectId;
                try
                {
                    // Builds the case at the wall spot chosen in Place; null means no shape for
                    // the size or the case prefab failed to create.
                    var record = AddRecord(weaponId, placement.Size, placement.PoseIndex, placement.MountPosition, placement.YawDegrees);
                    if (record == null)
                    {
                        Release(placement, "the mount was not built");
                        continue;
                    }
                    record.Weapon = item;
                    record.Resolved = true;
                    // Locked is set directly because Place already cleared the grab flags; Unlock
                    // later restores them when the case opens or the weapon is taken.
                    record.Locked = true;
                    var mountedState = StateOf(record, WallMountFlags.None);
                    // A state with no flags tells clients the case exists, closed and holding its
                    // weapon.
                    WallMountNet.PublishState(in mountedState);
                    Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "{0}mounted weapon={1} id={2} case={3} tile={4} room='{5}' anchor={6} walk={7} at=({8:F2}, {9:F2}, {10:F2}) yaw={11:F0}",
                        LogPrefix, placement.WeaponId, weaponId, placement.Size, placement.TileOrder, placement.Room,
                        FacilityRoomRules.AnchorLabel(placement.Anchor), float.IsNaN(placement.Walk) ? "n/a" : placement.Walk.ToString("F1", CultureInfo.InvariantCulture),
                        placement.MountPosition.x, placement.MountPosition.y, placement.MountPosition.z, placement.YawDegrees));
                }
                catch (Exception exc)
                {
                    // A failure after AddRecord would leave a half-made record in the lists, so it
                    // is retired before the weapon is released to the floor.
                    Record built;
                    if (RecordsById.TryGetValue(weaponId, out built)) Retire(built);
                    Release(placement, exc.ToString());
                }
            }
        }

        internal static void EndPass()
        {
            // Calling EndPass without an open pass does nothing, so a second call is harmless.
            if (!_inPass) return;
            // A placement that never reached HostAfterPass (a spawn the pass
            // abandoned midway) must not leave the weapon locked for the round.
            for (var i = 0; i < Placements.Count; i++)
            {
                var placement = Placements[i];
                if (placement.Done) continue;
                placement.Done = true;
                Release(placement, "the scrap pass ended before its mount was built");
            }
            // ClearPass empties Placements and resets the room and probe state, but does not touch
            // Records, so mounted cases outlive the pass.
            ClearPass();
        }

        // Host, at scrap time, for one floor weapon that has no mount yet.
        // Returns null when the mount was made, otherwise the reason it was
        // left alone, which the caller spells out once.
        private static string Place(GrabbableObject item, string weaponId, bool grabbable, bool grabbableToEnemies)
        {
            // A weapon spawned under a parent has its transform in that
            // parent's space, while the wall pose below is in world space.
            // Such a spawn is left on the vanilla path.
            if (item.transform.parent != null)
                return "spawn-with-parent";
            // Weapons with no pose row are never placed; the pose row then fixes the case size.
            var poseIndex = WallMountRules.PoseIndexOf(weaponId);
            if (poseIndex < 0)
                return "no-pose";
            var row = WallMountRules.Poses[poseIndex];
            // One asset set is cooked per size, so the case and its pose have
            // to agree before anything is built.
            var size = WallMountRules.SizeFor(in row);
            WallMountShape shape;
            if (!WallMountAssets.TryGetShape(size, out shape))
                return "no-bundle";
            // The rooms and their navigation come from the dungeon the round
            // generated; none means there is no facility layout to place on.
            if (!_roomsBuilt) BuildRooms();
            if (_tiles == null)
                return "no-dungeon";

            RoomCandidateScore chosen;
            RoomAnchor anchor;
            float walk;
            // Rooms.Next picks the next room and returns a reason string when none qualifies,
            // which is passed back to the caller unchanged.
            var reason = Rooms.Next(_entranceGate, _elevatorGate, EntranceWalkOf, ElevatorWalkOf, HasWallSpotOf, out chosen, out anchor, out walk);
            if (reason != null) return reason;

            WallMountSpot spot;
            // The return value is not checked, since HasWallSpotOf has already required a spot for
            // the chosen tile.
            WallMountProbe.TryGetSpot(chosen.Order, out spot);
            var mountPosition = ToUnity(spot.Position);
            // Turns the wall normal into a yaw around the up axis: a normal of (0,0,1) gives 0°,
            // (1,0,0) gives 90°, and (0,0,-1) gives 180°.
            var yawDegrees = Mathf.Atan2(spot.Normal.X, spot.Normal.Z) * Mathf.Rad2Deg;
            Vector3 itemPosition;
            Quaternion itemRotation;
            ItemPose(in shape, poseIndex, mountPosition, yawDegrees, out itemPosition, out itemRotation);

            // Start and target fall positions are set to the wall pose so the item's fall logic
            // does not drop it to the floor before HostAfterPass builds the case.
            item.transform.SetPositionAndRotation(itemPosition, itemRotation);
            item.startFallingPosition = itemPosition;
            item.targetFloorPosition = itemPosition;
            item.grabbable = false;
            item.grabbableToEnemies = false;

            // The saved grab flags are the ones passed in from before this method cleared them, so
            // Release can hand them back unchanged.
            Placements.Add(new Placement
            {
                Item = item, WeaponId = weaponId, PoseIndex = (byte)poseIndex, Size = size,
                MountPosition = mountPosition, YawDegrees = yawDegrees,
                TileOrder = chosen.Order, Room = _tiles[chosen.Order].name,
                Anchor = anchor, Walk = walk, Grabbable = grabbable, GrabbableToEnemies = grabbableToEnemies
            });
            return null;
        }

        private static void BuildRooms()
        {
            _roomsBuilt = true;
            var round = RoundManager.Instance;
            var tiles = FacilityRoomScene.CurrentTiles(round);
            var start = StartOfRound.Instance;
            Vector3 footprintMin, footprintMax;
            // Without tiles, a StartOfRound instance or a case footprint, _tiles stays null and
            // every Place this pass returns "no-dungeon".
            if (tiles == null || start == null || !WallMountAssets.TryGetFootprint(out footprintMin, out footprintMax)) return;

            _tiles = tiles;
            // The probe is primed with the tiles, collision mask and case footprint so later
            // TryGetSpot calls can test wall spots per tile.
            WallMountProbe.Begin(tiles, start.collidersAndRoomMaskAndDefault, footprintMin, footprintMax);

            // The round's map seed is passed to every tile, so room choice is repeatable for a
            // given map.
            var seed = start.randomMapSeed;
            var entranceSeed = RoundManager.FindMainEntrancePosition(true, false);
            // FindMainEntrancePosition returns Vector3.zero when it finds nothing; then no tile is
            // flagged as holding the entrance and the entrance anchor is not sampled.
            var reserveEntrance = entranceSeed != Vector3.zero;
            for (var order = 0; order < tiles.Count; order++)
            {
                var tile = tiles[order];
                if (tile == null) continue;
                var placement = tile.Placement;
                // Tiles without placement data or valid bounds are never added as candidates, but
                // their order index is still skipped so orders match positions in tiles.
                if (placement == null || !tile.HasValidBounds) continue;
                var bounds = tile.Bounds;
                var doorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
                Rooms.AddTile(order, doorways, tile.name, bounds.size.x, bounds.size.z,
                    placement.IsOnMainPath, placement.PathDepth, reserveEntrance && bounds.Contains(entranceSeed), seed);
            }

            // Returns whether the entrance was sampled onto the navmesh and writes the nav points;
            // with a gate off, Rooms.Next is told the matching walk distances cannot be used.
            _entranceGate = FacilityRoomScene.TrySampleAnchors(round, entranceSeed, reserveEntrance, out _entranceNav, out _elevatorGate, out _elevatorNav);

            // Independent of this pass and of each other: whichever hide
            // features are installed each take at most one room.
            var reserved = string.Empty;
            // Each reserver runs on its own: a negative order means no room is claimed, and an
            // exception only drops that reserver's room from the reservations.
            for (var i = 0; i < Reservers.Count; i++)
            {
                string label = Reservers[i].Label;
                System.Func<int> tileOrder = Reservers[i].TileOrder;
                try
                {
                    var order = tileOrder();
                    if (order < 0) continue;
                    Rooms.Reserve(order);
                    // Builds a suffix for the summary log, for example " vault=12 lab=7" for two
                    // reservers.
                    reserved += " " + label + "=" + order.ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception exc)
                {
                    Plugin.Log?.LogWarning("[WallMount] room reserver '" + label + "' failed; its room is not kept: " + exc);
                }
            }

            Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0}rooms tiles={1} deadends={2} gate={3} cullers={4}{5}",
                LogPrefix, tiles.Count, Rooms.Candidates,
                !_entranceGate ? "off" : _elevatorGate ? "entrance+elevator" : "entrance",
                WallMountProbe.CullerCount, reserved.Length > 0 ? " reserved" + reserved : string.Empty));
        }
        /// <summary>
        /// Returns the navmesh walking distance from origin to the tile's nav point, or NaN when
        /// the tile has no nav point or no complete path exists.
        /// </summary>
        private static float Walk(Vector3 origin, RoomCandidateScore score)
        {
            Vector3 target;
            if (!WallMountProbe.TryGetNavPoint(score.Order, out target)) return float.NaN;
            if (_path == null) _path = new NavMeshPath();
            if (!NavMesh.CalculatePath(origin, target, NavMesh.AllAreas, _path) || _path.status != NavMeshPathStatus.PathComplete)
                return float.NaN;
            int count;
            // GetCornersNonAlloc returns at most the buffer length, so a count equal to the length
            // may mean the path was cut short; the buffer is doubled and the query rerun until the
            // count fits.
            while ((count = _path.GetCornersNonAlloc(_corners)) >= _corners.Length)
                _corners = new Vector3[_corners.Length * 2];
            // Sums the straight legs between corners; corners (0,0,0), (3,0,4) and (3,0,10) give 5
            // + 6 = 11.
            var length = 0f;
            for (var i = 1; i < count; i++)
                length += Vector3.Distance(_corners[i - 1], _corners[i]);
            return length;
        }

        // Hands a placed weapon back to the vanilla scrap state: it is
        // grabbable again and falls to the floor.
        private static void Release(Placement placement, string detail)
        {
            // Release runs from catch blocks and EndPass, so its own failures are folded into the
            // log detail rather than thrown.
            try
            {
                var item = placement.Item;
                if (item != null)
                {
                    item.grabbable = placement.Grabbable;
                    item.grabbableToEnemies = placement.GrabbableToEnemies;
                    item.FallToGround();
                }
            }
            catch (Exception exc) { detail += "; release failed: " + exc.Message; }
            // The warning is logged whether or not the item could be restored.
            Plugin.Log?.LogWarning("[WallMount] floor weapon=" + placement.WeaponId + " reason=mount-failed " + detail);
        }

        private static void ClearPass()
        {
            // Resets every pass-scoped field; Records, RecordsById and the reservers are kept.
            _inPass = false;
            _passEnabled = false;
            _roomsBuilt = false;
            _tiles = null;
            _entranceGate = _elevatorGate = false;
            _entranceNav = default(Vector3);
            _elevatorNav = default(Vector3);
            Placements.Clear();
            Rooms.Clear();
            WallMountProbe.Clear();
        }

        private static bool TryGetOwnWeapon(NetworkObject networkObject, out GrabbableObject item, out string weaponId)
        {
            // A melee component is checked first; a ranged weapon needs both its ranged component
            // and a GrabbableObject on the same object.
            CyviMexBase melee;
            if (networkObject.TryGetComponent(out melee))
            {
                item = melee;
                weaponId = melee.ConfigId;
            }
            else
            {
                CyviMexItem ranged;
                if (!networkObject.TryGetComponent(out ranged) || !networkObject.TryGetComponent(out item)) { item = null; weaponId = null; return false; }
                weaponId = ranged.ConfigId;
            }
            // An external weapon that reuses one of our ids is not ours;
            // nobody in the group would have a pose or a case for it.
            return !string.IsNullOrEmpty(weaponId) && WeaponCatalog.ById(weaponId).Id == weaponId && !WeaponCatalog.IsExternal(weaponId);
        }

        internal static void RequestOpen(ulong weaponId)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return;
            // The host handles its own request directly with its local client id; clients send it
            // to the host.
            if (manager.IsServer) HostRequestOpen(weaponId, manager.LocalClientId);
            else WallMountNet.SendOpen(weaponId);
        }

        internal static void HostRequestOpen(ulong weaponId, ulong senderClientId)
        {
            Record record;
            var exists = RecordsById.TryGetValue(weaponId, out record);
            var player = PlayerOf(senderClientId);
            var alive = player != null && !player.isPlayerDead;
            // Distance is infinite when there is no record or no living player, so a range check
            // in DecideOpen can only pass for a real, living requester.
            var distance = exists && alive ? Vector3.Distance(player.transform.position, record.MountPosition) : float.PositiveInfinity;
            var verdict = WallMountRules.DecideOpen(exists, exists && record.Opened, alive, distance);
            if (verdict != WallMountOpenVerdict.Open)
            {
                Plugin.Log?.LogDebug("[WallMount] open refused id=" + weaponId + " client=" + senderClientId + " verdict=" + verdict);
                return;
            }
            // The open is applied on the host first, then published; the Empty flag is added if
            // the weapon was already taken so clients do not expect it in the case.
            Open(record, true);
            var openedState = StateOf(record, WallMountFlags.Opened | (record.Taken ? WallMountFlags.Empty : WallMountFlags.None));
            WallMountNet.PublishState(in openedState);
            Plugin.Log?.LogInfo("[WallMount] opened id=" + weaponId + " client=" + senderClientId);
        }

        /// <summary>
        /// Sends every current record to one client, each marked Snapshot so the client can tell
        /// catch-up states from live ones.
        /// </summary>
        internal static void HostOnSnapshotRequest(ulong clientId)
        {
            for (var i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                var flags = WallMountFlags.Snapshot;
                if (record.Opened) flags |= WallMountFlags.Opened;
                // A record with no weapon reference, such as one still unresolved on this peer, is
                // reported empty.
                if (record.Taken || record.Weapon == null) flags |= WallMountFlags.Empty;
                var state = StateOf(record, flags);
                WallMountNet.SendState(clientId, in state);
            }
        }

        private static PlayerControllerB PlayerOf(ulong clientId)
        {
            var start = StartOfRound.Instance;
            var players = start != null ? start.allPlayerScripts : null;
            if (players == null) return null;
            for (var i = 0; i < players.Length; i++)
            {
                var player = players[i];
                // Matches on actualClientId among player-controlled slots only, so unused player
                // slots are never returned.
                if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
                    return player;
            }
            return null;
        }

        // Host-only debug command: spawns a weapon in a wall case in the
        // closest room to a point that has a free wall spot.
        internal static bool DebugBuild(string query, Vector3 point, out string result)
        {
            // Every precondition goes to BuildRefusal at once, which returns a refusal text or
            // null; the live scrap-pass flag is one of its inputs.
            var manager = NetworkManager.Singleton;
            var start = StartOfRound.Instance;
            var round = RoundManager.Instance;
            var tiles = start != null && round != null ? FacilityRoomScene.CurrentTiles(round) : null;
            Vector3 footprintMin, footprintMax;
            var hasFootprint = WallMountAssets.TryGetFootprint(out footprintMin, out footprintMax);
            result = WallMountDebugRules.BuildRefusal(manager != null && manager.IsServer,
                tiles != null && tiles.Count > 0 && round.dungeonFinishedGeneratingForAllPlayers,
                start != null && start.shipIsLeaving, _inPass, hasFootprint, ToNumerics(point));
            if (result != null) return false;

            var weapons = WallMountDebugRules.PoseWeapons();
            int poseIndex;
            result = WallMountDebugRules.MatchWeapon(query, weapons, out poseIndex);
            if (result != null) return false;
            // Each weapon entry pairs a catalog id with its display name, indexed by pose row.
            var weaponId = weapons[poseIndex].Item1;
            var displayName = weapons[poseIndex].Item2;

            var row = WallMountRules.Poses[poseIndex];
            var size = WallMountRules.SizeFor(in row);
            WallMountShape shape;
            if (!WallMountAssets.TryGetShape(size, out shape))
            {
                result = "the wall mount bundle has no " + size + " case";
                return false;
            }
            var prefab = WeaponRuntimeRegistry.PrefabFor(weaponId);
            if (prefab == null)
            {
                result = "weapon '" + displayName + "' is not registered on this host";
                return false;
            }
            WallMountSpot spot;
            int tileOrder;
            int tried;
            // Searches tiles from nearest to the point and rejects spots too close to existing
            // cases; tried counts how many tiles were probed.
            if (!TryFindDebugSpot(tiles, start.collidersAndRoomMaskAndDefault, footprintMin, footprintMax, point, out spot, out tileOrder, out tried))
            {
                result = "no room has a free wall spot that passes the rules";
                return false;
            }

            var mountPosition = ToUnity(spot.Position);
            var yawDegrees = Mathf.Atan2(spot.Normal.X, spot.Normal.Z) * Mathf.Rad2Deg;
            Vector3 itemPosition;
            Quaternion itemRotation;
            ItemPose(in shape, poseIndex, mountPosition, yawDegrees, out itemPosition, out itemRotation);

            // The prefab is instantiated at the computed item pose and made active before its
            // components are checked.
            var instance = Object.Instantiate(prefab, itemPosition, itemRotation);
            instance.SetActive(true);
            var networkObject = instance.GetComponent<NetworkObject>();
            var item = instance.GetComponent<GrabbableObject>();
            if (networkObject == null || item == null)
            {
                Object.Destroy(instance);
                result = "weapon '" + displayName + "' has no NetworkObject or GrabbableObject";
                return false;
            }
            // As in Place, the fall targets and grab flags are set before Spawn so peers receive
            // the item already pinned and locked.
            item.startFallingPosition = itemPosition;
            item.targetFloorPosition = itemPosition;
            item.grabbable = false;
            item.grabbableToEnemies = false;
            try
            {
                // Spawn(false) spawns the object without destroying it on scene change.
                networkObject.Spawn(false);
            }
            catch (Exception exc)
            {
                Object.Destroy(instance);
                result = "weapon '" + displayName + "' did not spawn: " + exc.Message;
                return false;
            }

            var id = networkObject.NetworkObjectId;
            Record record;
            try
            {
                // AddRecord needs the network id, which exists only after Spawn, so the case is
                // built second and the weapon is despawned again if that fails.
                record = AddRecord(id, size, (byte)poseIndex, mountPosition, yawDegrees);
            }
            catch (Exception exc)
            {
                Record built;
                if (RecordsById.TryGetValue(id, out built)) Retire(built);
                networkObject.Despawn(true);
                result = "the mount was not built: " + exc.Message;
                return false;
            }
            if (record == null)
            {
                networkObject.Despawn(true);
                result = "the mount was not built";
                return false;
            }
            record.Weapon = item;
            record.Resolved = true;
            record.Locked = true;
            // Debug marks cases made by this command so DebugRemove removes only these and
            // DebugList labels them.
            record.Debug = true;
            var mountedState = StateOf(record, WallMountFlags.None);
            WallMountNet.PublishState(in mountedState);

            var room = tiles[tileOrder].name;
            var distance = Vector3.Distance(point, mountPosition);
            Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0}debug mounted weapon={1} id={2} case={3} tile={4} room='{5}' at=({6:F2}, {7:F2}, {8:F2}) yaw={9:F0} distance={10:F1}",
                LogPrefix, weaponId, id, size, tileOrder, room, mountPosition.x, mountPosition.y, mountPosition.z, yawDegrees, distance));
            result = string.Format(CultureInfo.InvariantCulture,
                "built weapon='{0}' id={1} case={2} room='{3}' at=({4:F2}, {5:F2}, {6:F2}) yaw={7:F0} distance={8:F1} tried={9}",
                displayName, id, size, room, mountPosition.x, mountPosition.y, mountPosition.z, yawDegrees, distance, tried);
            return true;
        }

        private static bool TryFindDebugSpot(IReadOnlyList<Tile> tiles, int mask, Vector3 footprintMin, Vector3 footprintMax, Vector3 point,
            out WallMountSpot spot, out int tileOrder, out int tried)
        {
            spot = default(WallMountSpot);
            tileOrder = -1;
            tried = 0;
            // Builds a plain bounds list for the rules code; invalid tiles keep their order slot
            // with empty bounds so indices match tiles.
            var debugTiles = new List<WallMountDebugTile>(tiles.Count);
            for (var order = 0; order < tiles.Count; order++)
            {
                var tile = tiles[order];
                var valid = tile != null && tile.Placement != null && tile.HasValidBounds;
                var bounds = valid ? tile.Bounds : default(Bounds);
                debugTiles.Add(new WallMountDebugTile(order, valid, ToNumerics(bounds.min), ToNumerics(bounds.max)));
            }
            // Mount positions of every current case, used by Spaced to keep the new case apart
            // from them.
            var taken = new List<System.Numerics.Vector3>(Records.Count);
            for (var i = 0; i < Records.Count; i++)
                taken.Add(ToNumerics(Records[i].MountPosition));
            var orders = WallMountDebugRules.TileOrder(debugTiles, ToNumerics(point));

            // The probe is begun with its own setup and cleared in finally, so a failed or
            // successful search leaves no probe state behind.
            WallMountProbe.Begin(tiles, mask, footprintMin, footprintMax);
            try
            {
                for (var i = 0; i < orders.Count; i++)
                {
                    // Counts the tile being tested, so a hit on the first tile reports tried=1.
                    tried++;
                    if (WallMountProbe.TryGetSpot(orders[i], out spot) && WallMountDebugRules.Spaced(spot.Position, taken))
                    {
                        tileOrder = orders[i];
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                WallMountProbe.Clear();
            }
        }

        internal static bool DebugRemove(out string result)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                result = "host only";
                return false;
            }
            var removed = 0;
            var despawned = 0;
            // Runs backwards because Retire removes the record from Records during the loop.
            for (var i = Records.Count - 1; i >= 0; i--)
            {
                var record = Records[i];
                if (!record.Debug) continue;
                // Removed is published before retiring so clients drop their copy of the case too.
                var removedState = StateOf(record, WallMountFlags.Removed);
                WallMountNet.PublishState(in removedState);
                var weapon = record.Weapon;
                // Decided before Retire, since Retire unlocks the weapon; a weapon that is held,
                // pocketed, parented or already taken is left to whoever has it.
                var onWall = !record.Taken && weapon != null && weapon.IsSpawned && !weapon.isHeld && !weapon.isHeldByEnemy
                    && weapon.parentObject == null && !weapon.heldByPlayerOnServer && !weapon.isPocketed;
                Retire(record);
                removed++;
                if (onWall)
                {
                    // The weapon is dropped from the hoarding bug's item list before despawning,
                    // as Unlock may just have added it.
                    HoarderBugAI.grabbableObjectsInMap.Remove(weapon.gameObject);
                    weapon.NetworkObject.Despawn(true);
                    despawned++;
                }
            }
            result = string.Format(CultureInfo.InvariantCulture, "removed {0} debug case(s), despawned {1} weapon(s)", removed, despawned);
            Plugin.Log?.LogInfo("[WallMount] debug " + result);
            return true;
        }

        internal static string DebugList()
        {
            // Lists this peer's own records, which may differ from the host's on a client still
            // catching up.
            if (Records.Count == 0) return "no wall cases on this peer";
            var manager = NetworkManager.Singleton;
            var isServer = manager != null && manager.IsServer;
            var builder = new StringBuilder();
            for (var i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (i > 0) builder.Append('\n');
                builder.AppendFormat(CultureInfo.InvariantCulture,
                    "id={0} weapon='{1}' case={2} at=({3:F2}, {4:F2}, {5:F2}) yaw={6:F0} state={7} made={8}",
                    record.WeaponId, WeaponCatalog.ById(WallMountRules.Poses[record.PoseIndex].WeaponId).DisplayName, record.Size,
                    record.MountPosition.x, record.MountPosition.y, record.MountPosition.z, record.YawDegrees,
                    record.Taken ? "taken" : record.Opened ? "open" : "closed",
                    !isServer ? "?" : record.Debug ? "debug" : "natural");
            }
            return builder.ToString();
        }

        internal static void OnStateReceived(in WallMountState state)
        {
            // A Removed state retires the local record if there is one and ignores the rest of the
            // state.
            if ((state.Flags & WallMountFlags.Removed) != 0)
            {
                Record removed;
                if (RecordsById.TryGetValue(state.WeaponNetworkId, out removed)) Retire(removed);
                return;
            }
            var mountPosition = ToUnity(state.Position);
            var created = false;
            Record record;
            // A record whose size, pose, position or yaw differs from the state is replaced: it is
            // retired and rebuilt so the case matches the host.
            if (!RecordsById.TryGetValue(state.WeaponNetworkId, out record) || record.Size != state.Size || record.PoseIndex != state.PoseIndex
                || record.MountPosition != mountPosition || record.YawDegrees != state.YawDegrees)
            {
                if (record != null) Retire(record);
                record = AddRecord(state.WeaponNetworkId, state.Size, state.PoseIndex, mountPosition, state.YawDegrees);
                // If this peer cannot build the case, for example a missing asset, the state is
                // dropped.
                if (record == null) return;
                created = true;
            }
            // created tells DecideApply this is the first state seen for the case, which can
            // change how an open state is shown.
            var apply = WallMountRules.DecideApply(record.Opened, state.Flags, created);
            switch (apply)
            {
                case WallMountApply.Park:
                    // Park leaves the case closed and starts the resolve deadline so Tick can find
                    // the weapon once it reaches this peer.
                    Watch(record);
                    return;
                case WallMountApply.ClosedEmpty:
                    record.Taken = true;
                    Unlock(record);
                    return;
                case WallMountApply.OpenLive:
                case WallMountApply.OpenInstant:
                    // OpenLive and OpenInstant differ only in the live flag passed to the case;
                    // both keep watching the weapon.
                    Open(record, apply == WallMountApply.OpenLive);
                    Watch(record);
                    return;
                case WallMountApply.OpenEmpty:
                    Open(record, false);
                    record.Taken = true;
                    return;
                default:
                    // For any other outcome, an Empty flag still marks the record taken and hands
                    // the weapon back to normal pickup rules, once.
                    if ((state.Flags & WallMountFlags.Empty) != 0 && !record.Taken)
                    {
                        record.Taken = true;
                        Unlock(record);
                    }
                    return;
            }
        }

        internal static bool IsClosedMountWeapon(GrabbableObject item)
        {
            Record record;
            // Checks the count first so the common case with no cases skips the dictionary lookup;
            // unresolved, open or taken records do not count as closed.
            return Records.Count > 0 && item != null && RecordsById.TryGetValue(item.NetworkObjectId, out record)
                && record.Resolved && !record.Opened && !record.Taken;
        }

        internal static void OnMountDestroyed(WallMountCase mount)
        {
            Record record;
            // A case replaced by OnStateReceived is destroyed after its record is gone; the
            // reference check keeps that late callback from retiring the new record with the same
            // id.
            if (!RecordsById.TryGetValue(mount.WeaponId, out record) || !ReferenceEquals(record.Mount, mount)) return;
            // Mount is cleared first so Retire does not try to destroy the case that is already
            // going.
            record.Mount = null;
            Retire(record);
        }

        internal static void ClearRound(string reason)
        {
            var count = Records.Count;
            for (var i = 0; i < count; i++)
            {
                // Weapons are unlocked before the lists are cleared, so no weapon stays
                // ungrabbable after a round reset.
                Unlock(Records[i]);
                DestroyMount(Records[i]);
            }
            Records.Clear();
            RecordsById.Clear();
            ClearPass();
            if (count > 0)
                Plugin.Log?.LogInfo("[WallMount] cleared " + count + " mounts (" + reason + ")");
        }

        private static Record AddRecord(ulong weaponId, WallMountSize size, byte poseIndex, Vector3 mountPosition, float yawDegrees)
        {
            WallMountShape shape;
            // A size with no shape yields null before any case is created.
            if (!WallMountAssets.TryGetShape(size, out shape)) return null;
            // The case is created at the wall spot and turned by yaw about the up axis only.
            var mount = WallMountAssets.Create(size, mountPosition, Quaternion.Euler(0f, yawDegrees, 0f));
            if (mount == null) return null;
            Vector3 itemPosition;
            Quaternion itemRotation;
            // The item pose is stored so Tick and Park can compare and restore it each frame
            // without recomputing.
            ItemPose(in shape, poseIndex, mountPosition, yawDegrees, out itemPosition, out itemRotation);
            var record = new Record
            {
                WeaponId = weaponId, Size = size, PoseIndex = poseIndex, MountPosition = mountPosition, YawDegrees = yawDegrees,
                ItemPosition = itemPosition, ItemRotation = itemRotation, Mount = mount
            };
            Records.Add(record);
            RecordsById[weaponId] = record;
            // Binds the case to the weapon's network id, which OnMountDestroyed later matches, and
            // gives it the weapon's display name.
            mount.Bind(weaponId, WeaponCatalog.ById(WallMountRules.Poses[poseIndex].WeaponId).DisplayName);
            EnsureDriver();
            return record;
        }

        private static void Retire(Record record)
        {
            // Unlocks first so a weapon still in a retired case becomes grabbable again.
            Unlock(record);
            DestroyMount(record);
            Records.Remove(record);
            RecordsById.Remove(record.WeaponId);
        }

        private static void DestroyMount(Record record)
        {
            var mount = record.Mount;
            // The field is cleared before the destroy call, so a later OnMountDestroyed for this
            // case no longer matches the record.
            record.Mount = null;
            if (mount != null) Object.Destroy(mount.gameObject);
        }

        private static void Watch(Record record)
        {
            // Only unresolved records get a deadline, and an existing deadline is not pushed back
            // by later states.
            if (!record.Resolved && record.ResolveUntil <= 0f)
                record.ResolveUntil = Time.unscaledTime + ResolveSeconds;
        }

        private static void Open(Record record, bool live)
        {
            // Opened is set before unlocking so Tick stops relocking the weapon from the next
            // frame on.
            record.Opened = true;
            Unlock(record);
            if (record.Mount != null) record.Mount.SetOpen(live);
        }

        private static void Lock(Record record)
        {
            // Assumes a resolved, non-null weapon; Tick only calls this after checking both.
            var weapon = record.Weapon;
            weapon.grabbable = false;
            weapon.grabbableToEnemies = false;
            // Removing the weapon from the hoarding bug's list keeps enemies from targeting it
            // while it is locked in the case.
            HoarderBugAI.grabbableObjectsInMap.Remove(weapon.gameObject);
            record.Locked = true;
        }

        private static void Unlock(Record record)
        {
            // Records never locked are left as they are, so a weapon's grab flags are only
            // restored when this runtime cleared them.
            if (!record.Locked) return;
            record.Locked = false;
            var weapon = record.Weapon;
            // Locked is still cleared when the weapon is gone, so a later unlock on the same
            // record does nothing.
            if (weapon == null) return;
            weapon.grabbable = true;
            weapon.grabbableToEnemies = true;
            // The contains check keeps the weapon from being listed twice.
            if (!HoarderBugAI.grabbableObjectsInMap.Contains(weapon.gameObject))
                HoarderBugAI.grabbableObjectsInMap.Add(weapon.gameObject);
        }

        private static WallMountState StateOf(Record record, WallMountFlags flags)
        {
            // Packs the record's identity and pose into the network state; geometry travels in
            // System.Numerics form.
            return new WallMountState(record.WeaponId, flags, record.Size, record.PoseIndex, ToNumerics(record.MountPosition), record.YawDegrees);
        }

        private static void ItemPose(in WallMountShape shape, int poseIndex, Vector3 mountPosition, float yawDegrees, out Vector3 position, out Quaternion rotation)
        {
            // The socket offset is rotated by the yaw and added to the mount position; with yaw
            // 90° a socket offset of (0,0,0.2) lands 0.2 along +x from the mount.
            var yaw = Quaternion.Euler(0f, yawDegrees, 0f);
            var socketPosition = ToNumerics(mountPosition + yaw * shape.SocketPosition);
            var socketRotation = ToNumerics(yaw * shape.SocketRotation);
            var row = WallMountRules.Poses[poseIndex];
            System.Numerics.Vector3 itemPosition;
            System.Numerics.Quaternion itemRotation;
            // WallMountRules adds the pose row's own offset and rotation to the socket to get the
            // item's world pose.
            WallMountRules.ItemPose(socketPosition, socketRotation, in row, out itemPosition, out itemRotation);
            position = ToUnity(itemPosition);
            rotation = ToUnity(itemRotation);
        }

        internal static System.Numerics.Vector3 ToNumerics(Vector3 value)
        {
            return new System.Numerics.Vector3(value.x, value.y, value.z);
        }

        private static System.Numerics.Quaternion ToNumerics(Quaternion value)
        {
            return new System.Numerics.Quaternion(value.x, value.y, value.z, value.w);
        }

        private static Vector3 ToUnity(System.Numerics.Vector3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        private static Quaternion ToUnity(System.Numerics.Quaternion value)
        {
            return new Quaternion(value.X, value.Y, value.Z, value.W);
        }

        private static void EnsureDriver()
        {
            // One hidden driver is made for the whole process and kept across scene loads; it only
            // drives static state.
            if (_driver != null) return;
            var driverObject = new GameObject("BA_WallMountRuntime");
            Object.DontDestroyOnLoad(driverObject);
            driverObject.hideFlags = HideFlags.HideAndDontSave;
            _driver = driverObject.AddComponent<WallMountRuntime>();
        }

        private void LateUpdate()
        {
            // Skips the try block entirely when no cases exist.
            if (Records.Count == 0) return;
            try
            {
                Tick();
            }
            catch (Exception exc)
            {
                // Failures are logged at most once every two seconds so a failure that repeats
                // each frame does not flood the log.
                if (Time.unscaledTime >= _nextUpdateFailureLog)
                {
                    _nextUpdateFailureLog = Time.unscaledTime + 2f;
                    Plugin.Log?.LogWarning("[WallMount] update failed safely: " + exc);
                }
            }
        }

        private static void Tick()
        {
            var manager = NetworkManager.Singleton;
            var isServer = manager != null && manager.IsServer;
            for (var i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                // Taken records are finished: their weapon is never parked, locked or watched
                // again.
                if (record.Taken) continue;
                // A weapon not yet known on this peer is skipped until TryResolve finds it.
                if (!record.Resolved && !TryResolve(record, manager)) continue;
                var weapon = record.Weapon;
                var gone = weapon == null || !weapon.IsSpawned;
                // A despawned, held, pocketed or parented weapon counts as taken; the case then
                // stops holding it.
                if (gone || weapon.isHeld || weapon.isHeldByEnemy || weapon.parentObject != null || weapon.heldByPlayerOnServer || weapon.isPocketed)
                {
                    record.Taken = true;
                    Unlock(record);
                    // Only the host opens a case that was emptied while closed and publishes it as
                    // open and empty; clients wait for that state.
                    if (!gone && isServer)
                    {
                        if (!record.Opened)
                        {
                            Open(record, true);
                            Plugin.Log?.LogInfo("[WallMount] opened id=" + record.WeaponId + " reason=taken-while-closed");
                        }
                        var takenState = StateOf(record, WallMountFlags.Opened | WallMountFlags.Empty);
                        WallMountNet.PublishState(in takenState);
                    }
                    continue;
                }
                // Lock runs every frame while closed, so grab flags that other code turns back on
                // are cleared again.
                if (!record.Opened) Lock(record);
                var itemTransform = weapon.transform;
                // The weapon is re-parked whenever its fall state, fall target or transform has
                // moved from the stored pose, so it stays pinned on the wall.
                if (weapon.fallTime < 1f || !weapon.reachedFloorTarget || weapon.targetFloorPosition != record.ParkLocal
                    || itemTransform.position != record.ItemPosition || itemTransform.rotation != record.ItemRotation)
                    Park(record, weapon, itemTransform);
            }
        }

        private static bool TryResolve(Record record, NetworkManager manager)
        {
            // A zero deadline means the record is not being watched, so no lookup is made.
            if (record.ResolveUntil <= 0f) return false;
            var spawnManager = manager != null ? manager.SpawnManager : null;
            NetworkObject networkObject;
            GrabbableObject weapon;
            // Looks the weapon up by network id among objects spawned on this peer.
            if (spawnManager != null && spawnManager.SpawnedObjects.TryGetValue(record.WeaponId, out networkObject)
                && networkObject != null && networkObject.TryGetComponent(out weapon))
            {
                record.Weapon = weapon;
                record.Resolved = true;
                record.ResolveUntil = 0f;
                return true;
            }
            // After the deadline the record stops looking; the case stays and a later Watch can
            // start a new deadline.
            if (Time.unscaledTime >= record.ResolveUntil)
            {
                record.ResolveUntil = 0f;
                Plugin.Log?.LogDebug("[WallMount] weapon id=" + record.WeaponId + " never spawned on this peer; its case stays.");
            }
            return false;
        }

        private static void Park(Record record, GrabbableObject weapon, Transform itemTransform)
        {
            var parent = itemTransform.parent;
            // The fall positions are compared in the parent's space, so the world item pose is
            // converted when the weapon has a parent.
            var local = parent != null ? parent.InverseTransformPoint(record.ItemPosition) : record.ItemPosition;
            // Marking the fall as finished keeps the item's own fall logic from moving it off the
            // wall.
            weapon.fallTime = 1f;
            weapon.hasHitGround = true;
            weapon.reachedFloorTarget = true;
            weapon.startFallingPosition = local;
            weapon.targetFloorPosition = local;
            itemTransform.SetPositionAndRotation(record.ItemPosition, record.ItemRotation);
            // Stored so Tick can tell when something else changes the weapon's fall target.
            record.ParkLocal = local;
        }

        /// <summary>
        /// Host-only note of one weapon moved in HostBeforeScrapSpawn, holding what HostAfterPass
        /// needs to build its case and what Release needs to undo it.
        /// </summary>
        private sealed class Placement
        {
            internal GrabbableObject Item;
            internal string WeaponId;
            internal byte PoseIndex;
            internal WallMountSize Size;
            internal Vector3 MountPosition;
            internal float YawDegrees;
            internal int TileOrder;
            internal string Room;
            internal RoomAnchor Anchor;
            internal float Walk;
            /// <summary>
            /// The grab flags the item had before Place cleared them.
            /// </summary>
            internal bool Grabbable;
            internal bool GrabbableToEnemies;
            /// <summary>
            /// Set once HostAfterPass or EndPass has dealt with the placement.
            /// </summary>
            internal bool Done;
        }

        /// <summary>
        /// One wall case on this peer and the weapon it holds, keyed by the weapon's network object
        /// id.
        /// </summary>
        private sealed class Record
        {
            internal ulong WeaponId;
            internal WallMountSize Size;
            internal byte PoseIndex;
            internal Vector3 MountPosition;
            internal float YawDegrees;
            internal Vector3 ItemPosition;
            internal Quaternion ItemRotation;
            /// <summary>
            /// The fall target last written by Park, in the parent's space.
            /// </summary>
            internal Vector3 ParkLocal;
            internal WallMountCase Mount;
            internal GrabbableObject Weapon;
            /// <summary>
            /// True once Weapon points at the spawned item on this peer.
            /// </summary>
            internal bool Resolved;
            /// <summary>
            /// Unscaled time at which lookup stops; zero when not watching.
            /// </summary>
            internal float ResolveUntil;
            internal bool Opened;
            /// <summary>
            /// Set once the weapon has left the case; the record is then no longer ticked.
            /// </summary>
            internal bool Taken;
            /// <summary>
            /// True while this runtime holds the weapon's grab flags off.
            /// </summary>
            internal bool Locked;
            /// <summary>
            /// Set only on the host, for cases made by DebugBuild.
            /// </summary>
            internal bool Debug;
        }
    }
}
