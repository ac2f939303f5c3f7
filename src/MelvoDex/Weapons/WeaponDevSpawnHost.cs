/*
 * A MonoBehaviour added once to the persistent runner host checks the keyboard each frame and
 * force-spawns weapons at the local player. It can also spawn the heavy shotgun once by itself
 * after the host player has been controlled for a while. Update first lets the VFX isolation key
 * claim the frame, which plays the next listed effect prefab in front of the camera. Only if that
 * key does not claim the frame, and Enabled is set, does Update run the auto-spawn check and then
 * the spawn keys. The static key and flag fields are read on every Update, so changing them takes
 * effect without adding the component again.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvoDex.Weapons;

/// <summary>
/// Tiny dev helper: attach to the always-on persistent runner host (so it
/// survives scene transitions), then press a spawn key to force-spawn
/// a weapon at the local player. This key-driven path lets the spawn code
/// be exercised repeatedly through a full run. Keys default to Home
/// (shotgun), End (revolver), PageDown (flamethrower) and Delete (native).
/// </summary>
internal sealed class WeaponDevSpawnHost : MonoBehaviour
{
    internal static Key SpawnKey = Key.Home;
    internal static Key SpawnRevolverKey = Key.End;
    internal static Key SpawnFlamethrowerKey = Key.PageDown;
    internal static Key SpawnNativeKey = Key.Delete;
    /// <summary>
    /// Null turns off the VFX isolation test. The test also needs WeaponVfxDiagnostics.Enabled to
    /// be true.
    /// </summary>
    internal static Key? VfxIsolationKey = Key.F9;
    internal static bool Enabled = true;
    internal static bool AutoSpawn = true;

    /// <summary>
    /// Holds the frame number of the last handled press and is shared by the isolation test and the
    /// spawn keys, so at most one press is handled per frame; -1 means no press yet.
    /// </summary>
    private int _lastFrame = -1;
    /// <summary>
    /// Holds the Time.time when the auto-spawn conditions began holding without a break, or -1
    /// while they do not hold.
    /// </summary>
    private float _controlledSince = -1f;
    /// <summary>
    /// Index into IsolationPrefabs of the next effect to play; it wraps to 0 after the last entry.
    /// </summary>
    private int _isolationIndex;

    private static readonly string[] IsolationPrefabs =
    {
        "ZENRIRIX_MuzzleFlash_01",
        "ZENRIRIX_MuzzleFlash_02",
        "ZENRIRIX_MuzzleFlash_03",
        "ZENRIRIX_HitImpact_Concrete_01",
        "ZENRIRIX_HitImpact_Concrete_02",
        "ZENRIRIX_HitImpact_Metal_01",
        "ZENRIRIX_HitImpact_Wood_01",
        "ZENRIRIX_HitImpact_Wood_02",
    };

    /// <summary>
    /// Does nothing when the runner host does not exist yet or already has this component, so
    /// repeated calls add at most one instance.
    /// </summary>
    internal static void Ensure()
    {
        GameObject host = BetterArmory.ArmoryPersistentRunner.Host;
        if (host == null || host.GetComponent<WeaponDevSpawnHost>() != null)
        {
            return;
        }
        host.AddComponent<WeaponDevSpawnHost>();
        BetterArmory.Plugin.Log?.LogInfo(
            $"[CyviMexs] Dev spawn host attached (enabled={Enabled}, autoSpawn={AutoSpawn}, shotgun={SpawnKey}, revolver={SpawnRevolverKey}, flamethrower={SpawnFlamethrowerKey}, native={SpawnNativeKey}).");
    }

    private bool _loggedAlive;

    private void Update()
    {
        // Logs once per component instance on the first Update and reports whether a keyboard
        // device is present.
        if (!_loggedAlive)
        {
            _loggedAlive = true;
            BetterArmory.Plugin.Log?.LogInfo(
                $"[CyviMexs] Dev spawn host Update is live (enabled={Enabled}, key={SpawnKey}, " +
                $"keyboard={(Keyboard.current != null ? "ok" : "null")}).");
        }

        // A handled isolation press ends the frame, so neither the spawn keys nor the auto-spawn
        // check run on that frame.
        if (TryVfxIsolationTest())
        {
            return;
        }
        if (!Enabled)
        {
            return;
        }
        // Runs before the keyboard check, so the auto-spawn still works when no keyboard is
        // connected.
        TryAutoSpawn();
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        bool pressedShotgun = keyboard[SpawnKey].wasPressedThisFrame;
        bool pressedRevolver = keyboard[SpawnRevolverKey].wasPressedThisFrame;
        bool pressedFlamethrower = keyboard[SpawnFlamethrowerKey].wasPressedThisFrame;
        bool pressedNative = keyboard[SpawnNativeKey].wasPressedThisFrame;
        if (!pressedShotgun && !pressedRevolver && !pressedFlamethrower && !pressedNative)
        {
            return;
        }
        if (_lastFrame == Time.frameCount)
        {
            return;
        }
        _lastFrame = Time.frameCount;
        // When pressed together with the other keys, the native key wins and spawns one of every
        // weapon that WeaponCatalog.AllNative yields, logging once per weapon.
        if (pressedNative)
        {
            bool any = false;
            foreach (WeaponConfig native in WeaponCatalog.AllNative())
            {
                any = true;
                BetterArmory.Plugin.Log?.LogInfo($"[CyviMexs] Dev spawn key pressed — attempting native {native.DisplayName} spawn.");
                NativeWeaponRegistry.DebugSpawnAtLocalPlayer(native);
            }

            if (!any)
            {
                BetterArmory.Plugin.Log?.LogInfo("[CyviMexs] Dev spawn key pressed — no native weapons are registered.");
            }
            return;
        }
        // Among the other keys the flamethrower wins, then the revolver; a press of only the
        // shotgun key falls through to HeavyShotgun.
        WeaponConfig config = pressedFlamethrower ? WeaponCatalog.FlameThrower :
            pressedRevolver ? WeaponCatalog.Revolver : WeaponCatalog.HeavyShotgun;
        BetterArmory.Plugin.Log?.LogInfo($"[CyviMexs] Dev spawn key pressed — attempting {config.DisplayName} spawn.");
        WeaponRuntimeRegistry.DebugSpawnAtLocalPlayer(config);
    }

    private bool TryVfxIsolationTest()
    {
        if (!VfxIsolationKey.HasValue || !WeaponVfxDiagnostics.Enabled)
        {
            return false;
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard is null || !keyboard[VfxIsolationKey.Value].wasPressedThisFrame)
        {
            return false;
        }
        // Returns true even when the frame was already handled, so Update still skips spawning on
        // that frame.
        if (_lastFrame == Time.frameCount)
        {
            return true;
        }
        _lastFrame = Time.frameCount;
        string prefab = IsolationPrefabs[_isolationIndex];
        // The index advances before the log, so the logged number is the next prefab's index. With
        // eight entries, the first press plays entry 0 and logs 1/8, and the eighth press wraps
        // the index back to 0.
        _isolationIndex = (_isolationIndex + 1) % IsolationPrefabs.Length;
        BetterArmory.Plugin.Log?.LogInfo(
            $"[CyviMexs] VFX isolation test key pressed — spawning '{prefab}' " +
            $"({_isolationIndex}/{IsolationPrefabs.Length} next).");
        WeaponMuzzleFlash.PlayIsolatedInFrontOfCamera(prefab, 1.5f);
        return true;
    }

    private bool _autoSpawned;

    /// <summary>
    /// Headless alternative to the key press: wait until this instance is the
    /// server and the local player is controlled and alive, let the session
    /// stabilize, then force-spawn the heavy shotgun once so the spawn path can
    /// be validated with no keyboard and no other players.
    /// </summary>
    private void TryAutoSpawn()
    {
        if (_autoSpawned || !AutoSpawn)
        {
            return;
        }
        NetworkManager net = NetworkManager.Singleton;
        PlayerControllerB local = StartOfRound.Instance != null
            ? StartOfRound.Instance.localPlayerController
            : null;
        // Any failed condition restarts the wait, so the delay counts only unbroken time as server
        // with a controlled, living local player.
        if (net == null || !net.IsServer || local == null || !local.isPlayerControlled || local.isPlayerDead)
        {
            _controlledSince = -1f;
            return;
        }
        if (_controlledSince < 0f)
        {
            _controlledSince = Time.time;
        }
        // Example: the conditions first hold at Time.time 10.0, so the spawn fires on the first
        // Update at or after 12.5.
        if (Time.time - _controlledSince < 2.5f)
        {
            return;
        }
        // The flag is set before spawning, so the shotgun is spawned at most once per component
        // instance, even if the spawn call throws.
        _autoSpawned = true;
        BetterArmory.Plugin.Log?.LogInfo("[CyviMexs] Dev auto-spawn firing (host + player controlled).");
        WeaponRuntimeRegistry.DebugSpawnAtLocalPlayer(WeaponCatalog.HeavyShotgun);
    }
}
