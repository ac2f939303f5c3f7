/*
 * Bootstraps the BetterArmory BepInEx plugin. Awake binds the user config and a separate developer
 * config, then runs the config migration passes and wires the HUD and ammo bridges. It mirrors
 * config switches into static flags, installs Harmony patches and registers cloned weapons, native
 * weapons and ammo pickups, in that order. Keybind conflicts between reload, the optional upgrades
 * plugin's keys, Switch Throwable and the grenade key are resolved one frame later through the
 * persistent runner; GetGrenadeKey serves the result. Config entries sit in static fields, so
 * every consumer reads the same bound entries. OnDestroy tears down patches and HUD surfaces only
 * when the application is quitting.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using MelvoDex.Gui;
using MelvoDex.HUD;
using MelvoDex.UITheme;
using MelvoDex.Weapons;

namespace BetterArmory
{
    /// <summary>
    /// BepInEx refuses to load this plugin when a HardDependency is absent. A SoftDependency only
    /// makes BepInEx load that plugin first when it is installed, so code touching the soft ones
    /// must cope with them being missing.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.interactions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.company", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zenririx.ui", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id created in Awake, so UnpatchSelf in OnDestroy removes
        /// exactly the patches made under this id.
        /// </summary>
        public const string Guid = "com.zenririx.betterarmory";
        public const string Name = "BetterArmory";
        public const string Version = "1.1.2";

        /// <summary>
        /// Assigned at the top of Awake. Until then it holds null despite the non-null annotation,
        /// which is why ReloadWeaponFpPropConfig checks it before doing anything.
        /// </summary>
        internal static Plugin Instance { get; private set; } = null!;
        internal static ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Created once in Awake. The null check there stops a repeated Awake from building a
        /// second set of actions and subscribing the reload handler twice. OnDestroy sets it back
        /// to null on application quit.
        /// </summary>
        internal static ArmoryKeybinds? Keybinds { get; private set; }

        // ── BetterArmory.dev.cfg — developer/debugging surface ──

        /// <summary>The separate developer/debugging file. Bound in <see cref="BindConfig"/>, before the user-facing
        /// <c>BetterArmory.cfg</c> entries. Developer tuning is only ever read from here.</summary>
        internal static ConfigFile DevConfig { get; private set; } = null!;

        /// <summary>
        /// Exposes the same Harmony object as the private _harmony field, so other code can patch
        /// under this plugin's id.
        /// </summary>
        internal static Harmony? HarmonyInstance { get; private set; }

        // ── Keybinds ──
        public static ConfigEntry<string> GrenadeKeybind = null!;

        // The reload key is registered with LethalCompanyInputUtils (ArmoryKeybinds), so it shows up in the
        // in-game Controls list.

        private static Key? _grenadeKey; // null = disabled

        /// <summary>
        /// Maps a native weapon id to its position, rotation and scale entries. BindEntries clears
        /// and refills it on each bind pass. The heavy shotgun and revolver point at the explicitly
        /// bound fields below; every other native gets entries generated by
        /// BindNativeWeaponVisualEntries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (ConfigEntry<string> Pos, ConfigEntry<string> Rot, ConfigEntry<float> Scale)> NativeWeaponVisualEntries =
            new System.Collections.Generic.Dictionary<string, (ConfigEntry<string> Pos, ConfigEntry<string> Rot, ConfigEntry<float> Scale)>();

        /// <summary>
        /// Looks up the three visual entries for a weapon id. A null id, or an id that was never
        /// bound, returns false with all three outs set to null, so callers must test the return
        /// value before touching the outs.
        /// </summary>
        internal static bool TryGetNativeWeaponVisualConfig(string configId, out ConfigEntry<string> pos, out ConfigEntry<string> rot, out ConfigEntry<float> scale)
        {
            if (configId != null && NativeWeaponVisualEntries.TryGetValue(configId, out var e))
            {
                pos = e.Pos;
                rot = e.Rot;
                scale = e.Scale;
                return true;
            }

            pos = null!;
            rot = null!;
            scale = null!;
            return false;
        }

        /// <summary>
        /// Binds the three entries in the section "Weapons". Their keys are built from the weapon's
        /// DisplayName, while the dictionary key is its Id, and an entry already stored under that
        /// Id is overwritten. A null config or weapon binds nothing and leaves the dictionary
        /// untouched.
        /// </summary>
        internal static void BindNativeWeaponVisualEntries(ConfigFile config, WeaponConfig native)
        {
            if (config == null || native == null)
            {
                return;
            }
            // Authoring pose overrides for a native weapon under its visual root. A scale change moves every
            // landmark derived from the model (sights, ejection port, lights) but not the bore direction.
            // All re-read on each spawn.
            NativeWeaponVisualEntries[native.Id] = (
                config.Bind("Weapons", native.DisplayName + " Visual Pos", "0,0,0",
                    native.DisplayName + " visual-root local position offset 'x,y,z' under the item root. Moves the model AND every landmark derived from it (muzzle, ejection port, sights). Re-read on each spawn."),
                config.Bind("Weapons", native.DisplayName + " Visual Rot", "0,0,0",
                    native.DisplayName + " visual-root local euler rotation 'x,y,z'. Re-read on each spawn."),
                config.Bind("Weapons", native.DisplayName + " Visual Scale", 1f,
                    native.DisplayName + " visual-root uniform scale, for presenting the dimensionally accurate model at Lethal Company's larger-than-life prop proportions. Landmarks scale with it but the bore direction does not; the grab collider follows on its own. The muzzle flash keeps its own size."));
        }

        /// <summary>
        /// Holds the Harmony instance for the plugin's lifetime so OnDestroy can undo its patches
        /// on quit.
        /// </summary>
        private Harmony? _harmony;

        // ── Tactical Config ──

        public static ConfigEntry<string> WeaponsHsVisualPos = null!;
        /// <summary>
        /// These six developer entries are read once by ApplyWeaponVisualConfig in Awake and copied
        /// into WeaponVisuals. Position and rotation are 'x,y,z' strings parsed by ParseVec.
        /// </summary>
        public static ConfigEntry<string> WeaponsHsVisualRot = null!;
        public static ConfigEntry<float> WeaponsHsVisualScale = null!;
        public static ConfigEntry<string> WeaponsRevolverVisualPos = null!;
        public static ConfigEntry<string> WeaponsRevolverVisualRot = null!;
        public static ConfigEntry<float> WeaponsRevolverVisualScale = null!;
        /// <summary>
        /// A value of 0 leaves the ammo reserve untouched; any positive value is the amount an
        /// empty reserve is topped up to on equip.
        /// </summary>
        public static ConfigEntry<int> WeaponsDevGrantShells = null!;
        public static ConfigEntry<bool> WeaponsCameraResidueJanitor = null!;
        /// <summary>
        /// Bound to the user config with an accepted range of 0 to 3.
        /// </summary>
        public static ConfigEntry<float> WeaponsRecoilStrength = null!;

        // ── Tactical Aiming and Recoil ──
        public static ConfigEntry<bool> WeaponsHeavyShotgunFpAnimation = null!;
        /// <summary>
        /// Bound to the developer file together with the heavy shotgun first-person animation
        /// switch above it.
        /// </summary>
        public static ConfigEntry<bool> WeaponsFpLeftHandGunAnchor = null!;

        /// <summary>
        /// Raw 'x,y,z' strings plus a scale; ApplyWeaponFpPropConfig parses them into the cached
        /// WeaponsFpProp*Value properties that the rest of the code reads.
        /// </summary>
        public static ConfigEntry<string> WeaponsFpPropPosDelta = null!;
        public static ConfigEntry<string> WeaponsFpPropRotDelta = null!;
        public static ConfigEntry<float> WeaponsFpPropScaleMult = null!;

        // Maintainer diagnostics and weapon switches.
        public static ConfigEntry<bool> WeaponsFingerCurlDiagnostics = null!;
        /// <summary>
        /// Read once in Awake into CyviMexBallistics.LegacyEnemySpherecast; Awake also logs a
        /// warning when it is on.
        /// </summary>
        public static ConfigEntry<bool> WeaponsLegacyEnemySpherecast = null!;
        /// <summary>
        /// This and the diagnostics switches below are copied into plain static flags in Awake
        /// rather than read live through the entry.
        /// </summary>
        public static ConfigEntry<bool> WeaponsHitResolutionDiagnostics = null!;
        /// <summary>
        /// Bullet holes and melee marks are passed together to WeaponBulletHoleDecals.Configure in
        /// Awake, along with the shared lifetime, fade, cap and scale.
        /// </summary>
        public static ConfigEntry<bool> WeaponsBulletHoleDecalsEnabled = null!;
        /// <summary>
        /// Off hides melee marks on this machine only, per its config description.
        /// </summary>
        public static ConfigEntry<bool> WeaponsMeleeMarksEnabled = null!;
        /// <summary>
        /// Off here both stops this machine's shovel adding marks and ignores other players' shovel
        /// marks, per its config description.
        /// </summary>
        public static ConfigEntry<bool> WeaponsVanillaShovelMarks = null!;
        /// <summary>
        /// Bound to the developer file and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> WeaponsNativeSuppressVanillaBodyTriggers = null!;
        /// <summary>
        /// Copied into WeaponCreatureBlood.Enabled in Awake.
        /// </summary>
        public static ConfigEntry<bool> WeaponsCreatureBlood = null!;

        // ── Weapon Switch Debug ──

        public static ConfigEntry<bool> WeaponSwitchDebugLogging = null!;

        // ── Flamethrower Damage Debug ──

        public static ConfigEntry<bool> FlameDamageDebugLogging = null!;

        // ── Scorch Marks ──

        public static ConfigEntry<bool> ScorchMarksEnabled = null!;

        // ── Ground Fire ──

        /// <summary>The flamethrower stream's ground fire. Host setting: in a
        /// lobby the host's value applies to everyone.</summary>
        internal static HostSetting<bool> GroundFireEnabled = null!;

        // ── Combat Feedback ──

        public static ConfigEntry<bool> CombatFeedbackEnabled = null!;
        /// <summary>
        /// These sub-switches each sit beside the master CombatFeedbackEnabled entry, and all of
        /// them are bound to the user config.
        /// </summary>
        public static ConfigEntry<bool> CombatFeedbackHitMarkerEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> CombatFeedbackHitSoundEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> CombatFeedbackWeaponCrosshairEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> CombatFeedbackWeaponFirePulseEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> CrosshairAccuracySizingEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> CrosshairHonestSizingOnly = null!;
        /// <summary>
        /// Defaults to Hide; the mode only matters while a Better Armory weapon or vanilla shotgun
        /// is held and the interaction reticle is enabled.
        /// </summary>
        public static ConfigEntry<VanillaCursorIconMode> CrosshairVanillaCursorIcon = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> WorldFeedbackEnabled = null!;
        /// <summary>
        /// Bound to the user config and defaults to true.
        /// </summary>
        public static ConfigEntry<bool> WorldFeedbackInteractionReticleEnabled = null!;

        // ── Late Game Upgrades ──

        /// <summary>Master switch for the Hollow Point / Long Barrel / Sleight of Hand / Silver Bullets sync.
        /// Host setting: in a lobby the host's value applies to everyone.</summary>
        internal static HostSetting<bool> LguApplyFirearmUpgrades = null!;

        // Each of these is a HOST setting: in a lobby the host's value applies to
        // every linked client and the client's own value is ignored.
        internal static HostSetting<bool> LguHollowPoint = null!;
        /// <summary>
        /// Bound through ArmoryHostSettings.BindHostSetting like the other Late Game Upgrades
        /// switches.
        /// </summary>
        internal static HostSetting<bool> LguLongBarrel = null!;
        /// <summary>
        /// Bound through ArmoryHostSettings.BindHostSetting.
        /// </summary>
        internal static HostSetting<bool> LguSleightOfHand = null!;
        /// <summary>
        /// Bound through ArmoryHostSettings.BindHostSetting.
        /// </summary>
        internal static HostSetting<bool> LguSilverBullets = null!;

        /// <summary>
        /// An ordinary per-machine entry, not a host setting. It applies when the terminal store is
        /// built, per its config description.
        /// </summary>
        public static ConfigEntry<bool> LguRenameTerminalText = null!;

        /// <summary>True once the keybind conflict pass has run.</summary>
        public static bool KeybindConflictsResolved => _keybindConflictsResolved;

        /// <summary>
        /// Returns null until the deferred conflict pass has run at least once. It also returns
        /// null when the configured name does not parse, or when the name conflicted and both
        /// fallbacks were taken.
        /// </summary>
        public static Key? GetGrenadeKey() => _grenadeKey;

        /// <summary>
        /// The order inside Awake matters. Config is bound before anything reads it, the runner
        /// exists before any coroutine is scheduled, and the visual and prop values are applied
        /// before WeaponRegistry clones prefabs. Native weapons register after the clone pass.
        /// </summary>
        private void Awake()
        {
            // Set first so static helpers that check Instance or write through Log work for the
            // rest of Awake.
            Instance = this;
            Log = Logger;

            // Lets OnDestroy tell a real shutdown from a destroyed host object; without this
            // subscription every destroy would look like a mid-session one.
            Application.quitting += OnApplicationQuitting;

            // Runs before BindConfig, whose passes read ArmoryConfigMigration.State against the
            // same Config.
            ArmoryConfigMigration.CaptureSources(Config.ConfigFilePath);
            BindConfig();
            // Called after BindConfig so the bridges start with every config entry already bound.
            CombatReticleHostBridge.Initialize();
            HotbarAmmoHostBridge.Initialize();
            // The logging delegates use Log?. so a message arriving while Log is unset is dropped
            // instead of throwing.
            AmmoReadoutBridge.Initialize(
                message => Log?.LogInfo(message),
                message => Log?.LogWarning(message));
            // The same null-tolerant log routing is handed to the optional HUD surfaces, as info
            // and warning delegates.
            OptionalHudSurfaces.Info = message => Log?.LogInfo(message);
            OptionalHudSurfaces.Warn = message => Log?.LogWarning(message);

            // Route the terminal-font fallback's own diagnostics into this plugin's log, and name the
            // default the ammo counter is left on - the helper can't know a caller, so the caller says.
            TerminalFontLookup.Info = message => Log?.LogInfo("[AmmoCounterHud] " + message);
            TerminalFontLookup.Warn = message => Log?.LogWarning("[AmmoCounterHud] " + message);
            // The text the helper uses to describe the fallback font when the terminal font cannot
            // be found.
            TerminalFontLookup.MissingFontFallback = "the ammo counter uses the clock font.";

            // Apply saved catalog counts before the store and item list initialize, so the very
            // first registration pass builds the configured set.
            ArmoryContentConfig.ApplyToCatalogs();

            // The persistent runner must exist before any coroutine is scheduled, including the
            // deferred key-conflict resolution below.
            ArmoryPersistentRunner.Ensure();

            // A repeat of Awake on an already built set skips both creation and subscription, so
            // the reload handler is attached at most once per instance.
            if (Keybinds == null)
            {
                Keybinds = new ArmoryKeybinds();
                // The handler is detached again in OnDestroy on quit, before Keybinds is cleared.
                Keybinds.ReloadWeapon.performed += WeaponReloadInput.OnReloadPerformed;
            }
            // Schedules conflict resolution for the next frame. It must follow
            // ArmoryPersistentRunner.Ensure, or the coroutine has no host and resolution falls
            // back to running immediately.
            ResolveKeybindConflictsAfterChainload();
            ArmorySaveBridge.InstallAfterChainload();

            // The config switches are mirrored into plain static flags read by the weapon code.
            WeaponCreatureBlood.Enabled = WeaponsCreatureBlood.Value;
            WeaponHitResolutionDiagnostics.Enabled = WeaponsHitResolutionDiagnostics.Value;
            WeaponFirstPersonAnimation.FingerCurlDiagnostics = WeaponsFingerCurlDiagnostics.Value;
            CyviMexBallistics.LegacyEnemySpherecast = WeaponsLegacyEnemySpherecast.Value;
            // Melee marks share the bullet holes' numbers: each decal lives 15 seconds and fades
            // over its last 2. At most 32 are live at once, at scale 1.
            WeaponBulletHoleDecals.Configure(
                WeaponsBulletHoleDecalsEnabled.Value, WeaponsMeleeMarksEnabled.Value,
                lifetimeSeconds: 15f, fadeSeconds: 2f,
                maxLive: 32, scale: 1f);
            // Warns once at load whenever the legacy cast is switched on.
            if (WeaponsLegacyEnemySpherecast.Value)
            {
                Log.LogWarning("[CyviMexVfx] Legacy Enemy Spherecast is ON: enemy damage ignores the pellet direction and sweeps a 5 m sphere " +
                    "from 10 m behind the shooter (#116). The crosshair does not describe what takes damage while this is on.");
            }
            // Both apply steps parse config strings into cached values; a malformed vector falls
            // back to zero and a missing scale entry to 1.
            ApplyWeaponVisualConfig();
            ApplyWeaponFpPropConfig();

            // Config settings must be applied before WeaponRegistry clones the prefab.
            _harmony = new Harmony(Guid);
            HarmonyInstance = _harmony;
            // The round lifecycle installs its own patches on this Harmony instance before
            // PatchAll applies every attribute patch in the assembly.
            ArmoryRoundLifecycle.Install(_harmony);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // The terminal text patches are added after PatchAll on the same instance, so
            // UnpatchSelf removes them too.
            LguFirearmBridge.InstallTerminalTextPatches(_harmony);
            // Registers the cloned weapons first; the native and ammo passes below come after it.
            WeaponRegistry.TryRegisterAll();
            // Native weapons register after the clone pass.
            try
            {
                // A failure here is logged and Awake continues, so the ammo pickups, wall mounts
                // and summary log still run.
                NativeWeaponRegistry.TryRegisterAll();
            }
            catch (Exception ex)
            {
                Log.LogError($"[ZENRIRIXNative] Registration during plugin Awake threw safely: {ex}");
            }
            try
            {
                // Wrapped the same way, so a failing ammo registration leaves the plugin loaded
                // with whatever registered before the failure.
                AmmoPickupRegistry.TryRegisterAll();
            }
            catch (Exception ex)
            {
                Log.LogError($"[ZENRIRIXAmmo] Registration during plugin Awake threw safely: {ex}");
            }
            // Loads the wall mount assets after every registration pass.
            WallMountAssets.Load();
            // Logs the three registration counts in one line, for example native=3 ammo=2
            // clones=5.
            Log.LogInfo($"[CyviMexs] registration pass: native={NativeWeaponRegistry.RegisteredCount} " +
                $"ammo={AmmoPickupRegistry.RegisteredCount} clones={WeaponRegistry.RegisteredCount}");

            Log.LogMessage($"{Name} {Version} loaded");
        }

        // Only genuine shutdown tears down the process-global shared state. In the host-GameObject-destroyed-
        // mid-session case we just warn: the harmony patches and global static state are left intact.
        private void OnDestroy()
        {
            // Without the quitting flag this is a destroyed host object mid-session. The method
            // warns and returns, so patches, keybinds and HUD state stay live for the rest of the
            // session.
            if (!_applicationQuitting)
            {
                Log?.LogWarning($"[CyviMexs] The plugin host GameObject was destroyed mid-session (BepInEx [Chainloader] " +
                    $"HideManagerGameObject is false). Harmony patches remain ACTIVE and nothing was torn down; gameplay continues normally.");
                return;
            }

            // Detaches the handler added in Awake before the instance is dropped, so the input
            // action no longer calls into the reload code.
            if (Keybinds != null && Keybinds.ReloadWeapon != null)
            {
                Keybinds.ReloadWeapon.performed -= WeaponReloadInput.OnReloadPerformed;
            }

            // Drop the spent instance so a later code path can't trip over it.
            Keybinds = null;

            // Release the reticle helper and the ammo surfaces this plugin set up.
            ArmoryCombatReticlePatch.Shutdown();
            // Each bridge initialized in Awake gets its matching Shutdown here. The reticle patch
            // helper is released first.
            HotbarAmmoHostBridge.Shutdown();
            AmmoReadoutBridge.Shutdown();
            OptionalHudSurfaces.Shutdown();

            // Removes every patch made under this plugin's Harmony id, including the lifecycle and
            // terminal text patches. The null-conditional covers a destroy before Awake created
            // the instance.
            _harmony?.UnpatchSelf();
        }

        // OnDestroy alone cannot tell shutdown from a destroyed host GameObject (BepInEx
        // HideManagerGameObject left false, or a scene cleanup); this flag is what separates the two.
        private static bool _applicationQuitting;

        /// <summary>
        /// Subscribed to Application.quitting in Awake. Once it sets the flag, the next OnDestroy
        /// takes the full teardown path.
        /// </summary>
        private static void OnApplicationQuitting()
        {
            _applicationQuitting = true;
        }

        // ─────────────────────────────────────────────────────────────────
        // Dev config file creation
        // ─────────────────────────────────────────────────────────────────

        private ConfigFile CreateDevConfig()
        {
            // The developer file sits beside the main config; an empty directory name falls back
            // to BepInEx's config folder.
            var directory = System.IO.Path.GetDirectoryName(Config.ConfigFilePath);
            var path = System.IO.Path.Combine(string.IsNullOrEmpty(directory) ? Paths.ConfigPath : directory, DevConfigFileName);
            var metadata = MetadataHelper.GetMetadata(this);

            // When the file does not exist, the entries bind in memory with their defaults.
            // Neither saveOnInit nor SaveOnConfigSet is on, so nothing creates the file, and
            // developer settings only apply once someone creates the file by hand.
            if (!System.IO.File.Exists(path))
            {
                return new ConfigFile(path, saveOnInit: false, metadata) { SaveOnConfigSet = false };
            }

            // An existing file is loaded and, with saveOnInit true, written back with every entry
            // bound afterwards.
            try
            {
                return new ConfigFile(path, saveOnInit: true, metadata);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[ZENRIRIXArmoryConfig] Could not read {DevConfigFileName}; developer settings use their defaults this session: {ex.Message}");
                // If the existing file cannot be read, the ConfigFile points at a fresh unique
                // path that cannot exist yet. Defaults load, and with SaveOnConfigSet off the
                // unreadable file is left untouched.
                return new ConfigFile(path + "." + System.Guid.NewGuid().ToString("N") + ".unused", saveOnInit: false, metadata) { SaveOnConfigSet = false };
            }
        }

        /// <summary>
        /// The developer file name, used both to build the path and in log messages.
        /// </summary>
        internal const string DevConfigFileName = "BetterArmory.dev.cfg";

        /// <summary>
        /// Binds both files and runs the migration passes with automatic saving suspended, so the
        /// user config is written once instead of on every Bind. The finally block restores the
        /// previous save setting even if a pass throws.
        /// </summary>
        private void BindConfig()
        {
            // The developer file must exist before BindEntries, which binds many entries into it.
            DevConfig = CreateDevConfig();

            var previousSaveOnConfigSet = Config.SaveOnConfigSet;
            // With this off, each Bind and each migration change stays in memory until
            // SaveThenStamp writes the file.
            Config.SaveOnConfigSet = false;
            try
            {
                BindEntries();
                // Every pass runs before the save, so their changes are folded into the one save,
                // and the save runs before the stamp.
                int adopted = ArmoryConfigMigration.Apply(Config);
                // Receives both files, since retired keys can live in either.
                int pruned = ArmoryConfigMigration.PruneRetiredKeys(Config, DevConfig);
                ArmoryConfigState state = ArmoryConfigMigration.State;
                var lines = new System.Collections.Generic.List<string>();
                int retuned = ArmoryConfigMigration.RetuneDefaults(Config, state, lines);
                // The flag is true when any pass changed something. For example, 2 adopted, 0
                // pruned and 1 retuned gives 3 > 0, so true; all three at 0 gives false.
                ArmoryConfigMigration.SaveThenStamp(
                    Config, state, adopted + pruned + retuned > 0, lines);
            }
            finally
            {
                Config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
        }

        /// <summary>
        /// User-facing entries go to Config and developer tuning to DevConfig. The file chosen for
        /// each entry decides where a player can change it.
        /// </summary>
        private void BindEntries()
        {
            // The stored string is parsed by ParseKey during conflict resolution, and
            // ResolveAbilityKey may overwrite it with a fallback name.
            GrenadeKeybind = Config.Bind(
                "Keybinds", "Grenade Key", "b",
                "Key to throw one of the ACTIVE throwable from your persistent throwable reserve, while holding anything. " +
                "Pick the active throwable with the \"[ZENRIRIX] Switch Throwable\" control (default N) in the game's keybind menu. Use Unity InputSystem Key names.");

            // ── Weapon Switch Debug ──
            WeaponSwitchDebugLogging = DevConfig.Bind(
                "Weapons", "Switch Debug Logging", false,
                "Log item and animator state before and after weapon inventory switches for troubleshooting.");

            FlameDamageDebugLogging = DevConfig.Bind(
                "Flamethrower Stream", "Damage Debug Logging", false,
                "Write one log line for every point of creature damage the flamethrower or its ground fire lands (channel, creature, force, remaining HP, time). Host only. Leave off in normal play.");

            ScorchMarksEnabled = Config.Bind(
                "Scorch Marks", "Enabled", true,
                "Leave scorch marks on floors and walls where the flamethrower stream dwells.");

            // Host settings are bound through ArmoryHostSettings rather than Config.Bind directly,
            // so the host's value can take over in a lobby.
            GroundFireEnabled = ArmoryHostSettings.BindHostSetting(
                Config,
                "Ground Fire", "Enabled", true,
                "Leave a burning patch on the floor where the flamethrower stream dwells. " +
                "In a lobby the host's value applies.");

            WeaponsHsVisualPos = DevConfig.Bind(
                "Weapons", "Heavy Shotgun Visual Pos", "0,0,0",
                "Heavy Shotgun native visual-root position nudge 'x,y,z' on top of its accepted grip mount. Re-read on each spawn.");
            WeaponsHsVisualRot = DevConfig.Bind(
                "Weapons", "Heavy Shotgun Visual Rot", "0,0,0",
                "Heavy Shotgun native visual-root euler nudge 'x,y,z' on top of its accepted grip mount. Re-read on each spawn.");
            WeaponsHsVisualScale = DevConfig.Bind(
                "Weapons", "Heavy Shotgun Visual Scale", 1f,
                "Heavy Shotgun native visual-root scale multiplier on top of its accepted 1.5523 base scale. Re-read on each spawn.");
            WeaponsRevolverVisualPos = DevConfig.Bind(
                "Weapons", "Revolver Visual Pos", "0,0,0",
                "Revolver native visual-root position nudge 'x,y,z' on top of its accepted grip mount. Re-read on each spawn.");
            WeaponsRevolverVisualRot = DevConfig.Bind(
                "Weapons", "Revolver Visual Rot", "0,0,0",
                "Revolver native visual-root euler nudge 'x,y,z' on top of its accepted grip mount. Re-read on each spawn.");
            WeaponsRevolverVisualScale = DevConfig.Bind(
                "Weapons", "Revolver Visual Scale", 1f,
                "Revolver native visual-root scale multiplier on top of its accepted 1.4427 base scale. Re-read on each spawn.");
            WeaponsDevGrantShells = DevConfig.Bind(
                "Weapons", "Dev Grant Shells When Empty", 0,
                "Dev-only: when a gun is equipped and finds its ammo reserve empty, top it up to this amount so reload-from-reserve is testable without looting. 0 = off, which is the shipped value.");
            WeaponsCameraResidueJanitor = DevConfig.Bind(
                "Weapons", "Camera Residue Janitor", true,
                "Heal safe local gameplay-camera yaw/roll residue after recoil and live-body animation sessions. Disable only for camera-writer diagnostics.");

            // The AcceptableValueRange makes BepInEx clamp values outside 0 to 3 into that range.
            WeaponsRecoilStrength = Config.Bind(
                "Weapons", "Recoil Strength", 1f,
                new ConfigDescription(
                    "Global multiplier on every Better Armory weapon's camera kick (feel only; spread and bloom do not change). 0 turns the kick off. Read on every shot.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // ── Tactical Aiming and Recoil ──
            WeaponsHeavyShotgunFpAnimation = DevConfig.Bind(
                "Weapons", "Heavy Shotgun FP Animation", true,
                "Enable the Heavy Shotgun first-person arms and animated prop interaction.");

            WeaponsFpLeftHandGunAnchor = DevConfig.Bind(
                "Weapons", "FP Left Hand Gun Anchor", true,
                "Re-anchor the first-person Heavy Shotgun left-hand IK target to the actual gun prop pose each frame.");

            WeaponsFpPropPosDelta = DevConfig.Bind(
                "Weapons", "FP Prop Pos Delta", "0,0,0",
                "First-person Heavy Shotgun prop local position delta 'x,y,z' in meters. Re-read on each interaction start.");
            WeaponsFpPropRotDelta = DevConfig.Bind(
                "Weapons", "FP Prop Rot Delta", "0,0,0",
                "First-person Heavy Shotgun prop local euler rotation delta 'x,y,z' in degrees. Re-read on each interaction start.");
            WeaponsFpPropScaleMult = DevConfig.Bind(
                "Weapons", "FP Prop Scale Mult", 1f,
                "First-person Heavy Shotgun prop local scale multiplier. Re-read on each interaction start.");

            // Maintainer diagnostics — these record measurements rather than change behaviour, so they stay
            // configurable but on the developer file rather than the user config.
            WeaponsFingerCurlDiagnostics = DevConfig.Bind(
                "Weapons", "Finger Curl Diagnostics", false,
                "Diagnostic-only: log the live first-person finger, fingertip, and thumb curl deltas every two seconds while a weapon is held. Off by default; enable only when tuning the hand pose.");

            WeaponsHitResolutionDiagnostics = DevConfig.Bind(
                "Weapon Debug", "Hit Resolution", false,
                "Diagnostic-only: log every pellet's enemy hit resolution (cast origin, each enemy-layer candidate and why it was kept or rejected, the chosen one) as [ZENRIRIXHitRes] lines, for diagnosing missed enemy hits. Very verbose; leave off in play.");

            WeaponsBulletHoleDecalsEnabled = Config.Bind(
                "Weapons", "Bullet Hole Decals", true,
                "Place fading RVFX mesh-quad bullet holes on world surfaces hit by native ZENRIRIX weapons (#85). " +
                "Players, creatures, and held items are excluded by the shared impact-surface guard.");
            WeaponsMeleeMarksEnabled = Config.Bind(
                "Weapons", "Melee Marks Enabled", true,
                "Draw the fading marks that melee weapons and the vanilla shovel leave on walls and floors (#722). " +
                "Marks use the bullet holes' built-in lifetime, fade, cap and size and only stick to static world surfaces; off hides them on this machine only.");
            WeaponsVanillaShovelMarks = Config.Bind(
                "Weapons", "Vanilla Shovel Marks", true,
                "Let the vanilla shovel leave a burst and a surface mark where it hits walls and floors (#722). " +
                "Marks use the bullet holes' built-in lifetime, fade, cap and size and only stick to static world surfaces; off, this machine's shovel adds nothing and ignores other players' shovel marks.");
            // The visual-pose overrides for native weapons. The Heavy Shotgun's and the Revolver's entries
            // are the ones bound explicitly above; every other native weapon's entries are generated by
            // BindNativeWeaponVisualEntries, keyed by the weapon id.
            NativeWeaponVisualEntries.Clear();
            // Each of this plugin's native weapons gets exactly one map entry.
            foreach (var native in WeaponCatalog.OwnNative())
            {
                if (native.Id == "heavy_shotgun")
                {
                    // The heavy shotgun and revolver reuse the fields ApplyWeaponVisualConfig
                    // reads. The map lookup and the WeaponVisuals copy then see the same entries.
                    NativeWeaponVisualEntries[native.Id] = (WeaponsHsVisualPos, WeaponsHsVisualRot, WeaponsHsVisualScale);
                }
                else if (native.Id == "revolver")
                {
                    NativeWeaponVisualEntries[native.Id] = (WeaponsRevolverVisualPos, WeaponsRevolverVisualRot, WeaponsRevolverVisualScale);
                }
                else
                {
                    // Every other native weapon gets generated entries in the developer file, not
                    // the user config.
                    BindNativeWeaponVisualEntries(DevConfig, native);
                }
            }
            // Bound to the developer file and defaults to true.
            WeaponsNativeSuppressVanillaBodyTriggers = DevConfig.Bind(
                "Weapons", "Native Suppress Vanilla Body Triggers", true,
                "Stop native ZENRIRIX weapons firing vanilla's ShootShotgun/ReloadShotgun/SwitchGunSafety animator parameters into a player body the animation API currently owns. Required by the runtime wiring contract: never fire fallback vanilla triggers into an externally owned custom controller. When no ZENRIRIX interaction is active the vanilla triggers still play, because no authored body animation exists to replace them yet (#96).");
            // Bound to the developer file and defaults to false.
            WeaponsLegacyEnemySpherecast = DevConfig.Bind(
                "Weapons", "Legacy Enemy Spherecast", false,
                "Escape hatch (#116): restore the pre-2026-08-02 enemy damage cast — a 5 metre " +
                "sphere swept from 10 m BEHIND the shooter along the un-spread aim vector, out to " +
                "25 m. That shape damaged every enemy in a roughly 10 m wide, 35 m long capsule " +
                "regardless of where the bullet actually went, which made the crosshair and the " +
                "whole accuracy model decorative for damage. Native weapons now resolve enemies per " +
                "pellet, on the pellet's own direction, within 'EnemyCastRadiusMeters' and no " +
                "further than the pellet actually travelled. Turn this on only to A/B the old feel; " +
                "it cannot be right, only familiar.");

            // Creature blood needs the optional blood plugin; this switch is only copied into
            // WeaponCreatureBlood.Enabled in Awake.
            WeaponsCreatureBlood = Config.Bind(
                "Weapons", "Creature Blood", true,
                "Make flesh and insectoid creatures bleed where a bullet lands (#120), using the optional " +
                "ZENRIRIXBloodFX plugin's blood system — the same bursts, splatter and decal budget that player " +
                "blood uses, so the '08 - Blood FX' section of com.zenririx.bloodfx.cfg governs how much of it " +
                "there is. Robots spark instead and never bleed; ghosts and unclassified creatures draw " +
                "nothing. ZENRIRIXBloodFX is NOT a dependency: without it installed, creature hits simply draw " +
                "no blood. Turning Blood FX off there turns this off with it; this switch exists to judge " +
                "creature blood separately from player blood.");

            // ── Combat Feedback ──
            CombatFeedbackEnabled = Config.Bind(
                "Combat Feedback", "Enabled", true,
                "Enable global combat feel improvements such as hit markers and enemy hit flashes.");

            CombatFeedbackHitMarkerEnabled = Config.Bind(
                "Combat Feedback", "Hit Marker Enabled", true,
                "Show a brief center-screen hit marker when the local player hits an enemy.");

            CombatFeedbackHitSoundEnabled = Config.Bind(
                "Combat Feedback", "Hit Sound Enabled", true,
                "Play a small UI tick when the local player hits an enemy.");

            CombatFeedbackWeaponCrosshairEnabled = Config.Bind(
                "Combat Feedback", "Weapon Crosshair Enabled", true,
                "Show a subtle center crosshair while holding a Better Armory weapon or a vanilla shotgun. Other mods' guns, melee weapons, and tools draw nothing.");

            CombatFeedbackWeaponFirePulseEnabled = Config.Bind(
                "Combat Feedback", "Weapon Fire Pulse Enabled", true,
                "Pulse the weapon crosshair when firing an aimed/projectile weapon.");

            CrosshairAccuracySizingEnabled = Config.Bind(
                "Crosshair", "Accuracy Sizing", true,
                "Size the weapon crosshair from the cone the weapon would actually fire right now " +
                "— its spread plus movement, stance, fire and recoil bloom — projected through the " +
                "live camera FOV. Shotgun brackets draw at a third of their pattern so they stay a " +
                "compact reticle rather than a frame around the view. Off falls back to the old " +
                "fixed 16-24 px gap for every weapon except the shotgun bracket, which keeps its " +
                "resolution-relative fixed size.");

            CrosshairHonestSizingOnly = Config.Bind(
                "Crosshair", "Honest Sizing Only", true,
                "Only size the crosshair from spread when that spread reaches a bullet. The cloned " +
                "first-generation weapons fire through vanilla ShootGun, which applies NO spread at " +
                "all, so their authored cone is decoration — with this on they draw a fixed per-" +
                "family size instead of a number nothing consumes. Each weapon stops being cosmetic " +
                "as it migrates to the native base (#117). Turn off to let those weapons bloom " +
                "cosmetically anyway.");

            CrosshairVanillaCursorIcon = Config.Bind(
                "Crosshair", "Vanilla Cursor Icon",
                VanillaCursorIconMode.Hide,
                "How the vanilla centre interaction icon coexists with Better Armory's target cue while a Better Armory weapon or vanilla shotgun is held. Hide replaces it only while that cue is active, Fade keeps it enabled at zero alpha for compatibility, and Show leaves both visible. With no such weapon held, or with the Interaction Reticle disabled, the vanilla icon is never touched.");

            // ── World Feedback ──
            WorldFeedbackEnabled = Config.Bind(
                "World Feedback", "Enabled", true,
                "Enable Better Armory's global client-side interaction, scrap, near miss, and scan feedback. " +
                "This affects ordinary gameplay even when no weapon is held and the ZENRIRIX Upgrades menu is closed.");

            WorldFeedbackInteractionReticleEnabled = Config.Bind(
                "World Feedback", "Interaction Reticle Enabled", true,
                "Replace the vanilla interaction icon with a small centre cue inside the weapon crosshair " +
                "while a Better Armory weapon or vanilla shotgun is held and a pickup or interactable is targeted. " +
                "With anything else in hand the vanilla icon shows as normal. Turn this off to keep the vanilla icon while holding weapons too.");

            // The master switch for the four per-upgrade host settings below; all five are bound
            // as host settings.
            LguApplyFirearmUpgrades = ArmoryHostSettings.BindHostSetting(
                Config,
                "Late Game Upgrades", "Apply Firearm Upgrades", true,
                "Apply your Late Game Upgrades Hollow Point, Long Barrel, Sleight of Hand and Silver Bullets ranks " +
                "to Better Armory firearms (the Flamethrower is not a firearm), and your Bullet Resistance to " +
                "Better Armory and blacksite soldier gunshots that hit you. " +
                "In a lobby the host's value applies to everyone. Does nothing without Late Game Upgrades.");

            LguHollowPoint = ArmoryHostSettings.BindHostSetting(
                Config,
                "Late Game Upgrades", "Hollow Point", true,
                "Hollow Point raises firearm enemy damage in proportion to its bonus on the vanilla shotgun's " +
                "close-range hit (+1 on 5 is +20%). Pellet damage is rounded fairly so the average matches. " +
                "The host's value can refuse the extra damage for everyone.");

            LguLongBarrel = ArmoryHostSettings.BindHostSetting(
                Config,
                "Late Game Upgrades", "Long Barrel", true,
                "Long Barrel lengthens firearm range and stretches the damage falloff by the same percentage. " +
                "Friendly-fire range is unchanged, as on the vanilla shotgun. The host's value can refuse the " +
                "longer damage range for everyone; the shot then still travels further but only damages " +
                "creatures within the normal range.");

            LguSleightOfHand = ArmoryHostSettings.BindHostSetting(
                Config,
                "Late Game Upgrades", "Sleight of Hand", true,
                "Sleight of Hand shortens firearm reloads by Late Game Upgrades' own reload-time scale (12.5% " +
                "per 25% advertised). Reload sounds for everyone follow the shorter reload.");

            LguSilverBullets = ArmoryHostSettings.BindHostSetting(
                Config,
                "Late Game Upgrades", "Silver Bullets", true,
                "Silver Bullets lets your firearm kill a Ghost Girl it hits. The host carries out the kill, so " +
                "the host's value can refuse it for everyone.");

            // The terminal rewording is a per-machine entry rather than a host setting.
            LguRenameTerminalText = Config.Bind(
                "Late Game Upgrades", "Rename Terminal Text", true,
                "Reword these four upgrades in the Late Game Upgrades terminal so they say firearm instead of " +
                "shotgun. Applies when the terminal store is built, so change it before loading a save.");

            // Bound last. Awake applies these values to the catalogs right after BindConfig
            // returns.
            ArmoryContentConfig.Bind(Config);
        }

        // ─────────────────────────────────────────────────────────────────
        // Keybind registration
        // ─────────────────────────────────────────────────────────────────

        static bool _keybindConflictsResolved;

        // Waits one frame so every plugin's Awake has run before the keys are resolved.
        static System.Collections.IEnumerator ResolveKeybindConflictsNextFrame()
        {
            // The first yield hands control back to the runner; resolution resumes on the next
            // frame, after every plugin's Awake has run.
            yield return null;
            ResolveKeybindConflicts();
        }

        /// <summary>
        /// ArmoryPersistentRunner.Run returns null when it cannot start the coroutine. In that case
        /// the pass runs now, inside Awake.
        /// </summary>
        private static void ResolveKeybindConflictsAfterChainload()
        {
            // Run one frame after every plugin's Awake so LethalCompanyInputUtils has already
            // loaded and persisted overrides are visible. Without a runner host, resolve immediately.
            if (ArmoryPersistentRunner.Run(ResolveKeybindConflictsNextFrame()) == null)
            {
                Log?.LogWarning("[BetterArmory] No persistent runner host; resolving throwable keybinds immediately, without MelvoDex' claimed keys.");
                ResolveKeybindConflicts();
            }
        }

        /// <summary>
        /// For example, with reload on R and Switch Throwable free on N, a grenade configured as
        /// "n" collides with N. It moves to B, or to M when B is taken. If both are taken, the
        /// grenade key becomes null.
        /// </summary>
        private static void ResolveKeybindConflicts()
        {
            // The set is rebuilt on every pass. Claims are made in order: reload, then
            // MelvoDex' keys, then Switch Throwable, then the grenade. A key claimed
            // earlier wins, and the grenade gives way to everything before it.
            var used = new System.Collections.Generic.HashSet<Key>();
            // Every keyboard binding of the reload action is reserved, including overridden ones,
            // since effectivePath is read.
            ReserveActionKeys(used, Keybinds?.ReloadWeapon);
            // Reserves R when Keybinds is missing, so neither throwable key can land on it.
            if (Keybinds == null)
            {
                // Without the keybind actions, reserve the reload fallback R so nothing can alias it.
                ReserveKey(used, Key.R);
            }

            // Keys the optional MelvoDex plugin claimed for its own actions are reserved before the
            // throwable keys are resolved.
            ReserveUpgradesKeys(used);
            // Prefers N as the fallback, then H, and rewrites the binding through an input
            // override rather than the config file.
            ResolveActionKey(used, Keybinds?.SwitchThrowable, Key.N, Key.H, "Switch Throwable");

            // The grenade key is re-parsed from the entry on each pass, so a fallback written by
            // an earlier pass is what gets read next time.
            _grenadeKey = ParseKey(GrenadeKeybind.Value);

            ResolveAbilityKey(used, ref _grenadeKey, GrenadeKeybind, Key.B, Key.M, "Grenade");
            _keybindConflictsResolved = true;
        }

        /// <summary>
        /// Reserves each name the optional upgrades plugin reports; names that do not parse as a
        /// Key, ignoring case, are skipped.
        /// </summary>
        private static void ReserveUpgradesKeys(System.Collections.Generic.HashSet<Key> used)
        {
            foreach (var name in UpgradesBridge.GetReservedKeyNames())
            {
                if (Enum.TryParse<Key>(name, true, out var key))
                {
                    used.Add(key);
                }
            }
        }

        /// <summary>
        /// A null action reserves nothing. Bindings whose path is not a keyboard key parse to null
        /// and are ignored by ReserveKey.
        /// </summary>
        private static void ReserveActionKeys(System.Collections.Generic.HashSet<Key> used, UnityEngine.InputSystem.InputAction action)
        {
            if (action == null)
            {
                return;
            }

            foreach (var binding in action.bindings)
            {
                ReserveKey(used, ParseKeyboardBindingPath(binding.effectivePath));
            }
        }

        // Parses the keyboard key named by a binding path, including top-row digit paths.
        private static Key? ParseKeyboardBindingPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            const string prefix = "<Keyboard>/";
            // Only keyboard paths count, so mouse and gamepad bindings never reserve or conflict.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Digits are checked before the enum parse, which would otherwise read "1" as a
            // numeric enum value.
            string key = path.Substring(prefix.Length).Trim();
            Key? digit = TopRowDigitKey(key);
            if (digit.HasValue)
            {
                return digit;
            }
            return Enum.TryParse<Key>(key, true, out var parsed) ? parsed : (Key?)null;
        }

        // Binding paths and the grenade key name the top-row digits "1".."9" and "0", not
        // "Digit1".."Digit9", so a literal parse would throw away exactly the digit keys. Null for
        // any other text.
        private static Key? TopRowDigitKey(string name)
        {
            if (name.Length == 1 && name[0] >= '1' && name[0] <= '9')
            {
                return (Key)((int)Key.Digit1 + (name[0] - '1'));
            }
            return name == "0" ? Key.Digit0 : (Key?)null;
        }

        /// <summary>
        /// A null key adds nothing to the set.
        /// </summary>
        private static void ReserveKey(System.Collections.Generic.HashSet<Key> used, Key? key)
        {
            if (key.HasValue)
            {
                used.Add(key.Value);
            }
        }

        /// <summary>
        /// Resolves a config-backed key. A null key returns at once and reserves nothing; a free
        /// key is reserved as it is. On a clash the entry is rewritten to the fallback's lowercase
        /// name, for example Key.M becomes "m", so the next ParseKey reads it.
        /// </summary>
        private static void ResolveAbilityKey(
            System.Collections.Generic.HashSet<Key> used,
            ref Key? key,
            ConfigEntry<string> entry,
            Key preferredFallback,
            Key secondaryFallback,
            string label)
        {
            if (!key.HasValue)
            {
                return;
            }

            if (!used.Contains(key.Value))
            {
                used.Add(key.Value);
                return;
            }

            // The preferred fallback is chosen when free, otherwise the secondary one. The
            // secondary is then tested for being taken as well.
            var fallback = !used.Contains(preferredFallback) ? preferredFallback : secondaryFallback;
            if (used.Contains(fallback))
            {
                Log?.LogWarning($"{label} keybind conflicts with another ability key; {label} keybind disabled until config is changed.");
                // Disabling only sets the runtime key to null; the entry keeps the conflicting
                // name, so this repeats on each pass until the config changes.
                key = null;
                return;
            }

            entry.Value = fallback.ToString().ToLowerInvariant();
            key = fallback;
            used.Add(fallback);
            Log?.LogWarning($"{label} keybind conflicted with another ability; reassigned to [{entry.Value}].");
        }

        /// <summary>
        /// Resolves an action-backed key. It uses the first non-composite binding with a keyboard
        /// path and changes that binding only through ApplyBindingOverride, which alters the
        /// effective path. An action with no such binding is left alone and reserves nothing.
        /// </summary>
        private static void ResolveActionKey(
            System.Collections.Generic.HashSet<Key> used,
            UnityEngine.InputSystem.InputAction action,
            Key preferredFallback,
            Key secondaryFallback,
            string label)
        {
            if (action == null)
            {
                return;
            }

            int bindingIndex = -1;
            Key? current = null;
            for (int i = 0; i < action.bindings.Count; i++)
            {
                var binding = action.bindings[i];
                // Composite bindings and their parts are skipped, so a composite's keys are never
                // moved or treated as this action's key.
                if (binding.isComposite || binding.isPartOfComposite)
                {
                    continue;
                }

                current = ParseKeyboardBindingPath(binding.effectivePath);
                if (current.HasValue)
                {
                    bindingIndex = i;
                    break;
                }
            }

            if (!current.HasValue)
            {
                return;
            }

            if (!used.Contains(current.Value))
            {
                used.Add(current.Value);
                return;
            }

            var fallback = !used.Contains(preferredFallback) ? preferredFallback : secondaryFallback;
            if (used.Contains(fallback))
            {
                // An empty override path leaves that binding with no control. The action stays
                // disabled until the player rebinds it in the keybind menu.
                action.ApplyBindingOverride(bindingIndex, string.Empty);
                Log?.LogWarning($"{label} keybind conflicts with another ability key; {label} keybind disabled until it is rebound in the keybind menu.");
                return;
            }

            var fallbackPath = fallback.ToString().ToLowerInvariant();
            // The override path is the keyboard prefix plus the lowercase key name, for example
            // "<Keyboard>/h".
            action.ApplyBindingOverride(bindingIndex, "<Keyboard>/" + fallbackPath);
            used.Add(fallback);
            Log?.LogWarning($"{label} keybind conflicted with another ability; reassigned to [{fallbackPath}].");
        }

        // Format a Key for HUD display, e.g. "B".
        public static string FormatKeyLabel(Key? key, string fallback)
        {
            string raw = key.HasValue ? key.Value.ToString() : fallback;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }
            // Normalise key names to short form:
            // * Digit1..Digit0 → 1..0
            // * Numpad0..NumpadEnter → NUM0..NUMENTER
            // * Alpha0..Alpha9 → 0..9
            if (raw.StartsWith("Digit", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring("Digit".Length);
            }
            else if (raw.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase))
            {
                raw = "NUM" + raw.Substring("Numpad".Length);
            }
            else if (raw.StartsWith("Alpha", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring("Alpha".Length);
            }
            return raw.ToUpperInvariant();
        }

        // ─────────────────────────────────────────────────────────────────
        // Config helpers
        // ─────────────────────────────────────────────────────────────────

        // ── FP Animation Config ──

        internal static Vector3 WeaponsFpPropPosDeltaValue { get; private set; } = Vector3.zero;
        /// <summary>
        /// These three cached values default to zero, zero and 1 until ApplyWeaponFpPropConfig
        /// first runs in Awake.
        /// </summary>
        internal static Vector3 WeaponsFpPropRotDeltaValue { get; private set; } = Vector3.zero;
        internal static float WeaponsFpPropScaleMultValue { get; private set; } = 1f;

        // Re-reads the FP prop delta config from the developer file, if it exists, and applies it.
        internal static void ReloadWeaponFpPropConfig()
        {
            if (Instance == null)
            {
                return;
            }
            // The developer file is the one the Tactical Aiming and Recoil section lives in.
            if (DevConfig != null && System.IO.File.Exists(DevConfig.ConfigFilePath))
            {
                // A failed reload is logged and the entries keep their in-memory values, which are
                // still parsed and applied below.
                try { DevConfig.Reload(); }
                catch (Exception ex) { Log?.LogWarning($"[CyviMexs.FP] {DevConfigFileName} reload failed: {ex.Message}"); }
            }
            ApplyWeaponFpPropConfig();
        }

        /// <summary>
        /// The null-conditional reads fall back to zero vectors and scale 1 when an entry has not
        /// been bound.
        /// </summary>
        private static void ApplyWeaponVisualConfig()
        {
            WeaponVisuals.HeavyShotgunPos = ParseVec(WeaponsHsVisualPos?.Value, Vector3.zero);
            WeaponVisuals.HeavyShotgunEuler = ParseVec(WeaponsHsVisualRot?.Value, Vector3.zero);
            WeaponVisuals.HeavyShotgunScale = WeaponsHsVisualScale != null ? WeaponsHsVisualScale.Value : 1.0f;
            WeaponVisuals.RevolverPos = ParseVec(WeaponsRevolverVisualPos?.Value, Vector3.zero);
            WeaponVisuals.RevolverEuler = ParseVec(WeaponsRevolverVisualRot?.Value, Vector3.zero);
            WeaponVisuals.RevolverScale = WeaponsRevolverVisualScale != null ? WeaponsRevolverVisualScale.Value : 1.0f;
        }

        /// <summary>
        /// The same fallbacks apply here, so a call before BindEntries leaves zero deltas and scale
        /// 1.
        /// </summary>
        private static void ApplyWeaponFpPropConfig()
        {
            WeaponsFpPropPosDeltaValue = ParseVec(WeaponsFpPropPosDelta?.Value, Vector3.zero);
            WeaponsFpPropRotDeltaValue = ParseVec(WeaponsFpPropRotDelta?.Value, Vector3.zero);
            WeaponsFpPropScaleMultValue = WeaponsFpPropScaleMult != null ? WeaponsFpPropScaleMult.Value : 1.0f;
        }

        /// <summary>
        /// Internal access to ParseVec, with the same rules for blank, malformed and non-numeric
        /// input.
        /// </summary>
        internal static Vector3 ParseVectorOrDefault(string s, Vector3 fallback) => ParseVec(s, fallback);

        /// <summary>
        /// For example, "0.5, -1, 2" parses to (0.5, -1, 2), while "1,2" and "1,a,3" return the
        /// fallback. Invariant culture means decimals need a dot, since the comma is the separator;
        /// NumberStyles.Float also accepts forms such as "1e-3".
        /// </summary>
        private static Vector3 ParseVec(string s, Vector3 fallback)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return fallback;
            }
            var parts = s.Split(',');
            if (parts.Length != 3)
            {
                return fallback;
            }
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, ci, out var x)
                && float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, ci, out var y)
                && float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, ci, out var z))
            {
                return new Vector3(x, y, z);
            }
            return fallback;
        }

        /// <summary>
        /// Tries three readings in order: a single top-row digit, an enum name ignoring case, then
        /// the switch aliases. A null result leaves _grenadeKey null, which ResolveAbilityKey
        /// passes over without reserving anything.
        /// </summary>
        private static Key? ParseKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
            {
                return null;
            }
            // A single digit names the top-row digit key. Other numeric text is never read as an
            // enum value.
            string trimmedName = keyName.Trim();
            Key? digit = TopRowDigitKey(trimmedName);
            if (digit.HasValue)
            {
                return digit;
            }
            // Enum names are tried next, ignoring case. The switch below handles the "caps" alias
            // and trimmed input.
            if (!int.TryParse(trimmedName, out _) && Enum.TryParse<Key>(keyName, ignoreCase: true, out var key))
            {
                return key;
            }
            switch (keyName.ToLowerInvariant().Trim())
            {
                case "a": return Key.A;
                case "b": return Key.B;
                case "c": return Key.C;
                case "d": return Key.D;
                case "e": return Key.E;
                case "f": return Key.F;
                case "g": return Key.G;
                case "h": return Key.H;
                case "i": return Key.I;
                case "j": return Key.J;
                case "k": return Key.K;
                case "l": return Key.L;
                case "m": return Key.M;
                case "n": return Key.N;
                case "o": return Key.O;
                case "p": return Key.P;
                case "q": return Key.Q;
                case "r": return Key.R;
                case "s": return Key.S;
                case "t": return Key.T;
                case "u": return Key.U;
                case "v": return Key.V;
                case "w": return Key.W;
                case "x": return Key.X;
                case "y": return Key.Y;
                case "z": return Key.Z;
                case "capslock":
                // "caps" and "capslock" both map to CapsLock; "capslock" falls through to the
                // shared return.
                case "caps": return Key.CapsLock;
                case "tab": return Key.Tab;
                case "space": return Key.Space;
                case "f1": return Key.F1;
                case "f2": return Key.F2;
                case "f3": return Key.F3;
                case "f4": return Key.F4;
                case "f5": return Key.F5;
                case "f6": return Key.F6;
                case "f7": return Key.F7;
                case "f8": return Key.F8;
                default:
                    // Blank names return null earlier without this warning; only non-blank names
                    // that match nothing reach it.
                    Log?.LogWarning($"ParseKey: unrecognised key name '{keyName}'. Ability will use its default key.");
                    return null;
            }
        }
    }
}
