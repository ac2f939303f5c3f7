using GameNetcodeStuff;
using HarmonyLib;

namespace MelvoDex.Weapons;

/// <summary>
/// Installs the local player's camera recoil driver during player setup, before gameplay input can
/// apply a kick.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
internal static class WeaponRecoilDriverBootstrap
{
    /// <summary>
    /// Runs after the game's method and acts only on the local player's object. ApplyKick still
    /// adds the driver later if no camera existed here.
    /// </summary>
    [HarmonyPostfix]
    private static void PostConnectClientToPlayerObject(PlayerControllerB __instance)
    {
        if (__instance == null || __instance != GameNetworkManager.Instance?.localPlayerController) return;
        WeaponRecoil.EnsureDriver(__instance);
    }
}
