using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BetterArmory.Ui;
using MelvoDex.Gui;
using MelvoDex.UITheme;
using MelvoDex.Weapons;

namespace MelvoDex.HUD;

internal static partial class AmmoCounterHud
{
    /// <summary>
    /// Switches the header between <c>AMMO</c> and the meter's <c>REV</c>/<c>TANK</c> header, shows or hides the
    /// rev bar and forgets the painted values so the digits repaint.
    /// </summary>
    private static void SetRevHeader(bool rev)
    {
        // REV and TANK are constant strings, so comparing references detects a header switch while
        // already in meter mode.
        if (_revHeader == rev && (!rev || ReferenceEquals(_shownRevHeaderText, _revHeaderText))) return;
        _revHeader = rev;
        _shownRevHeaderText = rev ? _revHeaderText : null;
        _header.text = rev ? _revHeaderText : AmmoHeader;
        // The readout's text identity changed — digits must recompute even when the value is numerically equal.
        _lastMagazine = int.MinValue;
        _lastReserve = int.MinValue;
        ResetRevReadout();
        // The bar is shown only in meter mode.
        if (_revBar != null && _revBar.activeSelf != rev) _revBar.SetActive(rev);
        // A repaint follows, because the danger colour for the numbers depends on _revHeader.
        ApplyTheme();
    }

    /// <summary>
    /// Paints a rev or charge meter: the percent while running, the pull prompt while empty or starting,
    /// otherwise <c>PULLING</c>; fills the rev bar and publishes the meter.
    /// </summary>
    private static void ApplyRevReadout(ChainsawHudReadout rev, int weapon, int kind)
    {
        SetRevHeader(true);
        if (_revBar != null && !_revBar.activeSelf) _revBar.SetActive(true);
        // A byte-sized state is never -1, so the first reading after a reset always counts as a
        // change.
        int state = (byte)rev.State;
        var statusChanged = state != _lastRevState;
        if (statusChanged)
        {
            _lastRevState = state;
            // A state change repaints, because Locked and Venting paint the numbers in the danger
            // colour.
            ApplyTheme();
        }
        string statusText = null;
        float fill;
        switch (rev.State)
        {
            case ChainsawHudState.Running:
                if (statusChanged || rev.Percent != _lastRevPercent)
                {
                    _lastRevPercent = rev.Percent;
                    _text.SetText("{0:0}%", rev.Percent);
                }
                break;
            case ChainsawHudState.Empty:
            case ChainsawHudState.Starting:
                // The reload key's label, refreshed on state entry and on a 1 s poll while shown.
                var labelChanged = statusChanged;
                if (statusChanged || Time.unscaledTime >= _nextPullKeyLabelAt)
                {
                    _nextPullKeyLabelAt = Time.unscaledTime + PullKeyLabelRefreshSeconds;
                    var label = WeaponReloadInput.KeyLabel;
                    labelChanged = !string.Equals(label, _pullKeyLabel, StringComparison.Ordinal);
                    if (labelChanged)
                    {
                        _pullKeyLabel = label;
                        // For example, the label R gives "PULL [R]".
                        _pullText = "PULL [" + label + "]";
                    }
                }
                if (rev.State == ChainsawHudState.Empty)
                {
                    if (statusChanged || labelChanged)
                    {
                        _text.text = _pullText;
                    }
                    statusText = _pullText;
                }
                else
                {
                    if (statusChanged || labelChanged || rev.StartPulls != _lastStartPulls || rev.PullsToStart != _lastPullsToStart)
                    {
                        _lastStartPulls = rev.StartPulls;
                        _lastPullsToStart = rev.PullsToStart;
                        // For example, "PULL [R]  2/3" means two of three pulls so far.
                        _startPrompt = _pullText + "  " + rev.StartPulls + "/" + rev.PullsToStart;
                        _text.text = _startPrompt;
                    }
                    statusText = _startPrompt;
                }
                break;
            default:
                // Any other state reads PULLING.
                if (statusChanged)
                {
                    _text.text = PullingText;
                }
                statusText = PullingText;
                break;
        }

        // An empty meter always shows an empty bar. Other readings are clamped to 0..1.
        fill = rev.State == ChainsawHudState.Empty
            ? 0f
            : Mathf.Clamp01(rev.Fill01);
        // Changes of 0.0005 or less leave the fill alone.
        if (_revFillRect != null && Mathf.Abs(fill - _lastRevFill) > 0.0005f)
        {
            _lastRevFill = fill;
            _revFillRect.anchorMax = new Vector2(fill, 1f);
        }

        // The meter is published on every run. The last argument is true while a pull prompt is
        // showing.
        AmmoReadoutBridge.PublishMeter(weapon, kind,
            rev.Percent, fill, statusText,
            rev.State == ChainsawHudState.Empty || rev.State == ChainsawHudState.Starting);
    }

    private static void ResetRevReadout()
    {
        _lastRevState = NoRevState;
        _lastRevPercent = int.MinValue;
        _lastRevFill = -1f;
        _lastStartPulls = int.MinValue;
        _lastPullsToStart = int.MinValue;
    }

    /// <summary>
    /// Applies the font and material to every text of both rows when the theme flag changes. The vanilla theme
    /// uses the stock face (distance-field terminal font, or the weight counter's); otherwise the vanilla font
    /// with the HUD material.
    /// </summary>
    private static void ApplyTextFace()
    {
        var state = _rowVanillaTheme ? 1 : 0;
        // The font is reapplied only when the theme flag changed, or when -1 forces it.
        if (_faceState == state) return;

        var hud = HUDManager.Instance;
        TMP_Text counter = hud != null ? hud.weightCounter : null;
        var distanceField = _rowVanillaTheme ? TerminalFontLookup.ResolveDistanceField() : null;
        var source = AmmoTextFace.TryResolveStock(_rowVanillaTheme, distanceField, counter, out var font, out var material);
        // The default source means no stock face was found.
        if (source != default)
        {
            _faceState = 1;
            if (source == AmmoTextFaceSource.WeightCounter && !_loggedCounterFace)
            {
                _loggedCounterFace = true;
                BetterArmory.Plugin.Log?.LogInfo("[AmmoCounterHud] No distance-field 3270 found; the ammo row uses the vanilla weight counter's font and material.");
            }
        }
        else
        {
            font = ResolveVanillaFont();
            material = font != null ? TerminalFontLookup.HudMaterial(font, ResolveClockFont()) : null;
            // With the vanilla theme but no stock face, -1 is kept, so the lookup is retried on
            // every later theme pass.
            _faceState = _rowVanillaTheme ? -1 : 0;
        }

        AmmoTextFace.Apply(_header, font, material);
        AmmoTextFace.Apply(_text, font, material);
        AmmoTextFace.Apply(_throwLabel, font, material);
        AmmoTextFace.Apply(_throwKeyBadge, font, material);
        AmmoTextFace.Apply(_throwBadge, font, material);
        AmmoTextFace.Apply(_swapGlyph, font, material);
        AmmoTextFace.Apply(_swapBadge, font, material);
    }

    /// <summary>Repaints both rows from <see cref="AmmoHudLook.Stock"/> and refreshes the HUD surface slot.</summary>
    private static void ApplyTheme()
    {
        var style = AmmoHudLook.Stock(_rowInk.ToRgba(), _rowWhite.ToRgba(), _rowVanillaTheme);
        ApplyTextFace();
        if (_header != null)
        {
            _header.color = style.Heading.ToColor();
        }
        // A meter in a danger state paints its numbers red.
        if (_text != null)
        {
            // Numbers turn red only in meter mode and only for Locked or Venting.
            var dangerNumbers = _revHeader && (_lastRevState == (int)ChainsawHudState.Locked
                                               || _lastRevState == (int)ChainsawHudState.Venting);
            _text.color = dangerNumbers ? _rowDanger : style.Numbers.ToColor();
        }
        if (_rule != null)
        {
            _rule.color = style.Rule.ToColor();
        }
        if (_revBack != null)
        {
            _revBack.color = style.RevBack.ToColor();
        }
        if (_revFill != null)
        {
            _revFill.color = style.RevFill.ToColor();
        }
        var badge = style.Badge.ToColor();
        if (_swapBadge != null) _swapBadge.color = badge;
        if (_throwKeyBadge != null) _throwKeyBadge.color = badge;
        if (_throwBadge != null) _throwBadge.color = badge;
        if (_throwLabel != null) _throwLabel.color = badge;
        var glyph = style.Glyph.ToColor();
        if (_swapGlyph != null) _swapGlyph.color = glyph;
        if (_throwIcon != null) _throwIcon.color = glyph;
        if (_swapIcon != null) _swapIcon.color = glyph;
        if (_throwHighlight != null) _throwHighlight.color = glyph;
        // The HUD surface slot is refreshed after every repaint.
        AmmoRowSlot.Refresh();
    }

    /// <summary>The distance-field terminal font, else the vanilla clock's font.</summary>
    private static TMP_FontAsset ResolveVanillaFont()
    {
        var font = TerminalFontLookup.ResolveDistanceField();
        if (font != null) return font;
        var hud = HUDManager.Instance;
        if (hud != null && hud.clockNumber != null && hud.clockNumber.font != null) return hud.clockNumber.font;
        return null;
    }
}
