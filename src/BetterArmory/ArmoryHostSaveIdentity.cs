/*
 * Tracks, on a client joined to a remote host, which save identity that host uses, so collected
 * reserve ammo is stored under a key for that host rather than the local save. Resolve is polled.
 * Outside a remote join it clears any leftover state and answers UseLocalSave. Once ApplyIdentity
 * has accepted a host GUID it answers UseHostKey with "HOST#" plus that GUID; until then it
 * answers Pending and logs a single warning after 12 s. IsRequestDue and MarkRequestSent pace
 * identity requests with a doubling back-off, and every change of key re-points the ammo reserve.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using MelvoDex.Weapons;

namespace BetterArmory
{
    internal static class ArmoryHostSaveIdentity
    {
        /// <summary>
        /// First gap between identity requests. MarkRequestSent doubles it after each send up to
        /// RequestRetryMaxSeconds, so the gaps run 1.5, 3, 6, 12 and 24 s, then 30 s each.
        /// </summary>
        internal const float RequestRetrySeconds = 1.5f;
        internal const float RequestRetryMaxSeconds = 30f;
        /// <summary>
        /// Seconds after Resolve first answers Pending before the one no-reply warning is logged.
        /// </summary>
        internal const float NoReplyWarningSeconds = 12f;

        private static string _hostIdentity;
        private static string _hostSaveKey;
        /// <summary>
        /// The channel that delivered _hostIdentity; while an identity is held, a different one
        /// from the other channel is refused.
        /// </summary>
        private static ArmoryHostIdentityChannel _hostIdentityChannel;
        private static bool _conflictLogged;
        private static float _nextRequestAt;
        private static float _requestInterval;
        private static float _warningAt;
        private static bool _warningLogged;

        internal static string CurrentHostSaveKey => _hostSaveKey;

        /// <summary>
        /// Only the UseHostKey result sets key; for the other two results it is null.
        /// </summary>
        internal static ArmoryHostSaveScope Resolve(out string key)
        {
            key = null;
            if (!IsJoinedRemoteClient())
            {
                // Clearing and resetting the ammo session only when a key, an identity or a wait
                // timer is held means repeated calls outside a join do nothing after the first.
                if (_hostSaveKey != null || _hostIdentity != null ||
                    _warningAt > 0f || _warningLogged)
                {
                    Clear("no longer joined to a remote host");
                    AmmoReserve.ResetSession();
                }
                return ArmoryHostSaveScope.UseLocalSave;
            }

            if (_hostSaveKey != null)
            {
                key = _hostSaveKey;
                return ArmoryHostSaveScope.UseHostKey;
            }

            float now = Time.unscaledTime;
            // The deadline starts on the first Pending call; a value of 0 or less stands for "not
            // started", which Clear restores.
            if (_warningAt <= 0f) _warningAt = now + NoReplyWarningSeconds;
            if (!_warningLogged && now >= _warningAt)
            {
                _warningLogged = true;
                Plugin.Log?.LogWarning("[BetterArmory] The host has not sent its save identity; reserve ammo collected in this session will not be saved (the host may run an older Better Armory).");
            }
            return ArmoryHostSaveScope.Pending;
        }

        internal static bool ApplyIdentity(
            string identity,
            ArmoryHostIdentityChannel channel)
        {
            // A repeat of the held identity, compared case-insensitively, returns false without
            // logging or re-pointing, so duplicate replies from retries change nothing.
            identity = identity?.Trim();
            if (!IsValidIdentity(identity) ||
                string.Equals(_hostIdentity, identity, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The first channel to deliver an identity owns it until Clear; the conflict is logged
            // once per join.
            if (_hostIdentity != null && channel != _hostIdentityChannel)
            {
                if (!_conflictLogged)
                {
                    _conflictLogged = true;
                    Plugin.Log?.LogWarning("[BetterArmory] Ignoring host save identity " + identity +
                        " on " + ChannelName(channel) + ": it conflicts with " + _hostIdentity +
                        " from " + ChannelName(_hostIdentityChannel) + ".");
                }
                return false;
            }

            // A new value on the owning channel is accepted and moves the reserve to the new key.
            if (_hostIdentity != null)
            {
                Plugin.Log?.LogInfo("[BetterArmory] Joined-host save identity changed " +
                    _hostIdentity + " -> " + identity +
                    "; re-pointing the reserve (the previous host reserve stays on disk).");
            }

            _hostIdentity = identity;
            _hostSaveKey = "HOST#" + identity;
            _hostIdentityChannel = channel;
            Plugin.Log?.LogInfo("[BetterArmory] Joined-host save identity=" +
                identity + ", reserve key=" + _hostSaveKey);
            RepointReserve();
            return true;
        }

        /// <summary>
        /// Resets every timer as well, so the next join waits 12 s afresh and its first request is
        /// due at once, since _nextRequestAt becomes 0.
        /// </summary>
        internal static void Clear(string reason = "disconnected")
        {
            bool hadIdentity = _hostSaveKey != null;
            if (hadIdentity)
            {
                Plugin.Log?.LogInfo("[BetterArmory] Releasing joined-host reserve key " +
                    _hostSaveKey + " (" + reason + ").");
            }
            _hostIdentity = null;
            _hostSaveKey = null;
            _hostIdentityChannel = ArmoryHostIdentityChannel.BetterArmory;
            _conflictLogged = false;
            _nextRequestAt = 0f;
            _requestInterval = 0f;
            _warningAt = 0f;
            _warningLogged = false;
            // The reserve is re-pointed only when a key was actually released.
            if (hadIdentity) RepointReserve();
        }

        internal static bool IsRequestDue() => Time.unscaledTime >= _nextRequestAt;

        internal static void MarkRequestSent()
        {
            float interval = _requestInterval > 0f ? _requestInterval : RequestRetrySeconds;
            _nextRequestAt = Time.unscaledTime + interval;
            _requestInterval = Math.Min(interval * 2f, RequestRetryMaxSeconds);
        }

        internal static bool IsJoinedRemoteClient()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // A host is also the server, so this is false on the host and true only for a
            // listening, non-server client.
            return manager != null && manager.IsListening && manager.IsClient && !manager.IsServer;
        }

        /// <summary>
        /// The "N" format is 32 hex digits with no hyphens; any other form fails.
        /// </summary>
        internal static bool IsValidIdentity(string identity) =>
            !string.IsNullOrEmpty(identity) &&
            Guid.TryParseExact(identity, "N", out _);

        internal static bool TryExtractIdentity(string key, out string identity)
        {
            identity = null;
            if (string.IsNullOrWhiteSpace(key)) return false;

            // The text after the last '#' is tested. A key without '#', starting with it or ending
            // with it is rejected.
            int separator = key.LastIndexOf('#');
            if (separator <= 0 || separator + 1 >= key.Length) return false;

            string candidate = key.Substring(separator + 1);
            if (!IsValidIdentity(candidate)) return false;

            identity = candidate;
            return true;
        }

        private static string ChannelName(
            ArmoryHostIdentityChannel channel)
        {
            return channel == ArmoryHostIdentityChannel.Upgrades
                ? "ZENRIRIXHostSave.IdentityClientRpc"
                : ArmoryHostSaveIdentityNet.ReplyMessage;
        }

        /// <summary>
        /// The identity state is already updated when this runs; a failed re-point is logged and
        /// does not reach the caller.
        /// </summary>
        private static void RepointReserve()
        {
            try
            {
                AmmoReserve.Repoint();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[BetterArmory] ammo-reserve re-point failed: " +
                    exception.Message);
            }
        }
    }
}
