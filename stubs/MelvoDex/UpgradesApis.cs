// Stand-in for the Upgrades plug-in: its public APIs (reserved keys, progression, save identity, held-item stow, effects).
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex
{
    // The reserved keys and the scavenger multiplier come from this plug-in's config file.
    [BepInPlugin("com.zenririx.upgrades", "Upgrades", "1.0.0")]
    public class UpgradesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            KeybindReservationApi.Reserved = Config.Bind("Keybinds", "Reserved Keys", "", "Ability keys, comma separated").Value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            ProgressionApi.ScavengerAmmoMultiplier = Config.Bind("Progression", "Scavenger Ammo Multiplier", 1f, "Ammo pickup multiplier").Value;
            Effects.BurningFireLightBudget.Budget = Config.Bind("Effects", "Fire Light Budget", 4, "Realtime fire lights at once").Value;
        }

        private void Update()
        {
            Effects.EnemyStatusEffects.Tick(Time.deltaTime);
        }
    }

    public static class KeybindReservationApi
    {
        internal static string[] Reserved = Array.Empty<string>();

        public static string[] GetReservedKeyNames() => (string[])Reserved.Clone();
    }

    public static class ProgressionApi
    {
        // From the config; the host's part may set it too.
        public static float ScavengerAmmoMultiplier = 1f;

        public static float GetScavengerAmmoMultiplier() => ScavengerAmmoMultiplier;
    }

    // The save identity is the open save file's name.
    public static class SaveIdentityApi
    {
        public static event Action StoresRepointed;
        public static event Action<string> SaveKeyDeleted;

        public static string GetCurrentSaveKey() => GameNetworkManager.Instance?.currentSaveFileName;

        public static string GetCurrentExistingOrSlotSaveKey() => GetCurrentSaveKey();
    }

    // Stow tokens per player: the held item stays put away while a token is live.
    public static class HeldItemStowApi
    {
        private static long _nextToken;
        private static readonly Dictionary<PlayerControllerB, HashSet<long>> Tokens = new Dictionary<PlayerControllerB, HashSet<long>>();

        public static long BeginStowToken(PlayerControllerB player, string reason, float safetyTimeoutSeconds, bool disableItemActions, bool force, bool silent)
        {
            if (player == null)
            {
                return 0;
            }
            if (!Tokens.TryGetValue(player, out var live))
            {
                Tokens[player] = live = new HashSet<long>();
            }
            live.Add(++_nextToken);
            return _nextToken;
        }

        public static bool IsStowTokenLive(PlayerControllerB player, long token) =>
            player != null && Tokens.TryGetValue(player, out var live) && live.Contains(token);

        public static void ReleaseStowToken(PlayerControllerB player, long token)
        {
            if (player != null && Tokens.TryGetValue(player, out var live))
            {
                live.Remove(token);
            }
        }

        public static void EndStow(PlayerControllerB player, string reason)
        {
            if (player != null)
            {
                Tokens.Remove(player);
            }
        }

        public static bool IsStowed(PlayerControllerB player) =>
            player != null && Tokens.TryGetValue(player, out var live) && live.Count > 0;
    }
}

namespace MelvoDex.Effects
{
    // Burning enemies take their tick damage from the burn's source until the duration runs out.
    public static class EnemyStatusEffects
    {
        private sealed class Burn
        {
            public PlayerControllerB Source;
            public float Remaining;
            public int DamagePerTick;
            public float TickInterval;
            public float UntilTick;
        }

        private static readonly Dictionary<EnemyAI, Burn> Burning = new Dictionary<EnemyAI, Burn>();

        public static void ApplyBurning(EnemyAI enemy, PlayerControllerB sourcePlayer, float duration, int damagePerTick, float tickInterval)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                return;
            }
            Burning[enemy] = new Burn { Source = sourcePlayer, Remaining = duration, DamagePerTick = damagePerTick, TickInterval = tickInterval, UntilTick = tickInterval };
        }

        // The burning player, or null when the enemy is not alight.
        public static PlayerControllerB BurningSource(EnemyAI enemy) => Burning.TryGetValue(enemy, out var burn) ? burn.Source : null;

        internal static void Tick(float dt)
        {
            foreach (var pair in new List<KeyValuePair<EnemyAI, Burn>>(Burning))
            {
                var burn = pair.Value;
                burn.Remaining -= dt;
                burn.UntilTick -= dt;
                if (pair.Key != null && !pair.Key.isEnemyDead && burn.UntilTick <= 0f)
                {
                    burn.UntilTick += burn.TickInterval;
                    pair.Key.HitEnemy(burn.DamagePerTick, burn.Source);
                }
                if (pair.Key == null || pair.Key.isEnemyDead || burn.Remaining <= 0f)
                {
                    Burning.Remove(pair.Key);
                }
            }
        }
    }

    public static class SlideAnimationBridge
    {
        // The players in a slide; the host's part puts a player in and takes it out.
        public static readonly HashSet<PlayerControllerB> Sliding = new HashSet<PlayerControllerB>();

        public static bool IsActive(PlayerControllerB player) => player != null && Sliding.Contains(player);
    }

    // Only the first lights registered within the budget stay lit.
    public static class BurningFireLightBudget
    {
        internal static int Budget = 4;
        private static readonly List<Light> Lights = new List<Light>();

        public static void Register(Light light)
        {
            if (!Lights.Contains(light))
            {
                Lights.Add(light);
            }
        }

        public static void Unregister(Light light) => Lights.Remove(light);

        public static void Tick()
        {
            Lights.RemoveAll(light => light == null);
            for (int i = 0; i < Lights.Count; i++)
            {
                Lights[i].enabled = i < Budget;
            }
        }
    }
}

namespace MelvoDex.Patches
{
    // The debug camera is ZENRIRIXDebugTools' third-person toggle, when that plug-in is loaded.
    public static class LedgeMantlePatch
    {
        public static bool IsDebugThirdPersonCamActive() =>
            Type.GetType("ZENRIRIXDebugTools.DebugGUI, ZENRIRIXDebugTools", false)?.GetField("ThirdPersonCam")?.GetValue(null) is bool active && active;
    }
}
