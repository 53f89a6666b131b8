// Stand-in for the optional rebinding tool: it keeps the actions that plug-ins register with it. A
// rebind is made through the action's own ApplyBindingOverride, as the tool does.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace ZombieGhost.Rebind;

public static class RebindApi
{
    public static readonly List<RebindProvider> Providers = new List<RebindProvider>();
    /// <summary>True while the tool captures a key.</summary>
    public static bool IsInputBlocked { get; set; }
    public static RebindProvider RegisterProvider(string guid, string name)
    {
        RebindProvider provider = new RebindProvider(guid, name);
        Providers.Add(provider);
        return provider;
    }
}

public sealed class RebindProvider : IDisposable
{
    public RebindProvider(string guid, string name) { Guid = guid; Name = name; }
    public string Guid { get; }
    public string Name { get; }
    public List<(string Name, InputAction Action, string Text, string Category)> Actions { get; } = new List<(string, InputAction, string, string)>();
    public void RegisterAction(string name, InputAction action, string text, string category, object userData)
    {
        if (Actions.Exists(item => item.Name == name)) throw new ArgumentException("Action already registered: " + name, nameof(name));
        Actions.Add((name, action, text, category));
    }
    public void Dispose() => RebindApi.Providers.Remove(this);
}
