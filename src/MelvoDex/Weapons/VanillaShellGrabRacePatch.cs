using System.Reflection;
using System.Runtime.CompilerServices;
using BetterArmory;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// Ends a PlayerControllerB.GrabObject whose item was despawned before the grab was validated, the way vanilla
// ends an invalidated grab.
[HarmonyPatch]
internal static class VanillaShellGrabRacePatch
{
    // How long the grab waits for the host's answer before it gives up.
    const float RefusalWaitSeconds = 3f;

    /// <summary>
    /// Keyed by the iterator object itself, so a grab's wait start goes away with it once the
    /// coroutine is collected.
    /// </summary>
    static readonly ConditionalWeakTable<object, StrongBox<float>> WaitStarts = new();
    static MethodBase _moveNext;
    static FieldInfo _player;
    static FieldInfo _current;
    static bool _failureLogged;

    /// <summary>
    /// Returning false makes Harmony skip this patch when the iterator can't be resolved.
    /// </summary>
    static bool Prepare() => Resolve();

    static MethodBase TargetMethod() => _moveNext;

    // Resolves the compiler-generated iterator's state machine. Cached, but only once it has all three targets,
    // so an inner null in a half-resolved set is retried rather than reused.
    static bool Resolve()
    {
        if (_moveNext != null && _player != null && _current != null) return true;

        MethodInfo grabObject = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObject));
        MethodInfo moveNext = grabObject != null ? AccessTools.EnumeratorMoveNext(grabObject) : null;
        // "<>4__this" holds the player the coroutine runs on, and "<>2__current" holds the value
        // it yields.
        FieldInfo player = moveNext != null ? AccessTools.Field(moveNext.DeclaringType, "<>4__this") : null;
        FieldInfo current = moveNext != null ? AccessTools.Field(moveNext.DeclaringType, "<>2__current") : null;
        if (player == null || current == null)
        {
            Plugin.Log?.LogWarning(
                "[ZENRIRIXAmmo] PlayerControllerB.GrabObject's iterator was not found; a grab that loses its item to a collect is left to vanilla.");
            return false;
        }

        _moveNext = moveNext;
        _player = player;
        _current = current;
        return true;
    }

    // Returning false ends GrabObject's MoveNext here; returning true hands control back to vanilla untouched.
    [HarmonyPrefix]
    static bool MoveNext_Prefix(object __instance, ref bool __result)
    {
        string reason;
        try
        {
            var player = _player.GetValue(__instance) as PlayerControllerB;
            if (player == null || player.grabbedObjectValidated) return true;

            // only a grab whose item was destroyed underneath it is handled here
            var grabbing = player.currentlyGrabbingObject;
            // The cast tests the raw reference and the second test uses Unity's equality. Only a
            // reference whose object was destroyed gets past both.
            if ((object)grabbing == null || grabbing != null) return true;

            float now = Time.unscaledTime;
            if (!WaitStarts.TryGetValue(__instance, out StrongBox<float> waited))
            {
                waited = new StrongBox<float>(now);
                WaitStarts.Add(__instance, waited);
            }

            // the host's refusal can take more than a frame, so the grab waits for it, but only for a bounded
            // time and only while the network is still running
            NetworkManager manager = NetworkManager.Singleton;
            bool offline = manager == null || !manager.IsListening || manager.ShutdownInProgress;
            bool waitedOut = now - waited.Value >= RefusalWaitSeconds;
            if (!player.grabInvalidated && !offline && !waitedOut)
            {
                // Yielding null makes Unity resume this coroutine next frame, and vanilla's body
                // is skipped for this one.
                _current.SetValue(__instance, null);
                __result = true;
                return false;
            }

            reason = player.grabInvalidated ? "after the host refused it"
                : offline ? "because the network stopped"
                : $"after {RefusalWaitSeconds:0} s without the host's refusal";

            WaitStarts.Remove(__instance);
            FinishInvalidatedGrab(player, grabbing);
        }
        catch (System.Exception e)
        {
            // MoveNext runs every frame, so only the first failure is logged.
            if (!_failureLogged)
            {
                _failureLogged = true;
                Plugin.Log?.LogWarning($"[ZENRIRIXAmmo] Ending a grab whose item was despawned failed; vanilla runs: {e}");
            }
            return true;
        }

        Plugin.Log?.LogInfo($"[ZENRIRIXAmmo] A grab lost its item to a despawn; ended it {reason}, as vanilla ends an invalidated grab.");
        // False tells the coroutine it has finished.
        __result = false;
        return false;
    }

    // vanilla's own closing steps, minus discarding: the body goes back to empty hands and the grab is over
    static void FinishInvalidatedGrab(PlayerControllerB player, GrabbableObject grabbing)
    {
        Item itemProperties = grabbing.itemProperties;
        player.grabInvalidated = false;
        player.twoHanded = false;
        if (itemProperties != null)
        {
            player.SetSpecialGrabAnimationBool(false, null);
        }
        else if (player.IsOwner)
        {
            player.playerBodyAnimator.SetBool("Grab", false);
        }
        if (player.currentlyHeldObjectServer != null)
        {
            player.playerBodyAnimator.SetBool("Grab", true);
        }
        player.playerBodyAnimator.SetBool("GrabInvalidated", true);

        float weight = itemProperties != null ? itemProperties.weight : 1f;
        // An item of weight 1.4 takes 0.4 back off carryWeight, so 1.4 becomes 1.0. A missing Item
        // subtracts nothing, and the result stays within 1..10.
        player.carryWeight = Mathf.Clamp(player.carryWeight - (weight - 1f), 1f, 10f);

        StartOfRound round = StartOfRound.Instance;
        if (round != null) round.SendChangedWeightEvent();

        player.isGrabbingObjectAnimation = false;
        player.currentlyGrabbingObject = null;
        player.queueDiscardObject = false;
    }
}
