using System;

namespace MelvoDex.Weapons;

/// <summary>
/// Pure melee contact-audio policy, unity-free so the test project links it
/// standalone alongside <see cref="WeaponImpactAudioModel"/> (which this delegates to for
/// variant counts).
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><b>Variant: deterministic, seed-anchored, clock-free.</b> The variant is a pure
///   function of the weapon's network id, the sample serial and the audio class, so every
///   recipient computes the same choice. <see cref="Take"/> is the <em>single</em> helper every
///   path uses.</item>
///   <item><b>Pitch: bounded, unclocked, per-impact.</b> It is anchored to the same integers as
///   the variant (with its own salt), so every recipient recomputes one decision per impact
///   without depending on time.</item>
/// </list>
/// </remarks>
internal static class MeleeImpactAudioRules
{
    /// <summary>Lower bound of the bounded pitch band.</summary>
    internal const float MinPitch = 0.85f;

    /// <summary>Upper bound of the bounded pitch band.</summary>
    internal const float MaxPitch = 1.15f;

    /// <summary>Distinguishes the swing *take* from its *pitch* for the same serial.</summary>
    private const uint TakeSalt = 0x54414B45; // 'TAKE'
    /// <summary>
    /// Differs from TakeSalt so the take and the pitch for one serial come from separate draws.
    /// Every peer must use the same salts, or peers hear different results for the same impact.
    /// </summary>
    private const uint PitchSalt = 0x50544348; // 'PTCH'

    /// <summary>The vanilla knife hit clip names.</summary>
    internal static readonly string[] VanillaKnifeHitNames = { "KnifeStab", "KnifeStab2" };

    internal static readonly string[] VanillaKnifeSwingNames =
    {
        "SwingKnife", "SwingKnife2", "SwingKnife3",
    };

    /// <summary>
    /// Vanilla shovel swing, hit and surface-hit clip names.
    /// </summary>
    internal static readonly string[] ShovelClipNames =
    {
        "ShovelSwing", "ShovelHitDefault", "ShovelHitDefault2", "ShovelReelUp",
        "HitDirt", "HitMetal", "HitWood", "HitCarpet", "HitWater",
    };

    /// <summary>
    /// Looked up by ordinal WeaponId and the first match wins, so a duplicate id would shadow the
    /// later entry. Pitch bounds outside MinPitch..MaxPitch are clamped when drawn.
    /// </summary>
    internal static readonly MeleeAudioSet[] Sets =
    {
        new MeleeAudioSet
        {
            WeaponId = "fireaxe",
            Swing = new[] { MeleeClipRef.KnifeSwing("SwingKnife") },
            SwingPitchMin = MinPitch, SwingPitchMax = 0.92f,
            Creature = new[]
            {
                MeleeClipRef.Impact(WeaponImpactSoundFamily.Soft, 1),
                MeleeClipRef.Impact(WeaponImpactSoundFamily.Soft, 2),
                MeleeClipRef.Impact(WeaponImpactSoundFamily.Soft, 3),
            },
            CreaturePitchMin = MinPitch, CreaturePitchMax = 0.95f,
            WorldMetal = WeaponImpactSoundFamily.Metal, WorldWood = WeaponImpactSoundFamily.Wood,
            WorldPitchMin = MinPitch, WorldPitchMax = 0.95f,
        },
        new MeleeAudioSet
        {
            WeaponId = "crowbar",
            Swing = new[]
            {
                MeleeClipRef.KnifeSwing("SwingKnife"), MeleeClipRef.KnifeSwing("SwingKnife3"),
            },
            SwingPitchMin = 0.92f, SwingPitchMax = 1f,
            Creature = new[]
            {
                MeleeClipRef.Impact(WeaponImpactSoundFamily.General, 1),
                MeleeClipRef.Impact(WeaponImpactSoundFamily.General, 3),
                MeleeClipRef.Impact(WeaponImpactSoundFamily.General, 4),
            },
            CreaturePitchMin = 0.92f, CreaturePitchMax = 1.02f,
            WorldMetal = WeaponImpactSoundFamily.Metal, WorldWood = WeaponImpactSoundFamily.Wood,
            WorldPitchMin = 0.95f, WorldPitchMax = 1.08f,
        },
        new MeleeAudioSet
        {
            WeaponId = "machete",
            Swing = new[]
            {
                MeleeClipRef.KnifeSwing("SwingKnife2"),
                MeleeClipRef.KnifeSwing("SwingKnife3"),
            },
            SwingPitchMin = 1.02f, SwingPitchMax = MaxPitch,
            Creature = new[]
            {
                MeleeClipRef.KnifeHit("KnifeStab"), MeleeClipRef.KnifeHit("KnifeStab2"),
            },
            CreaturePitchMin = 1f, CreaturePitchMax = 1.12f,
            WorldMetal = WeaponImpactSoundFamily.Tinplate, WorldWood = WeaponImpactSoundFamily.Wood,
            WorldPitchMin = 1.05f, WorldPitchMax = MaxPitch,
        },
    };

    /// <summary>
    /// The weapon's own bank, if it has one; <c>null</c> for a weapon with no bank.
    /// </summary>
    internal static MeleeAudioSet For(string weaponId)
    {
        // A null id is treated like an unknown weapon: no bank.
        if (weaponId == null) return null;
        for (int i = 0; i < Sets.Length; i++)
        {
            if (string.Equals(Sets[i].WeaponId, weaponId, StringComparison.Ordinal))
                return Sets[i];
        }
        return null;
    }

    /// <summary>
    /// The single selection helper. The variant is an integer finalizer over the
    /// weapon's network id and sample serial plus a salt, so no value depends on
    /// <c>Time.time</c>.
    /// </summary>
    internal static int Take(ulong weaponNetworkObjectId, ushort serial, MeleeAudioClass cls, int count)
    {
        // An empty pool yields -1, so callers must check for it before using the result as an
        // index.
        if (count <= 0) return -1;
        // The result is always in [0, count). For example, count 3 gives 0, 1 or 2.
        return (int)(Mix(Seed(weaponNetworkObjectId, TakeSalt), Key(serial, cls)) % (uint)count);
    }

    /// <summary>
    /// A bounded per-impact pitch, linearly placed between the clamped band bounds.
    /// </summary>
    internal static float Pitch(ulong weaponNetworkObjectId, ushort serial,
                                MeleeAudioClass cls, float min, float max)
    {
        // Bounds are clamped into the global band, so a set can never push pitch outside
        // 0.85..1.15.
        float low = BandBound(min);
        float high = BandBound(max);
        // Reversed bounds are swapped, not rejected. For example, min 1.1 and max 0.9 give the
        // band 0.9..1.1.
        if (low > high)
        {
            float swap = low;
            low = high;
            high = swap;
        }

        uint draw = Mix(Seed(weaponNetworkObjectId, PitchSalt),
                        Key(serial, cls));
        // Unit-interval map from a 32-bit integer. The divisor is 2^32 rather than 2^32 - 1,
        // so the upper endpoint is never produced.
        double unit = draw / 4294967296.0;
        // Example: low 0.85, high 0.92 and draw 2^31 give unit 0.5 and pitch 0.885.
        return (float)(low + (high - low) * unit);
    }

    /// <summary>
    /// The world-impact family a melee positioned-sound carries: the weapon's own bank for the
    /// metal and wood wire families when it has one, else the tag's family unchanged.
    /// </summary>
    internal static WeaponImpactSoundFamily WorldFamily(MeleeAudioSet set,
                                                         WeaponWorldImpactFamily wire,
                                                         WeaponImpactSoundFamily tagFamily)
    {
        // A weapon without a bank keeps the surface tag's family.
        if (set == null) return tagFamily;
        switch (wire)
        {
            case WeaponWorldImpactFamily.Metal: return set.WorldMetal;
            case WeaponWorldImpactFamily.Wood: return set.WorldWood;
            // Only the metal and wood wire families are remapped by a bank.
            default: return tagFamily;
        }
    }

    /// <summary>The deterministic world-bank draw.</summary>
    internal static int WorldVariant(ulong weaponNetworkObjectId, ushort serial,
                                      WeaponImpactSoundFamily family) =>
        Take(weaponNetworkObjectId, serial, MeleeAudioClass.World,
             WeaponImpactAudioModel.VariantCount(family));

    private static float BandBound(float value)
    {
        // A NaN or infinite bound becomes 1, which lies inside the band. If both bounds are
        // non-finite, pitch is exactly 1.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
        return value < MinPitch ? MinPitch
            : value > MaxPitch ? MaxPitch
            : value;
    }

    /// <summary>
    /// Folds both 32-bit halves of the id, so ids that differ only in the high half still get
    /// different seeds. For example, id 0x1_00000005 folds to 5 ^ 1 ^ salt.
    /// </summary>
    private static uint Seed(ulong weaponNetworkObjectId, uint salt) =>
        unchecked((uint)weaponNetworkObjectId
                  ^ (uint)(weaponNetworkObjectId >> 32)
                  ^ salt);

    /// <summary>
    /// Serial fills bits 0-15 and class fills bits 16-23, so the same serial in different classes
    /// gives different keys. For example, serial 7 with class 2 gives 0x00020007. Class values
    /// above 255 are truncated by the byte cast.
    /// </summary>
    private static uint Key(ushort serial, MeleeAudioClass cls) =>
        unchecked(serial | ((uint)(byte)cls << 16));

    /// <summary>SplitMix32-style avalanche.</summary>
    private static uint Mix(uint a, uint b)
    {
        // Integer-only arithmetic wrapping mod 2^32 keeps the result bit-identical on every peer,
        // which float math would not guarantee.
        uint z = unchecked(a ^ (b * 0x9E3779B9u));
        z = unchecked((z ^ (z >> 15)) * 0x2C1B3C6Du);
        z = unchecked((z ^ (z >> 12)) * 0x297A2D39u);
        return z ^ (z >> 15);
    }
}
