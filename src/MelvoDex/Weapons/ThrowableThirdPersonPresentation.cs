using System;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Weapons;

/// <summary>
/// The third-person pose every client sees while someone throws a grenade or molotov.
/// The throw clip runs on the body's animation layer, and the thrown prop (plus the
/// molotov's lighter) is mounted in the body's hands while it plays.
/// </summary>
internal sealed class ThrowableThirdPersonPresentation
{
    /// <summary>`hand.R`, the bone the thrown prop is parented under.</summary>
    private const string RightHandPath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";

    /// <summary>`hand.L`, where the molotov's lighter is held.</summary>
    private const string LeftHandPath = "spine/spine.001/spine.002/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L";

    /// <summary>The grenade's seat in `hand.R`.</summary>
    private static readonly Vector3 GrenadeSeatPosition = new(-0.00677f, 0.08473f, -0.05f);
    private static readonly Quaternion GrenadeSeatRotation = Quaternion.Euler(0f, 180f, 85.43219f);

    /// <summary>The molotov bottle's seat in `hand.R` and the lighter's seat in `hand.L`.</summary>
    private static readonly Vector3 BottleSeatPosition = new(-0.08652f, 0.07836f, -0.045f);
    private static readonly Quaternion BottleSeatRotation = Quaternion.Euler(0f, 180f, 85.43215f);
    private static readonly Vector3 LighterSeatPosition = new(0.02542f, 0.06904f, -0.02806f);
    private static readonly Quaternion LighterSeatRotation = Quaternion.Euler(359.8019f, 176.0098f, 272.8078f);

    private readonly ThrowableKind _kind;

    private InteractionAnimationHandle _handle;
    private GameObject _throwable;
    private GameObject _lighter;
    /// <summary>
    /// -1 means not released yet; Time.time is never negative, so any recorded release makes
    /// Released true.
    /// </summary>
    private float _releasedAt = -1f;

    private ThrowableThirdPersonPresentation(ThrowableKind kind, InteractionAnimationHandle handle)
    {
        _kind = kind;
        _handle = handle;
    }

    /// <summary>
    /// False once Stop has emptied the handle, or once the layer no longer runs this interaction.
    /// </summary>
    internal bool IsLive => _handle.IsValid
                            && LCInteractionAnimationAPI.IsInteractionActive(_handle);

    /// <summary>True once the Throw callback fired for this presentation.</summary>
    internal bool Released => _releasedAt >= 0f;

    /// <summary>
    /// Starts the Throw clip in the body layer and, only if that succeeded, mounts the
    /// props into the hands. Returns null when the clip could not start;
    /// <paramref name="reason"/> then says why and nothing was installed.
    /// </summary>
    internal static ThrowableThirdPersonPresentation TryStart(
        PlayerControllerB player,
        ThrowableKind kind,
        out string reason)
    {
        // Props are mounted only after the clip started, so a failed start leaves nothing in the
        // hands to clean up.
        if (!WeaponThirdPersonAnimation.TryStartThrowable(
                player, ThrowableIdFor(kind), out InteractionAnimationHandle handle, out reason))
        {
            return null;
        }
        ThrowableThirdPersonPresentation presentation = new(kind, handle);
        presentation.MountProps(player);
        return presentation;
    }

    /// <summary>Lights the molotov rag on the bottle in hand.</summary>
    internal void Ignite()
    {
        if (_kind == ThrowableKind.Molotov && _throwable != null)
        {
            MolotovProjectile.LightRag(_throwable.transform);
        }
    }

    /// <summary>
    /// Records the release time once and fires the layer's release for the throw clip.
    /// </summary>
    internal void Release()
    {
        // A second call changes nothing: the layer release fires once and the release time is not
        // moved.
        if (Released)
        {
            return;
        }
        _releasedAt = Time.time;
        WeaponThirdPersonAnimation.FireThrowableRelease(_handle, ThrowableIdFor(_kind));
        if (_throwable != null)
        {
            BetterArmory.Plugin.Log?.LogInfo($"[Grenade] third-person {_kind} Throw fired; "
                + $"prop in hand at {_throwable.transform.position:F3}.");
        }
    }

    /// <summary>
    /// Hides the prop once the throw was released, logging how far it was from where
    /// the projectile spawned.
    /// </summary>
    internal void LetGo(Vector3 projectileSpawn)
    {
        // Does nothing before Release or once the prop is already hidden (Tick may have hidden it
        // first), so the gap is logged at most once.
        if (!Released || _throwable == null || !_throwable.activeSelf)
        {
            return;
        }
        Vector3 seat = _throwable.transform.position;
        BetterArmory.Plugin.Log?.LogInfo(
            $"[Grenade] third-person {_kind} let go at {seat:F3} on the release "
            + $"({Time.time - _releasedAt:F3} s after the Throw); "
            + $"projectile spawn {projectileSpawn:F3}, "
            + $"gap {Vector3.Distance(seat, projectileSpawn):F3} m.");
        _throwable.SetActive(false);
    }

    /// <summary>
    /// False, after stopping, once the layer no longer holds the clip; otherwise hides
    /// the prop as soon as it should no longer show and returns true.
    /// </summary>
    internal bool Tick()
    {
        // The layer dropped the clip before it ended, so this stops as not natural and destroys
        // both props.
        if (!IsLive)
        {
            Stop(natural: false);
            return false;
        }
        // Before release the elapsed argument is not a real interval, so Released is passed
        // alongside it.
        if (_throwable != null && _throwable.activeSelf
            && !ThrowableBodyThrowRules.ShowsThrowable(Released, Time.time - _releasedAt))
        {
            BetterArmory.Plugin.Log?.LogInfo(
                $"[Grenade] third-person {_kind} left the hand at {_throwable.transform.position:F3} "
                + $"({Time.time - _releasedAt:F3} s after the Throw).");
            _throwable.SetActive(false);
        }
        return true;
    }

    internal void Stop(bool natural)
    {
        WeaponThirdPersonAnimation.StopThrowable(_handle, ThrowableIdFor(_kind), natural);
        // With the handle emptied, IsLive reports false from now on.
        _handle = InteractionAnimationHandle.Empty;
        if (_throwable != null)
        {
            UnityEngine.Object.Destroy(_throwable);
        }
        // Nulling the fields makes Ignite, LetGo and Tick skip the destroyed props.
        _throwable = null;
        if (_lighter != null)
        {
            UnityEngine.Object.Destroy(_lighter);
        }
        _lighter = null;
    }

    /// <summary>The layer's clip id.</summary>
    private static string ThrowableIdFor(ThrowableKind kind)
    {
        // Any kind other than Molotov maps to the grenade clip.
        return kind == ThrowableKind.Molotov ? "molotov" : "grenade";
    }

    /// <summary>
    /// `hand.R` of a player's body, by path or else by name, or null if it is not there.
    /// </summary>
    internal static Transform FindBodyThrowingHand(PlayerControllerB player)
    {
        return FindHand(
            player?.playerBodyAnimator != null ? player.playerBodyAnimator.transform : null, RightHandPath, "hand.R");
    }

    private void MountProps(PlayerControllerB player)
    {
        // The body may be null; FindHand then returns null rather than throwing.
        Transform body = player.playerBodyAnimator != null ? player.playerBodyAnimator.transform : null;
        Transform rightHand = FindBodyThrowingHand(player);
        if (rightHand == null)
        {
            BetterArmory.Plugin.Log?.LogWarning("[Grenade] third-person pack: "
                + "the body's hand.R was not found; no hand props.");
            return;
        }
        // Props take the player model's layer, so the same cameras draw or cull them as the body.
        int layer = player.thisPlayerModel != null
            ? player.thisPlayerModel.gameObject.layer
            : rightHand.gameObject.layer;

        if (_kind == ThrowableKind.Molotov)
        {
            // CreateWorldVisual may return null; Seat passes null through, and Ignite, LetGo and
            // Tick then skip the bottle.
            _throwable = Seat(MolotovContentAssets.CreateWorldVisual(rightHand),
                BottleSeatPosition, BottleSeatRotation, layer);
            Transform leftHand = FindHand(body, LeftHandPath, "hand.L");
            GameObject lighter = MolotovContentAssets.LoadLighterPrefab();
            // The lighter is optional: without a left hand or a prefab only the bottle is shown.
            if (leftHand != null && lighter != null)
            {
                GameObject propLighter = UnityEngine.Object.Instantiate(lighter, leftHand);
                propLighter.name = "ZENRIRIX_MolotovTP_Lighter";
                _lighter = Seat(propLighter, LighterSeatPosition, LighterSeatRotation, layer);
            }
            // Return here so a molotov does not also get a grenade.
            return;
        }

        _throwable = Seat(GrenadeContentAssets.CreateWorldVisual(rightHand),
            GrenadeSeatPosition, GrenadeSeatRotation, layer);
    }

    /// <summary>
    /// Seats `prop` at the given offset under its parent, dividing position and scale by
    /// the parent's lossy scale, and moves it and its children onto `layer`.
    /// </summary>
    private static GameObject Seat(GameObject prop, Vector3 position, Quaternion rotation, int layer)
    {
        if (prop == null)
        {
            return null;
        }
        Transform propTransform = prop.transform;
        Vector3 scale = propTransform.localScale;
        // Only the x scale is used, so the hand is assumed to scale uniformly. Dividing by it
        // keeps the seat offset and size in world units. With a hand scale of 0.2, a seat 0.08 up
        // becomes 0.4 locally. The floor avoids dividing by zero. The prop must already have a
        // parent.
        float parentScale = Mathf.Max(propTransform.parent.lossyScale.x, 0.0001f);
        propTransform.localPosition = position / parentScale;
        propTransform.localRotation = rotation;
        propTransform.localScale = scale / parentScale;
        // The result includes the prop itself and its inactive children.
        foreach (Transform piece in prop.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            piece.gameObject.layer = layer;
        }
        return prop;
    }

    /// <summary>
    /// Resolves one hand by its path, falling back to a search by name.
    /// </summary>
    private static Transform FindHand(Transform body, string path, string name)
    {
        if (body == null)
        {
            return null;
        }
        // The path is tried first; a rig with another hierarchy falls back to a search by name.
        Transform byPath = body.Find(path);
        return byPath != null ? byPath : FindDeep(body, name);
    }

    /// <summary>
    /// Depth-first, with the root checked before its children; the first match wins.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }
        for (int c = 0; c < root.childCount; c++)
        {
            Transform found = FindDeep(root.GetChild(c), name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
