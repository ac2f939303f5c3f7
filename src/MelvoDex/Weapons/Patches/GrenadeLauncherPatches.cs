/*
 * Fires a shotgun-based grenade launcher locally by spawning a projectile tagged with the weapon's
 * network object id and a per-weapon shot id, and keeps detonations matched across the session.
 * The server, or a game with no network manager, detonates through PublishDetonation and
 * broadcasts a reliable named message with weapon id, shot id and position. Clients detonate the
 * matching shot in OnReceiveDetonation. The handler is registered through a latch on client
 * connect, round start and each local fire, and the latch is disarmed on disconnect. Round start,
 * game end and disconnect clear the shot counters and destroy active projectiles.
 */
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace MelvoDex.Weapons.Patches
{
    [HarmonyPatch]
    internal static class GrenadeLauncherPatches
    {
        private const string DetonationMessage = "ZENRIRIX_GrenadeLauncher_Detonate_v1";

        /// <summary>
        /// Last shot id issued for each weapon network object id, advanced by NextShotId; clearing
        /// it restarts that weapon's ids at 1.
        /// </summary>
        private static readonly Dictionary<ulong, uint> NextShotByWeapon = new Dictionary<ulong, uint>();
        /// <summary>
        /// Gates registration: RegisterNetworkHandlers registers only when TryArm succeeds, and
        /// Disarm runs after a failed registration and on disconnect.
        /// </summary>
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();

        internal static void FireLocal(ShotgunItem shotgun, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            if (shotgun == null) return;
            // Registration is also tried on every fire, in addition to client connect and round
            // start.
            RegisterNetworkHandlers();
            shotgun.isReloading = false;

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            // Only the local holder plays the body animation; props and audio below still run for
            // any caller.
            if (shotgun.isHeld && shotgun.playerHeldBy != null && shotgun.playerHeldBy == localPlayer)
                shotgun.playerHeldBy.playerBodyAnimator?.SetTrigger("ShootShotgun");
            if (shotgun.gunShootAudio != null && shotgun.gunShootSFX != null && shotgun.gunShootSFX.Length > 0)
            {
                RoundManager.PlayRandomClip(shotgun.gunShootAudio, shotgun.gunShootSFX, true);
                WalkieTalkie.TransmitOneShotAudio(shotgun.gunShootAudio, shotgun.gunShootSFX[0]);
            }
            if (shotgun.gunShootParticle != null) shotgun.gunShootParticle.Play();
            TriggerWorldProp(shotgun, "ZENRIRIX_GrenadeLauncherProp_Fire");

            ulong weaponId = shotgun.NetworkObjectId;
            uint shotId = NextShotId(weaponId);
            // With no NetworkManager the shot is treated as authoritative, the same as on the
            // server.
            bool authoritative = NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer;
            GameObject projectile = GrenadeLauncherProjectile.Spawn(shotgunPosition, shotgunForward, weaponId, shotId, authoritative);
            // The crosshair shot is recorded only when a projectile was actually spawned and the
            // local player holds the weapon.
            if (projectile != null && shotgun.playerHeldBy != null && shotgun.playerHeldBy == localPlayer)
                Interactive.Feedback.CrosshairSignals.RecordCommittedLocalShot();
        }

        internal static void OnReloadStarted(ShotgunItem shotgun)
        {
            if (!IsGrenadeLauncher(shotgun)) return;
            TriggerWorldProp(shotgun, "ZENRIRIX_GrenadeLauncherProp_Reload");
        }

        internal static void PublishDetonation(ulong weaponNetworkObjectId, uint shotId, Vector3 position)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Clients return here, so only the server or a session with no network manager
            // publishes detonations.
            if (manager != null && !manager.IsServer) return;
            GrenadeLauncherProjectile.DetonateSynced(weaponNetworkObjectId, shotId, position);
            // The server has already detonated the shot locally, so when no messaging manager
            // exists the detonation still happens and only the broadcast is skipped.
            if (manager?.CustomMessagingManager == null) return;
            // 8 + 4 + 3 × 4 = 24 bytes, exactly the five writes below; OnReceiveDetonation must
            // read them back in the same order.
            const int PayloadBytes = sizeof(ulong) + sizeof(uint) + sizeof(float) * 3;
            using FastBufferWriter writer = new FastBufferWriter(PayloadBytes, Allocator.Temp);
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(shotId);
            writer.WriteValueSafe(position.x);
            writer.WriteValueSafe(position.y);
            writer.WriteValueSafe(position.z);
            manager.CustomMessagingManager.SendNamedMessageToAll(DetonationMessage, writer, NetworkDelivery.Reliable);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
        [HarmonyPostfix]
        private static void ConnectClientToPlayerObject_Postfix()
        {
            RegisterNetworkHandlers();
        }

        internal static void OnRoundStarted()
        {
            NextShotByWeapon.Clear();
            GrenadeLauncherProjectile.DestroyAllActive();
            RegisterNetworkHandlers();
        }

        [HarmonyPatch(typeof(StartOfRound), "EndOfGame")]
        [HarmonyPostfix]
        private static void EndOfGame_Postfix()
        {
            NextShotByWeapon.Clear();
            GrenadeLauncherProjectile.DestroyAllActive();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPostfix]
        private static void Disconnect_Postfix()
        {
            Latch.Disarm();
            NextShotByWeapon.Clear();
            GrenadeLauncherProjectile.DestroyAllActive();
        }

        [HarmonyPatch(typeof(ShotgunItem), "ReloadGunEffectsClientRpc")]
        [HarmonyPostfix]
        private static void ReloadGunEffectsClientRpc_Postfix(ShotgunItem __instance, bool start)
        {
            // Owners are skipped here; other clients play the reload prop from this RPC, and only
            // when start is true.
            if (start && IsGrenadeLauncher(__instance) && !__instance.IsOwner)
                TriggerWorldProp(__instance, "ZENRIRIX_GrenadeLauncherProp_Reload");
        }

        private static void RegisterNetworkHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;
            var messaging = manager?.CustomMessagingManager;
            // Returns without registering when messaging is unavailable or TryArm refuses, given
            // the shutdown state.
            if (messaging == null || !Latch.TryArm(messaging, manager.ShutdownInProgress)) return;
            try
            {
                messaging.RegisterNamedMessageHandler(DetonationMessage, OnReceiveDetonation);
            }
            catch (System.Exception exception)
            {
                // Disarming after a failure lets a later call try the registration again.
                Latch.Disarm();
                Plugin.Log?.LogWarning("[GrenadeLauncher] detonation handler registration failed: " + exception.Message);
            }
        }

        private static void OnReceiveDetonation(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The server detonated the shot in PublishDetonation, so it ignores the broadcast.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) return;
                // The reads mirror the writer's order: ulong id, uint shot, then x, y and z. A
                // short payload throws and is only logged.
                reader.ReadValueSafe(out ulong weaponId);
                reader.ReadValueSafe(out uint shotId);
                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);
                GrenadeLauncherProjectile.DetonateSynced(weaponId, shotId, new Vector3(x, y, z));
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogWarning("[GrenadeLauncher] malformed detonation sync: " + exception.Message);
            }
        }

        private static uint NextShotId(ulong weaponNetworkObjectId)
        {
            NextShotByWeapon.TryGetValue(weaponNetworkObjectId, out uint next);
            // An unseen weapon starts at 0 + 1 = 1. At uint.MaxValue (4294967295) the next id
            // wraps to 1, so 0 is never issued.
            next = next == uint.MaxValue ? 1u : next + 1u;
            NextShotByWeapon[weaponNetworkObjectId] = next;
            return next;
        }

        private static bool IsGrenadeLauncher(ShotgunItem shotgun)
        {
            CyviMexItem weapon = shotgun != null ? shotgun.GetComponent<CyviMexItem>() : null;
            // The weapon counts as a launcher only if its config's fire mode is LobbedProjectile;
            // a missing component or config gives false.
            return weapon != null && weapon.Config?.FireMode == WeaponFireMode.LobbedProjectile;
        }

        private static void TriggerWorldProp(ShotgunItem shotgun, string trigger)
        {
            if (shotgun == null || string.IsNullOrEmpty(trigger)) return;
            // The prop animator sits on a named child of the weapon; if the child or its Animator
            // is missing, the trigger is skipped.
            Transform visual = shotgun.transform.Find("ZENRIRIX_GrenadeLauncherVisual");
            Animator worldAnimator = visual != null ? visual.GetComponent<Animator>() : null;
            if (worldAnimator != null)
                worldAnimator.SetTrigger(trigger);
        }
    }
}
