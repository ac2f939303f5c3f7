/*
 * Measures the CPU time of each weapon shot with Stopwatch timestamps and logs per-weapon averages
 * after every WindowShots shots. A caller starts a shot with BeginShot, which zeroes the static
 * per-shot counters here and in WeaponMuzzleFlash and VfxInstanceCache. The caller then takes
 * marks with Mark and closes sections with AddBallistics, AddImpacts or AddRecoil. EndShot
 * finishes the shot and folds the whole-shot time and those counters into the Window for the
 * weapon id. When diagnostics are off, BeginShot returns 0, and passing that 0 to Mark, the Add
 * methods or EndShot makes each of them do nothing. The counters are static, so they describe
 * whichever shot BeginShot last started.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class WeaponShotCostProbe
{
    /// <summary>
    /// The number of shots a weapon's window collects before its averages are emitted and the
    /// window is cleared.
    /// </summary>
    internal const int WindowShots = 25;

    /// <summary>
    /// Running totals for one weapon id. The long fields hold summed Stopwatch ticks and the int
    /// fields hold summed counts. The Worst fields hold the largest single-shot value and the
    /// particle system it came from.
    /// </summary>
    private sealed class Window
    {
        public int Shots;
        public long Total;
        public long MaxTotal;
        public long Flash;
        public long Flare;
        public long Retire;
        public long Bore;
        public long Load;
        public long Rent;
        public long Place;
        public long Layers;
        public long Activate;
        public long Stop;
        public long Play;
        public long ReplayRecycled;
        public long ReplayRented;
        public int ReplayRecycledShots;
        public int ReplayRentedShots;
        public long WorstStop;
        public long WorstPlay;
        public ParticleSystem WorstStopSystem;
        public ParticleSystem WorstPlaySystem;
        public long Tail;
        public long Ballistics;
        public long Impacts;
        public long Recoil;
        public int Recycled;
        public int Instantiated;
        public int Activated;
        public int LitFlares;

        /// <summary>
        /// Resets every total after a report so the next window starts from zero; the Window object
        /// stays in the dictionary and is reused.
        /// </summary>
        public void Clear()
        {
            Shots = 0;
            Total = 0L;
            MaxTotal = 0L;
            Flash = 0L;
            Flare = 0L;
            Retire = 0L;
            Bore = 0L;
            Load = 0L;
            Rent = 0L;
            Place = 0L;
            Layers = 0L;
            Activate = 0L;
            Stop = 0L;
            Play = 0L;
            ReplayRecycled = 0L;
            ReplayRented = 0L;
            ReplayRecycledShots = 0;
            ReplayRentedShots = 0;
            WorstStop = 0L;
            WorstPlay = 0L;
            WorstStopSystem = null;
            WorstPlaySystem = null;
            Tail = 0L;
            Ballistics = 0L;
            Impacts = 0L;
            Recoil = 0L;
            Recycled = 0;
            Instantiated = 0;
            Activated = 0;
            LitFlares = 0;
        }
    }

    /// <summary>
    /// Holds one window per weapon id, compared ordinally. An entry is added on a weapon's first
    /// shot and is never removed.
    /// </summary>
    private static readonly Dictionary<string, Window> Windows =
        new Dictionary<string, Window>(System.StringComparer.Ordinal);
    /// <summary>
    /// Tick totals for the current shot's ballistics, impacts and recoil sections. The Add methods
    /// sum into them and BeginShot zeroes them.
    /// </summary>
    private static long _ballistics;
    private static long _impacts;
    private static long _recoil;

    internal static long BeginShot()
    {
        // Returning 0 here is the off signal that every other entry point checks.
        if (!WeaponVfxDiagnostics.Enabled)
        {
            return 0L;
        }

        // Zeroing everything before taking the timestamp keeps values from an earlier shot out of
        // this shot's totals.
        _ballistics = 0L;
        _impacts = 0L;
        _recoil = 0L;
        WeaponMuzzleFlash.ProbeFlashTicks = 0L;
        WeaponMuzzleFlash.ProbeFlareTicks = 0L;
        WeaponMuzzleFlash.ProbeRetireTicks = 0L;
        WeaponMuzzleFlash.ProbeBoreTicks = 0L;
        WeaponMuzzleFlash.ProbeLoadTicks = 0L;
        WeaponMuzzleFlash.ProbeRentTicks = 0L;
        WeaponMuzzleFlash.ProbePlaceTicks = 0L;
        WeaponMuzzleFlash.ProbeLayersTicks = 0L;
        WeaponMuzzleFlash.ProbeActivateTicks = 0L;
        WeaponMuzzleFlash.ProbeStopTicks = 0L;
        WeaponMuzzleFlash.ProbePlayTicks = 0L;
        WeaponMuzzleFlash.ProbeReplayRecycledTicks = 0L;
        WeaponMuzzleFlash.ProbeReplayRentedTicks = 0L;
        WeaponMuzzleFlash.ProbeReplayRecycledShots = 0;
        WeaponMuzzleFlash.ProbeReplayRentedShots = 0;
        WeaponMuzzleFlash.ProbeWorstStopTicks = 0L;
        WeaponMuzzleFlash.ProbeWorstPlayTicks = 0L;
        WeaponMuzzleFlash.ProbeWorstStopSystem = null;
        WeaponMuzzleFlash.ProbeWorstPlaySystem = null;
        WeaponMuzzleFlash.ProbeTailTicks = 0L;
        WeaponMuzzleFlash.ProbeLitFlares = 0;
        WeaponMuzzleFlash.ProbeActivated = 0;
        VfxInstanceCache.ProbeRecycled = 0;
        VfxInstanceCache.ProbeInstantiated = 0;
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Gives 0 for a shot that is not being measured, so the matching Add call also skips.
    /// </summary>
    internal static long Mark(long shot) => shot == 0L ? 0L : Stopwatch.GetTimestamp();
    /// <summary>
    /// Several marks in one shot add up: two ballistics sections of 1,000 ticks each leave 2,000 in
    /// _ballistics.
    /// </summary>
    internal static void AddBallistics(long mark) { if (mark != 0L) _ballistics += Stopwatch.GetTimestamp() - mark; }
    internal static void AddImpacts(long mark) { if (mark != 0L) _impacts += Stopwatch.GetTimestamp() - mark; }
    internal static void AddRecoil(long mark) { if (mark != 0L) _recoil += Stopwatch.GetTimestamp() - mark; }

    internal static void EndShot(long shot, string weaponId)
    {
        if (shot == 0L)
        {
            return;
        }
        long total = Stopwatch.GetTimestamp() - shot;
        // A null id is grouped under "unknown".
        string id = weaponId ?? "unknown";
        if (!Windows.TryGetValue(id, out Window w))
        {
            w = new Window();
            Windows.Add(id, w);
        }

        w.Shots++;
        w.Total += total;
        // MaxTotal keeps the slowest whole shot in the window rather than a sum.
        if (total > w.MaxTotal) w.MaxTotal = total;
        w.Flash += WeaponMuzzleFlash.ProbeFlashTicks;
        w.Flare += WeaponMuzzleFlash.ProbeFlareTicks;
        w.Retire += WeaponMuzzleFlash.ProbeRetireTicks;
        w.Bore += WeaponMuzzleFlash.ProbeBoreTicks;
        w.Load += WeaponMuzzleFlash.ProbeLoadTicks;
        w.Rent += WeaponMuzzleFlash.ProbeRentTicks;
        w.Place += WeaponMuzzleFlash.ProbePlaceTicks;
        w.Layers += WeaponMuzzleFlash.ProbeLayersTicks;
        w.Activate += WeaponMuzzleFlash.ProbeActivateTicks;
        w.Stop += WeaponMuzzleFlash.ProbeStopTicks;
        w.Play += WeaponMuzzleFlash.ProbePlayTicks;
        // Replay totals are paired with their own shot counts, so their averages are per replay
        // shot rather than per weapon shot.
        w.ReplayRecycled += WeaponMuzzleFlash.ProbeReplayRecycledTicks;
        w.ReplayRented += WeaponMuzzleFlash.ProbeReplayRentedTicks;
        w.ReplayRecycledShots += WeaponMuzzleFlash.ProbeReplayRecycledShots;
        w.ReplayRentedShots += WeaponMuzzleFlash.ProbeReplayRentedShots;
        // Strict greater-than keeps the earlier system when two shots tie.
        if (WeaponMuzzleFlash.ProbeWorstStopTicks > w.WorstStop)
        {
            w.WorstStop = WeaponMuzzleFlash.ProbeWorstStopTicks;
            w.WorstStopSystem = WeaponMuzzleFlash.ProbeWorstStopSystem;
        }
        if (WeaponMuzzleFlash.ProbeWorstPlayTicks > w.WorstPlay)
        {
            w.WorstPlay = WeaponMuzzleFlash.ProbeWorstPlayTicks;
            w.WorstPlaySystem = WeaponMuzzleFlash.ProbeWorstPlaySystem;
        }
        w.Tail += WeaponMuzzleFlash.ProbeTailTicks;
        w.Ballistics += _ballistics;
        w.Impacts += _impacts;
        w.Recoil += _recoil;
        w.Recycled += VfxInstanceCache.ProbeRecycled;
        w.Instantiated += VfxInstanceCache.ProbeInstantiated;
        w.Activated += WeaponMuzzleFlash.ProbeActivated;
        w.LitFlares += WeaponMuzzleFlash.ProbeLitFlares;
        // With WindowShots at 25, a weapon's 25th shot triggers the report; earlier shots only
        // accumulate.
        if (w.Shots < WindowShots)
        {
            return;
        }

        // Most averages divide by the window's shot count. The replay averages divide by their own
        // counts, and the worst and max values are shown as single-shot times.
        int shots = w.Shots;
        WeaponVfxDiagnostics.Emit(
            $"shot cost weapon={id} shots={shots} avgMs total={AverageMs(w.Total, shots):F3} " +
            $"flash={AverageMs(w.Flash, shots):F3} flare={AverageMs(w.Flare, shots):F3} " +
            $"flashParts retire={AverageMs(w.Retire, shots):F3} bore={AverageMs(w.Bore, shots):F3} " +
            $"load={AverageMs(w.Load, shots):F3} rent={AverageMs(w.Rent, shots):F3} " +
            $"place={AverageMs(w.Place, shots):F3} layers={AverageMs(w.Layers, shots):F3} " +
            $"activate={AverageMs(w.Activate, shots):F3} stop={AverageMs(w.Stop, shots):F3} " +
            $"play={AverageMs(w.Play, shots):F3} " +
            $"replayRecycled={AverageMs(w.ReplayRecycled, w.ReplayRecycledShots):F3} " +
            $"replayRented={AverageMs(w.ReplayRented, w.ReplayRentedShots):F3} " +
            $"worstStop={TicksToMs(w.WorstStop):F3}@{SystemName(w.WorstStopSystem)} " +
            $"worstPlay={TicksToMs(w.WorstPlay):F3}@{SystemName(w.WorstPlaySystem)} " +
            $"tail={AverageMs(w.Tail, shots):F3} " +
            $"ballistics={AverageMs(w.Ballistics, shots):F3} impacts={AverageMs(w.Impacts, shots):F3} " +
            $"recoil={AverageMs(w.Recoil, shots):F3} maxTotalMs={TicksToMs(w.MaxTotal):F3} " +
            $"recycled={w.Recycled} instantiated={w.Instantiated} activated={w.Activated} " +
            $"litFlares={w.LitFlares}");
        // Clearing after the emit starts a fresh 25-shot window for this weapon only; the other
        // weapons' windows keep counting.
        w.Clear();
    }

    private static double AverageMs(long ticks, int shots)
    {
        // A zero count yields 0 instead of dividing by zero, which matters for the replay averages
        // when no shot replayed.
        return shots <= 0 ? 0d : TicksToMs(ticks) / shots;
    }

    private static double TicksToMs(long ticks)
    {
        // Converts ticks to milliseconds using the timer's frequency: at 10,000,000 ticks per
        // second, 25,000 ticks is 2.5 ms.
        return ticks * 1000d / Stopwatch.Frequency;
    }

    private static string SystemName(ParticleSystem system)
    {
        // Null, or a destroyed Unity object (which compares equal to null), prints as "none".
        return system == null ? "none" : system.gameObject.name;
    }
}
