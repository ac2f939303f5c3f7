using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// The pure string rules behind the firearms upgrades' terminal copy: the shotgun-only wording
    /// becomes firearm wording, and the Hollow Point gain is shown as a percentage of a vanilla
    /// shotgun hit.
    /// </summary>
    internal static class LguFirearmTerminalText
    {
        /// <summary>Source sentence of the Hollow Point description.</summary>
        private const string HollowPointPhrase =
            "Damage dealt by the shotgun is increased by";
        
        /// <summary>Source sentence of the Long Barrel description.</summary>
        private const string LongBarrelPhrase =
                                                "Shotgun's range and its effective damage ranges are increased by";
        
        /// <summary>Source sentence of the Sleight of Hand description.</summary>
        private const string SleightOfHandPhrase =
                                                   "The reload speed of weaponry is increased by";
        
        /// <summary>Source sentence of the Silver Bullets description.</summary>
        private const string SilverBulletsPhrase =
                                                   "The pellets in the shotgun are replaced with silver";

        internal static string RewriteHollowPoint(string text)
        {
            // Null and empty text, or text without the phrase, comes back unchanged.
            if (string.IsNullOrEmpty(text) || !text.Contains(HollowPointPhrase))
            {
                return text;
            }

            // Occurrences followed by a number are rewritten first. The plain Replace then catches
            // only the occurrences that had no number.
            return HollowPointLine.Replace(
                text,
                match =>
                {
                    string gain = match.Groups[1].Value;
                    // Groups[1] is always text of our own "\d+(?:[.,]\d+)?" class, so this cannot
                    // fail in practice; returning the bare phrase keeps field-edited odd templates
                    // readable instead of leaking an unfilled value half.
                    if (!double.TryParse(
                            gain.Replace(',', '.'),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double value))
                    {
                        return "Firearm damage is increased by " + gain;
                    }

                    // The gain is force on top of one vanilla shotgun hit; show it as a percentage of that hit.
                    double percent = value * 100d / LguFirearmMath.HollowPointReferenceForce;
                    // The "0.#" format keeps at most one decimal, so a gain of 1.13 shows as
                    // 22.6%.
                    return "Firearm damage is increased by "
                         + percent.ToString("0.#", CultureInfo.InvariantCulture) + "% (+"
                         + gain + " per vanilla shotgun hit)";
                })
                .Replace(HollowPointPhrase, "Firearm damage is increased by");
        }

        internal static string RewriteLongBarrel(string text)
        {
            return ReplacePhrase(text, LongBarrelPhrase, "Firearm range and effective damage ranges are increased by");
        }

        internal static string RewriteSleightOfHand(string text)
        {
            return ReplacePhrase(text, SleightOfHandPhrase, "Firearm reload speed is increased by");
        }

        internal static string RewriteSilverBullets(string text)
        {
            return ReplacePhrase(text, SilverBulletsPhrase, "Rounds from your firearms are replaced with silver");
        }

        private static string ReplacePhrase(string text, string phrase, string replacement)
        {
            // string.Replace is ordinal here, so the phrase must match case exactly.
            return string.IsNullOrEmpty(text) ? text : text.Replace(phrase, replacement);
        }

        /// <summary>
        /// The number after the Hollow Point sentence. Group 1 is pure digits and
        /// `,`/`.`-separated digits, so re-parsing for formatted output is safe.
        /// </summary>
        private static readonly Regex HollowPointLine = new Regex(
            Regex.Escape(HollowPointPhrase) + @" (\d+(?:[.,]\d+)?)",
            RegexOptions.CultureInvariant);
    }
}
