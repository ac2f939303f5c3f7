/*
 * Finds the local player, preferring GameNetworkManager's reference and falling back to
 * StartOfRound's.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>Resolves the local player through the network manager, falling back to the round.</summary>
    internal static class LocalPlayerLookup
    {
        internal static PlayerControllerB Resolve()
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB viaManager = networkManager != null ? networkManager.localPlayerController : null;
            if (viaManager != null)
            {
                return viaManager;
            }

            StartOfRound round = StartOfRound.Instance;
            // Null when both are missing; HitConfirmNet then treats the attacker as not local.
            return round != null ? round.localPlayerController : null;
        }
    }
}
