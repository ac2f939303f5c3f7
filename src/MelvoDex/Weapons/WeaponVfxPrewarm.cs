using System.Collections;
using System.Diagnostics;
using BepInEx.Logging;
using BetterArmory;
using BetterArmory.Effects;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Prepares the weapon VFX while the round loads the map, moving the cost off the first swing.
///
/// The chainsaw cut clips, the creature blood and the shared VFX prefabs are warmed synchronously.
/// Muzzle flash, impact burst and saw contact clones are then spread across frames under a hidden,
/// inactive staging root. Every warm-up that throws is logged and skipped. Muzzle flash, impact burst,
/// bullet hole and saw contact work runs only when the VFX prefabs resolved.
/// </summary>
internal static class WeaponVfxPrewarm
{
    private const string StagingRootName = "CyviMexVfxPrewarm";
    private const string LogPrefix = "[CyviMexVfx]";

    /// <summary>
    /// Static and never reset, so only the first run in the process that reaches a summary logs it.
    /// </summary>
    private static bool _summaryLogged;

    private sealed class PrewarmRunner : MonoBehaviour
    {
    }

    private static PrewarmRunner? _runner;
    private static Coroutine? _running;
    private static GameObject? _staging;

    internal static void Run()
    {
        // Taken before Cancel, so the reported time includes tearing down a previous pass.
        long started = Stopwatch.GetTimestamp();
        Cancel();
        int cutClips = 0;
        CreatureBloodPrewarm blood = CreatureBloodPrewarm.Off;
        int prefabs = 0;
        int decals = 0;
        GameObject? staging = null;
        // The order is the plan's table; the first step that spreads over frames hands the rest of the
        // pass to the coroutine.
        for (int index = 0; index < WeaponVfxPrewarmPlan.StepCount; index++)
        {
            WeaponVfxPrewarmStep step = WeaponVfxPrewarmPlan.StepAt(index);
            // prefabs stays 0 until VfxPrefabs runs, which is enough here because the steps before
            // it do not need the prefabs.
            if (!WeaponVfxPrewarmPlan.Runs(step, prefabs > 0))
            {
                continue;
            }
            if (WeaponVfxPrewarmPlan.OverFrames(step))
            {
                // _staging is recorded before the coroutine starts, so a later Cancel can destroy
                // this root even while frames are still pending.
                _staging = staging;
                // staging is non-null here only because BulletHoles comes before every over-frames
                // step in the plan's order and runs under the same prefabs condition. Reordering
                // the plan or changing Runs would break this.
                _running = EnsureRunner().StartCoroutine(
                    CloneOverFrames(staging!, prefabs, decals, cutClips, blood, started));
                return;
            }
            switch (step)
            {
                case WeaponVfxPrewarmStep.CutAudio: cutClips = WarmCutAudio(); break;
                case WeaponVfxPrewarmStep.CreatureBlood: blood = WarmCreatureBlood(); break;
                case WeaponVfxPrewarmStep.VfxPrefabs: prefabs = WeaponVfxRuntimeAssets.Prewarm(); break;
                case WeaponVfxPrewarmStep.BulletHoles: staging = NewStaging(); decals = WarmBulletHoles(staging); break;
            }
        }
        // No prefab resolved, so no instance warm-up ran.
        if (!_summaryLogged)
        {
            LogSummaryOnce($"VFX prewarm skipped instance warm-up: no prefab resolved " +
                           $"(missing {"zenririx-upgrades-weaponvfx.armorybundle"}?); {cutClips} chainsaw cut clips loaded; " +
                           $"{BloodSummary(blood)}.");
        }
    }

    // Nothing is cloned before the first frame has begun.
    private static IEnumerator CloneOverFrames(GameObject staging, int prefabs, int decals,
        int cutClips, CreatureBloodPrewarm blood, long started)
    {
        // These are read on StartCoroutine's first step, before the first yield, so a later epoch
        // change invalidates the clones of this pass.
        int flashEpoch = WeaponMuzzleFlash.PrewarmEpoch;
        int burstEpoch = WeaponImpactEffects.PrewarmEpoch;
        WeaponVfxPrewarmCursor cursor = WeaponVfxPrewarmPlan.Begin();
        bool stopped = false;
        WeaponVfxPrewarmAction action;
        do
        {
            // The root may be destroyed between frames. Unity's overloaded == reports a destroyed
            // object as null, which the staging check relies on.
            yield return null;
            if (WeaponVfxPrewarmPlan.BeginFrame(ref cursor) != 0)
            {
                // The previous frame put saw clones to work: retire them before going on.
                RetireSawClones();
            }
            // The staging is gone or a prewarm epoch changed: the clones below are stale, so stop.
            if (staging == null
                || WeaponMuzzleFlash.PrewarmEpoch != flashEpoch
                || WeaponImpactEffects.PrewarmEpoch != burstEpoch)
            {
                RetireSawClones();
                stopped = true;
                break;
            }
            // Phase, saw slot and clone budget all decide inside the plan: what follows is setup
            // work with no game decision left in it.
            action = WeaponVfxPrewarmPlan.Next(
                ref cursor, ChainsawContactVfx.WarmNeedMask(), out int sawSlot);
            while (action != WeaponVfxPrewarmAction.Finish && action != WeaponVfxPrewarmAction.EndFrame)
            {
                WeaponVfxPrewarmPlan.Report(ref cursor, action,
                    CloneNext(action, sawSlot, staging.transform));
                action = WeaponVfxPrewarmPlan.Next(ref cursor, ChainsawContactVfx.WarmNeedMask(), out sawSlot);
            }
        }
        while (action != WeaponVfxPrewarmAction.Finish);

        // After a scene load the staging was destroyed with it: Destroy on the dead root is a no-op.
        if (staging != null)
        {
            Object.Destroy(staging);
        }
        // Fields are cleared only when they still point at this pass's root, so a newer run's root
        // is never orphaned.
        if (_staging == staging)
        {
            _staging = null;
            _running = null;
        }
        if (stopped)
        {
            // A stopped pass logs no summary and leaves _summaryLogged false, so the next
            // completed run can still log.
            yield break;
        }
        // The span starts before Cancel and the synchronous steps, so it covers wall time
        // including frame waits. For example, 25,000,000 ticks at a Frequency of 10,000,000 give
        // 2500.0 ms.
        double warmMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        if (!_summaryLogged)
        {
            LogSummaryOnce(
                $"VFX prewarm banked {cursor.Flashes} muzzle flash, {cursor.Bursts} impact burst, {decals} bullet hole " +
                $"and {cursor.SawContacts} saw contact instances from {prefabs} prefabs over {cursor.Frames} frames, " +
                $"{warmMs:F1} ms; {cutClips} chainsaw cut clips loaded; {BloodSummary(blood)} (round start; later rounds are silent).");
        }
    }

    // One per-frame clone: a muzzle flash, an impact burst or a saw slot. A throw from any of them
    // costs only that clone: each is caught and reported as not cloned.
    private static bool CloneNext(WeaponVfxPrewarmAction action, int sawSlot, Transform staging) =>
        action switch
        {
            WeaponVfxPrewarmAction.CloneFlash => CloneNextFlash(),
            WeaponVfxPrewarmAction.CloneBurst => CloneNextBurst(staging),
            _ => WarmSawContact(sawSlot),
        };

    private static bool CloneNextFlash()
    {
        try
        {
            return WeaponMuzzleFlash.PrewarmNext();
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Muzzle flash prewarm threw safely: {ex}");
            return false;
        }
    }

    private static bool CloneNextBurst(Transform staging)
    {
        try
        {
            return WeaponImpactEffects.PrewarmNext(staging);
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Impact burst prewarm threw safely: {ex}");
            return false;
        }
    }

    // A slot that throws may already have a clone checked out: discard it so it is not left behind.
    private static bool WarmSawContact(int slot)
    {
        try
        {
            return ChainsawContactVfx.PrewarmSlot(slot);
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Chainsaw contact prewarm threw safely: {ex}");
            DiscardSawClone(slot);
            return false;
        }
    }

    private static void RetireSawClones()
    {
        try
        {
            ChainsawContactVfx.RetireWarm();
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Chainsaw contact prewarm retire threw safely: {ex}");
        }
    }

    private static void DiscardSawClone(int slot)
    {
        try
        {
            ChainsawContactVfx.DiscardWarm(slot);
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Chainsaw contact prewarm discard threw safely: {ex}");
        }
    }

    private static int WarmCutAudio()
    {
        try
        {
            return ChainsawCutAudioAssets.Prewarm();
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Chainsaw cut audio prewarm threw safely: {ex}");
            return 0;
        }
    }

    // A throw here has to skip this step, not the steps that run after it.
    private static CreatureBloodPrewarm WarmCreatureBlood()
    {
        try
        {
            // The unbound answer stays distinguishable from declined: the first means the bridge
            // predates the prewarm (BloodVFX before 1.1.6), the second is BloodVFX's choice.
            if (!WeaponCreatureBlood.Enabled || !WeaponCreatureBlood.BloodFxPluginPresent())
            {
                return CreatureBloodPrewarm.Off;
            }
            if (!BloodFxBridge.HasCreatureBloodPrewarm)
            {
                return CreatureBloodPrewarm.Unbound;
            }
            return BloodFxBridge.PrewarmCreatureBlood()
                ? CreatureBloodPrewarm.Requested
                : CreatureBloodPrewarm.Declined;
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Creature blood prewarm threw safely: {ex}");
            return CreatureBloodPrewarm.Faulted;
        }
    }

    /// <summary>
    /// Off is the default, so a run that never reached the blood step reports "not requested".
    /// Faulted falls through to the last summary arm.
    /// </summary>
    private enum CreatureBloodPrewarm : byte
    {
        Off,
        Unbound,
        Requested,
        Declined,
        Faulted,
    }

    private static string BloodSummary(CreatureBloodPrewarm blood) =>
        blood switch
        {
            CreatureBloodPrewarm.Off =>
                "BloodVFX creature-blood prewarm not requested (Creature Blood off or BloodVFX absent)",
            CreatureBloodPrewarm.Unbound =>
                "BloodVFX creature-blood prewarm not bound (BloodVFX before 1.1.6)",
            CreatureBloodPrewarm.Requested when !BloodFxBridge.IsCreatureBloodPrewarmed() =>
                "BloodVFX creature-blood prewarm requested and bound, still warming",
            CreatureBloodPrewarm.Requested =>
                "BloodVFX creature-blood prewarm requested and bound, warm",
            CreatureBloodPrewarm.Declined =>
                "BloodVFX creature-blood prewarm requested and bound, declined (its blood is off or its assets are unavailable)",
            _ =>
                "BloodVFX creature-blood prewarm threw",
        };

    private static GameObject NewStaging()
    {
        var go = new GameObject(StagingRootName);
        // Clones parented under an inactive root stay inactive in the hierarchy and draw nothing
        // until they are taken out.
        go.SetActive(false);
        go.hideFlags = HideFlags.HideAndDontSave;
        return go;
    }

    // Runs only when the VFX prefabs resolved.
    private static int WarmBulletHoles(GameObject staging)
    {
        try
        {
            return WeaponBulletHoleDecals.Prewarm(staging.transform);
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"{LogPrefix} Bullet hole prewarm threw safely: {ex}");
            return 0;
        }
    }

    // A run still clones under the previous staging root: stop it and retire the old root instead of
    // racing a second Instantiate for the same per-prefab cache.
    private static void Cancel()
    {
        if (_runner != null && _running != null)
        {
            // A stopped coroutine never reaches its own cleanup tail, so the saw retire and
            // staging destroy below stand in for it.
            _runner.StopCoroutine(_running);
        }
        _running = null;
        RetireSawClones();
        if (_staging != null)
        {
            Object.Destroy(_staging);
        }
        _staging = null;
    }

    private static PrewarmRunner EnsureRunner()
    {
        // Unity's == also treats a destroyed runner as null, so a destroyed host is rebuilt.
        if (_runner != null)
        {
            return _runner;
        }
        var host = new GameObject("CyviMexVfxPrewarmRunner");
        // The runner has to outlive scene loads, because the pass spans the frames of a map load.
        Object.DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        _runner = host.AddComponent<PrewarmRunner>();
        return _runner;
    }

    // Only the first summary is logged; later runs stay silent.
    private static void LogSummaryOnce(string message)
    {
        if (_summaryLogged)
        {
            return;
        }
        _summaryLogged = true;
        Plugin.Log?.LogInfo($"[CyviMexVfx] {message}");
    }
}

/// <summary>
/// The live state of one cloning pass, kept out of the coroutine so the order of its work is a plan
/// rather than control flow. Every field is written only by the plan.
/// </summary>
internal struct WeaponVfxPrewarmCursor
{
    internal WeaponVfxPrewarmStep Phase;
    /// <summary>The pass has nothing left to clone; only the frames a worker still holds wait.</summary>
    internal bool Done;
    internal int SawSlot;
    /// <summary>Frames begun: zero until the coroutine's first frame.</summary>
    internal int Frames;
    /// <summary>Clones banked this frame, flash and burst and saw alike, against the frame budget.</summary>
    internal int ClonesThisFrame;
    internal int Flashes;
    internal int Bursts;
    internal int SawContacts;
    /// <summary>The saw slots warmed this frame.</summary>
    internal int SawActiveMask;

    internal int Clones => Flashes + Bursts + SawContacts;
}

/// <summary>
/// The prewarm pass as a plan. The order of its work, which work needs the shared VFX prefabs, the
/// per-frame clone budget and the ceiling on clones in one pass are decided here.
/// Begin/Next/Report state the intent and callers retry until Finish.
/// </summary>
internal static class WeaponVfxPrewarmPlan
{
    // Clones spread over frames, at most this many per frame.
    internal const int MaxClonesPerFrame = 2;

    // The ceiling on clones in one pass, however many frames it takes.
    internal const int MaxClonesPerRun = 64;

    private static readonly WeaponVfxPrewarmStep[] Order =
    {
        WeaponVfxPrewarmStep.CutAudio,
        WeaponVfxPrewarmStep.CreatureBlood,
        WeaponVfxPrewarmStep.VfxPrefabs,
        WeaponVfxPrewarmStep.BulletHoles,
        WeaponVfxPrewarmStep.MuzzleFlashes,
        WeaponVfxPrewarmStep.ImpactBursts,
        WeaponVfxPrewarmStep.SawContacts,
    };

    internal static int StepCount => Order.Length;

    internal static WeaponVfxPrewarmStep StepAt(int index) => Order[index];

    /// <summary>
    /// True when a step spends work on the shared VFX prefabs, so it runs only once they resolved.
    /// </summary>
    internal static bool NeedsVfxPrefabs(WeaponVfxPrewarmStep step) =>
        step == WeaponVfxPrewarmStep.BulletHoles || OverFrames(step);

    internal static bool OverFrames(WeaponVfxPrewarmStep step) =>
        step == WeaponVfxPrewarmStep.MuzzleFlashes
        || step == WeaponVfxPrewarmStep.ImpactBursts
        || step == WeaponVfxPrewarmStep.SawContacts;

    internal static bool Runs(WeaponVfxPrewarmStep step, bool vfxPrefabsResolved) =>
        vfxPrefabsResolved || !NeedsVfxPrefabs(step);

    /// <summary>
    /// Whether a saw slot still has work: its prefab resolved, and its clone is neither banked nor
    /// already warming.
    /// </summary>
    internal static bool SawSlotNeedsWarm(bool prefabMissing, bool banked, bool warming) =>
        !prefabMissing && !banked && !warming;

    internal static WeaponVfxPrewarmCursor Begin()
    {
        var cursor = new WeaponVfxPrewarmCursor();
        // -1 starts before the first step, which yields the first over-frames step in Order.
        cursor.Phase = NextPhase(-1, out cursor.Done);
        return cursor;
    }

    /// <summary>
    /// Resets the per-frame budget and records that a frame ran. Returns the previous frame's set of
    /// warmed saw slots so the driver retires only when there was one.
    /// </summary>
    internal static int BeginFrame(ref WeaponVfxPrewarmCursor cursor)
    {
        int touched = cursor.SawActiveMask;
        cursor.SawActiveMask = 0;
        cursor.ClonesThisFrame = 0;
        // Frames is counted before any Next call, so inside the coroutine Next never returns
        // EndFrame for lack of a begun frame.
        cursor.Frames += 1;
        return touched;
    }

    /// <summary>
    /// The pass's next decision. <see cref="WeaponVfxPrewarmAction.Finish"/> ends it;
    /// <see cref="WeaponVfxPrewarmAction.EndFrame"/> defers the rest to the next frame, either for the
    /// per-frame clone budget or because no frame has begun yet. A clone request names its saw slot in
    /// <paramref name="sawSlot"/>; its driver answers with <see cref="Report"/>.
    /// </summary>
    internal static WeaponVfxPrewarmAction Next(
        ref WeaponVfxPrewarmCursor cursor,
        int sawNeedMask,
        out int sawSlot)
    {
        sawSlot = -1;
        if (cursor.Frames == 0)
        {
            return WeaponVfxPrewarmAction.EndFrame;
        }
        // The ceiling can be reached mid-phase. With 2 clones per frame, 64 clones take at least
        // 32 frames, and any phases still left are skipped.
        if (cursor.Clones >= MaxClonesPerRun)
        {
            cursor.Done = true;
        }
        // A saw slot that needs no warm-up is skipped for good.
        if (!cursor.Done && cursor.Phase == WeaponVfxPrewarmStep.SawContacts)
        {
            // Three saw slots, bits 0 to 2 of the need mask. `<<` binds tighter than `&`, so the
            // test is on that slot's bit. The mask is re-read on every call, and SawSlot only
            // moves forward.
            while (cursor.SawSlot < ChainsawContactVfxRules.SlotCount
                && (sawNeedMask & 1 << cursor.SawSlot) == 0)
            {
                cursor.SawSlot += 1;
            }
            if (cursor.SawSlot >= ChainsawContactVfxRules.SlotCount)
            {
                cursor.Phase = NextPhase((byte)cursor.Phase, out cursor.Done);
            }
        }
        if (cursor.Done)
        {
            if (cursor.SawActiveMask == 0)
            {
                return WeaponVfxPrewarmAction.Finish;
            }
            // Done, but saw clones warmed this frame are still out. Ending the frame lets the next
            // BeginFrame return a non-zero mask so the driver retires them; the call after that
            // sees a zero mask and finishes.
            return WeaponVfxPrewarmAction.EndFrame;
        }
        if (cursor.ClonesThisFrame >= MaxClonesPerFrame)
        {
            return WeaponVfxPrewarmAction.EndFrame;
        }
        switch (cursor.Phase)
        {
            case WeaponVfxPrewarmStep.MuzzleFlashes: return WeaponVfxPrewarmAction.CloneFlash;
            case WeaponVfxPrewarmStep.ImpactBursts: return WeaponVfxPrewarmAction.CloneBurst;
            default:
                // Reaching here in the saw phase means the skip loop above left SawSlot below 3.
                sawSlot = cursor.SawSlot;
                return WeaponVfxPrewarmAction.WarmSaw;
        }
    }

    /// <summary>
    /// Reports a clone's outcome. A flash or burst that banked nothing ends its phase; a saw slot
    /// moves on to the next slot either way.
    /// </summary>
    internal static void Report(ref WeaponVfxPrewarmCursor cursor, WeaponVfxPrewarmAction action, bool cloned)
    {
        switch (action)
        {
            case WeaponVfxPrewarmAction.CloneFlash:
            case WeaponVfxPrewarmAction.CloneBurst:
                // A failed flash or burst ends its phase without spending frame budget. A failed
                // saw warm also spends none, but it only advances the slot.
                if (!cloned)
                {
                    cursor.Phase = NextPhase((byte)cursor.Phase, out cursor.Done);
                    return;
                }
                if (action == WeaponVfxPrewarmAction.CloneFlash)
                {
                    cursor.Flashes += 1;
                }
                else
                {
                    cursor.Bursts += 1;
                }
                cursor.ClonesThisFrame += 1;
                return;
            case WeaponVfxPrewarmAction.WarmSaw:
                if (cloned)
                {
                    cursor.SawContacts += 1;
                    cursor.ClonesThisFrame += 1;
                    // This bit keeps the saw clone alive until the next BeginFrame hands the mask
                    // back for retirement.
                    cursor.SawActiveMask |= 1 << cursor.SawSlot;
                }
                cursor.SawSlot += 1;
                return;
        }
    }

    private static WeaponVfxPrewarmStep NextPhase(int afterStep, out bool done)
    {
        bool passed = afterStep < 0;
        for (int i = 0; i < Order.Length; i++)
        {
            if (passed && OverFrames(Order[i]))
            {
                done = false;
                return Order[i];
            }
            // Steps are matched by their byte value, so afterStep must be a step cast to byte or
            // -1. Only over-frames steps after that match are eligible.
            if ((byte)Order[i] == afterStep)
            {
                passed = true;
            }
        }
        done = true;
        // The phase returned with done set is not acted on, because Next checks Done before it
        // reads Phase.
        return WeaponVfxPrewarmStep.SawContacts;
    }
}
