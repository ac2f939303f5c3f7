// Stand-in for the game: item definitions and grabbable items (held, pocketed, dropped, used).
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject
{
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public string[] toolTips;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool isScrap;
    public bool isDefensiveWeapon;
    public bool itemIsTrigger;
    public bool holdButtonUse;
    public bool canBeInspected;
    public bool canBeGrabbedBeforeGameStart;
    public bool allowDroppingAheadOfPlayer;
    public bool disallowUtilitySlot;
    public bool itemSpawnsOnGround = true;
    public bool requiresBattery;
    public bool isConductiveMetal;
    public bool saveItemVariable;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool syncInteractLRFunction;
    public bool meshOffset;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public int floorYOffset;
    public float verticalOffset;
    public float grabAnimationTime;
    public string grabAnim;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
    public AudioClip[] clinkAudios;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool isBeingUsed;
    public bool itemUsedUp;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public float fallTime = 1f;
    public int floorYRot = -1;
    public int scrapValue;
    public float useCooldown;
    public float currentUseCooldown;
    public string customGrabTooltip;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public MeshRenderer mainObjectRenderer;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public Vector3 originalScale = Vector3.one;
    public bool rotateObject;

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.itemSpawnsOnGround && !isHeld)
        {
            FallToGround();
        }
    }

    public virtual void Update()
    {
        if (currentUseCooldown > 0f)
        {
            currentUseCooldown -= Time.deltaTime;
        }
        if (parentObject != null && isHeld)
        {
            transform.position = parentObject.position;
            transform.rotation = parentObject.rotation;
            return;
        }
        if (!isHeld && !isHeldByEnemy && fallTime < 1f)
        {
            // Moves in a straight line: at 4 per second, the fall takes 0.25 s. The game eases the
            // fall with a curve instead.
            fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 4f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f)
            {
                reachedFloorTarget = true;
                if (!hasHitGround)
                {
                    hasHitGround = true;
                    AudioSource audio = GetComponent<AudioSource>();
                    if (audio != null && itemProperties != null && itemProperties.dropSFX != null)
                    {
                        audio.PlayOneShot(itemProperties.dropSFX);
                    }
                    OnHitGround();
                }
            }
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null && isHeld)
        {
            transform.position = parentObject.position;
            transform.rotation = parentObject.rotation;
        }
    }

    public virtual void OnHitGround()
    {
        reachedFloorTarget = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void EquipItem()
    {
        isPocketed = false;
        EnableItemMeshes(true);
        SetControlTipsForItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        parentObject = null;
        playerHeldBy = null;
        EnableItemMeshes(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void GrabItem()
    {
        isHeld = true;
        hasHitGround = false;
        fallTime = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
        isBeingUsed = isBeingUsed && right;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
        {
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
        }
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
        if (itemProperties != null && !itemProperties.saveItemVariable)
        {
            saveData = 0;
        }
    }

    public virtual void OnPlaceObject()
    {
        fallTime = 1f;
        reachedFloorTarget = true;
    }

    public virtual void GrabItemFromEnemy(EnemyAI enemy)
    {
        isHeldByEnemy = enemy != null;
    }

    public virtual void DiscardItemFromEnemy()
    {
        isHeldByEnemy = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void GrabItemOnClient()
    {
        GrabItem();
        if (itemProperties != null && playerHeldBy != null && playerHeldBy.IsOwner)
        {
            SetControlTipsForItem();
        }
    }

    public void DiscardItemOnClient()
    {
        DiscardItem();
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
        }
    }

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (deactivated || itemUsedUp || (buttonDown && currentUseCooldown > 0f))
        {
            return;
        }
        if (buttonDown)
        {
            currentUseCooldown = useCooldown;
        }
        ItemActivate(true, buttonDown);
    }

    public void ItemInteractLeftRightOnClient(bool right)
    {
        if (!deactivated && isHeld && !isPocketed)
        {
            ItemInteractLeftRight(right);
        }
    }

    public void FallToGround(bool randomizePosition = false)
    {
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
        startFallingPosition = transform.localPosition;
        Vector3 origin = transform.position + Vector3.up * 0.5f;
        Vector3 floor = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
        {
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        }
        if (randomizePosition)
        {
            floor += new Vector3((float)(SpawnRandom.NextDouble() - 0.5), 0f, (float)(SpawnRandom.NextDouble() - 0.5));
        }
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = enable;
        }
    }

    internal static readonly System.Random SpawnRandom = new System.Random(1);
}

public class PhysicsProp : GrabbableObject
{
}

public class GunAmmo : GrabbableObject
{
    public int ammoType;
}

public class KnifeItem : GrabbableObject
{
    public AudioClip[] hitSFX;
    public AudioClip[] swingSFX;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource target;

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie walkie in allWalkieTalkies)
        {
            if (walkie != null && walkie.isBeingUsed && walkie.target != null && walkie.target != audioSource)
            {
                walkie.target.PlayOneShot(clip, vol);
            }
        }
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public int creatureScanID;
    public bool requiresLineOfSight;
}
