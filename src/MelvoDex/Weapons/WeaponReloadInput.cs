/*
 * Turns the reload keybind into a reload on the held weapon, and builds tooltip text that shows
 * the bound key. OnReloadPerformed checks the local player's state and the held item, then calls
 * the item's left/right interact with _dispatching set. While that flag is set,
 * AcceptRightInteractReload and IsReloadKeyDispatch let code reached through that call tell a
 * keybind reload apart from a plain interact.
 */
using System;
using MelvoDex.HUD;

namespace MelvoDex.Weapons
{
    internal static class WeaponReloadInput
    {
        internal const string DefaultBindingPath = "<Keyboard>/r";

        private static bool _dispatching;

        private static UnityEngine.InputSystem.InputAction Action =>
            BetterArmory.Plugin.Keybinds?.ReloadWeapon;

        /// <summary>
        /// True while dispatching or when no reload action is bound, so right-interact reload still
        /// works when no keybind exists.
        /// </summary>
        internal static bool AcceptRightInteractReload =>
            _dispatching || Action == null;

        internal static bool IsReloadKeyDispatch => _dispatching;

        internal static string BindingPath
        {
            get
            {
                try
                {
                    UnityEngine.InputSystem.InputAction action = Action;
                    if (action == null) return null;
                    // Yields null when the action is missing or reading it throws, and an empty
                    // string when the action has no bindings.
                    return action.bindings.Count > 0
                        ? action.bindings[0].effectivePath ?? string.Empty
                        : string.Empty;
                }
                catch (Exception) { return null; }
            }
        }

        internal static string KeyLabel
        {
            get
            {
                string leaf = AmmoReadoutRules.KeyLeaf(BindingPath);
                // Falls back to "R" when the binding path gives no key leaf.
                return leaf.Length > 0 ? leaf : "R";
            }
        }

        internal static string Tooltip(string verb) => verb + " : [" + KeyLabel + "]";

        internal static void ApplyReloadTooltips(string[] tips)
        {
            if (tips == null) return;
            for (int i = 0; i < tips.Length; ++i)
            {
                string tip = tips[i];
                // Only entries starting with "Reload" that contain " : " after the first character
                // are rewritten, e.g. "Reload : [E]" becomes "Reload : [R]" for an R binding.
                if (string.IsNullOrEmpty(tip) || !tip.StartsWith("Reload", StringComparison.Ordinal)) continue;
                int colon = tip.IndexOf(" : ", StringComparison.Ordinal);
                if (colon > 0) tips[i] = Tooltip(tip.Substring(0, colon));
            }
        }

        internal static void OnReloadPerformed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            try
            {
                if (!context.performed) return;
                GameNetcodeStuff.PlayerControllerB player = LocalPlayerLookup.Resolve();
                if (player == null || !player.IsOwner || !player.isPlayerControlled) return;
                // Returns when this runs on the server for a player object that is not the host's.
                if (player.IsServer && !player.isHostPlayerObject) return;
                if (!player.equippedUsableItemQE) return;
                if (player.isGrabbingObjectAnimation || player.isTypingChat || player.inTerminalMenu ||
                    player.inSpecialInteractAnimation || player.throwingObject) return;
                // Together with the reset below, this limits key presses to one dispatch per 0.2
                // seconds.
                if (player.timeSinceSwitchingSlots < 0.2f) return;

                GrabbableObject held = player.currentlyHeldObjectServer;
                if (held == null || held.GetComponent<IY4NGZFpWeapon>() == null) return;
                var weaponBase = held as CyviMexBase;
                if (weaponBase != null && weaponBase.Config != null &&
                    weaponBase.Config.FireMode == WeaponFireMode.MeleeSwing)
                    return;
                if (weaponBase != null && weaponBase.Config != null &&
                    !WeaponReloadGate.AllowsReloadKey(weaponBase.Config.CanReload))
                    return;

                player.timeSinceSwitchingSlots = 0f;

                // The finally block clears the flag even when the interact call throws.
                _dispatching = true;
                try { held.ItemInteractLeftRightOnClient(true); }
                finally { _dispatching = false; }
            }
            catch (Exception e)
            {
                _dispatching = false;
                BetterArmory.Plugin.Log?.LogError($"[CyviMexs] Reload keybind dispatch threw: {e}");
            }
        }
    }
}
