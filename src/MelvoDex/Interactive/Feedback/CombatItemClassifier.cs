/*
 * Sorts held GrabbableObjects into aimed, melee and interactive flags and a reticle shape for
 * combat feedback and interaction checks. Classify tries rules in a fixed order. Mod weapons are
 * judged by their WeaponConfig, then ammo pickups, then the base shotgun. Anything else goes
 * through keyword matching on a lowercased name string, adjusted by Item property flags. Results
 * are cached per Unity instance ID on the first query. Later changes to an item are ignored until
 * ClearCache runs, and the cache only shrinks through that call.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex.Weapons;

namespace MelvoDex.Interactive.Feedback;

/// <summary>
/// Shared item heuristics used by combat feedback and interaction checks.
/// </summary>
internal static class CombatItemClassifier
{
    /// <summary>
    /// Only mod weapons and ShotgunItem get a Shape other than None. Only mod weapons carry a
    /// WeaponConfig, and the config is null for every other item.
    /// </summary>
    private struct ItemClassification
    {
        public bool Aimed;
        public bool Melee;
        public bool Interactive;
        public ReticleShape Shape;
        public WeaponConfig WeaponConfig;
    }

    /// <summary>
    /// The cache is a plain Dictionary with no locking, keyed by GetInstanceID. Entries stay until
    /// ClearCache empties the whole cache.
    /// </summary>
    private static readonly Dictionary<int, ItemClassification> ClassificationCache = new();

    internal static bool IsAimedWeapon(GrabbableObject held)
        => held != null && GetClassification(held).Aimed;

    internal static bool IsMeleeWeapon(GrabbableObject held)
        => held != null && GetClassification(held).Melee;

    internal static bool IsInteractiveHeldItem(GrabbableObject held)
        => held != null && GetClassification(held).Interactive;

    internal static bool PresentsWeaponReticle(GrabbableObject held)
        => held != null && GetClassification(held).Shape != ReticleShape.None;

    /// <summary>
    /// For a ShotgunItem this returns ReticleShape.Shotgun while weaponConfig comes back null, so
    /// callers must handle a shape without a config.
    /// </summary>
    internal static ReticleShape ResolveReticleShape(GrabbableObject held, out WeaponConfig weaponConfig)
    {
        if (held == null)
        {
            weaponConfig = null;
            return ReticleShape.None;
        }

        ItemClassification classification = GetClassification(held);
        weaponConfig = classification.WeaponConfig;
        return classification.Shape;
    }

    internal static void ClearCache() => ClassificationCache.Clear();

    private static string BuildItemHaystack(GrabbableObject held)
    {
        Item props = held.itemProperties;
        // Five name sources are joined with spaces and lowercased, so every keyword check below is
        // case-insensitive and matches in any source. For example, an object named "Bat(Clone)"
        // adds "bat(clone)".
        return (held.GetType().FullName + " " + held.GetType().Name + " " + held.name + " "
            + (props != null ? props.itemName : string.Empty) + " "
            + (props != null ? props.name : string.Empty)).ToLowerInvariant();
    }

    internal static bool IsLikelyLocalAimedWeaponHit(PlayerControllerB playerWhoHit)
    {
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null)
        {
            return false;
        }

        if (playerWhoHit == localPlayer)
        {
            return true;
        }

        // A hit with no known attacker is credited to the local player only while they hold an
        // aimed weapon. Any other named attacker returns false.
        return playerWhoHit == null && IsAimedWeapon(localPlayer.currentlyHeldObjectServer);
    }

    internal static string GetHeldItemDebugName(PlayerControllerB player)
    {
        GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
        if (held == null)
        {
            return string.Empty;
        }

        Item props = held.itemProperties;
        if (props != null && !string.IsNullOrWhiteSpace(props.itemName))
        {
            return props.itemName;
        }

        return held.name ?? string.Empty;
    }

    private static ItemClassification GetClassification(GrabbableObject held)
    {
        int id = held.GetInstanceID();
        if (ClassificationCache.TryGetValue(id, out ItemClassification cached))
        {
            return cached;
        }

        ItemClassification classification = Classify(held);
        ClassificationCache[id] = classification;
        return classification;
    }

    private static ItemClassification Classify(GrabbableObject held)
    {
        Item props = held.itemProperties;

        // Mod-authored weapons carry explicit family metadata; all other
        // GrabbableObjects fall through to the item heuristics below.
        if (held is CyviMexBase configuredWeapon)
        {
            return ClassifyConfiguredWeapon(configuredWeapon.Config);
        }

        // An item with a CyviMexItem component gets the same config-based classification as a
        // CyviMexBase subclass.
        CyviMexItem itemComponentWeapon = held.GetComponent<CyviMexItem>();
        if (itemComponentWeapon != null)
        {
            return ClassifyConfiguredWeapon(itemComponentWeapon.Config);
        }

        // Ammo pickups are interactive only: neither aimed nor melee, with no reticle.
        if (held.GetComponent<AmmoPickupItem>() != null)
        {
            return new ItemClassification { Interactive = true };
        }

        if (held is ShotgunItem)
        {
            return new ItemClassification
            {
                Aimed = true,
                Interactive = true,
                Shape = ReticleShape.Shotgun
            };
        }

        string haystack = BuildItemHaystack(held);
        if (string.IsNullOrWhiteSpace(haystack))
        {
            return new ItemClassification
            {
                Interactive = props == null || (props.toolTips != null && props.toolTips.Length > 0)
            };
        }

        // "bat" must stand as a whole token so that words like "combat" or "battery" do not count
        // as melee. Melee is decided first and blocks aimed, so a name containing both "hammer"
        // and "gun" is melee.
        bool melee = ContainsAny(haystack, "shovel", "knife", "kitchen knife", "stop sign",
                                 "stopsign", "yield sign", "yieldsign", "melee", "hammer", "axe")
                     || ContainsWholeToken(haystack, "bat");

        // The exclusion list overrides the weapon keywords, so a hypothetical "spray gun" is not
        // aimed even though it contains "gun".
        bool aimed = !melee
            && !ContainsAny(haystack, "spray", "flashlight", "walkie", "boombox", "jetpack", "key", "lockpicker")
            && ContainsAny(haystack, "flamethrower", "flame thrower", "flame_thrower", "flame-thrower",
                           "shotgun", "gun", "pistol", "revolver", "rifle", "smg",
                           "launcher", "rocket", "cannon", "blaster", "laser",
                           "zap", "taser", "stun gun", "crossbow", "bow", "dart");

        if (!aimed && props != null && props.isDefensiveWeapon && props.itemIsTrigger && props.twoHanded)
        {
            // Two-handed, trigger-fired defensive weapons are treated as aimed
            // even when their names match none of the keywords above.
            aimed = true;
        }

        if (!melee && props != null && props.isDefensiveWeapon && !aimed)
        {
            // Treat defensive equipment as close-combat tools unless the item
            // explicitly participates in the aimed-weapon path above.
            melee = true;
        }

        // An item with no Item properties counts as interactive. Otherwise any use flag, or at
        // least one tooltip, makes it interactive.
        bool interactive = props == null || props.itemIsTrigger || props.holdButtonUse || props.canBeInspected ||
                           (props.toolTips != null && props.toolTips.Length > 0);

        return new ItemClassification
        {
            Aimed = aimed,
            Melee = melee,
            Interactive = interactive,
            Shape = ReticleShape.None
        };
    }

    private static ItemClassification ClassifyConfiguredWeapon(WeaponConfig config)
    {
        // A null config is neither melee nor stream, so it comes out aimed with the Rifle shape.
        bool melee = config != null && config.FireMode == WeaponFireMode.MeleeSwing;
        bool stream = config != null && config.FireMode == WeaponFireMode.ExtinguisherStream;
        return new ItemClassification
        {
            Aimed = !melee && !stream,
            Melee = melee,
            Interactive = true,
            WeaponConfig = config,
            Shape = config != null ? ShapeForFamily(config.CrosshairFamily) : ReticleShape.Rifle
        };
    }

    private static ReticleShape ShapeForFamily(WeaponCrosshairFamily family)
    {
        switch (family)
        {
            case WeaponCrosshairFamily.Marksman: return ReticleShape.Marksman;
            case WeaponCrosshairFamily.Pistol: return ReticleShape.Pistol;
            case WeaponCrosshairFamily.ShotgunBracket: return ReticleShape.Shotgun;
            case WeaponCrosshairFamily.Stream: return ReticleShape.Stream;
            case WeaponCrosshairFamily.Projectile: return ReticleShape.Projectile;
            case WeaponCrosshairFamily.Rifle:
            // Rifle and any family not listed both map to Rifle.
            default: return ReticleShape.Rifle;
        }
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        for (int i = 0; i < needles.Length; i++)
        {
            if (value.Contains(needles[i]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsWholeToken(string value, string token)
    {
        int searchStart = 0;
        // When the token is longer than the value, the loop never runs and the method returns
        // false. After a match that is bounded by letters or digits, the search resumes one
        // character later. For example, in "combat bat" the hit at index 3 fails because 'm'
        // precedes it. The next hit, at index 7, has a space before it and the string end after
        // it, so the method returns true.
        while (searchStart <= value.Length - token.Length)
        {
            int index = value.IndexOf(token, searchStart, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            int end = index + token.Length;
            bool leftBoundary = index == 0 || !char.IsLetterOrDigit(value[index - 1]);
            bool rightBoundary = end == value.Length || !char.IsLetterOrDigit(value[end]);
            if (leftBoundary && rightBoundary)
            {
                return true;
            }

            searchStart = index + 1;
        }

        return false;
    }
}
