namespace MelvoDex.Weapons;

/// <summary>
/// Pure policy for the melee world-contact projection. Callers pass already extracted floats so
/// the verifier can exercise it without <c>UnityEngine.ContactPoint</c>.
/// </summary>
internal static class MeleeMarkRules
{
    /// <summary>
    /// Must equal the number of names in each pool of Names.
    /// </summary>
    internal const int VariantCount = 2;
    /// <summary>
    /// For unit vectors, the projected length is the sine of the angle between strike and normal.
    /// So 0.20 rejects strikes within about 11.5 degrees of the normal.
    /// </summary>
    internal const float MinProjectedStrike = 0.20f;

    /// <summary>
    /// Offset and length for probing back along the hit normal towards the struck surface.
    /// </summary>
    internal const float AnchorProbeOffsetMetres = 0.05f;
    /// <summary>
    /// The probe starts 0.05 outside the surface and runs 0.15, so it reaches 0.10 behind the hit
    /// point.
    /// </summary>
    internal const float AnchorProbeLengthMetres = 0.15f;
    /// <summary>
    /// Also used as the minimum length for hit normals.
    /// </summary>
    internal const float MinStrikeLength = 0.0001f;
    internal const float UnitTolerance = 1e-6f;

    // Both mark settings are on by default.
    internal const bool DefaultMarksEnabled = true;
    internal const bool DefaultShovelMarksEnabled = true;

    /// <summary>Stable ASCII tag shape; no quoting.</summary>
    internal static string ShapeName(WeaponWorldContactKind kind)
    {
        // Non-melee kinds return null, so callers must handle null.
        switch (kind)
        {
            case WeaponWorldContactKind.MeleeChop: return "Chop";
            case WeaponWorldContactKind.MeleeSlash: return "Slash";
            case WeaponWorldContactKind.MeleeBlunt: return "Blunt";
            default: return null;
        }
    }

    // Empty (never null) so callers can iterate without a null check.
    private static readonly string[] NoNames = new string[0];

    // [shape][family] mark pools; each family has two variants.
    private static readonly string[][][] Names =
    {
        new[]
        {
            new[] { "ZENRIRIX_MeleeMark_Chop_Default_01", "ZENRIRIX_MeleeMark_Chop_Default_02" },
            new[] { "ZENRIRIX_MeleeMark_Chop_Metal_01", "ZENRIRIX_MeleeMark_Chop_Metal_02" },
            new[] { "ZENRIRIX_MeleeMark_Chop_Wood_01", "ZENRIRIX_MeleeMark_Chop_Wood_02" },
        },
        new[]
        {
            new[] { "ZENRIRIX_MeleeMark_Slash_Default_01", "ZENRIRIX_MeleeMark_Slash_Default_02" },
            new[] { "ZENRIRIX_MeleeMark_Slash_Metal_01", "ZENRIRIX_MeleeMark_Slash_Metal_02" },
            new[] { "ZENRIRIX_MeleeMark_Slash_Wood_01", "ZENRIRIX_MeleeMark_Slash_Wood_02" },
        },
        new[]
        {
            new[] { "ZENRIRIX_MeleeMark_Blunt_Default_01", "ZENRIRIX_MeleeMark_Blunt_Default_02" },
            new[] { "ZENRIRIX_MeleeMark_Blunt_Metal_01", "ZENRIRIX_MeleeMark_Blunt_Metal_02" },
            new[] { "ZENRIRIX_MeleeMark_Blunt_Wood_01", "ZENRIRIX_MeleeMark_Blunt_Wood_02" },
        },
    };

    /// <summary>
    /// Asset names by (shape, family) in pool order (<c>_01</c> first). Unknown shape
    /// or out-of-range family yields the empty array.
    /// </summary>
    internal static string[] PrefabNames(WeaponWorldContactKind kind,
                                         WeaponWorldImpactFamily family)
    {
        int shape;
        switch (kind)
        {
            // These indices must follow the outer order of Names: Chop, Slash, Blunt.
            case WeaponWorldContactKind.MeleeChop: shape = 0; break;
            case WeaponWorldContactKind.MeleeSlash: shape = 1; break;
            case WeaponWorldContactKind.MeleeBlunt: shape = 2; break;
            default: return NoNames;
        }

        // Indexes the inner pools in Default, Metal, Wood order, so the enum's numeric values must
        // line up with that order.
        int f = (int)family;
        // Out-of-range values give the empty array instead of throwing.
        if (f < 0 || f >= Names[shape].Length) return NoNames;
        return Names[shape][f];
    }

    /// <summary>
    /// Pool fallback family. Every melee shape has its own family pool, so this is an identity
    /// mapping.
    /// </summary>
    internal static WeaponWorldImpactFamily FallbackBulletHoleFamily(
        WeaponWorldContactKind kind, WeaponWorldImpactFamily family)
    {
        return family;
    }

    /// <summary>
    /// Anchor-local (+Y = tip) strike *reference* per melee shape. Chop and Blunt strike straight
    /// down (<c>(0, -1, 0)</c>). Slash pulls diagonally down and to -X. Unknown kinds yield zero.
    /// </summary>
    internal static void StrikeLocal(WeaponWorldContactKind kind,
                                     out float x, out float y, out float z)
    {
        switch (kind)
        {
            case WeaponWorldContactKind.MeleeChop:
            case WeaponWorldContactKind.MeleeBlunt:
                x = 0f; y = -1f; z = 0f; return;
            case WeaponWorldContactKind.MeleeSlash:
                // 0.70710677 is the float nearest √½, so this vector is unit length.
                x = -0.70710677f; y = -0.70710677f; z = 0f; return;   // normalize(-√½, -√½, 0)
            default:
                // A zero strike fails the length check in TryProjectStrike, so unknown kinds never
                // get a direction.
                x = 0f; y = 0f; z = 0f; return;
        }
    }

    /// <summary>
    /// Projects the strike onto the plane of the hit normal and normalizes the result. False
    /// = non-finite or near-zero input, or the projected strike is shorter than
    /// <see cref="MinProjectedStrike"/> (strike nearly parallel to the normal); the caller must
    /// not invent a direction then.
    /// </summary>
    internal static bool TryProjectStrike(float nx, float ny, float nz,
                                          float sx, float sy, float sz,
                                          out float ux, out float uy, out float uz)
    {
        ux = 0f; uy = 0f; uz = 0f;
        // Checked first because NaN or infinity would carry through the square roots.
        if (!IsFinite(nx, ny, nz) || !IsFinite(sx, sy, sz)) return false;
        // Squares are summed in double so that large or tiny floats do not lose precision.
        double nlen = System.Math.Sqrt((double)nx * nx + (double)ny * ny + (double)nz * nz);
        double slen = System.Math.Sqrt((double)sx * sx + (double)sy * sy + (double)sz * sz);
        if (nlen < MinStrikeLength || slen < MinStrikeLength) return false;
        double n0 = nx / nlen, n1 = ny / nlen, n2 = nz / nlen;
        double s0 = sx / slen, s1 = sy / slen, s2 = sz / slen;
        double dot = s0 * n0 + s1 * n1 + s2 * n2;
        // Removes the normal component: p = s - n(s·n). On a floor (normal 0,1,0), the slash
        // strike gives p = (-√½,0,0), which normalizes to (-1,0,0). The chop strike (0,-1,0) gives
        // p = 0 and is rejected.
        double px = s0 - n0 * dot, py = s1 - n1 * dot, pz = s2 - n2 * dot;
        double plen = System.Math.Sqrt(px * px + py * py + pz * pz);
        if (plen < MinProjectedStrike) return false;
        ux = (float)(px / plen); uy = (float)(py / plen); uz = (float)(pz / plen);
        return true;
    }

    /// <summary>
    /// Only this anchor grade can broaden to a static world probe. It deliberately excludes
    /// rigidbody/grabbable bodies, enemies, players and hazards.
    /// </summary>
    internal static bool IsStaticWorldAnchor(MarkAnchorTraits traits)
    {
        // ImpactSurface is required. Any one of the excluded traits disqualifies the anchor even
        // when ImpactSurface is set.
        return (traits & MarkAnchorTraits.ImpactSurface) != 0 &&
               (traits & (MarkAnchorTraits.Rigidbody | MarkAnchorTraits.Grabbable |
                          MarkAnchorTraits.Enemy | MarkAnchorTraits.Player |
                          MarkAnchorTraits.Hazard)) == 0;
    }

    /// <summary>
    /// Derives a probe origin/direction from the impact point and normal. Zero or non-finite
    /// normals fall back to +Y. The returned direction is exactly opposite the unit normal, so it
    /// is never zero.
    /// </summary>
    internal static void AnchorProbe(float px, float py, float pz,
                                     float nx, float ny, float nz,
                                     out float ox, out float oy, out float oz,
                                     out float dx, out float dy, out float dz)
    {
        double raw = System.Math.Sqrt((double)nx * nx + (double)ny * ny + (double)nz * nz);
        double ux, uy, uz;
        // IsFinite is needed because an infinite component gives an infinite raw length, which
        // would pass the length check.
        if (IsFinite(nx, ny, nz) && raw >= MinStrikeLength)
        {
            ux = nx / raw;
            uy = ny / raw;
            uz = nz / raw;
        }
        else
        {
            ux = 0d; uy = 1d; uz = 0d;
        }

        // The origin sits in front of the surface so the probe hits it from outside. For example,
        // point (0,0,0) with normal (0,2,0) gives origin (0,0.05,0) and direction (0,-1,0).
        ox = (float)(px + ux * AnchorProbeOffsetMetres);
        oy = (float)(py + uy * AnchorProbeOffsetMetres);
        oz = (float)(pz + uz * AnchorProbeOffsetMetres);
        dx = (float)(-ux);
        dy = (float)(-uy);
        dz = (float)(-uz);
    }

    /// <summary>
    /// Zeroes non-finite or near-zero strikes (shorter than <see cref="MinStrikeLength"/>), leaves
    /// vectors already within <see cref="UnitTolerance"/> of unit length untouched and normalizes
    /// everything else.
    /// </summary>
    internal static void SanitizeStrike(ref float x, ref float y, ref float z)
    {
        if (!IsFinite(x, y, z)) { x = 0f; y = 0f; z = 0f; return; }
        double len = System.Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        if (len < MinStrikeLength) { x = 0f; y = 0f; z = 0f; return; }
        // Skipping near-unit vectors avoids rounding drift from normalizing them again.
        if (System.Math.Abs(len - 1d) <= UnitTolerance) return;   // unit vectors stay bit-identical
        x = (float)(x / len); y = (float)(y / len); z = (float)(z / len);
    }

    private static bool IsFinite(float x, float y, float z) =>
        !float.IsNaN(x) && !float.IsInfinity(x) &&
        !float.IsNaN(y) && !float.IsInfinity(y) &&
        !float.IsNaN(z) && !float.IsInfinity(z);
}
