/*
 * Picks where a held weapon's next shot visually starts and points. The first-person bore is tried
 * first. Only if that fails does it fall back to the world instance's landmarks, and only when
 * their resolved host is authoritative. A false return carries the reason in the failure enum.
 */
namespace MelvoDex.Weapons;

using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Resolves the next-shot visual bore for held weapons: the first-person bore
/// when one is available, otherwise the bore from the world instance's landmarks.
/// </summary>
internal static class WeaponVisualBore
{
    internal static bool TryResolve(
        GameObject? worldInstance,
        WeaponLandmarks? landmarks,
        IY4NGZFpWeapon? fpWeapon,
        PlayerControllerB? fpHeldBy,
        out Vector3 origin,
        out Vector3 direction,
        out Transform? host,
        out bool firstPerson,
        out WeaponVisualBoreFailure failure)
    {
        // Defaults let every early return leave usable outputs.
        origin = Vector3.zero;
        direction = Vector3.forward;
        host = null;
        firstPerson = false;
        failure = WeaponVisualBoreFailure.None;

        if (worldInstance == null || landmarks is null)
        {
            failure = WeaponVisualBoreFailure.MissingArguments;
            return false;
        }

        // Out parameters are always assigned by the callee, so from here origin, direction and
        // host hold that call's values even when it returns false.
        firstPerson = WeaponFirstPersonAnimation
            .TryGetFirstPersonBore(fpWeapon, fpHeldBy, landmarks, out origin, out direction, out host);
        if (firstPerson)
        {
            return true;
        }

        if (!WeaponLandmarkResolver.ResolvedHostIsAuthoritative(worldInstance, landmarks))
        {
            failure = WeaponVisualBoreFailure.NonAuthoritativeHost;
            return false;
        }

        if (!WeaponLandmarkResolver.TryGetBore(worldInstance, landmarks, out origin, out direction))
        {
            failure = WeaponVisualBoreFailure.BoreUnresolved;
            return false;
        }

        // The world-path host is looked up only after the bore resolves.
        host = WeaponLandmarkResolver.HostFor(worldInstance, landmarks);
        return true;
    }
}
