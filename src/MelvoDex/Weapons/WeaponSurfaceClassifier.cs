using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Maps a hit collider to the game's footstep surface it belongs to: the index into
    /// StartOfRound.footstepSurfaces whose tag matches the collider's tag, -1 when none does.
    /// </summary>
    internal static class WeaponSurfaceClassifier
    {
        internal static int ResolveSurfaceIndex(Collider collider)
        {
            FootstepSurface[] surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
            if (collider == null || surfaces == null) return -1;
            string tag = collider.tag;
            for (int i = 0; i < surfaces.Length; i++)
            {
                if (surfaces[i] != null && surfaces[i].surfaceTag == tag) return i;
            }
            return -1;
        }

        /// <summary>The surface's tag; null for -1 or an index the surface list does not hold.</summary>
        internal static string SurfaceTag(int surfaceIndex) => Surface(surfaceIndex)?.surfaceTag;

        /// <summary>The game's own hit sound for the surface; null when there is none.</summary>
        internal static AudioClip HitSurfaceClip(int surfaceIndex) => Surface(surfaceIndex)?.hitSurfaceSFX;

        private static FootstepSurface Surface(int surfaceIndex)
        {
            FootstepSurface[] surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
            return surfaces != null && surfaceIndex >= 0 && surfaceIndex < surfaces.Length ? surfaces[surfaceIndex] : null;
        }
    }
}
