/*
 * Lets other mods plug weapons and hooks into the armory through static registries that are filled
 * once and then read by the rest of the weapon code. RegisterWeapon first runs Validate, then
 * pushes the definition and each optional part (landmarks, model assets, sounds, first- and
 * third-person profiles) into their catalogs, binds config, and only then adds the weapon to its
 * own list and to NativeWeaponRegistry. Net-handler and round-start callbacks are kept in lists in
 * registration order. The shot-redirect and thrown-pass providers each occupy a single slot that
 * the first registrant keeps. Registration depends on ArmoryContentConfig already being bound, so
 * it has to run after that binding.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>A one-shot foley cue override, named by its sound file.</summary>
    internal readonly struct FoleyOverride
    {
        internal readonly string FileName;

        internal FoleyOverride(string fileName)
        {
            FileName = fileName;
        }
    }

    /// <summary>
    /// One external native weapon, handed to ExternalWeapons.RegisterWeapon. Everything
    /// here is plain data plus callbacks — the registration path carries
    /// no reference into any other mod's types.
    /// </summary>
    internal sealed class ExternalWeapon
    {
        /// <summary>The shared definition: id, fire mode, model spec,
        /// melee profile. Must be a native weapon with a fresh id.</summary>
        internal WeaponConfig Definition;
        /// <summary>The weapon's config file.</summary>
        internal ConfigFile Config;
        /// <summary>Binds the weapon's own config keys during registration.</summary>
        internal Action<ConfigFile, string> BindOwnKeys;
        /// <summary>First-person profile. Null disables first person.</summary>
        internal WeaponFirstPersonAnimation.FpWeaponProfile FirstPerson;
        /// <summary>Holder-view third-person profile. Null disables it.</summary>
        internal WeaponThirdPersonAnimation.TpWeaponProfile ThirdPerson;
        /// <summary>Optional landmark manifest.</summary>
        internal WeaponLandmarks Landmarks;
        /// <summary>This weapon's asset directory; also the default asset root
        /// of its first- and third-person profiles.</summary>
        internal string AssetDirectory;
        /// <summary>
        /// Validate refuses the weapon unless ModelAssets.WeaponId equals Definition.Id, and
        /// RegisterWeapon hands these assets to WeaponModelRuntimeAssets together with
        /// AssetDirectory.
        /// </summary>
        internal WeaponModelAssetSet ModelAssets;
        /// <summary>Looped trigger foley, or null for a oneshot / silent
        /// weapon.</summary>
        internal FoleyFamily? Foley;
        /// <summary>The three one-shot cues (grab, pocket, drop), or null to
        /// leave the cue unset.</summary>
        internal FoleyOverride? GrabFoley;
        /// <summary>
        /// If any of Foley, GrabFoley, PocketFoley or DropFoley has a value, RegisterWeapon adds
        /// the weapon to WeaponSoundRegistry and reapplies all sounds afterwards.
        /// </summary>
        internal FoleyOverride? PocketFoley;
        internal FoleyOverride? DropFoley;
        /// <summary>The mod's equip/unequip controller.</summary>
        internal ExternalEquipHandler Equipped;
        /// <summary>HOST-side shared shot execution. <c>local</c> tells a local
        /// execution from a remote one.</summary>
        internal Action<CyviMexBase, bool> SharedShot;
        /// <summary>CLIENT-side OWNER predicted shot, fully weapon-owned.
        /// Required when the fire mode is ExternalShot.</summary>
        internal Action<CyviMexBase, Vector3, Vector3> OwnerShot;
        /// <summary>Mod-owned input hook fired by the core secondary
        /// handling.</summary>
        internal Action<CyviMexBase> SecondaryAction;
        /// <summary>Optional exclusive-attack gate read before a primary
        /// cycle. null means no gate.</summary>
        internal Func<CyviMexBase, bool> ConsumesPrimaryWhile;
        /// <summary>The consumed primary cycle or swing has begun.</summary>
        internal Action<CyviMexBase> ConsumedPrimary;
        /// <summary>Optional replacement for the shot's clip; null keeps the
        /// weapon's own clip.</summary>
        internal Func<CyviMexBase, AudioClip> PickShotClip;
        /// <summary>Per-moon interior scrap-weight source.</summary>
        internal Func<int, Func<ScrapMoon, int>> InteriorMoonWeight;
    }

    /// <summary>
    /// Registration surface for weapons, net handlers, round-start hooks and
    /// the shot-redirect / thrown-pass providers supplied by other mods.
    /// </summary>
    internal static class ExternalWeapons
    {
        /// <summary>
        /// Prefixes every warning, error and info line this class writes, so its log output can be
        /// picked out.
        /// </summary>
        private const string LogPrefix = "[ZENRIRIXExternalWeapons]";

        /// <summary>
        /// Holds only weapons whose registration finished without throwing; TryGet scans it in
        /// order and returns the first ordinal Id match.
        /// </summary>
        private static readonly List<ExternalWeapon> Weapons = new List<ExternalWeapon>();
        /// <summary>
        /// Labels need not be unique and are used only in log lines; entries keep their
        /// registration order, which InvokeNetHandlers follows.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action<CustomMessagingManager>>> NetHandlers =
            new List<KeyValuePair<string, Action<CustomMessagingManager>>>();
        /// <summary>
        /// Only stored here; consumers read and run these callbacks through RoundStartHooks.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action>> RoundStarts =
            new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// A single slot: the first non-null provider keeps it, and this class offers no way to
        /// clear or replace it.
        /// </summary>
        private static IShotRedirectProvider _shotRedirect;
        /// <summary>
        /// Same single-slot rule as the shot-redirect provider: the first non-null registrant wins.
        /// </summary>
        private static IThrownPassProvider _thrownPass;

        /// <summary>Optional replacement for the interact raycast; null uses
        /// Physics.Raycast.</summary>
        internal static InteractRaycastHook InteractRaycast = null;

        /// <summary>
        /// Returns the live list behind a read-only interface, so a caller already holding it will
        /// also see hooks registered later.
        /// </summary>
        internal static IReadOnlyList<KeyValuePair<string, Action>> RoundStartHooks
        {
            get { return RoundStarts; }
        }

        /// <summary>The registered shot-redirect provider, but only while it
        /// reports live redirects.</summary>
        internal static IShotRedirectProvider LiveShotRedirect
        {
            get
            {
                // Reads the field once so the liveness check and the returned value refer to the
                // same provider.
                IShotRedirectProvider provider = _shotRedirect;
                // A registered provider whose HasLiveRedirects is false is reported as null,
                // exactly as if no provider were registered.
                if (provider == null || !provider.HasLiveRedirects)
                {
                    return null;
                }
                return provider;
            }
        }

        internal static bool RegisterWeapon(ExternalWeapon weapon)
        {
            // Validate returns the first refusal text it finds, or null when every check passes.
            string refusal = Validate(weapon);
            if (refusal != null)
            {
                // The weapon or its definition may be null at this point, so the id is read
                // null-safely and shown as "?" when it is missing.
                string id = weapon?.Definition?.Id;
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused external weapon '" +
                    (string.IsNullOrEmpty(id) ? "?" : id) + "': " + refusal + ".");
                return false;
            }

            WeaponConfig definition = weapon.Definition;
            // If any step below throws, the method logs the error and returns false; additions
            // already made to other registries by earlier steps are not reverted here, and the
            // weapon is never added to Weapons.
            try
            {
                WeaponCatalog.AddExternal(definition);
                if (weapon.Landmarks != null)
                {
                    WeaponLandmarkCatalog.AddExternal(weapon.Landmarks);
                }
                if (weapon.ModelAssets != null)
                {
                    WeaponModelRuntimeAssets.AddExternal(weapon.ModelAssets, weapon.AssetDirectory);
                }

                // A weapon with none of the four sound entries skips WeaponSoundRegistry entirely,
                // both here and at the reapply step further down.
                bool hasSounds = weapon.Foley.HasValue || weapon.GrabFoley.HasValue
                    || weapon.PocketFoley.HasValue || weapon.DropFoley.HasValue;
                if (hasSounds)
                {
                    WeaponSoundRegistry.AddExternal(weapon);
                }

                if (weapon.FirstPerson != null)
                {
                    // Only a null AssetRoot takes on the weapon's AssetDirectory; any value the
                    // profile already set, even an empty string, is kept.
                    if (weapon.FirstPerson.AssetRoot == null)
                    {
                        weapon.FirstPerson.AssetRoot = weapon.AssetDirectory;
                    }
                    WeaponFirstPersonAnimation.AddExternalProfile(weapon.FirstPerson);
                }
                if (weapon.ThirdPerson != null)
                {
                    if (weapon.ThirdPerson.AssetRoot == null)
                    {
                        weapon.ThirdPerson.AssetRoot = weapon.AssetDirectory;
                    }
                    WeaponThirdPersonAnimation.AddExternalProfile(weapon.ThirdPerson);
                }

                // Binds the shared content keys for this definition and runs the weapon's own
                // BindOwnKeys callback against the weapon's config file.
                ArmoryContentConfig.BindExternalWeapon(weapon.Config, definition, weapon.BindOwnKeys);
                BetterArmory.Plugin.BindNativeWeaponVisualEntries(BetterArmory.Plugin.DevConfig, definition);
                // PruneRetiredKeys returns how many keys it removed, and the file is saved only
                // when that count is above zero.
                if (BetterArmory.ArmoryConfigMigration.PruneRetiredKeys(weapon.Config, BetterArmory.Plugin.DevConfig) > 0)
                {
                    BetterArmory.ArmoryConfigMigration.TrySave(weapon.Config);
                }

                // The weapon is added to Weapons before late native registration, so TryGet can
                // already find it while the step below runs.
                Weapons.Add(weapon);
                NativeWeaponRegistry.RegisterLate(definition);
                // The reapply runs only after the sound entry is in place, so the new weapon's
                // sounds are included.
                if (hasSounds)
                {
                    WeaponSoundRegistry.TryApplyAll();
                }
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogError(string.Format(
                    "{0} Registering external weapon '{1}' failed part way: {2}",
                    LogPrefix, definition.Id, ex));
                return false;
            }

            BetterArmory.Plugin.Log?.LogInfo(LogPrefix + " Registered external weapon '" + definition.Id +
                "' (" + definition.DisplayName + ") from " + weapon.AssetDirectory + ".");
            return true;
        }

        /// <summary>
        /// The label is used only in log text and may be null; a null callback is refused, while
        /// any label is accepted.
        /// </summary>
        internal static void RegisterNetHandlers(string label, Action<CustomMessagingManager> register)
        {
            if (register == null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused net handlers '" + label + "': no callback.");
                return;
            }
            NetHandlers.Add(new KeyValuePair<string, Action<CustomMessagingManager>>(label, register));
        }

        /// <summary>
        /// Duplicate labels are accepted; each call adds its own entry.
        /// </summary>
        internal static void RegisterRoundStart(string label, Action onRoundStarted)
        {
            if (onRoundStarted == null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused round-start hook '" + label + "': no callback.");
                return;
            }
            RoundStarts.Add(new KeyValuePair<string, Action>(label, onRoundStarted));
        }

        internal static void RegisterShotRedirect(IShotRedirectProvider provider)
        {
            if (provider == null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused a null shot-redirect provider.");
                return;
            }
            // A second registration is logged together with both type names and then dropped; the
            // original provider stays.
            if (_shotRedirect != null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused shot-redirect provider " +
                    provider.GetType().FullName + ": " + _shotRedirect.GetType().FullName + " already holds the slot.");
                return;
            }
            _shotRedirect = provider;
        }

        internal static void RegisterThrownPass(IThrownPassProvider provider)
        {
            if (provider == null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused a null thrown-pass provider.");
                return;
            }
            if (_thrownPass != null)
            {
                BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Refused thrown-pass provider " +
                    provider.GetType().FullName + ": " + _thrownPass.GetType().FullName + " already holds the slot.");
                return;
            }
            _thrownPass = provider;
        }

        internal static bool TryGet(string weaponId, out ExternalWeapon weapon)
        {
            // A null or empty id goes straight to the failure path, which returns false and sets
            // weapon to null.
            if (!string.IsNullOrEmpty(weaponId))
            {
                for (int i = 0; i < Weapons.Count; i++)
                {
                    ExternalWeapon candidate = Weapons[i];
                    // The comparison is ordinal and case-sensitive, so "Saw" and "saw" count as
                    // different ids.
                    if (string.Equals(candidate.Definition.Id, weaponId, StringComparison.Ordinal))
                    {
                        weapon = candidate;
                        return true;
                    }
                }
            }
            weapon = null;
            return false;
        }

        /// <summary>Runs every registered net-handler callback; a throwing
        /// callback is logged and does not stop the others.</summary>
        internal static void InvokeNetHandlers(CustomMessagingManager messaging)
        {
            for (int i = 0; i < NetHandlers.Count; i++)
            {
                KeyValuePair<string, Action<CustomMessagingManager>> entry = NetHandlers[i];
                // Each callback gets its own try, so one that throws is logged by label and the
                // remaining ones still run.
                try
                {
                    entry.Value(messaging);
                }
                catch (Exception ex)
                {
                    BetterArmory.Plugin.Log?.LogWarning(LogPrefix + " Net handlers '" + entry.Key + "' threw: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns null when no provider is registered; otherwise it returns whatever the
        /// provider's TryBegin returns, which may also be null.
        /// </summary>
        internal static IThrownPass TryBeginThrownPass(Rigidbody body, Collider collider, float radius, string kind, uint throwId)
        {
            IThrownPassProvider provider = _thrownPass;
            if (provider == null)
            {
                return null;
            }
            return provider.TryBegin(body, collider, radius, kind, throwId);
        }

        internal static bool InteractRay(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
        {
            // Reads the public hook field once, so it stays the same hook for this whole call even
            // if the field is reassigned meanwhile.
            InteractRaycastHook hook = InteractRaycast;
            if (hook == null)
            {
                return Physics.Raycast(ray, out hit, maxDistance, layerMask);
            }
            return hook(ray, out hit, maxDistance, layerMask);
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails supplies the refusal text
        /// shown in RegisterWeapon's warning.
        /// </summary>
        private static string Validate(ExternalWeapon weapon)
        {
            if (weapon == null)
            {
                return "no weapon";
            }
            WeaponConfig definition = weapon.Definition;
            if (definition == null)
            {
                return "no Definition";
            }
            if (weapon.Config == null)
            {
                return "no Config";
            }
            if (!definition.Native)
            {
                return "Definition.Native is false; only native weapons can register";
            }
            if (string.IsNullOrEmpty(definition.Id))
            {
                return "Definition.Id is empty";
            }
            // A weapon counts as a duplicate when the catalog lookup returns an entry whose Id
            // equals the new id.
            if (WeaponCatalog.ById(definition.Id).Id == definition.Id)
            {
                return "a weapon with this id is already registered";
            }
            if (string.IsNullOrEmpty(weapon.AssetDirectory))
            {
                return "AssetDirectory is empty";
            }
            // Each fire mode needs its matching piece: ExternalShot needs an OwnerShot callback,
            // and MeleeSwing needs a MeleeSwing profile on the definition.
            if (definition.FireMode == WeaponFireMode.ExternalShot && weapon.OwnerShot == null)
            {
                return "FireMode is ExternalShot but OwnerShot is not set";
            }
            if (definition.FireMode == WeaponFireMode.MeleeSwing && definition.MeleeSwing == null)
            {
                return "FireMode is MeleeSwing but MeleeSwing is not set";
            }
            // Every optional part that is supplied (landmarks, model assets, first- and
            // third-person profiles) must name the same id as the definition.
            if (weapon.Landmarks != null && weapon.Landmarks.ConfigId != definition.Id)
            {
                return "Landmarks.ConfigId does not match Definition.Id";
            }
            if (weapon.ModelAssets != null && weapon.ModelAssets.WeaponId != definition.Id)
            {
                return "ModelAssets.WeaponId does not match Definition.Id";
            }
            if (weapon.FirstPerson != null && weapon.FirstPerson.ConfigId != definition.Id)
            {
                return "FirstPerson.ConfigId does not match Definition.Id";
            }
            if (weapon.ThirdPerson != null && weapon.ThirdPerson.ConfigId != definition.Id)
            {
                return "ThirdPerson.ConfigId does not match Definition.Id";
            }
            // Checked last, so a weapon that fails an earlier check reports that problem instead
            // of the binding order.
            if (!ArmoryContentConfig.IsBound)
            {
                return "Better Armory has not bound its config yet; register from an Awake that runs after Better Armory's";
            }
            return null;
        }
    }
}
