using System;
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Per-enemy fractional force carries: each hit banks its fractional remainder
    /// across calls and spends whole units through MeleeSwingRules.ConsumeCarry.
    /// An entry is removed once its carry reaches zero. Pruning is the caller's.
    /// Not thread-safe.
    /// </summary>
    internal sealed class EnemyForceCarry<TKey>
    {
        /// <summary>
        /// Holds only positive carries. An absent key means a carry of zero.
        /// </summary>
        private readonly Dictionary<TKey, float> carries = new Dictionary<TKey, float>();
        private readonly List<TKey> scratch = new List<TKey>(4);

        internal int Count => this.carries.Count;

        internal int Consume(TKey key, float force) => this.Consume(key, force, out _);

        // Also reports the carry held before this call, so it can be restored.
        internal int Consume(TKey key, float force, out float previous)
        {
            // A missing key leaves previous at 0.
            this.carries.TryGetValue(key, out previous);
            float carry = previous;
            int hit = MeleeSwingRules.ConsumeCarry(ref carry, force);
            // Zero or negative remainders drop the entry, so Count covers only enemies with banked
            // force.
            if (carry > 0f)
            {
                this.carries[key] = carry;
            }
            else
            {
                this.carries.Remove(key);
            }

            return hit;
        }

        // Puts back the carry a Consume call reported as previous.
        internal void Restore(TKey key, float previous)
        {
            // Restoring 0 or less removes the key, matching the storage rule in Consume.
            if (previous > 0f)
            {
                this.carries[key] = previous;
                return;
            }

            this.carries.Remove(key);
        }

        internal void Forget(TKey key)
        {
            this.carries.Remove(key);
        }

        // Removes every carried key the predicate reports gone, returning the number
        // dropped. Reusing the scratch list keeps a prune allocation-free once the dead
        // keys have been seen.
        internal int Prune(Predicate<TKey> gone)
        {
            if (this.carries.Count == 0)
            {
                return 0;
            }

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            this.scratch.Clear();
            foreach (KeyValuePair<TKey, float> entry in this.carries)
            {
                if (gone(entry.Key))
                {
                    this.scratch.Add(entry.Key);
                }
            }

            int removed = this.scratch.Count;
            for (int i = 0; i < removed; i++)
            {
                this.carries.Remove(this.scratch[i]);
            }

            this.scratch.Clear();
            return removed;
        }

        internal void Clear()
        {
            this.carries.Clear();
            this.scratch.Clear();
        }

        /// <summary>
        /// Always 0 after Prune or Clear returns.
        /// </summary>
        internal int RetainedScratch => this.scratch.Count;

    }
}
