namespace MelvoDex.Weapons
{
    // Pure, Unity/Harmony-free rules for shovel impact marks. Application
    // sites read the hit context and call in; these methods answer.
    internal static class ShovelMarkRules
    {
        // Message name for the hit relay.
        internal const string HitMessage = "ZENRIRIX_Shovel_Hit_v1";

        // Size of the hit message body in bytes.
        internal const int HitPayloadBytes = 47;

        internal const WeaponWorldContactKind Kind =
            WeaponWorldContactKind.MeleeBlunt;

        internal const int RoomLayer = 8;
        internal const int CollidersLayer = 11;
        // Bounded sphere cast for world candidates.
        internal const float CastSideOffsetMetres = -0.35f;
        internal const float CastRadiusMetres = 0.8f;
        internal const float CastDistanceMetres = 1.5f;
        internal const int MaxCastHits = 32;
        // Equality is blocked (single saved Linecast tolerance).
        internal const float LosToleranceMetres = 0.05f;
        // Bound on camera->context distance.
        internal const float MaxReachFromCameraMetres = 4f;
        internal const float MinRelayIntervalSeconds = 0.25f;
        // Contact family: 0 wood / 1 metal / 2 generic.
        internal const int WorldFamilyCount = 3;
        // Surface index: an opaque 16-bit identity the applier resolves
        // against its own palette; -1 is the neutral unknown.
        internal const short UnknownSurface = -1;
        internal const int MaxTrackedSenders = 64;

        // Candid-hit acceptance: room or colliders layer, never a trigger,
        // in front of the hitter (non-zero forward distance).
        internal static bool IsWorldCandidate(
            int layer, bool isTrigger, float distance)
        {
            // Zero distance, as Unity reports for a cast starting inside a collider, is refused.
            return !isTrigger &&
                (layer == RoomLayer || layer == CollidersLayer) &&
                distance > 0f;
        }

        internal static bool IsLineOfSightBlocked(
            bool linecastHit, bool hitIsTarget,
            float blockDistance, float lineLength)
        {
            // Example: on a 2 m line, a block at 1.96 m is not blocking and one at 1.94 m is. A
            // NaN block distance counts as blocking.
            return linecastHit && !hitIsTarget
                && !(blockDistance >= lineLength - LosToleranceMetres);
        }

        // A point vanilla would find hittable itself skips the world record,
        // so the hitter damages through the vanilla path.
        internal static bool IsVanillaHittable(
            int layer, bool hasHittable, bool isHolder,
            bool pointIsZero, bool linecastHit)
        {
            // Room and colliders layers are never vanilla-hittable, and neither is the holder.
            return layer != RoomLayer && layer != CollidersLayer
                && hasHittable && !isHolder
                && (pointIsZero || !linecastHit);
        }

        // World record and damage path are disjoint: nothing world for a
        // vanilla-hittable spot.
        internal static bool ShouldMarkWorld(
            bool worldHitChosen, bool anyVanillaHittable)
        {
            return worldHitChosen && !anyVanillaHittable;
        }

        // Index of the nearest accepted world candidate among the first
        // `count` cast hits, -1 when none qualifies.
        internal static int SelectNearest(
            ShovelHitCandidate[] candidates, int count)
        {
            if (candidates == null) return -1;
            // Count is clamped to the array. A zero or negative count gives -1.
            if (count > candidates.Length) count = candidates.Length;
            int best = -1;
            float bestDistance = 0f;
            for (int i = 0; i < count; i++)
            {
                ShovelHitCandidate hit = candidates[i];
                if (hit.Rejected ||
                    !IsWorldCandidate(hit.Layer, hit.IsTrigger, hit.Distance))
                    continue;
                // Strict less-than keeps the first of equal distances.
                if (best < 0 || hit.Distance < bestDistance)
                {
                    best = i;
                    bestDistance = hit.Distance;
                }
            }
            return best;
        }

        // Out-of-range surface indices travel as the unknown surface.
        internal static short ToWireSurface(int surfaceIndex)
        {
            // -1 passes through. Anything below it or beyond short.MaxValue becomes unknown.
            if (surfaceIndex < UnknownSurface || surfaceIndex > short.MaxValue)
                return UnknownSurface;
            return (short)surfaceIndex;
        }

        // Cleans a received mark in place. False when the point is not
        // finite; a zero normal falls back to up, unknown surfaces and
        // families to their defaults.
        internal static bool Sanitize(
            ref float px, ref float py, ref float pz,
            ref float nx, ref float ny, ref float nz,
            ref float sx, ref float sy, ref float sz,
            ref short surfaceIndex, ref byte family, int surfaceCount)
        {
            if (!IsFinite(px) || !IsFinite(py) || !IsFinite(pz))
                return false;
            MeleeMarkRules.SanitizeStrike(ref nx, ref ny, ref nz);
            // Checked after sanitizing, so a normal left at zero becomes up.
            if (nx == 0f && ny == 0f && nz == 0f)
                ny = 1f;
            MeleeMarkRules.SanitizeStrike(ref sx, ref sy, ref sz);
            // A surface count of 0 turns every non-negative index into unknown.
            if (surfaceIndex < UnknownSurface || surfaceIndex >= surfaceCount)
                surfaceIndex = UnknownSurface;
            // A family of 3 or more becomes 0.
            if (family >= WorldFamilyCount)
                family = 0;
            return true;
        }

        // The relay skips the sender and the server itself.
        internal static bool ShouldRelayTo(
            ulong target, ulong sender, ulong server)
        {
            return target != sender && target != server;
        }

        internal static bool IsWithinReach(
            float px, float py, float pz,
            float cx, float cy, float cz)
        {
            // Computed in double so squaring large coordinates stays finite. A NaN coordinate
            // fails the comparison. Exactly 4 m is within reach.
            double dx = (double)px - cx;
            double dy = (double)py - cy;
            double dz = (double)pz - cz;
            double reach = MaxReachFromCameraMetres;
            return dx * dx + dy * dy + dz * dz <= reach * reach;
        }

        internal static bool IsIntervalElapsed(
            bool hasPrevious, float previousSeconds, float nowSeconds)
        {
            // A sender's first message always passes. The interval is inclusive at 0.25 s.
            return !hasPrevious
                || nowSeconds - previousSeconds >= MinRelayIntervalSeconds;
        }

        // A new sender arriving at a full table clears it.
        internal static bool ShouldClearSenderTable(
            bool senderKnown, int trackedSenders)
        {
            // Only an unknown sender clears a full table, so known senders keep updating it.
            return !senderKnown && trackedSenders >= MaxTrackedSenders;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
