// Stand-in for LethalCompanyInputUtils: input-action sets declared as [InputAction] properties of a subclass.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath)
        {
            KbmPath = kbmPath;
        }

        public string KbmPath { get; }

        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        // Builds and enables one action per attributed property, bound to its default path.
        protected LcInputActions()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction) || !property.CanWrite)
                {
                    continue;
                }
                var action = new InputAction(name: attribute.Name ?? property.Name, binding: attribute.KbmPath);
                action.Enable();
                property.SetValue(this, action);
            }
        }
    }
}
