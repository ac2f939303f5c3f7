/*
 * Sends a shovel's impact mark to the other peers and draws the marks it receives. The peer that
 * swings calls Publish. A host sends straight to its clients, and a client sends to the server.
 * The server checks that the sender owns the shovel, cleans the values, checks reach from the
 * swinger's camera and a per-sender interval, draws the mark if marks are enabled, then relays it
 * to the clients chosen by ShovelMarkRules.ShouldRelayTo. Clients accept only server-sent messages
 * and draw them after the same cleaning. Static state (the registration latch, per-sender
 * timestamps and log throttles) persists across calls, and Reset clears only the latch and the
 * timestamps.
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

// [Y4NGZ Melee] Shovel mark network relay: the owner relays one small hit message to everyone
// else. The server relays to every remote client except the swinger; a client validates the
// sender as the session host.

internal static class ShovelNet
{
    private const string MessageName = "Y4NGZ_Shovel_Hit_v1";
    /// <summary>
    /// The buffer capacity and the size check both use this value, so HasExpectedSize refuses to
    /// send any payload whose written length differs from it.
    /// </summary>
    private const int MessageSize = ShovelMarkRules.HitPayloadBytes;

    // Shovel mark network message (v1): [networkObjectId ulong][point xyz float]
    // [normal xyz float][strike xyz float][surfaceIndex short][wallFamily byte].
    private static readonly NamedMessageLatch Latch = new NamedMessageLatch();

    /// <summary>
    /// Server-side Time.unscaledTime of each sender's last accepted mark, read by the interval
    /// check; cleared as a whole when ShouldClearSenderTable says so, and by Reset.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastAcceptedAt = new Dictionary<ulong, float>();
    /// <summary>
    /// One list is shared by every SendToClients call, so it is cleared before each fill.
    /// </summary>
    private static readonly List<ulong> Targets = new List<ulong>(8);
    /// <summary>
    /// Earliest unscaled time at which the next rejection line may print, which caps those lines at
    /// one per two seconds.
    /// </summary>
    private static float _nextRejectionLog;
    /// <summary>
    /// The same two-second throttle as for rejections, kept separately for malformed-message
    /// warnings.
    /// </summary>
    private static float _nextMalformedLog;
    /// <summary>
    /// Set after the first size-mismatch error, so that error is logged once. Reset leaves it set.
    /// </summary>
    private static bool _sizeMismatchLogged;

    // Named-message registration; the latch keeps arming idempotent.
    internal static void RegisterHandlers(CustomMessagingManager messaging)
    {
        // Registration is skipped when there is no messaging manager or when the latch refuses to
        // arm; if no NetworkManager exists, the shutdown flag passed to the latch is true.
        if (messaging == null || !Latch.TryArm(messaging, NetworkManager.Singleton?.ShutdownInProgress ?? true))
            return;
        try
        {
            messaging.RegisterNamedMessageHandler(MessageName, OnHitMessage);
            Plugin.Log?.LogInfo("[Y4NGZMelee] Shovel mark named-message handler registered.");
        }
        catch (Exception e)
        {
            // The latch is disarmed so it does not stay armed for a handler that was never
            // registered.
            Latch.Disarm();
            Plugin.Log?.LogWarning("[Y4NGZMelee] Shovel mark message handler registration failed: " + e.Message);
        }
    }

    /// <summary>
    /// Only the latch and the sender timestamps are cleared; the log throttles and the size flag
    /// keep their values.
    /// </summary>
    internal static void Reset()
    {
        Latch.Disarm();
        LastAcceptedAt.Clear();
    }

    /// <summary>
    /// Plays a blunt melee world impact at intensity 1 with the byte cast back to its family; the
    /// network paths pass a null collider.
    /// </summary>
    internal static void Draw(
        Vector3 point,
        Vector3 normal,
        Vector3 strike,
        short surfaceIndex,
        byte family,
        Collider collider)
    {
        WeaponImpactEffects.PlayResolvedWorldImpact(
            point,
            normal,
            collider,
            surfaceIndex,
            (WeaponWorldImpactFamily)family,
            WeaponWorldContactKind.MeleeBlunt,
            1f,
            strike,
            false);
    }

    internal static void Publish(
        ulong shovelNetworkObjectId,
        Vector3 point,
        Vector3 normal,
        Vector3 strike,
        short surfaceIndex,
        byte family)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
        // Nothing is sent when there is no manager or it is not listening.
        if (messaging == null || !manager.IsListening)
            return;

        // The temporary buffer is sized to exactly one payload and is disposed in the finally
        // block on every path, including the early return on a size mismatch.
        FastBufferWriter writer = new FastBufferWriter(MessageSize, Allocator.Temp);
        try
        {
            Write(writer, shovelNetworkObjectId, point.x, point.y, point.z,
                normal.x, normal.y, normal.z,
                strike.x, strike.y, strike.z,
                surfaceIndex, family);
            if (!HasExpectedSize(writer))
                return;
            // A host relays with its own id as the sender. A client sends only to the server,
            // which validates the message before relaying it.
            if (manager.IsServer)
                SendToClients(manager, messaging, writer, manager.LocalClientId);
            else
                messaging.SendNamedMessage(MessageName, NetworkManager.ServerClientId, writer);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Y4NGZMelee] Shovel mark publish failed: " + e.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void OnHitMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            // The reads follow the same order as Write. ReadValueSafe throws on a short buffer,
            // and the catch below logs that as malformed.
            reader.ReadValueSafe(out ulong shovelNetworkObjectId);
            reader.ReadValueSafe(out float px);
            reader.ReadValueSafe(out float py);
            reader.ReadValueSafe(out float pz);
            reader.ReadValueSafe(out float nx);
            reader.ReadValueSafe(out float ny);
            reader.ReadValueSafe(out float nz);
            reader.ReadValueSafe(out float sx);
            reader.ReadValueSafe(out float sy);
            reader.ReadValueSafe(out float sz);
            reader.ReadValueSafe(out short surfaceIndex);
            reader.ReadValueSafe(out byte family);

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
                return;
            StartOfRound startOfRound = StartOfRound.Instance;
            // surfaceCount is 0 when there is no round instance; it goes to Sanitize along with
            // surfaceIndex.
            int surfaceCount = startOfRound != null && startOfRound.footstepSurfaces != null
                ? startOfRound.footstepSurfaces.Length
                : 0;

            if (manager.IsServer)
            {
                // A listen-server host draws each shovel's own relay locally, so an echoed
                // self-message would double the mark.
                if (senderClientId == manager.LocalClientId)
                    return;
                ServerReceive(manager, senderClientId, shovelNetworkObjectId,
                    px, py, pz, nx, ny, nz, sx, sy, sz,
                    surfaceIndex, family, surfaceCount);
                return;
            }

            // On a client, any message whose sender is not the server id is logged and dropped.
            if (senderClientId != NetworkManager.ServerClientId)
            {
                LogRejected(senderClientId, "not from the server");
                return;
            }
            // With marks disabled, a client drops the message before cleaning or drawing it.
            if (!ShovelMarksEnabled())
                return;
            if (!ShovelMarkRules.Sanitize(ref px, ref py, ref pz,
                    ref nx, ref ny, ref nz,
                    ref sx, ref sy, ref sz,
                    ref surfaceIndex, ref family, surfaceCount))
            {
                LogMalformed(senderClientId, "non-finite point");
                return;
            }

            Draw(new Vector3(px, py, pz), new Vector3(nx, ny, nz), new Vector3(sx, sy, sz),
                surfaceIndex, family, null);
        }
        catch (Exception e)
        {
            LogMalformed(senderClientId, e.Message);
        }
    }

    private static void ServerReceive(
        NetworkManager manager,
        ulong senderClientId,
        ulong shovelNetworkObjectId,
        float px, float py, float pz,
        float nx, float ny, float nz,
        float sx, float sy, float sz,
        short surfaceIndex,
        byte family,
        int surfaceCount)
    {
        // An unknown or despawned object id, or one without a Shovel component, is dropped without
        // a log line.
        Shovel shovel = ResolveShovel(manager, shovelNetworkObjectId);
        if (shovel == null)
            return;
        // The sender must be the current owner of the shovel's NetworkObject.
        if (shovel.OwnerClientId != senderClientId)
        {
            LogRejected(senderClientId, "not the shovel's owner");
            return;
        }
        if (!ShovelMarkRules.Sanitize(ref px, ref py, ref pz,
                ref nx, ref ny, ref nz,
                ref sx, ref sy, ref sz,
                ref surfaceIndex, ref family, surfaceCount))
        {
            LogMalformed(senderClientId, "non-finite point");
            return;
        }

        // If no swinger or gameplay camera is found, the message is dropped without a log line.
        PlayerControllerB swinger = ResolveSwinger(shovel, senderClientId);
        Camera aim = swinger != null ? swinger.gameplayCamera : null;
        if (aim == null)
            return;
        Vector3 eye = aim.transform.position;
        // Reach is measured from the swinger's camera position as the server sees it, not from
        // anything in the payload.
        if (!ShovelMarkRules.IsWithinReach(px, py, pz, eye.x, eye.y, eye.z))
        {
            LogRejected(senderClientId, "point out of reach");
            return;
        }

        // Unscaled time keeps the interval independent of Time.timeScale.
        float now = Time.unscaledTime;
        bool hasLast = LastAcceptedAt.TryGetValue(senderClientId, out float lastAt);
        if (!ShovelMarkRules.IsIntervalElapsed(hasLast, lastAt, now))
        {
            LogRejected(senderClientId, "inside the relay interval");
            return;
        }
        // The clear check runs before the new entry is written, so the current sender is stored
        // again right after a clear.
        if (ShovelMarkRules.ShouldClearSenderTable(hasLast, LastAcceptedAt.Count))
            LastAcceptedAt.Clear();
        LastAcceptedAt[senderClientId] = now;

        // The setting gates only the host's own drawing; the relay below still runs when marks are
        // off.
        if (ShovelMarksEnabled())
        {
            Draw(new Vector3(px, py, pz), new Vector3(nx, ny, nz), new Vector3(sx, sy, sz),
                surfaceIndex, family, null);
        }

        CustomMessagingManager messaging = manager.CustomMessagingManager;
        if (messaging == null)
            return;
        FastBufferWriter writer = new FastBufferWriter(MessageSize, Allocator.Temp);
        try
        {
            // The cleaned values are written, not the raw ones that were received.
            Write(writer, shovelNetworkObjectId,
                px, py, pz, nx, ny, nz,
                sx, sy, sz, surfaceIndex, family);
            // The sender's id is passed so ShouldRelayTo can filter targets against it.
            if (HasExpectedSize(writer))
                SendToClients(manager, messaging, writer, senderClientId);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Y4NGZMelee] Shovel mark relay failed: " + e.Message);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static bool ShovelMarksEnabled()
    {
        return Plugin.WeaponsVanillaShovelMarks != null && Plugin.WeaponsVanillaShovelMarks.Value;
    }

    // Writer mirrors the byte order: ulong, float x9, short, byte (47 bytes).
    private static void Write(
        FastBufferWriter writer,
        ulong shovelNetworkObjectId,
        float px, float py, float pz,
        float nx, float ny, float nz,
        float sx, float sy, float sz,
        short surfaceIndex,
        byte family)
    {
        // Changing this order or any type breaks OnHitMessage, which reads the fields back in the
        // same sequence.
        writer.WriteValueSafe(ref shovelNetworkObjectId);
        writer.WriteValueSafe(ref px);
        writer.WriteValueSafe(ref py);
        writer.WriteValueSafe(ref pz);
        writer.WriteValueSafe(ref nx);
        writer.WriteValueSafe(ref ny);
        writer.WriteValueSafe(ref nz);
        writer.WriteValueSafe(ref sx);
        writer.WriteValueSafe(ref sy);
        writer.WriteValueSafe(ref sz);
        writer.WriteValueSafe(ref surfaceIndex);
        writer.WriteValueSafe(ref family);
    }

    // Relay to every connected client that the relay rules accept for this sender.
    private static void SendToClients(
        NetworkManager manager,
        CustomMessagingManager messaging,
        FastBufferWriter writer,
        ulong senderClientId)
    {
        Targets.Clear();
        IReadOnlyList<ulong> connected = manager.ConnectedClientsIds;
        for (int i = 0; i < connected.Count; i++)
        {
            ulong id = connected[i];
            // ShouldRelayTo decides for each connected id, given the sender and the server id.
            if (ShovelMarkRules.ShouldRelayTo(id, senderClientId, NetworkManager.ServerClientId))
                Targets.Add(id);
        }
        // No message is sent when no client qualifies.
        if (Targets.Count > 0)
            messaging.SendNamedMessage(MessageName, Targets, writer);
    }

    private static Shovel ResolveShovel(NetworkManager manager, ulong shovelNetworkObjectId)
    {
        NetworkSpawnManager spawns = manager.SpawnManager;
        if (spawns == null)
            return null;
        // Unity's == also treats a destroyed networkObject as null.
        if (!spawns.SpawnedObjects.TryGetValue(shovelNetworkObjectId, out NetworkObject networkObject) || networkObject == null)
            return null;
        return networkObject.GetComponent<Shovel>();
    }

    // Prefers the shovel's holder, then falls back to matching the sender's client id over
    // the round's player scripts.
    private static PlayerControllerB ResolveSwinger(Shovel shovel, ulong senderClientId)
    {
        // The holder is used only if its actualClientId matches the sender.
        PlayerControllerB held = shovel.playerHeldBy;
        if (held != null && held.actualClientId == senderClientId)
            return held;

        StartOfRound startOfRound = StartOfRound.Instance;
        PlayerControllerB[] players = startOfRound != null ? startOfRound.allPlayerScripts : null;
        if (players == null)
            return null;

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            // The fallback also requires the player to be controlled, which skips unused player
            // slots.
            if (player != null && player.isPlayerControlled && player.actualClientId == senderClientId)
                return player;
        }

        return null;
    }

    private static bool HasExpectedSize(FastBufferWriter writer)
    {
        int length = writer.Length;
        if (length == MessageSize)
            return true;
        // Example: if Write produced 46 bytes, one error is logged and every later mismatch
        // returns false silently.
        if (!_sizeMismatchLogged)
        {
            _sizeMismatchLogged = true;
            Plugin.Log?.LogError("[Y4NGZMelee] Shovel mark payload is " + length + " bytes, expected " + MessageSize + "; not sent.");
        }
        return false;
    }

    private static void LogRejected(ulong senderClientId, string reason)
    {
        // Example: a rejection at t=10 prints and pushes the gate to 12, so a second rejection at
        // t=11 is dropped and one at t=12 prints.
        if (Time.unscaledTime < _nextRejectionLog)
            return;
        _nextRejectionLog = Time.unscaledTime + 2f;
        Plugin.Log?.LogMessage("[Y4NGZMelee] Rejected shovel mark from sender=" + senderClientId + ": " + reason);
    }

    private static void LogMalformed(ulong senderClientId, string detail)
    {
        // Malformed messages use their own gate, so a flood of rejections cannot hide them.
        if (Time.unscaledTime < _nextMalformedLog)
            return;
        _nextMalformedLog = Time.unscaledTime + 2f;
        Plugin.Log?.LogWarning("[Y4NGZMelee] Malformed shovel mark message from " + senderClientId + ": " + detail);
    }
}
