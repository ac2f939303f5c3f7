using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BetterArmory.Ui;
using MelvoDex.Gui;
using MelvoDex.UITheme;
using MelvoDex.Weapons;
using MelvoDex.Weapons.Patches;

namespace MelvoDex.HUD;

/// <summary>
/// The local player's weapon ammo count and throwable widget, painted bottom-right under the canvas that owns
/// the game's own HUD. The magazine counter shows <c>ammo / reserve</c>; rev and charge weapons show a meter
/// with its pull prompt instead. It follows <see cref="BetterArmory.Ui.ArmoryUiStyle.VanillaHudTheme"/>, the
/// accent colour and the HUD motion offset, and scales with the host canvas.
/// </summary>
internal static partial class AmmoCounterHud
{
    /// <summary>
    /// The ammo half of Tick runs at most once per 0.1 s of unscaled time, so about 10 Hz.
    /// Frame.Begin or RequestImmediateRefresh can zero the gate to force a run.
    /// </summary>
    private const float TickInterval = 0.1f;
    /// <summary>
    /// Both rows use the bottom-right corner as anchor and pivot. Their anchored positions are
    /// therefore offsets from that corner, and a negative x moves a row left.
    /// </summary>
    private static readonly Vector2 Anchor = new(1f, 0f);

    private static GameObject _canvasObject;
    /// <summary>The host canvas — the vanilla HUD canvas the counter lives under.</summary>
    private static Canvas _hostCanvas;
    private static float _scaleRatio = 1f;
    private static bool _hostLayoutLogged;
    /// <summary>
    /// The canvas-level ancestor of the quick menu's <see cref="QuickMenuManager.menuContainer"/>. The HUD host
    /// is kept beneath it so the pause menu draws over the counter. Resolved lazily.
    /// </summary>
    private static Transform _pauseMenuAnchor;

    private static RectTransform _root;
    private static CanvasGroup _ammoGroup;
    private static AmmoThrowableLayout _layout;
    private static PlayerControllerB _readoutPlayer;
    private static GrabbableObject _lastWeapon;
    private static readonly AmmoHudFrame Frame = new AmmoHudFrame();
    /// <summary>
    /// int.MinValue never equals a real count, so the first paint after a reset always writes the
    /// digits.
    /// </summary>
    private static int _lastMagazine = int.MinValue;
    private static int _lastReserve = int.MinValue;
    private static readonly OptionalHudSurfaceSlot AmmoRowSlot = OptionalHudSurfaces.CreateSlot(20);
    private static Image _rule;
    private static TextMeshProUGUI _header;
    private static TextMeshProUGUI _text;
    private static float _nextTickAt;

    // The resolved row ink and the theme flag the widget was last painted against.
    private static Color _rowInk;
    private static Color _rowWhite;
    private static Color _rowDanger;
    private static bool _rowInkResolved;
    private static bool _rowVanillaTheme;

    /// <summary>The game HUD's current widget-local offset, sampled per HUD motion callback.</summary>
    private static Vector2 _motionOffset;
    /// <summary>Whether <see cref="OnHudMotionSampled"/> is subscribed.</summary>
    private static bool _motionSubscribed;

    /// <summary>Height of the top title plate strip.</summary>
    private const float TitleStripHeight = 22f;
    /// <summary>Whether the counter rect is currently shown.</summary>
    private static bool _shown;

    private const float SwapBadgeFontSize = 13f;
    private const float ThrowBadgeFontSize = 31f;
    private const float ThrowCountFontSize = 12f;
    private const float ThrowLabelFontSize = 15.5f;
    private const float ThrowMinFontSize = 9f;
    private const TextAlignmentOptions LabelStockAlignment = TextAlignmentOptions.Left;
    private const TextAlignmentOptions ThrowKeyStockAlignment = TextAlignmentOptions.Center;
    private const TextAlignmentOptions CountStockAlignment = TextAlignmentOptions.Left;
    private const float ThrowFlashSeconds = 0.5f;
    private const float ThrowableKeyLabelRefreshSeconds = 1f;

    // ----- Ammo row ---------------------------------------------------------

    private const string AmmoHeader = "AMMO";
    private const string RevHeader = "REV";
    private const string TankHeader = "TANK";
    private const string PullingText = "PULLING";
    private const float PullKeyLabelRefreshSeconds = 1f;

    private static bool _revHeader;
    private static string _shownRevHeaderText;
    private static string _revHeaderText = RevHeader;

    private static GameObject _revBar;
    private static Image _revBack;
    private static Image _revFill;
    private static RectTransform _revFillRect;
    private const int NoRevState = -1;
    // Last painted readout values, so the bar repaints only on a real change.
    private static int _lastRevState = NoRevState;
    private static int _lastRevPercent = int.MinValue;
    private static float _lastRevFill = -1f;
    private static int _lastStartPulls = int.MinValue;
    private static int _lastPullsToStart = int.MinValue;
    /// <summary>The reload key's label and the starter prompt pieces — cached like the repaint values, refreshed on a slow poll (the key is rebindable).</summary>
    private static string _pullKeyLabel;
    private static string _pullText;
    private static string _startPrompt;
    private static float _nextPullKeyLabelAt;

    private static bool _loggedCounterFace;
    private static int _faceState = -1;

    // ----- Throwable strip --------------------------------------------------

    internal static void TickLocalPlayer(PlayerControllerB player)
    {
        // Only the local player's controller drives the counter. Calls for any other player return
        // at once.
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return;
        Tick();
    }

    internal static void Tick()
    {
        // When Frame.Begin reports a change, the throttle gate is zeroed so the ammo half also
        // runs this frame.
        if (Frame.Begin(BetterArmory.HotbarAmmoHostBridge.OwnsAmmoReadout(), AmmoReadoutBridge.IsCompactRequested(),
                ThrowableSelector.LastChangedAt, ThrowableSelector.LastManualSwapAt, out var swapped))
            _nextTickAt = 0f;
        // The widget's per-frame half runs before the throttle check, so the fade and the swap
        // flash step every frame.
        TickThrowableWidgetFrame(swapped);

        if (Time.unscaledTime < _nextTickAt) return;
        // The next run is scheduled from now rather than from the old deadline, so a long frame
        // never causes catch-up runs.
        _nextTickAt = Time.unscaledTime + TickInterval;

        if (!ArmoryUiStyle.GameplayUiVisible) { SetPresentationVisible(false); return; }
        SetPresentationVisible(true);

        var player = LocalPlayerLookup.Resolve();
        // A different local player, or a dead one, forgets the remembered weapon. A later grenade
        // hold then cannot show a weapon from a previous life.
        if (player != _readoutPlayer || player == null || player.isPlayerDead)
        {
            _readoutPlayer = player;
            _lastWeapon = null;
        }

        if (player == null || player.isPlayerDead)
        {
            Hide();
            return;
        }

        var heldGrenade = GrenadeThrowPatches.TryGetLocalHeldThrowable(out var grenadeKind);
        var heldItem = player.currentlyHeldObjectServer;
        var ammoShown = TryResolveWeaponAmmo(heldItem != null && !heldItem.isPocketed ? heldItem : null,
            out var magazine, out var magazineSize, out var reserve, out var readout, out var revReadout);
        // The held item is remembered only when it actually produced a readout.
        if (ammoShown) _lastWeapon = heldItem;
        // A weapon no longer in any slot is forgotten.
        if (!StillCarried(player, _lastWeapon)) _lastWeapon = null;

        // While a grenade is held, the selected armory weapon keeps its readout.
        var selectedItem = heldGrenade ? WeaponHolderReconciliation.SelectedItem(player) : null;
        // Only an armory weapon in the selected slot replaces the remembered one. Otherwise the
        // weapon shown last stays.
        if (heldGrenade && WeaponHolderReconciliation.IsArmoryWeapon(selectedItem)) _lastWeapon = selectedItem;
        // This read happens only while a grenade is held. When it succeeds it overwrites the
        // outputs of the held-item read above.
        var lastWeaponShown = heldGrenade && _lastWeapon != null
                         && TryResolveWeaponAmmo(_lastWeapon, out magazine, out magazineSize, out reserve, out readout, out revReadout);

        var ammoHolder = lastWeaponShown ? _lastWeapon : heldItem;
        var feedKind = heldGrenade ? grenadeKind : ThrowableSelector.LastActive;
        // The feed resolves only while a grenade is held and its kind maps to an ammo type.
        // Otherwise WidgetCount gets a live count of 0.
        var feedResolved = ThrowableSelector.TryGetAmmoType(feedKind, out var feedAmmoType) & heldGrenade;
        var feedCount = ThrowableSelectorModel.WidgetCount(
            feedResolved, feedResolved ? AmmoReserve.Get(feedAmmoType) : 0,
            ThrowableSelector.LastActiveReserve);
        var widget = ArmoryContentConfig.ThrowableWidget;
        // A missing config entry counts as the widget being enabled.
        var widgetRun = ThrowableSelectorModel.WidgetShouldRun(widget is null || widget.Value, feedCount > 0, Frame.Fade.Visible);
        _layout = AmmoThrowableLayout.Resolve(ammoShown, widgetRun, heldGrenade, lastWeaponShown,
            Frame.VisorOwnsReadout, Frame.Compact);
        // Neither line has a reason to show: retire the whole widget rather than float stray text.
        if (!_layout.AmmoVisible && !widgetRun)
        {
            Hide();
            return;
        }

        EnsureCounter();
        // Building fails while no HUD canvas exists. The next tick tries again.
        if (_text == null || _swapBadge == null) return;

        // The order matters: ApplyRootPosition multiplies by _scaleRatio, so the scale must be
        // settled before the position.
        KeepBeneathPauseMenu();
        ApplyHostScaleIfChanged();
        ApplyRootPosition();
        SetSize(_root, _layout.AmmoRowWidth, _layout.AmmoRowHeight);
        _ammoGroup.alpha = _layout.AmmoAlpha;
        if (_layout.AmmoVisible)
        {
            Show();
            // A readout of 2 or 3 is a rev or charge meter and is passed through as the published
            // meter kind. A readout of 1 is a magazine.
            if (readout != 1)
            {
                ApplyRevReadout(revReadout, ammoHolder.GetInstanceID(), readout);
            }
            else
            {
                SetRevHeader(false);
                // The digits are rewritten only when a count changed. SetRevHeader clears both
                // values when the mode switches.
                if (_lastMagazine != magazine || _lastReserve != reserve)
                {
                    _lastMagazine = magazine;
                    _lastReserve = reserve;
                    // For example, 7 and 42 read "7 / 42".
                    _text.SetText("{0:0} / {1:0}", magazine, reserve);
                }
                // The magazine is published on every run, even when the digits did not change.
                AmmoReadoutBridge.PublishMagazine(ammoHolder.GetInstanceID(), magazine, magazineSize, reserve);
            }
        }
        else
        {
            HidePanel();
        }

        if (widgetRun)
        {
            UpdateThrowableWidget(player, feedKind, feedCount, heldGrenade);
        }
        else
        {
            HideThrowableWidget();
        }
        // The theme pass repaints the glyphs and backdrops, so it runs only when the mode or palette changed.
        if (ResolveRowInk()) ApplyTheme();
    }

    /// <summary>Re-resolves the row ink from the live <see cref="ArmoryUiStyle"/> settings and repaints.</summary>
    internal static void RefreshTheme()
    {
        ResolveRowInk();
        ApplyTheme();
    }

    /// <summary>
    /// Resolves the accent, white and danger colours and the vanilla theme flag; returns whether any changed.
    /// </summary>
    private static bool ResolveRowInk()
    {
        var vanilla = ArmoryUiStyle.VanillaHudTheme;
        var ink = ArmoryUiStyle.CurrentAccentColor;
        var white = ArmoryUiStyle.WhiteColor;
        var danger = ArmoryUiStyle.DangerColor;
        if (_rowInkResolved && ink == _rowInk && white == _rowWhite && danger == _rowDanger && vanilla == _rowVanillaTheme)
            return false;
        // Only an accent change is logged. White, danger or theme changes repaint without a log
        // line.
        var inkChanged = !_rowInkResolved || ink != _rowInk;
        _rowInkResolved = true;
        _rowInk = ink;
        _rowWhite = white;
        _rowDanger = danger;
        _rowVanillaTheme = vanilla;
        if (inkChanged) BetterArmory.Plugin.Log?.LogInfo("[AmmoCounterHud] Ammo row ink: " + DescribeInk(ink));
        return true;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. Pure red logs "RGB(1.000, 0.000,
    /// 0.000) #FF0000".
    /// </summary>
    private static string DescribeInk(Color color)
        => string.Format(CultureInfo.InvariantCulture, "RGB({0:F3}, {1:F3}, {2:F3}) #{3}",
            color.r, color.g, color.b, ColorUtility.ToHtmlStringRGB(color));

    internal static void RequestImmediateRefresh()
    {
        // The next Tick skips the 0.1 s wait and repaints.
        _nextTickAt = 0f;
    }

    internal static void SetPresentationVisible(bool visible)
    {
        // The active state is toggled only when the host exists and its state differs.
        var toggled = _canvasObject != null && _canvasObject.activeSelf != visible;
        if (toggled) _canvasObject.SetActive(visible);
        // Hiding tears down the readouts on every call, even when the host was already hidden.
        if (!visible)
        {
            Hide();
            return;
        }
        // When the host is shown again, the throttle is zeroed so the contents repaint on the same
        // frame.
        if (toggled) _nextTickAt = 0f;
    }

    private static void ApplyRootPosition()
    {
        // The clamp keeps the -1 "unresolved" marker, or a zero scale, from mirroring or
        // collapsing the position.
        var scale = Mathf.Max(0.001f, _scaleRatio);
        if (_root != null)
            _root.anchoredPosition = new Vector2(-_layout.RowRight + _motionOffset.x, _layout.AmmoBottom + _motionOffset.y) * scale;
        if (_throwRoot != null)
            _throwRoot.anchoredPosition = new Vector2(-_layout.RowRight + _motionOffset.x, _layout.ThrowableBottom + _motionOffset.y) * scale;
    }

    private static void OnHudMotionSampled(Vector2 offset)
    {
        // Motion samples can arrive between ticks, so the rows are moved right away.
        _motionOffset = offset;
        ApplyRootPosition();
    }
}
