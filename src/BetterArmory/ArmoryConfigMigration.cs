using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BetterArmory
{
    /// <summary>
    /// Carries setting changes that already shipped: values moved into renamed sections or keys,
    /// retired settings pruned from the file, and one-time retunes of defaults that changed, each
    /// recorded in the state sidecar so it runs only once.
    /// </summary>
    internal static class ArmoryConfigMigration
    {
        private const string LogPrefix = "[ZENRIRIXArmoryConfig]";

        /// <summary>The file the developer settings are read from.</summary>
        internal const string DevConfigFileName = "BetterArmory.dev.cfg";

        /// <summary>
        /// The predecessor mod's config file name, read as the lowest-priority source of old values.
        /// </summary>
        internal const string UpgradesConfigFileName = "com.zenririx.upgrades.cfg";

        // Stamp keys: each records a one-time default retune as done, so a later edit to the same
        // setting is never overwritten.
        internal const string RocketAmmoStampKey = "Rocket Ammo Defaults Version";
        /// <summary>
        /// These strings are repeated in StampKeys and StampKeysOf112. A change here needs the same
        /// change there, or carrying and seeding look under another key.
        /// </summary>
        internal const string RevolverMagazineStampKey = "Revolver Magazine Defaults Version";
        internal const string FireAxeCadenceStampKey = "Fire Axe Cadence Defaults Version";
        internal const string ChainsawCutIntervalStampKey = "Chainsaw Cut Interval Defaults Version";

        /// <summary>The weapons' one-time shop price retune.</summary>
        internal const string WeaponPriceStampKey = "Weapon Price Defaults Version";

        /// <summary>The reserve families' one-time move from 0 to their capped defaults.</summary>
        internal const string ReserveCapStampKey = "Reserve Cap Defaults Version";

        // Older files kept their stamp keys in this section of the config file itself.
        private const string LegacyStampSection = "Advanced";

        /// <summary>
        /// The content of this assembly's own config file before anything bound or rewrote it;
        /// null until <see cref="CaptureSources"/> runs.
        /// </summary>
        private static Dictionary<string, string> _ownFileBeforeBind;

        /// <summary>The predecessor mod's file - the lowest-priority source.</summary>
        private static Dictionary<string, string> _upgradesFile;

        /// <summary>Whether the legacy <c>[Advanced]</c> stamps are recorded in the state sidecar.</summary>
        private static bool _legacyStampsCarried;

        /// <summary>The state sidecar loaded by <see cref="CaptureSources"/>.</summary>
        internal static ArmoryConfigState State { get; private set; }

        /// <summary>
        /// Snapshots the own config file before this session's binds, loads the state sidecar beside it
        /// and reads the predecessor file. Call once, before any bind.
        /// </summary>
        internal static void CaptureSources(string ownConfigPath)
        {
            // Read before any bind, so the snapshot holds only what the user's file had. Once
            // binds start, BepInEx adds the bound keys and can rewrite the file, and new keys
            // would then look as if the user had set them.
            _ownFileBeforeBind = ReadCfg(ownConfigPath);
            string statePath = null;
            try
            {
                // The sidecar lives beside the armory file.
                if (!string.IsNullOrWhiteSpace(ownConfigPath))
                {
                    // A root path yields a null directory, which falls back to empty and leaves
                    // the bare file name.
                    statePath = Path.Combine(Path.GetDirectoryName(ownConfigPath) ?? string.Empty,
                                             ArmoryConfigState.StateFileName);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not resolve the {ArmoryConfigState.StateFileName} path: {ex.Message}");
            }

            // Reset before loading, so a failed load leaves [Advanced] unpruned. The carry and the
            // seeding below both need a loaded sidecar, so they are skipped when it failed.
            _legacyStampsCarried = false;
            State = ArmoryConfigState.Load(statePath);
            if (!State.LoadFailed)
            {
                // Carrying runs first. The seeding below stops as soon as the file holds any
                // legacy stamp, so the two never both record stamps for one file.
                _legacyStampsCarried = CarryLegacyStamps();
                SeedStampsFor112Files();
            }
            string upgradesPath = null;
            // An unresolvable path stays null, which ReadCfg turns into an empty map.
            try { upgradesPath = Path.Combine(Paths.ConfigPath, UpgradesConfigFileName); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"{LogPrefix} Could not resolve the BepInEx config path: {ex.Message}"); }
            _upgradesFile = ReadCfg(upgradesPath);
        }

        /// <summary>
        /// Copies stamps kept under the config file's <c>[Advanced]</c> section into the state sidecar,
        /// never overwriting one already recorded there. Returns whether they are now recorded, which is
        /// what lets <see cref="IsRetired"/> drop the section.
        /// </summary>
        private static bool CarryLegacyStamps()
        {
            var pending = new List<KeyValuePair<string, int>>();
            foreach (string stampKey in StampKeys)
            {
                // A stamp already in the sidecar wins over the legacy copy. A value that is not an
                // invariant-culture integer is skipped.
                if (_ownFileBeforeBind.TryGetValue(Compose(LegacyStampSection, stampKey), out string raw)
                    && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)
                    && !State.TryGet(stampKey, out _))
                {
                    pending.Add(new KeyValuePair<string, int>(stampKey, version));
                }
            }
            // Nothing to carry also counts as carried, so [Advanced] may be pruned. A failed
            // sidecar write returns false, which keeps the section in the file.
            if (pending.Count == 0 || State.SetAll(pending))
            {
                return true;
            }

            Plugin.Log?.LogWarning($"{LogPrefix} Could not write the one-time update records to {ArmoryConfigState.StateFileName}; [{LegacyStampSection}] " +
                                   "stays in the config file so a later launch can carry them.");
            return false;
        }

        /// <summary>
        /// Records the 1.1.2-era one-time updates as done when the file has no legacy stamps but already
        /// holds settings under the renamed sections, i.e. it was written by 1.1.2 or later.
        /// </summary>
        private static void SeedStampsFor112Files()
        {
            // Legacy stamps are carried by CarryLegacyStamps instead.
            foreach (string stampKey in StampKeys)
            {
                // Any legacy stamp, even one that failed to carry, means the file predates the
                // sidecar, so seeding is left to the carry.
                if (_ownFileBeforeBind.ContainsKey(Compose(LegacyStampSection, stampKey)))
                {
                    return;
                }
            }
            bool hasCurrentLayoutSettings = false;
            foreach (string key in _ownFileBeforeBind.Keys)
            {
                foreach (var renamed in RenamedSections)
                {
                    // A key under a current renamed-section name marks a file written with the
                    // current layout; "Ammo: Rifle Rounds::Rounds Per Box" is one example. The
                    // comparison ignores case.
                    hasCurrentLayoutSettings |= key.StartsWith(renamed.Section + "::", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (!hasCurrentLayoutSettings)
            {
                return;
            }

            var pending = new List<KeyValuePair<string, int>>();
            // Only the four older retunes are seeded. The weapon price and reserve cap stamps stay
            // unrecorded, so those retunes still run on such files.
            foreach (string stampKey in StampKeysOf112)
            {
                if (!State.TryGet(stampKey, out _))
                {
                    // Seeded as version 1, the same value SaveThenStamp records.
                    pending.Add(new KeyValuePair<string, int>(stampKey, 1));
                }
            }
            if (pending.Count == 0)
            {
                return;
            }
            if (State.SetAll(pending))
            {
                Plugin.Log?.LogDebug($"{LogPrefix} Recorded {pending.Count} one-time update(s) as done in {ArmoryConfigState.StateFileName}: " +
                                     "the config file was written by Better Armory 1.1.2 or later.");
            }
            else
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not write the one-time update records to {ArmoryConfigState.StateFileName}; they hold for this launch only.");
            }
        }

        /// <summary>
        /// Carries values that the pre-bind file or the predecessor file held under an older section or
        /// key into <paramref name="config"/>'s entries that the file did not contain yet.
        ///
        /// Precedence per entry: the same key under the entry's renamed section in the own file; otherwise
        /// the old key (or the entry's own key) in the own file, then in the predecessor file.
        ///
        /// Must run after the binds and before the save. Returns the number of values carried.
        /// </summary>
        internal static int Apply(ConfigFile config)
        {
            // Before CaptureSources there is no snapshot, so nothing is carried.
            if (config == null || _ownFileBeforeBind == null) return 0;

            // Keyed by the current "section::key", ignoring case like the snapshot.
            var oldKeys = new Dictionary<string, (string Section, string Key)>(StringComparer.OrdinalIgnoreCase);
            foreach (var renamed in RenamedKeys)
                oldKeys[Compose(renamed.Section, renamed.Key)] = (renamed.OldSection, renamed.OldKey);

            var fromSections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var renamed in RenamedSections)
                fromSections[renamed.Section] = renamed.OldSection;

            int carried = 0, moved = 0;
            bool oldRestore = config.SaveOnConfigSet;
            try
            {
                // Turned off so that each BoxedValue assignment does not rewrite the file
                // mid-loop; the caller saves once afterwards. The finally restores the previous
                // setting even if the loop throws.
                config.SaveOnConfigSet = false;
                foreach (var pair in config)
                {
                    ConfigDefinition definition = pair.Key;
                    ConfigEntryBase entry = pair.Value;
                    if (definition == null || entry == null) continue;
                    string composed = Compose(definition.Section, definition.Key);
                    // An entry the file already held keeps the user's value. Only keys that this
                    // session's binds added get filled, so an old section or the predecessor file
                    // never overrides a value already in the current layout.
                    if (_ownFileBeforeBind.ContainsKey(composed)) continue;

                    // 1. The same key under the section's old name.
                    fromSections.TryGetValue(definition.Section, out string fromSection);
                    // A value under the section's old name wins outright. The loop continues even
                    // when that value fails to convert, so the old key and the predecessor file
                    // are never consulted for this entry.
                    if (fromSection != null
                        && _ownFileBeforeBind.TryGetValue(Compose(fromSection, definition.Key), out string renamedRaw))
                    {
                        // The moved flag only picks the log level and the counter.
                        if (TrySet(entry, definition, fromSection, definition.Key, renamedRaw, moved: true))
                            moved++;
                        continue;
                    }

                    // 2. The old key name, read from the own file first, then from the predecessor file.
                    if (!oldKeys.TryGetValue(composed, out var source))
                        source = (fromSection ?? definition.Section, definition.Key);

                    string sourceKey = Compose(source.Section, source.Key);
                    if (_ownFileBeforeBind.TryGetValue(sourceKey, out string raw)
                        || (_upgradesFile != null && _upgradesFile.TryGetValue(sourceKey, out raw)))
                    {
                        if (TrySet(entry, definition, source.Section, source.Key, raw, moved: false))
                            carried++;
                    }
                }
            }
            finally
            {
                config.SaveOnConfigSet = oldRestore;
            }

            // The section names in this message are literal and mirror RenamedSections, so they
            // must change together with that table.
            if (moved > 0)
                Plugin.Log?.LogMessage($"{LogPrefix} Moved {moved} setting(s) into their renamed sections " +
                                       $"([Weapon: Flamethrower], [Ammo: Rifle Rounds]).");
            if (carried > 0)
                Plugin.Log?.LogMessage($"{LogPrefix} Carried over {carried} setting(s) from the pre-split config. " +
                                       "Nothing was removed from " + UpgradesConfigFileName + ".");

            return carried + moved;
        }

        private static bool TrySet(ConfigEntryBase entry, ConfigDefinition definition, string fromSection, string fromKey, string raw, bool moved)
        {
            // An empty value is not carried; the bound default stands and nothing is counted.
            if (string.IsNullOrEmpty(raw)) return false;
            try
            {
                // ConvertToValue throws on text the setting type cannot parse. The catch below
                // keeps the default, and the entry is not counted.
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(raw, entry.SettingType);
                string verb = moved ? "Moved" : "Migrated";
                string description = $"{LogPrefix} {verb} [{fromSection}] {fromKey} = {raw} -> [{definition.Section}] {definition.Key}.";
                if (moved) Plugin.Log?.LogDebug(description); else Plugin.Log?.LogInfo(description);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not migrate [{fromSection}] {fromKey} (value '{raw}') " +
                                       $"into [{definition.Section}] {definition.Key}; the default stands: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Removes retired settings from the orphaned entries BepInEx keeps for keys no longer bound, so
        /// the next save drops them from the file. Returns the number of entries removed.
        /// </summary>
        internal static int PruneRetiredKeys(ConfigFile config, ConfigFile developerConfig)
        {
            if (config == null) return 0;
            try
            {
                // BepInEx offers no public way to enumerate its orphaned entries.
                Dictionary<ConfigDefinition, string> orphans =
                    typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        ?.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
                if (orphans == null || orphans.Count == 0) return 0;

                var retired = new List<ConfigDefinition>();
                // Matches are collected first and removed in a second loop, because removing from
                // the map while enumerating its keys would throw.
                foreach (ConfigDefinition definition in orphans.Keys)
                {
                    if (definition == null) continue;
                    if (IsRetired(definition.Section, definition.Key)) retired.Add(definition);
                }
                if (retired.Count == 0) return 0;

                string fileName = Path.GetFileName(config.ConfigFilePath);
                int removed = 0, keptHidden = 0;
                foreach (ConfigDefinition definition in retired)
                {
                    orphans.Remove(definition);
                    string detail;
                    // Entries moved to a renamed section are left out of the summary counts below,
                    // but they are still removed and counted in the return value.
                    if (IsMovedToRenamedSection(config, definition))
                    {
                        detail = "its value is in the renamed section";
                    }
                    else if (developerConfig != null && developerConfig.ContainsKey(definition))
                    {
                        keptHidden++;
                        detail = "it is read only from " + DevConfigFileName;
                    }
                    else
                    {
                        removed++;
                        detail = "it no longer does anything";
                    }
                    Plugin.Log?.LogDebug($"{LogPrefix} Removed [{definition.Section}] {definition.Key} from {fileName}; {detail}.");
                }
                // The summary covers only the removed and the developer-only entries.
                if (removed + keptHidden > 0)
                {
                    string removedPart = $"{removed} that Better Armory no longer reads (built-in values apply)";
                    string kept = $"{keptHidden} developer settings, which are read only from {DevConfigFileName}";
                    string parts = removed > 0 && keptHidden > 0 ? $"{removedPart} and {kept}"
                                 : removed > 0 ? removedPart : kept;
                    Plugin.Log?.LogMessage($"{LogPrefix} Removed {removed + keptHidden} settings from {fileName}: " +
                                           $"{parts}.");
                }
                // This includes entries whose value moved to a renamed section, so it can exceed
                // the count in the summary message.
                return retired.Count;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not prune retired settings; the stale lines stay in the file and are otherwise inert: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Whether this retired definition sits in a renamed section whose current name binds the same key.
        /// </summary>
        private static bool IsMovedToRenamedSection(ConfigFile config, ConfigDefinition definition)
        {
            foreach (var renamed in RenamedSections)
            {
                // The old section name must match exactly and case-sensitively, and the new
                // section must bind the same key.
                if (!string.Equals(definition.Section, renamed.OldSection, StringComparison.Ordinal)) continue;
                if (config.ContainsKey(new ConfigDefinition(renamed.Section, definition.Key))) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the bind pass created any key the file did not contain.
        /// </summary>
        internal static bool BindsKeysNotInFile(ConfigFile config)
        {
            if (config == null) return false;
            // No snapshot: every binding is new.
            if (_ownFileBeforeBind == null) return true;
            // Any bound key missing from the snapshot means the file lacks it and needs a save.
            // The lookup ignores case.
            foreach (ConfigDefinition definition in config.Keys)
            {
                if (!_ownFileBeforeBind.ContainsKey(Compose(definition.Section, definition.Key))) return true;
            }
            return false;
        }

        /// <summary>Saves <paramref name="config"/>, returning whether the save succeeded.</summary>
        internal static bool TrySave(ConfigFile config)
        {
            if (config == null) return false;
            try
            {
                config.Save();
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not save {Path.GetFileName(config.ConfigFilePath)}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Whether a setting is retired: its section is in <see cref="RetiredSections"/> (the legacy stamp
        /// section only once its stamps are carried), or it matches <see cref="RetiredKeys"/> by section
        /// prefix and by key, where a key starting with <c>*</c> matches by suffix.
        /// </summary>
        internal static bool IsRetired(string section, string key)
        {
            // A null section or key is never retired.
            if (section == null || key == null) return false;
            foreach (string retiredSection in RetiredSections)
            {
                // [Advanced] counts as retired only once its stamps are in the sidecar. If the
                // sidecar could not be loaded or written, the section stays in the file so a later
                // launch can still carry the stamps.
                if (string.Equals(section, retiredSection, StringComparison.Ordinal)
                    && (_legacyStampsCarried || !string.Equals(retiredSection, LegacyStampSection, StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            foreach (var retired in RetiredKeys)
            {
                // The section matches by ordinal prefix. "Weapon: " covers every per-weapon
                // section, and "Weapons" covers any section starting with that word.
                if (!section.StartsWith(retired.Section, StringComparison.Ordinal)) continue;
                // A key starting with "*" matches by the rest as a suffix, leading space included.
                // "* Visual Pos" matches "Shotgun Visual Pos" but not a bare "Visual Pos". The
                // length check keeps an empty key from being indexed.
                bool matches = retired.Key.Length > 0 && retired.Key[0] == '*'
                                   ? key.EndsWith(retired.Key.Substring(1), StringComparison.Ordinal)
                                   : string.Equals(key, retired.Key, StringComparison.Ordinal);
                if (matches) return true;
            }
            return false;
        }

        /// <summary>Runs every one-time default retune; returns the number of values changed.</summary>
        internal static int RetuneDefaults(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps) =>
            RetuneRocketAmmoDefaults(config, state, dueStamps)
            + RetuneRevolverMagazineDefault(config, state, dueStamps)
            + RetuneFireAxeCadenceDefault(config, state, dueStamps)
            + RetuneChainsawCutIntervalDefault(config, state, dueStamps)
            + RetuneWeaponPriceDefaults(config, state, dueStamps)
            + RetuneReserveCapDefaults(config, state, dueStamps);

        /// <summary>
        /// Writes <paramref name="config"/> only when something changed or the binds added keys the file
        /// lacked, then records <paramref name="dueStamps"/> in the state sidecar. A failed save records
        /// nothing, so the updates run again on the next launch.
        /// </summary>
        internal static void SaveThenStamp(ConfigFile config, ArmoryConfigState state, bool changed, ICollection<string> dueStamps)
        {
            // The file is written only when a value changed or the binds added keys it lacks. When
            // no save is needed, the due stamps are still recorded.
            if (changed || BindsKeysNotInFile(config))
            {
                // A failed save returns before stamping, because the retuned values never reached
                // the file. The updates then run again on the next launch.
                if (!TrySave(config))
                {
                    if (dueStamps != null && dueStamps.Count > 0)
                    {
                        Plugin.Log?.LogWarning($"{LogPrefix} The one-time setting updates are not recorded, so they run again on the next launch.");
                    }
                    return;
                }
            }

            // Without a state or any due stamp, the save above is all there is to do.
            if (state == null || dueStamps == null || dueStamps.Count == 0) return;
            var contributions = new List<KeyValuePair<string, int>>(dueStamps.Count);
            // Every stamp is recorded as version 1, the threshold each retune checks with ">= 1".
            foreach (string key in dueStamps) contributions.Add(new KeyValuePair<string, int>(key, 1));
            if (!state.SetAll(contributions))
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not write the one-time update records to {ArmoryConfigState.StateFileName}; " +
                                       "those updates may run again on a later launch, and find nothing left to change.");
            }
        }

        /// <summary>
        /// One-time: the rocket ammo pack still on both old defaults moves to the current defaults.
        /// </summary>
        internal static int RetuneRocketAmmoDefaults(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps)
        {
            // With an unreadable sidecar the earlier stamps are unknown, so no retune runs.
            // Running one could overwrite a value the user set after an earlier retune.
            if (config == null || state == null || state.LoadFailed || dueStamps == null) return 0;
            int changed = 0;
            try
            {
                ConfigEntryBase rounds = null, price = null;
                foreach (var pair in config)
                {
                    if (pair.Key.Section != RocketAmmoSection || pair.Value.SettingType != typeof(int)) continue;
                    if (pair.Key.Key == "Rounds Per Box") rounds = pair.Value;
                    else if (pair.Key.Key == "Shop Price") price = pair.Value;
                }
                // Both entries must be bound and the stamp not yet recorded. A missing entry
                // returns without adding the stamp, so the check runs again on a later launch.
                if (rounds == null || price == null || state.Get(RocketAmmoStampKey) >= 1) return 0;

                // Only the exact old pair moves. A file with 2 rockets at 80 credits gets both
                // defaults, while 3 at 80 or 2 at 90 is left alone as a custom choice.
                if (Equals(rounds.BoxedValue, OldRocketRoundsPerBox) && Equals(price.BoxedValue, OldRocketShopPrice))
                {
                    if (!Equals(rounds.BoxedValue, rounds.DefaultValue)) { rounds.BoxedValue = rounds.DefaultValue; changed++; }
                    if (!Equals(price.BoxedValue, price.DefaultValue)) { price.BoxedValue = price.DefaultValue; changed++; }
                }
                // The stamp is due whether or not anything changed, so a value later set back to
                // the old pair is kept. It is only written by SaveThenStamp, after the file is
                // saved.
                dueStamps.Add(RocketAmmoStampKey);
                if (changed > 0)
                    Plugin.Log?.LogMessage($"{LogPrefix} Updated [{RocketAmmoSection}] from {OldRocketRoundsPerBox} rockets at " +
                                           $"{OldRocketShopPrice} credits to {rounds.BoxedValue} at {price.BoxedValue} (#531); custom values preserved.");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"{LogPrefix} Rocket ammo default migration failed: {ex.Message}"); }
            return changed;
        }

        /// <summary>
        /// One-time: a recorded <c>5</c> whose default has since moved lands on the current default; a
        /// custom value is never touched.
        /// </summary>
        internal static int RetuneRevolverMagazineDefault(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps)
        {
            if (config == null || state == null || state.LoadFailed || dueStamps == null) return 0;
            int changed = 0;
            try
            {
                ConfigEntryBase magazine = null;
                foreach (var pair in config)
                {
                    if (pair.Key.Section != RevolverSection || pair.Value.SettingType != typeof(int)) continue;
                    if (pair.Key.Key == "Magazine Size") magazine = pair.Value;
                }
                if (magazine == null || state.Get(RevolverMagazineStampKey) >= 1) return 0;

                // A recorded 5 moves only when the current default differs. The stamp is still due
                // when the default is still 5.
                if (Equals(magazine.BoxedValue, OldRevolverMagazineSize) && !Equals(magazine.DefaultValue, OldRevolverMagazineSize))
                {
                    magazine.BoxedValue = magazine.DefaultValue;
                    changed++;
                }
                dueStamps.Add(RevolverMagazineStampKey);
                if (changed > 0)
                    Plugin.Log?.LogMessage($"{LogPrefix} Updated [{RevolverSection}] Magazine Size from {OldRevolverMagazineSize} " +
                                           $"to {magazine.BoxedValue} (#660); custom values preserved.");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"{LogPrefix} Revolver magazine default migration failed: {ex.Message}"); }
            return changed;
        }

        /// <summary>
        /// One-time weapon shop price retune: each weapon whose price is still the old default lands on
        /// the current default.
        /// </summary>
        internal static int RetuneWeaponPriceDefaults(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps) =>
            RetuneIntDefaults(config, state, dueStamps, WeaponPriceStampKey, "Shop Price", OldWeaponShopPrices);

        /// <summary>
        /// One-time reserve-cap move: each reserve family still on the uncapped 0 lands on its current
        /// default. The stamp is written even when nothing changed.
        /// </summary>
        internal static int RetuneReserveCapDefaults(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps) =>
            RetuneIntDefaults(config, state, dueStamps, ReserveCapStampKey, "Max Reserve Per Player", UncappedReserveFamilies);

        /// <summary>
        /// Moves each listed section's <paramref name="key"/> from its old default to the current one,
        /// once all listed entries are bound and the stamp is not yet recorded.
        /// </summary>
        private static int RetuneIntDefaults(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps,
                                             string stampKey, string key, (string Section, int Old)[] olds)
        {
            if (config == null || state == null || state.LoadFailed || dueStamps == null) return 0;
            int changed = 0;
            try
            {
                // Slots follow olds by index; a slot left null means that section's entry is not
                // bound.
                var entries = new ConfigEntryBase[olds.Length];
                foreach (var pair in config)
                {
                    if (pair.Key.Key != key || pair.Value.SettingType != typeof(int)) continue;
                    for (int i = 0; i < olds.Length; i++)
                    {
                        if (pair.Key.Section == olds[i].Section) entries[i] = pair.Value;
                    }
                }
                // Every listed section must have its entry bound. Otherwise the method returns
                // without the stamp, and the retune waits for a launch where all of them are
                // bound.
                if (System.Array.IndexOf(entries, null) >= 0 || state.Get(stampKey) >= 1) return 0;

                var parts = new System.Collections.Generic.List<string>();
                for (int i = 0; i < olds.Length; i++)
                {
                    ConfigEntryBase entry = entries[i];
                    // A value still on the old default moves only when the current default
                    // differs. A custom value, or a section whose default is still the old one, is
                    // untouched. A pistol at 95 moves to its current default; one at 100 stays.
                    if (Equals(entry.BoxedValue, olds[i].Old) && !Equals(entry.DefaultValue, olds[i].Old))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                        parts.Add($"[{olds[i].Section}] from {olds[i].Old} to {entry.BoxedValue}");
                        changed++;
                    }
                }
                // Due even if no entry changed, so each listed section is checked only once.
                dueStamps.Add(stampKey);
                if (changed > 0)
                    Plugin.Log?.LogMessage($"[ZENRIRIXArmoryConfig] Updated {key}: " + string.Join("; ", parts) +
                                           "; custom values preserved.");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[ZENRIRIXArmoryConfig] {key} default migration failed: {ex.Message}"); }
            return changed;
        }

        /// <summary>
        /// One-time: a fire axe swing cadence still on the old 1.1 s default moves to the current default;
        /// custom values are preserved.
        /// </summary>
        internal static int RetuneFireAxeCadenceDefault(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps)
        {
            if (config == null || state == null || state.LoadFailed || dueStamps == null) return 0;
            int changed = 0;
            try
            {
                ConfigEntryBase cadence = null;
                foreach (var pair in config)
                {
                    if (pair.Key.Section != FireAxeSection || pair.Key.Key != "Swing Cadence Seconds" || pair.Value.SettingType != typeof(float)) continue;
                    // Only the first matching entry is used.
                    cadence = pair.Value; break;
                }
                if (cadence == null || state.Get(FireAxeCadenceStampKey) >= 1) return 0;

                // The lookup accepted only float entries, so the unboxing cast matches the setting
                // type.
                float value = (float)cadence.BoxedValue;
                // Within 0.0001 of 1.1 counts as the old default, so stored text from 1.0999 to
                // 1.1001 still matches. A value already equal to the default counts as no change.
                if (Math.Abs(value - OldFireAxeCadenceSeconds) <= FireAxeCadenceRetuneTolerance && !Equals(cadence.BoxedValue, cadence.DefaultValue))
                {
                    cadence.BoxedValue = cadence.DefaultValue;
                    changed++;
                }
                dueStamps.Add(FireAxeCadenceStampKey);
                if (changed > 0)
                    Plugin.Log?.LogMessage(FormattableString.Invariant(
                        $"{LogPrefix} Updated [{FireAxeSection}] Swing Cadence Seconds from {value} to {cadence.BoxedValue} (#675); custom values preserved."));
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"{LogPrefix} Fire axe cadence default migration failed: {ex.Message}"); }
            return changed;
        }

        /// <summary>
        /// One-time: a chainsaw cut interval still on the old 0.25 s default moves to the current default;
        /// custom values are preserved.
        /// </summary>
        internal static int RetuneChainsawCutIntervalDefault(ConfigFile config, ArmoryConfigState state, ICollection<string> dueStamps)
        {
            if (config == null || state == null || state.LoadFailed || dueStamps == null) return 0;
            int changed = 0;
            try
            {
                ConfigEntryBase interval = null;
                foreach (var pair in config)
                {
                    if (pair.Key.Section != ChainsawSection || pair.Key.Key != "Cut Interval Seconds" || pair.Value.SettingType != typeof(float)) continue;
                    interval = pair.Value; break;
                }
                if (interval == null || state.Get(ChainsawCutIntervalStampKey) >= 1) return 0;

                float value = (float)interval.BoxedValue;
                // Same window as the fire axe, around 0.25: stored values from 0.2499 to 0.2501
                // count as the old default.
                if (Math.Abs(value - OldChainsawCutIntervalSeconds) <= ChainsawCutIntervalRetuneTolerance
                    && !Equals(interval.BoxedValue, interval.DefaultValue))
                {
                    interval.BoxedValue = interval.DefaultValue;
                    changed++;
                }
                dueStamps.Add(ChainsawCutIntervalStampKey);
                if (changed > 0)
                    Plugin.Log?.LogMessage(FormattableString.Invariant(
                        $"{LogPrefix} Updated [{ChainsawSection}] Cut Interval Seconds from {value} to {interval.BoxedValue} (#675); custom values preserved."));
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"{LogPrefix} Chainsaw cut interval default migration failed: {ex.Message}"); }
            return changed;
        }

        /// <summary>
        /// Joins with "::", the form ReadCfg keys by: "Ammo" and "Pickup Mode" give "Ammo::Pickup
        /// Mode".
        /// </summary>
        private static string Compose(string section, string key) => section + "::" + key;

        /// <summary>
        /// Reads a BepInEx config file as <c>section::key</c> to raw value; a missing or unreadable file
        /// yields an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadCfg(string path)
        {
            // Case-insensitive, so every lookup against a read file ignores the case of section
            // and key.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path)) return values;
            try
            {
                if (!File.Exists(path)) return values;
                string section = string.Empty;
                foreach (string line in File.ReadAllLines(path))
                {
                    string trimmed = line.Trim();
                    // Blank and comment lines carry no value and are skipped.
                    if (trimmed.Length == 0 || trimmed[0] == '#') continue;
                    if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                    {
                        // A header like "[ Ammo ]" gives "Ammo". Keys before any header fall under
                        // the empty section.
                        section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }
                    int equals = trimmed.IndexOf('=');
                    // A line with no '=' or with '=' first is skipped.
                    if (equals <= 0) continue;
                    string key = trimmed.Substring(0, equals).Trim();
                    // Only the first '=' splits, so a value containing '=' is kept whole.
                    string value = trimmed.Substring(equals + 1).Trim();
                    // A repeated key keeps its last value.
                    if (key.Length != 0) values[Compose(section, key)] = value;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"{LogPrefix} Could not read '{path}' for migration: {ex.Message}");
            }
            return values;
        }

        // ================================================================
        // Rename table, retired settings, old defaults
        // ================================================================

        /// <summary>
        /// Current section and key, and the old flat-layout section and key its value was read from.
        /// </summary>
        internal static readonly (string Section, string Key, string OldSection, string OldKey)[] RenamedKeys =
        {
            ("Ammo: Shotgun Shells", "Rounds Per Box", "Ammo", "Rounds Per Shotgun Shells Box"),
            ("Ammo: Small Caliber Rounds", "Rounds Per Box", "Ammo", "Rounds Per .357 Box"),
            ("Ammo: Rifle Rounds", "Rounds Per Box", "Ammo", "Rounds Per Heavy Caliber Box"),
            ("Ammo: Fuel", "Rounds Per Box", "Ammo", "Rounds Per Fuel Tank"),
            ("Ammo: Shotgun Shells", "Interior Spawn Rarity", "Ammo", "Scrap Pool Rarity Shotgun Shells"),
            ("Ammo: Small Caliber Rounds", "Interior Spawn Rarity", "Ammo", "Scrap Pool Rarity .357 Rounds"),
            ("Ammo: Rifle Rounds", "Interior Spawn Rarity", "Ammo", "Scrap Pool Rarity Heavy Caliber Rounds"),
            ("Ammo: Fuel", "Interior Spawn Rarity", "Ammo", "Scrap Pool Rarity Fuel Tank"),
            ("Ammo: Grenades", "Interior Spawn Rarity", "Ammo", "Scrap Pool Rarity Grenade"),
        };

        /// <summary>
        /// Current section and the old section name whose keys carry across unchanged.
        /// </summary>
        internal static readonly (string Section, string OldSection)[] RenamedSections =
        {
            ("Weapon: Flamethrower", "Weapon: Flame Thrower"),
            ("Ammo: Rifle Rounds", "Ammo: Heavy Caliber Rounds"),
        };

        /// <summary>
        /// Retired settings: the section matches by prefix; a key starting with <c>*</c> matches by suffix.
        /// </summary>
        internal static readonly (string Section, string Key)[] RetiredKeys =
        {
            ("Weapon: ", "Damage Near"),
            ("Weapon: ", "Damage Far"),
            ("Weapon: ", "Enemy Damage Per Tick"),
            ("Weapon: ", "Damage Tick Interval Seconds"),
            ("Weapons", "Disable Conflicting Weapon Items"),
            ("Flamethrower Stream", "Attack Seconds"),
            ("Flamethrower Stream", "Release Seconds"),
            ("Flamethrower Stream", "Light Lumens"),
            ("Flamethrower Stream", "Flame Brightness"),
            ("Flamethrower Stream", "Light Enabled"),
            ("Scorch Marks", "Dwell Seconds"),
            ("Scorch Marks", "Minimum Spacing"),
            ("Scorch Marks", "Pool Size"),
            ("Scorch Marks", "Force Surface Decal Reception"),
            ("Ground Fire", "Dwell Seconds"),
            ("Ground Fire", "Patch Radius"),
            ("Ground Fire", "Burn Seconds"),
            ("Ground Fire", "Max Patches"),
            ("Weapons", "Muzzle Flash Scale"),
            ("Weapons", "Vanilla Muzzle Flare"),
            ("Weapons", "Vanilla Flare Scale"),
            ("Weapons", "Vanilla Flare Light"),
            ("Weapons", "Impact Burst Scale"),
            ("Weapons", "Bullet Hole Decal Scale"),
            ("Weapons", "Bullet Hole Decal Lifetime"),
            ("Weapons", "Bullet Hole Decal Fade Seconds"),
            ("Weapons", "Bullet Hole Decal Max Live"),
            ("Weapons", "Authored Audio Gain"),
            ("Weapons", "Third Person Rest Delay Seconds"),
            ("Weapons", "Impact Audio Enabled"),
            ("Weapons", "Impact Audio Volume"),
            ("Weapons", "Creature Blood Burst Scale"),
            ("Weapons", "Flesh Blood Tint"),
            ("Weapons", "Insect Blood Tint"),
            ("Weapon: ", "Recoil Multiplier"),
            ("Weapon: ", "Two Handed Animation"),
            ("Weapon: ", "Chainsaw Contact Kick"),
            ("Weapon: ", "Chainsaw Contact Shake"),
            ("Weapon: ", "Chainsaw Grind Volume"),
            ("Weapon: ", "Cone Reach Metres"),
            ("Weapon: ", "Cone Radius Metres"),
            ("Weapon: ", "Hit Audio Volume"),
            ("Weapon: ", "Reach Metres"),
            ("Weapon: ", "Sweep Radius Metres"),
            ("Weapon: ", "Spray Density"),
            ("Weapon: ", "Spray Follows Nozzle"),
            ("Weapon: ", "Rocket Speed"),
            ("Weapon: ", "Rocket Gravity"),
            ("Weapon: ", "Rocket Max Flight Time"),
            ("Weapon: ", "Rocket Visual Scale"),
            ("Weapon: ", "Explosion Effect Scale"),
            ("Weapon: ", "Explosion Sound Range"),
            ("Ammo", "Pickup Mode"),
            ("Ammo", "Dev Spawn Key Enabled"),
            ("Weapons", "Dev Spawn Enabled"),
            ("Weapons", "Dev Auto Spawn"),
            ("Weapons", "Dev Spawn Key"),
            ("Weapons", "Dev Grant Shells When Empty"),
            ("Weapons", "Camera Residue Janitor"),
            ("Weapons", "Heavy Shotgun FP Animation"),
            ("Weapons", "FP Left Hand Gun Anchor"),
            ("Weapons", "FP Prop Pos Delta"),
            ("Weapons", "FP Prop Rot Delta"),
            ("Weapons", "FP Prop Scale Mult"),
            ("Weapons", "VFX Diagnostics"),
            ("Weapons", "Finger Curl Diagnostics"),
            ("Weapons", "Switch Debug Logging"),
            ("Weapons", "Native Suppress Vanilla Body Triggers"),
            ("Weapons", "Aim Probe Zero Spread"),
            ("Weapons", "Legacy Enemy Spherecast"),
            ("Weapons", "VFX Isolation Test Key"),
            ("Weapons", "* Visual Pos"),
            ("Weapons", "* Visual Rot"),
            ("Weapons", "* Visual Scale"),
            ("Weapon: Portal Gun", "Portal View Resolution"),
            ("Weapon: Portal Gun", "Portal View"),
            ("Weapon: Portal Gun", "Portal View Render Interval"),
            ("Weapon: Portal Gun", "Portal View Reduced Passes"),
        };

        /// <summary>Sections retired whole.</summary>
        internal static readonly string[] RetiredSections =
        {
            "Advanced", "Flamethrower Stream", "Weapon Debug", "Weapon: Flame Thrower", "Ammo: Heavy Caliber Rounds",
        };

        /// <summary>Every stamp key the migration records.</summary>
        internal static readonly string[] StampKeys =
        {
            "Rocket Ammo Defaults Version", "Revolver Magazine Defaults Version",
            "Fire Axe Cadence Defaults Version", "Chainsaw Cut Interval Defaults Version",
            "Weapon Price Defaults Version", "Reserve Cap Defaults Version",
        };

        /// <summary>
        /// The stamp keys seeded for files written by 1.1.2 or later.
        /// </summary>
        private static readonly string[] StampKeysOf112 =
        {
            "Rocket Ammo Defaults Version", "Revolver Magazine Defaults Version",
            "Fire Axe Cadence Defaults Version", "Chainsaw Cut Interval Defaults Version",
        };

        /// <summary>
        /// Section names here are compared ordinally and case-sensitively against the bound
        /// definitions.
        /// </summary>
        private const string RocketAmmoSection = "Ammo: Rockets";

        /// <summary>Rockets per pack at the old default.</summary>
        private const int OldRocketRoundsPerBox = 2;
        /// <summary>Credits per rocket ammo pack at the old default.</summary>
        private const int OldRocketShopPrice = 80;

        private const string RevolverSection = "Weapon: Revolver";
        /// <summary>The old revolver magazine size default.</summary>
        private const int OldRevolverMagazineSize = 5;

        private const string ChainsawSection = "Weapon: Chainsaw";
        private const string FireAxeSection = "Weapon: Fire Axe";

        /// <summary>The old fire axe swing cadence default, in seconds.</summary>
        private const float OldFireAxeCadenceSeconds = 1.1f;
        /// <summary>Tolerance against stored round-trips of the old float default.</summary>
        private const float FireAxeCadenceRetuneTolerance = 0.0001f;
        /// <summary>The old chainsaw cut interval default, in seconds.</summary>
        private const float OldChainsawCutIntervalSeconds = 0.25f;
        private const float ChainsawCutIntervalRetuneTolerance = 0.0001f;

        /// <summary>Old weapon shop price defaults, per section.</summary>
        private static readonly (string Section, int Old)[] OldWeaponShopPrices =
        {
            ("Weapon: Pistol", 95),
            ("Weapon: Chainsaw", 400),
            ("Weapon: Heavy Shotgun", 110),
            ("Weapon: Assault Rifle", 140),
            ("Weapon: Crowbar", 60),
        };

        /// <summary>Reserve families whose old default was 0 (uncapped).</summary>
        private static readonly (string Section, int Old)[] UncappedReserveFamilies =
        {
            ("Ammo: Shotgun Shells", 0),
            ("Ammo: Small Caliber Rounds", 0),
            ("Ammo: Rifle Rounds", 0),
            ("Ammo: Fuel", 0),
        };
    }
}
