/*
 * Lets the host load a ship save whose scrap value list still counts certain weapons as scrap. The
 * prefix reads the item ids, positions and scrap values from the save and classifies each saved id
 * against the current item list. It then asks LegacyScrapSaveCompat whether the counts line up,
 * and only then flips the matching weapon Items to scrap and passes that list to the finalizer
 * through Harmony's __state. The finalizer runs after the load, clears the flag on exactly those
 * Items and copies prefab scrap values and scan labels back onto live instances. Failures are
 * logged, and the load then runs unchanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Compatibility for ship saves that stored BetterArmory weapons inside the
    /// ship's scrap list. When the saved scrap values line up with the current
    /// scrap entries plus the legacy weapon entries, the weapons alone are
    /// marked isScrap = true for the one load call. A finalizer restores the
    /// flag and the authored scrap values and scan labels afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class LegacyScrapSavePatches
    {
        private const string LogPrefix = "[ZENRIRIXLegacyScrapSave]";
        /// <summary>
        /// These are the three save keys read below. All of them must exist, or the prefix returns
        /// before any ES3.Load call.
        /// </summary>
        private const string ItemIdsKey = "shipGrabbableItemIDs";
        private const string ItemPositionsKey = "shipGrabbableItemPos";
        private const string ScrapValuesKey = "shipScrapValues";

        /// <summary>
        /// Priority.Last puts this after other prefixes, so __runOriginal already shows whether one
        /// of them skipped the load; if one did, nothing is promoted. __state starts null, and null
        /// tells the finalizer there is nothing to undo. Only the server goes past the first check.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void LoadShipGrabbableItems_Prefix(StartOfRound __instance, bool __runOriginal, out List<Item> __state)
        {
            __state = null;

            if (!__runOriginal || __instance == null || !__instance.IsServer)
            {
                return;
            }

            try
            {
                string saveFileName = GameNetworkManager.Instance?.currentSaveFileName;
                List<Item> allItems = __instance.allItemsList?.itemsList;
                if (string.IsNullOrEmpty(saveFileName) || allItems == null)
                {
                    return;
                }

                if (!ES3.KeyExists(ItemIdsKey, saveFileName)
                    || !ES3.KeyExists(ItemPositionsKey, saveFileName)
                    || !ES3.KeyExists(ScrapValuesKey, saveFileName))
                {
                    return;
                }

                int[] itemIds = ES3.Load<int[]>(ItemIdsKey, saveFileName);
                Vector3[] itemPositions = ES3.Load<Vector3[]>(ItemPositionsKey, saveFileName);
                int[] scrapValues = ES3.Load<int[]>(ScrapValuesKey, saveFileName);
                if (itemIds == null || itemPositions == null || scrapValues == null)
                {
                    return;
                }

                // Only weapons that are currently not scrap are collected, so when the finalizer
                // sets isScrap back to false, each one returns to its prior state.
                List<Item> legacyWeapons = NonScrapLegacyWeapons();
                int scrapCount;
                int legacyWeaponCount;
                // The lambda maps a saved id to its entry kind by indexing the current item list,
                // so each saved id is read as a position in allItems.
                LegacyScrapSaveCompat.CountEntries(itemIds, itemPositions.Length, allItems.Count,
                    id => Classify(allItems[id], legacyWeapons),
                    out scrapCount, out legacyWeaponCount);

                // As the class summary describes, promotion needs the saved value count to equal
                // the current scrap entries plus the legacy entries. For example, 7 saved values
                // with 5 scrap and 2 legacy entries line up.
                LegacyScrapSaveDecision decision =
                    LegacyScrapSaveCompat.Decide(scrapValues.Length, scrapCount, legacyWeaponCount);
                switch (decision)
                {
                    case LegacyScrapSaveDecision.None:
                        // No legacy weapon entries; never promote.
                        break;
                    case LegacyScrapSaveDecision.Mismatch:
                        // Never half-promote: the load proceeds unchanged.
                        BetterArmory.Plugin.Log?.LogWarning(
                            $"{LogPrefix} Ship save scrap values do not line up: {scrapValues.Length} saved " +
                            $"scrap values, {scrapCount} current scrap entries, {legacyWeaponCount} " +
                            "legacy scrap weapon entries. Loading the save unchanged.");
                        break;
                    // Any other decision promotes. __state is set before the flags flip, so the
                    // finalizer undoes this same list even if the load later throws.
                    default:
                        __state = legacyWeapons;
                        foreach (Item item in legacyWeapons)
                        {
                            item.isScrap = true;
                        }

                        BetterArmory.Plugin.Log?.LogInfo(
                            $"{LogPrefix} Ship save predates #660: {scrapValues.Length} saved scrap values = " +
                            $"{scrapCount} current scrap entries + {legacyWeaponCount} legacy scrap weapon " +
                            "entries saved as scrap. Treating those weapons as scrap for this load only.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading leaves the load to proceed. __state stays null
                // unless the promotion branch had already set it.
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXLegacyScrapSave] Could not read the ship save; loading it unchanged: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony runs a finalizer after the original even when the original throws, so the
        /// promotion does not outlive this one load. A null __state means the prefix promoted
        /// nothing.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyFinalizer]
        private static void LoadShipGrabbableItems_Finalizer(List<Item> __state)
        {
            if (__state == null)
            {
                return;
            }

            foreach (Item item in __state)
            {
                item.isScrap = false;
            }

            RestoreAuthoredScrapValues(__state);
        }

        /// <summary>
        /// Searches every active GrabbableObject in the scene, so any active instance of a promoted
        /// Item gets its prefab scrap value, not only those this load created; inactive objects are
        /// skipped. Matching is by reference to the Item, and a prefab without a GrabbableObject
        /// gives a value of 0.
        /// </summary>
        private static void RestoreAuthoredScrapValues(List<Item> weapons)
        {
            try
            {
                foreach (GrabbableObject grabbable in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (grabbable == null || !weapons.Contains(grabbable.itemProperties))
                    {
                        continue;
                    }

                    GameObject prefab = grabbable.itemProperties.spawnPrefab;
                    GrabbableObject authored = prefab.GetComponent<GrabbableObject>();
                    grabbable.scrapValue = authored != null ? authored.scrapValue : 0;
                    ScanNodeProperties live = grabbable.GetComponentInChildren<ScanNodeProperties>();
                    // The prefab's scan node is searched among inactive children too. The label
                    // and value are copied only when both the live node and the prefab node exist.
                    ScanNodeProperties authoredNode = prefab.GetComponentInChildren<ScanNodeProperties>(true);
                    if (live != null && authoredNode != null)
                    {
                        live.subText = authoredNode.subText;
                        live.scrapValue = authoredNode.scrapValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // A restore failure is logged rather than thrown out of the finalizer.
                BetterArmory.Plugin.Log?.LogWarning(
                    $"[ZENRIRIXLegacyScrapSave] Could not restore the legacy scrap weapon scan labels after loading: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks each legacy weapon id up in the native registry first and falls back to
        /// WeaponRegistry. Ids that have no Item are skipped.
        /// </summary>
        private static List<Item> NonScrapLegacyWeapons()
        {
            var weapons = new List<Item>(LegacyScrapSaveCompat.LegacyScrapWeaponIds.Length);
            foreach (string weaponId in LegacyScrapSaveCompat.LegacyScrapWeaponIds)
            {
                AddIfNotScrap(weapons, NativeWeaponRegistry.ItemFor(weaponId) ?? WeaponRegistry.ItemFor(weaponId));
            }

            return weapons;
        }

        private static void AddIfNotScrap(List<Item> weapons, Item item)
        {
            if (item != null && !item.isScrap)
            {
                weapons.Add(item);
            }
        }

        /// <summary>
        /// Aborts covers a missing Item, a missing prefab or a prefab without a GrabbableObject.
        /// Scrap is checked before list membership, and Plain is any other non-scrap Item.
        /// </summary>
        private static LegacyScrapSaveEntry Classify(Item item, List<Item> legacyWeapons)
        {
            if (item == null || item.spawnPrefab == null
                || item.spawnPrefab.GetComponent<GrabbableObject>() == null)
            {
                return LegacyScrapSaveEntry.Aborts;
            }

            if (item.isScrap)
            {
                return LegacyScrapSaveEntry.Scrap;
            }

            return legacyWeapons.Contains(item) ? LegacyScrapSaveEntry.LegacyWeapon : LegacyScrapSaveEntry.Plain;
        }
    }
}
