// Stand-in for Unity's Input System: actions with bindings and overrides, control schemes, and a
// keyboard whose held keys the host sets before each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public enum InputActionType { Value, Button }

public enum InputActionChange { BoundControlsChanged }

public struct InputBinding
{
    public string path, overridePath, groups;
    public string effectivePath => overridePath ?? path;
    public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
}

public struct InputControlScheme
{
    public InputControlScheme(string name, string bindingGroup) { this.name = name; this.bindingGroup = bindingGroup; }
    public string name { get; }
    public string bindingGroup { get; }
}

public static class InputSystem
{
    public static event Action<object, InputActionChange> onActionChange;
    internal static void BoundControlsChanged(InputAction action) => onActionChange?.Invoke(action, InputActionChange.BoundControlsChanged);
}

public sealed class InputAction : IDisposable
{
    private readonly List<InputBinding> list = new List<InputBinding>();
    /// <summary>
    /// Type, interactions, processors and expected control type are ignored here; Unity's Input
    /// System keeps them.
    /// </summary>
    public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
    {
        this.name = name;
        if (binding != null) AddBinding(binding);
    }
    public string name { get; }
    public bool enabled { get; private set; }
    public IReadOnlyList<InputBinding> bindings => list;
    public void AddBinding(string path) => list.Add(new InputBinding { path = path });
    public void Enable() => enabled = true;
    public void Dispose() => enabled = false;
    public bool IsPressed() => enabled && list.Any(binding => Keyboard.current.IsHeld(binding.effectivePath));
    public void ApplyBindingOverride(int bindingIndex, string path)
    {
        InputBinding binding = list[bindingIndex];
        binding.overridePath = path;
        list[bindingIndex] = binding;
        InputSystem.BoundControlsChanged(this);
    }
    public void RemoveBindingOverride(int bindingIndex) => ApplyBindingOverride(bindingIndex, null);
}

public sealed class ButtonControl
{
    public bool wasPressedThisFrame { get; internal set; }
}

public sealed class Keyboard
{
    private HashSet<string> held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Never null here, unlike Unity, where no keyboard gives null.
    /// </summary>
    public static Keyboard current { get; } = new Keyboard();
    public ButtonControl anyKey { get; } = new ButtonControl();
    /// <summary>Sets the keys held in the coming frame, a character each ("wd").</summary>
    public void Hold(string keys)
    {
        HashSet<string> now = new HashSet<string>(keys.Select(key => "<Keyboard>/" + key), StringComparer.OrdinalIgnoreCase);
        anyKey.wasPressedThisFrame = !now.IsSubsetOf(held);
        held = now;
    }
    internal bool IsHeld(string path) => held.Contains(path);
}
