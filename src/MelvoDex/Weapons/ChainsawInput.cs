using System;
using MelvoDex.Weapons.Patches;

namespace MelvoDex.Weapons;

/// <summary>
/// The chainsaw's rev control. The label is derived from the runtime binding, so the
/// tooltip names the key the saw actually listens on.
/// </summary>
internal static class ChainsawInput
{
    internal const string DefaultBindingPath = "<Mouse>/leftButton";
    private const string FallbackKeyLabel = "LMB";

    private static UnityEngine.InputSystem.InputAction Action =>
        BetterArmory.Plugin.Keybinds?.ChainsawRev;

    /// <summary>
    /// Level input for the spin-up accumulator. Reads through Action.IsPressed() rather than
    /// Mouse.current so a rebind changes both. Yields while an ammo pickup has taken the
    /// use press.
    /// </summary>
    internal static bool IsRevHeld()
    {
        try
        {
            // The pattern also covers keybinds not yet created. A pickup that has claimed the use
            // press suppresses revving.
            return Action is { } a && a.IsPressed() && !AmmoPickupPatches.UsePressTaken;
        }
        catch (Exception)
        {
            return false; // defensive
        }
    }

    internal static bool CanRevNow(GameNetcodeStuff.PlayerControllerB player)
    {
        if (player == null || player.isPlayerDead)
        {
            return false;
        }
        if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
        {
            return false;
        }
        // Any menu, chat, terminal or grab/throw/interact animation blocks revving.
        return !player.isTypingChat && !player.inTerminalMenu
            && !player.inSpecialInteractAnimation
            && !player.isGrabbingObjectAnimation && !player.throwingObject;
    }

    /// <summary>Short display label for the rev control, from the actual binding path.</summary>
    internal static string RevKeyLabel
    {
        get
        {
            try
            {
                if (Action == null || Action.bindings.Count == 0)
                {
                    return FallbackKeyLabel;
                }
                // Only the first binding is read. effectivePath includes any runtime override from
                // a rebind.
                string path = Action.bindings[0].effectivePath;
                if (string.IsNullOrEmpty(path))
                {
                    return FallbackKeyLabel;
                }
                // A trailing slash keeps the whole path. For example, "<Keyboard>/r" gives "R".
                int slash = path.LastIndexOf('/');
                string control = slash >= 0 && slash < path.Length - 1
                    ? path.Substring(slash + 1) : path;
                if (string.IsNullOrEmpty(control))
                {
                    return FallbackKeyLabel;
                }
                // A tooltip bar has no room for 'leftButton', so mouse buttons get short labels.
                if (path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(control, "rightButton", StringComparison.OrdinalIgnoreCase))
                    {
                        return "RMB";
                    }
                    if (string.Equals(control, "leftButton", StringComparison.OrdinalIgnoreCase))
                    {
                        return FallbackKeyLabel;
                    }
                    if (string.Equals(control, "middleButton", StringComparison.OrdinalIgnoreCase))
                    {
                        return "MMB";
                    }
                }
                return control.ToUpperInvariant();
            }
            catch (Exception)
            {
                return FallbackKeyLabel; // defensive
            }
        }
    }

    /// <summary>A verb plus the key that performs it, for the item's tooltip bar.</summary>
    internal static string Tooltip(string verb) => verb + " : [" + RevKeyLabel + "]";
}
