using System;
using System.Collections.Generic;

namespace MelvoDex;

/// <summary>
/// Identities reserved for fresh saves whose save file does not exist yet, keyed by save name
/// (case-insensitive). An entry stays until it is persisted into the save file or cleared.
/// </summary>
internal sealed class PendingSaveIdentityStore
{
    private readonly Dictionary<string, string> _pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal bool TryGet(string saveName, out string identity)
    {
        identity = null;
        return !string.IsNullOrWhiteSpace(saveName) && _pending.TryGetValue(saveName.Trim(), out identity);
    }

    /// <summary>Returns the pending identity for the save, reserving a new one ("N" guid) if none.</summary>
    internal bool TryGetOrCreate(string saveName, out string identity)
    {
        if (TryGet(saveName, out identity)) return true;
        if (string.IsNullOrWhiteSpace(saveName)) return false;
        identity = Guid.NewGuid().ToString("N");
        _pending[saveName.Trim()] = identity;
        return true;
    }

    /// <summary>The save file now holds the identity, so it is no longer pending.</summary>
    internal void MarkPersisted(string saveName)
    {
        if (!string.IsNullOrWhiteSpace(saveName)) _pending.Remove(saveName.Trim());
    }

    internal void Clear() => _pending.Clear();
}
