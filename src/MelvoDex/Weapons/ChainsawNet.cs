/*
 * Carries chainsaw network traffic between clients and the server over Netcode named messages.
 * Clients send start or stop requests, bar poses and lift values to the server. The server
 * resolves the spawned ChainsawDriver by network object id, hands each message to it, and
 * broadcasts state, lift and contact events to every peer. Non-server receivers decode those
 * broadcasts and pass them to their local driver, or play standalone impact effects when no driver
 * resolves. Each sender builds a fixed-size Temp FastBufferWriter and disposes it in finally, and
 * each receiver catches decode failures and reports them through the shared channel's malformed
 * log; RegisterHandlers must run before any of these messages can be received.
 */
using System;
using BetterArmory;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

internal static class ChainsawNet
{
    private const string RequestMessage = "ZENRIRIX_Chainsaw_Request_v1";
    private const string StateMessage = "ZENRIRIX_Chainsaw_State_v3";
    /// <summary>
    /// The v2 state layout lacks the trailing cut-interval float; ReceiveState still decodes it and
    /// substitutes a 2-second interval.
    /// </summary>
    private const string StateMessageV2 = "ZENRIRIX_Chainsaw_State_v2";

    /// <summary>
    /// Shared receive buffer sized to the largest contact payload, reused for every incoming
    /// contact event so decoding allocates nothing per message. Only the first payloadLength bytes
    /// are meaningful on each use, because TryRead is given that length.
    /// </summary>
    private static readonly byte[] ContactReceiveBuffer =
        new byte[ChainsawContactWire.MaxBytes];
    /// <summary>
    /// Shared helper used by every handler here for registration, sender rejection, size checks and
    /// rate-limited malformed-message logging under the given prefix.
    /// </summary>
    private static readonly WeaponMessageChannel Channel = new(
        "BetterArmory.ChainsawNet",
        "[ZENRIRIXChainsaw] ",
        "Malformed {0} message");

    /// <summary>
    /// Registers all six named handlers inside Channel.Register, which reports failures with the
    /// given prefix. Both state message names are registered so either layout can be decoded, and
    /// the blood status line is logged once registration has run.
    /// </summary>
    internal static void RegisterHandlers(CustomMessagingManager messaging)
    {
        Channel.Register(messaging, "Chainsaw message handler registration failed: ", m =>
        {
            m.RegisterNamedMessageHandler(RequestMessage, OnRequestMessage);
            m.RegisterNamedMessageHandler("ZENRIRIX_Chainsaw_BarPose_v2", OnBarPoseMessage);
            m.RegisterNamedMessageHandler(StateMessage, OnStateMessage);
            m.RegisterNamedMessageHandler("ZENRIRIX_Chainsaw_ContactEvent_v1", OnContactEventMessage);
            m.RegisterNamedMessageHandler("ZENRIRIX_Chainsaw_Lift_v1", OnLiftMessage);
            m.RegisterNamedMessageHandler(StateMessageV2, OnStateMessageV2);
            Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] Chainsaw named-message handlers registered.");
            LogCreatureBloodStatus();
        });
    }

    internal static void Reset() => Channel.Reset();

    /// <summary>
    /// The configured value takes precedence when the config entry exists; otherwise the static
    /// WeaponCreatureBlood.Enabled default is reported.
    /// </summary>
    private static void LogCreatureBloodStatus()
    {
        bool hostPresent = WeaponCreatureBlood.BloodFxPluginPresent();
        bool enabled = Plugin.WeaponsCreatureBlood != null
            ? Plugin.WeaponsCreatureBlood.Value
            : WeaponCreatureBlood.Enabled;
        Plugin.Log?.LogInfo("[ZENRIRIXChainsaw] Creature blood: BloodFX present=" +
            (hostPresent ? "yes" : "no") +
            ", Creature Blood enabled=" + (enabled ? "yes" : "no"));
    }

    /// <summary>
    /// Client-to-server start or stop request. The payload is 8 (id) + 1 (kind) + 1 (on) + 2 (seq)
    /// = 12 bytes, matching the writer capacity. ReliableSequenced keeps a quick on-then-off pair
    /// in order at the server.
    /// </summary>
    internal static void SendRequest(
        ulong weaponNetworkObjectId,
        byte kind,
        bool on,
        ushort seq)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        // Only non-server peers send; a server or host returns without sending anything, and so
        // does a peer with no messaging manager.
        if (messaging == null || manager.IsServer)
            return;

        var writer = new FastBufferWriter(12, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(kind);
            // The flag travels as one byte, and the receiver treats any nonzero value as on.
            writer.WriteValueSafe((byte)(on ? 1 : 0));
            writer.WriteValueSafe(seq);
            messaging.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId,
                writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            // Send failures are logged at most once per 30 seconds per key, so a failing send
            // repeated every frame cannot flood the log.
            if (LogGate.Every("BetterArmory.ChainsawNet.send.request", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] Request send failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Server handler for requests. All four fields are read before the role checks, so a short
    /// payload throws and is reported as malformed even on a peer that would ignore it.
    /// </summary>
    private static void OnRequestMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong weaponId);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out byte onValue);
            reader.ReadValueSafe(out ushort seq);

            NetworkManager manager = NetworkManager.Singleton;
            // The host's own loopback is dropped here, as are requests arriving at a non-server.
            if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
                return;
            // Only kinds 1 and 2 reach the driver; for example kind 3 is logged as "unknown kind
            // 3" and discarded.
            if (kind != 1
                && kind != 2)
            {
                Channel.LogMalformed("request", senderClientId,
                    "unknown kind " + kind);
                return;
            }

            // A weapon id that does not resolve to a spawned ChainsawDriver, such as one despawned
            // in flight, is dropped silently.
            var driver = WeaponMessageChannel.ResolveSpawned<ChainsawDriver>(weaponId);
            if (driver != null)
                driver.ServerOnRequest(senderClientId, kind, onValue != 0, seq);
        }
        catch (Exception ex)
        {
            Channel.LogMalformed("request", senderClientId, ex.Message);
        }
    }

    /// <summary>
    /// Client-to-server lift report, sharing its message name and byte layout with PublishLift so
    /// OnLiftMessage serves both directions.
    /// </summary>
    internal static void SendLift(ulong weaponNetworkObjectId, byte holderSlot, byte lift)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || manager.IsServer)
            return;

        // weaponId + holderSlot + lift = 10 bytes, below every peer's
        // MaximumMessageSize floor, so no fragmented large-message assumption.
        var writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(holderSlot);
            writer.WriteValueSafe(lift);
            // If the written length is not exactly 10 bytes, nothing is sent.
            if (!Channel.HasExpectedSize(writer, 10, "lift"))
                return;
            messaging.SendNamedMessage("ZENRIRIX_Chainsaw_Lift_v1",
                NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.ChainsawNet.send.lift", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] Lift send failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Server broadcast of a holder's lift to all clients; non-server peers are filtered out at the
    /// top.
    /// </summary>
    internal static void PublishLift(ulong weaponNetworkObjectId, byte holderSlot, byte lift)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || !manager.IsServer)
            return;

        var writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(holderSlot);
            writer.WriteValueSafe(lift);
            if (!Channel.HasExpectedSize(writer, 10, "lift"))
                return;
            messaging.SendNamedMessageToAll("ZENRIRIX_Chainsaw_Lift_v1", writer,
                NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.ChainsawNet.publish.lift", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] Lift publish failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// One handler for both lift directions. On the server it forwards to ServerOnLift with the
    /// sender id; on a client it applies the broadcast through OnLiftReceived.
    /// </summary>
    private static void OnLiftMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
                return;
            bool isServer = manager.IsServer;
            // The server drops only its own loopback, while a client asks the channel whether this
            // sender is acceptable for broadcasts.
            if (isServer ? senderClientId == manager.LocalClientId
                         : Channel.RejectsSender(senderClientId, "lift"))
                return;
            // The remaining payload must be exactly 10 bytes: 8 for the id, 1 for the slot and 1
            // for the lift. A 9- or 11-byte payload is logged with its size and ignored.
            int payloadLength = reader.Length - reader.Position;
            if (payloadLength != 10)
            {
                Channel.LogMalformed("lift", senderClientId, "payload is " + payloadLength + " bytes");
                return;
            }
            reader.ReadValueSafe(out ulong weaponId);
            reader.ReadValueSafe(out byte holderSlot);
            reader.ReadValueSafe(out byte lift);

            var driver = WeaponMessageChannel.ResolveSpawned<ChainsawDriver>(weaponId);
            if (driver == null)
                return;
            if (isServer)
                driver.ServerOnLift(senderClientId, holderSlot, lift);
            else
                driver.OnLiftReceived(holderSlot, lift);
        }
        catch (Exception ex)
        {
            Channel.LogMalformed("lift", senderClientId, ex.Message);
        }
    }

    /// <summary>
    /// Client-to-server bar geometry: 8 bytes of id plus 12 floats of 4 bytes each, for 56 bytes
    /// total.
    /// </summary>
    internal static void SendBarPose(
        ulong weaponNetworkObjectId,
        Vector3 barBase,
        Vector3 barTip,
        Vector3 eye,
        Vector3 forward)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || manager.IsServer)
            return;

        var writer = new FastBufferWriter(56, Unity.Collections.Allocator.Temp, -1);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(barBase.x); writer.WriteValueSafe(barBase.y); writer.WriteValueSafe(barBase.z);
            writer.WriteValueSafe(barTip.x); writer.WriteValueSafe(barTip.y); writer.WriteValueSafe(barTip.z);
            writer.WriteValueSafe(eye.x); writer.WriteValueSafe(eye.y); writer.WriteValueSafe(eye.z);
            writer.WriteValueSafe(forward.x); writer.WriteValueSafe(forward.y); writer.WriteValueSafe(forward.z);
            if (!Channel.HasExpectedSize(writer, 56, "bar pose"))
                return;
            // UnreliableSequenced lets a lost pose be replaced by the next one, and older poses
            // arriving late are discarded by the transport.
            messaging.SendNamedMessage("ZENRIRIX_Chainsaw_BarPose_v2", NetworkManager.ServerClientId,
                writer, NetworkDelivery.UnreliableSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.ChainsawNet.send.barPose", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] Bar pose send failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Server handler for bar poses. Role checks happen before reading, so a non-server returns
    /// without decoding anything.
    /// </summary>
    private static void OnBarPoseMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
                return;

            reader.ReadValueSafe(out ulong weaponId);
            reader.ReadValueSafe(out float baseX); reader.ReadValueSafe(out float baseY); reader.ReadValueSafe(out float baseZ);
            reader.ReadValueSafe(out float tipX); reader.ReadValueSafe(out float tipY); reader.ReadValueSafe(out float tipZ);
            reader.ReadValueSafe(out float eyeX); reader.ReadValueSafe(out float eyeY); reader.ReadValueSafe(out float eyeZ);
            reader.ReadValueSafe(out float fwdX); reader.ReadValueSafe(out float fwdY); reader.ReadValueSafe(out float fwdZ);

            Vector3 barBase = new Vector3(baseX, baseY, baseZ);
            Vector3 barTip = new Vector3(tipX, tipY, tipZ);
            Vector3 eye = new Vector3(eyeX, eyeY, eyeZ);
            Vector3 forward = new Vector3(fwdX, fwdY, fwdZ);
            // A single NaN or infinite component in any of the four vectors rejects the whole
            // pose.
            if (!IsFinite(barBase) || !IsFinite(barTip) || !IsFinite(eye) || !IsFinite(forward))
            {
                Channel.LogMalformed("bar pose", senderClientId, "non-finite value");
                return;
            }

            var driver = WeaponMessageChannel.ResolveSpawned<ChainsawDriver>(weaponId);
            if (driver != null)
                driver.ServerOnBarPose(senderClientId, barBase, barTip, eye, forward);
        }
        catch (Exception ex)
        {
            Channel.LogMalformed("bar pose", senderClientId, ex.Message);
        }
    }

    /// <summary>
    /// True only when all three components pass ChainsawRules.IsFinite.
    /// </summary>
    private static bool IsFinite(Vector3 v)
    {
        return ChainsawRules.IsFinite(v.x) && ChainsawRules.IsFinite(v.y) && ChainsawRules.IsFinite(v.z);
    }

    /// <summary>
    /// Server broadcast of a weapon's state snapshot. The layout is 8 (id) + 4×4 (meter, budget,
    /// pull elapsed, pull duration) + 1 (flags) + 2 (serial) + 2 (ack) + 1 + 1 (start pulls) + 4
    /// (cut interval) = 35 bytes.
    /// </summary>
    internal static void PublishState(ulong weaponNetworkObjectId, in ChainsawState state,
        float cutIntervalSeconds)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || !manager.IsServer)
            return;

        var writer = new FastBufferWriter(35, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(state.MeterSeconds);
            writer.WriteValueSafe(state.BudgetSeconds);
            writer.WriteValueSafe(state.PullElapsed);
            writer.WriteValueSafe(state.PullDuration);
            // Packed flags are narrowed to a single byte on the wire; ReceiveState casts them back
            // to ChainsawStateFlags.
            byte flags = (byte)ChainsawRules.PackFlags(state);
            writer.WriteValueSafe(flags);
            writer.WriteValueSafe(state.PullSerial);
            writer.WriteValueSafe(state.AckSeq);
            writer.WriteValueSafe(state.StartPulls);
            writer.WriteValueSafe(state.PullsToStart);
            writer.WriteValueSafe(cutIntervalSeconds);
            if (!Channel.HasExpectedSize(writer, 35, "state"))
                return;
            // Sent UnreliableSequenced because each snapshot supersedes the previous one.
            messaging.SendNamedMessageToAll(StateMessage, writer,
                NetworkDelivery.UnreliableSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.ChainsawNet.publish.state", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] State publish failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
        => ReceiveState(senderClientId, reader, true);

    private static void OnStateMessageV2(ulong senderClientId, FastBufferReader reader)
        => ReceiveState(senderClientId, reader, false);

    /// <summary>
    /// Decodes either state layout; isV3 adds the trailing cut-interval float. Every field is read
    /// before the sender and role checks, so truncated payloads throw and are reported as
    /// malformed.
    /// </summary>
    private static void ReceiveState(ulong senderClientId, FastBufferReader reader,
        bool isV3)
    {
        string label = isV3 ? "state" : "state v2";
        try
        {
            reader.ReadValueSafe(out ulong weaponId);
            reader.ReadValueSafe(out float meter);
            reader.ReadValueSafe(out float budget);
            reader.ReadValueSafe(out float elapsed);
            reader.ReadValueSafe(out float duration);
            reader.ReadValueSafe(out byte flags);
            reader.ReadValueSafe(out ushort pullSerial);
            reader.ReadValueSafe(out ushort ackSeq);
            reader.ReadValueSafe(out byte startPulls);
            reader.ReadValueSafe(out byte pullsToStart);
            // A v2 payload is 31 bytes and carries no interval, so it gets 2 seconds; a v3 payload
            // overwrites this with the sent value.
            float cutInterval = 2f;
            if (isV3)
                reader.ReadValueSafe(out cutInterval);
            if (Channel.RejectsSender(senderClientId, label))
                return;

            NetworkManager manager = NetworkManager.Singleton;
            // The server originates state, so it ignores any state message it receives.
            if (manager != null && manager.IsServer)
                return;
            // Only the four float fields are checked here; the serial, ack and byte fields are
            // used as received.
            if (!ChainsawRules.IsFinite(meter) || !ChainsawRules.IsFinite(budget)
                || !ChainsawRules.IsFinite(elapsed) || !ChainsawRules.IsFinite(duration))
            {
                Channel.LogMalformed(label, senderClientId, "non-finite value");
                return;
            }

            // The initializer fills only the directly carried fields; the flag bits and start-pull
            // counts are expanded into the same struct by the two ChainsawRules calls that follow.
            var state = new ChainsawState
            {
                MeterSeconds = meter,
                BudgetSeconds = budget,
                PullElapsed = elapsed,
                PullDuration = duration,
                PullSerial = pullSerial,
                AckSeq = ackSeq,
            };
            ChainsawRules.UnpackFlags((ChainsawStateFlags)flags, ref state);
            ChainsawRules.UnpackStart(startPulls, pullsToStart, ref state);

            var driver = WeaponMessageChannel.ResolveSpawned<ChainsawDriver>(weaponId);
            // The cut interval is passed through SanitizeHostCutInterval before reaching the
            // driver, whether it came from the wire or from the v2 default.
            if (driver != null)
                driver.OnStateReceived(state,
                    ChainsawRules.SanitizeHostCutInterval(cutInterval));
        }
        catch (Exception ex)
        {
            Channel.LogMalformed(label, senderClientId, ex.Message);
        }
    }

    /// <summary>
    /// Server broadcast of a contact event already encoded into buffer. The length must lie between
    /// FixedBytes and MaxBytes and fit inside buffer; otherwise the call returns without sending.
    /// </summary>
    internal static void PublishContactEvent(byte[] buffer, int length)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        if (messaging == null || !manager.IsServer || buffer == null
            || length < ChainsawContactWire.FixedBytes
            || length > ChainsawContactWire.MaxBytes || length > buffer.Length)
        {
            return;
        }

        var writer = new FastBufferWriter(length, Unity.Collections.Allocator.Temp);
        try
        {
            writer.WriteBytesSafe(buffer, length);
            if (!Channel.HasExpectedSize(writer, length, "contact event"))
                return;
            // ReliableSequenced, unlike state snapshots, so every contact event reaches clients in
            // the order it was sent.
            messaging.SendNamedMessageToAll("ZENRIRIX_Chainsaw_ContactEvent_v1", writer,
                NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.ChainsawNet.publish.contactEvent", 30f))
                Plugin.Log?.LogWarning("[ZENRIRIXChainsaw] Contact event publish failed: " + ex.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Client handler for contact events. When the weapon's driver resolves, the event goes to the
    /// driver; otherwise standalone creature or world impact effects are played from the decoded
    /// coordinates.
    /// </summary>
    private static void OnContactEventMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            if (Channel.RejectsSender(senderClientId, "contact event"))
                return;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer)
                return;

            // The payload length is bounded by the same FixedBytes and MaxBytes limits the
            // publisher enforces, which also keeps it within ContactReceiveBuffer.
            int payloadLength = reader.Length - reader.Position;
            if (payloadLength < ChainsawContactWire.FixedBytes
                || payloadLength > ChainsawContactWire.MaxBytes)
            {
                Channel.LogMalformed("contact event", senderClientId,
                    "payload is " + payloadLength + " bytes");
                return;
            }
            byte[] buffer = ContactReceiveBuffer;
            // Copies payloadLength bytes into the shared buffer; any bytes beyond that are left
            // over from earlier events and are not read.
            reader.ReadBytesSafe(ref buffer, payloadLength);
            var surfaces = StartOfRound.Instance;
            // The surface count bounds the decoded surface index; it is 0 when StartOfRound or its
            // surface array is missing.
            int surfaceCount = surfaces != null && surfaces.footstepSurfaces != null
                ? surfaces.footstepSurfaces.Length
                : 0;
            if (!ChainsawContactWire.TryRead(buffer, payloadLength, surfaceCount,
                out ChainsawContactEvent contactEvent))
            {
                Channel.LogMalformed("contact event", senderClientId, "undecodable payload");
                return;
            }

            var driver = WeaponMessageChannel.ResolveSpawned<ChainsawDriver>(contactEvent.WeaponId);
            if (driver != null)
            {
                driver.PresentContactEvent(contactEvent, false);
                return;
            }

            // Without a driver, release events have no standalone effect.
            if (ChainsawContactWire.IsRelease(contactEvent.Flags))
                return;
            // Creature contacts play only if a target collider, point and normal can be resolved
            // from the event; otherwise nothing is shown.
            if (contactEvent.Kind == ChainsawContactKind.Creature)
            {
                if (ChainsawDriver.TryResolveCreatureTarget(contactEvent, out _, out _,
                    out Collider targetCollider, out Vector3 targetPoint,
                    out Vector3 targetNormal))
                {
                    WeaponHostingApi.PlayCreatureImpact(targetPoint, targetNormal,
                        targetCollider, "chainsaw");
                }
            }
            else if (contactEvent.Kind == ChainsawContactKind.World)
            {
                // Point, normal and strike position are rebuilt from the decoded floats, and no
                // collider is passed because world contacts carry only coordinates and a surface
                // index.
                WeaponHostingApi.PlayWorldImpact(
                    new Vector3(contactEvent.PointX, contactEvent.PointY,
                        contactEvent.PointZ),
                    new Vector3(contactEvent.NormalX, contactEvent.NormalY,
                        contactEvent.NormalZ),
                    null, contactEvent.SurfaceIndex,
                    (WeaponWorldImpactFamily)contactEvent.Family,
                    ChainsawRules.WorldContactDrawKind(contactEvent.Flags),
                    new Vector3(contactEvent.StrikeX, contactEvent.StrikeY,
                        contactEvent.StrikeZ),
                    "chainsaw");
            }
        }
        catch (Exception ex)
        {
            Channel.LogMalformed("contact event", senderClientId, ex.Message);
        }
    }
}
