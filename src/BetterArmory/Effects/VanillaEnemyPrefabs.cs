/*
 * Finds a component of type T on an enemy prefab that a caller's predicate accepts; the first
 * accepted match wins. Find tries the quick menu's test level first, then each StartOfRound level.
 * FindInLevel checks a level's Enemies, OutsideEnemies and DaytimeEnemies lists in that order,
 * each through FindInSpawnList. Only when none of these matches does Find scan every loaded object
 * of type T.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterArmory.Effects;

/// <summary>
/// Finds a vanilla enemy prefab component of the requested type that passes the given check.
/// Order: the test-all-enemies level, then the spawn lists of every StartOfRound level,
/// then a Resources.FindObjectsOfTypeAll fallback that prefers objects outside any loaded scene.
/// Returns null when nothing matches.
/// </summary>
internal static class VanillaEnemyPrefabs
{
    internal static T Find<T>(Func<T, bool> usable) where T : Component
    {
        if (usable == null) return null;

        // FindObjectOfType gives null when no QuickMenuManager is loaded. FindInLevel then returns
        // null for the null level and the search moves on.
        var qmm = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        var level = qmm != null ? qmm.testAllEnemiesLevel : null;
        T found = FindInLevel<T>(level, usable);
        if (found != null) return found;

        var som = StartOfRound.Instance;
        if (som != null && som.levels != null)
        {
            for (int i = 0; i < som.levels.Length; i++)
            {
                found = FindInLevel<T>(som.levels[i], usable);
                if (found != null) return found;
            }
        }

        var all = Resources.FindObjectsOfTypeAll<T>();
        T sceneInstance = null;
        for (int i = 0; i < all.Length; i++)
        {
            var candidate = all[i];
            if (candidate == null || !usable(candidate)) continue;
            // An object with an invalid scene belongs to no loaded scene, as a prefab asset does,
            // so it is returned at once. Scene objects are only held as a fallback.
            if (!candidate.gameObject.scene.IsValid()) return candidate;
            // Keeps only the first accepted scene object. For example, with scene objects A then B
            // both usable and no asset match, A is returned.
            sceneInstance ??= candidate;
        }

        return sceneInstance;
    }

    private static T FindInLevel<T>(SelectableLevel level, Func<T, bool> usable) where T : Component
    {
        if (level == null) return null;

        T found = FindInSpawnList(level.Enemies, usable);
        if (found != null) return found;
        found = FindInSpawnList(level.OutsideEnemies, usable);
        if (found != null) return found;
        return FindInSpawnList(level.DaytimeEnemies, usable);
    }

    private static T FindInSpawnList<T>(List<SpawnableEnemyWithRarity> spawns, Func<T, bool> usable) where T : Component
    {
        if (spawns == null) return null;

        for (int i = 0; i < spawns.Count; i++)
        {
            var entry = spawns[i];
            // Entries with a null enemy type or prefab are skipped without ending the search.
            var prefab = entry != null && entry.enemyType != null ? entry.enemyType.enemyPrefab : null;
            if (prefab == null) continue;

            var component = prefab.GetComponent<T>();
            if (component != null && usable(component)) return component;
        }

        return null;
    }
}
