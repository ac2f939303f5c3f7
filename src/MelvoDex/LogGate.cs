using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelvoDex;

/// <summary>
/// Latches and cooldowns for log lines that code reaches repeatedly. A warning can be
/// logged once per scope, or a recurring condition can log on a fixed cadence.
/// Access to the shared state is locked.
/// </summary>
internal static class LogGate
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keys compare ordinally, so "Foo" and "foo" are separate latches.
    /// </summary>
    private static readonly HashSet<string> RoundKeys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> SessionKeys = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, double> LastEvery = new(StringComparer.Ordinal);

    /// <summary>Seconds since an arbitrary origin; injectable for deterministic tests.</summary>
    internal static Func<double> SecondsSourceForTests { get; set; }

    /// <summary>
    /// True the first time a key is seen within its scope. Keys that reset at
    /// round end use <see cref="LogScope.Round"/>.
    /// </summary>
    internal static bool Once(string key, LogScope scope = LogScope.Round)
    {
        // A null or empty key is never latched, so it always logs.
        if (string.IsNullOrEmpty(key))
        {
            return true;
        }

        lock (Gate)
        {
            // Add returns false for a key already present, so only the first call per scope is
            // true.
            return (scope == LogScope.Session ? SessionKeys : RoundKeys).Add(key);
        }
    }

    /// <summary>
    /// True at most once per <paramref name="seconds"/> for a key.
    /// </summary>
    internal static bool Every(string key, double seconds)
    {
        if (string.IsNullOrEmpty(key))
        {
            return true;
        }

        // The source is read once into a local so a concurrent reset cannot null it between the
        // check and the call.
        Func<double> source = SecondsSourceForTests;
        double now = source != null
            ? source()
            : (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        lock (Gate)
        {
            // The comparison is strict: with seconds 5 and last 10, a call at 15 passes. A zero or
            // negative interval always passes. A refused call leaves the timestamp alone, so the
            // interval runs from the last success.
            if (LastEvery.TryGetValue(key, out double last) && now - last < seconds)
            {
                return false;
            }

            LastEvery[key] = now;
            return true;
        }
    }

    /// <summary>New round: re-arm every round-scoped key and every cooldown.</summary>
    internal static void ClearRound()
    {
        lock (Gate)
        {
            RoundKeys.Clear();
            // Cooldowns re-arm with the round; session keys survive until ResetForTests.
            LastEvery.Clear();
        }
    }

    /// <summary>Test helper: clear all state and the injected clock.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            RoundKeys.Clear();
            SessionKeys.Clear();
            LastEvery.Clear();
        }

        SecondsSourceForTests = null;
    }
}
