namespace BetterArmory
{
    /// <summary>
    /// Resolves the save identity that keys BetterArmory's ammo reserve. It runs once per
    /// session, after chainloading, and settles into exactly one of three modes.
    ///
    /// • <b>Api</b> — MelvoDex exposes its <c>SaveIdentityApi</c>: the save key comes
    ///   from it, and its <c>StoresRepointed</c> and <c>SaveKeyDeleted</c> events are
    ///   forwarded to the ammo reserve.
    /// • <b>Standalone</b> — MelvoDex is absent and the game's save-file API binds:
    ///   BetterArmory keeps its own per-save file identity (<see cref="ArmorySaveIdentity"/>).
    /// • <b>Unavailable</b> — MelvoDex is loaded but its SaveIdentityApi cannot be read,
    ///   the plugin load could not be waited for, or the game's save-file API cannot be
    ///   bound: no save key is resolvable this session, so nothing is saved or fetched.
    ///
    /// No ordering dependency is declared: the bridge locates the API by assembly name at
    /// runtime, so MelvoDex loading before or after BetterArmory both work.
    /// </summary>
    internal static class ArmorySaveBridge
    {
        private const string TypeName = "MelvoDex.SaveIdentityApi";
        private const string UpgradesAssemblyName = "MelvoDex";

        /// <summary>SaveIdentityApi.GetCurrentSaveKey, bound when the API is present.</summary>
        private static System.Reflection.MethodInfo _getCurrentKey;

        /// <summary>
        /// Starts as NotSettled, which TryGetCurrentKey treats like Unavailable, so a key requested
        /// before Install runs is not found.
        /// </summary>
        private static ArmorySaveMode _mode = ArmorySaveMode.NotSettled;
        private static bool _installed;
        private static bool _installScheduled;
        /// <summary>
        /// Both flags are set under SubscribeGate before the attempt. Each event therefore gets at
        /// most one handler, even when SubscribeEarly and Install both reach SubscribeEvents. A
        /// failed attempt is not repeated.
        /// </summary>
        private static bool _storesRepointedSubscribed;
        private static bool _saveKeyDeletedSubscribed;
        /// <summary>
        /// AssemblyLoad runs on whichever thread loads the assembly, so early subscription can
        /// overlap the settled one.
        /// </summary>
        private static readonly object SubscribeGate = new object();

        /// <summary>The settled save mode.</summary>
        internal static ArmorySaveMode Mode => _mode;

        /// <summary>True when MelvoDex is absent and BetterArmory keeps its own save identity.</summary>
        internal static bool IsStandalone => _mode == ArmorySaveMode.Standalone;

        /// <summary>
        /// Resolves the current save key: MelvoDex' <c>SaveIdentityApi</c> when the
        /// mod is present, else BetterArmory's own per-save file identity (<see cref="ArmorySaveIdentity"/>).
        /// </summary>
        internal static bool TryGetCurrentKey(out string key)
        {
            switch (_mode)
            {
                case ArmorySaveMode.Api:
                    // A null or blank key counts as no key, including the null that Invoke returns
                    // after a throw.
                    key = Invoke(_getCurrentKey);
                    return !string.IsNullOrWhiteSpace(key);
                case ArmorySaveMode.Standalone:
                    return ArmorySaveIdentity.TryGetCurrent(out key);
                default:
                    key = null;
                    return false;
            }
        }

        /// <summary>
        /// Schedules the one-shot mode resolution for the next frame on the
        /// <c>ArmoryPersistentRunner</c>, resolving at once when no coroutine can be started.
        /// Until then, the loading of MelvoDex is watched so its events are subscribed
        /// as early as possible.
        ///
        /// Idempotent: repeated calls in a session are no-ops.
        /// </summary>
        internal static void InstallAfterChainload()
        {
            // _installScheduled covers the frame while the coroutine waits; _installed covers
            // every call after Install ran.
            if (_installed || _installScheduled)
            {
                return;
            }

            // Set first, so a second call during the wait returns at once.
            _installScheduled = true;
            // Watching starts before the wait, so MelvoDex loading in that frame is
            // subscribed at once.
            WatchForUpgradesAssembly();
            // A null from Run is taken as no coroutine started. Install then runs without the
            // wait, so Standalone cannot be chosen on this path.
            if (ArmoryPersistentRunner.Run(InstallNextFrame()) == null)
            {
                Install(chainloadSettled: false);
            }
        }

        private static System.Collections.IEnumerator InstallNextFrame()
        {
            // One frame lets chainloading finish, so an assembly still missing afterwards is taken
            // as absent.
            yield return null;
            Install();
        }

        /// <summary>Resolves the save mode and, in the Api mode, subscribes to the
        /// identity events. Safe to call repeatedly; later calls are no-ops.</summary>
        internal static void Install()
        {
            Install(chainloadSettled: true);
        }

        private static void Install(bool chainloadSettled)
        {
            if (_installed)
            {
                return;
            }
            // Marked before anything else, so the coroutine and a direct call cannot both settle.
            // The watcher is dropped because SettleMode now looks the assembly up itself.
            _installed = true;
            StopWatchingAssemblyLoads();

            _mode = SettleMode(chainloadSettled, out System.Type api, out var reason);
            switch (_mode)
            {
                case ArmorySaveMode.Api:
                    Plugin.Log?.LogInfo("[BetterArmory] MelvoDex found; the ammo reserve is saved under its save identity.");
                    SubscribeEvents(api);
                    break;
                case ArmorySaveMode.Standalone:
                    Plugin.Log?.LogInfo("[BetterArmory] MelvoDex is not installed; Better Armory keeps its own save identity, so reserve ammo is saved per save file.");
                    // Runs once per session, only in Standalone, after _mode is stored, so
                    // IsStandalone is already true here.
                    ArmorySaveLifecycle.ReconcileOrphans();
                    break;
                default:
                    Plugin.Log?.LogWarning(
                        $"[BetterArmory] No save identity is available ({reason}); reserve ammo will not be saved this session.");
                    break;
            }
        }

        /// <summary>Decides the mode: Api when MelvoDex exposes the complete identity
        /// surface; Unavailable when it is loaded but unreadable, when the plugin load could
        /// not be waited for, or when the game's save-file API cannot be bound; otherwise
        /// Standalone.</summary>
        private static ArmorySaveMode SettleMode(bool chainloadSettled, out System.Type apiType, out string reason)
        {
            reason = null;
            apiType = ResolveType();
            if (apiType != null)
            {
                // Only GetCurrentSaveKey is kept. GetCurrentExistingOrSlotSaveKey is probed only
                // so that Api mode requires both.
                _getCurrentKey = apiType.GetMethod(
                    "GetCurrentSaveKey",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, System.Type.EmptyTypes, null);
                var getExistingOrSlotKey = apiType.GetMethod(
                    "GetCurrentExistingOrSlotSaveKey",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, System.Type.EmptyTypes, null);
                if (_getCurrentKey != null && getExistingOrSlotKey != null)
                {
                    return ArmorySaveMode.Api;
                }
                _getCurrentKey = null;
                reason = "MelvoDex' SaveIdentityApi lacks GetCurrentSaveKey or GetCurrentExistingOrSlotSaveKey";
                return ArmorySaveMode.Unavailable;
            }

            if (IsUpgradesAssemblyLoaded())
            {
                // MelvoDex is present but its identity surface is unreadable: nothing
                // is saved.
                reason = "MelvoDex is loaded but exposes no SaveIdentityApi";
                return ArmorySaveMode.Unavailable;
            }

            // Without the one-frame wait, MelvoDex may simply not have loaded yet. Its
            // absence is not trusted enough to start a standalone identity.
            if (!chainloadSettled)
            {
                reason = "the save bridge could not wait for the plugin load to finish";
                return ArmorySaveMode.Unavailable;
            }

            // MelvoDex is definitively absent: standalone needs only a bound save-file
            // write path.
            if (!ArmorySaveIdentity.IsEs3Available())
            {
                reason = "the game's save-file API (ES3) could not be bound";
                return ArmorySaveMode.Unavailable;
            }
            return ArmorySaveMode.Standalone;
        }

        /// <summary>
        /// Found by name through nameof in Subscribe and bound to Action, so it must stay private,
        /// static and parameterless. Throws are caught so they never reach the code raising the
        /// event.
        /// </summary>
        private static void OnStoresRepointed()
        {
            try
            {
                MelvoDex.Weapons.AmmoReserve.Repoint();
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] ammo-reserve re-point failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Bound to Action&lt;string&gt; the same way, so the single string parameter must stay.
        /// </summary>
        private static void OnSaveKeyDeleted(string key)
        {
            try
            {
                // Removes this save's keyed ammo entry.
                MelvoDex.Weapons.AmmoReserve.DeleteForKey(key);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] ammo-reserve delete failed: {ex.Message}");
            }
        }

        /// <summary>Watches for the MelvoDex assembly while the mode is still
        /// unresolved, subscribing to its events as soon as it is found.</summary>
        private static void WatchForUpgradesAssembly()
        {
            System.AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            // AssemblyLoad only reports loads made after subscribing, so assemblies already loaded
            // are scanned once here.
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsUpgradesAssembly(assembly))
                {
                    SubscribeEarly(assembly);
                    break;
                }
            }
        }

        private static void OnAssemblyLoad(object sender, System.AssemblyLoadEventArgs args)
        {
            var assembly = args?.LoadedAssembly;
            if (IsUpgradesAssembly(assembly))
            {
                SubscribeEarly(assembly);
            }
        }

        private static void SubscribeEarly(System.Reflection.Assembly upgrades)
        {
            try
            {
                // Unhooked before the lookup, so this runs once per load even when GetType throws.
                StopWatchingAssemblyLoads();
                // A missing type subscribes nothing here; Install subscribes later only if
                // SettleMode reaches Api.
                var apiType = upgrades.GetType(TypeName, false);
                if (apiType != null)
                {
                    SubscribeEvents(apiType);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Could not subscribe to MelvoDex' save identity events as it loaded: {ex.Message}");
            }
        }

        private static void StopWatchingAssemblyLoads()
        {
            System.AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        }

        private static void SubscribeEvents(System.Type apiType)
        {
            lock (SubscribeGate)
            {
                if (!_storesRepointedSubscribed)
                {
                    _storesRepointedSubscribed = true;
                    Subscribe(apiType, "StoresRepointed", typeof(System.Action), nameof(OnStoresRepointed));
                }

                if (!_saveKeyDeletedSubscribed)
                {
                    _saveKeyDeletedSubscribed = true;
                    Subscribe(apiType, "SaveKeyDeleted", typeof(System.Action<string>), nameof(OnSaveKeyDeleted));
                }
            }
        }

        private static void Subscribe(System.Type type, string eventName, System.Type handlerType, string methodName)
        {
            try
            {
                // A missing event is logged and its flag stays set, so it is not tried again this
                // session.
                var evt = type.GetEvent(eventName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (evt == null)
                {
                    Plugin.Log?.LogWarning($"[BetterArmory] SaveIdentityApi.{eventName} is missing.");
                    return;
                }

                var method = typeof(ArmorySaveBridge).GetMethod(
                    methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                // The target is null because both the event and the handler are static.
                // CreateDelegate throws on a signature mismatch, which the catch logs.
                evt.AddEventHandler(null, System.Delegate.CreateDelegate(handlerType, method));
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Could not subscribe {eventName}: {ex.Message}");
            }
        }

        /// <summary>Runs a no-arg static method that returns a string, logging a throw once per
        /// session instead of per frame.</summary>
        private static string Invoke(System.Reflection.MethodInfo method)
        {
            if (method == null)
                return null;
            try
            {
                // A non-string return also yields null, meaning no key.
                return method.Invoke(null, null) as string;
            }
            catch (System.Exception ex)
            {
                // This runs on every key request, so a throwing API logs once per session per
                // method instead of on every call.
                if (MelvoDex.LogGate.Once(
                    $"BetterArmory.SaveBridge.invoke:{method.Name}",
                    MelvoDex.LogScope.Session))
                {
                    // Reflection wraps the callee's exception in TargetInvocationException; the
                    // inner one carries the useful message.
                    var cause = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                        ? tie.InnerException : ex;
                    Plugin.Log?.LogWarning(
                        $"[BetterArmory.SaveBridge] SaveIdentityApi.{method.Name} threw: {cause.Message}; the ammo reserve has no save key while it keeps throwing and is not saved; check the MelvoDex version.");
                    Plugin.Log?.LogDebug($"[BetterArmory.SaveBridge] SaveIdentityApi.{method.Name} exception: {cause}");
                }
                return null;
            }
        }

        private static System.Type ResolveType()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // The first assembly defining the type wins, whatever its name. Some
                    // assemblies can still throw despite throwOnError false, so each lookup is
                    // guarded.
                    var t = assembly.GetType(TypeName, throwOnError: false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch (System.Exception ex)
                {
                    // Lookup failures in other assemblies are skipped silently; only a failure in
                    // MelvoDex is logged.
                    if (IsUpgradesAssembly(assembly) && MelvoDex.LogGate.Once(
                        "BetterArmory.SaveBridge.resolveType",
                        MelvoDex.LogScope.Session))
                    {
                        Plugin.Log?.LogWarning(
                            $"[BetterArmory.SaveBridge] Could not look up MelvoDex.SaveIdentityApi in the loaded MelvoDex assembly: {ex.Message}; the ammo reserve is treated as having no save key source and is not saved; check the MelvoDex version.");
                    }
                }
            }
            return null;
        }

        private static bool IsUpgradesAssembly(System.Reflection.Assembly assembly)
        {
            try
            {
                // Compared case-insensitively; a throwing GetName counts as no match.
                return assembly != null && string.Equals(
                    assembly.GetName().Name,
                    UpgradesAssemblyName,
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsUpgradesAssemblyLoaded()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsUpgradesAssembly(assembly))
                    return true;
            }
            return false;
        }
    }
}
