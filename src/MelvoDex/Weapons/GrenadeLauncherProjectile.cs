/*
 * Simulates one grenade shot as a local physics body and sets off an explosion through the game's
 * landmine explosion routine. Spawn creates the body. The authoritative instance reports its
 * impact, or its 5 second timeout, through GrenadeLauncherPatches.PublishDetonation. Detonation
 * itself happens only when DetonateSynced finds the matching instance by weapon network id and
 * shot id. Non-authoritative copies freeze where they hit and wait for that call, or clean
 * themselves up after 7 seconds. The static Active list is shared by all instances and is what
 * DetonateSynced searches.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;
using MelvoDex.Weapons.Patches;
using UnityEngine;
using MelvoDex.Weapons;

namespace MelvoDex.Weapons
{
    internal sealed class GrenadeLauncherProjectile : MonoBehaviour
    {
        private const float LaunchSpeed = 20f;
        private const float LaunchLift = 2.5f;
        private const float MaxFlightSeconds = 5f;
        private const float ClientCleanupSeconds = 7f;
        private const float KillRange = 1.35f;
        private const float DamageRange = 4.5f;
        private const int NonLethalDamage = 60;
        private const float PhysicsForce = 75f;
        /// <summary>
        /// Instances are removed from this list by Cleanup, OnDestroy and DestroyAllActive, so it
        /// can still hold destroyed entries that compare equal to null, which the loops skip.
        /// </summary>
        private static readonly List<GrenadeLauncherProjectile> Active = new List<GrenadeLauncherProjectile>();

        private Rigidbody _rigidbody;
        private ulong _weaponNetworkObjectId;
        private uint _shotId;
        private bool _authoritative;
        private bool _detonated;
        private bool _awaitingServerImpact;
        private float _spawnTime;

        internal static GameObject Spawn(Vector3 position, Vector3 direction, ulong weaponNetworkObjectId, uint shotId, bool authoritative)
        {
            // A near-zero direction falls back to world forward so LookRotation and the launch
            // velocity stay defined.
            Vector3 normalized = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            GameObject gameObject = new GameObject("ZENRIRIX_GrenadeProjectile_" + shotId.ToString());
            gameObject.transform.position = position;
            gameObject.transform.rotation = Quaternion.LookRotation(normalized, Vector3.up);
            SphereCollider collider = gameObject.AddComponent<SphereCollider>();
            collider.radius = 0.075f;
            collider.isTrigger = false;
            Rigidbody rigidbody = gameObject.AddComponent<Rigidbody>();
            rigidbody.useGravity = true;
            rigidbody.mass = 0.4f;
            rigidbody.drag = 0.035f;
            rigidbody.angularDrag = 0.08f;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            if (GrenadeLauncherContentAssets.CreateProjectileVisual(gameObject.transform) == null) AttachFallbackVisual(gameObject.transform);
            GrenadeLauncherProjectile projectile = gameObject.AddComponent<GrenadeLauncherProjectile>();
            projectile._rigidbody = rigidbody;
            projectile._weaponNetworkObjectId = weaponNetworkObjectId;
            projectile._shotId = shotId;
            projectile._authoritative = authoritative;
            projectile._spawnTime = Time.time;
            // Player colliders existing at spawn time are ignored, so the grenade does not hit
            // players, including the shooter, at the muzzle.
            IgnorePlayerCollisions(collider);
            // For a level forward aim the velocity starts at 20 units per second forward plus 2.5
            // upward, before gravity and drag act on it.
            rigidbody.velocity = normalized * LaunchSpeed + Vector3.up * LaunchLift;
            rigidbody.angularVelocity = new Vector3(4f, 7f, 3f);
            Active.Add(projectile);
            BetterArmory.Plugin.Log?.LogDebug($"[GrenadeLauncher] projectile {weaponNetworkObjectId}:{shotId} spawned " +
                $"authoritative={authoritative} at {position} velocity={rigidbody.velocity}.");
            return gameObject;
        }

        /// <summary>
        /// The exact shot id is preferred. Failing that, the first undetonated projectile from the
        /// same weapon is detonated at the given position. If there is none, an explosion is still
        /// spawned at that position with no projectile to remove.
        /// </summary>
        internal static void DetonateSynced(ulong weaponNetworkObjectId, uint shotId, Vector3 position)
        {
            GrenadeLauncherProjectile firstMatchingWeapon = null;
            for (int index = 0; index < Active.Count; index++)
            {
                GrenadeLauncherProjectile projectile = Active[index];
                if (projectile == null || projectile._detonated || projectile._weaponNetworkObjectId != weaponNetworkObjectId) continue;
                if (firstMatchingWeapon == null) firstMatchingWeapon = projectile;
                if (projectile._shotId != shotId) continue;
                projectile.Detonate(position);
                return;
            }
            if (firstMatchingWeapon != null)
            {
                firstMatchingWeapon.Detonate(position);
                return;
            }
            SpawnExplosion(position);
        }

        internal static void DestroyAllActive()
        {
            // The list is copied and cleared first, so the OnDestroy removals that follow the
            // deferred Destroy calls find nothing left to remove.
            GrenadeLauncherProjectile[] projectiles = Active.ToArray();
            Active.Clear();
            for (int index = 0; index < projectiles.Length; index++)
            {
                if (projectiles[index] != null) UnityEngine.Object.Destroy(projectiles[index].gameObject);
            }
        }

        private void Update()
        {
            if (_detonated) return;
            float age = Time.time - _spawnTime;
            // This does not set _detonated itself. The instance is detonated only when the
            // published event comes back through DetonateSynced.
            if (_authoritative && age >= MaxFlightSeconds)
            {
                GrenadeLauncherPatches.PublishDetonation(_weaponNetworkObjectId, _shotId, transform.position);
                return;
            }
            // Non-authoritative copies wait two seconds longer than the flight limit for the
            // synced detonation before removing themselves without exploding.
            if (!_authoritative && age >= ClientCleanupSeconds) Cleanup();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (_detonated || _awaitingServerImpact) return;
            // Hits on any part of a player are ignored, which covers colliders not excluded at
            // spawn.
            if (collision.collider != null && collision.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null) return;
            Vector3 impact = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            if (_authoritative) GrenadeLauncherPatches.PublishDetonation(_weaponNetworkObjectId, _shotId, impact);
            else
            {
                // A client copy is pinned at its impact point and made kinematic so it stays put
                // while awaiting the authoritative detonation. This flag also stops further
                // collisions from being handled.
                _awaitingServerImpact = true;
                transform.position = impact;
                if (_rigidbody != null)
                {
                    _rigidbody.velocity = Vector3.zero;
                    _rigidbody.angularVelocity = Vector3.zero;
                    _rigidbody.isKinematic = true;
                }
            }
        }

        private void Detonate(Vector3 position)
        {
            // The _detonated flag makes repeated calls, for example duplicate synced events,
            // explode only once.
            if (_detonated) return;
            _detonated = true;
            transform.position = position;
            SpawnExplosion(position);
            Cleanup();
        }

        private static void SpawnExplosion(Vector3 position)
        {
            // Exceptions are logged rather than thrown, so Detonate still reaches Cleanup when the
            // explosion fails.
            try { Landmine.SpawnExplosion(position, true, KillRange, DamageRange, NonLethalDamage, PhysicsForce, null, false); }
            catch (Exception ex) { BetterArmory.Plugin.Log?.LogError("[GrenadeLauncher] Landmine.SpawnExplosion threw: " + ex); }
        }

        private void Cleanup()
        {
            Active.Remove(this);
            if (this != null && gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// This removal covers projectiles destroyed other than by Cleanup, for example by a scene
        /// unload.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
        }

        private static void IgnorePlayerCollisions(Collider projectileCollider)
        {
            // Players are looked up through StartOfRound. With no round instance or player list,
            // no collisions are ignored.
            if (projectileCollider == null || StartOfRound.Instance?.allPlayerScripts == null) return;
            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            for (int playerIndex = 0; playerIndex < players.Length; playerIndex++)
            {
                GameNetcodeStuff.PlayerControllerB player = players[playerIndex];
                if (player == null) continue;
                Collider[] colliders = player.GetComponentsInChildren<Collider>(true);
                for (int index = 0; index < colliders.Length; index++)
                {
                    if (colliders[index] != null) Physics.IgnoreCollision(projectileCollider, colliders[index], true);
                }
            }
        }
        /// <summary>
        /// The capsule's own collider is removed, so the root's SphereCollider stays the only
        /// collider, and the capsule takes the shared runtime material when one could be built.
        /// </summary>
        private static void AttachFallbackVisual(Transform parent)
        {
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            visual.name = "ZENRIRIX_GrenadeProjectileFallback";
            visual.transform.SetParent(parent, false);
            visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            visual.transform.localScale = new Vector3(0.055f, 0.085f, 0.055f);
            Collider collider = visual.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            Renderer renderer = visual.GetComponent<Renderer>();
            Material material = GrenadeLauncherContentAssets.LoadRuntimeWeaponMaterial();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
        }
    }
}
