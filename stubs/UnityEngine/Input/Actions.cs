// Stand-in for the Unity Input System: actions bound by control paths, firing started/performed/canceled from device state.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        /// <summary>
        /// Both composite flags are fixed to false in this stub, whereas Unity's bindings can be
        /// composites or parts of one, such as a WASD vector.
        /// </summary>
        public bool isComposite => false;
        public bool isPartOfComposite => false;
    }

    public class InputAction
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _down, _pressedThisFrame;

        /// <summary>
        /// This stub keeps only the name and the single binding path and ignores type,
        /// interactions, processors and expected control type, all of which Unity applies.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (InputBinding b in _bindings)
                {
                    ButtonControl c = Resolve(b.effectivePath);
                    if (c != null && !found.Contains(c)) found.Add(c);
                }
                return new ReadOnlyArray<InputControl>(found.ToArray());
            }
        }

        // "<Keyboard>/r", "<Mouse>/leftButton" (also "/Keyboard/r") to the device's control.
        internal static ButtonControl Resolve(string path)
        {
            // Only Keyboard and Mouse device segments resolve here, each to a button control.
            // Unity's control paths cover any device, usage or wildcard.
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.TrimStart('/');
            int slash = p.IndexOf('/');
            if (slash < 0) return null;
            string device = p.Substring(0, slash).Trim('<', '>');
            string control = p.Substring(slash + 1);
            if (device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)) return Keyboard.current.Control(control);
            if (device.Equals("Mouse", StringComparison.OrdinalIgnoreCase)) return Mouse.current.Control(control);
            return null;
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            InputBinding b = _bindings[bindingIndex];
            b.overridePath = path;
            _bindings[bindingIndex] = b;
        }

        public string GetBindingDisplayString() => GetBindingDisplayString(-1);

        public string GetBindingDisplayString(int bindingIndex)
        {
            var parts = new List<string>();
            for (int i = 0; i < _bindings.Count; i++)
            {
                if (bindingIndex >= 0 && i != bindingIndex) continue;
                string path = _bindings[i].effectivePath;
                if (string.IsNullOrEmpty(path)) continue;
                ButtonControl c = Resolve(path);
                parts.Add(c != null ? c.displayName : path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant());
            }
            return string.Join(" | ", parts);
        }

        public void Enable()
        {
            if (enabled) return;
            InputRuntime.Hook();
            enabled = true;
            _down = IsPressed();
            Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            Enabled.Remove(this);
            if (_down)
            {
                _down = false;
                Raise(canceled, false);
            }
        }

        public bool IsPressed()
        {
            foreach (InputBinding b in _bindings)
            {
                ButtonControl c = Resolve(b.effectivePath);
                if (c != null && c.isPressed) return true;
            }
            return false;
        }

        public bool WasPressedThisFrame() => _pressedThisFrame;

        internal static void UpdateEnabled()
        {
            foreach (InputAction action in Enabled.ToArray())
            {
                if (action.enabled) action.Poll();
            }
        }

        internal static void EndFrame()
        {
            foreach (InputAction action in Enabled) action._pressedThisFrame = false;
        }

        /// <summary>
        /// Every action is treated as a button here, whatever its type. In Unity, a Value action
        /// fires performed again on each change of its value, not only on press.
        /// </summary>
        private void Poll()
        {
            bool down = IsPressed();
            if (down == _down) return;
            _down = down;
            if (down)
            {
                _pressedThisFrame = true;
                Raise(started, false);
                Raise(performed, true);
            }
            else
            {
                Raise(canceled, false);
            }
        }

        private void Raise(Action<CallbackContext> handler, bool performedPhase)
        {
            if (handler == null) return;
            var context = new CallbackContext(performedPhase);
            foreach (Action<CallbackContext> h in handler.GetInvocationList())
            {
                try
                {
                    h(context);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public struct CallbackContext
        {
            private readonly bool _performed;

            internal CallbackContext(bool performed)
            {
                _performed = performed;
            }

            public bool performed => _performed;
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            // Actions are matched by name only, case-insensitively. Unity's FindAction also
            // accepts an action's ID.
            InputAction found = _actions.Find(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("Cannot find action '" + nameOrId + "'");
            return found;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        // "Action" or "Map/Action".
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (InputActionMap map in _maps)
            {
                if (slash >= 0 && !string.Equals(map.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                InputAction a = map.FindAction(slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId);
                if (a != null) return a;
            }
            if (throwIfNotFound) throw new ArgumentException("Cannot find action '" + actionNameOrId + "'");
            return null;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        /// <summary>
        /// In this stub the asset is only stored. Unity's PlayerInput also enables the actions and
        /// dispatches them as messages or events.
        /// </summary>
        public InputActionAsset actions;
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _items;

        public ReadOnlyArray(TValue[] array)
        {
            _items = array;
        }

        public int Count => _items?.Length ?? 0;
        public TValue this[int index] => _items[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
