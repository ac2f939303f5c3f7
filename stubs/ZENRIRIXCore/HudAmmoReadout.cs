// Stand-in for the ZENRIRIXCore library: the HUD ammo readout store that HUD themes draw from.
using System;
using BepInEx.Configuration;

namespace ZENRIRIXCompany.Experience.UITheme
{
    // Keeps what the registered publisher last published; a change is written to the console.
    public static class HudAmmoReadout
    {
        public const int ProtocolVersion = 1;

        internal static bool Registered;
        internal static string Ammo;
        internal static bool Throwable;
        internal static ConfigEntry<bool> CompactRows;

        public static void Register()
        {
            Registered = true;
            Console.WriteLine("[ZENRIRIXCore] HUD ammo readout publisher registered");
        }

        public static void Unregister()
        {
            Clear();
            Registered = false;
        }

        public static void PublishMagazine(int weapon, int magazine, int size, int reserve) =>
            Show("weapon " + weapon + ": " + magazine + "/" + size + ", reserve " + reserve);

        public static void PublishMeter(int weapon, int kind, int percent, float fill, string prompt, bool promptDanger) =>
            Show("weapon " + weapon + ": meter " + kind + " at " + percent + "%" + (string.IsNullOrEmpty(prompt) ? "" : " [" + prompt + "]"));

        public static void ClearAmmo() => Show(null);

        public static void PublishThrowable(bool shown) => Throwable = shown;

        public static void Clear()
        {
            Show(null);
            Throwable = false;
        }

        // The themes ask for the compact rows through the plug-in's config.
        public static bool IsCompactRequested() => CompactRows != null && CompactRows.Value;

        private static void Show(string ammo)
        {
            if (Registered && ammo != Ammo)
            {
                Ammo = ammo;
                Console.WriteLine("[ZENRIRIXCore] HUD ammo readout: " + (ammo ?? "cleared"));
            }
        }
    }
}
