/*
 * Decides which players fire can burn, keeps the burn interval within bounds, and spaces repeated
 * burns with a clock keyed per player.
 */
using System.Collections.Generic;

namespace MelvoDex.Weapons
{
/// <summary>
/// Rules for burning players with fire: which players can be burned, the burn interval bounds,
/// and a per-player clock that spaces out repeated burns.
/// </summary>
internal static class FlamethrowerPlayerBurnRules
{
    internal const int DefaultPlayerDamage = 8;
    internal const float DefaultIntervalSeconds = 0.5f;
    internal const float MinIntervalSeconds = 0.25f;
    internal const float MaxIntervalSeconds = 5f;
    internal const int MaxPlayerDamage = 100;

    internal static bool IsBurnable(bool isHolder, bool isControlled, bool isDead, bool isDoused, int damage)
    {
        return !isHolder && isControlled && !isDead && !isDoused && damage > 0;
    }

    internal static float ClampInterval(float seconds)
    {
        // NaN falls back to the 0.5-second default; other values are clamped to 0.25 through 5, so
        // infinity gives 5.
        if (float.IsNaN(seconds))
        {
            return DefaultIntervalSeconds;
        }

        if (seconds < MinIntervalSeconds)
        {
            return MinIntervalSeconds;
        }

        if (seconds > MaxIntervalSeconds)
        {
            return MaxIntervalSeconds;
        }

        return seconds;
    }

    internal sealed class PlayerBurnClock
    {
        private readonly Dictionary<ulong, float> _lastBurnAt = new Dictionary<ulong, float>();

        internal int Count => _lastBurnAt.Count;

        /// <summary>
        /// Allows a burn and records the time when the player has no record or the interval has
        /// passed: burned at 10.0 with interval 0.5, a burn at 10.3 is refused and one at 10.5
        /// allowed. A refusal leaves the recorded time unchanged.
        /// </summary>
        internal bool TryConsume(ulong playerKey, float now, float intervalSeconds)
        {
            if (_lastBurnAt.TryGetValue(playerKey, out float lastBurnAt) &&
                now < lastBurnAt + intervalSeconds)
            {
                return false;
            }

            _lastBurnAt[playerKey] = now;
            return true;
        }

        internal void Clear()
        {
            _lastBurnAt.Clear();
        }
    }
}
}
