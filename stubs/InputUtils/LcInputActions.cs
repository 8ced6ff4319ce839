// Stand-in for LethalCompany InputUtils' API (InputUtils, not available here): a class of [InputAction] properties becomes real Input System actions.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public class InputActionAttribute : Attribute
{
    /// <summary>The keyboard and mouse binding path, such as "&lt;Keyboard&gt;/j".</summary>
    public string KbmPath { get; }
    /// <summary>The name shown in the keybind menu.</summary>
    public string Name { get; set; }
    public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
}

/// <summary>Each property marked [InputAction] gets its own button action, bound to the attribute's path.</summary>
public abstract class LcInputActions
{
    protected LcInputActions()
    {
        foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var a = p.GetCustomAttribute<InputActionAttribute>();
            if (a == null || p.PropertyType != typeof(InputAction)) continue;
            p.SetValue(this, new InputAction(p.Name, InputActionType.Button, a.KbmPath));
        }
    }
}
