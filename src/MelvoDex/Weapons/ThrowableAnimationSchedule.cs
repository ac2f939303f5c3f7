using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Timing rules for the hold-to-throw and the throw animation's manifest, kept free of
/// Unity so they can run without an Animator, an input device or a clock.
/// </summary>
internal static class ThrowHoldRules
{
    internal const float StowSeconds = 0.28f;
    internal const float RestoreAfterReleaseSeconds = 0.8f;
    internal const float MaxHoldSeconds = 6f;

    internal const float ReadyFallbackLeadSeconds = 0.05f;
    internal const float MaxFollowThroughSeconds = 1.5f;
    internal const float ExitGraceSeconds = 0.1f;

    internal const float ThrowDeadlineMarginSeconds = 1.5f;
    internal const float TicketSlackSeconds = 1.5f;
    internal const float ManifestBackstopSlackSeconds = 3f;

    /// <summary>The vanilla throw's duration in seconds.</summary>
    internal const float VanillaThrowSeconds = 1.16f;

    /// <summary>The latest point of the wind-up at which the molotov's lighter fires.</summary>
    internal const float MolotovLighterSeconds = 0.4f;

    /// <summary>The throwable's network ticket lifetime in seconds.</summary>
    internal const float TicketLifetimeSeconds = 10.98f;

    internal const float MaxLocalThrowSeconds = 12.58f;
    internal const float RemotePresentationTimeoutSeconds = 11.78f;
    internal const float RemoteRestoreSeconds = VanillaThrowSeconds;
    internal const float StowTimeoutSeconds = 14f;

    private const string NumberPattern = @"-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?";

    /// <summary>
    /// The timeline built from defaults only, used when no manifest values are available.
    /// </summary>
    internal static ThrowTiming DefaultTiming()
    {
        // NaN for every input takes every fallback: ready 0.05 s before the clamped release, no
        // ignite, duration release plus 0.8 s.
        return ResolveTiming(float.NaN, float.NaN, float.NaN, float.NaN);
    }

    /// <summary>
    /// The molotov's timeline when no manifest could be read: the default timeline with
    /// ignition at 0.7 s at the latest.
    /// </summary>
    internal static ThrowTiming MolotovFallbackTiming()
    {
        ThrowTiming defaults = DefaultTiming();
        // Ignite at 0.7 s, or at ready if that is earlier. The lighter comes at 0.4 s, or at
        // ignite if that is earlier.
        float ignite = Math.Min(MolotovRules.IgniteSeconds, defaults.Ready);
        return new ThrowTiming(
            defaults.Release,
            defaults.Ready,
            ignite,
            defaults.ClipEnd,
            Math.Min(MolotovLighterSeconds, ignite));
    }

    internal static ThrowTiming ResolveTiming(
        float rawRelease,
        float rawReady,
        float rawIgnite,
        float rawDuration)
    {
        // The release is resolved first because ready and duration are checked against it.
        float release = MolotovRules.ClampReleaseSeconds(rawRelease);
        // Ready must lie strictly between 0 and the release. Otherwise it is 0.05 s before the
        // release, floored at 0. With release 1.0 and ready 1.2, ready becomes 0.95.
        float ready = IsFinite(rawReady) && rawReady > 0f && rawReady < release
            ? rawReady
            : Math.Max(0f, release - ReadyFallbackLeadSeconds);
        // An ignite of 0 means no Ignite event, since the machine fires it only for positive
        // times. Ignite never comes after ready.
        float ignite = IsFinite(rawIgnite) && rawIgnite > 0f ? Math.Min(rawIgnite, ready) : 0f;
        // The duration must reach the release, else the default of release plus 0.8 s is used. It
        // is then capped at release plus 1.5 s: release 1.0 with a duration of 4 gives 2.5.
        float duration = IsFinite(rawDuration) && rawDuration >= release
            ? rawDuration
            : release + RestoreAfterReleaseSeconds;
        duration = Math.Min(duration, release + MaxFollowThroughSeconds);
        // The lighter stays 0 on this path, so the machine fires no Lighter event.
        return new ThrowTiming(release, ready, ignite, duration, 0f);
    }

    internal static ThrowTiming ResolveManifestTiming(string json)
    {
        // "release" is used only if positive, else "releaseSeconds". Both are looked up anywhere
        // in the text, nested objects included.
        return ResolveTiming(
            TryReadNumber(json, "release", out float release) && release > 0f
                ? release
                : TryReadNumber(json, "releaseSeconds", out float releaseAlias) ? releaseAlias : float.NaN,
            TryReadNumber(json, "readyTime", out float ready) ? ready : float.NaN,
            TryReadNumber(json, "ignite", out float ignite) ? ignite : float.NaN,
            TryReadNumber(json, "durationSeconds", out float duration) ? duration : float.NaN);
    }

    private const string FirstPersonClipsKey = "firstPersonClips";

    /// <summary>
    /// Reads the `firstPersonClips` block of a manifest. On false
    /// <paramref name="missingKey"/> names the block or the entry that is absent or unusable.
    /// </summary>
    internal static bool TryReadFirstPersonClips(
        string json,
        out FirstPersonClipSet clips,
        out string missingKey)
    {
        clips = default;
        if (!TryGetObjectText(json, FirstPersonClipsKey, out string block))
        {
            missingKey = FirstPersonClipsKey;
            return false;
        }
        // Short-circuits, so missingKey names the first unusable clip in the order draw, hold,
        // throw.
        if (!TryReadClipName(block, "draw", out string draw, out missingKey)
            || !TryReadClipName(block, "hold", out string hold, out missingKey)
            || !TryReadClipName(block, "throw", out string thrown, out missingKey))
        {
            return false;
        }
        if (!TryReadNumber(block, "throwReleaseSeconds", out float releaseSeconds)
            || !IsPositiveFinite(releaseSeconds))
        {
            missingKey = FirstPersonClipsKey + ".throwReleaseSeconds";
            return false;
        }
        missingKey = null;
        clips = new FirstPersonClipSet(draw, hold, thrown, releaseSeconds);
        return true;
    }

    /// <summary>
    /// The timeline from the first-person clips: the release is the draw plus the Throw
    /// clip's release event, and ignition is clamped to the draw. False when an input is
    /// not positive and finite, the release lies outside the Throw clip, or the release
    /// lands later than 3.2 s.
    /// </summary>
    internal static bool TryResolveClipTiming(
        float drawSeconds,
        float throwSeconds,
        float throwReleaseSeconds,
        float igniteSeconds,
        out ThrowTiming timing)
    {
        timing = default;
        // The !(a < b) form also rejects NaN. The release event must lie strictly inside the Throw
        // clip.
        if (!IsPositiveFinite(drawSeconds) || !IsPositiveFinite(throwSeconds)
            || !IsPositiveFinite(throwReleaseSeconds) || !IsPositiveFinite(igniteSeconds)
            || !(throwReleaseSeconds < throwSeconds))
        {
            return false;
        }
        float release = drawSeconds + throwReleaseSeconds;
        // Written negated so a NaN sum is rejected too.
        if (!(release <= MolotovRules.MaxReleaseSeconds))
        {
            return false;
        }

        float ready = drawSeconds;
        // Draw 0.5, throw 3.0 and throw release 0.6 give release 1.1, ready 0.5 and clip end
        // min(3.5, 2.6) = 2.6.
        float clipEnd = Math.Min(drawSeconds + throwSeconds, release + MaxFollowThroughSeconds);
        float ignite = Math.Min(igniteSeconds, ready);
        timing = new ThrowTiming(release, ready, ignite, clipEnd, Math.Min(MolotovLighterSeconds, ignite));
        return true;
    }

    /// <summary>
    /// True once the hold was exited, or once the key has been let go and the phase is
    /// neither stowing, holding nor cancelled.
    /// </summary>
    internal static bool LeavesHoldDecision(ThrowHoldEvents events, in ThrowHoldMachine machine)
    {
        if ((events & ThrowHoldEvents.ExitHold) != 0)
        {
            return true;
        }
        ThrowHoldPhase phase = machine.Phase;
        return machine.KeyReleased && phase != ThrowHoldPhase.Stowing
            && phase != ThrowHoldPhase.Holding && phase != ThrowHoldPhase.Cancelled;
    }

    /// <summary>
    /// When the local schedule finishes: after the restore that follows the release or
    /// after the clip end plus a grace, whichever is later.
    /// </summary>
    internal static float FinishSeconds(in ThrowTiming t)
    {
        // Release 1.0 and clip end 2.6 give max(1.8, 2.7) = 2.7.
        return Math.Max(t.Release + RestoreAfterReleaseSeconds, t.ClipEnd + ExitGraceSeconds);
    }

    /// <summary>
    /// Longest time the local schedule may run: stow, finish, the longest hold and a margin.
    /// </summary>
    internal static float LocalDeadlineSeconds(in ThrowTiming t)
    {
        // With a finish of 2.7: 0.28 + 2.7 + 6 + 1.5 = 10.48 s.
        return StowSeconds + FinishSeconds(in t) + MaxHoldSeconds + ThrowDeadlineMarginSeconds;
    }

    /// <summary>
    /// Whether the reticle shows in this phase: until the throw has been released.
    /// </summary>
    internal static bool ShowsReticle(ThrowHoldPhase phase)
    {
        return phase == ThrowHoldPhase.Stowing || phase == ThrowHoldPhase.WindUp
            || phase == ThrowHoldPhase.Holding || phase == ThrowHoldPhase.Releasing;
    }

    internal static bool TryReadNumber(string json, string key, out float value)
    {
        value = 0f;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
        {
            return false;
        }
        // The value group is optional, so the first occurrence of the key always decides. If that
        // occurrence is not numeric the result is false; later occurrences are not tried.
        Match match = Regex.Match(
            json,
            KeyPattern(key) + @"(?<v>-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)?",
            RegexOptions.CultureInvariant);
        return match.Success && match.Groups["v"].Success
            && float.TryParse(match.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryReadString(string json, string key, out string value)
    {
        value = null;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
        {
            return false;
        }
        Match match = Regex.Match(
            json,
            KeyPattern(key) + @"(?:""(?<v>[^""\\]*)"")?",
            RegexOptions.CultureInvariant);
        if (!match.Success || !match.Groups["v"].Success)
        {
            return false;
        }
        value = match.Groups["v"].Value;
        return true;
    }

    /// <summary>
    /// Reads <paramref name="key"/> from inside the JSON object <paramref name="objectKey"/>
    /// points at, and only inside it.
    /// </summary>
    internal static bool TryReadObjectString(string json, string objectKey, string key, out string value)
    {
        value = null;
        // Scoping to the block keeps a same-named key elsewhere in the manifest from being read.
        return TryGetObjectText(json, objectKey, out string block) && TryReadString(block, key, out value);
    }

    /// <summary>
    /// The manifest rewritten for the hold: `durationSeconds` becomes the clip end plus the
    /// longest hold and the backstop slack (inserted as the first key when absent), and
    /// every `releaseSeconds` becomes 0. Returns <paramref name="json"/> unchanged when it
    /// is null or empty.
    /// </summary>
    internal static string RewriteManifestForHold(string json, float clipEnd)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }
        // Clip end 2.6 gives 2.6 + 6 + 3 = 11.6, written "11.6". The format always keeps one
        // decimal and allows up to four.
        string backstop = (clipEnd + MaxHoldSeconds + ManifestBackstopSlackSeconds)
            .ToString("0.0###", CultureInfo.InvariantCulture);
        // Only the first durationSeconds is replaced. Every releaseSeconds, at any depth, is set
        // to 0.
        string rewritten = DurationValue.IsMatch(json)
            ? DurationValue.Replace(json, match => match.Groups[1].Value + backstop, 1)
            : InsertFirstKey(json, "\"durationSeconds\": " + backstop);
        return PropReleaseValue.Replace(rewritten, match => match.Groups[1].Value + "0");
    }

    private static string InsertFirstKey(string json, string member)
    {
        int open = 0;
        while (open < json.Length && char.IsWhiteSpace(json[open]))
        {
            open++;
        }
        // Text that is not an object comes back unchanged, so no duration is added.
        if (open >= json.Length || json[open] != '{')
        {
            return json;
        }
        int next = open + 1;
        while (next < json.Length && char.IsWhiteSpace(json[next]))
        {
            next++;
        }
        // An empty object gets no trailing comma: {} becomes {"durationSeconds": 11.6}.
        bool empty = next < json.Length && json[next] == '}';
        return json.Insert(open + 1, empty ? member : member + ", ");
    }

    private static readonly Regex DurationValue = new(
        @"("""
        + "durationSeconds" + @"""\s*:\s*)-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?",
        RegexOptions.CultureInvariant);

    private static readonly Regex PropReleaseValue = new(
        @"("""
        + "releaseSeconds" + @"""\s*:\s*)-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?",
        RegexOptions.CultureInvariant);

    private static bool TryReadClipName(string block, string key, out string name, out string missingKey)
    {
        if (TryReadString(block, key, out name) && name.Length > 0)
        {
            missingKey = null;
            return true;
        }
        missingKey = FirstPersonClipsKey + "." + key;
        return false;
    }

    /// <summary>
    /// The brace-balanced span of the JSON object <paramref name="objectKey"/> names, braces
    /// included. Brace matching is string-literal aware so a manifest's string values cannot
    /// skew the depth.
    /// </summary>
    private static bool TryGetObjectText(string json, string objectKey, out string block)
    {
        block = null;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(objectKey))
        {
            return false;
        }
        Match match = Regex.Match(json, KeyPattern(objectKey) + @"\{", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }
        // The match ends on the opening brace, so this is its index.
        int open = match.Index + match.Length - 1;
        int close = FindObjectEnd(json, open);
        // -1 means the braces never balanced.
        if (close <= open)
        {
            return false;
        }
        block = json.Substring(open, close - open + 1);
        return true;
    }

    private static string KeyPattern(string key)
    {
        return "\"" + Regex.Escape(key) + "\"" + @"\s*:\s*";
    }

    private static int FindObjectEnd(string json, int open)
    {
        int depth = 0;
        bool inString = false;
        for (int i = open; i < json.Length; i++)
        {
            char ch = json[i];
            if (inString)
            {
                if (ch == '\\')
                {
                    // Skips the escaped character, so \" does not end the string.
                    i++;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static bool IsPositiveFinite(float value)
    {
        return IsFinite(value) && value > 0f;
    }
}

/// <summary>
/// The throw timeline in seconds from the clip start.
/// </summary>
internal readonly struct ThrowTiming
{
    internal readonly float Release;
    internal readonly float Ready;
    internal readonly float Ignite;
    internal readonly float ClipEnd;

    /// <summary>Molotov only: when the lighter fires.</summary>
    internal readonly float Lighter;

    internal ThrowTiming(float release, float ready, float ignite, float clipEnd, float lighter)
    {
        Release = release;
        Ready = ready;
        Ignite = ignite;
        ClipEnd = clipEnd;
        Lighter = lighter;
    }
}

/// <summary>
/// The first-person layer's three clip names and the Throw clip's release time.
/// </summary>
internal readonly struct FirstPersonClipSet
{
    internal readonly string Draw;
    internal readonly string Hold;
    internal readonly string Throw;
    internal readonly float ThrowReleaseSeconds;

    internal FirstPersonClipSet(string draw, string hold, string throwClip, float throwReleaseSeconds)
    {
        Draw = draw;
        Hold = hold;
        Throw = throwClip;
        ThrowReleaseSeconds = throwReleaseSeconds;
    }
}

/// <summary>
/// Phases run Stowing, WindUp, then Holding if the key is still down at ready, then Releasing,
/// Released and Finished. Cancel compares phases by their declared order.
/// </summary>
internal struct ThrowHoldMachine
{
    internal ThrowHoldPhase Phase;
    internal float StowElapsed;
    internal float ClipTime;
    internal float HoldElapsed;
    internal bool KeyReleased;
    internal bool IgniteFired;
    internal bool LighterFired;
    internal bool ExitBegun;
    internal bool ReleasedByCap;

    internal static ThrowHoldMachine Start()
    {
        return new ThrowHoldMachine { Phase = ThrowHoldPhase.Stowing };
    }

    /// <summary>
    /// Advances the machine by one frame and reports what happened, evaluating every
    /// boundary against its own limit so a single slow frame cannot strand the hold or
    /// skip an event.
    /// </summary>
    internal ThrowHoldEvents Tick(float dt, bool keyDown, in ThrowTiming t)
    {
        if (Phase == ThrowHoldPhase.Finished || Phase == ThrowHoldPhase.Cancelled)
        {
            return ThrowHoldEvents.None;
        }
        // A negative or NaN frame time counts as 0.
        if (!(dt > 0f))
        {
            dt = 0f;
        }
        // KeyReleased latches: pressing the key again does not undo it.
        if (!keyDown)
        {
            KeyReleased = true;
        }

        ThrowHoldEvents events = ThrowHoldEvents.None;
        // spent makes each frame's dt advance ClipTime at most once, even when one tick crosses
        // several phases.
        bool spent = false;

        if (Phase == ThrowHoldPhase.Stowing)
        {
            StowElapsed += dt;
            if (StowElapsed < ThrowHoldRules.StowSeconds)
            {
                return events;
            }
            Phase = ThrowHoldPhase.WindUp;
            // The clip starts at 0 on the frame the stow ends; the rest of that frame's dt is
            // dropped.
            ClipTime = 0f;
            spent = true;
            events |= ThrowHoldEvents.ClipStart;
        }

        if (Phase == ThrowHoldPhase.WindUp)
        {
            if (!spent)
            {
                ClipTime += dt;
                spent = true;
            }
            // Lighter and Ignite each fire once and only for positive times; one slow frame can
            // fire both.
            if (!LighterFired && t.Lighter > 0f && ClipTime >= t.Lighter)
            {
                LighterFired = true;
                events |= ThrowHoldEvents.Lighter;
            }
            if (!IgniteFired && t.Ignite > 0f && ClipTime >= t.Ignite)
            {
                IgniteFired = true;
                events |= ThrowHoldEvents.Ignite;
            }
            if (ClipTime < t.Ready)
            {
                return events;
            }
            // ClipTime does not advance while Holding; only HoldElapsed does.
            if (!KeyReleased)
            {
                Phase = ThrowHoldPhase.Holding;
                return events | ThrowHoldEvents.EnterHold;
            }
            // Falls through to Releasing in the same tick without adding dt again.
            Phase = ThrowHoldPhase.Releasing;
        }
        else if (Phase == ThrowHoldPhase.Holding)
        {
            HoldElapsed += dt;
            if (!KeyReleased && HoldElapsed < ThrowHoldRules.MaxHoldSeconds)
            {
                return events;
            }
            // True when the 6 s cap, not the key, ended the hold.
            ReleasedByCap = !KeyReleased;
            Phase = ThrowHoldPhase.Releasing;
            spent = true;
            events |= ThrowHoldEvents.ExitHold;
        }

        if (Phase == ThrowHoldPhase.Releasing)
        {
            if (!spent)
            {
                ClipTime += dt;
                spent = true;
            }
            if (ClipTime < t.Release)
            {
                return events;
            }
            Phase = ThrowHoldPhase.Released;
            events |= ThrowHoldEvents.Release;
        }

        // BeginExit and Finish can both fire in the same tick as Release.
        if (Phase == ThrowHoldPhase.Released)
        {
            if (!spent)
            {
                ClipTime += dt;
            }
            if (!ExitBegun && ClipTime >= t.ClipEnd)
            {
                ExitBegun = true;
                events |= ThrowHoldEvents.BeginExit;
            }
            if (ClipTime >= ThrowHoldRules.FinishSeconds(t))
            {
                Phase = ThrowHoldPhase.Finished;
                events |= ThrowHoldEvents.Finish;
            }
        }

        return events;
    }

    /// <summary>
    /// Cancels the hold if the throw has not been released yet; true when it did.
    /// </summary>
    internal bool Cancel()
    {
        if (Phase <= ThrowHoldPhase.Releasing)
        {
            Phase = ThrowHoldPhase.Cancelled;
            return true;
        }
        return false;
    }
}
