using System;

namespace MelvoDex.HUD
{
    using Ui = global::BetterArmory.Ui;

    /// <summary>
    /// The per-frame state of the anchored ammo HUD: whether the readout is owned elsewhere,
    /// whether the compact form was requested, and the fade shared by the frame.
    /// </summary>
    internal sealed class AmmoHudFrame
    {
        internal bool VisorOwnsReadout { get; private set; } = false;
        internal bool Compact { get; private set; } = false;
        internal readonly Weapons.ThrowableWidgetFade Fade = new Weapons.ThrowableWidgetFade();

        /// <summary>
        /// Apply the state published this frame. Returns true when anything changed, so the caller
        /// can restack the frame. <paramref name="swapped"/> is true only when the swap stamp changed.
        /// </summary>
        internal bool Begin(bool visorOwnsReadout, bool compactRequested, float changedAt, float swapAt, out bool swapped)
        {
            // Any difference in the four inputs marks the frame for restacking. Several can change
            // in one call, and all of them are applied.
            var restacked = false;
            if (visorOwnsReadout != VisorOwnsReadout) { VisorOwnsReadout = visorOwnsReadout; restacked = true; }
            if (compactRequested != Compact) { Compact = compactRequested; restacked = true; }
            // Stamps compare by exact float equality. Because the seen values start at negative
            // infinity, the first call with any finite stamp counts as a change.
            if (changedAt != _changeSeen) { _changeSeen = changedAt; restacked = true; }
            // Computed before SwapSeen is updated, so it reflects this call's stamp against the
            // previous one.
            swapped = swapAt != SwapSeen;
            if (swapped)
            {
                SwapSeen = swapAt;
                restacked = true;
            }
            return restacked;
        }

        private float _changeSeen = float.NegativeInfinity;
        internal float SwapSeen { get; private set; } = float.NegativeInfinity;
    }

    /// <summary>
    /// One frame's text colours, resolved from the palette's accent and white.
    /// </summary>
    internal readonly struct AmmoHudLook : IEquatable<AmmoHudLook>
    {
        internal const float StockRuleAlpha = 0.72f;
        internal const float StockRevBackAlpha = 0.3f;
        internal const float HeadingFontSize = 16f;
        internal const float NumbersFontSize = 31f;

        internal readonly Ui.HudRgba Heading;
        internal readonly Ui.HudRgba Numbers;
        internal readonly Ui.HudRgba Badge;
        internal readonly Ui.HudRgba Glyph;
        internal readonly Ui.HudRgba RevFill;
        internal readonly Ui.HudRgba RevBack;
        internal readonly Ui.HudRgba Rule;

        private AmmoHudLook(Ui.HudRgba heading, Ui.HudRgba numbers, Ui.HudRgba badge,
            Ui.HudRgba glyph, Ui.HudRgba revFill, Ui.HudRgba revBack, Ui.HudRgba rule)
        {
            Heading = heading;
            Numbers = numbers;
            Badge = badge;
            Glyph = glyph;
            RevFill = revFill;
            RevBack = revBack;
            Rule = rule;
        }

        /// <summary>
        /// The stock colours: every element takes the palette accent, except that under the
        /// vanilla theme the numbers use the palette white at the accent's alpha.
        /// </summary>
        internal static AmmoHudLook Stock(Ui.HudRgba paletteAccent, Ui.HudRgba paletteWhite, bool vanillaTheme)
        {
            // Only the numbers differ between themes. The white keeps the accent's alpha, so the
            // whole readout fades together.
            var numbers = vanillaTheme ? paletteWhite.WithAlpha(paletteAccent.A) : paletteAccent;
            return new AmmoHudLook(paletteAccent, numbers, paletteAccent, paletteAccent,
                paletteAccent, paletteAccent.WithAlpha(StockRevBackAlpha), paletteAccent.WithAlpha(StockRuleAlpha));
        }

        /// <summary>
        /// Every colour field takes part. A field added without being listed here would let two
        /// different looks compare equal and skip a redraw.
        /// </summary>
        public bool Equals(AmmoHudLook other) =>
            Heading.Equals(other.Heading) && Numbers.Equals(other.Numbers) && Badge.Equals(other.Badge)
            && Glyph.Equals(other.Glyph) && RevFill.Equals(other.RevFill) && RevBack.Equals(other.RevBack)
            && Rule.Equals(other.Rule);
        public override bool Equals(object obj) => obj is AmmoHudLook other && Equals(other);
        /// <summary>
        /// The seven field hashes are folded with the 17/31 scheme. Overflow wraps under unchecked
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode() => unchecked(((((((((17 * 31) + Heading.GetHashCode()) * 31) + Numbers.GetHashCode())
            * 31 + Badge.GetHashCode()) * 31 + Glyph.GetHashCode()) * 31 + RevFill.GetHashCode())
            * 31 + RevBack.GetHashCode()) * 31 + Rule.GetHashCode());
        public static bool operator ==(AmmoHudLook left, AmmoHudLook right) => left.Equals(right);
        public static bool operator !=(AmmoHudLook left, AmmoHudLook right) => !left.Equals(right);
    }
}
