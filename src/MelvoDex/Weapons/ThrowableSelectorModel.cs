using System;

namespace MelvoDex.Weapons;

// Pure, Unity-free throwable-selector policy: cycle order, empty-reserve fallback, and
// widget reducers.
internal static class ThrowableSelectorModel
{
    /// <summary>
    /// Kinds must be numbered from 0 with no gaps. Decode, Canonical and the cycle's modulo rely on
    /// this.
    /// </summary>
    internal const int KindCount = 2; // Grenade..Molotov

    // A selection whose reserve ran dry falls through to whatever still has ammo.
    internal static ThrowableKind Normalize(ThrowableKind current, Func<ThrowableKind, int> reserveOf)
    {
        if (reserveOf == null)
            throw new ArgumentNullException(nameof(reserveOf));

        current = Canonical(current);
        if (reserveOf(current) > 0)
            return current;
        // Example: Grenade 0 and Molotov 3 give Molotov. When everything is empty, the current
        // kind is kept rather than reset.
        return TryFindNextWithReserve(current, reserveOf, out ThrowableKind next) ? next : current;
    }

    // Next kind with ammo after the current; an unchanged result means nothing else is loaded.
    internal static ThrowableKind Next(ThrowableKind current, Func<ThrowableKind, int> reserveOf)
    {
        if (reserveOf == null)
            throw new ArgumentNullException(nameof(reserveOf));

        current = Canonical(current);
        // Unlike Normalize, this moves off the current kind even when it still has ammo.
        return TryFindNextWithReserve(current, reserveOf, out ThrowableKind next) ? next : current;
    }

    // One throttled-tick step: heal the stored kind to a loaded one, then apply a keypress
    // only when it is eligible (allowed and something else has ammo). manualChange is true
    // exactly when the keypress changed the result.
    internal static void Resolve(
        ThrowableKind stored,
        bool switchAllowed,
        Func<ThrowableKind, int> reserveOf,
        out ThrowableKind active,
        out bool manualChange)
    {
        ThrowableKind held = Normalize(stored, reserveOf);
        active = switchAllowed ? Next(held, reserveOf) : held;
        // Example: stored Grenade with 0, Molotov with 2, key pressed. Held becomes Molotov, Next
        // finds Grenade empty and stays, so manualChange is false.
        manualChange = active != held;
    }

    internal static bool AnyAvailable(Func<ThrowableKind, int> reserveOf)
    {
        if (reserveOf == null)
            throw new ArgumentNullException(nameof(reserveOf));

        for (int i = 0; i < KindCount; i++)
        {
            if (reserveOf((ThrowableKind)i) > 0)
                return true;
        }
        return false;
    }

    internal static int Encode(ThrowableKind kind) => (int)Canonical(kind);

    /// <summary>
    /// Any stored value outside 0..KindCount-1 reads as Grenade.
    /// </summary>
    internal static ThrowableKind Decode(int stored) =>
        stored >= 0 && stored < KindCount ? (ThrowableKind)stored : ThrowableKind.Grenade;

    // Upper case; unknown kinds read as the default name.
    internal static string HudLabel(ThrowableKind kind) =>
        Canonical(kind) == ThrowableKind.Molotov ? "MOLOTOV" : "GRENADE";

    // Single bracket pair around an existing label; null or blank reads as Unbound.
    internal static string FormatKeyBadge(string keyLabel)
    {
        return "[" + (string.IsNullOrWhiteSpace(keyLabel) ? "Unbound" : keyLabel) + "]";
    }

    // The widget runs while enabled and some reserve is loaded, or while a fade is still visible.
    internal static bool WidgetShouldRun(bool configEnabled, bool anyReserve, bool fadeVisible)
    {
        return configEnabled && (anyReserve || fadeVisible);
    }

    // While held, the count includes the one in hand; otherwise it shows the last pass's reserve.
    internal static int WidgetCount(bool held, int heldKindReserve, int lastActiveReserve)
    {
        // Example: holding one with 2 left in reserve shows 3.
        return held ? heldKindReserve + 1 : lastActiveReserve;
    }

    // Anything outside the known kinds degrades to Grenade.
    private static ThrowableKind Canonical(ThrowableKind kind) =>
        (int)kind >= 0 && (int)kind < KindCount ? kind : ThrowableKind.Grenade;

    private static bool TryFindNextWithReserve(
        ThrowableKind current,
        Func<ThrowableKind, int> reserveOf,
        out ThrowableKind next)
    {
        int index = (int)current;
        // Starting at step 1 and stopping before KindCount means the current kind is never checked
        // again.
        for (int step = 1; step < KindCount; step++)
        {
            // The modulo wraps around: Molotov (1) + 1 = 2, and 2 % 2 = 0, which is Grenade.
            ThrowableKind candidate = (ThrowableKind)((index + step) % KindCount);
            if (reserveOf(candidate) <= 0)
                continue;
            next = candidate;
            return true;
        }
        next = current;
        return false;
    }
}
