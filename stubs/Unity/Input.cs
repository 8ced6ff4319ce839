// Stand-in for Unity's Input System package (UnityEngine.InputSystem, not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public enum InputActionType { Value, Button }

public enum InputActionPhase { Performed = 3 }

public struct InputBinding
{
    public InputBinding(string path) { this.path = path; overridePath = null; }
    public string path { get; set; }
    public string overridePath { get; set; }
    /// <summary>The override when there is one, else the path.</summary>
    public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
}

public class InputAction
{
    // Enabled actions, in the order they were enabled: what a key press reaches.
    internal static readonly List<InputAction> Enabled = new();
    readonly List<InputBinding> _bindings = new();

    public InputAction(string name = null, InputActionType type = default, string binding = null,
        string interactions = null, string processors = null, string expectedControlType = null)
    {
        if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding(binding));
    }

    public bool enabled { get; private set; }
    public IReadOnlyList<InputBinding> bindings => _bindings;
    public event Action<CallbackContext> performed;

    public void Enable()
    {
        if (enabled) return;
        enabled = true;
        Enabled.Add(this);
    }

    public void Disable()
    {
        enabled = false;
        Enabled.Remove(this);
    }

    /// <summary>With no group or path given, every binding of the action takes the new path.</summary>
    public void ApplyBindingOverride(string newPath, string group = null, string path = null)
    {
        for (int i = 0; i < _bindings.Count; i++)
            if (path == null || _bindings[i].path == path)
                _bindings[i] = new InputBinding(_bindings[i].path) { overridePath = newPath };
    }

    /// <summary>The control's name as a player reads it: "&lt;Keyboard&gt;/j" shows as "J". Several bindings
    /// are joined with " | ", as Unity does.</summary>
    public string GetBindingDisplayString()
        => string.Join(" | ", _bindings.Select(b => Display(b.effectivePath)).Where(s => s.Length > 0));

    static string Display(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string key = path.Substring(path.LastIndexOf('/') + 1);
        return key.Length == 0 ? "" : char.ToUpperInvariant(key[0]) + key.Substring(1);
    }

    internal bool Bound(string path) => _bindings.Any(b => string.Equals(b.effectivePath, path, StringComparison.OrdinalIgnoreCase));

    internal void Perform() => performed?.Invoke(new CallbackContext(InputActionPhase.Performed));

    public struct CallbackContext
    {
        internal CallbackContext(InputActionPhase phase) { this.phase = phase; }
        public InputActionPhase phase { get; }
        public bool performed => phase == InputActionPhase.Performed;
    }
}

public class InputActionMap
{
    public InputActionMap(string name = null) { }

    public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null,
        string processors = null, string groups = null, string expectedControlLayout = null)
    {
        var a = new InputAction(name, type, binding);
        return a;
    }
}

public static class InputSystem
{
    /// <summary>Stand-in only: a press of the control at path (e.g. "&lt;Keyboard&gt;/e") performs every
    /// enabled action bound to it (an override taking the place of its path).</summary>
    public static void Press(string path)
    {
        foreach (InputAction a in InputAction.Enabled.ToArray())
            if (a.enabled && a.Bound(path)) a.Perform();
    }
}
