/*
 * Reads LGU's firearm upgrades through reflection and turns them into shot modifiers, a reload
 * duration scale and reduced incoming firearm damage. It also rewrites LGU's terminal text through
 * Harmony postfixes. `Present` and the LGU assembly are looked up once and cached. The first
 * `Ready` call then runs `EnsureResolved`, which binds static LGU methods to typed delegates one
 * time. Each query checks the settings, the holder and `Ready` before calling a delegate through
 * `Call`, which turns a thrown exception into a neutral value. Warnings go through `LogGate` keyed
 * per session, so each problem is logged once.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterArmory
{
    /// <summary>
    /// Optional bridge to Late Game Upgrades' firearm upgrades, resolved by reflection. A missing plugin, type,
    /// member or singleton, a disabled setting, a remote holder or an enemy holder leaves every value neutral.
    /// </summary>
    internal static class LguFirearmBridge
    {
        internal const string LguGuid = "com.malco.lethalcompany.moreshipupgrades";
        internal const string UpgradeBusTypeName = "MoreShipUpgrades.Managers.UpgradeBus";
        internal const string BaseUpgradeTypeName = "MoreShipUpgrades.Misc.Upgrades.BaseUpgrade";
        internal const string HollowPointTypeName = "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.Shotgun.HollowPoint";
        internal const string LongBarrelTypeName = "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.Shotgun.LongBarrel";
        internal const string SleightOfHandTypeName = "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.Shotgun.SleightOfHand";
        internal const string SilverBulletsTypeName = "MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Enemies.SilverBullets";
        internal const string BulletResistanceTypeName = "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.BulletResistance";
        internal const string HollowPointMethod = "GetHollowPointDamageBoost";
        internal const string LongBarrelMethod = "GetLongBarrelRangeBoost";
        internal const string SleightOfHandMethod = "GetSleightOfHandSpeedBoost";
        internal const string BulletResistanceMethod = "GetBulletDamageResistance";
        internal const string ActiveUpgradeMethod = "GetActiveUpgrade";
        internal const string DisplayInfoMethod = "GetDisplayInfo";
        internal const string UpgradeBusInstanceProperty = "Instance";
        internal const string PluginConfigurationProperty = "PluginConfiguration";
        internal const string SilverBulletsConfigurationProperty = "SilverBulletsConfiguration";
        internal const string EnabledProperty = "Enabled";
        internal const string SilverBulletsUpgradeName = "Silver Bullets";

        /// <summary>
        /// Null until first read, after which the answer is fixed for the process, even if the
        /// plugin registers later.
        /// </summary>
        private static bool? _present;
        /// <summary>
        /// Set before any binding, so a member that failed to bind is never retried this session.
        /// </summary>
        private static bool _resolved;
        private static System.Reflection.Assembly _lguAssembly;
        /// <summary>
        /// Each delegate stays null when its LGU member is missing or has a different signature,
        /// and every consumer checks for null first.
        /// </summary>
        private static Func<UnityEngine.Object> _upgradeBusInstance;
        private static Func<int, int> _hollowPointBoost;
        private static Func<float, float> _longBarrelBoost;
        private static Func<float, float> _sleightOfHandBoost;
        private static Func<int, int> _bulletResistance;
        private static Func<string, bool> _activeUpgrade;
        private static System.Reflection.PropertyInfo _pluginConfiguration;

        internal static bool Present
        {
            get
            {
                if (!_present.HasValue)
                {
                    BepInEx.PluginInfo info;
                    _present = Chainloader.PluginInfos != null
                        && Chainloader.PluginInfos.TryGetValue(LguGuid, out info)
                        && info.Instance != null;
                }

                return _present.Value;
            }
        }

        internal static MelvoDex.Weapons.LguShotModifiers ResolveShotModifiers(PlayerControllerB holder, bool heldByEnemy)
        {
            var modifiers = MelvoDex.Weapons.LguShotModifiers.Neutral;
            // The cheap setting and holder checks run before `Ready`, so remote holders and enemy
            // holders never trigger reflection.
            if (heldByEnemy || !IsLocalPlayer(holder) || !Switch(Plugin.LguApplyFirearmUpgrades) || !Ready())
            {
                return modifiers;
            }

            // Each upgrade is applied on its own, so one missing method leaves only its own field
            // at the neutral value.
            if (Switch(Plugin.LguHollowPoint) && _hollowPointBoost != null)
            {
                // The argument doubles as the fallback, so a throwing call gives the same
                // force as the unchanged input.
                var boostedForce = Call(_hollowPointBoost, MelvoDex.Weapons.LguFirearmMath.HollowPointReferenceForce, MelvoDex.Weapons.LguFirearmMath.HollowPointReferenceForce, HollowPointMethod);
                modifiers.DamageMultiplier = MelvoDex.Weapons.LguFirearmMath.HollowPointMultiplier(boostedForce);
            }

            if (Switch(Plugin.LguLongBarrel) && _longBarrelBoost != null)
            {
                // Passing 1f makes the LGU result the bare range factor, which is then sanitized
                // before use.
                modifiers.RangeMultiplier = MelvoDex.Weapons.LguFirearmMath.SanitizeMultiplier(
                    Call(_longBarrelBoost, 1f, 1f, LongBarrelMethod));
            }

            if (Switch(Plugin.LguSilverBullets) && SilverBulletsActiveLocally())
            {
                // OR-ing keeps any flags already set on the neutral value.
                modifiers.Flags |= MelvoDex.Weapons.LguShotModifiers.SilverBulletsFlag;
            }

            return modifiers;
        }

        internal static float ResolveReloadDurationScale(PlayerControllerB holder, bool heldByEnemy)
        {
            if (heldByEnemy || !IsLocalPlayer(holder) || !Switch(Plugin.LguApplyFirearmUpgrades)
                || !Switch(Plugin.LguSleightOfHand) || !Ready() || _sleightOfHandBoost == null)
            {
                // A scale of 1f leaves the reload duration unchanged.
                return 1f;
            }

            return MelvoDex.Weapons.LguFirearmMath.SanitizeDurationScale(
                Call(_sleightOfHandBoost, 1f, 1f, SleightOfHandMethod));
        }

        /// <summary>
        /// These host-side checks read only the settings, not `Present`, `Ready` or the holder; a
        /// setting that is null counts as on.
        /// </summary>
        internal static bool HostAppliesHollowPoint =>
            Switch(Plugin.LguApplyFirearmUpgrades) && Switch(Plugin.LguHollowPoint);

        internal static bool HostAppliesLongBarrel =>
            Switch(Plugin.LguApplyFirearmUpgrades) && Switch(Plugin.LguLongBarrel);

        /// <summary>
        /// The host tests only whether Silver Bullets is enabled in LGU's configuration, not
        /// whether the upgrade is active through `GetActiveUpgrade`.
        /// </summary>
        internal static bool HostAppliesSilverBullets()
        {
            if (!Switch(Plugin.LguApplyFirearmUpgrades) || !Switch(Plugin.LguSilverBullets) || !Ready())
            {
                return false;
            }

            return SilverBulletsEnabledInConfig();
        }

        internal static bool IncomingFirearmResistanceAvailable =>
            Switch(Plugin.LguApplyFirearmUpgrades) && Ready() && _bulletResistance != null;

        /// <summary>
        /// Damage of zero or less is returned untouched. If the LGU call throws, the fallback is
        /// the original damage, so the bound is computed from `damage` and `damage`.
        /// </summary>
        internal static int ResolveIncomingFirearmDamage(int damage)
        {
            if (damage <= 0 || !IncomingFirearmResistanceAvailable)
            {
                return damage;
            }

            return MelvoDex.Weapons.LguFirearmMath.BoundIncomingDamage(
                damage, Call(_bulletResistance, damage, damage, BulletResistanceMethod));
        }

        /// <summary>
        /// Patches the GetDisplayInfo overloads of LGU's firearm upgrades with postfixes that rewrite the
        /// returned terminal text. A type or overload that is absent is skipped and logged once.
        /// </summary>
        internal static void InstallTerminalTextPatches(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            // A missing LGU install is logged once per session at info level, not as a warning.
            if (!Present)
            {
                if (MelvoDex.LogGate.Once("BetterArmory.Lgu.absent", MelvoDex.LogScope.Session))
                {
                    Plugin.Log?.LogInfo("[BetterArmory.Lgu] Late Game Upgrades is not installed; the firearm upgrade bridge is off.");
                }

                return;
            }

            if (!ResolveAssembly())
            {
                return;
            }

            // Matches `GetDisplayInfo(int, int, int[])` on the tiered upgrades; Silver Bullets
            // takes a single int.
            var intSignature = new[] { typeof(int), typeof(int), typeof(int[]) };
            Patch(harmony, HollowPointTypeName, intSignature, nameof(HollowPointDisplayInfo_Postfix));
            Patch(harmony, LongBarrelTypeName, intSignature, nameof(LongBarrelDisplayInfo_Postfix));
            Patch(harmony, SleightOfHandTypeName, intSignature, nameof(SleightOfHandDisplayInfo_Postfix));
            Patch(harmony, SilverBulletsTypeName, new[] { typeof(int) }, nameof(SilverBulletsDisplayInfo_Postfix));
            Plugin.Log?.LogInfo("[BetterArmory] Late Game Upgrades firearm bridge active. Reload arms playback speed: "
                                + (MelvoDex.Weapons.InteractionPlaybackSpeed.Available
                                    ? "available."
                                    : "not in this Interactions build (ZENRIRIXInteractions#46); arms keep their authored pace."));
        }

        /// <summary>
        /// The master switch must be on. A null rename setting counts as on.
        /// </summary>
        private static bool RenameTerminalText => Switch(Plugin.LguApplyFirearmUpgrades)
                                                  && (Plugin.LguRenameTerminalText == null || Plugin.LguRenameTerminalText.Value);

        /// <summary>
        /// The setting is read on each call, so toggling it changes the text without re-patching.
        /// </summary>
        private static void HollowPointDisplayInfo_Postfix(ref string __result)
        {
            if (RenameTerminalText)
            {
                __result = MelvoDex.Weapons.LguFirearmTerminalText.RewriteHollowPoint(__result);
            }
        }

        private static void LongBarrelDisplayInfo_Postfix(ref string __result)
        {
            if (RenameTerminalText)
            {
                __result = MelvoDex.Weapons.LguFirearmTerminalText.RewriteLongBarrel(__result);
            }
        }

        private static void SleightOfHandDisplayInfo_Postfix(ref string __result)
        {
            if (RenameTerminalText)
            {
                __result = MelvoDex.Weapons.LguFirearmTerminalText.RewriteSleightOfHand(__result);
            }
        }

        private static void SilverBulletsDisplayInfo_Postfix(ref string __result)
        {
            if (RenameTerminalText)
            {
                __result = MelvoDex.Weapons.LguFirearmTerminalText.RewriteSilverBullets(__result);
            }
        }

        /// <summary>
        /// Both the missing-method case and the exception share one log key, so only the first
        /// message per type appears.
        /// </summary>
        private static void Patch(Harmony harmony, string typeName, Type[] signature, string postfixName)
        {
            try
            {
                var type = _lguAssembly.GetType(typeName, false);
                // `DeclaredMethod` matches only methods declared on that exact type, not inherited
                // overloads.
                var method = type == null ? null : AccessTools.DeclaredMethod(type, DisplayInfoMethod, signature);
                if (method == null)
                {
                    LogOnce("text:" + typeName,
                        $"[BetterArmory] LGU {typeName}.GetDisplayInfo was not found; its terminal text keeps LGU's wording.");
                    return;
                }

                // The postfix is found by name among this class's declared methods, which is why
                // the postfixes can stay private static.
                harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LguFirearmBridge), postfixName)));
            }
            catch (Exception ex)
            {
                LogOnce("text:" + typeName, $"[BetterArmory] Could not patch LGU {typeName}.GetDisplayInfo: {ex.Message}");
            }
        }

        /// <summary>
        /// True when LGU is present and its UpgradeBus.Instance resolves to a live object.
        /// </summary>
        private static bool Ready()
        {
            if (!Present)
            {
                return false;
            }

            // Binding happens lazily here, on the first query after LGU is known to be present.
            EnsureResolved();
            if (_upgradeBusInstance == null)
            {
                return false;
            }

            try
            {
                // The instance is read on every call, so a bus that is not yet created gives false
                // now and may give true later.
                return _upgradeBusInstance.Invoke() != null;
            }
            catch (Exception ex)
            {
                LogOnce("call:Instance", $"[BetterArmory.Lgu] LGU {UpgradeBusTypeName}.{UpgradeBusInstanceProperty} threw; firearm upgrades read as neutral: {ex.Message}; check the Late Game Upgrades version.");
                return false;
            }
        }

        /// <summary>
        /// Resolves LGU's loaded assembly through the BepInEx chainloader.
        /// </summary>
        private static bool ResolveAssembly()
        {
            // Once found, the assembly is reused without another chainloader lookup.
            if (_lguAssembly != null)
            {
                return true;
            }

            BepInEx.PluginInfo info;
            if (Chainloader.PluginInfos != null
                && Chainloader.PluginInfos.TryGetValue(LguGuid, out info)
                && info.Instance != null)
            {
                // The assembly is taken from the runtime type of the loaded plugin instance.
                _lguAssembly = info.Instance.GetType().Assembly;
            }

            return _lguAssembly != null;
        }

        private static void EnsureResolved()
        {
            // When the assembly cannot be resolved, `_resolved` stays false and the next call
            // tries again.
            if (_resolved || !ResolveAssembly())
            {
                return;
            }

            _resolved = true;
            var busType = _lguAssembly.GetType(UpgradeBusTypeName, false);
            // `GetGetMethod(true)` also returns a non-public getter. It must be static so the
            // delegate needs no target object.
            var instanceGetter = busType == null ? null : AccessTools.DeclaredProperty(busType, UpgradeBusInstanceProperty)?.GetGetMethod(true);
            if (instanceGetter != null && instanceGetter.IsStatic)
            {
                // With throwOnFailure false, a getter whose return type does not fit gives null
                // instead of an exception.
                _upgradeBusInstance = Delegate.CreateDelegate(typeof(Func<UnityEngine.Object>), instanceGetter, false) as Func<UnityEngine.Object>;
            }

            if (_upgradeBusInstance == null)
            {
                LogOnce("bind:instance", $"[BetterArmory] LGU {UpgradeBusTypeName}.{UpgradeBusInstanceProperty} is missing. Late Game Upgrades firearm upgrades stand down for this session.");
            }

            _pluginConfiguration = busType == null ? null : AccessTools.DeclaredProperty(busType, PluginConfigurationProperty);
            // No separate message when the bus type itself is missing, since the missing-instance
            // warning already covers that case.
            if (busType != null && _pluginConfiguration == null)
            {
                LogOnce("bind:PluginConfiguration",
                    $"[BetterArmory.Lgu] LGU {UpgradeBusTypeName}.{PluginConfigurationProperty} is missing. Silver Bullets reads as off for this session; check the Late Game Upgrades version.");
            }

            _hollowPointBoost = Bind<Func<int, int>>(HollowPointTypeName, HollowPointMethod, typeof(int));
            _longBarrelBoost = Bind<Func<float, float>>(LongBarrelTypeName, LongBarrelMethod, typeof(float));
            _sleightOfHandBoost = Bind<Func<float, float>>(SleightOfHandTypeName, SleightOfHandMethod, typeof(float));
            _activeUpgrade = Bind<Func<string, bool>>(BaseUpgradeTypeName, ActiveUpgradeMethod, typeof(string));
            _bulletResistance = Bind<Func<int, int>>(BulletResistanceTypeName, BulletResistanceMethod, typeof(int));

        }

        /// <summary>
        /// Returns null for a missing type, a missing or instance method, or a signature the
        /// delegate type cannot take. The exception path and the missing path share one log key, so
        /// only the first message per method is written.
        /// </summary>
        private static TDelegate Bind<TDelegate>(string typeName, string methodName, Type parameter) where TDelegate : class
        {
            try
            {
                var type = _lguAssembly.GetType(typeName, false);
                var method = type == null ? null : AccessTools.DeclaredMethod(type, methodName, new[] { parameter });
                if (method != null && method.IsStatic)
                {
                    var bound = Delegate.CreateDelegate(typeof(TDelegate), method, false) as TDelegate;
                    if (bound != null)
                    {
                        return bound;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOnce("bind:" + typeName + "." + methodName,
                        $"[BetterArmory] Could not bind LGU {typeName}.{methodName}: {ex.Message}");
                return null;
            }

            LogOnce("bind:" + typeName + "." + methodName,
                    $"[BetterArmory] LGU {typeName}.{methodName} is missing. That firearm upgrade stands down for this session.");
            return null;
        }

        /// <summary>
        /// `neutral` is returned and the failure is logged once per method name whenever the LGU
        /// call throws.
        /// </summary>
        private static TResult Call<TArg, TResult>(Func<TArg, TResult> helper, TArg argument, TResult neutral, string name)
        {
            try
            {
                return helper(argument);
            }
            catch (Exception ex)
            {
                LogOnce("call:" + name, $"[BetterArmory] LGU {name} threw; treated as neutral: {ex.Message}");
                return neutral;
            }
        }

        private static bool SilverBulletsActiveLocally()
        {
            if (_activeUpgrade == null)
            {
                return false;
            }

            // A throwing `GetActiveUpgrade` counts as inactive.
            if (!Call(_activeUpgrade, SilverBulletsUpgradeName, false, ActiveUpgradeMethod))
            {
                return false;
            }

            // An active upgrade only counts while its configuration is still enabled.
            return SilverBulletsEnabledInConfig();
        }

        /// <summary>
        /// Reads UpgradeBus.PluginConfiguration.SilverBulletsConfiguration.Enabled, falling back to
        /// Enabled.Value when Enabled is not a bool itself.
        /// </summary>
        private static bool SilverBulletsEnabledInConfig()
        {
            try
            {
                // Any null link in the bus, configuration, entry or Enabled chain ends in false.
                object bus = _upgradeBusInstance?.Invoke();
                var configuration = bus == null ? null : _pluginConfiguration?.GetValue(bus);
                var entry = ReadProperty(configuration, SilverBulletsConfigurationProperty);
                var enabled = ReadProperty(entry, EnabledProperty);
                // `Enabled` is accepted either as a plain bool or as a wrapper whose `Value`
                // property holds the bool; anything else reads as off.
                if (enabled is bool flag)
                {
                    return flag;
                }

                return ReadProperty(enabled, "Value") is bool value && value;
            }
            catch (Exception ex)
            {
                LogOnce("call:SilverBulletsEnabled", $"[BetterArmory] LGU Silver Bullets 'Enabled' could not be read; treated as off: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The lookup uses the owner's runtime type through `AccessTools.Property`, which also
        /// finds non-public properties. A missing property is logged once per type and name, and
        /// null is returned.
        /// </summary>
        private static object ReadProperty(object owner, string name)
        {
            if (owner == null)
            {
                return null;
            }

            var property = AccessTools.Property(owner.GetType(), name);
            if (property == null)
            {
                LogOnce("bind:property:" + owner.GetType().FullName + "." + name,
                    $"[BetterArmory.Lgu] LGU {owner.GetType().FullName}.{name} is missing. Silver Bullets reads as off for this session; check the Late Game Upgrades version.");
                return null;
            }

            return property.GetValue(owner);
        }

        private static bool IsLocalPlayer(PlayerControllerB holder)
        {
            // Remote players and a missing network manager both count as not local.
            return holder != null && holder == GameNetworkManager.Instance?.localPlayerController;
        }

        private static bool Switch(HostSetting<bool> setting)
        {
            // A setting that is not registered counts as enabled.
            return setting == null || setting.Value;
        }

        private static void LogOnce(string key, string message)
        {
            // The key is prefixed so these entries cannot clash with other `LogGate` keys, and
            // session scope logs each key once per session.
            if (MelvoDex.LogGate.Once("BetterArmory.Lgu." + key, MelvoDex.LogScope.Session))
            {
                Plugin.Log?.LogWarning(message);
            }
        }
    }
}
