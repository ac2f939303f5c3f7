/*
 * Holds the state of both HUD rows and builds them under the host object on the game's HUD canvas.
 * EnsureCounter creates the host, then the throwable widget, then the ammo panel, as far as each
 * is missing. TryResolveWeaponAmmo reads a held weapon's magazine or meter without touching any
 * widget. The throwable widget runs in two halves: UpdateThrowableWidget records what to show on
 * the refresh tick and repaints only changed values. TickThrowableWidgetFrame steps the fade,
 * shows or hides the root and runs the swap flash every frame. Hide, HidePanel and
 * HideThrowableWidget reset the cached values to sentinels so the next show repaints everything.
 * The small setters at the end write to Unity objects only when the value differs.
 */
using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BetterArmory.Ui;
using MelvoDex.Gui;
using MelvoDex.Weapons;

namespace MelvoDex.HUD;

internal static partial class AmmoCounterHud
{
    /// <summary>
    /// The throwable row's parts: the swap badge and icon, the throw key chip, the round's icon and count.
    /// Created only by <see cref="CreateThrowableWidget"/>; the ammo row is <see cref="CreateAmmoCounter"/>'s.
    /// </summary>
    private static RectTransform _throwRoot;
    /// <summary>
    /// Its alpha carries the fade; `_throwRoot` is also activated or deactivated, so both must
    /// agree.
    /// </summary>
    private static CanvasGroup _throwGroup;
    private static Image _throwIcon;
    private static Image _throwHighlight;
    /// <summary>The round's word, shown only when the round's icon sprite is missing.</summary>
    private static TextMeshProUGUI _throwLabel;
    private static TextMeshProUGUI _throwBadge;
    private static TextMeshProUGUI _throwKeyBadge;
    private static Image _swapIcon; // the swap sprite when it loads, otherwise the glyph
    private static TextMeshProUGUI _swapGlyph;
    private static TextMeshProUGUI _swapBadge;
    /// <summary>
    /// Set once in CreateThrowableWidget from whether the "swap" sprite loaded; the reflow
    /// activates the sprite when true and the `&lt;&gt;` glyph otherwise.
    /// </summary>
    private static bool _hasSwapArt;

    // Line reflow state: the facts the packing decision reads, and each measured text's shape, so an
    // unchanged line is not measured again.
    private static bool _lineValid;
    /// <summary>
    /// These mirror the arguments of the last ReflowThrowableLine and are compared in
    /// UpdateThrowableLine.
    /// </summary>
    private static bool _lineCompact;
    private static bool _lineSwapShown;
    private static bool _lineIconShown;
    /// <summary>
    /// Records the shape a text was measured in; the text content is not recorded, so content
    /// changes must clear `_lineValid` separately.
    /// </summary>
    private struct MeasuredText
    {
        private TMP_FontAsset _font;
        private float _size;
        private FontStyles _style;
        private float _spacing;

        // The size a text lays out at: auto-sized texts are measured at their ceiling.
        internal bool Matches(TMP_Text text)
            => _font == text.font && _size == MeasuredSize(text) && _style == text.fontStyle
               && _spacing == text.characterSpacing;

        internal void Capture(TMP_Text text)
        {
            _font = text.font;
            _size = MeasuredSize(text);
            _style = text.fontStyle;
            _spacing = text.characterSpacing;
        }

        private static float MeasuredSize(TMP_Text text) => text.enableAutoSizing ? text.fontSizeMax : text.fontSize;
    }

    private static MeasuredText _measuredKey;
    private static MeasuredText _measuredCount;
    private static MeasuredText _measuredSwap;
    private static MeasuredText _measuredLabel;

    /// <summary>The local player's quick menu, so the widget hides while it is open.</summary>
    private static QuickMenuManager _throwMenu;
    /// <summary>
    /// Set by UpdateThrowableWidget, cleared by HideThrowableWidget and widget creation;
    /// TickThrowableWidgetFrame and TryGetThrowable do nothing while it is false.
    /// </summary>
    private static bool _throwRunning;
    /// <summary>Whether the throwable reserve is above zero.</summary>
    private static bool _throwHasReserve;
    /// <summary>Whether the widget was fed this session; gates the fade together with the HUD and menu state.</summary>
    private static bool _throwGameplayVisible;
    /// <summary>Whether the strip is currently shown.</summary>
    private static bool _throwShown;
    /// <summary>Whether the swap flash is live — the badge colour only reverts when it turns off.</summary>
    private static bool _throwFlashing;
    /// <summary>
    /// The last key labels written to the badges; null forces the next comparison to differ from
    /// any non-null label.
    /// </summary>
    private static string _swapKeyLabel, _throwKeyLabel;
    /// <summary>The key chip labels' refresh gate.</summary>
    private static float _nextThrowableKeyLabelAt;

    // The kind and count the widget was last fed.
    private static ThrowableKind _feedKind;
    /// <summary>
    /// Written on every UpdateThrowableWidget call, even when the layout hides the widget, so
    /// TryGetThrowable reports the latest feed.
    /// </summary>
    private static int _feedCount;
    private static bool _feedHeld;

    // ----- Chamber reading -------------------------------------------------

    /// <summary>
    /// Resolves a held weapon's magazine, capacity and reserve, or its meter reading, mutating nothing.
    /// <paramref name="readout"/> is 1 for a magazine, 2 for a rev meter and 3 for a charge meter.
    /// </summary>
    private static bool TryResolveWeaponAmmo(GrabbableObject held,
        out int magazine, out int size, out int reserve, out int readout, out ChainsawHudReadout rev)
    {
        // Defaults are set first so every false return leaves zeros and the magazine readout.
        magazine = 0;
        size = 0;
        reserve = 0;
        readout = 1;
        rev = default;
        // The readout kind picks the case; count, capacity and ammo type are used only by the
        // magazine-style cases.
        switch (AmmoReadout.Read(held, out var count, out var capacity, out var ammoType))
        {
            case AmmoReadoutKind.RevMeter:
                readout = 2;
                _revHeaderText = RevHeader;
                // The cast throws InvalidCastException unless the meter weapon is a
                // CyviMexBase.
                return AmmoReadout.TryReadMeter((CyviMexBase)held, out rev);
            case AmmoReadoutKind.ChargeMeter:
                // A reservoir weapon: the same bar in its tank reading.
                readout = 3;
                _revHeaderText = TankHeader;
                return AmmoReadout.TryReadMeter((CyviMexBase)held, out rev);
            // This guarded case must stay before the plain StockShotgun case: a shotgun the check
            // hides returns false, every other one falls through to the magazine reading.
            case AmmoReadoutKind.StockShotgun when !AmmoReadout.StockShotgunShown((ShotgunItem)held):
                return false;
            case AmmoReadoutKind.StockShotgun:
            case AmmoReadoutKind.Magazine:
            case AmmoReadoutKind.FuelTank:
                // The stock shotgun, magazine and fuel tank all report count over capacity plus
                // the reserve held for their ammo type.
                magazine = count;
                size = capacity;
                reserve = AmmoReserve.Get(ammoType);
                return true;
            default:
                return false;
        }
    }

    private static bool StillCarried(PlayerControllerB player, GrabbableObject weapon)
    {
        // A null weapon, including a `_lastWeapon` already cleared, is never carried.
        if (weapon == null) return false;
        // The item-only slot is checked before the regular slots; a match in either counts.
        if (player.ItemOnlySlot == weapon) return true;
        // A missing slot array is treated as not carried.
        if (player.ItemSlots is null) return false;
        for (var i = 0; i < player.ItemSlots.Length; i++)
            if (player.ItemSlots[i] == weapon) return true;
        return false;
    }

    // ----- Presentation -----------------------------------------------------

    /// <summary>Takes every presentation down — the throwable widget too — and clears the published readout.</summary>
    private static void Hide()
    {
        // The panel goes first, then the widget, then the published readout is cleared.
        HidePanel();
        HideThrowableWidget();
        AmmoReadoutBridge.Clear();
    }

    /// <summary>Retires the ammo panel only; the throwable widget owns its own lifecycle.</summary>
    private static void HidePanel()
    {
        _shown = false;
        // int.MinValue cannot equal a real count, so the next magazine reading always rewrites the
        // text.
        _lastMagazine = int.MinValue;
        _lastReserve = int.MinValue;
        ResetRevReadout();
        // Both null checks let this run before the panel has been built.
        if (_revBar != null && _revBar.activeSelf) _revBar.SetActive(false);
        if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        AmmoReadoutBridge.ClearAmmo();
    }

    private static void Show()
    {
        // Nothing happens until CreateAmmoCounter has built the panel.
        if (_root == null) return;
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        // The position is applied once on the transition to shown; later moves go through
        // ApplyRootPosition directly.
        if (_shown) return;
        _shown = true;
        ApplyRootPosition();
    }

    // ----- Throwable widget -------------------------------------------------

    private static void UpdateThrowableWidget(PlayerControllerB player, ThrowableKind kind, int count, bool held)
    {
        // The feed is recorded before the layout check below, so the frame tick and
        // TryGetThrowable see current values even while the row is hidden.
        _throwRunning = true;
        // A count of 0 or less counts as no reserve and lets the fade run out.
        _throwHasReserve = count > 0;
        _throwMenu = player.quickMenuManager;
        _throwGameplayVisible = true;
        _feedKind = kind;
        _feedCount = count;
        _feedHeld = held;

        // Start loading the swap clip the moment the widget first runs.
        UiClipLoader.EnsureSwapClipLoading();

        // Clearing `_throwShown` makes the next visible call count as newly shown, which forces
        // the key labels to be read again.
        if (!_layout.ThrowableVisible) { _throwShown = false; return; }

        var becameShown = !_throwShown;
        if (becameShown) _throwShown = true;

        _throwHighlight.gameObject.SetActive(_layout.HighlightThrowable);

        // The cast compares against the int.MinValue sentinel, so the first call after a reset
        // always applies the kind.
        if (_lastThrowKind != (int)kind)
        {
            _lastThrowKind = (int)kind;
            ApplyThrowableKind(kind);
        }

        if (_lastThrowCount != count)
        {
            _lastThrowCount = count;
            // The count is formatted with no decimals, e.g. 3 becomes "x3".
            _throwBadge.SetText("x{0:0}", count);
            InvalidateCompactLine();
        }

        // Input labels only change on a rebind, so they are polled once a second.
        if (becameShown || Time.unscaledTime >= _nextThrowableKeyLabelAt)
        {
            // The next poll is scheduled with unscaled time, so a paused timescale still lets
            // rebinds show up.
            _nextThrowableKeyLabelAt = Time.unscaledTime + ThrowableKeyLabelRefreshSeconds;
            // A missing keybind set gives a null label, the same value the badge is built with at
            // creation.
            var swapLabel = BetterArmory.Plugin.Keybinds?.SwitchThrowableDisplay;
            // On becoming shown the badge is rewritten even when the label compares equal.
            if (becameShown || !string.Equals(swapLabel, _swapKeyLabel, StringComparison.Ordinal))
            {
                _swapKeyLabel = swapLabel;
                SetSwapKeyBadge(swapLabel);
            }
            // The throw key label falls back to an empty string when formatting yields nothing.
            var throwLabel = BetterArmory.Plugin.FormatKeyLabel(BetterArmory.Plugin.GetGrenadeKey(), string.Empty);
            if (becameShown || !string.Equals(throwLabel, _throwKeyLabel, StringComparison.Ordinal))
            {
                _throwKeyLabel = throwLabel;
                _throwKeyBadge.text = ThrowableSelectorModel.FormatKeyBadge(throwLabel);
                InvalidateCompactLine();
            }
        }

        // The swap chip shows only when a swap would actually change the kind.
        var swapShown = AmmoThrowableLayout.SwapShown(_layout.Compact, _layout.Compact
            && ThrowableSelectorModel.Next(kind, ReserveOfKind) != kind);
        // The line is checked after every text update above, so any invalidation from this call is
        // picked up now.
        UpdateThrowableLine(swapShown);
        // The root is sized to the width the latest reflow stored, with the layout's row height.
        SetSize(_throwRoot, _lineWidth, _layout.ThrowableRowHeight);
    }

    /// <summary>Retires the throwable widget and forgets its cached values.</summary>
    private static void HideThrowableWidget()
    {
        // Every cached value returns to its sentinel, so the next run repaints kind, count, labels
        // and alpha.
        _throwRunning = false;
        _throwShown = false;
        _throwHasReserve = false;
        _throwGameplayVisible = false;
        _throwMenu = null;
        _lastThrowKind = int.MinValue;
        _lastThrowCount = int.MinValue;
        _swapKeyLabel = _throwKeyLabel = null;
        _nextThrowableKeyLabelAt = 0f;
        // The fade restarts from its reset state, and the -1 alpha forces the next frame to write
        // the group's alpha.
        Frame.Fade.Reset();
        _lastThrowAlpha = -1f;
        // A flash cut off mid-way would leave the badge tinted; ending it restores the row ink.
        if (_throwFlashing) EndThrowableFlash();
        // The hidden state is published only when the root was actually active.
        if (_throwRoot != null && _throwRoot.gameObject.activeSelf)
        {
            _throwRoot.gameObject.SetActive(false);
            AmmoReadoutBridge.PublishThrowable(false);
        }
    }

    /// <summary>
    /// The per-frame half of the widget: steps the fade, shows or hides the widget, plays the swap clip and
    /// runs the swap flash. Runs every frame the widget is up, not on the 10 Hz refresh.
    /// </summary>
    private static void TickThrowableWidgetFrame(bool swapped)
    {
        // Nothing runs before the first UpdateThrowableWidget call or while the widget is unbuilt.
        if (!_throwRunning || _throwRoot == null) return;

        var readoutOwned = Frame.VisorOwnsReadout;
        var fade = Frame.Fade;
        // Stepped with unscaled delta time, so the fade keeps moving when the game's timescale is
        // changed.
        fade.Step(_throwHasReserve, ThrowableGameplayVisibleNow(), Time.unscaledDeltaTime);
        // When the visor owns the readout, -1 is stored instead of the fade's alpha and the
        // group's alpha is left unchanged.
        var alpha = readoutOwned ? -1f : fade.Alpha;
        if (alpha != _lastThrowAlpha)
        {
            _lastThrowAlpha = alpha;
            if (_throwGroup != null && !readoutOwned) _throwGroup.alpha = alpha;
        }

        // The root is active only while the visor does not own the readout and the fade is
        // visible; a change is published so others learn of it.
        var shown = !readoutOwned && fade.Visible;
        if (_throwRoot.gameObject.activeSelf != shown)
        {
            _throwRoot.gameObject.SetActive(shown);
            AmmoReadoutBridge.PublishThrowable(shown);
        }

        // `swapped` comes from the frame's begin step, so the clip plays once per detected swap.
        if (swapped) PlaySwapClip();

        // The flash runs only while this widget presents the readout; otherwise an active flash is
        // ended.
        if (!readoutOwned) { TickThrowableFlash(Frame.SwapSeen); return; }

        if (_throwFlashing) EndThrowableFlash();
    }

    /// <summary>Whether the widget may be presented right now: fed, HUD not hidden, quick menu closed.</summary>
    private static bool ThrowableGameplayVisibleNow()
    {
        // False until UpdateThrowableWidget has fed the widget since the last hide.
        if (!_throwGameplayVisible) return false;
        var hud = HUDManager.Instance;
        // A missing HUD manager counts as not hidden, and a missing quick menu as closed.
        if (hud != null && hud.hudHidden) return false;
        return _throwMenu == null || !_throwMenu.isMenuOpen;
    }

    private static void PlaySwapClip()
    {
        var clip = UiClipLoader.SwapClip;
        var hud = HUDManager.Instance;
        // The clip plays only when it has loaded and the HUD has a UI audio source.
        if (clip != null && hud != null && hud.UIAudio != null) hud.UIAudio.PlayOneShot(clip);
    }

    /// <summary>
    /// The swap badge's flash: from <see cref="AmmoHudFrame.SwapSeen"/>, fades the badge from white back to
    /// the row ink over <see cref="ThrowFlashSeconds"/>.
    /// </summary>
    private static void TickThrowableFlash(float swapAt)
    {
        if (_swapBadge == null) return;
        // A negative elapsed time, from a swap stamped later than now, shows no flash.
        var elapsed = Time.unscaledTime - swapAt;
        if (elapsed >= 0f && elapsed < ThrowFlashSeconds)
        {
            _throwFlashing = true;
            // The weight falls from 1 to 0 over the flash. Example: with 0.5 s and 0.125 s elapsed
            // the weight is 0.75, three quarters of the way from ink to white.
            _swapBadge.color = Color.Lerp(_rowInk, _rowWhite, 1f - (elapsed / ThrowFlashSeconds));
        }
        else if (_throwFlashing)
        {
            EndThrowableFlash();
        }
    }

    /// <summary>Parks the swap badge in its idle colour.</summary>
    private static void EndThrowableFlash()
    {
        _throwFlashing = false;
        if (_swapBadge != null) _swapBadge.color = _rowInk;
    }

    /// <summary>Builds the throwable widget under the host, hidden until the first tick shows it.</summary>
    private static void CreateThrowableWidget()
    {
        // The CanvasGroup carries the fade alpha; the RectTransform anchors the row to the host.
        var go = new GameObject("ThrowableWidget", typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(_canvasObject.transform, false);
        _throwRoot = go.GetComponent<RectTransform>();
        // Anchor and pivot are the bottom-right corner, so ApplyRootPosition offsets count from
        // that corner.
        _throwRoot.anchorMin = Anchor;
        _throwRoot.anchorMax = Anchor;
        _throwRoot.pivot = Anchor;
        _throwGroup = go.GetComponent<CanvasGroup>();
        // Starts fully transparent; the first frame tick writes the fade's alpha.
        _throwGroup.alpha = 0f;
        _throwGroup.interactable = false;
        _throwGroup.blocksRaycasts = false;
        // The plate is created disabled, like every plate from CreatePlate.
        CreatePlate(_throwRoot, "Plate");

        _throwIcon = CreateThrowableImage("Icon");
        _throwIcon.color = _rowInk;
        _throwLabel = CreateThrowableText("Label", ThrowLabelFontSize, LabelStockAlignment);
        // The icon is assumed until ApplyThrowableKind finds a kind with no sprite.
        _throwLabel.gameObject.SetActive(false);
        _throwKeyBadge = CreateThrowableText("ThrowKey", ThrowBadgeFontSize, ThrowKeyStockAlignment);
        _throwKeyBadge.text = ThrowableSelectorModel.FormatKeyBadge(null);
        _throwBadge = CreateThrowableText("Count", ThrowCountFontSize, CountStockAlignment);

        _swapIcon = CreateThrowableImage("SwapIcon");
        var swapSprite = WeaponAssetLoader.LoadIconSprite("swap");
        _swapIcon.sprite = swapSprite;
        _hasSwapArt = swapSprite != null;
        _swapGlyph = CreateThrowableText("SwapGlyph", SwapBadgeFontSize, TextAlignmentOptions.Center);
        // Rich text is off so TextMesh Pro draws "<>" as characters instead of reading it as a
        // tag.
        _swapGlyph.richText = false;
        _swapGlyph.text = "<>";
        _swapBadge = CreateThrowableText("SwapHint", SwapBadgeFontSize, TextAlignmentOptions.Right);
        // Besides writing the empty badge, this clears `_lineValid` so the first update measures
        // the line.
        SetSwapKeyBadge(null);

        _throwHighlight = CreateRule(_throwRoot);
        _throwHighlight.gameObject.SetActive(false);

        // Every child takes the host's layer, so the whole row renders with the canvas.
        foreach (var child in _throwRoot.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = _canvasObject.layer;

        _throwRunning = false;
        _throwShown = false;
        _throwFlashing = false;
        _throwHasReserve = false;
        _throwGameplayVisible = false;
        _throwMenu = null;
        _lastThrowKind = int.MinValue;
        _lastThrowCount = int.MinValue;
        _lastThrowAlpha = -1f;
        _swapKeyLabel = _throwKeyLabel = null;
        _nextThrowableKeyLabelAt = 0f;
        Frame.Fade.Reset();
        // -1 matches neither face state, so ApplyTheme's text-face pass applies fonts to these new
        // texts.
        _faceState = -1;
        ApplyTheme();
        // The first reflow assumes an icon and no swap so the root has a width before any feed.
        ReflowThrowableLine(_layout.Compact, AmmoThrowableLayout.SwapShown(_layout.Compact, false), true);
        SetSize(_throwRoot, _lineWidth, _layout.ThrowableRowHeight);
        // -1 forces ApplyHostScaleIfChanged to apply the scale to this new root.
        _scaleRatio = -1f;
        // Stays inactive until a frame tick finds the fade visible.
        go.SetActive(false);
    }

    /// <summary>Creates one Image child of <see cref="_throwRoot"/> — the icon or the swap sprite.</summary>
    private static Image CreateThrowableImage(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(_throwRoot, false);
        var image = go.GetComponent<Image>();
        // Keeps sprites undistorted inside the rects the layout assigns.
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>Creates one auto-sized text child of <see cref="_throwRoot"/>.</summary>
    private static TextMeshProUGUI CreateThrowableText(string name, float fontSize, TextAlignmentOptions alignment)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_throwRoot, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.fontStyle = FontStyles.Normal;
        text.alignment = alignment;
        text.characterSpacing = 0f;
        // Auto-sizing shrinks the text between 9 and the given size; MeasuredText measures it at
        // that upper bound.
        text.enableAutoSizing = true;
        text.fontSizeMin = ThrowMinFontSize;
        text.fontSizeMax = fontSize;
        text.enableWordWrapping = false;
        // Text that still does not fit at the smallest size is cut with an ellipsis.
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>The vanilla clock's font, or null when the HUD is not up.</summary>
    private static TMP_FontAsset ResolveClockFont()
    {
        var hud = HUDManager.Instance;
        // Null when there is no HUD or no clock text.
        return hud == null || hud.clockNumber == null ? null : hud.clockNumber.font;
    }

    // ----- Host -------------------------------------------------------------

    /// <summary>Creates the host, the throwable widget and the ammo counter as far as they are missing.</summary>
    private static void EnsureCounter()
    {
        // Returns at once when both rows and the host are built.
        if (_text != null && _root != null && _swapBadge != null && _throwRoot != null) return;

        // The published readout is cleared before any rebuild.
        AmmoReadoutBridge.Clear();
        var canvas = ResolveVanillaHudCanvas();
        // Without the HUD canvas nothing is built, and Tick then stops because `_text` is still
        // null.
        if (canvas == null) return;

        // The motion callback is subscribed once for the whole session, not per host.
        if (!_motionSubscribed)
        {
            ArmoryUiStyle.SubscribeHudMotion(OnHudMotionSampled);
            _motionSubscribed = true;
        }

        if (_canvasObject == null)
        {
            // The surface slot is unbound before a new host replaces the old one, then bound to
            // the new host at the end.
            AmmoRowSlot.Unbind();
            _canvasObject = new GameObject("MelvoDex_AmmoCounterHost", typeof(RectTransform));
            _canvasObject.layer = canvas.gameObject.layer;
            var rect = _canvasObject.GetComponent<RectTransform>();
            rect.SetParent(canvas.transform, false);
            // The host stretches over the whole canvas with zero offsets, so the rows anchor to
            // the canvas corners.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            _hostCanvas = canvas;
            // A new canvas invalidates the cached pause-menu anchor and scale, so both are
            // resolved again.
            _pauseMenuAnchor = null;
            _scaleRatio = -1f;
            KeepBeneathPauseMenu();
            _canvasObject.SetActive(ArmoryUiStyle.GameplayUiVisible);
        }

        ResolveRowInk();
        // The throwable widget is built before the ammo panel.
        if (_swapBadge == null || _throwRoot == null) CreateThrowableWidget();
        if (_text == null || _root == null) CreateAmmoCounter();
        // Publishes the widget's current active state, which is false right after creation.
        AmmoReadoutBridge.PublishThrowable(_throwRoot.gameObject.activeSelf);
        AmmoRowSlot.Bind(_canvasObject.transform);
    }

    /// <summary>Builds the ammo counter panel: plate, title strip, rule, header, count and rev bar.</summary>
    private static void CreateAmmoCounter()
    {
        var counter = new GameObject("AmmoCounter", typeof(RectTransform), typeof(CanvasGroup)) { layer = _canvasObject.layer };
        counter.transform.SetParent(_canvasObject.transform, false);
        _root = counter.GetComponent<RectTransform>();
        _ammoGroup = counter.GetComponent<CanvasGroup>();
        _ammoGroup.interactable = false;
        _ammoGroup.blocksRaycasts = false;
        _root.anchorMin = Anchor;
        _root.anchorMax = Anchor;
        _root.pivot = Anchor;
        // Sized and placed from the current layout; Tick resizes and repositions it on every
        // refresh.
        _root.sizeDelta = new Vector2(_layout.AmmoRowWidth, _layout.AmmoRowHeight);
        _root.anchoredPosition = new Vector2(-_layout.RowRight, _layout.RowBottom);

        CreatePlate(_root, "Plate");
        // A strip across the top edge, TitleStripHeight (22) tall, created disabled like every
        // plate.
        var titleStrip = CreatePlate(_root, "TitleStrip").rectTransform;
        titleStrip.anchorMin = new Vector2(0f, 1f);
        titleStrip.anchorMax = new Vector2(1f, 1f);
        titleStrip.pivot = new Vector2(0.5f, 1f);
        titleStrip.offsetMin = new Vector2(0f, -TitleStripHeight);
        titleStrip.offsetMax = Vector2.zero;

        _rule = CreateRule(_root);

        var headerObject = new GameObject("Header", typeof(RectTransform));
        headerObject.transform.SetParent(_root, false);
        _header = headerObject.AddComponent<TextMeshProUGUI>();
        var roundsObject = new GameObject("Rounds", typeof(RectTransform));
        roundsObject.transform.SetParent(_root, false);
        _text = roundsObject.AddComponent<TextMeshProUGUI>();
        // -1 forces the next text-face pass to style the new header and count texts.
        _faceState = -1;

        _header.text = AmmoHeader;
        _revHeader = false;
        ResetRevReadout();
        _header.fontSize = 16f;
        _header.fontStyle = FontStyles.Normal;
        _header.alignment = TextAlignmentOptions.TopRight;
        _header.enableWordWrapping = false;
        _header.raycastTarget = false;
        var headerRect = _header.rectTransform;
        headerRect.anchorMin = new Vector2(0f, 1f);
        headerRect.anchorMax = new Vector2(1f, 1f);
        headerRect.pivot = new Vector2(0.5f, 1f);
        // The header sits 4 left and 2 below the top edge, 20 tall and 12 narrower than the panel.
        headerRect.anchoredPosition = new Vector2(-4f, -2f);
        headerRect.sizeDelta = new Vector2(-12f, 20f);

        _text.fontSize = ThrowBadgeFontSize;
        _text.fontStyle = FontStyles.Normal;
        _text.alignment = TextAlignmentOptions.Right;
        _text.characterSpacing = 0f;
        _text.lineSpacing = 0f;
        _text.enableAutoSizing = false;
        _text.enableWordWrapping = false;
        _text.overflowMode = TextOverflowModes.Overflow;
        _text.raycastTarget = false;
        var textRect = _text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.pivot = new Vector2(0.5f, 0.5f);
        // The count fills the panel with insets of 10 left, 8 bottom, 6 right and 18 top, leaving
        // room for the header.
        textRect.offsetMin = new Vector2(10f, 8f);
        textRect.offsetMax = new Vector2(-6f, -18f);

        CreateRevBar(_root);

        foreach (var child in _root.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = _canvasObject.layer;

        ApplyTheme();
        // Called after ApplyTheme so the new panel takes the current scale and position before it
        // is hidden.
        ApplyHostScaleIfChanged();
        _root.gameObject.SetActive(false);
    }

    /// <summary>The canvas that owns the game's own HUD.</summary>
    private static Canvas ResolveVanillaHudCanvas()
    {
        var hud = HUDManager.Instance;
        if (hud == null) return null;
        // The player screen texture's canvas is preferred, then the canvas above the HUD
        // container.
        if (hud.playerScreenTexture != null && hud.playerScreenTexture.canvas != null)
            return hud.playerScreenTexture.canvas;
        if (hud.HUDContainer != null) return hud.HUDContainer.GetComponentInParent<Canvas>();
        return null;
    }

    private static Transform ResolvePauseMenuAnchor(Canvas canvas)
    {
        // Null when there is no local player, quick menu or menu container.
        var player = LocalPlayerLookup.Resolve();
        var menu = player != null ? player.quickMenuManager : null;
        var container = menu != null ? menu.menuContainer : null;
        if (container == null) return null;
        return CanvasLevelAncestor(container.transform, canvas.transform);
    }

    /// <summary>The ancestor of <paramref name="node"/> that is a direct child of <paramref name="canvasRoot"/>, or null.</summary>
    private static Transform CanvasLevelAncestor(Transform node, Transform canvasRoot)
    {
        // Climbs until the parent is the canvas root. A node outside that canvas climbs past the
        // top and ends as null.
        while (node != null && node.parent != canvasRoot)
            node = node.parent;
        return node;
    }

    /// <summary>
    /// Keeps the host's sibling index below the pause menu's anchor, or — while that is unresolved — directly
    /// after the game's HUD root.
    /// </summary>
    private static void KeepBeneathPauseMenu()
    {
        if (_canvasObject == null || _hostCanvas == null) return;
        var host = _canvasObject.transform;
        // Resolved lazily and retried on every call while it is still null.
        if (_pauseMenuAnchor == null) _pauseMenuAnchor = ResolvePauseMenuAnchor(_hostCanvas);

        if (_pauseMenuAnchor != null)
        {
            var anchorIndex = _pauseMenuAnchor.GetSiblingIndex();
            // Moving the host to the anchor's index pushes the anchor up one, so the host draws
            // before, and thus under, the menu. The host is moved only when it sits above.
            if (host.GetSiblingIndex() > anchorIndex) host.SetSiblingIndex(anchorIndex);
            return;
        }

        var hudContainer = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
        var hudRoot = hudContainer != null ? CanvasLevelAncestor(hudContainer.transform, _hostCanvas.transform) : null;
        // Example: HUD root at index 2 and host at 5, so the host moves to 3; at 3 or lower it
        // stays.
        if (hudRoot != null && host.GetSiblingIndex() > hudRoot.GetSiblingIndex() + 1)
            host.SetSiblingIndex(hudRoot.GetSiblingIndex() + 1);
    }

    /// <summary>Rescales both rows when the host canvas scale changes.</summary>
    private static void ApplyHostScaleIfChanged()
    {
        if (_root == null || _hostCanvas == null) return;
        // The scale comes from the screen height and the canvas's scale factor.
        var scale = AmmoThrowableLayout.HostScale(Screen.height, _hostCanvas.scaleFactor);
        // Changes of 0.0005 or less are ignored; the -1 set on a new host or widget always
        // differs.
        if (Mathf.Abs(scale - _scaleRatio) <= 0.0005f) return;

        _scaleRatio = scale;
        _root.localScale = Vector3.one * scale;
        if (_throwRoot != null) _throwRoot.localScale = Vector3.one * scale;
        // Position offsets are multiplied by the scale, so they must be applied again after it
        // changes.
        ApplyRootPosition();

        // The host description is logged only once per session.
        if (_hostLayoutLogged) return;
        _hostLayoutLogged = true;
        BetterArmory.Plugin.Log?.LogInfo(
            $"[AmmoCounterHud] hosted under vanilla canvas '{_hostCanvas.name}' ({_hostCanvas.renderMode}, scaleFactor {_hostCanvas.scaleFactor:F3}); panel scale ratio "
            + $"{scale:F3}; pause-menu anchor {(_pauseMenuAnchor != null ? _pauseMenuAnchor.name : "unresolved")}.");
    }

    private static Image CreateRule(RectTransform parent)
    {
        var go = new GameObject("Rule", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // A 132 by 2 line anchored bottom-right, 4 in from the right and 4 up.
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(-4f, 4f);
        rect.sizeDelta = new Vector2(132f, 2f);
        var image = go.GetComponent<Image>();
        image.raycastTarget = false;
        return image;
    }

    private static void CreateRevBar(RectTransform parent)
    {
        var bar = new GameObject("RevBar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        var barRect = bar.GetComponent<RectTransform>();
        barRect.SetParent(parent, false);
        barRect.anchorMin = new Vector2(1f, 0f);
        barRect.anchorMax = new Vector2(1f, 0f);
        barRect.pivot = new Vector2(1f, 0.5f);
        barRect.anchoredPosition = new Vector2(-4f, 10f);
        // The bar sits above the rule: 132 wide, 4 tall, 10 up from the bottom.
        barRect.sizeDelta = new Vector2(132f, 4f);
        _revBack = bar.GetComponent<Image>();
        _revBack.raycastTarget = false;

        var fill = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _revFillRect = fill.GetComponent<RectTransform>();
        _revFillRect.SetParent(barRect, false);
        _revFillRect.anchorMin = Vector2.zero;
        // The fill grows from the left edge; its right anchor is set to the fill fraction, from 0
        // to 1, when the meter is painted.
        _revFillRect.anchorMax = new Vector2(0f, 1f);
        _revFillRect.pivot = new Vector2(0f, 0.5f);
        _revFillRect.offsetMin = Vector2.zero;
        _revFillRect.offsetMax = Vector2.zero;
        _revFill = fill.GetComponent<Image>();
        _revFill.raycastTarget = false;

        _revBar = bar;
        // Hidden until a rev or charge meter switches the header over.
        _revBar.SetActive(false);
    }

    /// <summary>A full-size plate image; created disabled.</summary>
    private static Image CreatePlate(RectTransform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        var image = go.GetComponent<Image>();
        image.raycastTarget = false;
        image.enabled = false;
        return image;
    }

    private static void SetSize(RectTransform rect, float width, float height)
    {
        var size = new Vector2(width, height);
        // Writes only on a change, so an unchanged size leaves the RectTransform alone.
        if (rect.sizeDelta != size) rect.sizeDelta = size;
    }

    /// <summary>
    /// Anchor min and max get the same point, so the rect has a fixed size set from the value.
    /// </summary>
    private static void Place(RectTransform rect, in RowChildRect value)
    {
        var anchor = new Vector2(value.AnchorX, value.AnchorY);
        if (rect.anchorMin != anchor) rect.anchorMin = anchor;
        if (rect.anchorMax != anchor) rect.anchorMax = anchor;
        var pivot = new Vector2(value.PivotX, value.PivotY);
        if (rect.pivot != pivot) rect.pivot = pivot;
        var position = new Vector2(value.X, value.Y);
        if (rect.anchoredPosition != position) rect.anchoredPosition = position;
        SetSize(rect, value.Width, value.Height);
    }

    private static void SetAlignment(TMP_Text text, TextAlignmentOptions alignment)
    {
        if (text.alignment != alignment) text.alignment = alignment;
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target.activeSelf != active) target.SetActive(active);
    }
}
