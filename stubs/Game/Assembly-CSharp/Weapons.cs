// Stand-in for the game: the shotgun, the shovel and the belt bag.
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool safetyOn = true;
    public bool isReloading;
    public bool hasHitGroundWithSafetyOff = true;
    public int gunCompatibleAmmoID = 1410;
    public int ammoSlotToUse = -1;
    public float misfireTimer = 30f;
    public float reloadTime = 0.95f;
    public Transform shotgunRayPoint;
    public MeshRenderer shotgunShellLeft;
    public MeshRenderer shotgunShellRight;
    public MeshRenderer shotgunShellInHand;
    public AudioSource gunAudio;
    public AudioSource gunShootAudio;
    public ParticleSystem gunShootParticle;
    public AudioClip[] gunShootSFX;
    public AudioClip gunReloadSFX;
    public AudioClip gunReloadFinishSFX;
    public AudioClip noAmmoSFX;
    public AudioClip gunSafetySFX;
    public AudioClip switchSafetyOnSFX;
    public AudioClip switchSafetyOffSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (isReloading || playerHeldBy == null)
        {
            return;
        }
        if (shellsLoaded <= 0 || safetyOn)
        {
            if (gunAudio != null)
            {
                gunAudio.PlayOneShot(safetyOn ? gunSafetySFX : noAmmoSFX);
            }
            return;
        }
        Transform aim = playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : transform;
        Vector3 origin = shotgunRayPoint != null ? shotgunRayPoint.position : aim.position;
        ShootGun(origin, aim.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        shellsLoaded = Mathf.Max(0, shellsLoaded - 1);
        if (gunShootAudio != null)
        {
            RoundManager.PlayRandomClip(gunShootAudio, gunShootSFX, true);
        }
        if (gunShootParticle != null)
        {
            gunShootParticle.Play();
        }
        foreach (EnemyAICollisionDetect detect in Object.FindObjectsByType<EnemyAICollisionDetect>(FindObjectsSortMode.None))
        {
            Vector3 toTarget = detect.transform.position - shotgunPosition;
            float distance = toTarget.magnitude;
            if (distance > 15f || Vector3.Angle(shotgunForward, toTarget) > 30f)
            {
                continue;
            }
            int force = distance < 3.7f ? 5 : distance < 6f ? 3 : 2;
            ((IHittable)detect).Hit(force, shotgunForward, playerHeldBy, true, 1);
        }
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && local != playerHeldBy && !local.isPlayerDead)
        {
            Vector3 toLocal = local.transform.position - shotgunPosition;
            if (toLocal.magnitude < 15f && Vector3.Angle(shotgunForward, toLocal) < 30f)
            {
                local.DamagePlayer(toLocal.magnitude < 3.7f ? 100 : toLocal.magnitude < 6f ? 40 : 20, true, true, CauseOfDeath.Gunshots, 0, false, shotgunForward * 30f);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (!right)
        {
            safetyOn = !safetyOn;
            if (gunAudio != null)
            {
                gunAudio.PlayOneShot(safetyOn ? switchSafetyOnSFX : switchSafetyOffSFX);
            }
            SetSafetyControlTip();
        }
        else if (!isReloading && shellsLoaded < 2)
        {
            StartReloadGun();
        }
    }

    public void StartReloadGun()
    {
        if (ReloadedGun())
        {
            StartCoroutine(ReloadGunAnimation());
        }
        else if (gunAudio != null)
        {
            gunAudio.PlayOneShot(noAmmoSFX);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public bool ReloadedGun()
    {
        if (playerHeldBy == null)
        {
            return false;
        }
        for (int i = 0; i < playerHeldBy.ItemSlots.Length; i++)
        {
            if (playerHeldBy.ItemSlots[i] is GunAmmo ammo && ammo.ammoType == gunCompatibleAmmoID)
            {
                ammoSlotToUse = i;
                return true;
            }
        }
        return false;
    }

    private IEnumerator ReloadGunAnimation()
    {
        isReloading = true;
        ReloadGunEffectsServerRpc(true);
        yield return new WaitForSeconds(reloadTime);
        if (playerHeldBy != null)
        {
            playerHeldBy.DestroyItemInSlotAndSync(ammoSlotToUse);
        }
        ammoSlotToUse = -1;
        shellsLoaded = Mathf.Clamp(shellsLoaded + 1, 0, 2);
        ReloadGunEffectsServerRpc(false);
        isReloading = false;
    }

    /// <summary>
    /// Calls the client method directly on this instance, with no network message; in the game the
    /// ServerRpc runs on the server, which then runs the ClientRpc on every client.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ReloadGunEffectsServerRpc(bool start = true)
    {
        ReloadGunEffectsClientRpc(start);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ReloadGunEffectsClientRpc(bool start = true)
    {
        if (gunAudio != null)
        {
            gunAudio.PlayOneShot(start ? gunReloadSFX : gunReloadFinishSFX);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void SetControlTipsForItem()
    {
        base.SetControlTipsForItem();
        SetSafetyControlTip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void SetSafetyControlTip()
    {
        if (IsOwner && HUDManager.Instance != null)
        {
            HUDManager.Instance.ChangeControlTip(3, safetyOn ? "Turn safety off: [Q]" : "Turn safety on : [Q]");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void EquipItem()
    {
        base.EquipItem();
        hasHitGroundWithSafetyOff = false;
        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void PocketItem()
    {
        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = false;
        }
        isReloading = false;
        base.PocketItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void DiscardItem()
    {
        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = false;
        }
        isReloading = false;
        base.DiscardItem();
    }

    // The ship save keeps the loaded shells.
    public override int GetItemDataToSave()
    {
        return shellsLoaded;
    }

    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);
        shellsLoaded = saveData;
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public int shovelMask = ~0;
    public PlayerControllerB previousPlayerHeldBy;
    public AudioClip[] hitSFX;
    public AudioClip swing;
    public AudioSource shovelAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null || !buttonDown)
        {
            return;
        }
        previousPlayerHeldBy = playerHeldBy;
        if (shovelAudio != null)
        {
            shovelAudio.PlayOneShot(swing);
        }
        HitShovel(!isHeld);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void HitShovel(bool cancel = false)
    {
        if (previousPlayerHeldBy == null || cancel)
        {
            return;
        }
        Transform view = previousPlayerHeldBy.gameplayCamera != null ? previousPlayerHeldBy.gameplayCamera.transform : previousPlayerHeldBy.transform;
        var hits = new RaycastHit[16];
        int count = Physics.SphereCastNonAlloc(view.position + view.right * -0.35f, 0.8f, view.forward, hits, 1.5f, shovelMask, QueryTriggerInteraction.Collide);
        var done = new HashSet<IHittable>();
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            IHittable hittable = hit.collider != null ? hit.collider.GetComponentInParent<IHittable>() : null;
            if (hittable == null || ReferenceEquals(hittable, previousPlayerHeldBy) || !done.Add(hittable))
            {
                continue;
            }
            hittable.Hit(shovelHitForce, view.forward, previousPlayerHeldBy, true, 1);
            if (shovelAudio != null && hitSFX != null && hitSFX.Length > 0)
            {
                RoundManager.PlayRandomClip(shovelAudio, hitSFX, true);
            }
        }
    }
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void TryAddObjectToBag(GrabbableObject gObject)
    {
        if (gObject == null || gObject == this || objectsInBag.Contains(gObject) || gObject.isHeld)
        {
            return;
        }
        objectsInBag.Add(gObject);
        gObject.grabbable = false;
        gObject.parentObject = transform;
        gObject.EnableItemMeshes(false);
    }
}
