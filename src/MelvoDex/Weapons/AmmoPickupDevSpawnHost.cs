/*
 * Attaches a keyboard listener to the shared persistent host object and, when the listener is
 * enabled and the spawn key is pressed, asks the ammo pickup registry to spawn every pickup at the
 * local player. It spawns at most once per frame.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvoDex.Weapons
{
    internal sealed class AmmoPickupDevSpawnHost : MonoBehaviour
    {
        internal static bool Enabled = true;
        internal static Key SpawnKey = Key.Insert;
        private int _lastSpawnFrame = -1;

        internal static void Ensure()
        {
            try
            {
                GameObject host = BetterArmory.ArmoryPersistentRunner.Host;
                // Returns early when there is no host yet or the component is already attached, so
                // repeated calls leave at most one listener on the host.
                if (host == null || host.GetComponent<AmmoPickupDevSpawnHost>() != null) return;
                host.AddComponent<AmmoPickupDevSpawnHost>();
                BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXAmmo] Dev spawn host attached (enabled={Enabled}, key={SpawnKey}).");
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Could not attach the dev spawn host: " + ex.Message);
            }
        }

        private void Update()
        {
            try
            {
                Keyboard keyboard = Keyboard.current;
                // The frame check stops a second spawn in the same frame if Update runs twice
                // before Time.frameCount advances.
                if (!Enabled || keyboard == null || !keyboard[SpawnKey].wasPressedThisFrame || _lastSpawnFrame == Time.frameCount) return;
                _lastSpawnFrame = Time.frameCount;
                AmmoPickupRegistry.DebugSpawnAllAtLocalPlayer();
            }
            catch (System.Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Dev spawn input failed safely: " + ex.Message);
            }
        }
    }
}
