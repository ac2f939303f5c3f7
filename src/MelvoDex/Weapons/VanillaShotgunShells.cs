using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BetterArmory;
using HarmonyLib;
using UnityEngine;

namespace MelvoDex.Weapons;

// Generic plumbing for reusing the game's own shotgun ammo for any stock shotgun: the compatible ammo id,
// whether a grabbable is a matching shell, and whether the shared pool is on.
internal static class VanillaShotgunShells
{
    // Resolved lazily: the ammo id the first stock (non-ZENRIRIX) ShotgunItem in StartOfRound.allItemsList names.
    // Not cached while the item list is still unavailable.
    static int? _compatibleAmmoId;

    internal static int CompatibleAmmoId
    {
        get
        {
            if (_compatibleAmmoId.HasValue) return _compatibleAmmoId.Value;
            var round = StartOfRound.Instance;
            var items = round != null && round.allItemsList != null ? round.allItemsList.itemsList : null;
            // An empty or unavailable list returns the fallback without caching it, so a later
            // call looks again.
            if (items == null || items.Count == 0) return VanillaShellRules.VanillaShotgunAmmoId;
            int found = VanillaShellRules.VanillaShotgunAmmoId;
            bool haveStock = false;
            foreach (var it in items)
            {
                if (it == null || it.spawnPrefab == null) continue;
                var gun = it.spawnPrefab.GetComponent<ShotgunItem>();
                if (!IsStockShotgun(gun)) continue;
                found = gun.gunCompatibleAmmoID;
                haveStock = true;
                // The first stock shotgun in list order decides the id.
                break;
            }
            // With a list but no stock gun, the fallback is cached, so this warning is logged only
            // once.
            if (!haveStock)
                Plugin.Log?.LogWarning(
                    $"[ZENRIRIXAmmo] No stock shotgun in the item list; vanilla shells match ammo id {found}.");
            _compatibleAmmoId = found;
            return found;
        }
    }

    internal static bool IsMatchingShell(GrabbableObject g)
        => g is GunAmmo a && a.ammoType == CompatibleAmmoId;

    // a ShotgunItem without the ZENRIRIX weapon component is the stock gun
    static bool IsStockShotgun(ShotgunItem gun) => gun != null && gun.GetComponent<CyviMexItem>() == null;

    // whether the gun takes the same ammo id as the stock shells
    internal static bool AmmoMatches(ShotgunItem gun) => gun.gunCompatibleAmmoID == CompatibleAmmoId;

    internal static bool SharedPool => ArmoryContentConfig.VanillaShotgunSharedPool;
}

// A pool of live weapon VFX instances. Retired entries are banked (deactivated or parked, particles cleared)
// rather than destroyed up to MaxPooled and rented again per pool key.
internal sealed class VfxInstanceCache
{
    internal sealed class Entry
    {
        public GameObject Instance;
        public float ExpiresAt;
        public ParticleSystem[] Systems;
        // which recipe this instance can serve; null is untagged and is never pooled
        public string PoolKey;
        // the authored scale, restored whenever the instance is parked
        public Vector3 BaseScale;
        // opaque to the cache - the caller's own state for this instance
        public object State;
    }

    readonly int _maxLive;
    readonly int _maxPooled;
    readonly bool _keepPooledActive;
    readonly List<Entry> _live;
    readonly Dictionary<string, Stack<Entry>> _pool;
    int _pooledCount;

    // where pooled instances that stay active are parked, far out of view
    readonly static Vector3 ParkingPosition = new(0f, -10_000f, 0f);
    const string ParkingRootName = "CyviMexVfxParking";
    Transform _parkingRoot;

    // Incremented by StopAll, so callers can tell instances of an earlier wave from the current one.
    internal int Epoch { get; private set; }

    internal VfxInstanceCache(int maxLive, int maxPooled = 0, bool keepPooledActive = false)
    {
        _maxLive = maxLive;
        _maxPooled = maxPooled;
        // Keeping pooled instances active applies only when there is a pool to keep them in.
        _keepPooledActive = keepPooledActive && maxPooled > 0;
        _live = new List<Entry>(maxLive);
        // With maxPooled 0 there is no pool, and every retired instance is destroyed.
        _pool = maxPooled > 0 ? new Dictionary<string, Stack<Entry>>() : null;
    }

    // The parking transform, created on demand; null when pooled instances are deactivated instead.
    internal Transform ParkingRoot => _keepPooledActive ? EnsureParkingRoot() : null;

    internal int LiveCount => _live.Count;

    internal bool PoolHasRoom => _pool != null && _pooledCount < _maxPooled;

    internal int PooledCount(string poolKey)
    {
        if (_pool == null || string.IsNullOrEmpty(poolKey) || !_pool.TryGetValue(poolKey, out var stack))
            return 0;
        int n = 0;
        foreach (var pooled in stack)
        {
            // Unity's null check also skips instances destroyed while banked.
            if (pooled != null && pooled.Instance != null) n++;
        }
        return n;
    }

    internal Entry LiveEntryAt(int index) => index >= 0 && index < _live.Count ? _live[index] : null;

    // Visits every live instance with its remaining lifetime.
    internal void VisitLive(Action<Entry, float> visitor)
    {
        if (visitor == null) return;
        float now = Time.time;
        for (int i = 0; i < _live.Count; i++)
        {
            var entry = _live[i];
            if (entry == null || entry.Instance == null) continue;
            visitor(entry, Mathf.Max(0f, entry.ExpiresAt - now));
        }
    }

    // Retires the oldest live instances until there is room for one more.
    internal void EnforceCapacityForNewInstance()
    {
        // Index 0 is the oldest, since Track, Refresh and recycling always append.
        while (_live.Count >= _maxLive)
        {
            Release(_live[0]);
            _live.RemoveAt(0);
        }
    }

    // Retires the oldest live instances that share a pool key until there is room for one more of that key.
    internal void EnforcePerKeyCapacityForNewInstance(string poolKey, int maxLivePerKey)
    {
        if (string.IsNullOrEmpty(poolKey) || maxLivePerKey <= 0) return;
        int count = 0;
        for (int i = 0; i < _live.Count; i++)
        {
            if (_live[i].PoolKey == poolKey) count++;
        }
        // i only advances past other keys, because after a removal the next entry slides into i.
        // With a cap of 3 and 4 live of the key, the two oldest retire, leaving 2 so the new one
        // makes 3.
        for (int i = 0; i < _live.Count && count >= maxLivePerKey;)
        {
            if (_live[i].PoolKey != poolKey)
            {
                i++;
                continue;
            }
            Release(_live[i]);
            _live.RemoveAt(i);
            count--;
        }
    }

    // Per-key recycle: once a key is at its cap, its oldest live instance is reused with a fresh lifetime
    // instead of creating another one.
    internal bool TryRecycleOldest(string poolKey, int maxLivePerKey, float lifetimeSeconds, out Entry entry)
    {
        entry = null;
        if (string.IsNullOrEmpty(poolKey) || maxLivePerKey <= 0) return false;
        int count = 0;
        // Walking backwards lets destroyed entries of this key be dropped while counting.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var live = _live[i];
            if (live.PoolKey != poolKey) continue;
            if (live.Instance == null) _live.RemoveAt(i);
            else count++;
        }
        if (count < maxLivePerKey) return false; // still below the cap: the caller gets a fresh instance

        // instances beyond the cap are released; the oldest remaining one is reused
        for (int i = 0; i < _live.Count; i++)
        {
            var live = _live[i];
            if (live.PoolKey != poolKey) continue;
            // With a cap of 2 and 4 live of the key, the two oldest are retired and the next is
            // reused, so the key stays at 2 live. i-- revisits the slot the removal shifted into.
            if (count > maxLivePerKey)
            {
                Release(live);
                _live.RemoveAt(i);
                count--;
                i--;
                continue;
            }
            // Moved to the back so it counts as the newest.
            _live.RemoveAt(i);
            entry = live;
            entry.ExpiresAt = Time.time + lifetimeSeconds;
            _live.Add(entry);
            return true;
        }
        return false;
    }

    // Rents a banked instance of this key, discarding pooled instances the game destroyed underneath.
    internal bool TryRent(string poolKey, out Entry entry)
    {
        entry = null;
        if (_pool == null || string.IsNullOrEmpty(poolKey)) return false;
        if (!_pool.TryGetValue(poolKey, out var stack)) return false;
        while (stack.Count > 0)
        {
            var pooled = stack.Pop();
            // Every popped entry leaves the count, including ones whose instance was destroyed
            // while banked.
            _pooledCount--;
            if (pooled != null && pooled.Instance != null)
            {
                entry = pooled;
                break;
            }
        }
        return entry != null;
    }

    internal void Track(Entry entry, float lifetimeSeconds)
    {
        if (entry == null || entry.Instance == null) return;
        entry.ExpiresAt = Time.time + lifetimeSeconds;
        _live.Add(entry);
    }

    // Reused instances get a fresh lifetime and move to the back of the live list; untracked entries are ignored.
    internal void Refresh(Entry entry, float lifetimeSeconds)
    {
        if (entry == null || entry.Instance == null) return;
        int index = _live.IndexOf(entry);
        if (index < 0) return;
        _live.RemoveAt(index);
        entry.ExpiresAt = Time.time + lifetimeSeconds;
        _live.Add(entry);
    }

    // Retires instances whose lifetime is over or whose particle systems are all dead.
    internal void RetireExpired()
    {
        float now = Time.time;
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var entry = _live[i];
            // Destroyed elsewhere, so it is dropped without being banked.
            if (entry.Instance == null)
            {
                _live.RemoveAt(i);
                continue;
            }
            // An entry with no Systems array counts as alive and retires only when its time runs
            // out.
            if (now >= entry.ExpiresAt || !AnySystemAlive(entry.Systems))
            {
                Release(entry);
                _live.RemoveAt(i);
            }
        }
    }

    internal void Bank(Entry entry) => Release(entry);

    // Destroys every live and pooled instance immediately.
    internal void StopAll()
    {
        // The epoch changes even when nothing is live.
        Epoch++;
        for (int i = 0; i < _live.Count; i++)
        {
            if (_live[i].Instance != null) UnityEngine.Object.Destroy(_live[i].Instance);
        }
        _live.Clear();
        if (_pool == null) return;
        DestroyPooled();
        _pool.Clear();
    }

    void DestroyPooled()
    {
        foreach (var stack in _pool.Values)
        {
            while (stack.Count > 0)
            {
                var entry = stack.Pop();
                if (entry != null && entry.Instance != null) UnityEngine.Object.Destroy(entry.Instance);
            }
        }
        _pooledCount = 0;
    }

    // Banks an instance with its particles stopped and cleared, or destroys it when it can't be pooled.
    void Release(Entry entry)
    {
        if (entry == null || entry.Instance == null) return;
        // _maxPooled caps the bank across all keys together. Untagged entries and entries arriving
        // at a full bank are destroyed.
        if (_pool == null || string.IsNullOrEmpty(entry.PoolKey) || _pooledCount >= _maxPooled)
        {
            UnityEngine.Object.Destroy(entry.Instance);
            return;
        }
        var systems = entry.Systems;
        if (_keepPooledActive)
        {
            var pooled = entry.Instance.transform;
            // With worldPositionStays false and a zero local position, the instance sits at the
            // parking position, and its authored scale replaces any scale the caller set.
            pooled.SetParent(EnsureParkingRoot(), false);
            pooled.localPosition = Vector3.zero;
            pooled.localScale = entry.BaseScale;
            StopAndClear(systems);
        }
        else
        {
            StopAndClear(systems);
            // Detached so it is not destroyed along with its former parent while banked.
            entry.Instance.transform.SetParent(null, false);
            entry.Instance.SetActive(false);
        }
        entry.ExpiresAt = 0f;
        if (!_pool.TryGetValue(entry.PoolKey, out var stack))
        {
            stack = new Stack<Entry>();
            _pool.Add(entry.PoolKey, stack);
        }
        stack.Push(entry);
        _pooledCount++;
    }

    static void StopAndClear(ParticleSystem[] systems)
    {
        if (systems == null) return;
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] != null) systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    Transform EnsureParkingRoot()
    {
        if (_parkingRoot != null) return _parkingRoot;
        // the previous parking root was destroyed, and the instances parked under it with it
        if ((object)_parkingRoot != null) DestroyPooled();
        var parking = new GameObject(ParkingRootName);
        parking.transform.position = ParkingPosition;
        UnityEngine.Object.DontDestroyOnLoad(parking);
        // The root survives scene loads and is hidden from the hierarchy and never saved.
        parking.hideFlags = HideFlags.HideAndDontSave;
        _parkingRoot = parking.transform;
        return _parkingRoot;
    }

    static bool AnySystemAlive(ParticleSystem[] systems)
    {
        if (systems == null) return true;
        for (int i = 0; i < systems.Length; i++)
        {
            // IsAlive(false) checks only this system, not its children.
            if (systems[i] != null && systems[i].IsAlive(false)) return true;
        }
        return false;
    }
}
