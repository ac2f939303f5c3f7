/*
 * Holds the per-message state one weapon uses for its named network messages. Register arms a
 * latch for a messaging manager and then runs the caller's bind callback; if that callback throws,
 * the latch is disarmed so a later Register can try again. Reset disarms it the same way. The size
 * check, sender check and malformed-payload log each throttle their own output: a size mismatch is
 * reported once per instance, and the other two at most every 2 seconds of unscaled time.
 * ResolveSpawned is a static helper that maps a network object id to a component on that spawned
 * object.
 */
using System;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
    // Shared handling for a weapon's named messages: registration latching,
    // the payload size check, sender rejection and throttled logging.
    internal sealed class WeaponMessageChannel
    {
        private readonly string _logKey;
        private readonly string _logPrefix;
        private readonly string _malformedFormat;
        /// <summary>
        /// Armed by Register and disarmed by Reset or by a failed bind.
        /// </summary>
        private readonly NamedMessageLatch _latch = new NamedMessageLatch();
        /// <summary>
        /// The unscaled time before which further rejection logs are suppressed; it starts at 0, so
        /// the first rejection is always logged.
        /// </summary>
        private float _nextSenderRejectionLog;
        private float _nextMalformedLog;
        /// <summary>
        /// Set once and never cleared, not even by Reset, so only the first size mismatch in this
        /// instance's lifetime is logged.
        /// </summary>
        private bool _sizeMismatchLogged;

        internal WeaponMessageChannel(string logKey, string logPrefix, string malformedFormat)
        {
            _logKey = logKey;
            _logPrefix = logPrefix;
            _malformedFormat = malformedFormat;
        }

        internal void Register(
            CustomMessagingManager messaging,
            string failedLine,
            Action<CustomMessagingManager> bind)
        {
            // When there is no NetworkManager singleton, the shutdown flag passed to TryArm
            // defaults to true.
            if (messaging == null ||
                !_latch.TryArm(messaging, NetworkManager.Singleton?.ShutdownInProgress ?? true))
            {
                return;
            }

            try
            {
                bind(messaging);
            }
            catch (Exception e)
            {
                // Disarming lets the next Register call run bind again; the warning is limited to
                // once per round per channel key.
                _latch.Disarm();
                if (LogGate.Once(_logKey + ".register", LogScope.Round))
                {
                    Plugin.Log?.LogWarning(_logPrefix + failedLine + e.Message);
                }
            }
        }

        internal void Reset()
        {
            _latch.Disarm();
        }

        /// <summary>
        /// Compares the written length with the expected length exactly; 12 written against 16
        /// expected returns false, and the caller must not send.
        /// </summary>
        internal bool HasExpectedSize(FastBufferWriter writer, int expectedBytes, string message)
        {
            if (writer.Length == expectedBytes)
            {
                return true;
            }

            if (!_sizeMismatchLogged)
            {
                _sizeMismatchLogged = true;
                Plugin.Log?.LogError(_logPrefix + message + " payload is " + writer.Length + " bytes, expected " + expectedBytes + "; not sent.");
            }

            return false;
        }

        internal bool RejectsSender(ulong senderClientId, string message)
        {
            // Only the server (client id 0) is a trusted sender.
            if (senderClientId == NetworkManager.ServerClientId)
            {
                return false;
            }

            // The log is throttled to one line per 2 seconds, but the sender is still rejected
            // while logging is suppressed.
            if (Time.unscaledTime >= _nextSenderRejectionLog)
            {
                _nextSenderRejectionLog = Time.unscaledTime + 2f;
                Plugin.Log?.LogMessage(_logPrefix + "rejected " + message + " from non-server sender=" + senderClientId);
            }

            return true;
        }

        internal void LogMalformed(string message, ulong senderClientId, string detail)
        {
            if (Time.unscaledTime < _nextMalformedLog)
            {
                return;
            }

            _nextMalformedLog = Time.unscaledTime + 2f;
            // The message name is substituted into _malformedFormat, so that format is expected to
            // use placeholder {0}.
            Plugin.Log?.LogWarning(_logPrefix + string.Format(_malformedFormat, message) + " from " + senderClientId + ": " + detail);
        }

        // Null until the network object has spawned.
        internal static T ResolveSpawned<T>(ulong networkObjectId) where T : Component
        {
            // Returns null when there is no manager, no spawn manager, no spawned entry for the
            // id, or a null entry; otherwise returns GetComponent's result, which may itself be
            // null.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null)
            {
                return null;
            }

            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject) ||
                networkObject == null)
            {
                return null;
            }

            return networkObject.GetComponent<T>();
        }
    }
}
