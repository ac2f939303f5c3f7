using System;
using System.Collections.Generic;
using MelvoDex;

namespace BetterArmory
{
    /// <summary>
    /// Which reserve keys belong to a managed save slot, and which of them no longer match a live
    /// save. Keys are "LCSaveFile{n}#{identity}", or the legacy bare "LCSaveFile{n}".
    /// </summary>
    internal static class SaveIdentityCleanupPolicy
    {
        private static readonly string[] ManagedSlots = { "LCSaveFile1", "LCSaveFile2", "LCSaveFile3" };

        /// <summary>The managed slot a key belongs to; false for keys of no managed slot (e.g. "HOST#...").</summary>
        internal static bool TryGetManagedSlotName(string key, out string slotName)
        {
            slotName = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            key = key.Trim();
            int separator = key.IndexOf('#');
            if (separator == key.Length - 1) return false;
            string slot = separator < 0 ? key : key.Substring(0, separator);
            foreach (var managed in ManagedSlots)
            {
                if (string.Equals(slot, managed, StringComparison.OrdinalIgnoreCase))
                {
                    slotName = managed;
                    return true;
                }
            }
            return false;
        }

        internal static bool IsLegacyBareSlotKey(string key)
        {
            return TryGetManagedSlotName(key, out _) && key.IndexOf('#') < 0;
        }

        /// <summary>
        /// Reserve keys whose slot is known to have no save file, or (for identity keys) whose save
        /// file carries another identity. A slot whose state is unknown keeps all its keys.
        /// </summary>
        internal static List<string> FindOrphans(List<string> reserveKeys, SaveSlotSnapshot[] snapshots)
        {
            var orphans = new List<string>();
            if (reserveKeys == null || snapshots == null) return orphans;
            foreach (var key in reserveKeys)
            {
                if (!TryGetManagedSlotName(key, out var slot)) continue;
                foreach (var snapshot in snapshots)
                {
                    if (!snapshot.StatusKnown || !string.Equals(snapshot.SaveFileName, slot, StringComparison.OrdinalIgnoreCase)) continue;
                    bool orphan = !snapshot.FileExists ||
                        (!IsLegacyBareSlotKey(key) && snapshot.LiveKey != null &&
                         !string.Equals(snapshot.LiveKey, key.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (orphan) orphans.Add(key);
                    break;
                }
            }
            return orphans;
        }
    }
}
