namespace MelvoDex.Weapons
{
    /// <summary>Where a melee weapon's clip comes from.</summary>
    internal enum MeleeClipSource : byte
    {
        /// <summary>A vanilla impact bank slot.</summary>
        Impact = 0,

        /// <summary>A modded clip resolved by name.</summary>
        ModdedCatalog = 1,

        /// <summary>A vanilla clip resolved by name.</summary>
        VanillaClip = 2
    }

    /// <summary>
    /// One playable reference: a vanilla impact slot, or a clip resolved by name. Immutable.
    /// </summary>
    internal readonly struct MeleeClipRef
    {
        public readonly MeleeClipSource Source;
        public readonly WeaponImpactSoundFamily Family;
        public readonly int Variant;

        /// <summary>The clip name of a knife ref; null for impact refs.</summary>
        public readonly string VanillaName;

        private MeleeClipRef(
            MeleeClipSource source,
            WeaponImpactSoundFamily family,
            int variant,
            string vanillaName,
            string name)
        {
            Source = source;
            Family = family;
            Variant = variant;
            VanillaName = vanillaName;
            Name = name;
        }

        /// <summary>
        /// An out-of-range variant still builds an impact ref, but its Name is empty.
        /// </summary>
        public static MeleeClipRef Impact(WeaponImpactSoundFamily family, int zeroBasedVariant)
        {
            return new MeleeClipRef(
                MeleeClipSource.Impact,
                family,
                zeroBasedVariant,
                null,
                zeroBasedVariant >= 0
                    && zeroBasedVariant < WeaponImpactAudioModel.VariantCount(family)
                    ? WeaponImpactAudioModel.AddressFor(family, zeroBasedVariant)
                    : string.Empty);
        }

        /// <summary>
        /// A null clip name leaves VanillaName null and makes Name empty. Family and variant are
        /// fixed at Concrete and 0.
        /// </summary>
        public static MeleeClipRef KnifeHit(string clipName)
        {
            return new MeleeClipRef(
                MeleeClipSource.ModdedCatalog,
                WeaponImpactSoundFamily.Concrete,
                0,
                clipName,
                clipName ?? string.Empty);
        }

        /// <summary>
        /// Same shape as KnifeHit, but resolved as a vanilla clip instead of a modded one.
        /// </summary>
        public static MeleeClipRef KnifeSwing(string clipName)
        {
            return new MeleeClipRef(
                MeleeClipSource.VanillaClip,
                WeaponImpactSoundFamily.Concrete,
                0,
                clipName,
                clipName ?? string.Empty);
        }

        /// <summary>
        /// Set only in the constructor. A default MeleeClipRef has a null Name and an Impact
        /// source.
        /// </summary>
        public string Name
        {
            get;
        }
    }

    /// <summary>One row of the melee sound table.</summary>
    internal sealed class MeleeAudioSet
    {
        public string WeaponId;

        /// <summary>Swing clips.</summary>
        public MeleeClipRef[] Swing;

        /// <summary>Swing pitch range.</summary>
        public float SwingPitchMin;
        /// <summary>
        /// Nothing here makes sure the minimum does not exceed the maximum.
        /// </summary>
        public float SwingPitchMax;

        /// <summary>Creature-hit clips.</summary>
        public MeleeClipRef[] Creature;
        public float CreaturePitchMin;
        public float CreaturePitchMax;

        /// <summary>World-hit banks for metal and wood surfaces.</summary>
        public WeaponImpactSoundFamily WorldMetal;
        public WeaponImpactSoundFamily WorldWood;

        /// <summary>World-hit pitch range.</summary>
        public float WorldPitchMin;
        public float WorldPitchMax;
    }
}
