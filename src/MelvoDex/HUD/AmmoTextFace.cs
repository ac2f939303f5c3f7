using UnityEngine;
using TMPro;

namespace MelvoDex.HUD
{
    /// <summary>
    /// Which font face the ammo row's numbers use: under the vanilla theme the distance-field
    /// font when present, otherwise the weight counter's font; nothing under other themes.
    /// </summary>
    internal static class AmmoTextFace
    {
        /// <summary>
        /// Resolves the font and material for the row's lettering and reports where they came from.
        /// </summary>
        internal static AmmoTextFaceSource TryResolveStock(bool vanillaTheme, TMP_FontAsset distanceFieldFont,
            TMP_Text weightCounter, out TMP_FontAsset font, out Material material)
        {
            font = null;
            material = null;
            // Other themes get None with both outputs null, and Apply then leaves the texts
            // untouched.
            if (!vanillaTheme)
                return AmmoTextFaceSource.None;
            if (distanceFieldFont != null)
            {
                font = distanceFieldFont;
                material = distanceFieldFont.material;
                return AmmoTextFaceSource.DistanceField;
            }
            if (weightCounter != null && weightCounter.font != null)
            {
                font = weightCounter.font;
                // This is the shared material, so assigning it does not make a per-text material
                // instance.
                material = weightCounter.fontSharedMaterial;
                return AmmoTextFaceSource.WeightCounter;
            }
            return AmmoTextFaceSource.None;
        }

        /// <summary>
        /// Write the resolved pairing onto one text; the material is only reassigned when it differs.
        /// </summary>
        internal static void Apply(TMP_Text target, TMP_FontAsset font, Material material)
        {
            // A null font leaves the target unchanged. A null material keeps the target's current
            // material.
            if (target == null || font == null)
                return;
            target.font = font;
            // Compares references through object, not Unity's overloaded equality.
            if (material != null && (object)target.fontSharedMaterial != material)
                target.fontSharedMaterial = material;
        }
    }

    /// <summary>
    /// The geometry of the ammo row above the throwable row, measured from the bottom-right
    /// corner, in a full and a compact form.
    /// </summary>
    internal readonly struct AmmoThrowableLayout
    {
        internal const float Right = 28f;
        internal const float Bottom = 28f;
        internal const float Width = 250f;
        internal const float AmmoHeight = 72f;
        internal const float ThrowableHeight = 66f;
        internal const float ThrowBandHeight = 48f;
        internal const float SwapBandHeight = 18f;
        internal const float Gap = 0f;
        internal const float DimmedAlpha = 0.4f;
        /// <summary>
        /// 250 - 4 = 246, the right edge that the swap hint's right side is pinned to.
        /// </summary>
        internal const float ContentRight = Width - 4f;
        /// <summary>
        /// 66 - 18 / 2 = 57, the swap band centred at the top of the throwable row.
        /// </summary>
        internal const float SwapBandCenterY = ThrowableHeight - SwapBandHeight / 2f;
        internal const float SwapIconSize = 16f;
        internal const float SwapIconGap = 4f;
        internal const float SwapBadgeMaxWidth = 96f;
        internal const float IconLeft = 132f;
        internal const float IconSize = 44f;
        /// <summary>
        /// 48 / 2 = 24.
        /// </summary>
        internal const float ThrowableBandCenterY = ThrowBandHeight / 2f;
        internal const float BadgeLeft = 182f;
        internal const float BadgeWidth = 64f;
        internal const float CountLeft = IconLeft;
        internal const float CountTop = 46f;
        internal const float CountWidth = 40f;
        internal const float CountHeight = 14f;
        /// <summary>
        /// 44 + 70 = 114.
        /// </summary>
        internal const float HeldUnderlineWidth = IconSize + 70f;
        internal const float SwapHintPivotX = 1f;
        internal const float DividerOffsetX = -4f;
        internal const float DividerOffsetY = 4f;
        internal const float DividerWidth = 132f;
        internal const float DividerHeight = 2f;
        internal const float CompactRight = 26f;
        internal const float CompactBottom = 26f;
        internal const float CompactWidth = 174f;
        internal const float CompactAmmoHeight = 42f;
        internal const float CompactStackedThrowableHeight = 26f;
        /// <summary>
        /// 26 + 5 = 31. A throwable row without the ammo row above it is taller.
        /// </summary>
        internal const float CompactLoneThrowableHeight = CompactStackedThrowableHeight + 5f;
        internal const float LineCenterY = -15f;
        internal const float LineHeight = 20f;
        internal const float LineInset = 8f;
        /// <summary>
        /// 16 * 0.5 = 8.
        /// </summary>
        internal const float LineKeyGap = 16f * 0.5f;
        internal const float LineCountGap = 4f;
        internal const float LineIconSize = 20f;
        internal const float LineSwapGap = 12f;
        internal const float LineSwapIconGap = 3f;
        internal const float LineSwapIconSize = 12f;
        internal const float LineRuleTop = -25f;
        internal const float LineEdgeGap = 6f;

        // The swap hint's badge width and the left edge of its icon in the full form.
        internal static float SwapBadgeWidthFor(float preferredWidth) =>
            MeasuredWidth(preferredWidth, SwapBadgeMaxWidth);
        /// <summary>
        /// For example, a badge 40 wide puts the icon at 246 - 40 - 4 - 16 = 186.
        /// </summary>
        internal static float SwapIconLeftFor(float badgeWidth) =>
            ContentRight - badgeWidth - SwapIconGap - SwapIconSize;

        /// <summary>
        /// Which rows the ammo HUD draws this frame and how bright the ammo row is.
        /// </summary>
        internal bool AmmoVisible { get; }
        internal bool ThrowableVisible { get; }
        internal bool HighlightThrowable { get; }
        internal float AmmoAlpha { get; }
        /// <summary>Whether the rows use the compact form.</summary>
        internal bool Compact { get; }
        internal float RowRight => Compact ? CompactRight : Right;
        internal float RowBottom => Compact ? CompactBottom : Bottom;
        /// <summary>
        /// In the full form the ammo row sits on the throwable row: 28 + 66 + 0 = 94. In the
        /// compact form ammo takes the bottom at 26, and the throwable row stacks above it at 26 +
        /// 42 = 68.
        /// </summary>
        internal float AmmoBottom => Compact
            ? CompactBottom
            : ThrowableVisible ? Bottom + ThrowableHeight + Gap : Bottom;
        internal float ThrowableBottom => Compact && AmmoVisible ? CompactBottom + CompactAmmoHeight : RowBottom;
        internal float AmmoRowWidth => Compact ? CompactWidth : Width;
        internal float AmmoRowHeight => Compact ? CompactAmmoHeight : AmmoHeight;
        internal float ThrowableRowHeight => Compact
            ? AmmoVisible ? CompactStackedThrowableHeight : CompactLoneThrowableHeight
            : ThrowableHeight;

        private AmmoThrowableLayout(bool ammoVisible, bool throwableVisible, bool highlight, float ammoAlpha,
            bool compact)
        {
            AmmoVisible = ammoVisible;
            ThrowableVisible = throwableVisible;
            HighlightThrowable = highlight;
            AmmoAlpha = ammoAlpha;
            Compact = compact;
        }

        /// <summary>
        /// Both rows hide while the visor owns the readout; the ammo row dims while a throwable is held.
        /// </summary>
        internal static AmmoThrowableLayout Resolve(bool weaponHeld, bool throwableRowVisible, bool throwableHeld,
            bool lastWeaponAvailable, bool visorOwnsReadout, bool compactRequested = false) =>
            new AmmoThrowableLayout(
                ammoVisible: !visorOwnsReadout && (weaponHeld || (throwableHeld && lastWeaponAvailable)),
                throwableVisible: !visorOwnsReadout && throwableRowVisible,
                highlight: !visorOwnsReadout && throwableHeld && throwableRowVisible,
                ammoAlpha: throwableHeld ? DimmedAlpha : 1f, compactRequested);

        /// <summary>
        /// In the compact form the swap hint only shows when the other kind has reserve.
        /// </summary>
        internal static bool SwapShown(bool compact, bool otherKindHasReserve) => !compact || otherKindHasReserve;

        /// <summary>
        /// The screen height against a 1080-unit basis, divided by the canvas scale factor. Both
        /// inputs are floored so neither divides by zero.
        /// </summary>
        internal static float HostScale(float screenHeight, float canvasScaleFactor) =>
            UnityEngine.Mathf.Max(0.001f, screenHeight / 1080f) / UnityEngine.Mathf.Max(0.001f, canvasScaleFactor);

        /// <summary>
        /// A text's preferred width rounded up to a whole unit, at least 1 and at most <paramref name="cap"/>.
        /// </summary>
        internal static float MeasuredWidth(float preferredWidth, float cap) =>
            UnityEngine.Mathf.Min(cap, UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Ceil(preferredWidth)));

        /// <summary>
        /// The throwable row's child rectangles: fixed places in the full form; in the compact form
        /// laid out right to left from the row's right edge, the row at least the compact width.
        /// </summary>
        internal static ThrowableLine Line(bool compact, float keyPreferred, float countPreferred, float swapPreferred,
            float labelPreferred, bool swapShown, bool iconShown)
        {
            var badgeWidth = SwapBadgeWidthFor(swapPreferred);
            if (!compact)
            {
                // Full-form positions are fixed from the row's left. Only the swap badge width
                // varies, with the hint's right edge pinned at 246 by its pivot.
                return new ThrowableLine(
                    new RowChildRect(0f, 0f, 0f, 0.5f, IconLeft, ThrowableBandCenterY, IconSize, IconSize),
                    new RowChildRect(0f, 0f, 0f, 0.5f, IconLeft, ThrowableBandCenterY, IconSize, ThrowBandHeight),
                    new RowChildRect(0f, 0f, 0f, 0.5f, BadgeLeft, ThrowableBandCenterY, BadgeWidth, ThrowBandHeight),
                    new RowChildRect(0f, 0f, 0f, 1f, CountLeft, CountTop, CountWidth, CountHeight),
                    new RowChildRect(0f, 0f, SwapHintPivotX, 0.5f, ContentRight, SwapBandCenterY, badgeWidth, SwapBandHeight),
                    new RowChildRect(0f, 0f, 0f, 0.5f, SwapIconLeftFor(badgeWidth), SwapBandCenterY,
                        SwapIconSize, SwapIconSize),
                    new RowChildRect(0f, 0f, 0f, 0f, IconLeft, 0f, HeldUnderlineWidth, 2f),
                    Width);
            }

            // The compact form lays out right to left with negative offsets from the right edge.
            // With key 20, count 10, icon shown and badge 40: count right -36, label right -50,
            // label left -70, hint right -82, swap icon right -125, visible left -137.
            var keyWidth = MeasuredWidth(keyPreferred, BadgeWidth);
            var countWidth = MeasuredWidth(countPreferred, float.PositiveInfinity);
            // A shown icon takes the label's place at the fixed icon width.
            var labelWidth = iconShown ? LineIconSize : MeasuredWidth(labelPreferred, float.PositiveInfinity);
            var countRight = -LineInset - keyWidth - LineKeyGap;
            var labelRight = countRight - countWidth - LineCountGap;
            var labelLeft = labelRight - labelWidth;
            var swapHintRight = labelLeft - LineSwapGap;
            var swapIconRight = swapHintRight - badgeWidth - LineSwapIconGap;
            var visibleLeft = swapShown ? swapIconRight - LineSwapIconSize : labelLeft;
            return new ThrowableLine(
                LineRect(labelRight, LineIconSize, LineHeight),
                LineRect(labelRight, labelWidth, LineHeight),
                LineRect(-LineInset, keyWidth, LineHeight),
                LineRect(countRight, countWidth, LineHeight),
                LineRect(swapHintRight, badgeWidth, LineHeight),
                LineRect(swapIconRight, LineSwapIconSize, LineSwapIconSize),
                new RowChildRect(1f, 1f, 1f, 1f, -LineInset, LineRuleTop, -labelLeft - LineKeyGap, 2f),
                System.Math.Max(CompactWidth, LineEdgeGap - visibleLeft));
        }

        /// <summary>
        /// Anchored top-right with a right-middle pivot, so X is the child's right edge, measured
        /// from the row's right.
        /// </summary>
        private static RowChildRect LineRect(float right, float width, float height) =>
            new RowChildRect(1f, 1f, 1f, 0.5f, right, LineCenterY, width, height);
    }

    /// <summary>
    /// One row child's anchor, pivot, position and size.
    /// </summary>
    internal readonly struct RowChildRect
    {
        internal readonly float AnchorX, AnchorY, PivotX, PivotY;
        internal readonly float X, Y, Width, Height;

        internal RowChildRect(float anchorX, float anchorY, float pivotX, float pivotY,
            float x, float y, float width, float height)
        {
            AnchorX = anchorX; AnchorY = anchorY; PivotX = pivotX; PivotY = pivotY;
            X = x; Y = y; Width = width; Height = height;
        }
    }

    /// <summary>
    /// Every child rectangle of the throwable row, with the row's width.
    /// </summary>
    internal readonly struct ThrowableLine
    {
        internal readonly RowChildRect Icon, Label, ThrowKey, Count, SwapHint, SwapIcon, Rule;
        internal readonly float Width;

        internal ThrowableLine(RowChildRect icon, RowChildRect label, RowChildRect throwKey, RowChildRect count,
            RowChildRect swapHint, RowChildRect swapIcon, RowChildRect rule, float width)
        {
            Icon = icon; Label = label; ThrowKey = throwKey; Count = count;
            SwapHint = swapHint; SwapIcon = swapIcon; Rule = rule; Width = width;
        }
    }
}
