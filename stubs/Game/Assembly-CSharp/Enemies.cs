// Stand-in for the game: enemies, their hitboxes, hazards and the landmine explosion.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canBeDestroyed = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public NavMeshAgent agent;
    public Collider[] overlapColliders = new Collider[8];

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // The hit lands on this peer once; there are no other peers in the process to carry it to.
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>
    /// A plain method in this stub, so a call runs the hit only on this instance, while in the game
    /// it is a Netcode client RPC that the server sends on to every client.
    /// </summary>
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID)
    {
        // The peer of the player who hit has already applied the hit locally.
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && playerWhoHit == (int)local.playerClientId)
        {
            return;
        }
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        PlayerControllerB hitter = players != null && playerWhoHit >= 0 && playerWhoHit < players.Length ? players[playerWhoHit] : null;
        HitEnemy(force, hitter, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && (enemyType == null || enemyType.canBeDestroyed))
        {
            if (NetworkObject != null && NetworkObject.IsSpawned && IsServer)
            {
                NetworkObject.Despawn(true);
            }
            else
            {
                Object.Destroy(gameObject);
            }
        }
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
    public bool onlyCollideWhenGrounded;
    public bool alwaysAllowHitting;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript == null || mainScript.isEnemyDead)
        {
            return false;
        }
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class MouthDogAI : EnemyAI
{
    public PlayerControllerB killingPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void StopKillAnimation()
    {
        if (killingPlayer != null && killingPlayer.inAnimationWithEnemy == this)
        {
            killingPlayer.inAnimationWithEnemy = null;
        }
        killingPlayer = null;
    }
}

public class RadMechAI : EnemyAI
{
    public GameObject blastMarkPrefab;
}

public class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
}

public class DressGirlAI : EnemyAI
{
}

public class EnemyVent : NetworkBehaviour
{
}

public class Turret : NetworkBehaviour
{
}

public class SpikeRoofTrap : NetworkBehaviour
{
}

public class SteamValveHazard : NetworkBehaviour
{
    public ParticleSystem valveSteamParticle;
}

public class Landmine : NetworkBehaviour, IHittable
{
    public bool hasExploded;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (hasExploded)
        {
            return false;
        }
        hasExploded = true;
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
        return true;
    }

    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        GameObject prefab = overridePrefab != null ? overridePrefab : StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
        if (spawnExplosionEffect && prefab != null)
        {
            GameObject effect = Object.Instantiate(prefab, explosionPosition, Quaternion.identity);
            effect.SetActive(true);
        }
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && !local.isPlayerDead)
        {
            Vector3 away = local.transform.position - explosionPosition;
            float distance = away.magnitude;
            if (distance < killRange)
            {
                local.KillPlayer(away.normalized * 40f, true, CauseOfDeath.Blast, 0);
            }
            else if (distance < damageRange)
            {
                local.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, away.normalized * physicsForce);
            }
        }
        // A creature is hit only inside the blast's own reach, and there no farther than 4.5 m and
        // with a force of 6, as the plug-in's config text describes.
        float creatureReach = Mathf.Min(Mathf.Max(killRange, damageRange), 4.5f);
        foreach (EnemyAI enemy in Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
        {
            if (enemy.isEnemyDead || Vector3.Distance(enemy.transform.position, explosionPosition) >= creatureReach)
            {
                continue;
            }
            enemy.HitEnemyOnLocalClient(6, enemy.transform.position - explosionPosition, null, false, -1);
        }
    }
}
