/*
 * Applies extinguisher slows across the network in two roles. On the host, HostMark stores each
 * hit enemy in HostTable with a server-time expiry, and every frame HostStep sends the slow to the
 * enemy's owning client, or applies it directly when the host owns the enemy. On the owning peer,
 * OwnerApply keeps entries in OwnerTable; OwnerStep writes the scaled NavMeshAgent speed and
 * queues the agent in PendingRestores, and LateUpdate puts the raw speed back if the agent still
 * holds the written value. A single hidden runner, created on demand, drives Tick from a per-frame
 * coroutine, and ResetAll restores queued speeds before clearing the tables.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MelvoDex.Weapons;

/// <summary>
/// Slows enemies hit by the extinguisher. The host tracks marked enemies and tells each enemy's owner
/// to scale its NavMeshAgent speed until expiry; the owner enforces the slow and restores the speed.
/// </summary>
internal static class ExtinguisherSlow
{
    /// <summary>
    /// Lives on a hidden object that survives scene loads; its coroutine resumes once per frame
    /// after Update and calls Tick, and its LateUpdate undoes the speeds Tick wrote in that same
    /// frame.
    /// </summary>
    private sealed class ExtinguisherSlowRunner : MonoBehaviour
    {
        private Coroutine? _loop;

        private void OnEnable()
        {
            _loop = StartCoroutine(EnforceLoop());
        }

        private void OnDisable()
        {
            if (_loop != null)
            {
                StopCoroutine(_loop);
                _loop = null;
            }

            // Stopping the loop alone would leave this frame's written speeds in place, so they
            // are restored here as well.
            RestorePending();
        }

        private void LateUpdate()
        {
            RestorePending();
        }

        private static System.Collections.IEnumerator EnforceLoop()
        {
            while (true)
            {
                // Yields before the first Tick, so enforcement starts on the frame after the
                // runner is enabled.
                yield return null;

                try
                {
                    Tick();
                }
                catch (System.Exception e)
                {
                    // Catching here keeps the loop alive; an exception escaping the coroutine
                    // would end it and stop all enforcement.
                    LogError("tick", 0UL, e);
                }
            }
        }
    }

    private struct PendingRestore
    {
        public ulong EnemyId;
        /// <summary>
        /// The agent captured when the speed was written; the restore uses this reference rather
        /// than resolving the enemy again.
        /// </summary>
        public NavMeshAgent? Agent;
    }

    private const string LogPrefix = "[Extinguisher] ";
    private const float DousePruneIntervalSeconds = 0.25f;
    private const float ErrorLogIntervalSeconds = 2f;

    private static readonly HostSlowTable HostTable = new();
    private static readonly OwnerSlowTable OwnerTable = new();
    /// <summary>
    /// Reused scratch lists that snapshot table ids, so entries can be removed from the tables
    /// mid-loop without allocating every frame.
    /// </summary>
    private static readonly System.Collections.Generic.List<ulong> HostIds = new();
    private static readonly System.Collections.Generic.List<ulong> OwnerIds = new();
    private static readonly System.Collections.Generic.List<PendingRestore> PendingRestores = new();

    private static ExtinguisherSlowRunner? _runner;
    /// <summary>
    /// Time.time before which the douse table is not pruned again; pruning runs at most every 0.25
    /// s.
    /// </summary>
    private static float _nextDousePruneAt;
    private static float _nextErrorLogAt;

    /// <summary>Host only: the extinguisher landed a hit on a spawned living enemy.</summary>
    internal static void HostMark(EnemyAI? enemy)
    {
        if (enemy == null || enemy.isEnemyDead || !enemy.IsSpawned)
        {
            return;
        }

        NetworkManager? manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || !manager.IsListening)
        {
            return;
        }

        ExtinguisherTuning? t = WeaponCatalog.Extinguisher.Extinguisher;
        // Missing tuning gives NaN, which the clamp maps to the 3 s default; configured values are
        // held to 0.5–15 s.
        float slowSeconds = ExtinguisherRules.ClampSlowSeconds(t?.SlowSeconds ?? float.NaN);

        // The expiry is based on server time, the same clock OwnerStep and HostStep compare
        // against.
        HostTable.Mark(enemy.NetworkObjectId, manager.ServerTime.TimeAsFloat, slowSeconds);
        EnsureRunner();
    }

    /// <summary>Owner only: records a slow sent by the host and keeps it applied until expiry.</summary>
    internal static void OwnerApply(ulong enemyNetworkObjectId, float multiplier, float expiryServerTime)
    {
        NetworkManager? manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        if (OwnerTable.Apply(enemyNetworkObjectId, multiplier, expiryServerTime, manager.ServerTime.TimeAsFloat))
        {
            EnsureRunner();
        }
    }

    /// <summary>Disconnect/refresh reset: restores pending speeds and clears all tables.</summary>
    internal static void ResetAll()
    {
        // Restoring must come before OwnerTable.Clear, because RestoreIfOurs reads each
        // written-speed state from that table.
        RestorePending();
        OwnerTable.Clear();
        HostTable.Clear();
        OwnerIds.Clear();
        HostIds.Clear();
    }

    internal static void EnsureRunner()
    {
        if (_runner != null)
        {
            return;
        }

        GameObject host = new("BetterArmoryExtinguisherSlowRunner");
        Object.DontDestroyOnLoad(host);
        // Hidden from the hierarchy and never saved with a scene.
        host.hideFlags = HideFlags.HideAndDontSave;
        _runner = host.AddComponent<ExtinguisherSlowRunner>();
    }

    /// <summary>
    /// Resolves a spawned object's EnemyAI, whether its own object, a child or a parent carries it.
    /// </summary>
    internal static EnemyAI? ResolveEnemy(NetworkManager manager, ulong networkObjectId)
    {
        if (manager == null || manager.SpawnManager is not { } spawnManager)
        {
            return null;
        }

        if (!spawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject? networkObject) ||
            networkObject == null)
        {
            return null;
        }

        // Searched in this order: the object itself, then its children, then its parents; null
        // when none carries one.
        EnemyAI? enemy = networkObject.GetComponent<EnemyAI>();
        if (enemy != null)
        {
            return enemy;
        }

        enemy = networkObject.GetComponentInChildren<EnemyAI>();
        if (enemy != null)
        {
            return enemy;
        }

        return networkObject.GetComponentInParent<EnemyAI>();
    }

    internal static bool IsAlive(EnemyAI? enemy) =>
        enemy != null && !enemy.isEnemyDead && enemy.IsSpawned;

    private static void Tick()
    {
        bool dousePending = ExtinguisherDouse.HasEntries;
        if (HostTable.Count == 0 && OwnerTable.Count == 0 && !dousePending)
        {
            return;
        }

        NetworkManager? manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.SpawnManager == null)
        {
            // No session right now; the tables keep their own expiry and retry later.
            return;
        }

        // Douse pruning and host bookkeeping run only on the server; owner enforcement below runs
        // on any peer, including the host for enemies it owns.
        if (manager.IsServer)
        {
            if (dousePending && Time.time >= _nextDousePruneAt)
            {
                _nextDousePruneAt = Time.time + DousePruneIntervalSeconds;
                ExtinguisherDouse.Prune();
            }

            if (HostTable.Count > 0)
            {
                HostStep(manager);
            }
        }
        else if (HostTable.Count > 0)
        {
            // Not the server any more: drop stale host entries.
            HostTable.Clear();
        }

        if (OwnerTable.Count > 0)
        {
            OwnerStep(manager);
        }
    }

    private static void HostStep(NetworkManager manager)
    {
        float now = manager.ServerTime.TimeAsFloat;
        ulong localClientId = manager.LocalClientId;

        ExtinguisherTuning? t = WeaponCatalog.Extinguisher.Extinguisher;
        float multiplier = ExtinguisherRules.ClampSlowMultiplier(t?.SlowMultiplier ?? float.NaN);

        HostTable.CopyIdsTo(HostIds);
        for (int i = 0; i < HostIds.Count; i++)
        {
            ulong id = HostIds[i];
            try
            {
                EnemyAI? enemy = ResolveEnemy(manager, id);
                bool alive = IsAlive(enemy);
                // A dead or unresolved enemy reports owner 0; the table's verdict then decides its
                // removal.
                ulong owner = alive ? enemy!.OwnerClientId : 0UL;

                HostSlowVerdict verdict = HostTable.Evaluate(id, alive, owner, now);
                switch (verdict)
                {
                    case HostSlowVerdict.Send:
                        // Retries carry the same host expiry.
                        float expiry = HostTable.ExpiryOf(id);
                        // The host owning the enemy applies the slow locally instead of messaging
                        // itself; an owner no longer connected gets no message, yet MarkSent still
                        // records the attempt.
                        if (owner == localClientId)
                        {
                            OwnerApply(id, multiplier, expiry);
                        }
                        else if (manager.ConnectedClients.ContainsKey(owner))
                        {
                            ExtinguisherSlowNet.Send(owner, id, multiplier, expiry);
                        }

                        HostTable.MarkSent(id, owner);
                        break;

                    case HostSlowVerdict.RemoveDead:
                    case HostSlowVerdict.RemoveExpired:
                        HostTable.Remove(id);
                        break;
                }
            }
            catch (System.Exception e)
            {
                // A failing entry is dropped so one bad enemy does not throw on every tick.
                HostTable.Remove(id);
                LogError("host evaluation", id, e);
            }
        }

        HostIds.Clear();
    }

    private static void OwnerStep(NetworkManager manager)
    {
        float now = manager.ServerTime.TimeAsFloat;

        OwnerTable.CopyIdsTo(OwnerIds);
        for (int i = 0; i < OwnerIds.Count; i++)
        {
            ulong id = OwnerIds[i];
            try
            {
                EnemyAI? enemy = ResolveEnemy(manager, id);
                bool alive = IsAlive(enemy);
                bool ownerNow = alive && enemy!.IsOwner;
                NavMeshAgent? agentLive = enemy != null ? enemy.agent : null;
                bool agentUsable = agentLive != null && agentLive.enabled && agentLive.isOnNavMesh;

                // RestoreIfOurs runs before Remove because it needs the entry's stored state.
                if (OwnerTable.Evaluate(id, alive, ownerNow, agentUsable, now) != OwnerSlowVerdict.Enforce)
                {
                    // Expiry/ownership loss/no agent: restore only if the speed is still the value
                    // this extension wrote.
                    RestoreIfOurs(id, agentLive);
                    OwnerTable.Remove(id);
                    continue;
                }

                OwnerTable.TryGet(id, out float multiplier, out _, out SlowSpeedState state);

                NavMeshAgent agent = agentLive!;
                // Example: raw speed 4 with multiplier 0.5 writes 2 and stores Raw 4, Written 2;
                // in LateUpdate a speed still reading 2 goes back to 4, while a speed the game
                // changed to 6 is left alone.
                float target = ExtinguisherRules.EnforceSpeed(ref state, agent.speed, multiplier);
                // Applied is false when the observed speed is NaN or negative; then nothing is
                // written or queued.
                if (state.Applied)
                {
                    agent.speed = target;
                    PendingRestores.Add(new PendingRestore { EnemyId = id, Agent = agent });
                }

                // Saves the updated state back so the restore check compares against this frame's
                // written value.
                OwnerTable.SetSpeed(id, state);
            }
            catch (System.Exception e)
            {
                OwnerTable.Remove(id);
                LogError("enforcement", id, e);
            }
        }

        OwnerIds.Clear();
    }

    /// <summary>
    /// Restores the agent speeds written this frame, where they still hold the value this extension wrote.
    /// </summary>
    private static void RestorePending()
    {
        if (PendingRestores.Count == 0)
        {
            return;
        }

        for (int i = 0; i < PendingRestores.Count; i++)
        {
            PendingRestore pending = PendingRestores[i];
            try
            {
                RestoreIfOurs(pending.EnemyId, pending.Agent);
            }
            catch (System.Exception e)
            {
                LogError("restore", pending.EnemyId, e);
            }
        }

        // Cleared after the pass, so each queued write is restored at most once.
        PendingRestores.Clear();
    }

    private static void RestoreIfOurs(ulong id, NavMeshAgent? agent)
    {
        if (agent == null || !OwnerTable.TryGet(id, out _, out _, out SlowSpeedState state) || !state.Applied)
        {
            return;
        }

        // On a mismatch the observed speed stands; either way Applied is cleared and saved, so the
        // entry is not restored twice.
        if (ExtinguisherRules.TryRestoreSpeed(ref state, agent.speed, out float restore))
        {
            agent.speed = restore;
        }
        OwnerTable.SetSpeed(id, state);
    }

    private static void LogError(string step, ulong enemyId, System.Exception e)
    {
        // Unscaled time keeps the throttle running when the time scale is zero; at most one
        // warning each 2 s is logged, and the rest are dropped.
        if (Time.unscaledTime < _nextErrorLogAt)
        {
            return;
        }

        _nextErrorLogAt = Time.unscaledTime + ErrorLogIntervalSeconds;
        BetterArmory.Plugin.Log?.LogWarning($"{LogPrefix}slow {step} failed for enemy {enemyId}: {e.Message}");
    }
}
