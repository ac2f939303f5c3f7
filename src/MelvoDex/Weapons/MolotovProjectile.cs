/*
 * Drives one thrown molotov bottle from launch until it bursts or times out. Spawn builds the
 * physics body and visual and records the projectile in a static list, which lets BurstSynced find
 * it by thrower and throw id. OnCollisionEnter records the first contact, and Update asks
 * MolotovRules.JudgeFlight each frame what to do. On a burst, an authoritative bottle creates the
 * pool through MolotovFirePools.HostBurst, while any other bottle is parked hidden at the contact
 * point. FixedUpdate steps an external thrown pass until contact, and Cleanup and OnDestroy both
 * end that pass before the object goes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons
{
    internal sealed class MolotovProjectile : MonoBehaviour
    {
        private const float ClientCleanupSeconds = 10f;
        private const string RagFlameName = "RagFlame";
        /// <summary>
        /// Holds projectiles that are in flight or hidden after a burst; entries leave through
        /// Cleanup or OnDestroy.
        /// </summary>
        private static readonly List<MolotovProjectile> Active = new List<MolotovProjectile>();

        private ulong _playerNetworkObjectId;
        private uint _throwId;
        private bool _authoritative;
        private bool _contacted;
        private bool _burst;
        private Vector3 _contactPoint;
        private Vector3 _contactNormal;
        private float _spawnTime;
        private Rigidbody _body;
        private SphereCollider _collider;
        private IThrownPass _thrownPass;
        private bool _thrownPassEnded;

        internal static GameObject Spawn(Vector3 position, Vector3 direction, ulong playerNetworkObjectId, uint throwId, bool authoritative)
        {
            GameObject go = HandGrenadeProjectile.CreateThrownBody(
                "ZENRIRIX_Molotov_" + throwId, position, direction, out Vector3 normalized, out Rigidbody body, out SphereCollider collider);
            GameObject visual = MolotovContentAssets.CreateWorldVisual(go.transform);
            // The rag flame is lit only on the content visual; the fallback visual gets no flame.
            if (visual != null) LightRag(visual.transform);
            else HandGrenadeProjectile.AttachFallbackVisual(go.transform);

            MolotovProjectile projectile = go.AddComponent<MolotovProjectile>();
            projectile._playerNetworkObjectId = playerNetworkObjectId;
            projectile._throwId = throwId;
            projectile._authoritative = authoritative;
            projectile._spawnTime = Time.time;
            projectile._body = body;
            projectile._collider = collider;
            HandGrenadeProjectile.LaunchThrownBody(body, collider, normalized);
            Active.Add(projectile);
            return go;
        }

        internal static void BurstSynced(ulong playerNetworkObjectId, uint throwId)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                MolotovProjectile projectile = Active[i];
                // Only the first projectile matching both ids is cleaned up; destroyed entries
                // compare equal to null and are skipped.
                if (projectile == null || projectile._playerNetworkObjectId != playerNetworkObjectId || projectile._throwId != throwId) continue;
                projectile.Cleanup();
                return;
            }
        }

        internal static void DestroyAllActive()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                MolotovProjectile projectile = Active[i];
                // Unity defers Destroy, so OnDestroy runs later, while clearing the list here
                // removes the entries at once.
                if (projectile != null) Destroy(projectile.gameObject);
            }
            Active.Clear();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only the first contact counts, so later collisions cannot move the burst point.
            if (_contacted || _burst) return;
            if (collision != null && collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                // Contacts reported for any other collider on this object are ignored, and the
                // bottle stays in flight.
                if (contact.thisCollider != _collider) return;
                _contacted = true;
                _contactPoint = contact.point;
                _contactNormal = contact.normal;
            }
            else
            {
                // A collision with no contact points still counts, using the current position and
                // a straight-up normal.
                _contacted = true;
                _contactPoint = transform.position;
                _contactNormal = Vector3.up;
            }
        }

        internal static void LightRag(Transform visual)
        {
            Transform flame = FindChildExact(visual, RagFlameName);
            if (flame == null) return;
            flame.gameObject.SetActive(true);
            ParticleSystem particles = flame.GetComponent<ParticleSystem>();
            if (particles != null && !particles.isPlaying) particles.Play(true);
        }

        private static Transform FindChildExact(Transform root, string name)
        {
            // Searches depth-first with ordinal matching, includes the root itself, and returns
            // the first match.
            if (string.Equals(root.name, name, System.StringComparison.Ordinal)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildExact(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        private void Update()
        {
            // Age is measured from spawn, not from the burst, so a hidden copy that burst at age 3
            // is removed at age 10 if no sync arrives.
            float age = Time.time - _spawnTime;
            if (_burst)
            {
                if (age >= ClientCleanupSeconds) Cleanup();
                return;
            }
            switch (MolotovRules.JudgeFlight(_contacted, _burst, age))
            {
                case MolotovRules.FlightVerdict.Burst:
                    _burst = true;
                    StopPhysics();
                    if (_authoritative)
                    {
                        // The finally block destroys the bottle even if HostBurst throws.
                        try { MolotovFirePools.HostBurst(_playerNetworkObjectId, _throwId, _contactPoint, _contactNormal); }
                        finally { Cleanup(); }
                    }
                    else
                    {
                        // A non-authoritative copy stays hidden at the contact point until
                        // BurstSynced or the ten-second cleanup removes it.
                        transform.position = _contactPoint;
                        Hide();
                    }
                    break;
                // Despawn comes only when a bottle has made no contact after MaxFlightSeconds (8
                // s), and no pool is created.
                case MolotovRules.FlightVerdict.Despawn:
                    Cleanup();
                    break;
            }
        }

        private void FixedUpdate()
        {
            if (_contacted) return;
            if (_thrownPass == null)
            {
                // Once the pass has ended it is never restarted; until then, a null result from
                // TryBeginThrownPass is retried on every physics step.
                if (_thrownPassEnded) return;
                _thrownPass = ExternalWeapons.TryBeginThrownPass(_body, _collider, _collider.radius, "molotov", _throwId);
                if (_thrownPass == null) return;
            }
            _thrownPass.Step();
        }

        private void StopPhysics()
        {
            EndThrownPass();
            if (_collider != null) _collider.enabled = false;
            if (_body != null)
            {
                _body.velocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
                // Made kinematic with collisions off, the bottle stays where it stopped and cannot
                // register another contact.
                _body.isKinematic = true;
                _body.detectCollisions = false;
            }
        }

        private void Hide()
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].enabled = false;
        }

        private void Cleanup()
        {
            EndThrownPass();
            Active.Remove(this);
            // The this-check uses Unity's destroyed-object comparison, so calling Cleanup on an
            // already destroyed component does not call Destroy again.
            if (this != null && gameObject != null) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers destruction from outside Cleanup, such as DestroyAllActive, so the pass is
            // still restored and the list entry dropped.
            EndThrownPass();
            Active.Remove(this);
        }

        private void EndThrownPass()
        {
            // The flag is set before the null check, so a pass that never started cannot begin
            // afterwards.
            _thrownPassEnded = true;
            if (_thrownPass == null) return;
            _thrownPass.RestoreAll();
            _thrownPass = null;
        }
    }
}
