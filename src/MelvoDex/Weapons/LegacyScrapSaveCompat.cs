using System;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Pure decision behind the save compatibility shim for weapons that older versions saved as
    /// scrap. Pure shapes and numbers only: a test can build any save and ask what the shim would do.
    /// </summary>
    internal static class LegacyScrapSaveCompat
    {
        private const string GrenadeLauncherId = "grenade_launcher";

        /// <summary>Weapon ids that older saves stored as scrap.</summary>
        internal static readonly string[] LegacyScrapWeaponIds =
        {
            "revolver",
            "heavy_shotgun",
            "flame_thrower",
            GrenadeLauncherId
        };

        /// <summary>Ordinal match only: the close variants are different items, not legacy ids.</summary>
        internal static bool IsLegacyScrapWeapon(string configId)
        {
            // Null and empty are never legacy ids.
            if (string.IsNullOrEmpty(configId))
            {
                return false;
            }

            foreach (string legacyId in LegacyScrapWeaponIds)
            {
                if (string.Equals(configId, legacyId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exact-equality only. A different gap, or a legacy shape with no matching gap, is a
        /// mismatch, which callers report and never act on beyond counting it.
        /// </summary>
        internal static LegacyScrapSaveDecision Decide(
            int savedScrapValues,
            int currentScrapEntries,
            int legacyWeaponEntries)
        {
            // Example: 12 saved values and 10 current scrap entries give a gap of 2. The save is
            // shimmed only if exactly 2 legacy weapon entries were counted.
            int gap = savedScrapValues - currentScrapEntries;
            if (gap == 0)
            {
                return LegacyScrapSaveDecision.None;
            }

            // The legacy weapon entries must account for the whole gap, and there must be at least one.
            if (legacyWeaponEntries <= 0 || gap != legacyWeaponEntries)
            {
                // A negative gap, meaning fewer saved values than current entries, always lands
                // here, because the legacy count must be positive.
                return LegacyScrapSaveDecision.Mismatch;
            }

            return LegacyScrapSaveDecision.Shim;
        }

        /// <summary>
        /// Walks the saved ids in order: ids above the item count are skipped; a negative id, the
        /// item count itself, a position past the saved positions or an aborting entry ends the
        /// walk. The catalogue lookup is injected so a test can drive it with any item set.
        /// </summary>
        internal static void CountEntries(
            int[] savedItemIds,
            int savedPositions,
            int itemCount,
            Func<int, LegacyScrapSaveEntry> classify,
            out int currentScrapEntries,
            out int legacyWeaponEntries)
        {
            currentScrapEntries = 0;
            legacyWeaponEntries = 0;

            for (int position = 0; position < savedItemIds.Length; position++)
            {
                int id = savedItemIds[position];
                // An id above the item count is skipped before the position check, so it never
                // ends the walk.
                if (id > itemCount)
                {
                    continue;
                }

                // An id equal to the item count ends the walk, and so does an id that sits past
                // the saved positions.
                if (id < 0 || id == itemCount || position >= savedPositions)
                {
                    return;
                }

                // classify is called once for each id that survives the checks above. Its result
                // decides which count to bump or whether to stop.
                switch (classify(id))
                {
                    case LegacyScrapSaveEntry.Scrap:
                        currentScrapEntries++;
                        break;

                    case LegacyScrapSaveEntry.LegacyWeapon:
                        legacyWeaponEntries++;
                        break;

                    case LegacyScrapSaveEntry.Aborts:
                        return;
                }
            }
        }
    }
}
