/*
 * Registers ArmoryHotbarAmmoProvider.Instance with an external hotbar provider type found by
 * reflection, once per Initialize and Shutdown cycle. The unregister method and the host's
 * OwnsAmmoReadout member are bound only after the host accepts the provider, and until then
 * OwnsAmmoReadout reads false. Shutdown unregisters through CombatReticleHostBridge.Invoke, which
 * skips a null method, and then clears the binding.
 */
using System;
using System.Reflection;
using MelvoDex;

namespace BetterArmory
{
    internal static class HotbarAmmoHostBridge
    {
        private const string ProviderTypeName = "Y4NGZUI.HotbarAmmoProvider, Y4NGZUI";
        /// <summary>
        /// This logger fires on the first failing ownership read after each bind.
        /// </summary>
        private static readonly AmmoReadoutOwnership Ownership = new AmmoReadoutOwnership(message =>
            Plugin.Log?.LogWarning($"[BetterArmory] Y4NGZUI's {nameof(OwnsAmmoReadout)} failed; the ammo counter stays drawn: {message}"));
        private static MethodInfo _unregisterProvider;
        private static bool _initialized;

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Set before the reflection work, so a missing type, a refusal or an exception is not
            // retried until Shutdown.
            _initialized = true;
            try
            {
                var type = Type.GetType(ProviderTypeName, throwOnError: false);
                var register = type?.GetMethod("RegisterProvider", BindingFlags.Public | BindingFlags.Static);
                if (register == null)
                {
                    Plugin.Log?.LogInfo("[BetterArmory] Y4NGZUI's hotbar ammo feed is not loaded; the hotbar draws no Better Armory ammo bars.");
                    return;
                }

                // A non-bool result counts as a refusal.
                bool success = register.Invoke(null, new object[] { ArmoryHotbarAmmoProvider.Instance }) is bool accepted && accepted;
                if (success)
                {
                    _unregisterProvider = type.GetMethod("UnregisterProvider", BindingFlags.Public | BindingFlags.Static);
                    // Binds the host member that has the same name as this class's
                    // OwnsAmmoReadout; if that member is missing, the ownership read returns
                    // false.
                    Ownership.Bind(type, nameof(OwnsAmmoReadout));
                }
                else
                {
                    Plugin.Log?.LogWarning("[BetterArmory] Y4NGZUI refused the hotbar ammo provider; the hotbar draws no Better Armory ammo bars.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[BetterArmory] Y4NGZUI hotbar ammo registration failed: {ex.GetBaseException().Message}");
            }
        }

        internal static bool OwnsAmmoReadout() => Ownership.Read();

        internal static void Shutdown()
        {
            // Reverse of registration, provider included.
            CombatReticleHostBridge.Invoke(_unregisterProvider, ArmoryHotbarAmmoProvider.Instance);
            _unregisterProvider = null;
            Ownership.Clear();
            _initialized = false;
        }
    }
}
