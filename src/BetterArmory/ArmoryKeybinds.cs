/*
 * Declares four rebindable actions with their default bindings, and builds the short labels the
 * mod shows for them. A label is the first resolved control's display name, or else the action's
 * binding display string, with its first letter capitalized; it falls back to "Unbound". The
 * game's own Interact action is looked up from the live player input for its label. The live
 * portal-grab action can be asked whether a given control is one of its bindings.
 */
using System;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace BetterArmory
{
    /// <summary>
    /// The mod's key bindings, registered through Lethal Company Input Utils, which supplies
    /// the input map and the rebinding UI, plus the labels the mod shows for them.
    /// </summary>
    public class ArmoryKeybinds : LcInputActions
    {
        /// <summary>
        /// Each path string is the default binding until the player rebinds it; Name is the text
        /// shown for the action.
        /// </summary>
        [InputAction("<Keyboard>/r", Name = "[ZENRIRIX] Reload Weapon")]
        public InputAction ReloadWeapon { get; set; }

        [InputAction("<Mouse>/leftButton", Name = "[ZENRIRIX] Chainsaw Rev")]
        public InputAction ChainsawRev { get; set; }

        [InputAction("<Keyboard>/n", Name = "[ZENRIRIX] Switch Throwable")]
        public InputAction SwitchThrowable { get; set; }

        [InputAction("<Mouse>/rightButton", Name = "[ZENRIRIX] Portal Gun: grab / drop")]
        public InputAction PortalGrab { get; set; }

        internal string SwitchThrowableDisplay => BindingDisplay(SwitchThrowable);

        // The game's own Interact action, read from the live player input.
        private static InputAction InteractAction()
        {
            // Any link in this chain can be null before the game's settings or input exist. Null
            // is then returned, and the label becomes "Unbound".
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            PlayerInput playerInput = settings != null ? settings.playerInput : null;
            InputActionAsset asset = playerInput != null ? playerInput.actions : null;
            return asset != null ? asset.FindAction("Interact") : null;
        }

        /// <summary>
        /// Whether a control is a binding of the portal grab on the live action.
        /// </summary>
        internal static bool IsPortalGrabControl(InputControl control)
        {
            if (control == null) return false;
            try
            {
                // Compares against the controls the live action resolves to now, so a rebind is
                // followed; the same control instance must match. Any exception counts as not
                // bound.
                InputAction action = Plugin.Keybinds?.PortalGrab;
                if (action == null) return false;
                ReadOnlyArray<InputControl> bound = action.controls;
                for (int index = 0; index < bound.Count; index++)
                    if (ReferenceEquals(bound[index], control)) return true;
                return false;
            }
            catch (Exception) { return false; }
        }

        internal static string PortalGrabDisplay => BindingDisplay(Plugin.Keybinds?.PortalGrab);

        internal static string InteractDisplay => BindingDisplay(InteractAction());

        private const string UnboundLabel = "Unbound";

        private static string BindingDisplay(InputAction action)
        {
            try
            {
                if (action == null) return UnboundLabel;
                ReadOnlyArray<InputControl> controls = action.controls;
                // The display string is used only when no control is resolved or the first
                // control's name is blank.
                string label = controls.Count > 0 ? controls[0].displayName : null;
                if (string.IsNullOrWhiteSpace(label))
                    label = action.GetBindingDisplayString();
                if (string.IsNullOrWhiteSpace(label)) return UnboundLabel;
                label = label.Trim();
                // A label such as "space" becomes "Space"; labels that already start in upper case
                // pass unchanged.
                return char.IsLower(label[0])
                    ? char.ToUpperInvariant(label[0]) + label.Substring(1)
                    : label;
            }
            catch (Exception) { return UnboundLabel; }
        }

    }
}
