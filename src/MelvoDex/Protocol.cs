using System.Reflection;

namespace MelvoDex;

/// Literal names used by a host-save client.
internal static class SaveIdentityNames
{
    /// <summary>
    /// These message names must match character for character on both host and client.
    /// </summary>
    internal const string HostSaveRequestMessage = "ZENRIRIXHostSave.RequestServerRpc";

    internal const string HostSaveIdentityMessage = "ZENRIRIXHostSave.IdentityClientRpc";

    internal const string Es3IdentityKey = "MelvoDex_SaveIdentity";

    internal const string HostKeyPrefix = "HOST#";
}

/// <summary>
/// Load state of a mesh file: loaded, missing, or with a bad header.
/// </summary>
internal enum ZENRIRIXMeshFileStatus
{
    Loaded,
    Missing,
    BadMagic,
}
