using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>One predicted shot handed across at a cap boundary.
    /// Immutable facts only: no engine objects or arrays cross this
    /// boundary.</summary>
    internal readonly struct ShotRedirect
    {
        /// <summary>Stable id of the shot this came from; the redirect
        /// key.</summary>
        internal readonly ulong SourceId;
        /// <summary>Capped entry crossing.</summary>
        internal readonly byte Entry;
        /// <summary>World distance this projection consumed before the
        /// cap.</summary>
        internal readonly float Consumed;
        /// <summary>Crossing point.</summary>
        internal readonly Vector3 EntryPoint;
        /// <summary>Resume origin of the continuing path.</summary>
        internal readonly Vector3 ExitOrigin;
        /// <summary>The path's continuing direction.</summary>
        internal readonly Vector3 ExitDirection;

        /// <summary>
        /// All fields are readonly and set only here, so a redirect cannot change after it is
        /// built. Values are stored as given, with no range or finiteness checks.
        /// </summary>
        internal ShotRedirect(ulong sourceId, byte entry, float consumed,
            Vector3 entryPoint, Vector3 exitOrigin, Vector3 exitDirection)
        {
            SourceId = sourceId;
            Entry = entry;
            Consumed = consumed;
            EntryPoint = entryPoint;
            ExitOrigin = exitOrigin;
            ExitDirection = exitDirection;
        }
    }
}
