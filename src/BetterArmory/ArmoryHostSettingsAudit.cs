using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace BetterArmory
{
    /// <summary>
    /// Host side of the settings handshake, made observable: every connection other
    /// than the host queues a one-shot grace alarm when it connects. An alarm fires
    /// once <see cref="NoRequestGraceSeconds"/> have passed without a settings request
    /// from that peer, and the peer is then reported as probably running an older
    /// Better Armory than the host's.
    ///
    /// Requests are answered at most once per peer within
    /// <see cref="MinAnswerIntervalSeconds"/>.
    ///
    /// It only observes: it sends nothing and changes no settings.
    /// </summary>
    internal sealed class ArmoryHostSettingsAudit
    {
        internal const float NoRequestGraceSeconds = 60f;
        internal const float MinAnswerIntervalSeconds = 1f;

        private readonly Func<float> _clock;
        private readonly ulong _hostClientId;
        private readonly Action<ulong> _reportSilent;
        /// <summary>
        /// _pendingIds and _pendingDueAt are parallel lists: entry i of one belongs with entry i of
        /// the other. Every add and every removal must touch both lists at the same index.
        /// _answeredIds and _answeredAt follow the same rule.
        /// </summary>
        private readonly List<ulong> _pendingIds = new List<ulong>();
        private readonly List<float> _pendingDueAt = new List<float>();
        private readonly List<ulong> _answeredIds = new List<ulong>();
        private readonly List<float> _answeredAt = new List<float>();

        /// <summary>
        /// The connection with hostClientId never gets an alarm. The host answers its own settings
        /// and never sends a request.
        /// </summary>
        internal ArmoryHostSettingsAudit(Func<float> clock, ulong hostClientId, Action<ulong> reportSilent)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _hostClientId = hostClientId;
            _reportSilent = reportSilent ?? throw new ArgumentNullException(nameof(reportSilent));
        }

        internal int PendingCount => _pendingIds.Count;

        internal void ClientConnected(ulong clientId)
        {
            // A repeated connect for a peer that already has an alarm keeps the first due time. It
            // does not push the alarm back.
            if (clientId == _hostClientId || _pendingIds.Contains(clientId)) return;
            _pendingIds.Add(clientId);
            // For example, a peer that connects when the clock reads 12.5 is reported at the first
            // Tick at or after 72.5.
            _pendingDueAt.Add(_clock() + NoRequestGraceSeconds);
        }

        /// <summary>
        /// A request has arrived: the peer's grace alarm no longer fires. Returns false
        /// when this peer was already answered less than
        /// <see cref="MinAnswerIntervalSeconds"/> ago.
        /// </summary>
        internal bool TryAnswer(ulong clientId)
        {
            // The alarm is dropped before the throttle check, so even a request that gets no
            // answer still counts as the peer having asked.
            Forget(clientId);
            float now = _clock();
            int index = _answeredIds.IndexOf(clientId);
            if (index < 0)
            {
                _answeredIds.Add(clientId);
                _answeredAt.Add(now);
                return true;
            }
            // For example, a peer answered at 10.0 that asks again at 10.4 gets false. If it asks
            // at 11.0 it is answered and its time moves to 11.0.
            if (now - _answeredAt[index] < MinAnswerIntervalSeconds) return false;
            _answeredAt[index] = now;
            return true;
        }

        internal void ClientDisconnected(ulong clientId)
        {
            Forget(clientId);
            int index = _answeredIds.IndexOf(clientId);
            if (index < 0) return;
            _answeredIds.RemoveAt(index);
            _answeredAt.RemoveAt(index);
        }

        /// <summary>
        /// Fires every alarm whose due time has been reached. Each peer is reported at most once
        /// per connection.
        /// </summary>
        internal void Tick()
        {
            if (_pendingIds.Count == 0) return;
            float now = _clock();
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int index = _pendingIds.Count - 1; index >= 0; index--)
            {
                if (now < _pendingDueAt[index]) continue;
                ulong clientId = _pendingIds[index];
                // The entry is removed before the report. A report that throws therefore cannot
                // make the same peer fire again on the next Tick.
                _pendingIds.RemoveAt(index);
                _pendingDueAt.RemoveAt(index);
                _reportSilent(clientId);
            }
        }

        internal void Clear()
        {
            _pendingIds.Clear();
            _pendingDueAt.Clear();
            _answeredIds.Clear();
            _answeredAt.Clear();
        }

        private void Forget(ulong clientId)
        {
            int index = _pendingIds.IndexOf(clientId);
            if (index < 0) return;
            _pendingIds.RemoveAt(index);
            _pendingDueAt.RemoveAt(index);
        }
    }
}
