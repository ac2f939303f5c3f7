/*
 * Carries native weapon shots, magazine/safety/reload snapshots and reload animations between
 * machines as Netcode named messages. A client sends each event only to the server, while the host
 * sends to every client. On receipt the host rejects events from anyone but the weapon object's
 * owner, then relays the accepted event to every other client. Each machine then applies the event
 * to the weapon's CyviMexBase, or, for authoritative state only, to a CyviMexItem.
 * RegisterHandlers must run against each session's messaging manager, and Reset disarms the latch
 * so the next session registers again.
 */
using System;
using BetterArmory;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Keeps native weapons synchronised without LethalNetworkAPI.
///
/// Three events are carried as compact named messages:
/// the play-vocabulary shot (enough to reproduce one pellet spread on a remote client),
/// the magazine/safety/reload snapshot after every fire and reload-cancel,
/// and the native reload animation.
///
/// Host relays each received event to every other client, so other machines
/// never fire from their own stale local view.
/// </summary>
internal static class CyviMexNet
{
    private const string ShotMessage = "ZENRIRIX_Weapon_Shot_v3";
    private const string StateMessage = "ZENRIRIX_Weapon_State_v2";
    private const string ReloadMessage = "ZENRIRIX_Weapon_Reload_v3";
    /// <summary>
    /// Guards this channel's three handlers: IsArmed is read before TryArm to tell a
    /// re-registration apart, a false TryArm skips registering, and Disarm runs on registration
    /// failure and on Reset so a later RegisterHandlers call installs them again.
    /// </summary>
    private static readonly NamedMessageLatch Latch = new NamedMessageLatch();

    /// <summary>
    /// Fixed shot size: weapon id ulong 8, shot id 4, origin and forward three floats each 12 + 12,
    /// spread, range and damage floats 4 each, and one flags byte, so 49 bytes in the order
    /// PublishShot writes them.
    /// </summary>
    private const int ShotPayloadBytes = 8 + 4 + 12 + 12 + 4 + 4 + 4 + 1;
    /// <summary>
    /// State size: weapon id 8, magazine int 4, then safety, reloading and authoritative as one
    /// byte each, so 15 bytes.
    /// </summary>
    private const int StatePayloadBytes = 8 + 4 + 1 + 1 + 1;
    /// <summary>
    /// Reload size: weapon id 8, starting byte 1, magazine int 4, duration float 4, rounds byte 1
    /// and flags byte 1, so 19 bytes.
    /// </summary>
    private const int ReloadPayloadBytes = 8 + 1 + 4 + 4 + 1 + 1;
    private const byte ReloadFlagWasEmpty = 0x01;
    /// <summary>
    /// Mask of every reload flag this build understands; the receiver ANDs incoming flags with it,
    /// so unknown bits are neither relayed nor applied.
    /// </summary>
    private const byte ReloadKnownFlags = ReloadFlagWasEmpty;
    /// <summary>
    /// Unscaled time before which ownership rejections are not logged again; rejection itself is
    /// never throttled.
    /// </summary>
    private static float _nextSenderRejectionLog;

    /// <summary>Registers network handlers when BetterArmory's custom-message manager is ready.</summary>
    internal static void RegisterHandlers()
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager?.CustomMessagingManager;
        // Sibling channels get the manager first and are handed it even when null; they run before
        // the latch check, so they are called even when this channel is already armed.
        RocketNet.RegisterHandlers(messaging);
        ChainsawNet.RegisterHandlers(messaging);
        MeleeSwingNet.RegisterHandlers(messaging);
        ShovelNet.RegisterHandlers(messaging);
        ExtinguisherNet.RegisterHandlers(messaging);
        ExtinguisherSlowNet.RegisterHandlers(messaging);
        ExtinguisherBlindNet.RegisterHandlers(messaging);
        HitConfirmNet.RegisterHandlers(messaging);
        WallMountNet.RegisterHandlers(messaging);
        ExternalWeapons.InvokeNetHandlers(messaging);
        // Read before TryArm changes the latch, so the log below can say whether this is a
        // re-registration on a new manager.
        bool reinstall = Latch.IsArmed;
        // Without a messaging manager, or when the latch refuses, nothing is registered here; the
        // shutdown flag is passed through to that decision.
        if (messaging == null || !Latch.TryArm(messaging, manager.ShutdownInProgress)) return;
        try
        {
            // Handler names must match on every machine, because Send and Relay address messages
            // by these same strings.
            messaging.RegisterNamedMessageHandler(ShotMessage, OnShotMessage);
            messaging.RegisterNamedMessageHandler(StateMessage, OnStateMessage);
            messaging.RegisterNamedMessageHandler(ReloadMessage, OnReloadMessage);
            Plugin.Log?.LogInfo(reinstall
                ? "[ZENRIRIXNative] Weapon named-message handlers re-registered on a new session's messaging manager."
                : "[ZENRIRIXNative] Weapon named-message handlers registered.");
        }
        catch (Exception ex)
        {
            // Disarming lets a later RegisterHandlers call retry instead of treating the failed
            // attempt as installed.
            Latch.Disarm();
            // Logged at most once per round, so repeated hooks that fail do not flood the log.
            if (LogGate.Once("BetterArmory.WeaponNet.register", LogScope.Round))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Weapon named-message handler registration failed: {ex.Message}; " +
                                       "native weapon shots, magazines and reloads from other players are not received " +
                                       "until a later hook registers them; check for a Netcode error before this line.");
        }
    }

    /// <summary>Disarms the handler latch and resets the other weapon message channels.</summary>
    internal static void Reset()
    {
        // Only this channel uses the latch; the sibling channels are reset through their own Reset
        // calls.
        Latch.Disarm();
        MeleeSwingNet.Reset();
        ShovelNet.Reset();
        ExtinguisherNet.Reset();
        ExtinguisherSlowNet.Reset();
        ExtinguisherBlindNet.Reset();
        HitConfirmNet.Reset();
        WallMountNet.Reset();
    }

    /// <summary>
    /// Accepts authoritative state, shot, and reload events only from the player stored as
    /// owner of the addressed weapon object. This prevents another client from forging
    /// that weapon's magazine, shots, or reload state.
    /// </summary>
    private static bool ServerRejectsSender(NetworkManager manager, ulong senderClientId, ulong weaponNetworkObjectId, string message)
    {
        // Only the host checks ownership; clients accept what the host relays, and the host's own
        // events pass without a lookup.
        if (manager == null || !manager.IsServer || senderClientId == manager.LocalClientId)
            return false;
        NetworkObject weaponNetworkObject = null;
        // A weapon id that is not spawned leaves the object null, so the event is rejected and the
        // log shows owner=none.
        manager.SpawnManager?.SpawnedObjects.TryGetValue(weaponNetworkObjectId, out weaponNetworkObject);
        if (weaponNetworkObject != null && weaponNetworkObject.OwnerClientId == senderClientId)
            return false;
        // At most one rejection line per two seconds.
        if (Time.unscaledTime >= _nextSenderRejectionLog)
        {
            _nextSenderRejectionLog = Time.unscaledTime + 2f;
            Plugin.Log?.LogMessage($"[ArmoryOwnership] rejected {message} sender={senderClientId} weapon={weaponNetworkObjectId} " +
                $"owner={(weaponNetworkObject != null ? weaponNetworkObject.OwnerClientId.ToString() : "none")}");
        }
        return true;
    }

    /// <summary>Publishes one play-vocabulary shot from the client machine that owns the event.</summary>
    internal static void PublishShot(ulong weaponNetworkObjectId, uint shotId, Vector3 origin, Vector3 forward,
                                     float spreadDegrees, LguShotModifiers lgu)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager?.CustomMessagingManager;
        // With no messaging manager the shot is dropped silently, so other machines never see it.
        if (messaging == null) return;

        using FastBufferWriter writer = new FastBufferWriter(ShotPayloadBytes, Allocator.Temp);
        try
        {
            // Write order must match the reads in OnShotMessage and the relay callback there; any
            // mismatch shifts every later field.
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(shotId);
            writer.WriteValueSafe(origin.x); writer.WriteValueSafe(origin.y); writer.WriteValueSafe(origin.z);
            writer.WriteValueSafe(forward.x); writer.WriteValueSafe(forward.y); writer.WriteValueSafe(forward.z);
            writer.WriteValueSafe(spreadDegrees);
            writer.WriteValueSafe(lgu.RangeMultiplier);
            writer.WriteValueSafe(lgu.DamageMultiplier);
            writer.WriteValueSafe(lgu.Flags);
            // Send picks broadcast or host-only delivery from whether this machine is the server.
            Send(messaging, manager, ShotMessage, writer);
        }
        catch (Exception ex)
        {
            // Failures are logged at most once per 30 seconds per key.
            if (LogGate.Every("BetterArmory.WeaponNet.publish.shot", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Shot publish for weapon {weaponNetworkObjectId} failed: {ex.Message}; " +
                                       "other players do not see or resolve this shot; check the lobby connection.");
        }
    }

    /// <summary>Reproduces a remote client's shot with the shared play vocabulary.</summary>
    private static void OnShotMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            // The whole payload is read before the ownership check, because that check needs the
            // weapon id carried in it.
            reader.ReadValueSafe(out ulong weaponNetworkObjectId);
            reader.ReadValueSafe(out uint shotId);
            reader.ReadValueSafe(out float ox); reader.ReadValueSafe(out float oy); reader.ReadValueSafe(out float oz);
            reader.ReadValueSafe(out float fx); reader.ReadValueSafe(out float fy); reader.ReadValueSafe(out float fz);
            reader.ReadValueSafe(out float spreadDegrees);
            reader.ReadValueSafe(out float lguRange);
            reader.ReadValueSafe(out float lguDamage);
            reader.ReadValueSafe(out byte lguFlags);

            NetworkManager manager = NetworkManager.Singleton;
            if (ServerRejectsSender(manager, senderClientId, weaponNetworkObjectId, "shot")) return;

            Vector3 origin = new Vector3(ox, oy, oz);
            Vector3 forward = new Vector3(fx, fy, fz);
            // Modifiers are sanitized before use, so relayed and locally applied shots both carry
            // the sanitized range, damage and flags, while origin, forward and spread pass through
            // as read.
            LguShotModifiers lgu = new LguShotModifiers { RangeMultiplier = lguRange, DamageMultiplier = lguDamage, Flags = lguFlags }.Sanitized();
            // Only the host relays, and only events from other clients; the host's own shots were
            // already broadcast by Send.
            if (manager != null && manager.IsServer && senderClientId != manager.LocalClientId)
            {
                Relay(manager, ShotMessage, ShotPayloadBytes, w => {
                    w.WriteValueSafe(weaponNetworkObjectId); w.WriteValueSafe(shotId);
                    w.WriteValueSafe(ox); w.WriteValueSafe(oy); w.WriteValueSafe(oz);
                    w.WriteValueSafe(fx); w.WriteValueSafe(fy); w.WriteValueSafe(fz);
                    w.WriteValueSafe(spreadDegrees);
                    w.WriteValueSafe(lgu.RangeMultiplier); w.WriteValueSafe(lgu.DamageMultiplier); w.WriteValueSafe(lgu.Flags);
                }, senderClientId);
            }

            // The weapon is resolved after relaying, so a weapon this machine cannot find is still
            // forwarded to the others but not reproduced here.
            CyviMexBase resolved = Resolve(weaponNetworkObjectId);
            if (resolved != null)
                resolved.OnRemoteShot(shotId, origin, forward, spreadDegrees, lgu);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.WeaponNet.receive.shot", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Shot message from client {senderClientId} failed: {ex.Message}; " +
                                       "this machine drops that shot; check that every player runs the same Better Armory version.");
        }
    }

    /// <summary>
    /// Publishes the weapon's current authoritative magazine, safety and reload state.
    /// This is the non-fire half of movable firearm synchronisation: every native fire and
    /// reload-cancel moves only this small message once, never a replicated timer every frame.
    /// </summary>
    internal static void PublishState(ulong weaponNetworkObjectId, int magazine, bool safetyOn, bool reloading,
        bool authoritative = false)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager?.CustomMessagingManager;
        if (messaging == null)
            return;
        // Only the server may mark a snapshot authoritative; a client's request for it is cleared
        // before writing.
        if (authoritative && !manager.IsServer)
            authoritative = false;
        using FastBufferWriter writer = new FastBufferWriter(StatePayloadBytes, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            writer.WriteValueSafe(magazine);
            // Booleans travel as 0 or 1 bytes; the receiver treats any non-zero byte as true.
            byte safety = (byte)(safetyOn ? 1 : 0);
            writer.WriteValueSafe(safety);
            byte reload = (byte)(reloading ? 1 : 0);
            writer.WriteValueSafe(reload);
            byte flags = (byte)(authoritative ? 1 : 0);
            writer.WriteValueSafe(flags);
            Send(messaging, manager, StateMessage, writer);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.WeaponNet.publish.state", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] State publish for weapon {weaponNetworkObjectId} failed: {ex.Message}; " +
                                       "other players keep their last magazine and safety for it; check the lobby connection.");
        }
    }

    /// <summary>Applies a remote client's native weapon magazine and safety.</summary>
    private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong weaponNetworkObjectId);
            reader.ReadValueSafe(out int magazine);
            reader.ReadValueSafe(out byte safety);
            reader.ReadValueSafe(out byte reloading);
            reader.ReadValueSafe(out byte authoritativeFlag);

            NetworkManager manager = NetworkManager.Singleton;
            if (ServerRejectsSender(manager, senderClientId, weaponNetworkObjectId, "state"))
                return;

            // Resolved before relaying so the host can gate the magazine count against its own
            // copy of the weapon.
            CyviMexBase resolved = Resolve(weaponNetworkObjectId);
            if (manager != null && manager.IsServer && senderClientId != manager.LocalClientId)
            {
                // The host replaces the sender's magazine with the value WeaponReloadGate accepts,
                // given the weapon's CanReload and the host's current magazine; other clients and
                // the host itself then use that value.
                if (resolved != null && resolved.Config != null)
                    magazine = WeaponReloadGate.AcceptIncomingMagazine(
                        resolved.Config.CanReload, resolved.Magazine, magazine);
                // State that came from a client is never passed on as authoritative, whatever flag
                // it carried.
                authoritativeFlag = 0;
                Relay(manager, StateMessage, StatePayloadBytes, w => {
                    w.WriteValueSafe(weaponNetworkObjectId);
                    w.WriteValueSafe(magazine);
                    w.WriteValueSafe(safety);
                    w.WriteValueSafe(reloading);
                    w.WriteValueSafe(authoritativeFlag);
                }, senderClientId);
            }

            // A state message whose sender is the host itself is not applied again on the host.
            bool localHostEcho = manager != null && manager.IsServer && senderClientId == manager.LocalClientId;
            if (resolved != null)
            {
                // CyviMexBase weapons take both authoritative and ordinary snapshots;
                // OnRemoteState receives the flag to decide.
                if (!localHostEcho)
                    resolved.OnRemoteState(magazine, safety != 0, reloading != 0, authoritativeFlag != 0);
                return;
            }

            // Items resolved as CyviMexItem only take authoritative snapshots;
            // non-authoritative client state is ignored for them.
            if (!localHostEcho && authoritativeFlag != 0)
                ResolveLegacy(weaponNetworkObjectId)?.ApplyAuthoritativeMagazine(magazine, safety != 0);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.WeaponNet.receive.state", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] State message from client {senderClientId} failed: {ex.Message}; " +
                                       "this machine keeps its last magazine and safety for that weapon; check that every player runs the same Better Armory version.");
        }
    }

    /// <summary>
    /// Publishes the native reload animation start or early-cancel.
    /// </summary>
    internal static void PublishReload(ulong weaponNetworkObjectId, bool starting, int magazineAfter, float durationScale,
        int roundsDrawn, bool wasEmpty)
    {
        NetworkManager manager = NetworkManager.Singleton;
        CustomMessagingManager messaging = manager?.CustomMessagingManager;
        if (messaging == null) return;

        using FastBufferWriter writer = new FastBufferWriter(ReloadPayloadBytes, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(weaponNetworkObjectId);
            // Starting is sent as one byte, 1 for a reload start and 0 for an early cancel.
            byte starting01 = starting ? (byte)1 : (byte)0;
            writer.WriteValueSafe(starting01);
            writer.WriteValueSafe(magazineAfter);
            writer.WriteValueSafe(durationScale);
            // Rounds drawn must fit one byte: 300 is sent as 255 and -2 as 0.
            writer.WriteValueSafe((byte)Mathf.Clamp(roundsDrawn, 0, byte.MaxValue));
            byte flags = wasEmpty ? ReloadFlagWasEmpty : (byte)0;
            writer.WriteValueSafe(flags);
            Send(messaging, manager, ReloadMessage, writer);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.WeaponNet.publish.reload", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Reload publish for weapon {weaponNetworkObjectId} failed: {ex.Message}; " +
                                       "other players do not play this reload; check the lobby connection.");
        }
    }

    /// <summary>Applies a remote native reload event.</summary>
    private static void OnReloadMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong weaponNetworkObjectId);
            reader.ReadValueSafe(out byte starting);
            reader.ReadValueSafe(out int magazineAfter);
            reader.ReadValueSafe(out float durationScale);
            reader.ReadValueSafe(out byte roundsDrawn);
            reader.ReadValueSafe(out byte flags);

            // The duration scale is sanitized before relaying, so other clients receive the same
            // value this machine applies.
            durationScale = LguFirearmMath.SanitizeDurationScale(durationScale);
            // Unknown bits are cleared, e.g. 0x05 becomes 0x01.
            flags &= ReloadKnownFlags;
            NetworkManager manager = NetworkManager.Singleton;
            if (ServerRejectsSender(manager, senderClientId, weaponNetworkObjectId, "reload")) return;

            CyviMexBase resolved = Resolve(weaponNetworkObjectId);
            if (manager != null && manager.IsServer && senderClientId != manager.LocalClientId)
            {
                // When the host's weapon config refuses reload messages, the event is dropped here
                // and is neither relayed nor applied; an unresolved weapon still passes through to
                // relay.
                if (resolved != null && resolved.Config != null &&
                    !WeaponReloadGate.HostAcceptsReloadMessage(resolved.Config.CanReload))
                    return;
                Relay(manager, ReloadMessage, ReloadPayloadBytes, w => {
                    w.WriteValueSafe(weaponNetworkObjectId);
                    w.WriteValueSafe(starting);
                    w.WriteValueSafe(magazineAfter);
                    w.WriteValueSafe(durationScale);
                    w.WriteValueSafe(roundsDrawn);
                    w.WriteValueSafe(flags);
                }, senderClientId);
            }

            // OnRemoteReload receives the wasEmpty bit decoded from the sanitized flags.
            if (resolved != null)
                resolved.OnRemoteReload(starting != 0, magazineAfter, durationScale, roundsDrawn,
                    (flags & ReloadFlagWasEmpty) != 0);
        }
        catch (Exception ex)
        {
            if (LogGate.Every("BetterArmory.WeaponNet.receive.reload", 30d))
                Plugin.Log?.LogWarning($"[ZENRIRIXNative] Reload message from client {senderClientId} failed: {ex.Message}; " +
                                       "this machine does not play that reload; check that every player runs the same Better Armory version.");
        }
    }

    /// <summary>Sends a compact message from this machine to the authoritative peer.</summary>
    private static void Send(CustomMessagingManager messaging, NetworkManager manager,
                             string message, FastBufferWriter writer)
    {
        // The server broadcasts to all clients, and a client addresses only the server, which
        // relays; ReliableSequenced delivery keeps each machine's messages in order.
        if (manager.IsServer)
            messaging.SendNamedMessageToAll(message, writer, NetworkDelivery.ReliableSequenced);
        else
            messaging.SendNamedMessage(message, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>Re-sends a host-received weapon event to every client except the original sender.</summary>
    private static void Relay(NetworkManager manager, string message, int payloadBytes,
                              Action<FastBufferWriter> write, ulong excludeClientId)
    {
        CustomMessagingManager messaging = manager.CustomMessagingManager;
        if (messaging == null) return;
        // The original sender and the host itself are skipped, so neither receives its own event
        // back.
        foreach (ulong clientId in manager.ConnectedClientsIds)
        {
            if (clientId == excludeClientId || clientId == manager.LocalClientId)
                continue;
            using FastBufferWriter relay = new FastBufferWriter(payloadBytes, Allocator.Temp);
            try
            {
                write(relay);
                messaging.SendNamedMessage(message, clientId, relay, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                // The throttle key includes the message name, so each message type is throttled
                // separately.
                if (LogGate.Every("BetterArmory.WeaponNet.relay:" + message, 30d))
                    Plugin.Log?.LogWarning($"[ZENRIRIXNative] Relaying {message} to client {clientId} failed: {ex.Message}; " +
                                           "that client misses this weapon event; check the lobby connection.");
            }
        }
    }

    private static CyviMexBase Resolve(ulong weaponNetworkObjectId)
    {
        // Looks up the spawned network object by id and returns its CyviMexBase, which callers
        // treat as absent when null.
        return WeaponMessageChannel.ResolveSpawned<CyviMexBase>(weaponNetworkObjectId);
    }

    private static CyviMexItem ResolveLegacy(ulong weaponNetworkObjectId)
    {
        // Same lookup, for weapons carrying CyviMexItem, used only for authoritative state.
        return WeaponMessageChannel.ResolveSpawned<CyviMexItem>(weaponNetworkObjectId);
    }

    /// <summary>
    /// Derives a deterministic shot seed from the weapon's network id and the shot counter.
    /// Both ends compute the same value, so the spread pattern is reproducible.
    /// </summary>
    internal static uint DeriveSeed(ulong weaponNetworkObjectId, uint shotId)
    {
        // Arithmetic wraps modulo 2^32, as the hash requires, instead of throwing in a checked
        // context.
        unchecked
        {
            // Starts from the 32-bit offset basis; each step XORs in 32 bits and multiplies by the
            // 32-bit FNV prime.
            uint h = 2166136261u;                       // FNV-1a
            // The 64-bit id is folded in as its low 32 bits and then its high 32 bits, so ids
            // differing only in the high half still give different inputs.
            h = (h ^ (uint)weaponNetworkObjectId) * 16777619u;
            h = (h ^ (uint)(weaponNetworkObjectId >> 32)) * 16777619u;
            h = (h ^ shotId) * 16777619u;
            // A zero hash is replaced by 1, so the returned seed is never zero.
            return h == 0 ? 1u : h;
        }
    }
}
