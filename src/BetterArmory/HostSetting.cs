/*
 * Lets a host-supplied value override a config entry. UseHost and UseOwn switch the source and
 * report whether the value differs from what Value returned. Apply records the current source
 * value and pins Value to it until the next Apply.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace BetterArmory
{
    internal abstract class HostSetting
    {
        internal abstract ConfigEntryBase EntryBase { get; }
        internal abstract object BoxedValue { get; }
        internal abstract bool UseHost(object value);
        internal abstract bool UseOwn();
    }

    internal sealed class HostSetting<T> : HostSetting
    {
        private readonly ConfigEntry<T> _entry;
        private T _host;
        private bool _usingHost;
        private T _applied;
        private bool _pinned;

        internal HostSetting(ConfigEntry<T> entry)
        {
            _entry = entry;
        }

        internal ConfigEntry<T> Entry => _entry;
        internal override ConfigEntryBase EntryBase => _entry;

        // A pinned owner reports the value its components last adopted, not the unapplied one.
        internal T Value => _pinned ? _applied : _usingHost ? _host : _entry.Value;

        internal override object BoxedValue => Value;

        internal T Apply()
        {
            _applied = _usingHost ? _host : _entry.Value;
            _pinned = true;
            return _applied;
        }

        internal override bool UseHost(object value)
        {
            var previous = Value;
            _host = (T)value;
            _usingHost = true;
            // While Value is pinned, the comparison is against the applied value. True then means
            // the host value differs from what was adopted, and Value itself stays unchanged until
            // Apply.
            return !EqualityComparer<T>.Default.Equals(previous, _host);
        }

        internal override bool UseOwn()
        {
            var previous = Value;
            _usingHost = false;
            _host = default;
            return !EqualityComparer<T>.Default.Equals(previous, _entry.Value);
        }
    }
}
