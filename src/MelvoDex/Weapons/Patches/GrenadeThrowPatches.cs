/*
 * Runs a grenade or molotov throw for the local player and mirrors it across a Netcode session.
 * TickLocalPlayer turns a key press into a LocalThrow: one ammo is consumed and a coroutine
 * starts. The coroutine stows the held item, sends a start request, then steps a ThrowHoldMachine
 * each frame; HandleThrowEvents turns its beats into animation, sound, arm pinning and the
 * release. The server keeps one ticket per player between start and release, checks each release
 * against it, spawns the authoritative projectile and broadcasts start, release, cancel and
 * detonation. Other clients replay the throw in RemotePresentationRoutine. Cleanup, the janitor
 * and the round and session hooks reset the static state they all share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using BetterArmory;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Weapons.Patches;

/// <summary>
/// Owns the complete throw routine of both throwables: the animation, the release instant and
/// the held prop are identical in the first-person view, the third-person view and on every
/// other client of a multiplayer session.
/// </summary>
[HarmonyPatch]
internal static class GrenadeThrowPatches
{
    /// <summary>
    /// Message names are matched by string, so sender and receiver must agree. Each "Request" name
    /// travels from a client to the server; its partner without "Request" goes from the server to
    /// all clients. Detonation has only the broadcast.
    /// </summary>
    private const string StartRequestMessage = "ZENRIRIX_HandGrenade_StartRequest_v2";
    private const string StartMessage = "ZENRIRIX_HandGrenade_Start_v2";
    private const string ReleaseRequestMessage = "ZENRIRIX_HandGrenade_ReleaseRequest_v2";
    private const string ReleaseMessage = "ZENRIRIX_HandGrenade_Release_v2";
    private const string CancelRequestMessage = "ZENRIRIX_HandGrenade_CancelRequest_v2";
    private const string CancelMessage = "ZENRIRIX_HandGrenade_Cancel_v2";
    private const string DetonationMessage = "ZENRIRIX_HandGrenade_Detonate_v1";

    // Vanilla third-person state and the vanilla layer it plays on.
    private const string VanillaThrowState = "PullGrenadePin";
    /// <summary>
    /// PlayVanillaThrow tries the full-path hash first and falls back to the short state hash,
    /// because an animator may register the state under either form.
    /// </summary>
    private const string VanillaThrowFullPath = "UpperBodyEmotes.PullGrenadePin";
    private static readonly int VanillaThrowHash = Animator.StringToHash("PullGrenadePin");
    private static readonly int VanillaThrowFullPathHash = Animator.StringToHash("UpperBodyEmotes.PullGrenadePin");
    /// <summary>
    /// Used only when the animator has more than three layers; otherwise only the trigger is set.
    /// </summary>
    private const int UpperBodyEmotesLayer = 3;
    /// <summary>
    /// 8 bytes for the ulong, 4 for the uint and 1 for the kind byte gives 13. Cancel messages
    /// reuse this layout and size.
    /// </summary>
    private const int StartPayloadSize = 13;  // ulong player id + uint throw id + byte kind
    /// <summary>
    /// 13 start bytes plus six 4-byte floats (position and direction) gives 37.
    /// </summary>
    private const int ReleasePayloadSize = 37; // StartPayloadSize + throw origin/direction
    /// <summary>
    /// The same reason string is passed to the stow service by both the local throw and every
    /// remote presentation.
    /// </summary>
    private const string StowReason = "grenade-throw";
    /// <summary>
    /// Compared squared in SanitizeReleasePose: a claimed origin more than 3 m (9 in squared terms)
    /// from the expected point is replaced.
    /// </summary>
    private const float MaxReleasePositionError = 3f;

    /// <summary>
    /// The single local throw in progress, or null. Cleanup, the janitor and ForceCleanup clear it,
    /// and only when it still points at the throw being cleaned.
    /// </summary>
    private static LocalThrow? _activeThrow;
    /// <summary>
    /// The key state from the previous read, so only the frame the key goes down counts as a press.
    /// </summary>
    private static bool _keyWasDown;
    /// <summary>
    /// Blocks a second throw while one runs. Set in TryBeginLocalThrow; cleared by Cleanup and by
    /// the round-start and disconnect hooks.
    /// </summary>
    private static bool _localThrowActive;
    /// <summary>
    /// These four flags limit each lighter warning to one log. No code here resets them, so they
    /// hold for the whole run.
    /// </summary>
    private static bool _lighterSpecWarned;
    private static bool _lighterPrefabWarned;
    private static bool _lighterBoneWarned;
    private static bool _lighterMountWarned;

    /// <summary>
    /// Per-throw state shared by the coroutine, HandleThrowEvents, the janitor and Cleanup. Cleaned
    /// makes Cleanup run at most once per throw.
    /// </summary>
    private sealed class LocalThrow
    {
        internal PlayerControllerB Player = null!;
        internal ulong PlayerNetworkObjectId;
        internal ThrowableKind Kind;
        internal uint ThrowId;
        internal ThrowTiming Timing;
        internal ThrowHoldMachine Machine;
        internal int ItemSlot;
        internal GrabbableObject? SlotItem;
        /// <summary>
        /// -1 means no captured pose; PinArms does nothing until CaptureArmsPin sets a layer.
        /// </summary>
        internal int PinLayer = -1;
        internal int PinStateHash;
        internal float PinNormalizedTime;
        /// <summary>
        /// Absolute Time.time after which the janitor force-cleans the throw, however far the
        /// machine has got.
        /// </summary>
        internal float DeadlineAt;
        internal UnityEngine.Coroutine? Routine;
        internal BetterArmory.Interactive.HeldItemStowHandle Stow;
        internal List<InputAction>? DisabledActions;
        /// <summary>
        /// Empty while no first-person interaction runs; several checks use IsValid to tell the
        /// first-person path from the body or vanilla paths.
        /// </summary>
        internal InteractionAnimationHandle InteractionHandle;
        internal GameObject? LighterProp;
        internal string? EndReason;
        /// <summary>
        /// A cancel request is only sent for throws whose start request went out, so the server is
        /// never asked to cancel a ticket it never received.
        /// </summary>
        internal bool StartSent;
        internal bool ThrowTriggerSent;
        /// <summary>
        /// True once the throw plays through the third-person body instead of first-person arms; it
        /// makes the finish wait for the body beat.
        /// </summary>
        internal bool BodyGesture;
        internal ThrowableThirdPersonPresentation? BodyPresentation;
        internal float GestureStartedAt;
        /// <summary>
        /// Set on the Finish beat. The throw still runs until any body gesture has had its full
        /// duration.
        /// </summary>
        internal bool FinishPending;
        internal bool Released;
        internal bool Cleaned;
    }

    /// <summary>
    /// Server-side record of the throw a player has started. A player has at most one; a newer
    /// start overwrites it, and release or cancel removes it.
    /// </summary>
    private readonly struct ServerThrowTicket
    {
        internal ServerThrowTicket(uint throwId, ThrowableKind kind, float expiresAt)
        {
            ThrowId = throwId;
            Kind = kind;
            ExpiresAt = expiresAt;
        }

        internal readonly uint ThrowId;
        internal readonly ThrowableKind Kind;
        internal readonly float ExpiresAt;
    }

    /// <summary>
    /// State for one remote thrower's replay on this machine. The message handlers set Released or
    /// Superseded, and the routine polls these flags each frame.
    /// </summary>
    private sealed class RemotePresentation
    {
        internal RemotePresentation(uint throwId) => ThrowId = throwId;

        internal readonly uint ThrowId;
        internal bool Released;
        internal bool Superseded;
        internal BetterArmory.Interactive.HeldItemStowHandle Stow;
        internal ThrowableThirdPersonPresentation? Body;
    }

    /// <summary>
    /// Keyed by player NetworkObjectId. Only AcceptStart adds entries, so the dictionary is filled
    /// on the server alone.
    /// </summary>
    private static readonly Dictionary<ulong, ServerThrowTicket> ServerTickets =
        new Dictionary<ulong, ServerThrowTicket>();
    /// <summary>
    /// Keyed by player NetworkObjectId, so a player has at most one live presentation; a new throw
    /// id supersedes the old entry.
    /// </summary>
    private static readonly Dictionary<ulong, RemotePresentation> RemotePresentations =
        new Dictionary<ulong, RemotePresentation>();
    /// <summary>
    /// Input actions held back during a throw when the held-item stow cannot be used. The janitor
    /// path re-enables every one by name.
    /// </summary>
    private static readonly string[] SuppressedActionNames =
    {
        "ActivateItem", "ItemSecondaryUse", "ItemTertiaryUse", "SwitchItem", "UseUtilitySlot",
        "DiscardHeldObject"
    };

    /// <summary>
    /// RegisterNetworkHandlers registers the named handlers only when TryArm succeeds. Disarming it
    /// on disconnect or on a failed registration lets the next call register again.
    /// </summary>
    private static readonly NamedMessageLatch Latch = new NamedMessageLatch();
    // Per-throwable asset packs. Each carries its own interaction id.
    private static readonly ThrowPack GrenadePack = new ThrowPack(
        ThrowableKind.Grenade,
        "zenririx.upgrades.grenade.fp",
        "zenririx.grenade.throw",
        "zenririx-upgrades-grenade-livebody.manifest.json",
        "[Grenade]",
        "grenade");
    private static readonly ThrowPack MolotovPack = new ThrowPack(
        ThrowableKind.Molotov,
        "zenririx.armory.molotov.fp",
        "zenririx.molotov.throw",
        "ba-molotov-livebody.manifest.json",
        "[Molotov]",
        "molotov");
    /// <summary>
    /// Starts at 1. NextThrowId skips 0, and round start resets the counter together with the
    /// server tickets.
    /// </summary>
    private static uint _nextThrowId = 1;

    /// <summary>
    /// Per-kind settings plus lazy state: manifest text, timing read from it, and retry state for
    /// registering the pack with the interaction animation API.
    /// </summary>
    private sealed class ThrowPack
    {
        internal ThrowPack(
            ThrowableKind kind,
            string packId,
            string interactionId,
            string manifestFileName,
            string logPrefix,
            string noun)
        {
            Kind = kind;
            // The timing used until TryLoadManifest replaces it from the manifest.
            Timing = kind == ThrowableKind.Molotov
                ? ThrowHoldRules.MolotovFallbackTiming()
                : ThrowHoldRules.DefaultTiming();
            PackId = packId;
            InteractionId = interactionId;
            ManifestFileName = manifestFileName;
            LogPrefix = logPrefix;
            Noun = noun;
        }

        internal readonly ThrowableKind Kind;
        internal readonly string PackId;
        internal readonly string InteractionId;
        internal readonly string ManifestFileName;
        internal readonly string LogPrefix;
        internal readonly string Noun;
        internal bool Registered;
        internal bool MissingManifestLogged;
        internal float NextRegistrationAttemptAt;
        internal string? ManifestJson;
        internal ThrowTiming Timing;
        internal string? ArmsLayerName;
        internal string? PropInstanceName;
        internal bool ArmsLayerWarned;
        internal bool ClipsUnavailable;
        internal bool ThrowTriggerWarned;

        /// <summary>
        /// Clears only the registration state. The cached manifest text and timing stay, so a later
        /// session registers again without rereading the file.
        /// </summary>
        internal void Reset()
        {
            Registered = false;
            MissingManifestLogged = false;
            NextRegistrationAttemptAt = 0f;
        }
    }

    /// <summary>
    /// Runs after the local client is attached to its player object. It makes sure the runner
    /// exists, handlers are registered and packs are registered, then asks the host for a molotov
    /// snapshot.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    private static void ConnectClientToPlayerObject_Postfix()
    {
        ArmoryPersistentRunner.Ensure();
        RegisterNetworkHandlers();
        EnsurePacksRegistered();
        MolotovNet.RequestSnapshotFromHost();
    }

    /// <summary>
    /// ForceCleanup runs first, while the old throw can still refund its ammo and send its cancel.
    /// After that the key edge, ids, tickets, presentations, projectiles and fire pools are reset.
    /// </summary>
    internal static void OnRoundStarted()
    {
        ArmoryPersistentRunner.Ensure();
        ForceCleanup("round-start", janitorForced: true);
        _keyWasDown = false;
        _localThrowActive = false;
        // Ids restart with the tickets cleared in the same step, so a ticket left from the last
        // round can never match a new id.
        _nextThrowId = 1;
        ServerTickets.Clear();
        ClearRemotePresentations();
        HandGrenadeProjectile.DestroyAllActive();
        MolotovFirePools.ClearAll("round-start");
        RegisterNetworkHandlers();
        EnsurePacksRegistered();
    }

    /// <summary>
    /// Unlike round start, the key state, throw id counter and pack registration are left as they
    /// are.
    /// </summary>
    internal static void OnEndOfGame()
    {
        ForceCleanup("round-end", janitorForced: true);
        ServerTickets.Clear();
        ClearRemotePresentations();
        HandGrenadeProjectile.DestroyAllActive();
        MolotovFirePools.ClearAll("round-end");
    }

    /// <summary>
    /// Also disarms the latch and resets both packs' registration, so the next session registers
    /// its handlers and packs again.
    /// </summary>
    internal static void OnDisconnected()
    {
        ForceCleanup("disconnect", janitorForced: true);
        Latch.Disarm();
        MolotovNet.Reset();
        GrenadePack.Reset();
        MolotovPack.Reset();
        _localThrowActive = false;
        ServerTickets.Clear();
        ClearRemotePresentations();
        HandGrenadeProjectile.DestroyAllActive();
        MolotovFirePools.ClearAll("disconnect");
        ThrowableSelector.ForgetLastPass();
    }

    /// <summary>
    /// Acts only for the owned, controlled player that is the local player controller. The
    /// throwable selector is ticked before the throw key is read.
    /// </summary>
    internal static void TickLocalPlayer(PlayerControllerB player)
    {
        if (player == null || !player.IsOwner || !player.isPlayerControlled
            || player != GameNetworkManager.Instance?.localPlayerController)
        {
            return;
        }

        // The throwable selector runs first.
        ThrowableSelector.TickLocal(player);

        var keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return;
        }

        var isDown = ReadThrowKeyDown();
        // Edge detection: while the key is held over several frames, pressed is true only on the
        // first of them.
        var pressed = isDown && !_keyWasDown;
        _keyWasDown = isDown;
        // The key state is recorded even while a throw runs. A key still held from one throw
        // cannot start the next; it has to be released and pressed again.
        if (!pressed || _localThrowActive)
        {
            return;
        }

        TryBeginLocalThrow(player);
    }

    /// <summary>
    /// Read both for starting a throw and by the hold machine on each tick to decide how long the
    /// hold lasts.
    /// </summary>
    private static bool ReadThrowKeyDown()
    {
        var keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return false;
        }

        // A configured key wins. With none configured, B is read only while no keybind conflict
        // has been resolved.
        var bound = Plugin.GetGrenadeKey();
        if (bound is Key key)
        {
            return keyboard[key].isPressed;
        }

        // Without a configured key, B is the fallback unless a keybind conflict was resolved.
        return !Plugin.KeybindConflictsResolved && keyboard.bKey.isPressed;
    }

    /// <summary>
    /// True while the local throw is alive and its phase shows the reticle.
    /// </summary>
    internal static bool LocalThrowReticleActive
    {
        get
        {
            var active = _activeThrow;
            return active != null && !active.Cleaned
                   && ThrowHoldRules.ShowsReticle(active.Machine.Phase);
        }
    }

    /// <summary>
    /// kind is Grenade when no throw is active, so callers must check the return value before using
    /// it.
    /// </summary>
    internal static bool TryGetLocalHeldThrowable(out ThrowableKind kind)
    {
        var active = _activeThrow;
        kind = active is null ? ThrowableKind.Grenade : active.Kind;
        return active is not null && !active.Cleaned
               && ThrowHoldRules.ShowsReticle(active.Machine.Phase);
    }

    private static void TryBeginLocalThrow(PlayerControllerB player)
    {
        // The selector decides whether throwable input is allowed at all; no ammo is touched when
        // it refuses.
        if (!ThrowableSelector.CanUseThrowableInput(player))
        {
            return;
        }

        // The count decrements once here; a throw abort refunds it (Cleanup).
        var kind = ThrowableSelector.Active;
        // Exactly one unit is taken here. If the throw ends before its release, Cleanup gives it
        // back.
        if (!ThrowableSelector.TryGetAmmoType(kind, out var ammoType)
            || !AmmoReserve.TryConsume(ammoType, 1))
        {
            return;
        }

        // The first call for a kind may load its manifest; until that works, the pack's fallback
        // timing is used.
        var timing = TimingFor(kind);
        var state = new LocalThrow
        {
            Player = player,
            PlayerNetworkObjectId = player.NetworkObjectId,
            Kind = kind,
            ThrowId = NextThrowId(),
            Timing = timing,
            Machine = ThrowHoldMachine.Start(),
            ItemSlot = player.currentItemSlot,
            SlotItem = WeaponHolderReconciliation.SelectedItem(player),
            DeadlineAt = Time.time + ThrowHoldRules.LocalDeadlineSeconds(timing),
        };

        // Both are set before the coroutine starts, so the janitor and the key guard already see
        // the throw.
        _activeThrow = state;
        _localThrowActive = true;
        NotifyArmOwner(player, true);
        Plugin.Log?.LogInfo(
            $"[Grenade] throw {state.ThrowId} begin ({kind}, ready {timing.Ready:F3} s, release " +
            $"{timing.Release:F3} s) for {DescribePlayer(player)}; held item " +
            $"'{DescribeHeldItem(player)}'.");
        // A throw whose routine could not start is cleaned up (and refunded) immediately.
        state.Routine = ArmoryPersistentRunner.Run(LocalThrowRoutine(state));
        // A null routine means the runner did not take the coroutine. The Cleaned check skips a
        // second cleanup if the throw has already ended.
        if (state.Routine == null && !state.Cleaned)
        {
            Cleanup(state, "runner-unavailable", janitorForced: true);
        }
    }

    /// <summary>
    /// Hands out the current id and advances the counter. Past uint.MaxValue it wraps to 0, which
    /// is skipped, so the next id is 1.
    /// </summary>
    private static uint NextThrowId()
    {
        var id = _nextThrowId;
        _nextThrowId = id + 1;
        if (_nextThrowId == 0)
        {
            _nextThrowId = 1;
        }

        return id;
    }

    /// <summary>
    /// Drives one local throw from stow to cleanup. It ticks once per frame and leaves when
    /// TryContinueThrow or HandleThrowEvents returns false.
    /// </summary>
    private static System.Collections.IEnumerator LocalThrowRoutine(LocalThrow state)
    {
        var player = state.Player;

        // Item input is held back through the held-item stow, or by disabling the item actions.
        state.Stow = BetterArmory.Interactive.HeldItemStowService.Begin(
            player,
            StowReason,
            timeoutSeconds: ThrowHoldRules.StowTimeoutSeconds,
            disableItemActions: true,
            force: true,
            silent: true);
        // If the stow did not become active, the listed item actions are disabled instead; the log
        // line below assumes one of the two applied.
        var stowed = state.Stow.IsActive;
        state.DisabledActions = stowed ? null : DisableItemActions();
        Plugin.Log?.LogInfo(
            $"[Grenade] throw {state.ThrowId} input suppression: " + (stowed
                ? BetterArmory.Interactive.HeldItemStowService.SilentStowSupported
                    ? "silent held-item stow."
                    : "held-item stow (pocket sound: MelvoDex predates #608)."
                : $"local action disable ({state.DisabledActions!.Count} actions)."));

        // The finally block runs Cleanup whenever the loop breaks. Cleanup's Cleaned guard makes
        // it do nothing if the janitor already cleaned this throw.
        try
        {
            // Sent before the first yield, so the server ticket exists before any release request
            // for this throw can follow.
            SendStartRequest(state.PlayerNetworkObjectId, state.ThrowId, state.Kind);
            state.StartSent = true;

            while (true)
            {
                // Yielding first means the machine is not ticked in the frame the throw began.
                yield return null;
                if (!TryContinueThrow(state))
                {
                    break;
                }

                // The current key state feeds the hold: as long as the key is held, the machine
                // can stay in its holding phase, within the timing's limits.
                var events = state.Machine.Tick(
                    Time.deltaTime,
                    keyDown: ReadThrowKeyDown(),
                    state.Timing);
                if (!HandleThrowEvents(state, events))
                {
                    break;
                }

                // The pinned pose holds while the grenade is held.
                if (state.Kind == ThrowableKind.Grenade && state.Machine.Phase == ThrowHoldPhase.Holding)
                {
                    PinArms(state);
                }
            }
        }
        finally
        {
            // An explicit EndReason wins. Otherwise a released throw counts as completed and an
            // unreleased one as aborted, which also decides the refund and cancel in Cleanup.
            Cleanup(state, state.EndReason ?? (state.Released
                ? "completed"
                : "aborted"), janitorForced: false);
        }
    }

    // Applies one tick's boundary markers; returns false to end the throw locally.
    private static bool HandleThrowEvents(LocalThrow state, ThrowHoldEvents events)
    {
        var player = state.Player;

        // A body presentation whose Tick returns false has ended itself and is dropped, so later
        // beats do not drive it.
        if (state.BodyPresentation != null && !state.BodyPresentation.Tick())
        {
            state.BodyPresentation = null;
        }

        // 1. Animation enters its throw clip.
        if ((events & ThrowHoldEvents.ClipStart) != 0)
        {
            // Picks the animation path once per throw: body gesture, retargeted first-person clip,
            // or the vanilla emote.
            StartThrowClip(state);
        }

        // 2. Lighter beat.
        if ((events & ThrowHoldEvents.Lighter) != 0)
        {
            PlayThrowableSound(player, MolotovContentAssets.LoadLighterSound());
        }

        // 2b. Ignite beat.
        if ((events & ThrowHoldEvents.Ignite) != 0)
        {
            PlayThrowableSound(player, ArmSoundFor(state.Kind));
            state.BodyPresentation?.Ignite();
        }

        // 3. Ready pose reached: the grenade's arms pin to the ready pose.
        if ((events & ThrowHoldEvents.EnterHold) != 0)
        {
            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} holding at the ready pose.");
            if (state.Kind == ThrowableKind.Grenade)
            {
                // Only grenades pin the ready pose; a molotov holds in its own hold clip.
                CaptureArmsPin(state);
            }
        }

        // 4. Hold ended: the arms are no longer pinned.
        if ((events & ThrowHoldEvents.ExitHold) != 0)
        {
            // Clearing the layer stops PinArms from replaying the pose, so the throw motion can
            // play.
            state.PinLayer = -1;
            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} hold ended after " +
                                $"{state.Machine.HoldElapsed:F2} s" +
                                (state.Machine.ReleasedByCap ? " (hold cap)." : "."));
        }

        // 5. The molotov fires its throw trigger once the hold decision is made.
        if (state.Kind == ThrowableKind.Molotov && !state.ThrowTriggerSent
            && ThrowHoldRules.LeavesHoldDecision(events, state.Machine))
        {
            SendThrowTrigger(state);
        }

        // The body gesture may start its throw motion ahead of the actual release time, so its arm
        // is already moving when the charge leaves.
        if (state.BodyPresentation != null
            && !state.BodyPresentation.Released
            && ThrowableBodyThrowRules.FiresThrowAhead(
                state.Machine.Phase, state.Machine.ClipTime, state.Timing.Release))
        {
            state.BodyPresentation.Release();
        }

        // 6. Release instant.
        if ((events & ThrowHoldEvents.Release) != 0)
        {
            // The pose is read at the release tick itself, so origin and direction follow the
            // camera and hand at that moment.
            ResolveReleasePose(player, out var position, out var direction);
            ReleaseLocalThrow(state.PlayerNetworkObjectId, state.ThrowId, state.Kind, position, direction);
            state.Released = true;
            // The prop in the hand is hidden at once, so it does not show next to the projectile
            // that was just spawned.
            HideHandProp(state);
            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} released at {position:F2}.");
            state.BodyPresentation?.LetGo(position);

            // On the body path the release also plays the body's throw, and the start time is
            // noted for the finish wait below.
            if (state.BodyGesture)
            {
                state.BodyPresentation = PlayBodyRelease(
                    player,
                    state.BodyPresentation);
                state.GestureStartedAt = Time.time;
            }
        }

        // 7. Clip exit begins.
        if ((events & ThrowHoldEvents.BeginExit) != 0)
        {
            BeginClipExit(state);
        }

        // 8. Throw finished; the body gesture keeps the throw alive until its beat is spent.
        if ((events & ThrowHoldEvents.Finish) != 0)
        {
            state.FinishPending = true;
        }

        // Example: with a body throw of 1.0 s started at t=10, a Finish beat at t=10.4 keeps the
        // throw running; it ends on the first tick at or after t=11.
        if (state.FinishPending)
        {
            if (state.BodyGesture
                && Time.time - state.GestureStartedAt < BodyThrowSeconds(state.BodyPresentation))
            {
                return true;
            }

            state.EndReason = "completed";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The arm visibility decision comes first. The retargeted clip is tried only when no body
    /// gesture is wanted, and the vanilla emote plays when that clip cannot start.
    /// </summary>
    private static void StartThrowClip(LocalThrow state)
    {
        var player = state.Player;
        var decision = ArmVisibilityOwner.DecideFor(player);
        if (decision.ThrowUsesBodyGesture)
        {
            state.BodyGesture = true;
            StartBodyPresentation(state, "DebugTools third person");
        }
        else if (TryPlayRetargetedThrow(player, state.Kind, out var handle))
        {
            state.InteractionHandle = handle;
            // Molotov only: the lighter is mounted on the hand.
            if (state.Kind == ThrowableKind.Molotov)
            {
                // The lighter is mounted only on the retargeted path, where first-person arms can
                // show it.
                state.LighterProp = MountLighter(player);
            }

            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} animation path: retargeted.");
        }
        else
        {
            PlayVanillaThrow(player);
            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} animation path: vanilla PullGrenadePin.");
        }

        // A timing with no ignite beat plays the arm sound together with the clip start, because
        // no Ignite event will come.
        if (state.Timing.Ignite <= 0f)
        {
            PlayThrowableSound(player, ArmSoundFor(state.Kind));
        }
    }

    /// <summary>
    /// A null presentation from TryStart is logged as the vanilla path together with the reason
    /// returned.
    /// </summary>
    private static void StartBodyPresentation(LocalThrow state, string why)
    {
        state.BodyPresentation = ThrowableThirdPersonPresentation.TryStart(
            state.Player,
            state.Kind,
            out var log);

        Plugin.Log?.LogInfo(state.BodyPresentation != null
            ? $"[Grenade] throw {state.ThrowId} animation path: third-person pack ({why})."
            : $"[Grenade] throw {state.ThrowId} animation path: vanilla PullGrenadePin " +
              $"({why}; third-person pack: {log}).");
    }

    /// <summary>
    /// Returns the presentation that is still running, or null when the vanilla throw replaced it.
    /// Callers store the result for their restore timing.
    /// </summary>
    private static ThrowableThirdPersonPresentation? PlayBodyRelease(
        PlayerControllerB player, ThrowableThirdPersonPresentation? body)
    {
        // A live gesture releases itself; otherwise the vanilla upper-body throw takes over.
        if (ThrowableBodyThrowRules.ReleasePath(body != null && body.IsLive) == ThrowableBodyRelease.Pack)
        {
            body!.Release();
            return body;
        }

        body?.Stop(false);
        PlayVanillaThrow(player);
        return null;
    }

    /// <summary>
    /// The restore time depends on whether a pack gesture is still alive; the vanilla throw length
    /// is passed along as the fallback.
    /// </summary>
    private static float BodyThrowSeconds(ThrowableThirdPersonPresentation? body) =>
        ThrowableBodyThrowRules.RestoreSeconds(
            body != null ? ThrowableBodyRelease.Pack : ThrowableBodyRelease.Vanilla,
            ThrowHoldRules.VanillaThrowSeconds);

    /// <summary>
    /// Tells the arm visibility owner that a local throw starts or ends.
    /// Guarded: the owner must never be able to crash the throw.
    /// </summary>
    private static void NotifyArmOwner(PlayerControllerB player, bool active)
    {
        try
        {
            ArmVisibilityOwner.NotifyLocalThrow(player, active);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] arm visibility owner notify failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Hands a first-person throw over to the body gesture: the hand prop and lighter are
    /// removed, the first-person interaction is cancelled and, unless the charge already left
    /// the hand, the third-person presentation starts.
    /// </summary>
    private static void HandThrowToBodyGesture(LocalThrow state)
    {
        // The first-person prop, lighter and interaction are removed before any body starts, so
        // both views never show at once; PinLayer is reset to stop arm pinning.
        HideHandProp(state);
        if (state.LighterProp != null)
        {
            UnityEngine.Object.Destroy(state.LighterProp);
        }

        state.LighterProp = null;
        LCInteractionAnimationAPI.TryStopInteraction(
            state.InteractionHandle,
            InteractionAnimationStopReason.Cancelled);
        state.InteractionHandle = InteractionAnimationHandle.Empty;
        state.PinLayer = -1;
        state.BodyGesture = true;
        // After the release there is nothing left for the body to throw, so no third-person
        // presentation starts.
        if (state.Released)
        {
            Plugin.Log?.LogInfo(
                $"[Grenade] throw {state.ThrowId} animation path: first-person pack handed to the " +
                "body after the release (DebugTools third person).");
            return;
        }

        StartBodyPresentation(state, "first-person pack handed over, DebugTools third person");
    }

    // Fires the arm clip's Throw trigger on the local interaction.
    private static void SendThrowTrigger(LocalThrow state)
    {
        // Set before the checks, so a missing interaction or a refused trigger is never retried on
        // later ticks.
        state.ThrowTriggerSent = true;
        var handle = state.InteractionHandle;
        if (!handle.IsValid || !LCInteractionAnimationAPI.IsInteractionActive(handle))
        {
            return;
        }

        if (LCInteractionAnimationAPI.TryFireInteractionTrigger(
                handle,
                "ZENRIRIX_Molotov_Throw"))
        {
            Plugin.Log?.LogInfo(
                $"[Grenade] throw {state.ThrowId} Throw trigger sent at clip " +
                $"{state.Machine.ClipTime:F3} s.");
            return;
        }

        // The warning is logged once per pack and not again for later throws.
        var pack = PackFor(state.Kind);
        if (pack.ThrowTriggerWarned)
        {
            return;
        }

        pack.ThrowTriggerWarned = true;
        Plugin.Log?.LogWarning(
            $"{pack.LogPrefix} throw controller rejected trigger " +
            "'ZENRIRIX_Molotov_Throw'; the arms stay in Draw/Hold " +
            "until the throw ends, the release is unchanged.");
    }

    // Captures the arms layer's animator state at the ready pose, so it can be replayed
    // every frame until release.
    private static void CaptureArmsPin(LocalThrow state)
    {
        state.PinLayer = -1;
        if (!state.InteractionHandle.IsValid)
        {
            return;
        }

        var pack = PackFor(state.Kind);
        var animator = state.Player.playerBodyAnimator;
        // The layer name comes from the manifest's firstPersonArmsLayer. A missing name or
        // animator gives -1 and a one-time warning.
        var layer = animator != null && !string.IsNullOrEmpty(pack.ArmsLayerName)
            ? animator.GetLayerIndex(pack.ArmsLayerName)
            : -1;
        if (layer < 0)
        {
            if (!pack.ArmsLayerWarned)
            {
                pack.ArmsLayerWarned = true;
                Plugin.Log?.LogWarning(
                    $"{pack.LogPrefix} arms layer '{pack.ArmsLayerName}' not found; the throw " +
                    "holds without pinning its pose.");
            }

            return;
        }

        var info = animator!.IsInTransition(layer)
            ? animator.GetNextAnimatorStateInfo(layer)
            : animator.GetCurrentAnimatorStateInfo(layer);
        state.PinLayer = layer;
        state.PinStateHash = info.fullPathHash;
        state.PinNormalizedTime = info.normalizedTime;
    }

    // Replays the captured arms state so the arms stay in the ready pose.
    private static void PinArms(LocalThrow state)
    {
        // Does nothing until a pose is captured. The layerCount check guards against an animator
        // whose layers changed since the capture.
        if (state.PinLayer < 0)
        {
            return;
        }

        var animator = state.Player != null ? state.Player.playerBodyAnimator : null;
        if (animator != null && state.PinLayer < animator.layerCount)
        {
            animator.Play(state.PinStateHash, state.PinLayer, state.PinNormalizedTime);
        }
    }

    // Hides the instantiated hand prop at release.
    private static void HideHandProp(LocalThrow state)
    {
        // The prop is found by name under the arms rig; that name is built from the manifest
        // prop's prefab name in TryLoadManifest. With no interaction or no prop name, nothing is
        // hidden.
        if (state.InteractionHandle.IsValid
            && !string.IsNullOrEmpty(PackFor(state.Kind).PropInstanceName)
            && state.Player != null)
        {
            var model = state.Player.playerModelArmsMetarig;
            var prop = FindChildRecursive(
                model, PackFor(state.Kind).PropInstanceName!, StringComparison.Ordinal);
            if (prop != null)
            {
                prop.gameObject.SetActive(false);
            }
        }
    }

    // Begins the interaction's exit fade; if it cannot start, cleanup stops the clip.
    private static void BeginClipExit(LocalThrow state)
    {
        // Skipped when the interaction has already ended. A refused fade is only logged, because
        // Cleanup stops the interaction anyway.
        var handle = state.InteractionHandle;
        if (!handle.IsValid || !LCInteractionAnimationAPI.IsInteractionActive(handle))
        {
            return;
        }

        if (!LCInteractionAnimationAPI.TryBeginInteractionExit(handle, out var exitError))
        {
            Plugin.Log?.LogInfo(
                $"[Grenade] throw {state.ThrowId} exit fade not started ({exitError}); the throw's " +
                "cleanup stops the clip.");
        }
    }

    // ------------------------------------------------------------------
    // Janitor and cleanup.
    // ------------------------------------------------------------------

    // Force-cleans a local throw whose player, phase or deadline no longer allows it.
    internal static void TickLocalThrowJanitor()
    {
        var active = _activeThrow;
        if (active == null)
        {
            return;
        }

        // An already cleaned throw that is still referenced is dropped without cleaning again.
        if (active.Cleaned)
        {
            if (_activeThrow == active)
            {
                _activeThrow = null;
            }

            return;
        }

        string? reason = null;
        var player = active.Player;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            reason = "player dead or gone";
        }
        else if (player != GameNetworkManager.Instance?.localPlayerController)
        {
            reason = "local player replaced";
        }
        else if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            reason = "ship phase";
        }
        else if (Time.time >= active.DeadlineAt)
        {
            reason = "deadline expired";
        }

        if (reason != null)
        {
            Cleanup(active, reason, janitorForced: true);
        }
    }

    /// <summary>
    /// Ends any live throw and always clears the reference, even when that throw was already
    /// cleaned.
    /// </summary>
    private static void ForceCleanup(string reason, bool janitorForced)
    {
        var active = _activeThrow;
        if (active != null && !active.Cleaned)
        {
            Cleanup(active, reason, janitorForced);
        }

        _activeThrow = null;
    }

    /// <summary>
    /// Order matters: presentation and interaction stop first, then refund and cancel for
    /// unreleased throws, then input is restored and the shared flags are cleared.
    /// </summary>
    private static void Cleanup(LocalThrow state, string reason, bool janitorForced)
    {
        if (state == null || state.Cleaned)
        {
            return;
        }

        // Set first, so every later call for this throw returns at once.
        state.Cleaned = true;
        NotifyArmOwner(state.Player, false);
        if (state.LighterProp != null)
        {
            UnityEngine.Object.Destroy(state.LighterProp);
        }

        state.LighterProp = null;
        // Passing Released lets the body presentation tell a finished throw from an aborted one.
        state.BodyPresentation?.Stop(state.Released);
        state.BodyPresentation = null;

        if (state.InteractionHandle.IsValid)
        {
            // A released throw stops its interaction as completed; any other throw is stopped as
            // cancelled.
            LCInteractionAnimationAPI.TryStopInteraction(
                state.InteractionHandle,
                state.Released
                    ? InteractionAnimationStopReason.CompletedNormally
                    : InteractionAnimationStopReason.Cancelled);
            state.InteractionHandle = InteractionAnimationHandle.Empty;
        }

        // Only unreleased throws refund and cancel. After the release the ammo has become a
        // projectile and the server ticket was already used.
        if (!state.Released)
        {
            // A throw that aborted before its release hands the count back.
            if (ThrowableSelector.TryGetAmmoType(state.Kind, out var refundType))
            {
                AmmoReserve.ReturnUnspent(refundType, 1);
            }

            // A started throw that aborted before its release sends one cancel to the server.
            if (state.StartSent)
            {
                SendCancelRequest(state.PlayerNetworkObjectId, state.ThrowId, state.Kind);
            }
        }

        state.Stow.Dispose();

        EnableActions(state.DisabledActions);
        state.DisabledActions = null;
        // A forced cleanup re-enables every suppressed action by name, including ones this throw
        // did not disable itself.
        if (janitorForced)
        {
            ForceEnableSuppressedActions();
        }

        // Cleared before the log and the routine stop, so a new key press can start a throw right
        // away.
        _localThrowActive = false;
        if (_activeThrow == state)
        {
            _activeThrow = null;
        }

        // Only the janitor path stops the coroutine. When Cleanup is called from the coroutine's
        // own finally, the routine is already ending.
        if (janitorForced)
        {
            ArmoryPersistentRunner.Stop(state.Routine);
            Plugin.Log?.LogWarning(
                $"[Grenade] throw {state.ThrowId} force-cleaned by janitor ({reason}); " +
                "item input re-enabled.");
        }
        else
        {
            Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} cleanup ({reason}).");
        }

        state.Routine = null;
    }

    // Checked once per tick while the throw runs.
    private static bool TryContinueThrow(LocalThrow state)
    {
        if (state.Cleaned)
        {
            return false;
        }

        var player = state.Player;
        string? reason = null;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            reason = "player dead or gone";
        }
        else if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            reason = "ship phase";
        }
        else if (!state.Released)
        {
            reason = ReasonToCancelBeforeRelease(state, player);
        }

        if (reason == null)
        {
            return true;
        }

        // The phase is read before Cancel, so the log shows where the throw stopped.
        var phase = state.Machine.Phase;
        state.Machine.Cancel();
        state.EndReason = reason;
        Plugin.Log?.LogInfo($"[Grenade] throw {state.ThrowId} aborted in {phase}: {reason}.");
        return false;
    }

    /// <summary>
    /// Returns a reason to abort, or null. Along the way it may hand a first-person throw over to
    /// the body gesture, which changes the state the later checks read.
    /// </summary>
    private static string? ReasonToCancelBeforeRelease(LocalThrow state, PlayerControllerB player)
    {
        // Both the slot index and the item in it must be unchanged; swapping items inside the same
        // slot also aborts.
        if (player.currentItemSlot != state.ItemSlot
            || WeaponHolderReconciliation.SelectedItem(player) != state.SlotItem)
        {
            return "held item switched or dropped";
        }

        // A first-person throw switches to the body gesture when the view asks for it.
        if (state.InteractionHandle.IsValid)
        {
            var decision = ArmVisibilityOwner.DecideFor(player);
            if (decision.ThrowUsesBodyGesture)
            {
                HandThrowToBodyGesture(state);
            }
        }

        var phase2 = state.Machine.Phase;
        // In wind-up, holding or releasing, a first-person interaction that has ended without a
        // release means the animation is gone, so the throw aborts.
        if ((phase2 == ThrowHoldPhase.WindUp || phase2 == ThrowHoldPhase.Holding
                 || phase2 == ThrowHoldPhase.Releasing)
            && state.InteractionHandle.IsValid
            && !LCInteractionAnimationAPI.IsInteractionActive(state.InteractionHandle))
        {
            return "throw animation ended before the release";
        }

        // A foreign owner of the body is checked only when no first-person interaction runs, that
        // is on the body and vanilla paths.
        if (!state.InteractionHandle.IsValid
            && ForeignBodyOwnership.TryGetOwner(player, out var foreignOwner))
        {
            return $"another owner took the body ({foreignOwner})";
        }

        return null;
    }

    /// <summary>
    /// Records only actions that were enabled and turned off here, so EnableActions later turns
    /// back on just those. An empty list is returned when no input actions exist.
    /// </summary>
    private static List<InputAction> DisableItemActions()
    {
        var disabled = new List<InputAction>(SuppressedActionNames.Length);
        var actions = IngamePlayerSettings.Instance?.playerInput?.actions;
        if (actions == null)
        {
            return disabled;
        }

        for (var i = 0; i < SuppressedActionNames.Length; i++)
        {
            var action = actions.FindAction(SuppressedActionNames[i], throwIfNotFound: false);
            if (action != null && action.enabled)
            {
                action.Disable();
                disabled.Add(action);
            }
        }

        return disabled;
    }

    /// <summary>
    /// A null list means the stow handled input and nothing was disabled.
    /// </summary>
    private static void EnableActions(List<InputAction>? actions)
    {
        if (actions == null)
        {
            return;
        }

        for (var i = 0; i < actions.Count; i++)
        {
            actions[i]?.Enable();
        }
    }

    /// <summary>
    /// Re-enables by name whatever state each action is in; used only when the janitor forced the
    /// cleanup.
    /// </summary>
    private static void ForceEnableSuppressedActions()
    {
        var actions = IngamePlayerSettings.Instance?.playerInput?.actions;
        if (actions == null)
        {
            return;
        }

        for (var i = 0; i < SuppressedActionNames.Length; i++)
        {
            var action = actions.FindAction(SuppressedActionNames[i], throwIfNotFound: false);
            action?.Enable();
        }
    }

    // ------------------------------------------------------------------
    // Logging helpers.
    // ------------------------------------------------------------------

    private static string DescribePlayer(PlayerControllerB? player)
    {
        if (player == null)
        {
            return "<null>";
        }

        var name = string.IsNullOrWhiteSpace(player.playerUsername) ? "player" : player.playerUsername;
        return $"{name}#{player.NetworkObjectId}";
    }

    // GrabbableObject.itemProperties is the source of truth; GameObject.name is the fallback.
    private static string DescribeHeldItem(PlayerControllerB? player)
    {
        var held = player?.currentlyHeldObjectServer;
        if (held == null)
        {
            return "none";
        }

        if (held.itemProperties != null && !string.IsNullOrWhiteSpace(held.itemProperties.itemName))
        {
            return held.itemProperties.itemName;
        }

        return held.name;
    }

    // ------------------------------------------------------------------
    // Local release.
    // ------------------------------------------------------------------

    // Throw origin and direction at the release instant: camera forward, origin at the
    // throwing hand, else in front of the camera, else in front of the body.
    private static void ResolveReleasePose(
        PlayerControllerB? player,
        out Vector3 position,
        out Vector3 direction)
    {
        var cameraTransform = player?.gameplayCamera?.transform;
        direction = cameraTransform != null
            ? cameraTransform.forward
            : player!.transform.forward;

        var decision = ArmVisibilityOwner.DecideFor(player);
        Transform? hand = ThrowableBodyThrowRules.ReleaseHandFor(decision) == ThrowReleaseHand.Body
            ? ThrowableThirdPersonPresentation.FindBodyThrowingHand(player)
            : null;
        if (hand == null)
        {
            hand = FindChildRecursive(player?.playerModelArmsMetarig, "hand.R", StringComparison.OrdinalIgnoreCase);
        }

        // Example: hand at (0, 1.5, 0) and direction (0, 0, 1) gives origin (0, 1.5, 0.12). With
        // no hand but a camera at (0, 1.6, 0) it gives (0, 1.6, 0.35).
        position = hand != null
            ? hand.position + direction.normalized * 0.12f
            : cameraTransform != null
                ? cameraTransform.position + direction.normalized * 0.35f
                : player!.transform.position + Vector3.up * 1.2f + direction.normalized * 0.25f;
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first match. A null
    /// root returns null.
    /// </summary>
    private static Transform? FindChildRecursive(Transform? root, string name, StringComparison comparison)
    {
        if (root == null)
        {
            return null;
        }

        if (string.Equals(root.name, name, comparison))
        {
            return root;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindChildRecursive(root.GetChild(i), name, comparison);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    // Mounts the molotov's lighter prop on its attach bone; each failure is warned once.
    private static GameObject? MountLighter(PlayerControllerB player)
    {
        if (!MolotovContentAssets.TryGetLighterSpec(out var spec))
        {
            WarnLighterOnce(ref _lighterSpecWarned, "the throw manifest has no enabled lighterProp");
            return null;
        }

        var prefab = MolotovContentAssets.LoadLighterPrefab();
        if (prefab == null)
        {
            WarnLighterOnce(ref _lighterPrefabWarned, $"prefab '{spec.PrefabName}' is unavailable");
            return null;
        }

        // Searches the arms rig when present, otherwise the body animator's transform; with
        // neither, the bone search gets null and fails.
        var root = player.playerModelArmsMetarig != null
            ? player.playerModelArmsMetarig
            : player.playerBodyAnimator != null
                ? player.playerBodyAnimator.transform
                : null;
        var bone = FindChildRecursive(root, spec.AttachBone, StringComparison.Ordinal);
        if (bone == null)
        {
            WarnLighterOnce(ref _lighterBoneWarned, $"bone '{spec.AttachBone}' was not found");
            return null;
        }

        GameObject? instance = null;
        try
        {
            instance = UnityEngine.Object.Instantiate(prefab, bone, false);
            instance.name = "ZENRIRIX_" + spec.PrefabName + "_Instance";
            var transform = instance.transform;
            transform.localPosition = spec.LocalPosition;
            transform.localEulerAngles = spec.LocalEulerAngles;
            // A scale of zero or less falls back to 1, so a missing scale in the spec does not
            // make the lighter invisible.
            transform.localScale = Vector3.one * (spec.LocalScale > 0f ? spec.LocalScale : 1f);
            // The prop takes the bone's layer, so cameras that draw the arms also draw the
            // lighter.
            SetLayerRecursive(transform, bone.gameObject.layer);
            return instance;
        }
        catch (Exception ex)
        {
            // An instance made before the failure is destroyed, so no half-set-up lighter stays on
            // the bone.
            if (instance != null)
            {
                UnityEngine.Object.Destroy(instance);
            }

            WarnLighterOnce(ref _lighterMountWarned, "mounting threw: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Takes the flag by ref, so each caller's own static flag is set and the message logs once per
    /// flag.
    /// </summary>
    private static void WarnLighterOnce(ref bool warned, string detail)
    {
        if (warned)
        {
            return;
        }

        warned = true;
        Plugin.Log?.LogWarning($"[Molotov] lighter not mounted: {detail}; the throw goes on without it.");
    }

    private static void SetLayerRecursive(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (var i = 0; i < root.childCount; i++)
        {
            SetLayerRecursive(root.GetChild(i), layer);
        }
    }

    // ------------------------------------------------------------------
    // Animation path helpers.
    // ------------------------------------------------------------------

    private static ThrowTiming TimingFor(ThrowableKind kind)
    {
        var pack = PackFor(kind);
        TryLoadManifest(pack);
        return pack.Timing;
    }

    private static AudioClip? ArmSoundFor(ThrowableKind kind) =>
        kind == ThrowableKind.Molotov
        ? MolotovContentAssets.LoadIgniteSound()
        : GrenadeContentAssets.LoadPinSound();

    private static AudioClip? ThrowSoundFor(ThrowableKind kind) =>
        kind == ThrowableKind.Molotov
        ? MolotovContentAssets.LoadThrowSound()
        : GrenadeContentAssets.LoadThrowSound();

    /// <summary>
    /// The asset pack of a throwable kind.
    /// </summary>
    private static ThrowPack PackFor(ThrowableKind kind) =>
        kind == ThrowableKind.Molotov ? MolotovPack : GrenadePack;

    /// <summary>
    /// Registers the pack when needed and starts the interaction. Every failure returns false with
    /// an empty handle, which sends the caller to the vanilla emote.
    /// </summary>
    private static bool TryPlayRetargetedThrow(
        PlayerControllerB player,
        ThrowableKind kind,
        out InteractionAnimationHandle handle)
    {
        handle = InteractionAnimationHandle.Empty;
        var pack = PackFor(kind);
        if (!EnsurePackRegistered(pack))
        {
            return false;
        }

        if (LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest
            {
                Player = player,
                PackId = pack.PackId,
                InteractionId = pack.InteractionId,
            }, out handle, out var error))
        {
            return true;
        }

        Plugin.Log?.LogWarning($"{pack.LogPrefix} retargeted throw could not start: {error}");
        return false;
    }

    private static void EnsurePacksRegistered()
    {
        EnsurePackRegistered(GrenadePack);
        EnsurePackRegistered(MolotovPack);
    }

    /// <summary>
    /// Failed attempts are spaced 2 s apart in real time. Example: a failure at 10.0 s returns
    /// false without trying again until 12.0 s.
    /// </summary>
    private static bool EnsurePackRegistered(ThrowPack pack)
    {
        if (pack.Registered)
        {
            return true;
        }

        if (Time.realtimeSinceStartup < pack.NextRegistrationAttemptAt)
        {
            return false;
        }

        pack.NextRegistrationAttemptAt = Time.realtimeSinceStartup + 2.0f;

        // A pack whose molotov clips did not resolve is never registered, so its throws use the
        // vanilla emote.
        if (!TryLoadManifest(pack) || pack.ClipsUnavailable)
        {
            return false;
        }

        var registration = new InteractionAnimationPackDefinition
        {
            PackId = pack.PackId,
            Version = "1.1.2",
            AssetRootPath = PluginDirectory(),
            Interactions = new[]
            {
                new InteractionAnimationDefinition
                {
                    InteractionId = pack.InteractionId,
                    PresentationKind = InteractionAnimationPresentationKind.HandItem,
                    ManifestJson = ThrowHoldRules.RewriteManifestForHold(
                        pack.ManifestJson!, pack.Timing.ClipEnd),
                },
            },
        };

        if (!LCInteractionAnimationAPI.TryRegisterInteractionPack(registration, out var error))
        {
            // A pack that is already registered counts as success, so the registered flag is set
            // instead of retrying every 2 s.
            if (string.Equals(error, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
            {
                pack.Registered = true;
                return true;
            }

            Plugin.Log?.LogWarning($"{pack.LogPrefix} retargeted throw pack registration failed: {error}");
            return false;
        }

        pack.Registered = true;
        Plugin.Log?.LogInfo($"{pack.LogPrefix} registered retargeted {pack.Noun} throw pack.");
        return true;
    }

    /// <summary>
    /// A successful load is cached in ManifestJson and never repeated. A missing file is logged
    /// once; read failures are not cached, so a later call reads again.
    /// </summary>
    private static bool TryLoadManifest(ThrowPack pack)
    {
        if (pack.ManifestJson != null)
        {
            return true;
        }

        var path = Path.Combine(PluginDirectory(), pack.ManifestFileName);
        if (!File.Exists(path))
        {
            if (!pack.MissingManifestLogged)
            {
                pack.MissingManifestLogged = true;
                Plugin.Log?.LogWarning(
                    $"{pack.LogPrefix} retargeted throw manifest not found: {path}; the vanilla throw " +
                    "stands in.");
            }

            return false;
        }

        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"{pack.LogPrefix} retargeted throw manifest read failed: {ex.Message}");
            return false;
        }

        pack.ManifestJson = json;
        // Cleared so a later missing-file warning can log again after a successful read.
        pack.MissingManifestLogged = false;

        ThrowTiming timing;
        string? failureReason = null;
        // Molotov timing comes from the clip lengths in the bundle; on failure the fallback timing
        // is used and the first-person clip is marked unavailable. Grenade timing is read from the
        // manifest alone.
        if (pack.Kind == ThrowableKind.Molotov)
        {
            timing = default;
            pack.ClipsUnavailable = !TryResolveMolotovClipTiming(json, out timing, out failureReason);
            if (pack.ClipsUnavailable)
            {
                // Without verified clip lengths the fallback timing is used.
                timing = ThrowHoldRules.MolotovFallbackTiming();
                Plugin.Log?.LogError(
                    $"{pack.LogPrefix} first-person throw unavailable: {failureReason}; " +
                    "the vanilla throw stands in.");
            }
        }
        else
        {
            timing = ThrowHoldRules.ResolveManifestTiming(json);
        }

        pack.Timing = timing;
        // Read from the same manifest text. A missing arms layer turns off pinning; a missing or
        // empty prop name turns off hiding the hand prop.
        pack.ArmsLayerName = ThrowHoldRules.TryReadString(
            json, "firstPersonArmsLayer", out var layerName)
            ? layerName
            : null;
        pack.PropInstanceName = ThrowHoldRules.TryReadObjectString(
                json, "prop", "prefabName", out var propPrefabName)
                                && propPrefabName.Length > 0
            ? "ZENRIRIX_" + propPrefabName + "_Instance"
            : null;

        Plugin.Log?.LogInfo(
            $"{pack.LogPrefix} throw timing: ready {timing.Ready:F3} s, release {timing.Release:F3} s, " +
            $"ignite {timing.Ignite:F3} s, clip end {timing.ClipEnd:F3} s.");
        return true;
    }

    // The molotov's own clips decide the beats; a manifest whose clips are missing or
    // do not fit is refused.
    private static bool TryResolveMolotovClipTiming(
        string json, out ThrowTiming timing, out string? failureReason)
    {
        timing = default;
        string key;
        if (!ThrowHoldRules.TryReadFirstPersonClips(json, out var clips, out key))
        {
            failureReason = $"manifest key '{key}' is missing or invalid";
            return false;
        }

        var drawClip = MolotovContentAssets.LoadAnimationClip(clips.Draw);
        if (drawClip == null)
        {
            failureReason = $"clip '{clips.Draw}' (firstPersonClips.draw) is not in the bundle";
            return false;
        }

        if (MolotovContentAssets.LoadAnimationClip(clips.Hold) == null)
        {
            failureReason = $"clip '{clips.Hold}' (firstPersonClips.hold) is not in the bundle";
            return false;
        }

        var throwClip = MolotovContentAssets.LoadAnimationClip(clips.Throw);
        if (throwClip == null)
        {
            failureReason = $"clip '{clips.Throw}' (firstPersonClips.throw) is not in the bundle";
            return false;
        }

        // The hold clip must only exist; the beats are computed from the draw and throw lengths,
        // the release second from the manifest and the fixed ignite time.
        if (!ThrowHoldRules.TryResolveClipTiming(
                drawClip.length, throwClip.length, clips.ThrowReleaseSeconds,
                MolotovRules.IgniteSeconds, out timing))
        {
            failureReason = $"clip lengths do not fit (draw {drawClip.length:F3} s, throw {throwClip.length:F3} s, " +
                            $"firstPersonClips.throwReleaseSeconds {clips.ThrowReleaseSeconds:F3} s)";
            return false;
        }

        failureReason = null;
        return true;
    }

    /// <summary>
    /// Empty when the assembly location has no directory part.
    /// </summary>
    private static string PluginDirectory() =>
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;

    /// <summary>
    /// Max keeps an emote already running with more time left from being cut short. Any exception
    /// is logged so the throw carries on.
    /// </summary>
    private static void PlayVanillaThrow(PlayerControllerB? player)
    {
        var animator = player?.playerBodyAnimator;
        if (animator == null)
        {
            return;
        }

        try
        {
            player!.doingUpperBodyEmote = Mathf.Max(player.doingUpperBodyEmote, ThrowHoldRules.VanillaThrowSeconds);
            animator.SetTrigger(VanillaThrowState);
            if (animator.layerCount <= UpperBodyEmotesLayer)
            {
                return;
            }

            // Play restarts the state at time 0 on the emote layer, which the trigger alone does
            // not force.
            if (animator.HasState(UpperBodyEmotesLayer, VanillaThrowFullPathHash))
            {
                animator.Play(VanillaThrowFullPathHash, UpperBodyEmotesLayer, 0f);
            }
            else if (animator.HasState(UpperBodyEmotesLayer, VanillaThrowHash))
            {
                animator.Play(VanillaThrowHash, UpperBodyEmotesLayer, 0f);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] vanilla throw fallback failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Plays a one-shot at 0.85 volume through the player's item audio source; a null player, clip
    /// or source plays nothing.
    /// </summary>
    private static void PlayThrowableSound(PlayerControllerB? player, AudioClip? clip)
    {
        if (player == null || clip == null)
        {
            return;
        }

        var audio = player.itemAudio;
        if (audio != null)
        {
            audio.PlayOneShot(clip, 0.85f);
        }

    }

    // ------------------------------------------------------------------
    // Network messages.
    // ------------------------------------------------------------------

    private static void RegisterNetworkHandlers()
    {
        var netManager = NetworkManager.Singleton;
        var manager = netManager?.CustomMessagingManager;
        MolotovNet.RegisterHandlers(manager);
        if (manager == null || !Latch.TryArm(manager, netManager!.ShutdownInProgress))
        {
            return;
        }

        try
        {
            manager.RegisterNamedMessageHandler(StartRequestMessage, OnStartRequest);
            manager.RegisterNamedMessageHandler(StartMessage, OnStartBroadcast);
            manager.RegisterNamedMessageHandler(ReleaseRequestMessage, OnReleaseRequest);
            manager.RegisterNamedMessageHandler(ReleaseMessage, OnReleaseBroadcast);
            manager.RegisterNamedMessageHandler(CancelRequestMessage, OnCancelRequest);
            manager.RegisterNamedMessageHandler(CancelMessage, OnCancelBroadcast);
            manager.RegisterNamedMessageHandler(DetonationMessage, OnDetonationBroadcast);
        }
        catch (Exception ex)
        {
            // The latch is disarmed on a failed registration, so a later call tries the whole set
            // again.
            Latch.Disarm();
            Plugin.Log?.LogWarning($"[Grenade] network handler registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Nothing is sent without a listening session, so single-player throws get no ticket. The host
    /// runs AcceptStart itself with its own client id.
    /// </summary>
    private static void SendStartRequest(ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        var netManager = NetworkManager.Singleton;
        if (netManager == null || !netManager.IsListening || netManager.CustomMessagingManager == null)
        {
            return;
        }

        if (netManager.IsServer)
        {
            AcceptStart(netManager.LocalClientId, playerNetworkObjectId, throwId, kind);
            return;
        }

        using var writer = new FastBufferWriter(StartPayloadSize, Allocator.Temp);
        WriteStart(writer, playerNetworkObjectId, throwId, kind);
        netManager.CustomMessagingManager.SendNamedMessage(
            StartRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Only the server handles start requests; a payload that cannot be read is logged and dropped.
    /// </summary>
    private static void OnStartRequest(ulong senderClientId, FastBufferReader reader)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadStart(reader, out var playerNetworkObjectId, out var throwId, out var kind);
            AcceptStart(senderClientId, playerNetworkObjectId, throwId, kind);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed start request: {ex.Message}");
        }
    }

    // Server: records the throw ticket the release is checked against, then presents the
    // throw to everyone.
    private static void AcceptStart(
        ulong senderClientId, ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        if (!IsKnownKind(kind))
        {
            Plugin.Log?.LogWarning(
                $"[Grenade] start request {throwId} from client {senderClientId} names unknown " +
                $"throwable kind {((byte)kind)}; ignored.");
            return;
        }

        if (!TryResolveOwnedPlayer(playerNetworkObjectId, senderClientId, out var player))
        {
            return;
        }

        if (ServerTickets.TryGetValue(playerNetworkObjectId, out var previous)
            && previous.ExpiresAt > Time.time)
        {
            Plugin.Log?.LogDebug(
                $"[Grenade] throw {throwId} for {DescribePlayer(player)} replaces live ticket " +
                $"{previous.ThrowId}.");
        }

        // Lifetime counts from acceptance; AcceptRelease refuses a ticket whose ExpiresAt is
        // already past.
        ServerTickets[playerNetworkObjectId] = new ServerThrowTicket(
            throwId, kind, Time.time + ThrowHoldRules.TicketLifetimeSeconds);
        // The host's own throw is already shown locally; every other thrower gets a presentation
        // on the host.
        if (player != GameNetworkManager.Instance?.localPlayerController)
        {
            BeginRemotePresentation(playerNetworkObjectId, throwId, kind);
        }

        BroadcastStart(playerNetworkObjectId, throwId, kind);

    }

    private static void BroadcastStart(ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        var manager = NetworkManager.Singleton?.CustomMessagingManager;
        if (manager == null)
        {
            return;
        }

        using var writer = new FastBufferWriter(StartPayloadSize, Allocator.Temp);
        WriteStart(writer, playerNetworkObjectId, throwId, kind);
        manager.SendNamedMessageToAll(StartMessage, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Clients skip their own throw and replay anyone else's. Kinds are checked again because
    /// ReadStart accepts any byte.
    /// </summary>
    private static void OnStartBroadcast(ulong senderClientId, FastBufferReader reader)
    {
        // Host already presented this throw in AcceptStart.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadStart(reader, out var playerNetworkObjectId, out var throwId, out var kind);
            if (!IsKnownKind(kind))
            {
                Plugin.Log?.LogWarning($"[Grenade] start broadcast {throwId} names unknown throwable kind {((byte)kind)}; ignored.");
                return;
            }

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.NetworkObjectId != playerNetworkObjectId)
            {
                BeginRemotePresentation(playerNetworkObjectId, throwId, kind);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed start broadcast: {ex.Message}");
        }
    }

    /// <summary>
    /// Shares the start layout and size. On the host it goes through AcceptCancel directly; a
    /// session that is shutting down sends nothing.
    /// </summary>
    private static void SendCancelRequest(ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        var netManager = NetworkManager.Singleton;
        if (netManager == null || !netManager.IsListening || netManager.ShutdownInProgress
            || netManager.CustomMessagingManager == null)
        {
            return;
        }

        try
        {
            // Host: same authority path as any other client's request.
            if (netManager.IsServer)
            {
                AcceptCancel(netManager.LocalClientId, playerNetworkObjectId, throwId, kind);
                return;
            }

            using var writer = new FastBufferWriter(StartPayloadSize, Allocator.Temp);
            WriteStart(writer, playerNetworkObjectId, throwId, kind);
            netManager.CustomMessagingManager.SendNamedMessage(
                CancelRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] throw {throwId} cancel not sent: {ex.Message}");
        }
    }

    /// <summary>
    /// Only the server handles cancel requests; the sender's client id is passed on for the
    /// ownership check.
    /// </summary>
    private static void OnCancelRequest(ulong senderClientId, FastBufferReader reader)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadStart(reader, out var playerNetworkObjectId, out var throwId, out var kind);
            AcceptCancel(senderClientId, playerNetworkObjectId, throwId, kind);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed cancel request: {ex.Message}");
        }
    }

    // Server: the throw died before its release. Ticket discarded, remote presentation
    // retired, cancel broadcast.
    private static void AcceptCancel(
        ulong senderClientId, ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        // Only a cancel naming the current ticket's throw and throwable counts.
        if (!TryResolveOwnedPlayer(playerNetworkObjectId, senderClientId, out var player)
            || !ServerTickets.TryGetValue(playerNetworkObjectId, out var ticket)
            || ticket.ThrowId != throwId || ticket.Kind != kind)
        {
            return;
        }

        // The ticket is removed before the broadcast, so a release arriving after the cancel finds
        // no ticket and is dropped.
        ServerTickets.Remove(playerNetworkObjectId);
        CancelRemotePresentation(playerNetworkObjectId, throwId);
        BroadcastCancel(playerNetworkObjectId, throwId, kind);
        Plugin.Log?.LogInfo(
            $"[Grenade] throw {throwId} ({kind}) for {DescribePlayer(player)} cancelled before its " +
            "release.");
    }

    private static void BroadcastCancel(ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        var manager = NetworkManager.Singleton?.CustomMessagingManager;
        if (manager == null)
        {
            return;
        }

        using var writer = new FastBufferWriter(StartPayloadSize, Allocator.Temp);
        WriteStart(writer, playerNetworkObjectId, throwId, kind);
        manager.SendNamedMessageToAll(CancelMessage, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Clients ignore cancels for their own player, whose local throw already ended, and retire
    /// remote presentations.
    /// </summary>
    private static void OnCancelBroadcast(ulong senderClientId, FastBufferReader reader)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadStart(reader, out var playerNetworkObjectId, out var throwId, out var kind);
            if (!IsKnownKind(kind))
            {
                Plugin.Log?.LogWarning(
                    $"[Grenade] cancel broadcast {throwId} names unknown throwable kind " +
                    $"{((byte)kind)}; ignored.");
                return;
            }

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null && localPlayer.NetworkObjectId == playerNetworkObjectId)
            {
                return;
            }

            CancelRemotePresentation(playerNetworkObjectId, throwId);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed cancel broadcast: {ex.Message}");
        }
    }


    /// <summary>
    /// Three cases: offline, the local projectile is authoritative. On the host, AcceptRelease runs
    /// in place. On a client, a non-authoritative projectile shows at once and the server spawns
    /// the authoritative one after its checks.
    /// </summary>
    private static void ReleaseLocalThrow(
        ulong playerNetworkObjectId, uint throwId, ThrowableKind kind,
        Vector3 position, Vector3 direction)
    {
        PlayThrowableSound(GameNetworkManager.Instance?.localPlayerController, ThrowSoundFor(kind));
        var netManager = NetworkManager.Singleton;
        if (netManager == null || !netManager.IsListening || netManager.CustomMessagingManager == null)
        {
            // Single-player (no listening session): the local projectile is authoritative.
            SpawnProjectile(kind, position, direction, playerNetworkObjectId, throwId, authoritative: true);
            return;
        }

        if (netManager.IsServer)
        {
            // Host: answered in place.
            AcceptRelease(
                netManager.LocalClientId, playerNetworkObjectId, throwId, kind, position, direction);
            return;
        }

        // Client: a non-authoritative local projectile, and a release request to the server.
        SpawnProjectile(kind, position, direction, playerNetworkObjectId, throwId, authoritative: false);
        using (var writer = new FastBufferWriter(ReleasePayloadSize, Allocator.Temp))
        {
            WriteRelease(writer, playerNetworkObjectId, throwId, kind, position, direction);
            netManager.CustomMessagingManager.SendNamedMessage(
                ReleaseRequestMessage, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Only the server handles release requests; payloads that cannot be read are logged and
    /// dropped.
    /// </summary>
    private static void OnReleaseRequest(ulong senderClientId, FastBufferReader reader)
    {
        // Non-host ignores requests entirely.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadRelease(
                reader,
                out var playerNetworkObjectId,
                out var throwId,
                out var kind,
                out var position,
                out var direction);
            AcceptRelease(senderClientId, playerNetworkObjectId, throwId, kind, position, direction);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed release request: {ex.Message}");
        }
    }

    // Server-only flow. Consumes the player's current ticket, checks the release pose,
    // spawns the authoritative projectile and broadcasts the release to every client.
    private static void AcceptRelease(
        ulong senderClientId, ulong playerNetworkObjectId, uint throwId, ThrowableKind claimedKind,
        Vector3 claimedPosition, Vector3 claimedDirection)
    {
        // Only the player's current, unexpired ticket may start a flight; its kind is the
        // ticket's own.
        if (!TryResolveOwnedPlayer(playerNetworkObjectId, senderClientId, out var player)
            || !ServerTickets.TryGetValue(playerNetworkObjectId, out var ticket)
            || ticket.ThrowId != throwId || ticket.ExpiresAt < Time.time)
        {
            return;
        }

        ServerTickets.Remove(playerNetworkObjectId);
        var kind = ticket.Kind;
        if (claimedKind != kind)
        {
            Plugin.Log?.LogWarning(
                $"[Grenade] throw {throwId} release for {DescribePlayer(player)} names {claimedKind}, " +
                $"but it started as {kind}; dropped.");
            return;
        }

        // The claimed pose is checked and corrected before it is used for the spawn and the
        // broadcast, so all clients get the server's values.
        SanitizeReleasePose(player, ref claimedPosition, ref claimedDirection);
        // For a remote thrower the host plays the throw sound and finishes the presentation. For
        // the host's own throw both already happened in ReleaseLocalThrow.
        var remote = player != GameNetworkManager.Instance?.localPlayerController;
        if (remote)
        {
            PlayThrowableSound(player, ThrowSoundFor(kind));
        }

        SpawnProjectile(kind, claimedPosition, claimedDirection, playerNetworkObjectId, throwId,
            authoritative: true);
        BroadcastRelease(playerNetworkObjectId, throwId, kind, claimedPosition, claimedDirection);
        if (remote)
        {
            OnRemoteRelease(player, playerNetworkObjectId, throwId);
        }
    }

    private static void BroadcastRelease(
        ulong playerNetworkObjectId, uint throwId, ThrowableKind kind,
        Vector3 position, Vector3 direction)
    {
        var manager = NetworkManager.Singleton?.CustomMessagingManager;
        if (manager == null)
        {
            return;
        }

        using var writer = new FastBufferWriter(ReleasePayloadSize, Allocator.Temp);
        WriteRelease(writer, playerNetworkObjectId, throwId, kind, position, direction);
        manager.SendNamedMessageToAll(ReleaseMessage, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Clients skip their own throws, since ReleaseLocalThrow already spawned their local
    /// projectile. For others they play the sound, spawn a non-authoritative copy and release the
    /// presentation.
    /// </summary>
    private static void OnReleaseBroadcast(ulong senderClientId, FastBufferReader reader)
    {
        // The host already released this throw in AcceptRelease.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            ReadRelease(
                reader,
                out var playerNetworkObjectId,
                out var throwId,
                out var kind,
                out var position,
                out var direction);
            if (!IsKnownKind(kind))
            {
                Plugin.Log?.LogWarning($"[Grenade] release broadcast {throwId} names unknown throwable kind {((byte)kind)}; ignored.");
                return;
            }

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null && localPlayer.NetworkObjectId == playerNetworkObjectId)
            {
                return;
            }

            var player = FindPlayer(playerNetworkObjectId);
            PlayThrowableSound(player, ThrowSoundFor(kind));
            SpawnProjectile(kind, position, direction, playerNetworkObjectId, throwId, authoritative: false);
            OnRemoteRelease(player, playerNetworkObjectId, throwId);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed release broadcast: {ex.Message}");
        }
    }

    /// <summary>
    /// Release dispatch by throwable kind.
    /// </summary>
    private static void SpawnProjectile(
        ThrowableKind kind, Vector3 position, Vector3 direction,
        ulong playerNetworkObjectId, uint throwId, bool authoritative)
    {
        if (kind == ThrowableKind.Molotov)
        {
            MolotovProjectile.Spawn(position, direction, playerNetworkObjectId, throwId, authoritative);
        }
        else
        {
            HandGrenadeProjectile.Spawn(position, direction, playerNetworkObjectId, throwId, authoritative);
        }
    }

    // Server publishes the detonation for a throw: applies it locally first, then broadcasts.
    internal static void PublishDetonation(ulong playerNetworkObjectId, uint throwId, Vector3 position)
    {
        var netManager = NetworkManager.Singleton;
        if (netManager != null && !netManager.IsServer)
        {
            return;
        }

        HandGrenadeProjectile.DetonateSynced(playerNetworkObjectId, throwId, position);
        var manager = netManager?.CustomMessagingManager;
        if (manager == null)
        {
            return;
        }

        // Payload is the ulong id, the uint throw id and three position floats: 8 + 4 + 12 = 24
        // bytes, read back in the same order in OnDetonationBroadcast.
        using var writer = new FastBufferWriter(8 + 4 + 12, Allocator.Temp);
        writer.WriteValueSafe(playerNetworkObjectId);
        writer.WriteValueSafe(throwId);
        writer.WriteValueSafe(position.x);
        writer.WriteValueSafe(position.y);
        writer.WriteValueSafe(position.z);
        manager.SendNamedMessageToAll(DetonationMessage, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Clients apply the server's detonation point; the host skips it because PublishDetonation
    /// already did.
    /// </summary>
    private static void OnDetonationBroadcast(ulong senderClientId, FastBufferReader reader)
    {
        // The host already detonated this throw in PublishDetonation.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            return;
        }

        try
        {
            reader.ReadValueSafe(out ulong playerNetworkObjectId);
            reader.ReadValueSafe(out uint throwId);
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            reader.ReadValueSafe(out float z);
            HandGrenadeProjectile.DetonateSynced(playerNetworkObjectId, throwId, new Vector3(x, y, z));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Grenade] malformed detonation broadcast: {ex.Message}");
        }
    }

    /// <summary>
    /// Field order is id, throw id, kind byte; ReadStart must read them in exactly this order.
    /// </summary>
    private static void WriteStart(FastBufferWriter writer, ulong playerNetworkObjectId,
        uint throwId, ThrowableKind kind)
    {
        writer.WriteValueSafe(playerNetworkObjectId);
        writer.WriteValueSafe(throwId);
        var code = (byte)kind;
        writer.WriteValueSafe(code);
    }

    /// <summary>
    /// Any byte becomes a ThrowableKind, so handlers check IsKnownKind or compare it with the
    /// ticket before using it.
    /// </summary>
    private static void ReadStart(FastBufferReader reader,
        out ulong playerNetworkObjectId, out uint throwId, out ThrowableKind kind)
    {
        reader.ReadValueSafe(out playerNetworkObjectId);
        reader.ReadValueSafe(out throwId);
        reader.ReadValueSafe(out byte code);
        kind = (ThrowableKind)code;
    }

    /// <summary>
    /// The start fields come first, then position and direction, so ReadRelease can reuse
    /// ReadStart.
    /// </summary>
    private static void WriteRelease(FastBufferWriter writer, ulong playerNetworkObjectId,
        uint throwId, ThrowableKind kind, Vector3 position, Vector3 direction)
    {
        WriteStart(writer, playerNetworkObjectId, throwId, kind);
        writer.WriteValueSafe(position.x);
        writer.WriteValueSafe(position.y);
        writer.WriteValueSafe(position.z);
        writer.WriteValueSafe(direction.x);
        writer.WriteValueSafe(direction.y);
        writer.WriteValueSafe(direction.z);
    }

    private static void ReadRelease(FastBufferReader reader,
        out ulong playerNetworkObjectId, out uint throwId, out ThrowableKind kind,
        out Vector3 position, out Vector3 direction)
    {
        ReadStart(reader, out playerNetworkObjectId, out throwId, out kind);
        reader.ReadValueSafe(out float px);
        reader.ReadValueSafe(out float py);
        reader.ReadValueSafe(out float pz);
        reader.ReadValueSafe(out float dx);
        reader.ReadValueSafe(out float dy);
        reader.ReadValueSafe(out float dz);
        position = new Vector3(px, py, pz);
        direction = new Vector3(dx, dy, dz);
    }


    private static bool IsKnownKind(ThrowableKind kind) =>
        kind == ThrowableKind.Grenade || kind == ThrowableKind.Molotov;

    /// <summary>
    /// The player must exist and be owned by the sending client, so a client cannot start, release
    /// or cancel for another player.
    /// </summary>
    private static bool TryResolveOwnedPlayer(
        ulong playerNetworkObjectId, ulong senderClientId, out PlayerControllerB? player)
    {
        player = FindPlayer(playerNetworkObjectId);
        return player != null && player.OwnerClientId == senderClientId;
    }

    /// <summary>
    /// Linear scan of the round's player scripts; returns null when the round object or a matching
    /// player is missing.
    /// </summary>
    private static PlayerControllerB? FindPlayer(ulong playerNetworkObjectId)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        for (var i = 0; i < players.Length; i++)
        {
            if (players[i] != null && players[i].NetworkObjectId == playerNetworkObjectId)
            {
                return players[i];
            }
        }

        return null;
    }

    // Keeps a server-accepted release point within a few metres of the thrower.
    private static void SanitizeReleasePose(
        PlayerControllerB? player, ref Vector3 position, ref Vector3 direction)
    {
        var expectedDirection = player != null ? player.transform.forward : Vector3.forward;
        if (direction.sqrMagnitude < 0.25f || float.IsNaN(direction.x) || float.IsNaN(direction.y)
            || float.IsNaN(direction.z))
        {
            direction = expectedDirection;
        }

        direction.Normalize();
        // Example: player at (0, 0, 0) facing (0, 0, 1) gives an expected origin of (0, 1.2,
        // 0.35). A claim at (0, 1.2, 5) is 4.65 m away, so it is replaced.
        var expectedOrigin = player != null
            ? player.transform.position + Vector3.up * 1.2f + direction * 0.35f
            : position;
        if ((position - expectedOrigin).sqrMagnitude > MaxReleasePositionError * MaxReleasePositionError)
        {
            position = expectedOrigin;
        }
    }

    // ------------------------------------------------------------------
    // Remote presentation.
    // ------------------------------------------------------------------

    // Starts a remote thrower's presentation from the server authority packet.
    private static void BeginRemotePresentation(ulong playerNetworkObjectId, uint throwId, ThrowableKind kind)
    {
        if (RemotePresentations.TryGetValue(playerNetworkObjectId, out var previous))
        {
            if (previous.ThrowId == throwId)
            {
                return;
            }

            previous.Superseded = true;
            RemotePresentations.Remove(playerNetworkObjectId);
        }

        var player = FindPlayer(playerNetworkObjectId);
        if (player == null)
        {
            return;
        }

        var state = new RemotePresentation(throwId);
        RemotePresentations[playerNetworkObjectId] = state;
        // If the runner does not take the routine, the entry is removed, so a later release falls
        // back to the vanilla throw in OnRemoteRelease.
        if (ArmoryPersistentRunner.Run(RemotePresentationRoutine(player, state, kind)) == null)
        {
            RemotePresentations.Remove(playerNetworkObjectId);
        }
    }

    // Mirrors the local presentation beats; stops the moment it can no longer read as a
    // live throw on the remote player.
    private static System.Collections.IEnumerator RemotePresentationRoutine(
        PlayerControllerB player, RemotePresentation presentation, ThrowableKind kind)
    {
        // Replays the remote throw in two loops: until the release comes, then for the body
        // throw's restore time. Both stop early if superseded or the player can no longer be
        // presented.
        var playerNetworkObjectId = player.NetworkObjectId;
        var timing = TimingFor(kind);
        // Beat times are shifted by the stow time, because remote elapsed time counts from the
        // stow while the local beats count from the clip.
        var lighterSoundAt = ThrowHoldRules.StowSeconds + timing.Lighter;
        var armSoundAt = ThrowHoldRules.StowSeconds + timing.Ignite;
        var itemSlot = player.currentItemSlot;
        var stow = BetterArmory.Interactive.HeldItemStowService.Begin(
            player,
            StowReason,
            timeoutSeconds: ThrowHoldRules.StowTimeoutSeconds,
            disableItemActions: false,
            force: true,
            silent: true);
        presentation.Stow = stow;
        // The third-person pack's gesture when available, otherwise the vanilla throw.
        ThrowableThirdPersonPresentation? body = null;
        try
        {
            var elapsed = 0f;
            var lighterSoundPlayed = false;
            var armSoundPlayed = false;
            var bodyGivenUp = false;
            string? failure = null;
            while (!presentation.Released)
            {
                // Ladders, special animations, a slot change or the timeout end the replay, so a
                // throw the network never finished does not hang on the player.
                if (presentation.Superseded || !IsPresentable(player) || LooksCancelled(player, itemSlot)
                    || elapsed >= ThrowHoldRules.RemotePresentationTimeoutSeconds)
                {
                    yield break;
                }

                // Starting the body gesture is retried each frame until GivesUpStart says stop; a
                // late start that comes after the ignite beat is ignited straight away.
                if (body == null && !bodyGivenUp)
                {
                    // A gesture that starts after the ignite beat is ignited at once.
                    body = ThrowableThirdPersonPresentation.TryStart(player, kind, out failure);
                    if (body != null && armSoundPlayed)
                    {
                        body.Ignite();
                    }

                    if (body == null && ThrowableBodyThrowRules.GivesUpStart(elapsed))
                    {
                        bodyGivenUp = true;
                        Plugin.Log?.LogInfo(
                            $"[Grenade] remote throw {presentation.ThrowId} of player {player.playerClientId}: " +
                            $"vanilla PullGrenadePin (third-person pack: {failure}).");
                    }
                }
                else if (body != null && !body.Tick())
                {
                    body = null;
                    bodyGivenUp = true;
                }

                // The lighter sound plays only when the timing has a lighter beat; the arm sound
                // always plays once its time passes.
                if (!lighterSoundPlayed && timing.Lighter > 0f && elapsed >= lighterSoundAt)
                {
                    lighterSoundPlayed = true;
                    PlayThrowableSound(player, MolotovContentAssets.LoadLighterSound());
                }

                if (!armSoundPlayed && elapsed >= armSoundAt)
                {
                    armSoundPlayed = true;
                    PlayThrowableSound(player, ArmSoundFor(kind));
                    body?.Ignite();
                }

                // Stored each frame so CancelRemotePresentation can stop the body that is
                // currently playing.
                presentation.Body = body;
                yield return null;
                elapsed += Time.deltaTime;
            }

            // The body gesture releases with the broadcast release.
            body = PlayBodyRelease(player, body);

            // The body stays for the release beat, withdrawn early should presentation end.
            var restore = 0f;
            // Holds the stow and body for the restore time of whichever path is now playing.
            while (restore < BodyThrowSeconds(body))
            {
                if (presentation.Superseded || !IsPresentable(player))
                {
                    yield break;
                }

                if (body != null && !body.Tick())
                {
                    body = null;
                }

                presentation.Body = body;
                yield return null;
                restore += Time.deltaTime;
            }
        }
        finally
        {
            // The body ends as a completed throw only when it was released and not superseded;
            // otherwise it ends as cancelled.
            body?.Stop(presentation.Released && !presentation.Superseded);

            stow.Dispose();
            // The entry is removed only if it is still this presentation, since a newer throw may
            // already have replaced it.
            if (RemotePresentations.TryGetValue(playerNetworkObjectId, out var current)
                && ReferenceEquals(current, presentation))
            {
                RemotePresentations.Remove(playerNetworkObjectId);
            }
        }
    }

    /// <summary>
    /// A matching presentation is marked released and finishes in its routine. With none, the
    /// vanilla throw still plays on a presentable player.
    /// </summary>
    private static void OnRemoteRelease(PlayerControllerB? player, ulong playerNetworkObjectId,
        uint throwId)
    {
        if (RemotePresentations.TryGetValue(playerNetworkObjectId, out var presentation)
            && presentation.ThrowId == throwId)
        {
            presentation.Released = true;
            return;
        }

        // Throw presentation was missed: still play the vanilla throw.
        if (IsPresentable(player))
        {
            PlayVanillaThrow(player);
        }
    }

    /// <summary>
    /// Ignores presentations that are already released or belong to another throw id. A live one is
    /// superseded, its body stopped and its stow released right away.
    /// </summary>
    private static void CancelRemotePresentation(ulong playerNetworkObjectId, uint throwId)
    {
        if (!RemotePresentations.TryGetValue(playerNetworkObjectId, out var presentation)
            || presentation.ThrowId != throwId || presentation.Released)
        {
            return;
        }

        RemotePresentations.Remove(playerNetworkObjectId);
        presentation.Superseded = true;
        presentation.Body?.Stop(false);
        presentation.Stow.Dispose();
    }

    /// <summary>
    /// Only marks presentations as superseded. Each routine exits at its next check, and its
    /// finally block stops the body and disposes the stow.
    /// </summary>
    private static void ClearRemotePresentations()
    {
        foreach (var presentation in RemotePresentations.Values)
        {
            presentation.Superseded = true;
        }

        RemotePresentations.Clear();
    }

    private static bool IsPresentable(PlayerControllerB? player) =>
        player != null && !player.isPlayerDead && player.isPlayerControlled;

    /// <summary>
    /// Any of these on the remote player makes the replay end as cancelled.
    /// </summary>
    private static bool LooksCancelled(PlayerControllerB player, int itemSlot) =>
        player.isClimbingLadder
        || player.inSpecialInteractAnimation
        || player.currentItemSlot != itemSlot;
}
