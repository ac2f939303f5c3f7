using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons;

/// <summary>
/// One ammo pickup's definition: its identity, the reserve it feeds, its scrap values and its grant.
/// </summary>
internal sealed class AmmoPickupConfig
{
    /// <summary>
    /// Set by the catalog's initializers; null! only quiets nullable analysis.
    /// </summary>
    public string Id = null!;
    public string DisplayName = null!;

    /// <summary>The reserve this box feeds.</summary>
    public WeaponAmmoType AmmoType;
    public string FilePrefix = null!;
    public float TargetWorldSize;
    public int ScrapMinValue;
    public int ScrapMaxValue;

    /// <summary>Grenades and molotovs are throwables.</summary>
    internal bool IsThrowable =>
        AmmoType == WeaponAmmoType.Grenades || AmmoType == WeaponAmmoType.Molotovs;

    /// <summary>
    /// Base grant, used when no reader is set.
    /// </summary>
    internal int DefaultRoundsGranted;

    /// <summary>
    /// Active grant: the reader's value, or the base grant, never below zero.
    /// </summary>
    internal int RoundsGranted =>
        Math.Max(
            0,
            ReadRoundsGranted != null ? ReadRoundsGranted() : DefaultRoundsGranted
        );

    /// <summary>
    /// Read on every RoundsGranted access. Each catalog entry passes its own base grant as the
    /// reader's fallback, and a negative result reads as 0.
    /// </summary>
    internal Func<int>? ReadRoundsGranted;

    /// <summary>
    /// The in-game description of what the box does.
    /// </summary>
    internal string? ShopDescription;

    /// <summary>Scrap spawn weight.</summary>
    internal int DefaultScrapRarity = 18;
}

/// <summary>
/// Every ammo pickup this mod ships, in catalog order.
/// </summary>
internal static class AmmoPickupCatalog
{
    /// <summary>
    /// ById matches these ordinally. A stored ConfigId that stops matching falls back to
    /// ShotgunShellsBox.
    /// </summary>
    internal const string ShotgunShellsBoxId = "shotgun_shells_box";
    internal const string PistolRoundsBoxId = "pistol_rounds_box";
    internal const string HeavyRoundsBoxId = "heavy_rounds_box";
    internal const string FuelTankId = "fuel_tank";
    internal const string GrenadeId = "grenade";
    internal const string MolotovId = "molotov";
    internal const string RocketCrateId = "rocket_crate";

    internal static readonly AmmoPickupConfig ShotgunShellsBox = new()
    {
        Id = ShotgunShellsBoxId,
        DisplayName = "Shotgun Shells",
        AmmoType = WeaponAmmoType.ShotgunShells,
        FilePrefix = "shotgun_shells",
        TargetWorldSize = 0.28f,
        ScrapMinValue = 8,
        ScrapMaxValue = 16,
        DefaultRoundsGranted = 4,
        DefaultScrapRarity = 18,
        ReadRoundsGranted = () => ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.ShotgunShells, 4),
        ShopDescription =
            "Buckshot in a company-issue carton. Feeds the shell reserve every shotgun draws from.",
    };

    internal static readonly AmmoPickupConfig PistolRoundsBox = new()
    {
        Id = PistolRoundsBoxId,
        DisplayName = "Small Caliber Rounds",
        AmmoType = WeaponAmmoType.SmallCaliberRounds,
        FilePrefix = "pistol_rounds",
        TargetWorldSize = 0.22f,
        ScrapMinValue = 8,
        ScrapMaxValue = 16,
        DefaultRoundsGranted = 6,
        DefaultScrapRarity = 18,
        ReadRoundsGranted = () =>
            ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.SmallCaliberRounds, 6),
        ShopDescription =
            "Mixed small-calibre cartridges. Serves the revolver and the pistol from one reserve.",
    };

    internal static readonly AmmoPickupConfig HeavyRoundsBox = new()
    {
        Id = HeavyRoundsBoxId,
        DisplayName = "Rifle Rounds",
        AmmoType = WeaponAmmoType.HeavyCaliberRounds,
        FilePrefix = "heavy_rounds",
        TargetWorldSize = 0.26f,
        ScrapMinValue = 8,
        ScrapMaxValue = 16,
        DefaultRoundsGranted = 10,
        DefaultScrapRarity = 18,
        ReadRoundsGranted = () =>
            ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.HeavyCaliberRounds, 10),
        ShopDescription =
            "Belted rifle brass. The only thing the assault rifle and the bolt-action will eat.",
    };

    internal static readonly AmmoPickupConfig FuelTank = new()
    {
        Id = FuelTankId,
        DisplayName = "Fuel Tank",
        AmmoType = WeaponAmmoType.Fuel,
        FilePrefix = "fuel_tank",
        TargetWorldSize = 0.55f,
        ScrapMinValue = 8,
        ScrapMaxValue = 16,
        DefaultRoundsGranted = 100,
        DefaultScrapRarity = 18,
        ReadRoundsGranted = () => ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.Fuel, 100),
        ShopDescription =
            "Pressurised accelerant. Tops the flamethrower's tank back up out in the field.",
    };

    internal static readonly AmmoPickupConfig Grenade = new()
    {
        Id = GrenadeId,
        DisplayName = "Grenade",
        AmmoType = WeaponAmmoType.Grenades,
        FilePrefix = "grenade",
        TargetWorldSize = 0.2f,
        ScrapMinValue = 18,
        ScrapMaxValue = 32,
        DefaultRoundsGranted = 1,
        DefaultScrapRarity = 12,
        ReadRoundsGranted = () => ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.Grenades, 1),
        ShopDescription = "One fragmentation grenade. Throw it by hand.",
    };

    internal static readonly AmmoPickupConfig Molotov = new()
    {
        Id = MolotovId,
        DisplayName = "Molotov Cocktail",
        AmmoType = WeaponAmmoType.Molotovs,
        FilePrefix = "heavy_rounds",
        TargetWorldSize = 0.28f,
        ScrapMinValue = 18,
        ScrapMaxValue = 32,
        DefaultRoundsGranted = 2,
        DefaultScrapRarity = 12,
        ReadRoundsGranted = () => ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.Molotovs, 2),
        ShopDescription = "Two bottles of fire. Each bursts into a burning pool where it lands.",
    };

    /// <summary>
    /// One rocket for the RPG-7.
    /// </summary>
    internal static readonly AmmoPickupConfig RocketCrate = new()
    {
        Id = RocketCrateId,
        DisplayName = "Rocket",
        AmmoType = WeaponAmmoType.Rockets,
        FilePrefix = "heavy_rounds",
        TargetWorldSize = 0.3f,
        ScrapMinValue = 18,
        ScrapMaxValue = 32,
        DefaultRoundsGranted = 1,
        DefaultScrapRarity = 12,
        ReadRoundsGranted = () => ArmoryContentConfig.RoundsPerBox(WeaponAmmoType.Rockets, 1),
        ShopDescription = "One high-explosive rocket, and the only thing the RPG-7 will fire.",
    };

    /// <summary>
    /// Lazily yielded in catalog order. ById scans it linearly on every call.
    /// </summary>
    internal static IEnumerable<AmmoPickupConfig> All()
    {
        yield return ShotgunShellsBox;
        yield return PistolRoundsBox;
        yield return HeavyRoundsBox;
        yield return FuelTank;
        yield return Grenade;
        yield return Molotov;
        yield return RocketCrate;
    }

    internal static AmmoPickupConfig ById(string id)
    {
        foreach (AmmoPickupConfig config in All())
            if (string.Equals(config.Id, id, StringComparison.Ordinal))
                return config;
        // An unknown or null id yields ShotgunShellsBox, so ById never returns null.
        return ShotgunShellsBox;
    }
}

internal static class AmmoPickupCollectModel
{
    /// <summary>Vanilla's 5f two-hand grab distance, the regular item pickup's own.</summary>
    internal const float VanillaGrabDistance = 5f;

    /// <summary>Slack added over the grab distance.</summary>
    internal const float ReachSlackMeters = 4f;

    /// <summary>Minimum spacing between two started collect attempts.</summary>
    internal const float DebounceSeconds = 0.2f;

    /// <summary>How long a collect request stays pending awaiting the server's reply.</summary>
    internal const float PendingTimeoutSeconds = 3f;

    /// <summary>Hotbar refusal line.</summary>
    internal const string InventoryFullLine = "Inventory full!";

    /// <summary>Hands-full refusal line.</summary>
    internal const string HandsFullLine = "[Hands full]";

    /// <summary>Shown when the reserve has no room.</summary>
    internal const string ReserveFullText = "Reserve full";

    /// <summary>The verdict on a collect request.</summary>
    internal static AmmoCollectVerdict Judge(AmmoCollectFacts facts)
    {
        // The first failing check decides the verdict: for example, a held box collected by a dead
        // sender reads SenderNotPlaying, not AlreadyTaken.
        if (!facts.PickupFound)
            return AmmoCollectVerdict.PickupMissing;
        if (!facts.SenderFound)
            return AmmoCollectVerdict.SenderUnknown;
        if (!facts.SenderAlive || !facts.SenderControlled)
            return AmmoCollectVerdict.SenderNotPlaying;
        if (facts.Held || facts.ClaimedOnServer)
            return AmmoCollectVerdict.AlreadyTaken;
        // The measured distance of the box against the sender's reach limit.
        if (!(facts.Distance <= AmmoPickupCollectModel.ReachLimit(facts.GrabDistance)))
            return AmmoCollectVerdict.OutOfReach;
        return AmmoCollectVerdict.Accepted;
    }

    /// <summary>
    /// Tuned grab distance plus a 4m margin, never tighter than vanilla's two-hand distance. NaN or
    /// infinite tunings fall back to the vanilla distance.
    /// </summary>
    internal static float ReachLimit(float grabDistance)
    {
        // For example, a grab distance of 3 gives 5 + 4 = 9; 7 gives 11; NaN gives 9.
        float baseGrab = float.IsNaN(grabDistance) || float.IsInfinity(grabDistance)
            ? AmmoPickupCollectModel.VanillaGrabDistance
            : Math.Max(grabDistance, AmmoPickupCollectModel.VanillaGrabDistance);
        return baseGrab + AmmoPickupCollectModel.ReachSlackMeters;
    }

    /// <summary>
    /// A box's granted units scaled by the multiplier: identity at or below 1, for NaN and for
    /// infinity; rounded above 1 and never below the unscaled grant.
    /// </summary>
    internal static int RoundsToBank(int granted, float multiplier)
    {
        // A zero or negative grant banks nothing, whatever the multiplier.
        if (granted <= 0)
            return 0;

        // !(> 1) also catches NaN.
        if (!(multiplier > 1f) || float.IsInfinity(multiplier))
            return granted;

        // Math.Round rounds half to even, so 10 × 1.25 = 12.5 banks 12, and 6 × 1.5 banks 9.
        double scaled = Math.Round((double)(granted * multiplier));
        // A product at or past int.MaxValue clamps instead of overflowing the cast.
        return scaled >= int.MaxValue ? int.MaxValue : Math.Max(granted, (int)scaled);
    }

    /// <summary>The verdict on a load request, judged on its own sender.</summary>
    internal static AmmoCollectVerdict JudgeLoad(AmmoLoadFacts facts)
    {
        // Unlike Judge, there is no reach check. The box must be in the sender's own slots.
        if (!facts.PickupFound)
            return AmmoCollectVerdict.PickupMissing;
        if (!facts.SenderFound)
            return AmmoCollectVerdict.SenderUnknown;
        if (!facts.SenderAlive || !facts.SenderControlled)
            return AmmoCollectVerdict.SenderNotPlaying;
        if (facts.Consumed)
            return AmmoCollectVerdict.AlreadyTaken;
        if (!facts.InSenderSlots)
            return AmmoCollectVerdict.NotHolder;
        return AmmoCollectVerdict.Accepted;
    }

    /// <summary>Throwables and rockets do not scale with the multiplier.</summary>
    internal static bool ScalesWithUpgrade(bool isThrowable, bool isRocket) =>
        !isThrowable && !isRocket;

    /// <summary>The granted units one send carries: scaling boxes read the multiplier, the rest
    /// keep their grant, clamped at zero.</summary>
    internal static int BoxGrant(int roundsGranted, bool scales, float multiplier) =>
        scales ? RoundsToBank(roundsGranted, multiplier) : Math.Max(0, roundsGranted);

    /// <summary>The rounds a collect actually moves into the sender's reserve: capped to reserve
    /// room.</summary>
    internal static int RoundsThatFit(int grant, int room) =>
        grant > 0 && room > 0 ? Math.Min(grant, room) : 0;

    /// <summary>Load's eligibility seam: only a weapon with live reserve room banks rounds.</summary>
    internal static bool CanLoad(int room) => room > 0;

    /// <summary>
    /// The ground press verdict: pass on unless a box is hovered and the click accepted; load when
    /// there is reserve room, otherwise swallow the press, with a safety click while an armory
    /// weapon is held.
    /// </summary>
    internal static AmmoGroundClick GroundClick(bool boxHovered, bool clickAccepted, int room,
        bool holdingArmoryWeapon)
    {
        // Anything but a hovered box with an accepted click is left to the game.
        if (!boxHovered || !clickAccepted)
            return AmmoGroundClick.PassOn;
        if (CanLoad(room))
            return AmmoGroundClick.Load;
        return holdingArmoryWeapon
            ? AmmoGroundClick.SwallowWithSafetyClick
            : AmmoGroundClick.Swallow;
    }

    /// <summary>The hover prompt: the hotbar refusal outranks the hands refusal, which outranks the
    /// grab line; the Load line is appended only when there is reserve room.</summary>
    internal static string HoverPrompt(bool hotbarFull, bool handsFull, string name, int grant,
        bool showAmount, int room, string grabKey, string loadKey)
    {
        // For example, name "Rifle Rounds", grant 10 and room 5 give "Grab Rifle Rounds (10) :
        // [grabKey]", then a Load line.
        string line = hotbarFull ? InventoryFullLine
            : handsFull ? HandsFullLine
            : showAmount
            ? $"Grab {name} ({grant}) : [{grabKey}]"
            : $"Grab {name} : [{grabKey}]";
        return CanLoad(room) ? $"{line}\nLoad : [{loadKey}]" : line;
    }

    /// <summary>The held hint, or the refusal when the reserve is full.</summary>
    internal static string HeldTip(int room, string useKey) =>
        CanLoad(room) ? $"Load into reserve : [{useKey}]" : ReserveFullText;

    /// <summary>The collect label: the grant it promises is what the current reserve room can
    /// take of it.</summary>
    internal static string ShellPrompt(string name, int grant, int room) =>
        room > 0
            ? $"Collect {name} ({RoundsThatFit(grant, room)})"
            : ReserveFullText;
}

/// <summary>Gates collect attempts: a debounce between started attempts, and one pending request
/// at a time until the server replies or the pending window times out.</summary>
internal sealed class AmmoCollectRequestGate
{
    private bool _pending;
    private ulong _pendingPickupId;
    private float _pendingSince;
    /// <summary>
    /// Negative infinity makes now minus it +∞, so the first attempt is never debounced.
    /// </summary>
    private float _lastStartedAt = float.NegativeInfinity;

    /// <summary>Whether a request is pending.</summary>
    internal bool HasPending => _pending;

    /// <summary>
    /// Whether a pending request belongs to <paramref name="pickupId"/> and is still inside its
    /// timeout window (<see cref="AmmoPickupCollectModel.PendingTimeoutSeconds"/>).
    /// </summary>
    internal bool IsPendingFor(ulong pickupId, float now) =>
        _pending && _pendingPickupId == pickupId
            && now - _pendingSince < AmmoPickupCollectModel.PendingTimeoutSeconds;

    /// <summary>The attempt's verdict: <see cref="AmmoCollectBegin.Debounced"/> inside the debounce,
    /// <see cref="AmmoCollectBegin.Busy"/> while another request is still pending, otherwise
    /// <see cref="AmmoCollectBegin.Started"/>; a timed-out pending request it replaces is reported
    /// through <c>expiredPickupId</c>.
    /// </summary>
    internal AmmoCollectBegin TryBegin(
        ulong pickupId,
        float now,
        out ulong? expiredPickupId
    )
    {
        expiredPickupId = null;
        // The debounce counts from the last started attempt, even one already completed: started
        // at 1.0, an attempt at 1.15 is Debounced.
        if (now - _lastStartedAt < AmmoPickupCollectModel.DebounceSeconds)
            return AmmoCollectBegin.Debounced;
        if (_pending)
        {
            // Pending since 1.0, an attempt at 3.9 is Busy. At 4.0 it replaces the old request and
            // reports the old id as expired.
            if (now - _pendingSince < AmmoPickupCollectModel.PendingTimeoutSeconds)
                return AmmoCollectBegin.Busy;
            expiredPickupId = _pendingPickupId;
        }
        _pending = true;
        _pendingPickupId = pickupId;
        _pendingSince = now;
        _lastStartedAt = now;
        return AmmoCollectBegin.Started;
    }

    /// <summary>Resolves the pending request, only when it belongs to <paramref name="pickupId"/>.
    /// False = no matching pending request.</summary>
    internal bool Complete(ulong pickupId)
    {
        // There is no timeout check, so a late reply still completes a request that nothing has
        // replaced; a reply for another id leaves the pending one in place.
        if (!_pending || _pendingPickupId != pickupId)
            return false;
        _pending = false;
        return true;
    }

    /// <summary>Restores a fresh gate: nothing pending and no debounce running.</summary>
    internal void Clear()
    {
        _pending = false;
        _pendingPickupId = 0UL;
        _pendingSince = 0f;
        _lastStartedAt = float.NegativeInfinity;
    }
}
