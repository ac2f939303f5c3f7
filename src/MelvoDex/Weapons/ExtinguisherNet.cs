/*
 * Carries the Extinguisher's network traffic and holds the small per-id timing tables the weapon
 * code uses. A non-host owner sends Use (spray on or off, plus origin and direction) and Aim
 * (origin and direction) to the server. The server checks each payload's length and float values,
 * finds the ExtinguisherStreamDriver by network object id, and passes the input on. The host
 * publishes the driver's stream state to every client, and each client checks it, runs it through
 * ExtinguisherRules.SanitizeSnapshot and hands it to its own driver. The slow, douse and blind
 * tables are plain dictionaries keyed by enemy networkObjectId or clientId, with expiries compared
 * against a caller-supplied "now".
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Owner -> server stream input: Use over reliable sequenced, Aim over
    // unreliable sequenced. Neither carries per-packet logging. Both handlers
    // register on every peer, while the send side only ever fires on a
    // non-host owner.
    internal static class ExtinguisherNet
    {
        private const string LogPrefix = "[Extinguisher] ";
        private const byte SprayingFlag = 1;
        /// <summary>
        /// Handlers are registered and messages sent by these names, so every peer must use the
        /// same three strings.
        /// </summary>
        private const string UseMessageName = "ZENRIRIX_Extinguisher_Use_v1";
        private const string AimMessageName = "ZENRIRIX_Extinguisher_Aim_v1";
        private const string StateMessageName = "ZENRIRIX_Extinguisher_State_v1";
        /// <summary>
        /// 8-byte object id, 1 flag byte and two 12-byte vectors: 8 + 1 + 12 + 12 = 33.
        /// </summary>
        private const int UsePayloadSize = 33;
        /// <summary>
        /// Same layout as Use without the flag byte: 8 + 12 + 12 = 32.
        /// </summary>
        private const int AimPayloadSize = 32;
        /// <summary>
        /// 8-byte id, 2-byte ushort charge, 1 flag byte and six 4-byte floats: 8 + 2 + 1 + 24 = 35.
        /// </summary>
        private const int StatePayloadSize = 35;
        /// <summary>
        /// Upper bound for the published charge, and well inside the ushort range it is encoded in.
        /// </summary>
        private const int ChargeMaxUnits = 1000;
        /// <summary>
        /// One channel serves all three message kinds for registration, payload size checks, sender
        /// checks and malformed-message logging.
        /// </summary>
        private static readonly WeaponMessageChannel Channel = new WeaponMessageChannel(
            "BetterArmory.ExtinguisherNet", LogPrefix, "malformed {0} message");

        internal static void RegisterHandlers(CustomMessagingManager messaging)
        {
            // All three handlers are registered on every peer, and each handler checks the local
            // role itself before acting.
            Channel.Register(messaging, "weapon message handler registration failed: ", delegate(CustomMessagingManager m)
            {
                m.RegisterNamedMessageHandler(UseMessageName, OnUseMessage);
                m.RegisterNamedMessageHandler(AimMessageName, OnAimMessage);
                m.RegisterNamedMessageHandler(StateMessageName, OnStateMessage);
                Plugin.Log?.LogInfo(LogPrefix + "weapon named-message handlers registered.");
            });
        }

        internal static void Reset()
        {
            Channel.Reset();
        }

        internal static void SendUse(CyviMexBase weapon, bool spraying, Vector3 origin, Vector3 direction)
        {
            NetworkManager net = NetworkManager.Singleton;
            CustomMessagingManager messaging = net != null ? net.CustomMessagingManager : null;
            // No send happens on the server, before messaging exists, or for a weapon that is not
            // spawned, because the payload identifies the weapon by its NetworkObjectId.
            if (messaging == null || net.IsServer || weapon == null || !weapon.IsSpawned)
            {
                return;
            }
            // The buffer is sized to the exact payload, and the finally block disposes it on every
            // path, including the early return inside the try.
            FastBufferWriter writer = new FastBufferWriter(UsePayloadSize, Allocator.Temp);
            try
            {
                ulong networkObjectId = weapon.NetworkObjectId;
                writer.WriteValueSafe(networkObjectId);
                byte flags = spraying ? SprayingFlag : (byte)0;
                writer.WriteValueSafe(flags);
                WriteVector(ref writer, origin);
                WriteVector(ref writer, direction);
                // If the writer did not end at exactly 33 bytes, the message is dropped and not
                // sent with a wrong layout.
                if (!Channel.HasExpectedSize(writer, UsePayloadSize, "use"))
                {
                    return;
                }
                // Reliable sequenced delivery keeps a press or release from being lost or applied
                // out of order.
                messaging.SendNamedMessage(UseMessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                // Failures are logged through LogGate under a key for this path alone, so a
                // repeating failure does not flood the log.
                if (LogGate.Every("BetterArmory.ExtinguisherNet.send.use", 30.0))
                {
                    Plugin.Log?.LogWarning(LogPrefix + "use send failed: " + ex.Message);
                }
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnUseMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                // Only the server acts, and a message that reports the server's own client id is
                // ignored.
                if (net == null || !net.IsServer || senderClientId == net.LocalClientId)
                {
                    return;
                }
                // Reserving all 33 bytes up front means the unchecked ReadValue calls below cannot
                // run past the buffer; a shorter payload is logged and dropped.
                if (!reader.TryBeginRead(UsePayloadSize))
                {
                    Channel.LogMalformed("use", senderClientId, "short payload");
                    return;
                }
                ulong networkObjectId;
                reader.ReadValue(out networkObjectId);
                byte flags;
                reader.ReadValue(out flags);
                Vector3 origin = ReadVector(ref reader);
                Vector3 direction = ReadVector(ref reader);
                // Any nonzero flag byte counts as spraying here, while the state handler tests
                // only the SprayingFlag bit.
                bool spraying = flags != 0;
                // A released stream (spraying flag clear) carries no axis, so
                // non-finite junk there is tolerated rather than dropped.
                if (!IsFinite(origin) || !IsFinite(direction))
                {
                    if (spraying)
                    {
                        Channel.LogMalformed("use", senderClientId, "non-finite value");
                        return;
                    }
                    // Zeroing the vectors lets a release with junk vectors still reach the driver,
                    // so the stream can stop.
                    origin = Vector3.zero;
                    direction = Vector3.zero;
                }
                // An id that does not resolve to a spawned driver gives null, and the message is
                // then dropped without logging.
                ExtinguisherStreamDriver driver = WeaponMessageChannel.ResolveSpawned<ExtinguisherStreamDriver>(networkObjectId);
                if (driver != null)
                {
                    driver.ServerOnUse(senderClientId, spraying, origin, direction);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading or from the driver call is logged as a malformed
                // message and does not leave the handler.
                Channel.LogMalformed("use", senderClientId, ex.Message);
            }
        }

        internal static void SendAim(CyviMexBase weapon, Vector3 origin, Vector3 direction)
        {
            NetworkManager net = NetworkManager.Singleton;
            CustomMessagingManager messaging = net != null ? net.CustomMessagingManager : null;
            if (messaging == null || net.IsServer || weapon == null || !weapon.IsSpawned)
            {
                return;
            }
            FastBufferWriter writer = new FastBufferWriter(AimPayloadSize, Allocator.Temp);
            try
            {
                ulong networkObjectId = weapon.NetworkObjectId;
                writer.WriteValueSafe(networkObjectId);
                WriteVector(ref writer, origin);
                WriteVector(ref writer, direction);
                if (!Channel.HasExpectedSize(writer, AimPayloadSize, "aim"))
                {
                    return;
                }
                // Unreliable sequenced delivery may lose aim samples or drop late ones, which
                // suits input that is resent continually.
                messaging.SendNamedMessage(AimMessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.UnreliableSequenced);
            }
            catch (Exception ex)
            {
                if (LogGate.Every("BetterArmory.ExtinguisherNet.send.aim", 30.0))
                {
                    Plugin.Log?.LogWarning(LogPrefix + "aim send failed: " + ex.Message);
                }
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnAimMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                if (net == null || !net.IsServer || senderClientId == net.LocalClientId)
                {
                    return;
                }
                if (!reader.TryBeginRead(AimPayloadSize))
                {
                    Channel.LogMalformed("aim", senderClientId, "short payload");
                    return;
                }
                ulong networkObjectId;
                reader.ReadValue(out networkObjectId);
                Vector3 origin = ReadVector(ref reader);
                Vector3 direction = ReadVector(ref reader);
                // Aim has no released state, so any non-finite component rejects the whole
                // message.
                if (!IsFinite(origin) || !IsFinite(direction))
                {
                    Channel.LogMalformed("aim", senderClientId, "non-finite value");
                    return;
                }
                ExtinguisherStreamDriver driver = WeaponMessageChannel.ResolveSpawned<ExtinguisherStreamDriver>(networkObjectId);
                if (driver != null)
                {
                    driver.ServerOnAim(senderClientId, origin, direction);
                }
            }
            catch (Exception ex)
            {
                Channel.LogMalformed("aim", senderClientId, ex.Message);
            }
        }

        // Host-only broadcast of the turret's published stream state. The
        // charge is clamped to the valid range before it goes on the wire.
        internal static void PublishState(ExtinguisherStreamDriver driver)
        {
            NetworkManager net = NetworkManager.Singleton;
            CustomMessagingManager messaging = net != null ? net.CustomMessagingManager : null;
            // Only the server publishes; clients receive through OnStateMessage.
            if (messaging == null || !net.IsServer || driver == null)
            {
                return;
            }
            ulong networkObjectId;
            ExtinguisherSnapshot state;
            // The driver decides whether there is anything to publish; when there is not, nothing
            // is sent.
            if (!driver.TryGetPublishedState(out networkObjectId, out state))
            {
                return;
            }
            // Clamped before the ushort cast so the value cannot wrap: -5 is sent as 0 and 1500 as
            // 1000.
            int chargeUnits = state.ChargeUnits;
            if (chargeUnits < 0)
            {
                chargeUnits = 0;
            }
            else if (chargeUnits > ChargeMaxUnits)
            {
                chargeUnits = ChargeMaxUnits;
            }
            FastBufferWriter writer = new FastBufferWriter(StatePayloadSize, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(networkObjectId);
                ushort encodedCharge = (ushort)chargeUnits;
                writer.WriteValueSafe(encodedCharge);
                byte flags = state.Spraying ? SprayingFlag : (byte)0;
                writer.WriteValueSafe(flags);
                // Components are written in the order X, Y, Z for origin and then for direction,
                // the same order OnStateMessage reads them back in.
                writer.WriteValueSafe(state.Origin.X);
                writer.WriteValueSafe(state.Origin.Y);
                writer.WriteValueSafe(state.Origin.Z);
                writer.WriteValueSafe(state.Direction.X);
                writer.WriteValueSafe(state.Direction.Y);
                writer.WriteValueSafe(state.Direction.Z);
                if (!Channel.HasExpectedSize(writer, StatePayloadSize, "state"))
                {
                    return;
                }
                // Goes to every client; any copy that reaches the server is dropped by the
                // IsServer check in OnStateMessage.
                messaging.SendNamedMessageToAll(StateMessageName, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                if (LogGate.Every("BetterArmory.ExtinguisherNet.publish.state", 30.0))
                {
                    Plugin.Log?.LogWarning(LogPrefix + "state publish failed: " + ex.Message);
                }
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The channel's sender check for state runs before any role or payload check.
                if (Channel.RejectsSender(senderClientId, "state"))
                {
                    return;
                }
                NetworkManager net = NetworkManager.Singleton;
                // Only non-host clients apply published state.
                if (net == null || net.IsServer)
                {
                    return;
                }
                // Reserves all 35 bytes so the nine reads below stay in bounds.
                if (!reader.TryBeginRead(StatePayloadSize))
                {
                    Channel.LogMalformed("state", senderClientId, "short payload");
                    return;
                }
                ulong networkObjectId;
                reader.ReadValue(out networkObjectId);
                ushort chargeUnits;
                reader.ReadValue(out chargeUnits);
                byte flags;
                reader.ReadValue(out flags);
                float originX; float originY; float originZ; float dirX; float dirY; float dirZ;
                reader.ReadValue(out originX);
                reader.ReadValue(out originY);
                reader.ReadValue(out originZ);
                reader.ReadValue(out dirX);
                reader.ReadValue(out dirY);
                reader.ReadValue(out dirZ);
                // Charge arrives as a raw ushort and is not range-checked here; the snapshot goes
                // through SanitizeSnapshot before the driver sees it.
                ExtinguisherSnapshot snapshot = new ExtinguisherSnapshot
                {
                    ChargeUnits = chargeUnits,
                    Spraying = (flags & SprayingFlag) != 0,
                    Origin = new ExtinguisherVec3(originX, originY, originZ),
                    Direction = new ExtinguisherVec3(dirX, dirY, dirZ),
                };
                // A non-finite origin or direction drops the whole snapshot and leaves the
                // driver's state unchanged.
                if (!snapshot.Origin.IsFinite || !snapshot.Direction.IsFinite)
                {
                    Channel.LogMalformed("state", senderClientId, "non-finite value");
                    return;
                }
                ExtinguisherStreamDriver driver = WeaponMessageChannel.ResolveSpawned<ExtinguisherStreamDriver>(networkObjectId);
                if (driver != null)
                {
                    driver.OnStateReceived(ExtinguisherRules.SanitizeSnapshot(snapshot));
                }
            }
            catch (Exception ex)
            {
                Channel.LogMalformed("state", senderClientId, ex.Message);
            }
        }

        /// <summary>
        /// Each vector takes 12 bytes in x, y, z order, and ReadVector must read it back in that
        /// same order.
        /// </summary>
        private static void WriteVector(ref FastBufferWriter writer, Vector3 value)
        {
            writer.WriteValueSafe(value.x);
            writer.WriteValueSafe(value.y);
            writer.WriteValueSafe(value.z);
        }

        private static Vector3 ReadVector(ref FastBufferReader reader)
        {
            float x; float y; float z;
            reader.ReadValue(out x);
            reader.ReadValue(out y);
            reader.ReadValue(out z);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// One NaN or infinite component makes the whole vector non-finite.
        /// </summary>
        private static bool IsFinite(Vector3 v)
        {
            return ExtinguisherRules.IsFinite(v.x) && ExtinguisherRules.IsFinite(v.y) && ExtinguisherRules.IsFinite(v.z);
        }
    }

    // Unity-free vector mirror used by the driver's decision paths.
    internal struct ExtinguisherVec3
    {
        public float X;
        public float Y;
        public float Z;

        public ExtinguisherVec3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public bool IsFinite { get { return ExtinguisherRules.IsFinite(X) && ExtinguisherRules.IsFinite(Y) && ExtinguisherRules.IsFinite(Z); } }

        /// <summary>
        /// The squared length needs no square root, for example (3, 4, 0) gives 25.
        /// </summary>
        public float SqrMagnitude { get { return X * X + Y * Y + Z * Z; } }

        public static float Dot(ExtinguisherVec3 a, ExtinguisherVec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static ExtinguisherVec3 Sub(ExtinguisherVec3 a, ExtinguisherVec3 b) { return new ExtinguisherVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static ExtinguisherVec3 Add(ExtinguisherVec3 a, ExtinguisherVec3 b) { return new ExtinguisherVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static ExtinguisherVec3 Scale(ExtinguisherVec3 v, float s) { return new ExtinguisherVec3(v.X * s, v.Y * s, v.Z * s); }
    }

    // Unity-free RGBA colour.
    internal struct ExtinguisherRgba
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public ExtinguisherRgba(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    // Unity-free keyframe mirror of UnityEngine.Keyframe.
    internal struct ExtinguisherCurveKey
    {
        public float Time;
        public float Value;

        public ExtinguisherCurveKey(float time, float value) { Time = time; Value = value; }
    }

    // Host-side slow table: enemy networkObjectId -> slow window end
    // (Time.time seconds), plus what was last sent for it.
    internal sealed class HostSlowTable
    {
        /// <summary>
        /// A row is resent only when its window has grown at least this much since the last send,
        /// or when its owner changed.
        /// </summary>
        private const float ResendToleranceSeconds = 0.2f;

        private struct Entry
        {
            /// <summary>
            /// Expiry is the current window end. SentOwner and SentExpiry record what the last send
            /// carried and are valid only while Sent is true.
            /// </summary>
            public float Expiry;
            public bool Sent;
            public ulong SentOwner;
            public float SentExpiry;
        }

        private readonly Dictionary<ulong, Entry> _entries = new Dictionary<ulong, Entry>();

        internal int Count { get { return _entries.Count; } }

        /// <summary>
        /// Returns a copied array, so callers can remove rows while walking it. An empty table
        /// returns the shared empty array and allocates nothing.
        /// </summary>
        internal IEnumerable<ulong> Ids
        {
            get
            {
                if (_entries.Count == 0)
                {
                    return Array.Empty<ulong>();
                }
                var ids = new ulong[_entries.Count];
                _entries.Keys.CopyTo(ids, 0);
                return ids;
            }
        }

        // Same entries as Ids, copied into a caller-owned buffer.
        internal void CopyIdsTo(List<ulong> buffer)
        {
            // The buffer is cleared first, so after the call it holds only this table's keys.
            buffer.Clear();
            foreach (ulong key in _entries.Keys)
            {
                buffer.Add(key);
            }
        }

        // Host-only. Extends the slow window of an enemy. Returns true when
        // the window moved.
        internal bool Mark(ulong enemyId, float now, float slowSeconds)
        {
            // A non-finite time is refused and reported as no change.
            if (!ExtinguisherRules.IsFinite(now))
            {
                return false;
            }
            float expiry = now + ExtinguisherRules.ClampSlowSeconds(slowSeconds);
            Entry entry;
            if (_entries.TryGetValue(enemyId, out entry))
            {
                // A shorter or equal window, or a NaN one, leaves the row as it is: with an expiry
                // of 5.0, marking at 1.5 for 3 s gives 4.5 and returns false.
                if (!(expiry > entry.Expiry))
                {
                    return false;
                }
                entry.Expiry = expiry;
                _entries[enemyId] = entry;
                return true;
            }
            // New rows start unsent, so their first Evaluate returns Send.
            _entries[enemyId] = new Entry { Expiry = expiry };
            return true;
        }

        // Host-only. Decides what the runner does for one row this tick.
        internal HostSlowVerdict Evaluate(ulong enemyId, bool alive, ulong ownerClientId, float now)
        {
            // Checks run in order: a dead enemy is removed even if its window is live, and a
            // missing row counts as expired.
            if (!alive)
            {
                return HostSlowVerdict.RemoveDead;
            }
            Entry entry;
            if (!_entries.TryGetValue(enemyId, out entry) || !(now < entry.Expiry))
            {
                return HostSlowVerdict.RemoveExpired;
            }
            // Example: with SentExpiry 10.0, an Expiry of 10.1 gives a gap of 0.1, so the verdict
            // is Keep; 10.3 gives 0.3, so it is Send. A different owner forces Send whatever the
            // gap.
            if (!entry.Sent || entry.SentOwner != ownerClientId
                || entry.Expiry - entry.SentExpiry >= ResendToleranceSeconds)
            {
                return HostSlowVerdict.Send;
            }
            return HostSlowVerdict.Keep;
        }

        /// <summary>
        /// Records the current Expiry as the sent value; for an unknown id it does nothing, so it
        /// only matters after a Send verdict on a live row.
        /// </summary>
        internal void MarkSent(ulong enemyId, ulong ownerClientId)
        {
            Entry entry;
            if (!_entries.TryGetValue(enemyId, out entry))
            {
                return;
            }
            entry.Sent = true;
            entry.SentOwner = ownerClientId;
            entry.SentExpiry = entry.Expiry;
            _entries[enemyId] = entry;
        }

        /// <summary>
        /// Returns 0 for an unknown id, which is the same as a window that has already ended.
        /// </summary>
        internal float ExpiryOf(ulong id)
        {
            Entry entry;
            return _entries.TryGetValue(id, out entry) ? entry.Expiry : 0f;
        }

        internal void Remove(ulong id) { _entries.Remove(id); }

        internal void Clear() { _entries.Clear(); }
    }

    // Owner-side slow table: enemy networkObjectId -> the multiplier and expiry
    // the host pushed, plus the speeds last written there.
    internal sealed class OwnerSlowTable
    {
        private struct Entry
        {
            public float Multiplier;
            public float Expiry;
            /// <summary>
            /// The speed state stays at its default until SetSpeed stores one.
            /// </summary>
            public SlowSpeedState Speed;
        }

        private readonly Dictionary<ulong, Entry> _entries = new Dictionary<ulong, Entry>();

        internal int Count { get { return _entries.Count; } }

        internal IEnumerable<ulong> Ids
        {
            get
            {
                if (_entries.Count == 0)
                {
                    return Array.Empty<ulong>();
                }
                var ids = new ulong[_entries.Count];
                _entries.Keys.CopyTo(ids, 0);
                return ids;
            }
        }

        // Same entries as Ids, copied into a caller-owned buffer.
        internal void CopyIdsTo(List<ulong> buffer)
        {
            buffer.Clear();
            foreach (ulong key in _entries.Keys)
            {
                buffer.Add(key);
            }
        }

        // Applies a slow command. The window only ever extends, and the
        // latest multiplier wins.
        internal bool Apply(ulong enemyId, float multiplier, float expiry, float now)
        {
            // Refuses non-finite input and any expiry not after now, so only a live window creates
            // or changes a row.
            if (!ExtinguisherRules.IsFinite(expiry) || !ExtinguisherRules.IsFinite(now) || !(expiry > now))
            {
                return false;
            }
            float clamped = ExtinguisherRules.ClampSlowMultiplier(multiplier);
            Entry entry;
            if (_entries.TryGetValue(enemyId, out entry))
            {
                // The end time only moves later, but the multiplier is always replaced: an expiry
                // of 8.0 followed by a command for 6.0 at 0.5 keeps 8.0 and uses 0.5.
                if (expiry > entry.Expiry)
                {
                    entry.Expiry = expiry;
                }
                entry.Multiplier = clamped;
                _entries[enemyId] = entry;
                return true;
            }
            _entries[enemyId] = new Entry { Multiplier = clamped, Expiry = expiry };
            return true;
        }

        /// <summary>
        /// Checks run in order of dead, not owner, no usable agent, then expired, so the first
        /// failing condition sets the removal reason.
        /// </summary>
        internal OwnerSlowVerdict Evaluate(ulong enemyId, bool alive, bool isOwner, bool agentUsable, float now)
        {
            if (!alive)
            {
                return OwnerSlowVerdict.RemoveDead;
            }
            if (!isOwner)
            {
                return OwnerSlowVerdict.RemoveNotOwner;
            }
            if (!agentUsable)
            {
                return OwnerSlowVerdict.RemoveNoAgent;
            }
            Entry entry;
            if (!_entries.TryGetValue(enemyId, out entry) || !(now < entry.Expiry))
            {
                return OwnerSlowVerdict.RemoveExpired;
            }
            return OwnerSlowVerdict.Enforce;
        }

        /// <summary>
        /// On a miss all outputs are zeroed or default and the result is false.
        /// </summary>
        internal bool TryGet(ulong id, out float multiplier, out float expiry, out SlowSpeedState speed)
        {
            Entry entry;
            if (_entries.TryGetValue(id, out entry))
            {
                multiplier = entry.Multiplier;
                expiry = entry.Expiry;
                speed = entry.Speed;
                return true;
            }
            multiplier = 0f;
            expiry = 0f;
            speed = default(SlowSpeedState);
            return false;
        }

        /// <summary>
        /// Does nothing once the row has been removed, so a late write cannot bring an entry back.
        /// </summary>
        internal void SetSpeed(ulong id, SlowSpeedState s)
        {
            Entry entry;
            if (!_entries.TryGetValue(id, out entry))
            {
                return;
            }
            entry.Speed = s;
            _entries[id] = entry;
        }

        internal void Remove(ulong id) { _entries.Remove(id); }

        internal void Clear() { _entries.Clear(); }
    }

    // Douse table: id -> window end (Time.time seconds), used for both enemy
    // networkObjectIds and player clientIds. Expiry is also checked at read
    // time, and windows only extend on marking.
    internal sealed class DouseTable
    {
        private readonly Dictionary<ulong, float> _expiry = new Dictionary<ulong, float>();

        // Reused buffer for the prune pass, so the sweep allocates nothing.
        private readonly List<ulong> _pruned = new List<ulong>();

        internal int Count { get { return _expiry.Count; } }

        internal void Mark(ulong id, float now, float seconds)
        {
            // Non-finite times and zero or negative durations are ignored without a change.
            if (!ExtinguisherRules.IsFinite(now) || !ExtinguisherRules.IsFinite(seconds) || !(seconds > 0f))
            {
                return;
            }
            float expiry = now + seconds;
            float prior;
            // A mark that would end sooner or at the same time leaves the longer window in place.
            if (_expiry.TryGetValue(id, out prior) && !(expiry > prior))
            {
                return;
            }
            _expiry[id] = expiry;
        }

        internal bool IsDoused(ulong id, float now)
        {
            float expiry;
            // The comparison is strict: at exactly the expiry time the id is no longer doused.
            return _expiry.TryGetValue(id, out expiry) && now < expiry;
        }

        // Removes expired rows and rows whose enemy is dead or despawned (alive is
        // null for clientId-keyed rows, which only expire by time).
        internal void Prune(float now, Func<ulong, bool> alive)
        {
            if (_expiry.Count == 0)
            {
                return;
            }
            _pruned.Clear();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<ulong, float> pair in _expiry)
            {
                // The alive callback runs only for rows that have not expired, and is skipped when
                // null.
                if (!(now < pair.Value) || alive != null && !alive(pair.Key))
                {
                    _pruned.Add(pair.Key);
                }
            }
            for (int i = 0; i < _pruned.Count; i++)
            {
                _expiry.Remove(_pruned[i]);
            }
            _pruned.Clear();
        }

        internal void Remove(ulong id) { _expiry.Remove(id); }

        internal void Clear() { _expiry.Clear(); }
    }

    // Host-side blind table: clientId -> blind window end (Time.time seconds),
    // plus the window last pushed to that client.
    internal sealed class HostBlindTable
    {
        private const float ResendToleranceSeconds = 0.2f;

        private struct Entry
        {
            public float Expiry;
            public bool Sent;
            public float SentExpiry;
        }

        private readonly Dictionary<ulong, Entry> _entries = new Dictionary<ulong, Entry>();

        // Reused buffer for the prune pass, so the sweep allocates nothing.
        private readonly List<ulong> _pruned = new List<ulong>();

        internal int Count { get { return _entries.Count; } }

        // Host-only. The window only extends: it becomes now plus the clamped
        // grant when that ends later than the current one.
        // Returns true when the push is due: never sent, or the window grew
        // by at least the resend tolerance since the last send.
        internal bool Mark(ulong clientId, float now, float seconds, out float expiry)
        {
            if (!ExtinguisherRules.IsFinite(now))
            {
                expiry = 0f;
                return false;
            }
            // The grant is clamped before it is added to now, so any one mark can extend the
            // window only by a clamped amount.
            float candidate = now + ExtinguisherRules.ClampBlindSeconds(seconds);
            Entry entry;
            // A missing row starts from a default Entry (unsent, expiry 0), so the candidate
            // always wins for it.
            if (!_entries.TryGetValue(clientId, out entry) || candidate > entry.Expiry)
            {
                entry.Expiry = candidate;
            }
            expiry = entry.Expiry;
            // Unlike HostSlowTable, this records the send itself, so a true result means the
            // caller must push the window now. Example: sent at 10.0, a later window of 10.15
            // returns false, while 10.25 returns true.
            bool due = !entry.Sent || entry.Expiry - entry.SentExpiry >= ResendToleranceSeconds;
            if (due)
            {
                entry.Sent = true;
                entry.SentExpiry = entry.Expiry;
            }
            _entries[clientId] = entry;
            return due;
        }

        internal float ExpiryOf(ulong clientId)
        {
            Entry entry;
            return _entries.TryGetValue(clientId, out entry) ? entry.Expiry : 0f;
        }

        /// <summary>
        /// Rows are dropped only by time; there is no liveness check for clients.
        /// </summary>
        internal void Prune(float now)
        {
            if (_entries.Count == 0)
            {
                return;
            }
            _pruned.Clear();
            foreach (KeyValuePair<ulong, Entry> pair in _entries)
            {
                if (!(now < pair.Value.Expiry))
                {
                    _pruned.Add(pair.Key);
                }
            }
            for (int i = 0; i < _pruned.Count; i++)
            {
                _entries.Remove(_pruned[i]);
            }
            _pruned.Clear();
        }

        internal void Clear() { _entries.Clear(); }
    }

    // Client-side blind state: the host's latest pushed window end for the
    // local player, or nothing.
    internal sealed class VictimBlindState
    {
        private float _expiry;
        private bool _engaged;

        internal bool Engaged { get { return _engaged; } }

        /// <summary>
        /// Returns 0 when not engaged, even if a stale end time is still stored.
        /// </summary>
        internal float Expiry { get { return _engaged ? _expiry : 0f; } }

        // Applies a host command. An active window takes the later of the two
        // ends; otherwise the command starts a fresh window. The result tells
        // a genuine start apart from a refresh.
        internal BlindApplyResult Apply(float expiry, float now)
        {
            if (!ExtinguisherRules.IsFinite(expiry) || !ExtinguisherRules.IsFinite(now))
            {
                return BlindApplyResult.IgnoredNonFinite;
            }
            if (!(expiry > now))
            {
                return BlindApplyResult.IgnoredPast;
            }
            // Clamped after the past check, so the clamp works on a window known to end after now.
            float clamped = ExtinguisherRules.ClampBlindExpiry(expiry, now);
            // A window that is still engaged but has already run out, before Tick has cleared it,
            // is not active, so a new command then reports Started and not Refreshed.
            if (IsActive(now))
            {
                if (clamped > _expiry)
                {
                    _expiry = clamped;
                }
                return BlindApplyResult.Refreshed;
            }
            _engaged = true;
            _expiry = clamped;
            return BlindApplyResult.Started;
        }

        internal bool IsActive(float now)
        {
            return _engaged && now < _expiry;
        }

        // True once, on the tick the window runs out.
        internal bool Tick(float now)
        {
            // Returns true only on the first tick at or after expiry, because it clears the
            // engaged flag as it does so.
            if (!_engaged || now < _expiry)
            {
                return false;
            }
            _engaged = false;
            _expiry = 0f;
            return true;
        }

        // Forgets any active window and reports whether it was engaged.
        internal bool Stop()
        {
            // Returns whether a window was engaged, even one already past its end that Tick has
            // not cleared yet.
            bool wasEngaged = _engaged;
            _engaged = false;
            _expiry = 0f;
            return wasEngaged;
        }
    }
}
