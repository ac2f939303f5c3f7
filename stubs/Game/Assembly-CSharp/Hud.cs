// Stand-in for the game: HUD (control tips, tips shown), sound manager, menus, settings, interact triggers, deposit desk.
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

public enum ScreenShakeType
{
    Big,
    Small,
    Long,
    VeryStrong
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[4];
    public Image[] itemSlotIcons = new Image[4];
    public Image itemOnlySlotIcon;
    public RawImage playerScreenTexture;
    public GameObject HUDContainer;
    public TextMeshProUGUI clockNumber;
    public TextMeshProUGUI weightCounter;
    public bool hudHidden;
    public AudioSource UIAudio;
    public bool increaseHelmetCondensation;
    public List<string> tipsShown = new List<string>();
    public List<string> statusEffectsShown = new List<string>();
    public List<ScreenShakeType> cameraShakes = new List<ScreenShakeType>();

    public void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Only appends "header: body" to tipsShown. isWarning, useSave and prefsKey are ignored and
    /// nothing appears on screen, whereas the game's HUD shows the tip in its tip panel.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsShown.Add(headerText + ": " + bodyText);
    }

    /// <summary>
    /// Status effects, and the camera shakes below, are only recorded in lists. Nothing is shown
    /// and the view does not shake, as it would in the game.
    /// </summary>
    public void DisplayStatusEffect(string statusEffect)
    {
        statusEffectsShown.Add(statusEffect);
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        cameraShakes.Add(shakeType);
    }

    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        if (clearAllOther)
        {
            ClearControlTips();
        }
        if (toolTipNumber >= 0 && toolTipNumber < controlTipLines.Length && controlTipLines[toolTipNumber] != null)
        {
            controlTipLines[toolTipNumber].text = changeTo;
        }
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        if (allLines == null)
        {
            return;
        }
        int start = holdingItem ? 1 : 0;
        if (holdingItem && itemProperties != null && controlTipLines.Length > 0 && controlTipLines[0] != null)
        {
            controlTipLines[0].text = "Drop " + itemProperties.itemName + " : [G]";
        }
        for (int i = 0; i < allLines.Length && start + i < controlTipLines.Length; i++)
        {
            if (controlTipLines[start + i] != null)
            {
                controlTipLines[start + i].text = allLines[i];
            }
        }
    }

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines)
        {
            if (line != null)
            {
                line.text = string.Empty;
            }
        }
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public float timeSinceEarsStartedRinging = 100f;
    public float earsRingingTimer;

    public void Awake()
    {
        Instance = this;
    }

    public void Update()
    {
        timeSinceEarsStartedRinging += Time.deltaTime;
        earsRingingTimer = Mathf.Max(0f, earsRingingTimer - Time.deltaTime);
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public SelectableLevel testAllEnemiesLevel;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    public void Awake()
    {
        Instance = this;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;

    public void Awake()
    {
        Instance = this;
    }

    public void CancelBuildMode()
    {
        InBuildMode = false;
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Use : [E]";
    public Sprite hoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public bool disableTriggerMesh;
    public bool setVehicleAnimation;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    public void Interact(Transform playerTransform)
    {
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        if (!interactable || player == null)
        {
            return;
        }
        if (player.isHoldingObject && (player.twoHanded ? !twoHandedItemAllowed : !oneHandedItemAllowed))
        {
            return;
        }
        if (onInteractEarly != null)
        {
            onInteractEarly.Invoke(player);
        }
        if (onInteract != null)
        {
            onInteract.Invoke(player);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public IEnumerator specialInteractAnimation(PlayerControllerB playerController)
    {
        playerController.inSpecialInteractAnimation = true;
        yield return new WaitForSeconds(timeToHold);
        playerController.inSpecialInteractAnimation = false;
        if (onStopInteract != null)
        {
            onStopInteract.Invoke(playerController);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public IEnumerator ladderClimbAnimation(PlayerControllerB playerController)
    {
        playerController.isClimbingLadder = true;
        yield return new WaitForSeconds(timeToHold);
        playerController.isClimbingLadder = false;
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        GrabbableObject item = playerWhoTriggered != null ? playerWhoTriggered.currentlyHeldObjectServer : null;
        if (item == null || itemsOnCounter.Contains(item))
        {
            return;
        }
        playerWhoTriggered.DiscardHeldObject(true, NetworkObject, transform.position + Vector3.up * 0.5f, false);
        itemsOnCounter.Add(item);
    }
}
