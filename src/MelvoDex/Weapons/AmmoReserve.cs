using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using BetterArmory;

namespace MelvoDex.Weapons
{
    // Persisted per save file. JsonUtility fills only the keys it finds, so older files
    // load with the missing fields at zero. pistolRounds and bolts are kept only so that
    // older files can be migrated (AmmoReserve.MigrateRetiredFamilies).
    [Serializable]
    internal class AmmoReserveData
    {
        /// <summary>
        /// Retired family: Get and Set never touch this field, so only MigrateRetiredFamilies reads
        /// or clears it.
        /// </summary>
        public int shotgunShells;
        public int pistolRounds;
        public int bolts;
        public int fuel;
        public int grenades;
        // Set the first time the reserve is loaded for the save, so the starting
        // reserve is granted only once.
        public bool grantedStartingReserve;
        // The revolver shares the small-caliber family, and the crossbow is gone,
        // so pistolRounds and bolts carry no family of their own any more.
        public int smallCaliberRounds;
        public int heavyRounds;
        public int rockets;
        public int activeThrowable;
        public int molotovs;

        /// <summary>
        /// Families without a field here read as 0, so callers can treat them as always empty.
        /// </summary>
        public int Get(WeaponAmmoType t)
        {
            switch (t)
            {
                case WeaponAmmoType.ShotgunShells: return shotgunShells;
                case WeaponAmmoType.Fuel: return fuel;
                case WeaponAmmoType.Grenades: return grenades;
                case WeaponAmmoType.SmallCaliberRounds: return smallCaliberRounds;
                case WeaponAmmoType.HeavyCaliberRounds: return heavyRounds;
                case WeaponAmmoType.Rockets: return rockets;
                case WeaponAmmoType.Molotovs: return molotovs;
                default: return 0;
            }
        }

        public void Set(WeaponAmmoType t, int v)
        {
            // Counts never go negative: Set(t, -3) stores 0. A family without a field is silently
            // ignored.
            v = Mathf.Max(0, v);
            switch (t)
            {
                case WeaponAmmoType.ShotgunShells: shotgunShells = v; break;
                case WeaponAmmoType.Fuel: fuel = v; break;
                case WeaponAmmoType.Grenades: grenades = v; break;
                case WeaponAmmoType.SmallCaliberRounds: smallCaliberRounds = v; break;
                case WeaponAmmoType.HeavyCaliberRounds: heavyRounds = v; break;
                case WeaponAmmoType.Rockets: rockets = v; break;
                case WeaponAmmoType.Molotovs: molotovs = v; break;
            }
        }
    }

    // Per-save ammo reserve, keyed by the resolved save file path. Persisted to
    // BepInEx/config/ZENRIRIXAmmoReserve/<savefile>.json.
    internal static class AmmoReserve
    {
        internal const int MaxGrenades = 2;

        private static AmmoReserveData _data;
        private static string _key;
        /// <summary>
        /// True once Save ran while no save was known, meaning the unkeyed reserve holds ammo that
        /// Load must fold into the next resolved save.
        /// </summary>
        private static bool _bufferTouched;
        /// <summary>
        /// Set only when the player picked a throwable while unkeyed, so folding overwrites the
        /// save's choice only when there was a real pick.
        /// </summary>
        private static bool _bufferThrowableSet;

        private const float ReadRetrySeconds = 5f;
        private const string TemporarySuffix = ".tmp";
        private const string UnreadableSuffix = ".unreadable";

        // Save name whose reserve file could not be read, and when the read is tried again.
        private static string _readBlockedKey;
        /// <summary>
        /// Uses Time.unscaledTime, so a paused or slowed game does not hold back the retry.
        /// </summary>
        private static float _readRetryAt;
        /// <summary>
        /// Logged once per process; ResetSession does not clear it.
        /// </summary>
        private static bool _replaceFallbackLogged;

        // Raised whenever the reserve's counts change.
        internal static event Action Changed;

        private static string SaveDir =>
            Path.Combine(Paths.ConfigPath, "ZENRIRIXAmmoReserve");

        internal static AmmoReserveData Local => Load();

        // The active reserve without the create-if-missing allocation.
        // Null while Local has not loaded one yet.
        internal static AmmoReserveData Resolved => _data;

        /// <summary>
        /// Every query goes through Load, so even a read may resolve the save, read or move files,
        /// and write the reserve.
        /// </summary>
        internal static int Get(WeaponAmmoType t) => Load().Get(t);

        // Per-family ceiling. ArmoryContentConfig answers int.MaxValue when the
        // family has no ceiling.
        internal static int MaximumFor(WeaponAmmoType t) =>
            ArmoryContentConfig.MaxReserve(t);

        internal static void Add(WeaponAmmoType t, int amount) => TryAdd(t, amount, out _);

        internal static bool TryAdd(WeaponAmmoType t, int amount, out int added)
        {
            added = 0;
            if (amount <= 0)
                return false;

            var d = Load();
            int cur = d.Get(t);
            int max = MaximumFor(t);
            // Example: cap 30, held 25, amount 10 gives added 5. With a cap lowered below the held
            // count, added is 0 and nothing is taken away.
            added = max == int.MaxValue
                ? amount
                : Mathf.Min(amount, Mathf.Max(0, max - cur));
            if (added <= 0)
                return false;

            d.Set(t, cur + added);
            // Save swallows write failures, so Changed fires even when the file was not written.
            Save();
            Changed?.Invoke();
            return true;
        }

        // Rounds the family would accept right now, for policies that split one
        // haul across several families without skipping any of it.
        internal static int RoomFor(WeaponAmmoType t)
        {
            int max = MaximumFor(t);
            // Example: cap 30, held 25 gives 5; held 40 under a lowered cap gives 0, never a
            // negative.
            return max == int.MaxValue ? int.MaxValue : Mathf.Max(0, max - Get(t));
        }

        internal static bool TryConsume(WeaponAmmoType t, int amount)
        {
            // A zero or negative request succeeds without touching the reserve or firing Changed.
            if (amount <= 0)
                return true;

            var d = Load();
            // All or nothing: a request larger than the stock takes no rounds at all.
            if (d.Get(t) < amount)
                return false;

            d.Set(t, d.Get(t) - amount);
            Save();
            Changed?.Invoke();
            return true;
        }

        // Returns rounds that were booked but not fired, clamped to int.MaxValue.
        internal static void ReturnUnspent(WeaponAmmoType t, int amount)
        {
            if (amount <= 0)
                return;

            var d = Load();
            // Widened to long so the sum cannot wrap. The family ceiling is not applied here, so
            // returned rounds can sit above MaximumFor.
            long next = (long)d.Get(t) + amount;
            d.Set(t, next > int.MaxValue ? int.MaxValue : (int)next);
            Save();
            Changed?.Invoke();
        }

        // Persists the selected throwable so the cycle sticks across reloads.
        internal static void SetActiveThrowable(ThrowableKind kind)
        {
            var d = Load();
            int idx = ThrowableSelectorModel.Encode(kind);
            // An unchanged selection writes nothing.
            if (d.activeThrowable == idx)
                return;
            d.activeThrowable = idx;
            if (_key == null)
                _bufferThrowableSet = true;
            Save();
        }

        internal static void Repoint()
        {
            // A keyed reserve, or a buffer nothing was added to, is dropped. A touched buffer
            // survives together with _readBlockedKey, so Load can still tell which save it belongs
            // to.
            if (_key != null || !_bufferTouched)
            {
                _data = null;
                _key = null;
                _bufferTouched = false;
                _bufferThrowableSet = false;
                _readBlockedKey = null;
            }
            // Otherwise the unkeyed buffer is kept for the next resolved save.
            _readRetryAt = 0f;
            _devGranted.Clear();
        }

        // Session boundary: a later resolved save runs its own one-shot starting-reserve
        // policy instead of inheriting this session's state.
        internal static void ResetSession()
        {
            // Unlike Repoint, this drops even a touched buffer and clears the warn-once sets, so
            // the next session logs again.
            _data = null;
            _key = null;
            _bufferTouched = false;
            _bufferThrowableSet = false;
            _readBlockedKey = null;
            _readWarnedKeys.Clear();
            _saveWarnedKeys.Clear();
            _devGranted.Clear();
        }

        // A one-time top-up per family for this session, only while the family is empty.
        internal static bool TryDevGrantOnce(WeaponAmmoType t, int amount)
        {
            // At most one grant per family per session.
            if (amount <= 0 || _devGranted.Contains(t))
                return false;
            if (Get(t) > 0)
                return false;
            // Recorded before TryAdd, so a grant that adds nothing (cap 0) still uses up the
            // family's turn.
            _devGranted.Add(t);
            return TryAdd(t, amount, out _);
        }

        // Deletes the reserve file for the given save so its next load grants the starting reserve again.
        internal static bool DeleteForKey(string key)
        {
            bool removed = false;
            string path = null;
            // GetPath throws on a null key, since Sanitize calls ToCharArray, which leaves path
            // null and skips the temporary cleanup.
            try { path = GetPath(key); if (File.Exists(path)) { File.Delete(path); removed = true; } }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[CyviMexs] ammo reserve reset failed: {ex.Message}"); }

            // Don't leave a partial file that would be picked up on the next load.
            if (path != null)
                TryDeleteFile(path + TemporarySuffix);

            // Dropping the active reserve makes the next Load find no file and build a fresh
            // reserve with the starting grant.
            if (string.Equals(_key, key, StringComparison.OrdinalIgnoreCase))
                Repoint();
            else if (_key == null && string.Equals(_readBlockedKey, key, StringComparison.OrdinalIgnoreCase))
            {
                // Ammo buffered while that file could not be read belongs to a save whose reserve
                // is gone now: drop it for a clean restart.
                _bufferTouched = false;
                Repoint();
            }
            // True only when the main file existed and was deleted; removing a temporary does not
            // count.
            return removed;
        }

        private static AmmoReserveData Load()
        {
            // Wait until the host has forwarded this save's settings and the save is known.
            // This runs on every armory call, so the wait is checked each time.
            if (ArmoryContentConfig.WaitingForHostSettings || !BetterArmory.ArmorySaveBridge.TryGetCurrentKey(out string key))
            {
                // Work on an unkeyed reserve until then; Save() marks it as a buffer that is
                // folded into the save's reserve once the save resolves.
                if (_data == null || _key != null)
                {
                    _data = new AmmoReserveData();
                    _key = null;
                    _bufferTouched = false;
                    _bufferThrowableSet = false;
                }
                return _data;
            }
            if (_data != null && _key == key)
                return _data;
            // A save whose reserve file could not be read is tried again only after the retry delay.
            if (_data != null && _key == null && _readBlockedKey == key && Time.unscaledTime < _readRetryAt)
                return _data;

            // An unreadable file was blocking us but a different save has since resolved: discard
            // the buffer, which belongs to the earlier save.
            if (_key == null && _readBlockedKey != null && _readBlockedKey != key)
            {
                if (_bufferTouched)
                    Plugin.Log?.LogInfo($"[CyviMexs] Ammo collected while '{_readBlockedKey}' could not be read was dropped: it belongs to that save, and the reserve now uses '{key}'.");
                _bufferTouched = false;
                // _key is null and the buffer is untouched here, so Repoint clears the buffer and
                // _readBlockedKey.
                Repoint();
            }

            // A file that cannot be read keeps its unread counts: stay on an unkeyed reserve
            // until the read succeeds, without saving over it.
            if (ReadReserveFile(key, GetPath(key), out AmmoReserveData loaded) == ReserveFileRead.Blocked)
            {
                StayUnkeyed(key);
                return _data;
            }

            // Rounds collected before this save was known are folded into its reserve.
            // Detach the buffer first so the saves below are written under the save's key.
            var buffered = _key == null && _bufferTouched ? _data : null;
            bool bufferedThrowable = buffered != null && _bufferThrowableSet;
            _bufferTouched = false;
            _bufferThrowableSet = false;
            // Clearing the blocked key ends the retry cycle for this save.
            _readBlockedKey = null;

            _key = key;
            // No file gives a fresh reserve whose grantedStartingReserve is false, so the starting
            // grant runs below.
            _data = loaded ?? new AmmoReserveData();

            // Migration runs before the grant, and the grant keeps the larger count. Example: 10
            // pistol rounds fold into small-caliber and a 24-round start raises it to 24, not 34.
            bool needsSave = MigrateRetiredFamilies(_data);

            // Starting reserve, once per save, after migration.
            bool granted = GrantStartingReserveOnce(_data);

            // The buffer goes on top of the starting reserve, up to the cap. Example: start 24,
            // cap 30, buffered 10 gives 30 and logs 4 dropped.
            if (buffered != null)
            {
                FoldBuffer(_data, buffered, bufferedThrowable);
                needsSave = true;
            }

            // A single write covers migration, grant and fold; loading an unchanged file writes
            // nothing.
            if (needsSave || granted)
                Save();
            return _data;
        }

        // Outcome of reading the save's reserve file: no reserve yet, the saved counts, or a
        // file that cannot be read right now.
        private enum ReserveFileRead { Missing, Loaded, Blocked }

        // Reads the save's reserve file. Without a file, a leftover temporary from an unfinished
        // save is used when it parses. A file that reads but does not parse is moved aside and the
        // temporary, if any, takes its place; otherwise the save starts a new reserve.
        private static ReserveFileRead ReadReserveFile(string key, string path, out AmmoReserveData data)
        {
            data = null;
            string temporary = path + TemporarySuffix;
            if (!File.Exists(path))
                return ReadTemporary(key, path, temporary, out data);

            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception ex)
            {
                WarnReadBlockedOnce(key, path, ex.Message);
                return ReserveFileRead.Blocked;
            }

            string problem = ParseReserve(text, out data);
            if (problem == null)
            {
                // The main file parsed, so any temporary beside it is stale and is removed.
                RemoveLeftoverTemporary(path, temporary, true);
                return ReserveFileRead.Loaded;
            }

            // Moved aside first so the temporary can be moved onto the now free path.
            string keptAs = SetAsideUnreadable(key, path, problem);
            // If it cannot be moved, the unparsable file stays and the read is retried after the
            // delay.
            if (keptAs == null)
                return ReserveFileRead.Blocked;

            var fromTemporary = ReadTemporary(key, path, temporary, out data);
            string outcome = fromTemporary == ReserveFileRead.Loaded
                ? "; the reserve continues from the last complete save."
                : fromTemporary == ReserveFileRead.Missing
                    ? ", and this save starts a new ammo reserve."
                    : ".";
            Plugin.Log?.LogWarning($"[CyviMexs] The ammo reserve file '{path}' could not be read ({problem}). It was kept as '{keptAs}'{outcome}");
            return fromTemporary;
        }

        // A temporary that parses is the last complete save: it becomes the reserve file.
        private static ReserveFileRead ReadTemporary(string key, string path, string temporary, out AmmoReserveData data)
        {
            data = null;
            if (!File.Exists(temporary))
                return ReserveFileRead.Missing;

            string text;
            try { text = File.ReadAllText(temporary); }
            catch (Exception ex)
            {
                WarnReadBlockedOnce(key, temporary, ex.Message);
                return ReserveFileRead.Blocked;
            }

            // An unparsable temporary is deleted and the save counts as having no reserve.
            if (ParseReserve(text, out data) != null)
            {
                data = null;
                RemoveLeftoverTemporary(path, temporary, false);
                return ReserveFileRead.Missing;
            }

            try
            {
                CommitTemporary(temporary, path);
                Plugin.Log?.LogInfo($"[CyviMexs] '{temporary}' held the last complete ammo reserve save; it is now '{path}'.");
            }
            catch (Exception ex)
            {
                // Still Loaded: the parsed counts are used in memory, and the next Save overwrites
                // the file.
                Plugin.Log?.LogWarning($"[CyviMexs] '{temporary}' held the last complete ammo reserve save but could not be moved to '{path}' ({ex.Message}); it is used as it is, and the next change saves it.");
            }
            return ReserveFileRead.Loaded;
        }

        // Null when the text holds a reserve; otherwise why it does not.
        private static string ParseReserve(string text, out AmmoReserveData data)
        {
            data = null;
            // Blank text is reported as a problem rather than handed to JsonUtility.
            if (string.IsNullOrWhiteSpace(text))
                return "the file is empty";
            try
            {
                data = JsonUtility.FromJson<AmmoReserveData>(text);
                return data == null ? "the file holds no reserve" : null;
            }
            catch (Exception ex)
            {
                data = null;
                return ex.Message;
            }
        }

        // While a file refuses to be read the reserve is temporary and starts empty; nothing is
        // written under that file's name. The read is tried again after a delay, so a transient
        // hold recovers without a restart.
        private static void StayUnkeyed(string key)
        {
            // An existing buffer survives repeated retries; only a keyed reserve is replaced with
            // an empty one.
            if (_key != null || _data == null)
            {
                _data = new AmmoReserveData();
                _key = null;
                _bufferTouched = false;
                _bufferThrowableSet = false;
            }
            _readBlockedKey = key;
            // Each blocked attempt pushes the next try ReadRetrySeconds ahead.
            _readRetryAt = Time.unscaledTime + ReadRetrySeconds;
        }

        // One log line per save name, however many times the retry revisits it.
        private static void WarnReadBlockedOnce(string key, string path, string reason)
        {
            // The set is ordinal and cleared only by ResetSession.
            if (_readWarnedKeys.Add(key))
                Plugin.Log?.LogWarning($"[CyviMexs] The ammo reserve file '{path}' could not be read ({reason}). It is left as it is. Until it can be read this session uses a temporary reserve that starts empty, and ammo collected meanwhile is added to the file once it opens (tried again every {ReadRetrySeconds} s); if the session ends first, the file keeps its previous counts.");
        }

        // A leftover temporary means the last save did not reach the file. When the file itself loads
        // the file wins.
        private static void RemoveLeftoverTemporary(string path, string temporary, bool reserveFileWins)
        {
            if (TryDeleteFile(temporary))
                Plugin.Log?.LogInfo($"[CyviMexs] Removed '{temporary}', left by an ammo reserve save that did not finish" + (reserveFileWins ? $"; '{Path.GetFileName(path)}' stays the reserve." : "; it was incomplete."));
        }

        // Folds ammo collected while the save was still unknown into its reserve, up to the cap.
        private static void FoldBuffer(AmmoReserveData target, AmmoReserveData buffer, bool takeThrowable)
        {
            for (int i = 0; i < _families.Length; i++)
            {
                var fam = _families[i];
                int collected = buffer.Get(fam);
                if (collected <= 0)
                    continue;
                int hadAlready = target.Get(fam);
                int max = MaximumFor(fam);
                // Example: cap 30, had 24, collected 10 gives add 6 and dropped 4. Uncapped
                // families take all of it, and the long sum clamps at int.MaxValue.
                int add = max == int.MaxValue ? collected : Mathf.Min(collected, Mathf.Max(0, max - hadAlready));
                if (add > 0)
                    target.Set(fam, (int)Math.Min(int.MaxValue, (long)hadAlready + add));
                int dropped = collected - add;
                if (dropped > 0)
                    Plugin.Log?.LogInfo($"[CyviMexs] {dropped} {ArmoryContentConfig.FamilyName(fam)} collected before " +
                        "this save was known did not fit under the reserve cap and were dropped.");
            }
            if (takeThrowable)
                target.activeThrowable = buffer.activeThrowable;
            Plugin.Log?.LogInfo($"[CyviMexs] Ammo collected before the save was known was added to reserve '{_key}'.");
        }

        // Re-homes counts of retired families:
        //   pistolRounds — folded into the small-caliber reserve, which the revolver shares.
        //   bolts — the crossbow was removed; they are dropped.
        // Returns whether the reserve needs a save to keep.
        private static bool MigrateRetiredFamilies(AmmoReserveData d)
        {
            bool changed = false;

            if (d.pistolRounds > 0)
            {
                Plugin.Log?.LogInfo($"[CyviMexs] Ammo migration (#148): folding {d.pistolRounds} pistol round(s) " +
                    "into the small-caliber reserve; the revolver now shares that family.");
                // Written straight to the field, bypassing Set and the ceiling, so the folded
                // count may exceed MaximumFor.
                d.smallCaliberRounds += d.pistolRounds;
                changed = true;
            }
            // Also clears negative values, which are dropped without being folded in.
            if (d.pistolRounds != 0)
            {
                d.pistolRounds = 0;
                changed = true;
            }

            if (d.bolts != 0)
            {
                Plugin.Log?.LogInfo($"[CyviMexs] Ammo migration (#150): dropping {d.bolts} crossbow bolt(s); " +
                    "the crossbow was removed and no weapon fires them.");
                d.bolts = 0;
                changed = true;
            }

            return changed;
        }

        private static bool GrantStartingReserveOnce(AmmoReserveData d)
        {
            if (d == null || d.grantedStartingReserve)
                return false;

            // Set before the loop, so the method returns true and the flag is saved even when no
            // family is granted; a later change to the starting settings never reaches this save.
            d.grantedStartingReserve = true;
            var granted = new List<string>();
            foreach (var pickup in AmmoPickupCatalog.All())
            {
                if (pickup == null) continue;
                int want = ArmoryContentConfig.StartingReserve(pickup.AmmoType);
                if (want <= 0) continue;
                // Never lowers a count the save already holds, and stays under the ceiling.
                var type = pickup.AmmoType;
                // Example: want 24, cap 20, held 5 gives 20; held 22 stays 22.
                d.Set(type, Math.Max(d.Get(type), Math.Min(want, MaximumFor(type))));
                granted.Add($"{d.Get(type)} {ArmoryContentConfig.FamilyName(type)}");
            }
            if (granted.Count > 0)
                Plugin.Log?.LogInfo($"[CyviMexs] Starting ammo reserve granted for this save: " +
                    $"{string.Join(", ", granted.ToArray())}.");
            return true;
        }

        // Moves an unreadable reserve file aside under a free name. Null when it could not be moved.
        private static string SetAsideUnreadable(string key, string path, string problem)
        {
            string moveTo = path + UnreadableSuffix;
            try
            {
                int n = 1;
                // Tries name.unreadable, then name.unreadable.1, .2 and so on, skipping names
                // taken by files or directories.
                while (File.Exists(moveTo) || Directory.Exists(moveTo))
                    moveTo = path + ".unreadable." + (n++);
                File.Move(path, moveTo);
            }
            catch (Exception ex)
            {
                WarnReadBlockedOnce(key, path, problem + ", and it could not be set aside: " + ex.Message);
                return null;
            }
            return moveTo;
        }

        private static void Save()
        {
            if (_data == null)
                return;
            if (_key == null)
            {
                // Nothing to key the file by yet, so hold the counts for the next resolved
                // save — FoldBuffer folds them in then.
                _bufferTouched = true;
                return;
            }
            // A blank key never produces a file.
            if (string.IsNullOrWhiteSpace(_key))
                return;
            string path = null;
            string temp = null;
            bool wrote = false;
            try
            {
                path = GetPath(_key);
                // Temporary first, real file last: a failure mid-write keeps the previous file intact.
                temp = path + TemporarySuffix;
                if (!Directory.Exists(SaveDir)) Directory.CreateDirectory(SaveDir);
                File.WriteAllText(temp, JsonUtility.ToJson(_data, true));
                // From here on a failed commit keeps the complete temporary; the next read
                // recovers it as the last complete save.
                wrote = true;
                CommitTemporary(temp, path);
            }
            catch (Exception ex)
            {
                // A temporary that failed before it was fully written is removed.
                if (temp != null && !wrote)
                    TryDeleteFile(temp);
                // Log once per save name rather than on every change.
                if (_saveWarnedKeys.Add(_key))
                    Plugin.Log?.LogWarning($"[CyviMexs] ammo reserve save to '{path}' failed ({ex.Message}). The reserve is kept for this session and written again at its next change.");
            }
        }

        private static void CommitTemporary(string temporary, string path)
        {
            // File.Move fails onto an existing file and File.Replace needs one, hence the two
            // paths.
            if (File.Exists(path))
            {
                ReplaceWithTemporary(temporary, path);
                return;
            }

            File.Move(temporary, path);
        }

        private static void ReplaceWithTemporary(string temporary, string path)
        {
            try
            {
                File.Replace(temporary, path, null, true);
            }
            catch (Exception replaceException)
            {
                // The copy is not an atomic swap. If it throws, the exception reaches the caller
                // and the temporary stays in place.
                File.Copy(temporary, path, true);
                TryDeleteFile(temporary);
                if (!_replaceFallbackLogged)
                {
                    _replaceFallbackLogged = true;
                    Plugin.Log?.LogWarning($"[CyviMexs] Could not swap in the new ammo reserve file ({replaceException.Message}); it was copied over the old one instead.");
                }
            }
        }

        private static bool TryDeleteFile(string path)
        {
            try
            {
                // True only when a file existed and was deleted; every error is swallowed.
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetPath(string key)
        {
            return Path.Combine(SaveDir, Sanitize(key) + ".json");
        }

        private static string Sanitize(string raw)
        {
            // Each invalid file-name character becomes '_', so keys that differ only in such
            // characters share one file.
            var chars = Path.GetInvalidFileNameChars();
            var arr = raw.ToCharArray();
            for (int i = 0; i < arr.Length; i++)
                if (Array.IndexOf(chars, arr[i]) >= 0)
                    arr[i] = '_';
            return new string(arr);
        }

        // Every ammo family, walked when a buffer is folded in.
        private static readonly WeaponAmmoType[] _families =
            (WeaponAmmoType[])Enum.GetValues(typeof(WeaponAmmoType));

        private static readonly HashSet<WeaponAmmoType> _devGranted = new HashSet<WeaponAmmoType>();

        // Save names whose unreadable reserve file has already been warned about.
        private static readonly HashSet<string> _readWarnedKeys = new HashSet<string>(StringComparer.Ordinal);

        // Save names whose save write already logged a warning this session.
        private static readonly HashSet<string> _saveWarnedKeys = new HashSet<string>(StringComparer.Ordinal);
    }

    // Read-only access to the local ammo reserve by family id.
    public static class ArmoryAmmoReserveApi
    {
        /// <summary>
        /// Version of this read-only surface, for callers to check.
        /// </summary>
        public const int ProtocolVersion = 1;

        // Families in the order their ids are reported, with their display labels.
        private static readonly (WeaponAmmoType, string)[] Families =
        {
            (WeaponAmmoType.ShotgunShells, "SHOTGUN SHELLS"),
            (WeaponAmmoType.Fuel, "FUEL"),
            (WeaponAmmoType.Grenades, "GRENADES"),
            (WeaponAmmoType.Molotovs, "MOLOTOVS"),
            (WeaponAmmoType.SmallCaliberRounds, "SMALL CALIBER ROUNDS"),
            (WeaponAmmoType.HeavyCaliberRounds, "RIFLE ROUNDS"),
            (WeaponAmmoType.Rockets, "ROCKETS"),
        };

        private static readonly string[] NoIds = Array.Empty<string>();

        public static string[] GetAmmoFamilyIds()
        {
            try
            {
                var ids = new List<string>(Families.Length);
                for (int i = 0; i < Families.Length; i++)
                    ids.Add(Families[i].Item1.ToString());
                // A new array on every call, so callers cannot change shared state.
                return ids.ToArray();
            }
            catch (Exception ex) { Warn("family enumeration", ex); return NoIds; }
        }

        public static string GetAmmoFamilyLabel(string familyId)
        {
            // Unknown ids come back unchanged so callers can log or skip them
            // without a separate validity check.
            return TryResolve(familyId, out int index) ? Families[index].Item2 : familyId;
        }

        // Local reserve only; 0 for unknown ids.
        public static int GetAmmoFamilyReserve(string familyId)
        {
            if (!TryResolve(familyId, out int index)) return 0;
            try { return AmmoReserve.Get(Families[index].Item1); }
            catch (Exception ex) { Warn("reserve read", ex); return 0; }
        }

        public static int GetAmmoFamilyCapacity(string familyId)
        {
            if (!TryResolve(familyId, out int index)) return 0;
            // int.MaxValue means the family has no ceiling.
            try { return AmmoReserve.MaximumFor(Families[index].Item1); }
            catch (Exception ex) { Warn("capacity read", ex); return 0; }
        }

        private static bool TryResolve(string familyId, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(familyId)) return false;
            for (int i = 0; i < Families.Length; i++)
            {
                // Ordinal and case-sensitive: ids must match exactly.
                if (!string.Equals(Families[i].Item1.ToString(), familyId, StringComparison.Ordinal)) continue;
                index = i;
                return true;
            }
            return false;
        }

        private static void Warn(string what, Exception ex)
        {
            Plugin.Log?.LogWarning($"[ArmoryAmmoReserveApi] {what} failed safely: {ex.Message}");
        }
    }
}
