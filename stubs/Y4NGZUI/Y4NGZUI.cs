// Stand-in for the Y4NGZUI UI plug-in: theme palette, gameplay UI visibility, HUD motion, and the reticle and hotbar hosts that poll registered providers.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace Y4NGZUI
{
    [BepInPlugin("com.zenririx.ui", "Y4NGZUI", "1.0.0")]
    public class UiPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Vector3 _lastPosition;

        private void Awake()
        {
            Log = Logger;
            UiTheme.GlobalUiOverhaulEnabled = Config.Bind("Theme", "Global UI Overhaul", true, "Theme every HUD").Value;
            uint rgb = Convert.ToUInt32(Config.Bind("Theme", "Accent", "3AA0FF", "Accent colour, RRGGBB").Value, 16);
            UiTheme.Accent = new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
            HotbarAmmoProvider.AmmoBars = Config.Bind("Hotbar", "Ammo Bars", true, "The hotbar draws the held items' ammo");
        }

        // Each frame: the gameplay UI shows while the local player is alive and out of the terminal, the HUD sways
        // against the player's movement, and the reticle and hotbar poll their providers.
        private void Update()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            GameplayUiVisibility.IsVisible = player != null && !player.isPlayerDead && !player.inTerminalMenu;
            if (player != null && Time.deltaTime > 0f)
            {
                Vector3 velocity = (player.transform.position - _lastPosition) / Time.deltaTime;
                _lastPosition = player.transform.position;
                GameplayHudMotion.Sample(new Vector2(Mathf.Clamp(-velocity.x * 0.01f, -1f, 1f), Mathf.Clamp(-velocity.y * 0.01f, -1f, 1f)));
            }
            CombatReticleProvider.Poll(player);
            HotbarAmmoProvider.Poll(player);
        }
    }

    public static class UiTheme
    {
        public static bool GlobalUiOverhaulEnabled { get; internal set; }
        public static Color Accent { get; internal set; } = new Color(0.23f, 0.63f, 1f, 1f);
        public static Color Dim => Scale(Accent, 0.8f, 0.88f);
        public static Color Faint => Scale(Accent, 0.5f, 0.24f);
        public static Color Panel => Scale(Accent, 0.12f, 0.88f);
        public static Color Muted => new Color(0.58f, 0.6f, 0.64f, 0.85f);
        public static Color Warning => new Color(1f, 0.82f, 0.2f, 1f);
        public static Color Danger => new Color(0.86f, 0.16f, 0.14f, 1f);

        private static Color Scale(Color color, float brightness, float alpha) =>
            new Color(color.r * brightness, color.g * brightness, color.b * brightness, alpha);
    }

    public static class GameplayUiVisibility
    {
        public static bool IsVisible { get; internal set; } = true;
    }

    public static class GameplayHudMotion
    {
        public static event Action<Vector2> MotionSampled;

        public static Vector2 CurrentOffset { get; private set; }

        internal static void Sample(Vector2 offset)
        {
            CurrentOffset = offset;
            MotionSampled?.Invoke(offset);
        }
    }

    public static class CombatReticleProvider
    {
        private static object _provider;
        internal static int Shape = -1;
        internal static float Radius;

        public static bool RegisterProvider(object provider)
        {
            if (provider == null || _provider != null)
            {
                return false;
            }
            _provider = provider;
            UiPlugin.Log?.LogInfo("Combat reticle provider registered: " + provider.GetType().Name);
            return true;
        }

        public static void UnregisterProvider(object provider)
        {
            if (provider == _provider)
            {
                _provider = null;
            }
        }

        internal static void Poll(PlayerControllerB player)
        {
            if (_provider == null)
            {
                return;
            }
            int shape = (int)Call(_provider, "ResolveWeaponShape", player);
            Radius = (float)Call(_provider, "ResolveWeaponRadius", player);
            if (shape != Shape)
            {
                Shape = shape;
                UiPlugin.Log?.LogInfo("Combat reticle shape " + shape + ", radius " + Radius);
            }
        }

        internal static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance).Invoke(target, arguments);
        }
    }

    public static class CombatReticleHud
    {
        internal static int Hits;
        internal static bool Visible = true;

        public static void PulseHit() => Hits++;

        public static void SetPresentationVisible(bool visible) => Visible = visible;

        public static void DestroyInstance()
        {
            Hits = 0;
            Visible = true;
        }
    }

    public static class HotbarAmmoProvider
    {
        private static object _provider;
        private static string _keys;
        internal static ConfigEntry<bool> AmmoBars;
        internal static readonly int[] Rounds = new int[16];

        public static bool RegisterProvider(object provider)
        {
            if (provider == null || _provider != null)
            {
                return false;
            }
            _provider = provider;
            return true;
        }

        public static void UnregisterProvider(object provider)
        {
            if (provider == _provider)
            {
                _provider = null;
            }
        }

        // While a provider is registered and the ammo bars are on, the hotbar draws the ammo.
        public static bool OwnsAmmoReadout() => _provider != null && AmmoBars.Value;

        internal static void Poll(PlayerControllerB player)
        {
            if (_provider == null || player == null)
            {
                return;
            }
            var keys = new object[2];
            if ((bool)_provider.GetType().GetMethod("TryGetHotbarKeys").Invoke(_provider, keys))
            {
                string text = "reload [" + keys[0] + "], throw [" + keys[1] + "]";
                if (text != _keys)
                {
                    _keys = text;
                    UiPlugin.Log?.LogInfo("Hotbar keys: " + text);
                }
            }
            for (int i = 0; i < player.ItemSlots.Length && i < Rounds.Length; i++)
            {
                var ammo = new object[] { player.ItemSlots[i], 0, 0 };
                int rounds = player.ItemSlots[i] != null && (bool)_provider.GetType().GetMethod("TryGetHotbarAmmo").Invoke(_provider, ammo) ? (int)ammo[1] : -1;
                if (rounds != Rounds[i])
                {
                    Rounds[i] = rounds;
                    UiPlugin.Log?.LogInfo("Hotbar slot " + i + ": " + (rounds < 0 ? "no ammo bar" : rounds + "/" + ammo[2]));
                }
            }
        }
    }
}
