/*
 * Carries melee swings over named messages. An owner client sends a swing request to the server,
 * and the server broadcasts the accepted swing state and each resulting hit to every client.
 * Receivers decode fixed-layout payloads, check them, and hand them to the MeleeSwingDriver found
 * by network object id. RegisterHandlers has to run before messages can be received, and Reset
 * forwards to the shared channel's Reset. Each send writes into a Temp buffer sized to the
 * expected payload, checks the written length before sending, and disposes the buffer in a finally
 * block. Each handler reads the whole payload before checking role or sender, so a truncated
 * payload throws and is logged as malformed.
 */
using System;
using BetterArmory;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class MeleeSwingNet
{
    /// <summary>
    /// All four handlers are registered in one callback passed to the channel, together with the
    /// log prefix used if registration fails. Both hit versions are registered, so a client decodes
    /// either layout.
    /// </summary>
    internal static void RegisterHandlers(CustomMessagingManager messaging)
    {
        Channel.Register(messaging, "Melee swing message handler registration failed: ", manager =>
        {
            manager.RegisterNamedMessageHandler(MeleeSwingRules.SwingMessage, OnSwingMessage);
            manager.RegisterNamedMessageHandler(MeleeSwingRules.SwingStateMessage, OnSwingStateMessage);
            // The hit names are literals here and in PublishHit, and they equal
            // MeleeSwingRules.HitMessage and HitMessageV1, so renaming one means changing every
            // place it appears.
            manager.RegisterNamedMessageHandler("ZENRIRIX_Melee_Hit_v2", OnHitMessage);
            manager.RegisterNamedMessageHandler("ZENRIRIX_Melee_Hit_v1", OnHitMessageV1);
            Plugin.Log?.LogInfo("[ZENRIRIXMelee] Melee swing named-message handlers registered.");
        });
    }

    /// <summary>
    /// SanitizeHit resets any received family byte at or above this count to 0.
    /// </summary>
    private const int WorldFamilyCount = 3;

    /// <summary>
    /// A single channel instance serves every send and receive path here for size checks, sender
    /// rejection and malformed-message logging.
    /// </summary>
    private static readonly WeaponMessageChannel Channel =
        new WeaponMessageChannel("BetterArmory.MeleeSwingNet", "[ZENRIRIXMelee] ", "Malformed {0} message");

    internal static void Reset() => Channel.Reset();

    // Owner -> server request: 8+2+1+24 = 35.
    internal static void SendSwing(ulong weaponNetworkObjectId, ushort serial, byte variant, Vector3 eye, Vector3 forward)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        // Only a non-server client sends. A host or dedicated server returns here because the
        // request is addressed to the server.
        if (messaging == null || manager.IsServer)
        {
            return;
        }

        // The write order below fixes the 35-byte layout that OnSwingMessage reads back: weapon
        // id, serial, variant, eye x/y/z, then forward x/y/z.
        FastBufferWriter writer = new FastBufferWriter(
            MeleeSwingRules.SwingPayloadBytes,
            Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(serial);
            writer.WriteValueSafe(variant);
            writer.WriteValueSafe(eye.x);
            writer.WriteValueSafe(eye.y);
            writer.WriteValueSafe(eye.z);
            writer.WriteValueSafe(forward.x);
            writer.WriteValueSafe(forward.y);
            writer.WriteValueSafe(forward.z);
            // If the written length is not exactly SwingPayloadBytes, nothing is sent.
            if (Channel.HasExpectedSize(writer, MeleeSwingRules.SwingPayloadBytes, "swing"))
            {
                // ServerClientId addresses the server. Sequenced delivery keeps one owner's requests in
                // order.
                messaging.SendNamedMessage(MeleeSwingRules.SwingMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception exception)
        {
            // Send failures are logged through LogGate under this key with a 30-second interval,
            // so repeated failures do not flood the log.
            if (LogGate.Every("BetterArmory.MeleeSwingNet.send.swing", 30.0))
            {
                Plugin.Log?.LogWarning("[ZENRIRIXMelee] Swing send failed: " + exception.Message);
            }
        }
        finally
        {
            // Runs on success and after an exception, so the Temp allocation is always released.
            writer.Dispose();
        }
    }

    private static void OnSwingMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            // All nine fields are read before any check. A short payload throws here and ends in
            // the catch as malformed.
            reader.ReadValueSafe(out ulong targetId);
            reader.ReadValueSafe(out ushort serial);
            reader.ReadValueSafe(out byte variant);
            reader.ReadValueSafe(out float ex);
            reader.ReadValueSafe(out float ey);
            reader.ReadValueSafe(out float ez);
            reader.ReadValueSafe(out float fx);
            reader.ReadValueSafe(out float fy);
            reader.ReadValueSafe(out float fz);
            NetworkManager manager = NetworkManager.Singleton;
            // Only the server handles requests. A message whose sender id equals the server's own
            // local client id is dropped.
            if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
            {
                return;
            }

            // NaN or infinity in any of the six floats rejects the whole request before any driver
            // sees it.
            if (!MeleeSwingRules.IsFinite(ex) || !MeleeSwingRules.IsFinite(ey) || !MeleeSwingRules.IsFinite(ez)
                || !MeleeSwingRules.IsFinite(fx) || !MeleeSwingRules.IsFinite(fy) || !MeleeSwingRules.IsFinite(fz))
            {
                Channel.LogMalformed("swing", senderClientId, "non-finite value");
                return;
            }

            // An id with no spawned MeleeSwingDriver drops the request without a log. Acceptance
            // itself is decided by the driver.
            MeleeSwingDriver driver = WeaponMessageChannel.ResolveSpawned<MeleeSwingDriver>(targetId);
            if (driver != null)
            {
                driver.ServerOnRequest(
                    senderClientId, serial, variant, new Vector3(ex, ey, ez), new Vector3(fx, fy, fz));
            }
        }
        catch (Exception exception)
        {
            Channel.LogMalformed("swing", senderClientId, exception.Message);
        }
    }

    // Server -> clients broadcast: 8+8+2+1+4 = 23.
    internal static void PublishSwingState(
        ulong weaponNetworkObjectId,
        ulong holderClientId,
        ushort serial,
        byte variant,
        float acceptedServerTime)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        // Only the server publishes swing state; on a client this returns without sending.
        if (messaging == null || !manager.IsServer)
        {
            return;
        }

        // 23-byte layout: weapon id, holder client id, serial, variant, accepted server time.
        FastBufferWriter writer = new FastBufferWriter(
            MeleeSwingRules.SwingStatePayloadBytes,
            Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(holderClientId);
            writer.WriteValueSafe(serial);
            writer.WriteValueSafe(variant);
            writer.WriteValueSafe(acceptedServerTime);
            if (Channel.HasExpectedSize(writer, MeleeSwingRules.SwingStatePayloadBytes, "swing state"))
            {
                // Sent to every client; OnSwingStateMessage discards it wherever it runs on the
                // server.
                messaging.SendNamedMessageToAll(
                    MeleeSwingRules.SwingStateMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception exception)
        {
            if (LogGate.Every("BetterArmory.MeleeSwingNet.publish.swingState", 30.0))
            {
                Plugin.Log?.LogWarning("[ZENRIRIXMelee] Swing state publish failed: " + exception.Message);
            }
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void OnSwingStateMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong targetId);
            reader.ReadValueSafe(out ulong holderClientId);
            reader.ReadValueSafe(out ushort serial);
            reader.ReadValueSafe(out byte variant);
            reader.ReadValueSafe(out float acceptedServerTime);
            // The sender check runs after the full read. Which senders pass is decided by the
            // channel.
            if (Channel.RejectsSender(senderClientId, "swing state"))
            {
                return;
            }

            NetworkManager manager = NetworkManager.Singleton;
            // A server, host included, ignores this broadcast.
            if (manager == null || manager.IsServer)
            {
                return;
            }

            // Only the time stamp is a float here, so it is the only value checked for NaN or
            // infinity.
            if (!MeleeSwingRules.IsFinite(acceptedServerTime))
            {
                Channel.LogMalformed("swing state", senderClientId, "non-finite value");
                return;
            }

            MeleeSwingDriver driver = WeaponMessageChannel.ResolveSpawned<MeleeSwingDriver>(targetId);
            if (driver != null)
            {
                driver.OnSwingStateReceived(holderClientId, serial, variant, acceptedServerTime);
            }
        }
        catch (Exception exception)
        {
            Channel.LogMalformed("swing state", senderClientId, exception.Message);
        }
    }

    // Hits travel on the v2 message: the v1 layout (46 bytes) plus a 3 x float strike
    // direction (58 bytes). The v1 message is still decoded on receipt.
    internal static void PublishHit(
        ulong weaponNetworkObjectId,
        ushort serial,
        MeleeHitKind kind,
        ulong targetId,
        Vector3 point,
        Vector3 normal,
        int surfaceIndex,
        WeaponWorldImpactFamily family,
        Vector3 strike)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || !manager.IsServer)
        {
            return;
        }

        // Indices that do not fit a short are mapped to -1 before writing.
        short wireSurface = WireSurface(surfaceIndex);
        // 58-byte v2 layout: the 46-byte v1 fields in the same order, then strike x/y/z. The first
        // 46 bytes therefore read the same way for both versions.
        FastBufferWriter writer = new FastBufferWriter(
            MeleeSwingRules.HitPayloadBytes, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(serial);
            // Kind and family are cast to one byte each; receivers range-check both again in
            // SanitizeHit.
            byte kindByte = (byte)kind;
            writer.WriteValueSafe(kindByte);
            writer.WriteValueSafe(targetId);
            writer.WriteValueSafe(point.x);
            writer.WriteValueSafe(point.y);
            writer.WriteValueSafe(point.z);
            writer.WriteValueSafe(normal.x);
            writer.WriteValueSafe(normal.y);
            writer.WriteValueSafe(normal.z);
            writer.WriteValueSafe(wireSurface);
            byte familyByte = (byte)family;
            writer.WriteValueSafe(familyByte);
            writer.WriteValueSafe(strike.x);
            writer.WriteValueSafe(strike.y);
            writer.WriteValueSafe(strike.z);
            if (Channel.HasExpectedSize(writer, MeleeSwingRules.HitPayloadBytes, "hit"))
            {
                messaging.SendNamedMessageToAll("ZENRIRIX_Melee_Hit_v2", writer, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception exception)
        {
            if (LogGate.Every("BetterArmory.MeleeSwingNet.publish.hit", 30.0))
            {
                Plugin.Log?.LogWarning("[ZENRIRIXMelee] Hit publish failed: " + exception.Message);
            }
        }
        finally
        {
            writer.Dispose();
        }
    }

    // Negative or out-of-range indices go on the wire as -1.
    internal static short WireSurface(int surfaceIndex)
    {
        // Examples: 5 stays 5, 40000 becomes -1, and -3 becomes -1.
        if (surfaceIndex < 0 || surfaceIndex > short.MaxValue)
        {
            return -1;
        }

        return (short)surfaceIndex;
    }

    // Shared hit checks plus strike sanitizing. Mutates in place.
    internal static bool SanitizeHit(
        ref MeleeHitKind kind,
        ref float px, ref float py, ref float pz,
        ref float nx, ref float ny, ref float nz,
        ref short surfaceIndex,
        ref byte family,
        ref float sx, ref float sy, ref float sz)
    {
        // The surface count is the length of StartOfRound's footstepSurfaces. With no round
        // instance or no array it is 0, and every index other than -1 is then reset to -1.
        StartOfRound round = StartOfRound.Instance;
        int surfaceCount = round != null && round.footstepSurfaces != null ? round.footstepSurfaces.Length : 0;
        if (!MeleeSwingRules.SanitizeHit(
                ref kind, ref px, ref py, ref pz, ref nx, ref ny, ref nz,
                ref surfaceIndex, ref family, surfaceCount, WorldFamilyCount))
        {
            return false;
        }

        // The strike is only sanitized after the shared checks pass; a rejected hit leaves it
        // untouched.
        MeleeMarkRules.SanitizeStrike(ref sx, ref sy, ref sz);
        return true;
    }

    private static void OnHitMessage(ulong senderClientId, FastBufferReader reader)
    {
        ReceiveHit(senderClientId, reader, true);
    }

    private static void OnHitMessageV1(ulong senderClientId, FastBufferReader reader)
    {
        ReceiveHit(senderClientId, reader, false);
    }

    // v2 carries 12 trailing bytes (strike direction) that v1 never sends.
    private static void ReceiveHit(ulong senderClientId, FastBufferReader reader, bool isV2)
    {
        // The label keeps v1 and v2 failures apart in malformed-message logs.
        string kindLabel = isV2 ? "hit" : "hit v1";
        try
        {
            reader.ReadValueSafe(out ulong targetId);
            reader.ReadValueSafe(out ushort serial);
            reader.ReadValueSafe(out byte kindByte);
            reader.ReadValueSafe(out ulong hitTargetId);
            reader.ReadValueSafe(out float px);
            reader.ReadValueSafe(out float py);
            reader.ReadValueSafe(out float pz);
            reader.ReadValueSafe(out float nx);
            reader.ReadValueSafe(out float ny);
            reader.ReadValueSafe(out float nz);
            reader.ReadValueSafe(out short surfaceIndex);
            reader.ReadValueSafe(out byte family);
            // v1 payloads carry no strike, so it stays zero for them. The driver also gets isV2,
            // which HitDrawKind uses to draw v1 hits as plain Melee.
            float sx = 0f, sy = 0f, sz = 0f;
            if (isV2)
            {
                reader.ReadValueSafe(out sx);
                reader.ReadValueSafe(out sy);
                reader.ReadValueSafe(out sz);
            }

            if (Channel.RejectsSender(senderClientId, kindLabel))
            {
                return;
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer)
            {
                return;
            }

            // The cast can yield a value outside the enum; SanitizeHit returns false for anything
            // but Enemy, Player or World.
            MeleeHitKind hitKind = (MeleeHitKind)kindByte;
            if (!SanitizeHit(ref hitKind, ref px, ref py, ref pz, ref nx, ref ny, ref nz,
                    ref surfaceIndex, ref family, ref sx, ref sy, ref sz))
            {
                Channel.LogMalformed(kindLabel, senderClientId,
                    "bad kind " + kindByte + " or non-finite point (serial " + serial + ")");
                return;
            }

            MeleeSwingDriver driver = WeaponMessageChannel.ResolveSpawned<MeleeSwingDriver>(targetId);
            if (driver != null)
            {
                // isV2 and serial are passed on so the driver can tell the two layouts apart.
                driver.OnHitReceived(hitKind, hitTargetId, new Vector3(px, py, pz),
                    new Vector3(nx, ny, nz), surfaceIndex, (WeaponWorldImpactFamily)family,
                    new Vector3(sx, sy, sz), isV2, serial);
            }
        }
        catch (Exception exception)
        {
            Channel.LogMalformed(kindLabel, senderClientId, exception.Message);
        }
    }
}
