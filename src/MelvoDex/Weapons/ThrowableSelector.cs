using System;
using BepInEx.Configuration;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvoDex.Weapons;

// Local throwing-weapon selection. The switch key cycles Grenade <-> Molotov; a selected
// empty reserve falls through to the next kind that still has ammo.
internal static class ThrowableSelector
{
    internal const string DefaultSwitchBindingPath = "<Keyboard>/n";

    // Throttle for the selector pass; a keypress bypasses it.
    private const float NormalizeInterval = 0.1f;
    /// <summary>
    /// This is set only for the length of one pass. Outside a pass it is null, and ReadPassReserve
    /// returns 0 for every kind.
    /// </summary>
    private static AmmoReserveData _passReserve;
    private static float _nextNormalizeAt;

    // Last selected kind and its reserve from the latest pass.
    internal static ThrowableKind LastActive { get; private set; }

    internal static int LastActiveReserve { get; private set; }

    internal static float LastChangedAt { get; private set; } = float.NegativeInfinity;

    internal static float LastManualSwapAt { get; private set; } = float.NegativeInfinity;

    internal static ThrowableKind Active
    {
        get
        {
            // Arguments are evaluated left to right, so the snapshot is taken before Normalize
            // reads any reserve. The normalized kind is not written back here.
            ThrowableKind active = ThrowableSelectorModel.Normalize(
                ThrowableSelectorModel.Decode((_passReserve = AmmoReserve.Local).activeThrowable),
                ReserveOfPass);
            _passReserve = null;
            return active;
        }
    }

    // Reads reserves from one snapshot for the whole probe.
    private static readonly Func<ThrowableKind, int> ReserveOfPass = ReadPassReserve;

    internal static int ReserveOf(ThrowableKind kind)
    {
        if (!TryGetAmmoType(kind, out WeaponAmmoType ammo))
            return 0;
        return AmmoReserve.Get(ammo);
    }

    internal static bool TryGetAmmoType(ThrowableKind kind, out WeaponAmmoType ammo)
    {
        switch (kind)
        {
            case ThrowableKind.Grenade: ammo = WeaponAmmoType.Grenades; return true;
            case ThrowableKind.Molotov: ammo = WeaponAmmoType.Molotovs; return true;
            // The out value means nothing when this returns false.
            default: ammo = WeaponAmmoType.ShotgunShells; return false;
        }
    }

    // Normal gameplay only — anything that eats the keypress (chat, terminal, any menu)
    // gets nothing, so the rebind can never fire blind.
    internal static bool CanUseThrowableInput(PlayerControllerB player)
    {
        return player != null
            && !player.isPlayerDead
            && !player.isTypingChat
            && !player.inTerminalMenu
            && !player.inSpecialInteractAnimation
            && !player.isGrabbingObjectAnimation
            && !player.activatingItem
            && !player.throwingObject
            && !player.isClimbingLadder
            && !(player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            && StartOfRound.Instance != null
            && !StartOfRound.Instance.inShipPhase;
    }

    internal static void TickLocal(PlayerControllerB local)
    {
        bool pressed = WasSwitchPressedThisFrame();
        float now = Time.unscaledTime;
        // Without a press, at most one pass runs per 0.1 s. A press always runs one.
        if (!pressed && now < _nextNormalizeAt)
            return;
        _nextNormalizeAt = now + NormalizeInterval;

        ThrowableKind stored = ThrowableSelectorModel.Decode(
            (_passReserve = AmmoReserve.Local).activeThrowable);
        ThrowableSelectorModel.Resolve(
            stored, pressed && CanUseThrowableInput(local), ReserveOfPass, out ThrowableKind next, out bool manual);
        LastActive = next;
        // Read from the same snapshot before it is cleared.
        LastActiveReserve = ReserveOfPass(next);
        _passReserve = null;
        if (manual)
            LastManualSwapAt = now;

        // The kind is stored only on a change, so LastChangedAt also marks automatic fallbacks,
        // not just keypresses.
        if (next == stored)
            return;
        AmmoReserve.SetActiveThrowable(next);
        LastChangedAt = now;
    }

    internal static void ForgetLastPass()
    {
        LastActive = ThrowableKind.Grenade;
        LastActiveReserve = 0;
        // With the throttle at zero, the next TickLocal runs a pass at once.
        _nextNormalizeAt = 0f;
    }

    private static int ReadPassReserve(ThrowableKind kind) =>
        _passReserve != null && TryGetAmmoType(kind, out WeaponAmmoType ammo)
            ? _passReserve.Get(ammo)
            : 0;

    // Reads the bound action on every call, so rebinds apply without a reload.
    private static bool WasSwitchPressedThisFrame()
    {
        try
        {
            InputAction action = Plugin.Keybinds?.SwitchThrowable;
            return action != null && action.WasPressedThisFrame();
        }
        catch (Exception)
        {
            // Any exception from the input system reads as no press.
            return false;
        }
    }
}
