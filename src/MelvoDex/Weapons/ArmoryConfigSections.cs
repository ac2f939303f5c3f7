namespace MelvoDex.Weapons
{
    // Config section names used by the armory's settings.
    internal static class ArmoryConfigSections
    {
        /// <summary>
        /// The section name follows the display name, so renaming a weapon moves its settings to a
        /// new section.
        /// </summary>
        internal static string Weapon(WeaponConfig config)
            => $"Weapon: {config.DisplayName}";
    }
}
