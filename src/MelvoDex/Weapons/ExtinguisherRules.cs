using System;

namespace MelvoDex.Weapons;

/// <summary>
/// Pure, Unity-free rules for the fire extinguisher. Everything here is deterministic and host-testable:
/// the Unity runtime layer only feeds it data and applies its verdicts. Nothing in
/// this file references UnityEngine, Netcode or the game assemblies.
/// </summary>
internal static class ExtinguisherRules
{
    /// <summary>
    /// A full tank in whole units. ToMagazine caps at this value, and Fill01 and Percent treat it
    /// as 100%.
    /// </summary>
    internal const int ChargeUnits = 1000;

    /// <summary>
    /// This is the time to empty a full tank. Drain burns ChargeUnits / chargeSeconds per second,
    /// so the 12 s default burns about 83.33 units/s.
    /// </summary>
    internal const float MinChargeSeconds = 1f;
    internal const float MaxChargeSeconds = 120f;
    internal const float DefaultChargeSeconds = 12f;
    internal const float MinRangeMetres = 2f;
    internal const float MaxRangeMetres = 12f;
    internal const float DefaultRangeMetres = 8f;
    /// <summary>Multiplier applied to a doused target's NavMesh agent speed.</summary>
    internal const float MinSlowMultiplier = 0.10f;
    /// <summary>
    /// A multiplier of 1 means no slow. The clamp never goes above 1, so the slow can only lower an
    /// agent's speed.
    /// </summary>
    internal const float MaxSlowMultiplier = 1f;
    internal const float DefaultSlowMultiplier = 0.5f;
    internal const float MinSlowSeconds = 0.5f;
    internal const float MaxSlowSeconds = 15f;
    internal const float DefaultSlowSeconds = 3f;
    internal const float DouseSeconds = 3f;

    /// <summary>Radius of the sweep cone at the nozzle.</summary>
    internal const float MuzzleRadius = 0.2f;
    /// <summary>Radius of the sweep cone at the default range, reached proportionally in between.</summary>
    internal const float EndRadius = 0.9f;

    /// <summary>Playback length of the tank-swap cue.</summary>
    internal const float TankSwapLastSoundSeconds = 3.688f;
    /// <summary>Reload-cue guard: the cue always lands at least this long before reload-finished.</summary>
    internal const float TankSwapTailGuardSeconds = 0.05f;

    internal const float SweepIntervalSeconds = 0.25f;
    internal const float AimSendIntervalSeconds = 0.1f;
    /// <summary>
    /// A spray stops when more than 0.25 s passes without an aim update. At one aim message per 0.1
    /// s, two messages can be lost and the spray still holds.
    /// </summary>
    internal const float AimTimeoutSeconds = 0.25f;
    /// <summary>
    /// Spray requests closer together than this are answered RateLimited by EvaluateUse. Stop
    /// requests never hit this limit.
    /// </summary>
    internal const float MinUseMessageSeconds = 0.05f;
    internal const float StateHeartbeatSprayingSeconds = 0.1f;
    internal const float StateHeartbeatIdleSeconds = 1f;
    /// <summary>
    /// ValidateAim compares squared distances, so the real limit is 2.5 × 2.5 = 6.25.
    /// </summary>
    internal const float MaxAimOriginDistance = 2.5f;
    internal const float MinSlowResendSeconds = 0.2f;

    /// <summary>
    /// These are named-message identifiers. Every peer must register the same string, so changing
    /// one breaks messaging with peers that still use the old name.
    /// </summary>
    internal const string UseMessage = "ZENRIRIX_Extinguisher_Use_v1";
    internal const string AimMessage = "ZENRIRIX_Extinguisher_Aim_v1";
    internal const string StateMessage = "ZENRIRIX_Extinguisher_State_v1";
    internal const string SlowMessage = "ZENRIRIX_Extinguisher_Slow_v1";

    internal const int UsePayloadBytes = 33;
    internal const int AimPayloadBytes = 32;
    internal const int StatePayloadBytes = 35;
    internal const int SlowPayloadBytes = 16;

    internal const string BlindMessage = "ZENRIRIX_Extinguisher_Blind_v1";
    /// <summary>
    /// The blind payload is an 8-byte victim id followed by a 4-byte float expiry: 8 + 4 = 12.
    /// </summary>
    internal const int BlindPayloadBytes = 12;
    internal const float BlindSecondsMin = 0.5f;
    internal const float BlindSecondsMax = 10f;
    internal const float DefaultBlindSeconds = 1f;
    internal const float MinBlindResendSeconds = 0.2f;
    /// <summary>
    /// ClampBlindExpiry caps an expiry at now + 10 + 1. A received expiry can therefore hold a
    /// blind at most 11 s ahead.
    /// </summary>
    internal const float BlindExpiryLeewaySeconds = 1f;
    /// <summary>Status text shown while blinded by the spray.</summary>
    internal const string BlindStatusText = "VISIBILITY LOW!\n\nExtinguisher spray";

    private const float ConeReferenceRangeMetres = 8f;

    /// <summary>Lowest squared length accepted for a wire aim direction.</summary>
    private const float MinDirectionSqrMagnitude = 0.64f;
    /// <summary>Highest squared length accepted for a wire aim direction.</summary>
    private const float MaxDirectionSqrMagnitude = 1.44f;
    /// <summary>Tolerance when matching an observed speed against the value last written, and for degenerate blends.</summary>
    private const float SpeedMatchTolerance = 0.0001f;

    /// <summary>Lower bound below which a direction is considered degenerate and cannot be normalized.</summary>
    private const double MinNormalizableLength = 1e-6;

    /// <summary>
    /// Emission rates and particle caps scale linearly with density. At 3.0 the cloud emits 220 × 3
    /// = 660 per second and allows 600 × 3 = 1800 particles.
    /// </summary>
    internal const float SprayDensityMin = 0.25f;
    internal const float SprayDensityMax = 3f;
    internal const float DefaultSprayDensity = 1f;
    /// <summary>
    /// The default of 0.25 gives a spray direction that is 75% live aim and 25% muzzle forward
    /// before it is re-normalised.
    /// </summary>
    internal const float SprayFollowsNozzleMin = 0f;
    internal const float SprayFollowsNozzleMax = 1f;
    internal const float DefaultSprayFollowsNozzle = 0.25f;

    /// <summary>Per-particle RNG endpoints for the main cloud's random start size.</summary>
    internal const float CloudStartSizeMin = 0.35f;
    /// <summary>
    /// CloudMeanStartSize must stay the midpoint of this range: (0.35 + 0.70) / 2 = 0.525.
    /// </summary>
    internal const float CloudStartSizeMax = 0.70f;
    /// <summary>Material-instance alpha for the main cloud; multiplies the colour over lifetime.</summary>
    internal const float CloudMaterialAlpha = 0.16f;
    /// <summary>Material-instance alpha for the veil.</summary>
    internal const float VeilMaterialAlpha = 0.05f;
    /// <summary>
    /// Main-cloud emission base at density 1.0; the applied rate is always recomputed from this base,
    /// never compounded onto its previous value.
    /// </summary>
    internal const float CloudBaseRate = 220f;
    /// <summary>Main-cloud max particles base at density 1.0.</summary>
    internal const int CloudBaseMaxParticles = 600;
    /// <summary>Final transverse-spread multiple of the stream's axial end radius.</summary>
    internal const float CloudConeWidening = 1.5f;
    /// <summary>Per-particle scale at birth.</summary>
    internal const float CloudSizeBirthScale = 0.5f;
    /// <summary>Growth-curve clamp range.</summary>
    internal const float CloudSizeGrowthMin = 1.5f;
    /// <summary>
    /// Example at the default 8 m range: end radius 0.9, visual end radius 0.9 × 1.5 = 1.35, growth
    /// 1.35 × 1.5 / 0.525 ≈ 3.86, which falls inside [1.5, 8].
    /// </summary>
    internal const float CloudSizeGrowthMax = 8f;
    /// <summary>Mean of the main cloud's random start size.</summary>
    internal const float CloudMeanStartSize = 0.525f;
    /// <summary>Lifetime fraction where shrink begins.</summary>
    internal const float CloudSizeShrinkStart = 0.8f;

    /// <summary>Axial distance of the veil ahead of the nozzle.</summary>
    internal const float VeilDistanceMetres = 0.8f;
    internal const float VeilSphereRadius = 0.5f;
    internal const float VeilStartSizeMin = 1.4f;
    internal const float VeilStartSizeMax = 2.4f;
    internal const float VeilLifetimeMin = 0.9f;
    internal const float VeilLifetimeMax = 1.4f;
    internal const float VeilSpeedMin = 0.05f;
    internal const float VeilSpeedMax = 0.3f;
    /// <summary>Veil emission base at density 1.0.</summary>
    internal const float VeilBaseRate = 70f;
    /// <summary>Veil max particles base at density 1.0.</summary>
    internal const int VeilBaseMaxParticles = 160;
    /// <summary>Upper bound on a veil particle's size.</summary>
    internal const float VeilMaxParticleSize = 1.0f;

    private const float MinBlendLength = 0.01f;

    // --- Colour over lifetime ------------------------------------------------------------------
    // Start colours vary per particle: two sampled colours blended at random.

    internal static readonly ExtinguisherRgba CloudStartColorA = new(0.94f, 0.95f, 0.97f, 0.75f);
    internal static readonly ExtinguisherRgba CloudStartColorB = new(0.80f, 0.82f, 0.86f, 0.6f);

    /// <summary>
    /// Keys are (lifetime fraction, value) in ascending time. Alpha is zero at both ends, so
    /// particles appear and vanish without popping.
    /// </summary>
    internal static readonly ExtinguisherCurveKey[] CloudAlphaOverLifetime =
    [
        new(0f, 0f),
        new(0.1f, 1f),
        new(0.6f, 0.85f),
        new(1f, 0f)
    ];

    /// <summary>
    /// Main-cloud emission rate at a given density; always density x base, never compounded onto a
    /// previous applied value.
    /// </summary>
    internal static float CloudEmissionRate(float density) => CloudBaseRate * ClampSprayDensity(density);

    /// <summary>Main-cloud max particles at a given density.</summary>
    internal static int CloudMaxParticles(float density) =>
        (int)System.Math.Ceiling(CloudBaseMaxParticles * (double)ClampSprayDensity(density));

    /// <summary>Final cloud-owned radius for a stream's end radius.</summary>
    internal static float CloudVisualEndRadius(float endRadius) =>
        endRadius * CloudConeWidening;

    /// <summary>Size growth relative to the mean start size, clamped to the growth range.</summary>
    internal static float CloudSizeGrowth(float visualEndRadius) => Clamp(
        visualEndRadius * CloudConeWidening / CloudMeanStartSize,
        CloudSizeGrowthMin,
        CloudSizeGrowthMax,
        1.5f);

    /// <summary>The three cloud-size keys: birth scale, peak growth at shrink start, zero at the end.</summary>
    internal static ExtinguisherCurveKey[] CloudSizeOverLifetime(float visualEndRadius) =>
        [new(0f, CloudSizeBirthScale), new(CloudSizeShrinkStart, CloudSizeGrowth(visualEndRadius)), new(1f, 0f)];

    /// <summary>Veil emission rate at a given density.</summary>
    internal static float VeilEmissionRate(float density) =>
        VeilBaseRate * ClampSprayDensity(density);

    /// <summary>Veil max particles at a given density.</summary>
    internal static int VeilMaxParticles(float density) =>
        (int)System.Math.Ceiling(VeilBaseMaxParticles * (double)ClampSprayDensity(density));

    /// <summary>
    /// The veil starts at 30% size, peaks slightly above full size late in its life, and shrinks to
    /// nothing at the end.
    /// </summary>
    internal static readonly ExtinguisherCurveKey[] VeilSizeOverLifetime =
        [new(0f, 0.3f), new(0.3f, 1f), new(0.8f, 1.1f), new(1f, 0f)];

    internal static readonly ExtinguisherRgba VeilStartColorA = new(0.94f, 0.95f, 0.97f, 0.85f);
    internal static readonly ExtinguisherRgba VeilStartColorB = new(0.80f, 0.82f, 0.86f, 0.7f);

    internal static readonly ExtinguisherCurveKey[] VeilAlphaOverLifetime =
        [new(0f, 0f), new(0.2f, 1f), new(0.7f, 0.9f), new(1f, 0f)];

    /// <summary>
    /// Mixes the live aim direction with the gun's own muzzle forward, then re-normalises:
    /// 0 returns the aim direction untouched, 1 returns the muzzle forward.
    /// The returned vector is unit length, or zero when the aim cannot be normalised.
    /// </summary>
    internal static ExtinguisherVec3 BlendSprayDirection(
        ExtinguisherVec3 aim,
        ExtinguisherVec3 nozzleForward,
        float followsNozzle)
    {
        // An aim that cannot be normalised gives a zero vector, which callers must treat as having
        // no direction.
        if (!TryNormalize(aim, out ExtinguisherVec3 unitAim))
        {
            return default;
        }

        // A follow of 0 or an unusable muzzle forward returns the unit aim as it is.
        float follow = ClampSprayFollowsNozzle(followsNozzle);
        if (follow <= 0f || !TryNormalize(nozzleForward, out ExtinguisherVec3 unitNozzle))
        {
            return unitAim;
        }

        // With follow 0.25 and the two directions at 90°, the blend has length √(0.75² + 0.25²) ≈
        // 0.79 before it is re-normalised.
        ExtinguisherVec3 blended = ExtinguisherVec3.Add(
            ExtinguisherVec3.Scale(unitAim, 1f - follow),
            ExtinguisherVec3.Scale(unitNozzle, follow));

        // A degenerate blend (opposite directions cancelling out) keeps the aim direction rather
        // than normalise a zero vector.
        return blended.SqrMagnitude < SpeedMatchTolerance || !TryNormalize(blended, out ExtinguisherVec3 unit)
            ? unitAim
            : unit;
    }

    // --- Charge --------------------------------------------------------------------------

    /// <summary>
    /// Exact units remaining after <paramref name="deltaSeconds"/> of spraying. Clamps at zero.
    /// </summary>
    internal static float Drain(float exactUnits, float deltaSeconds, float chargeSeconds)
    {
        if (!(deltaSeconds > 0f))
        {
            return exactUnits; // zero, negative and NaN alike: nothing to burn
        }

        // A NaN or non-positive charge reports 0, so a tank that is already empty stays empty.
        if (!(exactUnits > 0f))
        {
            return 0f;
        }

        // At the 12 s default, a 0.25 s tick burns 1000 / 12 × 0.25 ≈ 20.83 units.
        double drainPerSecond = (double)ChargeUnits / ClampChargeSeconds(chargeSeconds);
        double remaining = exactUnits - (drainPerSecond * deltaSeconds);
        // The result is never negative. Overshooting the remaining charge gives exactly 0.
        return remaining > 0d ? (float)remaining : 0f;
    }

    /// <summary>
    /// Magazine-backed projection. A non-empty fractional remainder shows as at least one whole unit.
    /// </summary>
    internal static int ToMagazine(float exactUnits)
    {
        if (!(exactUnits > 0f))
        {
            return 0;
        }

        // Charge above a full tank reports as full.
        if (exactUnits > ChargeUnits)
        {
            return ChargeUnits;
        }

        // Rounding up means 0.01 units left still reads 1, so the magazine reads empty only when
        // the exact charge is 0.
        return (int)System.Math.Ceiling(exactUnits);
    }

    /// <summary>Magazine / 1000 for the in-hand bar.</summary>
    internal static float Fill01(int units)
    {
        if (units <= 0)
        {
            return 0f;
        }

        if (units >= ChargeUnits)
        {
            return 1f;
        }

        return units / 1000f;
    }

    /// <summary>Percent label for the charge bar; 0 shows 0%, any remaining charge at least 1%.</summary>
    internal static int Percent(int units)
    {
        if (units <= 0)
        {
            return 0;
        }

        if (units >= ChargeUnits)
        {
            return 100;
        }

        // This is integer ceiling division. 1 unit gives 1%, 990 gives 99%, and 991 to 999 already
        // show 100%. Since units < 1000 here, units × 100 cannot overflow.
        int ceiling = (units * 100 + ChargeUnits - 1) / ChargeUnits;
        return ceiling < 1 ? 1 : ceiling;
    }

    /// <summary>
    /// Longest delay for the tank-swap cue so that it finishes, plus its guard, before the reload ends.
    /// </summary>
    internal static float ClampTankSwapCueDelay(float delaySeconds, float reloadSeconds)
    {
        // A 5 s reload gives 5 − 3.688 − 0.05 = 1.262 s. Any reload shorter than 3.738 s gives 0,
        // so the cue starts at once.
        float latest = System.Math.Max(0f, reloadSeconds - TankSwapLastSoundSeconds - TankSwapTailGuardSeconds);
        // Negative delays become 0.
        return System.Math.Min(System.Math.Max(delaySeconds, 0f), latest);
    }

    // --- Sweep cone ----------------------------------------------------------------------

    /// <summary>
    /// End radius of the sweep cone for a given spray range: 0.9 m at the default 8 m, scaled
    /// proportionally with range.
    /// </summary>
    internal static float EndRadiusFor(float range) =>
        EndRadius * ClampRangeMetres(range) / DefaultRangeMetres;

    /// <summary>True when <paramref name="point"/> is inside the sweep cone from <paramref name="origin"/>
    /// along <paramref name="unitDir"/>.</summary>
    internal static bool IsInsideCone(
        ExtinguisherVec3 origin,
        ExtinguisherVec3 unitDir,
        ExtinguisherVec3 point,
        float range)
    {
        // The direction is normalised here, so callers may pass any finite, non-zero vector.
        if (!origin.IsFinite || !point.IsFinite || !TryNormalize(unitDir, out ExtinguisherVec3 dir))
        {
            return false;
        }

        float r = ClampRangeMetres(range);
        ExtinguisherVec3 toPoint = ExtinguisherVec3.Sub(point, origin);
        float t = ExtinguisherVec3.Dot(toPoint, dir);

        // The negated test also rejects NaN. Points behind the nozzle or beyond the range are
        // outside the cone.
        if (!(t >= 0f) || t > r)
        {
            return false;
        }

        float endRadius = EndRadiusFor(r);
        // The radius widens linearly from 0.2 m at the nozzle to endRadius at the range. At 8 m, a
        // point 4 m out allows 0.2 + 0.7 × 0.5 = 0.55 m.
        float radius = MuzzleRadius + ((endRadius - MuzzleRadius) * (t / r));
        ExtinguisherVec3 lateral = ExtinguisherVec3.Sub(toPoint, ExtinguisherVec3.Scale(dir, t));
        // Squared lengths are compared, so no square root is needed.
        return lateral.SqrMagnitude <= (radius * radius);
    }

    internal static bool AcceptsTarget(bool insideCone, bool occluded, bool alive) =>
        insideCone && !occluded && alive;

    /// <summary>
    /// Checks run in this order, and the first that fails names the verdict. A disabled feature
    /// reports Disabled even for the holder.
    /// </summary>
    internal static BlindTargetVerdict EvaluateBlindTarget(
        bool enabled,
        bool isHolder,
        bool isControlled,
        bool isDead) =>
        !enabled ? BlindTargetVerdict.Disabled :
        isHolder ? BlindTargetVerdict.Holder :
        !isControlled ? BlindTargetVerdict.NotControlled :
        isDead ? BlindTargetVerdict.Dead :
        BlindTargetVerdict.Accept;

    /// <summary>
    /// The IsFinite check sends +∞ to the 1 s default rather than clamping it to 10 s.
    /// </summary>
    internal static float ClampBlindSeconds(float v) =>
        IsFinite(v) ? Clamp(v, BlindSecondsMin, BlindSecondsMax, DefaultBlindSeconds) : DefaultBlindSeconds;

    /// <summary>Caps a blind expiry at <paramref name="now"/> plus the longest blind and
    /// <see cref="BlindExpiryLeewaySeconds"/>.</summary>
    internal static float ClampBlindExpiry(float expiry, float now) =>
        System.Math.Min(expiry, now + BlindSecondsMax + BlindExpiryLeewaySeconds);

    /// <summary>
    /// Writes the victim id and expiry into a blind payload; false when the buffer is too small.
    /// </summary>
    internal static bool EncodeBlindPayload(byte[] destination, ulong victimClientId, float expiryServerTime)
    {
        // Longer buffers are accepted, and only the first 12 bytes are written.
        if (destination is null || destination.Length < BlindPayloadBytes)
        {
            return false;
        }

        System.Span<byte> target = destination.AsSpan(0, BlindPayloadBytes);
        // The layout is bytes 0–7 for the victim id and bytes 8–11 for the expiry's float bits,
        // both little-endian. TryDecodeBlindPayload reads the same layout, so change both
        // together.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(target, victimClientId);
        // Writing the raw bits carries the float across exactly, independent of machine byte
        // order.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
            target[8..],
            System.BitConverter.SingleToInt32Bits(expiryServerTime));
        return true;
    }

    /// <summary>Accepts exactly <see cref="BlindPayloadBytes"/> bytes with a finite expiry.</summary>
    internal static bool TryDecodeBlindPayload(
        byte[] source,
        int length,
        out ulong victimClientId,
        out float expiryServerTime)
    {
        // The outputs are zeroed first, so every failing path returns 0 and 0.
        victimClientId = 0UL;
        expiryServerTime = 0f;

        // The declared length must be exactly 12, while the array itself may be longer.
        if (source is null || length != BlindPayloadBytes || source.Length < BlindPayloadBytes)
        {
            return false;
        }

        ReadOnlySpan<byte> payload = source.AsSpan(0, BlindPayloadBytes);
        ulong decodedVictim = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(payload);
        float decodedExpiry = System.BitConverter.Int32BitsToSingle(
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(payload[8..]));

        // A NaN or infinite expiry rejects the whole payload.
        if (!IsFinite(decodedExpiry))
        {
            return false;
        }

        victimClientId = decodedVictim;
        expiryServerTime = decodedExpiry;
        return true;
    }

    // --- Clamps (invalid configured values never raise) -------

    internal static float ClampChargeSeconds(float v) =>
        Clamp(v, MinChargeSeconds, MaxChargeSeconds, DefaultChargeSeconds);

    internal static float ClampRangeMetres(float v) =>
        Clamp(v, MinRangeMetres, MaxRangeMetres, DefaultRangeMetres);

    internal static float ClampSlowMultiplier(float v) =>
        Clamp(v, MinSlowMultiplier, MaxSlowMultiplier, DefaultSlowMultiplier);

    internal static float ClampSlowSeconds(float v) =>
        Clamp(v, MinSlowSeconds, MaxSlowSeconds, DefaultSlowSeconds);

    /// <summary>
    /// The IsFinite check sends ±∞ to the default rather than to a range end. The plain Clamp only
    /// catches NaN.
    /// </summary>
    internal static float ClampSprayDensity(float v)
    {
        if (!IsFinite(v))
        {
            return DefaultSprayDensity;
        }

        return Clamp(v, SprayDensityMin, SprayDensityMax, DefaultSprayDensity);
    }

    internal static float ClampSprayFollowsNozzle(float v)
    {
        if (!IsFinite(v))
        {
            return DefaultSprayFollowsNozzle;
        }

        return Clamp(v, SprayFollowsNozzleMin, SprayFollowsNozzleMax, DefaultSprayFollowsNozzle);
    }

    // --- Wire validation (the client supplies origin and direction; the host checks them) ---------

    /// <summary>
    /// The host's aim sanity check: all vectors finite, direction length within the accepted range,
    /// and origin no more than <see cref="MaxAimOriginDistance"/> from <paramref name="serverEye"/>.
    /// </summary>
    internal static bool ValidateAim(ExtinguisherVec3 origin, ExtinguisherVec3 dir, ExtinguisherVec3 serverEye)
    {
        // A non-finite server eye also fails the check, so an unusable host position never passes
        // an aim.
        if (!origin.IsFinite || !dir.IsFinite || !serverEye.IsFinite)
        {
            return false;
        }

        float sqrMagnitude = dir.SqrMagnitude;
        // The negated tests make a NaN length fail. The accepted length is 0.8 to 1.2.
        if (!(sqrMagnitude >= MinDirectionSqrMagnitude) || !(sqrMagnitude <= MaxDirectionSqrMagnitude))
        {
            return false;
        }

        // Squared comparison: the origin must lie within 6.25 (2.5²) of the eye.
        return ExtinguisherVec3.Sub(origin, serverEye).SqrMagnitude <= MaxAimOriginDistance * MaxAimOriginDistance;
    }

    /// <summary>Validation order: sender, holder, aim, emptiness, rate.</summary>
    internal static ExtinguisherUseVerdict EvaluateUse(
        bool senderIsHolder,
        bool holderValid,
        bool aimValid,
        bool wantsSpray,
        int chargeUnits,
        float now,
        float lastUseMessageTime)
    {
        if (!senderIsHolder)
        {
            return ExtinguisherUseVerdict.NotHolder;
        }

        if (!holderValid)
        {
            return ExtinguisherUseVerdict.HolderInvalid;
        }

        // A stop request is accepted after only the sender and holder checks. Bad aim, an empty
        // tank or the rate limit never block a stop.
        if (!wantsSpray)
        {
            return ExtinguisherUseVerdict.Accepted;
        }

        if (!aimValid)
        {
            return ExtinguisherUseVerdict.BadAim;
        }

        if (chargeUnits <= 0)
        {
            return ExtinguisherUseVerdict.Empty;
        }

        // The rate limit applies only to spray requests: fewer than 0.05 s since the last message
        // is rejected.
        if (now - lastUseMessageTime < MinUseMessageSeconds)
        {
            return ExtinguisherUseVerdict.RateLimited;
        }

        return ExtinguisherUseVerdict.Accepted;
    }

    /// <summary>
    /// Host tick, decided in priority order: a pending immediate-stop cause (<paramref
    /// name="holderLostReason"/>), then holder validity, then emptiness, then the aim timeout.
    /// </summary>
    internal static ExtinguisherStopReason ServerTickStop(
        bool spraying,
        int chargeUnits,
        bool holderValid,
        ExtinguisherStopReason holderLostReason,
        float now,
        float lastAimTime)
    {
        if (!spraying)
        {
            return ExtinguisherStopReason.None;
        }

        // A pending stop cause wins over every other check, including HolderInvalid.
        if (holderLostReason != ExtinguisherStopReason.None)
        {
            return holderLostReason;
        }

        if (!holderValid)
        {
            return ExtinguisherStopReason.HolderInvalid;
        }

        if (chargeUnits <= 0)
        {
            return ExtinguisherStopReason.Empty;
        }

        // The negated test treats a NaN interval as a timeout. Exactly 0.25 s still sprays.
        return !(now - lastAimTime <= AimTimeoutSeconds)
            ? ExtinguisherStopReason.AimTimeout
            : ExtinguisherStopReason.None;
    }

    /// <summary>Clamps the snapshot back into its legal range.</summary>
    internal static ExtinguisherSnapshot SanitizeSnapshot(ExtinguisherSnapshot s)
    {
        // Charge is clamped to [0, 1000].
        if (s.ChargeUnits < 0)
        {
            s.ChargeUnits = 0;
        }
        else if (s.ChargeUnits > ChargeUnits)
        {
            s.ChargeUnits = ChargeUnits;
        }

        // An empty tank can never be spraying.
        if (s.ChargeUnits == 0)
        {
            s.Spraying = false;
        }

        if (!s.Origin.IsFinite)
        {
            s.Origin = default;
            s.Spraying = false;
        }

        // The direction leaves here either unit length or zero. A zero direction never comes with
        // Spraying set.
        if (TryNormalize(s.Direction, out ExtinguisherVec3 unit))
        {
            s.Direction = unit;
        }
        else
        {
            s.Direction = default;
            s.Spraying = false;
        }

        return s;
    }

    /// <summary>
    /// The state heartbeat: fast while spraying, slow while idle.
    /// </summary>
    internal static float NextHeartbeat(bool spraying, float now) =>
        now + (spraying ? StateHeartbeatSprayingSeconds : StateHeartbeatIdleSeconds);

    // --- Slow (ExtinguisherSlow) -----------------------------------------------------------------

    /// <summary>
    /// Applies the slow to an agent's current speed. Rebases the raw speed whenever the observed
    /// value isn't what we last wrote.
    /// </summary>
    internal static float EnforceSpeed(ref SlowSpeedState s, float observedSpeed, float multiplier)
    {
        // A negative or non-finite speed is passed through unchanged and clears Applied, so the
        // next valid reading rebases.
        if (!IsFinite(observedSpeed) || observedSpeed < 0f)
        {
            // Nothing sane to rebase on; never latch (or leave latched) a stale raw.
            s.Applied = false;
            return observedSpeed;
        }

        // If the agent still has the speed last written, the earlier raw speed is kept. Otherwise
        // other code changed the speed and the observed value becomes the new raw. Example: raw 6,
        // multiplier 0.5, written 3. Observing 3 keeps raw 6; observing 8 rebases to raw 8 and
        // target 4.
        float raw = s.Applied && System.Math.Abs(observedSpeed - s.Written) <= SpeedMatchTolerance
            ? s.Raw
            : observedSpeed;
        float target = raw * ClampSlowMultiplier(multiplier);

        // Never increase speed.
        if (target > raw)
        {
            target = raw;
        }

        // Written is what the next call compares against to recognise its own write.
        s.Raw = raw;
        s.Written = target;
        s.Applied = true;
        return target;
    }

    /// <summary>Detaches the slow. Only when the agent still has the speed we wrote is the captured raw
    /// speed restored and true returned; otherwise the observed value stands.</summary>
    internal static bool TryRestoreSpeed(ref SlowSpeedState s, float observedSpeed, out float restore)
    {
        bool ours = s.Applied && System.Math.Abs(observedSpeed - s.Written) <= SpeedMatchTolerance;
        // Applied is cleared whether or not the speed was ours.
        s.Applied = false;

        // When the value is not ours, the result is false and restore is the observed speed, so
        // the caller leaves the agent alone.
        restore = ours
            ? s.Raw
            : observedSpeed;
        return ours;
    }

    /// <summary>Normalizes with double precision, rejecting NaN, infinities and degenerate lengths.</summary>
    internal static bool TryNormalize(ExtinguisherVec3 v, out ExtinguisherVec3 unit)
    {
        if (v.IsFinite)
        {
            // The length is summed in double so large finite components do not overflow. For
            // example, 1e20 squared exceeds float's range.
            double length = System.Math.Sqrt(
                (double)v.X * v.X + (double)v.Y * v.Y + (double)v.Z * v.Z);

            // Lengths of 1e-6 or less count as degenerate and are not normalised.
            if (length > MinNormalizableLength)
            {
                unit = new ExtinguisherVec3(
                    (float)(v.X / length),
                    (float)(v.Y / length),
                    (float)(v.Z / length));
                return true;
            }
        }

        unit = default;
        return false;
    }

    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // --- Private clamp helpers ------------------------------------------------------------
    // NaN -> fallback, everything else clamped to [min, max].

    private static float Clamp(float value, float min, float max, float fallback)
    {
        // NaN gives the fallback. ±∞ compares normally and clamps to min or max.
        if (float.IsNaN(value))
        {
            return fallback;
        }

        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}
