/*
 * Keeps the per-save ammo reserve files in step with the game's save slots. Deletion and reset
 * hooks come in pairs. A capture step before the vanilla action records the save file name or
 * identity key. The after step invalidates the identity cache, rechecks state and passes the key
 * to DeleteSaves, which keeps only managed slot keys and removes their reserve files.
 * ReconcileOrphans matches the reserve JSON files in the config folder against slot snapshots, and
 * the session hooks clear the host identity and reset reserve session state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MelvoDex;
using MelvoDex.Weapons;

namespace BetterArmory
{
    internal static class ArmorySaveLifecycle
    {
        private const string ReserveDirectoryName = "ZENRIRIXAmmoReserve";

        /// <summary>
        /// Maps delete indexes 0 to 2 onto the three vanilla save file names; any other index gives
        /// null, and then TryCaptureDeletedSave returns false.
        /// </summary>
        internal static string SaveFileNameForDeleteIndex(int fileToDelete) => fileToDelete switch
        {
            0 => "LCSaveFile1",
            1 => "LCSaveFile2",
            2 => "LCSaveFile3",
            _ => null
        };

        internal static bool TryCaptureDeletedSave(int fileToDelete, out string saveFileName, out string key)
        {
            key = null;
            saveFileName = SaveFileNameForDeleteIndex(fileToDelete);
            if (saveFileName == null)
            {
                return false;
            }

            // The capture still succeeds without an identity, and the resulting null key later
            // makes AfterSaveFileDeleted delete nothing.
            if (!ArmorySaveIdentity.TryGetExistingForSaveFile(saveFileName, out key))
            {
                key = null;
            }

            return true;
        }

        internal static int AfterSaveFileDeleted(string saveFileName, string key)
        {
            // Vanilla can recreate this identity while deleting; reread the final physical state.
            ArmorySaveIdentity.InvalidateCache();
            // Deletion goes ahead only when the existence check succeeds and reports that the file
            // was not recreated. A failed check or a recreated file leaves the reserve in place.
            if (string.IsNullOrWhiteSpace(saveFileName) || string.IsNullOrWhiteSpace(key) ||
                !ArmorySaveIdentity.TrySaveFileExists(saveFileName, out var recreated) || recreated)
            {
                return 0;
            }

            return DeleteSaves(new[] { key }, "manual vanilla save deletion");
        }

        internal static string CaptureSavedValuesReset(bool isHostingGame)
        {
            // Only a hosting game yields a key; otherwise AfterSavedValuesReset receives null and
            // returns 0.
            return isHostingGame && ArmorySaveIdentity.TryGetCurrentExistingOrSlot(out var key)
                ? key
                : null;
        }

        internal static int AfterSavedValuesReset(string key)
        {
            ArmorySaveIdentity.InvalidateCache();
            return string.IsNullOrWhiteSpace(key)
                ? 0
                : DeleteSaves(new[] { key }, "vanilla save-value reset");
        }

        internal static int ReconcileOrphans()
        {
            try
            {
                var reserveKeys = CollectReserveKeys();
                if (reserveKeys.Count == 0)
                {
                    return 0;
                }

                var snapshots = ArmorySaveIdentity.ReadManagedSlotSnapshots();
                var orphans = SaveIdentityCleanupPolicy.FindOrphans(reserveKeys, snapshots);
                return orphans.Count == 0 ? 0 : DeleteSaves(orphans, "startup orphan reconciliation");
            }
            catch (Exception ex)
            {
                // An exception during scanning or matching is logged and reported as zero
                // removals.
                Plugin.Log?.LogWarning($"[BetterArmory] Reserve orphan reconciliation skipped safely: {ex.Message}");
                return 0;
            }
        }

        internal static int DeleteSaves(IEnumerable<string> keys, string reason)
        {
            // A null sequence becomes empty, keys that are not managed slot names are dropped, and
            // duplicates are removed case-insensitively, so "Slot" and "slot" are processed once.
            var deleteKeys = (keys ?? Enumerable.Empty<string>())
                .Where(key => SaveIdentityCleanupPolicy.TryGetManagedSlotName(key, out _))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (deleteKeys.Length == 0)
            {
                return 0;
            }

            var removed = 0;
            for (var index = 0; index < deleteKeys.Length; index++)
            {
                var key = deleteKeys[index];
                if (AmmoReserve.DeleteForKey(key))
                {
                    removed++;
                }

                // For keys that are not legacy bare slot keys, the derived managed slot name is
                // also deleted. One key can therefore add 2 to removed.
                if (!SaveIdentityCleanupPolicy.IsLegacyBareSlotKey(key) &&
                    SaveIdentityCleanupPolicy.TryGetManagedSlotName(key, out var managedKey) &&
                    AmmoReserve.DeleteForKey(managedKey))
                {
                    removed++;
                }
            }

            // The first count is the number of distinct keys processed, which can differ from the
            // number of files removed.
            Plugin.Log?.LogInfo($"[BetterArmory] Cleaned {deleteKeys.Length} save identity(s) after {reason}; " +
                              $"removed {removed} reserve file(s).");
            return removed;
        }

        internal static void OnSessionStart(bool standalone)
        {
            ArmoryHostSaveIdentity.Clear("session start");
            if (standalone)
            {
                ArmorySaveIdentity.InvalidateCache();
            }
        }

        internal static void AfterDisconnect(bool standalone)
        {
            try
            {
                ArmoryHostSaveIdentity.Clear("disconnected");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[BetterArmory] Save identity {nameof(AfterDisconnect)}: {ex}");
            }
            finally
            {
                if (standalone)
                {
                    ArmorySaveIdentity.InvalidateCache();
                    // The result is discarded before the pending identities are cleared, and the
                    // cache is invalidated on both sides so that no value read around the clear
                    // survives.
                    try
                    {
                        ArmorySaveIdentity.TryGetCurrent(out _);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning($"[BetterArmory] Pending save identity could not be promoted: {ex.Message}");
                    }
                    ArmorySaveIdentity.ClearPendingIdentities();
                    ArmorySaveIdentity.InvalidateCache();
                }

                // Runs inside finally, so the reserve session reset still happens when clearing
                // the host identity throws.
                try
                {
                    AmmoReserve.ResetSession();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[BetterArmory] ammo-reserve session reset failed: {ex.Message}");
                }
            }
        }

        private static List<string> CollectReserveKeys()
        {
            var result = new List<string>();
            var directory = Path.Combine(Paths.ConfigPath, ReserveDirectoryName);
            if (!Directory.Exists(directory))
            {
                return result;
            }

            // Only top-level .json files count, and each file name without its extension is a
            // reserve key.
            foreach (var file in Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
            {
                var key = Path.GetFileNameWithoutExtension(file);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    result.Add(key);
                }
            }

            return result;
        }
    }
}
