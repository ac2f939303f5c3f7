/*
 * Holds the melee swing rules: profile clamping, owner-side start gating with serial and variant
 * rotation, server-side request checks with a pending-hit state, force carry, target choice, and
 * hit payload sanitizing. On the server, EvaluateRequest comes first. On Accepted, Accept sets
 * HitPending, IsHitDue is polled until the contact time, and CompleteHit or Cancel then clears the
 * pending hit. While HitPending is set, each new request gets Busy. The owner calls OwnerTryStart
 * before sending, and its serial and variant go into the request. The message names and payload
 * sizes here have to match what MeleeSwingNet writes and reads.
 */
using System.Collections.Generic;

namespace MelvoDex.Weapons;

// Active contact profile for one weapon.
internal sealed class MeleeSwingProfile
{
    /// <summary>
    /// ClampProfile raises this to ContactSeconds when it is shorter or non-finite.
    /// IsFreshSwingState uses it as the window in which a strike is still shown.
    /// </summary>
    public float SwingClipSeconds;
    /// <summary>
    /// This is the delay from an accepted start to the server hit, since Accept sets PendingHitAt
    /// to now plus this. EffectiveCadence never lets cadence fall below this plus 0.05 s.
    /// </summary>
    public float ContactSeconds;
    public float CadenceSeconds;
    public float ReachMetres;
    public float RadiusMetres;
    public float EnemyForce;
    public int PlayerDamage;
    /// <summary>
    /// ClampProfile reduces this to 2 or 0. A value of 2 turns on the A/B variant rotation and the
    /// trigger suffixes.
    /// </summary>
    public int AlternateClips;
    public int HitId = 1;
    public float HitAudioVolume = 1f;
    public string FpSwingTrigger;
    public string TpSwingTrigger;
    /// <summary>
    /// ClampProfile resets any value outside Melee..MeleeBlunt to Melee.
    /// </summary>
    public WeaponWorldContactKind WorldContactKind = WeaponWorldContactKind.Melee;
}

/// <summary>
/// Magnitude and Distance square in double, so large float components do not overflow before the
/// square root.
/// </summary>
internal readonly struct MeleeVec3
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public MeleeVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float Magnitude => (float)System.Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

    public bool IsFinite => MeleeSwingRules.IsFinite(X) && MeleeSwingRules.IsFinite(Y)
        && MeleeSwingRules.IsFinite(Z);

    public static float Distance(MeleeVec3 a, MeleeVec3 b)
    {
        double dx = (double)a.X - b.X;
        double dy = (double)a.Y - b.Y;
        double dz = (double)a.Z - b.Z;
        return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

internal sealed class MeleeSwingServerState
{
    public bool HasAccepted;
    public float LastAcceptedStart;
    public bool HitPending;
    public float PendingHitAt;
    public ushort PendingSerial;
    public byte PendingVariant;
    public ulong PendingHolderClientId;
    /// <summary>
    /// Holds the fractional part of enemy force left over from earlier swings; ConsumeCarry updates
    /// it.
    /// </summary>
    public float EnemyForceCarry;
}

internal sealed class MeleeSwingOwnerState
{
    public bool HasStarted;
    public float LastLocalStart;
    /// <summary>
    /// Increments once per started swing and wraps from 65535 to 0.
    /// </summary>
    public ushort NextSerial;
    public byte NextVariant;
}

internal static class MeleeSwingRules
{
    internal const string SwingMessage = "ZENRIRIX_Melee_Swing_v1";
    internal const string SwingStateMessage = "ZENRIRIX_Melee_SwingState_v1";
    internal const string HitMessage = "ZENRIRIX_Melee_Hit_v2";
    internal const string HitMessageV1 = "ZENRIRIX_Melee_Hit_v1";

    /// <summary>
    /// 35 bytes: ulong id, ushort serial, byte variant, and six floats.
    /// </summary>
    internal const int SwingPayloadBytes = 8 + 2 + 1 + 24;
    internal const int SwingStatePayloadBytes = 8 + 8 + 2 + 1 + 4;
    /// <summary>
    /// 58 bytes: v1's 46 plus three floats of strike direction.
    /// </summary>
    internal const int HitPayloadBytes = 8 + 2 + 1 + 8 + 12 + 12 + 2 + 1 + 12;
    internal const int HitPayloadBytesV1 = 8 + 2 + 1 + 8 + 12 + 12 + 2 + 1;

    internal const byte VariantA = 0;
    internal const byte VariantB = 1;

    internal const float CadenceToleranceSeconds = 0.1f;
    internal const float AimOriginToleranceMetres = 3f;
    internal const float NoiseRange = 17f;
    internal const float NoiseLoudness = 0.8f;
    /// <summary>
    /// Used twice: as a cap on cadence slack (a quarter of cadence) and as the early and late
    /// margin in IsFreshSwingState.
    /// </summary>
    internal const float StaleSlackSeconds = 0.25f;
    internal const int MaxEnemiesPerSwing = 1;
    internal const int MaxPlayersPerSwing = 1;

    // Physics query mask for melee world contact.
    internal const int WorldMaskFists = 11012424;

    private const float ContactCadenceMarginSeconds = 0.05f;
    private const float MinForwardLength = 0.9f;
    private const float MaxForwardLength = 1.1f;
    /// <summary>
    /// A normal whose length is within this of 1 is left exactly as sent.
    /// </summary>
    private const double UnitNormalTolerance = 1e-6f;
    /// <summary>
    /// Keeps a total such as 2.99999 from flooring to 2 in ConsumeCarry.
    /// </summary>
    private const double ForceCarryEpsilon = 1e-4;

    internal const float MinCadenceSeconds = 0.2f;
    internal const float MaxCadenceSeconds = 10f;
    internal const float MinReachMetres = 0.5f;
    internal const float MaxReachMetres = 4f;
    internal const float MinRadiusMetres = 0.05f;
    internal const float MaxRadiusMetres = 1.5f;
    internal const float MinEnemyForce = 0f;
    internal const float MaxEnemyForce = 20f;
    internal const int MinPlayerDamage = 0;
    internal const int MaxPlayerDamage = 100;
    internal const float MinContactSeconds = 0.05f;
    internal const float MaxContactSeconds = 3f;
    internal const float MinHitAudioVolume = 0f;
    internal const float MaxHitAudioVolume = 2f;
    internal const float DefaultHitAudioVolume = 1f;

    // v1 hits always draw as Melee contact.
    internal static WeaponWorldContactKind HitDrawKind(bool isV2,
        WeaponWorldContactKind profileKind)
    {
        return isV2 ? profileKind : WeaponWorldContactKind.Melee;
    }

    /// <summary>
    /// Example: cadence 0.2 with contact 0.5 gives max(0.2, 0.55) = 0.55, so a new swing cannot
    /// start before the previous contact.
    /// </summary>
    internal static float EffectiveCadence(MeleeSwingProfile p)
    {
        return System.Math.Max(p.CadenceSeconds, p.ContactSeconds + ContactCadenceMarginSeconds);
    }

    /// <summary>
    /// ContactSeconds is clamped before SwingClipSeconds is compared with it. NaN inputs go to the
    /// minimum through Clamp. Example: EnemyForce 3.3 becomes 3.5 and 25 becomes 20.
    /// </summary>
    internal static void ClampProfile(MeleeSwingProfile p)
    {
        if (p == null)
        {
            return;
        }

        p.CadenceSeconds = Clamp(p.CadenceSeconds, MinCadenceSeconds, MaxCadenceSeconds);
        p.ReachMetres = Clamp(p.ReachMetres, MinReachMetres, MaxReachMetres);
        p.RadiusMetres = Clamp(p.RadiusMetres, MinRadiusMetres, MaxRadiusMetres);
        p.EnemyForce = RoundToHalf(Clamp(p.EnemyForce, MinEnemyForce, MaxEnemyForce));
        p.PlayerDamage = p.PlayerDamage < MinPlayerDamage ? MinPlayerDamage
            : p.PlayerDamage > MaxPlayerDamage ? MaxPlayerDamage : p.PlayerDamage;
        p.ContactSeconds = Clamp(p.ContactSeconds, MinContactSeconds, MaxContactSeconds);
        if (!IsFinite(p.SwingClipSeconds) || p.SwingClipSeconds < p.ContactSeconds)
        {
            p.SwingClipSeconds = p.ContactSeconds;
        }

        p.HitAudioVolume = IsFinite(p.HitAudioVolume)
            ? Clamp(p.HitAudioVolume, MinHitAudioVolume, MaxHitAudioVolume)
            : DefaultHitAudioVolume;
        // Examples: 1 becomes 0, and 3 or more becomes 2.
        p.AlternateClips = p.AlternateClips >= 2 ? 2 : 0;
        p.FpSwingTrigger = p.FpSwingTrigger ?? string.Empty;
        p.TpSwingTrigger = p.TpSwingTrigger ?? string.Empty;
        if (p.WorldContactKind < WeaponWorldContactKind.Melee
            || p.WorldContactKind > WeaponWorldContactKind.MeleeBlunt)
        {
            p.WorldContactKind = WeaponWorldContactKind.Melee;
        }
    }

    /// <summary>
    /// Example: 1.25 doubled is 2.5, which rounds away from zero to 3, giving 1.5. Likewise -1.25
    /// gives -1.5.
    /// </summary>
    internal static float RoundToHalf(float value)
    {
        return (float)(System.Math.Round(value * 2d, System.MidpointRounding.AwayFromZero) / 2d);
    }

    /// <summary>
    /// The forward vector must be close to unit length (0.9 to 1.1), and the claimed eye must lie
    /// within 3 m of the server's eye for the holder.
    /// </summary>
    internal static bool ValidateAim(MeleeVec3 eye, MeleeVec3 forward, MeleeVec3 serverEye)
    {
        if (!eye.IsFinite || !forward.IsFinite || !serverEye.IsFinite)
        {
            return false;
        }

        float length = forward.Magnitude;
        if (length < MinForwardLength || length > MaxForwardLength)
        {
            return false;
        }

        return MeleeVec3.Distance(eye, serverEye) <= AimOriginToleranceMetres;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing one decides the verdict. Example: with
    /// cadence 0.55, slack is min(0.1, 0.1375) = 0.1, so a request is accepted 0.45 s after the
    /// last start. With cadence 0.2, slack is 0.05, so 0.15 s is enough.
    /// </summary>
    internal static MeleeSwingVerdict EvaluateRequest(
        MeleeSwingServerState s,
        MeleeSwingProfile p,
        float now,
        bool senderIsHolder,
        bool holderValid,
        bool aimValid)
    {
        if (!senderIsHolder)
        {
            return MeleeSwingVerdict.NotHolder;
        }

        if (!holderValid)
        {
            return MeleeSwingVerdict.HolderInvalid;
        }

        if (!aimValid)
        {
            return MeleeSwingVerdict.BadAim;
        }

        // Never accept a swing while the previous one's hit is still pending, regardless of cadence.
        if (s.HitPending)
        {
            return MeleeSwingVerdict.Busy;
        }

        if (s.HasAccepted)
        {
            float cadence = EffectiveCadence(p);
            float slack = System.Math.Min(
                CadenceToleranceSeconds,
                StaleSlackSeconds * cadence);
            if (now - s.LastAcceptedStart < cadence - slack)
            {
                return MeleeSwingVerdict.Cadence;
            }
        }

        return MeleeSwingVerdict.Accepted;
    }

    /// <summary>
    /// Call only after an Accepted verdict. The variant is sanitized against the profile, so a B
    /// request is stored as A when alternates are off.
    /// </summary>
    internal static void Accept(
        MeleeSwingServerState s,
        MeleeSwingProfile p,
        float now,
        ushort serial,
        byte variant,
        ulong holderClientId)
    {
        s.HasAccepted = true;
        s.LastAcceptedStart = now;
        s.HitPending = true;
        s.PendingHitAt = now + p.ContactSeconds;
        s.PendingSerial = serial;
        s.PendingVariant = SanitizeVariant(variant, p.AlternateClips);
        s.PendingHolderClientId = holderClientId;
    }

    internal static bool IsHitDue(MeleeSwingServerState s, float now)
    {
        return s.HitPending && now >= s.PendingHitAt;
    }

    internal static void CompleteHit(MeleeSwingServerState s)
    {
        s.HitPending = false;
    }

    // Every cancel drops the pending hit; despawn, revoke, host stop and reload also clear
    // accepted state and force carry so a fresh holder can swing at once.
    internal static bool Cancel(MeleeSwingServerState s, MeleeCancelReason r)
    {
        bool wasPending = s.HitPending;
        s.HitPending = false;
        if (r == MeleeCancelReason.Despawn || r == MeleeCancelReason.HolderRevoked
            || r == MeleeCancelReason.HostStop || r == MeleeCancelReason.Reload)
        {
            s.HasAccepted = false;
            s.EnemyForceCarry = 0f;
        }

        return wasPending;
    }

    /// <summary>
    /// The owner waits the full cadence with no slack, which is stricter than the server's check,
    /// so a request sent on time is not refused as Cadence. Example: serial 65535 is returned and
    /// NextSerial wraps to 0.
    /// </summary>
    internal static bool OwnerTryStart(
        MeleeSwingOwnerState o,
        MeleeSwingProfile p,
        float now,
        out ushort serial,
        out byte variant)
    {
        if (o.HasStarted && now - o.LastLocalStart < EffectiveCadence(p))
        {
            serial = 0;
            variant = VariantA;
            return false;
        }

        serial = o.NextSerial;
        o.NextSerial = unchecked((ushort)(o.NextSerial + 1));
        variant = SanitizeVariant(o.NextVariant, p.AlternateClips);
        o.NextVariant = NextVariantAfter(variant, p.AlternateClips);
        o.HasStarted = true;
        o.LastLocalStart = now;
        return true;
    }

    // Reset clears both cadence and the variant toggle; equipping clears the toggle only so
    // equipping cannot bypass cadence.
    internal static void OwnerReset(MeleeSwingOwnerState o)
    {
        o.HasStarted = false;
        o.NextVariant = VariantA;
    }

    internal static void OwnerEquipped(MeleeSwingOwnerState o)
    {
        o.NextVariant = VariantA;
    }

    /// <summary>
    /// Examples with alternates on: 3 gives 1 and 2 gives 0.
    /// </summary>
    internal static byte SanitizeVariant(byte v, int alternateClips)
    {
        if (alternateClips < 2)
        {
            return VariantA;
        }

        return (byte)(v & 1);
    }

    internal static byte NextVariantAfter(byte v, int alternateClips)
    {
        if (alternateClips < 2)
        {
            return VariantA;
        }

        return v == VariantA ? VariantB : VariantA;
    }

    /// <summary>
    /// Example: "Swing" with alternates 2 and variant 1 gives "SwingB". With alternates off it
    /// stays "Swing".
    /// </summary>
    internal static string ResolveTrigger(string baseTrigger, int alternateClips, byte variant)
    {
        if (string.IsNullOrEmpty(baseTrigger))
        {
            return string.Empty;
        }

        if (alternateClips >= 2)
        {
            return baseTrigger + (variant == VariantB ? "B" : "A");
        }

        return baseTrigger;
    }

    internal static int ConsumeEnemyForce(MeleeSwingServerState s, float force)
    {
        return ConsumeCarry(ref s.EnemyForceCarry, force);
    }

    // Fractional force carries over to later swings.
    internal static int ConsumeCarry(ref float carry, float force)
    {
        if (!(force > 0f) || !IsFinite(force))
        {
            return 0;
        }

        double total = carry + force;
        double whole = System.Math.Floor(total + ForceCarryEpsilon);
        carry = (float)(total - whole);
        return (int)whole;
    }

    // Nearest eligible, not occluded, non-holder candidate per kind.
    internal static MeleeSelection SelectTargets(
        IReadOnlyList<MeleeCandidate> c,
        bool playersEnabled)
    {
        // An index of -1 means no candidate of that kind was chosen.
        MeleeSelection sel = new MeleeSelection { EnemyIndex = -1, PlayerIndex = -1 };
        if (c == null)
        {
            return sel;
        }

        float bestEnemy = 0f;
        float bestPlayer = 0f;
        for (int i = 0; i < c.Count; i++)
        {
            MeleeCandidate cand = c[i];
            if (!cand.Eligible || cand.Occluded || cand.IsHolder || float.IsNaN(cand.Distance))
            {
                continue;
            }

            if (cand.Kind == MeleeHitKind.Enemy)
            {
                // The comparison is strict, so on equal distances the earlier candidate in the
                // list wins.
                if (sel.EnemyIndex < 0 || cand.Distance < bestEnemy)
                {
                    sel.EnemyIndex = i;
                    bestEnemy = cand.Distance;
                }
            }
            else if (cand.Kind == MeleeHitKind.Player && playersEnabled)
            {
                if (sel.PlayerIndex < 0 || cand.Distance < bestPlayer)
                {
                    sel.PlayerIndex = i;
                    bestPlayer = cand.Distance;
                }
            }
        }

        return sel;
    }

    // A late or future accepted-server-time stamp must never replay a visible strike.
    internal static bool IsFreshSwingState(float acceptedServerTime, float localServerTime, float swingClipSeconds)
    {
        // Example: with a 0.5 s clip, ages from -0.25 to 0.75 s count as fresh.
        float age = localServerTime - acceptedServerTime;
        return age >= -StaleSlackSeconds && age <= swingClipSeconds + StaleSlackSeconds;
    }

    // Rejects an unknown kind or a non-finite point; normalizes the normal and resets
    // out-of-range surface and family values in place. Returns true when the payload is usable.
    internal static bool SanitizeHit(
        ref MeleeHitKind kind,
        ref float px,
        ref float py,
        ref float pz,
        ref float nx,
        ref float ny,
        ref float nz,
        ref short surfaceIndex,
        ref byte family,
        int surfaceCount,
        int familyCount)
    {
        if (kind != MeleeHitKind.Enemy && kind != MeleeHitKind.Player && kind != MeleeHitKind.World)
        {
            return false;
        }

        if (!IsFinite(px) || !IsFinite(py) || !IsFinite(pz))
        {
            return false;
        }

        double len = IsFinite(nx) && IsFinite(ny) && IsFinite(nz)
            ? System.Math.Sqrt((double)nx * nx + (double)ny * ny + (double)nz * nz)
            : 0d;
        // Scaling happens only when the length is off from 1 by more than 1e-6. Example: (0, 2, 0)
        // becomes (0, 1, 0).
        if (len > 1e-6)
        {
            if (System.Math.Abs(len - 1d) > UnitNormalTolerance)
            {
                nx = (float)(nx / len);
                ny = (float)(ny / len);
                nz = (float)(nz / len);
            }
        }
        else
        {
            // Zero-length or non-finite normal falls back to world up.
            nx = 0f;
            ny = 1f;
            nz = 0f;
        }

        // -1 means no surface and is kept. Anything below -1, or at or above the surface count, is
        // reset to -1.
        if (surfaceIndex < -1 || surfaceIndex >= surfaceCount)
        {
            surfaceIndex = -1;
        }

        if (family >= familyCount)
        {
            family = 0;
        }

        return true;
    }

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float Clamp(float value, float min, float max)
    {
        // NaN fails value >= min and becomes min. Negative infinity also becomes min, and positive
        // infinity becomes max.
        if (!(value >= min))
        {
            return min;
        }

        return value > max ? max : value;
    }
}
