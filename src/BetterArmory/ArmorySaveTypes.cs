namespace BetterArmory;

/// <summary>Which save-data source this process has settled on.</summary>
internal enum ArmorySaveMode
{
    /// <summary>
    /// First member, so the default value means no source has been chosen yet.
    /// </summary>
    NotSettled,

    Api,

    /// <summary>BetterArmory's own standalone store.</summary>
    Standalone,

    Unavailable
}

/// <summary>
/// Which remote identity a BetterArmory host-save RPC uses.
/// </summary>
internal enum ArmoryHostIdentityChannel
{
    BetterArmory,
    Upgrades
}

/// <summary>Local-save choice for one holder.</summary>
internal enum ArmoryHostSaveScope
{
    UseLocalSave,
    UseHostKey,
    Pending
}
