using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvoDex.Weapons;

/// <summary>
/// The labels our own hints show for the vanilla Interact and ActivateItem actions.
///
/// Re-read when the local player switches between keyboard and controller, and at most
/// once a second otherwise. Every label falls back to a default key when its binding
/// cannot be read.
/// </summary>
internal static class VanillaKeyLabels
{
    private const float RereadSeconds = 1f;

    private static bool _controller;
    /// <summary>
    /// Negative infinity forces a read on first use.
    /// </summary>
    private static float _rereadAt = float.NegativeInfinity;
    private static string _interact;
    private static string _activateItem;

    internal static string Interact
    {
        get
        {
            Refresh();
            return _interact;
        }
    }

    internal static string ActivateItem
    {
        get
        {
            Refresh();
            return _activateItem;
        }
    }

    private static void Refresh()
    {
        StartOfRound start = StartOfRound.Instance;
        bool controller = start != null && start.localPlayerUsingController;
        float now = Time.unscaledTime;
        // A switch of device rereads at once; otherwise the labels are reread at most once a
        // second.
        if (controller == _controller && now < _rereadAt)
        {
            return;
        }
        _controller = controller;
        _rereadAt = now + RereadSeconds;
        _interact = Read("Interact", controller, fallback: controller ? "X" : "E");
        _activateItem = Read("ActivateItem", controller, fallback: controller ? "RT" : "LMB");
    }

    private static string Read(string actionName, bool controller, string fallback)
    {
        try
        {
            InputActionAsset asset = InputSystem.actions;
            InputAction action = asset != null ? asset.FindAction(actionName) : null;
            // Binding 0 is read for keyboard and binding 1 for controller.
            string display = action?.GetBindingDisplayString(controller ? 1 : 0);
            // Upper-cased so all labels read alike.
            return string.IsNullOrWhiteSpace(display) ? fallback : display.Trim().ToUpperInvariant();
        }
        catch (System.Exception)
        {
            // Any failure while reading the binding shows the default key instead.
            return fallback;
        }
    }
}
