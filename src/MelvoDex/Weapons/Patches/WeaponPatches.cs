/*
 * Hooks game methods through Harmony so that weapon work runs at fixed points: grab and equip,
 * shooting, control-tip refresh, network manager start, round object creation and player
 * connection. Most hook bodies catch and log their exceptions so that weapon code does not throw
 * into the patched game method. OnRoundStarted, OnEndOfGame, OnShipLeft, OnShipReadyToLand and
 * OnDisconnected are not patches themselves. They re-arm or tear down network handlers and stop
 * effect pools. A second class hooks item-slot switches and the clearing of the grab animation to
 * stop weapon animations before the handoff, with optional animator tracing.
 */
using System;
using BetterArmory;
using HarmonyLib;
using UnityEngine;

namespace MelvoDex.Weapons.Patches;

/// <summary>
/// Harmony hooks for weapon grab sync, reload tooltips, shot feedback,
/// dev ammo grants, registration, and round/network resets.
/// </summary>
[HarmonyPatch]
internal static class WeaponPatches
{
    /// <summary>
    /// Publish network state on the server right after a weapon is grabbed,
    /// so the first shot after pickup starts from the correct magazine state.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    [HarmonyPostfix]
    private static void GrabItem_Postfix(GrabbableObject __instance)
    {
        try
        {
            // Only the server publishes, and only for a spawned network object; clients and
            // unspawned items return here.
            if (__instance == null || !__instance.IsServer || !__instance.IsSpawned)
                return;

            // Native weapons publish their own state and return, so the wrapper path below never
            // publishes a second time for the same item.
            var native = __instance as CyviMexBase;
            if (native != null)
            {
                CyviMexNet.RegisterHandlers();
                native.PublishAuthoritativeStateFromServer();
                return;
            }

            var wrapper = __instance.GetComponent<CyviMexItem>();
            var sg = wrapper != null ? wrapper.Shotgun : null;
            // Wrapped weapons publish the vanilla ShotgunItem's shell count, safety flag and
            // reload flag. Continuous-stream weapons are skipped, as is anything lacking a
            // wrapper, a shotgun or a config.
            if (sg == null || wrapper.Config == null || wrapper.Config.FireMode == WeaponFireMode.ContinuousStream)
                return;

            CyviMexNet.RegisterHandlers();
            CyviMexNet.PublishState(__instance.NetworkObjectId, sg.shellsLoaded, sg.safetyOn, sg.isReloading, true);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                "[CyviMexs] Grab-time magazine sync failed safely: " + e.Message);
        }
    }

    /// <summary>
    /// Runs on the grabbing client. Only native weapons receive OnOwnerGrabbed; wrapped shotguns
    /// get nothing here.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "GrabItemOnClient")]
    [HarmonyPostfix]
    private static void GrabItemOnClient_Postfix(GrabbableObject __instance)
    {
        try
        {
            var native = __instance as CyviMexBase;
            if (native != null)
                native.OnOwnerGrabbed();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                "[CyviMexs] Grab-time reload hold failed safely: " + e.Message);
        }
    }

    /// <summary>
    /// As a prefix, this edits the item's tooltip array before the original SetControlTipsForItem
    /// runs. Only items carrying a CyviMexItem are touched, and a null itemProperties hands null to
    /// ApplyReloadTooltips.
    /// </summary>
    [HarmonyPatch(typeof(ShotgunItem), "SetControlTipsForItem")]
    [HarmonyPrefix]
    private static void SetControlTipsForItem_Prefix(ShotgunItem __instance)
    {
        try
        {
            if (__instance != null
                && __instance.GetComponent<CyviMexItem>() != null)
            {
                WeaponReloadInput.ApplyReloadTooltips(
                    __instance.itemProperties?.toolTips);
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                "[CyviMexs] Reload control-tip refresh failed safely: " + e.Message);
        }
    }

    /// <summary>
    /// Postfix on ShotgunItem.ShootGun. Records a committed local shot for
    /// the crosshair (except for continuous-stream weapons) and hands the
    /// shot to the weapon wrapper, if any.
    /// </summary>
    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    [HarmonyPostfix]
    private static void ShootGun_Postfix(ShotgunItem __instance)
    {
        try
        {
            var wrapper = __instance.GetComponent<CyviMexItem>();
            var config = wrapper != null ? wrapper.Config : null;
            // A missing wrapper or config counts as not continuous, so plain shotguns still record
            // crosshair shots.
            bool continuousStream = config != null
                && config.FireMode == WeaponFireMode.ContinuousStream;

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            // Only shots held by the local player feed the crosshair signal. Shots by other
            // players, and guns with no holder, are not recorded.
            if (!continuousStream
                && __instance.playerHeldBy != null
                && __instance.playerHeldBy == localPlayer)
            {
                MelvoDex.Interactive.Feedback.CrosshairSignals
                    .RecordCommittedLocalShot();
            }

            // The wrapper is told about every shot, including continuous-stream ones, and
            // playerHeldBy may be null.
            if (wrapper != null)
                wrapper.OnFired(__instance.playerHeldBy);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[CyviMexs] Recoil postfix threw: {e}");
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), "EquipItem")]
    [HarmonyPostfix]
    private static void EquipItem_Postfix(ShotgunItem __instance)
    {
        // Sound application has its own try block, so a failure there does not skip the dev grant
        // below.
        try { WeaponSoundRegistry.ApplyToInstance(__instance); }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                "[CyviMexs] Weapon sound equip apply failed safely: " + e.Message);
        }

        try
        {
            // Resolve through the wrapper; vanilla EquipItem is inherited.
            var wrapper = __instance.GetComponent<CyviMexItem>();
            // Only the owning client attempts a grant, and only for wrapped weapons that have a
            // config.
            if (wrapper == null || wrapper.Config == null || !__instance.IsOwner)
                return;

            // Example: a setting of 12 on a Fuel weapon becomes Math.Max(12, 200) = 200. A setting
            // of 0, or a missing config entry, stays 0 because the raise requires shells > 0.
            int shells = Plugin.WeaponsDevGrantShells != null
                ? Plugin.WeaponsDevGrantShells.Value
                : 0;
            if (wrapper.Config.AmmoType == WeaponAmmoType.Fuel && shells > 0)
                shells = Math.Max(shells, 200);

            // The log line fires only when TryDevGrantOnce returns true, and it reports the
            // possibly raised count.
            if (AmmoReserve.TryDevGrantOnce(
                    wrapper.Config.AmmoType, shells))
            {
                Plugin.Log?.LogInfo(
                    $"[CyviMexs] Dev-granted {shells} rounds " +
                    $"({wrapper.Config.AmmoType}) on equip " +
                    "(reserve was empty; once per ammo family per save).");
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[CyviMexs] EquipItem dev-grant postfix threw: {e}");
        }
    }

    /// <summary>
    /// Early registration pass when the network manager starts.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GameNetworkManagerStart_Postfix()
    {
        // Each registry runs in its own try block, so one that throws does not stop the other two.
        try { WeaponRegistry.TryRegisterAll(); }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[CyviMexs] Weapon registration on GameNetworkManager.Start threw: {e}");
        }

        try { NativeWeaponRegistry.TryRegisterAll(); }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[ZENRIRIXNative] Registration on GameNetworkManager.Start threw safely: {e}");
        }

        try { AmmoPickupRegistry.TryRegisterAll(); }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[ZENRIRIXAmmo] Registration on GameNetworkManager.Start threw safely: {e}");
        }

        // The counts are logged after all three attempts, including attempts that failed.
        Plugin.Log?.LogInfo(
            "[CyviMexs] pre-host registration pass: " +
            $"native={NativeWeaponRegistry.RegisteredCount} " +
            $"ammo={AmmoPickupRegistry.RegisteredCount} clones={WeaponRegistry.RegisteredCount}");
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void StartOfRoundAwake_Postfix(StartOfRound __instance)
    {
        // Registration pass once StartOfRound exists, plus session resets
        // and preloading of animation packs and VFX.
        try
        {
            // All six steps share one try block, so a throw early on skips the rest. For example,
            // a WeaponRegistry failure also skips the ammo session reset and the VFX prewarm. Ammo
            // pickup registration is guarded separately below.
            WeaponRegistry.TryRegisterAll();
            NativeWeaponRegistry.TryRegisterAll();
            NativeWeaponRegistry.TryApplyWeaponAudio();
            AmmoReserve.ResetSession();
            WeaponFirstPersonAnimation.PreloadPacks();
            WeaponVfxPrewarm.Run();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[CyviMexs] Weapon registration on StartOfRound.Awake threw: {e}");
        }

        try { AmmoPickupRegistry.TryRegisterAll(); }
        catch (Exception e)
        {
            Plugin.Log?.LogError(
                $"[ZENRIRIXAmmo] Registration on StartOfRound.Awake threw safely: {e}");
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    private static void ConnectClientToPlayerObject_Postfix()
    {
        // Re-arm network handlers per session.
        CyviMexNet.RegisterHandlers();
        // Both network handler sets are registered each time the local client is linked to its
        // player object.
        FlamethrowerStreamDriver.RegisterNetworkHandlers();
    }

    /// <summary>
    /// Round reset: re-arms network handlers and clears weapon effects.
    /// </summary>
    internal static void OnRoundStarted()
    {
        // Only the VFX prewarm is wrapped in a try block; an exception from any earlier step
        // leaves this method before the remaining stops run.
        CyviMexNet.RegisterHandlers();
        FlamethrowerStreamDriver.ResetEnemyTouches();
        FlamethrowerStreamDriver.ResetPlayerBurns();
        CyviMexBallistics.ResetEnemyForceCarry();
        FlamethrowerStreamDriver.StopAllAudio();
        WeaponMuzzleFlash.StopAll();
        WeaponImpactEffects.StopAll();
        WeaponBulletHoleDecals.StopAll();
        WeaponImpactAudio.StopAll();
        // Impact audio is stopped first and then prewarmed, so the new round starts from a fresh
        // prewarm.
        WeaponImpactAudio.Prewarm();
        try { WeaponVfxPrewarm.Run(); }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                $"[CyviMexVfx] VFX prewarm threw safely: {e}");
        }
    }

    /// <summary>Stops weapon audio and effects at the end of a game.</summary>
    internal static void OnEndOfGame()
    {
        // Runs the same stops as OnRoundStarted but does not re-register handlers, reset flame
        // touches, burns or force carry, or prewarm anything.
        FlamethrowerStreamDriver.StopAllAudio();
        WeaponMuzzleFlash.StopAll();
        WeaponImpactEffects.StopAll();
        WeaponBulletHoleDecals.StopAll();
        WeaponImpactAudio.StopAll();
    }

    /// <summary>Stops flamethrower audio when the ship has left.</summary>
    internal static void OnShipLeft()
    {
        FlamethrowerStreamDriver.StopAllAudio();
    }

    /// <summary>Called when the ship is about to land.</summary>
    internal static void OnShipReadyToLand()
    {
        FlamethrowerStreamDriver.StopAllAudio();
    }

    /// <summary>
    /// Unlike OnRoundStarted, this tears network handlers down through Reset and
    /// ResetNetworkHandlers rather than re-registering them. It then clears the same enemy and
    /// player effect state and stops muzzle, impact, decal and impact-audio effects; flamethrower
    /// audio is not stopped here.
    /// </summary>
    internal static void OnDisconnected()
    {
        CyviMexNet.Reset();
        FlamethrowerStreamDriver.ResetNetworkHandlers();
        FlamethrowerStreamDriver.ResetEnemyTouches();
        FlamethrowerStreamDriver.ResetPlayerBurns();
        CyviMexBallistics.ResetEnemyForceCarry();
        WeaponMuzzleFlash.StopAll();
        WeaponImpactEffects.StopAll();
        WeaponBulletHoleDecals.StopAll();
        WeaponImpactAudio.StopAll();
    }
}

/// <summary>
/// Stops first- and third-person weapon animations before the held item is
/// switched or its special grab animation is cleared, with optional debug
/// tracing of the player's animator state.
/// </summary>
[HarmonyPatch]
internal static class WeaponPresentationPatches
{
    /// <summary>
    /// Priority.First places this before other prefixes. Slot 50 passes whatever the ItemSlots
    /// length is; any other out-of-range slot, or a null ItemSlots, returns without a handoff.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToItemSlot",
        new Type[] { typeof(int), typeof(GrabbableObject) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    internal static void SwitchToItemSlot_Prefix(
        GameNetcodeStuff.PlayerControllerB __instance, int slot)
    {
        if (__instance == null ||
            (slot != 50 &&
             (__instance.ItemSlots == null ||
              slot < 0 || slot >= __instance.ItemSlots.Length)))
        {
            return;
        }

        PrepareHandoff(__instance);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SetSpecialGrabAnimationBool")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    internal static void SetSpecialGrabAnimationBool_Prefix(
        GameNetcodeStuff.PlayerControllerB __instance,
        bool setTrue,
        GrabbableObject currentItem)
    {
        // Hands off only when the grab animation is being cleared for the item that
        // currentlyHeldObjectServer says the player holds.
        if (!setTrue &&
            currentItem != null &&
            __instance != null &&
            currentItem == __instance.currentlyHeldObjectServer)
        {
            PrepareHandoff(__instance);
        }
    }

    private static void PrepareHandoff(
        GameNetcodeStuff.PlayerControllerB player)
    {
        Trace(player, "before_restore");
        try
        {
            // The finally block makes the third-person stop run even if the first-person stop
            // throws. That exception then reaches the outer catch, and the after_restore trace is
            // skipped.
            try { WeaponFirstPersonAnimation.StopForHeldItemStow(player); }
            finally { WeaponThirdPersonAnimation.StopForHeldItemStow(player); }
            Trace(player, "after_restore");
        }
        catch (Exception error)
        {
            Plugin.Log?.LogError(
                "[ArmorySwitch] presentation handoff failed: " + error);
        }
    }

    /// <summary>
    /// Priority.Last runs this after other postfixes, so after_equip shows the final animator state
    /// of the switch.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToItemSlot",
        new Type[] { typeof(int), typeof(GrabbableObject) })]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void SwitchToItemSlot_Postfix(
        GameNetcodeStuff.PlayerControllerB __instance)
    {
        Trace(__instance, "after_equip");
    }

    private static void Trace(
        GameNetcodeStuff.PlayerControllerB player,
        string phase)
    {
        // Tracing stays off unless the config entry exists and is true.
        if (Plugin.WeaponSwitchDebugLogging?.Value != true ||
            player == null)
        {
            return;
        }

        try { TraceAnimator(player, phase); }
        catch (Exception error)
        {
            Plugin.Log?.LogWarning(
                "[ArmorySwitch] trace failed: " + error.Message);
        }
    }

    private static void TraceAnimator(
        GameNetcodeStuff.PlayerControllerB player,
        string phase)
    {
        Animator animator = player.playerBodyAnimator;
        string parameters = string.Empty;
        if (animator != null)
        {
            string heldClip =
                player.currentlyHeldObjectServer?.itemProperties?.grabAnim;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Bool)
                    continue;
                // Only the four named bools and the bool named after the held item's grabAnim are
                // logged. With no held item or a null grabAnim, at most the four named ones
                // appear.
                if (parameter.name != "Grab" &&
                    parameter.name != "GrabValidated" &&
                    parameter.name != "cancelHolding" &&
                    parameter.name != "HoldShotgun" &&
                    parameter.name != heldClip)
                {
                    continue;
                }

                // Each match appends text such as " Grab=True HoldShotgun=False" to the trace
                // line.
                parameters +=
                    $" {parameter.name}={animator.GetBool(parameter.nameHash)}";
            }
        }

        // With a null animator, the controller name prints empty and no parameters are appended.
        Plugin.Log?.LogMessage(
            $"[ArmorySwitch] frame={Time.frameCount} phase={phase} " +
            $"player={player.actualClientId} slot={player.currentItemSlot} " +
            $"item='{player.currentlyHeldObjectServer?.itemProperties?.itemName}' " +
            $"controller='{animator?.runtimeAnimatorController?.name}'" +
            parameters);
    }
}
