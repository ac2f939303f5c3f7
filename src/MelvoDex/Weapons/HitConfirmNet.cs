/*
 * On the host, Confirm packs the attacker's state into a HitConfirmContext and asks
 * HitConfirmRules.Decide for a route. It then either pulses the host's own reticle or sends a
 * five-byte unreliable named message (kind byte, then int32 force) to the attacker's client. On a
 * client, OnHitConfirm checks the sender, the length and the payload before pulsing the reticle
 * when combat feedback is on. The channel, the per-target debounce and two log throttles are
 * shared statics, and Reset clears the channel and the debounce. The two Server entry points
 * differ only in whether the vanilla hook already pulsed the host locally.
 */
using System;
using BepInEx.Logging;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Host-to-attacker hit confirmation. Melee damage is adjudicated on the host, so the host tells
    /// the attacker's client that a hit connected and that client pulses its reticle. The rules live
    /// in <see cref="HitConfirmRules"/>.
    /// </summary>
    internal static class HitConfirmNet
    {
        private const string LogPrefix = "[HitConfirm] ";

        /// <summary>
        /// Send and OnHitConfirm both go through this one object for registration, sender
        /// rejection, size checks and malformed-input logging.
        /// </summary>
        private static readonly WeaponMessageChannel Channel = new WeaponMessageChannel(
            "BetterArmory.HitConfirmNet", LogPrefix, "malformed {0}");

        /// <summary>
        /// Keyed by the decision's TargetClientId, so the host-local case is keyed by
        /// LocalClientId; two hits 0.1 s apart for one client yield one confirm, since 0.1 &lt;
        /// 0.16.
        /// </summary>
        private static readonly HitConfirmDebounce Debounce =
            new HitConfirmDebounce(HitConfirmRules.MinIntervalSeconds);

        /// <summary>
        /// Starts at 0, so the first failure always logs; Reset does not touch it.
        /// </summary>
        private static float _nextConfirmFailureLog;
        /// <summary>
        /// Latches on the first invalid payload, so only that one is logged as an error; Reset
        /// leaves it set.
        /// </summary>
        private static bool _invalidPayloadLogged;

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            Channel.Register(messaging, "message handler registration failed: ", manager =>
            {
                // Registered everywhere, but the handler returns early on the server.
                manager.RegisterNamedMessageHandler(HitConfirmRules.Message, OnHitConfirm);
                Plugin.Log?.LogInfo(LogPrefix + "named-message handler registered.");
            });
        }

        internal static void Reset()
        {
            Channel.Reset();
            // With the timestamps cleared, the first hit after a reset is never debounced.
            Debounce.Clear();
        }

        /// <summary>Confirms a hit whose local pulse has not been played yet.</summary>
        internal static void ServerConfirm(PlayerControllerB attacker, HitConfirmKind kind, int force)
        {
            // False lets Route return PulseLocal when the attacker is the host's own player.
            Confirm(attacker, kind, force, localPulsedByVanillaHook: false);
        }

        /// <summary>Confirms a hit whose local pulse was already played by the vanilla hook.</summary>
        internal static void ServerConfirmRemoteShooter(
            PlayerControllerB attacker,
            HitConfirmKind kind,
            int force)
        {
            // True makes Route skip a host-local attacker, so only a remote attacker's client gets
            // a message.
            Confirm(attacker, kind, force, localPulsedByVanillaHook: true);
        }

        private static void Confirm(
            PlayerControllerB attacker,
            HitConfirmKind kind,
            int force,
            bool localPulsedByVanillaHook)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // Clients return here before Decide, so they never stamp the debounce table.
                if (manager == null || !manager.IsServer)
                {
                    return;
                }

                bool attackerKnown = attacker != null;
                // With no attacker the id is 0, but AttackerKnown is false, so Route skips before
                // reading it.
                ulong attackerId = attackerKnown ? attacker.actualClientId : 0UL;
                PlayerControllerB local = attackerKnown ? LocalPlayerLookup.Resolve() : null;
                // AttackerConnected looks the id up in ConnectedClients, so a client that has left
                // is skipped rather than sent to.
                HitConfirmContext context = new HitConfirmContext
                {
                    IsServer = manager.IsServer,
                    LocalClientId = manager.LocalClientId,
                    AttackerKnown = attackerKnown,
                    AttackerControlled = attackerKnown && attacker.isPlayerControlled,
                    AttackerDead = attackerKnown && attacker.isPlayerDead,
                    AttackerIsLocalPlayer =
                        attackerKnown && local != null && ReferenceEquals(attacker, local),
                    AttackerClientId = attackerId,
                    AttackerConnected = attackerKnown && manager.ConnectedClients.ContainsKey(attackerId),
                    Force = force,
                    LocalPulsedByVanillaHook = localPulsedByVanillaHook
                };

                // Decide routes first and consumes the debounce only for a pulse or a send;
                // unscaled time keeps the 0.16 s interval fixed whatever the time scale.
                HitConfirmDecision decision = HitConfirmRules.Decide(
                    context, Debounce, Time.unscaledTime);
                if (decision.Route == HitConfirmRoute.PulseLocal)
                {
                    // The host's own pulse obeys the same combat feedback toggle a client checks
                    // on receipt.
                    if (Plugin.CombatFeedbackEnabled != null && Plugin.CombatFeedbackEnabled.Value)
                    {
                        CombatReticleHostBridge.PulseHit();
                    }
                }
                else if (decision.Route == HitConfirmRoute.SendToAttacker)
                {
                    // Route has only checked force > 0; Send also checks the kind before anything
                    // is written.
                    Send(manager, decision.TargetClientId, kind, force);
                }
            }
            catch (Exception ex)
            {
                // The network must never cost the host its own game: log on a slow gate and stay silent.
                if (Time.unscaledTime >= _nextConfirmFailureLog)
                {
                    // An exception every frame produces at most one warning every two seconds.
                    _nextConfirmFailureLog = Time.unscaledTime + 2f;
                    Plugin.Log?.LogWarning(LogPrefix + "confirm failed: " + ex.Message);
                }
            }
        }

        private static void Send(NetworkManager manager, ulong clientId, HitConfirmKind kind, int force)
        {
            CustomMessagingManager messaging = manager.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            // A kind outside 1..4 is dropped here, matching the IsValidPayload check the receiver
            // applies.
            if (!HitConfirmRules.IsValidPayload((byte)kind, force))
            {
                if (!_invalidPayloadLogged)
                {
                    _invalidPayloadLogged = true;
                    Plugin.Log?.LogError(LogPrefix + "invalid payload kind=" + ((byte)kind)
                        + " force=" + force + "; not sent.");
                }

                return;
            }

            // Sized to exactly PayloadBytes (1 + 4 = 5); the using block disposes the native Temp
            // allocation.
            using (FastBufferWriter writer = new FastBufferWriter(
                HitConfirmRules.PayloadBytes, Allocator.Temp))
            {
                byte wireKind = (byte)kind;
                // Byte first, then int: OnHitConfirm reads in this same order.
                writer.WriteValueSafe(wireKind);
                writer.WriteValueSafe(force);
                if (!Channel.HasExpectedSize(writer, HitConfirmRules.PayloadBytes, "confirm"))
                {
                    return;
                }

                try
                {
                    // Unreliable delivery means a dropped message is simply no pulse on that
                    // client, and nothing resends it.
                    messaging.SendNamedMessage(HitConfirmRules.Message, clientId, writer,
                        NetworkDelivery.Unreliable);
                }
                catch (Exception ex)
                {
                    // A separate 30-second gate per key, independent of the two-second gate in
                    // Confirm.
                    if (LogGate.Every(typeof(HitConfirmNet).FullName + ".send", 30d))
                    {
                        Plugin.Log?.LogWarning(LogPrefix + "confirm to client " + clientId
                            + " failed: " + ex.Message);
                    }
                }
            }
        }

        private static void OnHitConfirm(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (Channel.RejectsSender(senderClientId, "confirm"))
                {
                    return;
                }

                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || manager.IsServer)
                {
                    // Checking this here also makes the localIsServer argument below false on
                    // every path that reaches it.
                    return; // The server never consumes its own confirmation.
                }

                // Reserves all five bytes up front, so the two ReadValue calls need no further
                // bounds checks; a shorter buffer is logged and dropped.
                if (!reader.TryBeginRead(HitConfirmRules.PayloadBytes))
                {
                    Channel.LogMalformed("confirm", senderClientId,
                        "payload shorter than " + HitConfirmRules.PayloadBytes + " bytes");
                    return;
                }

                reader.ReadValue(out byte kind);
                reader.ReadValue(out int force);
                bool validPayload = HitConfirmRules.IsValidPayload(kind, force);
                if (!validPayload)
                {
                    Channel.LogMalformed("confirm", senderClientId,
                        "kind=" + kind + " force=" + force);
                    return;
                }

                bool combatFeedbackEnabled = Plugin.CombatFeedbackEnabled != null
                    && Plugin.CombatFeedbackEnabled.Value;
                // Pulses only if the sender id equals ServerClientId, so a message relayed from
                // another client never pulses.
                if (HitConfirmRules.ShouldPulseOnReceive(
                    senderClientId == NetworkManager.ServerClientId,
                    manager.IsServer,
                    validPayload,
                    combatFeedbackEnabled))
                {
                    CombatReticleHostBridge.PulseHit();
                }
            }
            catch (Exception ex)
            {
                // Read failures are reported as malformed input instead of escaping into the
                // messaging manager.
                Channel.LogMalformed("confirm", senderClientId, ex.Message);
            }
        }
    }
}
