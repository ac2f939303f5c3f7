using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    // One scrap moon: a display name, the names that identify it, and its
    // descriptor tags. Plain sealed class with no Unity, Harmony, or BepInEx
    // references.
    internal sealed class ScrapMoon
    {
        internal ScrapMoon(
            string displayName,
            IReadOnlyList<string> names,
            IReadOnlyList<string> tags)
        {
            // Null arguments become empty, so the properties never return null.
            DisplayName = displayName ?? string.Empty;
            Names = names ?? Array.Empty<string>();
            Tags = tags ?? Array.Empty<string>();
        }

        internal string DisplayName { get; }
        internal IReadOnlyList<string> Names { get; }
        internal IReadOnlyList<string> Tags { get; }

        // Strips a leading level number from a planet name ("54 Example"
        // becomes "Example"). Only <digits><whitespace><non-empty rest> is
        // stripped; the trimmed name is returned unchanged otherwise, and
        // null is passed through.
        internal static string StripLevelNumber(string planetName)
        {
            // Null stays null rather than becoming empty.
            if (planetName == null) return null;
            string name = planetName.Trim();
            int idx = 0;
            while (idx < name.Length &&
                   name[idx] >= '0' && name[idx] <= '9')
                idx++;
            // Only ASCII digits count. "54", "54Example" and "Example" come back unchanged.
            // Trimming first means "54 " is kept as "54".
            if (idx == 0 || idx == name.Length || !Char.IsWhiteSpace(name[idx]))
                return name;
            // "54   Example" gives "Example".
            return name.Substring(idx).TrimStart();
        }
    }
}
