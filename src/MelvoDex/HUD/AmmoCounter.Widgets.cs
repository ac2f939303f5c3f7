/*
 * Builds and lays out the throwable row: it resolves each kind's icon sprite once, shows the
 * kind's word when no sprite loaded, writes the swap key badge and decides when the row's parts
 * must be measured and placed again. UpdateThrowableLine compares the layout facts and each
 * measured text's font, size, style and spacing with what ReflowThrowableLine last captured. It
 * reflows only on a mismatch or when `_lineValid` was cleared. A reflow measures preferred widths,
 * passes them to `AmmoThrowableLayout.Line`, places every child and stores the width that later
 * sizes the row's root. ApplyThrowableKind, SetSwapKeyBadge and InvalidateCompactLine clear
 * `_lineValid`, because text content is not part of the captured shape.
 */
using System;
using TMPro;
using UnityEngine;
using MelvoDex.Weapons;

namespace MelvoDex.HUD;

internal static partial class AmmoCounterHud
{
    /// <summary>
    /// Kept in a field so every call to `ThrowableSelectorModel.Next` in UpdateThrowableWidget
    /// passes the same delegate instance.
    /// </summary>
    private static readonly Func<ThrowableKind, int> ReserveOfKind = ThrowableSelector.ReserveOf;
    /// <summary>
    /// Indexed by the kind's integer value; sized by `KindCount`, so ThrowableIcon rejects any kind
    /// outside that range.
    /// </summary>
    private static readonly Sprite[] ThrowIcons = new Sprite[ThrowableSelectorModel.KindCount];
    /// <summary>
    /// Kept apart from the sprite array so a kind whose sprite came back null is remembered as
    /// resolved and is not loaded again.
    /// </summary>
    private static readonly bool[] ThrowIconResolved = new bool[ThrowableSelectorModel.KindCount];
    /// <summary>The kind and count last painted, and the last applied alpha.</summary>
    private static int _lastThrowKind = int.MinValue, _lastThrowCount = int.MinValue;
    /// <summary>
    /// -1 means no alpha has been applied yet, so the first frame always writes the group's alpha;
    /// int.MinValue above does the same for kind and count.
    /// </summary>
    private static float _lastThrowAlpha = -1f;
    /// <summary>The last widget line's width.</summary>
    private static float _lineWidth = AmmoThrowableLayout.Width;

    /// <summary>The throwable the widget currently shows, for other presentations.</summary>
    internal static bool TryGetThrowable(out Sprite icon, out int count, out bool held)
    {
        // True only while the widget is fed, its root exists and the model agrees it should run
        // with the reserve flag and the fade's visibility; the enabled flag is passed as true
        // here.
        var runnable = _throwRunning && _throwRoot != null
            && ThrowableSelectorModel.WidgetShouldRun(true, _throwHasReserve, Frame.Fade.Visible);
        // When not runnable the outputs are null, 0 and false.
        icon = runnable ? ThrowableIcon(_feedKind) : null;
        count = runnable ? _feedCount : 0;
        held = runnable && _feedHeld;
        return runnable;
    }

    /// <summary>The round's icon, resolved once per kind.</summary>
    private static Sprite ThrowableIcon(ThrowableKind kind)
    {
        var index = (int)kind;
        // An out-of-range kind returns null and caches nothing.
        if (index < 0 || index >= ThrowIcons.Length) return null;
        if (!ThrowIconResolved[index])
        {
            // Marked before the load, so a load that returns null is never retried for this kind.
            ThrowIconResolved[index] = true;
            // Molotov loads the "molotov" sprite; every other kind shares "grenade".
            ThrowIcons[index] = WeaponAssetLoader.LoadIconSprite(kind == ThrowableKind.Molotov ? "molotov" : "grenade");
        }
        return ThrowIcons[index];
    }

    // ----- Swap cue ---------------------------------------------------------

    private static void ApplyThrowableKind(ThrowableKind kind)
    {
        var icon = ThrowableIcon(kind);
        // The icon and the label are mutually exclusive: exactly one of them ends up active.
        var artBacked = icon != null;
        _throwIcon.sprite = icon;
        // Toggled only on a change, so repeated calls leave the GameObject alone.
        if (_throwIcon.gameObject.activeSelf != artBacked) _throwIcon.gameObject.SetActive(artBacked);
        // The word is the fallback for a missing icon sprite.
        if (_throwLabel.gameObject.activeSelf == artBacked) _throwLabel.gameObject.SetActive(!artBacked);
        // The label's width only feeds the compact line, so only then must the line be measured
        // again.
        if (!artBacked) { _throwLabel.text = ThrowableSelectorModel.HudLabel(kind); InvalidateCompactLine(); }
    }

    private static void SetSwapKeyBadge(string label)
    {
        _swapBadge.text = ThrowableSelectorModel.FormatKeyBadge(label);
        // Cleared in every layout, unlike InvalidateCompactLine, because the swap badge is
        // measured whenever it is shown.
        _lineValid = false;
    }

    private static void InvalidateCompactLine()
    {
        // Outside compact layout the key, count and label widths are not measured, so their text
        // changes cannot alter the line.
        if (_layout.Compact) _lineValid = false;
    }

    // ----- Line layout ------------------------------------------------------

    /// <summary>Reflows the line only when its facts or a measured text's shape changed.</summary>
    private static void UpdateThrowableLine(bool swapShown)
    {
        var compact = _layout.Compact;
        // Derived from the label's state set by ApplyThrowableKind: an inactive label means the
        // icon is shown.
        var iconShown = !_throwLabel.gameObject.activeSelf;
        // Each measured text is compared only when it was part of the last measurement. Example:
        // with non-compact layout and the swap hidden, only the four facts are checked and no text
        // is inspected.
        if (_lineValid && compact == _lineCompact && swapShown == _lineSwapShown && iconShown == _lineIconShown
            && (!swapShown || _measuredSwap.Matches(_swapBadge))
            && (!compact || _measuredKey.Matches(_throwKeyBadge) && _measuredCount.Matches(_throwBadge)
                && (iconShown || _measuredLabel.Matches(_throwLabel))))
            return;
        ReflowThrowableLine(compact, swapShown, iconShown);
    }

    /// <summary>Measures the line's texts and places every part from <see cref="AmmoThrowableLayout.Line"/>.</summary>
    private static void ReflowThrowableLine(bool compact, bool swapShown, bool iconShown)
    {
        // The facts are stored before measuring so the next UpdateThrowableLine call compares
        // against this reflow.
        _lineValid = true;
        _lineCompact = compact;
        _lineSwapShown = swapShown;
        _lineIconShown = iconShown;

        // Widths stay 0 for parts not measured; in non-compact layout key, count and label all
        // pass 0 to `Line`.
        var swapWidth = 0f;
        var keyWidth = 0f;
        var countWidth = 0f;
        var labelWidth = 0f;
        if (swapShown)
        {
            swapWidth = _swapBadge.GetPreferredValues().x;
            // Captured right after measuring, so a later change to font, size, style or spacing
            // fails `Matches` and forces a new measure.
            _measuredSwap.Capture(_swapBadge);
        }
        if (compact)
        {
            keyWidth = _throwKeyBadge.GetPreferredValues().x;
            _measuredKey.Capture(_throwKeyBadge);
            countWidth = _throwBadge.GetPreferredValues().x;
            _measuredCount.Capture(_throwBadge);
            // The label is measured only when it replaces a missing icon.
            if (!iconShown)
            {
                labelWidth = _throwLabel.GetPreferredValues().x;
                _measuredLabel.Capture(_throwLabel);
            }
        }

        // Every child rect below comes from this single result, so all parts stay consistent with
        // one packing decision.
        var line = AmmoThrowableLayout.Line(compact, keyWidth, countWidth, swapWidth, labelWidth, swapShown, iconShown);
        Place(_throwIcon.rectTransform, in line.Icon);
        Place(_throwLabel.rectTransform, in line.Label);
        Place(_throwKeyBadge.rectTransform, in line.ThrowKey);
        Place(_throwBadge.rectTransform, in line.Count);
        Place(_swapBadge.rectTransform, in line.SwapHint);
        // The swap icon and the glyph share one rect; only one of them is activated below, chosen
        // by `_hasSwapArt`.
        Place(_swapIcon.rectTransform, in line.SwapIcon);
        Place(_swapGlyph.rectTransform, in line.SwapIcon);
        Place(_throwHighlight.rectTransform, in line.Rule);
        // Stored for UpdateThrowableWidget and CreateThrowableWidget, which size `_throwRoot` to
        // it after each update.
        _lineWidth = line.Width;

        // Compact layout right-aligns all three texts; otherwise each returns to its stock
        // alignment.
        SetAlignment(_throwLabel, compact ? TextAlignmentOptions.Right : LabelStockAlignment);
        SetAlignment(_throwKeyBadge, compact ? TextAlignmentOptions.Right : ThrowKeyStockAlignment);
        SetAlignment(_throwBadge, compact ? TextAlignmentOptions.Right : CountStockAlignment);
        SetActive(_swapBadge.gameObject, swapShown);
        SetActive(_swapIcon.gameObject, swapShown && _hasSwapArt);
        SetActive(_swapGlyph.gameObject, swapShown && !_hasSwapArt);
    }
}
