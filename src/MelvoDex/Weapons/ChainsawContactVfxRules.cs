using System;

namespace MelvoDex.Weapons
{
    // The decisions behind the chainsaw's cut effect, with no Unity type in them:
    //   - one effect per surface family, with a time of its own
    //   - swapping surfaces stops the old effect and starts the new one
    //   - teardown either releases the effects at once or after they play out
    internal static class ChainsawContactVfxRules
    {
        /// <summary>
        /// These must match the asset names in the bundle.
        /// </summary>
        internal const string MetalPrefab = "ZENRIRIX_SawContact_Metal";
        internal const string ConcretePrefab = "ZENRIRIX_SawContact_Concrete";
        internal const string WoodPrefab = "ZENRIRIX_SawContact_Wood";

        internal const int MetalSlot = 0;
        internal const int ConcreteSlot = 1;
        internal const int WoodSlot = 2;
        /// <summary>
        /// Sizes the per-slot arrays and limits the bit masks to bits 0 to 2.
        /// </summary>
        internal const int SlotCount = 3;

        // Added to the cut interval before an effect without new contacts stops.
        internal const float StopSlackSeconds = 0.25f;

        /// <summary>
        /// For example, 0.05 s into a ramp the rate is at half.
        /// </summary>
        internal const float RampSeconds = 0.1f;
        internal const float MoveSeconds = 0.1f;

        internal const float NormalOffsetMetres = 0.01f;

        // How long a stopped effect's tail should take to play out.
        internal const float RushSeconds = 0.3f;

        // Used when the effect's own tail length is unknown.
        internal const float RushFallbackTailSeconds = 1.2f;
        /// <summary>
        /// For example, a 1.2 s tail runs at 1.2 / 0.3 = 4x. A 3 s tail would need 10x and is
        /// capped at 8x. A 0.2 s tail would give 0.67x and is raised to 1x.
        /// </summary>
        internal const float MaxRushSpeed = 8f;

        /// <summary>
        /// The order must follow the slot constants above.
        /// </summary>
        private static readonly string[] PrefabNames = { MetalPrefab, ConcretePrefab, WoodPrefab };

        // Metal and wood have their own effect; every other surface uses concrete.
        internal static int SlotFor(byte wireFamily)
        {
            if (wireFamily == 1)
            {
                return MetalSlot;
            }

            if (wireFamily == 2)
            {
                return WoodSlot;
            }

            return ConcreteSlot;
        }

        internal static string PrefabName(int slot)
        {
            return slot >= 0 && slot < SlotCount ? PrefabNames[slot] : ConcretePrefab;
        }

        // The longest a cut can go without the next one arriving: one cut
        // interval and the slack.
        internal static float HoldSeconds(float cutIntervalSeconds)
        {
            // For example, an interval of 0.5 s holds for 0.75 s. A NaN, zero or negative interval
            // holds for the slack alone, 0.25 s.
            float interval = IsFinite(cutIntervalSeconds) && cutIntervalSeconds > 0f
                ? cutIntervalSeconds
                : 0f;
            return interval + StopSlackSeconds;
        }

        // What a contact event means for the effect. `slot` is SlotFor's. For
        // Swap, `stoppedSlot` is the surface cut from; it is -1 otherwise.
        internal static ChainsawContactVfxCommand OnEvent(
            ref ChainsawContactVfxState state, float now, int slot, out int stoppedSlot)
        {
            // An out-of-range slot is treated as concrete.
            if (slot < 0 || slot >= SlotCount)
            {
                slot = ConcreteSlot;
            }

            stoppedSlot = -1;
            ChainsawContactVfxCommand command;
            if (state.LiveSlot < 0)
            {
                command = ChainsawContactVfxCommand.Start;
                state.StartedAt = now;
            }
            else if (state.LiveSlot == slot)
            {
                command = ChainsawContactVfxCommand.Move;
            }
            else
            {
                command = ChainsawContactVfxCommand.Swap;
                stoppedSlot = state.LiveSlot;
                state.StartedAt = now;
            }

            state.LiveSlot = slot;
            state.LastEventAt = now;
            // The slot now has a pooled effect that RetireDead must track.
            state.PooledMask |= 1 << slot;

            // A rented effect plays at normal speed again.
            state.RushedMask &= ~(1 << slot);
            // A new contact cancels any pending release, so RetireDead deactivates finished
            // effects rather than destroying them.
            state.ReleasePending = false;
            return command;
        }

        // The saw has not cut for `holdSeconds`. Pure, so the test drives time.
        internal static bool ShouldStop(
            in ChainsawContactVfxState state,
            float now,
            float holdSeconds)
        {
            // The comparison is strict, so exactly holdSeconds does not stop the effect. For
            // example, last contact at 1.0 with a 0.75 s hold stops at 1.8. A non-finite time
            // stops at once.
            return state.LiveSlot >= 0
                && (!IsFinite(now) || !IsFinite(state.LastEventAt) || now - state.LastEventAt > holdSeconds);
        }

        internal static ChainsawContactVfxStop ResolveStop(
            ref ChainsawContactVfxState state,
            float now,
            float holdSeconds,
            bool revving)
        {
            if (state.LiveSlot < 0)
            {
                return ChainsawContactVfxStop.None;
            }

            // Letting off the rev after it was seen stops the effect at once, without waiting for
            // the hold.
            if (state.RevSeen && !revving)
            {
                return ChainsawContactVfxStop.Stopped;
            }

            // RevSeen latches only while an effect is live, and Expire resets it.
            state.RevSeen |= revving;
            return ShouldStop(state, now, holdSeconds)
                ? ChainsawContactVfxStop.Expired
                : ChainsawContactVfxStop.None;
        }

        // Returns the slot that was stopped, so the caller can tell the
        // emitter to stop emitting, or -1 if there was no effect to stop.
        internal static int Release(ref ChainsawContactVfxState state)
        {
            int released = state.LiveSlot;
            if (released < 0)
            {
                return -1;
            }

            Expire(ref state);
            return released;
        }

        // The particles left on screen keep playing; nothing else is needed.
        internal static void Expire(ref ChainsawContactVfxState state)
        {
            // PooledMask, RushedMask and LastEventAt are left as they are, because pooled effects
            // may still be playing out.
            state.LiveSlot = -1;
            state.StartedAt = float.NegativeInfinity;
            state.RevSeen = false;
        }

        internal static void MarkRushed(ref ChainsawContactVfxState state, int slot)
        {
            if (slot >= 0 && slot < SlotCount)
            {
                state.RushedMask |= 1 << slot;
            }
        }

        internal static bool IsRushed(in ChainsawContactVfxState state, int slot)
        {
            return slot >= 0 && slot < SlotCount && (state.RushedMask & (1 << slot)) != 0;
        }

        internal static float RushSpeed(float tailSeconds)
        {
            float tail = IsFinite(tailSeconds) && tailSeconds > 0f
                ? tailSeconds
                : RushFallbackTailSeconds;
            float speed = tail / RushSeconds;
            return speed < 1f ? 1f : speed > MaxRushSpeed ? MaxRushSpeed : speed;
        }

        internal static float SimulationSpeed(in ChainsawContactVfxState state, int slot, float tailSeconds)
        {
            return IsRushed(state, slot) ? RushSpeed(tailSeconds) : 1f;
        }

        internal static float RampWeight(float now, float startedAt)
        {
            return Progress(now, startedAt, RampSeconds);
        }

        internal static float MoveWeight(float now, float movedAt)
        {
            return Progress(now, movedAt, MoveSeconds);
        }

        // The effect ends with its lifecycle. `StopThenRelease` lets pooled
        // effects play out before they are released; otherwise they are
        // released at once.
        internal static ChainsawContactVfxTeardown Teardown(
            ref ChainsawContactVfxState state,
            ChainsawContactVfxLifecycle lifecycle)
        {
            Expire(ref state);
            // LastEventAt is also cleared, so no earlier contact time survives the teardown.
            state.LastEventAt = float.NegativeInfinity;
            if (lifecycle == ChainsawContactVfxLifecycle.Unequipped
                || lifecycle == ChainsawContactVfxLifecycle.Scrapped)
            {
                // The masks stay set until Released runs, after the last particles are gone.
                state.ReleasePending = state.PooledMask != 0;
                return ChainsawContactVfxTeardown.StopThenRelease;
            }

            // The caller destroys every emitter, so the masks are cleared now.
            state.PooledMask = 0;
            state.RushedMask = 0;
            state.ReleasePending = false;
            return ChainsawContactVfxTeardown.ReleaseNow;
        }

        internal static void Released(ref ChainsawContactVfxState state)
        {
            state.PooledMask = 0;
            state.RushedMask = 0;
            state.ReleasePending = false;
        }

        // Where the particles go: the bar direction mirrored off the surface,
        // falling back to the surface normal where the mirror points into the
        // surface. With no normal they go up (+Y).
        internal static void EmitDirection(
            float barX, float barY, float barZ,
            float normalX, float normalY, float normalZ,
            out float x,
            out float y,
            out float z)
        {
            float normalLength = Length(normalX, normalY, normalZ);
            if (!IsFinite(normalLength) || normalLength < 1e-6f)
            {
                x = 0f;
                y = 1f;
                z = 0f;
                return;
            }

            float nx = normalX / normalLength;
            float ny = normalY / normalLength;
            float nz = normalZ / normalLength;
            x = nx;
            y = ny;
            z = nz;

            float barLength = Length(barX, barY, barZ);
            // With no bar direction, the result is the unit normal.
            if (!IsFinite(barLength) || barLength < 1e-6f)
            {
                return;
            }

            float ux = barX / barLength;
            float uy = barY / barLength;
            float uz = barZ / barLength;
            float dot = ux * nx + uy * ny + uz * nz;
            // Mirror of the bar off the surface: r = u - 2(u·n)n. For example, bar (0.707, -0.707,
            // 0) on a floor with normal (0, 1, 0) gives (0.707, 0.707, 0).
            float rx = ux - 2f * dot * nx;
            float ry = uy - 2f * dot * ny;
            float rz = uz - 2f * dot * nz;
            // r·n equals -u·n, so this falls back to the normal exactly when the bar already
            // points away from the surface.
            if (rx * nx + ry * ny + rz * nz < 0f)
            {
                return;
            }

            float length = Length(rx, ry, rz);
            if (length < 1e-6f)
            {
                return;
            }

            x = rx / length;
            y = ry / length;
            z = rz / length;
        }

        private static float Progress(float now, float from, float seconds)
        {
            // A non-finite time counts as finished at once.
            if (!IsFinite(now) || !IsFinite(from))
            {
                return 1f;
            }

            if (now <= from)
            {
                return 0f;
            }

            float p = (now - from) / seconds;
            return p < 1f ? p : 1f;
        }

        private static float Length(float x, float y, float z)
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
