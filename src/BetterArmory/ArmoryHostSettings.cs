/*
 * Keeps a registry of config entries bound through BindHostSetting, so a host can send their
 * values and a client can run on them in place of its own. Encode writes a version byte, a count
 * and section/key/value strings for every finite value. TryApplySnapshot parses a whole snapshot
 * first. It then switches each entry to the host value or back to its own, bumps Revision and
 * reapplies the catalogs, returning to the client's own values if that pass fails.
 * ArmoryHostSettingsClient times the client side: it asks for a snapshot every 1.5 s and gives up
 * after 12 s through a fallback callback, at most once per lobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using MelvoDex.Weapons;

namespace BetterArmory
{
    /// <summary>
    /// Settings the host sends to joined clients as a snapshot, used there in place of the
    /// client's own values while the snapshot applies.
    /// </summary>
    internal static class ArmoryHostSettings
    {
        /// <summary>
        /// The snapshot format version; a snapshot of any other version is rejected.
        /// </summary>
        internal const byte FormatVersion = 1;

        /// <summary>The largest snapshot accepted.</summary>
        internal const int MaxSnapshotBytes = 64 * 1024;

        /// <summary>
        /// Register keeps these in step: IndexOf maps (section, key) to a position in Settings, and
        /// Keys holds each definition once, in first-bind order.
        /// </summary>
        private static readonly List<HostSetting> Settings = new List<HostSetting>();
        private static readonly List<ConfigDefinition> Keys = new List<ConfigDefinition>();
        /// <summary>
        /// The tuple key compares strings exactly, so keys differing only in letter case are
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<(string, string), int> IndexOf = new Dictionary<(string, string), int>();

        internal static IReadOnlyList<ConfigDefinition> SentKeys => Keys;

        internal static bool UsingHostSettings { get; private set; }

        /// <summary>
        /// Bumped on every change of active values.
        /// </summary>
        internal static int Revision { get; private set; }

        /// <summary>
        /// Distinct entries taken from the last applied snapshot; an entry sent twice counts once.
        /// </summary>
        internal static int SnapshotKeyCount { get; private set; }

        /// <summary>
        /// Every unknown or unparsable entry in the last snapshot, counted each time it appears.
        /// </summary>
        internal static int SnapshotSkippedCount { get; private set; }

        internal static HostSetting<T> BindHostSetting<T>(
            this ConfigFile config, string section, string key, T defaultValue, string description)
            => Register(config.Bind(section, key, defaultValue, description));

        internal static HostSetting<T> BindHostSetting<T>(
            this ConfigFile config, string section, string key, T defaultValue, ConfigDescription description)
            => Register(config.Bind(section, key, defaultValue, description));

        private static HostSetting<T> Register<T>(ConfigEntry<T> entry)
        {
            var setting = new HostSetting<T>(entry);

            // A same-keyed entry bound again replaces the earlier one.
            var definition = entry.Definition;
            var key = (definition.Section, definition.Key);
            if (IndexOf.TryGetValue(key, out int position))
            {
                // Keys is appended only for a new position, so a rebind leaves the first
                // definition in SentKeys.
                Settings[position] = setting;
            }
            else
            {
                IndexOf[key] = Settings.Count;
                Settings.Add(setting);
                Keys.Add(definition);
            }
            return setting;
        }

        /// <summary>
        /// A versioned, framed copy of every finite value in effect; entries unknown to the
        /// receiving build are skipped there.
        /// </summary>
        internal static byte[] Encode()
        {
            // Layout: one version byte, an Int32 count at offset 1, then per entry three
            // length-prefixed UTF-8 strings.
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(FormatVersion);
                // Placeholder count, overwritten once the loop is done.
                writer.Write(0);

                int count = 0;
                for (int i = 0; i < Settings.Count; i++)
                {
                    object boxed = Settings[i].BoxedValue;
                    // NaN and infinities are left out; the receiver then keeps its own value for
                    // that entry, since an unsent entry gets UseOwn.
                    if (!IsFinite(boxed)) continue;

                    var entry = Settings[i].EntryBase;
                    writer.Write(entry.Definition.Section);
                    writer.Write(entry.Definition.Key);
                    // The text uses the config file's own form, which the receiver parses back
                    // with the type of its own entry.
                    writer.Write(TomlTypeConverter.ConvertToString(boxed, entry.SettingType));
                    count++;
                }

                // Backfilled: the count is known only once every entry has been written.
                writer.Seek(sizeof(byte), SeekOrigin.Begin);
                // With three finite entries, bytes 1 to 4 become 3.
                writer.Write(count);
            }
            // ToArray returns the whole stream whatever its position after the Seek.
            return stream.ToArray();
        }

        /// <summary>
        /// False when the data is damaged or the catalog pass fails. Values are clamped to each
        /// entry's acceptable values; entries unknown to this build count as skipped, not as an
        /// error.
        /// </summary>
        internal static bool TryApplySnapshot(byte[] data, out string problem)
        {
            problem = null;
            if (data == null || data.Length == 0)
            {
                problem = "the snapshot is empty";
                return false;
            }
            // The limit is 65,536 bytes.
            if (data.Length > MaxSnapshotBytes)
            {
                problem = $"the snapshot is {data.Length} bytes, over the {MaxSnapshotBytes}-byte limit";
                return false;
            }

            // Parsed in full before anything is applied, so a snapshot that breaks halfway cannot
            // leave a mix of the two sets behind.
            var parsed = new object[Settings.Count];
            // Both arrays are indexed by this build's Settings positions, not by order in the
            // snapshot.
            var seen = new bool[Settings.Count];
            int applied = 0;
            int skipped = 0;
            try
            {
                using var reader = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8);
                byte version = reader.ReadByte();
                if (version != FormatVersion)
                {
                    problem = $"format version {version}; this build reads {FormatVersion}";
                    return false;
                }

                int count = reader.ReadInt32();
                // Each entry takes at least three bytes, one length byte per empty string, so a
                // count above the data length cannot be real. A count that runs past the end
                // throws and is caught below.
                if (count < 0 || count > data.Length)
                {
                    problem = $"the snapshot declares {count} keys";
                    return false;
                }

                for (int i = 0; i < count; i++)
                {
                    string section = reader.ReadString();
                    string key = reader.ReadString();
                    string text = reader.ReadString();

                    // An entry sent twice overwrites its earlier value but is counted once in
                    // applied.
                    if (!IndexOf.TryGetValue((section, key), out int position) ||
                        !TryParse(Settings[position].EntryBase, text, out object value))
                    {
                        skipped++;
                        continue;
                    }
                    if (!seen[position]) applied++;
                    seen[position] = true;
                    parsed[position] = value;
                }
            }
            catch (Exception exception)
            {
                problem = exception.Message;
                return false;
            }

            // Starting true when not already on host values means the first snapshot always bumps
            // Revision and runs the catalog pass, even if every value matches.
            bool changed = !UsingHostSettings;
            for (int i = 0; i < Settings.Count; i++)
                changed |= seen[i] ? Settings[i].UseHost(parsed[i]) : Settings[i].UseOwn();

            if (changed)
            {
                Revision++;
                try
                {
                    ArmoryContentConfig.ApplyToCatalogs();
                }
                catch (Exception exception)
                {
                    problem = "the catalog pass failed: " + exception.Message;
                    // Rollback: own values return, Revision moves again so readers see the second
                    // change, and a failed reapply is only logged. UsingHostSettings ends false.
                    DropHostValues();
                    Revision++;
                    try { ArmoryContentConfig.ApplyToCatalogs(); }
                    catch (Exception reapply)
                    {
                        Plugin.Log?.LogWarning("[BetterArmory] Returning to this player's Better Armory settings failed: " + reapply.Message);
                    }
                    return false;
                }
            }

            // Set only after a successful pass, together with both counts.
            UsingHostSettings = true;
            SnapshotKeyCount = applied;
            SnapshotSkippedCount = skipped;
            return true;
        }

        internal static void UseOwnSettings()
        {
            // Revision and the catalog pass run only when something reverted; an exception from
            // the pass reaches the caller here.
            if (DropHostValues())
            {
                Revision++;
                ArmoryContentConfig.ApplyToCatalogs();
            }
        }

        /// <returns>true when any entry reverted</returns>
        private static bool DropHostValues()
        {
            // True when a snapshot was in use, even if no entry's value moved.
            bool changed = UsingHostSettings;
            for (int i = 0; i < Settings.Count; i++) changed |= Settings[i].UseOwn();
            UsingHostSettings = false;
            SnapshotKeyCount = 0;
            SnapshotSkippedCount = 0;
            return changed;
        }

        private static bool TryParse(ConfigEntryBase entry, string text, out object value)
        {
            try
            {
                // Text that cannot be converted to the entry's type throws and is caught below as
                // a failed parse.
                value = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                if (!IsFinite(value))
                {
                    value = null;
                    return false;
                }
                var range = entry.Description?.AcceptableValues;
                // Out-of-range values are clamped, not rejected: with an acceptable range of 0 to
                // 100, a sent 250 becomes 100.
                if (range != null && value != null) value = range.Clamp(value);
                return value != null;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        private static bool IsFinite(object value)
        {
            // Only float and double are checked; every other type counts as finite.
            if (value is float f) return float.IsFinite(f);
            if (value is double d) return double.IsFinite(d);
            return true;
        }
    }

    /// <summary>
    /// Retry and fallback timing for asking the host for its settings: asks again every 1.5 s and
    /// falls back once 12 s pass without a snapshot.
    /// </summary>
    internal sealed class ArmoryHostSettingsClient
    {
        internal const float RequestRetrySeconds = 1.5f;
        internal const float NoSnapshotGraceSeconds = 12f;
        internal const string NoSnapshotReason =
            "the host sent no Better Armory settings within 12 s (it probably runs an older Better Armory)";

        private readonly Func<float> _clock;
        private readonly Action _sendRequest;
        private readonly Action<string> _fallBack;
        private float _nextRequestAt;
        private float _fallbackAt;
        private bool _settled;

        /// <summary>
        /// Time comes from the injected clock, so any time source can drive the timing; all three
        /// delegates are required.
        /// </summary>
        internal ArmoryHostSettingsClient(Func<float> clock, Action sendRequest, Action<string> fallBack)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _sendRequest = sendRequest ?? throw new ArgumentNullException(nameof(sendRequest));
            _fallBack = fallBack ?? throw new ArgumentNullException(nameof(fallBack));
        }

        internal bool Waiting { get; private set; }

        /// <summary>
        /// A host settles at once and never waits. A client's 12 s start now, and a _nextRequestAt
        /// of 0 sends the first request immediately.
        /// </summary>
        internal void StartLobby(bool host)
        {
            Waiting = false;
            _settled = host;
            if (host) return;

            Waiting = true;
            _fallbackAt = _clock() + NoSnapshotGraceSeconds;
            _nextRequestAt = 0f;
            RequestIfDue();
        }

        /// <summary>
        /// With a start at t=10 and exact ticks, requests go at 10, 11.5 and so on up to 20.5, and
        /// the first tick at or after 22 falls back.
        /// </summary>
        internal void Tick()
        {
            if (!Waiting) return;
            if (_clock() < _fallbackAt) RequestIfDue();
            else FallBack(NoSnapshotReason);
        }

        /// <summary>
        /// Settling here means a later unreadable snapshot in this lobby only stops the wait and
        /// does not call the fallback.
        /// </summary>
        internal void SnapshotArrived()
        {
            Waiting = false;
            _settled = true;
        }

        internal void SnapshotUnreadable(string reason) => FallBack(reason);

        /// <summary>
        /// Clears settled state and both timers, so the next StartLobby starts afresh.
        /// </summary>
        internal void Leave()
        {
            Waiting = false;
            _settled = false;
            _nextRequestAt = 0f;
            _fallbackAt = 0f;
        }

        private void FallBack(string reason)
        {
            Waiting = false;
            // _settled makes the fallback callback run at most once per lobby.
            if (_settled) return;
            _settled = true;
            _fallBack(reason);
        }

        private void RequestIfDue()
        {
            float now = _clock();
            if (now < _nextRequestAt) return;
            // The next time is measured from the actual tick, so a late tick delays later requests
            // rather than bunching them.
            _nextRequestAt = now + RequestRetrySeconds;
            _sendRequest();
        }
    }

}
