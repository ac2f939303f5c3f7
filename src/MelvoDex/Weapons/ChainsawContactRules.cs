using System;

namespace MelvoDex.Weapons
{
    /// <summary>Chainsaw contact-feel logic — pure math, no engine types.</summary>
    internal static class ChainsawContactRules
    {
        // ---- Cut route ---------------------------------------------------
        /// <summary>World-contact family used for chainsaw cuts.</summary>
        internal const WeaponWorldContactKind WorldContactKind =
            WeaponWorldContactKind.MeleeChop;

        /// <summary>FP bar end world depth along the rear view line, while the chain is moving.</summary>
        internal const float FpBarTipDepthRevMetres = 1.302f;

        /// <summary>Same, while the bar is idling.</summary>
        internal const float FpBarTipDepthIdleMetres = 1.366f;

        // ---- Bite reactions ----------------------------------------------
        // Attack leans in faster than release.

        internal const float BiteAttackSeconds = 0.05f;
        internal const float BiteReleaseSeconds = 0.18f;
        internal const float BitePulseDecaySeconds = 0.08f;

        /// <summary>Depth the bite crosses past the contact point.</summary>
        internal const float BiteSinkMetres = 0.03f;

        internal const float BitePushMaxMetres = 0.08f;
        internal const float BiteTiltDegrees = 4f;
        internal const float BiteShakeMetres = 0.0035f;
        internal const float BiteShakeDegrees = 0.8f;

        // ---- Commit pose: 0.75s cut cadence + 0.35s grace = 1.10s. --------
        /// <summary>Added to the cut cadence before the contact pose releases.</summary>
        internal const float ContactPoseGraceSeconds = 0.35f;

        internal const float ContactPoseAmplitudeScale = 2f;

        // ---- Contact pose ------------------------------------------------
        internal const float ContactPosePitchDegrees = 8f;

        internal const float ContactPoseSinkMetres = 0.04f;

        internal const float ContactPosePushMaxMetres = 0.16f;

        internal const float ContactPoseShakeMetres = 0.007f;

        internal const float ContactPoseShakeDegrees = 1.6f;

        // ---- Block presentation ------------------------------------------

        internal const float ContactPoseCreatureScale = 1f;

        internal const float ContactPosePlayerScale = 0.8f;

        internal const float ContactPoseDamageableScale = 0.8f;

        internal const float BlockProbeRadiusMetres = 0.025f;

        /// <summary>Residual overlap allowed so the bar rests against the obstacle instead of hovering a gap away.</summary>
        internal const float BlockSinkMetres = 0.015f;

        internal const float BlockMaxMetres = 0.3f;

        internal const float BlockReleaseSeconds = 0.06f;

        /// <summary>Distance the bar keeps in front of the live obstacle point.</summary>
        internal const float BlockContactClearanceMetres = 0.02f;

        internal const float BlockSnapMetres = 0.00001f;

        // ---- Block recoil kick -------------------------------------------
        // One capped spike per block that decays back to neutral — never an oscillation.

        internal const float KickDecaySeconds = 0.07f;

        /// <summary>Shortest spacing between kicks, so a prolonged grind reads as resistance rather than a shred.</summary>
        internal const float KickMinSpacingSeconds = 0.1f;

        internal const float KickBackMetres = 0.02f;

        internal const float KickPitchDegrees = 2.5f;

        internal const float KickCreatureScale = 1.6f;

        /// <summary>Even the largest enemy cannot throw the bar clear of the hands.</summary>
        internal const float KickMaxUnits = 4.8f;

        internal const float KickSnapUnits = 0.001f;

        /// <summary>Forward camera kick per impulse unit.</summary>
        internal const float ShakePitchDegrees = 0.35f;

        /// <summary>Rightward camera kick per impulse unit.</summary>
        internal const float ShakeYawDegrees = 0.25f;

        /// <summary>Camera shake recovery rate.</summary>
        internal const float ShakeCameraRecoverySpeed = 16f;

        // ---- Gore feedback -----------------------------------------------
        /// <summary>Bloom shake recovery rate.</summary>
        internal const float ShakeBloomRecoverySpeed = 40f;

        /// <summary>One debug/F8 line per gap while the bar works a held surface.</summary>
        internal const float FeelLogGapSeconds = 0.5f;

        /// <summary>Locomotion can hitch for a few frames — a release needs a sustained absence, not one missed hit frame.</summary>
        internal const float ContactReleaseSeconds = 0.15f;

        internal const float ContactHoldSeconds = 0.1f;

        internal const float BlockLogMinMetres = 0.01f;

        /// <summary>Long enough that a brief tracking jitter in and out of contact logs once.</summary>
        internal const float BlockLogRearmSeconds = 1f;

        internal const float BloodBarMaxGapMetres = 0.5f;

        /// <summary>Spray leaves a creature along the surface normal, biased toward straight up.</summary>
        internal const float BloodSprayUpBias = 0.5f;

        /// <summary>Scale applied to the blood spray effect.</summary>
        internal const float SprayScale = 0.7f;

        /// <summary>Full-strength burst at the first cut on a target.</summary>
        internal const float SprayPulseIntensity = 1f;

        /// <summary>Frames a remote spray stream may run ahead of the last polled frame before it counts as stale.</summary>
        internal const int SprayPoseFrameTolerance = 2;

        /// <summary>Stains land fast and fade slowly.</summary>
        internal const float BloodTintFadeInSeconds = 0.2f;

        /// <summary>Fade-out time of the view tint.</summary>
        internal const float BloodTintFadeOutSeconds = 0.6f;

        /// <summary>Dried-blood channel factors the view tint blends toward.</summary>
        internal const float BloodTintR = 0.30f;

        internal const float BloodTintG = 0.035f;

        internal const float BloodTintB = 0.03f;

        /// <summary>Never a full color replacement — aim and gauge stay readable through the stain.</summary>
        internal const float BloodTintMaxBlend = 0.85f;

        // ---- Blade-local blood decal --------------------------------------
        /// <summary>Decal box centre in the bar's local space.</summary>
        internal const float BarDecalLocalX = 0.0948f;

        /// <summary>Slight upper-edge bias along the local mesh-up axis, not world-up.</summary>
        internal const float BarDecalLocalY = 0.05f;

        internal const float BarDecalLocalZ = 0.585f;

        internal const float BarDecalWidthMetres = 0.32f;

        internal const float BarDecalHeightMetres = 0.17f;

        /// <summary>A copied object-local box, not a game projector component.</summary>
        internal const float BarDecalDepthMetres = 0.05f;

        /// <summary>Bit shift that places the decal layers inside the rendering layer mask.</summary>
        internal const int DecalLayerRenderingShift = 8;

        /// <summary>How long a local cancel hides the guide-bar stain.</summary>
        internal const float BarBloodSuppressSeconds = 1f;

        /// <summary>Signed world distance of the point along the view direction from the end anchor; infinity when any input is not finite.</summary>
        internal static float DepthAlongView(
            float ex, float ey, float ez,
            float fx, float fy, float fz,
            float px, float py, float pz)
        {
            // Non-finite input reads as infinitely deep, so callers that turn depth into push fall
            // back to zero push.
            if (!FinitePoint(ex, ey, ez) || !FinitePoint(fx, fy, fz) ||
                !FinitePoint(px, py, pz))
            {
                return float.PositiveInfinity;
            }

            float dx = px - ex;
            float dy = py - ey;
            float dz = pz - ez;
            // Scaling by the largest component keeps the squared sum from overflowing or
            // underflowing before the square root.
            float m = MathF.Max(MathF.Abs(fx), MathF.Max(MathF.Abs(fy), MathF.Abs(fz)));
            if (m == 0f)
            {
                // A zero view direction has no axis, so the plain distance to the anchor is used.
                return Distance(dx, dy, dz);
            }

            fx /= m;
            fy /= m;
            fz /= m;
            float length = (float)Math.Sqrt(fx * fx + fy * fy + fz * fz);
            // Equivalent to the unscaled direction length (m * length) being below 1e-6, which is
            // treated as no direction.
            if (m < 1e-6f / length)
            {
                return Distance(dx, dy, dz);
            }

            float depth = dx * (fx / length) + dy * (fy / length) + dz * (fz / length);
            // Huge offsets can still overflow the dot product to infinity or NaN; both report as
            // infinite depth.
            return ChainsawRules.IsFinite(depth) ? depth : float.PositiveInfinity;
        }

        /// <summary>Contact is held while cuts keep arriving inside the load-release window.</summary>
        internal static bool IsContactHeld(float now, float lastContactAt, float cutIntervalSeconds)
        {
            // A negative lastContactAt means no contact yet, and a clock that reads earlier than
            // the contact never counts as held.
            return ChainsawRules.IsFinite(now) && ChainsawRules.IsFinite(lastContactAt) &&
                lastContactAt >= 0f && now >= lastContactAt &&
                now - lastContactAt <= ChainsawAudioRules.LoadReleaseSeconds(cutIntervalSeconds);
        }

        /// <summary>Bite envelope: exponential attack toward full, linear release to neutral. Contact refreshes each evaluating tick.</summary>
        internal static float StepBiteEnvelope(float current, float deltaTime, bool held)
        {
            // Clamping first lets a corrupt or out-of-range stored envelope recover on the next
            // step.
            float envelope = Clamp01(current);
            if (!ChainsawRules.IsFinite(deltaTime) || deltaTime <= 0f)
            {
                return envelope;
            }

            if (!held)
            {
                // Linear release takes 0.18 s from full to zero; at a 0.016 s frame it drops about
                // 0.089 per frame.
                return MathF.Max(0f, envelope - deltaTime / BiteReleaseSeconds);
            }

            // Frame-rate-independent ease toward 1.
            return 1f - (1f - envelope) * (float)Math.Exp(-deltaTime / BiteAttackSeconds);
        }

        /// <summary>Pulse spikes to 1 on a new cut tick and decays exponentially between ticks; a re-evaluation of the same condition is not a tick.</summary>
        internal static float StepBitePulse(float pulse, float deltaTime, bool newTick)
        {
            // A new tick spikes even on a zero or invalid delta, so a cut is never lost to a bad
            // frame time.
            if (newTick)
            {
                return 1f;
            }

            float value = Clamp01(pulse);
            if (!ChainsawRules.IsFinite(deltaTime) || deltaTime <= 0f)
            {
                return value;
            }

            // After 0.08 s the pulse is at about 0.37 of its value.
            return value * (float)Math.Exp(-deltaTime / BitePulseDecaySeconds);
        }

        /// <summary>World push depth to apply at full envelope — zero until the tip has cleared the contact, then enough to cross it by the sink depth, capped.</summary>
        internal static float BitePushTargetMetres(float contactDepth, float tipDepth)
        {
            if (!ChainsawRules.IsFinite(contactDepth) || !ChainsawRules.IsFinite(tipDepth))
            {
                return 0f;
            }

            // Contact at 1.35 m and tip at 1.302 m gives 0.048 + 0.03 = 0.078 m, just under the
            // 0.08 m cap.
            float excess = contactDepth - tipDepth + BiteSinkMetres;
            return MathF.Max(0f, MathF.Min(BitePushMaxMetres, excess));
        }

        /// <summary>Local offset for an already-eased bite. Pulse pushes and tilts harder; envelope shakes. No envelope -> zero.</summary>
        internal static ChainsawBiteOffset ResolveBiteOffset(float envelope, float pulse, float pushTargetMetres, float time)
        {
            float e = Clamp01(envelope);
            if (e == 0f)
            {
                return default;
            }

            float p = Clamp01(pulse);
            // The cap is reapplied here, so an uncapped or negative target can never exceed 0.08 m
            // or pull backward.
            float push = pushTargetMetres > 0f ? MathF.Min(pushTargetMetres, BitePushMaxMetres) : 0f;
            var result = new ChainsawBiteOffset
            {
                PushMetres = e * push * (0.8f + 0.2f * p),
                PitchDegrees = e * BiteTiltDegrees * (0.6f + 0.4f * p),
            };

            // A non-finite time leaves all shake terms at zero instead of feeding NaN into the
            // pose.
            if (ChainsawRules.IsFinite(time))
            {
                // Fixed frequencies and phases — deterministic, no randomness;
                // every term scales with `e`.
                const double TwoPi = 2.0 * Math.PI;
                // Each axis's weights sum to 1, so shake never exceeds e * 0.0035 m or e * 0.8°.
                result.ShakeRightMetres = e * BiteShakeMetres *
                    (0.6f * (float)Math.Sin(TwoPi * 23.0 * time) +
                     0.4f * (float)Math.Sin(TwoPi * 37.0 * time + 1.3));
                result.ShakeUpMetres = e * BiteShakeMetres *
                    (0.6f * (float)Math.Sin(TwoPi * 19.0 * time + 0.4) +
                     0.4f * (float)Math.Sin(TwoPi * 41.0 * time + 2.1));
                result.ShakeRollDegrees = e * BiteShakeDegrees *
                    (float)Math.Sin(TwoPi * 29.0 * time + 0.7);
            }

            return result;
        }

        /// <summary>Hold-pose amplitude by material kind. Wall/unknown resolves to 0, which clears contact presentation.</summary>
        internal static float ContactPoseKindScale(ChainsawContactKind kind)
        {
            // Any kind not listed, Wall included, scales to 0 and so yields no contact pose.
            return kind switch
            {
                ChainsawContactKind.Creature => ContactPoseCreatureScale,
                ChainsawContactKind.Player => ContactPosePlayerScale,
                ChainsawContactKind.Damageable => ContactPoseDamageableScale,
                _ => 0f,
            };
        }

        /// <summary>Cut cadence clamped to 0.05..2s (0.75s when unusable) plus grace.</summary>
        internal static float ContactPoseHoldSeconds(float cutIntervalSeconds)
        {
            // Zero, negative or non-finite cadence falls back to 0.75 s, giving the default 1.10 s
            // hold.
            float interval = ChainsawRules.IsFinite(cutIntervalSeconds) && cutIntervalSeconds > 0f
                ? cutIntervalSeconds
                : 0.75f;
            // Hold therefore always lies in 0.40..2.35 s.
            if (interval < 0.05f)
            {
                interval = 0.05f;
            }
            else if (interval > 2f)
            {
                interval = 2f;
            }
            return interval + ContactPoseGraceSeconds;
        }

        /// <summary>True while the displayed snapshot is inside the hold window measured against cut cadence.</summary>
        internal static bool IsContactPoseHeld(float now, float lastEventAt, float cutIntervalSeconds)
        {
            if (!ChainsawRules.IsFinite(now) || !ChainsawRules.IsFinite(lastEventAt) || lastEventAt < 0f)
            {
                return false;
            }
            float elapsed = now - lastEventAt;
            // Both ends are inclusive; an event stamped later than now is not held.
            return elapsed >= 0f && elapsed <= ContactPoseHoldSeconds(cutIntervalSeconds);
        }

        /// <summary>Latest cut kind wins; same kind keeps the larger scale while held, replaces once released.</summary>
        internal static float ContactPoseMergeScale(float currentScale, bool held, float eventScale)
        {
            float clampedEvent = Clamp01(eventScale);
            if (!held)
            {
                // Once released, the new event replaces the old scale even when it is smaller.
                return clampedEvent;
            }
            float clampedCurrent = Clamp01(currentScale);
            // While held a weaker hit, such as Player 0.8 after Creature 1, cannot shrink the
            // pose.
            return clampedCurrent > clampedEvent ? clampedCurrent : clampedEvent;
        }

        /// <summary>Crossing target minus sink, scaled by material kind. Zero unless the tip clears contact.</summary>
        internal static float ContactPosePushTargetMetres(float contactDepth, float tipDepth, float kindScale)
        {
            if (!ChainsawRules.IsFinite(contactDepth) || !ChainsawRules.IsFinite(tipDepth))
            {
                return 0f;
            }
            // Contact at 1.40 m with the idle tip at 1.366 m gives 0.034 + 0.04 = 0.074 m; a
            // Player scale of 0.8 makes it 0.0592 m.
            float crossing = contactDepth - tipDepth + ContactPoseSinkMetres;
            if (crossing <= 0f)
            {
                return 0f;
            }
            if (crossing > ContactPosePushMaxMetres)
            {
                crossing = ContactPosePushMaxMetres;
            }
            // The kind scale is applied here, so ResolveContactPoseOffset must not scale push by
            // it again.
            return crossing * Clamp01(kindScale);
        }

        /// <summary>Resting hold offset — blade-local motion shared by wall block and sustained cut.</summary>
        internal static ChainsawBiteOffset ResolveContactPoseOffset(
            float envelope, float pulse, float push, float now, float kindScale)
        {
            float e = Clamp01(envelope);
            float k = Clamp01(kindScale);
            if (e == 0f || k == 0f)
            {
                return default;
            }

            float p = Clamp01(pulse);
            // Push uses e only, because the kind scale is already inside the push target.
            float pushAmount = push > 0f ? MathF.Min(push, ContactPosePushMaxMetres) : 0f;
            float amplitude = e * k;
            var result = new ChainsawBiteOffset
            {
                PushMetres = e * pushAmount * (0.8f + 0.2f * p),
                PitchDegrees = amplitude * ContactPosePitchDegrees,
            };

            if (ChainsawRules.IsFinite(now))
            {
                // The bite waveform at full envelope and zero push supplies only the shake
                // pattern, so both poses shake at identical frequencies.
                ChainsawBiteOffset basis = ResolveBiteOffset(1f, 0f, 0f, now);
                // At full creature amplitude this doubles the bite shake to 0.007 m and 1.6°.
                float shakeScale = amplitude * ContactPoseAmplitudeScale;
                result.ShakeRightMetres = basis.ShakeRightMetres * shakeScale;
                result.ShakeUpMetres = basis.ShakeUpMetres * shakeScale;
                result.ShakeRollDegrees = basis.ShakeRollDegrees * shakeScale;
            }

            return result;
        }

        /// <summary>World distance to pull the bar back off an obstacle: the penetration minus the sink depth, capped. Zero when the penetration does not exceed the sink.</summary>
        internal static float BlockPullBackMetres(float penetration)
        {
            // Written as !(p > sink) so NaN penetration also yields zero.
            if (!(penetration > BlockSinkMetres))
            {
                return 0f;
            }
            // A 0.1 m penetration pulls back 0.085 m; anything past 0.315 m pulls back the full
            // 0.3 m.
            float excess = penetration - BlockSinkMetres;
            return excess > BlockMaxMetres ? BlockMaxMetres : excess;
        }

        /// <summary>Block offset step: jump to a harder target at once, otherwise decay toward it and snap once the remaining gap is negligible.</summary>
        internal static float StepBlock(float current, float target, float deltaTime)
        {
            float value = ClampBlock(current);
            float goal = ClampBlock(target);
            if (goal >= value)
            {
                return goal;
            }
            // A bad delta holds the current value; it neither snaps nor decays.
            if (!ChainsawRules.IsFinite(deltaTime) || deltaTime <= 0f)
            {
                return value;
            }
            // About 37 % of the remaining gap is left after each 0.06 s.
            float next = goal + (value - goal) * (float)Math.Exp(-deltaTime / BlockReleaseSeconds);
            // Without the snap the exponential would approach the goal without ever reaching it.
            return next - goal <= BlockSnapMetres ? goal : next;
        }

        /// <summary>Exponential decay of the kick impulse toward zero, capped at the maximum.</summary>
        internal static float StepKick(float current, float deltaTime)
        {
            // Also maps NaN and negative impulses to zero.
            if (!(current > 0f))
            {
                return 0f;
            }
            // The cap applies even on a zero-delta frame, so a stored value above 4.8 never
            // survives a step.
            if (current > KickMaxUnits)
            {
                current = KickMaxUnits;
            }
            if (!ChainsawRules.IsFinite(deltaTime) || deltaTime <= 0f)
            {
                return current;
            }
            // A full 4.8 kick falls to about 1.77 after 0.07 s and snaps to zero below 0.001.
            float next = current * (float)Math.Exp(-deltaTime / KickDecaySeconds);
            return next < KickSnapUnits ? 0f : next;
        }

        /// <summary>True on a hit after contact has been absent for the release window.</summary>
        internal static bool IsContactOnset(bool hit, float now, float lastHitAt)
        {
            // A hit counts as a new onset only after at least 0.15 s without hits, so frame
            // hitches inside a grind do not retrigger it.
            return hit && !HitWithin(now, lastHitAt, ContactReleaseSeconds);
        }

        /// <summary>Held-contact window — short dips in hit observations do not tear the block posture down or log a gap.</summary>
        internal static bool IsBlockContactHeld(bool hit, float now, float lastHitAt)
        {
            return hit || HitWithin(now, lastHitAt, ContactHoldSeconds);
        }

        /// <summary>True once contact has been gone for at least the rearm window, so the next block logs once.</summary>
        internal static bool IsBlockLogRearmed(float now, float lastHitAt)
        {
            return !HitWithin(now, lastHitAt, BlockLogRearmSeconds);
        }

        /// <summary>Advance the gap-feel log: returns true at most once per gap, when a new block makes contact after the gap rearmed it. A tiny overlap still arms, but does not log.</summary>
        internal static bool StepBlockLog(ref bool armed, bool hit, float target, float now, float lastHitAt)
        {
            // lastHitAt must be the previous hit time here; updating it to now before this call
            // would keep the log from ever rearming.
            if (hit && IsBlockLogRearmed(now, lastHitAt))
            {
                armed = true;
            }
            // A block under 0.01 m leaves the log armed, so a later deeper block in the same
            // contact still logs once; NaN targets never log.
            if (!armed || !(target >= BlockLogMinMetres))
            {
                return false;
            }
            // The caller owns the armed flag; clearing it makes this contact log at most once.
            armed = false;
            return true;
        }

        private static bool HitWithin(float now, float lastHitAt, float seconds)
        {
            // A non-finite time means no recent hit, so callers treat the contact as absent.
            if (!ChainsawRules.IsFinite(now) || !ChainsawRules.IsFinite(lastHitAt))
            {
                return false;
            }
            float elapsed = now - lastHitAt;
            // The bound is exclusive, unlike the inclusive pose hold window.
            return elapsed >= 0f && elapsed < seconds;
        }

        /// <summary>Kick impulse: the clamped 0-3 scale, times the creature multiplier when the hit was a creature.</summary>
        internal static float KickImpulse(bool isCreature, float scale)
        {
            // The setting clamps to 0..3 with NaN as 1, so a creature hit peaks at 3 × 1.6 = 4.8,
            // matching the kick cap.
            return ChainsawContactFeel.ClampKick(scale) * (isCreature ? KickCreatureScale : 1f);
        }

        /// <summary>Backward block travel — 0.02 m per unit; zero when there is no real impulse.</summary>
        internal static float KickBackTravelMetres(float units)
        {
            // The 4.8 cap moves the bar back 0.096 m.
            return units > 0f ? units * KickBackMetres : 0f;
        }

        /// <summary>Upward pitch at full blend — a small non-negative tilt away from the held surface.</summary>
        internal static float KickLiftDegrees(float units)
        {
            // The 4.8 cap tilts the bar up 12°.
            return units > 0f ? units * KickPitchDegrees : 0f;
        }

        /// <summary>Shake amplitudes from the shared impulse, times the shake multiplier and the creature surface multiplier — forward (-pitch) and rightward (+yaw) rotations, signed.</summary>
        internal static void ShakeKickDegrees(
            bool isCreature, float shakeScale, float strength,
            bool yawPositive, out float pitchDegrees, out float yawDegrees)
        {
            // Shake 1, strength 1 on a creature gives kick 1.6: pitch -0.56° and yaw ±0.4°; the 3
            // × 3 × 1.6 maximum gives -5.04° and ±3.6°.
            float kick = ChainsawContactFeel.ClampShake(shakeScale) *
                ChainsawContactFeel.ClampRange(strength, 0f, 3f, ChainsawContactFeel.DefaultShake) *
                (isCreature ? KickCreatureScale : 1f);
            pitchDegrees = kick > 0f ? -ShakePitchDegrees * kick : 0f;
            yawDegrees = kick > 0f ? (yawPositive ? ShakeYawDegrees : -ShakeYawDegrees) * kick : 0f;
        }

        /// <summary>Projects the cut point onto the bar-end-to-tip segment (the tip when the bar is degenerate). Fails without a usable bar or when that point lies more than the max gap from the cut point.</summary>
        internal static bool ResolveBloodPoint(
            bool hasBar, float bx, float by, float bz, float tx, float ty, float tz,
            float cx, float cy, float cz, out float ox, out float oy, out float oz)
        {
            // Outputs start at the cut point, so a failed resolve still hands back a usable
            // position.
            ox = cx;
            oy = cy;
            oz = cz;
            if (!hasBar ||
                !FinitePoint(bx, by, bz) || !FinitePoint(tx, ty, tz) || !FinitePoint(cx, cy, cz))
            {
                return false;
            }
            float ax = tx - bx;
            float ay = ty - by;
            float az = tz - bz;
            float length = Distance(ax, ay, az);
            float rx = tx;
            float ry = ty;
            float rz = tz;
            // A bar shorter than 1e-6 m keeps the tip as the projected point.
            if (length >= 1e-6f && ChainsawRules.IsFinite(length))
            {
                ax /= length;
                ay /= length;
                az /= length;
                // Projecting onto the unit axis and then dividing by length gives the fraction
                // along the bar, clamped to stay between bar end and tip.
                float t = Clamp01(((cx - bx) * ax + (cy - by) * ay + (cz - bz) * az) / length);
                rx = bx * (1f - t) + tx * t;
                ry = by * (1f - t) + ty * t;
                rz = bz * (1f - t) + tz * t;
            }
            else if (!ChainsawRules.IsFinite(length))
            {
                return false;
            }
            // The stain is refused when the cut lies more than 0.5 m off the bar.
            if (Distance(rx - cx, ry - cy, rz - cz) > BloodBarMaxGapMetres)
            {
                return false;
            }
            ox = rx;
            oy = ry;
            oz = rz;
            return true;
        }

        /// <summary>Spray axis — the surface normal biased straight up, normalized; world-up when the normal is unusable.</summary>
        internal static void BloodSprayDirection(
            float nx, float ny, float nz, out float dx, out float dy, out float dz)
        {
            dx = 0f;
            dy = 1f;
            dz = 0f;
            if (!FinitePoint(nx, ny, nz))
            {
                return;
            }
            // A sideways normal (1,0,0) becomes (1,0.5,0), which normalizes to about (0.894,
            // 0.447, 0).
            ny += BloodSprayUpBias;
            float largest = MathF.Max(MathF.Abs(nx), MathF.Max(MathF.Abs(ny), MathF.Abs(nz)));
            // A normal of (0,-0.5,0) cancels to zero here and falls back to world-up.
            if (largest == 0f)
            {
                return;
            }
            nx /= largest;
            ny /= largest;
            nz /= largest;
            float length = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Same sub-1e-6 length test as DepthAlongView: too short to normalize reliably.
            if (largest < 1e-6f / length)
            {
                return;
            }
            dx = nx / length;
            dy = ny / length;
            dz = nz / length;
        }

        /// <summary>Surface spray axis that never points downward: a downward axis is flattened to horizontal, or world-up when it has no horizontal part.</summary>
        internal static void SurfaceSprayDirection(
            float nx, float ny, float nz, out float dx, out float dy, out float dz)
        {
            BloodSprayDirection(nx, ny, nz, out dx, out dy, out dz);
            // A downward result is still possible, for example (0,-1,0) becomes (0,-0.5,0), so
            // surfaces need this second pass.
            if (dy >= 0f)
            {
                return;
            }
            // (0.6,-0.8,0) flattens to (1,0,0); a straight-down axis has no horizontal part and
            // goes to world-up.
            float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
            if (horizontal < 0.0001f)
            {
                dx = 0f;
                dy = 1f;
                dz = 0f;
                return;
            }
            dx /= horizontal;
            dy = 0f;
            dz /= horizontal;
        }

        /// <summary>Owner poll source: this frame's contact wins; otherwise rebuild from the stored point and normal.</summary>
        internal static bool ResolveOwnerSprayPose(
            bool hasSurface, float sx, float sy, float sz, float snx, float sny, float snz,
            float fx, float fy, float fz, float fnx, float fny, float fnz,
            out float ox, out float oy, out float oz, out float dx, out float dy, out float dz)
        {
            // All outputs are filled on both paths; the return value only reports which source was
            // used.
            if (hasSurface && FinitePoint(sx, sy, sz) && FinitePoint(snx, sny, snz))
            {
                ox = sx;
                oy = sy;
                oz = sz;
                SurfaceSprayDirection(snx, sny, snz, out dx, out dy, out dz);
                return true;
            }

            ox = fx;
            oy = fy;
            oz = fz;
            SurfaceSprayDirection(fnx, fny, fnz, out dx, out dy, out dz);
            return false;
        }

        /// <summary>Latch bloody once for a bleeding target. Returns true exactly once per bloodying.</summary>
        internal static bool MarkBloody(ref ChainsawState s, bool bleeds)
        {
            // Non-bleeding targets never latch, and an already bloody state never reports a second
            // bloodying.
            if (!bleeds || s.Bloody)
            {
                return false;
            }
            s.Bloody = true;
            return true;
        }

        /// <summary>1 / 0.2s fade in, 1 / 0.6s fade out. Stays within 0..1.</summary>
        internal static float StepBloodTint(float current, float deltaTime, bool bloody)
        {
            float k = Clamp01(current);
            if (!ChainsawRules.IsFinite(deltaTime) || deltaTime <= 0f)
            {
                return k;
            }
            // Fade-in takes 0.2 s from clean to full; fade-out takes 0.6 s from full to clean.
            return bloody
                ? MathF.Min(1f, k + deltaTime / BloodTintFadeInSeconds)
                : MathF.Max(0f, k - deltaTime / BloodTintFadeOutSeconds);
        }

        /// <summary>Per-channel multiply factors, blended from white toward the dried-blood color by the clamped tint times the max blend.</summary>
        internal static void ResolveBloodTint(float k, out float r, out float g, out float b)
        {
            // At full tint the factors are about 0.405, 0.180 and 0.176; at zero all three stay 1.
            float t = Clamp01(k) * BloodTintMaxBlend;
            r = 1f + (BloodTintR - 1f) * t;
            g = 1f + (BloodTintG - 1f) * t;
            b = 1f + (BloodTintB - 1f) * t;
        }

        /// <summary>Record a visible local cut and hide the guide-bar stain without erasing the bloody state.</summary>
        internal static void NoteLocalCancel(ref ChainsawBarBloodGate gate, float now)
        {
            // Only the stain display is gated; the bloody state itself is left untouched.
            gate.Suppressed = true;
            gate.SuppressedAt = now;
        }

        /// <summary>A confirmed non-bloodying snapshot closes the one-second bridge immediately.</summary>
        internal static void NoteSnapshot(ref ChainsawBarBloodGate gate, bool snapshotBloody)
        {
            if (!snapshotBloody)
            {
                gate.Suppressed = false;
            }
        }

        /// <summary>Bloody and outside the brief local-cancel window.</summary>
        internal static bool IsBarBloodVisible(
            in ChainsawBarBloodGate gate, bool stateBloody, float now)
        {
            // A stamp later than now keeps the stain hidden; a NaN now counts as the window having
            // passed.
            return stateBloody && (!gate.Suppressed || !(now - gate.SuppressedAt < BarBloodSuppressSeconds));
        }

        /// <summary>With decal layers on, a projector contributes only when its mask intersects the decal-layer byte of this renderer's rendering layers.</summary>
        internal static bool DecalLayersReach(
            bool decalLayersOn, uint decalLayerMask, uint renderingLayerMask)
        {
            // Decal layers sit in rendering bits 8..15; a decal mask of 0x1 reaches a renderer
            // with rendering mask 0x100.
            return !decalLayersOn ||
                ((renderingLayerMask >> DecalLayerRenderingShift) & 0xFFu & decalLayerMask) != 0u;
        }

        /// <summary>Preserve every other rendering bit and add the low byte of the decal mask at the decal-layer shift.</summary>
        internal static uint WithDecalLayers(uint renderingLayerMask, uint decalLayerMask)
        {
            // This only ORs bits in, so decal layers already set stay set, and decal-mask bits
            // above the low byte are dropped.
            return renderingLayerMask | ((decalLayerMask & 0xFFu) << DecalLayerRenderingShift);
        }

        /// <summary>Deterministic decal roll in 0.1-degree steps — stable for one stain, different between separate stains.</summary>
        internal static float BarDecalRollDegrees(ulong weaponId, int serial)
        {
            // FNV-1a style mix of both halves of the weapon id and the serial; the final fold
            // spreads high bits into the modulus.
            uint h = 2166136261u;
            h ^= (uint)weaponId; h *= 16777619u;
            h ^= (uint)(weaponId >> 32); h *= 16777619u;
            h ^= (uint)serial; h *= 16777619u;
            h ^= h >> 15;
            // Gives 0.0..359.9° in 0.1° steps.
            return (h % 3600u) * 0.1f;
        }

        /// <summary>A spray stream is stale when either frame is invalid, the frame is behind the last polled one, or it runs more than the tolerance ahead.</summary>
        internal static bool IsSprayStreamStale(int frame, int lastPolledFrame)
        {
            // With the last poll at frame 10, frames 10–12 are live, while 9 and 13 are stale.
            return frame < 0 || lastPolledFrame < 0 || frame < lastPolledFrame ||
                frame - lastPolledFrame > SprayPoseFrameTolerance;
        }

        /// <summary>New visible contact begins; same enemy plus same holder is held/pulse; brief holes keep the cloud.</summary>
        internal static ChainsawSprayTick ResolveSprayTick(
            int openKey, bool sameEnemy, bool sameHolder, bool openEnemyHeld)
        {
            // Key 0 means no open stream, which is why SprayStreamKey never returns 0.
            if (openKey == 0)
            {
                return ChainsawSprayTick.Begin;
            }
            if (!sameEnemy)
            {
                // A different enemy does not take over the cloud while the open enemy still has
                // held contact.
                return openEnemyHeld
                    ? ChainsawSprayTick.Keep
                    : ChainsawSprayTick.ReplaceEnemy;
            }
            return sameHolder
                ? ChainsawSprayTick.Pulse
                : ChainsawSprayTick.ReplaceHolder;
        }

        /// <summary>First concrete cause wins. Liveness precedes holder/activity/rev/release.</summary>
        internal static ChainsawSprayEnd ResolveSprayEnd(
            bool enemyPresent, bool sameHolder, bool equipped, bool revStopped, bool contactHeld)
        {
            // Checks run in order, so an enemy that is gone reports EnemyGone even when the holder
            // also changed.
            if (!enemyPresent)
            {
                return ChainsawSprayEnd.EnemyGone;
            }
            if (!sameHolder)
            {
                return ChainsawSprayEnd.HolderChanged;
            }
            if (!equipped)
            {
                return ChainsawSprayEnd.Unequipped;
            }
            if (revStopped)
            {
                return ChainsawSprayEnd.Stopped;
            }
            return contactHeld ? ChainsawSprayEnd.None : ChainsawSprayEnd.Released;
        }

        /// <summary>Only the matching kind/target end pulse can close the key.</summary>
        internal static bool ReleaseEnds(
            ChainsawContactKind releaseKind, ulong releaseTargetId,
            ChainsawContactKind openKind, ulong openTargetId)
        {
            // World releases match on kind alone; other kinds must also match the target id.
            return releaseKind == openKind &&
                (releaseKind == ChainsawContactKind.World || releaseTargetId == openTargetId);
        }

        /// <summary>Nonzero key per (weapon, enemy) so one stream's create/update/end never cross another pairing.</summary>
        internal static int SprayStreamKey(ulong weaponId, ulong enemyId)
        {
            unchecked
            {
                uint h = 2166136261u;
                h = (h ^ (uint)weaponId) * 16777619u;
                h = (h ^ (uint)(weaponId >> 32)) * 16777619u;
                h = (h ^ (uint)enemyId) * 16777619u;
                h = (h ^ (uint)(enemyId >> 32)) * 16777619u;
                // 0 is reserved for no open stream, so a zero hash maps to 1; keys can be negative
                // once cast to int.
                return h == 0u ? 1 : (int)h;
            }
        }

        private static bool FinitePoint(float x, float y, float z)
        {
            return ChainsawRules.IsFinite(x) && ChainsawRules.IsFinite(y) && ChainsawRules.IsFinite(z);
        }

        /// <summary>Vector length, scaled by the largest component to avoid overflow.</summary>
        private static float Distance(float x, float y, float z)
        {
            float largest = MathF.Max(MathF.Abs(x), MathF.Max(MathF.Abs(y), MathF.Abs(z)));
            // Returning early keeps an infinite component from turning into NaN through infinity /
            // infinity.
            if (largest == 0f || !ChainsawRules.IsFinite(largest))
            {
                return largest;
            }
            x /= largest;
            y /= largest;
            z /= largest;
            return largest * (float)Math.Sqrt(x * x + y * y + z * z);
        }

        private static float Clamp01(float value)
        {
            // NaN maps to 0 here, so every caller sees a value in 0..1.
            if (!(value > 0f))
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }

        private static float ClampBlock(float value)
        {
            if (!(value > 0f))
            {
                return 0f;
            }
            return value > BlockMaxMetres ? BlockMaxMetres : value;
        }
    }
}
