namespace MelvoDex;

/// <summary>
/// A save slot's file name, whether its file status is known and the file exists, and its live key.
/// </summary>
internal readonly struct SaveSlotSnapshot
{
    internal readonly string SaveFileName;
    internal readonly bool StatusKnown;
    internal readonly bool FileExists;
    internal readonly string LiveKey;

    /// <summary>
    /// All fields are set only here. default(SaveSlotSnapshot) has null strings and both flags
    /// false.
    /// </summary>
    internal SaveSlotSnapshot(string saveFileName, bool statusKnown, bool fileExists, string liveKey)
    {
        SaveFileName = saveFileName;
        StatusKnown = statusKnown;
        FileExists = fileExists;
        LiveKey = liveKey;
    }
}
