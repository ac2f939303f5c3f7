/*
 * Runs a thrown hand grenade as a local physics body that bounces freely and explodes after a
 * fuse. Spawn builds the rigidbody and collider, adds a visual, launches the body and registers it
 * in the static Active list. Only the authoritative copy times the fuse: after FuseSeconds it
 * publishes its position through GrenadeThrowPatches. DetonateSynced then finds the copy by player
 * network object id and throw id and explodes it at the published point. Other copies wait for
 * that call or destroy themselves after ClientCleanupSeconds.
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex.Weapons.Patches;

namespace MelvoDex.Weapons;

internal sealed class HandGrenadeProjectile : MonoBehaviour
{
    internal const float FuseSeconds = 3f;
    internal const float ThrowSpeed = 17f;
    const float ThrowLift = 1.25f;
    const float ClientCleanupSeconds = FuseSeconds + 3f;
    const float KillRange = 1.35f;
    const float DamageRange = 4.5f;
    const int NonLethalDamage = 60;
    const float PhysicsForce = 75f;

    /// <summary>
    /// Holds every live projectile; DetonateSynced searches it, DestroyAllActive empties it, and
    /// Cleanup and OnDestroy remove entries.
    /// </summary>
    static readonly List<HandGrenadeProjectile> Active = new();

    ulong _playerNetworkObjectId;
    uint _throwId;
    /// <summary>
    /// True on the copy that runs the fuse and publishes the detonation.
    /// </summary>
    bool _authoritative;
    bool _detonated;
    float _spawnTime;
    Rigidbody _body;
    SphereCollider _collider;
    IThrownPass _thrownPass;
    /// <summary>
    /// Set once the pass has ended, so FixedUpdate does not begin another one after cleanup.
    /// </summary>
    bool _thrownPassEnded;

    internal static GameObject Spawn(Vector3 position, Vector3 direction, ulong playerNetworkObjectId, uint throwId, bool authoritative)
    {
        GameObject go = CreateThrownBody("ZENRIRIX_HandGrenade_" + throwId.ToString(), position, direction, out Vector3 forward, out Rigidbody body, out SphereCollider collider);
        GameObject visual = GrenadeContentAssets.CreateVisual(go.transform);
        if (visual == null)
        {
            // Without the bundle prefab, a plain sphere stands in so the throw stays visible.
            AttachFallbackVisual(go.transform);
        }

        HandGrenadeProjectile proj = go.AddComponent<HandGrenadeProjectile>();
        proj._playerNetworkObjectId = playerNetworkObjectId;
        proj._throwId = throwId;
        proj._authoritative = authoritative;
        proj._spawnTime = Time.time;
        proj._body = body;
        proj._collider = collider;
        LaunchThrownBody(body, collider, forward);
        Active.Add(proj);
        return go;
    }

    internal static GameObject CreateThrownBody(string name,
        Vector3 position, Vector3 direction,
        out Vector3 forward, out Rigidbody body, out SphereCollider collider)
    {
        // A direction of length 0.01 or less would not normalize usefully, so Vector3.forward is
        // used instead.
        forward = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

        collider = go.AddComponent<SphereCollider>();
        collider.radius = 0.075f;
        collider.isTrigger = false;
        collider.material = BuildPhysicsMaterial();

        body = go.AddComponent<Rigidbody>();
        body.useGravity = true;
        body.mass = 0.55f;
        body.drag = 0.05f;
        body.angularDrag = 0.08f;
        // Continuous dynamic detection keeps a small, fast sphere from passing through thin
        // geometry between physics steps.
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        return go;
    }

    internal static void LaunchThrownBody(Rigidbody body, Collider collider, Vector3 forward)
    {
        IgnorePlayerCollisions(collider);
        // A level throw along +Z gives velocity (0, 1.25, 17), about 17.05 units per second, plus
        // a fixed spin.
        body.velocity = forward * ThrowSpeed + Vector3.up * ThrowLift;
        body.angularVelocity = new Vector3(8f, 11f, 6f);
    }

    internal static void DetonateSynced(ulong playerNetworkObjectId, uint throwId, Vector3 position)
    {
        for (int index = 0; index < Active.Count; index++)
        {
            HandGrenadeProjectile candidate = Active[index];
            if (candidate == null || candidate._detonated ||
                candidate._playerNetworkObjectId != playerNetworkObjectId || candidate._throwId != throwId)
            {
                continue;
            }

            // Matching needs both ids, so two grenades from one player stay distinct; the first
            // live match explodes and the search stops.
            candidate.Detonate(position);
            return;
        }

        // Host map normally has the projectile. If not, still deliver the kill/damage locally.
        SpawnExplosion(position);
    }

    internal static void DestroyAllActive()
    {
        // The list is cleared before anything is destroyed, so the OnDestroy removals that follow
        // find it already empty.
        HandGrenadeProjectile[] snapshot = Active.ToArray();
        Active.Clear();
        for (int index = 0; index < snapshot.Length; index++)
        {
            if (snapshot[index] != null)
            {
                UnityEngine.Object.Destroy(snapshot[index].gameObject);
            }
        }
    }

    void Update()
    {
        if (_detonated)
        {
            return;
        }

        float age = Time.time - _spawnTime;
        // The publish call repeats each frame past the fuse until Detonate sets _detonated.
        if (_authoritative && age >= FuseSeconds)
        {
            // Host finds the actual detonation position (Unity physics does the bounces).
            GrenadeThrowPatches.PublishDetonation(_playerNetworkObjectId, _throwId, transform.position);
        }
        else if (!_authoritative && age >= ClientCleanupSeconds)
        {
            // Host owns the fuse. Remote copies only clean themselves up.
            Cleanup();
        }
    }

    void FixedUpdate()
    {
        if (_thrownPass == null)
        {
            if (_thrownPassEnded)
            {
                return;
            }

            // Retried on each physics step until a pass is returned or the grenade is cleaned up;
            // once a pass has begun, it is stepped on every physics step.
            _thrownPass = ExternalWeapons.TryBeginThrownPass(
                _body, _collider, _collider.radius, "grenade", _throwId);
            if (_thrownPass == null)
            {
                return;
            }
        }

        _thrownPass.Step();
    }

    void Detonate(Vector3 position)
    {
        if (_detonated)
        {
            return;
        }

        _detonated = true;
        // Moving to the published point first makes every copy explode at the same place.
        transform.position = position;
        SpawnExplosion(position);
        Cleanup();
    }

    static void SpawnExplosion(Vector3 position)
    {
        try
        {
            // Passes the kill range, damage range, non-lethal damage and force constants. An
            // exception is logged, so Detonate still reaches Cleanup.
            Landmine.SpawnExplosion(position, true, KillRange, DamageRange, NonLethalDamage,
                PhysicsForce, null, false);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError("[Grenade] Landmine.SpawnExplosion threw: " + e);
        }
    }

    void Cleanup()
    {
        EndThrownPass();
        Active.Remove(this);
        // Cleanup can run on an object Unity has already destroyed; these null checks go through
        // Unity's operator and skip Destroy in that case.
        if (this != null && gameObject != null)
        {
            Destroy(gameObject);
        }
    }

    void OnDestroy()
    {
        // Covers destruction that does not come from Cleanup, such as DestroyAllActive. A second
        // EndThrownPass or Remove after Cleanup does nothing.
        EndThrownPass();
        Active.Remove(this);
    }

    void EndThrownPass()
    {
        _thrownPassEnded = true;
        if (_thrownPass == null)
        {
            return;
        }

        _thrownPass.RestoreAll();
        _thrownPass = null;
    }

    internal static void AttachFallbackVisual(Transform parent)
    {
        GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        visual.name = "ZENRIRIX_HandGrenadeFallback";
        visual.transform.SetParent(parent, false);
        visual.transform.localScale = Vector3.one * 0.15f;
        Collider collider = visual.GetComponent<Collider>();
        if (collider != null)
        {
            // The primitive's own collider is removed, so only the grenade's sphere collider takes
            // part in physics.
            UnityEngine.Object.Destroy(collider);
        }
    }

    static PhysicMaterial BuildPhysicsMaterial()
    {
        // Maximum bounce combine lets a bouncier surface override the grenade's 0.3 bounciness,
        // while friction is averaged with the surface's.
        return new PhysicMaterial("ZENRIRIX_HandGrenadePhysics")
        {
            dynamicFriction = 0.55f,
            staticFriction = 0.6f,
            bounciness = 0.3f,
            frictionCombine = PhysicMaterialCombine.Average,
            bounceCombine = PhysicMaterialCombine.Maximum,
            hideFlags = HideFlags.HideAndDontSave
        };
    }

    /// <summary>
    /// Ignores every collider under each player, inactive ones included, so the grenade leaves the
    /// thrower's hand without hitting anyone.
    /// </summary>
    static void IgnorePlayerCollisions(Collider projectileCollider)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (projectileCollider == null || players == null)
        {
            return;
        }

        for (int playerIndex = 0; playerIndex < players.Length; playerIndex++)
        {
            PlayerControllerB player = players[playerIndex];
            if (player == null)
            {
                continue;
            }

            foreach (Collider collider in player.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    Physics.IgnoreCollision(projectileCollider, collider, true);
                }
            }
        }
    }
}
