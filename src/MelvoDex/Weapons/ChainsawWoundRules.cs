using System;

namespace MelvoDex.Weapons
{
    /// <summary>The plan for ONE wound-feed event the cut produced.</summary>
    internal readonly struct ChainsawWoundStep
    {
        /// <summary>
        /// EndReason, when not null, closes the open wound under that reason first; Open then opens
        /// a fresh one at the cut. The default step, with a null reason and all flags false, does
        /// nothing.
        /// </summary>
        internal readonly string EndReason;
        internal readonly bool Pulse;
        internal readonly bool SlashOnly;
        internal readonly bool Open;
        internal ChainsawWoundStep(string endReason, bool pulse, bool slashOnly, bool open)
        {
            EndReason = endReason;
            Pulse = pulse;
            SlashOnly = slashOnly;
            Open = open;
        }
    }

    /// <summary>The single body's growing WOUND: while the chainsaw's cut
    /// keeps touching ONE enemy, that body keeps one open bleed source at
    /// the cut until it dies, the cut moves off, the enemy goes away, the
    /// chainsaw is released, or the cut has gone quiet for a while.
    ///
    /// This file is the wound surface's PURE core: the plan vocabulary, the
    /// tick/end decisions, the stream-key packing for the rev loop's own
    /// stream, the wound direction, and the weapon-swing key. All of it is
    /// testable without the game runtime.
    internal static class ChainsawWoundRules
    {
        // Starting shaping values.
        internal const float WoundScale = 1f;
        internal const float MarkScale = 1f;
        internal const float SlashScale = 1f;
        internal const float PulseIntensity = 1f;
        /// <summary>Metres of cut travel that still counts as "the same spot".
        /// Within this distance the wound pulses in place; beyond it the
        /// wound is closed and reopened.</summary>
        internal const float MoveDistanceMetres = 0.3f;
        /// <summary>Normal bias toward the outward side (mid of body normal and
        /// cut direction) — gore flies the way the contact pushes, not just
        /// straight out of the surface.</summary>
        internal const float OutwardBias = 0.5f;
        internal const string Label = "chainsaw";

        // Distinct end-reason texts so a host's diagnostics line reads truthful.
        private const string ReasonMoved = "moved";
        private const string ReasonEnemyChanged = "enemy-changed";
        private const string ReasonHolderChanged = "holder-changed";
        private const string ReasonEnemyGone = "enemy-gone";
        private const string ReasonEnemyDead = "enemy-dead";
        private const string ReasonUnequipped = "unequipped";
        private const string ReasonExpired = "expired";
        private const string ReasonStopped = "stopped";
        private const string ReasonReleased = "released";

        // Stream-key salt for the player-victim swing — keeps its key
        // distinct from the rev loop's wound key for the same weapon.
        private const int PlayerSlashSalt = 1511506142;
        // Minimum meaningful vector length.
        private const float DegenerateLength = 1e-6f;

        /// <summary>How long the wound lingers after a cut event before it
        /// closes: the cut has to go quiet this long. Scales with the
        /// chainsaw load line so slower starts linger proportionally
        /// longer.</summary>
        internal static float LingerSeconds(float cutIntervalSeconds)
        {
            // The linger time is the audio load-release tail for this cut interval, so changing
            // that rule also changes how long a quiet wound stays open.
            return ChainsawAudioRules.LoadReleaseSeconds(cutIntervalSeconds);
        }

        /// <summary>Which body-bleed transport a wound source will actually
        /// get right now. The wound API is preferred; the per-body stream API
        /// is only a fallback.</summary>
        internal static ChainsawBloodRoute ResolveBloodRoute(bool bleeds, bool woundApi, bool streamApi)
        {
            // Without bleeding nothing is routed, even when both APIs exist. With bleeding the
            // wound API wins whenever it is present, and the stream is used only when it alone
            // exists.
            if (!bleeds)
            {
                return ChainsawBloodRoute.None;
            }
            if (woundApi)
            {
                return ChainsawBloodRoute.Wound;
            }
            if (!streamApi)
            {
                return ChainsawBloodRoute.None;
            }
            return ChainsawBloodRoute.Stream;
        }

        /// <summary>What the next weapon tick should do, decided purely from
        /// world facts. The priority order is the contract:
        ///   1. dead body            -> skip (final death burst owns it)
        ///   2. nothing open         -> begin at the cut
        ///   3. different enemy      -> replace (close &amp; reopen at the cut),
        ///                              or keep while the open enemy is held
        ///   4. different holder     -> replace (a new player/AI owns it)
        ///   5. same enemy+holder:   same anchor (within 30 cm) -> fresh cut
        ///      pulse; moved -> replace. IsFinite(NaN) → Move.</summary>
        internal static ChainsawWoundTick ResolveWoundTick(bool open, bool enemyDead, bool sameEnemy, bool sameHolder, bool openEnemyHeld, bool sameAnchor, float moveDistance)
        {
            // A dead body is skipped before the open check, so no wound is ever begun or pulsed on
            // a corpse.
            if (enemyDead)
            {
                return ChainsawWoundTick.Skip;
            }
            if (!open)
            {
                return ChainsawWoundTick.Begin;
            }
            if (!sameEnemy)
            {
                return openEnemyHeld ? ChainsawWoundTick.Keep : ChainsawWoundTick.ReplaceEnemy;
            }
            if (!sameHolder)
            {
                return ChainsawWoundTick.ReplaceHolder;
            }
            if (sameAnchor)
            {
                return ChainsawWoundTick.Pulse;
            }
            // Not-sameAnchor covers non-finite too: treat it as a move.
            return sameAnchor || ChainsawRules.IsFinite(moveDistance) && moveDistance <= MoveDistanceMetres
                ? ChainsawWoundTick.Pulse
                : ChainsawWoundTick.Move;
        }

        /// <summary>Whether an open wound should close this tick, and why first.
        /// Order: enemy or anchor gone -> EnemyGone, body dead -> EnemyDead,
        /// different holder -> HolderChanged, weapon not equipped -> Unequipped,
        /// rev stopped -> Stopped, no cut event for the linger time -> Expired,
        /// else None (keep bleeding).</summary>
        internal static ChainsawWoundEnd ResolveWoundEnd(bool enemyPresent, bool anchorPresent, bool enemyDead, bool sameHolder, bool equipped, bool revStopped, float now, float lastEventAt, float cutIntervalSeconds)
        {
            // The first match wins: a missing enemy or anchor reports EnemyGone even when the body
            // is also dead. Expiry is checked only after every other reason has passed.
            if (!enemyPresent || !anchorPresent)
            {
                return ChainsawWoundEnd.EnemyGone;
            }
            if (enemyDead)
            {
                return ChainsawWoundEnd.EnemyDead;
            }
            if (!sameHolder)
            {
                return ChainsawWoundEnd.HolderChanged;
            }
            if (!equipped)
            {
                return ChainsawWoundEnd.Unequipped;
            }
            if (revStopped)
            {
                return ChainsawWoundEnd.Stopped;
            }
            return IsWoundExpired(now, lastEventAt, cutIntervalSeconds) ? ChainsawWoundEnd.Expired : ChainsawWoundEnd.None;
        }

        /// <summary>Timeout-only expiry: the cut has gone quiet for a whole
        /// reload-tail. NaN/Infinity/never-cut all read as expired (close).</summary>
        internal static bool IsWoundExpired(float now, float lastEventAt, float cutIntervalSeconds)
        {
            // A NaN or infinite clock, or a negative last-event time (read as never cut), closes
            // the wound rather than leaving it open forever.
            if (!ChainsawRules.IsFinite(now) || !ChainsawRules.IsFinite(lastEventAt) || lastEventAt < 0f)
            {
                return true;
            }
            // The comparison is strictly greater, so a gap exactly equal to the linger time keeps
            // the wound open. Example: with a linger of 0.5 s and the last cut at 10.0, the wound
            // is still open at 10.5 and closed at 10.51.
            return now - lastEventAt > LingerSeconds(cutIntervalSeconds);
        }

        // ---- label constants (consumers read these, never raw strings) ----

        internal static string TickReason(ChainsawWoundTick tick)
        {
            switch (tick)
            {
                case ChainsawWoundTick.Move: return ReasonMoved;
                case ChainsawWoundTick.ReplaceEnemy: return ReasonEnemyChanged;
                case ChainsawWoundTick.ReplaceHolder: return ReasonHolderChanged;
                default: return null;
            }
        }

        /// <summary>What one cut event does to the wound, as data:
        /// Begin = open, Pulse = a refresh in place, Keep = keep open on the
        /// old spot with a slash-only feed, Move/Replace = close with the tick's
        /// reason and reopen; anything else does nothing.</summary>
        internal static ChainsawWoundStep PlanWoundEvent(ChainsawWoundTick tick)
        {
            switch (tick)
            {
                case ChainsawWoundTick.Begin:
                    return new ChainsawWoundStep(null, false, false, true);
                case ChainsawWoundTick.Pulse:
                    // Inside the 30 cm gate the anchor is still the same
                    // spot: pulse in place and leave the open wound intact.
                    return new ChainsawWoundStep(null, true, false, false);
                case ChainsawWoundTick.Keep:
                    // Keep the wound open at its last anchor and only feed
                    // the slash along the current cut.
                    return new ChainsawWoundStep(null, false, true, false);
                case ChainsawWoundTick.Move:
                case ChainsawWoundTick.ReplaceEnemy:
                case ChainsawWoundTick.ReplaceHolder:
                    return new ChainsawWoundStep(TickReason(tick), false, false, true);
                default:
                    // Skip and any unlisted tick return the do-nothing default step.
                    return default(ChainsawWoundStep);
            }
        }

        /// <summary>
        /// HolderChanged reads the same text as the ReplaceHolder tick reason. None and unlisted
        /// ends give null.
        /// </summary>
        internal static string EndReason(ChainsawWoundEnd end)
        {
            switch (end)
            {
                case ChainsawWoundEnd.EnemyGone: return ReasonEnemyGone;
                case ChainsawWoundEnd.EnemyDead: return ReasonEnemyDead;
                case ChainsawWoundEnd.HolderChanged: return ReasonHolderChanged;
                case ChainsawWoundEnd.Unequipped: return ReasonUnequipped;
                case ChainsawWoundEnd.Expired: return ReasonExpired;
                case ChainsawWoundEnd.Stopped: return ReasonStopped;
                case ChainsawWoundEnd.Released: return ReasonReleased;
                default: return null;
            }
        }

        /// <summary>Stream key for the rev loop's wound stream. Reuses the
        /// spray stream's weapon+enemy packing.</summary>
        internal static int WoundKey(ulong weaponId, ulong enemyId)
        {
            // The wound key is the spray stream key for the same weapon and enemy, so changing
            // either packing changes both.
            return ChainsawContactRules.SprayStreamKey(weaponId, enemyId);
        }

        /// <summary>The weapon's bleed-source key for the slash at a
        /// player victim: the wound packing of the victim's client id,
        /// salted (and never 0). Deterministic, so a second swing at the
        /// same victim yields the same key.</summary>
        internal static int PlayerSlashKey(ulong weaponId, ulong victimClientId)
        {
            int hash = WoundKey(weaponId, victimClientId) ^ PlayerSlashSalt;
            // XOR with the salt gives 0 only when the wound key equals the salt. That case maps to
            // a fixed non-zero key, so 0 never comes out.
            return hash == 0 ? -1511506143 : hash;
        }

        /// <summary>The wound's direction from a body-normal ANCHOR: the cut
        /// direction, reflected so it never digs INTO the body, plus half the
        /// normal (bias 0.5), then normalized. A degenerate/non-finite normal
        /// falls back to world up; a degenerate cut collapses the direction to
        /// the normal alone.</summary>
        internal static void WoundDirection(float cutX, float cutY, float cutZ,
            float normalX, float normalY, float normalZ,
            out float x, out float y, out float z)
        {
            float nx = normalX, ny = normalY, nz = normalZ;
            // A missing or degenerate normal falls back to world up, so the result is always a
            // finite unit vector.
            if (!TryNormalize(ref nx, ref ny, ref nz))
            {
                nx = 0f; ny = 1f; nz = 0f;
            }

            x = nx; y = ny; z = nz;

            float cx = cutX, cy = cutY, cz = cutZ;
            if (!TryNormalize(ref cx, ref cy, ref cz))
            {
                return;
            }
            float dot = cx * nx + cy * ny + cz * nz;
            // The cut is reflected across the surface plane (c − 2(c·n)n) only when it points into
            // the body. The inward part flips outward and the sideways part stays. Example: normal
            // (0,1,0) and cut (0,−1,0) reflect to (0,1,0).
            if (dot < 0f)
            {
                cx -= 2f * dot * nx;
                cy -= 2f * dot * ny;
                cz -= 2f * dot * nz;
            }
            // Adding half the normal tilts the outward cut toward the surface. Example: cut
            // (1,0,0) with normal (0,1,0) gives (1,0.5,0), which normalizes to about
            // (0.894,0.447,0).
            float bx = cx + OutwardBias * nx;
            float by = cy + OutwardBias * ny;
            float bz = cz + OutwardBias * nz;
            if (!TryNormalize(ref bx, ref by, ref bz))
            {
                return;
            }
            x = bx; y = by; z = bz;
        }

        private static bool TryNormalize(ref float x, ref float y, ref float z)
        {
            if (!ChainsawRules.IsFinite(x) || !ChainsawRules.IsFinite(y) || !ChainsawRules.IsFinite(z))
            {
                return false;
            }
            // Dividing by the largest component first keeps the squares from overflowing or
            // underflowing. Example: (3e20,4e20,0) scales to (0.75,1,0), length 1.25, result
            // (0.6,0.8,0). Squaring 4e20 directly would overflow a float.
            float scale = Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z)));
            if (scale == 0f)
            {
                return false;
            }
            float qx = x / scale, qy = y / scale, qz = z / scale;
            float length = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz);
            // scale * length is the true length. Anything shorter than 1e-6 counts as degenerate
            // and returns false with the inputs untouched.
            if (scale * length < DegenerateLength)
            {
                return false;
            }
            x = qx / length; y = qy / length; z = qz / length;
            return true;
        }
    }
}
