// Stand-in for the game: the player controller (slots, grabbing, using items, damage and death).
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipped
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isHostPlayerObject;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyGrabbingObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public float carryWeight = 1f;
        public bool grabbedObjectValidated;
        public bool grabInvalidated;
        public bool isGrabbingObjectAnimation;
        public bool queueDiscardObject;
        public bool activatingItem;
        public bool throwingObject;
        public bool equippedUsableItemQE;
        public float timeSinceSwitchingSlots = 1f;
        public float grabDistance = 3f;
        // Default, Props, Room, InteractableObject and Colliders: scan nodes, players and enemies are not interactable.
        public int interactableObjectsMask = 1 | 1 << 6 | 1 << 8 | 1 << 9 | 1 << 11;
        public bool disableInteract;
        public InteractTrigger hoveringOverTrigger;
        public TextMeshProUGUI cursorTip;
        public Image cursorIcon;
        public Sprite grabItemIcon;
        public Camera gameplayCamera;
        public float cameraUp;
        public Transform localItemHolder;
        public Transform localArmsTransform;
        public Transform playerModelArmsMetarig;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public CharacterController thisController;
        public Collider playerCollider;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public QuickMenuManager quickMenuManager;
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public bool inSpecialMenu;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool isClimbingLadder;
        public bool isCrouching;
        public bool isSprinting;
        public bool isFallingFromJump;
        public bool isPlayerSliding;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool performingEmote;
        public float doingUpperBodyEmote;
        public float sinkingValue;

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            // The body moves as the host's part moves it; the controller's velocity is that motion over the frame.
            if (thisController != null && Time.deltaTime > 0f)
            {
                thisController.velocity = (transform.position - lastPosition) / Time.deltaTime;
            }
            lastPosition = transform.position;
            if (IsOwner && isPlayerControlled && !isPlayerDead)
            {
                SetHoverTipAndCurrentInteractTrigger();
                HoldInteraction();
            }
        }

        private Vector3 lastPosition;
        private InputAction interactAction;
        private InteractTrigger holdingTrigger;
        private float holdFill;

        private void HoldInteraction()
        {
            if (holdingTrigger == null)
            {
                return;
            }
            InteractTrigger trigger = holdingTrigger;
            if (interactAction == null || !interactAction.IsPressed() || hoveringOverTrigger != trigger || !trigger.interactable)
            {
                holdingTrigger = null;
                trigger.onStopInteract?.Invoke(this);
                return;
            }
            holdFill += Time.deltaTime * trigger.timeToHoldSpeedMultiplier;
            trigger.holdingInteractEvent?.Invoke(Mathf.Clamp01(holdFill / Mathf.Max(trigger.timeToHold, 0.0001f)));
            if (holdFill >= trigger.timeToHold)
            {
                holdingTrigger = null;
                trigger.Interact(transform);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void LateUpdate()
        {
            if (currentlyHeldObjectServer == null)
            {
                isHoldingObject = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void ConnectClientToPlayerObject()
        {
            isPlayerControlled = true;
            if (GameNetworkManager.Instance != null)
            {
                GameNetworkManager.Instance.localPlayerController = this;
            }
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.localPlayerController = this;
            }
            InputActionAsset actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                ? IngamePlayerSettings.Instance.playerInput.actions : null;
            if (actions != null && !subscribedToInput)
            {
                subscribedToInput = true;
                Subscribe(actions, "ActivateItem", ActivateItem_performed, ActivateItem_canceled);
                Subscribe(actions, "ItemSecondaryUse", ItemSecondaryUse_performed, null);
                Subscribe(actions, "ItemTertiaryUse", ItemTertiaryUse_performed, null);
                Subscribe(actions, "Interact", Interact_performed, null);
                Subscribe(actions, "DiscardHeldObject", Discard_performed, null);
            }
        }

        private bool subscribedToInput;

        private void Subscribe(InputActionAsset actions, string name, System.Action<InputAction.CallbackContext> performed, System.Action<InputAction.CallbackContext> canceled)
        {
            InputAction action = actions.FindAction(name);
            if (name == "Interact")
            {
                interactAction = action;
            }
            if (action == null)
            {
                return;
            }
            action.performed += performed;
            if (canceled != null)
            {
                action.canceled += canceled;
            }
        }

        public void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (CanUseItem() && equippedUsableItemQE)
            {
                currentlyHeldObjectServer.ItemInteractLeftRightOnClient(false);
            }
        }

        public void ItemTertiaryUse_performed(InputAction.CallbackContext context)
        {
            if (CanUseItem() && equippedUsableItemQE)
            {
                currentlyHeldObjectServer.ItemInteractLeftRightOnClient(true);
            }
        }

        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead && !isGrabbingObjectAnimation && !throwingObject)
            {
                DiscardHeldObject();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = null;
            if (cursorTip != null)
            {
                cursorTip.text = string.Empty;
            }
            if (cursorIcon != null)
            {
                cursorIcon.enabled = false;
            }
            if (gameplayCamera == null || isGrabbingObjectAnimation || inSpecialInteractAnimation)
            {
                return;
            }
            Transform view = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(view.position, view.forward), out RaycastHit hit, grabDistance, interactableObjectsMask, QueryTriggerInteraction.Collide))
            {
                return;
            }
            InteractTrigger trigger = hit.collider.GetComponentInParent<InteractTrigger>();
            if (trigger != null)
            {
                hoveringOverTrigger = trigger;
                ShowCursor(trigger.hoverTip, trigger.hoverIcon);
                return;
            }
            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item != null && item.grabbable && !item.isHeld && !item.deactivated)
            {
                ShowCursor(string.IsNullOrEmpty(item.customGrabTooltip) ? "Grab : [E]" : item.customGrabTooltip, grabItemIcon);
            }
        }

        private void ShowCursor(string tip, Sprite icon)
        {
            if (cursorTip != null)
            {
                cursorTip.text = tip;
            }
            if (cursorIcon != null)
            {
                cursorIcon.sprite = icon;
                cursorIcon.enabled = icon != null;
            }
        }

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || isPlayerDead || disableInteract || inTerminalMenu || isTypingChat)
            {
                return;
            }
            SetHoverTipAndCurrentInteractTrigger();
            if (hoveringOverTrigger != null)
            {
                if (hoveringOverTrigger.interactable && hoveringOverTrigger.holdInteraction)
                {
                    holdingTrigger = hoveringOverTrigger;
                    holdFill = 0f;
                }
                else if (hoveringOverTrigger.interactable)
                {
                    hoveringOverTrigger.Interact(transform);
                }
                return;
            }
            BeginGrabObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void BeginGrabObject()
        {
            if (!IsOwner || isPlayerDead || isGrabbingObjectAnimation || inSpecialInteractAnimation || throwingObject || gameplayCamera == null)
            {
                return;
            }
            Transform view = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(view.position, view.forward), out RaycastHit hit, grabDistance, interactableObjectsMask, QueryTriggerInteraction.Collide))
            {
                return;
            }
            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.deactivated || FirstEmptyItemSlot() == -1)
            {
                return;
            }
            if (twoHanded || (item.itemProperties != null && item.itemProperties.twoHanded && isHoldingObject))
            {
                return;
            }
            currentlyGrabbingObject = item;
            grabInvalidated = false;
            isGrabbingObjectAnimation = true;
            StartCoroutine(GrabObject());
        }

        public IEnumerator GrabObject()
        {
            // In this stub no server is asked: validation is set at once from whether this
            // instance is the server, and the grab completes locally after the wait. In the game,
            // the grab is confirmed by the server over an RPC before it completes.
            grabbedObjectValidated = IsServer || NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer;
            float wait = currentlyGrabbingObject != null && currentlyGrabbingObject.itemProperties != null
                ? currentlyGrabbingObject.itemProperties.grabAnimationTime : 0.1f;
            yield return new WaitForSeconds(wait > 0f ? wait : 0.1f);
            GrabbableObject item = currentlyGrabbingObject;
            int slot = FirstEmptyItemSlot();
            if (item == null || grabInvalidated || slot == -1 || item.isHeld)
            {
                grabInvalidated = false;
                isGrabbingObjectAnimation = false;
                currentlyGrabbingObject = null;
                yield break;
            }
            item.playerHeldBy = this;
            item.isHeld = true;
            item.heldByPlayerOnServer = IsServer;
            item.hasHitGround = false;
            item.parentObject = localItemHolder != null ? localItemHolder : transform;
            carryWeight = Mathf.Clamp(carryWeight + ((item.itemProperties != null ? item.itemProperties.weight : 1f) - 1f), 1f, 10f);
            SwitchToItemSlot(slot, item);
            item.GrabItemOnClient();
            if (itemAudio != null && item.itemProperties != null && item.itemProperties.grabSFX != null)
            {
                itemAudio.PlayOneShot(item.itemProperties.grabSFX);
            }
            isGrabbingObjectAnimation = false;
            currentlyGrabbingObject = null;
        }

        public int FirstEmptyItemSlot()
        {
            if (currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            GrabbableObject previous = currentlyHeldObjectServer;
            currentItemSlot = slot;
            if (fillSlotWithItem != null)
            {
                if (slot == 50)
                {
                    ItemOnlySlot = fillSlotWithItem;
                }
                else
                {
                    ItemSlots[slot] = fillSlotWithItem;
                }
                SetSlotIcon(slot, fillSlotWithItem.itemProperties != null ? fillSlotWithItem.itemProperties.itemIcon : null);
            }
            GrabbableObject next = slot == 50 ? ItemOnlySlot : ItemSlots[slot];
            if (previous != null && previous != next)
            {
                previous.PocketItem();
                if (itemAudio != null && previous.itemProperties != null && previous.itemProperties.pocketSFX != null)
                {
                    itemAudio.PlayOneShot(previous.itemProperties.pocketSFX);
                }
            }
            currentlyHeldObjectServer = next;
            isHoldingObject = next != null;
            twoHanded = next != null && next.itemProperties != null && next.itemProperties.twoHanded;
            if (next != null)
            {
                next.playerHeldBy = this;
                next.isHeld = true;
                next.parentObject = localItemHolder != null ? localItemHolder : transform;
                next.EquipItem();
            }
            else if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ClearControlTips();
            }
            timeSinceSwitchingSlots = 0f;
        }

        private void SetSlotIcon(int slot, Sprite icon)
        {
            HUDManager hud = HUDManager.Instance;
            if (!IsOwner || hud == null)
            {
                return;
            }
            Image image = slot == 50 ? hud.itemOnlySlotIcon : slot >= 0 && slot < hud.itemSlotIcons.Length ? hud.itemSlotIcons[slot] : null;
            if (image != null)
            {
                image.sprite = icon;
                image.enabled = icon != null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator != null)
            {
                playerBodyAnimator.SetBool("GrabValidated", setTrue);
                if (currentItem != null && currentItem.itemProperties != null && !string.IsNullOrEmpty(currentItem.itemProperties.grabAnim))
                {
                    playerBodyAnimator.SetBool(currentItem.itemProperties.grabAnim, setTrue);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !CanUseItem())
            {
                return;
            }
            activatingItem = currentlyHeldObjectServer.itemProperties != null && currentlyHeldObjectServer.itemProperties.holdButtonUse;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            if (!CanUseItem() || currentlyHeldObjectServer.itemProperties == null || !currentlyHeldObjectServer.itemProperties.holdButtonUse)
            {
                return;
            }
            activatingItem = false;
            currentlyHeldObjectServer.UseItemOnClient(false);
        }

        private bool CanUseItem()
        {
            return IsOwner && isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null
                && !isGrabbingObjectAnimation && !inTerminalMenu && !isTypingChat && !inSpecialMenu && timeSinceSwitchingSlots >= 0.075f;
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null)
            {
                return;
            }
            if (placeObject)
            {
                item.transform.SetParent(parentObjectTo != null ? parentObjectTo.transform : null, true);
                item.transform.position = placePosition;
            }
            DropHeldItem(item);
            if (placeObject)
            {
                item.OnPlaceObject();
            }
            else
            {
                item.FallToGround(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void DropHeldItem(GrabbableObject dropItem)
        {
            int slot = System.Array.IndexOf(ItemSlots, dropItem);
            if (slot >= 0)
            {
                ItemSlots[slot] = null;
                SetSlotIcon(slot, null);
            }
            else if (ItemOnlySlot == dropItem)
            {
                ItemOnlySlot = null;
                SetSlotIcon(50, null);
            }
            if (currentlyHeldObjectServer == dropItem)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
            }
            carryWeight = Mathf.Clamp(carryWeight - ((dropItem.itemProperties != null ? dropItem.itemProperties.weight : 1f) - 1f), 1f, 10f);
            dropItem.DiscardItemOnClient();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item = itemSlot == 50 ? ItemOnlySlot : itemSlot >= 0 && itemSlot < ItemSlots.Length ? ItemSlots[itemSlot] : null;
            if (item == null)
            {
                return;
            }
            DropHeldItem(item);
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned && IsServer)
            {
                item.NetworkObject.Despawn(true);
            }
            else
            {
                Object.Destroy(item.gameObject);
            }
        }

        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer != null)
            {
                DestroyItemInSlotAndSync(currentlyHeldObjectServer == ItemOnlySlot ? 50 : currentItemSlot);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        /// <summary>
        /// This stub calls the method directly, so it runs only on the calling instance. In the
        /// game, a method named with the ClientRpc suffix is a Netcode client RPC that runs on the
        /// clients.
        /// </summary>
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            if (IsOwner)
            {
                DamagePlayer(damageAmount, true, false, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            }
            else if (!isPlayerDead)
            {
                health = newHealthAmount;
            }
        }

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (isPlayerDead || playerWhoHit == this)
            {
                return false;
            }
            int damage = force * 20;
            DamagePlayerFromOtherClientClientRpc(damage, hitDirection, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1, Mathf.Max(0, health - damage));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead)
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null)
                {
                    GrabbableObject item = ItemSlots[i];
                    DropHeldItem(item);
                    item.FallToGround(true);
                }
            }
        }
    }
}
