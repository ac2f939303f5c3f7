/*
 * Harmony patches that put ammo boxes, vanilla shotgun shells and armory guns on a shared per-type
 * ammo reserve. The pickup patches cast a camera ray to find an ammo box or matching shell.
 * Depending on the case, they route a grab into the reserve, swallow the use press to load a box
 * on the ground, or load a held box, sending each request through AmmoPickupNet. Hover and
 * held-box tips are rewritten into load prompts, using static caches so text is rebuilt only when
 * its inputs change. The reload patches make armory guns draw reserve rounds into a pending
 * magazine level that is applied when the reload effects end, and let vanilla shotgun reloads
 * spend reserve shells through special slot numbers. The chainsaw and extinguisher classes hold
 * lifecycle hooks that cancel running sessions at round boundaries and clear network state on
 * disconnect.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvoDex.Weapons.Patches
{
    /// <summary>
    /// Most hooks here act only for the local player. The static fields are shared across hooks:
    /// the taken-press flag couples the performed and canceled prefixes, and one prompt cache
    /// serves both box and shell prompts.
    /// </summary>
    [HarmonyPatch]
    internal static class AmmoPickupPatches
    {
        /// <summary>
        /// Exact vanilla hover texts for a grabbable item; IsVanillaShellHoverTip compares against
        /// them ordinally, so any other text, such as one showing a different key, does not match.
        /// </summary>
        private const string VanillaGrabTip = "Grab : [E]";
        private const string VanillaBeltTip = "Equip to belt : [E]";
        /// <summary>
        /// Mask with only bit 30 set; the line-of-sight check in FindAmmoTarget reports the target
        /// as not collectable if anything on that layer lies on the line.
        /// </summary>
        private const int RoomMask = 1 << 30;
        /// <summary>
        /// Collider layer that FindAmmoTarget rejects outright, whatever the collider's tag.
        /// </summary>
        private const int UngrabbableLayer = 8;
        /// <summary>
        /// Upper bound on player.sinkingValue for a target to count as collectable; at 0.74 a box
        /// is still found but reported not collectable.
        /// </summary>
        private const float MaxSinkingValue = 0.73f;

        // Cache of the last hover prompt and the inputs it was built from,
        // so the prompt is not rebuilt on every hover tick.
        private static bool _hoverFailureLogged;
        /// <summary>
        /// With _hoverFailureLogged, each of the two noisy hooks logs only its first failure;
        /// neither flag is ever cleared, so later failures stay silent.
        /// </summary>
        private static bool _clickFailureLogged;
        /// <summary>
        /// True from a swallowed use press until the matching release, the next local press or a
        /// disconnect clears it.
        /// </summary>
        private static bool _usePressTaken;
        /// <summary>
        /// Shared by BoxPrompt and ShellPrompt. _promptConfig is null while it holds a shell
        /// prompt, which is how each builder notices that the other has overwritten it.
        /// </summary>
        private static string _prompt;
        private static AmmoPickupConfig _promptConfig;
        /// <summary>
        /// For a box prompt this holds the box's grant; for a shell prompt it holds
        /// RoundsThatFit(grant, room).
        /// </summary>
        private static int _promptAmount;
        private static bool _promptCanLoad;
        private static bool _promptHotbarFull;
        private static bool _promptHandsFull;
        /// <summary>
        /// Key labels are part of the cache key, so rebinding a key rebuilds the prompt on the next
        /// hover.
        /// </summary>
        private static string _promptGrabKey;
        private static string _promptLoadKey;

        // The cached prompt with "[LMB]" shown as "[E]", or null when that
        // changes nothing; a hover tip showing it gets the cached prompt back.
        private static string _promptKeyboardSwapped;

        // The held ammo box whose tip line is kept current as the reserve
        // changes, and the text last shown for it.
        private static GrabbableObject _tipBox;
        /// <summary>
        /// Config captured when _tipBox's tips were written; RefreshHeldTip rebuilds the text from
        /// it without looking up the component again.
        /// </summary>
        private static AmmoPickupConfig _tipConfig;
        /// <summary>
        /// Compared ordinally with each fresh text, so the HUD is touched only when the text
        /// actually differs.
        /// </summary>
        private static string _shownHeldTip;

        /// <summary>
        /// Runs once, on first use of the class, so every reserve change afterwards re-checks the
        /// held box's tip line.
        /// </summary>
        static AmmoPickupPatches()
        {
            AmmoReserve.Changed += RefreshHeldTip;
        }

        // Set in ActivateItem_performed: a box consumed the press, so the
        // matching canceled must not reach the held item.
        internal static bool UsePressTaken { get { return _usePressTaken; } }

        /// <summary>
        /// Low priority, and an earlier prefix that already cancelled the original stays cancelled.
        /// A failed lookup lets vanilla grab. A shell routed to the reserve is collected instead of
        /// grabbed. An armory box is grabbed normally unless its consumption has started. Returning
        /// true runs vanilla's grab; false blocks it.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool BeginGrabObject_Prefix(PlayerControllerB __instance, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            // Declared outside the try so the routing below can use them; the catch has already
            // returned whenever they might be unset.
            AmmoPickupItem pickup;
            GrabbableObject held;
            bool collectable;
            AmmoPickupRoute route;
            try
            {
                if (!IsLocalPlayer(__instance)) return true;

                // The return value is the box component or null. held receives the hit grabbable
                // (a box or a matching shell), and collectable mirrors vanilla's grab conditions.
                pickup = FindAmmoTarget(__instance, out held, out collectable);
                // The route depends on three facts: whether a box was found, whether the target is
                // a matching vanilla shell, and whether the shared shell pool is on.
                route = VanillaShellRules.RoutePickup(pickup != null,
                    VanillaShotgunShells.IsMatchingShell(held), VanillaShotgunShells.SharedPool);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Ammo target lookup failed; vanilla grab runs: " + e.Message);
                return true;
            }

            if (route == AmmoPickupRoute.VanillaShellToReserve)
            {
                return CollectVanillaShell(held, collectable);
            }

            // Every other route, including no target at all, falls through to vanilla's grab.
            if (route != AmmoPickupRoute.ArmoryPickup) return true;

            // A box whose consumption has started is not grabbed.
            return !pickup.ConsumptionStarted;
        }

        /// <summary>
        /// Always returns false, so vanilla never grabs a shell routed to the reserve. A
        /// non-collectable shell or a reserve reporting no room leaves the shell where it is;
        /// otherwise a collect request goes to AmmoPickupNet.
        /// </summary>
        private static bool CollectVanillaShell(GrabbableObject grabbable, bool collectable)
        {
            try
            {
                if (!collectable || AmmoReserve.RoomFor(WeaponAmmoType.ShotgunShells) <= 0)
                {
                    return false;
                }
                AmmoPickupNet.RequestCollect(grabbable);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Vanilla shell collect failed safely; the shell stays in the world: " + e);
            }

            return false;
        }

        // The local use press with a loadable ammo box under the crosshair
        // loads it into the reserve. A swallowed press has its callback
        // context swapped for defaults.
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool ActivateItem_performed_Prefix(PlayerControllerB __instance,
            ref InputAction.CallbackContext context, bool __runOriginal)
        {
            // Only the local player's press is considered. The flag is cleared before any other
            // check, so a press left marked earlier cannot swallow a later release.
            if (!IsLocalPlayer(__instance)) return true;

            _usePressTaken = false;
            // Only the performed phase is handled, and a press that another prefix already
            // cancelled is left alone.
            if (!__runOriginal || !context.performed) return true;

            try
            {
                GrabbableObject targetObject;
                bool collectable;
                AmmoPickupItem pickup = FindAmmoTarget(__instance, out targetObject, out collectable);
                // IsLoadableBox means the hit is a collectable box granting at least one round.
                bool box = IsLoadableBox(pickup, collectable);

                // The menu, slot-switch and interaction guards.
                bool interaction = !__instance.inSpecialMenu
                    && !(__instance.timeSinceSwitchingSlots < 0.075f)
                    && !__instance.disableInteract
                    && ChainsawInput.CanRevNow(__instance);

                // Pocketed or empty hands give null, which GroundClick treats as no armory weapon
                // held.
                GrabbableObject held = __instance.isHoldingObject ? __instance.currentlyHeldObjectServer : null;
                // The outcome comes from the box flag, the interaction guards, the room for that
                // box's ammo type (0 when there is no box) and whether an armory weapon is held;
                // PassOn hands the press to vanilla untouched.
                AmmoGroundClick click = AmmoPickupCollectModel.GroundClick(box, interaction,
                    box ? AmmoReserve.RoomFor(pickup.Config.AmmoType) : 0, WeaponHolderReconciliation.IsArmoryWeapon(held));
                if (click == AmmoGroundClick.PassOn) return true;

                // Every outcome other than PassOn cancels ship build mode before acting.
                ShipBuildModeManager build = ShipBuildModeManager.Instance;
                if (build != null)
                {
                    build.CancelBuildMode();
                }

                if (click == AmmoGroundClick.Load)
                {
                    AmmoPickupNet.RequestCollect(targetObject);
                }
                else if (click == AmmoGroundClick.SwallowWithSafetyClick)
                {
                    // The press is still swallowed; the held gun only gives audible feedback and
                    // nothing loads.
                    PlaySafetyClick(held);
                }
            }
            catch (Exception e)
            {
                // Later failures still return true, so the held item keeps receiving the press.
                if (!_clickFailureLogged)
                {
                    _clickFailureLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning(
                        "[ZENRIRIXAmmo] Ammo box click failed; the held item gets the press: " + e.Message);
                }
                return true;
            }

            // Marking the press as taken lets ActivateItem_canceled_Prefix drop the matching
            // release; the context is replaced with default and the original is skipped.
            _usePressTaken = true;
            context = default;
            return false;
        }

        // The press swallowed above never reaches vanilla's item, so the
        // matching release is swallowed too.
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool ActivateItem_canceled_Prefix(PlayerControllerB __instance)
        {
            // A release passes through unless the last local press was taken; clearing the flag
            // means exactly one release is swallowed per taken press.
            if (!_usePressTaken || !IsLocalPlayer(__instance))
            {
                return true;
            }
            _usePressTaken = false;
            return false;
        }

        /// <summary>
        /// An armory gun plays its own dry-fire click. A vanilla shotgun plays its safety sound
        /// only when it has no stream driver and both audio fields are set. Any other held item, or
        /// an empty hand, stays silent.
        /// </summary>
        private static void PlaySafetyClick(GrabbableObject held)
        {
            CyviMexBase armory = held as CyviMexBase;
            if (armory != null)
            {
                armory.PlayDryFireClick();
                return;
            }

            ShotgunItem vanilla = held as ShotgunItem;
            if (vanilla != null && vanilla.GetComponent<FlamethrowerStreamDriver>() == null && vanilla.gunAudio != null && vanilla.gunSafetySFX != null)
            {
                vanilla.gunAudio.PlayOneShot(vanilla.gunSafetySFX);
            }
        }

        // Using a held ammo box loads it into the reserve.
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
        [HarmonyPostfix]
        private static void ItemActivate_Postfix(GrabbableObject __instance, bool buttonDown)
        {
            // Runs after vanilla, only on the press (buttonDown) and only for PhysicsProp items.
            if (!buttonDown || !(__instance is PhysicsProp)) return;

            try
            {
                AmmoPickupItem pickup = __instance.GetComponent<AmmoPickupItem>();
                // Only the owning instance sends the request, and only while the local player
                // holds the box.
                if (pickup == null || !__instance.IsOwner || !IsLocalPlayer(__instance.playerHeldBy)) return;

                AmmoPickupConfig config = pickup.Config;
                // A box granting no rounds, or a reserve with no room for its type, leaves the box
                // in hand without a request.
                if (config.RoundsGranted <= 0 || !AmmoPickupCollectModel.CanLoad(AmmoReserve.RoomFor(config.AmmoType))) return;

                AmmoPickupNet.RequestLoad(__instance);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Ammo load failed safely; the box stays in hand: " + e);
            }
        }

        // A box with a load in flight cannot be placed on the counter.
        [HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter))]
        [HarmonyPrefix]
        private static bool PlaceItemOnCounter_Prefix(PlayerControllerB playerWhoTriggered)
        {
            try
            {
                // Placements by other players are never blocked here. For the local player,
                // placement is refused only when the held item is an ammo box with a load in
                // flight.
                if (!IsLocalPlayer(playerWhoTriggered)) return true;

                GrabbableObject held = playerWhoTriggered.currentlyHeldObjectServer;
                return held == null
                    || held.GetComponent<AmmoPickupItem>() == null
                    || !AmmoPickupNet.IsLoadInFlight(held);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Counter check for a loading box failed; vanilla placement runs: " + e.Message);
                return true;
            }
        }

        // The held ammo box's first tip shows the load hint. Empty tips keep
        // vanilla's behaviour.
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetControlTipsForItem))]
        [HarmonyPrefix]
        private static void SetControlTipsForItem_Prefix(GrabbableObject __instance)
        {
            // Only PhysicsProp items can be ammo boxes here.
            if (!(__instance is PhysicsProp)) return;

            try
            {
                AmmoPickupItem pickup = __instance.GetComponent<AmmoPickupItem>();
                string[] tips = __instance.itemProperties != null ? __instance.itemProperties.toolTips : null;
                // Nothing changes for a non-box, an item without tips, or a box not held by the
                // local player.
                if (pickup == null || tips == null || tips.Length == 0 || !IsLocalPlayer(__instance.playerHeldBy)) return;

                // Remembering the box arms RefreshHeldTip for later reserve changes.
                _tipBox = __instance;
                _tipConfig = pickup.Config;
                _shownHeldTip = HeldTip(_tipConfig);
                // Written in a prefix so the original method, which runs afterwards, shows the
                // changed first tip. A box granting no rounds gets an empty string here.
                tips[0] = _shownHeldTip;
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning(
                    "[ZENRIRIXAmmo] Held box tip failed safely; vanilla's tip shows: " + e.Message);
            }
        }

        /// <summary>
        /// Called on every AmmoReserve.Changed event, even when no box has been armed yet.
        /// </summary>
        private static void RefreshHeldTip()
        {
            // _tipBox is set once the local player's box tips were written.
            GrabbableObject armed = _tipBox;
            if (armed == null)
            {
                return;
            }

            try
            {
                PlayerControllerB body = armed.playerHeldBy;
                HUDManager hud = HUDManager.Instance;
                if (!IsLocalPlayer(body) || body.currentlyHeldObjectServer != armed
                    || armed.isPocketed || hud == null || hud.controlTipLines == null
                    || hud.controlTipLines.Length < 2)
                {
                    return;
                }

                string fresh = HeldTip(_tipConfig);
                // An unchanged text leaves the HUD alone.
                if (string.Equals(fresh, _shownHeldTip, StringComparison.Ordinal))
                {
                    return;
                }

                _shownHeldTip = fresh;
                hud.ChangeControlTip(1, fresh, false);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning("[ZENRIRIXAmmo] Held box tip refresh failed safely: " + e.Message);
            }
        }

        /// <summary>
        /// Returns empty for a box granting no rounds; otherwise the text is built from the room
        /// for the box's ammo type and the current ActivateItem key label.
        /// </summary>
        private static string HeldTip(AmmoPickupConfig config)
        {
            return config.RoundsGranted > 0
                ? AmmoPickupCollectModel.HeldTip(AmmoReserve.RoomFor(config.AmmoType),
                    VanillaKeyLabels.ActivateItem)
                : string.Empty;
        }

        // Turns the hover tip on an ammo box, or on a shell bound for the
        // shared reserve, into the load prompt.
        [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyPostfix]
        private static void SetHoverTipAndCurrentInteractTrigger_Postfix(PlayerControllerB __instance)
        {
            try
            {
                // The postfix is applied to every player instance, so missing pieces are checked
                // first.
                if (__instance == null || __instance.cursorTip == null) return;

                string current = __instance.cursorTip.text;
                if (_promptKeyboardSwapped != null
                    && string.Equals(current, _promptKeyboardSwapped, StringComparison.Ordinal))
                {
                    __instance.cursorTip.text = _prompt;
                    return;
                }

                // The only tips rewritten are vanilla's "Inventory full!" nag, an ammo box's
                // prefab label, and a vanilla grab or belt tip while the shell pool is shared.
                bool fullNag = string.Equals(current, "Inventory full!", StringComparison.Ordinal);
                if (!fullNag && !AmmoPickupItem.IsPrefabLabel(current) && !IsVanillaShellHoverTip(current))
                {
                    return;
                }

                // The keyboard-swap restore above runs before this check; everything below applies
                // to the local player only.
                if (!IsLocalPlayer(__instance)) return;

                GrabbableObject target;
                bool collectable;
                AmmoPickupItem pickup = FindAmmoTarget(__instance, out target, out collectable);
                if (IsLoadableBox(pickup, collectable))
                {
                    // The nag showing means the hotbar is full, and holding a two-handed item
                    // means the hands are full; both change the prompt's wording.
                    __instance.cursorTip.text = BoxPrompt(pickup.Config, fullNag, __instance.twoHanded);
                }
                else if (collectable
                    && VanillaShellRules.RoutePickup(pickup != null, VanillaShotgunShells.IsMatchingShell(target),
                        VanillaShotgunShells.SharedPool) == AmmoPickupRoute.VanillaShellToReserve)
                {
                    // Uses the per-shell grant from AmmoPickupNet and the current room for
                    // ShotgunShells.
                    __instance.cursorTip.text = ShellPrompt(AmmoPickupNet.VanillaShellGrant(),
                        AmmoReserve.RoomFor(WeaponAmmoType.ShotgunShells));
                }
            }
            catch (Exception e)
            {
                // The vanilla tip stays on screen; only the first failure is logged.
                if (!_hoverFailureLogged)
                {
                    _hoverFailureLogged = true;
                    BetterArmory.Plugin.Log?.LogWarning(
                        "[ZENRIRIXAmmo] Ammo hover tip failed; vanilla tip kept: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds only when an input in the cache key has changed. For example, hovering the same
        /// box twice with the same grant, load state, flags and key labels returns the cached
        /// string, while rebinding Interact rebuilds it.
        /// </summary>
        private static string BoxPrompt(AmmoPickupConfig config, bool hotbarFull, bool handsFull)
        {
            int grant = AmmoPickupNet.GrantFor(config);
            int room = AmmoReserve.RoomFor(config.AmmoType);
            bool canLoad = AmmoPickupCollectModel.CanLoad(room);
            string grabKey = VanillaKeyLabels.Interact;
            string loadKey = VanillaKeyLabels.ActivateItem;
            // config is compared by reference; a prompt last built by ShellPrompt has
            // _promptConfig null, so any box forces a rebuild.
            if (_prompt == null || config != _promptConfig || grant != _promptAmount
                || canLoad != _promptCanLoad || hotbarFull != _promptHotbarFull || handsFull != _promptHandsFull
                || !string.Equals(grabKey, _promptGrabKey, StringComparison.Ordinal)
                || !string.Equals(loadKey, _promptLoadKey, StringComparison.Ordinal))
            {
                _prompt = AmmoPickupCollectModel.HoverPrompt(hotbarFull, handsFull, config.DisplayName, grant,
                    AmmoPickupCollectModel.ScalesWithUpgrade(config.IsThrowable, config.AmmoType == WeaponAmmoType.Rockets),
                    room, grabKey, loadKey);
                // The swapped copy is null when the prompt contains no "[LMB]"; the hover postfix
                // turns the swapped text back into _prompt.
                string swapped = _prompt.Replace("[LMB]", "[E]");
                _promptKeyboardSwapped = string.Equals(swapped, _prompt, StringComparison.Ordinal) ? null : swapped;
                _promptConfig = config;
                _promptAmount = grant;
                _promptCanLoad = canLoad;
                _promptHotbarFull = hotbarFull;
                _promptHandsFull = handsFull;
                _promptGrabKey = grabKey;
                _promptLoadKey = loadKey;
            }

            return _prompt;
        }

        // The prompt for a vanilla shell bound for the shared reserve.
        private static string ShellPrompt(int grant, int room)
        {
            // Only the fitted count and the load state form the shell cache key; key labels and
            // the hand flags are not checked here.
            int granted = AmmoPickupCollectModel.RoundsThatFit(grant, room);
            bool canLoad = AmmoPickupCollectModel.CanLoad(room);
            // A non-null _promptConfig means the cache holds a box prompt, which forces a rebuild.
            if (_prompt == null || _promptConfig != null || granted != _promptAmount || canLoad != _promptCanLoad)
            {
                _prompt = AmmoPickupCollectModel.ShellPrompt(AmmoPickupCatalog.ShotgunShellsBox.DisplayName, grant, room);
                // A null config marks the cache as a shell prompt for both builders, and clearing
                // the swapped text stops the hover postfix from restoring an old box prompt.
                _promptConfig = null;
                _promptKeyboardSwapped = null;
                _promptAmount = granted;
                _promptCanLoad = canLoad;
            }

            return _prompt;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
        [HarmonyPostfix]
        private static void ConnectClientToPlayerObject_Postfix()
        {
            // Runs for any player instance that connects, with no local-player check.
            AmmoPickupNet.RegisterHandlers();
        }

        /// <summary>
        /// Clears network and shell-conversion state and the taken-press flag, so a release after
        /// reconnecting is not swallowed.
        /// </summary>
        internal static void OnDisconnected()
        {
            AmmoPickupNet.Reset();
            VanillaShellConversion.Reset();
            _usePressTaken = false;
        }

        /// <summary>
        /// Runs the host tick, the holder tick and the shell-conversion tick, in that order, only
        /// for the local player.
        /// </summary>
        internal static void TickLocalPlayer(PlayerControllerB player)
        {
            if (!IsLocalPlayer(player)) return;

            AmmoPickupNet.TickHost();
            AmmoPickupNet.TickHolder(player);
            VanillaShellConversion.Tick(player);
        }

        private static bool IsLoadableBox(AmmoPickupItem pickup, bool collectable)
        {
            return pickup != null && collectable && pickup.Config.RoundsGranted > 0;
        }

        // The center-screen camera ray against the interactable mask.
        private static AmmoPickupItem FindAmmoTarget(PlayerControllerB player, out GrabbableObject grabbable, out bool collectable)
        {
            // The outputs are reset first, so every early return leaves grabbable null and
            // collectable false.
            grabbable = null;
            collectable = false;

            Camera camera = player.gameplayCamera;
            if (camera == null) return null;

            Transform cameraTransform = camera.transform;
            Ray aim = new Ray(cameraTransform.position, cameraTransform.forward);
            // The ray starts at the gameplay camera and is limited to the player's grabDistance
            // and interactable mask.
            if (!ExternalWeapons.InteractRay(aim, out RaycastHit hit, player.grabDistance, player.interactableObjectsMask)) return null;

            Collider collider = hit.collider;
            // Hits on the ungrabbable layer, or without the PhysicsProp tag, are not targets.
            if (collider == null || collider.gameObject.layer == UngrabbableLayer || !collider.CompareTag("PhysicsProp")) return null;

            GrabbableObject target = collider.transform.gameObject.GetComponent<GrabbableObject>();
            AmmoPickupItem pickup = target != null ? target.GetComponent<AmmoPickupItem>() : null;

            // A vanilla shotgun shell is a target as well.
            if (pickup == null && !VanillaShotgunShells.IsMatchingShell(target)) return null;

            // From here on grabbable is set even when the target turns out not to be collectable.
            grabbable = target;

            // Mirrors vanilla's grab conditions.
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            StartOfRound roundManager = StartOfRound.Instance;
            Transform targetTransform = collider.transform;
            // All of these must hold: sinking not past 0.73; nothing on the RoomMask layer between
            // the camera and a point 0.16 units above the target along the player's up; the game
            // started, or the item allowed before start, or a test room present; no special
            // interact animation; and the target grabbable, not held or pocketed, with a spawned
            // NetworkObject.
            collectable = player.sinkingValue <= MaxSinkingValue
                && !Physics.Linecast(cameraTransform.position, targetTransform.position + player.transform.up * 0.16f, RoomMask, QueryTriggerInteraction.Ignore)
                && ((networkManager != null && networkManager.gameHasStarted)
                    || (target.itemProperties != null && target.itemProperties.canBeGrabbedBeforeGameStart)
                    || (roundManager != null && roundManager.testRoom != null))
                && !player.inSpecialInteractAnimation
                && target.grabbable
                && !target.isHeld
                && !target.isPocketed
                && target.NetworkObject != null
                && target.NetworkObject.IsSpawned;
            return pickup;
        }

        /// <summary>
        /// A vanilla grab or belt tip counts as a shell tip only while the shared pool is on; the
        /// caller still confirms the hit is a matching shell.
        /// </summary>
        private static bool IsVanillaShellHoverTip(string text)
        {
            return (string.Equals(text, VanillaGrabTip, StringComparison.Ordinal)
                    || string.Equals(text, VanillaBeltTip, StringComparison.Ordinal))
                && VanillaShotgunShells.SharedPool;
        }

        /// <summary>
        /// False when the player or the network manager is missing; otherwise compares against the
        /// local player controller with Unity object equality.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player)
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            return player != null && networkManager != null && player == networkManager.localPlayerController;
        }
    }

    /// <summary>
    /// Guns carrying a CyviMexItem follow their config's magazine rules and draw from AmmoReserve,
    /// while vanilla shotguns may reload from the shared ShotgunShells reserve.
    /// </summary>
    [HarmonyPatch]
    internal static class AmmoReloadPatches
    {
        /// <summary>
        /// Returning false skips vanilla, and __result tells the caller whether a reload goes
        /// ahead.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), "ReloadedGun")]
        [HarmonyPrefix]
        private static bool ReloadedGun_Prefix(ShotgunItem __instance, ref bool __result)
        {
            try
            {
                // A shotgun without the armory component reloads from the
                // shared shell reserve when the rules say so; otherwise
                // vanilla runs.
                CyviMexItem owner = __instance.GetComponent<CyviMexItem>();
                if (owner == null)
                {
                    // The decision uses the pool flag, the ammo match, ownership, the loaded
                    // shells and the ShotgunShells reserve count.
                    switch (VanillaShellRules.DecideReload(VanillaShotgunShells.SharedPool,
                        VanillaShotgunShells.AmmoMatches(__instance),
                        __instance.IsOwner, __instance.shellsLoaded,
                        AmmoReserve.Get(WeaponAmmoType.ShotgunShells)))
                    {
                        case VanillaShellReload.LoadFromReserve:
                            // ammoSlotToUse is private and set by reflection to the value
                            // DestroyItemInSlotAndSync_Prefix treats as a reserve round rather
                            // than an inventory slot.
                            Traverse.Create(__instance).Field("ammoSlotToUse").SetValue(VanillaShellRules.ReserveShellSlot);
                            __result = true;
                            return false;
                        // The reload is refused and vanilla does not run.
                        case VanillaShellReload.Dry:
                            __result = false;
                            return false;
                        // Reports a reload without spending anything on this instance.
                        case VanillaShellReload.RemoteSkip:
                            __result = true;
                            return false;
                        default:
                            // Vanilla runs with its own shells.
                            return true;
                    }
                }

                // A continuous-stream weapon reloads through its driver.
                if (owner.Config != null && owner.Config.FireMode == WeaponFireMode.ContinuousStream)
                {
                    // A missing driver yields false.
                    __result = __instance.GetComponent<FlamethrowerStreamDriver>()?.TryBeginReload() ?? false;
                    return false;
                }

                // Only the owning client spends its reserve.
                if (!__instance.IsOwner)
                {
                    __result = false;
                    return false;
                }

                WeaponConfig config = owner.Config;
                WeaponAmmoType ammoType = config != null ? config.AmmoType : default(WeaponAmmoType);
                // Without a config the magazine size falls back to 2 and the ammo type to its
                // default value.
                int magazine = config != null ? config.MagazineSize : 2;
                // For example, size 6 with 4 loaded gives 2 missing; a full or overfull magazine
                // refuses the reload.
                int missing = magazine - __instance.shellsLoaded;
                if (missing <= 0)
                {
                    __result = false;
                    return false;
                }

                // A gun whose reload fills the magazine draws all missing
                // rounds; every other gun draws one round per reload.
                int wanted = config != null && config.ReloadFillsMagazine ? missing : 1;
                int drawn = 0;
                // Rounds are taken one at a time, so a short reserve still gives what it has: with
                // 2 wanted and 1 in reserve, 1 is drawn.
                while (drawn < wanted && AmmoReserve.TryConsume(ammoType, 1))
                {
                    drawn++;
                }

                if (drawn > 0)
                {
                    // The magazine level after the reserve shells feed in,
                    // applied when the reload finishes.
                    Traverse.Create(__instance).Field("ammoSlotToUse").SetValue(-1);
                    // For example, 4 loaded plus 2 drawn gives 6, which
                    // ReloadGunEffectsServerRpc_Postfix writes into shellsLoaded when the reload
                    // ends.
                    owner.PendingShellsAfterReload = __instance.shellsLoaded + drawn;
                    __result = true;
                    WeaponFirstPersonAnimation.OnWeaponReloadStarted(owner, __instance.playerHeldBy, false, 1, 1f);
                    BetterArmory.Plugin.Log?.LogInfo(
                        string.Format("[CyviMexs] Reload drew {0} {1} from reserve (now {2}); magazine will hold {3}/{4}.",
                            drawn, ammoType, AmmoReserve.Get(ammoType), owner.PendingShellsAfterReload, magazine));
                }
                else
                {
                    __result = false;
                }

                return false;
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogError(string.Format("[CyviMexs] ReloadedGun prefix threw: {0}", e));
                // On an exception the original reload runs as vanilla.
                return true;
            }
        }

        [HarmonyPatch(typeof(ShotgunItem), "ReloadedGun")]
        [HarmonyPostfix]
        private static void ReloadedGun_Postfix(ShotgunItem __instance, ref bool __result)
        {
            // With the reserve shared, a vanilla shotgun whose own reload
            // failed draws one shell from the reserve.
            try
            {
                // Does nothing unless the content config turns on the shared shell reserve for
                // vanilla shotguns.
                if (!ArmoryContentConfig.VanillaShotgunSharesShellReserve)
                {
                    return;
                }
                // Skipped for armory guns, a reload vanilla already approved, non-owners, and a
                // gun at vanilla capacity.
                if (__instance == null || __instance.GetComponent<CyviMexItem>() != null || __result || !__instance.IsOwner || __instance.shellsLoaded >= VanillaShellRules.VanillaShotgunCapacity)
                {
                    return;
                }
                // With the pool shared and the ammo matching, the prefix's DecideReload path
                // handles the reload instead.
                if (VanillaShotgunShells.SharedPool && VanillaShotgunShells.AmmoMatches(__instance))
                {
                    return;
                }
                if (AmmoReserve.Get(WeaponAmmoType.ShotgunShells) <= 0)
                {
                    return;
                }

                // The slot is set before consuming, so no inventory shell is destroyed; if
                // TryConsume then fails, __result stays false.
                Traverse.Create(__instance).Field("ammoSlotToUse").SetValue(-1);
                if (!AmmoReserve.TryConsume(WeaponAmmoType.ShotgunShells, 1))
                {
                    return;
                }
                __result = true;
                BetterArmory.Plugin.Log?.LogInfo("[CyviMexs] Vanilla shotgun reload drew 1 ShotgunShells reserve round " + string.Format("(remaining {0}).", AmmoReserve.Get(WeaponAmmoType.ShotgunShells)));
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogWarning(string.Format("[CyviMexs] Vanilla shotgun reserve fallback failed safely: {0}", e));
            }
        }

        // The right interact on an armory gun starts a reload under the
        // armory's magazine rules; a stream weapon reloads through its driver.
        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ItemInteractLeftRight))]
        [HarmonyPrefix]
        private static bool ItemInteractLeftRight_Prefix(ShotgunItem __instance, bool right)
        {
            try
            {
                CyviMexItem owner = __instance.GetComponent<CyviMexItem>();
                // Vanilla handles non-armory guns, left interacts and guns nobody holds.
                if (owner == null || !right || __instance.playerHeldBy == null)
                {
                    return true;
                }

                // The owner's right interact is dropped unless WeaponReloadInput accepts it;
                // non-owner copies go on to the checks below.
                if (__instance.IsOwner && !WeaponReloadInput.AcceptRightInteractReload)
                {
                    return false;
                }

                if (owner.Config != null && owner.Config.FireMode == WeaponFireMode.ContinuousStream)
                {
                    __instance.GetComponent<FlamethrowerStreamDriver>()?.TryBeginReload();
                    return false;
                }

                int magazineSize = owner.Config != null ? owner.Config.MagazineSize : 2;
                // StartReloadGun is private and called by reflection, only when not already
                // reloading and when below the armory magazine size (2 without a config).
                if (!__instance.isReloading && __instance.shellsLoaded < magazineSize)
                {
                    Traverse.Create(__instance).Method("StartReloadGun").GetValue();
                }

                return false;
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogError(string.Format("[CyviMexs] ItemInteractLeftRight prefix threw: {0}", e));
                return true;
            }
        }

        // Records the magazine before the shot; the postfix leaves an
        // armory magazine exactly one round lower.
        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
        [HarmonyPrefix]
        private static void ShootGun_Prefix(ShotgunItem __instance, out int __state)
        {
            // The pre-shot count travels to the postfix through Harmony's __state.
            __state = __instance.shellsLoaded;
        }

        [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
        [HarmonyPostfix]
        private static void ShootGun_Postfix(ShotgunItem __instance, int __state)
        {
            try
            {
                CyviMexItem owner = __instance.GetComponent<CyviMexItem>();
                if (owner == null || owner.Config?.FireMode == WeaponFireMode.ContinuousStream) return;

                // Whatever vanilla did to the count is overwritten: 3 before the shot leaves 2,
                // and 0 stays 0. Stream weapons and non-armory guns keep vanilla's count.
                __instance.shellsLoaded = Math.Max(0, __state - 1);
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogError(string.Format("[CyviMexs] ShootGun magazine postfix threw: {0}", e));
            }
        }

        [HarmonyPatch(typeof(ShotgunItem), "ReloadGunEffectsServerRpc")]
        [HarmonyPostfix]
        private static void ReloadGunEffectsServerRpc_Postfix(ShotgunItem __instance, bool start)
        {
            try
            {
                // Only the end-of-reload call (start false) applies the pending level.
                if (start) return;

                CyviMexItem owner = __instance.GetComponent<CyviMexItem>();
                // A value of -1 marks no pending level, so a second end call, or a reload that
                // drew nothing, changes nothing.
                if (owner == null || !__instance.IsOwner || owner.PendingShellsAfterReload < 0) return;

                __instance.shellsLoaded = owner.PendingShellsAfterReload;
                owner.PendingShellsAfterReload = -1;
                BetterArmory.Plugin.Log?.LogInfo(string.Format("[CyviMexs] Reload finished: magazine at {0}.", __instance.shellsLoaded));
            }
            catch (Exception e)
            {
                BetterArmory.Plugin.Log?.LogError(string.Format("[CyviMexs] Reload-finish postfix threw: {0}", e));
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlotAndSync))]
        [HarmonyPrefix]
        private static bool DestroyItemInSlotAndSync_Prefix(PlayerControllerB __instance, int __0)
        {
            // Slot -2 marks a vanilla shotgun shell loaded from the reserve:
            // the reserve round is spent instead of an inventory item.
            if (__0 == VanillaShellRules.ReserveShellSlot)
            {
                try
                {
                    // Only the owner spends a round; non-owners skip straight to suppressing the
                    // original.
                    if (__instance.IsOwner && !AmmoReserve.TryConsume(WeaponAmmoType.ShotgunShells, 1))
                    {
                        BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Vanilla shotgun reload reached its shell step with an empty ShotgunShells reserve; the shell loads without spending a round.");
                    }
                }
                catch (Exception e)
                {
                    BetterArmory.Plugin.Log?.LogWarning(string.Format("[CyviMexs] Vanilla shotgun reserve spend failed safely: {0}", e));
                }

                // The original is skipped for this slot, so no inventory item is destroyed.
                return false;
            }

            // Any other negative slot, such as -1 set by the armory reload, also skips the
            // original; slots 0 and above run vanilla.
            return __0 >= 0;
        }
    }

    /// <summary>
    /// End of game counts as a round reset like round start, ship departure uses its own reason,
    /// and a disconnect resets ChainsawNet without calling CancelAll.
    /// </summary>
    internal static class ChainsawPatches
    {
        // Round lifecycle: round resets and ship departure cancel running
        // chainsaws; a disconnect clears the network state.
        internal static void OnRoundStarted()
        {
            ChainsawDriver.CancelAll(ChainsawCancelReason.RoundReset);
        }

        internal static void OnShipLeft()
        {
            ChainsawDriver.CancelAll(ChainsawCancelReason.ShipLeave);
        }

        internal static void OnEndOfGame()
        {
            ChainsawDriver.CancelAll(ChainsawCancelReason.RoundReset);
        }

        internal static void OnDisconnected()
        {
            ChainsawNet.Reset();
        }
    }

    /// <summary>
    /// All four hooks go through ResetSession, so starting a round, ending the game and the ship
    /// leaving clear the same local state.
    /// </summary>
    internal static class ExtinguisherPatches
    {
        // Round lifecycle: every hook ends all extinguisher sessions and
        // effects; a disconnect also clears the network state.
        internal static void OnRoundStarted()
        {
            ResetSession(disconnect: false);
        }

        internal static void OnShipLeft()
        {
            ResetSession(disconnect: false);
        }

        internal static void OnEndOfGame()
        {
            ResetSession(disconnect: false);
        }

        internal static void OnDisconnected()
        {
            ResetSession(disconnect: true);
        }

        private static void ResetSession(bool disconnect)
        {
            // A disconnect stops streams as a disconnect; every other hook stops them as a round
            // reset.
            ExtinguisherStreamDriver.CancelAll(disconnect
                ? ExtinguisherStopReason.Disconnect
                : ExtinguisherStopReason.RoundReset);
            // Slow, douse and blind state are cleared on every hook, whatever the stop reason.
            ExtinguisherSlow.ResetAll();
            ExtinguisherDouse.Clear();
            ExtinguisherBlind.ResetAll();
            // Round hooks leave ExtinguisherNet, ExtinguisherSlowNet and ExtinguisherBlindNet as
            // they are; only a disconnect resets them, after the local effects are cleared.
            if (disconnect)
            {
                ExtinguisherNet.Reset();
                ExtinguisherSlowNet.Reset();
                ExtinguisherBlindNet.Reset();
            }
        }
    }
}
