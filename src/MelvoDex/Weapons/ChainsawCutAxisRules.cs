/*
 * Picks the source of a chainsaw cut axis and vets a bar pose sent by the holder's client before
 * it may be used. A holder that is not the server sends a pose on a fixed interval while revving.
 * JudgeBarPose checks the pose's presence, holder, age, finiteness, bar length and distance from
 * the eye. JudgeBarPoseEye then checks the reported eye and forward against the host's own view of
 * the holder. SelectCutAxisSource prefers first person, then an accepted owner pose, then a
 * resolved world bar, then the eye, and the log-name methods turn each verdict or source into a
 * short string.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class ChainsawCutAxisRules
{
    internal const string BarPoseMessage = "ZENRIRIX_Chainsaw_BarPose_v2";
    /// <summary>
    /// 14 four-byte floats make the 56 bytes.
    /// </summary>
    internal const int BarPosePayloadBytes = 56; // 14 floats

    // Sent from the holder at 10 Hz while revving.
    internal const float BarPoseSendIntervalSeconds = 0.1f;

    // A pose this old or older counts as stale.
    internal const float BarPoseFreshSeconds = 0.25f;

    // |start - end| must sit inside 0.9..1.1 of the known bar length.
    internal const float BarPoseLengthTolerance = 0.1f;

    // The bar root must lie within 1.5 m of the reported eye.
    internal const float BarPoseEyeToleranceMetres = 1.5f;

    // The reported forward must be a clean unit vector.
    internal const float BarPoseForwardLengthTolerance = 0.1f;

    // The reported forward must not point away from the host's view of the holder's forward.
    internal const float BarPoseEyeMinForwardDot = 0f;

    /// <summary>
    /// A host forward whose squared length is at or below this, about 1e-4 in length, counts as
    /// having no direction, which keeps the divide in JudgeBarPoseEye away from zero.
    /// </summary>
    private const double MinHostForwardSqr = 1e-08;

    /// <summary>
    /// The first matching rule wins. A remote holder with an accepted pose gets OwnerPose even when
    /// a world bar resolved. A local holder whose first-person bar is unverified never gets
    /// OwnerPose and falls to World or Eye.
    /// </summary>
    internal static ChainsawCutAxisSource SelectCutAxisSource(bool holderIsLocalPlayer, bool fpBarVerified, bool ownerPoseAccepted, bool worldBarResolved)
    {
        if (holderIsLocalPlayer && fpBarVerified)
            return ChainsawCutAxisSource.FirstPerson;

        if (!holderIsLocalPlayer && ownerPoseAccepted)
            return ChainsawCutAxisSource.OwnerPose;

        return worldBarResolved ? ChainsawCutAxisSource.World : ChainsawCutAxisSource.Eye;
    }

    /// <summary>
    /// Always false on the server. With nextSendAt 5.0 and now 5.0 it sends, because the comparison
    /// is inclusive.
    /// </summary>
    internal static bool ShouldSendBarPose(bool isServer, bool holderIsLocalAndValid, bool revving, float now, float nextSendAt)
    {
        return !isServer && holderIsLocalAndValid && revving && now >= nextSendAt;
    }

    /// <summary>
    /// The caller stores this after each send, so now 5.0 gives 5.1 and at most one pose goes out
    /// per 0.1 s of the clock passed in.
    /// </summary>
    internal static float NextBarPoseSendAt(float now)
    {
        return now + BarPoseSendIntervalSeconds;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure is returned, so one verdict names only
    /// the earliest problem. Positions are widened to double before any subtraction.
    /// </summary>
    internal static ChainsawBarPoseVerdict JudgeBarPose(
        bool havePose,
        bool sameHolder,
        float ageSeconds,
        float bx, float by, float bz,
        float tx, float ty, float tz,
        float eyeX, float eyeY, float eyeZ)
    {
        if (!havePose)
            return ChainsawBarPoseVerdict.Missing;

        if (!sameHolder)
            return ChainsawBarPoseVerdict.OtherHolder;

        // NaN fails every comparison, so it needs its own test. An age of 0.249 is fresh and 0.25
        // is stale.
        if (float.IsNaN(ageSeconds) || ageSeconds < 0f || ageSeconds >= BarPoseFreshSeconds)
            return ChainsawBarPoseVerdict.Stale;

        if (!ChainsawRules.IsFinite(bx) || !ChainsawRules.IsFinite(by) || !ChainsawRules.IsFinite(bz)
            || !ChainsawRules.IsFinite(tx) || !ChainsawRules.IsFinite(ty) || !ChainsawRules.IsFinite(tz)
            || !ChainsawRules.IsFinite(eyeX) || !ChainsawRules.IsFinite(eyeY) || !ChainsawRules.IsFinite(eyeZ))
            return ChainsawBarPoseVerdict.NonFinite;

        var sx = (double)tx - bx;
        var sy = (double)ty - by;
        var sz = (double)tz - bz;
        var length = Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // Both bounds are inclusive. For a bar length of 1 m, a b-to-t distance from 0.9 to 1.1 m
        // passes.
        var lowerBound = ChainsawRules.FpBarWorldLengthMetres * (1f - BarPoseLengthTolerance);
        var upperBound = ChainsawRules.FpBarWorldLengthMetres * (1f + BarPoseLengthTolerance);
        if (length < lowerBound || length > upperBound)
            return ChainsawBarPoseVerdict.Length;

        var dx = (double)bx - eyeX;
        var dy = (double)by - eyeY;
        var dz = (double)bz - eyeZ;
        // Squared distances are compared, which avoids a square root: 1.5² is 2.25, so a root
        // exactly 1.5 m away still passes.
        var tolerance = BarPoseEyeToleranceMetres * BarPoseEyeToleranceMetres;
        if (dx * dx + dy * dy + dz * dz > tolerance)
            return ChainsawBarPoseVerdict.FarFromEye;

        return ChainsawBarPoseVerdict.Accepted;
    }

    /// <summary>
    /// Only a pose that JudgeBarPose accepted goes on. The ex to fz values are the client's and are
    /// tested against the hex to hfz values the host holds, and both eye-distance checks reuse the
    /// 1.5 m limit.
    /// </summary>
    internal static ChainsawBarPoseEyeVerdict JudgeBarPoseEye(
        ChainsawBarPoseVerdict bar,
        bool hasHostEye,
        bool visibleFromHostEye,
        float ex, float ey, float ez,
        float fx, float fy, float fz,
        float hex, float hey, float hez,
        float hfx, float hfy, float hfz,
        float bx, float by, float bz)
    {
        if (bar != ChainsawBarPoseVerdict.Accepted)
            return ChainsawBarPoseEyeVerdict.BarRefused;

        var hforwardSqr = (double)hfx * hfx + (double)hfy * hfy + (double)hfz * hfz;
        // Host values are checked before the client's, so a missing host view reports NoHostEye
        // even when the client values are also bad.
        if (!hasHostEye || !ChainsawRules.IsFinite(hex) || !ChainsawRules.IsFinite(hey) || !ChainsawRules.IsFinite(hez)
            || !ChainsawRules.IsFinite(hfx) || !ChainsawRules.IsFinite(hfy) || !ChainsawRules.IsFinite(hfz) || hforwardSqr <= MinHostForwardSqr)
            return ChainsawBarPoseEyeVerdict.NoHostEye;

        if (!ChainsawRules.IsFinite(ex) || !ChainsawRules.IsFinite(ey) || !ChainsawRules.IsFinite(ez)
            || !ChainsawRules.IsFinite(fx) || !ChainsawRules.IsFinite(fy) || !ChainsawRules.IsFinite(fz))
            return ChainsawBarPoseEyeVerdict.NonFinite;

        // A forward of (0, 0, 0.95) passes, while (0, 0, 0.5) gives BadForward.
        var forwardLength = Math.Sqrt((double)fx * fx + (double)fy * fy + (double)fz * fz);
        var lowerBound = 1f - BarPoseForwardLengthTolerance;
        var upperBound = 1f + BarPoseForwardLengthTolerance;
        if (forwardLength < lowerBound || forwardLength > upperBound)
            return ChainsawBarPoseEyeVerdict.BadForward;

        var eyeTolerance = BarPoseEyeToleranceMetres * BarPoseEyeToleranceMetres;
        var eyeOffsetX = (double)ex - hex;
        var eyeOffsetY = (double)ey - hey;
        var eyeOffsetZ = (double)ez - hez;
        if (eyeOffsetX * eyeOffsetX + eyeOffsetY * eyeOffsetY + eyeOffsetZ * eyeOffsetZ > eyeTolerance)
            return ChainsawBarPoseEyeVerdict.FarFromHostEye;

        // The bar root must also lie near the eye the client reported.
        var barEyeDistX = (double)bx - ex;
        var barEyeDistY = (double)by - ey;
        var barEyeDistZ = (double)bz - ez;
        if (barEyeDistX * barEyeDistX + barEyeDistY * barEyeDistY + barEyeDistZ * barEyeDistZ > eyeTolerance)
            return ChainsawBarPoseEyeVerdict.FarFromBar;

        // This is the cosine of the angle between the two forwards, normalised by both lengths. A
        // perpendicular pair gives 0 and passes, so only turns past 90 degrees give Turned.
        var dot = ((double)fx * hfx + (double)fy * hfy + (double)fz * hfz) / (forwardLength * Math.Sqrt(hforwardSqr));
        if (dot < BarPoseEyeMinForwardDot)
            return ChainsawBarPoseEyeVerdict.Turned;

        // Visibility is checked last, so Hidden appears only when all the geometry checks passed.
        if (!visibleFromHostEye)
            return ChainsawBarPoseEyeVerdict.Hidden;

        return ChainsawBarPoseEyeVerdict.Accepted;
    }

    /// <summary>
    /// Both conditions must hold: an owner pose whose eye check failed does not use the owner eye.
    /// </summary>
    internal static bool UsesOwnerEye(ChainsawCutAxisSource source, ChainsawBarPoseEyeVerdict eye)
    {
        return source == ChainsawCutAxisSource.OwnerPose && eye == ChainsawBarPoseEyeVerdict.Accepted;
    }

    /// <summary>
    /// Any value not listed maps to "unknown".
    /// </summary>
    internal static string BarPoseVerdictLogName(ChainsawBarPoseVerdict verdict)
    {
        return verdict switch
        {
            ChainsawBarPoseVerdict.Accepted => "accepted",
            ChainsawBarPoseVerdict.Missing => "missing",
            ChainsawBarPoseVerdict.OtherHolder => "other-holder",
            ChainsawBarPoseVerdict.Stale => "stale",
            ChainsawBarPoseVerdict.NonFinite => "non-finite",
            ChainsawBarPoseVerdict.Length => "length",
            ChainsawBarPoseVerdict.FarFromEye => "far-from-eye",
            _ => "unknown",
        };
    }

    internal static string BarPoseEyeVerdictLogName(ChainsawBarPoseEyeVerdict verdict)
    {
        return verdict switch
        {
            ChainsawBarPoseEyeVerdict.Accepted => "accepted",
            ChainsawBarPoseEyeVerdict.BarRefused => "bar-refused",
            ChainsawBarPoseEyeVerdict.NoHostEye => "no-host-eye",
            ChainsawBarPoseEyeVerdict.NonFinite => "non-finite",
            ChainsawBarPoseEyeVerdict.BadForward => "bad-forward",
            ChainsawBarPoseEyeVerdict.FarFromHostEye => "far-from-host-eye",
            ChainsawBarPoseEyeVerdict.FarFromBar => "far-from-bar",
            ChainsawBarPoseEyeVerdict.Turned => "turned",
            ChainsawBarPoseEyeVerdict.Hidden => "hidden",
            _ => "unknown",
        };
    }

    /// <summary>
    /// bodyView only changes the result for Eye and any other unlisted source.
    /// </summary>
    internal static string LogName(ChainsawCutAxisSource source, bool bodyView)
    {
        return source switch
        {
            ChainsawCutAxisSource.FirstPerson => "fp",
            ChainsawCutAxisSource.World => "world",
            ChainsawCutAxisSource.OwnerPose => "owner",
            _ => bodyView ? "body" : "eye",
        };
    }
}
