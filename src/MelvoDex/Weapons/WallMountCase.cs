/*
 * Turns a wall-mounted case model into something players can open. Awake finds the "Door" child
 * and the "DoorTrigger" child, and makes the trigger a hold-to-interact InteractTrigger. It then
 * disables the component so that Update does not run yet. Bind must come after Awake, because it
 * writes the hover text onto that trigger. A local player's interaction only forwards a request to
 * WallMountRuntime, and the door moves only when SetOpen is called. SetOpen either animates the
 * door over half a second through Update or snaps it fully open.
 */
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

namespace MelvoDex.Weapons
{
    internal sealed class WallMountCase : MonoBehaviour
    {
        /// <summary>
        /// Used when no layer is named "InteractableObject", since NameToLayer then returns -1.
        /// </summary>
        private const int InteractableLayerFallback = 9;
        private const float OpenHoldSeconds = 2f;
        private const float OpenAnimationSeconds = 0.5f;
        private const float DoorOpenDegrees = 180f;

        private Transform _door;
        private Collider _doorTrigger;
        private InteractTrigger _trigger;

        private ulong _weaponId;
        private bool _opened;
        private float _openElapsed;

        internal ulong WeaponId => _weaponId;

        private void Awake()
        {
            _door = transform.Find("Door");

            // The prefab must have a child named DoorTrigger, because the next line uses it
            // without a null check.
            Transform holder = transform.Find("DoorTrigger");
            _doorTrigger = holder.GetComponent<Collider>();

            var triggerGo = holder.gameObject;
            triggerGo.layer = UnityEngine.LayerMask.NameToLayer("InteractableObject") is var layer && layer >= 0
                ? layer
                : InteractableLayerFallback;
            // Unity throws when a tag is not defined in the project; the empty catch then leaves
            // the tag unchanged.
            try
            {
                triggerGo.tag = "InteractTrigger";
            }
            catch
            {
            }

            _trigger = triggerGo.AddComponent<InteractTrigger>();
            _trigger.interactable = true;
            _trigger.oneHandedItemAllowed = true;
            _trigger.twoHandedItemAllowed = true;
            _trigger.holdInteraction = true;
            _trigger.timeToHold = OpenHoldSeconds;
            _trigger.timeToHoldSpeedMultiplier = 1f;
            _trigger.interactCooldown = true;
            _trigger.disableTriggerMesh = true;

            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (local != null)
            {
                _trigger.hoverIcon = local.grabItemIcon;
            }

            // Each event that is still null gets an empty instance before the single listener is
            // attached below.
            if (_trigger.onInteract == null)
            {
                _trigger.onInteract = new InteractEvent();
            }
            if (_trigger.holdingInteractEvent == null)
            {
                _trigger.holdingInteractEvent = new InteractEventFloat();
            }
            if (_trigger.onInteractEarly == null)
            {
                _trigger.onInteractEarly = new InteractEvent();
            }
            if (_trigger.onStopInteract == null)
            {
                _trigger.onStopInteract = new InteractEvent();
            }
            if (_trigger.onCancelAnimation == null)
            {
                _trigger.onCancelAnimation = new InteractEvent();
            }
            if (_trigger.onInteractEarlyOtherClients == null)
            {
                _trigger.onInteractEarlyOtherClients = new InteractEvent();
            }
            _trigger.onInteract.AddListener(OnInteract);

            // Keeps the door animation in Update from running until SetOpen(true) turns the
            // component back on.
            enabled = false;
        }

        internal void Bind(ulong weaponId, string weaponName)
        {
            _weaponId = weaponId;
            // For example, a weapon named "Axe" shows "Open case: Axe : [" plus the key text plus
            // "]".
            _trigger.hoverTip = "Open case: " + weaponName + " : [" + ArmoryKeybinds.InteractDisplay + "]";
        }

        /// <summary>
        /// Only the first call has any effect. It disables the door's trigger collider. When live
        /// is true, the door animates through Update; otherwise it jumps straight to fully open.
        /// </summary>
        internal void SetOpen(bool live)
        {
            if (_opened)
            {
                return;
            }

            _opened = true;
            _doorTrigger.enabled = false;
            _openElapsed = 0f;
            if (live)
            {
                enabled = true;
            }
            else
            {
                SetDoor(1f);
            }
        }

        private void Update()
        {
            _openElapsed += Time.deltaTime;
            // Example: after 0.25 s, t is 0.25 / 0.5 = 0.5, so the door sits at 90 of its 180
            // degrees.
            float t = Mathf.Clamp01(_openElapsed / OpenAnimationSeconds);
            SetDoor(t);
            if (t >= 1f)
            {
                enabled = false;
            }
        }

        private void SetDoor(float t)
        {
            if (_door != null)
            {
                // Rotates about the door's local X axis by t times 180 degrees, so t = 1 gives
                // fully open.
                _door.localRotation = Quaternion.AngleAxis(t * DoorOpenDegrees, Vector3.right);
            }
        }

        private void OnInteract(PlayerControllerB player)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Ignores interactions from other players' clients and from a case that is already
            // open. Opening only happens later, through SetOpen.
            if (_opened || player == null || sor == null || player != sor.localPlayerController)
            {
                return;
            }

            WallMountRuntime.RequestOpen(_weaponId);
        }

        private void OnDestroy()
        {
            WallMountRuntime.OnMountDestroyed(this);
        }
    }
}
