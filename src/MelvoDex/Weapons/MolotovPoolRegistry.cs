/*
 * Keeps a list of live molotov pools plus a per-player schedule for damage ticks. Add issues fresh
 * ids, and AddWithId keeps an id that is already known. Prune drops pools whose remaining time has
 * reached zero, and Snapshot copies out the live ones rebased to the current time. Lookups by id
 * are linear scans over the list.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    internal sealed class MolotovPoolRegistry
    {
        private readonly List<MolotovPoolRecord> _active = new List<MolotovPoolRecord>();
        private readonly Dictionary<ulong, float> _nextPlayerTickAt = new Dictionary<ulong, float>();
        private uint _nextId = 1;

        internal int Count => _active.Count;

        internal IReadOnlyList<MolotovPoolRecord> Active => _active;

        // The id is monotonic through one host session and 0 remains the invalid sentinel.
        internal uint Add(ulong throwerNetworkObjectId, uint throwId,
                          float x, float y, float z, float nx, float ny, float nz,
                          int seed, float startTime, float duration)
        {
            // Ids wrap past uint.MaxValue: issuing 4294967295 makes _nextId overflow to 0, which
            // is moved to 1 so that 0 is never issued.
            uint id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            _active.Add(new MolotovPoolRecord
            {
                Id = id,
                ThrowerNetworkObjectId = throwerNetworkObjectId,
                ThrowId = throwId,
                X = x,
                Y = y,
                Z = z,
                NormalX = nx,
                NormalY = ny,
                NormalZ = nz,
                Seed = seed,
                StartTime = startTime,
                Duration = duration
            });
            return id;
        }

        internal void AddWithId(in MolotovPoolRecord record)
        {
            // Id 0 and an id already present are both ignored, so a pool that arrives more than
            // once is added only once.
            if (record.Id == 0 || IndexOf(record.Id) >= 0) return;
            _active.Add(record);
        }

        internal bool Remove(uint id)
        {
            int index = IndexOf(id);
            if (index < 0) return false;
            _active.RemoveAt(index);
            return true;
        }

        internal int Prune(float now)
        {
            int removed = 0;
            // Walking backwards lets RemoveAt run without skipping the element that slides into
            // the freed slot.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                MolotovPoolRecord record = _active[i];
                if (MolotovRules.Remaining(record.StartTime, record.Duration, now) > 0f)
                    continue;
                _active.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        internal void Snapshot(float now, List<MolotovPoolRecord> into)
        {
            if (into == null) throw new ArgumentNullException(nameof(into));
            into.Clear();
            for (int i = 0; i < _active.Count; i++)
            {
                MolotovPoolRecord record = _active[i];
                float remaining = MolotovRules.Remaining(record.StartTime, record.Duration, now);
                if (remaining <= 0f) continue;
                // Each copy restarts at now with the time left as its duration, capped at
                // PoolDurationSeconds. For example, StartTime 10, Duration 14 and now 20 give
                // StartTime 20 and Duration 4.
                record.StartTime = now;
                record.Duration = Math.Min(remaining,
                    MolotovRules.PoolDurationSeconds);
                into.Add(record);
            }
        }

        internal bool TryConsumePlayerTick(ulong playerKey, float now)
        {
            // Allows one tick per player per PlayerTickSeconds: a call at 3.0 returns true and
            // sets the next tick to 3.5, so a call at 3.2 returns false and one at 3.5 returns
            // true. A key not seen before always passes.
            if (_nextPlayerTickAt.TryGetValue(playerKey, out float nextAt) && now < nextAt)
                return false;
            _nextPlayerTickAt[playerKey] = now + MolotovRules.PlayerTickSeconds;
            return true;
        }

        internal void Clear()
        {
            _active.Clear();
            _nextPlayerTickAt.Clear();
        }

        private int IndexOf(uint id)
        {
            for (int i = 0; i < _active.Count; i++)
                if (_active[i].Id == id) return i;
            return -1;
        }
    }
}
