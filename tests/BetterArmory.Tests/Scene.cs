/*
 * Test scaffolding for driving the game as its local player. Controls turns mouse and keyboard
 * presses into short engine steps, and it can inject a shot message as though client 1 sent it.
 * Scene records everything one test puts in the world so that its Dispose can undo it. The Scene
 * constructor saves the local player's health and puts that player at the origin facing +Z, and
 * the spawn methods measure their distances from there. Spawn methods add each object to one list,
 * while SetReserve and ConnectRemotePlayer note what must be restored. Dispose runs last: it drops
 * and destroys tracked objects, restores reserves, disconnects client 1 and resets the local
 * player's state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static BetterArmory.Tests.Controls;

namespace BetterArmory.Tests
{
    // The host's part of a job test: a player's input, and what one test puts in the world.
    internal static class Controls
    {
        /// <summary>
        /// Looked up from the network manager instance on every access, so it follows whichever
        /// controller is local at that moment.
        /// </summary>
        internal static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

        internal static void Press()
        {
            Mouse.current.Press(Mouse.current.leftButton);
            // Each press or release is followed by one 1/60 s engine step, so the input state is
            // in place before the caller's next action.
            EngineHost.Step(1f / 60f);
        }

        internal static void Release()
        {
            Mouse.current.Release(Mouse.current.leftButton);
            EngineHost.Step(1f / 60f);
        }

        internal static void Click()
        {
            Press();
            Release();
        }

        internal static void Tap(Key key)
        {
            // The press and the release each get their own 1/60 s step, so the key reads as down
            // for one step before it goes up.
            Keyboard.current.Press(key);
            EngineHost.Step(1f / 60f);
            Keyboard.current.Release(key);
            EngineHost.Step(1f / 60f);
        }

        // Client 1, the weapon's owner, fires it on its own client: the shot arrives straight down its holder's view.
        internal static void RemoteFire(CyviMexBase weapon)
        {
            // Origin and direction come from the holder's camera, so the shot follows wherever
            // that player is looking; playerHeldBy must be non-null here.
            Transform eye = weapon.playerHeldBy.gameplayCamera.transform;
            // The fields written total 49 bytes (an 8-byte id, a 4-byte uint, nine 4-byte floats
            // and one byte), which fits the 64-byte buffer; WriteValueSafe throws rather than
            // write past it, and the Temp allocation is freed after ToArray has copied the bytes.
            using var w = new FastBufferWriter(64, Allocator.Temp);
            w.WriteValueSafe(weapon.NetworkObjectId);
            w.WriteValueSafe(1u);
            w.WriteValueSafe(eye.position.x); w.WriteValueSafe(eye.position.y); w.WriteValueSafe(eye.position.z);
            w.WriteValueSafe(eye.forward.x); w.WriteValueSafe(eye.forward.y); w.WriteValueSafe(eye.forward.z);
            w.WriteValueSafe(0f);
            w.WriteValueSafe(1f); w.WriteValueSafe(1f); w.WriteValueSafe((byte)0);
            // Delivered locally with sender id 1, so the handler sees it as coming from the
            // weapon's owning client; the field order must match what that handler reads.
            NetworkManager.Singleton.CustomMessagingManager.DeliverNamedMessage("ZENRIRIX_Weapon_Shot_v3", 1, w.ToArray());
        }
    }

    // What one test put in the world, taken away again at its end.
    internal sealed class Scene : System.IDisposable
    {
        /// <summary>
        /// Every GameObject a test adds, in spawn order; Dispose destroys each one that still
        /// exists.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Each ammo family's reserve as it stood before this Scene first changed it.
        /// </summary>
        private readonly Dictionary<WeaponAmmoType, int> _reserves = new Dictionary<WeaponAmmoType, int>();
        private readonly int _health;
        /// <summary>
        /// Set only by ConnectRemotePlayer; Dispose disconnects client 1 only when it is non-null.
        /// </summary>
        private PlayerControllerB _remote;

        internal Scene()
        {
            // Health is saved before any test action so that Dispose can put it back, and the
            // reset pose makes the spawn distances mean metres along +Z.
            _health = Local.health;
            Local.transform.position = Vector3.zero;
            Local.transform.rotation = Quaternion.identity;
            Local.gameplayCamera.transform.localRotation = Quaternion.identity;
        }

        internal CyviMexBase SpawnHeld(string weaponId, PlayerControllerB holder = null)
        {
            holder = holder ?? Local;
            // The native registry is asked first, and the other registry only when it returns
            // null; the item appears 1 m in front of the holder, since transform.forward is a unit
            // vector.
            GameObject go = Object.Instantiate(NativeWeaponRegistry.PrefabFor(weaponId) ?? WeaponRegistry.PrefabFor(weaponId),
                holder.transform.position + holder.transform.forward, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            _spawned.Add(go);
            GrabbableObject weapon = go.GetComponent<GrabbableObject>();   // the flamethrower clone is no CyviMexBase
            Grab(weapon, holder);
            // Callers get null for any item that isn't a CyviMexBase.
            return weapon as CyviMexBase;
        }

        internal void Grab(GrabbableObject item, PlayerControllerB holder = null)
        {
            holder = holder ?? Local;
            GameSession.Grab(holder, item);
            // Gives the grab 0.4 s of engine time; the assertion fails the test if the holder
            // still isn't holding this item.
            EngineHost.Run(0.4f);
            Assert.Same(item, holder.currentlyHeldObjectServer);
        }

        /// <summary>
        /// For objects made outside Scene that Dispose should still destroy.
        /// </summary>
        internal void Track(GameObject go) => _spawned.Add(go);

        // Client 1 joins and controls player 1, standing a few metres off.
        internal PlayerControllerB ConnectRemotePlayer()
        {
            // Player slot 1 is taken by index; storing it in _remote is what makes Dispose
            // disconnect client 1 and send this player back to the origin.
            _remote = StartOfRound.Instance.allPlayerScripts[1];
            NetworkManager.Singleton.ConnectClient(1);
            _remote.isPlayerControlled = true;
            // (3, 0, 3) is about 4.24 m from the origin, where the constructor put the local
            // player.
            _remote.transform.position = new Vector3(3f, 0f, 3f);
            return _remote;
        }

        // The other player stands `distance` m down the local player's line and faces it, holding
        // the weapon as its owner.
        internal CyviMexBase SpawnHeldByRemotePlayer(string weaponId, float distance)
        {
            PlayerControllerB shooter = ConnectRemotePlayer();
            // For example, with distance 5 the shooter stands at (0, 0, 5) looking along -Z,
            // straight back at the local player at the origin; this overrides the spot
            // ConnectRemotePlayer chose.
            shooter.transform.position = new Vector3(0f, 0f, distance);
            shooter.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
            CyviMexBase weapon = SpawnHeld(weaponId, shooter);
            // Ownership passes to client 1 after the grab, so the grab runs while the host still
            // owns the weapon.
            weapon.NetworkObject.ChangeOwnership(1);
            return weapon;
        }

        internal void Drop(GrabbableObject item, bool destroy = true)
        {
            // With destroy false the object stays in the world; if it is tracked, Dispose still
            // destroys it later.
            item.playerHeldBy?.DropHeldItem(item);
            if (destroy)
                Object.Destroy(item.gameObject);
            EngineHost.Step(1f / 60f);
        }

        internal EnemyAI SpawnEnemy(float distance, int hp) => SpawnEnemy<EnemyAI>(distance, hp);

        internal T SpawnEnemy<T>(float distance, int hp) where T : EnemyAI
        {
            Transform eye = Local.gameplayCamera.transform;
            GameObject go = new GameObject("PresentationTestEnemy");
            go.layer = 19;
            go.transform.position = eye.position + eye.forward * distance;
            T enemy = go.AddComponent<T>();
            enemy.enemyHP = hp;
            // HP is set before the network spawn; the collider and the detector that routes hits
            // to the enemy are added after it.
            go.AddComponent<NetworkObject>().Spawn();
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 1f);
            go.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            _spawned.Add(go);
            return enemy;
        }

        internal GameObject SpawnWall(float distance)
        {
            Transform eye = Local.gameplayCamera.transform;
            GameObject go = new GameObject("PresentationTestWall");
            go.transform.position = eye.position + eye.forward * distance;
            // A thin 4 m × 4 m slab with no layer set and no NetworkObject, so Dispose simply
            // destroys it.
            go.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
            _spawned.Add(go);
            return go;
        }

        // An item lying in view, on the game's props layer.
        internal void SpawnPickup(float distance)
        {
            Transform eye = Local.gameplayCamera.transform;
            GameObject go = new GameObject("PresentationTestPickup");
            go.layer = 6;
            go.transform.position = eye.position + eye.forward * distance;
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            go.AddComponent<GrabbableObject>();
            _spawned.Add(go);
        }

        internal void SetReserve(WeaponAmmoType family, int count)
        {
            // Only the first call for a family records the original, so after several calls
            // Dispose still restores the value from before the first call.
            if (!_reserves.ContainsKey(family))
                _reserves[family] = AmmoReserve.Get(family);
            Put(family, count);
        }

        private static void Put(WeaponAmmoType family, int count)
        {
            // Moves the reserve to count by the difference: 30 held and 10 wanted consumes 20, 5
            // held and 12 wanted returns 7, and equal values return 0.
            int now = AmmoReserve.Get(family);
            if (now > count)
                AmmoReserve.TryConsume(family, now - count);
            else
                AmmoReserve.ReturnUnspent(family, count - now);
        }

        public void Dispose()
        {
            // Released first, so a test that failed mid-hold doesn't leave the button down for the
            // next test.
            Mouse.current.Release(Mouse.current.leftButton);
            foreach (GameObject go in _spawned)
            {
                // Objects that a test already destroyed compare equal to null in Unity and are
                // skipped.
                if (go == null)
                    continue;
                GrabbableObject item = go.GetComponent<GrabbableObject>();
                // A held item is dropped before it is destroyed, so no player is left holding it.
                if (item != null && item.playerHeldBy != null)
                    item.playerHeldBy.DropHeldItem(item);
                Object.Destroy(go);
            }
            foreach (KeyValuePair<WeaponAmmoType, int> reserve in _reserves)
                Put(reserve.Key, reserve.Value);
            if (_remote != null)
            {
                NetworkManager.Singleton.DisconnectClient(1);
                _remote.isPlayerControlled = false;
                _remote.transform.position = Vector3.zero;
            }
            // The local player's flags and health are reset whatever the test did, and 0.1 s of
            // engine time follows the removals and the disconnect.
            Local.isPlayerDead = false;
            Local.isPlayerControlled = true;
            Local.isClimbingLadder = false;
            Local.isCrouching = false;
            Local.health = _health;
            Local.gameplayCamera.transform.localRotation = Quaternion.identity;
            EngineHost.Run(0.1f);
        }
    }
}
