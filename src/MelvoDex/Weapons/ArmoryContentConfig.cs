/*
 * Binds per-weapon and per-ammo-family settings into a BepInEx config file and answers shop,
 * spawn, price and reserve-cap questions from them. Bind clears and refills the Weapons map keyed
 * by weapon id, the ordered BoundWeapons list and the AmmoFamilies map keyed by ammo type, then
 * sets IsBound. ApplyToCatalogs later writes each bound weapon's values onto its WeaponConfig and
 * raises WeaponApplied. The getters fall back to per-type defaults or the weapon's own authored
 * values when nothing was bound, so they also answer before Bind. Shop queries answer false while
 * WaitingForHostSettings is set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using BetterArmory;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Owner-level content knobs for the ZENRIRIX weapon and ammunition content, bound
    /// into the given config file.
    /// </summary>
    /// <remarks>
    /// Most values are host settings: in a lobby the host's value applies. The
    /// apply pass writes the bound values onto the shared weapon configs.
    /// </remarks>
    internal static class ArmoryContentConfig
    {
        /// <summary>
        /// Section names that Bind reuses for the shop price multiplier and the throwable widget.
        /// The acquisition keys name their section inline, and the per-weapon and per-family
        /// sections are built by WeaponSection and AmmoSection.
        /// </summary>
        internal const string ShopSection = "Shop";
        internal const string HudSection = "HUD";

        /// <summary>
        /// Default for every weapon's "Interior Spawn Rarity" key, and also the weight
        /// AcquisitionInput reports for a weapon that has no bound entry.
        /// </summary>
        internal const int DefaultWeaponInteriorRarity = 8;

        // ---- Host-scope settings (host's value applies) ----

        static HostSetting<AcquisitionMode> _acquisitionMode;
        /// <summary>
        /// Both host settings stay null until Bind runs. Acquisition and WallMounts below read a
        /// null entry as Both and true.
        /// </summary>
        static HostSetting<bool> _wallMounts;
        /// <summary>
        /// Null before Bind. ScalePrice then uses a multiplier of 1, so every price is returned
        /// unscaled.
        /// </summary>
        internal static HostSetting<float> ShopPriceMultiplier { get; private set; }

        /// <summary>
        /// Raised for each bound weapon after its settings are applied in
        /// <see cref="ApplyToCatalogs"/>.
        /// </summary>
        internal static event Action<WeaponConfig> WeaponApplied;

        /// <summary>
        /// Set only at the end of a Bind that received a config. A null config leaves it as it was,
        /// and nothing in this class clears it again.
        /// </summary>
        internal static bool IsBound { get; private set; }

        /// <summary>
        /// Set while the host's values have not arrived yet; weapons and ammunition
        /// are kept out of the shop meanwhile.
        /// </summary>
        internal static bool WaitingForHostSettings { get; set; }

        // ---- Per-weapon settings ----

        // Every weapon has Enabled / Purchasable In Shop / Shop Price; the full
        // combat tuning rows are additionally bound only for NATIVE instances.

        struct AuthoredShot
        {
            /// <summary>
            /// The three shot values that SpreadMultiplier and FireCadenceMultiplier scale from.
            /// When both are above zero, RoundsPerMinute wins over FireCooldownSeconds.
            /// </summary>
            internal float SpreadDegrees;
            internal float RoundsPerMinute;
            internal float FireCooldownSeconds;
        }

        /// <summary>
        /// Keyed by weapon id with ordinal, case-sensitive comparison. BindWeapon skips an id that
        /// is already present, so the first weapon bound under an id keeps its settings until the
        /// next Bind clears the map.
        /// </summary>
        static readonly Dictionary<string, WeaponContentSettings> Weapons =
            new Dictionary<string, WeaponContentSettings>(StringComparer.Ordinal);

        /// <summary>
        /// Bound weapons in bind order, with external ones included. ApplyToCatalogs and
        /// NoteCustomOnlyToggles walk this list, and IsAmmoFamilyAvailable passes it on, so a
        /// weapon that is not in it counts for none of them.
        /// </summary>
        static readonly List<WeaponConfig> BoundWeapons = new List<WeaponConfig>();

        // Captures the owner's values before any multiplier or catalog pass, so
        // every apply computes from the authored original rather than compounding.
        static readonly Dictionary<WeaponConfig, AuthoredShot> AuthoredShots =
            new Dictionary<WeaponConfig, AuthoredShot>();

        // Cached delegate for the ammo family availability check.
        static readonly Func<WeaponConfig, WeaponAcquisitionInput> AcquisitionFacts = AcquisitionInput;

        // ---- Per-ammo-family settings ----

        // Hotbar HUD visibility rides the top-level "HUD" / "Throwable Widget"
        // key, not a per-weapon section.

        static readonly Dictionary<WeaponAmmoType, AmmoFamilySettings> AmmoFamilies =
            new Dictionary<WeaponAmmoType, AmmoFamilySettings>();

        /// <summary>
        /// Bound with plain config.Bind rather than as a host setting, so each player's own value
        /// applies. It is null until Bind runs.
        /// </summary>
        internal static ConfigEntry<bool> ThrowableWidget { get; private set; }

        /// <summary>
        /// A mode entry that is not bound yet reads as Both, which means sold and found.
        /// </summary>
        internal static AcquisitionMode Acquisition =>
            _acquisitionMode == null ? AcquisitionMode.Both : _acquisitionMode.Value;

        /// <summary>
        /// True before Bind, so wall mounts are on unless a bound entry turns them off.
        /// </summary>
        internal static bool WallMounts => _wallMounts == null || _wallMounts.Value;

        // ---- Family names, used for the "Ammo: <name>" sections ----

        internal static string FamilyName(WeaponAmmoType type)
        {
            // The same names feed the "Ammo: <name>" sections and the log lines. A type without a
            // case falls back to its enum name, so such a family still gets a section, under its
            // raw identifier.
            switch (type)
            {
                case WeaponAmmoType.ShotgunShells: return "Shotgun Shells";
                case WeaponAmmoType.SmallCaliberRounds: return "Small Caliber Rounds";
                case WeaponAmmoType.HeavyCaliberRounds: return "Rifle Rounds";
                case WeaponAmmoType.Fuel: return "Fuel";
                case WeaponAmmoType.Grenades: return "Grenades";
                case WeaponAmmoType.Rockets: return "Rockets";
                case WeaponAmmoType.Molotovs: return "Molotovs";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Default for each family's "Shop Price" key. AmmoShopPrice also uses it for a family that
        /// was never bound. Any type without a case costs 20 before scaling.
        /// </summary>
        static int DefaultShopPrice(WeaponAmmoType type)
        {
            switch (type)
            {
                case WeaponAmmoType.ShotgunShells: return 20;
                case WeaponAmmoType.SmallCaliberRounds: return 20;
                case WeaponAmmoType.HeavyCaliberRounds: return 30;
                case WeaponAmmoType.Fuel: return 25;
                case WeaponAmmoType.Grenades: return 40;
                case WeaponAmmoType.Rockets: return 40;
                case WeaponAmmoType.Molotovs: return 60;
                default: return 20;
            }
        }

        // Default per-family reserve caps. 0 = unlimited.
        static int DefaultMaxReserve(WeaponAmmoType type)
        {
            // MaxReserve also uses this as the ceiling for a family that was never bound. With
            // these defaults a grenade reserve stops at 2, while a type without a case gets 0,
            // which MaxReserve turns into no ceiling at all.
            switch (type)
            {
                case WeaponAmmoType.ShotgunShells: return 16;
                case WeaponAmmoType.SmallCaliberRounds: return 48;
                case WeaponAmmoType.HeavyCaliberRounds: return 90;
                case WeaponAmmoType.Fuel: return 300;
                case WeaponAmmoType.Grenades: return 2;
                case WeaponAmmoType.Rockets: return 6;
                case WeaponAmmoType.Molotovs: return 4;
                default: return 0;
            }
        }

        // ---- Section builders ----

        /// <summary>Section for one weapon's settings.</summary>
        internal static string WeaponSection(WeaponConfig config)
        {
            // Delegates to ArmoryConfigSections, which gives "Weapon: <DisplayName>". Two weapons
            // with the same display name therefore bind into the same section.
            return ArmoryConfigSections.Weapon(config);
        }

        internal static string AmmoSection(WeaponAmmoType type)
        {
            // For example, HeavyCaliberRounds gives "Ammo: Rifle Rounds". Changing a name in
            // FamilyName therefore binds that family's keys under a different section.
            return "Ammo: " + FamilyName(type);
        }

        // ---- Bind ----

        internal static void Bind(ConfigFile config)
        {
            // Returns before anything is cleared, so the earlier bindings, BoundWeapons and
            // IsBound all survive a null config.
            if (config == null)
            {
                return;
            }

            // ---- Shop ----
            ShopPriceMultiplier = ArmoryHostSettings.BindHostSetting(config, ShopSection, "Shop Price Multiplier", 1f,
                "Multiplier applied to every ZENRIRIX weapon and ammunition shop price before it is shown in the "
                + "terminal. 1.0 leaves each 'Shop Price' exactly as configured. Prices are re-read on each "
                + "terminal redraw, so this takes effect without a restart. In a lobby the host's value "
                + "applies.");

            // ---- HUD ----
            ThrowableWidget = config.Bind(HudSection, "Throwable Widget", true,
                "Show the throwable row below ammo in the bottom right: the active icon, xN count (including "
                + "one), and the swap key, with a short sound on swap. While holding a throwable, highlight it "
                + "and dim the last weapon's ammo. The row fades out at zero. Off hides it entirely; throw and "
                + "swap keys still work. Local to this player.");

            // ---- Acquisition (what the whole ZENRIRIX arsenal costs or spawns as) ----
            _acquisitionMode = ArmoryHostSettings.BindHostSetting(config, "Acquisition", "Mode",
                AcquisitionMode.Both,
                "How weapons are obtained. Shop: every weapon is sold in the terminal store and none spawns "
                + "in interiors. Found: none is sold; each spawns as interior loot at its 'Interior Spawn "
                + "Rarity'. Both: sold and found. Custom: each weapon's own 'Purchasable In Shop' and "
                + "'Spawns In Interiors' decide. A disabled weapon is neither. Ammunition follows its "
                + "weapons: a family no obtainable weapon fires is neither sold nor found, except grenades "
                + "and Molotovs, and shotgun shells while the vanilla shotgun shares their reserve. The "
                + "store follows a change on its next redraw; interior spawns follow at the next launch. In "
                + "a lobby the host's value applies.");

            // Shares the "Acquisition" section with Mode. WallMounts reads this entry and treats
            // it as true while it is unbound.
            _wallMounts = ArmoryHostSettings.BindHostSetting(config, "Acquisition", "Wall Mounts", true,
                "Weapons found inside the facility hang on a wall mount behind a case in a dead-end room "
                + "instead of lying on the floor. Hold E to open the case. A weapon with no fitting room "
                + "lies on the floor. The host's value is used; a change applies at the next landing.");

            // ---- Weapons ----
            Weapons.Clear();
            // Cleared together with Weapons so that the map and the list describe the same
            // weapons. AuthoredShots is not cleared, so authored values captured earlier outlast a
            // rebind.
            BoundWeapons.Clear();
            // Each owned weapon goes through BindWeapon, which drops a null entry and any id
            // already bound during this pass.
            foreach (WeaponConfig weapon in WeaponCatalog.AllOwned())
            {
                BindWeapon(config, weapon);
            }

            // ---- Ammunition families ----
            AmmoFamilies.Clear();
            // The same applies to ammunition: there is one settings object per ammo type, so a
            // second pickup of a type that is already bound is skipped.
            foreach (AmmoPickupConfig pickup in AmmoPickupCatalog.All())
            {
                BindAmmoFamily(config, pickup);
            }

            // Set before the note below, which reads the Acquisition mode that was just bound.
            IsBound = true;
            NoteCustomOnlyToggles();
        }

        /// <summary>
        /// Logs how many weapons have custom-only toggles changed from their
        /// defaults while the chosen mode ignores them.
        /// </summary>
        static void NoteCustomOnlyToggles()
        {
            // Under Custom the per-weapon toggles are actually used, so there is nothing to
            // report.
            AcquisitionMode mode = Acquisition;
            if (mode == AcquisitionMode.Custom)
            {
                return;
            }

            // Counts weapons, not toggles. A weapon with both Purchasable In Shop and Spawns In
            // Interiors changed adds 1. For example, three bound weapons with one shop listing
            // turned off log "1 weapon(s)".
            int changed = 0;
            for (int index = 0; index < BoundWeapons.Count; index++)
            {
                WeaponContentSettings settings = ForWeapon(BoundWeapons[index].Id);
                if (settings == null)
                {
                    continue;
                }

                if (ChangedFromDefault(settings.PurchasableInShop) || ChangedFromDefault(settings.SpawnsInInteriors))
                {
                    changed++;
                }
            }

            if (changed > 0)
            {
                // Written through the BetterArmory plugin log. When that log is null, nothing is
                // written.
                BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXArmoryConfig] Acquisition Mode is {mode}: {changed} weapon(s) have shop or interior "
                    + "toggles changed from their defaults; those toggles apply only when Mode is Custom.");
            }
        }

        /// <summary>
        /// A setting that was never bound counts as unchanged. DefaultValue is typed as object,
        /// hence the cast. For Spawns In Interiors the default is the weapon's own authored
        /// default, so only a value differing from that counts.
        /// </summary>
        static bool ChangedFromDefault(HostSetting<bool> setting)
        {
            return setting != null
                && setting.Entry.Value != (bool)setting.Entry.DefaultValue;
        }

        /// <summary>
        /// Binds one external mod's weapon with the same section, keys and host
        /// policy as the native set, lets the caller bind its own keys in that
        /// section, and applies the bound values to the weapon.
        /// </summary>
        internal static void BindExternalWeapon(
            ConfigFile config, WeaponConfig weapon, Action<ConfigFile, string> bindOwnKeys)
        {
            // Without a config or a weapon, nothing is bound, applied or logged.
            if (config == null || weapon == null)
            {
                return;
            }

            // For a weapon id that is already bound, BindWeapon does nothing and the existing
            // settings are applied below. bindOwnKeys still runs for the section.
            BindWeapon(config, weapon);
            if (bindOwnKeys != null)
            {
                try
                {
                    // The caller binds its keys into the same section name that this weapon's
                    // shared keys use.
                    bindOwnKeys(config, WeaponSection(weapon));
                }
                catch (Exception error)
                {
                    // A binder that throws is logged here and does not stop the apply below. The
                    // shared keys bound just before stay in place.
                    BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXArmoryConfig] Could not bind {weapon.DisplayName}'s own "
                        + "keys; its authored values stand: " + error.Message);
                }
            }

            // Applies the bound values to this weapon directly.
            WeaponContentSettings bound;
            // Applies this weapon alone and does not raise WeaponApplied, which only
            // ApplyToCatalogs raises. A newly bound weapon is also in BoundWeapons, so a later
            // ApplyToCatalogs reaches it as well.
            if (Weapons.TryGetValue(weapon.Id, out bound))
            {
                ApplyWeapon(weapon, bound);
            }
        }

        /// <summary>
        /// Builds one WeaponContentSettings per weapon. Every weapon gets the acquisition, price,
        /// scrap, weight and handedness keys. Combat rows are added only for native weapons.
        /// Flamethrower, rocket, chainsaw, melee swing and extinguisher rows are added when the
        /// weapon carries that tuning. Fields left unbound stay null, and ApplyWeapon skips each
        /// null field.
        /// </summary>
        static void BindWeapon(ConfigFile config, WeaponConfig weapon)
        {
            // Within one pass the first binding of an id wins, and a null weapon is ignored.
            if (weapon == null || Weapons.ContainsKey(weapon.Id))
            {
                return;
            }

            // Every key of this weapon, native or not, goes into this one section.
            string section = WeaponSection(weapon);
            // Shop price, the interior spawn default, scrap value, weight and handedness default
            // to the weapon's own values. Only Enabled, the shop listing and the rarity use fixed
            // defaults.
            WeaponContentSettings settings = new WeaponContentSettings
            {
                Enabled = ArmoryHostSettings.BindHostSetting(config, section, "Enabled", true,
                    "Make this weapon obtainable. When false it cannot be bought in the shop or found in "
                    + "interiors; it stays registered, so a copy already owned or saved keeps working. In a "
                    + "lobby the host's value applies."),
                PurchasableInShop = ArmoryHostSettings.BindHostSetting(config, section, "Purchasable In Shop", true,
                    "List this weapon in the terminal store. Used only while 'Acquisition / Mode' is Custom: "
                    + "Shop and Both list every weapon, Found lists none. Re-read on each terminal redraw. In "
                    + "a lobby the host's value applies."),
                ShopPrice = ArmoryHostSettings.BindHostSetting(config, section, "Shop Price", weapon.ShopPrice,
                    "Terminal store price in credits, before 'Shop / Shop Price Multiplier'. Re-read on each "
                    + "terminal redraw."),
                // The weapon's own authored default decides the interior default.
                SpawnsInInteriors = ArmoryHostSettings.BindHostSetting(config, section, "Spawns In Interiors",
                    weapon.SpawnsInInteriorsDefault,
                    "Let this weapon spawn as interior loot. Used only while 'Acquisition / Mode' is Custom: "
                    + "Found and Both spawn every weapon, Shop spawns none. The default is authored per "
                    + "weapon; existing config values are preserved. A change applies to spawns at the next "
                    + "launch."),
                InteriorSpawnRarity = ArmoryHostSettings.BindHostSetting(config, section, "Interior Spawn Rarity",
                    DefaultWeaponInteriorRarity,
                    "Spawn weight in every moon's scrap pool while this weapon spawns as interior loot (see "
                    + "'Acquisition / Mode'). Higher is more common; compare against the ammunition families' "
                    + "18 and vanilla scrap, which runs from about 5 to 100. Zero keeps the weapon out of the "
                    + "pool in every mode, except on moons its own moon list names with a weight (the "
                    + "Portal Gun's 'Interior Spawn Moons'). Fixed at launch, so a change applies at the "
                    + "next launch. For a different weight per moon, use LunarConfig."),
                // The weapon's own authored value is the default.
                ScrapValue = ArmoryHostSettings.BindHostSetting(config, section, "Scrap Value",
                    weapon.CreditsWorth,
                    "Value a copy of this weapon rolls when it spawns as interior loot, shown on its scan label. "
                    + "The Company counter pays it only for weapons that are scrap; shop weapons such as the "
                    + "Revolver, Heavy Shotgun and Bolt-Action Rifle sell for nothing. Your own edit applies "
                    + "from the next game you start or join; in a lobby the host's value applies when its "
                    + "settings arrive. Read on the host when a spawned instance rolls its value."),
                // Both default to the weapon's authored values.
                Weight = ArmoryHostSettings.BindHostSetting(config, section, "Weight", weapon.Weight,
                    "Carried weight in Lethal Company's units, where 1.0 is weightless and each 0.01 above it "
                    + "is one pound in the HUD. Your own edit applies from the next game you start or join; in "
                    + "a lobby the host's weight applies when its settings arrive."),
                TwoHanded = ArmoryHostSettings.BindHostSetting(config, section, "Two Handed", weapon.TwoHanded,
                    "Whether carrying this weapon occupies both hands, which blocks the sprint, ladder and "
                    + "second-item interactions a one-handed item allows. Your own edit applies from the next "
                    + "game you start or join; in a lobby the host's value applies when its settings arrive."),
            };

            // A non-native weapon stops at the common keys plus any kind-specific rows further
            // down.
            if (weapon.Native)
            {
                // Rockets, both melee modes, the extinguisher and external shots are excluded.
                // Those weapons get no damage, force-cap or spread rows.
                bool shotDamage = weapon.FireMode != WeaponFireMode.RocketProjectile
                    && weapon.FireMode != WeaponFireMode.Melee
                    && weapon.FireMode != WeaponFireMode.MeleeSwing
                    && weapon.FireMode != WeaponFireMode.ExtinguisherStream
                    && weapon.FireMode != WeaponFireMode.ExternalShot;
                // Rockets keep the magazine and cadence rows even though they lose the damage
                // rows. Trigger-only weapons and the melee and extinguisher modes get neither.
                bool shotTiming = weapon.FireMode != WeaponFireMode.Melee
                    && weapon.FireMode != WeaponFireMode.MeleeSwing
                    && weapon.FireMode != WeaponFireMode.ExtinguisherStream
                    && !weapon.TriggerOnly;

                if (shotDamage)
                {
                    // The Force row replaces the Near/Far pair for a flat-force
                    // weapon; everything else keeps Near/Far and its pellet caps.
                    if (weapon.EnemyForce.HasValue)
                    {
                        // The 0 to 20 range matches the clamp that ApplyWeapon puts on this value
                        // before it rounds it to halves.
                        settings.EnemyForce = ArmoryHostSettings.BindHostSetting(config, section, "Enemy Force",
                            weapon.EnemyForce.Value, new ConfigDescription(
                            "Enemy damage per hit in shovel blows (a shovel hit is 1). Half values alternate "
                            + "per creature: 0.5 = one damage every second hit on the same creature, and the "
                            + "first hit still alerts it. HOST-AUTHORITATIVE.",
                            new AcceptableValueRange<float>(0f, 20f)));
                    }
                    else
                    {
                    // Near and Far are bound only for weapons without a flat force. The sentence
                    // about force caps is added to the description only when the weapon has a
                    // positive near cap, which is the same condition the cap rows below use.
                    settings.EnemyDamageNear = ArmoryHostSettings.BindHostSetting(config, section,
                        "Enemy Damage Near", weapon.EnemyDamageClose,
                        "Damage dealt to CREATURES at point-blank range, falling off linearly to 'Enemy Damage "
                        + "Far' at the weapon's maximum range. This is Lethal Company's own enemy damage "
                        + "scale, NOT player health: most creatures have between 1 and 10 hit points (a "
                        + "Bracken has 5, a Hoarding Bug 3, a Thumper 6) and a shovel hits for 1, so 1 to 3 "
                        + "is the normal range for a weapon here and small changes are large balance changes. "
                        + "On a weapon that fires a pattern this is PER PELLET - the Heavy Shotgun's "
                        + "ten pellets each apply this value at their own distance."
                        + (weapon.EnemyShotForceCapNear > 0
                            ? " The 'Enemy Force Cap' keys below then limit what one shot lands on one creature."
                            : string.Empty)
                        + " Zero means the weapon does not damage creatures at all. "
                        + "HOST-AUTHORITATIVE: enemy damage is resolved on the server, so the host's value is "
                        + "the one that lands.");
                    settings.EnemyDamageFar = ArmoryHostSettings.BindHostSetting(config, section,
                        "Enemy Damage Far", weapon.EnemyDamageFar,
                        "Damage dealt to CREATURES at maximum range, on the same 1-to-10 enemy scale as "
                        + "'Enemy Damage Near' and per pellet in the same way. "
                        + "HOST-AUTHORITATIVE.");
                    }

                    // All three cap rows are bound together and are gated on the near cap alone. A
                    // weapon whose near cap is zero therefore gets no mid or far row either.
                    if (weapon.EnemyShotForceCapNear > 0)
                    {
                        // Accepted from 1 to 50. ApplyWeapon raises anything below 1 to 1.
                        settings.EnemyForceCapNear = ArmoryHostSettings.BindHostSetting(config, section,
                            "Enemy Force Cap Near", weapon.EnemyShotForceCapNear,
                            new ConfigDescription(
                                "Most damage one shot can land on ONE creature when its nearest pellet hit is "
                                + "under 3.7 m away (vanilla shotgun: 5). The cap applies to the sum of all "
                                + "the pellets one shot lands on that creature; player damage is not "
                                + "affected. HOST-AUTHORITATIVE.",
                                new AcceptableValueRange<int>(1, 50)));
                        // The middle band between the near and far caps, with the same 1 to 50
                        // range.
                        settings.EnemyForceCapMid = ArmoryHostSettings.BindHostSetting(config, section,
                            "Enemy Force Cap Mid", weapon.EnemyShotForceCapMid,
                            new ConfigDescription(
                                "Same cap when the nearest pellet hit is between 3.7 m and 6 m away (vanilla "
                                + "shotgun: 3), on the sum of all pellets that hit that creature; player "
                                + "damage is not affected. "
                                + "HOST-AUTHORITATIVE.",
                                new AcceptableValueRange<int>(1, 50)));
                        settings.EnemyForceCapFar = ArmoryHostSettings.BindHostSetting(config, section,
                            "Enemy Force Cap Far", weapon.EnemyShotForceCapFar,
                            new ConfigDescription(
                                "Same cap when the nearest pellet hit is 6 m or more away (vanilla shotgun: 2), "
                                + "on the sum of all pellets that hit that creature; player damage is not "
                                + "affected. "
                                + "HOST-AUTHORITATIVE.",
                                new AcceptableValueRange<int>(1, 50)));
                    }

                    // Player damage is resolved on the hit player's own machine.
                    settings.PlayerDamageNear = ArmoryHostSettings.BindHostSetting(config, section,
                        "Player Damage Near", weapon.PlayerDamageClose,
                        "Friendly-fire damage dealt to PLAYERS at point-blank range, falling off linearly to "
                        + "'Player Damage Far' at the weapon's maximum range. This is player health, where a "
                        + "player has 100 - so it is a completely different scale from the 'Enemy Damage' "
                        + "pair above and must not be tuned against it. "
                        + "Applied once per shot rather than per pellet. Resolved on the victim's own "
                        + "machine.");
                    // Bound for every shot-damage weapon, whether it uses the flat force or the
                    // Near/Far pair.
                    settings.PlayerDamageFar = ArmoryHostSettings.BindHostSetting(config, section,
                        "Player Damage Far", weapon.PlayerDamageFar,
                        "Friendly-fire damage dealt to PLAYERS at maximum range, out of 100 player health. "
                        + "Same scale as 'Player Damage Near'.");
                }

                if (shotTiming)
                {
                    // ApplyWeapon raises a size below 1 to 1, so a weapon always holds at least
                    // one round.
                    settings.MagazineSize = ArmoryHostSettings.BindHostSetting(config, section, "Magazine Size",
                        weapon.MagazineSize,
                        "Rounds the weapon holds when full. In a lobby the host's value applies, so every "
                        + "player agrees on when the gun is empty.");
                    // The default of 1 leaves the authored cadence as it is. ApplyWeapon floors
                    // the multiplier at 0.01 and scales the authored rate or cooldown by it.
                    settings.FireCadenceMultiplier = ArmoryHostSettings.BindHostSetting(config, section,
                        "Fire Cadence Multiplier", 1f,
                        "Multiplier on the weapon's rate of fire. 2.0 doubles the RPM component, 0.5 halves "
                        + "it. Applied to the authored rounds-per-minute (or, on a weapon that has none, to "
                        + "its shot cooldown). Mechanical cycles remain a minimum time between shots. In a "
                        + "lobby the host's value applies.");
                }

                if (shotDamage)
                {
                    // Uses the same condition as the damage rows. A trigger-only gun that deals
                    // shot damage therefore gets a spread row but no magazine or cadence row.
                    settings.SpreadMultiplier = ArmoryHostSettings.BindHostSetting(config, section,
                        "Spread Multiplier", 1f,
                        "Multiplier on the weapon's base spread cone, before the movement, stance, shot and "
                        + "recoil bloom terms. Below 1 tightens the pattern. The crosshair is sized from the "
                        + "same number, so it follows automatically. Pellets are resolved on the shooter's "
                        + "machine.");
                }
            }

            // Matched on the literal id rather than on fire mode, so only a weapon with exactly
            // this id gets the flame rows.
            if (weapon.Id == "flame_thrower")
            {
                // The one rate behind the stream and its lingering ground fire, so a
                // creature in both takes one burn, not two.
                settings.FlameEnemyDamagePerSecond = ArmoryHostSettings.BindHostSetting(config, section,
                    "Enemy Damage Per Second", 0.5f,
                    "Damage per second the flamethrower deals to a CREATURE it is touching, on Lethal "
                    + "Company's enemy scale (a shovel hits for 1; most creatures have between 1 and 10 "
                    + "hit points). The stream and its lingering ground fire share this ONE rate - a "
                    + "creature standing in both still takes it once, not twice - and the burning effect "
                    + "set on a creature is visual only. Applied as 1 force every (1 / rate) seconds: the "
                    + "shipped 0.5 is 1 every 2 s, so a 5 hit-point creature dies after about 8 s in the "
                    + "flame. Rates under 0.1 clamp to 0.1; 0 disables enemy damage. HOST-AUTHORITATIVE: "
                    + "the stream is resolved on the server.");

                // Players get their own rate, decoupled from the enemy one above.
                settings.FlamePlayerDamage = ArmoryHostSettings.BindHostSetting(config, section,
                    "Player Damage", 8, new ConfigDescription(
                    "Player health (out of 100) the flamethrower STREAM takes from any player in its cone "
                    + "except the one holding it, once every 'Player Damage Interval Seconds'. The "
                    + "shipped 8 every 0.5 s is the same burn as standing in a molotov pool, through the "
                    + "same route (a Burning death); a doused player does not burn. The lingering "
                    + "ground-fire patches still never hurt players. "
                    + "0 disables. HOST-AUTHORITATIVE: the host's value applies to everyone.",
                    new AcceptableValueRange<int>(0, 100)));
                // ApplyWeapon passes damage and interval together, and only when both are bound.
                // This block always binds both.
                settings.FlamePlayerDamageIntervalSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Player Damage Interval Seconds", 0.5f, new ConfigDescription(
                    "Seconds between two stream burns on the same player (see 'Player Damage'). A player "
                    + "entering the flame burns at once, then once per interval while still in it; "
                    + "stepping out and back in does not burn sooner. 0.25 is the floor because the "
                    + "stream is checked four times a second. HOST-AUTHORITATIVE: the host's value "
                    + "applies to everyone.",
                    new AcceptableValueRange<float>(0.25f, 5f)));
            }

            // Rocket weapons: the knobs below decide how far the blast reaches,
            // who it and a direct hit hurt, and whether the shooter is at risk.
            if (weapon.Rocket != null)
            {
                // The rocket rows default to the weapon's own RocketTuning values.
                RocketTuning rocket = weapon.Rocket;
                settings.ExplosionKillRange = ArmoryHostSettings.BindHostSetting(config, section,
                    // ConfigDescription is required for a LethalConfig slider;
                    // without one the control falls back to a text field.
                    "Explosion Kill Range", rocket.KillRangeMeters, new ConfigDescription(
                    "Radius in metres inside which the blast kills a player outright; the host's value decides who dies.",
                    new AcceptableValueRange<float>(0f, 20f)));
                // Allowed up to 30 m, against 20 m for the kill range, so the damage ring can be
                // set to reach past the kill ring.
                settings.ExplosionDamageRange = ArmoryHostSettings.BindHostSetting(config, section,
                    "Explosion Damage Range", rocket.DamageRangeMeters, new ConfigDescription(
                    "Radius in metres inside which the blast deals 'Explosion Player Damage' to players; "
                    + "enemies are NOT governed by this, because vanilla Landmine.SpawnExplosion hits creatures only within 4.5 m and with a fixed force of 6 regardless of "
                    + "this range, and the host's values decide impact and damage.",
                    new AcceptableValueRange<float>(0f, 30f)));
                // Integer health from 0 to 100, on the same scale as the player damage rows.
                settings.ExplosionPlayerDamage = ArmoryHostSettings.BindHostSetting(config, section,
                    "Explosion Player Damage", rocket.PlayerDamage, new ConfigDescription(
                    "Player health (out of 100) the blast takes from a player inside 'Explosion Damage Range' but outside 'Explosion Kill Range', decided by the host.",
                    new AcceptableValueRange<int>(0, 100)));
                // Enemy-scale damage from 0 to 50, separate from whatever the blast deals.
                settings.DirectHitEnemyDamage = ArmoryHostSettings.BindHostSetting(config, section,
                    "Direct Hit Enemy Damage", rocket.DirectHitEnemyDamage, new ConfigDescription(
                    "Extra damage on Lethal Company's enemy scale (HitEnemy force units; a shovel hits for 1) dealt to a creature the rocket strikes directly, on top of the blast, decided by the host.",
                    new AcceptableValueRange<int>(0, 50)));
                // A bool with no range. ApplyWeapon copies it straight onto the rocket tuning.
                settings.RocketSelfDamage = ArmoryHostSettings.BindHostSetting(config, section,
                    "Self Damage", rocket.SelfDamage,
                    "Whether the blast can hurt or kill the player who fired the rocket, decided by the host.");
                // The upper bound is the same RocketRules maximum that ApplyWeapon clamps the
                // value to.
                settings.ExplosionNoiseRange = ArmoryHostSettings.BindHostSetting(config, section,
                    "Explosion Noise Range", rocket.BlastNoiseRangeMeters, new ConfigDescription(
                    "Radius in metres within which enemies hear the blast. Every peer emits it; enemies usually respond on the host. In a lobby the host's value applies.",
                    new AcceptableValueRange<float>(0f, RocketRules.MaxBlastNoiseRangeMeters)));
                // ApplyWeapon clamps this to 0 to 1 again with Clamp01.
                settings.ExplosionNoiseLoudness = ArmoryHostSettings.BindHostSetting(config, section,
                    "Explosion Noise Loudness", rocket.BlastNoiseLoudness, new ConfigDescription(
                    "Loudness from 0 to 1 for enemies hearing the blast within 'Explosion Noise Range'. Every "
                    + "peer emits it; enemies usually respond on the host. In a lobby the host's value "
                    + "applies.",
                    new AcceptableValueRange<float>(0f, 1f)));
            }

            if (weapon.Chainsaw != null)
            {
                // The chainsaw rows default to the weapon's ChainsawTuning. ApplyWeapon repeats
                // each range here as a clamp, so a hand-edited value outside the range is pulled
                // back into it.
                ChainsawTuning saw = weapon.Chainsaw;
                settings.RevBudgetSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Rev Budget Seconds", saw.RevBudgetSeconds, new ConfigDescription(
                    "Seconds of revving a full meter holds before the saw stalls. The meter drains only while "
                    + "revving and fills when the saw starts (Pulls To Start); R on a running saw tops it up. "
                    + "Decided by the host.",
                    new AcceptableValueRange<float>(1f, 120f)));
                // 0.2 to 10 seconds, and the same range is clamped on apply.
                settings.PullDurationSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Pull Duration Seconds", saw.PullDurationSeconds, new ConfigDescription(
                    "Seconds one starter-cord pull (R) takes; the pull animation is sped up or slowed to fit. "
                    + "Decided by the host.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
                settings.PullsToStart = ArmoryHostSettings.BindHostSetting(config, section,
                    "Pulls To Start", saw.PullsToStart, new ConfigDescription(
                    "Successful cord pulls needed to start a stalled or fresh chainsaw. Each pull takes Pull "
                    + "Duration Seconds; nothing revs until the last one lands. A running saw keeps its start "
                    + "and meter through a pocket, a drop or its holder's death; a half-done pull count is "
                    + "kept while pocketed but lost on a drop or death, and a round end, ship leave, despawn "
                    + "or disconnect loses both. R on a running saw tops the meter up by Rev Budget Seconds / "
                    + "Pulls To Start, up to the full meter. Decided by the host.",
                    new AcceptableValueRange<int>(1, 10)));
                // Ticks are 0.05 s to 2 s apart, so a lower value means more ticks per second of
                // revving.
                settings.DamageTickInterval = ArmoryHostSettings.BindHostSetting(config, section,
                    "Cut Interval Seconds", saw.DamageTickInterval, new ConfigDescription(
                    "Seconds between contact-damage ticks while revving, decided by the host.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
                settings.EnemyDamagePerTick = ArmoryHostSettings.BindHostSetting(config, section,
                    "Enemy Damage Per Cut", saw.EnemyDamagePerTick, new ConfigDescription(
                    "Damage on Lethal Company's enemy scale (a shovel hits for 1; most creatures have between "
                    + "1 and 10 hit points) dealt to each creature the bar touches, every tick, decided by the "
                    + "host.",
                    new AcceptableValueRange<int>(0, 20)));
                settings.PlayerDamagePerTick = ArmoryHostSettings.BindHostSetting(config, section,
                    "Player Damage Per Cut", saw.PlayerDamagePerTick, new ConfigDescription(
                    "Player health (out of 100) taken from each other player the bar touches, every tick; the "
                    + "holder is never hit. Decided by the host.",
                    new AcceptableValueRange<int>(0, 100)));
                // Capped at 0.95, so a value of 1, where a pull would never succeed, cannot be
                // configured.
                settings.PullFailChance = ArmoryHostSettings.BindHostSetting(config, section,
                    "Pull Fail Chance", saw.PullFailChance, new ConfigDescription(
                    "Chance from 0 to 0.95 that a starter-cord pull fails and does not count toward Pulls To "
                    + "Start, rolled by the host when the pull starts. A failed top-up pull on a started saw "
                    + "adds nothing. 0 means every pull catches.",
                    new AcceptableValueRange<float>(0f, 0.95f)));
            }

            // Native melee weapons swing rather than firing: cadence and a flat
            // force per hit replace the fire cadence.
            if (weapon.MeleeSwing != null)
            {
                MeleeSwingProfile swing = weapon.MeleeSwing;
                // The profile passes through ClampProfile before its values become the config
                // defaults. It passes through it again after ApplyWeapon writes the bound values.
                MeleeSwingRules.ClampProfile(swing);
                settings.MeleeEnemyForce = ArmoryHostSettings.BindHostSetting(config, section,
                    // ConfigDescriptions are required for LethalConfig to render
                    // a number/slider control; without one its generics resolve
                    // to a text field.
                    "Enemy Force", swing.EnemyForce, new ConfigDescription(
                    "Enemy damage per hit in shovel blows (a shovel hit is 1). Half values alternate, 0.5 = "
                    + "one damage every second hit.",
                    new AcceptableValueRange<float>(MeleeSwingRules.MinEnemyForce, MeleeSwingRules.MaxEnemyForce)));
                // The bounds of this row come from MeleeSwingRules constants, as they do for the
                // other two swing rows.
                settings.MeleeSwingCadenceSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Swing Cadence Seconds", swing.CadenceSeconds, new ConfigDescription(
                    "Minimum seconds between swings.",
                    new AcceptableValueRange<float>(MeleeSwingRules.MinCadenceSeconds, MeleeSwingRules.MaxCadenceSeconds)));
                settings.MeleePlayerDamage = ArmoryHostSettings.BindHostSetting(config, section,
                    "Player Damage", swing.PlayerDamage, new ConfigDescription(
                    "Health taken from another player per hit; 0 never hurts players.",
                    new AcceptableValueRange<int>(MeleeSwingRules.MinPlayerDamage, MeleeSwingRules.MaxPlayerDamage)));
            }

            if (weapon.Extinguisher != null)
            {
                ExtinguisherTuning extinguisher = weapon.Extinguisher;
                // Each extinguisher default passes through its ExtinguisherRules clamp before it
                // is bound. ApplyWeapon clamps the bound value again with the same function.
                settings.ExtinguisherChargeSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Charge Seconds", ExtinguisherRules.ClampChargeSeconds(extinguisher.ChargeSeconds),
                    new ConfigDescription(
                    "Seconds of spraying a full extinguisher holds. Nothing refills it; the charge stays with "
                    + "the item when it is dropped, pocketed or saved. Decided by the host.",
                    new AcceptableValueRange<float>(ExtinguisherRules.MinChargeSeconds, ExtinguisherRules.MaxChargeSeconds)));
                // The range bounds are the ExtinguisherRules minimum and maximum for range, the
                // same pair its clamp function is named after.
                settings.ExtinguisherRangeMetres = ArmoryHostSettings.BindHostSetting(config, section,
                    "Range Metres", ExtinguisherRules.ClampRangeMetres(extinguisher.RangeMetres),
                    new ConfigDescription(
                    "Length in metres of the spray cone, which keeps the flame thrower's angle, so it widens "
                    + "with the range. Decided by the host.",
                    new AcceptableValueRange<float>(ExtinguisherRules.MinRangeMetres, ExtinguisherRules.MaxRangeMetres)));
                settings.ExtinguisherSlowMultiplier = ArmoryHostSettings.BindHostSetting(config, section,
                    "Slow Multiplier", ExtinguisherRules.ClampSlowMultiplier(extinguisher.SlowMultiplier),
                    new ConfigDescription(
                        "Fraction of its own current speed a sprayed creature keeps while slowed; 0.5 halves it "
                        + "and 1 disables the slow. Players are never slowed. Decided by the host.",
                        new AcceptableValueRange<float>(ExtinguisherRules.MinSlowMultiplier, ExtinguisherRules.MaxSlowMultiplier)));
                settings.ExtinguisherSlowSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Slow Seconds", ExtinguisherRules.ClampSlowSeconds(extinguisher.SlowSeconds),
                    new ConfigDescription(
                        "Seconds a creature stays slowed after the spray last touched it; staying in the cloud "
                        + "keeps refreshing it. Decided by the host.",
                        new AcceptableValueRange<float>(ExtinguisherRules.MinSlowSeconds, ExtinguisherRules.MaxSlowSeconds)));
                // The only extinguisher row without a range, because it is a bool.
                settings.ExtinguisherBlindEnabled = ArmoryHostSettings.BindHostSetting(config, section,
                    "Blind Enabled", extinguisher.BlindEnabled,
                    "A teammate caught in the spray is blinded like vanilla steam: helmet condensation, the "
                    + "VISIBILITY LOW warning and a cloud in front of their camera. Decided by the host.");
                settings.ExtinguisherBlindSeconds = ArmoryHostSettings.BindHostSetting(config, section,
                    "Blind Seconds", ExtinguisherRules.ClampBlindSeconds(extinguisher.BlindSeconds),
                    new ConfigDescription(
                        "How long the blind holds after the last spray hit, before it fades. Decided by the host.",
                        new AcceptableValueRange<float>(ExtinguisherRules.BlindSecondsMin, ExtinguisherRules.BlindSecondsMax)));
            }

            // Registered only after every row is bound. If a bind throws, the weapon stays out of
            // both Weapons and BoundWeapons.
            Weapons[weapon.Id] = settings;
            BoundWeapons.Add(weapon);
        }

        /// <summary>
        /// Builds one AmmoFamilySettings per ammo type from the pickup's display name, default
        /// rounds and default rarity. The shotgun-shell family also gets the vanilla-shotgun rows.
        /// </summary>
        static void BindAmmoFamily(ConfigFile config, AmmoPickupConfig pickup)
        {
            // Keyed by ammo type, so a second pickup of a type that is already bound is skipped.
            if (pickup == null || AmmoFamilies.ContainsKey(pickup.AmmoType))
            {
                return;
            }

            // Throwables get no note. Other families get a note about weapon availability, and for
            // shells the note ends with the exception for 'Vanilla Shotgun Shares Shell Reserve'.
            string section = AmmoSection(pickup.AmmoType);
            // A throwable matters whether or not any weapon can be bought or
            // found; every other pickup's descriptions say when it applies.
            string relevanceNote = pickup.IsThrowable
                ? string.Empty
                : " Only while a weapon that fires it can be bought or found under 'Acquisition / Mode'" + (pickup.AmmoType == WeaponAmmoType.ShotgunShells
                    ? ", or while 'Vanilla Shotgun Shares Shell Reserve' is on."
                    : ".");
            // The shop listing and interior spawns default to on, and Starting Reserve defaults to
            // 0. Price and cap come from the per-type defaults above, and rounds and rarity come
            // from the pickup.
            AmmoFamilySettings settings = new AmmoFamilySettings
            {
                // ON by default: buyable weapons are only usable alongside
                // buyable ammunition, so the coherent inventory is the default.
                PurchasableInShop = ArmoryHostSettings.BindHostSetting(config, section, "Purchasable In Shop",
                    true,
                    "List " + pickup.DisplayName + " in the terminal store. ON by default: buyable weapons "
                    + "are only usable alongside buyable ammunition." + relevanceNote + " Re-read on each terminal redraw."),
                ShopPrice = ArmoryHostSettings.BindHostSetting(config, section, "Shop Price",
                    DefaultShopPrice(pickup.AmmoType),
                    "Terminal store price in credits for one " + pickup.DisplayName + " pickup, before 'Shop "
                    + "/ Shop Price Multiplier'. One purchase delivers one pickup, which grants 'Rounds Per "
                    + "Box' rounds when collected."),
                RoundsPerBox = ArmoryHostSettings.BindHostSetting(config, section, "Rounds Per Box",
                    pickup.DefaultRoundsGranted,
                    "Reserve rounds granted when one " + pickup.DisplayName + " pickup is collected. Each "
                    + "player consumes their own pickup locally."),
                SpawnsInInteriors = ArmoryHostSettings.BindHostSetting(config, section, "Spawns In Interiors",
                    true,
                    "Let " + pickup.DisplayName + " spawn as interior loot. On by default - this is how "
                    + "ammunition has always been distributed." + relevanceNote + " A change applies at the next launch."),
                InteriorSpawnRarity = ArmoryHostSettings.BindHostSetting(config, section, "Interior Spawn Rarity",
                    pickup.DefaultScrapRarity,
                    "Spawn weight in every moon's scrap pool while this pickup spawns as interior loot (see "
                    + "'Spawns In Interiors'). Higher is more common. Zero keeps the pickup out of the pool. "
                    + "Fixed at launch, so a change applies at the next launch. For a different weight per "
                    + "moon, use LunarConfig."),
                MaxReservePerPlayer = ArmoryHostSettings.BindHostSetting(config, section,
                    "Max Reserve Per Player", DefaultMaxReserve(pickup.AmmoType),
                    "Most of this family one player can carry in reserve. 0 means unlimited. Pickups, purchase "
                    + "deliveries and the starting reserve stop at it. A reserve already above it is kept and "
                    + "spent normally; nothing more is collected until it drops below. In a lobby the host's "
                    + "value applies."),
                StartingReserve = ArmoryHostSettings.BindHostSetting(config, section, "Starting Reserve", 0,
                    "Reserve rounds of this family granted ONCE per save file, the first time that save's "
                    + "reserve is loaded. Raising it later does not re-grant; a save that has already been "
                    + "granted is marked as such in its reserve file. Clamped by 'Max Reserve Per Player'."),
            };

            // Only the shotgun-shell family gets these rows. For other families they stay null,
            // and the shell getters below read null as their default.
            if (pickup.AmmoType == WeaponAmmoType.ShotgunShells)
            {
                settings.VanillaShotgunSharesReserve = ArmoryHostSettings.BindHostSetting(config, section,
                    "Vanilla Shotgun Shares Shell Reserve", true,
                    "Let Lethal Company's own shotgun use this reserve. Off keeps the shell reserve "
                    + "exclusively for ZENRIRIX weapons and leaves the vanilla shotgun, its hotbar shells and "
                    + "its HUD exactly vanilla.");
                // The second shell toggle. VanillaShotgunSharedPool combines it with the first
                // through VanillaShellRules.
                settings.VanillaShellsBecomeReserve = ArmoryHostSettings.BindHostSetting(config, section,
                    "Vanilla Shells Become Reserve", true,
                    "While 'Vanilla Shotgun Shares Shell Reserve' is on: picking up a vanilla shotgun shell "
                    + "banks it into this reserve and the item vanishes, shells already in your hotbar "
                    + "convert the same way, the vanilla shotgun reloads only from this reserve, and the "
                    + "ammo panel shows loaded / reserve for it. Off restores the older behaviour: hotbar "
                    + "shells first, this reserve only as the fallback, no ammo panel on the vanilla "
                    + "shotgun. In a lobby the host's value applies.");
                // Accepted from 1 to 10. RoundsPerVanillaShell also passes the value through
                // VanillaShellRules.ClampRoundsPerShell.
                settings.RoundsPerVanillaShell = ArmoryHostSettings.BindHostSetting(config, section,
                    "Rounds Per Vanilla Shell", 1, new ConfigDescription(
                    "Reserve rounds one vanilla shotgun shell item gives when it is collected or converted, "
                    + "before the ammo-multiplier upgrade. Vanilla loads one shell per item.",
                    new AcceptableValueRange<int>(1, 10)));
            }

            // Registered only after all of its rows are bound. If a bind throws, the family stays
            // unbound and the getters fall back to their defaults.
            AmmoFamilies[pickup.AmmoType] = settings;
        }

        // ---- Publish to catalogs ----

        /// <summary>
        /// Writes the bound values onto every bound weapon and raises
        /// <see cref="WeaponApplied"/> for each.
        /// </summary>
        internal static void ApplyToCatalogs()
        {
            // Walks the weapons in bind order. A null entry, or one without settings, is skipped
            // without raising the event.
            for (int index = 0; index < BoundWeapons.Count; index++)
            {
                WeaponConfig weapon = BoundWeapons[index];
                WeaponContentSettings settings;
                if (weapon == null || !Weapons.TryGetValue(weapon.Id, out settings))
                {
                    continue;
                }

                ApplyWeapon(weapon, settings);
                // Raised even when ApplyWeapon logged a failure, because ApplyWeapon catches its
                // own exceptions.
                WeaponApplied?.Invoke(weapon);
            }

        }

        /// <summary>
        /// Applies one weapon's bound settings to its (shared) catalog entry. Every
        /// bound field is applied unconditionally rather than under an if-changed
        /// guard.
        /// </summary>
        static void ApplyWeapon(WeaponConfig weapon, WeaponContentSettings s)
        {
            // A throw midway is logged; the values already written stand until
            // the next pass.
            try
            {
                // ---- Scrap value ----
                if (s.ScrapValue != null)
                {
                    // Scrap value never goes below 0.
                    weapon.CreditsWorth = Mathf.Max(0, s.ScrapValue.Apply());
                }

            // ---- Enemy Damage Near / Far ----
            if (s.EnemyDamageNear != null)
            {
                // A negative value becomes 0, here and for Far below.
                weapon.EnemyDamageClose = Mathf.Max(0, s.EnemyDamageNear.Apply());
            }

            if (s.EnemyDamageFar != null)
            {
                weapon.EnemyDamageFar = Mathf.Max(0, s.EnemyDamageFar.Apply());
            }

            // The flat Force knob: half-increments, clamped, replacing the
            // Near/Far pair for a flat-force weapon.
            if (s.EnemyForce != null)
            {
                // A negative or NaN value fails the comparison and becomes 0, and anything above
                // 20 becomes 20. The result is then rounded by MeleeSwingRules.RoundToHalf.
                float value = s.EnemyForce.Apply();
                weapon.EnemyForce = MeleeSwingRules.RoundToHalf(
                    value >= 0f ? Mathf.Min(value, 20f) : 0f);
            }

            // ---- Per-shot force caps ----
            if (s.EnemyForceCapNear != null)
            {
                // Each cap has a floor of 1 here, which is the bottom of its config range.
                weapon.EnemyShotForceCapNear = Mathf.Max(1, s.EnemyForceCapNear.Apply());
            }

            if (s.EnemyForceCapMid != null)
            {
                weapon.EnemyShotForceCapMid = Mathf.Max(1, s.EnemyForceCapMid.Apply());
            }

            if (s.EnemyForceCapFar != null)
            {
                weapon.EnemyShotForceCapFar = Mathf.Max(1, s.EnemyForceCapFar.Apply());
            }

            if (s.PlayerDamageNear != null)
            {
                // Player damage floors at 0 for both the near and far values.
                weapon.PlayerDamageClose = Mathf.Max(0, s.PlayerDamageNear.Apply());
            }

            if (s.PlayerDamageFar != null)
            {
                weapon.PlayerDamageFar = Mathf.Max(0, s.PlayerDamageFar.Apply());
            }

            // ---- Flamethrower enemy damage ----
            if (s.FlameEnemyDamagePerSecond != null)
            {
                // Written through FlamethrowerStreamDriver's static setter rather than onto this
                // weapon's config.
                FlamethrowerStreamDriver.SetDamagePerSecond(s.FlameEnemyDamagePerSecond.Apply());
            }

            // ---- Flamethrower player damage ----
            if (s.FlamePlayerDamage != null && s.FlamePlayerDamageIntervalSeconds != null)
            {
                // Damage and interval are handed over together, so when either is unbound the
                // driver is not called.
                FlamethrowerStreamDriver.SetPlayerBurn(s.FlamePlayerDamage.Apply(), s.FlamePlayerDamageIntervalSeconds.Apply());
            }

            // ---- Rocket explosion ----
            if (weapon.Rocket != null)
            {
                // Writes onto the weapon's RocketTuning object. Of the rocket values, only noise
                // range and loudness are clamped here.
                RocketTuning rocket = weapon.Rocket;
                if (s.ExplosionKillRange != null)
                {
                    rocket.KillRangeMeters = s.ExplosionKillRange.Apply();
                }

                if (s.ExplosionDamageRange != null)
                {
                    rocket.DamageRangeMeters = s.ExplosionDamageRange.Apply();
                }

                if (s.ExplosionPlayerDamage != null)
                {
                    rocket.PlayerDamage = s.ExplosionPlayerDamage.Apply();
                }

                if (s.DirectHitEnemyDamage != null)
                {
                    rocket.DirectHitEnemyDamage = s.DirectHitEnemyDamage.Apply();
                }

                if (s.RocketSelfDamage != null)
                {
                    rocket.SelfDamage = s.RocketSelfDamage.Apply();
                }

                if (s.ExplosionNoiseRange != null)
                {
                    // Clamped to the same RocketRules maximum as the row's range.
                    rocket.BlastNoiseRangeMeters = Mathf.Clamp(s.ExplosionNoiseRange.Apply(), 0f, RocketRules.MaxBlastNoiseRangeMeters);
                }

                if (s.ExplosionNoiseLoudness != null)
                {
                    rocket.BlastNoiseLoudness = Mathf.Clamp01(s.ExplosionNoiseLoudness.Apply());
                }
            }

            // ---- Chainsaw ----
            if (weapon.Chainsaw != null)
            {
                // Each clamp below repeats the range that BindWeapon gave the row.
                ChainsawTuning saw = weapon.Chainsaw;
                if (s.RevBudgetSeconds != null)
                {
                    saw.RevBudgetSeconds = Mathf.Clamp(s.RevBudgetSeconds.Apply(), 1f, 120f);
                }

                if (s.PullDurationSeconds != null)
                {
                    saw.PullDurationSeconds = Mathf.Clamp(s.PullDurationSeconds.Apply(), 0.2f, 10f);
                }

                if (s.DamageTickInterval != null)
                {
                    saw.DamageTickInterval = Mathf.Clamp(s.DamageTickInterval.Apply(), 0.05f, 2f);
                }

                if (s.EnemyDamagePerTick != null)
                {
                    // Integer rows use the int overload of Mathf.Clamp, so the result stays whole.
                    saw.EnemyDamagePerTick = Mathf.Clamp(s.EnemyDamagePerTick.Apply(), 0, 20);
                }

                if (s.PlayerDamagePerTick != null)
                {
                    saw.PlayerDamagePerTick = Mathf.Clamp(s.PlayerDamagePerTick.Apply(), 0, 100);
                }

                if (s.PullFailChance != null)
                {
                    saw.PullFailChance = Mathf.Clamp(s.PullFailChance.Apply(), 0f, 0.95f);
                }

                if (s.PullsToStart != null)
                {
                    saw.PullsToStart = Mathf.Clamp(s.PullsToStart.Apply(), 1, 10);
                }
            }

            // ---- Melee swing profile ----
            if (weapon.MeleeSwing != null)
            {
                // The three fields are written first, and ClampProfile then brings the whole
                // profile back into range.
                MeleeSwingProfile swing = weapon.MeleeSwing;
                if (s.MeleeEnemyForce != null)
                {
                    swing.EnemyForce = s.MeleeEnemyForce.Apply();
                }

                if (s.MeleeSwingCadenceSeconds != null)
                {
                    swing.CadenceSeconds = s.MeleeSwingCadenceSeconds.Apply();
                }

                if (s.MeleePlayerDamage != null)
                {
                    swing.PlayerDamage = s.MeleePlayerDamage.Apply();
                }

                // A hand edit is clamped, not trusted: negative damage heals and a
                // non-finite or zero cadence stops the swing.
                MeleeSwingRules.ClampProfile(swing);
            }

            if (weapon.Extinguisher != null)
            {
                // Each value is clamped through the same ExtinguisherRules function used for its
                // default.
                ExtinguisherTuning extinguisher = weapon.Extinguisher;
                if (s.ExtinguisherChargeSeconds != null)
                {
                    extinguisher.ChargeSeconds = ExtinguisherRules.ClampChargeSeconds(s.ExtinguisherChargeSeconds.Apply());
                }

                if (s.ExtinguisherRangeMetres != null)
                {
                    extinguisher.RangeMetres = ExtinguisherRules.ClampRangeMetres(s.ExtinguisherRangeMetres.Apply());
                }

                if (s.ExtinguisherSlowMultiplier != null)
                {
                    extinguisher.SlowMultiplier = ExtinguisherRules.ClampSlowMultiplier(s.ExtinguisherSlowMultiplier.Apply());
                }

                if (s.ExtinguisherSlowSeconds != null)
                {
                    extinguisher.SlowSeconds = ExtinguisherRules.ClampSlowSeconds(s.ExtinguisherSlowSeconds.Apply());
                }

                if (s.ExtinguisherBlindEnabled != null)
                {
                    extinguisher.BlindEnabled = s.ExtinguisherBlindEnabled.Apply();
                }

                if (s.ExtinguisherBlindSeconds != null)
                {
                    extinguisher.BlindSeconds = ExtinguisherRules.ClampBlindSeconds(s.ExtinguisherBlindSeconds.Apply());
                }
            }

            // ---- Magazine ----
            if (s.MagazineSize != null)
            {
                // A size below 1 is raised to 1.
                weapon.MagazineSize = Mathf.Max(1, s.MagazineSize.Apply());
            }

            // ---- Weight ----
            if (s.Weight != null)
            {
                // A weight below 1.0 is raised to 1.0.
                weapon.Weight = Mathf.Max(1f, s.Weight.Apply());
            }

            // ---- Handedness ----
            if (s.TwoHanded != null)
            {
                // Handedness is copied as it is.
                weapon.TwoHanded = s.TwoHanded.Apply();
            }

            // ---- Spread and rate-of-fire ----
            // Both are scaled from this apply pass's own entry value and the
            // authored original (captured on first apply), so repeated applies
            // do not compound.
            if (s.SpreadMultiplier != null || s.FireCadenceMultiplier != null)
            {
                // The first call captures the weapon's current values. The first apply must
                // therefore run before anything else changes its spread, rate or cooldown.
                AuthoredShot authored = AuthoredShotOf(weapon);

                if (s.SpreadMultiplier != null)
                {
                    // For example, an authored 4 degrees with a multiplier of 0.5 gives 2 degrees.
                    // A negative multiplier counts as 0 and gives 0 degrees.
                    weapon.SpreadDegrees = Mathf.Max(0f, authored.SpreadDegrees * Mathf.Max(0f, s.SpreadMultiplier.Apply()));
                }

                if (s.FireCadenceMultiplier != null)
                {
                    // For example, a multiplier of 2 turns an authored 600 rounds per minute into
                    // 1200. A weapon with no RPM but a 0.5 s cooldown gets 0.25 s instead. A
                    // multiplier of 0 or below counts as 0.01, and a weapon with neither value
                    // authored is left unchanged.
                    float cycleMultiplier = Mathf.Max(0.01f, s.FireCadenceMultiplier.Apply());
                    if (authored.RoundsPerMinute > 0f)
                    {
                        // The RPM path wins whenever the authored RPM is positive, and the
                        // cooldown is then left untouched.
                        weapon.RoundsPerMinute = authored.RoundsPerMinute * cycleMultiplier;
                    }
                    else if (authored.FireCooldownSeconds > 0f)
                    {
                        // Dividing the cooldown keeps a multiplier of 2 meaning twice as fast on
                        // both paths.
                        weapon.FireCooldownSeconds = authored.FireCooldownSeconds / cycleMultiplier;
                    }
                }
            }
            }
            catch (Exception error)
            {
                // A pass that throws midway leaves this weapon's fields part new,
                // part old; say so in the log.
                BetterArmory.Plugin.Log?.LogWarning($"[ZENRIRIXArmoryConfig] Could not apply config to {weapon.DisplayName}; "
                    + "its values from the last pass stand: " + error.Message);
            }
        }

        /// <summary>
        /// Keyed by the WeaponConfig object rather than its id, and entries are never removed. A
        /// new config object gets a fresh capture from whatever values it holds at that point.
        /// </summary>
        static AuthoredShot AuthoredShotOf(WeaponConfig weapon)
        {
            AuthoredShot authored;
            if (AuthoredShots.TryGetValue(weapon, out authored))
            {
                return authored;
            }

            authored = new AuthoredShot
            {
                SpreadDegrees = weapon.SpreadDegrees,
                RoundsPerMinute = weapon.RoundsPerMinute,
                FireCooldownSeconds = weapon.FireCooldownSeconds
            };
            // Stored before returning, so every later apply reads this copy.
            AuthoredShots[weapon] = authored;
            return authored;
        }

        // ---- Per-weapon / per-family getters ----

        static WeaponContentSettings ForWeapon(string weaponId)
        {
            // A null id, or an id that was never bound, gives null.
            WeaponContentSettings settings;
            return weaponId != null && Weapons.TryGetValue(weaponId, out settings) ? settings : null;
        }

        static AmmoFamilySettings ForFamily(WeaponAmmoType type)
        {
            AmmoFamilySettings settings;
            // Null for a type that was never bound. The per-family getters then use their
            // defaults.
            return AmmoFamilies.TryGetValue(type, out settings) ? settings : null;
        }

        internal static bool IsWeaponEnabled(string weaponId)
        {
            WeaponContentSettings settings = ForWeapon(weaponId);
            // Enabled unless a bound Enabled entry says otherwise.
            return settings?.Enabled == null || settings.Enabled.Value;
        }

        internal static WeaponAcquisitionInput AcquisitionInput(WeaponConfig weapon)
        {
            // The weapon must not be null, because its Id is read directly.
            WeaponContentSettings settings = ForWeapon(weapon.Id);
            // The arguments are, in order: enabled, not hidden for a missing bundle, custom shop
            // listing, custom interior spawn and rarity. Unbound entries fall back to on, the
            // weapon's authored spawn default and the default rarity.
            return new WeaponAcquisitionInput(
                IsWeaponEnabled(weapon.Id),
                // A weapon whose bundle is missing stays out of the shop and
                // out of interiors.
                !NativeWeaponRegistry.IsHiddenForMissingBundle(weapon),
                // Custom-mode listing default: ON while unbound.
                settings?.PurchasableInShop == null || settings.PurchasableInShop.Value,
                // Custom-mode interior fallback: the weapon's own authored default.
                settings?.SpawnsInInteriors?.Value ?? weapon.SpawnsInInteriorsDefault,
                settings?.InteriorSpawnRarity?.Value ?? DefaultWeaponInteriorRarity);
        }

        /// <summary>
        /// Whether a weapon is obtainable in the terminal store under the chosen Acquisition Mode. False
        /// while the lobby's host-authored values have not arrived.
        /// </summary>
        internal static bool IsWeaponInShop(WeaponConfig weapon)
        {
            // False while the host's values are pending. Otherwise WeaponAcquisition decides from
            // the mode and this weapon's input.
            return !WaitingForHostSettings
                && WeaponAcquisition.InShop(Acquisition, AcquisitionInput(weapon));
        }

        internal static int WeaponShopPrice(string weaponId, int fallback)
        {
            WeaponContentSettings settings = ForWeapon(weaponId);
            // Uses the configured price or the caller's fallback, then passes it through
            // ScalePrice.
            return ScalePrice(settings?.ShopPrice?.Value ?? fallback);
        }

        /// <summary>
        /// The interior-scrap weight for one weapon, resolved through the
        /// Acquisition Mode.
        /// </summary>
        /// <param name="weapon">The weapon resolving a weight.</param>
        /// <returns>The weight for this weapon in the current Acquisition Mode.</returns>
        internal static int WeaponInteriorWeight(WeaponConfig weapon)
        {
            // Unlike IsWeaponInShop, this method does not check WaitingForHostSettings itself.
            return WeaponAcquisition.InteriorWeight(Acquisition, AcquisitionInput(weapon));
        }

        /// <summary>Whether an ammo family has at least one weapon (or throwable) an owner can obtain.</summary>
        /// <param name="family">The family examined against the catalog.</param>
        /// <returns>Whether a weapon firing that family can be obtained, or false.</returns>
        internal static bool IsAmmoFamilyAvailable(WeaponAmmoType family)
        {
            // Passes the shell-sharing toggle, the mode and every bound weapon, together with the
            // cached input delegate. WeaponAcquisition decides what counts as available.
            return WeaponAcquisition.AmmoFamilyAvailable(
                family, VanillaShotgunSharesShellReserve, Acquisition, BoundWeapons, AcquisitionFacts);
        }

        internal static bool IsAmmoInShop(WeaponAmmoType type)
        {
            AmmoFamilySettings settings = ForFamily(type);
            // A family that was never bound stays out of the shop, whereas an unbound weapon's
            // listing defaults to on.
            return !WaitingForHostSettings
                && settings?.PurchasableInShop != null && settings.PurchasableInShop.Value
                // Ammo only makes sense while a weapon that fires it exists:
                // a family nothing obtainable uses is hidden from the shop even
                // when its own Purchasable In Shop entry is on.
                && IsAmmoFamilyAvailable(type);
        }

        internal static int AmmoShopPrice(WeaponAmmoType type)
        {
            AmmoFamilySettings settings = ForFamily(type);
            // An unbound family uses DefaultShopPrice before scaling.
            return ScalePrice(settings?.ShopPrice?.Value ?? DefaultShopPrice(type));
        }

        internal static int AmmoInteriorWeight(WeaponAmmoType type, int defaultRarity)
        {
            // Checked in order: a family that no obtainable weapon uses gives 0, an unbound family
            // gives the caller's default, and a family with spawns off gives 0. Otherwise the
            // configured rarity is used, and negative values become 0 on every path.
            if (!IsAmmoFamilyAvailable(type))
            {
                return 0;
            }

            AmmoFamilySettings settings = ForFamily(type);
            if (settings == null)
            {
                return Math.Max(0, defaultRarity);
            }

            if (settings.SpawnsInInteriors != null && !settings.SpawnsInInteriors.Value)
            {
                // Spawns turned off give 0 even when the rarity is positive.
                return 0;
            }

            return settings.InteriorSpawnRarity == null
                ? Math.Max(0, defaultRarity)
                : Math.Max(0, settings.InteriorSpawnRarity.Value);
        }

        internal static int RoundsPerBox(WeaponAmmoType type, int fallback)
        {
            AmmoFamilySettings settings = ForFamily(type);
            // An unbound family uses the fallback, and both paths floor at 0.
            return settings?.RoundsPerBox == null ? Math.Max(0, fallback) : Math.Max(0, settings.RoundsPerBox.Value);
        }

        /// <summary>
        /// Most of this family one player can carry in reserve. 0 is unlimited and
        /// maps to int.MaxValue so every cap site can take a plain Min without a
        /// special case. A family that has never been bound resolves through the
        /// same per-type default the owner entries use.
        /// </summary>
        internal static int MaxReserve(WeaponAmmoType type)
        {
            AmmoFamilySettings settings = ForFamily(type);
            // For example, an unbound grenade family gives 2. A configured 0, or any negative
            // value, gives int.MaxValue, which AmmoReserve.TryAdd and RoomFor treat as no ceiling.
            int configured = settings?.MaxReservePerPlayer == null
                ? DefaultMaxReserve(type)
                : settings.MaxReservePerPlayer.Value;

            // 0 means unlimited.
            return configured > 0 ? configured : int.MaxValue;
        }

        /// <summary>
        /// Read by AmmoReserve's once-per-save starting grant, which also caps it at MaximumFor for
        /// the family.
        /// </summary>
        internal static int StartingReserve(WeaponAmmoType type)
        {
            AmmoFamilySettings settings = ForFamily(type);
            // An unbound or negative value gives 0, so nothing is granted.
            return settings?.StartingReserve == null ? 0 : Math.Max(0, settings.StartingReserve.Value);
        }

        /// <summary>
        /// An unbound shell family reads as on. ForFamily is looked up twice, once for the null
        /// check and once for the value.
        /// </summary>
        internal static bool VanillaShotgunSharesShellReserve =>
            ForFamily(WeaponAmmoType.ShotgunShells)?.VanillaShotgunSharesReserve == null
            // A family that was never bound has no owner answer and keeps the
            // ON-by-default product behaviour.
            || ForFamily(WeaponAmmoType.ShotgunShells).VanillaShotgunSharesReserve.Value;

        /// <summary>
        /// The same default as above: an unbound family reads as on.
        /// </summary>
        internal static bool VanillaShellsBecomeReserve =>
            ForFamily(WeaponAmmoType.ShotgunShells)?.VanillaShellsBecomeReserve == null
            || ForFamily(WeaponAmmoType.ShotgunShells).VanillaShellsBecomeReserve.Value;

        internal static int RoundsPerVanillaShell
        {
            get
            {
                AmmoFamilySettings settings = ForFamily(WeaponAmmoType.ShotgunShells);
                // An unbound family uses 1 before the clamp below.
                int configured = settings?.RoundsPerVanillaShell == null ? 1 : settings.RoundsPerVanillaShell.Value;
                return VanillaShellRules.ClampRoundsPerShell(configured);
            }
        }

        /// <summary>
        /// Combines both shell toggles through VanillaShellRules.SharedPoolEnabled.
        /// </summary>
        internal static bool VanillaShotgunSharedPool =>
            VanillaShellRules.SharedPoolEnabled(VanillaShotgunSharesShellReserve, VanillaShellsBecomeReserve);

        static int ScalePrice(int raw)
        {
            // For example, a raw price of 20 with a multiplier of 1.5 becomes 30. A negative raw
            // price or multiplier counts as 0, so the result is never negative.
            float multiplier = ShopPriceMultiplier?.Value ?? 1f;
            return Math.Max(0, Mathf.RoundToInt(Math.Max(0, raw) * Mathf.Max(0f, multiplier)));
        }
    }
}
