namespace BetterArmory
{
    /// <summary>
    /// BetterArmory's own per-save identity, used when MelvoDex is absent: each save
    /// slot holds a <c>"LCSaveFile{n}#{guid}"</c> key whose guid is stored in the game's own
    /// ES3 file under the key <c>MelvoDex_SaveIdentity</c>. A fresh save that has no
    /// file yet is keyed under a pending identity, which is persisted once the file exists.
    /// </summary>
    internal static class ArmorySaveIdentity
    {
        /// <summary>
        /// The order is the slot order: saveFileNum 0 maps to "LCSaveFile1" and 2 to "LCSaveFile3".
        /// ReadManagedSlotSnapshots returns one entry per name in this order.
        /// </summary>
        private static readonly string[] ManagedSaveFiles = { "LCSaveFile1", "LCSaveFile2", "LCSaveFile3" };
        private static readonly MelvoDex.PendingSaveIdentityStore PendingIdentities = new MelvoDex.PendingSaveIdentityStore();
        private static System.Type _es3Type;
        private static System.Func<string, bool> _es3FileExists;
        private static System.Reflection.MethodInfo _es3KeyExists;
        private static System.Reflection.MethodInfo _es3LoadWithDefault;
        private static System.Reflection.MethodInfo _es3SaveObject;

        /// <summary>
        /// After a failed read or persist, the slot is skipped for this many seconds of unscaled
        /// time. For example, a failure at 12.0 s is retried from 17.0 s.
        /// </summary>
        internal const float FailedRetrySeconds = 5f;

        internal enum IdentityReadStatus
        {
            Unknown,
            MissingFile,
            PresentWithoutIdentity,
            PresentWithIdentity,
        }

        private sealed class SlotCheck
        {
            /// <summary>
            /// Time.frameCount never reaches int.MinValue, so this value never matches a frame.
            /// </summary>
            internal const int NotMissing = int.MinValue;
            /// <summary>
            /// Zero by default, so a new check imposes no back-off until MarkFailed sets it.
            /// </summary>
            internal float FailedUntil;
            internal int MissingFrame = NotMissing;
            /// <summary>
            /// Holds the built pending key so later calls return the same string. It is rebuilt
            /// from PendingIdentities after SlotChecks is cleared.
            /// </summary>
            internal string PendingKey;
        }

        /// <summary>
        /// Keyed by trimmed save name and compared case-insensitively, so "lcsavefile1" and
        /// "LCSaveFile1" share one entry. Entries leave only through InvalidateCache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> CachedKeys =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private static readonly System.Collections.Generic.Dictionary<string, SlotCheck> SlotChecks =
            new System.Collections.Generic.Dictionary<string, SlotCheck>(System.StringComparer.OrdinalIgnoreCase);

        private static readonly System.Collections.Generic.HashSet<string> WarnedOnce =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Resolves the current managed save key for this session, caching successful lookups.
        /// May reserve a pending identity for the host's fresh save or persist one into a save
        /// file that has none.
        /// </summary>
        internal static bool TryGetCurrent(out string key)
        {
            return TryGetCurrentInternal(out key, false, true);
        }

        /// <summary>
        /// Like TryGetCurrent, but it also falls back to the selected slot when no save file name
        /// is assigned.
        /// </summary>
        internal static bool TryGetCurrentOrSlot(out string key)
        {
            return TryGetCurrentInternal(out key, true, true);
        }

        /// <summary>
        /// A key only for a save that already persisted an identity — never creates one, and
        /// falls back to the selected save slot when no save file name is assigned yet.
        /// </summary>
        internal static bool TryGetCurrentExistingOrSlot(out string key)
        {
            return TryGetCurrentInternal(out key, true, false);
        }

        /// <summary>Forgets the pending fresh-save identities when a new session begins; the
        /// previous session's have no save file to adopt them.</summary>
        internal static void ClearPendingIdentities()
        {
            PendingIdentities.Clear();
            // SlotChecks goes too, since a cached PendingKey would otherwise keep handing out a
            // dropped identity.
            SlotChecks.Clear();
        }

        /// <summary>
        /// Drops every cached resolution, so the next resolution reads the save files again.
        /// </summary>
        internal static void InvalidateCache()
        {
            CachedKeys.Clear();
            SlotChecks.Clear();
            // Warnings are allowed again, so a save that still fails to read is reported once
            // more.
            WarnedOnce.Clear();
        }

        /// <summary>Drops cached slot reads so a save switched in place is probed again.</summary>
        internal static void ForgetSlotChecks()
        {
            SlotChecks.Clear();
        }

        /// <summary>
        /// True when the game's save-file API binds: the standalone identity surface — key
        /// probe through <see cref="TryGetCurrent"/>, save probe through
        /// <see cref="TrySaveFileExists"/>, and whole-slot reads through
        /// <see cref="ReadManagedSlotSnapshots"/> — is usable this session.
        /// </summary>
        internal static bool IsEs3Available()
        {
            return ResolveEs3();
        }

        /// <summary>
        /// True when the named save carries a well-formed identity, without ever minting one.
        /// </summary>
        internal static bool TryGetExistingForSaveFile(string saveFileName, out string key)
        {
            key = null;
            // Unknown, a missing file and a file without an identity all give false; nothing is
            // written.
            if (ReadSaveIdentity(saveFileName, out var identity) != IdentityReadStatus.PresentWithIdentity)
            {
                return false;
            }
            key = BuildKey(saveFileName, identity);
            return true;
        }

        /// <summary>
        /// Reports whether the named managed save file exists. Returns false (with
        /// <paramref name="exists"/> false) when the save-file API did not bind; callers
        /// must then defer rather than treat the absence of proof as a missing file.
        /// </summary>
        internal static bool TrySaveFileExists(string saveFileName, out bool exists)
        {
            exists = false;
            if (string.IsNullOrWhiteSpace(saveFileName) || !ResolveEs3())
            {
                return false;
            }
            try
            {
                // Trimmed, so padded names probe the same file as ReadSaveIdentity does.
                exists = _es3FileExists.Invoke(saveFileName.Trim());
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Could not test save file '{saveFileName}': {UnwrapMessage(ex)}");
                return false;
            }
        }

        /// <summary>
        /// Classifies every managed save slot in one call: missing, present without an
        /// identity, present with its identity key, or unreadable.
        /// </summary>
        internal static MelvoDex.SaveSlotSnapshot[] ReadManagedSlotSnapshots()
        {
            var snapshots = new MelvoDex.SaveSlotSnapshot[ManagedSaveFiles.Length];
            for (var index = 0; index < ManagedSaveFiles.Length; index++)
            {
                var fileName = ManagedSaveFiles[index];
                // Only PresentWithIdentity carries a key; Unknown gives the all-false snapshot.
                switch (ReadSaveIdentity(fileName, out var identity))
                {
                    case IdentityReadStatus.MissingFile:
                        snapshots[index] = new MelvoDex.SaveSlotSnapshot(fileName, true, false, null);
                        break;
                    case IdentityReadStatus.PresentWithoutIdentity:
                        snapshots[index] = new MelvoDex.SaveSlotSnapshot(fileName, true, true, null);
                        break;
                    case IdentityReadStatus.PresentWithIdentity:
                        snapshots[index] = new MelvoDex.SaveSlotSnapshot(
                            fileName, true, true, BuildKey(fileName, identity));
                        break;
                    default:
                        snapshots[index] = new MelvoDex.SaveSlotSnapshot(fileName, false, false, null);
                        break;
                }
            }
            return snapshots;
        }

        private static bool TryGetCurrentInternal(out string key, bool allowSlotFallback, bool createIdentity)
        {
            key = null;
            // When the host's key is in use, it replaces every per-save lookup, cache and back-off
            // below.
            switch (ArmoryHostSaveIdentity.Resolve(out var hostKey))
            {
                case ArmoryHostSaveScope.UseHostKey:
                    key = hostKey;
                    return true;
                case ArmoryHostSaveScope.Pending:
                    // The host's identity has not arrived yet — never fall through to per-save
                    // identity work.
                    return false;
            }

            if (!TryGetBaseSaveFileName(out var saveName, allowSlotFallback))
            {
                return false;
            }

            // A cache hit skips the back-off and ES3 entirely.
            if (CachedKeys.TryGetValue(saveName, out var cached))
            {
                key = cached;
                return true;
            }

            SlotChecks.TryGetValue(saveName, out var slotCheck);
            // During back-off no key is given, not even a pending one.
            if (slotCheck != null && UnityEngine.Time.unscaledTime < slotCheck.FailedUntil)
            {
                return false;
            }

            // A save file found missing is probed at most once per frame.
            string identity = null;
            IdentityReadStatus status;
            var frame = UnityEngine.Time.frameCount;
            // A repeat call in the same frame reuses MissingFile without touching ES3. identity
            // stays null, which the MissingFile path does not need.
            if (slotCheck != null && slotCheck.MissingFrame == frame)
            {
                status = IdentityReadStatus.MissingFile;
            }
            else
            {
                status = ReadSaveIdentity(saveName, out identity);
                switch (status)
                {
                    case IdentityReadStatus.PresentWithIdentity:
                        // The file holds an identity now, so any pending one for it is marked
                        // persisted and the slot's probe state is dropped.
                        PendingIdentities.MarkPersisted(saveName);
                        SlotChecks.Remove(saveName);
                        key = CacheKey(saveName, identity);
                        return true;
                    case IdentityReadStatus.MissingFile:
                        // From here slotCheck is never null for MissingFile, which the
                        // pending-identity branch relies on.
                        slotCheck = slotCheck ?? GetOrAddSlotCheck(saveName);
                        slotCheck.MissingFrame = frame;
                        break;
                    case IdentityReadStatus.PresentWithoutIdentity:
                        if (slotCheck != null)
                        {
                            // The file exists now, so a same-frame call must read it again rather
                            // than reuse the missing result.
                            slotCheck.MissingFrame = SlotCheck.NotMissing;
                        }
                        break;
                    default:
                        // Unknown means ES3 is unbound or the read threw; the slot backs off for
                        // FailedRetrySeconds.
                        MarkFailed(saveName);
                        return false;
                }
            }

            // The existing-only path stops here: it never reserves or writes an identity.
            if (!createIdentity)
            {
                return false;
            }

            // The host's fresh save has no file yet: key it under a pending identity, which
            // is persisted once the save file exists.
            if (status == IdentityReadStatus.MissingFile && IsActiveAuthoritativeSession())
            {
                if (slotCheck.PendingKey == null)
                {
                    // TryGet comes first, so the log line appears only when TryGet found no
                    // identity.
                    if (!PendingIdentities.TryGet(saveName, out identity))
                    {
                        if (!PendingIdentities.TryGetOrCreate(saveName, out identity))
                        {
                            return false;
                        }
                        Plugin.Log?.LogInfo(
                            $"[BetterArmory] Reserved pending save identity for active fresh save '{saveName}': {identity}");
                    }

                    slotCheck.PendingKey = BuildKey(saveName, identity);
                }
                key = slotCheck.PendingKey;
                return true;
            }

            // Otherwise only a save file that exists without an identity gets one persisted.
            if (status != IdentityReadStatus.PresentWithoutIdentity)
            {
                // This also covers MissingFile outside an authoritative session.
                return false;
            }

            // A fresh save's identity is still pending — its save file did not exist when the
            // session keyed it. Persist that exact identity now that the file exists, so the
            // writes made under it stay reachable.
            if (PendingIdentities.TryGet(saveName, out var pendingIdentity))
            {
                // A failed persist returns false rather than minting a new id, so the same pending
                // identity is used on the next attempt.
                if (!TryPersistSaveIdentity(saveName, pendingIdentity, out identity))
                {
                    return false;
                }
                PendingIdentities.MarkPersisted(saveName);
                Plugin.Log?.LogInfo($"[BetterArmory] Persisted pending save identity for '{saveName}': {identity}");
            }
            else if (!TryCreateSaveIdentity(saveName, out identity))
            {
                return false;
            }

            // Cached, so later calls in this session skip ES3 for this save.
            SlotChecks.Remove(saveName);
            key = CacheKey(saveName, identity);
            return true;
        }

        private static SlotCheck GetOrAddSlotCheck(string saveFileName)
        {
            if (!SlotChecks.TryGetValue(saveFileName, out var slotCheck))
            {
                slotCheck = new SlotCheck();
                SlotChecks[saveFileName] = slotCheck;
            }
            return slotCheck;
        }

        private static string CacheKey(string saveFileName, string identity)
        {
            var key = BuildKey(saveFileName, identity);
            CachedKeys[saveFileName.Trim()] = key;
            return key;
        }

        private static bool TryGetBaseSaveFileName(out string saveName, bool allowSlotFallback)
        {
            saveName = GameNetworkManager.Instance?.currentSaveFileName;
            if (!string.IsNullOrWhiteSpace(saveName))
            {
                saveName = saveName.Trim();
                return saveName.Length > 0;
            }

            if (!allowSlotFallback)
            {
                saveName = null;
                return false;
            }

            // No save file name is assigned yet: fall back to the selected save slot.
            var network = GameNetworkManager.Instance;
            // Outside 0..2, for example -1 or 3, there is no slot name.
            if (network == null || network.saveFileNum < 0 || network.saveFileNum >= ManagedSaveFiles.Length)
            {
                saveName = null;
                return false;
            }

            saveName = ManagedSaveFiles[network.saveFileNum];
            return true;
        }

        private static bool IsActiveAuthoritativeSession()
        {
            var netcode = Unity.Netcode.NetworkManager.Singleton;
            // NetworkManager.Singleton can exist while not running, hence the IsListening check.
            return netcode != null && netcode.IsListening && netcode.IsServer;
        }

        private static IdentityReadStatus ReadSaveIdentity(string saveFileName, out string identity)
        {
            identity = null;
            if (string.IsNullOrWhiteSpace(saveFileName) || !ResolveEs3())
            {
                return IdentityReadStatus.Unknown;
            }

            saveFileName = saveFileName.Trim();
            try
            {
                // The file, then the key, then the value are checked; each stage that fails maps
                // to its own status.
                if (!_es3FileExists.Invoke(saveFileName))
                {
                    return IdentityReadStatus.MissingFile;
                }

                if (!(bool)_es3KeyExists.Invoke(null, new object[] { "MelvoDex_SaveIdentity", saveFileName }))
                {
                    return IdentityReadStatus.PresentWithoutIdentity;
                }

                // The default "" makes an absent value read as blank, so it is
                // PresentWithoutIdentity.
                var value = _es3LoadWithDefault.Invoke(null, new object[] { "MelvoDex_SaveIdentity", saveFileName, "" });
                // A non-string value is read through ToString, then validated like a string.
                identity = value as string ?? value?.ToString();
                if (string.IsNullOrWhiteSpace(identity))
                {
                    identity = null;
                    return IdentityReadStatus.PresentWithoutIdentity;
                }

                identity = identity.Trim();
                // "N" is 32 hex digits without hyphens, the form TryCreateSaveIdentity writes. A
                // hyphenated value is treated as absent and is replaced on the next creating
                // resolution.
                if (!System.Guid.TryParseExact(identity, "N", out _))
                {
                    if (MelvoDex.LogGate.Once(
                        $"BetterArmory.SaveIdentity.invalidIdentity:{saveFileName}",
                        MelvoDex.LogScope.Session))
                    {
                        Plugin.Log?.LogWarning(
                            $"[BetterArmory.SaveIdentity] Save '{saveFileName}' holds identity '{Shorten(identity)}', which is not a valid id; it is treated as missing and a new identity replaces it when this save's key is next resolved for writing, so its reserve ammo is keyed under the new id; check the save file for edits or another mod writing the same ES3 key.");
                    }
                    identity = null;
                    return IdentityReadStatus.PresentWithoutIdentity;
                }
                return IdentityReadStatus.PresentWithIdentity;
            }
            catch (System.Exception ex)
            {
                // Warned once per save until InvalidateCache; TryGetCurrentInternal turns Unknown
                // into a back-off.
                WarnOnce(
                    "read:" + saveFileName,
                    $"[BetterArmory] Save identity unavailable for '{saveFileName}': " + UnwrapMessage(ex));
                identity = null;
                return IdentityReadStatus.Unknown;
            }
        }

        private static bool TryCreateSaveIdentity(string saveFileName, out string identity)
        {
            // Formatted as "N" to pass the same check ReadSaveIdentity applies on read.
            var requestedIdentity = System.Guid.NewGuid().ToString("N");
            if (!TryPersistSaveIdentity(saveFileName, requestedIdentity, out identity))
            {
                return false;
            }
            Plugin.Log?.LogInfo($"[BetterArmory] Created save identity for '{saveFileName}': {identity}");
            return true;
        }

        /// <summary>
        /// Persists the given requested identity to the named save's ES3 file — the creation
        /// path that mints one, and the path that persists the exact identity a fresh save's
        /// session already keyed (see TryGetCurrentInternal).
        /// </summary>
        private static bool TryPersistSaveIdentity(string saveFileName, string requestedIdentity, out string identity)
        {
            // Trimmed and checked here too, so a malformed pending identity is never written.
            identity = requestedIdentity?.Trim();
            if (string.IsNullOrWhiteSpace(saveFileName)
                || !System.Guid.TryParseExact(identity, "N", out _))
            {
                identity = null;
                return false;
            }

            try
            {
                if (!ResolveEs3())
                {
                    identity = null;
                    return false;
                }

                // Never creates the save file: a missing one returns false without a back-off.
                if (!_es3FileExists.Invoke(saveFileName))
                {
                    identity = null;
                    return false;
                }

                // Arguments follow Save(key, value, filePath), matching the signature bound in
                // ResolveEs3.
                _es3SaveObject.Invoke(null, new object[] { "MelvoDex_SaveIdentity", identity, saveFileName });
                return true;
            }
            catch (System.Exception ex)
            {
                WarnOnce(
                    "persist:" + saveFileName,
                    $"[BetterArmory] Could not persist save identity for '{saveFileName}': " + UnwrapMessage(ex));
                // A write that throws backs off the slot like a failed read.
                MarkFailed(saveFileName);
                identity = null;
                return false;
            }
        }

        private static void MarkFailed(string saveFileName)
        {
            var slotCheck = GetOrAddSlotCheck(saveFileName);
            // A failed slot is not treated as missing in this frame.
            slotCheck.MissingFrame = SlotCheck.NotMissing;
            slotCheck.FailedUntil = UnityEngine.Time.unscaledTime + FailedRetrySeconds;
        }

        private static string BuildKey(string saveFileName, string identity)
        {
            // Both parts are trimmed. "LCSaveFile2" with a 32-digit identity gives "LCSaveFile2#"
            // followed by those 32 digits.
            return $"{saveFileName.Trim()}#{identity.Trim()}";
        }

        private static void WarnOnce(string key, string message)
        {
            if (WarnedOnce.Add(key))
            {
                Plugin.Log?.LogWarning(message);
            }
        }

        private static bool ResolveEs3()
        {
            // Once a type is found it is never searched for again, so a type lacking members stays
            // unusable for the session.
            if (_es3Type != null)
            {
                return _es3FileExists != null
                    && _es3KeyExists != null
                    && _es3LoadWithDefault != null
                    && _es3SaveObject != null;
            }

            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Takes the first type named "ES3" in any loaded assembly.
                    _es3Type = assembly.GetType("ES3");
                    if (_es3Type != null)
                    {
                        break;
                    }
                }
                catch
                {
                    // Another mod's assembly may refuse reflection; keep scanning.
                }
            }

            if (_es3Type == null)
            {
                try
                {
                    // Falls back to the assembly-qualified name, which can also load that
                    // assembly.
                    _es3Type = System.Type.GetType("ES3, Assembly-CSharp-firstpass", false);
                }
                catch (System.Exception ex)
                {
                    // The game's standard ES3 assembly; unresolvable means standalone
                    // identity can't persist.
                    if (MelvoDex.LogGate.Once(
                        "BetterArmory.SaveIdentity.es3Load",
                        MelvoDex.LogScope.Session))
                    {
                        Plugin.Log?.LogWarning(
                            "[BetterArmory.SaveIdentity] Could not load the game's ES3 (Assembly-CSharp-firstpass): " + ex.Message + "; no save identity can be read or written, so reserve ammo will not be saved this session; check the game install.");
                    }
                }
            }
            if (_es3Type == null)
            {
                return false;
            }

            var es3 = _es3Type;
            var fileExists = es3.GetMethod("FileExists", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string) }, null);
            // Bound as a delegate since it is called on every probe. A signature mismatch leaves
            // it null instead of throwing.
            _es3FileExists = fileExists == null ? null : (System.Func<string, bool>)System.Delegate.CreateDelegate(typeof(System.Func<string, bool>), fileExists, false);
            _es3KeyExists = es3.GetMethod("KeyExists", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null);
            _es3LoadWithDefault = es3.GetMethod("Load", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(object) }, null);
            _es3SaveObject = es3.GetMethod("Save", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string), typeof(object), typeof(string) }, null);

            var complete = _es3FileExists != null
                && _es3KeyExists != null
                && _es3LoadWithDefault != null
                && _es3SaveObject != null;
            // Logged once per session; the missing members are named from the fields just bound.
            if (!complete && MelvoDex.LogGate.Once(
                "BetterArmory.SaveIdentity.es3Shape",
                MelvoDex.LogScope.Session))
            {
                Plugin.Log?.LogWarning(
                    $"[BetterArmory.SaveIdentity] The game's ES3 type lacks {MissingEs3Members()}; no save identity can be read or written, so reserve ammo will not be saved this session; check the game version.");
            }
            return complete;
        }

        private static string UnwrapMessage(System.Exception exception)
        {
            return exception is System.Reflection.TargetInvocationException invocation && invocation.InnerException != null
                ? invocation.InnerException.Message
                : exception.Message;
        }

        private static string MissingEs3Members()
        {
            var missing = new System.Collections.Generic.List<string>();
            if (_es3FileExists == null) missing.Add("FileExists(string)");
            if (_es3KeyExists == null) missing.Add("KeyExists(string,string)");
            if (_es3LoadWithDefault == null) missing.Add("Load(string,string,object)");
            if (_es3SaveObject == null) missing.Add("Save(string,object,string)");
            return string.Join(", ", missing);
        }

        private static string Shorten(string value)
        {
            // Caps log output at 40 characters: a 100-character value logs its first 40 plus
            // "...".
            return value.Length <= 40 ? value : value.Substring(0, 40) + "...";
        }
    }
}
